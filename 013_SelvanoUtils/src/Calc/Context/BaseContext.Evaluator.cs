using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Accord.Math;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext
    {
        private static readonly List<EvaluateFunctionHandler> _externalFunctionEvaluators = new();

        private static readonly List<EvaluatePropertyHandler> _externalPropertyEvaluators = new();

        private static readonly List<CalculationType> _externalTypes = new();
        /// <summary>
        /// Sentinel that marks an explicit null; code compares against this instance, so it must
        /// never be replaced.
        /// </summary>
        public static readonly object NullValue = new object();
        /// <summary>
        /// Built from the hash of the sentinel instance, so the string only holds for the current
        /// process.
        /// </summary>
        private static readonly string NullValueHash = NullValue.GetHashCode().ToString();
        private static readonly Dictionary<Type, CalculationType> ContextTypes = new();
        public static object EmptyAttributeValue = null;

        protected virtual DistributedSqlConnection.IDataTableConnectionProvider GetDataTableConnectionProvider()
        {
            return new LimitedDataTableConnectionProvider();
        }

        /// <summary>
        /// Retrieves a connection value from the distributed settings repository by project and key.
        /// Override this in a derived context that has access to a secure storage or configuration repository.
        /// </summary>
        /// <param name="projectId">The project identifier.</param>
        /// <param name="key">The configuration key.</param>
        /// <returns>The configuration value if found; otherwise null.</returns>
        protected virtual string GetDistributedConnectionValue(long projectId, string key)
        {
            throw UnsupportedOperation.Make(
                "Unable to access secure storage in this context");
        }

        /// <summary>
        /// Retrieves a default connection string for a given external DBMS type and optional project scope.
        /// Return null if no default is available for the requested scope.
        /// </summary>
        /// <param name="dbmsType">The target DBMS type (e.g., Redshift, Snowflake).</param>
        /// <param name="projectId">Optional project id to scope the default; pass null for global/base default.</param>
        /// <returns>A connection string if available; otherwise null.</returns>
        protected virtual string GetDefaultDistributedConnectionString(DistributedSqlConnection.ExternalDbmsType dbmsType, long? projectId)
        {
            return null;
        }

        /// <summary>
        /// Provides the default local SQL Server (MEA) connection string used when none is configured.
        /// </summary>
        /// <returns>A connection string if available; otherwise null.</returns>
        protected virtual string GetDefaultMeaConnectionString()
        {
            return null;
        }

        /// <summary>
        /// Retrieves the project ID associated with this context instance.
        /// Returns null if the project ID is not set or unavailable.
        /// </summary>
        /// <returns>The project ID or null if not configured.</returns>
        public virtual long? GetProjectId()
        {
            return null;
        }

        /// <summary>
        /// Without replacement the result has no repeated positions and at most array.Length items;
        /// with replacement the result has exactly sampleSize items and may repeat elements.
        /// </summary>
        private static T[] TakeSample<T>(T[] array, int sampleSize, Random random, bool withReplacements, bool shuffleIfSampleSizeBigger)
        {
            if (!withReplacements)
            {
                // When the array is already smaller than the sample and no shuffle is wanted, the
                // caller gets the same array instance back, not a copy.
                if (!shuffleIfSampleSizeBigger && array.Length < sampleSize)
                {
                    return array;
                }

                // The shuffle works on a copy so that the caller's array keeps its order.
                var temp = array.Copy();

                // The sample size is clamped to the array length, e.g. 10 elements with sampleSize
                // 15 give all 10 elements in shuffled order.
                if (array.Length < sampleSize)
                {
                    sampleSize = array.Length;
                }

                Selvano.Utils.Functions.PartialShuffle(temp, sampleSize, random);
                return temp.Take(sampleSize).ToArray();
            }
            else
            {
                var tempList = new List<T>(sampleSize);
                while (tempList.Count < sampleSize)
                {
                    var i = random.Next(0, array.Length);
                    tempList.Add(array[i]);
                }

                return tempList.ToArray();
            }
        }

        public SqlExpression GetAsSqlExpression(BaseContext context, LogicalExpression expr)
        {
            if (expr is SqlExpression sqlExpression)
            {
                // Process expression contents
                return SqlExpressionInstantiationVisitor.Instantiate(context, sqlExpression);
            }

            // The expression text is wrapped in "#sql{...}" and parsed again, so that the parser
            // builds the SqlExpression node; a missing root and a root of any other type both end
            // in the same CalculationException.
            var sqlExpr = (_visitor.WrapPossibleContextSwitching(() => CreateExpression("#sql{" + expr + "}", null)).ParsedExpression?.Root
                ?? throw new CalculationException("Unable to convert expression into SqlExpression: " + expr, ExceptionCodes.CalculationException));
            if (!(sqlExpr is SqlExpression))
            {
                throw new CalculationException("Unable to convert expression into SqlExpression: " + expr, ExceptionCodes.CalculationException);
            }

            return SqlExpressionInstantiationVisitor.Instantiate(context, (SqlExpression)sqlExpr);
        }

        /// <summary>
        /// Gets aggregated value from a list of values.
        /// </summary>
        public virtual object GetAggregatedAttributeValues(object[] array, string attributeName, OccurrenceAggregation aggregation)
        {
            return null;
        }

        public virtual bool ObjectSupportsAttributeValues(object obj)
        {
            return false;
        }

        /// <summary>
        /// Initializes the context to support PM SELVANO columns. Define Case ID as "CaseId", Event as "EventType" and Time as "TimeStamp", and evaluates expression.
        /// </summary>
        /// <param name="columnRoleMappings">Custom mapping where column roles are mapped to column names.</param>
        /// <param name="initializeVariables"><c>false</c> if the variables must not be initialized before evaluating the expression</param>
        public object EvaluateWithColumnIdentifierSupport(Dictionary<ColumnRole, string> columnRoleMappings, LogicalExpression expression, bool initializeVariables = true)
        {
            if (initializeVariables)
            {
                // A null mapping falls back to mapping each of the three roles to its own name,
                // e.g. CaseId to "CaseId".
                columnRoleMappings ??= new Dictionary<ColumnRole, string>()
                {
                    { ColumnRole.CaseId, ColumnRole.CaseId.ToString() },
                    { ColumnRole.EventType, ColumnRole.EventType.ToString() },
                    { ColumnRole.TimeStamp, ColumnRole.TimeStamp.ToString() }
                };

                foreach (var roleMapping in columnRoleMappings)
                {
                    // Existing variables are not overwritten, so values set earlier in this
                    // context win over the role mapping.
                    if (Variables == null || !Variables.ContainsKey(roleMapping.Key.ToString().ToLower())) CreateVariable(roleMapping.Key.ToString(), roleMapping.Value);
                }
            }

            return EvaluateChildExpression(expression);
        }

        /// <summary>
        /// Returns list containing all variables visible in this context.
        /// </summary>
        public IList<KeyValuePair<object, object>> GetAllVariables()
        {
            // This context's own variables come first, sorted by key, and the parent chain
            // follows; a name defined at several levels appears once per level, nearest first.
            var baseVars = Variables?.OrderBy(v => v.Key) ?? Enumerable.Empty<KeyValuePair<object, object>>();
            if (ParentContext != null)
            {
                baseVars = baseVars.Concat(ParentContext.GetAllVariables());
            }

            return baseVars.ToList();
        }

        #region DataSource and connection logic

        /// <summary>
        /// Creates and initializes a connection of the specified type using parameter dictionary.
        /// </summary>
        public virtual DistributedSqlConnection CreateConnectionForDataSource(
            DataSourceTypeType dataSourceType, IDictionary<string, string> parameters, long? projectId)
        {
            // Each connection gets its own provider and the default connection string for its DBMS
            // type, scoped to the given project.
            switch (dataSourceType)
            {

                case DataSourceTypeType.Redshift:
                    return new RedshiftConnection(parameters, GetDistributedConnectionValue, GetDefaultDistributedConnectionString(DistributedSqlConnection.ExternalDbmsType.Redshift, projectId), null, this, 
                        GetDataTableConnectionProvider(), projectId);
                case DataSourceTypeType.Snowflake:
                    return new SnowflakeConnection(parameters, GetDistributedConnectionValue, GetDefaultDistributedConnectionString(DistributedSqlConnection.ExternalDbmsType.Snowflake, projectId), null, this, 
                        GetDataTableConnectionProvider(), projectId);
                case DataSourceTypeType.Spark:
                    return new SparkConnection(parameters, GetDistributedConnectionValue, GetDefaultDistributedConnectionString(DistributedSqlConnection.ExternalDbmsType.Spark, projectId), null, this, 
                        GetDataTableConnectionProvider(), projectId);
                default:
                    throw new NotSupportedException($"Data source type {dataSourceType} is not supported.");
            }
        }

        private class LimitedDataTableConnectionProvider : DistributedSqlConnection.IDataTableConnectionProvider
        {
            /// <summary>
            /// Dialect and project are ignored; the key always comes from the data source
            /// configuration.
            /// </summary>
            public string GetConnectionStringKey(DataSourceTypeType dialect, long? projectId, DataSourceConfiguration configuration)
            {
                return configuration.OdbcConnectionStringKey;
            }
        }

        #endregion

        internal static void CopyNonEmptyValue(
            IDictionary<string, object> source,
            IDictionary<string, string> target,
            string key)
        {
            // A missing key, a null value and a value whose text is empty all leave the target
            // unchanged.
            if (source.TryGetValue(key, out var originalValue))
            {
                var stringValue = originalValue?.ToString();
                if (!string.IsNullOrEmpty(stringValue))
                {
                    // Add requires that the target does not yet hold the key; a Dictionary target
                    // throws on a duplicate.
                    target.Add(key, stringValue);
                }
            }
        }

        /// <summary>
        /// Dictionaries and object sequences are rebuilt at every level. Strings are sequences of
        /// char, not of object, so they are returned as they are, like any other scalar.
        /// </summary>
        internal static object MakeReadOnly(object node)
        {
            if (node is IDictionary<object, object> topDictionary)
            {
                // For object-keyed dictionaries the keys are made read-only too, because they may
                // be nested collections themselves.
                return new ReadOnlyDictionary<object, object>(new Dictionary<object, object>(
                    topDictionary.Select(item => new KeyValuePair<object, object>(
                        MakeReadOnly(item.Key),
                        MakeReadOnly(item.Value)))));
            }

            if (node is IDictionary<string, object> stringDictionary)
            {
                return new ReadOnlyDictionary<string, object>(new Dictionary<string, object>(
                    stringDictionary.Select(item => new KeyValuePair<string, object>(
                        item.Key,
                        MakeReadOnly(item.Value)))));
            }

            // A dictionary with other key or value types does not match IEnumerable<object>,
            // because its KeyValuePair items are value types, so it falls through and is returned
            // as it is.
            if (node is not IEnumerable<object> iteratedNode)
            {
                return node;
            }

            return Array.AsReadOnly(iteratedNode.Select(MakeReadOnly).ToArray());
        }

        /// <summary>
        /// Dictionaries are copied into concurrent dictionaries at every level, while plain
        /// sequences are only copied one level deep.
        /// </summary>
        internal static object MakeConcurrentCopy(object node)
        {
            if (node is IDictionary<object, object> topDictionary)
            {
                return new ConcurrentDictionary<object, object>(
                    topDictionary.Select(item => new KeyValuePair<object, object>(
                        MakeConcurrentCopy(item.Key),
                        MakeConcurrentCopy(item.Value))));
            }

            if (node is IDictionary<string, object> stringDictionary)
            {
                return new ConcurrentDictionary<string, object>(
                    stringDictionary.Select(item => new KeyValuePair<string, object>(
                        item.Key,
                        MakeConcurrentCopy(item.Value))));
            }

            // Tables must be handled before the general sequence case, or they would be flattened
            // into an array of rows.
            if (node is SimpleDataTable table)
            {
                return new SimpleDataTable(table, true);
            }

            if (node is not IEnumerable<object> iteratedNode)
            {
                return node;
            }

            // The elements are not copied again; nested items are shared with the source.
            return iteratedNode.ToArray();
        }

        internal static object GetComparableValue(object value)
        {
            // Null and IComparable values pass through unchanged; anything else is compared by its
            // stringified form.
            if (value == null || value is IComparable)
            {
                return value;
            }

            return SimpleDataTable.GetStringifiedValue(value);
        }
    }
}
