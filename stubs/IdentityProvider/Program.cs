// Stand-in for the outside identity provider of the service's external sign-in: OpenID Connect (OAuthController) and SAML 2.0 (SamlController).
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens.Saml2;

// Settings (command line or environment): Urls (https: the service reads discovery over HTTPS only), UserName and Groups
// of the user who signs in, CertificatePath (the TLS certificate, made on first start; trust it as a CA on the service's machine).
var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;
var userName = configuration["UserName"] ?? "sso.user";
var groups = (configuration["Groups"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
var certificatePath = configuration["CertificatePath"] ?? Path.Combine(AppContext.BaseDirectory, "identity-provider.pfx");

var certificate = LoadOrCreateCertificate(certificatePath);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();

var signingKey = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
var codes = new ConcurrentDictionary<string, (string ClientId, string RedirectUri)>();
string Issuer(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

app.MapGet("/.well-known/openid-configuration", (HttpContext context) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = Issuer(context),
    ["authorization_endpoint"] = Issuer(context) + "/authorize",
    ["token_endpoint"] = Issuer(context) + "/token",
    ["userinfo_endpoint"] = Issuer(context) + "/userinfo",
    ["jwks_uri"] = Issuer(context) + "/jwks",
    ["response_types_supported"] = new[] { "code" },
    ["subject_types_supported"] = new[] { "public" },
    ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
}));

app.MapGet("/jwks", () =>
{
    var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(signingKey);
    return Results.Json(new { keys = new[] { new { kty = jwk.Kty, use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
});

// The user signs in at once: the browser goes straight back to the service with a code.
app.MapGet("/authorize", (string client_id, string redirect_uri, string state) =>
{
    // The code is kept until it is used and never expires, and no sign-in request parameter other
    // than client_id, redirect_uri and state is read.
    var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
    codes[code] = (client_id, redirect_uri);
    var separator = redirect_uri.Contains('?') ? "&" : "?";
    return Results.Redirect($"{redirect_uri}{separator}code={WebUtility.UrlEncode(code)}&state={WebUtility.UrlEncode(state)}");
});

app.MapPost("/token", async (HttpContext context) =>
{
    var form = await context.Request.ReadFormAsync();
    // Only the grant type, the one-time code and its redirect_uri are checked. No client secret or
    // other client authentication is asked for, unlike an OpenID Connect provider serving a
    // confidential client.
    if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var grant) || grant.RedirectUri != form["redirect_uri"])
        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

    var claims = new List<Claim> { new("sub", userName), new("preferred_username", userName) };
    claims.AddRange(groups.Select(group => new Claim("groups", group)));
    var handler = new JwtSecurityTokenHandler();
    // The same signed token is returned as both the access token and the ID token. It carries no
    // nonce claim, while OpenID Connect requires an ID token to echo the nonce of a sign-in
    // request that sent one.
    var token = handler.WriteToken(new JwtSecurityToken(Issuer(context), grant.ClientId, claims, DateTime.UtcNow, DateTime.UtcNow.AddMinutes(10),
        new SigningCredentials(signingKey, SecurityAlgorithms.RsaSha256)));
    return Results.Json(new { access_token = token, id_token = token, token_type = "Bearer", expires_in = 600 });
});

// Answers without reading any bearer token, unlike the OpenID Connect UserInfo endpoint, which
// requires a valid access token.
app.MapGet("/userinfo", () => Results.Json(new Dictionary<string, object> { ["sub"] = userName, ["preferred_username"] = userName, ["groups"] = groups }));

// SAML 2.0: the metadata the service reads (SAMLMetadataUrl = <Urls>/saml/metadata), and the single sign-on endpoint that
// answers an authentication request with a signed assertion for the user, posted to the service's assertion consumer.
Saml2Configuration SamlConfiguration(HttpContext context) => new()
{
    Issuer = Issuer(context) + "/saml",
    SigningCertificate = certificate,
    CertificateValidationMode = X509CertificateValidationMode.None,
    RevocationMode = X509RevocationMode.NoCheck,
};

app.MapGet("/saml/metadata", (HttpContext context) =>
{
    var entityDescriptor = new EntityDescriptor(SamlConfiguration(context))
    {
        IdPSsoDescriptor = new IdPSsoDescriptor
        {
            SigningCertificates = new[] { certificate },
            SingleSignOnServices = new[] { new SingleSignOnService { Binding = ProtocolBindings.HttpRedirect, Location = new Uri(Issuer(context) + "/saml/sso") } },
            NameIDFormats = new[] { NameIdentifierFormats.Unspecified },
        },
    };
    return Results.Content(new Saml2Metadata(entityDescriptor).CreateMetadata().ToXml(), "application/samlmetadata+xml");
});

app.MapGet("/saml/sso", (HttpContext context) =>
{
    var configuration = SamlConfiguration(context);
    var request = new ITfoxtec.Identity.Saml2.Http.HttpRequest
    {
        Method = "GET",
        QueryString = context.Request.QueryString.Value,
        Query = new System.Collections.Specialized.NameValueCollection(),
    };
    foreach (var (key, value) in context.Request.Query)
        request.Query.Add(key, value);
    var redirectBinding = new Saml2RedirectBinding();
    var authnRequest = new Saml2AuthnRequest(configuration);
    redirectBinding.ReadSamlRequest(request, authnRequest);

    var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userName) };
    claims.AddRange(groups.Select(group => new Claim("groups", group)));
    var response = new Saml2AuthnResponse(configuration)
    {
        InResponseTo = authnRequest.Id,
        Status = Saml2StatusCodes.Success,
        Destination = authnRequest.AssertionConsumerServiceUrl,
        NameId = new Saml2NameIdentifier(userName, NameIdentifierFormats.Unspecified),
        ClaimsIdentity = new ClaimsIdentity(claims),
    };
    response.CreateSecurityToken(authnRequest.Issuer, AuthnContextClassTypes.PasswordProtectedTransport);
    var postBinding = new Saml2PostBinding { RelayState = redirectBinding.RelayState };
    return Results.Content(postBinding.Bind(response).PostContent, "text/html");
});

app.Run();

static X509Certificate2 LoadOrCreateCertificate(string path)
{
    if (File.Exists(path))
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);

    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx));
    File.WriteAllText(Path.ChangeExtension(path, ".crt"), certificate.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12FromFile(path, null);
}
