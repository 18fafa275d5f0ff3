/*
 * Wraps the source an expression reads from, which is either an aggregation level data frame or
 * another ExpressionBuilder, and answers naming and column questions from that source. Each
 * constructor fills just one of the two, so VariableName and Columns read whichever was given; for
 * a builder, Columns maps each column name to itself. JoinSelectColumns is a separate settable map
 * kept beside the source.
 */
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
   [DebuggerDisplay("{this._sourceBuilder?.ToString() ?? this.SourceAggregationLevelDataFrame.ToString()}")]
   internal class SourceDataFrame
   {
      public readonly AggregationLevelDataFrame SourceAggregationLevelDataFrame;
      readonly ExpressionBuilder _sourceBuilder;

      public bool IsBuilder => _sourceBuilder != null;
      public string VariableName => _sourceBuilder == null ? this.SourceAggregationLevelDataFrame.VariableName : this._sourceBuilder.Id;
      /// <summary>
      /// Both sources are null-checked, so the unset one contributes false instead of throwing.
      /// </summary>
      public bool HasColumnNamed(string columnName)
      {
         return (this.SourceAggregationLevelDataFrame?.HasColumnNamed(columnName) ?? false)
               || (this._sourceBuilder?.HasColumnNamed(columnName) ?? false);
      }
      public Dictionary<string, string> Columns => _sourceBuilder == null
            ? this.SourceAggregationLevelDataFrame.Columns
            : this._sourceBuilder.AllColumnNames.ToDictionary(col => col, col => col);

      public Dictionary<string, string> JoinSelectColumns { get; set; }

      public SourceDataFrame(AggregationLevelDataFrame sourceAggregationLevelDataFrame)
      {
         this.SourceAggregationLevelDataFrame = sourceAggregationLevelDataFrame;
      }
      public SourceDataFrame(ExpressionBuilder sourceBuilder)
      {
         this._sourceBuilder = sourceBuilder;
      }
   }
}
