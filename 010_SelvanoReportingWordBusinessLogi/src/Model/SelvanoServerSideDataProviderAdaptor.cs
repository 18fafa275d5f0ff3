/*
 * Gives server-side code three read operations over the web service: one property of an object, an
 * image, and the ids matched by a query. Each call fetches the settable WebServiceDataProvider
 * through GetDataProvider, which logs a warning when it is null. In that case the property and
 * image calls return null and the id query returns an empty list, without calling the service.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public sealed class SelvanoServerSideDataProviderAdaptor : ISelvanoDataProviderAdaptor
    {
        private readonly ILogger logger;
        private readonly IService service;

        [Inject]
        public SelvanoServerSideDataProviderAdaptor(ISelvanoWebServiceDataProvider dataProvider, IService serviceClient,
                                                ILogger loggerInstance)
        {
            logger = loggerInstance;
            WebServiceDataProvider = dataProvider;
            service = serviceClient;
        }

        /// <summary>
        /// The public setter lets the provider be swapped after construction, and each call reads
        /// the current value.
        /// </summary>
        public ISelvanoWebServiceDataProvider WebServiceDataProvider { get; set; }

        public string GetObjectProperty(string objectId, string propertyName)
        {
            ISelvanoWebServiceDataProvider provider = GetDataProvider();
            if (provider != null)
            {
                return provider.GetProperty(objectId, propertyName);
            }
            return null;
        }

        public Image GetImage(string imageObjectId, string options)
        {
            ISelvanoWebServiceDataProvider provider = GetDataProvider();
            if (provider != null)
            {
                return provider.GetImage(imageObjectId, options);
            }
            return null;
        }

        public IEnumerable<string> GetObjectIdsByQuery(string query, string criteria, string sortBy, string options)
        {
            ISelvanoWebServiceDataProvider provider = GetDataProvider();
            if (provider == null)
            {
                return new List<string>(0);
            }
            // Only the FullId attribute is requested, and only each row's Id is read from the
            // results.
            ResultSet results = provider.ExecuteQuery(query, criteria, sortBy, options, "FullId");
            logger.Debug("Got {0} results with query {1}", results.TotalResultsReturned, query);
            // A zero or negative count returns a fresh empty list without touching ChildElements.
            if (results.TotalResultsReturned <= 0)
            {
                return new List<string>(0);
            }
            // ToList materializes the ids, so the caller gets a finished list instead of a
            // deferred query.
            return results.ChildElements.OfType<ResultObject>().Select(resultObject => resultObject.Id).ToList();
        }

        private ISelvanoWebServiceDataProvider GetDataProvider()
        {
            ISelvanoWebServiceDataProvider provider = WebServiceDataProvider;
            if (provider == null)
            {
                logger.Warn("Could not get data provider.");
            }
            return provider;
        }
    }
}
