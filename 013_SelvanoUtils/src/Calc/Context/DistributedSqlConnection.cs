/*
 * Runs SQL against an external database over ODBC and loads data into its tables, with the dialect
 * and per-database behaviour supplied by subclasses through abstract and virtual members. Each
 * public call opens its own DbOperation through BeginDbOperation, whose connection string comes
 * from GetDataSourceConnectionString: an inline ODBC string, a secure value looked up by key and
 * project, or a default. Reads and many writes go through WrapSqlExceptionHandling, which retries
 * with exponential back-off only when the HandleQueryException hook asks for it. In the base class
 * that hook never retries; HandleMissingCacheTableException gives subclasses a bounded retry that
 * first restores a missing cache table. Imports take either in-memory rows, sent as chunked insert
 * statements, or a SQL data frame, sent as insert-select or merge statements. Before any rows are
 * written, CreateOrModifyTableMetadataIfNeeded creates, truncates, widens or reshapes the target
 * table.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Sql;
using Selvano.Utils.Instrumentation.CacheTables;

namespace Selvano.Utils.Calc.Context
{
	/// <summary>
	/// Base for one external database connection; instances are compared by project, dialect
	/// instance, source type and resolved connection string rather than by identity.
	/// </summary>
	[JsonConverter(typeof(CalcObjectJsonConverter))]
	public abstract class DistributedSqlConnection : ICalcObject, IComparable
	{
		#region Private fields

		/// <summary>
		/// ODBC connect timeout in seconds, assigned to every connection that BeginDbOperation
		/// opens.
		/// </summary>
		private const int EXTERNAL_SQL_CONNECTION_TIMEOUT = 60;

		/// <summary>
		/// Measured in characters: ImportDataFrameToDatabase adds each rendered row's length plus
		/// one for the separating comma, and closes a chunk once the total passes this limit.
		/// </summary>
		protected const int MAXIMUM_IMPORT_CHUNK_SIZE = 1000000; // Defines maximum size of a single import insert query.

		/// <summary>
		/// Called with the project id and a connection string key name; its return value is used as
		/// the connection string.
		/// </summary>
		private readonly Func<long, string, string> _getSecureValueFunc;
		/// <summary>
		/// Last fallback connection string, used only when neither an inline string nor a key from
		/// the provider is available.
		/// </summary>
		private readonly string _defaultConnectionString;
		/// <summary>
		/// Decides which secure key, if any, holds the connection string for a given source type,
		/// project and configuration.
		/// </summary>
		private readonly IDataTableConnectionProvider dataTableConnectionProvider;

		/// <summary>
		/// Always a private copy of the configuration given to the constructor, with TableName
		/// cleared.
		/// </summary>
		public DataSourceConfiguration SourceConfiguration;
		public long? ProjectId;
		/// <summary>
		/// Supplies DatabaseId for table name prefixes and restores cache tables when a query fails
		/// or finishes.
		/// </summary>
		protected readonly IUserContext Context;

		#endregion

		#region properties

		/// <summary>
		/// Row cap per import insert statement; with the default of Int32.MaxValue only the
		/// character limit splits chunks.
		/// </summary>
		protected virtual int MaxChunkRowsCount => Int32.MaxValue;

		public SqlDialect SupportedSqlDialect => GetSupportedSqlDialect();

		/// <summary>
		/// Embedded in permanent and temporary table names so that tables created for different
		/// databases can be told apart.
		/// </summary>
		protected string DatabaseId => Context.DatabaseIdStringForExternalSystems;

		/// <summary>
		/// Any import that passes a non-empty MatchByColumns parameter throws unless a subclass
		/// returns true here.
		/// </summary>
		protected virtual bool SupportsMergingImport => false;

		public virtual bool SupportsVariantColumnDataType => false;

		/// <summary>
		/// Checked twice during an in-memory import: once against the data frame's column count,
		/// then against the union of existing and matching columns.
		/// </summary>
		protected virtual int MaxNumberOfUserDefinedColumnsInDataTable => Int32.MaxValue;

		public virtual bool SupportsLongStringKeys => true;

		#endregion

		private readonly Guid _id = Guid.NewGuid();
		/// <summary>
		/// A new GUID is generated whenever an instance is constructed, copies made through the
		/// copy constructor included, so no two instances share a CalcId.
		/// </summary>
		public string CalcId => $"SQLConnection:{SupportedSqlDialect.Name}:{_id}";

		/// <summary>
		/// Gives only an equal/not-equal answer: 0 when the other object is a connection that
		/// passes AreConnectionsEqual with the project check, otherwise -1; it never returns a
		/// positive value.
		/// </summary>
		public int CompareTo(object obj)
		{
			DistributedSqlConnection connection = obj as DistributedSqlConnection;
			if (connection == null ||
			    !AreConnectionsEqual(connection, true))
			{
				return -1;
			}

			return 0;
		}

		protected abstract SqlDialect GetSupportedSqlDialect();
		public abstract DistributedSqlConnection MakeCopy();

		#region Constructor

		/// <summary>
		/// The configuration is copied and its TableName set to null, so the connection describes a
		/// database, not one table in it, and later changes to the caller's object do not reach it.
		/// </summary>
		protected DistributedSqlConnection(Func<long, string, string> getSecureValueFunc, string defaultConnectionString,
			DataSourceConfiguration sourceConfiguration, IUserContext context, IDataTableConnectionProvider dataTableConnectionProvider,
			long? projectId)
		{
			_getSecureValueFunc = getSecureValueFunc;
			_defaultConnectionString = defaultConnectionString;
			ProjectId = projectId;
			Context = context;
			this.dataTableConnectionProvider = dataTableConnectionProvider;
			SourceConfiguration = new DataSourceConfiguration(sourceConfiguration) {TableName = null};
		}

		/// <summary>
		/// Shares the delegate, provider, context and project id with the other instance; the
		/// configuration is copied here and then copied again by the primary constructor.
		/// </summary>
		protected DistributedSqlConnection(DistributedSqlConnection other)
			: this(other._getSecureValueFunc, other._defaultConnectionString, new DataSourceConfiguration(other.SourceConfiguration), other.Context,
				other.dataTableConnectionProvider, other.ProjectId)
		{
		}

		#endregion

		/// <summary>
		/// The dialect is compared by reference, so two separately built dialect objects of the
		/// same kind count as different.
		/// </summary>
		public bool AreConnectionsEqual(DistributedSqlConnection other, bool verifySameProjects = true)
		{
			// When this side's source type is Table the connection strings are not compared, and
			// the short-circuit means GetDataSourceConnectionString, which throws if nothing
			// resolves, is never called for either side.
			return (!verifySameProjects || other.ProjectId == ProjectId) && ReferenceEquals(other.SupportedSqlDialect, SupportedSqlDialect) &&
				(SourceConfiguration.Type == DataSourceTypeType.Table ||
					other.GetDataSourceConnectionString() == GetDataSourceConnectionString()) && other.SourceConfiguration.Type == SourceConfiguration.Type;
		}

		/// <summary>
		/// Runs the frame's full script with its cached column types; the finally block calls
		/// TryRestoreCacheTable without forcing for every cache table the frame lists, whether the
		/// query succeeded or threw.
		/// </summary>
		public virtual SimpleDataTable Process(SqlDataFrame dataFrame, IDictionary<string, string> parameters)
		{
			try
			{
				Log.WriteLogEntry($"Running script in {SupportedSqlDialect.Name}");
				var query = dataFrame.GetFullScript(parameters);
				return Process(query, dataFrame.CachedColumnTypesDict);
			}
			finally
			{
				foreach (var tableName in dataFrame.CacheTables)
				{
					Context.TryRestoreCacheTable(this, tableName, false);
				}
			}
		}

		/// <summary>
		/// Opens an operation without a transaction for this single query and closes it after the
		/// whole result has been read into memory.
		/// </summary>
		public SimpleDataTable Process(string query, IDictionary<string, ColumnDataTypeConfiguration> columnTypes = null)
		{
			using (var operation = BeginDbOperation(false))
			{
				return ProcessSql(operation, query, columnTypes: columnTypes) as SimpleDataTable;
			}
		}

		/// <summary>
		/// Either returns a scalar or reads all rows into a SimpleDataTable; any failure that
		/// survives the retry loop is thrown again from here.
		/// </summary>
		protected object ProcessSql(DbOperation operation, string sqlString, bool executeScalar = false,
			IDictionary<string, ColumnDataTypeConfiguration> columnTypes = null)
		{
			// The activity takes the current activity as parent when one exists; StartActivity can
			// return null, hence the null-conditional calls on it below.
			using var activity = TracingSources.ExpressionQueryActivitySource.StartActivity(
				ActivityKind.Internal, Activity.Current?.Context ?? default(ActivityContext), default(IEnumerable<KeyValuePair<string, object>>),
				null, default, "ProcessSql");
			activity?.SetTag("query.dialect", SupportedSqlDialect.Name);
				
			var cancellationTokenSource = ProgressHelper.CancellationTokenSource;
			if (cancellationTokenSource != null)
			{
				// the query may run longer than the web request with the progress handling, gracefully handle
				// the query abortion if the web request is cancelled from the client or timed out
				cancellationTokenSource.Token.Register(operation.Cancel);
			}

			object result = null;
			// The lambda stores into result rather than returning it, because
			// WrapSqlExceptionHandling reports only an exception context, and on a retry the
			// lambda runs again and overwrites result.
			QueryExceptionContext context = WrapSqlExceptionHandling(operation,
				op =>
				{
					result = executeScalar ? op.ExecuteScalar(sqlString) : ReadData(op, sqlString, columnTypes);
				});

			if (context.ThrownException != null)
			{
				activity?.SetStatus(ActivityStatusCode.Error, context.ThrownException.Message);
				// ExceptionDispatchInfo rethrows the captured exception with its original stack
				// trace instead of starting a new one here.
				ExceptionDispatchInfo.Capture(context.ThrownException).Throw();
			}

			return result;
		}

		/// <summary>
		/// Reads the reader into one SimpleDataTable in chunks of 200000 rows and calls
		/// CheckOperationAborted between chunks, so an abort can stop a long read part way.
		/// </summary>
		private static SimpleDataTable ReadData(DbOperation operation, string query,
			IDictionary<string, ColumnDataTypeConfiguration> columnTypes)
		{
			return operation.ExecuteReader(query,
				reader =>
				{
					Dictionary<string, string> convertTimestampsToLongStringWhenReading = new Dictionary<string, string>();
					SimpleDataTable simpleDataTable = new SimpleDataTable(reader, columnTypes: columnTypes);
					while (simpleDataTable.ReadChunk(reader, 200000, convertTimestampsToLongStringWhenReading, columnTypes: columnTypes))
					{
						ProgressHelper.CheckOperationAborted();
					}

					return simpleDataTable;
				});
		}

		/// <summary>
		/// Same retry loop as ProcessSql without tracing; the final exception, if any, is rethrown
		/// with its original stack trace.
		/// </summary>
		internal void WrapSqlExceptionHandlingAndThrow(DbOperation operation, Action<DbOperation> sqlCallAction)
		{
			var context = WrapSqlExceptionHandling(operation, sqlCallAction);
			if (context.ThrownException != null)
			{
				ExceptionDispatchInfo.Capture(context.ThrownException).Throw();
			}
		}

		/// <summary>
		/// Shared state for one retry loop: AttemptCounter is the back-off exponent, DoNotRetry
		/// stops further handler calls, and ThrownException holds the failure being handled.
		/// </summary>
		public class QueryExceptionContext
		{
			public int AttemptCounter { get; set; }
			public bool DoNotRetry { get; set; }
			public Exception ThrownException { get; set; }

			public QueryExceptionContext()
			{
			}

			/// <summary>
			/// Lets a typed subclass take over the counter, flag and exception of an existing
			/// context when a handler swaps in its own context type.
			/// </summary>
			protected QueryExceptionContext(QueryExceptionContext baseContext)
			{
				AttemptCounter = baseContext.AttemptCounter;
				DoNotRetry = baseContext.DoNotRetry;
				ThrownException = baseContext.ThrownException;
			}
		}

		/// <summary>
		/// Carries handler-specific state across retries, such as the per-table attempt counts kept
		/// by HandleMissingCacheTableException.
		/// </summary>
		public class QueryExceptionContext<TContext> : QueryExceptionContext
		{
			public TContext Context { get; }

			public QueryExceptionContext(QueryExceptionContext baseContext, TContext context)
				: base(baseContext)
			{
				Context = context;
			}
		}

		/// <summary>
		/// Loops until the call succeeds or is not retried. The context is passed by ref, so a
		/// handler may replace it with a typed subclass, and that replacement is what the next
		/// iteration and the caller see.
		/// </summary>
		private QueryExceptionContext WrapSqlExceptionHandling(DbOperation operation, Action<DbOperation> sqlCallAction)
		{
			var queryExceptionContext = new QueryExceptionContext();
			while (true)
			{
				try
				{
					// On success the context is returned with ThrownException still null, so
					// callers treat a null exception as success.
					sqlCallAction(operation);
					return queryExceptionContext;
				}
				catch (Exception e)
				{
					queryExceptionContext.ThrownException = e;
				}

				try
				{
					// A retry is tried only when the handler returns true; DoNotRetry set by an
					// earlier pass skips the handler, so the loop breaks with the last exception.
					if (!queryExceptionContext.DoNotRetry && HandleQueryException(ref queryExceptionContext, operation))
					{
						queryExceptionContext.ThrownException = null;
						ProgressHelper.CheckOperationAborted();
						// Back-off grows as 100 ms times two to the AttemptCounter: a counter of 0
						// waits 100 ms, 1 waits 200 ms and 3 waits 800 ms.
						Thread.Sleep(100 * (int) Math.Pow(2, queryExceptionContext.AttemptCounter));
						continue;
					}
				}
				catch (FaultException<OperationAborted> fa)
				{
					// If the handler or the abort check throws this fault, it replaces the query
					// error and is returned at once, without the error log below.
					queryExceptionContext.ThrownException = fa;
					return queryExceptionContext;
				}
				catch (FaultException<InsufficientPrivilegesToOperateOnDatabaseSchema> fp)
				{
					queryExceptionContext.ThrownException = fp;
					return queryExceptionContext;
				}
				catch
				{
					// Query is not to be retried, so the original exception will be kept
				}
				break;
			}

			if (queryExceptionContext.ThrownException != null)
			{
				// Only failures that leave through the break are logged here; the two fault types
				// returned above skip this log.
				Log.WriteLogEntryForException(queryExceptionContext.ThrownException);
			}

			return queryExceptionContext;
		}

		/// <summary>
		/// Base behaviour never retries and also marks the context so the handler is not called
		/// again; subclasses override this to recognise recoverable errors.
		/// </summary>
		protected virtual bool HandleQueryException(ref QueryExceptionContext queryExceptionContext, DbOperation dbOperation)
		{
			queryExceptionContext.DoNotRetry = true;
			return false;
		}

		/// <summary>
		/// Tracks restore attempts per table name in the typed context, forces a restore of the
		/// cache table, and on success asks the loop to retry.
		/// </summary>
		protected bool HandleMissingCacheTableException(string tableName, ref QueryExceptionContext queryExceptionContext)
		{
			// The first call upgrades a plain context to one holding a dictionary of per-table
			// counts, and writes it back through ref so the retry loop keeps it.
			if (!(queryExceptionContext is QueryExceptionContext<Dictionary<string, int>> typedContext))
			{
				queryExceptionContext = typedContext = new QueryExceptionContext<Dictionary<string, int>>(queryExceptionContext, new Dictionary<string, int>());
			}

			// Allow max of 5 cache table recreation attempts per table to avoid going into infinite loop if something
			// else is going wrong
			int tableAttemptCounter;
			// A table not seen before leaves tableAttemptCounter at 0, so the first call stores 1.
			// Each later call logs and adds one, and once the stored count has reached 6 the next
			// call for that table returns false without restoring.
			if (typedContext.Context.TryGetValue(tableName, out tableAttemptCounter))
			{
				Log.WriteLogEntry($"Detected attempt {tableAttemptCounter + 1} to recreate cache table {tableName} during query execution.", ErrorCode.Warning);
				if (tableAttemptCounter > 5)
				{
					Log.WriteLogEntry($"Query will fail after {tableAttemptCounter + 1} attempts to recreate cache table {tableName}.", ErrorCode.Warning);
					return false;
				}
			}

			typedContext.Context[tableName] = tableAttemptCounter + 1;
			
			CacheTablesInstrumentation.RestorationAttempts.Add(1, new CacheTableTags(SupportedSqlDialect.Name, tableName));

			// Attempt recreating the cache table
			// This also ensures that the Attach Task DB info gets reverted, as otherwise temporary
			// copies would be used during an import, which would cause failures
			if (Context.TryRestoreCacheTable(this, tableName, true))
			{
				queryExceptionContext.DoNotRetry = false;
				// The back-off exponent follows the most-retried table: with counts {a: 1, b: 3}
				// the loop sleeps 100 * 2^3 = 800 ms before the next try.
				queryExceptionContext.AttemptCounter = typedContext.Context.Values.Max();
				
				CacheTablesInstrumentation.RestorationSuccess.Add(1, new CacheTableTags(SupportedSqlDialect.Name, tableName));
				
				return true;
			}

			// A failed restore returns false and leaves DoNotRetry unchanged, so the loop stops
			// and reports the original query error.
			return false;
		}

		/// <summary>
		/// Support for secure connection strings using _getSecureValueFunc lambda. Must be set in Service attribute if required
		/// </summary>
		/// <returns>The SQL connection string</returns>
		public virtual string GetDataSourceConnectionString(bool forConnection = false)
		{
			// Resolution order: the inline OdbcConnectionString is used first, but only when no
			// key is configured. Otherwise the provider's key is resolved through the secure
			// delegate for ProjectId, and without a key the inline string or the default is used.
			string value = null;
			// When given OdbcConnectionString key assume that it has resolved against calculator running under
			// appropriate user account. Do not attempt to resolve here again as it may fail.
			// Do not attempt resolving value locally when this functionality is unknown
			if (string.IsNullOrWhiteSpace(SourceConfiguration.OdbcConnectionStringKey))
			{
				value = SourceConfiguration.OdbcConnectionString;				
			}

			if (string.IsNullOrWhiteSpace(value))
			{
				string connectionStringName = dataTableConnectionProvider.GetConnectionStringKey(SourceConfiguration.Type, ProjectId, SourceConfiguration);
				if (!string.IsNullOrEmpty(connectionStringName))
				{
					// A key without a project cannot be resolved, because the secure lookup is
					// indexed by project id.
					if (ProjectId==null)
					{
						throw UnsupportedOperation.Make("Value for parameter ProjectId is required when using OdbcConnectionStringKey");
					}

					value = _getSecureValueFunc(ProjectId.Value, connectionStringName);
				}
				else
				{
					// Reached when the provider returns no key; the inline string is tried again
					// here because a configured but unresolved key name skipped it above.
					value = SourceConfiguration.OdbcConnectionString ?? _defaultConnectionString;
				}
			}
			

			// An empty or null result from any branch, the secure delegate included, ends in this
			// error rather than an attempt to connect.
			if (string.IsNullOrEmpty(value))
			{
				throw UnsupportedOperation.Make("Unable to process external SQL query as ODBC connection string was not given for the used " + SupportedSqlDialect.Name + " connection object");
			}

			return value;
		}

		/// <summary>
		/// Imports data specified in <paramref name="dataFrame" /> into external SQL database
		/// </summary>
		/// <param name="tableRef">ID of the data source table in external  Database</param>
		/// <param name="dataFrame">data to be imported</param>
		/// <param name="columns">list of columns: keys is column name, value - column data type</param>
		/// <param name="importExistingColumnsOnly">import only to existing columns</param>
		/// <param name="parameters"></param>
		/// <returns>row count affected table</returns>
		public long? Import(DataSourceTableReference tableRef, SimpleDataTable dataFrame,
			ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns, bool importExistingColumnsOnly, IDictionary<string, string> parameters = null)
		{
			// Loads in-memory rows into an external table. The steps run in order: limit checks,
			// merge-parameter checks, optional truncate, table metadata changes, column-name case
			// alignment, optional type coercion, then insert or merge. The returned count is the
			// data frame's row count, not a count reported by the database.
			Log.WriteLogEntry($"Importing {dataFrame.Rows.Count} rows and {dataFrame.Columns.Count} columns into table having id {tableRef.TableId} (name in database: {tableRef.FullName}) in {SupportedSqlDialect.Name}");
			if (dataFrame.ColumnTypes.Count > MaxNumberOfUserDefinedColumnsInDataTable)
			{
				string errorMessage = $"Maximum number of columns in a data table is {MaxNumberOfUserDefinedColumnsInDataTable}." + Environment.NewLine;
				if (columns.Count > 0)
				{
					// Counts frame columns whose names, ignoring case, are not yet in the table:
					// table [A, B] with frame [a, C, D] gives 2 new columns.
					var newColumnCount = dataFrame.ColumnTypes.Select(x => x.Key).Except(columns.Select(x => x.Key), StringComparer.OrdinalIgnoreCase).Count();
					errorMessage += $"The current data table contains {columns.Count} columns. Can not import {newColumnCount} new columns.";
				}
				else
				{
					errorMessage += $"Can not import {dataFrame.Columns.Count} columns.";
				}

				throw UserInputErrorOperation.Make(errorMessage, "Maximum number of columns exceeded", null);
			}
			// Append defaults to true; a non-empty MatchByColumns switches to a merge, which needs
			// both connector support and append.
			bool append = parameters.GetParameterValueAsBool("Append", true);
			string matchByColumns = parameters.GetParameterValue("MatchByColumns", "");

			if (!string.IsNullOrEmpty(matchByColumns) && !SupportsMergingImport)
			{
				// Merging needs connector support.
				throw UnsupportedOperation.Make("Merging import is not supported when using " + SupportedSqlDialect.Name);
			}

			if (!string.IsNullOrEmpty(matchByColumns) && !append)
			{
				throw UnsupportedOperation.Make("Merging import requires append to be true");
			}

			// It is necessary to handle following situation:
			// Input data set has 0 records, all data is deleted or it never existed
			// In such case the table must been emptied if not done so yet
			if (dataFrame.Rows.Count == 0 && !append)
			{
				// Runs in its own committed operation before the import operation below is opened.
				TruncateTable(tableRef);
			}

			using (var connection = BeginDbOperation(true))
			{
				// The names are captured before CreateOrModifyTableMetadataIfNeeded, which can add
				// entries to columns, so this list keeps only the columns the table had before.
				var originalColumns = columns.Select(col => col.Key).ToList();
				// append is passed by ref because the call may switch it to false when the table
				// is missing and no columns are known, which turns the import into a full replace.
				columns = CreateOrModifyTableMetadataIfNeeded(connection, tableRef, dataFrame, columns, out var columnTypesDict,
					importExistingColumnsOnly, ref append);
				// Intersect keeps the spelling from the table's column list, so the matching names
				// can be used as keys into the table column types.
				var uniqueMatchingDataFrameColumn = columns.Select(col => col.Key)
					.Intersect(dataFrame.Columns.Select(item => item.Caption), StringComparer.InvariantCultureIgnoreCase).ToList();

				// Example: original [A, B] and matching [a, C] give total [A, B, C], since Union
				// keeps the first spelling, and new [C].
				var totalColumnNames = originalColumns.Union(uniqueMatchingDataFrameColumn, StringComparer.InvariantCultureIgnoreCase).ToList();
				var newColumnNames = totalColumnNames.Except(originalColumns, StringComparer.InvariantCultureIgnoreCase).ToList();

				if (totalColumnNames.Count > MaxNumberOfUserDefinedColumnsInDataTable)
				{
					string errorMessage = $"Maximum number of columns in a data table is {MaxNumberOfUserDefinedColumnsInDataTable}." + Environment.NewLine;
					if (originalColumns.Count > 0)
					{
						errorMessage += $"The current data table contains {originalColumns.Count} columns. Can not import {newColumnNames.Count} new columns.";
					}
					else
					{
						errorMessage += $"Can not import {dataFrame.Columns.Count} columns.";
					}

					throw UserInputErrorOperation.Make(errorMessage, "Maximum number of columns exceeded", null);
				}
				// Fix case of column names so that new data gets imported into existing columns
				dataFrame.Columns.Each(c =>
				{
					// Renames a frame column to the table's spelling when they differ only by
					// case, so inserts land in the existing column instead of adding a
					// near-duplicate.
					string existingColumnName = originalColumns.Find(item => string.Equals(item, c.Caption, StringComparison.InvariantCultureIgnoreCase));
					if (existingColumnName != null)
					{
						c.Caption = existingColumnName;
					}
				});

				// Coercion is on unless the parameter is set to false; it replaces dataFrame.Rows
				// with converted copies, leaving the original row arrays untouched.
				if (parameters.GetParameterValue("ImportConvertDataToColumnDataTypes", true))
				{
					object[][] newRows = new object[dataFrame.Rows.Count][];
					string importTimeFormat = parameters.GetParameterValue("CSVTimeFormat", "");
					// Rows are converted in parallel, but each result is written to its own index,
					// so row order is kept.
					Functions.ParallelForEach(dataFrame.Rows, (originalRow, index) =>
					{
						var row = (object[]) originalRow.Clone();
						int i = 0;
						// Only the first min(column count, row length) cells are converted; extra
						// cells in a longer row pass through unchanged.
						int count = dataFrame.Columns.Count < row.Length ? dataFrame.Columns.Count : row.Length;
						try
						{
							for (; i < count; i++)
							{
								row[i] = Functions.CoerceValueToColumnDataType(row[i], dataFrame.Columns[i].DataTypeConfiguration,
									SupportedSqlDialect.SupportsBooleanLiterals, importTimeFormat);
							}
						}
						catch (Exception e)
						{
							// The message gives a 1-based row position out of the total and the
							// failing cell's value, or an index marker when the column index is
							// past the row's end.
							throw UnsupportedOperation.Make($"Conversion to {dataFrame.Columns[i].DataTypeConfiguration?.TypeInPa} fails '{e.Message}' in " +
								$"({index + 1}/{dataFrame.Rows.Count}) row value '{(i >= row.Length ? $"IndexOutOfRangeException:index={i}" : row[i])}'");
						}

						newRows[index] = row;
					});
					dataFrame.Rows = newRows;
				}

				// All frame columns are written when the table is being replaced or new columns
				// were allowed; otherwise only the columns the table already had.
				bool updateColumns = !append || !importExistingColumnsOnly;
				using (var timer = new DebugTimer())
				{
					if (string.IsNullOrEmpty(matchByColumns))
					{
						ImportDataTableRows(connection, dataFrame, columnTypesDict, tableRef.FullName, uniqueMatchingDataFrameColumn, updateColumns);
					}
					else
					{
						var mergeConfiguration = new MergeConfiguration(dataFrame, columns, columnTypesDict, uniqueMatchingDataFrameColumn, updateColumns, parameters);
						MergeDataTableRows(connection, dataFrame, mergeConfiguration, tableRef.FullName);
					}

					Log.WriteLogEntry($"Completed importing {dataFrame.Rows.Count} rows and {dataFrame.Columns.Count} columns into table having id {tableRef.TableId} " +
						$"(name in database: {tableRef.FullName}) in {SupportedSqlDialect.Name} {timer.GetElapsedTimeString()}");
				}
			}

			return dataFrame.Rows.Count;
		}
		
		/// <summary>
		/// Picks the columns to insert: every frame caption when updateColumns is true, else only
		/// the columns matched against the table.
		/// </summary>
		private void ImportDataTableRows(DbOperation operation, SimpleDataTable dataFrame,
			Dictionary<string, ColumnDataTypeConfiguration> columnTypesDict, string tableNameEnc, IList<string> importedColumns, bool updateColumns)
		{
			var listOfColumns = updateColumns ? dataFrame.Columns.Select(col => col.Caption).ToArray() : importedColumns.ToArray();
			ImportDataFrameToDatabase(operation, tableNameEnc, columnTypesDict, listOfColumns, dataFrame);
		}

		/// <summary>
		/// This method intended to be used by external database implementations.
		/// </summary>
		/// <param name="operation">operation</param>
		/// <param name="columns">columns of the table</param>
		/// <returns>name of the created temporary table.</returns>
		protected virtual string CreateTemporaryTable(DbOperation operation, SimpleDataTable.ColumnCollection columns)
		{
			string tempTableName = GetNewTemporaryTableName();
			var tempTableReference = new DataSourceTableReference
			{
				TableName = tempTableName,
				FullName = SupportedSqlDialect.EncodeTableName(tempTableName)
			};
			var createTempTableSql = GetTableCreationSql(
				tempTableReference,
				columns.Select(col => new KeyValuePair<string, ColumnDataTypeConfiguration>(col.Caption, col.DataTypeConfiguration)).ToList(),
				true);
			foreach (var s in createTempTableSql)
			{
				operation.ExecuteNonQuery(s);
			}

			return tempTableName;
		}

		/// <summary>
		/// This method must be able to import even large data frames
		/// In case the DBMS has limit in query size then it should be divided into smaller chunks
		/// </summary>
		protected virtual void ImportDataFrameToDatabase(DbOperation operation, string targetTableName,
			Dictionary<string, ColumnDataTypeConfiguration> columnTypesDict, string[] importColumns, SimpleDataTable dataFrame)
		{
			Func<object, string, string> getValue = (origVal, columnName) =>
			{
				// Types are looked up by the frame's label; the dictionary built in
				// CreateOrModifyTableMetadataIfNeeded ignores case.
				var dataType = columnTypesDict[columnName];
				return SupportedSqlDialect.GetLiteral(origVal, dataType);
			};
			List<string> columnLabels = dataFrame.ColumnLabels.ToList();

			void ExecuteWithOperation(DbOperation conn, IList<string> values, IList<string> cols)
			{
				string valuesString = string.Join(",", values);
				conn.ExecuteNonQuery(
					$@"
insert into {targetTableName} ({string.Join(",", cols.Select(col => SupportedSqlDialect.EncodeColumnLabel(col) ?? ""))}) values
{valuesString}
");
			}

			{
				(int[] cols, string[] strItems) GetImportData()
				{
					// Maps each import column to its position in the frame, matching names without
					// regard to case.
					int[] columnIndices = importColumns
						.Select(col => columnLabels.FindIndex(c => string.Equals(c, col, StringComparison.InvariantCultureIgnoreCase)))
						.ToArray();
					// Each element becomes "(lit1,lit2,...)" with literals in import-column order,
					// which matches the column list written by ExecuteWithOperation.
					string[] stringRows = dataFrame.Rows.Select(row => "(" + string.Join(
							",",
							columnIndices.Select(col => getValue(row[col], columnLabels[col]))) +
						")").ToArray();
					return (columnIndices, stringRows);
				}

				var stringRows = GetImportData().strItems;
				int index = -1;
				int chunkLen = 0;
				int chunkSize = 0;
				var chunks = new List<IList<string>>();
				for (var i = 0; i < stringRows.Length; i++)
				{
					var str = stringRows[i];
					chunkLen += str.Length + 1;
					chunkSize++;
					// The row that crosses a limit is included in the chunk it closes. With
					// MaxChunkRowsCount 2 and five small rows, chunks are rows 0-1 and 2-3, and
					// row 4 is added after the loop.
					if (chunkLen > MAXIMUM_IMPORT_CHUNK_SIZE || chunkSize >= MaxChunkRowsCount)
					{
						// index holds the last row already placed in a chunk, so this segment runs
						// from index + 1 through i inclusive.
						var chunk = new ArraySegment<string>(stringRows, index + 1, i - index);
						chunks.Add(chunk);
						index = i;
						chunkLen = 0;
						chunkSize = 0;
					}
				}

				// Adds the leftover rows after the last full chunk; with no rows at all, no chunk
				// and no insert are produced.
				if (stringRows.Length > index + 1)
				{
					chunks.Add(new ArraySegment<string>(stringRows, index + 1, stringRows.Length - index - 1));
				}

				for (int i = 0; i < chunks.Count; i++)
				{
					IList<string> chunk = chunks[i];
					Log.WriteLogEntry(
						$@"Importing chunk {i + 1}/{chunks.Count} containing {chunk.Count}/{stringRows.Length} rows into table {targetTableName} in {SupportedSqlDialect.Name}.");
					ExecuteWithOperation(operation, chunk, importColumns);
				}
			}
		}

		/// <summary>
		/// Merges source table into target table so that matching rows are updated and new rows are inserted.
		/// </summary>
		private void MergeDatabaseTable(DbOperation operation, string targetTableName, SqlDataFrame.SqlScriptTemplate dataSource, MergeConfiguration mergeConfiguration)
		{
			var query = GetMergeSqlCommandString(SupportedSqlDialect, targetTableName, dataSource, mergeConfiguration.MergeColumns, mergeConfiguration.MatchByColumns, 
				mergeConfiguration.CopyOnMatchColumns, mergeConfiguration.RemoveIfMatched, mergeConfiguration.CopyIfNotMatchedColumns, mergeConfiguration.RemoveIfNotMatched, mergeConfiguration.KeepTargetIfNotMatchedBySource);
			operation.ExecuteNonQuery(query);
		}

		/// <summary>
		/// Builds "merge into target AS TargetTable using (source) as SourceTable on ..." followed
		/// by the insert, delete-by-source and match clauses, with the source's CTEs placed by the
		/// dialect.
		/// </summary>
		public string GetMergeSqlCommandString(SqlDialect dialect, string targetTableName, SqlDataFrame.SqlScriptTemplate dataSource, 
			SimpleDataTable.ColumnCollection mergeColumns, IList<string> matchByColumns, 
			IList<string> copyOnMatchColumns = null, bool removeOnMatch = false,
			IList<string> copyIfNotMatchedInTarget = null, bool removeIfNotMatchedInTarget = false,
			bool keepTargetIfNotMatchedBySource = true)
		{
			var targetTableAlias = "TargetTable";
			var sourceTableAlias = "SourceTable";

			static string GetMatchColumnsStatementPart(SqlDialect dialect, string item, string targetTableAlias, string sourceTableAlias)
			{
				var label = dialect.EncodeColumnLabel(item);
				return $@"{targetTableAlias}.{label} = {sourceTableAlias}.{label}";
			}

			// Lambda for "AND" statement
			var matchedColumnsStatemment = string.Join(" and ", matchByColumns.Select(item => GetMatchColumnsStatementPart(dialect, item, targetTableAlias, sourceTableAlias)));
			var mergedColumns = mergeColumns.Select(c => c.Caption).ToList().Select(x => dialect.EncodeColumnLabel(x)).ToList();
			// A null copy list means all merged columns; an empty list is kept and means none.
			var copyOnMatchColumnsThresholded = copyOnMatchColumns?.Select(x => dialect.EncodeColumnLabel(x)).ToList() ?? mergedColumns;
			var copyIfNotMatchedInTargetThresholded = copyIfNotMatchedInTarget?.Select(x => dialect.EncodeColumnLabel(x)).ToList() ?? mergedColumns;

			// WhenMatchedStr temporarily has a nullable string to return that removeOnMatch parameter overrides copyOnMatchColumns
			var whenMatchedStr = removeOnMatch
				? "delete"
				: copyOnMatchColumnsThresholded.Count == 0 // new set statement when only overwritting specified columns
					? null :
					$@"update set {string.Join(", ", copyOnMatchColumnsThresholded.Select(item => $"{targetTableAlias}.{item} = {sourceTableAlias}.{item}"))}";

			// WhenNotMatchedStr temporarily has a nullable string because values stored by column may not be given
			// In that case the values must be omitted and default values will be used.
			var whenNotMatchedInTargetStr = removeIfNotMatchedInTarget ? ""
				: $@"insert (
    {string.Join(", ", copyIfNotMatchedInTargetThresholded)} 
  ) values ({string.Join(", ", copyIfNotMatchedInTargetThresholded.Select(item => $"{sourceTableAlias}.{item}"))})";

			// The source query can be rewritten by the override hook when target rows not matched
			// by the source must be deleted.
			var balance = dataSource.Query;
			string whenNotMatchedBySourceStr;
			if (keepTargetIfNotMatchedBySource)
			{
				// IfNotEmptyReturn wraps each clause in its when-prefix; null is passed through so
				// that the matched clause stays absent.
				whenMatchedStr = whenMatchedStr != null ? whenMatchedStr.IfNotEmptyReturn("when matched then " + whenMatchedStr, "") : null;
				whenNotMatchedInTargetStr = whenNotMatchedInTargetStr.IfNotEmptyReturn("when not matched then " + whenNotMatchedInTargetStr, "");
				whenNotMatchedBySourceStr = $"";
			}
			else
			{
				// Match columns are encoded here before the hook receives them, alongside the
				// already encoded merged columns.
				List<string> encodedMatchedByColumns = matchByColumns.Select(col => SupportedSqlDialect.EncodeColumnLabel(col)).ToList();
				ApplyMergeDoNotKeepTargetIfNotMatchedBySource(targetTableName, mergedColumns, encodedMatchedByColumns, ref balance,
					ref whenMatchedStr, ref whenNotMatchedInTargetStr, out whenNotMatchedBySourceStr);
			}

			// The clause order in the statement is: not matched in target, not matched by source,
			// then matched.
			return SupportedSqlDialect.GetModifyingStatementWithCte(dataSource.CommonTableExpressions, "merge into " + targetTableName + " AS " + targetTableAlias + " using (",
				$"{balance}\r\n  ) as {sourceTableAlias}\r\non {matchedColumnsStatemment}\r\n{whenNotMatchedInTargetStr}\r\n{whenNotMatchedBySourceStr}\r\n{whenMatchedStr ?? ""}\r\n;\r\n");
		}

		// Define in connector specific class
		protected virtual void ApplyMergeDoNotKeepTargetIfNotMatchedBySource(string targetTableName, IList<string> sourceColumnLabels,
			IList<string> matchByColumns, ref string dataSource,
			ref string whenMatchedStr, ref string whenNotMatchedByTargetStr, out string whenNotMatchedBySourceStr)
		{
			whenMatchedStr = whenMatchedStr != null ? whenMatchedStr.IfNotEmptyReturn($@"when matched then {whenMatchedStr}", "") : null;
			whenNotMatchedByTargetStr = whenNotMatchedByTargetStr.IfNotEmptyReturn($@"when not matched then {whenNotMatchedByTargetStr}", "");
			whenNotMatchedBySourceStr = @"when not matched by source then delete";
		}

		/// <summary>
		/// Stages the rows in a new temporary table on the same operation, then merges from "select
		/// * from" that table with no CTEs.
		/// </summary>
		private void MergeDataTableRows(DbOperation operation, SimpleDataTable dataFrame, MergeConfiguration mergeConfiguration, string tableNameEnc)
		{
			var tempTableName = CreateTemporaryTable(operation, mergeConfiguration.MergeColumns);
			var tempTableNameEnc = SupportedSqlDialect.EncodeTableName(tempTableName);

			string[] columns = mergeConfiguration.MergeColumns.Select(col => col.Caption).ToArray();
			ImportDataFrameToDatabase(operation, tempTableNameEnc, mergeConfiguration.NewColumnTypes, columns, dataFrame);
			MergeDatabaseTable(operation, tableNameEnc, new SqlDataFrame.SqlScriptTemplate(string.Empty, "select * from " + tempTableNameEnc),
				mergeConfiguration);
		}

		/// <summary>
		/// Makes the target table fit the data before rows are written. When appending to a missing
		/// table it creates the table from the known columns, or turns append off when none are
		/// known. When replacing it reshapes the table to the frame's columns; when appending with
		/// new columns allowed it adds the frame's extra columns.
		/// </summary>
		protected ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> CreateOrModifyTableMetadataIfNeeded(DbOperation connection,
			DataSourceTableReference tableRef, IDataFrame dataFrame, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns,
			out Dictionary<string, ColumnDataTypeConfiguration> columnTypesDictOut, bool importExistingColumnsOnly, ref bool append)
		{
			// This dictionary ignores case and is also handed back through columnTypesDictOut, so
			// type lookups made during the import ignore case too.
			Dictionary<string, ColumnDataTypeConfiguration> columnTypesDict = columns.ToDictionary(col => col.Key, col => col.Value, StringComparer.InvariantCultureIgnoreCase);
			if (append && !CheckIfTableExistsInExternalSystem(tableRef, connection))
			{
				if (columnTypesDict.Count > 0)
				{
					CreateEmptyTable(connection, tableRef, columns);
				}
				else
				{
					append = false;
				}
			}

			if (!append)
			{
				columns = dataFrame.ColumnTypes.Select(col =>
				{
					// Keeps a type already known for the column unless it is missing or has the
					// default TypeInPa; then the frame's type is used.
					if (!columnTypesDict.TryGetValue(col.Key, out var dataType) || (dataType?.TypeInPa ?? default(ColumnDataType)) == default(ColumnDataType))
					{
						columnTypesDict[col.Key] = col.Value;
					}
					return new KeyValuePair<string, ColumnDataTypeConfiguration>(col.Key, col.Value);
				}).ToList();
				// Runs only after columns has been replaced by the frame's columns, so the table
				// is rebuilt to exactly those.
				CreateOrAlterTable(connection, tableRef, columns);
			}
			else if (!importExistingColumnsOnly)
			{
				// Nothing is added when the dialect cannot read the table's columns.
				if (SupportedSqlDialect.TryGetColumnsForTable(connection, tableRef, out var columnTypes))
				{
					dataFrame.ColumnTypes.Where(col => !columnTypesDict.ContainsKey(col.Key)).Each(col =>
					{
						// A column is added to the database only if the table truly lacks it, but
						// it is recorded in columns and the dictionary either way.
						if (!columnTypes.ContainsKey(col.Key))
						{
							AddColumn(connection, tableRef, col.Key, new ColumnDataTypeConfiguration(col.Value?.TypeInPa ?? SupportedSqlDialect.DefaultColumnDataType, col.Value?.TypeInDataSource));
						}

						// Adds to the caller's collection in place, so that collection must accept
						// additions.
						columns.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(col.Key, col.Value));
						columnTypesDict[col.Key] = col.Value;
					});
				}
			}

			columnTypesDictOut = columnTypesDict;
			return columns;
		}

		/// <summary>
		/// Runs each statement from GetTableCreationSql; by default an existing table of the same
		/// name is replaced.
		/// </summary>
		public void CreateEmptyTable(DbOperation operation, DataSourceTableReference tableRef, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns, bool replaceIfExists = true)
		{
			foreach (var sql in GetTableCreationSql(tableRef, columns, false, replaceIfExists))
			{
				operation.ExecuteNonQuery(sql);
			}
		}

		/// <summary>
		/// Without readable columns the table is created fresh. Otherwise it is emptied first, then
		/// missing columns are added and columns not in the new list are dropped, so the end result
		/// has exactly the requested columns.
		/// </summary>
		private void CreateOrAlterTable(DbOperation operation, DataSourceTableReference tableRef, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns)
		{
			if (!SupportedSqlDialect.TryGetColumnsForTable(operation, tableRef, out var columnTypes))
			{
				CreateEmptyTable(operation, tableRef, columns);
				return;
			}

			operation.ExecuteNonQuery(GetTruncateTableQuery(tableRef));
			foreach (var col in columns)
			{
				// Remove also marks the column as kept: whatever remains in columnTypes afterwards
				// is the set to drop.
				if (!columnTypes.Remove(col.Key))
				{
					AddColumn(operation, tableRef, col.Key, new ColumnDataTypeConfiguration(col.Value?.TypeInPa ?? SupportedSqlDialect.DefaultColumnDataType, col.Value?.TypeInDataSource));
				}
			}

			if (columnTypes.Count > 0)
			{
				DeleteColumns(operation, tableRef, columnTypes.Keys);
			}
		}
		
		/// <summary>
		/// Yields a single statement. With replaceIfExists it reads "create or replace [temporary
		/// ]table name(...)", and without it "create [temporary ]table if not exists name(...)".
		/// Each column is written as its encoded label followed by the dialect's type string.
		/// </summary>
		protected virtual IEnumerable<string> GetTableCreationSql(DataSourceTableReference tableRef,
			ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns, bool temporary = false, bool replaceIfExists = true)
		{
			var columnDefinitions = string.Join(",", columns.Select(col => SupportedSqlDialect.EncodeColumnLabel(col.Key) + " " + SupportedSqlDialect.GetColumnTypeAsString(col.Value)));

			var createClause = replaceIfExists ? "or replace" : "";
			var orConstruct = replaceIfExists ? "" : "if not exists";
			yield return $@"
create {createClause} {(temporary ? "temporary " : "")}table {orConstruct} {tableRef.FullName}(
  {columnDefinitions}
)";
		}

		/// <summary>
		/// Defaults to false here, so a SQL data frame is imported inside the database unless the
		/// parameter is set explicitly to true.
		/// </summary>
		private bool ImportRequiresInMemoryProcessing(IDictionary<string, string> parameters)
		{
			return parameters.GetParameterValue("ImportConvertDataToColumnDataTypes", false);
		}
		
		/// <summary>
		/// Does nothing if the table already exists. Otherwise it creates the table from the
		/// script's result in one wrapped step and counts the creation.
		/// </summary>
		public void CreateCacheTable(DataSourceTableReference tableRef, SqlDataFrame.SqlScriptTemplate scriptTemplate)
		{
			// The existence check uses its own short operation, separate from the one that creates
			// the table.
			if (CheckIfTableExistsInExternalSystem(tableRef))
			{
				return;
			}
			
			Log.WriteLogEntry("Creating filtered event data table named " + tableRef.FullName + " as it does not exists yet.", ErrorCode.Debug);
			var insertExpr = SupportedSqlDialect.GetInsertIntoNewTableStatement(scriptTemplate, tableRef);
			using var connection = BeginDbOperation(true);
			WrapSqlExceptionHandlingAndThrow(connection, op =>
			{
				// Using drop table instead of dialects equivalent create or replace because ClickHouse eats with or replace mercilessly
				if (!SupportedSqlDialect.SupportsCreateOrReplace)
				{
					// The drop runs inside the same wrapped action as the insert, so a retry
					// repeats both steps.
					op.ExecuteNonQuery(SupportedSqlDialect.GetTableDropQuery(tableRef));
				}

				op.ExecuteNonQuery(insertExpr);
			});
			
			CacheTablesInstrumentation.Created.Add(1, new CacheTableTags(SupportedSqlDialect.Name, tableRef.TableName));
		}

		/// <summary>
		/// Imports a SQL data frame by statements run inside the database: a merge when match
		/// columns are given, an insert-select that fills unmatched columns with null when
		/// appending, or a plain insert when replacing. With coercion requested, the frame is read
		/// into memory and passed to the row-based overload instead.
		/// </summary>
		public virtual void Import(DataSourceTableReference tableRef, SqlDataFrame dataFrame,
			ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns, bool importExistingColumnsOnly, IDictionary<string, string> parameters)
		{
			if (ImportRequiresInMemoryProcessing(parameters))
			{
				Import(tableRef, dataFrame.Collect(), columns, importExistingColumnsOnly, parameters);
				return;
			}

			Log.WriteLogEntry($"Importing rows from a SqlDataFrame into table having id {tableRef.TableId} (name in database: {tableRef.FullName}) in {SupportedSqlDialect.Name}");
			bool append = parameters.GetParameterValueAsBool("Append", true);
			bool merge = !string.IsNullOrEmpty(parameters.GetParameterValue("MatchByColumns", ""));
			if (merge && !SupportsMergingImport)
			{
				throw UnsupportedOperation.Make("Merging import is not supported when using " + SupportedSqlDialect.Name);
			}

			if (merge && !append)
			{
				throw UnsupportedOperation.Make("Merging import requires append to be true");
			}

			using (var connection = BeginDbOperation(true))
			{
				// Taken from the frame itself and used to decide which target columns the query
				// can actually supply.
				ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> dataFrameColumnTypes = dataFrame.ColumnTypes;
				columns = CreateOrModifyTableMetadataIfNeeded(connection, tableRef, dataFrame, columns, out var columnTypesDict, importExistingColumnsOnly,
					ref append);
				var scriptTemplate = dataFrame.GenerateScriptTemplate(parameters);
				var availableColumns = new HashSet<string>(dataFrameColumnTypes.Select(col => col.Key), StringComparer.InvariantCultureIgnoreCase);
				if (merge)
				{
					SimpleDataTable.ColumnCollection mergeColumns = new SimpleDataTable.ColumnCollection();
					foreach (var col in columns.Where(col => availableColumns.Contains(col.Key)))
					{
						// Only table columns that the frame also has take part in the merge; each
						// keeps its table type.
						mergeColumns.Add(col.Key, ColumnSortMode.NotSorted, false, false, false, null, false, "SQL_VARIANT", col.Value);
					}

					var mergeConfig = new MergeConfiguration(mergeColumns, parameters);
					MergeDatabaseTable(connection, tableRef.FullName, scriptTemplate, mergeConfig);
				}
				else if (append)
				{
					string[] allColumns = columns.Select(col => col.Key).ToArray();
					// Example: target [A, B, C] with frame columns [a, C] gives matching [A, C]
					// and remaining [B]. The insert lists A, C, B and the select reads A, C, null
					// from the frame query.
					string[] matchingColumns = allColumns.Where(col => availableColumns.Contains(col)).Select(col => SupportedSqlDialect.EncodeColumnLabel(col)).ToArray();
					if (matchingColumns.Length == 0)
					{
						// Without a shared column the insert would contain only nulls, so the
						// import stops here instead.
						throw new CalculationException("Data frame being imported and the target data table do not have any columns in common");
					}

					string[] remainingColumns = allColumns.Where(col => !availableColumns.Contains(col)).Select(col => SupportedSqlDialect.EncodeColumnLabel(col)).ToArray();
					string[] columnsOut = matchingColumns.Concat(remainingColumns).ToArray();
					string insertColumnList = string.Join(",", columnsOut);
					string selectColumnList = string.Join(",", matchingColumns.Concat(Enumerable.Repeat("null", remainingColumns.Length)));
					var insertExpr = SupportedSqlDialect.GetModifyingStatementWithCte(scriptTemplate.CommonTableExpressions, $"insert into {tableRef.FullName} ({insertColumnList})",
						$"select {selectColumnList} from ({scriptTemplate.Query}) as sourceSelect");
						
					WrapSqlExceptionHandlingAndThrow(connection, op => op.ExecuteNonQuery(insertExpr));
				}
				else
				{
					// The replace path inserts the query's columns by position, relying on the
					// table having just been rebuilt from the same frame columns.
					var insertExpr = SupportedSqlDialect.GetModifyingStatementWithCte(scriptTemplate.CommonTableExpressions, "insert into " + tableRef.FullName,
						scriptTemplate.Query);
					WrapSqlExceptionHandlingAndThrow(connection, op => op.ExecuteNonQuery(insertExpr));
				}

			}
		}

		///<summary>
		/// This function will query connector for table existence in database schema.
		/// Connector should have default database and default schema defined so existence check may be performed on default level if needed
		/// In case table exists it will return <c>true</c>
		/// </summary>
		/// <returns>
		/// <c>true</c> if table exists, otherwise <c>false</c>.
		/// </returns>
		/// <param name="tableRef">Table reference.</param>
		public bool CheckIfTableExistsInExternalSystem(DataSourceTableReference tableRef)
		{
			// Opens a short operation without a transaction just for this check.
			using var operation = BeginDbOperation(false);
			return CheckIfTableExistsInExternalSystem(tableRef, operation);
		}

		/// <summary>
		/// This function will query connector for table existence in database schema.
		/// Connector should have default database and default schema defined so existence check may be performed on default level if needed
		/// In the case = table exists it will return <c>true</c>
		/// </summary>
		/// <returns>
		/// <c>true</c> if table exists, otherwise <c>false</c>.
		/// </returns>
		/// <param name="tableRef">Table reference.</param>
		/// <param name="operation">An active transaction in target database where the operation is currently being performed</param>
		public virtual bool CheckIfTableExistsInExternalSystem(DataSourceTableReference tableRef, DbOperation operation)
		{
			var tableName = Functions.EscapeString(tableRef.TableName);
			string databaseName = string.IsNullOrWhiteSpace(tableRef.DatabaseName) ? string.Empty : SupportedSqlDialect.EncodeTableName(tableRef.DatabaseName) + ".";
			string schemaFilter = string.IsNullOrWhiteSpace(tableRef.SchemaName) ? string.Empty : "and table_schema = '" + Functions.EscapeString(tableRef.SchemaName) + "'";
			return Convert.ToBoolean(operation.ExecuteScalar(
				$@"
select 1 where exists (select 1
from {databaseName}INFORMATION_SCHEMA.TABLES
where TABLE_NAME = '{tableName}' {schemaFilter});
"));
		}

		public virtual string GetDatabaseTableNamePrefix()
		{
			// Permanent table names are a fixed prefix, then DatabaseId, then an underscore.
			return "qprpa_dt_" + DatabaseId + "_";
		}

		/// <summary>
		/// Returns a name for temporary table to be created into external database.
		/// </summary>
		public virtual string GetNewTemporaryTableName()
		{
			// The "N" format writes the GUID as 32 hex digits without hyphens, so each call yields
			// a new name.
			return $"{"qprpa_dtt_"}{DatabaseId}_{Guid.NewGuid():N}";
		}

		/// <summary>
		/// Delete external data for source tableRef
		/// </summary>
		/// <param name="tableRef"></param>
		public void DeleteExternalData(DataSourceTableReference tableRef)
		{
			// Runs the dialect's drop statement on its own operation.
			using var operation = BeginDbOperation(true);
			operation.ExecuteNonQuery(SupportedSqlDialect.GetTableDropQuery(tableRef));
		}

		/// <summary>
		/// An empty name is rejected before any SQL is built.
		/// </summary>
		public void AddColumn(DbOperation operation, DataSourceTableReference tableRef, string columnName, ColumnDataTypeConfiguration dataType)
		{
			if (string.IsNullOrEmpty(columnName))
			{
				throw UnsupportedOperation.Make("Unable to add a column to a data table with empty name");
			}

			operation.ExecuteNonQuery(GetAddColumnQuery(tableRef, columnName, dataType));
		}

		/// <summary>
		/// Gets the query for adding a column to a data table.
		/// In external SQL database representation, this is the long column name.
		/// </summary>
		protected virtual string GetAddColumnQuery(DataSourceTableReference tableRef, string columnName, ColumnDataTypeConfiguration dataType)
		{
			// Default form: "alter table T add column <label> <type>".
			return $@"alter table {tableRef.FullName} add column {SupportedSqlDialect.EncodeColumnLabel(columnName)} {SupportedSqlDialect.GetColumnTypeAsString(dataType)}";
		}

		/// <summary>
		/// Runs one rename statement per mapping entry. An error is swallowed only when the dialect
		/// classes it as an invalid-object error and the table no longer exists, so renaming on a
		/// dropped table does nothing.
		/// </summary>
		public void RenameColumns(DbOperation operation, DataSourceTableReference tableRef, Dictionary<string, string> namesMapping)
		{
			try
			{
				foreach (var s in GetRenameColumnsQuery(tableRef, namesMapping))
				{
					operation.ExecuteNonQuery(s);
				}
			}
			catch (Exception e)
			{
				// Command will throw an exception if databse schema changed.
				// In this case command fails and schema remains
				// Check if target table exists... 
				if (!SupportedSqlDialect.CheckIfInvalidObjectError(e))
				{
					throw;
				}

				if (CheckIfTableExistsInExternalSystem(tableRef, operation))
				{
					throw;
				}
			}
		}

		protected virtual IEnumerable<string> GetRenameColumnsQuery(DataSourceTableReference tableRef, Dictionary<string, string> namesMapping)
		{
			string tableNameEnc = tableRef.FullName;
			foreach (KeyValuePair<string, string> kvp in namesMapping)
			{
				// The key is the current name and the value the new name.
				yield return $@"alter table {tableNameEnc} rename column {SupportedSqlDialect.EncodeColumnLabel(kvp.Key)} to {SupportedSqlDialect.EncodeColumnLabel(kvp.Value)};";
			}
		}

		/// <summary>
		///  Deletes columns specified in <paramref name="columnNames" /> using given <paramref name="operation" />
		/// </summary>
		/// <param name="operation">connection being used</param>
		/// <param name="tableRef">table reference</param>
		/// <param name="columnNames">name of columns to be deleted</param>
		public void DeleteColumns(DbOperation operation, DataSourceTableReference tableRef, IEnumerable<string> columnNames)
		{
			foreach (var s in GetDeleteColumnsQuery(tableRef, columnNames))
			{
				operation.ExecuteNonQuery(s);
			}
		}

		protected virtual IEnumerable<string> GetDeleteColumnsQuery(DataSourceTableReference tableRef, IEnumerable<string> columnNames)
		{
			foreach (string columnName in columnNames)
			{
				yield return $@"alter table {tableRef.FullName} drop column {SupportedSqlDialect.EncodeColumnLabel(columnName)};";
			}
		}

		/// <summary>
		/// Opens a short operation so the frame can read its result columns through it.
		/// </summary>
		public virtual ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnTypes(SqlDataFrame sdf)
		{
			using var dbConnection = BeginDbOperation(false);
			return sdf.GetColumns(dbConnection);
		}

		/// <summary>
		/// Gets the column data types of the data source table reference 
		/// </summary>
		/// <param name="tableRef">Data table reference</param>
		/// <param name="operation">Active transaction for the target database or null in case there is no active transaction.
		///	If null then new transaction will be created and destroyed when query is complete.
		/// </param>
		public Dictionary<string, ColumnDataTypeConfiguration> GetColumnsForTable(DataSourceTableReference tableRef, DbOperation operation = null)
		{
			// A null operation means a new one is opened here and disposed on return; a using on
			// null disposes nothing, so the caller's operation is left open.
			using var transaction = operation == null ? BeginDbOperation(false) : null;
			if (operation == null)
			{
				operation = transaction;
			}
			try
			{
				return new Dictionary<string, ColumnDataTypeConfiguration>(SupportedSqlDialect.GetColumnDataTypesFromExternalSystem(operation, tableRef), StringComparer.OrdinalIgnoreCase);
			}
			catch
			{
				// An error is swallowed only for references that may lack a database table and
				// whose table does not exist; in that case an empty dictionary is returned.
				if (!tableRef.CanBeAccessedWithoutTableInDataSource || CheckIfTableExistsInExternalSystem(tableRef, operation))
				{
					throw;
				}
			}

			return new Dictionary<string, ColumnDataTypeConfiguration>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The beginTransaction flag is not read by this base implementation; the connection is
		/// opened under a tracing activity and wrapped in a new DbOperation.
		/// </summary>
		public virtual DbOperation BeginDbOperation(bool beginTransaction)
		{
			var connectionString = GetDataSourceConnectionString(true);
			try
			{
				var connection = new OdbcConnection(connectionString);
				connection.ConnectionTimeout = EXTERNAL_SQL_CONNECTION_TIMEOUT;
				using (TracingSources.DatabaseOperationActivitySource.StartActivity(
					$"BeginDbOperation", ActivityKind.Internal))
				{
					connection.Open();
				}
				return new DbOperation(connection);
			}
			catch (ArgumentException)
			{
				// An ArgumentException is checked by parsing the connection string: a string that
				// cannot be parsed gives the invalid-connection-string error, and any other cause
				// is rethrown unchanged.
				try
				{
					new OdbcConnectionStringBuilder(connectionString);
				}
				catch (ArgumentException)
				{
					throw UnsupportedOperation.Make("Connection string is not valid", ExceptionCodes.InvalidConnectionString);
				}

				throw;
			}
		}

		/// <summary>
		/// Database errors are logged at debug level and reported as null rather than thrown, so
		/// callers must treat null as unknown.
		/// </summary>
		public virtual long? GetNumberOfRows(DataSourceTableReference tableRef, DataSourceObjectTypeType dataSourceObjectType)
		{
			try
			{
				using var connection = BeginDbOperation(false);
				return Convert.ToInt64(connection.ExecuteScalar(GetNumberOfRowsSql(tableRef, dataSourceObjectType)));
			}
			catch (DbException tableNotFoundException)
			{
				const ErrorCode errorCode = ErrorCode.Debug;
				var message = $"Unable to retrieve row count for table having id {tableRef.TableId}";
				Log.WriteLogEntryForException(tableNotFoundException, logMessage: message, errorCode: errorCode);
				return null;
			}
		}

		protected virtual string GetNumberOfRowsSql(DataSourceTableReference tableRef, DataSourceObjectTypeType dataSourceObjectType)
		{
			return $@"select count(1) from {tableRef.FullName}";
		}

		/// <summary>
		/// Counts the frame's rows as "&lt;CTEs&gt; select count(1) from (query) as x", with retry
		/// handling; result starts at 0L in case nothing is assigned.
		/// </summary>
		public long GetNumberOfRows(SqlDataFrame sdf)
		{
			using var connection = BeginDbOperation(false);
			var scriptTemplate = sdf.GenerateScriptTemplate();
			var sql = scriptTemplate.CommonTableExpressions + $@" select count(1) from ({scriptTemplate.Query}) as x";
			object result = 0L;
			WrapSqlExceptionHandlingAndThrow(connection, op => result = op.ExecuteScalar(sql));
			return Convert.ToInt64(result);
		}

		/// <summary>
		/// Truncates the table used.
		/// </summary>
		/// <param name="tableRef">Reference to the data source table to be truncated.</param>
		public virtual void TruncateTable(DataSourceTableReference tableRef)
		{
			using var connection = BeginDbOperation(true);
			var query = GetTruncateTableQuery(tableRef);
			connection.ExecuteNonQuery(query);
			connection.Commit();
		}

		protected virtual string GetTruncateTableQuery(DataSourceTableReference tableRef)
		{
			// Default statement is "truncate table if exists <name>"; CreateOrAlterTable also uses
			// it.
			return $@"truncate table if exists {tableRef.FullName}";
		}

		public virtual DataSourceObjectTypeType GetDataSourceObjectType(DataSourceTableReference tableRef)
		{
			return DataSourceObjectTypeType.Table;
		}

		/// <summary>
		/// The statement runs with retry handling and is committed only if it did not throw.
		/// </summary>
		public void ExecuteNonQuerySql(string sql)
		{
			using var operation = BeginDbOperation(true);
			WrapSqlExceptionHandlingAndThrow(operation, op => op.ExecuteNonQuery(sql));
			operation.Commit();
		}

		/// <summary>
		/// Runs a single scalar query with retry handling and commits before returning the value.
		/// </summary>
		public object ExecuteScalarSql(string sql)
		{
			using var operation = BeginDbOperation(false);
			object result = null;
			WrapSqlExceptionHandlingAndThrow(operation, op => result = op.ExecuteScalar(sql));
			operation.Commit();
			return result;
		}

		/// <summary>
		/// The callback runs inside the retry wrapper, so if a subclass handler asks for a retry,
		/// readerAction can run more than once.
		/// </summary>
		public void ReadDataFrameContentUsingDataReader(SqlDataFrame dataFrame, Action<IDataReader> readerAction)
		{
			Log.WriteLogEntry("Opening data reader in " + SupportedSqlDialect.Name);
			var query = dataFrame.GetFullScript();
			using var operation = BeginDbOperation(false);
			WrapSqlExceptionHandlingAndThrow(operation, op =>
			{
				op.ExecuteReader(query, reader =>
				{
					readerAction(reader);
					return true;
				});
			});
		}

		/// <summary>
		/// Used when cleaning up cache to define which objects are from this module
		/// </summary>
		/// <returns></returns>
		public virtual string ResolveDefaultDatabase()
		{
			return null;
		}

		/// <summary>
		/// Used when cleaning up cache to define which objects are from this module
		/// </summary>
		/// <returns></returns>
		public virtual string ResolveDefaultSchema()
		{
			return null;
		}

		/// <summary>
		/// Drops tables whose name matches one of the patters given as parameter.
		/// </summary>
		/// <param name="tableNamePatterns">The "like" patterns to be used when selecting tables to be deleted.</param>
		public void DropMatchingTables(ICollection<string> tableNamePatterns)
		{
			if (tableNamePatterns.Count == 0)
			{
				return;
			}
			using var operation = BeginDbOperation(true);
			var tableNames = GetTableNamesMatchingPatterns(tableNamePatterns, operation).ToList();
			if (tableNames.Count == 0)
			{
				return;
			}
			DropMatchingTables(operation, tableNames);

			foreach (var tn in tableNames)
			{
				CacheTablesInstrumentation.Deleted.Add(1, new CacheTableTags(SupportedSqlDialect.Name, tn));
			}
		}

		/// <summary>
		/// Joins one "drop table if exists" per name with "; " into a single command, then commits;
		/// for [t1, t2] that is two drops in one command.
		/// </summary>
		protected virtual void DropMatchingTables(DbOperation operation, ICollection<string> tableNames)
		{
			if (tableNames.Count == 0)
			{
				return;
			}
			var dropTableSqlStatement = string.Join("; ", tableNames.Select(tn => "drop table if exists " + SupportedSqlDialect.EncodeTableName(tn)));
			operation.ExecuteNonQuery(dropTableSqlStatement);
			operation.Commit();
		}

		/// <summary>
		/// Returns names of tables in the SQL server which match
		/// at least one of the patterns given as parameter.
		/// </summary>
		/// <param name="tableNamePatterns">table name patterns</param>
		/// <param name="operation">optional operation this function is executed in, if it is not given a new transaction is created</param>
		/// <returns>table names</returns>
		public virtual IEnumerable<string> GetTableNamesMatchingPatterns(IEnumerable<string> tableNamePatterns, DbOperation operation = null)
		{
			string tableNameFilters = string.Join(" or ", tableNamePatterns.Select(pattern => "(table_name like '" + Functions.EscapeString(pattern) + "')"));

			IEnumerable<string> ReaderFunc(DbOperation op)
			{
				// The reader callback fills a list completely, so the names are all read before
				// any operation opened below is disposed.
				return op.ExecuteReader(@"select table_name
from INFORMATION_SCHEMA.TABLES
where
  " + tableNameFilters,
					(DbDataReader reader) =>
					{
						List<string> allColumns = new List<string>();
						while (reader.Read())
						{
							allColumns.Add(reader.GetString(0));
						}

						return allColumns;
					});
			}

			// An empty pattern set gives an empty filter string, so no query runs.
			if (string.IsNullOrEmpty(tableNameFilters))
			{
				return Array.Empty<string>();
			}

			if (operation != null)
			{
				return ReaderFunc(operation);
			}
			using var connection = BeginDbOperation(true);
			return ReaderFunc(connection);
		}

		public virtual string GetLastChangeCommitToken(DataSourceTableReference tableRef)
		{
			return null;
		}

		public string GetColumnTypeInDataSource(ColumnDataTypeConfiguration dataType)
		{
			return SupportedSqlDialect.GetColumnTypeAsString(dataType);
		}

		/// <summary>
		/// Holds the columns and options of one merge. Match and copy lists come from JSON-array
		/// parameters; a null copy list means all merge columns.
		/// </summary>
		private class MergeConfiguration
		{
			public readonly SimpleDataTable.ColumnCollection MergeColumns;
			public readonly Dictionary<string, ColumnDataTypeConfiguration> NewColumnTypes;
			public List<string> MatchByColumns;
			public List<string> CopyOnMatchColumns;
			public List<string> CopyIfNotMatchedColumns;
			public bool RemoveIfMatched;
			public bool RemoveIfNotMatched;
			public bool KeepTargetIfNotMatchedBySource;

			public MergeConfiguration(SimpleDataTable dataFrame,
				ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> originalDataTableColumns,
				Dictionary<string, ColumnDataTypeConfiguration> newColumnTypes, IList<string> importedColumns, bool updateColumns,
				IDictionary<string, string> parameters)
			{
				NewColumnTypes = newColumnTypes;
				MergeColumns = GetMergeColumns(dataFrame, originalDataTableColumns, importedColumns, updateColumns);
				Initialize(parameters);
			}

			void Initialize(IDictionary<string, string> parameters)
			{
				MatchByColumns = GetColumnNamesFromParameters(parameters, "MatchByColumns", MergeColumns, true);
				CopyOnMatchColumns = GetColumnNamesFromParameters(parameters, "MergeCopyOnMatch", MergeColumns);
				CopyIfNotMatchedColumns = GetColumnNamesFromParameters(parameters, "MergeCopyIfNotMatchedInTarget", MergeColumns);
				RemoveIfMatched = parameters.GetParameterValueAsBool("MergeRemoveOnMatch");
				RemoveIfNotMatched = parameters.GetParameterValueAsBool("MergeRemoveIfNotMatchedInTarget");
				KeepTargetIfNotMatchedBySource = parameters.GetParameterValueAsBool("MergeKeepIfNotMatchedBySource", true);
				// Copying values and deleting in the same branch cannot both apply, so giving both
				// throws.
				if (CopyOnMatchColumns != null && RemoveIfMatched)
				{
					throw UnsupportedOperation.Make("Unsupported combination of parameters: Values specified for both MergeCopyOnMatch and MergeRemoveOnMatch");
				}
				if (CopyIfNotMatchedColumns != null && RemoveIfNotMatched)
				{
					throw UnsupportedOperation.Make("Unsupported combination of parameters: Values specified for both MergeCopyIfNotMatchedInTarget and MergeRemoveIfNotMatchedInTarget");
				}
			}

			public MergeConfiguration(SimpleDataTable.ColumnCollection mergeColumns, IDictionary<string, string> parameters)
			{
				MergeColumns = mergeColumns;
				Initialize(parameters);
			}

			/// <summary>
			/// With updateColumns all frame columns are merged; otherwise only the imported
			/// columns, each taking its type from the table's column list.
			/// </summary>
			private SimpleDataTable.ColumnCollection GetMergeColumns(SimpleDataTable dataFrame,
				ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> dataTableColumns, IList<string> importedColumns,
				bool updateColumns)
			{
				SimpleDataTable.ColumnCollection mergedColumns;
				if (updateColumns)
				{
					mergedColumns = dataFrame.Columns;
				}
				else
				{
					// This dictionary uses the default, case-sensitive comparer; the imported
					// names come from that same column list, so exact lookups match.
					var columnTypesDict = dataTableColumns.ToDictionary(item => item.Key, item => item.Value);
					mergedColumns = new SimpleDataTable.ColumnCollection();
					foreach (var column in importedColumns)
					{
						mergedColumns.Add(column, ColumnSortMode.NotSorted, false, false, false, null, false, "SQL_VARIANT", columnTypesDict[column]);
					}
				}

				return mergedColumns;
			}

			/// <summary>
			/// A missing or empty parameter gives null, meaning all merge columns, or throws when
			/// mandatory. A JSON "null" gives an empty list, meaning none. An array such as ["Id"]
			/// must name existing merge columns.
			/// </summary>
			private static List<string> GetColumnNamesFromParameters(IDictionary<string, string> parameters,
				string parameterName, SimpleDataTable.ColumnCollection mergeColumns, bool verifyNotEmpty = false)
			{
				var paramValue = parameters.GetParameterValue(parameterName, (string)null);
				if (string.IsNullOrEmpty(paramValue))
				{
					if (verifyNotEmpty)
					{
						throw UnsupportedOperation.Make("Mandatory column configurations missing in '" + parameterName + "'.");
					}
					return null;
				}
				
				List<string> columnNames = JsonConvert.DeserializeObject<List<string>>(paramValue);
				if (columnNames == null)
				{
					if (verifyNotEmpty)
					{
						throw UnsupportedOperation.Make($"Mandatory column configurations missing in '{parameterName}' value: '{paramValue}'.");
					}
					else
					{
						return new List<string>();
					}
				}

				foreach (var column in columnNames)
				{
					// Matching is case-sensitive, and a column whose type configuration is null
					// counts as not existing.
					if (mergeColumns.FirstOrDefault(item => item.Caption == column)?.DataTypeConfiguration == null)
					{
						throw UnsupportedOperation.Make(
							$"'{parameterName}' '{column}' column not exist. Current columns: '" +
							$"{string.Join("', '", mergeColumns.Select(item => item.Caption))}'");
					}
				}

				return columnNames;
			}
		}

		public enum ExternalDbmsType
		{
			Redshift,
			Spark,
			Snowflake,
			SqlServer
		}

		/// <summary>
		/// Returns the name of a secure connection string key; null or empty means that no key
		/// applies and the inline or default string is used.
		/// </summary>
		public interface IDataTableConnectionProvider
		{
			string GetConnectionStringKey(DataSourceTypeType dialect, long? projectId, DataSourceConfiguration configuration);
		}

		/// <summary>
		/// Called by the connection to restore cache tables, force true being used during retries,
		/// and to read the database id used in table names.
		/// </summary>
		public interface IUserContext
		{
			[SuppressMessage("ReSharper", "UnusedMemberInSuper.Global")]
			string DatabaseIdStringForExternalSystems { get; }
			bool TryRestoreCacheTable(DistributedSqlConnection connection, string tableName, bool force);
			object GetSession();
			void SetSessionForChildThread(object session);
			string GetCacheTableNamePrefix(long? modelId = null, string hashValue = null);
		}
	}
}
