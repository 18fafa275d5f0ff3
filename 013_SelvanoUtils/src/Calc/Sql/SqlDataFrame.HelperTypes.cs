/*
 * Defines helper types nested in SqlDataFrame: a contract for SQL generators, a holder for
 * common-table-expression text plus a main query, a pair of join columns, and a record that parses
 * a contributor string. JoinedColumns can be built from bare names, column references or an
 * existing instance. It can also be read from a dictionary specification whose Left and Right
 * names are bound to the given table names. The contributor record turns text such as "not col =
 * value" into a column, an operator and a typed value. It hands these back as a read-only
 * dictionary.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Data;
using Selvano.Utils.Calc.Dialect;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Selvano.Utils.Calc.Sql
{
    [DebuggerDisplay("{Dialect}: {TableId}")]
    public partial class SqlDataFrame : IDataFrame, IDisposable
    {
        [DebuggerDisplay("{this.Id}: {this.SqlString}")]
        public partial class SqlSelect
        {
            /// <summary>
            /// An implementation turns a SqlSelect into SQL text within a generation context. It
            /// tells the optimizer whether that select may be dropped. It also rewrites the column
            /// references it reads, using a map from each column to its replacement.
            /// </summary>
            public interface ISqlGenerator
            {
                /// <summary>
                /// Generate SQL from select
                /// </summary>
                /// <param name="dialect">current sql dialect</param>
                /// <param name="context">generation context (with pre-select steps, rollbacks, etc.)</param>
                /// <param name="sqlSelect">selection data</param>
                /// <returns>generated sql</returns>
                string GenerateSql(SqlDialect dialect, SqlGenerationContext context, SqlSelect sqlSelect);

                /// <summary>
                /// Check if select produced by this generator is subject to optimization with removal
                /// </summary>
                /// <param name="sqlSelect">select</param>
                /// <returns>true or false</returns>
                bool CanBeRemovedByOptimizer(SqlSelect sqlSelect);

                /// <summary>
                /// Renames the source columns the generated SQL reads.
                /// </summary>
                void RenameSourceColumns(IDictionary<ColumnReference, ColumnReference> columnRenames);
            }
        }

        /// <summary>
        /// Keeps the common-table-expression block apart from the main query so each can be placed
        /// in the script separately. Neither value is checked, so null or empty text is stored as
        /// given.
        /// </summary>
        public class SqlScriptTemplate
        {
            public SqlScriptTemplate(string commonTableExpressions, string query)
            {
                this.CommonTableExpressions = commonTableExpressions;
                this.Query = query;
            }

            /// <summary>
            /// Expressions defined on blocks of queries
            /// </summary>
            public string CommonTableExpressions { get; }

            /// <summary>
            /// Main query
            /// </summary>
            public string Query { get; }
        }

        /// <summary>
        /// Pairs a column from the source side with a column from the joined side. The fields are
        /// public and writable, so callers can change a pair after it is built.
        /// </summary>
        public class JoinedColumns
        {
            public SqlSelect.Join.JoinColumn SourceColumn;
            public SqlSelect.Join.JoinColumn JoinedColumn;
            public bool AssumeJoinColumnValuesAreNotNull;

            /// <summary>
            /// Join columns are plain columns, so no expression reads columns.
            /// </summary>
            public IReadOnlyCollection<ColumnReference> ColumnsUsedByExpression => null;

            /// <summary>
            /// Builds both join columns from bare names, with no table name attached.
            /// </summary>
            public JoinedColumns(string sourceColumn, string joinedColumn, bool assumeJoinColumnValuesAreNotNull = false)
            {
                this.SourceColumn = new SqlSelect.Join.JoinColumn(sourceColumn);
                this.JoinedColumn = new SqlSelect.Join.JoinColumn(joinedColumn);
                this.AssumeJoinColumnValuesAreNotNull = assumeJoinColumnValuesAreNotNull;
            }

            internal JoinedColumns(SqlSelect.Join.JoinColumn sourceColumn, SqlSelect.Join.JoinColumn joinedColumn, bool assumeJoinColumnValuesAreNotNull = false)
            {
                this.SourceColumn = sourceColumn;
                this.JoinedColumn = joinedColumn;
                this.AssumeJoinColumnValuesAreNotNull = assumeJoinColumnValuesAreNotNull;
            }

            /// <summary>
            /// Unlike the other constructors, this one has no default for the not-null flag, so
            /// callers must state it.
            /// </summary>
            public JoinedColumns(ColumnReference sourceColumn, ColumnReference joinedColumn, bool assumeJoinColumnValuesAreNotNull)
                : this(new SqlSelect.Join.JoinColumn(sourceColumn), new SqlSelect.Join.JoinColumn(joinedColumn), assumeJoinColumnValuesAreNotNull)
            {
            }

            /// <summary>
            /// Wraps the other instance's columns in new JoinColumn objects rather than holding the
            /// same instances.
            /// </summary>
            public JoinedColumns(JoinedColumns other)
            {
                this.SourceColumn = new SqlSelect.Join.JoinColumn(other.SourceColumn);
                this.JoinedColumn = new SqlSelect.Join.JoinColumn(other.JoinedColumn);
                this.AssumeJoinColumnValuesAreNotNull = other.AssumeJoinColumnValuesAreNotNull;
            }

            /// <remarks>columnNameComparer is taken for callers that pass the dialect's comparer; join
            /// columns are written with the names as given.</remarks>
            public static JoinedColumns ReadFrom(IDictionary dict, string leftTableName, string rightTableName, StringComparer columnNameComparer = null)
            {
                // Both Left and Right keys are required. A dictionary with only Left throws, and
                // the message lists the keys that were present, here "Left".
                if (!dict.Contains("Left") || !dict.Contains("Right"))
                {
                    throw new CalculationException($"Unsupported join column specification. Expected values for at least properties \"Left\" and \"Right\", got properties: {string.Join(", ", dict.Keys.Cast<object>().Select(key => key.ToString()))}");
                }

                // Both values must be strings. Any other type makes the cast throw.
                var left = (string)dict["Left"];
                var right = (string)dict["Right"];
                // NotNull is optional and counts as false when absent. When present it must hold a
                // bool.
                var notNull = dict.Contains("NotNull") && (bool)dict["NotNull"];
                // The Left name is bound to leftTableName and the Right name to rightTableName.
                return new JoinedColumns(
                    new SqlSelect.Join.JoinColumn(leftTableName, left),
                    new SqlSelect.Join.JoinColumn(rightTableName, right),
                    notNull);
            }
        }

        private record TopInsightsContributor
        {
            /// <summary>
            /// Group 1 is an optional "not ". Group 2 is the column key and group 3 the run of
            /// comparison characters, which may be empty. Group 4 is the rest of the text, taken as
            /// the value. Singleline lets the value span newlines.
            /// </summary>
            private static readonly Regex ContributorMatcher = new(@"^(not )?(_QPRPA_col[0-9]+) ([<>=!]*) (.*)$", RegexOptions.Singleline);

            public readonly string Column;
            public readonly ColumnDataTypeConfiguration ColumnConfiguration;
            public readonly object Value;
            public readonly string Operator;

            /// <summary>
            /// Leaves every field null, so ToDictionary returns an empty dictionary.
            /// </summary>
            public TopInsightsContributor()
            {
            }

            public TopInsightsContributor(string contributorString, IDictionary<string, Tuple<string, ColumnDataTypeConfiguration>> columnNameMap)
            {
                var match = ContributorMatcher.Match(contributorString);
                if (match.Success)
                {
                    // The column key must exist in the map, or the lookup throws.
                    var column = columnNameMap[match.Groups[2].Value];
                    var op = match.Groups[3].Value;
                    // Negation is accepted only with "=", which then becomes "!=".
                    if (match.Groups[1].Value.Length > 0)
                    {
                        if (op != "=") throw new CalculationException($"Received unsupported operator for negation: {match.Groups[2].Value}");
                        op = "!=";
                    }

                    // For example, "_QPRPA_col3 = 5" yields "==" while "_QPRPA_col3 >= 2" keeps
                    // ">=".
                    if (op == "=") op = "==";
                    Operator = op;
                    Column = column.Item1;
                    ColumnConfiguration = column.Item2;
                    // The value text is always converted with the Snowflake dialect, to the
                    // column's TypeInPa, whatever dialect the frame uses.
                    Value = SnowflakeSqlDialect.Instance.ConvertToDataType(match.Groups[4].Value, ColumnConfiguration.TypeInPa);
                }
                else
                {
                    throw new CalculationException($"Unable to parse contributor string '{contributorString}'");
                }
            }

            public IDictionary<string, object> ToDictionary()
            {
                // Operator is null only for an instance made by the parameterless constructor.
                // When TypeInPa has no value, DataType formats the default of its type.
                return Operator == null
                    ? new ReadOnlyDictionary<string, object>(new Dictionary<string, object>())
                    : new ReadOnlyDictionary<string, object>(new Dictionary<string, object>
                    {
                        { "Operator", Operator },
                        { "Column", Column },
                        { "Value", Value },
                        { "DataType", ColumnConfiguration.TypeInPa.GetValueOrDefault().ToString("G") }
                    });

            }
        }
    }
}
