namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// SAML sign-in (SamlController): configured when the system settings give the identity provider's metadata and the service's address.
    /// </summary>
    public static class SAMLUtils
    {
        public static bool SamlConfigured
            => !string.IsNullOrEmpty(Utils.Core.CoreSettings.Current.SAMLMetadataUrl) && !string.IsNullOrEmpty(Utils.Core.CoreSettings.Current.ServiceProviderLocation);
    }
}
