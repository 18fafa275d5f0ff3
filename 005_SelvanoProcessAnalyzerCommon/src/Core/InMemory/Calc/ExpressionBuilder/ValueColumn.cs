/*
 * Pairs a value column definition with the ExpressionColumn it belongs to and supplies the strings
 * the expression builder uses to reference, rename and aggregate that column. The constructor
 * links both ways by setting the expression column's InValueColumn, and builds a new Value from
 * the builder definition, going through a Dimension when that definition is not a Value. Join
 * columns, the source frame and the temporary flag are read through from the expression column.
 */
using Selvano.Utils.Calc;
using System.Diagnostics;
using DateTime = System.DateTime;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

[DebuggerDisplay("{Configuration.Name} (source={Configuration.SourceColumn}, var={SourceDataFrame?.VariableName}, isTmp={IsTemporary})")]
internal class ValueColumn : IRuntimeColumn
{
      public readonly Value Configuration;
      public bool ColumnToBeRenamedForAmbiquity;
      readonly Dimension _createdForDimension;
      public JoinColumnConfigurations JoinColumns => this.ExpressionColumn?.JoinColumns;
      public SourceDataFrame SourceDataFrame => this.ExpressionColumn?.SourceDataFrame;
      public bool ColumnRenamedForJoin => this.ExpressionColumn?.GeneratedEmptyBuilder == false;


      /// <summary>
      /// Gives the encoded name alone when there is no source column or the source equals the name;
      /// otherwise the encoded name and encoded source are joined by a quote, colon and quote, so
      /// encoded name N and source S give N":"S.
      /// </summary>
      public string ValueExpression => string.IsNullOrEmpty(this.Configuration.SourceColumn)
            ? Selvano.Utils.Calc.Functions.EncodeLabel(this.Configuration.Name)
            : this.Configuration.Name == this.Configuration.SourceColumn
                     ? Selvano.Utils.Calc.Functions.EncodeLabel(this.Configuration.Name)
                     : Selvano.Utils.Calc.Functions.EncodeLabel(this.Configuration.Name) + @""":""" + Selvano.Utils.Calc.Functions.EncodeLabel(this.Configuration.SourceColumn);

      /// <summary>
      /// True for the same instance, or when both sit on the same SourceDataFrame instance and
      /// Value.Equals with false reports the configurations equal; a null configuration matches
      /// only another null.
      /// </summary>
      public bool IsEquivalent(ValueColumn other)
      {
         if (this == other)
            return true;
         else if (this.SourceDataFrame == other.SourceDataFrame)
            return Configuration?.Equals(other.Configuration, false) ?? (other.Configuration == null);
         return false;
      }

      /// <summary>
      /// A configuration expression, when set, is used unchanged; otherwise the aggregation
      /// function name is encoded and wrapped in double quotes, and null comes back when neither is
      /// set.
      /// </summary>
      public string AggregationExpression => string.IsNullOrEmpty(this.Configuration.AggregationConfigurationExpression)
            ? (string.IsNullOrEmpty(this.Configuration.AggregationFunction) ? null : "\"" + Selvano.Utils.Calc.Functions.EncodeLabel(this.Configuration.AggregationFunction) + "\"")
            : Configuration.AggregationConfigurationExpression;

      /// <summary>
      /// This flag shows that if the column value exists in any child of the source aggregation level.
      /// this is only used when analyzing column references.
      /// </summary>
      public AggregationLevelDataFrame HasValueDefinedInLevelDataSource { get; set; }

      /// <summary>
      /// Generated columns, such as Ref - the calculated value is inserted as a literal
      /// </summary>
      public bool IsHidden
      {
         get
         {
            // A column created for a dimension is hidden whatever its configuration's own flag
            // says.
            return (_createdForDimension != null) || (Configuration?.IsHidden ?? false);
         }
      }
      public bool IsTemporary => ExpressionColumn.IsTemporary;
      public ExpressionColumn ExpressionColumn { get; set; }
      public ValueColumn(ExpressionColumn exprColumn, Dimension dimensionConfiguration = null)
      {
         this.ExpressionColumn = exprColumn;
         exprColumn.InValueColumn = this;
         if (exprColumn.BuilderColumnDefinition is Value valueConfig)
         {
            this.Configuration = new Value(valueConfig);
         }
         else
         {
            this.Configuration = new Value((Dimension)exprColumn.BuilderColumnDefinition);
         }
         _createdForDimension = dimensionConfiguration;
      }

      public void ResetValueFormatting()
      {
         Configuration.DatetimeTruncation = null;
         Configuration.NumberPrecision = null;
      }
   }
