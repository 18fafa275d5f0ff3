/*
 * Rewrites the column references inside an expression column's logical expression to their source
 * names, then stores the result as the external expression. Process runs the visitor only when the
 * column has both a logical and an external expression and is not a value evaluated after
 * aggregations. For a dimension column it then re-keys the join mapping to the same source names.
 * Visit renames each column reference by looking up the builder's expression column for it.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

internal class ColumnRenamingVisitor : TreeModifyingRecursingVisitor
{
    /// <summary>
    /// Only Process creates instances, and it is what sets _builder.
    /// </summary>
    private ColumnRenamingVisitor() { }

    public static void Process(ExpressionColumn column, ExpressionBuilder builder)
    {
        var colConfig = column.ConfigurationForGeneration;
        if (column.LogicalExpression != null && colConfig.ExternalExpression != null && !(colConfig is Value cValue && cValue.EvaluateAfterAggregations))
        {
            var visitor = new ColumnRenamingVisitor { _builder = builder };
            column.LogicalExpression.Accept(visitor);
            // Uses the replacement tree if the visitor built one, otherwise the original tree as
            // renamed in place.
            colConfig.ExternalExpression = (visitor.NewExpression ?? column.LogicalExpression).ToString();
            if (column.InDimensionColumn is Dimensions.DimensionColumn dimCol)
            {
                // Changes go into a copy, because the original mapping is being enumerated.
                var newJoinCols = new Dictionary<string, ColumnMappingConfiguration>(dimCol.JoinColumns.ColumnMapping);
                foreach (var kvp in dimCol.JoinColumns.ColumnMapping)
                {
                    var exprCol = builder.GetExpressionColumn(kvp.Key);
                    if (exprCol == null) continue;
                    var oldSourceColumn = exprCol.ConfigurationForGeneration.SourceColumn;
                    // Key "Region" with source column "reg_code" becomes key "reg_code" with the
                    // same mapping. Keys with no source column, or already equal to it, stay as
                    // they are.
                    if (oldSourceColumn == null || kvp.Key == oldSourceColumn) continue;
                    newJoinCols.Remove(kvp.Key);
                    newJoinCols[oldSourceColumn] = kvp.Value;
                }
                dimCol.JoinColumns.ColumnMapping = newJoinCols;
            }
        }
    }

    private ExpressionBuilder _builder;

    public override void Visit(Function function)
    {

        if (function is ExpressionVisitor.ColumnFunction colFunc)
        {
            var exprColumn = _builder.GetExpressionColumn(colFunc.ColumnName);
            if (exprColumn != null)
            {
                if (exprColumn.InValueColumn != null)
                {
                    var value = exprColumn.InValueColumn.Configuration;
                    // Values evaluated after aggregations keep their name. Otherwise the reference
                    // falls back from the source column to the name, then to the current name.
                    if (!value.EvaluateAfterAggregations)
                        colFunc.ColumnName = value.SourceColumn ?? value.Name ?? colFunc.ColumnName;
                }
                else if (exprColumn.InDimensionColumn != null)
                {
                    var dimension = exprColumn.InDimensionColumn.Configuration;
                    colFunc.ColumnName = dimension.SourceColumn ?? dimension.Name ?? colFunc.ColumnName;
                }
            }
        }
        // Recurses into the function's arguments after the reference has been renamed.
        base.Visit(function);
    }
}
