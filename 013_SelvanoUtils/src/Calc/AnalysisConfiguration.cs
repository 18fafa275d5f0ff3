namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Definition of an analysis (KPI query): the root objects, the dimensions that group them,
    /// the values calculated for each group, and the filtering, ordering and row window of the
    /// result.
    /// </summary>
    public class AnalysisConfiguration
    {
        /// <summary>
        /// How the analysis is computed.
        /// </summary>
        public enum ProcessingMethodType
        {
            Default,
            DataTable,
            RootBuilder,
            SqlSingleLoading,
        }

        /// <summary>
        /// The data the analysis reads when built from data sources instead of a root expression.
        /// </summary>
        public class AnalysisSourceData
        {
            public class DataSource
            {
                public string Expression;
                public string Filter;

                /// <summary>
                /// Column name mappings of the source (role name to column name); null when not configured.
                /// </summary>
                public Dictionary<string, string> Columns;
            }

            public DataSource Cases;
            public DataSource Events;
        }

        public string Name;
        public string Root;
        public string FromRootLevel;
        /// <summary>
        /// Null when not given: a sub-query then takes the processing method of its root query.
        /// </summary>
        public ProcessingMethodType? ProcessingMethod;
        public CalculationContextType ContextType;
        public AnalysisSourceData SourceData;
        public List<Dimension> Dimensions;
        public List<Value> Values;
        public List<ColumnDefinition> Columns;

        /// <summary>
        /// Selection applied to the event log before the analysis is calculated.
        /// </summary>
        public SelectionConfiguration Filter;

        /// <summary>
        /// Sub-queries, each merged over this configuration and calculated in turn.
        /// </summary>
        public object[] Queries;

        public bool ExpressionsEnableFullFunctionality;

        /// <summary>
        /// Expression evaluated for each result row; rows for which it is false are left out.
        /// </summary>
        public string Criteria;

        /// <summary>
        /// Expression evaluated in each row context before its dimensions and values.
        /// </summary>
        public string RowInitExpression;
        public Expression ParsedRowInitExpression;

        /// <summary>
        /// When set, rows beyond the row window are combined into one "others" row.
        /// </summary>
        public bool? AggregateOthers;

        public List<Order> Ordering;

        /// <summary>
        /// Names of the result columns in the order they are returned.
        /// </summary>
        public List<string> ColumnOrdering;

        public int? FirstRow;
        public long? MaximumRowCount;
        public virtual bool EnableResultCaching { get; set; }

        /// <summary>
        /// True when the root is a data frame expression, calculated by the data frame engine.
        /// </summary>
        public bool UsesDataFrameExpressions;

        /// <summary>
        /// The ordering given, or else ascending by each dimension in turn.
        /// </summary>
        public IList<Order> EffectiveOrdering =>
            Ordering?.Count > 0
                ? Ordering
                : Dimensions?.Select(dim => new Order { Name = dim.Name, Direction = SortDirection.Ascending }).ToList();

        /// <summary>
        /// An analysis without dimensions calculates its values once, for the whole root.
        /// </summary>
        public bool IsSingleValueAnalysis => (Dimensions == null || Dimensions.Count == 0) && Values?.Count > 0;

        /// <summary>
        /// Dimensions with a value expression: their values are calculated after the rows exist.
        /// </summary>
        public IEnumerable<Dimension> DimensionsWithDelayedEvaluation =>
            Dimensions?.Where(dim => !string.IsNullOrEmpty(dim.ValueExpression)) ?? Enumerable.Empty<Dimension>();

        public bool HasDelayedEvaluationDimensions => DimensionsWithDelayedEvaluation.Any();

        public IEnumerable<Value> ValuesWithDelayedEvaluation =>
            Values?.Where(value => value.DelayEvaluation) ?? Enumerable.Empty<Value>();

        /// <summary>
        /// Values evaluated after the aggregations are delayed until all rows exist. Returns
        /// true when any value is delayed.
        /// </summary>
        public bool PrepareValueColumns()
        {
            foreach (var value in Values ?? Enumerable.Empty<Value>())
            {
                value.DelayEvaluation |= value.EvaluateAfterAggregations;
            }
            return ValuesWithDelayedEvaluation.Any();
        }
    }
}
