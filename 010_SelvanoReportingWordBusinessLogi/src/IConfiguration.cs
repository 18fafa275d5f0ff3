using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.BusinessLogic
{
    public interface IConfiguration
    {
        System.Uri ServerUrl { get; }

        /// <summary>
        /// When true, Windows integrated authentication is used in place of the UserName and
        /// Password values.
        /// </summary>
        bool UseIwa { get; }

        string UserName { get; }

        string Password { get; }

        /// <summary>
        /// Holds the products as flags, so one configuration can stand for several products at
        /// once.
        /// </summary>
        SelvanoProducts Products { get; }

        /// <summary>
        /// The provider for this server; a manager can replace its own provider through
        /// IObjectManager.OverrideWebServiceProvider.
        /// </summary>
        ISelvanoWebServiceDataProvider DataProvider { get; }

        /// <summary>
        /// Determines whether this configuration is active for a particular product.
        /// </summary>
        /// <param name="product">The product</param>
        /// <returns>True if product is part of this server configuration.</returns>
        bool IsActive(SelvanoProducts product);

        /// <summary>
        /// Replaces the properties of this current configuration with the properties of the
        /// new configuration object, overwriting everything defined in the default object.
        /// </summary>
        /// <param name="newConfigurationSettings">The new configuration settings to use.</param>
        void Replace(IConfiguration newConfigurationSettings);
    }
}
