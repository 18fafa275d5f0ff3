/*
 * Issues and checks RS256-signed JWT access tokens for a built-in OAuth server, covering the
 * authorization code (with PKCE), password, client credentials and refresh token grants.
 * Authorization codes live only in a process-wide static dictionary guarded by one lock; each is
 * single-use and lasts five minutes. Refresh tokens are persisted through the token store and
 * rotated on every exchange. A static grace-period cache, keyed by the old refresh token, replays
 * the same response when that token is presented again within the window. Issuer, audiences,
 * lifetimes and signing keys are read from the current core settings on each call, with fallbacks
 * when values are missing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core;

namespace Selvano.ProcessAnalyzer.Service.Auth;

public class BuiltInOAuthIdentityProvider : IBuiltInOAuthIdentityProvider
{
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly ICoreSettings<CoreSettings> _coreSettings;
	private readonly IOAuthTokenStore _oauthTokenStore;
	/// <summary>
	/// Recomputed on every read; when no issuer is configured it depends on the current HTTP
	/// request.
	/// </summary>
	public string Issuer => GetIssuer();
	/// <summary>
	/// Null or empty turns audience checking off, both when tokens are issued (ValidateAudience)
	/// and when they are validated (GetValidationParameters).
	/// </summary>
	public string[] AcceptedAudiences => GetConfig().AcceptedAudiences;
	/// <summary>
	/// Static, so codes are shared by every instance in the process whatever its DI lifetime, and
	/// they are lost when the process restarts.
	/// </summary>
	private static readonly Dictionary<string, AuthorizationCodeInfo> AuthorizationCodes = [];
	/// <summary>
	/// Dictionary is not thread-safe; every read, write and cleanup of AuthorizationCodes in this
	/// class runs inside this lock.
	/// </summary>
	private static readonly System.Threading.Lock CodesLock = new();

	// Grace-period retry cache: maps a recently-rotated refresh token to its full response
	private static readonly ConcurrentDictionary<string, GracePeriodCacheEntry> GracePeriodCache = new();

	/// <summary>
	/// Snapshot of one successful refresh response. It is handed back unchanged when the same old
	/// refresh token is presented again before GracePeriodExpiresAt.
	/// </summary>
	private sealed class GracePeriodCacheEntry
	{
		public string AccessToken { get; init; }
		public string RefreshToken { get; init; }
		public int ExpiresIn { get; init; }
		public string ClientId { get; init; }
		public DateTime GracePeriodExpiresAt { get; init; }
	}

	// Constructor
	public BuiltInOAuthIdentityProvider(ICoreSettings<CoreSettings> coreSettings, IHttpContextAccessor httpContextAccessor, IOAuthTokenStore oauthTokenStore)
	{
		_httpContextAccessor = httpContextAccessor;
		_coreSettings = coreSettings;
		_oauthTokenStore = oauthTokenStore;
	}

	/// <summary>
	/// Binds a fresh random code to the user, client, redirect URI, PKCE challenge and scope as
	/// given. Nothing is validated here; every check happens later in TryExchangeAuthorizationCode.
	/// </summary>
	public string CreateAuthorizationCode(string username, int userId, string clientId, string redirectUri, string codeChallenge, string codeChallengeMethod, string scope)
	{
		// 32 random bytes give 44 base64 characters with one '=' pad. Swapping '+' and '/' and
		// trimming '=' leaves a 43-character base64url string that needs no escaping in a URL.
		string code = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
			.Replace("+", "-")
			.Replace("/", "_")
			.TrimEnd('=');

		// CreatedAt is stored but not read in this class; only ExpiresAt, five minutes ahead, is
		// checked.
		AuthorizationCodeInfo codeInfo = new()
		{
			Username = username,
			UserId = userId,
			ClientId = clientId,
			RedirectUri = redirectUri,
			CodeChallenge = codeChallenge,
			CodeChallengeMethod = codeChallengeMethod,
			Scope = scope,
			CreatedAt = DateTime.UtcNow,
			ExpiresAt = DateTime.UtcNow.AddMinutes(5)
		};

		using (System.Threading.Lock.Scope _ = CodesLock.EnterScope())
		{
			// Expired codes are purged only when a new code is created; an unused code stays in
			// memory until then.
			CleanupExpiredCodes(AuthorizationCodes);
			AuthorizationCodes[code] = codeInfo;
		}

		return code;
	}

	/// <summary>
	/// Checks run in this order: existence, expiry, redirect URI, client, PKCE, audience. Only
	/// after all pass are an access token and a refresh token issued. codeInfo stays set even on
	/// the later failures, and it is null when the code is unknown.
	/// </summary>
	public bool TryExchangeAuthorizationCode(string code, string clientId, string redirectUri, string codeVerifier, out string token, out int expiresIn, out string refreshToken, out string errorMessage, out AuthorizationCodeInfo codeInfo)
	{
		token = null;
		expiresIn = 0;
		refreshToken = null;
		errorMessage = null;

		using (System.Threading.Lock.Scope _ = CodesLock.EnterScope())
		{
			if (!AuthorizationCodes.TryGetValue(code, out codeInfo))
			{
				errorMessage = "Invalid authorization code.";
				Log.WriteLogEntry("Authorization code exchange failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
				return false;
			}
			// The code is removed before any other check. A failed attempt, such as a wrong
			// verifier, still consumes it, and a concurrent second exchange of the same code finds
			// nothing.
			AuthorizationCodes.Remove(code);
		}

		// Strict less-than, so a code presented exactly at ExpiresAt is still accepted.
		if (codeInfo.ExpiresAt < DateTime.UtcNow)
		{
			errorMessage = "Authorization code has expired.";
			Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
			return false;
		}

		// The redirect URI is compared ignoring case, while the client id below must match
		// exactly.
		if (!string.Equals(codeInfo.RedirectUri, redirectUri, StringComparison.OrdinalIgnoreCase))
		{
			errorMessage = "Invalid redirect URI.";
			Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
			return false;
		}

		if (!string.Equals(codeInfo.ClientId, clientId, StringComparison.Ordinal))
		{
			errorMessage = "Invalid client identifier.";
			Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
			return false;
		}

		// PKCE is enforced only if a challenge was stored at creation. Without one, any verifier
		// sent is ignored.
		if (!string.IsNullOrEmpty(codeInfo.CodeChallenge))
		{
			if (string.IsNullOrEmpty(codeVerifier))
			{
				errorMessage = "Code verifier is required.";
				Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
				return false;
			}

			string computedChallenge;
			if (string.Equals(codeInfo.CodeChallengeMethod, "S256", StringComparison.OrdinalIgnoreCase))
			{
				using SHA256 sha256 = SHA256.Create();
				// For S256 the SHA-256 hash of the verifier's ASCII bytes is base64url-encoded
				// without padding. The 32-byte hash always yields 43 characters, which must equal
				// the stored challenge.
				byte[] hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
				computedChallenge = Convert.ToBase64String(hash)
					.Replace("+", "-")
					.Replace("/", "_")
					.TrimEnd('=');
			}
			else if (string.IsNullOrEmpty(codeInfo.CodeChallengeMethod) || string.Equals(codeInfo.CodeChallengeMethod, "plain", StringComparison.OrdinalIgnoreCase))
			{
				// With no method or "plain", the verifier itself must equal the stored challenge.
				computedChallenge = codeVerifier;
			}
			else
			{
				// Any other method name fails instead of falling back to plain.
				errorMessage = "Unsupported code challenge method.";
				Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
				return false;
			}

			if (!string.Equals(codeInfo.CodeChallenge, computedChallenge, StringComparison.Ordinal))
			{
				errorMessage = "Invalid code verifier.";
				Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
				return false;
			}
		}

		// Validate audience
		if (!ValidateAudience(clientId, out errorMessage))
		{
			// ValidateAudience has already logged its own warning, so this rejection produces two
			// log entries.
			Log.WriteLogEntry($"Authorization code exchange failed for user '{codeInfo.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeAuthorizationCode));
			return false;
		}

		// Generate JWT
		token = GenerateToken(codeInfo.Username, codeInfo.UserId, clientId);
		// Whole seconds of the configured lifetime, computed separately from the exp claim set in
		// GenerateToken. For example, a 3600-second lifetime reports 3600.
		expiresIn = (int)GetTokenLifetime().TotalSeconds;

		// Create refresh token
		refreshToken = CreateRefreshToken(codeInfo.Username, codeInfo.UserId, clientId, codeInfo.Scope);

		return true;
	}

	/// <summary>
	/// Trusts the username and userId as given and does not check a password. ValidateCredentials
	/// is the method here that yields a checked userId. An audience rejection is logged only by
	/// ValidateAudience.
	/// </summary>
	public bool GeneratePasswordGrantToken(string username, int userId, string clientId, string scope, out string token, out int expiresIn, out string refreshToken, out string errorMessage)
	{
		token = null;
		expiresIn = 0;
		refreshToken = null;
		errorMessage = null;

		// Validate audience
		if (!ValidateAudience(clientId, out errorMessage))
		{
			return false;
		}

		// Generate JWT
		token = GenerateToken(username, userId, clientId);
		expiresIn = (int)GetTokenLifetime().TotalSeconds;

		// Create refresh token
		refreshToken = CreateRefreshToken(username, userId, clientId, scope);

		return true;
	}

	/// <summary>
	/// Looks up the configured client, compares the secret exactly, then resolves the entry's
	/// mapped login name to a user id through the core. On success it returns that user for
	/// GenerateClientCredentialsToken.
	/// </summary>
	public bool ValidateClientCredentials(string clientId, string clientSecret, out string username, out int userId, out string errorMessage)
	{
		username = null;
		userId = 0;
		errorMessage = null;

		BuiltInOAuthServerConfiguration config = _coreSettings?.Current?.BuiltInOAuthServerConfigurationObject;
		// A missing settings chain is treated the same as an empty client list.
		if (config?.ClientCredentials == null || config.ClientCredentials.Count == 0)
		{
			errorMessage = "Client credentials grant is not configured.";
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(ValidateClientCredentials));
			return false;
		}

		ClientCredentialEntry entry = config.FindClientCredential(clientId);
		if (entry is null)
		{
			errorMessage = "Invalid client_id.";
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(ValidateClientCredentials));
			return false;
		}
		if (!string.Equals(entry.ClientSecret, clientSecret, StringComparison.Ordinal))
		{
			errorMessage = "Invalid client_secret.";
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(ValidateClientCredentials));
			return false;
		}
		// From here on, failures are logged at Error level, while rejections caused by the
		// request's own values above are logged as warnings.
		if (string.IsNullOrEmpty(entry.MappedUserLoginName))
		{
			errorMessage = "No mapped user configured for this client.";
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Error, null, nameof(ValidateClientCredentials));
			return false;
		}
		if (Utils.Core == null)
		{
			errorMessage = "Core not initialized.";
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Error, null, nameof(ValidateClientCredentials));
			return false;
		}

		// Retrieve userId for mapped user
		if (!Utils.Core.ValidateActiveLoginName(entry.MappedUserLoginName, out int? mappedUserId) || mappedUserId == null)
		{
			errorMessage = "Mapped user '" + entry.MappedUserLoginName + "' not found.";
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Error, null, nameof(ValidateClientCredentials));
			return false;
		}

		// Validate audience
		if (!ValidateAudience(clientId, out errorMessage))
		{
			Log.WriteLogEntry("Client credentials validation failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(ValidateClientCredentials));
			return false;
		}

		username = entry.MappedUserLoginName;
		userId = mappedUserId.Value;
		return true;
	}

	/// <summary>
	/// Issues no refresh token and checks no audience; ValidateClientCredentials has already
	/// checked the audience for this client.
	/// </summary>
	public void GenerateClientCredentialsToken(string username, int userId, string clientId, out string token, out int expiresIn)
	{
		token = GenerateToken(username, userId, clientId);
		expiresIn = (int)GetTokenLifetime().TotalSeconds;
	}

	public bool ValidateCredentials(string username, string password, out int userId, out string errorMessage)
	{
		userId = 0;
		errorMessage = null;
		// Null and empty are rejected alike, before the core is consulted.
		if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
		{
			errorMessage = "Username and password are required.";
			Log.WriteLogEntry("Credential validation failed: " + errorMessage, ErrorCode.Warning, null, nameof(ValidateCredentials));
			return false;
		}
		if (Utils.Core == null)
		{
			errorMessage = "Core not initialized.";
			Log.WriteLogEntry("Credential validation failed for user '" + username + "': " + errorMessage, ErrorCode.Error, null, nameof(ValidateCredentials));
			return false;
		}

		try
		{
			// Any exception from the core, including one from resultUserId.Value on a valid but
			// id-less result, is caught below. The full exception is logged, and the caller sees
			// only "Authentication error.".
			bool isValid = Utils.Core.ValidateLogOnPassword(username, password, out bool isInactiveUser, out int? resultUserId, out string _, new Dictionary<string, string>());
			if (!isValid)
			{
				errorMessage = isInactiveUser ? "User account is inactive." : "Invalid username or password.";
				Log.WriteLogEntry("Credential validation failed for user '" + username + "': " + errorMessage, ErrorCode.Warning, null, nameof(ValidateCredentials));
				return false;
			}
			userId = resultUserId.Value;
			return true;
		}
		catch (Exception ex)
		{
			Log.WriteLogEntryForException(ex);
			errorMessage = "Authentication error.";
			return false;
		}
	}

	/// <summary>
	/// Never throws; every failure returns false. principal is assigned only when ValidateToken
	/// succeeds, and true also requires the validated token to be a JwtSecurityToken.
	/// </summary>
	public bool TryValidateToken(string token, out ClaimsPrincipal principal)
	{
		principal = null;

		if (string.IsNullOrEmpty(token))
		{
			return false;
		}

		try
		{
			// Pre-check: ensure token header declares RS256 before calling the relatively expensive
			// ValidateToken. This rejects alg-confusion and algorithm-downgrade attempts early.
			// Note: even without this check the RsaSecurityKey validation parameters already enforce
			// RS256, but the explicit check provides a cheaper gate and a clear rejection path.
			string[] parts = token.Split('.');
			// A compact signed JWT has exactly three dot-separated segments, so a five-segment
			// encrypted token stops here.
			if (parts.Length != 3)
			{
				return false;
			}
			try
			{
				// Bad base64 or invalid UTF-8 in the header falls to the inner catch and returns
				// false without logging.
				string headerJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
				// Lightweight check: header must mention RS256 explicitly before we call
				// into the full JWT validation path. The RsaSecurityKey on the validation
				// parameters already rejects tokens signed with any other algorithm.
				if (!headerJson.Contains("\"RS256\"", StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
			}
			catch
			{
				return false;
			}

			JwtSecurityTokenHandler handler = new();
			TokenValidationParameters validationParameters = GetValidationParameters();

			// Throws on a bad signature, wrong issuer or audience, or expiry. A missing key
			// surfaces as InvalidOperationException from GetValidationParameters, which the
			// general catch logs.
			principal = handler.ValidateToken(token, validationParameters, out SecurityToken validatedToken);
			return validatedToken is JwtSecurityToken;
		}
		catch (SecurityTokenException ex)
		{
			Log.WriteLogEntry("Token validation failed: " + ex.Message, ErrorCode.Warning, null, nameof(TryValidateToken));
			return false;
		}
		catch (ArgumentException)
		{
			// Malformed token (wrong number of segments, invalid base64, etc.)
			return false;
		}
		catch (Exception ex)
		{
			Log.WriteLogEntryForException(ex);
			return false;
		}
	}

	/// <summary>
	/// Restores standard base64 from base64url. A length remainder of 2 gets "==" and 3 gets "=",
	/// so 6 characters become 8. A remainder of 1 cannot be valid, and FromBase64String throws
	/// FormatException.
	/// </summary>
	private static byte[] Base64UrlDecode(string input)
	{
		string s = input.Replace('-', '+').Replace('_', '/');
		switch (s.Length % 4)
		{
			case 2: s += "=="; break;
			case 3: s += "="; break;
		}
		return Convert.FromBase64String(s);
	}

	public TokenValidationParameters GetValidationParameters()
	{
		// Fails fast with InvalidOperationException when no signing key is configured.
		if (_coreSettings?.Current?.BuiltInOAuthServerConfigurationObject?.SigningCredentials?.Key == null)
		{
			throw new InvalidOperationException("Built-in OAuth signing key is not configured.");
		}

		string[] audiences = AcceptedAudiences;
		bool validateAudience = audiences != null && audiences.Length > 0;

		// Tokens from another issuer are rejected, and so is any aud outside the list when
		// audiences are configured. Expiry is checked with five minutes of tolerance. When the
		// issuer comes from the request's base URL, a token issued under one host fails here under
		// another.
		return new TokenValidationParameters
		{
			ValidateIssuer = true,
			ValidIssuer = GetIssuer(),
			ValidateAudience = validateAudience,
			ValidAudiences = validateAudience ? audiences : null,
			ValidateLifetime = true,
			ValidateIssuerSigningKey = true,
			IssuerSigningKey = _coreSettings.Current.BuiltInOAuthServerConfigurationObject.SigningCredentials.Key,
			ClockSkew = TimeSpan.FromMinutes(5)
		};
	}

	private BuiltInOAuthServerConfiguration GetConfig()
	{
		// Never returns null, so callers can read config members without null checks.
		return _coreSettings?.Current?.BuiltInOAuthServerConfigurationObject ?? new BuiltInOAuthServerConfiguration();
	}

	private TimeSpan GetTokenLifetime()
	{
		BuiltInOAuthServerConfiguration config = GetConfig();
		// For example, 900 gives 15 minutes. Zero or negative falls back to SessionMaximumDuration
		// seconds, or to 3600 when no settings are available.
		return config.TokenLifetimeSeconds > 0
			? TimeSpan.FromSeconds(config.TokenLifetimeSeconds)
			: TimeSpan.FromSeconds(_coreSettings?.Current?.SessionMaximumDuration ?? 3600);
	}

	private TimeSpan GetRefreshTokenLifetime()
	{
		BuiltInOAuthServerConfiguration config = GetConfig();
		// Zero or negative means 30 days.
		return config.RefreshTokenLifetimeSeconds > 0
			? TimeSpan.FromSeconds(config.RefreshTokenLifetimeSeconds)
			: TimeSpan.FromDays(30);
	}

	private string GetIssuer()
	{
		BuiltInOAuthServerConfiguration config = GetConfig();
		if (!string.IsNullOrEmpty(config.Issuer))
		{
			// Trailing slashes are stripped so the issuer in tokens matches however the setting
			// was entered.
			return config.Issuer.TrimEnd('/');
		}

		// With no configured issuer, the value comes from the request and settings plus a fixed
		// suffix.
		string baseUrl = Utils.GetBaseUrl(_httpContextAccessor?.HttpContext, _coreSettings?.Current);
		// Ensure issuer ends with /builtin-oauth for consistency
		return (baseUrl + "/builtin-oauth").TrimEnd('/');
	}

	/// <summary>
	/// Stores a new 43-character base64url token with its user, client, scope and expiry. Each
	/// issue also purges expired stored tokens and stale grace-period entries.
	/// </summary>
	private string CreateRefreshToken(string username, int userId, string clientId, string scope)
	{
		string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
			.Replace("+", "-")
			.Replace("/", "_")
			.TrimEnd('=');

		DateTime now = DateTime.UtcNow;
		// The same instant is used for issue and expiry, so the stored span equals the refresh
		// lifetime exactly.
		_oauthTokenStore.StoreRefreshToken(token, username, userId, clientId, scope, now, now.Add(GetRefreshTokenLifetime()));
		_oauthTokenStore.CleanupExpiredTokens();
		CleanupGracePeriodCache();

		return token;
	}

	/// <summary>
	/// Order: grace-period replay, audience check, new token value, atomic rotation in the store,
	/// result flags, then a new access token. The response is cached under the old token.
	/// </summary>
	public bool TryExchangeRefreshToken(string refreshToken, string clientId, out string token, out int expiresIn, out string newRefreshToken, out string errorMessage)
	{
		token = null;
		expiresIn = 0;
		newRefreshToken = null;
		errorMessage = null;

		// Determine grace period window (default 60s)
		TimeSpan gracePeriod = (_coreSettings?.Current?.BuiltInOAuthServerConfigurationObject?.RefreshTokenRotationGracePeriodSeconds ?? 0) > 0
			? TimeSpan.FromSeconds(_coreSettings.Current.BuiltInOAuthServerConfigurationObject.RefreshTokenRotationGracePeriodSeconds)
			: TimeSpan.FromSeconds(60);

		// Grace-period cache: if this token was just rotated by a concurrent request, return the cached result
		if (GracePeriodCache.TryGetValue(refreshToken, out GracePeriodCacheEntry cached))
		{
			// Within the window the response is replayed without touching the store or checking
			// audiences. Null client ids compare as empty on both sides.
			if (cached.GracePeriodExpiresAt > DateTime.UtcNow)
			{
				// Return the cached result — validate clientId matches
				if (!string.Equals(cached.ClientId ?? string.Empty, clientId ?? string.Empty, StringComparison.Ordinal))
				{
					errorMessage = "Invalid client identifier.";
					return false;
				}
				token = cached.AccessToken;
				expiresIn = cached.ExpiresIn;
				newRefreshToken = cached.RefreshToken;
				return true;
			}
			// Grace period expired — remove from cache and fall through to normal validation (which will fail with invalid_grant)
			GracePeriodCache.TryRemove(refreshToken, out _);
		}

		// Runs before rotation, so a rejected client leaves the stored refresh token untouched.
		if (!ValidateAudience(clientId, out errorMessage))
		{
			Log.WriteLogEntry("Refresh token exchange failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(TryExchangeRefreshToken));
			return false;
		}

		// Generate a new refresh token before the atomic operation so we can embed it in the UPDATE
		string newRefreshTokenValue = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
			.Replace("+", "-")
			.Replace("/", "_")
			.TrimEnd('=');

		// Atomically validate and rotate the refresh token in a single transaction
		RefreshTokenExchangeResult result;
		bool rotated;
		try
		{
			// A null clientId is passed as empty, matching the normalisation in the grace-cache
			// check.
			rotated = _oauthTokenStore.TryRotateAndStoreNewToken(refreshToken, clientId ?? string.Empty, newRefreshTokenValue, DateTime.UtcNow.Add(GetRefreshTokenLifetime()), out result);
		}
		catch (Exception ex)
		{
			// The storage exception text goes only to the log; the caller gets a generic message.
			errorMessage = "A server error occurred while processing the refresh token.";
			Log.WriteLogEntry("Refresh token exchange failed for client '" + clientId + "' due to a storage error: " + ex.Message, ErrorCode.Error, null, nameof(TryExchangeRefreshToken));
			return false;
		}

		// IsExpired and IsClientMismatch on result are examined only after the store reports a
		// rotation.
		if (!rotated)
		{
			errorMessage = "Invalid refresh token.";
			Log.WriteLogEntry("Refresh token exchange failed for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(TryExchangeRefreshToken));
			return false;
		}

		if (result.IsExpired)
		{
			errorMessage = "Refresh token has expired.";
			Log.WriteLogEntry($"Refresh token exchange failed for user '{result.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeRefreshToken));
			return false;
		}

		if (result.IsClientMismatch)
		{
			errorMessage = "Invalid client identifier.";
			Log.WriteLogEntry($"Refresh token exchange failed for user '{result.Username}', client '{clientId}': {errorMessage}", ErrorCode.Warning, null, nameof(TryExchangeRefreshToken));
			return false;
		}

		// The access token's audience is the caller's clientId.
		token = GenerateToken(result.Username, result.UserId, clientId);
		expiresIn = (int)GetTokenLifetime().TotalSeconds;
		newRefreshToken = newRefreshTokenValue;

		// Cache the result for the grace period so concurrent requests with the same token can retry successfully
		GracePeriodCache[refreshToken] = new GracePeriodCacheEntry
		{
			AccessToken = token,
			RefreshToken = newRefreshToken,
			ExpiresIn = expiresIn,
			ClientId = clientId,
			GracePeriodExpiresAt = DateTime.UtcNow.Add(gracePeriod)
		};
		// The entry just added has a future expiry, so this cleanup cannot remove it.
		CleanupGracePeriodCache();

		return true;
	}

	/// <summary>
	/// Keys are collected into a list first because removing from a Dictionary while enumerating it
	/// throws. The caller must hold CodesLock.
	/// </summary>
	private static void CleanupExpiredCodes(Dictionary<string, AuthorizationCodeInfo> store)
	{
		List<string> expiredKeys = store.Where(kvp => kvp.Value.ExpiresAt < DateTime.UtcNow).Select(kvp => kvp.Key).ToList();
		foreach (string key in expiredKeys)
		{
			store.Remove(key);
		}
	}

	/// <summary>
	/// Removing inside the foreach is allowed because ConcurrentDictionary tolerates changes during
	/// enumeration. An entry expiring exactly now is kept here, but the lookup's strict
	/// greater-than already treats it as expired.
	/// </summary>
	private static void CleanupGracePeriodCache()
	{
		DateTime now = DateTime.UtcNow;
		foreach (KeyValuePair<string, GracePeriodCacheEntry> entry in GracePeriodCache)
		{
			if (entry.Value.GracePeriodExpiresAt < now)
			{
				GracePeriodCache.TryRemove(entry.Key, out _);
			}
		}
	}

	/// <summary>
	/// When audiences are configured, the client id must appear in the list exactly,
	/// case-sensitive, so null or empty ids are rejected. The method writes its own warning on
	/// rejection.
	/// </summary>
	private bool ValidateAudience(string clientId, out string errorMessage)
	{
		errorMessage = null;

		string[] acceptedAudiences = AcceptedAudiences;
		if (acceptedAudiences == null || acceptedAudiences.Length == 0)
		{
			return true; // No audience validation configured
		}

		if (!string.IsNullOrEmpty(clientId) && acceptedAudiences.Contains(clientId, StringComparer.Ordinal))
		{
			return true;
		}

		errorMessage = "The client identifier is not in the list of accepted audiences.";
		Log.WriteLogEntry("Token generation rejected for client '" + clientId + "': " + errorMessage, ErrorCode.Warning, null, nameof(ValidateAudience));
		return false;
	}

	private string GenerateToken(string username, int userId, string clientId)
	{
		// The user is carried twice under standard and JWT names: Name and preferred_username hold
		// the username, and NameIdentifier and sub hold the user id. jti is a new GUID per token.
		List<Claim> claims =
		[
			new Claim(ClaimTypes.Name, username),
			new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
			new Claim("sub", userId.ToString()),
			new Claim("jti", Guid.NewGuid().ToString()),
			new Claim("iat", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
			new Claim("preferred_username", username),
		];

		// Throws InvalidOperationException, which the token-issuing methods here do not catch,
		// when signing is not configured.
		if (_coreSettings?.Current?.BuiltInOAuthServerConfigurationObject?.SigningCredentials == null)
		{
			throw new InvalidOperationException("Built-in OAuth signing credentials are not configured.");
		}

		SecurityTokenDescriptor tokenDescriptor = new()
		{
			Subject = new ClaimsIdentity(claims),
			Expires = DateTime.UtcNow.Add(GetTokenLifetime()),
			Issuer = GetIssuer(),
			Audience = clientId,
			SigningCredentials = _coreSettings.Current.BuiltInOAuthServerConfigurationObject.SigningCredentials
		};

		JwtSecurityTokenHandler tokenHandler = new();
		SecurityToken token = tokenHandler.CreateToken(tokenDescriptor);
		// Produces the compact header.payload.signature string that TryValidateToken later splits
		// into three parts.
		return tokenHandler.WriteToken(token);
	}

	public JsonWebKey GetJsonWebKey()
	{
		// Publishes the RsaSecurityKey from settings, a separate property from the
		// SigningCredentials used to sign in GenerateToken, tagged for signature use with RS256.
		JsonWebKey jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(_coreSettings.Current.BuiltInOAuthServerConfigurationObject.RsaSecurityKey);
		jwk.Use = "sig";
		jwk.Alg = "RS256";
		return jwk;
	}
}
