using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

/// <summary>
/// A column that one function of a value or dimension expression produces: the builder and the
/// column definition it came from, and the runtime column (value, dimension or aggregated value)
/// it ends up in.
/// </summary>
internal class ExpressionColumn
{
    public ExpressionBuilder Builder { get; set; }
    public ColumnDefinition OriginalColumnDefinition { get; }
    public string ColumnName { get; }
    public bool IsRootExpressionOfTheWholeExpression { get; }
    public LogicalExpression Function { get; }
    public LogicalExpression LogicalExpression { get; set; }
    public bool IsExpressionGeneratingFunction { get; set; }
    public bool IsTemporary { get; set; }
    public bool NormalizeEmptyCount { get; set; }
    public bool? GeneratedEmptyBuilder { get; set; }
    public ColumnDefinition BuilderColumnDefinition { get; set; }
    public ColumnDefinition LevelDataSourceColumnDefinition { get; set; }
    public SourceDataFrame SourceDataFrame { get; set; }
    public JoinColumnConfigurations JoinColumns { get; set; }
    public IRuntimeColumn ResultColumn { get; set; }
    public ValueColumn InValueColumn { get; set; }
    public Dimensions.DimensionColumn InDimensionColumn { get; set; }
    public AggregationLevelDataFrame.AggregatedValueColumn InAggregatedValueColumn { get; set; }

    /// <summary>
    /// The definition the column is generated from: that of the runtime column it ended up in, else
    /// the builder's.
    /// </summary>
    public ColumnDefinition ConfigurationForGeneration => (ColumnDefinition)InValueColumn?.Configuration ?? (ColumnDefinition)InDimensionColumn?.Configuration ?? InAggregatedValueColumn?.Configuration ?? BuilderColumnDefinition;

    public ExpressionColumn(ExpressionBuilder builder, ColumnDefinition columnDefinition, string columnName, bool isRootExpression, LogicalExpression function)
    {
        Builder = builder;
        OriginalColumnDefinition = columnDefinition;
        ColumnName = columnName;
        IsRootExpressionOfTheWholeExpression = isRootExpression;
        Function = function;
        LogicalExpression = function;
    }
}
