/*
 * Builds one assignment statement, "name=expression", for the data frame at one aggregation level
 * by filling tag placeholders in a template. Callers register aggregated columns,
 * external-expression columns, after-grouping columns, level joins and joined frames. ToString
 * then substitutes these into the template and appends after-grouping transformations,
 * joined-frame fragments, after-grouping filters and after-grouping columns. The filtering
 * constructor renames its source frame to "…Unfiltered" and takes over the old name, so the
 * filtered statement reads from the renamed one. DependsOn gives the frames whose statements must
 * be emitted first.
 */
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

internal class AggregationLevelDataFrame
{
    /// <summary>
    /// Keys are case-insensitive, so "Cost" and "cost" count as one aggregated column.
    /// </summary>
    private readonly Dictionary<string, AggregatedValueColumn> _aggregatedValueColumns = new(StringComparer.InvariantCultureIgnoreCase);
    private readonly Dictionary<string, Value> _valueColumnsAfterGrouping = new(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Each joined frame maps to a join template whose TAG_VARIABLE_NAME is replaced by that
    /// frame's variable name at render time. Adding the same frame again overwrites its template.
    /// </summary>
    private readonly Dictionary<AggregationLevelDataFrame, string> _levelJoins = [];
    private readonly List<Value> _externalExpressionColumns = [];
    /// <summary>
    /// Builders that use this frame. ColumnNames and JoinBetweenLevels.ToString check whether a
    /// joined frame has any users before including it.
    /// </summary>
    public readonly HashSet<ExpressionBuilder> Users = [];
    private readonly IList<JoinBetweenLevels> _joinedLevelDataFrame = [];
    public IList<AggregationLevel> ParentLevels;
    private readonly ICollection<string> _referencedColumns = new HashSet<string>();

    private readonly string _expressionTemplate;
    private readonly AggregationLevelDataFrame _parent;
    public readonly ExpressionBuilder Builder;
    public AggregationLevel AggregationLevel { get; }

    public const string TAG_COLUMN_MAPPINGS = "{##COLUMN_MAPPINGS##}";
    public const string TAG_AGGREGATED_COLUMN_NAMES = "{##TAG_AGGREGATED_COLUMN_NAMES##}";
    public const string TAG_COLUMN_CONFIGURATIONS = "{##COLUMN_CONFIGURATIONS##}";
    public const string TAG_EXTRA_COLUMNS = "{##EXTRA_COLUMNS##}";
    public const string TAG_VARIABLE_NAME = "{##VARIABLE##}";
    public const string TAG_FILTERS = "{##FILTERS##}";
    public const string TAG_JOINS = "{##JOINS##}";
    /// <summary>
    /// Puts filters, then joins, then extra columns, in that order, into a template.
    /// </summary>
    public static readonly string TAG_FILTERS_JOINS_EXTRA_COLUMNS = $"{TAG_FILTERS}{TAG_JOINS}{TAG_EXTRA_COLUMNS}";

    /// <summary>
    /// Falls back from the custom name to the builder's key for this level and parent levels, then
    /// to an empty string.
    /// </summary>
    public string VariableName => CustomVariableName ?? Builder.GetLevelDataSourceKey(AggregationLevel, ParentLevels) ?? "";
    public string FilterExpression;
    public string FilterExpressionAfterGrouping;
    public string TransformationExpressionsAfterGrouping;
    public bool IsFiltered => !string.IsNullOrEmpty(FilterExpression);

    private readonly List<string> _columnNames;
    public List<string> ColumnNames
    {
        // Returns a fresh list: own names plus the join object's own names for each joined frame
        // that has users. Callers can modify the result without affecting this frame.
        get
        {
            var columns = _columnNames.ToList();
            foreach (var ds in _joinedLevelDataFrame)
            {
                if (ds.JoinedLevelDataFrame.Users.Any()) columns.AddRange(ds._columnNames);
            }
            return columns;
        }
    }

    /// <summary>
    /// ToDictionary throws if a name appears twice in ColumnNames.
    /// </summary>
    public Dictionary<string, string> Columns => ColumnNames.ToDictionary((string col) => col, col => col);

    public string CustomVariableName { get; private set; }

    /// <summary>
    /// Lists external-expression columns, then after-grouping columns, then aggregated
    /// configurations. An aggregated configuration is left out when it equals an external one (the
    /// Equals call with true), so a value registered both ways appears once.
    /// </summary>
    public IEnumerable<ColumnDefinition> ColumnConfigurations => _externalExpressionColumns
        .Concat(_valueColumnsAfterGrouping.Values)
        .Concat(_aggregatedValueColumns.Values.Where(aCol => !_externalExpressionColumns.Any(eeCol => eeCol.Equals(aCol.Configuration, true))).Select(aCol => aCol.Configuration));

    public ValueColumn HasValueDefinedInLevelDataSource { get; set; }

    /// <summary>
    /// The frames this frame's expression reads, which must be bound before it.
    /// </summary>
    internal IEnumerable<AggregationLevelDataFrame> DependsOn => new[] { _parent }.Concat(_levelJoins.Keys).Concat(_joinedLevelDataFrame.Select(join => join.JoinedLevelDataFrame)).Where(lds => lds != null);

    /// <summary>
    /// True when the rendered statement is only a self-assignment, e.g. "events=events", meaning
    /// nothing was added to the parent reference.
    /// </summary>
    public bool InheritsDirectlyFromParent => ToString() == VariableName + "=" + VariableName;

    public AggregationLevelDataFrame(ExpressionBuilder builder, AggregationLevelDataFrame parent, AggregationLevel aggregationLevel,
        IList<AggregationLevel> parentLevels, string expressionTemplate, IEnumerable<string> columnNames = null, string customVariableName = null)
    {
        Builder = builder;
        AggregationLevel = aggregationLevel;
        ParentLevels = parentLevels;
        _parent = parent;
        _expressionTemplate = expressionTemplate;
        // Works on its own list, so AddAggregatedValueColumn never appends to the caller's
        // collection.
        _columnNames = columnNames?.ToList() ?? [];
        CustomVariableName = customVariableName;
    }

    public AggregationLevelDataFrame(ExpressionBuilder builder, AggregationLevelDataFrame from, string resultFilterExpression)
        : this(builder, @from, from.AggregationLevel, @from.ParentLevels, $"{TAG_VARIABLE_NAME}{TAG_FILTERS}{TAG_JOINS}", @from._columnNames)
    {
        // The name must be captured before CustomVariableName is set, because VariableName reads
        // it. A source named "cases" becomes "casesUnfiltered", and the builder is told the old
        // and the new name.
        var vName = @from.VariableName;
        @from.CustomVariableName = vName + "Unfiltered";
        @from.Users.Add(builder);
        builder.SetLevelDataSource(@from, vName, @from.VariableName);
        Users.Add(builder);
        builder.SetLevelDataSource(this, null, null);

        if (!string.IsNullOrEmpty(resultFilterExpression))
        {
            // The filter is parsed, then stored with a leading "." so that the template appends it
            // to the parent's variable: filter "F" on parent "casesUnfiltered" renders
            // "casesUnfiltered.F".
            builder.ParseExpression(resultFilterExpression, false);
            FilterExpression = "." + resultFilterExpression;
        }
    }

    public override string ToString()
    {
        // colConfigsExtra stays empty here, so the mappings and configurations come only from the
        // aggregated columns.
        var cols = _aggregatedValueColumns.Values;
        var colMap = string.Join(",", cols.Select(col => col.ColumnMappingExpression));
        var colConfigs = string.Join(",", cols.Select(col => col.AggregationConfigurationExpression));
        var colConfigsExtra = "";
        var extraColumnsSB = new StringBuilder();
        var colNames = string.Join(",", cols.Select(col => $"\"{Selvano.Utils.Calc.Functions.EncodeLabel(col.Configuration.Name)}\""));
        // The leading comma lets the names follow earlier template text; with no aggregated
        // columns the tag is replaced by nothing.
        if (!string.IsNullOrEmpty(colNames)) colNames = "," + colNames;

        // Each external-expression column and each after-grouping column is rendered by the
        // builder into its own buffer.
        foreach (var extraCol in _externalExpressionColumns)
            Builder.GenerateExternalExpression(extraColumnsSB, extraCol);

        var colsAftergrouping = new StringBuilder();
        foreach (var col in _valueColumnsAfterGrouping.Values)
            Builder.GenerateExternalExpression(colsAftergrouping, col);

        var levelJoins = new StringBuilder();
        foreach (var join in _levelJoins)
            levelJoins.Append(join.Value.Replace(TAG_VARIABLE_NAME, join.Key.VariableName));

        var joinExpressions = new StringBuilder();
        foreach (var join in _joinedLevelDataFrame)
            joinExpressions.Append(join);

        // TAG_VARIABLE_NAME becomes the parent's name, or empty for a frame with no parent.
        // TAG_JOINS receives the level joins, while the joined frames are appended after the
        // template instead.
        var expressionValue = _expressionTemplate.Replace(TAG_VARIABLE_NAME, _parent?.VariableName ?? "")
            .Replace(TAG_JOINS, levelJoins.ToString())
            .Replace(TAG_FILTERS, FilterExpression ?? "")
            .Replace(TAG_EXTRA_COLUMNS, $"{extraColumnsSB}")
            .Replace(TAG_COLUMN_MAPPINGS, colConfigsExtra + colMap)
            .Replace(TAG_AGGREGATED_COLUMN_NAMES, colNames)
            .Replace(TAG_COLUMN_CONFIGURATIONS, colConfigsExtra + colConfigs);
        // Output order is variable=template, then after-grouping transformations, then
        // joined-frame fragments, then after-grouping filters, then after-grouping columns.
        return $"{VariableName}={expressionValue}{TransformationExpressionsAfterGrouping}{joinExpressions}{FilterExpressionAfterGrouping}{colsAftergrouping}";
    }

    public bool AddAggregatedValueColumn(Value value, ExpressionColumn exprColumn)
    {
        // On a duplicate name (case-insensitive) the first column is kept and false is returned.
        var key = value.Name;
        if (!_aggregatedValueColumns.ContainsKey(key))
        {
            var col = new AggregatedValueColumn(value, exprColumn);
            _aggregatedValueColumns[key] = col;
            _columnNames.Add(key);
            return true;
        }
        return false;
    }

    public bool AddAggregatedValueColumnToUnfilteredLevel(Value value, ExpressionColumn exprColumn)
    {
        // Walks up past filtered frames so the column is added to the first unfiltered ancestor.
        // It returns false if every ancestor up to the root is filtered.
        var target = this;
        while (target.IsFiltered)
        {
            target = target._parent;
            if (target == null) return false;
        }
        return target.AddAggregatedValueColumn(value, exprColumn);
    }

    public void AddAggregatedColumn(Value val, ExpressionColumn exprColumn)
    {
        // A value can land in both collections when it has aggregation settings and an external
        // expression.
        if (!string.IsNullOrEmpty(val.AggregationConfigurationExpression) || !string.IsNullOrEmpty(val.AggregationFunction))
            AddAggregatedValueColumn(val, exprColumn);

        if (!string.IsNullOrEmpty(val.ExternalExpression))
            _externalExpressionColumns.Add(val);
    }

    public void AddValueColumnAfterGrouping(Value val)
    {
        // Skipped if the name already exists as an after-grouping, aggregated or plain column.
        if (!HasColumnNamed(val.Name))
            _valueColumnsAfterGrouping[val.Name] = val;
    }

    public void AddLevelJoin(AggregationLevelDataFrame lds, string joinExpressionTemplate)
    {
        _levelJoins[lds] = joinExpressionTemplate;
    }

    public bool HasColumnNamed(string columnName)
    {
        return _valueColumnsAfterGrouping.ContainsKey(columnName) ||
           _aggregatedValueColumns.ContainsKey(columnName) ||
           _columnNames.Contains(columnName, StringComparer.InvariantCultureIgnoreCase);
    }

    public bool HasParent(AggregationLevelDataFrame lds)
    {
        // Checks ancestors recursively and returns false once the root, whose parent is null, is
        // passed.
        return _parent == lds || (_parent?.HasParent(lds) ?? false);
    }

    public void AddJoinedLevelDataFrame(JoinBetweenLevels joinLds)
    {
        _joinedLevelDataFrame.Add(joinLds);
    }

    public void AddReferredColumn(string columnName)
    {
        _referencedColumns.Add(columnName);
    }

    public void AddAfterGroupingFilterExpression(string filterExpression)
    {
        // Each call appends another "." segment, so adding "A" then "B" gives ".A.B".
        filterExpression = "." + filterExpression;
        if (string.IsNullOrEmpty(FilterExpressionAfterGrouping))
            FilterExpressionAfterGrouping = filterExpression;
        else
            FilterExpressionAfterGrouping += filterExpression;
    }

    /// <summary>
    /// A join fragment attached to a frame. It is created at level Custom with no parent levels,
    /// and its ToString only fills in the parent frame's aggregated column names.
    /// </summary>
    internal class JoinBetweenLevels : AggregationLevelDataFrame
    {
        internal AggregationLevelDataFrame JoinedLevelDataFrame;
        private string _alternateExpressionTemplate;

        public JoinBetweenLevels(ExpressionBuilder builder, AggregationLevelDataFrame parentLdf, AggregationLevelDataFrame joinedLevelDataFrame,
            string expressionTemplate, string alternateExpressionTemplate, IEnumerable<string> columnNames = null)
            : base(builder, parentLdf, AggregationLevel.Custom, null, expressionTemplate, columnNames)
        {
            JoinedLevelDataFrame = joinedLevelDataFrame;
            _alternateExpressionTemplate = alternateExpressionTemplate;
        }
        public override string ToString()
        {

            // When the joined frame has no users, the alternate template is rendered instead.
            var exprTemplate = JoinedLevelDataFrame.Users.Any() ? _expressionTemplate : _alternateExpressionTemplate;
            // The names come from the parent frame's aggregated columns, not from this object's
            // own.
            var cols = _parent._aggregatedValueColumns.Values;
            var colNames = string.Join(",", cols.Select(col => $"\"{Selvano.Utils.Calc.Functions.EncodeLabel(col.Configuration.Name)}\""));
            if (!string.IsNullOrEmpty(colNames)) colNames = "," + colNames;
            return exprTemplate.Replace(TAG_AGGREGATED_COLUMN_NAMES, colNames);
        }
    }

    internal class AggregatedValueColumn
    {
        public readonly Value Configuration;
        public readonly ExpressionColumn ExpressionColumn;
        /// <summary>
        /// Renders "name":"source" when a source column is set, else just "name", with both parts
        /// encoded.
        /// </summary>
        public string ColumnMappingExpression => (!string.IsNullOrEmpty(Configuration.SourceColumn)) ?
                $"\"{Selvano.Utils.Calc.Functions.EncodeLabel(Configuration.Name)}\":\"{Selvano.Utils.Calc.Functions.EncodeLabel(Configuration.SourceColumn)}\"" :
                $"\"{Selvano.Utils.Calc.Functions.EncodeLabel(Configuration.Name)}\"";

        /// <summary>
        /// Prefers an explicit aggregation configuration expression; otherwise it quotes the
        /// encoded aggregation function name.
        /// </summary>
        public string AggregationConfigurationExpression => Configuration.AggregationConfigurationExpression ?? $"\"{Selvano.Utils.Calc.Functions.EncodeLabel(Configuration.AggregationFunction)}\"";

        public AggregatedValueColumn(Value val, ExpressionColumn exprColumn)
        {
            // Stores the result of MakeCopy rather than the passed value.
            Configuration = (Value)val.MakeCopy(null);
            ExpressionColumn = exprColumn;
            // Back-link so the expression column can find the aggregated column that holds it.
            if (exprColumn != null) exprColumn.InAggregatedValueColumn = this;
        }
    }

}
