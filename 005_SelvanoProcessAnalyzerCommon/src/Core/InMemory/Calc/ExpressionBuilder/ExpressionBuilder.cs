using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
    public partial class ExpressionBuilder
    {
#if QL_EVENT_DEFINITION // another version's generator: nothing calls it, and what it reads (_runtimeColumns' roles, Encode.Delimiter, the event type/event querying data frames, the end time, file name and variation count columns) exists nowhere
    /// <summary>
    /// Generate an expression for all events, enriched with an initializer for events. This expression may not be exact and may need modifications afterwards
    /// </summary>
    /// <param name="convertToActualColumnNames">If true, the column roles are replaced with the actual column names</param>
    protected string GenerateQlEventDefinitionExpression(string rootInitialization
            , Dictionary<string, string> columnsOut, ModelDataTableType modelDataTableType, bool explicitColumnRoleMappingRequired, bool convertToActualColumnNames = false)
    {
        // With actual names the existing role map is used; otherwise roles come from runtime
        // columns, and when several columns share a role the first one's name wins.
        var columnsByColumnRoles = convertToActualColumnNames ? EventColumnsByColumnRoles : _runtimeColumns.GroupBy(s => s.ColumnConfiguration.Role).Where(s => s.Key.HasValue).ToDictionaryWithDuplicates(s => s.Key.Value, s => s.First().ColumnConfiguration.Name);
        string GetActualRoleColumn(ColumnRole role) => convertToActualColumnNames ? columnsByColumnRoles[role] : role.ToString();

    // Event type columns other than the original one are the extra system columns passed to
    // EventExpression as (column, role) pairs.
    var systemColumns = EventColumnRolesByColumn.Where(item => (item.Value.Equals(ColumnRole.EventType) && item.Key != OriginalEventTypeColumn)).ToDictionary(item => item.Key, item => GetActualRoleColumn(item.Value));

    // The initialization chain is the root steps followed by event type dataframe lines and then
    // event dataframe lines, each joined with "+" on its own line.
    string items = string.Join(("+" + Environment.NewLine + Encode.Delimiter), ((ICollection<string>)rootInitialization.Split(Encode.Delimiter)).Concat(_rootBuilder.GetExpressionOperationDelimitedListLines(_rootBuilder.EventTypeQueryingDataframes, _rootBuilder.AdditionalDataframeConfigurations?.GetValueOrDefault("eventTypes"))).Concat(_rootBuilder.GetExpressionOperationDelimitedListLines(_rootBuilder.EventQueryingDataframes, _rootBuilder.AdditionalDataframeConfigurations?.GetValueOrDefault("events"))));

    return $"EventExpression{string.Join(",", systemColumns.Select(s => $"(\"{Encode(s.Value)}\", \"{Encode(s.Key)}\")"))}.Define(\"{Encode(EventCaseIdColumn)}\", \"{Encode(EventEventTypeColumn)}\", \"{Encode(EventEndTimeColumn)}\", \"{Encode(EventFilenameColumn)}\", \"{Encode(EventVariationCountInDataColumn)}\"{(EventDataPrimaryKey != null ? $",PrimaryKey=[{string.Join(",", EventDataPrimaryKey.Select(s => $"'{Encode(s)}'"))}]" : "")}).DefineInitialization(c => c{Encode.Delimiter}{items});";
    }

#endif
        /// <summary>
        /// Generates an initialization statement for each of the given column roles and adds it to the existing rootInitialization expression
        /// Initialization is returned as by its columnName in datasource.
        /// </summary>
        /// <returns>List of columnNames</returns>
        private List<string> GenerateInitializations(ref string rootInitialization, Dictionary<ColumnRole, string> columns, Dictionary<ColumnRole, string> notNullColumns, bool hasDimensionColumnRoles)
        {
            EventColumnRolesByColumn = columns.ToDictionary(v => v.Value, v => v.Key);

    List<string> columnNames = new List<string>();
            var initialization = rootInitialization;

    // Not-null variants are generated before the plain columns, so they claim their identifiers
    // first and the plain column names are chosen around them.
    notNullColumns.Each(s => GenerateInitialization(columnNames, s.Key, true));
            columns.Each(s=> GenerateInitialization(columnNames, s.Key, false));

    void GenerateInitialization(List<string> columns, ColumnRole role, bool notNull)
            {
                var col = EventColumnsByColumnRoles[role];
                string postFix = notNull ? "_NotNull" : "";
                string outCol = GetUniqueIdentifier(Enum.GetName(role) + postFix, false);
                // The generated name must not collide with a column already known to the data
                // source, so the postfix is appended again until the name is free.
                while (EventColumnRolesByColumn.ContainsKey(outCol))
                {
                    outCol = GetUniqueIdentifier($"{outCol}{postFix}", false);
                }
                initialization +=
                    notNull ?
                    $".WithColumn(\"{outCol}\", #sql{{Coalesce(Column(\"{Encode(col)}\"), \"\")}})" :
                    $".WithColumn(\"{outCol}\", #sql{{Column(\"{Encode(col)}\")}})";
                // Re-registers the source column under its role, since the role map was built from
                // the configured columns and this keeps it in step after each initialization.
                EventColumnRolesByColumn[col] = role;
                // The output column maps to its role only when it is the plain copy; the
                // "_NotNull" variant maps to ColumnRole.None so that role lookups never resolve to
                // the coalesced copy.
                EventColumnRolesByColumn.Add(outCol, !notNull ? role : ColumnRole.None);

    if ( role == ColumnRole.EventType)
                {
                    // Remembered so that event definition generation can exclude the original
                    // event type column from the system columns it lists.
                    _originalEventTypeColumn = col;
                }
                columns.Add(outCol);
            }

            rootInitialization = initialization;
            return columnNames;
        }
        private Dictionary<string, string> AssertCanBeGenerated(Selvano.Utils.Calc.AnalysisConfiguration.AnalysisSourceData.DataSource sdConfig
            , string sourceExpression
            , ModelDataTableType modelDataTableType
            , ref bool explicitColumnRoleMappingRequired)
        {
            Dictionary<string, string> columnsOut;
            if (sdConfig.Columns == null)
            {
                //Columns are not configured, try to load result as IDataFrame
                //Throw  datasources potential import errors here
                columnsOut = AssertDataSourceBuilding(sdConfig, sourceExpression, modelDataTableType, ref explicitColumnRoleMappingRequired);
            }
            else
            {
                columnsOut = new(sdConfig.Columns, StringComparer.OrdinalIgnoreCase);
                //Add extra columns, which are not part of the configured columns
                var extraColumns = this._rootBuilder._eventsDataFrame?.ColumnTypes.Where(col => !columnsOut.ContainsValue(col.Key)).ToDictionary(col => col.Key.ToString(), col => col.Key.ToString());
                if (extraColumns != null)
                {
                    columnsOut.AddRange(extraColumns, false);
                }
            }
            return columnsOut;
        }


        /// <summary>
        /// Asserts query is using ColumnRoles correctly
        /// </summary>
        private Dictionary<string, string> AssertDataSourceBuilding(Selvano.Utils.Calc.AnalysisConfiguration.AnalysisSourceData.DataSource expr, string srcExpression
            , ModelDataTableType modelDataTableType, ref bool explicitColumnRoleMappingRequired)
        {
            Dictionary<string, string> columnsOut;
            // if columns are configured, this is expected
            if (expr.Columns != null)
            {
                // columnsOut AnalysisConfiguration columns, source not utilized
                columnsOut = new Dictionary<string, string>(expr.Columns, StringComparer.OrdinalIgnoreCase);
                return columnsOut;
            }

    var columns = this.EvaluateSourceDataExpression(srcExpression);
            if (columns is null)
            {
                throw new CalculationException($"SourceData for {modelDataTableType} did not configure columns and also the expression did not return IDataFrame as expected", ExceptionCodes.SELVANO_PROCESS_ANALYZER_EXPRESSION_BUILDER_NOT_A_SUPPORTED_SELECTION_EXPRESSION_UNHANDLED_ITEM);
            }
            else
            {
                columnsOut = columns.ColumnTypes.ToDictionary(item => item.Key, item => item.Key, StringComparer.OrdinalIgnoreCase);
                // Explicit role mapping is required exactly when the evaluated data frame carries
                // its own role mappings.
                explicitColumnRoleMappingRequired = columns.ColumnRoleMappings is not null;
                columns.ColumnRoleMappings?.Each(crm=>
                {
                    // All mapped source columns are removed first, then re-added under their role
                    // names in a second pass; doing both in one pass could remove a role entry
                    // that an earlier mapping had just written when a source column is named like
                    // a role.
                    columnsOut.Remove(crm.Value);
                });
                columns.ColumnRoleMappings?.Each(crm =>
                {
                    //Overwrite the original
                    columnsOut[crm.Key.ToString()] = crm.Value;
                });

    if (modelDataTableType == ModelDataTableType.Events)
                {
                    // Only event data defines a primary key; other table types leave
                    // EventDataPrimaryKey unchanged.
                    EventDataPrimaryKey = columns.PrimaryKey.ToArray();
                }
            }
            return columnsOut;
        }


        /// <summary>
        /// Generates a join condition comparing the given left and right columns
        /// </summary>
        public string GenerateColumnJoinExpression(string leftColumn, string rightColumn, bool comparisonOperatorIsEqual = true)
        {
            return $"{leftColumn} {(comparisonOperatorIsEqual ? "==" : "!=")} {rightColumn}";
        }

    /// <summary>
    /// Generates eventFilterJoinDefinition that uses case id from given selection expression as which data to select
    /// </summary>
    private void GenerateFilterDefinition(List<string> filters, SelectionConfiguration? selection
        , AggregationLevel level, List<AggregationLevel> effectiveParentLevels, out string groupByAndAggregateExpression
        , HashSet<string> groupByColumns = null
    )
    {
        void AddFilter(string filterExpression) => filters.Add(filterExpression);

        void AddCaseJoinFilter(bool inclusion, string variableName, string eventFilterExpression, SelectionItemFilter selectionItemFilter)
        {
            string caseIdColumn = Encode(GetUniqueIdentifier(DEFAULT_CASE_ID_COLUMN, false));
            // An inclusion filter reduces the selected events to distinct case ids, so the inner
            // join keeps each root event once rather than once per matching event.
            string groupByCaseId = inclusion ? $".GroupBy([\"{caseIdColumn}\"]).Aggregate([], [])" : "";
            string join = inclusion
                ? $"dfRoot.Join({variableName}, [{GenerateColumnJoinExpression(Encode(EventCaseIdColumn), caseIdColumn, true)}], \"inner\")"
                : $"dfRoot.Join({variableName}, [{GenerateColumnJoinExpression(Encode(EventCaseIdColumn), caseIdColumn, true)}], \"leftouter\").Where(#sql{{Column(\"{caseIdColumn}\") == null}})";
            AddFilter(selectionItemFilter.GenerateFilterExpression($"{{\r\n  let dfRoot = _;\r\n  let {variableName} = dfRoot.{eventFilterExpression}.Select([\"{caseIdColumn}\": \"{Encode(EventCaseIdColumn)}\"]){groupByCaseId};\r\n  {join}\r\n}}"));
        }

        // Each enabled operation adds its filters: case level ones through the closure's IncludeOnlyByCase, event
        // and event type level ones through their own methods.
        var closure = new CaseFilterClosure { builder = this, selection = selection, addFilter = AddFilter, addCaseJoinFilter = AddCaseJoinFilter, includeOnlyByExpressionValue = IncludeOnlyByExpressionValue, getAttributeExpressionColumnName = GetAttributeExpressionColumnName };
        foreach (var operation in (selection?.Items).OrEmptyIfNull().Where(operation => operation != null && !operation.Disabled))
        {
            switch (operation.Type)
            {
                case SelectionOperation.ConfigurationExpressionType.IncludeCases:
                case SelectionOperation.ConfigurationExpressionType.ExcludeCases:
                case SelectionOperation.ConfigurationExpressionType.IncludeCaseAttributes:
                case SelectionOperation.ConfigurationExpressionType.ExcludeCaseAttributes:
                    closure.IncludeOnlyByCase(operation);
                    break;
                case SelectionOperation.ConfigurationExpressionType.IncludeEvents:
                case SelectionOperation.ConfigurationExpressionType.ExcludeEvents:
                case SelectionOperation.ConfigurationExpressionType.IncludeEventAttributes:
                case SelectionOperation.ConfigurationExpressionType.ExcludeEventAttributes:
                    IncludeOnlyByProcessValue(operation);
                    break;
                case SelectionOperation.ConfigurationExpressionType.IncludeEventTypes:
                case SelectionOperation.ConfigurationExpressionType.ExcludeEventTypes:
                    IncludeOnlyByEventType(operation);
                    break;
                default:
                    throw new CalculationException($"Attempted to use unsupported selection operation type {operation.Type} in data frame-based KPI analysis", ExceptionCodes.NotImplementedFeature);
            }
        }

        // If a set is passed in, the grouping columns are added to that caller-owned set.
        HashSet<string> localGroupByColumns = groupByColumns ?? new();
        // The requested level is processed first, then its effective parent levels, all feeding
        // one shared set of grouping columns.
        var levels = level.Yield().Concat(effectiveParentLevels).ToList();
        bool groupByCase = false;
        // When the parent builder is overridden to case level, the lower levels also group by case
        // id so results stay per case.
        bool parentGroupsByCase = ParentBuilder?._currentAggregationLevelOverride == AggregationLevel.Cases;
        bool groupByEventTypes = ParentBuilder?._currentAggregationLevelOverride == AggregationLevel.EventTypes;
        foreach (var sublevel in levels)
        {
            switch (sublevel)
            {
                case AggregationLevel.Cases:
                    groupByCase = true;
                    break;
                case AggregationLevel.EventTypes:
                    groupByEventTypes = true;
                    groupByCase |= parentGroupsByCase;
                    break;
                case AggregationLevel.Variations:
                    localGroupByColumns.Add(VARIATION_COLUMN);
                    groupByCase |= parentGroupsByCase;
                    break;
                case AggregationLevel.Flows:
                    localGroupByColumns.Add("From" + EventEventTypeColumn);
                    localGroupByColumns.Add("To" + EventEventTypeColumn);
                    groupByCase |= parentGroupsByCase;
                    break;
                case AggregationLevel.FlowOccurrences:
                    // Flow occurrences are never grouped or aggregated; returning here skips any
                    // columns that earlier levels collected.
                    groupByAndAggregateExpression = $"{{##VARIABLE##}}{AggregationLevelDataFrame.TAG_FILTERS_JOINS_EXTRA_COLUMNS}";
                    return;
                default:
                    break;
            }
        }
        if (groupByCase)
        {
            localGroupByColumns.Add(EventCaseIdColumn);
        }
        if (groupByEventTypes)
        {
            localGroupByColumns.Add(EventEventTypeColumn);
        }
        string groupBy = string.Join(",", localGroupByColumns.Select(item => $"\"{Encode(item)}\""));
        // The ##VARIABLE##, ##COLUMN_MAPPINGS## and ##COLUMN_CONFIGURATIONS## placeholders stay in
        // the text for the caller to fill in.
        groupByAndAggregateExpression = $"{{##VARIABLE##}}{AggregationLevelDataFrame.TAG_FILTERS_JOINS_EXTRA_COLUMNS}.GroupBy([{groupBy}]).Aggregate([{{##COLUMN_MAPPINGS##}}], [{{##COLUMN_CONFIGURATIONS##}}])";
    }
    }
}
