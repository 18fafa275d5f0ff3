/*
 * Gives generic web-service access for objects of any type: reading one property of an object, and
 * running an arbitrary query whose rows become GenericObject instances. Both operations take their
 * provider through ObjectManagerBase, so an override set there wins over the configuration's
 * provider. A missing provider yields an empty string or an empty list, and the service is not
 * called. CheckServiceClientDataConnection only reads DataProvider, which makes the provider be
 * obtained; any exception raised while obtaining it reaches its caller.
 */
using System.Collections.Generic;
using System.Linq;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public class GenericObjectManager : ObjectManagerBase, IGenericObjectManager
    {
        private readonly IConfiguration webServiceConfiguration;

        [Inject]
        public GenericObjectManager(IConfiguration configuration, IObjectFactory objectFactoryInstance,
                                    ILogger loggerInstance) : base(objectFactoryInstance, loggerInstance)
        {
            webServiceConfiguration = configuration;
        }

        /// <summary>
        /// A null configuration gives a null default provider, and the base class then logs a
        /// warning.
        /// </summary>
        protected override ISelvanoWebServiceDataProvider DefaultDataProvider
        {
            get
            {
                if (webServiceConfiguration == null)
                {
                    return null;
                }
                return webServiceConfiguration.DataProvider;
            }
        }

        /// <summary>
        /// Gets the property of the object.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <param name="property">The property.</param>
        /// <returns></returns>
        public string GetObjectsProperty(string objectId, string property)
        {
            ISelvanoWebServiceDataProvider provider = DataProvider;
            if (provider == null)
            {
                // Callers cannot tell a missing provider from a property whose value is empty.
                return string.Empty;
            }
            return provider.GetProperty(objectId, property);
        }

        /// <summary>
        /// Gets the objects trough query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns></returns>
        public List<GenericObject> GetQueriedObjects(string query, string attributes)
        {
            ISelvanoWebServiceDataProvider provider = DataProvider;
            if (provider == null)
            {
                return new List<GenericObject>(0);
            }
            ResultSet results = provider.ExecuteQuery(query, attributes);
            Logger.Debug("Found {0} objects.", results.TotalResultsReturned);
            // A count of zero or less returns a fresh empty list without reading ChildElements.
            if (results.TotalResultsReturned <= 0)
            {
                return new List<GenericObject>(0);
            }
            // The list is filled eagerly, unlike the deferred Select used by the other managers,
            // so the factory runs once per row and the caller gets a materialized list it may
            // modify.
            var objects = new List<GenericObject>();
            foreach (ResultObject item in results.ChildElements.OfType<ResultObject>())
            {
                GenericObject o = ObjectFactory.CreateObject<GenericObject>(item);
                objects.Add(o);
            }
            return objects;
        }

        /// <summary>
        /// Test to check if the websevice connection is available.
        /// </summary>
        public void CheckServiceClientDataConnection()
        {
            // ReSharper disable once UnusedVariable
            ISelvanoWebServiceDataProvider provider = DataProvider;
        }
    }
}
