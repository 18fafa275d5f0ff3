using System;

namespace Selvano.Reporting.Word.BusinessLogic
{
    using Ninject.Core;

    using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

    /// <summary>
    /// The configuration.
    /// </summary>
    public class Configuration : IConfiguration
    {
        /// <summary>
        /// The exception handler.
        /// </summary>
        private readonly IExceptionHandler exceptionHandler;
        /// <summary>
        /// Created lazily on first read of DataProvider and cleared by ReleaseDataProvider, so it
        /// is null until a session has been opened and again after any release.
        /// </summary>
        private ISelvanoWebServiceDataProvider webServiceDataProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="Configuration"/> class.
        /// </summary>
        [Inject]
        public Configuration(IExceptionHandler exceptionHandlerInstance)
        {
            exceptionHandler = exceptionHandlerInstance;
        }

        /// <summary>
        /// Gets or sets the Server URL
        /// </summary>
        public Uri ServerUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether use Windows authentication
        /// </summary>
        public bool UseIwa { get; set; }

        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the active products
        /// </summary>
        public SelvanoProducts Products { get; set; }

        /// <summary>
        /// Gets the web service data provider
        /// </summary>
        public ISelvanoWebServiceDataProvider DataProvider
        {
            get
            {
                // Each read may open a session, block in the retry loop or throw, so callers
                // should keep the returned reference rather than reading this property repeatedly.
                return GetWebServiceDataProvider();
            }
        }

        /// <summary>
        /// The is active.
        /// </summary>
        /// <param name="product">
        /// The product.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool IsActive(SelvanoProducts product)
        {
            // True only when every flag in product is set, so a combined value needs all its
            // modules; passing None always returns true.
            return (Products & product) == product;
        }

        /// <summary>
        /// The replace.
        /// </summary>
        /// <param name="newConfigurationSettings">
        /// The new configuration settings.
        /// </param>
        public void Replace(IConfiguration newConfigurationSettings)
        {
            // A null replacement keeps the current settings and the open session untouched.
            if (newConfigurationSettings == null)
            {
                return;
            }

            // Products is not copied, so the active modules survive a replace; only connection
            // settings change.
            ServerUrl = newConfigurationSettings.ServerUrl;
            UserName = newConfigurationSettings.UserName;
            Password = newConfigurationSettings.Password;
            UseIwa = newConfigurationSettings.UseIwa;
            // Drops the current session so the next DataProvider read reconnects with the new
            // settings.
            ReleaseDataProvider();
        }

        /// <summary>
        /// The configure.
        /// </summary>
        /// <param name="url">
        /// The url.
        /// </param>
        /// <param name="userName">
        /// The user name.
        /// </param>
        /// <param name="useIWA">
        /// The use IWA.
        /// </param>
        /// <param name="processGuideUIActive">
        /// The process guide UI active.
        /// </param>
        /// <param name="scoreCardUIActive">
        /// The score card UI active.
        /// </param>
        /// <param name="portalUIActive">
        /// The portal UI active.
        /// </param>
        /// <exception cref="UriFormatException">
        /// </exception>
        public void Configure(string url, string userName, bool useIWA, bool processGuideUIActive, bool scoreCardUIActive, bool portalUIActive)
        {
            // Throws UriFormatException before any field changes, so a bad url leaves the previous
            // settings intact.
            ServerUrl = new Uri(url);
            UserName = userName;
            // The password is always cleared here and must be set afterwards or supplied through
            // the exception handler.
            Password = string.Empty;
            UseIwa = useIWA;
            ReleaseDataProvider();

            // Reset first so modules from an earlier call do not stay active; the flags below are
            // then added with OR.
            Products = SelvanoProducts.None;

            if (processGuideUIActive)
            {
                Products |= SelvanoProducts.ProcessGuide;
            }

            if (scoreCardUIActive)
            {
                Products |= SelvanoProducts.ScoreCard;
            }

            if (portalUIActive)
            {
                Products |= SelvanoProducts.Portal;
            }
        }

        /// <summary>
        /// The release data provider.
        /// </summary>
        private void ReleaseDataProvider()
        {
            if (webServiceDataProvider == null)
            {
                return;
            }

            // CloseSession runs before Dispose so the session ends while the client is still
            // usable.
            webServiceDataProvider.CloseSession();
            var disposable = webServiceDataProvider as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }

            // Cleared so the next DataProvider read resolves a new instance and opens a new
            // session.
            webServiceDataProvider = null;
        }

        /// <summary>
        /// The get web service data provider.
        /// </summary>
        /// <returns>
        /// The <see cref="ISelvanoWebServiceDataProvider"/>.
        /// </returns>
        private ISelvanoWebServiceDataProvider GetWebServiceDataProvider()
        {
            if (webServiceDataProvider == null)
            {
                // Resolved from whatever kernel SingletonKernel.Initialize last set up, so
                // Initialize must run before this.
                webServiceDataProvider = SingletonKernel.Instance.Get<ISelvanoWebServiceDataProvider>();

                // Set to true both when a session opens and when the attempt is abandoned; in the
                // second case the provider has been released and null is returned.
                var loop = false;

                while (!loop)
                {
                    try
                    {
                        webServiceDataProvider.UseIwa = UseIwa;
                        loop = webServiceDataProvider.OpenSession(ServerUrl, UserName, Password);
                        if (!loop)
                        {
                            ReleaseDataProvider();
                            loop = true;
                            continue;
                        }

                        if (UseIwa)
                        {
                            // With Windows authentication a query is sent right after opening, so
                            // an authentication failure surfaces here as an exception and goes
                            // through the same retry path.
                            webServiceDataProvider.ExecuteQuery("[UM].Group", "name");
                        }
                    }
                    catch (SelvanoWebServiceException e)
                    {
                        // Without a handler the exception is rethrown after cleanup, so no
                        // half-open provider remains.
                        if (exceptionHandler == null)
                        {
                            ReleaseDataProvider();
                            throw;
                        }

                        // When the handler declines, the loop ends with the provider released and
                        // the getter returns null instead of throwing.
                        if (!exceptionHandler.HandleException(e))
                        {
                            ReleaseDataProvider();
                            loop = true;
                            continue;
                        }

                        // The handler may supply new settings, for example after asking for a new
                        // login; the loop then tries again with them on the same provider
                        // instance.
                        var newConfig = exceptionHandler.GetNewConfiguration(this);

                        if (newConfig != null)
                        {
                            ServerUrl = newConfig.ServerUrl;
                            UserName = newConfig.UserName;
                            Password = newConfig.Password;
                            UseIwa = newConfig.UseIwa;
                        }
                        else
                        {
                            // A null configuration means give up: the provider is released and
                            // null is returned.
                            ReleaseDataProvider();
                            loop = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Whatever else ends OpenSession (a timeout, ...) may have left a session whose
                        // license was not checked, so the provider is released before the rethrow too.
                        ReleaseDataProvider();
                        throw;
                    }
                }
            }

            // May be null when a session could not be opened.
            return webServiceDataProvider;
        }
    }
}
