/*
 * Shared base for the managers: it holds the injected object factory and logger and chooses the
 * web-service provider that each call uses. A provider passed to OverrideWebServiceProvider takes
 * precedence over the subclass's DefaultDataProvider, and passing null restores the default.
 */
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public abstract class ObjectManagerBase : IObjectManager
    {
        private ISelvanoWebServiceDataProvider webServiceProviderOverride;

        protected ObjectManagerBase(IObjectFactory objectFactoryInstance, ILogger logInstance)
        {
            ObjectFactory = objectFactoryInstance;
            Logger = logInstance;
        }

        protected abstract ISelvanoWebServiceDataProvider DefaultDataProvider { get; }

        protected ILogger Logger { get; private set; }

        protected IObjectFactory ObjectFactory { get; private set; }

        /// <summary>
        /// Gets the web service data provider.
        /// </summary>
        /// <value>The web service data provider.</value>
        protected ISelvanoWebServiceDataProvider DataProvider
        {
            get
            {
                // Evaluated on every access, so the default is re-read from the subclass each
                // time, and a null result logs a warning every time.
                ISelvanoWebServiceDataProvider dataProvider = webServiceProviderOverride ?? DefaultDataProvider;
                if (dataProvider == null)
                {
                    Logger.Warn("Could not create data provider.");
                }
                return dataProvider;
            }
        }

        public void OverrideWebServiceProvider(ISelvanoWebServiceDataProvider overridingDataProvider)
        {
            webServiceProviderOverride = overridingDataProvider;
        }
    }
}
