/*
 * Wraps the data provider held by a remote configuration with null-tolerant lookups of object
 * properties, images and query results. Each call fetches the provider anew through
 * GetDataProvider, which logs a warning when it is absent; the callers then return null or an
 * empty list instead of calling out. Query results are reduced to a list of object ids.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public sealed class SelvanoDataProviderAdaptor : ISelvanoDataProviderAdaptor
    {
        private readonly ILogger logger;
        private readonly IConfiguration remoteConfiguration;

        [Inject]
        public SelvanoDataProviderAdaptor(IConfiguration remoteConfigurationInstance, ILogger loggerInstance)
        {
            logger = loggerInstance;
            remoteConfiguration = remoteConfigurationInstance;
        }

        /// <summary>
        /// Returns the configuration's current provider directly, without the warning or null
        /// handling the other members apply.
        /// </summary>
        public ISelvanoWebServiceDataProvider WebServiceDataProvider
        {
            get { return remoteConfiguration.DataProvider; }
        }

        public string GetObjectProperty(string objectId, string propertyName)
        {
            ISelvanoWebServiceDataProvider dataProvider = GetDataProvider();
            if(dataProvider != null)
            {
                return dataProvider.GetProperty(objectId, propertyName);
            }
            return null;
        }

        public Image GetImage(string imageObjectId, string options)
        {
            ISelvanoWebServiceDataProvider dataProvider = GetDataProvider();
            if(dataProvider != null)
            {
                return dataProvider.GetImage(imageObjectId, options);
            }
            return null;

        }

        public IEnumerable<string> GetObjectIdsByQuery(string query, string criteria, string sortBy, string options)
        {
            ISelvanoWebServiceDataProvider dataProvider = GetDataProvider();

            if(dataProvider == null)
            {
                return new List<string>(0);
            }

            // The fifth argument "FullId" is passed as it stands, and the reported count is logged
            // before any result is read.
            ResultSet results = dataProvider.ExecuteQuery(query, criteria, sortBy, options, "FullId");
            logger.Debug("Got {0} results with query {1}", results.TotalResultsReturned, query);

            // A zero or negative count returns an empty list without touching the child elements.
            if (results.TotalResultsReturned <= 0)
            {
                return new List<string>(0);
            }

            return results.ChildElements.OfType<ResultObject>().Cast<ResultObject>().Select(resultObject => resultObject.Id).ToList();
        }

        /// <summary>
        /// Reads the provider on every call rather than caching it, so a provider later replaced in
        /// the configuration is picked up; a null provider is only logged and each caller chooses
        /// its own fallback.
        /// </summary>
        private ISelvanoWebServiceDataProvider GetDataProvider()
        {
            ISelvanoWebServiceDataProvider dataProvider = remoteConfiguration.DataProvider;

            if(dataProvider == null)
            {
                logger.Warn("Could not get data provider.");
            }
            return dataProvider;
        }
    }
}
