/*
 * Turns each item of a case include or exclude selection into expression-language filter text and
 * routes it to the builder. CaseFilterClosure.IncludeOnlyByCase walks the operation's items and
 * chooses include or exclude wording once for all of them. Per item type it either passes a
 * complete sub-expression to the addFilter or addCaseJoinFilter delegates, hands the item to
 * includeOnlyByExpressionValue, or adds an after-grouping filter to a case-level data source. That
 * data source is created lazily by CreateCaseFilteringDataSource and cached on the builder.
 * ExpressionValueFilterClosure renders the builder over a temporarily filtered root and rewrites
 * join column mappings. Both closures keep their state in public fields, which must be set before
 * their methods run.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection.Metadata.Ecma335;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
    public partial class ExpressionBuilder
    {
        /// <summary>
        /// Pairs an optional number precision with an optional date-time truncation; either field
        /// may stay null to leave that setting unset.
        /// </summary>
        private struct RoundingSettings
        {
            public int? numberPrecision;
            public string? dateTimeTruncation;
        }

        private sealed partial class CaseFilterClosure
        {
            /// <summary>
            /// Returns the column name to filter on for an item and its escaped attribute; the out
            /// preparation expression may be null, and callers chain it before the value filter
            /// only when it is not.
            /// </summary>
            internal delegate string AttributeExpressionColumnNameGetter(Selvano.Utils.Calc.SelectionItem selectionItem, string escapedAttribute, out string preparationExpression);

            /// <summary>
            /// Builder whose state (aggregation level, parent builder, case rows, cached case
            /// filtering source) decides how each item is rendered; it must be set before
            /// IncludeOnlyByCase runs.
            /// </summary>
            public ExpressionBuilder builder;
            /// <summary>
            /// Its HasOnlyCaseFilters flag, together with the builder's level and parents, decides
            /// whether Case and CaseAttributeValue items become grouped case-level filters instead
            /// of joins.
            /// </summary>
            public Selvano.Utils.Calc.SelectionConfiguration selection;
            public Action<string> addFilter;
            /// <summary>
            /// Receives the include flag, a data-frame variable name, the filter text and the item
            /// filter; it decides whether cases matching the text are kept or removed.
            /// </summary>
            public Action<bool, string, string, SelectionItemFilter> addCaseJoinFilter;
            public Action<AggregationLevel, Selvano.Utils.Calc.SelectionItem, bool> includeOnlyByExpressionValue;
            public AttributeExpressionColumnNameGetter getAttributeExpressionColumnName;

            internal void IncludeOnlyByCase(Selvano.Utils.Calc.SelectionOperation selectionOperation)
            {
                // Only IncludeCases and IncludeCaseAttributes count as including; every other
                // operation type excludes, and that choice applies to all items of the operation.
                bool includeOnly = selectionOperation.Type is SelectionOperation.ConfigurationExpressionType.IncludeCases or SelectionOperation.ConfigurationExpressionType.IncludeCaseAttributes;
                var columnFilterExpression = includeOnly ? "IncludeOnlyValues" : "ExcludeValues";
                // Declared outside the loop so TryGetObjectFromSerializableCellValue can write
                // into it for every parsed value.
                object? cellValue = null;

                foreach (var selectionItem in selectionOperation.Items)
                {
                    // Created for every item; it is read by the Variation, EventType,
                    // EventAttributeValue and Flow branches.
                    var filter = SelectionItemFilterBuilder.Create(builder, selectionItem);

                    switch (selectionItem.Type)
                    {
                        case SelectionItem.ConfigurationSelectionType.Case:
                            // All four conditions must hold to filter at the grouped case level of
                            // the parent's case frame; otherwise the case id filter is applied to
                            // the event rows.
                            if (builder.ParentBuilder != null && builder.ParentBuilder.HasOnlyCaseAggregationLevelParents && builder.CurrentAggregationLevel == AggregationLevel.Cases && selection.HasOnlyCaseFilters)
                            {
                                // Reuses the cached case filtering source so several items add
                                // their filters to one frame; the first such item creates and
                                // caches it.
                                var dataSource = 
                                    builder._caseFilteringDataSource ??
                                    CreateCaseFilteringDataSource();
                                var ssrcee = selectionItem.SourceData?.Cases?.Expression;
                                // The prefix is empty without a source expression, otherwise the
                                // expression plus a dot; for source X and an exclude operation the
                                // text reads X.ExcludeValues("<case id column>", [...]).
                                dataSource.AddAfterGroupingFilterExpression($"{ssrcee + (ssrcee == null ? "" : ".") ?? ""}{columnFilterExpression}(\"{Encode(builder.EventCaseIdColumn)}\", {GenerateExpressionLanguageArray(selectionItem.Values, true)})");
                                break;
                            }
                            else
                            {
                                var ssrc = selectionItem.SourceData?.Events?.Expression;
                                // Same text as the case-level variant but built with the events
                                // source expression and passed to addFilter, so it filters the
                                // event rows.
                                addFilter($"{ssrc + (ssrc == null ? "" : ".") ?? ""}{columnFilterExpression}(\"{Encode(builder.EventCaseIdColumn)}\", {GenerateExpressionLanguageArray(selectionItem.Values, true)})");
                                break;
                            }

                        case SelectionItem.ConfigurationSelectionType.Variation:
                            builder.NonCaseDataAccessed();
                            // A fresh unique alias keeps the projected case id from colliding with
                            // the root's own case id column in the join below.
                            var rootCaseIdColumnAlias = Encode(builder.GetUniqueIdentifier(DEFAULT_CASE_ID_COLUMN));
                            // Groups events per case, lists each case's event types ordered by
                            // time stamp and then event type into a Variation column, keeps or
                            // drops cases whose list matches one of the paths, and inner-joins the
                            // remaining case ids back to the root. A path [A, B] is compared as A,
                            // the separator, then B.
                            addFilter(filter.GenerateFilterExpression(
                                $@"{{
  let dfRoot = {selectionItem.SourceData?.Events?.Expression ?? "_"};
  let dfVariationsFilter = dfRoot
    .GroupBy(""{Encode(builder.EventCaseIdColumn)}"")
    .Aggregate(
      [""Variation"": ""{Encode(filter.EventTypeColumn)}""], 
      [#{{""Function"": ""List"", ""Ordering"": [TimeStamp, EventType], 
      ""Separator"": ""{ExpressionBuilder.VARIATION_EVENT_TYPE_SEPARATOR}""}}])
    .{columnFilterExpression}(""Variation"", {GenerateExpressionLanguageArray(selectionItem.Paths.Select(path => string.Join(ExpressionBuilder.VARIATION_EVENT_TYPE_SEPARATOR, path)), true)}).Select([""{rootCaseIdColumnAlias}"": ""{Encode(builder.EventCaseIdColumn)}""]);
  dfRoot.Join(dfVariationsFilter, [{builder.GenerateColumnJoinExpression(Encode(builder.EventCaseIdColumn), rootCaseIdColumnAlias)}], ""inner"")
}}")); // Note! there must not be semicolon at the end of the LINQ expression because it is used as an argument for dataFrame operations!
                            break;

                        case SelectionItem.ConfigurationSelectionType.CaseAttributeValue:
                            // The case rows frame is prepared on first use so the attribute check
                            // below has case columns to inspect.
                            if (builder.RootCaseRows == null)
                            {
                                builder.PrepareDataFrameForModel(AggregationLevel.Cases, null, null, false, true);
                            }
                            // Registers this builder as a user of the case rows frame.
                            builder.RootCaseRows!.Users.Add(builder);

                            var caseAttrExists = builder.RootCaseRows.HasColumnNamed(selectionItem.Attribute);

                            if (!caseAttrExists)
                            {
                                // For OCEL models a missing OcelObjectTypeObjectId attribute is
                                // rewritten to OcelObjectId on the item itself, so the rest of
                                // this branch and any later reader of the item see the new name.
                                if (builder.Model?.IsOcelModel == true
                                    && selectionItem.Attribute == "OcelObjectTypeObjectId"
                                    && builder.RootCaseRows.HasColumnNamed("OcelObjectId"))
                                {
                                    selectionItem.Attribute = "OcelObjectId";
                                    caseAttrExists = true;
                                }
                            }

                            string? ssrcd = selectionItem.SourceData?.Cases?.Expression;

                            if (!caseAttrExists && ssrcd == null) // if non-case root source with select was provided, the attribute might exist, do not throw exception
                            {
                                var currentModel = builder._context?.Model;
                                // The message names the model when the context has one and
                                // otherwise the case data table; both forms carry the attribute
                                // name and the model id and name as details.
                                throw new CalculationException(currentModel != null ? $"Case attribute '{selectionItem.Attribute}' does not exist in the model '{currentModel.Name}'"
                                    + $" (Model id: {currentModel.ModelId}). It is used in {selectionItem.Type} filter under {selectionOperation.Type}"
                                    + $" settings. Verify the column name." : $"Case attribute '{selectionItem.Attribute}' does not exist in the provided case data table. It is used in {selectionItem.Type} filter under {selectionOperation.Type}"
                                    + $" settings. Verify the column name.", ExceptionCodes.ColumnDoesNotExists, new Dictionary<string, object?>() { { "AttributeName", selectionItem.Attribute }, { MODEL_ID_COLUMN, currentModel?.ModelId}, { "ModelName", currentModel?.Name} });
                            }

                            // Records the column reference at case level.
                            builder.OnColumnReferenceAdded(selectionItem.Attribute, AggregationLevel.Cases);

                            // use values as they were in the selection
                            IEnumerable<object> values;
                            // Stringified values are parsed back into objects; entries that fail
                            // to parse are left out, so an item whose values all fail produces an
                            // empty array.
                            if (selectionItem.StringifiedValues == null)
                            {
                                values = selectionItem.Values;
                            }
                            else
                            {
                                var parsedValues = new List<object>();
                                foreach (var valueStr in selectionItem.StringifiedValues)
                                {
                                    // The cellValue buffer is reused across entries.
                                    if (SimpleDataTable.TryGetObjectFromSerializableCellValue(valueStr, out cellValue))
                                        parsedValues.Add(cellValue!);
                                }
                                values = parsedValues;
                            }

                            var escapedAttribute = Encode(selectionItem.Attribute);
                            // The out preparation expression, when present, must be applied before
                            // the value filter in every branch below.
                            var caseAttributeFilterExpression = getAttributeExpressionColumnName(selectionItem, escapedAttribute, out var caseAttributeFilterPreparationExpression);
                            var eventCaseIdColumn = Encode(builder.EventCaseIdColumn);
                            var valuesArray = GenerateExpressionLanguageArray(values, true);

                            string? tmpVarName;
                            string caseIdColumn;
                            // Three ways to filter follow: a grouped case-level filter that needs
                            // no join, a join against a prepared case frame, or a join against all
                            // cases seen in the events or the case rows.
                            if (builder.ParentBuilder?.HasOnlyCaseAggregationLevelParents == true)
                            {
                                if (builder.CurrentAggregationLevel == AggregationLevel.Cases && selection.HasOnlyCaseFilters)
                                {
                                    // we are now in the case aggregation level so we will use plain column name instead of Events.CaseId
                                    var caseFilteringDataSource = builder._caseFilteringDataSource ?? CreateCaseFilteringDataSource();
                                    // Order matters: the preparation is added before the value
                                    // filter that reads the column it produces.
                                    if (caseAttributeFilterPreparationExpression != null) caseFilteringDataSource.AddAfterGroupingFilterExpression(caseAttributeFilterPreparationExpression);
                                    caseFilteringDataSource.AddAfterGroupingFilterExpression($"{columnFilterExpression}(\"{caseAttributeFilterExpression}\", {valuesArray})");
                                    // Leaves the switch without calling addFilter, since the
                                    // case-level source already holds both filters.
                                    break;
                                }
                                
                                // Prepares a case-level frame for this builder, and its variable
                                // is bound as dfCaseAttributesFilter.
                                var cdataSource = builder.PrepareDataFrameForModel(AggregationLevel.Cases, null, null, false, true);
                                caseIdColumn = builder.EventCaseIdColumn; // again, using plain column name property because we know we are filtering cases not events
                                tmpVarName = "let dfCaseAttributesFilter = " + cdataSource.VariableName;
                            }
                            else
                            {
                                // left join if there are some cases in the filter which do not exist in the data
                                // NOTE: we cannot use just '_' because Root might be filtered differently for each builder's context!
                                var rootCaseRowsCaseIdColumnVarName = Encode(builder.RootCaseRowsCaseIdVariableName);
                                // Distinct event case ids get a unique column name so the left
                                // outer join keeps them apart from the case row id column.
                                var eventsCaseIdColumn = builder.GetUniqueIdentifier("EvCaseId");
                                caseIdColumn = builder.GetUniqueIdentifier(ExpressionBuilder.DEFAULT_CASE_ID_COLUMN);
                                // When the cases variable is null at the top, only case ids seen
                                // in events are used; otherwise they are joined to the case rows,
                                // and the new id column takes the event case id, falling back to
                                // the case row id. A case source expression, if given, is appended
                                // to dfCaseAttributesFilter.
                                tmpVarName = $@"let dfEvCases = dfRoot.SelectDistinct([""{eventsCaseIdColumn}"": ""{eventCaseIdColumn}""]);
let dfAllCases = (IsNullTop({ExpressionBuilder.CASES_VARIABLE_NAME}) ? dfEvCases : dfEvCases.Join({ExpressionBuilder.CASES_VARIABLE_NAME}, [{builder.GenerateColumnJoinExpression(eventsCaseIdColumn, rootCaseRowsCaseIdColumnVarName)}], ""leftouter""))
  .WithColumn(""{caseIdColumn}"", #sql{{Coalesce(Column(""{eventsCaseIdColumn}""), Column(""{rootCaseRowsCaseIdColumnVarName}""))}});
let dfCaseAttributesFilter = dfAllCases{(ssrcd == null ? "" : "." + ssrcd)}";
                            }

                            // Another unique alias for the projected case id, so joining back to
                            // dfRoot does not clash with its case id column.
                            var projectedCaseId = Encode(builder.GetUniqueIdentifier(ExpressionBuilder.DEFAULT_CASE_ID_COLUMN));
                            var preparationExpression = caseAttributeFilterPreparationExpression != null ? "." + caseAttributeFilterPreparationExpression : "";
                            // dfRoot is bound first because the all-cases text refers to it; the
                            // inner join keeps only event rows whose case id is among the filtered
                            // case ids.
                            addFilter($@"{{
  let dfRoot = _;
	{tmpVarName}{preparationExpression}.{columnFilterExpression}(""{caseAttributeFilterExpression}"", {valuesArray}).Select([""{projectedCaseId}"": ""{caseIdColumn}""]);
	dfRoot.Join(dfCaseAttributesFilter, [{builder.GenerateColumnJoinExpression(eventCaseIdColumn, projectedCaseId)}], ""inner"")
}}");
                            break;

                        case SelectionItem.ConfigurationSelectionType.EventType:
                            {
                                // Marks that event-level data is needed, as the Variation,
                                // EventAttributeValue and Flow branches also do.
                                builder.NonCaseDataAccessed();
                                var srcE = selectionItem.SourceData?.Events?.Expression;
                                // The filter is always written as IncludeOnlyValues. The
                                // includeOnly flag is passed to addCaseJoinFilter, which decides whether the
                                // matching rows are kept or removed.
                                addCaseJoinFilter(includeOnly, "dfEventTypesFilter", $@"{srcE + (srcE == null ? "" : ".") ?? ""}IncludeOnlyValues(""{Encode(filter.EventTypeColumn)}"", {GenerateExpressionLanguageArray(selectionItem.Values, true)})", filter);
                                break;
                            }

                        case SelectionItem.ConfigurationSelectionType.EventAttributeValue:
                            {
                                builder.NonCaseDataAccessed();
                                var srcE = selectionItem.SourceData?.Events?.Expression;

                                // The existence check runs only when a model is set and is not
                                // OCEL: with no model, Model?.IsOcelModel == false is false and
                                // the check is skipped. A source expression also skips it, since
                                // the attribute may come from that source.
                                if (builder.Model?.IsOcelModel == false && !builder.EventColumnRolesByColumn.TryGetValue(selectionItem.Attribute, out var eventColRole) && srcE == null)
                                {
                                    var currentModel = builder._context?.Model;
                                    throw new CalculationException(currentModel != null ? $"Event attribute '{selectionItem.Attribute}' does not exist in the model '{currentModel.Name}'" +
                                        $" (Model id: {currentModel.ModelId}). It is used in {selectionItem.Type} filter under {selectionOperation.Type}" +
                                        $" settings. Verify the column name.": $"Event attribute '{selectionItem.Attribute}' does not exist in the provided event data table. It is used in {selectionItem.Type} filter under {selectionOperation.Type}" +
                                        $" settings. Verify the column name.", ExceptionCodes.AttributeDoesNotExists, new Dictionary<string, object?>() { { "AttributeName", selectionItem.Attribute }, { MODEL_ID_COLUMN, currentModel?.ModelId }, { "ModelName", currentModel?.Name } });
                                }

                                // Unlike the case attribute branch, every stringified value goes
                                // through GetObjectFromSerializableCellValue and no entry is
                                // skipped.
                                IEnumerable<object> vals = selectionItem.StringifiedValues != null ? selectionItem.StringifiedValues.Select(SimpleDataTable.GetObjectFromSerializableCellValue) : selectionItem.Values;

                                builder.OnColumnReferenceAdded(selectionItem.Attribute, AggregationLevel.Events);

                                var escapedEventAttribute = Encode(selectionItem.Attribute);
                                var expr = getAttributeExpressionColumnName(selectionItem, escapedEventAttribute, out var preparationExpr);
                                preparationExpr = preparationExpr == null ? "" : preparationExpr + ".";
                                // Builds the prefix: source X and preparation P give
                                // X.P.IncludeOnlyValues(...); with neither, the filter text starts
                                // directly with IncludeOnlyValues.
                                srcE = (srcE == null ? "" : srcE + ".") + preparationExpr;
                                addCaseJoinFilter(includeOnly, "dfEventAttributeFilter", $@"{srcE}IncludeOnlyValues(""{expr}"", {GenerateExpressionLanguageArray(vals, true)})", filter);
                            }
                            break;

                        case SelectionItem.ConfigurationSelectionType.Flow:
                            {
                                builder.NonCaseDataAccessed();
                                var src = selectionItem.SourceData?.Events?.Expression;
                                // Unique names avoid clashes with columns already in the root
                                // frame.
                                var tempColumnName = Encode(builder.GetUniqueIdentifier("FlowColumn"));
                                var rootCaseIdColumn = Encode(builder.GetUniqueIdentifier(ExpressionBuilder.DEFAULT_CASE_ID_COLUMN));

                                var eventTypeColumn = filter.EventTypeColumn;
                                // Requests each event's following event type under a column named
                                // To plus the event type column name, with the case id under the
                                // unique alias.
                                var flowExpression = builder.GetFlowOccurrenceExpression(rootCaseIdColumn, null, new Dictionary<string, string>() { { eventTypeColumn, "To" + eventTypeColumn } }, eventTypeColumn);

                                // Each event pair becomes the text From->To with a null side
                                // replaced by an empty string; events A then B give A->B, and a
                                // null To side gives A->. The case ids of matching pairs are
                                // handed to addCaseJoinFilter.
                                addCaseJoinFilter(includeOnly, "dfFlowFilter", $@"{{
  let dfRoot = {src ?? "_"};
  dfRoot.{flowExpression}
    .WithExpressionColumn(""{tempColumnName}"", #sql{{Concat(Coalesce(EventType, """"), ""->"", Coalesce(ToEventType, """"))}})
    .IncludeOnlyValues(""{tempColumnName}"", {GenerateExpressionLanguageArray(selectionItem.Flows.Select(item => item.From + "->" + item.To), true)})
    .Select([""{Encode(builder.EventCaseIdColumn)}"": ""{rootCaseIdColumn}""])
}}", filter);
                                break;
                            }
                            
                        case SelectionItem.ConfigurationSelectionType.ExpressionValue:
                            // Delegated, always at case aggregation level, with the include flag
                            // of the operation.
                            includeOnlyByExpressionValue(AggregationLevel.Cases, selectionItem, includeOnly);
                            break;
                        default:
                            // Any other item type is not handled here and raises a
                            // NotImplementedFeature error.
                            throw new CalculationException($"Attempted to use unsupported selection item type {selectionItem.Type} for {selectionOperation.Type} selection operation in data frame-based KPI analysis", ExceptionCodes.NotImplementedFeature);
                    }
                }
            }
            /// <summary>
            /// Requires a parent builder. Wraps the parent's case-level frame in a new case-level
            /// frame for this builder and caches it in _caseFilteringDataSource, so callers that
            /// check the cache first reuse it. It then makes that frame this builder's case-level
            /// source and registers the builder as its user.
            /// </summary>
            internal AggregationLevelDataFrame CreateCaseFilteringDataSource()
            {
                var dataSource = builder.ParentBuilder!.PrepareDataFrameForModel(AggregationLevel.Cases, null, null, false, true);
                var cdataSource = builder._caseFilteringDataSource = new AggregationLevelDataFrame(builder, dataSource, AggregationLevel.Cases, null, dataSource.VariableName, null, null);
                builder.SetLevelDataSource(cdataSource, AggregationLevel.Cases);
                cdataSource.Users.Add(builder);
                return cdataSource;
            }
        }

        private sealed class ExpressionValueFilterClosure
        {
            /// <summary>
            /// Extra expression appended to the root; null or empty leaves the root as it is.
            /// </summary>
            public string rootFilter;

            public Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder.ExpressionBuilder eb;

            /// <summary>
            /// Maps right-hand join column names to the names used in the rewritten join; every
            /// name passed to MapRightColumnForJoin must be a key here.
            /// </summary>
            public System.Collections.Generic.IDictionary<string, string> eventColumnMappingForJoin;

            public Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder.ExpressionBuilder.CaseFilterClosure caseFilterClosure;

            /// <summary>
            /// The custom root is restored in finally, so the builder's root is unchanged even when
            /// rendering throws. The saved value is read from eb and restored onto eb.
            /// </summary>
            internal string ToExpressionStringWithRootFilter()
            {
                string rootExpr;
                var origRootExpr = this.eb._customRoot;
                try
                {
                    // With root R and filter F, the custom root becomes R.F for the duration of
                    // the render.
                    if (!string.IsNullOrEmpty(this.rootFilter))
                    {
                        this.eb._customRoot = this.eb.RootExpression + "." + this.rootFilter;
                    }
                    // Renders without the root prefix, so only the builder's own expression over
                    // the temporarily filtered root is returned.
                    rootExpr = this.eb.ToExpressionString(withRootExpression: false);
                }
                finally
                {
                    this.eb._customRoot = origRootExpr;
                }

                return rootExpr;
            }
            internal ColumnMappingConfiguration MapRightColumnForJoin(ColumnMappingConfiguration v)
            {
                // The with expression copies the record and changes only RightColumnName; a name
                // that is missing from the mapping makes the lookup throw.
                return v with { RightColumnName = this.eventColumnMappingForJoin[v.RightColumnName] };
            }
        }
    }
}
