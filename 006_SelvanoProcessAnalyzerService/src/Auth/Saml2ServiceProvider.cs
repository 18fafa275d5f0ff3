using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    /// <summary>
    /// The service provider side of the SAML sign-in that SamlController starts (redirect to {ServiceProviderLocation}/Saml2/SignIn)
    /// and ends (api/saml/signin reads the assertion's claims from the "Cookies" scheme). The identity provider comes from the
    /// system settings SAMLMetadataUrl (its metadata: sign-on address and signing certificates) and ServiceProviderLocation.
    /// </summary>
    public static class Saml2ServiceProvider
    {
        public static void MapSaml2Endpoints(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet("/Saml2/SignIn", () =>
            {
                // Settings and identity provider metadata are read again on every request.
                var configuration = CreateConfiguration(out var location);
                var binding = new Saml2RedirectBinding();
                // Must point at the /Saml2/Acs endpoint mapped below.
                binding.Bind(new Saml2AuthnRequest(configuration) { AssertionConsumerServiceUrl = new Uri(location + "/Saml2/Acs") });
                return Results.Redirect(binding.RedirectLocation.OriginalString);
            });

            endpoints.MapPost("/Saml2/Acs", async (HttpContext context) =>
            {
                var configuration = CreateConfiguration(out var location);
                var request = new ITfoxtec.Identity.Saml2.Http.HttpRequest { Method = "POST", Form = new NameValueCollection(), Query = new NameValueCollection() };
                // The library reads its own request type, so the posted form is copied into it.
                foreach (var (key, value) in await context.Request.ReadFormAsync())
                    request.Form.Add(key, value);

                var binding = new Saml2PostBinding();
                var response = new Saml2AuthnResponse(configuration);
                binding.ReadSamlResponse(request, response);
                // A failed status is reported before the signature is checked.
                if (response.Status != Saml2StatusCodes.Success)
                    return Results.BadRequest($"SAML sign-in failed: {response.Status}.");
                // Checks the signature against the identity provider's certificates and the audience.
                binding.Unbind(request, response);

                // Must be the "Cookies" scheme that api/saml/signin reads the claims from.
                await context.SignInAsync("Cookies", new ClaimsPrincipal(response.ClaimsIdentity));
                return Results.Redirect(location + "/api/saml/signin");
            });
        }

        private static Saml2Configuration CreateConfiguration(out string location)
        {
            var settings = Utils.Core.CoreSettings.Current;
            // The trailing slash is trimmed so the issuer, the audience and the built addresses
            // have no double slash.
            location = settings.ServiceProviderLocation.TrimEnd('/');
            var configuration = new Saml2Configuration
            {
                Issuer = location,
                CertificateValidationMode = X509CertificateValidationMode.None,
                RevocationMode = X509RevocationMode.NoCheck,
            };
            // The assertion's audience must equal ServiceProviderLocation without a trailing
            // slash.
            configuration.AllowedAudienceUris.Add(location);

            var identityProvider = new EntityDescriptor().ReadIdPSsoDescriptorFromUrl(new Uri(settings.SAMLMetadataUrl)).IdPSsoDescriptor;
            // Only the first sign-on service is used. First() throws when the metadata lists none.
            configuration.SingleSignOnDestination = identityProvider.SingleSignOnServices.First().Location;
            // Unbind checks the response signature against these certificates.
            configuration.SignatureValidationCertificates.AddRange(identityProvider.SigningCertificates);
            return configuration;
        }
    }
}
