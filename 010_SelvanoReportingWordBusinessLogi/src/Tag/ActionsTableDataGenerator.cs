using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Action = Selvano.Reporting.Word.BusinessLogic.Model.Objects.Action;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Implementation of <see cref="ITableDataGenerator"/> for the table of actions of an intended type.
    /// </summary>
    public class ActionsTableDataGenerator : ITableDataGenerator
    {
        private readonly IActionsManager actionsManager;
        private readonly ILogger logger;
        private readonly IList<string> actionProperties;
        private readonly IList<string> headers;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionsTableDataGenerator"/> class.
        /// </summary>
        /// <param name="actionsManagerInstance">Actions manager instance.</param>
        /// <param name="loggerInstance">Logger instance.</param>
        /// <param name="tableCaptions">Captions of the created table's columns, comma-separated string in format of "Type, Header, Created by".</param>
        /// <param name="tableColumnProperties">Properties of the Action object which values are shown in the table's columns, comma-separated string in format of "Type, Header, Created by, Header".</param>
        [Inject]
        public ActionsTableDataGenerator(IActionsManager actionsManagerInstance, ILogger loggerInstance, string tableCaptions, string tableColumnProperties)
        {
            actionsManager = actionsManagerInstance;
            logger = loggerInstance;

            // An empty captions string falls back to the four default headers, and an empty
            // properties string to the four matching default properties.
            if (string.IsNullOrEmpty(tableCaptions))
            {
                headers = new List<string> { "Type", "Header", "Created by", "Last Modified" };
            }
            else
            {
                // Empty entries are removed before trimming, so "a, ,b" keeps a blank middle
                // column and shifts the ones after it.
                headers = tableCaptions.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries)
                                       .Select(caption => caption.Trim())
                                       .ToList();
            }

            if (string.IsNullOrEmpty(tableColumnProperties))
            {
                actionProperties = new List<string> { "typename", "name", "modifier", "modified" };
            }
            else
            {
                actionProperties = tableColumnProperties.Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries)
                                                        .Select(propertyName => propertyName.Trim())
                                                        .ToList();
            }
        }

        /// <summary>
        /// Returns a <see cref="ITableData"/> instance containing the table of actions under the intended root object.
        /// </summary>
        /// <param name="dataProvider">The SELVANO ServicePortal data provider adaptor.</param>
        /// <param name="rootId">ID of the root object of interest.</param>
        /// <returns>The table data generated.</returns>
        public ITableData GetData(ISelvanoDataProviderAdaptor dataProvider, string rootId)
        {
            logger.Debug("Getting actions for {0}.", rootId);

            // The manager is switched to the caller's web service provider only if it also
            // implements IObjectManager.
            var objectManager = actionsManager as IObjectManager;
            if (objectManager != null)
            {
                objectManager.OverrideWebServiceProvider(dataProvider.WebServiceDataProvider);
            }

            return new TableData<Action>(
                actionsManager.GetRelatedActions(rootId).ToList(),
                Math.Min(actionProperties.Count, headers.Count),
                GetActionProperty,
                headers);
        }

        /// <summary>
        /// Returns string presentation of property value with given property index from a given action.
        /// </summary>
        /// <param name="action">The action of which the property value is desired.</param>
        /// <param name="propertyIndex">Index of the property (identified by the constructor parameters).</param>
        /// <returns>Property value converted to string.</returns>
        private string GetActionProperty(Action action, int propertyIndex)
        {
            // An index outside the properties list gives an empty cell instead of throwing.
            if (propertyIndex < 0 || propertyIndex >= actionProperties.Count)
            {
                return string.Empty;
            }

            var actionProperty = actionProperties[propertyIndex];
            // All whitespace is removed, so "Created by" matches a property named CreatedBy.
            actionProperty = new string(actionProperty.ToCharArray().Where(c => !Char.IsWhiteSpace(c)).ToArray());

            // Header shows the name of the action.
            if (actionProperty.Equals("header", StringComparison.OrdinalIgnoreCase))
            {
                actionProperty = "name";
            }

            // Non-standard attributes are stored to the action's custom property dictionary.
            PropertyInfo pi = typeof(Action).GetProperty(actionProperty, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (pi == null)
            {
                string value;
                if (!action.CustomProperties.TryGetValue(actionProperty, out value))
                {
                    return string.Empty;
                }

                return value;
            }
            else
            {
                object value = pi.GetValue(action, null);

                // A boxed Nullable<DateTime> with a value is a plain DateTime, so this branch
                // handles any non-null DateTime and uses the current culture.
                if (value is DateTime?)
                {
                    return ((DateTime?)value).Value.ToString(CultureInfo.CurrentCulture);
                }
                else if (value != null)
                {
                    return value.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }
}
