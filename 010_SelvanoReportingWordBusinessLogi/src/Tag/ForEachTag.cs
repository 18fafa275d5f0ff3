using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Loop tag for iterating over objects with "foreach" tag.
    /// </summary>
    public class ForEachTag : TagBase
    {
        /// <summary>
        /// Enumerates the ways of defaulting start of end date to a period when the date is not defined explicitly but as an offset.
        /// </summary>
        private enum DefaultPeriodTo
        {
            /// <summary>
            /// No defaulting is applied.
            /// </summary>
            None = 0,

            /// <summary>
            /// Default start date of period to first date period.
            /// </summary>
            First,

            /// <summary>
            /// Default end date of period to last date period.
            /// </summary>
            Last
        }

        private readonly string variableName;
        private readonly LoopType loopType;
        /// <summary>
        /// Filled when the opening tag runs and emptied one id per iteration by the closing tag.
        /// </summary>
        private Queue<string> objectIds;

        /// <summary>
        /// Initializes a new instance of the <see cref="ForEachTag"/> class.
        /// </summary>
        /// <param name="tagDefinition">The tag definition in raw format.</param>
        /// <param name="tagParameters">The tag parameters parsed to name-value pairs.</param>
        /// <param name="closing">True if the tag is opening (tag starting) otherwise false.</param>
        public ForEachTag(string tagDefinition, IDictionary<string, string> tagParameters, bool closing)
            : base(tagDefinition, tagParameters)
        {
            TagType = closing ? TagType.ForEachEnd : TagType.ForEach;
            loopType = ConvertLoopType(GetParameterValue(TagDefinitionOptionType.LoopType));
            variableName = GetParameterValue(TagDefinitionOptionType.VariableName);
        }

        /// <summary>
        /// Gets the object identifier count.
        /// </summary>
        public int ObjectIdCount
        {
            get
            {
                if (objectIds != null)
                {
                    return objectIds.Count;
                }

                // Before the tag has run, the count is 1.
                return 1;
            }
        }

        /// <summary>
        /// Executes the scope opening logic.
        /// </summary>
        /// <param name="dataProvider">ServicePortal data provider adaptor.</param>
        /// <param name="scope">The execution scope.</param>
        /// <param name="parameters">Template tag parameters.</param>
        /// <returns>An execution result instance containing information about how to proceed in execution.</returns>
        public override ITagResult ExecuteTag(ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters)
        {
            if (TagType == TagType.ForEach)
            {
                bool isParameterized;
                string query = GetQuery(scope, dataProvider, parameters, out isParameterized);
                if (!string.IsNullOrEmpty(query))
                {
                    // FOR loop over object list: resolve the actual object IDs:
                    IEnumerable<string> ids;
                    // Selected-object loops and queries in braces already hold a comma-separated
                    // id list, so it is split rather than sent as a query.
                    if (loopType == LoopType.SelectedObjects || isParameterized)
                    {
                        // the query contains a list of object ids, just split the query string
                        string[] objectIdsFromQuery = query.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        if (string.IsNullOrEmpty(GetParameterValue(TagDefinitionOptionType.SortBy)))
                        {
                            // just return the object ids split from the custom query string
                            ids = objectIdsFromQuery;
                        }
                        else
                        {
                            // return the sorted list of the custom query id string
                            var sortedIds = new List<KeyValuePair<string, string>>();
                            // Ids are ordered by their sort property value; an id with no value is
                            // ordered by the id itself.
                            foreach (string id in objectIdsFromQuery)
                            {
                                string propertyValue = dataProvider.GetObjectProperty(id, GetParameterValue(TagDefinitionOptionType.SortBy));
                                if (propertyValue != null)
                                {
                                    // Ids with the same sort value, or a repeated id, keep their
                                    // original order.
                                    sortedIds.Add(new KeyValuePair<string, string>(propertyValue, id));
                                }
                                else
                                {
                                    sortedIds.Add(new KeyValuePair<string, string>(id, id));
                                }
                            }

                            ids = sortedIds.OrderBy(p => p.Key).Select(p => p.Value).ToList();
                        }
                    }
                    else
                    {
                        ids = dataProvider.GetObjectIdsByQuery(query, string.Empty, GetParameterValue(TagDefinitionOptionType.SortBy), string.Empty);
                    }

                    objectIds = new Queue<string>(ids);
                    // An empty id list gives EmptyResult instead of opening a scope.
                    return objectIds.Count > 0 ? new TagResult(TagExecutionResult.ScopeOpen) : new TagResult(TagExecutionResult.EmptyResult);
                }
                else
                {
                    return new TagResult(TagExecutionResult.Failed);
                }
            }
            else
            {
                var openerTag = scope.ScopeOpenerTag as ForEachTag;
                // The closing tag advances the opener's queue, so it needs the ForEachTag that
                // opened the current scope.
                return openerTag == null ? new TagResult(TagExecutionResult.Failed) : openerTag.CloseOrUpdateScope(scope);
            }
        }

        /// <summary>
        /// Processes the scope by advancing to the next object, provides status about whether or not the loop is ended.
        /// </summary>
        /// <param name="scope">Scope that is in progress.</param>
        /// <returns>Tag execution results.</returns>
        internal ITagResult CloseOrUpdateScope(IExecutionScope scope)
        {
            // CloseOrUpdateScope runs at the end of each pass, and once the queue is empty the
            // loop ends.
            if (objectIds.Count < 1)
            {
                return new TagResult(TagExecutionResult.ScopeClose);
            }

            var tagExecutionResult = new TagResult(TagExecutionResult.NextIteration);
            // The next id is put into the loop variable, and nested tags can read it through the
            // scope chain.
            scope[variableName] = objectIds.Dequeue();
            return tagExecutionResult;
        }

        /// <summary>
        /// Returns the key-value pairs of parsed tag definition.
        /// </summary>
        /// <returns>Tag definition parameter collection.</returns>
        protected override IDictionary<TagDefinitionOptionType, object> ParseParameters()
        {
            var parameters = new Dictionary<TagDefinitionOptionType, object>();

            // Queries are just stored in parameters, building the actual query happens in ExecuteTag.
            if (TagType == TagType.ForEach)
            {
                parameters[TagDefinitionOptionType.Query] = GetParameterValue(TagDefinitionOptionType.Query);
                parameters[TagDefinitionOptionType.VariableName] = GetParameterValue(TagDefinitionOptionType.VariableName);
                parameters[TagDefinitionOptionType.StartDate] = GetDateParameterValue(TagDefinitionOptionType.StartDate);
                parameters[TagDefinitionOptionType.EndDate] = GetDateParameterValue(TagDefinitionOptionType.EndDate);
                parameters[TagDefinitionOptionType.StartPeriodOffset] = GetNumberParameterValue(TagDefinitionOptionType.StartPeriodOffset);
                parameters[TagDefinitionOptionType.EndPeriodOffset] = GetNumberParameterValue(TagDefinitionOptionType.EndPeriodOffset);
                parameters[TagDefinitionOptionType.LoopType] = GetParameterValue(TagDefinitionOptionType.LoopType);
                parameters[TagDefinitionOptionType.FullId] = GetParameterValue(TagDefinitionOptionType.FullId);
                parameters[TagDefinitionOptionType.MeasureId] = GetParameterValue(TagDefinitionOptionType.MeasureId);
                parameters[TagDefinitionOptionType.SortBy] = GetParameterValue(TagDefinitionOptionType.SortBy);
            }

            return parameters;
        }

        private static string GetDateQueryPart(string dateOptionValue, string periodOffsetOptionValue, DefaultPeriodTo defaultTo)
        {
            string result = string.Empty;

            // An explicit date takes priority over the period offset; a date that cannot be parsed
            // falls back to the offset.
            if (!string.IsNullOrEmpty(dateOptionValue))
            {
                DateTime? date = TagParser.ParseDate(dateOptionValue);
                if (date != null)
                {
                    return string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        ".Period(Date=\"{0}\"{1})",
                        date.Value.Date.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                        GetDefaultPeriodOption(defaultTo));
                }
            }

            int periodOffset;
            // A missing or non-numeric offset gives an empty restriction, leaving that end of the
            // range open.
            if (!string.IsNullOrEmpty(periodOffsetOptionValue) && int.TryParse(periodOffsetOptionValue, out periodOffset))
            {
                result = GetPeriodOffsetQuery(periodOffset, defaultTo);
            }

            return result;
        }

        private static string GetDefaultPeriodOption(DefaultPeriodTo defaultPeriod)
        {
            switch (defaultPeriod)
            {
                case DefaultPeriodTo.First:
                    return ", defaulttofirst=\"true\"";

                case DefaultPeriodTo.Last:
                    return ", defaulttolast=\"true\"";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Creates the period query part based on given parameters.
        /// </summary>
        /// <param name="periodOffset">Offset from today</param>
        /// <param name="defaultPeriod">If true default start period of given period.</param>
        /// <returns>Period query string.</returns>
        private static string GetPeriodOffsetQuery(int periodOffset, DefaultPeriodTo defaultPeriod)
        {
            // Base query provides a period from today
            string dateStr = DateTime.Now.Date.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            string query = string.Format(System.Globalization.CultureInfo.InvariantCulture, ".Period(Date=\"{0}\"{1})", dateStr, GetDefaultPeriodOption(defaultPeriod));

            // Additional offset chaincalls
            if (periodOffset < 0)
            {
                // Offset -2 adds ".PreviousPeriod(Recursive=1, RecursionCount=2)"; an offset of 0
                // adds nothing.
                query += string.Format(System.Globalization.CultureInfo.InvariantCulture, ".PreviousPeriod(Recursive=1, RecursionCount={0})", -periodOffset);
            }
            else if (periodOffset > 0)
            {
                query += string.Format(System.Globalization.CultureInfo.InvariantCulture, ".NextPeriod(Recursive=1, RecursionCount={0}, KeepOriginals=1)", periodOffset);
            }

            return query;
        }

        /// <summary>
        /// Converts the raw value of loop type option to enumeration value.
        /// </summary>
        /// <param name="loopTypeValue">The unparsed value from tag definition.</param>
        /// <returns>Parsed loop type or default value <see cref="LoopType.CustomQuery"/>.</returns>
        private static LoopType ConvertLoopType(string loopTypeValue)
        {
            if (string.IsNullOrEmpty(loopTypeValue))
            {
                return LoopType.CustomQuery;
            }

            LoopType result;
            try
            {
                // Matching ignores case, and an unknown name falls back to CustomQuery instead of
                // throwing.
                result = (LoopType)Enum.Parse(typeof(LoopType), loopTypeValue, true);
            }
            catch (ArgumentException)
            {
                return LoopType.CustomQuery;
            }

            return result;
        }

        /// <summary>
        /// Query used to look for the next object. Some fallback is applied if the query is empty whitespace to keep the backwards compatibility.
        /// </summary>
        /// <param name="scope">Active execution scope.</param>
        /// <param name="dataProvider">Data provider.</param>
        /// <param name="parameters">Template tag parameters.</param>
        /// <param name="isParametrized">If true the query is parametrized by another tag.</param>
        /// <returns>Query string.</returns>
        private string GetQuery(IExecutionScope scope, ISelvanoDataProviderAdaptor dataProvider, List<ParameterData> parameters, out bool isParametrized)
        {
            // The raw parameter is checked before scope substitution, so a braced value like
            // "{ids}" marks the resolved query as an id list.
            isParametrized = GetParameterValue(TagDefinitionOptionType.Query).StartsWith("{") && GetParameterValue(TagDefinitionOptionType.Query).EndsWith("}");
            string query = GetParameterValue(TagDefinitionOptionType.Query, scope, parameters);
            if (string.IsNullOrEmpty(query))
            {
                if (ConvertLoopType(GetParameterValue(TagDefinitionOptionType.LoopType)) == LoopType.Periods)
                {
                    // Query based on the period level type.  Periods should be framed with "FullId" and "MeasureId"
                    // and creates a query eg:
                    // @StartPeriods = [MeasureId].PeriodLevel.NextPeriod(Recursive=1);
                    // @EndPeriods = [MeasureId].PeriodLevel.PreviousPeriod(Recursive=1);
                    // @Temp = @StartPeriods;
                    // @Temp -= @EndPeriods;
                    // @StartPeriods -= @Temp;
                    // @StartPeriods

                    string fullId = GetParameterValue(TagDefinitionOptionType.FullId, scope, parameters);
                    int parsedPeriodLevelType;
                    // A missing or non-numeric period level type leaves 0, which is cast to
                    // PeriodType as it is.
                    int.TryParse(dataProvider.GetObjectProperty(fullId, "periodLeveltype"), out parsedPeriodLevelType);
                    PeriodType? periodType = (PeriodType)parsedPeriodLevelType;
                    return GetPeriodQuery(scope, periodType, parameters);
                }

                return string.Empty;
            }

            return query;
        }

        private string GetPeriodQuery(IExecutionScope scope, PeriodType? pt, List<ParameterData> parameters)
        {
            string fullId = GetParameterValue(TagDefinitionOptionType.FullId, scope, parameters);
            string mId = GetParameterValue(TagDefinitionOptionType.MeasureId, scope, parameters);
            string startDateStr = GetParameterValue(TagDefinitionOptionType.StartDate);
            string startPeriodOffsetStr = GetParameterValue(TagDefinitionOptionType.StartPeriodOffset);
            string endDateStr = GetParameterValue(TagDefinitionOptionType.EndDate);
            string endPeriodOffsetStr = GetParameterValue(TagDefinitionOptionType.EndPeriodOffset);
            string startRestriction = GetDateQueryPart(startDateStr, startPeriodOffsetStr, DefaultPeriodTo.First);
            string endRestriction = GetDateQueryPart(endDateStr, endPeriodOffsetStr, DefaultPeriodTo.Last);

            // Just give all period levels if period level type is hidden
            if (pt == PeriodType.HiddenPeriods)
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}].Periods", fullId);
            }

            string firstPart;
            // FullId takes priority over MeasureId; with neither set, an empty query makes the
            // loop fail.
            if (!string.IsNullOrEmpty(fullId))
            {
                firstPart = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}]", fullId);
            }
            else if (!string.IsNullOrEmpty(mId))
            {
                firstPart = string.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}].PeriodLevel", mId);
            }
            else
            {
                return string.Empty; // No data from provider
            }

            var periodQuery = new StringBuilder();
            // The query keeps the start periods that are not after the end bound: it removes from
            // @StartPeriods those missing from @EndPeriods, which leaves their intersection.
            periodQuery.AppendFormat("@StartPeriods = {0}{1}.NextPeriod(Recursive=1, KeepOriginals=1); ", firstPart, startRestriction)
                       .AppendFormat("@EndPeriods = {0}{1}.PreviousPeriod(Recursive=1, KeepOriginals=1); ", firstPart, endRestriction)
                       .Append("@Temp = @StartPeriods; ")
                       .Append("@Temp -= @EndPeriods; ")
                       .Append("@StartPeriods -= @Temp; ")
                       .Append("@StartPeriods");

            return periodQuery.ToString();
        }
    }
}
