using System.Collections;
using System.Globalization;
using System.Text;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
    /// <summary>
    /// What a builder's selection expression keeps: all rows with every column, or the event columns
    /// with the value columns.
    /// </summary>
    internal enum DefaultSelectSelectionTypes
    {
        AllRows,
        EventAll
    }

    /// <summary>
    /// The builder's core: its context, place in the builder tree, level data frames, columns and the
    /// expression text it generates.
    /// </summary>
    public partial class ExpressionBuilder
    {
        private const string SOURCE_EVENTS_VARIABLE_NAME = "_sourceEvents";
        private const string SOURCE_CASES_VARIABLE_NAME = "_sourceCases";

        private readonly ModelCalculationContext _context;
        private readonly ExpressionBuilder _rootBuilder;
        private readonly ExpressionBuilder _dataSourceScopeBuilder;
        private readonly KpiAnalysisSettings _settings;
        private readonly AnalysisConfiguration _configuration;
        private readonly string _id;
        private readonly bool _selectAllColumns;
        private readonly bool _isDataSourceScope;
        private readonly int? _sampleSize;
        private readonly string _relatedObjectsCaseObjectType;
        private readonly Dimensions _dimensions;
        private readonly List<ValueColumn> _valueColumns = new();
        private readonly List<Tuple<string, bool>> _orderByColumns = new();
        private readonly Dictionary<string, ExpressionBuilder> _childBuilders = new();
        private readonly Dictionary<string, JoinColumnConfigurations> _childBuilderJoins = new();
        private readonly Dictionary<string, AggregationLevelDataFrame> _levelDataSources = new();
        private readonly List<string> _cachedRootExpressions = new();
        private readonly HashSet<string> _referencedColumns = new(StringComparer.OrdinalIgnoreCase);
        private IDataFrame _eventsDataFrame;
        private string _customRoot;
        private string _rootExpressionPrefix;
        private string _cachedRootVariable;
        private string _finalization;
        private string _finalizationRowFiltering;
        private long? _maximumRowCount;
        private List<string> _columnNames;
        private bool _nonCaseDataAccessed;
        private AggregationLevelDataFrame _caseFilteringDataSource;
        private AggregationLevelDataFrame _rootCaseRows;
        private AggregationLevel? _currentAggregationLevelOverride;
        private Dictionary<string, string> _caseColumns = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads every row of the model's events or cases, optionally only the given cases or a
        /// sample of cases.
        /// </summary>
        public ExpressionBuilder(ModelCalculationContext context, int? eventLogSampleSize, AggregationLevel aggregationLevel, ICollection<string> caseNamesToInclude)
            : this(context, null, null, null, null, false, true)
        {
            _selectAllColumns = true;
            switch (aggregationLevel)
            {
                case AggregationLevel.Events:
                    RootDataFrame = PrepareDataFrameForModel(AggregationLevel.Events, null, null, false, true);
                    if (eventLogSampleSize.HasValue && caseNamesToInclude != null)
                        RootDataFrame.FilterExpression = $".IncludeOnlyValues(\"{Encode(EventCaseIdColumn)}\", {GenerateExpressionLanguageArray(caseNamesToInclude, true)})";
                    break;
                case AggregationLevel.Cases:
                    _sampleSize = eventLogSampleSize;
                    RootDataFrame = PrepareDataFrameForModel(AggregationLevel.Cases, null, null, true, true);
                    break;
                default:
                    throw UnsupportedOperation.Make($"Unsupported aggregation level for reading all aggregation level rows: {aggregationLevel}");
            }
            _columnNames = RootDataFrame.ColumnNames.ToList();
        }

        private ExpressionBuilder(ModelCalculationContext context, AnalysisConfiguration configuration, int? sampleSize, KpiAnalysisSettings settings,
            ExpressionBuilder parentBuilder, bool isFilterBuilder, bool isDataSourceScope, string relatedObjectsCaseObjectType = null)
        {
            _context = context;
            _configuration = configuration;
            _settings = settings ?? parentBuilder?._settings;
            _sampleSize = sampleSize;
            ParentBuilder = parentBuilder;
            _rootBuilder = parentBuilder?._rootBuilder ?? this;
            _isDataSourceScope = isDataSourceScope;
            // A builder with its own data sources, its own filter or a filtered root (such as
            // Cases.Where(...)) is its own scope; others share the level frames of their parent's scope.
            ParseRootExpression(context, configuration?.Root, out var rootFilter);
            _dataSourceScopeBuilder = isDataSourceScope || configuration?.SourceData != null || (configuration?.Filter != null && !isFilterBuilder) || !string.IsNullOrEmpty(rootFilter)
                ? this
                : parentBuilder?._dataSourceScopeBuilder ?? this;
            _relatedObjectsCaseObjectType = relatedObjectsCaseObjectType ?? parentBuilder?._relatedObjectsCaseObjectType;
            _id = GetUniqueIdentifier(IsRootBuilder ? "dfRoot" : "dfSelect", true);
            _dimensions = new Dimensions(this);
            InitializeColumnRoles(configuration?.SourceData);
        }

        internal static ExpressionBuilder Create(ModelCalculationContext context, AnalysisConfiguration configuration, int? sampleSize, KpiAnalysisSettings settings,
            ExpressionBuilder parentBuilder, bool isFilterBuilder, bool isDataSourceScope, bool isRelatedObjectsBuilder = false, string relatedObjectsCaseObjectType = null)
        {
            var builder = new ExpressionBuilder(context, configuration, sampleSize, settings, parentBuilder, isFilterBuilder, isDataSourceScope || isRelatedObjectsBuilder, relatedObjectsCaseObjectType);
            builder.Initialize();
            return builder;
        }

        /// <summary>
        /// The event and case column of each role: from the data sources given, else from the parent
        /// builder, else from the model's data source configuration.
        /// </summary>
        private void InitializeColumnRoles(AnalysisConfiguration.AnalysisSourceData sourceData)
        {
            var eventColumns = sourceData?.Events?.Columns ?? (ParentBuilder == null ? Model?.Configuration?.DataSource?.Events?.Columns : null);
            if (eventColumns == null && ParentBuilder != null)
                EventColumnsByColumnRoles = new(ParentBuilder.EventColumnsByColumnRoles);
            var attributeColumns = new List<string>();
            foreach (var column in eventColumns.OrEmptyIfNull())
            {
                // Columns mapped under a role name are the role columns; the others are attributes.
                if (Enum.TryParse(column.Key, true, out ColumnRole role) && role is ColumnRole.CaseId or ColumnRole.EventType or ColumnRole.TimeStamp or ColumnRole.Timestamp)
                    EventColumnsByColumnRoles[role == ColumnRole.Timestamp ? ColumnRole.TimeStamp : role] = column.Value;
                else
                    attributeColumns.Add(column.Value);
            }
            EventColumnsByColumnRoles.TryAdd(ColumnRole.CaseId, DEFAULT_CASE_ID_COLUMN);
            EventColumnsByColumnRoles.TryAdd(ColumnRole.EventType, DEFAULT_EVENT_TYPE_COLUMN);
            EventColumnsByColumnRoles.TryAdd(ColumnRole.TimeStamp, DEFAULT_TIME_STAMP_COLUMN);
            // Both spellings of the time stamp role name the same column.
            EventColumnsByColumnRoles[ColumnRole.Timestamp] = EventColumnsByColumnRoles[ColumnRole.TimeStamp];
            EventColumnRolesByColumn = new(StringComparer.OrdinalIgnoreCase);
            foreach (var item in EventColumnsByColumnRoles)
                EventColumnRolesByColumn.TryAdd(item.Value, item.Key);
            foreach (var column in eventColumns == null && ParentBuilder != null ? ParentBuilder.EventColumnRolesByColumn.Where(item => item.Value == ColumnRole.Attribute).Select(item => item.Key) : attributeColumns)
                EventColumnRolesByColumn.TryAdd(column, ColumnRole.Attribute);
            var caseColumns = sourceData?.Cases?.Columns ?? (ParentBuilder == null ? Model?.Configuration?.DataSource?.Cases?.Columns : null);
            _caseColumns = caseColumns != null ? new(caseColumns, StringComparer.OrdinalIgnoreCase) : new(ParentBuilder?._caseColumns ?? new(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the root frame, applies the filter and registers dimensions, values, ordering and
        /// finalization of the configuration.
        /// </summary>
        private void Initialize()
        {
            var configuration = _configuration;
            var rootOriginal = ParseRootExpression(_context, configuration.Root, out var rootFilter);
            // The root name is parsed case-insensitively as an aggregation level; any other root is
            // kept verbatim as a custom root expression. The level frames are shared by the builders
            // of a scope whatever level they are read from.
            if (Enum.TryParse(rootOriginal, true, out AggregationLevel fromRoot) && fromRoot != AggregationLevel.Custom)
            {
                var rootLevelDataSource = PrepareDataFrameForModel(fromRoot, null, null, false, true);
                if (rootLevelDataSource != null && !string.IsNullOrEmpty(rootFilter))
                    rootLevelDataSource = new AggregationLevelDataFrame(this, rootLevelDataSource, rootFilter);
                RootDataFrame = rootLevelDataSource;
            }
            else
            {
                _customRoot = configuration.Root;
            }

            if (configuration.Filter?.Items != null)
            {
                var filters = new List<string>();
                GenerateFilterDefinition(filters, configuration.Filter, CurrentAggregationLevel, new List<AggregationLevel>(), out _);
                // Case filters applied after grouping the cases make the case filtering frame the root.
                if (_caseFilteringDataSource != null && _cachedRootExpressions.Count == 0 && CurrentAggregationLevel == AggregationLevel.Cases)
                    RootDataFrame = _caseFilteringDataSource;
                filters.ForEach(AddRootExpression);
            }

            foreach (var dimension in configuration.Dimensions.OrEmptyIfNull())
                AddDimension(dimension);
            foreach (var value in configuration.Values.OrEmptyIfNull())
                AddValue(value);
            foreach (var order in configuration.Ordering.OrEmptyIfNull())
                _orderByColumns.Add(new Tuple<string, bool>(order.Name, order.Direction == SortDirection.Ascending));
            _finalizationRowFiltering = configuration.Criteria;
            _maximumRowCount = configuration.MaximumRowCount;
        }

        private void AddDimension(Dimension dimension)
        {
            var exprColumn = new ExpressionColumn(this, dimension, dimension.Name, true, null) { BuilderColumnDefinition = dimension };
            if (!string.IsNullOrWhiteSpace(dimension.Expression))
            {
                new ExpressionVisitor(this, _context, dimension, col =>
                {
                    col.BuilderColumnDefinition ??= dimension;
                    if (col.SourceDataFrame != null)
                        return _dimensions.AddFromColumnOfVariable(col, (Dimension)col.BuilderColumnDefinition.MakeCopy(dimension.Name));
                    return _dimensions.AddFromColumn(col, (Dimension)col.BuilderColumnDefinition, col.BuilderColumnDefinition.SourceColumn ?? dimension.Name, RootDataFrame);
                }, false).ProcessExpression();
                return;
            }
            _dimensions.AddFromColumn(exprColumn, dimension, dimension.SourceColumn ?? dimension.Name, RootDataFrame);
        }

        private void AddValue(Value value)
        {
            if (!string.IsNullOrWhiteSpace(value.Expression))
            {
                new ExpressionVisitor(this, _context, value, OnAddValueColumn, !_dimensions.IsEmpty).ProcessExpression();
                return;
            }
            var exprColumn = new ExpressionColumn(this, value, value.Name, true, null) { BuilderColumnDefinition = value, LevelDataSourceColumnDefinition = value };
            exprColumn.ResultColumn = OnAddValueColumn(exprColumn);
        }

        private IRuntimeColumn OnAddValueColumn(ExpressionColumn exprColumn)
        {
            var valueColumn = new ValueColumn(exprColumn);
            // A temporary column read from a joined frame exists under the name it is joined as.
            if (exprColumn.IsTemporary && exprColumn.SourceDataFrame != null)
                valueColumn.Configuration.SourceColumn = exprColumn.ColumnName;
            _valueColumns.Add(valueColumn);
            return valueColumn;
        }

        internal ExpressionBuilder ParentBuilder { get; }

        internal bool IsRootBuilder => _rootBuilder == this;

        internal string Id => _id;

        /// <summary>
        /// A child builder with no columns of its own: its users read its root level frame instead.
        /// </summary>
        internal bool IsEmpty => !IsRootBuilder && _valueColumns.Count == 0 && _dimensions.IsEmpty && RootDataFrame != null && !_selectAllColumns;

        internal AggregationLevelDataFrame RootDataFrame { get; private set; }

        internal AggregationLevel CurrentAggregationLevel => RootDataFrame?.AggregationLevel ?? AggregationLevel.Custom;

        internal ExpressionVisitor CurrentExpressionVisitor { get; set; }

        internal Model Model => _context?.Model;

        public InMemoryCore Core => _context.Core;

        /// <summary>
        /// The filter of this builder, or else of the nearest builder above it having one.
        /// </summary>
        internal SelectionConfiguration CurrentFilter => _configuration?.Filter ?? ParentBuilder?.CurrentFilter;

        /// <summary>
        /// The aggregation levels of the builders above this one, nearest first; they name the level
        /// frames this builder derives from theirs.
        /// </summary>
        internal IList<AggregationLevel> ParentLevelsForDataSource
        {
            get
            {
                var levels = new List<AggregationLevel>();
                for (var builder = ParentBuilder; builder != null; builder = builder.ParentBuilder)
                    if (builder.CurrentAggregationLevel != AggregationLevel.Custom)
                        levels.Add(builder._currentAggregationLevelOverride ?? builder.CurrentAggregationLevel);
                return levels.Count > 0 ? levels : null;
            }
        }

        /// <summary>
        /// Builders made for a filter read the case table directly where they can when the builder
        /// making them is its own data source scope.
        /// </summary>
        private bool TryOptimizeCaseTableAccess => _dataSourceScopeBuilder == this && _isDataSourceScope && !_nonCaseDataAccessed;

        internal bool HasOnlyCaseAggregationLevelParents => CurrentAggregationLevel == AggregationLevel.Cases && (ParentBuilder?.HasOnlyCaseAggregationLevelParents ?? true);

        internal bool HasCaseDataSource => _configuration?.SourceData?.Cases != null || (ParentBuilder?.HasCaseDataSource ?? Model?.Configuration?.DataSource?.Cases != null);

        internal string CaseCaseIdColumn => _caseColumns.GetValueOrDefault(DEFAULT_CASE_ID_COLUMN) ?? DEFAULT_CASE_ID_COLUMN;

        internal string RootCaseRowsCaseIdVariableName => _rootBuilder.CaseCaseIdColumn;

        internal AggregationLevelDataFrame RootCaseRows => _rootBuilder._rootCaseRows;

        /// <summary>
        /// The expression giving this builder's root rows: its last cached root, its root level
        /// frame or its custom root.
        /// </summary>
        internal string RootExpression => _cachedRootVariable ?? RootDataFrame?.VariableName ?? _customRoot ?? "_";

        /// <summary>
        /// The event column of each role as an expression language dictionary, e.g. #{"CaseId": "Case"}.
        /// </summary>
        internal string EventColumnRoleMappingsForExpressions => "#{" + string.Join(", ", EventColumnsByColumnRoles.Select(item => $"\"{item.Key}\": \"{Encode(item.Value)}\"")) + "}";

        internal IEnumerable<string> AllColumnNames => _dimensions.JoinColumns.SelectMany(jc => jc.Name != null ? [jc.Name] : jc.JoinColumns.ColumnMapping.Values.Select(cm => cm.RightColumnName))
            .Concat(_valueColumns.Select(vc => vc.Configuration.Name))
            .Concat(_selectAllColumns || (_valueColumns.Count == 0 && _dimensions.IsEmpty) ? RootDataFrame?.ColumnNames ?? [] : []);

        internal bool HasColumnNamed(string columnName) => AllColumnNames.Contains(columnName, StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Records that the filters read more than case data, so the case level shortcuts are not
        /// taken for this builder or those above it.
        /// </summary>
        internal void NonCaseDataAccessed()
        {
            for (var builder = this; builder != null; builder = builder.ParentBuilder)
                builder._nonCaseDataAccessed = true;
        }

        internal void OnColumnReferenceAdded(string columnName, AggregationLevel? level = null)
        {
            _referencedColumns.Add(columnName);
            if (level == AggregationLevel.Cases)
                RootCaseRows?.AddReferredColumn(columnName);
            else
                RootDataFrame?.AddReferredColumn(columnName);
        }

        internal ExpressionColumn GetExpressionColumn(string columnName)
        {
            return _valueColumns.Select(vc => vc.ExpressionColumn).Concat(_dimensions.JoinColumns.Select(dc => dc.ExpressionColumn))
                .FirstOrDefault(ec => ec != null && (string.Equals(ec.ColumnName, columnName, StringComparison.OrdinalIgnoreCase) || string.Equals(ec.ConfigurationForGeneration?.Name, columnName, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The source column an output column of this builder is read from; the name itself when it
        /// is not renamed.
        /// </summary>
        internal string GetSourceNameForTargetColumn(string targetColumn)
        {
            var value = _valueColumns.FirstOrDefault(vc => vc.Configuration.Name == targetColumn)?.Configuration;
            if (value != null)
                return value.SourceColumn ?? value.Name;
            var dimension = _dimensions.JoinColumns.FirstOrDefault(dc => dc.Configuration?.Name == targetColumn)?.Configuration;
            return dimension?.SourceColumn ?? targetColumn;
        }

        /// <summary>
        /// Parses the expression to fail early on syntax errors; a SQL expression is parsed inside #sql{}.
        /// </summary>
        internal ParsedExpression ParseExpression(string expression, bool isSqlExpression)
        {
            return Expression.Compile(isSqlExpression ? "#sql{" + expression + "}" : expression);
        }

        internal object EvaluateExpression(LogicalExpression expression)
        {
            return _context.CreateChildContext().EvaluateExpression(new Expression(expression));
        }

        internal object EvaluateExpression(string expression)
        {
            return _context.CreateChildContext().EvaluateExpression(expression);
        }

        private IDataFrame EvaluateSourceDataExpression(string sourceExpression)
        {
            return EvaluateExpression(sourceExpression) as IDataFrame;
        }

        /// <summary>
        /// Splits a root such as Cases.Where(...) into the level name and the filter chained to it.
        /// </summary>
        private static string ParseRootExpression(BaseContext context, string root, out string rootFilter)
        {
            rootFilter = null;
            if (string.IsNullOrWhiteSpace(root))
                return root;
            var rootExpr = Expression.Compile(root)?.Root as Identifier;
            if (rootExpr == null)
                return root;
            if (rootExpr.ChildInContext != null && rootExpr.ChildInContextChainType == ContextChainType.Normal && !rootExpr.ChildInContextNullConditional)
                rootFilter = rootExpr.ChildInContext.ToString();
            return rootExpr.OriginalName ?? rootExpr.Name;
        }

        /// <summary>
        /// Binds the current root chained with the expression to a new variable, which is the root
        /// from then on.
        /// </summary>
        private void SetCachedRootExpression(string expression)
        {
            var variableName = GetUniqueIdentifier("dfFiltered", true);
            _cachedRootExpressions.Add($"let {variableName}={RootExpression}.{expression};");
            _cachedRootVariable = variableName;
        }

        private void AddRootExpression(string expression) => SetCachedRootExpression(expression);

        /// <summary>
        /// The key columns of a level, each as the right side of a join.
        /// </summary>
        private IEnumerable<ColumnMappingConfiguration> GetAggregationLevelKeys(AggregationLevel level, bool assumeNotNull)
        {
            IEnumerable<string> keys = level switch
            {
                AggregationLevel.Events => [EventCaseIdColumn, EventEventTypeColumn, EventTimeStampColumn],
                AggregationLevel.Cases => [EventCaseIdColumn],
                AggregationLevel.EventTypes => [EventEventTypeColumn],
                AggregationLevel.Flows => ["From" + EventEventTypeColumn, "To" + EventEventTypeColumn],
                AggregationLevel.Variations => [VARIATION_COLUMN],
                _ => []
            };
            return keys.Select(key => new ColumnMappingConfiguration(key, assumeNotNull));
        }

        /// <summary>
        /// The key columns of a level mapped to new unique names, to join a child builder's rows back.
        /// </summary>
        private JoinColumnConfigurations GetJoinColumnsForLevel(AggregationLevel level)
        {
            return new JoinColumnConfigurations(GetAggregationLevelKeys(level, false).ToDictionary(key => key.RightColumnName, key => key with { RightColumnName = GetUniqueIdentifier(key.RightColumnName) }));
        }

        internal string GenerateColumnMappingArrayForJoin(IDictionary<string, ColumnMappingConfiguration> mapping, bool includeBrackets, bool reversed)
        {
            var items = string.Join(", ", mapping.Select(item => item.Value.ToExpressionString(item.Key, reversed)));
            return includeBrackets ? "[" + items + "]" : items;
        }

        internal void GenerateExternalExpression(StringBuilder sb, ColumnDefinition expressionColumn)
        {
            if (string.IsNullOrEmpty(expressionColumn.ExternalExpression))
                return;
            var expression = "#sql{" + expressionColumn.ExternalExpression + "}";
            // Parsed before it is emitted, so a syntax error throws here rather than at query time.
            Expression.Compile(expression);
            sb.Append(".WithExpressionColumn(\"" + Encode(expressionColumn.Name) + "\", " + expression + ")");
        }

        #region Level data frames

        /// <summary>
        /// The name of a level frame of this builder's scope; frames of a scope other than the root
        /// builder's carry the scope's id, so they never hide the frames around them.
        /// </summary>
        internal string GetLevelDataSourceKey(AggregationLevel level, IList<AggregationLevel> parentLevels = null)
        {
            return $"dfLevel{level}{(parentLevels?.Count > 0 ? "From" + string.Join("", parentLevels) : "")}{(_dataSourceScopeBuilder == _rootBuilder ? "" : "_" + _dataSourceScopeBuilder.Id)}";
        }

        internal void SetLevelDataSource(AggregationLevelDataFrame lds, AggregationLevel level, IList<AggregationLevel> parentLevels = null)
        {
            SetLevelDataSource(lds, GetLevelDataSourceKey(level, parentLevels), null);
        }

        /// <summary>
        /// Registers the frame in the scope of this builder under each key given, or under its
        /// variable name when none is given.
        /// </summary>
        internal void SetLevelDataSource(AggregationLevelDataFrame lds, string key, string otherKey)
        {
            var sources = _dataSourceScopeBuilder._levelDataSources;
            if (key == null && otherKey == null)
                key = lds.VariableName;
            if (key != null)
                sources[key] = lds;
            if (otherKey != null)
                sources[otherKey] = lds;
        }

        private AggregationLevelDataFrame GetLevelDataSource(AggregationLevel level, IList<AggregationLevel> parentLevels, bool includeRootScope)
        {
            // The scopes are searched from this builder's up, but not beyond a scope reading data
            // sources of its own.
            for (var builder = this; builder != null; builder = builder.ParentBuilder)
            {
                if (builder._dataSourceScopeBuilder._levelDataSources.TryGetValue(builder.GetLevelDataSourceKey(level, parentLevels), out var lds))
                    return lds;
                if (!includeRootScope || builder._dataSourceScopeBuilder._configuration?.SourceData != null)
                    break;
            }
            return null;
        }

        /// <summary>
        /// The frame of a level, created and registered on first use, with this builder as one of its
        /// users.
        /// </summary>
        internal AggregationLevelDataFrame PrepareDataFrameForModel(AggregationLevel level, IList<AggregationLevel> parentLevels, string sourceExpression, bool returnAllCases, bool includeRootScope)
        {
            var effectiveLevel = level;
            var dataFrame = returnAllCases ? RootCaseRows : GetLevelDataSource(effectiveLevel, parentLevels, includeRootScope);
            if (dataFrame == null)
            {
                dataFrame = GetLevelDataSourceExpression(effectiveLevel, parentLevels, sourceExpression, returnAllCases, includeRootScope);
                if (dataFrame == null)
                    return null;
                if (returnAllCases)
                {
                    _rootBuilder._rootCaseRows = dataFrame;
                    SetLevelDataSource(dataFrame, dataFrame.VariableName, null);
                }
                else
                {
                    SetLevelDataSource(dataFrame, effectiveLevel, parentLevels);
                    // The first case rows of the root scope are the root case rows the case
                    // attribute filters read.
                    if (effectiveLevel == AggregationLevel.Cases && _rootBuilder._rootCaseRows == null && _dataSourceScopeBuilder == _rootBuilder)
                        _rootBuilder._rootCaseRows = dataFrame;
                }
            }
            dataFrame.Users.Add(this);
            return dataFrame;
        }

        private void InitializeRootCaseRowsIfNeeded(bool includeRootScope, IList<AggregationLevel> parentLevels)
        {
            if (RootCaseRows == null && HasCaseDataSource)
                PrepareDataFrameForModel(AggregationLevel.Cases, parentLevels, null, true, includeRootScope);
        }

        /// <summary>
        /// The source of the events or cases: the data source expression given to this builder or one
        /// above it ("_" being the rows of the builder above), or else the model's own data table.
        /// </summary>
        private string GetSourceExpression(ModelDataTableType tableType)
        {
            for (var builder = this; builder != null; builder = builder.ParentBuilder)
            {
                var source = tableType == ModelDataTableType.Events ? builder._configuration?.SourceData?.Events : builder._configuration?.SourceData?.Cases;
                if (source?.Expression == "_" && builder.ParentBuilder != null)
                    return tableType == ModelDataTableType.Events ? builder.ParentBuilder.RootExpression : builder.ParentBuilder.RootCaseRows?.VariableName ?? CASES_VARIABLE_NAME;
                if (source?.Expression != null)
                    return source.Expression + (string.IsNullOrEmpty(source.Filter) ? "" : "." + source.Filter);
            }
            var dataSource = tableType == ModelDataTableType.Events ? Model?.Configuration?.DataSource?.Events : Model?.Configuration?.DataSource?.Cases;
            if (dataSource == null)
                return tableType == ModelDataTableType.Events ? SOURCE_EVENTS_VARIABLE_NAME : null;
            return $"{MODEL_VARIABLE_NAME}.{(tableType == ModelDataTableType.Events ? "EventsDataTable" : "CasesDataTable")}.SqlDataFrame";
        }

        private AggregationLevelDataFrame GetLevelDataSourceExpression(AggregationLevel level, IList<AggregationLevel> parentLevels, string sourceExpression, bool returnAllCases, bool includeRootScope)
        {
            var caseId = Encode(EventCaseIdColumn);
            var eventType = Encode(EventEventTypeColumn);
            var timeStamp = Encode(EventTimeStampColumn);
            // The parent frame grouped by the columns, its aggregated columns filling the tags.
            string Grouped(params string[] columns) => $"{AggregationLevelDataFrame.TAG_VARIABLE_NAME}{AggregationLevelDataFrame.TAG_FILTERS_JOINS_EXTRA_COLUMNS}.GroupBy([{string.Join(", ", columns.Select(col => $"\"{col}\""))}]).Aggregate([{AggregationLevelDataFrame.TAG_COLUMN_MAPPINGS}], [{AggregationLevelDataFrame.TAG_COLUMN_CONFIGURATIONS}])";
            switch (level)
            {
                case AggregationLevel.Events:
                    return new AggregationLevelDataFrame(this, null, level, parentLevels,
                        (sourceExpression ?? GetSourceExpression(ModelDataTableType.Events)) + AggregationLevelDataFrame.TAG_FILTERS_JOINS_EXTRA_COLUMNS,
                        EventColumnRolesByColumn.Keys);
                case AggregationLevel.Cases:
                    var casesSource = sourceExpression ?? GetSourceExpression(ModelDataTableType.Cases);
                    if (returnAllCases)
                    {
                        if (casesSource == null)
                            return null;
                        return new AggregationLevelDataFrame(this, null, level, null, casesSource + AggregationLevelDataFrame.TAG_FILTERS_JOINS_EXTRA_COLUMNS, _caseColumns.Values, "dfRootCases");
                    }
                    var eventsForCases = PrepareDataFrameForModel(AggregationLevel.Events, null, null, false, includeRootScope);
                    var template = Grouped(caseId);
                    if (casesSource != null)
                    {
                        // Case attributes are joined onto the case rows grouped from the events, the
                        // case table's case id renamed first so the join keys do not clash.
                        var caseRows = PrepareDataFrameForModel(AggregationLevel.Cases, null, null, true, includeRootScope);
                        var joinCaseId = GetUniqueIdentifier(DEFAULT_CASE_ID_COLUMN);
                        template += $".Join({caseRows.VariableName}.RenameColumns([\"{Encode(CaseCaseIdColumn)}\": \"{Encode(joinCaseId)}\"]), [{new ColumnMappingConfiguration(joinCaseId).ToExpressionString(EventCaseIdColumn, false)}], \"leftouter\").RemoveColumns([\"{Encode(joinCaseId)}\"])";
                    }
                    return new AggregationLevelDataFrame(this, eventsForCases, level, parentLevels, template, new[] { EventCaseIdColumn }.Concat(_caseColumns.Values.Where(col => !col.Equals(CaseCaseIdColumn, StringComparison.OrdinalIgnoreCase))));
                case AggregationLevel.EventTypes:
                    return new AggregationLevelDataFrame(this, PrepareDataFrameForModel(AggregationLevel.Events, null, null, false, includeRootScope), level, parentLevels, Grouped(eventType), new[] { EventEventTypeColumn });
                case AggregationLevel.FlowOccurrences:
                    var events = PrepareDataFrameForModel(AggregationLevel.Events, null, null, false, includeRootScope);
                    return new AggregationLevelDataFrame(this, events, level, parentLevels,
                        $"{AggregationLevelDataFrame.TAG_VARIABLE_NAME}{AggregationLevelDataFrame.TAG_FILTERS}{AggregationLevelDataFrame.TAG_JOINS}.{GetFlowOccurrenceExpression(GetUniqueIdentifier(DEFAULT_CASE_ID_COLUMN), new Dictionary<string, string> { { EventEventTypeColumn, "From" + EventEventTypeColumn }, { EventTimeStampColumn, "From" + EventTimeStampColumn } }, new Dictionary<string, string> { { EventEventTypeColumn, "To" + EventEventTypeColumn }, { EventTimeStampColumn, "To" + EventTimeStampColumn } }, EventEventTypeColumn)}{AggregationLevelDataFrame.TAG_EXTRA_COLUMNS}",
                        new[] { EventCaseIdColumn, "From" + EventEventTypeColumn, "To" + EventEventTypeColumn, "From" + EventTimeStampColumn, "To" + EventTimeStampColumn });
                case AggregationLevel.Flows:
                    return new AggregationLevelDataFrame(this, PrepareDataFrameForModel(AggregationLevel.FlowOccurrences, null, null, false, includeRootScope), level, parentLevels,
                        Grouped(Encode("From" + EventEventTypeColumn), Encode("To" + EventEventTypeColumn)), new[] { "From" + EventEventTypeColumn, "To" + EventEventTypeColumn });
                case AggregationLevel.Variations:
                    var casesWithVariation = AddLevelColumnToLevelDataSource(AggregationLevel.Cases, ExtraColumn.Variation, includeRootScope);
                    return new AggregationLevelDataFrame(this, casesWithVariation, level, parentLevels, Grouped(VARIATION_COLUMN), new[] { VARIATION_COLUMN });
                default:
                    // Custom and the other levels have no generated frame; callers keep the custom root.
                    return null;
            }
        }

        /// <summary>
        /// Adds the column to the frame of the level: a case's variation is its event types in time
        /// stamp order joined with the variation separator.
        /// </summary>
        internal AggregationLevelDataFrame AddLevelColumnToLevelDataSource(AggregationLevel aggregationLevel, ExtraColumn column, bool includeRootScope)
        {
            if (aggregationLevel == AggregationLevel.Cases && column == ExtraColumn.Variation)
            {
                var levelVal = PrepareDataFrameForModel(AggregationLevel.Cases, null, null, false, includeRootScope);
                levelVal.AddAggregatedValueColumn(new Value
                {
                    Name = VARIATION_COLUMN,
                    SourceColumn = EventEventTypeColumn,
                    AggregationConfigurationExpression = $"#{{\"Function\": \"List\", \"Ordering\": [\"{Encode(EventTimeStampColumn)}\", \"{Encode(EventEventTypeColumn)}\"], \"Separator\": \"{VARIATION_EVENT_TYPE_SEPARATOR}\"}}"
                }, null);
                return levelVal;
            }
            throw UnsupportedOperation.Make($"Unsupported column type: {column} for aggregation level {aggregationLevel}");
        }

        /// <summary>
        /// A chain pairing each event with the next event of its case: the event's columns renamed by
        /// fromColumns, the next event's by toColumns, and its case id as nextCaseIdColumn. The last
        /// event of a case gets empty next event columns.
        /// </summary>
        internal string GetFlowOccurrenceExpression(string nextCaseIdColumn, IDictionary<string, string> fromColumns, IDictionary<string, string> toColumns, string eventTypeColumn)
        {
            var caseId = Encode(EventCaseIdColumn);
            var rankCol = Encode(GetUniqueIdentifier("Rank"));
            var prevRankCol = Encode(GetUniqueIdentifier("PrevRank"));
            var left = GetUniqueIdentifier("dfFlowFrom", true);
            var right = GetUniqueIdentifier("dfFlowTo", true);
            // Select names each new column before the column it is read from.
            var rightColumns = new[] { $"\"{Encode(nextCaseIdColumn)}\": \"{caseId}\"", $"\"{prevRankCol}\"" }
                .Concat(toColumns.Select(col => $"\"{Encode(col.Value)}\": \"{Encode(col.Key)}\""));
            var fromRename = fromColumns?.Count > 0 ? $".RenameColumns([{string.Join(", ", fromColumns.Select(col => $"\"{Encode(col.Key)}\": \"{Encode(col.Value)}\""))}])" : "";
            return $@"{{
  let {left} = _.WithRowNumberColumn(""{rankCol}"", [""{Encode(EventTimeStampColumn)}"", ""{Encode(eventTypeColumn)}""], [""{caseId}""]);
  let {right} = {left}.WithExpressionColumn(""{prevRankCol}"", #sql{{Column(""{rankCol}"") - 1}}).Select([{string.Join(", ", rightColumns)}]);
  {left}.Join({right}, [{new ColumnMappingConfiguration(nextCaseIdColumn).ToExpressionString(EventCaseIdColumn, false)}, {new ColumnMappingConfiguration(prevRankCol).ToExpressionString(rankCol, false)}], ""leftouter"").RemoveColumns([""{rankCol}"", ""{prevRankCol}"", ""{Encode(nextCaseIdColumn)}""]){fromRename}
}}";
        }

        #endregion

        #region Child builders

        internal ExpressionBuilder AddChildBuilder(ExpressionBuilder child, JoinColumnConfigurations joinColumns)
        {
            _childBuilders[child.Id] = child;
            _childBuilderJoins[child.Id] = joinColumns;
            return child;
        }

        /// <summary>
        /// Points the expression column at the rows of its child builder, or, when the child turned
        /// out empty, at the child's root level frame.
        /// </summary>
        internal void RedirectIfEmpty(ExpressionColumn exprColumn, string columnName, bool assignSourceDataFrame)
        {
            var child = exprColumn.Builder;
            if (child == null || child == this || !assignSourceDataFrame)
                return;
            exprColumn.GeneratedEmptyBuilder = child.IsEmpty;
            exprColumn.SourceDataFrame = child.IsEmpty ? new SourceDataFrame(child.RootDataFrame) : new SourceDataFrame(child);
            exprColumn.JoinColumns ??= new JoinColumnConfigurations();
        }

        private AggregationLevel EvaluateAggregationLevel(LogicalExpression levelExpression)
        {
            var levelName = Convert.ToString(EvaluateExpression(levelExpression), CultureInfo.InvariantCulture);
            if (!Enum.TryParse(levelName, true, out AggregationLevel level))
                throw UnsupportedOperation.Make($"Unable to aggregate from level {levelName} to level {CurrentAggregationLevel}");
            return level;
        }

        /// <summary>
        /// The level root, narrowed to the rows whose key is one of the given identifiers when there are any.
        /// </summary>
        private string GetRelatedRoot(AggregationLevel level, object relatedObjectIdentifiers)
        {
            if (relatedObjectIdentifiers is string[] identifiers)
            {
                var key = GetAggregationLevelKeys(level, false).FirstOrDefault()?.RightColumnName ?? EventCaseIdColumn;
                return $"{level}.IncludeOnlyValues(\"{Encode(key)}\", {GenerateExpressionLanguageArray(identifiers, true)})";
            }
            if (relatedObjectIdentifiers is IDictionary dictionary)
            {
                // Each key is a column; its value, one or many, the identifiers kept in it.
                var filters = dictionary.Keys.Cast<object>().Select(key => $".IncludeOnlyValues(\"{Encode(Convert.ToString(key, CultureInfo.InvariantCulture))}\", {GenerateExpressionLanguageArray(dictionary[key] is IEnumerable values and not string ? values : new[] { dictionary[key] }, true)})");
                return level + string.Concat(filters);
            }
            return level.ToString();
        }

        /// <summary>
        /// A value aggregated from a lower level for each row of this builder's level, computed by a
        /// child builder dimensioned by this level's keys.
        /// </summary>
        internal void GenerateAggregationFromParentLevel(ExpressionColumn exprColumn, string originalTargetColumn, LogicalExpression levelExpression, string externalExpression, string aggregationExpression, SelectionConfiguration filter)
        {
            GenerateAggregation(exprColumn, originalTargetColumn, EvaluateAggregationLevel(levelExpression).ToString(), externalExpression, aggregationExpression, filter);
        }

        internal void GenerateAggregateRelatedValueFromParentLevel(ExpressionColumn exprColumn, string originalTargetColumn, LogicalExpression levelExpression, object relatedObjectIdentifiers, string externalExpression, string aggregationExpression)
        {
            GenerateAggregation(exprColumn, originalTargetColumn, GetRelatedRoot(EvaluateAggregationLevel(levelExpression), relatedObjectIdentifiers), externalExpression, aggregationExpression, null);
        }

        private void GenerateAggregation(ExpressionColumn exprColumn, string originalTargetColumn, string root, string externalExpression, string aggregationExpression, SelectionConfiguration filter)
        {
            var joinColumns = GetJoinColumnsForLevel(CurrentAggregationLevel);
            var configuration = new AnalysisConfiguration
            {
                ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
                Root = root,
                FromRootLevel = CurrentAggregationLevel.ToString(),
                Dimensions = joinColumns.ColumnMapping.Select(item => new Dimension { SourceColumn = item.Key, Name = item.Value.RightColumnName }).ToList(),
                Values = new List<Value>
                {
                    new Value
                    {
                        Name = exprColumn.ColumnName,
                        Expression = externalExpression,
                        SourceColumn = string.IsNullOrEmpty(externalExpression) ? exprColumn.OriginalColumnDefinition?.SourceColumn : null,
                        OriginalColumn = originalTargetColumn,
                        AggregationConfigurationExpression = aggregationExpression
                    }
                },
                Filter = filter
            };
            var child = Create(_context, configuration, null, _settings, this, false, filter != null);
            exprColumn.Builder = AddChildBuilder(child, joinColumns);
            exprColumn.JoinColumns = joinColumns;
        }

        /// <summary>
        /// A value read from a higher level for each row of this builder's level, computed by a child
        /// builder returning the higher level's keys with the value.
        /// </summary>
        internal void GenerateGetValueFromChildLevel(ExpressionColumn exprColumn, string originalTargetColumn, LogicalExpression levelExpression, string valueExpression, SelectionConfiguration filter)
        {
            var sourceLevel = EvaluateAggregationLevel(levelExpression);
            GenerateGetValue(exprColumn, originalTargetColumn, sourceLevel, sourceLevel.ToString(), valueExpression, filter);
        }

        internal void GenerateGetRelatedValueFromChildLevel(ExpressionColumn exprColumn, string originalTargetColumn, LogicalExpression levelExpression, object relatedObjectIdentifiers, string valueExpression)
        {
            var sourceLevel = EvaluateAggregationLevel(levelExpression);
            GenerateGetValue(exprColumn, originalTargetColumn, sourceLevel, GetRelatedRoot(sourceLevel, relatedObjectIdentifiers), valueExpression, null);
        }

        private void GenerateGetValue(ExpressionColumn exprColumn, string originalTargetColumn, AggregationLevel sourceLevel, string root, string valueExpression, SelectionConfiguration filter)
        {
            // Levels with no key of their own are joined on the case id.
            var joinLevel = sourceLevel is AggregationLevel.Variations or AggregationLevel.FlowOccurrences or AggregationLevel.Events && CurrentAggregationLevel is AggregationLevel.Events or AggregationLevel.Cases
                ? AggregationLevel.Cases
                : sourceLevel;
            var joinColumns = GetJoinColumnsForLevel(joinLevel);
            var configuration = new AnalysisConfiguration
            {
                ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
                Root = root,
                FromRootLevel = sourceLevel == CurrentAggregationLevel ? null : CurrentAggregationLevel.ToString(),
                Values = new List<Value> { new Value { Name = exprColumn.ColumnName, Expression = valueExpression, OriginalColumn = originalTargetColumn } },
                Filter = filter
            };
            configuration.Values.AddRange(joinColumns.ColumnMapping.Select(item => new Value { Name = item.Value.RightColumnName, SourceColumn = item.Key }));
            var child = Create(_context, configuration, null, _settings, this, false, filter != null);
            exprColumn.Builder = AddChildBuilder(child, joinColumns);
            exprColumn.JoinColumns = joinColumns;
        }

        /// <summary>
        /// The events of the related objects as the child calculation's events: the model's OCEL
        /// events of the object type, the object id as the related case id, filtered by the event
        /// level filter operations given.
        /// </summary>
        private string GenerateRelatedEventsSourceExpression(string relatedCaseColumn, string relatedObjectType, IReadOnlyList<SelectionOperation> relatedEventFilterOperations)
        {
            var source = $"{ModelFilterCache.OcelGetEventsDataExpression(relatedObjectType)}.RenameColumns([\"OcelObjectId\": \"{Encode(relatedCaseColumn)}\"])";
            if (relatedEventFilterOperations.Count == 0)
                return source;
            // The filters are applied by a builder reading the related events as its events.
            const string relatedEventsVariable = "dfRelatedEvents";
            var filterConfiguration = new AnalysisConfiguration
            {
                Root = AggregationLevel.Events.ToString(),
                SourceData = new AnalysisConfiguration.AnalysisSourceData
                {
                    Events = new AnalysisConfiguration.AnalysisSourceData.DataSource
                    {
                        Expression = relatedEventsVariable,
                        Columns = new Dictionary<string, string> { [DEFAULT_CASE_ID_COLUMN] = relatedCaseColumn, [DEFAULT_EVENT_TYPE_COLUMN] = "OcelEventType", [DEFAULT_TIME_STAMP_COLUMN] = "OcelEventTime" }
                    }
                }
            };
            var filterBuilder = Create(_context, filterConfiguration, null, _settings, this, true, true);
            foreach (var operation in relatedEventFilterOperations)
                filterBuilder.IncludeOnlyByProcessValue(operation);
            return $"{{\r\n  let {relatedEventsVariable} = {source};\r\n{filterBuilder.SelectionExpression(DefaultSelectSelectionTypes.AllRows)}\r\n}}";
        }

        #endregion

        #region Expression text

        /// <summary>
        /// The lines binding what the main chain reads: the model and case rows (root builder only),
        /// the level frames with users, the cached roots and the child builders.
        /// </summary>
        private void AppendDefinitions(StringBuilder builder, HashSet<string> addedVariables)
        {
            if (IsRootBuilder)
            {
                builder.AppendLine($"let {MODEL_VARIABLE_NAME}=_;");
                builder.AppendLine($"let {CASES_VARIABLE_NAME}={(HasCaseDataSource ? GetSourceExpression(ModelDataTableType.Cases) ?? "null" : "null")};");
            }
            void AppendLevelDataSource(AggregationLevelDataFrame lds)
            {
                if (lds == null || !addedVariables.Add(lds.VariableName))
                    return;
                foreach (var dependency in lds.DependsOn)
                    if (_levelDataSources.ContainsValue(dependency))
                        AppendLevelDataSource(dependency);
                builder.AppendLine($"let {lds};");
            }
            foreach (var lds in _levelDataSources.Values.Where(lds => lds.Users.Any()).ToList())
                AppendLevelDataSource(lds);
            foreach (var line in _cachedRootExpressions)
                builder.AppendLine(line);
            foreach (var child in _childBuilders.Values.Where(child => !child.IsEmpty))
            {
                builder.AppendLine($"let {child.Id}={{{Environment.NewLine}{child.ToExpressionString(false)}{Environment.NewLine}}};");
                addedVariables.Add(child.Id);
            }
        }

        /// <summary>
        /// The expression text of this builder. Without the root expression only the main chain is
        /// given, reading variables bound around it.
        /// </summary>
        public string ToExpressionString(bool includeCollect = false, bool withRootExpression = true)
        {
            // An empty builder produces "null"; its users read the frame it was redirected to.
            if (IsEmpty)
                return "null";
            _columnNames ??= new List<string>();
            var builder = new StringBuilder();
            var addedVariables = new HashSet<string>();
            if (withRootExpression)
                AppendDefinitions(builder, addedVariables);
            builder.Append(_rootExpressionPrefix);
            AppendMainChain(builder, addedVariables, DefaultSelectSelectionTypes.AllRows, !_selectAllColumns);
            if (includeCollect)
                builder.Append(".Collect()");
            return builder.ToString();
        }

        /// <summary>
        /// This builder's rows as an expression: the definitions and the main chain, which starts with
        /// the root expression prefix.
        /// </summary>
        internal string SelectionExpression(DefaultSelectSelectionTypes selectionType)
        {
            var builder = new StringBuilder();
            var addedVariables = new HashSet<string>();
            AppendDefinitions(builder, addedVariables);
            builder.Append(_rootExpressionPrefix);
            AppendMainChain(builder, addedVariables, selectionType, false);
            return builder.ToString();
        }

        private void AppendMainChain(StringBuilder builder, HashSet<string> addedVariables, DefaultSelectSelectionTypes selectionType, bool selectValues)
        {
            builder.Append(RootExpression);
            if (_dimensions.IsEmpty)
                AppendValueColumns(builder, addedVariables, selectionType, selectValues);
            else
                AppendAggregation(builder, addedVariables);
            if (!string.IsNullOrWhiteSpace(_finalizationRowFiltering))
            {
                ParseExpression(_finalizationRowFiltering, false);
                builder.Append("." + _finalizationRowFiltering);
            }
            // Filter, then sort, then head and sample: a row limit applies to the sorted rows.
            if (_orderByColumns.Count > 0)
                builder.Append($".OrderByColumns({GenerateExpressionLanguageArray(_orderByColumns.Select(obc => obc.Item1), true)}, [{string.Join(",", _orderByColumns.Select(obc => obc.Item2 ? "true" : "false"))}])");
            if (_maximumRowCount.HasValue)
                builder.Append($".Head({_maximumRowCount.Value})");
            if (_sampleSize.HasValue)
                builder.Append($".TakeSample({_sampleSize.Value})");
            if (!string.IsNullOrEmpty(_finalization))
                builder.Append(_finalization);
        }

        /// <summary>
        /// Joins the rows of each child builder or level frame a column reads from, on the column's
        /// join keys.
        /// </summary>
        private void AppendJoin(StringBuilder sb, SourceDataFrame source, JoinColumnConfigurations joinColumns, string valueColumn, bool innerJoin)
        {
            if (source == null || source.VariableName == RootExpression || joinColumns == null)
                return;
            var mapping = joinColumns.ColumnMapping;
            if (mapping.Count == 0)
                return;
            var selected = source.JoinSelectColumns ?? mapping.Values.Select(cm => cm.RightColumnName).Append(valueColumn).Distinct().ToDictionary(col => col, col => col);
            var select = string.Join(",", selected.Select(col => col.Key == col.Value ? $"\"{Encode(col.Key)}\"" : $"\"{Encode(col.Key)}\":\"{Encode(col.Value)}\""));
            var joinedColumns = mapping.Values.Select(cm => cm.RightColumnName).Where(col => col != valueColumn).ToList();
            sb.Append($".Join({source.VariableName}.Select([{select}]), {GenerateColumnMappingArrayForJoin(mapping, true, false)}, \"{(innerJoin ? "inner" : "leftouter")}\")");
            if (joinedColumns.Count > 0)
                sb.Append($".RemoveColumns({GenerateExpressionLanguageArray(joinedColumns, true)})");
        }

        private void AppendExpressionValueColumns(StringBuilder sb, HashSet<string> addedVariables)
        {
            foreach (var valueColumn in _valueColumns)
            {
                var configuration = valueColumn.Configuration;
                _columnNames.Add(configuration.Name);
                if (valueColumn.SourceDataFrame != null && (valueColumn.SourceDataFrame.IsBuilder ? addedVariables.Contains(valueColumn.SourceDataFrame.VariableName) : valueColumn.SourceDataFrame.SourceAggregationLevelDataFrame != RootDataFrame))
                    AppendJoin(sb, valueColumn.SourceDataFrame, valueColumn.JoinColumns, valueColumn.ExpressionColumn?.ColumnName ?? configuration.SourceColumn ?? configuration.Name, configuration.UseInnerJoinForSourceDataFrame);
                if (!string.IsNullOrWhiteSpace(configuration.ExternalExpression) && valueColumn.HasValueDefinedInLevelDataSource == null && !configuration.EvaluateAfterAggregations)
                {
                    ColumnRenamingVisitor.Process(valueColumn.ExpressionColumn, this);
                    GenerateExternalExpression(sb, configuration);
                    // The column now exists under its own name, so it is selected by that name.
                    configuration.SourceColumn = configuration.Name;
                }
            }
        }

        private void AppendValueColumns(StringBuilder sb, HashSet<string> addedVariables, DefaultSelectSelectionTypes selectionType, bool selectValues)
        {
            if (_valueColumns.Count == 0)
                return;
            AppendExpressionValueColumns(sb, addedVariables);
            if (selectionType == DefaultSelectSelectionTypes.EventAll)
            {
                sb.Append(".Select(" + GenerateExpressionLanguageArray(EventColumnRolesByColumn.Keys.Concat(_valueColumns.Select(vc => vc.Configuration.Name)).Distinct(StringComparer.OrdinalIgnoreCase), true) + ")");
                return;
            }
            if (!selectValues)
                return;
            sb.Append(".Select([" + string.Join(",", _valueColumns.Where(vc => !vc.IsHidden && !vc.IsTemporary).Select(vc => "\"" + vc.ValueExpression + "\"")) + "])");
        }

        private void AppendAggregation(StringBuilder sb, HashSet<string> addedVariables)
        {
            foreach (var dimension in _dimensions.JoinColumns)
            {
                if (dimension.Name != null)
                    _columnNames.Add(dimension.Name);
                else
                    _columnNames.AddRange(dimension.JoinColumns.ColumnMapping.Values.Select(cm => cm.RightColumnName));
                if (dimension.SourceDataFrame != null)
                {
                    dimension.JoinColumns.ValidateColumns(this);
                    AppendJoin(sb, dimension.SourceDataFrame, dimension.JoinColumns, dimension.Name, true);
                }
                else if (!string.IsNullOrWhiteSpace(dimension.Configuration.ExternalExpression))
                {
                    GenerateExternalExpression(sb, dimension.Configuration);
                }
            }
            AppendExpressionValueColumns(sb, addedVariables);
            var aggregatedValues = _valueColumns.Where(vc => vc.AggregationExpression != null).ToList();
            var groupBy = _dimensions.AggregateAll ? "[]" : "[" + string.Join(",", _dimensions.JoinColumns.SelectMany(dc => dc.ColumnSourceNames).Select(col => $"\"{col}\"")) + "]";
            sb.Append($".GroupBy({groupBy})");
            sb.Append("." + $"Aggregate([{string.Join(",", aggregatedValues.Select(vc => "\"" + vc.ValueExpression + "\""))}], [{string.Join(",", aggregatedValues.Select(vc => vc.AggregationExpression))}])");
            var selected = _dimensions.JoinColumns.Where(dc => !dc.IsHidden).SelectMany(dc => dc.ColumnRenames).Select(col => $"\"{col}\"")
                .Concat(aggregatedValues.Where(vc => !vc.IsHidden && !vc.IsTemporary).Select(vc => $"\"{Encode(vc.Configuration.Name)}\""));
            sb.Append($".Select([{string.Join(",", selected)}])");
            // Values evaluated after the aggregations read the aggregated columns.
            foreach (var value in _valueColumns.Where(vc => vc.Configuration.EvaluateAfterAggregations))
                GenerateExternalExpression(sb, value.Configuration);
        }

        /// <summary>
        /// Restores the casing of the column labels the engine returns from the names recorded when
        /// the expression was generated.
        /// </summary>
        public void FixColumnNamesIfNeeded(SimpleDataTable sdt)
        {
            if ((_columnNames?.Count ?? 0) == 0)
                return;
            foreach (var column in sdt.Columns)
                column.Caption = _columnNames.FirstOrDefault(newLabel => column.Caption.Equals(newLabel, StringComparison.InvariantCultureIgnoreCase)) ?? column.Caption;
        }

        #endregion

        /// <summary>
        /// Applies the selection to the events frame given: the events of the selected cases, event
        /// types and events, as a frame of the events' connection.
        /// </summary>
        internal static IDataFrame ApplyFilter(SelectionConfiguration filter, ModelCalculationContext context, IDataFrame eventsDataFrame, IDataFrame casesDataFrame,
            string modelIdExpression, bool isDataSourceScope, string sourceEventsExpression, Integration.DataTable sourceEventsDataTable, Integration.DataTable casesDataTable, bool isOcelModel)
        {
            var configuration = new AnalysisConfiguration
            {
                Root = AggregationLevel.Events.ToString(),
                Filter = filter,
                SourceData = new AnalysisConfiguration.AnalysisSourceData
                {
                    Events = new AnalysisConfiguration.AnalysisSourceData.DataSource
                    {
                        Expression = SOURCE_EVENTS_VARIABLE_NAME,
                        Columns = eventsDataFrame.ColumnRoleMappings?.ToDictionary(item => item.Key.ToString(), item => item.Value)
                    },
                    Cases = casesDataFrame == null ? null : new AnalysisConfiguration.AnalysisSourceData.DataSource
                    {
                        Expression = SOURCE_CASES_VARIABLE_NAME,
                        Columns = casesDataFrame.ColumnRoleMappings?.ToDictionary(item => item.Key.ToString(), item => item.Value)
                    }
                }
            };
            var builder = new ExpressionBuilder(context, configuration, null, null, null, false, isDataSourceScope) { _eventsDataFrame = eventsDataFrame };
            builder.Initialize();
            var expression = builder.ToExpressionString(false, true);
            // The first binding of the model is given by the model id expression.
            expression = expression.Replace($"let {MODEL_VARIABLE_NAME}=_;" + Environment.NewLine, "");
            // The events are read by the source expression when there is one, so the query can be
            // run again where only expressions are passed on.
            var variables = new Dictionary<string, object> { { SOURCE_CASES_VARIABLE_NAME, casesDataFrame } };
            if (!string.IsNullOrEmpty(sourceEventsExpression))
                expression = $"let {SOURCE_EVENTS_VARIABLE_NAME}={sourceEventsExpression};{Environment.NewLine}{expression}";
            else
                variables[SOURCE_EVENTS_VARIABLE_NAME] = eventsDataFrame;
            return (IDataFrame)context.EvaluateExpression(string.Format(CultureInfo.InvariantCulture, modelIdExpression, expression), variables);
        }
    }
}
