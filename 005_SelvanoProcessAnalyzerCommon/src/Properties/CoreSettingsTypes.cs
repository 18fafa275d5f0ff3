using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Selvano.ProcessAnalyzer.Common.Properties
{
	/// <summary>
	/// An environment variable with optional custom name.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class EnvVarAttribute: Attribute
	{
		public EnvVarAttribute(string name = null)
		{
			Name = name;
		}

		/// <summary>
		/// The name under which the setting is available from env var sources.
		/// </summary>
		public string Name { get; }
	}

	/// <summary>
	/// A setting from the database.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class DatabaseOnlyAttribute: Attribute
	{
		public DatabaseOnlyAttribute()
		{
		}
	}

	/// <summary>
	/// A property that can be loaded from database and/or overridden by env variables.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	internal sealed class SystemSettingAttribute: Attribute
	{
		public SystemSettingAttribute(SystemSettingAccess access = SystemSettingAccess.ReadWrite)
		{
			Access = access;
		}

		/// <summary>
		/// The access to the property.
		/// </summary>
		public SystemSettingAccess Access { get; }

		public SystemSettingValueType Type { get; set; }

		/// <summary>
		/// If <see cref="Type"/> is <see cref="SystemSettingValueType.Json"/>, 
		/// contains the type of the value. For other settings this is ignored.
		/// </summary>
		public Type JsonValueType { get; set; }
	}

	/// <summary>
	/// A secret property, i.e. we must not display the value to users.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	internal sealed class SystemSettingSecretAttribute: Attribute
	{
		public SystemSettingSecretAttribute()
		{
		}
	}

	internal sealed class SystemSettingMetadata
	{
		internal SystemSettingMetadata(string name, SystemSettingAccess access, SystemSettingValueType type, Type jsonValueType)
		{
			Name = name;
			Access = access;
			Type = type;
			JsonValueType = jsonValueType;
		}

		internal string Name { get; }
		internal SystemSettingAccess Access { get; }
		internal SystemSettingValueType Type { get; }
		internal Type JsonValueType { get; }
	}

	/// <summary>
	/// This is stored to database by CoreSettingsProvider
	/// </summary>
	public class ExternalOAuthServerConfiguration
	{
		private ConfigurationManager<OpenIdConnectConfiguration> _openIdConfigManager;
		public string Authority { get; set; }
		public string AuthorizeUrlOverride { get; set; }
		public string TokenUrlOverride { get; set; }
		public string UserInfoUrlOverride { get; set; }
		public string Audience { get; set; }
		public string UserNameClaim { get; set; } = "preferred_username";
		[SystemSettingSecretAttribute]
		public string ClientSecret { get; set; }
		public string Issuer { get; set; }
		public string UserGroupsClaim { get; set; }

		/// <summary>
		/// Parses a JSON string into an ExternalOAuthServerConfiguration instance.
		/// Returns null if the input is null, empty, or invalid.
		/// </summary>
		public static ExternalOAuthServerConfiguration Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return null;
			}
			try
			{
				// Any malformed JSON or type mismatch is swallowed and reported as null, the same
				// result as an empty setting.
				return JsonSerializer.Deserialize<ExternalOAuthServerConfiguration>(json, 
					new JsonSerializerOptions {  PropertyNameCaseInsensitive = true } );
			}
			catch
			{
				return null;
			}
		}

		public ConfigurationManager<OpenIdConnectConfiguration> GetOpenIdConfigManager()
		{
			// Throws when Authority is null, so callers must check that an authority is configured
			// before asking for discovery.
			var normalizedAuthority = Authority.TrimEnd('/');
			_openIdConfigManager ??= new ConfigurationManager<OpenIdConnectConfiguration>(
				normalizedAuthority + "/.well-known/openid-configuration",
				new OpenIdConnectConfigurationRetriever(),
				new HttpDocumentRetriever());
			return _openIdConfigManager;
		}
		public async Task<OpenIdConnectConfiguration> GetOpenIdConfig()
		{
			return await GetOpenIdConfigManager().GetConfigurationAsync();
		}
	}

	/// <summary>
	/// This is stored to database by CoreSettingsProvider
	/// </summary>
	public class BuiltInOAuthServerConfiguration
	{
		public string Issuer { get; set; } = "";
		public string[] AcceptedAudiences { get; set; } = [];
		public int TokenLifetimeSeconds { get; set; } = 3600;
		public int RefreshTokenLifetimeSeconds { get; set; } = 2592000; // 30 days
		public int RefreshTokenRotationGracePeriodSeconds { get; set; } = 60; // Grace period for old refresh tokens after rotation

		[SystemSettingSecretAttribute]
		public string SigningKey { get; set; }
		[JsonIgnore]
		public RsaSecurityKey RsaSecurityKey
		{
			get
			{
				// The key is resolved once per instance; changing SigningKey afterwards has no
				// effect on an already built key or on SigningCredentials.
				if (_rsaSecurityKey != null)
				{
					return _rsaSecurityKey;
				}
				RSA localRsaKey;
				if (string.IsNullOrEmpty(SigningKey))
				{
					// Every instance without a configured key shares one process-wide 2048-bit
					// key, so tokens signed with it stop validating after a restart and differ
					// between servers.
					localRsaKey = GenerateDefaultRsaKey();
				}
				else
				{
					localRsaKey = ImportRsaKey(SigningKey);
				}
				_rsaSecurityKey = new RsaSecurityKey(localRsaKey)
				{
					KeyId = GenerateKeyId(localRsaKey)
				};


				return _rsaSecurityKey;
			}
		}

		/// <summary>
		/// Lazy makes the shared fallback key be created at most once per process, on first use.
		/// </summary>
		private static readonly Lazy<RSA> DefaultRsaKey = new(() => RSA.Create(2048));

		/// <summary>
		/// Default instance of RSA for signing, used when no signing key is configured.
		/// </summary>
		private static RSA GenerateDefaultRsaKey()
		{
			return DefaultRsaKey.Value;
		}

		/// <summary>
		/// Imports an RSA key from JWK or PEM format.
		/// </summary>
		private static RSA ImportRsaKey(string rsaKeyJson)
		{
			try
			{
				string keyTrimmed = rsaKeyJson.Trim();

				if (keyTrimmed.StartsWith("-----BEGIN"))
				{
					var rsa = RSA.Create();
					rsa.ImportFromPem(keyTrimmed.AsSpan());
					
					// Verify the key contains private key parameters by attempting to export them
					try
					{
						// Exporting private parameters fails for a public-only key, which turns a
						// key that could only verify into a clear error at load time.
						rsa.ExportParameters(includePrivateParameters: true);
					}
					catch (CryptographicException)
					{
						throw new InvalidOperationException(
							"PEM key must contain a private key for token signing. A public key cannot be used for signing.");
					}
					
					return rsa;
				}
				else if (keyTrimmed.StartsWith("{"))
				{
					// A JSON object without "kty" falls through to the unrecognized-format error
					// below.
					var jsonDocument = JsonDocument.Parse(keyTrimmed).RootElement;
					if (jsonDocument.TryGetProperty("kty", out _))
					{
						var jwk = new JsonWebKey(keyTrimmed);
						
						// Verify this is a private key (JWK "d" parameter required for signing)
						if (string.IsNullOrEmpty(jwk.D))
						{
							throw new InvalidOperationException(
								"JWK must contain private key parameter 'd' for token signing.");
						}
						
						var rsa = RSA.Create();
						rsa.ImportParameters(new RSAParameters
						{
							Modulus = Base64UrlEncoder.DecodeBytes(jwk.N),
							Exponent = Base64UrlEncoder.DecodeBytes(jwk.E),
							D = Base64UrlEncoder.DecodeBytes(jwk.D),
							P = string.IsNullOrEmpty(jwk.P) ? null : Base64UrlEncoder.DecodeBytes(jwk.P),
							Q = string.IsNullOrEmpty(jwk.Q) ? null : Base64UrlEncoder.DecodeBytes(jwk.Q),
							DP = string.IsNullOrEmpty(jwk.DP) ? null : Base64UrlEncoder.DecodeBytes(jwk.DP),
							DQ = string.IsNullOrEmpty(jwk.DQ) ? null : Base64UrlEncoder.DecodeBytes(jwk.DQ),
							InverseQ = string.IsNullOrEmpty(jwk.QI) ? null : Base64UrlEncoder.DecodeBytes(jwk.QI)
						});
						return rsa;
					}
				}
				throw new InvalidOperationException("Unrecognized key format.");
			}
			catch (Exception ex)
			{
				// Every failure, including the private-key checks above, is logged and rethrown
				// wrapped, with the inner exception keeping the specific reason.
				Log.WriteLogEntry("Failed to import RSA key: " + ex.Message, ErrorCode.Error, null);
				throw new InvalidOperationException("Invalid RSA signing key format. Please provide a valid JWK or PEM formatted key.", ex);
			}
		}

		/// <summary>
		/// Generates a key id by base64url encoding the SHA-256 hash of the public key modulus,
		/// truncated to 22 characters.
		/// </summary>
		private static string GenerateKeyId(RSA rsa)
		{
			// The key id depends only on the public modulus, so the same configured key always
			// yields the same kid across restarts and servers. A 32-byte hash base64url-encodes to
			// 43 characters, and 22 of them are kept.
			var publicKeyParameters = rsa.ExportParameters(includePrivateParameters: false);
			using var sha256 = SHA256.Create();
			var publicKeyHash = sha256.ComputeHash(publicKeyParameters.Modulus);
			return Base64UrlEncoder.Encode(publicKeyHash).Substring(0, 22);
		}

		[JsonIgnore]
		public SigningCredentials SigningCredentials
		{
			get
			{
				// RS256 matches the RSA key above; the credentials are built once and then reused.
				signingCredentials ??= new SigningCredentials(RsaSecurityKey, "RS256");
				return signingCredentials;
			}
		}
		private SigningCredentials signingCredentials;
		private RsaSecurityKey _rsaSecurityKey;
		public bool DisableExternalOAuthForwarding { get; set; }

		/// <summary>
		/// List of clients allowed to authenticate using the built-in OAuth server.
		/// Each client is defined by a client_id and client_secret.
		/// </summary>
		public List<ClientCredentialEntry> ClientCredentials { get; set; }

		/// <summary>
		/// Parses a JSON string into a BuiltInOAuthServerConfiguration instance.
		/// Returns null if the input is null, empty, or invalid.
		/// </summary>
		public static BuiltInOAuthServerConfiguration Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				return null;
			}
			try
			{
				return JsonSerializer.Deserialize<BuiltInOAuthServerConfiguration>(json,
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Finds a client credential entry by client_id.
		/// </summary>
		public ClientCredentialEntry FindClientCredential(string clientId)
		{
			// Client ids match exactly and case-sensitively. The result is null when no clients
			// are configured or none match; with duplicate ids the first entry wins.
			return ClientCredentials?.Find(c => string.Equals(c.ClientId, clientId, StringComparison.Ordinal));
		}
	}

	/// <summary>
	/// A single entry in <see cref="BuiltInOAuthServerConfiguration.ClientCredentials"/>.
	/// </summary>
	public class ClientCredentialEntry
	{
		public string ClientId { get; set; }
		[SystemSettingSecretAttribute]
		public string ClientSecret { get; set; }
		public string MappedUserLoginName { get; set; }
		public string Description { get; set; }
	}

	/// <summary>
	/// Contains the configuration for the process analyzer MCP server.
	/// </summary>
	public class McpServerConfiguration
	{
		[SystemSettingSecretAttribute]
		public string McpApiKey { get; set; }
		public int ApiRateLimitForSingleUser { get; set; } = 60;
		/// <summary>
		/// A limit of zero or below turns rate limiting off.
		/// </summary>
		public bool ApiRateLimitEnabled => ApiRateLimitForSingleUser > 0;
		public string ServerInstructions { get; set; }
		public string[] EnabledPrimitives { get; set; }

		/// <summary>
		/// Parses a JSON string into a McpServerConfiguration instance.
		/// Returns null if the input is null, empty, or invalid.
		/// </summary>
		public static McpServerConfiguration Parse(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
			{
				// A missing setting means no MCP server, except inside a Snowpark container, where
				// default settings are used instead.
				if (!Constants.RunningInSnowparkContainer)
				{
					return null;
				}
				return new McpServerConfiguration();
			}
			try
			{
				return JsonSerializer.Deserialize<McpServerConfiguration>(json,
					new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			}
			catch
			{
				return null;
			}
		}
	}
}
