/*
 * Collects the dimension columns of a builder. A column is added either from a plain column, with
 * a single mapping from the source column to the dimension name and a level frame, or from a
 * variable's column, whose source frame and join mapping come from the expression column. Every
 * DimensionColumn constructor links itself back to its expression column. OnCreatedEmptyBuilder
 * registers a new builder as a user of each column's level frame.
 */
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

internal class Dimensions
{
    public readonly List<DimensionColumn> JoinColumns = [];
    /// <summary>
    /// Empty only when AggregateAll is off and no columns have been added.
    /// </summary>
    public bool IsEmpty => !AggregateAll && !JoinColumns.Any();
    public bool AggregateAll { get; set; }
    public ExpressionBuilder Builder { get; private set; }

    public Dimensions(ExpressionBuilder builder)
    {
        Builder = builder;
    }

    public DimensionColumn AddFromColumn(ExpressionColumn exprColumn, Dimension configuration, string sourceColumn, AggregationLevelDataFrame dimensionLds)
    {
        var newCol = new DimensionColumn(exprColumn, configuration, sourceColumn, dimensionLds);
        JoinColumns.Add(newCol);
        return newCol;
    }

    public IRuntimeColumn AddFromColumnOfVariable(ExpressionColumn exprColumn, Dimension configuration)
    {
        var newCol = new DimensionColumn(Builder, exprColumn, configuration);
        JoinColumns.Add(newCol);
        return newCol;
    }


    public void OnCreatedEmptyBuilder(ExpressionBuilder builder)
    {
        foreach (var join in JoinColumns)
        {
            // Columns created from a variable's column have no LevelDataSource set, hence the null
            // check.
            join.LevelDataSource?.Users.Add(builder);
        }
    }

    [DebuggerDisplay("{Configuration.Name} (source={Configuration.SourceColumn}, var={SourceDataFrame?.VariableName}, isTmp={IsTemporary})")]
    public class DimensionColumn : IRuntimeColumn
    {
        public JoinColumnConfigurations JoinColumns;
        public SourceDataFrame SourceDataFrame;

        public readonly Dimension Configuration;
        /// <summary>
        /// Null when there is no source frame, in which case the source names and renames come from
        /// the join mapping keys.
        /// </summary>
        public string Name => SourceDataFrame != null ? Configuration.Name : null;
        public bool IsHidden => Configuration?.IsHidden ?? false;
        public bool IsTemporary => ExpressionColumn.IsTemporary;
        public ExpressionColumn ExpressionColumn { get; set; }
        public AggregationLevelDataFrame LevelDataSource { get; set; }

        public IEnumerable<string> ColumnSourceNames => Name == null ? JoinColumns.ColumnMapping.Select(cm => cm.Key) : [Selvano.Utils.Calc.Functions.EncodeLabel(Name)];
        /// <summary>
        /// For mapping key "a" with right column "b" this yields the encoded text b":"a. Equal
        /// names yield only the encoded key.
        /// </summary>
        public IEnumerable<string> ColumnRenames
            => Name == null
                ? JoinColumns.ColumnMapping.Select(cm => cm.Key == cm.Value.RightColumnName ? Selvano.Utils.Calc.Functions.EncodeLabel(cm.Key) : $"{Selvano.Utils.Calc.Functions.EncodeLabel(cm.Value.RightColumnName)}\":\"{Selvano.Utils.Calc.Functions.EncodeLabel(cm.Key)}")
                : [Selvano.Utils.Calc.Functions.EncodeLabel(Name)];

        public DimensionColumn(ExpressionColumn exprColumn, Dimension configuration, string sourceColumn, AggregationLevelDataFrame dimensionLds)
        {
            ExpressionColumn = exprColumn;
            exprColumn.InDimensionColumn = this;
            Configuration = configuration;
            // A single mapping from the source column to the dimension's name.
            JoinColumns = new(new Dictionary<string, ColumnMappingConfiguration>() { { sourceColumn, new ColumnMappingConfiguration(Configuration.Name) } });
            LevelDataSource = dimensionLds;
        }
        public DimensionColumn(ExpressionBuilder builder, ExpressionColumn exprColumn, Dimension configuration)
        {
            ExpressionColumn = exprColumn;
            exprColumn.InDimensionColumn = this;
            SourceDataFrame = exprColumn.SourceDataFrame;
            JoinColumns = exprColumn.JoinColumns;
            Configuration = configuration;
            // A null flag counts as false.
            if(exprColumn.GeneratedEmptyBuilder ?? false)
            {
                // The source is the builder's root, or the root descends from the source but not
                // the reverse. Then the column is read directly: the source frame is cleared, so
                // Name becomes null, and the mapping key falls back from OriginalColumn to
                // SourceColumn to Name.
                if (builder.RootDataFrame == SourceDataFrame.SourceAggregationLevelDataFrame
                    || (!SourceDataFrame.SourceAggregationLevelDataFrame.HasParent(builder.RootDataFrame) && builder.RootDataFrame.HasParent(SourceDataFrame.SourceAggregationLevelDataFrame)))
                {
                    SourceDataFrame = null;
                    JoinColumns = new(new Dictionary<string, ColumnMappingConfiguration>() { { configuration.OriginalColumn ?? configuration.SourceColumn ?? configuration.Name, new ColumnMappingConfiguration(configuration.Name) } });
                }
                else
                {
                    // The configuration named like the dimension's source column is keyed by this
                    // column's Name. Every other configuration is keyed by a unique identifier
                    // built from its source column and maps to that source column. ToDictionary
                    // throws on a repeated key.
                    SourceDataFrame.JoinSelectColumns = SourceDataFrame.SourceAggregationLevelDataFrame.ColumnConfigurations.ToDictionary((key) => key.Name.Equals(Configuration.SourceColumn) ? Name : builder.GetUniqueIdentifier(key.SourceColumn, false), (val) => val.Name.Equals(Configuration.SourceColumn) ? val.Name : val.SourceColumn);
                    // Adds each join right column that is still missing, mapped to its join key.
                    foreach (var join in JoinColumns.ColumnMapping)
                        if (!SourceDataFrame.JoinSelectColumns.ContainsKey(join.Value.RightColumnName)) SourceDataFrame.JoinSelectColumns[join.Value.RightColumnName] = join.Key;
                }
            }
        }

        /// <summary>
        /// Clears both date truncation and number precision on the dimension configuration.
        /// </summary>
        public void ResetValueFormatting()
        {
            Configuration.DatetimeTruncation = null;
            Configuration.NumberPrecision = null;
        }
    }
}
