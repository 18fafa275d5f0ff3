/*
 * Lists the actions related to one object by querying the web service supplied by the injected
 * configuration, taking the provider through ObjectManagerBase's selection. When no provider is
 * available or the query reports no results, an empty list comes back; otherwise each result row
 * becomes an Action through the object factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;
using Action = Selvano.Reporting.Word.BusinessLogic.Model.Objects.Action;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    public class ActionsManager : ObjectManagerBase, IActionsManager
    {
        private readonly IConfiguration webServiceConfiguration;

        [Inject]
        public ActionsManager(IConfiguration configuration, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
            : base(objectFactoryInstance, loggerInstance)
        {
            webServiceConfiguration = configuration;
        }

        /// <summary>
        /// Returns null when no configuration was injected; unless an override is set, DataProvider
        /// then logs a warning and callers receive an empty result.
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

        public IEnumerable<Action> GetRelatedActions(string objectId)
        {
            ISelvanoWebServiceDataProvider provider = DataProvider;
            if (provider == null)
            {
                return new List<Action>(0);
            }
            // For objectId "A1" the query is "[A1].Actions;"; InvariantCulture keeps the text
            // independent of the current culture.
            string query = string.Format(CultureInfo.InvariantCulture, "[{0}].Actions;", objectId);
            ResultSet results = provider.ExecuteQuery(query, "set_default, modifier.fullname, creator.fullname");
            Logger.Debug("Found {0} actions for {1}.", results.TotalResultsReturned, objectId);
            if (results.TotalResultsReturned <= 0)
            {
                return new List<Action>(0);
            }
            // The Select is deferred, so the factory creates Action objects again on each
            // enumeration of the returned sequence.
            return results.ChildElements.OfType<ResultObject>().Select(resultRow => ObjectFactory.CreateObject<Action>(resultRow));
        }
    }
}
