/*
 * Reads scorecard models, scorecard and element hierarchies, period levels, value settings and
 * measure values from a web-service data provider. Each method builds a bracketed query string,
 * runs it through the provider's ExecuteQuery overloads, and turns each ResultObject row into a
 * model object with the object factory. The hierarchy methods fetch a flat row set in one query
 * and then link parents and children in memory. GetScoreCardElement also calls the private helpers
 * to fill in value settings and period levels, which costs extra queries per row. When no provider
 * is available, most methods return an empty collection or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ninject.Core;
using Ninject.Core.Logging;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model
{
    /// <summary>
    /// Score card manager implementation.
    /// </summary>
    public class ScoreCardManager : ObjectManagerBase, IScoreCardManager
    {
        /// <summary>
        /// Web service configuration.
        /// </summary>
        private readonly IConfiguration webServiceConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScoreCardManager"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="objectFactoryInstance">The object factory instance.</param>
        /// <param name="loggerInstance">The logger instance.</param>
        [Inject]
        public ScoreCardManager(IConfiguration configuration, IObjectFactory objectFactoryInstance, ILogger loggerInstance)
            : base(objectFactoryInstance, loggerInstance)
        {
            // May be null; DefaultDataProvider checks for that and yields no provider instead of
            // throwing.
            this.webServiceConfiguration = configuration;
        }

        /// <summary>
        /// Gets the default data provider.
        /// </summary>
        /// <value>
        /// The default data provider.
        /// </value>
        protected override ISelvanoWebServiceDataProvider DefaultDataProvider
        {
            get
            {
                // A missing configuration yields null, which callers here treat as "no provider"
                // and answer with empty results.
                if (this.webServiceConfiguration == null)
                {
                    return null;
                }

                return this.webServiceConfiguration.DataProvider;
            }
        }

        /// <summary>
        /// Gets the score card models.
        /// </summary>
        /// <returns>Score card model collection.</returns>
        public IEnumerable<ScoreCardModel> GetScoreCardModels()
        {
            var provider = this.DataProvider;
            if (provider == null)
            {
                // Callers get the same empty list whether there is no provider or no models, so
                // the two cases can't be told apart.
                return new List<ScoreCardModel>(0);
            }

            // The second argument is empty; in the other two-argument calls that position carries
            // the attribute list.
            var resultSet = provider.ExecuteQuery("[SC].Models", string.Empty);
            this.Logger.Debug("Found {0} models.", resultSet.TotalResultsReturned);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<ScoreCardModel>(0);
            }
            
            // Select is deferred, so the factory runs each time the sequence is enumerated, and
            // each enumeration yields new ScoreCardModel instances.
            return resultSet.ChildElements.OfType<ResultObject>().Select(resultRow => this.ObjectFactory.CreateObject<ScoreCardModel>(resultRow));
        }

        /// <summary>
        /// Gets the score card hierarchy.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns>All root score cards.</returns>
        public IEnumerable<ScoreCard> GetScoreCardHierarchy(ScoreCardModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            this.Logger.Debug("Get scorecards from {0}", model.Name);

            // Delegates to the string overload, which throws ArgumentNullException if ObjectId is
            // null or empty.
            var result = this.GetScoreCardHierarchy(model.ObjectId);

            // The model keeps only the root scorecards; deeper cards are reachable through
            // ChildScoreCards. With no provider this leaves the collection empty.
            model.ScoreCards.Clear();
            foreach (var scoreCard in result)
            {
                model.ScoreCards.Add(scoreCard);
            }

            // The result is a materialized List, so the caller can enumerate it again without a
            // second query.
            return result;
        }

        /// <summary>
        /// Gets the score card hierarchy.
        /// </summary>
        /// <param name="modelId">The model id</param>
        /// <returns>All root score cards.</returns>
        public IEnumerable<ScoreCard> GetScoreCardHierarchy(string modelId)
        {
            // An empty string is rejected too, with the same ArgumentNullException.
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException("modelId");
            }

            var provider = this.DataProvider;
            if (provider == null)
            {
                return new List<ScoreCard>(0);
            }

            // Note the hierarchies of the children must be the same. So the provided hierarchy is referring to the root hierarchy of the model.
            var queryBuilder = new StringBuilder();
            // For modelId "M1" this builds
            // [M1].HierarchyRoots(hierarchy="scorecards").Related(hierarchy="scorecards",
            // keeporiginals="true", recursive="true"), and the rows come back as one flat list.
            queryBuilder.Append("[").Append(modelId).Append("].HierarchyRoots(hierarchy=\"scorecards\")")
                .Append(".Related(hierarchy=\"scorecards\", keeporiginals=\"true\", recursive=\"true\")");

            // Adds the parent objects and related items in the "scorecards" hierarchy to the
            // default attribute set.
            var attributesBuilder = "set_default, parentobjects(hierarchy=\"scorecards\"), related(hierarchy=\"scorecards\")";
            var resultSet = provider.ExecuteQuery(queryBuilder.ToString(), string.Empty, "Index", string.Empty, attributesBuilder);

            this.Logger.Debug("Found {0} scorecards.", resultSet.TotalResultsReturned);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<ScoreCard>(0);
            }

            var scoreCardMap = new Dictionary<string, ScoreCard>();
            var scoreCards = new List<ScoreCard>(resultSet.TotalResultsReturned);

            // Need two iterations to ensure all score cards are created before they are not.
            foreach (var resultRow in resultSet.ChildElements.OfType<ResultObject>())
            {
                var scoreCard = this.ObjectFactory.CreateObject<ScoreCard>(resultRow);
                scoreCards.Add(scoreCard);
                // Dictionary.Add throws ArgumentException on a duplicate ObjectId, so a scorecard
                // returned twice fails the whole call.
                scoreCardMap.Add(scoreCard.ObjectId, scoreCard);
            }

            var rootScoreCards = new List<ScoreCard>();
            // Second pass: every row is already in the map, so row order does not matter. If child
            // C arrives before its parent P, C is still added to P.ChildScoreCards. A card whose
            // parent id is empty or missing from the result becomes a root.
            foreach (var item in scoreCardMap.Values)
            {
                if (string.IsNullOrEmpty(item.ParentScoreCardId) || !scoreCardMap.ContainsKey(item.ParentScoreCardId))
                {
                    rootScoreCards.Add(item);
                }
                else
                {
                    scoreCardMap[item.ParentScoreCardId].ChildScoreCards.Add(item);
                }
            }

            return rootScoreCards;
        }

        /// <summary>
        /// Gets the element types.
        /// </summary>
        /// <param name="modelId">The model id.</param>
        /// <returns>Element type collection.</returns>
        public IEnumerable<BaseObject> GetElementTypes(string modelId)
        {
            // Same validation as GetScoreCardHierarchy, so an empty id throws
            // ArgumentNullException.
            if (string.IsNullOrEmpty(modelId))
            {
                throw new ArgumentNullException("modelId");
            }

            var provider = this.DataProvider;
            if (provider == null)
            {
                return new List<BaseObject>(0);
            }

            var queryBuilder = new StringBuilder();
            // For modelId "M1" the query is [M1].ElementTypes; the call passes "name" where the
            // hierarchy queries pass "Index".
            queryBuilder.Append("[").Append(modelId).Append("].ElementTypes");

            var attributesBuilder = "set_default";
            var resultSet = provider.ExecuteQuery(queryBuilder.ToString(), string.Empty, "name", string.Empty, attributesBuilder);

            this.Logger.Debug("Found {0} element types.", resultSet.TotalResultsReturned);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<BaseObject>(0);
            }

            // Deferred like GetScoreCardModels. Rows become ScoreCardElement objects but are
            // exposed as BaseObject.
            return resultSet.ChildElements.OfType<ResultObject>().Select(resultRow => this.ObjectFactory.CreateObject<ScoreCardElement>(resultRow));
        }

        /// <summary>
        /// Gets the score card elements.
        /// </summary>
        /// <param name="scoreCard">The score card to get elements for.</param>
        /// <returns>All elements in the element hierarchy.</returns>
        public IEnumerable<ScoreCardElement> GetScoreCardElementHierarchy(ScoreCard scoreCard)
        {
            if (scoreCard == null)
            {
                throw new ArgumentNullException("scoreCard");
            }

            var provider = this.DataProvider;
            if (provider == null)
            {
                return new List<ScoreCardElement>(0);
            }

            // Note the hierarchies of the children must be the same. So the provided hierarchy is referring to the root hierarchy of the model.
            var queryBuilder = new StringBuilder();
            // Same root-plus-related pattern as the scorecard query, but keyed on the scorecard's
            // ObjectId and the "measures" hierarchy.
            queryBuilder.Append("[").Append(scoreCard.ObjectId).Append("].HierarchyRoots(hierarchy=\"measures\")")
                .Append(".Related(hierarchy=\"measures\", keeporiginals=\"true\", recursive=\"true\")");

            // Besides the defaults and parent/related links, each element row also carries whether
            // it has a reference scorecard and that scorecard's pretty name.
            var attributesBuilder = new StringBuilder("set_default, parentobjects(hierarchy=\"measures\"), related(hierarchy=\"measures\"), HasReferenceScorecard, ReferenceScorecard.PrettyName");

            var resultSet = provider.ExecuteQuery(queryBuilder.ToString(), string.Empty, "Index", string.Empty, attributesBuilder.ToString());

            this.Logger.Debug("Found {0} elements.", resultSet.TotalResultsReturned);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return new List<ScoreCardElement>(0);
            }

            var elementMap = new Dictionary<string, ScoreCardElement>();
            var elements = new List<ScoreCardElement>();

            // Need two iterations to ensure all score cards are created before they are not.
            foreach (var resultRow in resultSet.ChildElements.OfType<ResultObject>())
            {
                var element = this.ObjectFactory.CreateObject<ScoreCardElement>(resultRow);
                // Every element points back to the scorecard passed in, whichever level of the
                // tree it ends up at.
                element.ScoreCard = scoreCard;
                elements.Add(element);
                // As with scorecards, a duplicate ObjectId makes Dictionary.Add throw.
                elementMap.Add(element.ObjectId, element);
            }

            var rootElements = new List<ScoreCardElement>();
            foreach (var item in elementMap.Values)
            {
                if (string.IsNullOrEmpty(item.ParentElementId) || !elementMap.ContainsKey(item.ParentElementId))
                {
                    // TopElement is assigned for each root, so if there are several roots, the
                    // last one enumerated from the map is the one kept.
                    scoreCard.TopElement = item;
                    rootElements.Add(item);
                }
                else
                {
                    // Links the child under its parent, which the first pass guarantees is already
                    // in the map.
                    elementMap[item.ParentElementId].ChildElements.Add(item);
                }
            }

            return rootElements;
        }

        /// <summary>
        /// Gets the score card element.
        /// </summary>
        /// <param name="elementId">The element id.</param>
        /// <param name="includeImmediateChildren">True to include immediate children.</param>
        /// <returns>Element object matching the score card element.</returns>
        public ScoreCardElement GetScoreCardElement(string elementId, bool includeImmediateChildren)
        {
            var provider = this.DataProvider;
            if (provider == null)
            {
                return null;
            }

            // elementId is not validated here; "E1" becomes "[E1]".
            var queryBuilder = CreateSimpleObjectQuery(elementId);

            if (includeImmediateChildren)
            {
                // Extends the query to the element's direct "measures" relations. keeporiginals
                // keeps the requested element in the result, and the loop below finds it by id.
                queryBuilder += ".Related(hierarchy=\"measures\", keeporiginals=1)";
            }

            // Uses the two-argument overload: the query plus an attribute list requesting period
            // level, value settings, reference id, measure pretty value and period name, and
            // reference scorecard data.
            var resultSet = provider.ExecuteQuery(queryBuilder, "set_default, PeriodLevel, ValueSettings, ReferenceId, Measure.PrettyValue(period=\"-3\"), Measure.PeriodName(period=\"-3\"), HasReferenceScorecard, ReferenceScorecard.PrettyName");
            this.Logger.Debug("Found {0} elements.", resultSet.TotalResultsReturned);
            if (resultSet.TotalResultsReturned <= 0)
            {
                return null;
            }

            ScoreCardElement rootElement = null;
            IList<ScoreCardElement> elements = new List<ScoreCardElement>();
            foreach (var resultRow in resultSet.ChildElements.OfType<ResultObject>())
            {
                var element = this.ObjectFactory.CreateObject<ScoreCardElement>(resultRow);
                // Runs one query for the value settings, plus one per series inside it, and then
                // GetPeriodLevel's two queries, for each row. Cost grows with the number of
                // children.
                element.ElementValueSettings = this.GetValueSettings(element.ElementValueSettingsId);
                element.ElementPeriodLevel = this.GetPeriodLevel(element.ElementPeriodLevelId);
                // A case-insensitive id match marks the requested element. Every other row is
                // treated as one of its children.
                if (element.ObjectId.Equals(elementId, StringComparison.OrdinalIgnoreCase))
                {
                    rootElement = element;
                }
                else
                {
                    if (element.ReferenceElement && !string.IsNullOrEmpty(element.OriginalElementId))
                    {
                        // A reference element is replaced by a fresh fetch of its original without
                        // children. That inner call's query returns only the original itself, so
                        // the recursion stops after one level.
                        element = GetScoreCardElement(element.OriginalElementId, false);
                    }

                    elements.Add(element);
                }
            }

            // If the requested element is not among the rows, the method returns null and the
            // collected children are dropped.
            if (rootElement != null)
            {
                foreach (var element in elements)
                {
                    rootElement.ChildElements.Add(element);
                }
            }

            return rootElement;
        }

        /// <summary>
        /// Gets the score card element values.
        /// </summary>
        /// <param name="elementId">Element id.</param>
        /// <param name="series">Series.</param>
        /// <param name="periods">Periods.</param>
        /// <returns>Value container for the element.</returns>
        public ValueContainer GetValues(string elementId, IList<Series> series, IList<Period> periods)
        {
            var provider = this.DataProvider;
            if (provider == null)
            {
                return null;
            }

            // For elementId "E1" this produces @element = [E1];
            var elementString = string.Format(CultureInfo.InvariantCulture, "@element = [{0}];", elementId);

            // Joins period ids with ", ": periods P1 and P2 give "P1, P2", and an empty list gives
            // @periods = [];. A null list makes Aggregate throw ArgumentNullException.
            var idList = periods.Aggregate(string.Empty, (aggregateValue, nextPeriod) => string.IsNullOrEmpty(aggregateValue) ? nextPeriod.ObjectId : aggregateValue + ", " + nextPeriod.ObjectId);
            var periodString = string.Format(CultureInfo.InvariantCulture, "@periods = [{0}];", idList);

            // Three newline-separated statements: define @element, define @periods, then evaluate
            // @element, whose attributes are read using @periods.
            var queryBuilder = string.Format(CultureInfo.InvariantCulture, "{0}\n{1}\n@element;", elementString, periodString);

            // Series symbols are joined the same way as the period ids.
            var serieses = series.Aggregate(string.Empty, (aggregateValue, nextSeries) => string.IsNullOrEmpty(aggregateValue) ? nextSeries.Symbol : aggregateValue + ", " + nextSeries.Symbol);

            // For symbols A and B this produces name, measure.values("A, B", periods=@periods).
            var attributesBuilder = string.Format(CultureInfo.InvariantCulture, "name, measure.values(\"{0}\", periods=@periods)", serieses);
            var queryResult = provider.ExecuteQuery(queryBuilder, attributesBuilder);
            if (queryResult.TotalResultsReturned <= 0)
            {
                this.Logger.Warn("Did not find any values with query {0} and attributes {1}", queryBuilder, attributesBuilder);
                return null;
            }

            // Only the first row is used. First() throws InvalidOperationException if no child is
            // a ResultObject.
            var elementResultObject = queryResult.ChildElements.OfType<ResultObject>().First();
            if (elementResultObject == null)
            {
                this.Logger.Warn("Failed to get elementResultObject");
                return null;
            }

            // The factory gets the same series and periods lists so it can shape the container
            // around them.
            return this.ObjectFactory.CreateValueCollection(elementResultObject, series, periods);
        }

        /// <summary>
        /// Gets the period levels.
        /// </summary>
        /// <param name="modelId">The model id.</param>
        /// <returns>Period levels in the model.</returns>
        public IEnumerable<PeriodLevel> GetPeriodLevels(string modelId)
        {
            var provider = this.DataProvider;
            if (provider == null)
            {
                this.Logger.Warn("Failed to get data provider");
                return new List<PeriodLevel>(0);
            }

            // For "M1" this produces [M1].PeriodLevel. modelId is not checked for null or empty
            // here.
            var queryBuilder = string.Format(CultureInfo.InvariantCulture, "[{0}].PeriodLevel", modelId);

            // Uses the five-argument overload with "PeriodLevelType" in the position where other
            // calls pass "Index" or "name", and no attributes.
            var queryResult = provider.ExecuteQuery(queryBuilder, string.Empty, "PeriodLevelType", string.Empty, string.Empty);
            if (queryResult.TotalResultsReturned <= 0)
            {
                this.Logger.Warn("Did not find any period levels to model {0}", modelId);
                return new List<PeriodLevel>(0);
            }

            // Sized to the reported count; the list holds one PeriodLevel per ResultObject row.
            var periodLevels = new List<PeriodLevel>(queryResult.TotalResultsReturned);
            foreach (var resultRow in queryResult.ChildElements.OfType<ResultObject>())
            {
                var periodLevel = this.ObjectFactory.CreateObject<PeriodLevel>(resultRow);
                periodLevels.Add(periodLevel);
            }

            return periodLevels;
        }

        /// <summary>
        /// Creates a simple object query.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <returns>Simple object query.</returns>
        private static string CreateSimpleObjectQuery(string objectId)
        {
            // Wraps an id in brackets, the form every query here uses to address a single object:
            // "X" becomes "[X]".
            return string.Format(CultureInfo.InvariantCulture, "[{0}]", objectId);
        }

        /// <summary>
        /// Gets the period level.
        /// </summary>
        /// <param name="periodLevelId">The period level id.</param>
        /// <returns>A period level.</returns>
        private PeriodLevel GetPeriodLevel(string periodLevelId)
        {
            var provider = this.DataProvider;
            if (provider == null)
            {
                return null;
            }

            var queryBuilder = CreateSimpleObjectQuery(periodLevelId);
            // The first query loads the period level object itself with default attributes.
            var resultSet = provider.ExecuteQuery(queryBuilder, "set_default");
            if (resultSet.TotalResultsReturned <= 0)
            {
                this.Logger.Warn("Did not find (current) period level, id={0}.", periodLevelId);
                return null;
            }

            // Only the first row is used, even if more than one is returned.
            var periodLevel = this.ObjectFactory.CreateObject<PeriodLevel>(resultSet.ChildElements.OfType<ResultObject>().First());
            // Reuses the object query, e.g. "[L1]" becomes "[L1].SubObjects", to load the level's
            // periods.
            queryBuilder += ".SubObjects";

            // Passes "startdate" in the ordering position and requests next/previous period links
            // and start and end dates for each period.
            var periodResultSet = provider.ExecuteQuery(queryBuilder, string.Empty, "startdate", string.Empty, "set_default, nextperiod, previousperiod, startdate, enddate");
            if (periodResultSet.TotalResultsReturned <= 0)
            {
                this.Logger.Warn("Did not find current period to period level " + periodLevel.Name);
                // With no periods found, the level is still returned, with an empty Periods
                // collection rather than null.
                return periodLevel;
            }

            foreach (var periodResultRow in periodResultSet.ChildElements.OfType<ResultObject>())
            {
                var period = this.ObjectFactory.CreateObject<Period>(periodResultRow);
                periodLevel.Periods.Add(period);
            }

            return periodLevel;
        }

        /// <summary>
        /// Gets the value settings for the given value settings id.
        /// </summary>
        /// <param name="valueSettingsId">The value settings id.</param>
        /// <returns>The value settings object.</returns>
        private ValueSettings GetValueSettings(string valueSettingsId)
        {
            var provider = this.DataProvider;
            if (provider == null)
            {
                return null;
            }

            var queryBuilder = CreateSimpleObjectQuery(valueSettingsId);
            // Along with the defaults, requests the series ids and the default series id, which
            // the loop below resolves.
            var resultSet = provider.ExecuteQuery(queryBuilder, "set_default, series, defaultseriesid");
            if (resultSet.TotalResultsReturned <= 0)
            {
                this.Logger.Warn("Did not find value settings(id={0}) of element (id={1}).", valueSettingsId, valueSettingsId);
                return null;
            }

            var valueSettings = this.ObjectFactory.CreateObject<ValueSettings>(resultSet.ChildElements.OfType<ResultObject>().First());

            // Runs one query per series id. A series that cannot be found is logged and skipped,
            // so ValueSeries can be shorter than ValueSeriesIds.
            foreach (var seriesId in valueSettings.ValueSeriesIds)
            {
                queryBuilder = CreateSimpleObjectQuery(seriesId);
                var seriesResultSet = provider.ExecuteQuery(queryBuilder, "set_default");
                if (seriesResultSet.TotalResultsReturned <= 0)
                {
                    this.Logger.Warn("Did not find series with id {0}.", seriesId);
                    continue;
                }

                var series = this.ObjectFactory.CreateObject<Series>(seriesResultSet.ChildElements.OfType<ResultObject>().First());
                valueSettings.ValueSeries.Add(series);
                // A case-insensitive id match picks the default series. If no loaded series
                // matches, DefaultSeries is left as the factory set it.
                if (series.ObjectId.Equals(valueSettings.DefaultSeriesId, StringComparison.OrdinalIgnoreCase))
                {
                    valueSettings.DefaultSeries = series;
                }
            }

            return valueSettings;
        }
    }
}
