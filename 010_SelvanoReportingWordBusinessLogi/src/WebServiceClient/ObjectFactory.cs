/*
 * Turns generic web service result rows into typed model objects for the Word reporting layer, and
 * reads measure values into a series-by-period container. A caller asks CreateObject for a target
 * type, and the map built in the constructor picks the matching private creator. Each creator
 * indexes the row's Property children by name, ignoring case, fills the shared fields through
 * InitializeBaseObject and then sets its own fields. Most values copied onto an object are also
 * handed to the injected result cache, together with the object id and the property key they came
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Ninject.Core;
using Ninject.Core.Logging;

using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.Search;

using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Besides the cache and logger, the only state is the type-to-creator map, which is filled
    /// once in the constructor and only read afterwards, so each creation call works on nothing but
    /// its own row.
    /// </summary>
    public class ObjectFactory : IObjectFactory
    {
        /// <summary>
        /// Creators pass it the raw string value, the owning object's id and the property key (for
        /// example "NAME" or "PARENTOBJECTS"). Parsed dates are passed as the original text, not as
        /// the parsed DateTime.
        /// </summary>
        private readonly IWebServiceResultCache cacheManager;
        /// <summary>
        /// Used only for debug traces of created objects and of each measure value found.
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Keyed by the exact requested type, because CreateObject looks up typeof(T). A subclass
        /// of a mapped type therefore finds no creator, while a closed generic such as
        /// GenericFolder&lt;ProcessGuideModel&gt; has its own entry.
        /// </summary>
        private readonly IDictionary<Type, Func<ResultObject, Object>> typeToCreatorFunctionMap;

        /// <summary>
        /// Ninject builds the factory through this constructor and supplies the cache and logger
        /// instances.
        /// </summary>
        [Inject]
        public ObjectFactory(IWebServiceResultCache cacheInstance, ILogger loggerInstance)
        {
            cacheManager = cacheInstance;
            logger = loggerInstance;

            // The collection initializer calls Add for each entry, so listing the same type twice
            // would throw ArgumentException when the factory is constructed. Supporting a new
            // model type needs both a creator method below and an entry here. The delegates are
            // bound to this instance, so every creator uses the same cache and logger.
            this.typeToCreatorFunctionMap = new Dictionary<Type, Func<ResultObject, Object>>
                                            {
                                                {
                                                    typeof(Model.Objects.Action),
                                                    this.CreateAction
                                                },
                                                {
                                                    typeof(GenericObject),
                                                    this.CreateGenericObject
                                                },
                                                {
                                                    typeof(User),
                                                    this.CreateUser
                                                },
                                                {
                                                    typeof(Group),
                                                    this.CreateGroup
                                                },
                                                {
                                                    typeof(ScoreCardModel),
                                                    this.CreateScoreCardModel
                                                },
                                                {
                                                    typeof(ScoreCard),
                                                    this.CreateScoreCard
                                                },
                                                {
                                                    typeof(ScoreCardElement),
                                                    this.CreateScoreCardElement
                                                },
                                                {
                                                    typeof(ValueSettings),
                                                    this.CreateValueSettings
                                                },
                                                {
                                                    typeof(PeriodLevel),
                                                    this.CreatePeriodLevel
                                                },
                                                {
                                                    typeof(Model.Objects.Period),
                                                    this.CreatePeriod
                                                },
                                                {
                                                    typeof(Model.Objects.Series),
                                                    this.CreateSeries
                                                },
                                                {
                                                    typeof(Model.Objects.ProcessGuideModel),
                                                    this.CreateProcessGuideModel
                                                },
                                                {
                                                    typeof(GenericFolder<Model.Objects.ProcessGuideModel>),
                                                    this.CreateProcessGuideFolder
                                                },
                                                {
                                                    typeof(Model.Objects.ProcessLevel),
                                                    this.CreateProcessLevel
                                                },
                                                {
                                                    typeof(Model.Objects.ProcessLevelElement),
                                                    this.CreateProcessLevelElement
                                                },
                                                   {
                                                    typeof(SearchResultObject),
                                                    this.CreateSearchResult
                                                },
                                            };
        }

        /// <summary>
        /// Returns null both for an unmapped T and, through the "as" cast, for a creator whose
        /// result is not a T, so callers must check for null rather than expect an exception.
        /// </summary>
        public T CreateObject<T>(ResultObject responseRow) where T : BaseObject
        {
            if (typeToCreatorFunctionMap.ContainsKey(typeof(T)))
                return typeToCreatorFunctionMap[typeof(T)](responseRow) as T;

            return null;
        }


        /// <summary>
        /// Expects a "measure.values" property whose Element children are series, each carrying id
        /// and label attributes. Each series in turn has Element children for periods, with
        /// periodid, value and prettyvalue attributes. The container starts from the queried series
        /// and periods and receives one SetItem call per period that has an id.
        /// </summary>
        public ValueContainer CreateValueCollection(ResultObject responseElement, IList<Model.Objects.Series> querySeries, IList<Model.Objects.Period> queryPeriods)
        {
            var properties = GetProperties(responseElement);
            if (!properties.ContainsKey("measure.values"))
            {
                // A missing "measure.values" property or one without children gives null, not an
                // empty container, so callers can tell "no measure data" from "data with no usable
                // entries".
                return null;
            }
            var measureValues = properties["measure.values"];

            if (measureValues.ChildElements == null)
                return null;

            var resultContainer = new ValueContainer(querySeries, queryPeriods);

            // OfType skips any child that is not an Element, so other node kinds at this level are
            // ignored rather than causing a cast failure.
            foreach (var measureSeries in measureValues.ChildElements.OfType<Element>())
            {
                // Starting from an empty id means a series without an id attribute fails the check
                // below and is skipped whole. If an attribute name repeats, the last value read
                // wins.
                var seriesId = "";
                String seriesLabel = null;

                foreach (var attribute in measureSeries.Attributes)
                {
                    if ("id".Equals(attribute.Name, StringComparison.OrdinalIgnoreCase))
                        seriesId = attribute.Value;

                    if ("label".Equals(attribute.Name, StringComparison.OrdinalIgnoreCase))
                        seriesLabel = attribute.Value;

                }

                if (!String.IsNullOrEmpty(seriesId) && measureSeries.ChildElements != null)
                {
                    foreach (var measureValuePeriod in measureSeries.ChildElements.OfType<Element>())
                    {
                        var periodId = "";
                        // A period element with no value attribute is still stored, with "-" as
                        // its value, while a missing prettyvalue stays null. For example, a period
                        // with only periodid="P1" under series S1 is stored as (S1, P1, label,
                        // "-", null).
                        var value = "-";
                        String prettyValue = null;

                        foreach (var attribute in measureValuePeriod.Attributes)
                        {
                            // Attribute names match in any case. Within a single attribute only
                            // the first matching branch applies.
                            if ("periodid".Equals(attribute.Name, StringComparison.OrdinalIgnoreCase))
                                periodId = attribute.Value;
                            else if ("value".Equals(attribute.Name, StringComparison.OrdinalIgnoreCase))
                                value = attribute.Value;

                            else if ("prettyvalue".Equals(attribute.Name, StringComparison.OrdinalIgnoreCase))
                                prettyValue = attribute.Value;
                        }

                        //Is not possible to have empty period id.. check still anyway.
                        if (!String.IsNullOrEmpty(periodId))
                        {
                            logger.Debug("Found value for series {0} and period {1}: {2} (value with unit setting: {3}).", seriesId, periodId, value, prettyValue);
                            // The series label comes from the parent series element, so every
                            // period of one series is stored with the same label.
                            resultContainer.SetItem(seriesId, periodId, seriesLabel, value, prettyValue);
                        }
                    }
                }
            }

            return resultContainer;
        }



        /// <summary>
        /// Flattens the Element children of one named property into an id-to-value map. A child
        /// without an id or a value is dropped. A missing property, or one without children, yields
        /// an empty dictionary rather than null. Keys use the default, case-sensitive comparer, and
        /// two children with the same id make Dictionary.Add throw ArgumentException.
        /// </summary>
        private static IDictionary<string, string> GetPropertyCollection(IDictionary<string, Property> propertyCollection, String propertyName)
        {
            Property property;
            var attributes = new Dictionary<String, String>();
            if (propertyCollection.TryGetValue(propertyName, out property))
            {
                if (property.ChildElements != null)
                    foreach (var attribute in property.ChildElements.OfType<Element>())
                    {
                        var name = GetAttributeName(attribute);
                        var value = GetAttributeValue(attribute);
                        if (name != null && value != null)
                            attributes.Add(name, value);
                    }

            }
            return attributes;
        }

        /// <summary>
        /// Returns the value of the first attribute named "value" in any case, or null when the
        /// element has no attributes or none matches.
        /// </summary>
        private static string GetAttributeValue(Element attribute)
        {
            if (attribute.Attributes == null)
                return null;

            foreach (var element in attribute.Attributes)
            {
                if ("value".Equals(element.Name, StringComparison.OrdinalIgnoreCase))
                    return element.Value;
            }
            return null;
        }

        /// <summary>
        /// Same search as GetAttributeValue, but for the "id" attribute. A null result makes
        /// GetPropertyCollection drop the child.
        /// </summary>
        private static string GetAttributeName(Element attribute)
        {
            if (attribute.Attributes == null)
                return null;

            foreach (var element in attribute.Attributes)
            {
                if ("id".Equals(element.Name, StringComparison.OrdinalIgnoreCase))
                    return element.Value;
            }
            return null;
        }

        /// <summary>
        /// Gets all properties as a dictionary. A dictionary is returned in order to ease the extraction of a property
        /// using the property name.
        /// </summary>
        /// <param name="resultRow">The result row.</param>
        /// <returns></returns>
        private static IDictionary<string, Property> GetProperties(GenericElement resultRow)
        {
            // A null row or a row without children gives an empty map, so every creator can still
            // call TryGetPropertyValue and simply finds nothing.
            if (resultRow == null || resultRow.ChildElements == null)
                return new Dictionary<string, Property>(0);

            // Grouping first keeps only the first property, in row order, among names that are
            // equal ignoring case; a plain ToDictionary would throw on such duplicates. For
            // example, "Name" followed by "NAME" keeps the "Name" property. The dictionary's
            // comparer also ignores case, so lookups with "NAME", "Related" or "creator.fullname"
            // match whatever casing the service sent.
            return
                resultRow.ChildElements.OfType<Property>()
                    .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.First(),
                        StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the property exists and its Value is not null. An empty string
        /// counts as present and is returned as such, which is why CreateSearchResult adds its own
        /// emptiness check.
        /// </summary>
        private static bool TryGetPropertyValue(IDictionary<string, Property> propertyCollection, string propertyName, out String value)
        {
            value = null;
            Property property;
            if (propertyCollection.TryGetValue(propertyName, out property))
                value = property.Value;

            return value != null;
        }

        /// <summary>
        /// SERIES is a comma-separated list of series ids. The cache receives the whole unsplit
        /// string, while the object receives the split list. Empty entries are removed but spaces
        /// are not trimmed: "S1,,S2" gives [S1, S2], and "S1, S2" gives [S1, " S2"].
        /// </summary>
        private ValueSettings CreateValueSettings(ResultObject responseElement)
        {
            // ID, NAME, SERIES, HASVALUES
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new ValueSettings(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "SERIES", out value))
            {
                cacheManager.Add(value, element.ObjectId, "SERIES");
                var propertyValues = value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(id => id).ToList();
                element.ValueSeriesIds = propertyValues;
            }
            if (TryGetPropertyValue(properties, "DEFAULTSERIESID", out value))
            {
                cacheManager.Add(value, element.ObjectId, "DEFAULTSERIESID");
                element.DefaultSeriesId = value;
            }
            return element;
        }

        /// <summary>
        /// Besides the shared fields, only SYMBOL is read, cached and copied.
        /// </summary>
        private Model.Objects.Series CreateSeries(ResultObject responseElement)
        {
            // ID, NAME, SYMBOL
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new Model.Objects.Series(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "SYMBOL", out value))
            {
                cacheManager.Add(value, element.ObjectId, "SYMBOL");
                element.Symbol = value;
            }
            return element;
        }

        /// <summary>
        /// PERIODS is split the same way as SERIES in CreateValueSettings, and the unsplit text is
        /// what gets cached.
        /// </summary>
        private PeriodLevel CreatePeriodLevel(ResultObject responseElement)
        {
            // ID, NAME, PERIODS, HASVALUES
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new PeriodLevel(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PERIODS", out value))
            {
                cacheManager.Add(value, element.ObjectId, "PERIODS");
                var propertyValues = value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(id => id).ToList();
                element.PeriodIds = propertyValues;
            }
            return element;
        }

        /// <summary>
        /// The previous and next period ids are copied as given. Each date is stored and cached
        /// only when DateTime.TryParse, using the current culture, succeeds. Text that does not
        /// parse leaves that date unset and sends nothing to the cache.
        /// </summary>
        private Model.Objects.Period CreatePeriod(ResultObject responseElement)
        {
            // ID, NAME, PREVIOUSPERIOD, NEXTPERIOD, STARTDATE, ENDDATE
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new Model.Objects.Period(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PREVIOUSPERIOD", out value))
            {
                cacheManager.Add(value, element.ObjectId, "PREVIOUSPERIOD");
                element.PreviousPeriodId = value;
            }
            if (TryGetPropertyValue(properties, "NEXTPERIOD", out value))
            {
                cacheManager.Add(value, element.ObjectId, "NEXTPERIOD");
                element.NextPeriodId = value;
            }

            DateTime startDate;
            if (TryGetPropertyValue(properties, "STARTDATE", out value) && DateTime.TryParse(value, out startDate))
            {
                cacheManager.Add(value, element.ObjectId, "STARTDATE");
                element.StartDate = startDate;
            }
            DateTime endDate;
            if (TryGetPropertyValue(properties, "ENDDATE", out value) && DateTime.TryParse(value, out endDate))
            {
                cacheManager.Add(value, element.ObjectId, "ENDDATE");
                element.EndDate = endDate;
            }
            return element;
        }

        /// <summary>
        /// PARENTOBJECTS wins over PARENTOBJECT when both are present, and neither is sent to the
        /// cache. FolderType is derived from TypeName, which InitializeBaseObject has already
        /// filled from TYPENAME, so that call must come first. Type names other than "rootmodel"
        /// and "branch", in any case, leave FolderType at its default.
        /// </summary>
        private GenericFolder<ProcessGuideModel> CreateProcessGuideFolder(ResultObject responseElement)
        {
            // ID, NAME, PARENTOBJECTS
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new GenericFolder<ProcessGuideModel>(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PARENTOBJECTS", out value))
                element.ParentFolderId = value;
            else if (TryGetPropertyValue(properties, "PARENTOBJECT", out value))
                element.ParentFolderId = value;


            if (!String.IsNullOrEmpty(element.TypeName))
            {
                if (element.TypeName.Equals("rootmodel", StringComparison.OrdinalIgnoreCase))
                    element.FolderType = FolderType.RootModel;
                if (element.TypeName.Equals("branch", StringComparison.OrdinalIgnoreCase))
                    element.FolderType = FolderType.Branch;
            }

            return element;
        }

        /// <summary>
        /// Uses the same parent fallback as the folder creator and also reads HIERARCHYNAME. None
        /// of these values are cached, unlike most other creators.
        /// </summary>
        private ProcessGuideModel CreateProcessGuideModel(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new ProcessGuideModel(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PARENTOBJECTS", out value))
                element.ParentFolderId = value;
            else if (TryGetPropertyValue(properties, "PARENTOBJECT", out value))
                element.ParentFolderId = value;

            if (TryGetPropertyValue(properties, "HIERARCHYNAME", out value))
                element.HierarchyName = value;

            return element;
        }

        /// <summary>
        /// "Related" holds comma-separated child ids, split with empty entries removed. The
        /// property lookup ignores case, so a key such as "RELATED" also matches. The value is not
        /// cached.
        /// </summary>
        private ProcessLevel CreateProcessLevel(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new ProcessLevel(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "Related", out value))
            {
                var propertyValues = value.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select(id => id).ToList();
                element.ChildObjectIds = propertyValues;
            }

            return element;
        }

        /// <summary>
        /// Fills only the shared fields from InitializeBaseObject.
        /// </summary>
        private Model.Objects.ProcessLevelElement CreateProcessLevelElement(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new Model.Objects.ProcessLevelElement(responseElement.Id), properties);

            return element;
        }


        /// <summary>
        /// Sets the four shared fields and caches each one under its key. It returns the same
        /// instance typed as T, so creators keep working with the derived type. It relies on
        /// ObjectId already being set by the model constructor from the row id, because that id is
        /// what the cache entries are filed under.
        /// </summary>
        private T InitializeBaseObject<T>(T newObject, IDictionary<string, Property> objectProperties) where T : BaseObject
        {
            String value;
            if (TryGetPropertyValue(objectProperties, "NAME", out value))
            {
                cacheManager.Add(value, newObject.ObjectId, "NAME");
                newObject.Name = value;
            }
            if (TryGetPropertyValue(objectProperties, "DESCRIPTION", out value))
            {
                cacheManager.Add(value, newObject.ObjectId, "DESCRIPTION");
                newObject.Description = value;
            }
            if (TryGetPropertyValue(objectProperties, "TYPENAME", out value))
            {
                cacheManager.Add(value, newObject.ObjectId, "TYPENAME");
                newObject.TypeName = value;
            }
            if (TryGetPropertyValue(objectProperties, "TYPEGROUPNAME", out value))
            {
                cacheManager.Add(value, newObject.ObjectId, "TYPEGROUPNAME");
                newObject.TypeGroupName = value;
            }
            return newObject;
        }

        /// <summary>
        /// Creates a generic object. The generic object is primarily used for dynamic datatypes, ie. datatypes that has
        /// not been identified in the web services report API.
        /// </summary>
        /// <param name="responseElement">The response element.</param>
        /// <returns>A generic object.</returns>
        private GenericObject CreateGenericObject(ResultObject responseElement)
        {
            // The whole case-insensitive property map is kept as CustomProperties, including NAME
            // and the other shared keys already copied to fields. This lets callers read
            // properties that no typed creator knows about.
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new GenericObject(responseElement.Id), properties);
            element.CustomProperties = properties;

            return element;
        }

        /// <summary>
        /// The keys here are lowercase and dotted, but the map lookups ignore case. The two dates
        /// follow the same rule as in CreatePeriod: they are set and cached only when they parse.
        /// </summary>
        private Model.Objects.Action CreateAction(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new Model.Objects.Action(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "creator.fullname", out value))
            {
                cacheManager.Add(value, element.ObjectId, "creator.fullname");
                element.Creator = value;
            }
            if (TryGetPropertyValue(properties, "modifier.fullname", out value))
            {
                cacheManager.Add(value, element.ObjectId, "modifier.fullname");
                element.Modifier = value;
            }
            if (TryGetPropertyValue(properties, "publishtype", out value))
            {
                cacheManager.Add(value, element.ObjectId, "publishtype");
                element.PublishType = value;
            }

            DateTime created;
            if (TryGetPropertyValue(properties, "createddate", out value) && DateTime.TryParse(value, out created))
            {
                cacheManager.Add(value, element.ObjectId, "createddate");
                element.Created = created;
            }
            DateTime modified;
            if (TryGetPropertyValue(properties, "modifieddatetime", out value) && DateTime.TryParse(value, out modified))
            {
                cacheManager.Add(value, element.ObjectId, "modifieddatetime");
                element.Modified = modified;
            }
            // GetPropertyCollection returns an empty map when CustomAttributes is missing, so the
            // loop then adds nothing. Otherwise each id/value pair is added to the action's own
            // CustomProperties collection.
            var customProperties = GetPropertyCollection(properties, "CustomAttributes");
            if (customProperties != null)
            {
                foreach (var customProperty in customProperties)
                {
                    element.CustomProperties.Add(customProperty);
                }
            }
            logger.Debug("Created actiont {0}", element.ObjectId);

            return element;
        }

        /// <summary>
        /// Reads PRETTYNAME, FULLNAME, EMAIL and TELEPHONE, with TELEPHONE going to PhoneNumber.
        /// Unlike CreateSearchResult, empty strings are still copied and cached here.
        /// </summary>
        private User CreateUser(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new User(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PRETTYNAME", out value))
            {
                cacheManager.Add(value, element.ObjectId, "PRETTYNAME");
                element.PrettyName = value;
            }
            if (TryGetPropertyValue(properties, "FULLNAME", out value))
            {
                cacheManager.Add(value, element.ObjectId, "FULLNAME");
                element.FullName = value;
            }
            if (TryGetPropertyValue(properties, "EMAIL", out value))
            {
                cacheManager.Add(value, element.ObjectId, "EMAIL");
                element.Email = value;
            }
            if (TryGetPropertyValue(properties, "TELEPHONE", out value))
            {
                cacheManager.Add(value, element.ObjectId, "TELEPHONE");
                element.PhoneNumber = value;
            }

            logger.Debug("Created user, id={0}.", element.ObjectId);

            return element;
        }

        /// <summary>
        /// Fills only the shared fields, then logs the id.
        /// </summary>
        private Group CreateGroup(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new Group(responseElement.Id), properties);

            logger.Debug("Create group, id={0}.", element.ObjectId);

            return element;
        }

        /// <summary>
        /// Fills only the shared fields, then logs the id.
        /// </summary>
        private ScoreCardModel CreateScoreCardModel(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new ScoreCardModel(responseElement.Id), properties);

            logger.Debug("Created new SC model, id={0}.", element.ObjectId);

            return element;
        }

        /// <summary>
        /// PARENTOBJECTS is copied as the parent scorecard id without splitting, so a multi-valued
        /// entry stays as one string.
        /// </summary>
        private ScoreCard CreateScoreCard(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new ScoreCard(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PARENTOBJECTS", out value))
            {
                cacheManager.Add(value, element.ObjectId, "PARENTOBJECTS");
                element.ParentScoreCardId = value;
            }

            logger.Debug("Create new SC ScoreCard, id={0}.", element.ObjectId);

            return element;
        }

        /// <summary>
        /// Records the parent element, the reference scorecard, the value settings and period level
        /// ids, and the latest measure figures. Each is cached under its own key.
        /// </summary>
        private ScoreCardElement CreateScoreCardElement(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new ScoreCardElement(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PARENTOBJECTS", out value))
            {
                cacheManager.Add(value, element.ObjectId, "PARENTOBJECTS");
                element.ParentElementId = value;
            }


            // Only the exact text "1" marks a reference element. "0", "true" or any other text
            // gives false, and a missing property leaves ReferenceElement unset.
            if (TryGetPropertyValue(properties, "HASREFERENCESCORECARD", out value))
            {
                cacheManager.Add(value, element.ObjectId, "HASREFERENCESCORECARD");
                element.ReferenceElement = "1".Equals(value, StringComparison.OrdinalIgnoreCase);
            }
            if (TryGetPropertyValue(properties, "REFERENCESCORECARD.PRETTYNAME", out value))
            {
                cacheManager.Add(value, element.ObjectId, "REFERENCESCORECARD.PRETTYNAME");
                element.OriginalScoreCardName = value;
            }
            if (TryGetPropertyValue(properties, "REFERENCEID", out value))
            {
                cacheManager.Add(value, element.ObjectId, "REFERENCEID");
                element.OriginalElementId = value;
            }

            if (TryGetPropertyValue(properties, "VALUESETTINGS", out value))
            {
                cacheManager.Add(value, element.ObjectId, "VALUESETTINGS");
                element.ElementValueSettingsId = value;
            }
            if (TryGetPropertyValue(properties, "PERIODLEVEL", out value))
            {
                cacheManager.Add(value, element.ObjectId, "PERIODLEVEL");
                element.ElementPeriodLevelId = value;
            }

            // These hold the latest measure value as display text and its period name, as sent in
            // the row. No parsing is done.
            if (TryGetPropertyValue(properties, "MEASURE.PRETTYVALUE", out value))
            {
                cacheManager.Add(value, element.ObjectId, "MEASURE.PRETTYVALUE");
                element.LatestPeriodValue = value;
            }
            if (TryGetPropertyValue(properties, "MEASURE.PERIODNAME", out value))
            {
                cacheManager.Add(value, element.ObjectId, "MEASURE.PERIODNAME");
                element.LatestPeriodName = value;
            }


            logger.Debug("Created new SC element, id={0}.", element.ObjectId);

            return element;
        }

        /// <summary>
        /// Unlike CreateUser, PRETTYNAME and FULLNAME are skipped when empty, so an empty value
        /// neither overwrites the field nor reaches the cache.
        /// </summary>
        private SearchResultObject CreateSearchResult(ResultObject responseElement)
        {
            var properties = GetProperties(responseElement);
            var element = InitializeBaseObject(new SearchResultObject(responseElement.Id), properties);

            String value;
            if (TryGetPropertyValue(properties, "PRETTYNAME", out value) && !String.IsNullOrEmpty(value))
            {
                cacheManager.Add(value, element.ObjectId, "PRETTYNAME");
                element.PrettyName = value;
            }

            if (TryGetPropertyValue(properties, "FULLNAME", out value) && !String.IsNullOrEmpty(value))
            {
                cacheManager.Add(value, element.ObjectId, "FULLNAME");
                element.FullName = value;
            }

            logger.Debug("Created new search result object: id={0}, name={1}, type={2}", element.ObjectId, element.Name, element.TypeName);

            return element;
        }
    }
}
