using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Sql.DataServices;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    /// <summary>
    /// The data tables (PA_INTEGRATION_TABLE rows) of the in-memory core: listing, creating and
    /// deleting them, and their metadata kept in memory.
    /// </summary>
    public class DataTableManager
    {
        private readonly InMemoryCore _inMemoryCore;
        private readonly ConcurrentDictionary<long, DataTable> _dataTables = new ConcurrentDictionary<long, DataTable>();

        public DataTableManager(InMemoryCore inMemoryCore)
        {
            _inMemoryCore = inMemoryCore;
        }

        public long? GetTableIdByName(long projectId, string tableName)
        {
            return PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                dbContext.IntegrationTables.AsNoTracking().Where(t => t.ProjectId == projectId && t.Name == tableName).Select(t => (long?)t.Id).FirstOrDefault());
        }

        /// <summary>
        /// The data tables the current user may see: the given ones (the tables of the given
        /// projects with parameter ProjectIdUsed), or all when no ids are given.
        /// </summary>
        public IEnumerable<DataTable> GetDataTables(IEnumerable<long> ids, IDictionary<string, string> parameters = null)
        {
            if (!SqlCore.IsSqlServerMetadataDatabase)
                return GetDataTablesFromMetadataContext(ids, parameters);

            var tables = _inMemoryCore.Integration.GetIntegrationTables(ids, parameters).ToList();
            var tableIds = tables.Select(t => t.Id).ToList();
            var configurations = PaContext.OperationWrapper(_inMemoryCore, dbContext =>
                dbContext.IntegrationTables.AsNoTracking().Where(t => tableIds.Contains(t.Id)).ToDictionary(t => t.Id, t => t.Configuration));
            return tables.Select(t => new DataTable(t, configurations.GetValueOrDefault(t.Id))).ToList();
        }

        /// <summary>
        /// The data tables of <see cref="GetDataTables(IEnumerable{long}, IDictionary{string, string})"/> read from the metadata
        /// database (PA_INTEGRATION_TABLE), with the numbers of rows their data sources hold.
        /// </summary>
        private List<DataTable> GetDataTablesFromMetadataContext(IEnumerable<long> ids, IDictionary<string, string> parameters)
        {
            var idList = ids?.ToList();
            var projectIdUsed = parameters.GetParameterValue("ProjectIdUsed", false, true);
            var tables = PaContext.OperationWrapper(_inMemoryCore, dbContext =>
            {
                var query = dbContext.IntegrationTables.AsNoTracking();
                if (idList != null)
                    query = projectIdUsed ? query.Where(t => idList.Contains(t.ProjectId)) : query.Where(t => idList.Contains(t.Id));
                return query.OrderBy(t => t.Name).ToList();
            });
            return tables.Where(t => _inMemoryCore.SessionManager.UserHasPermissionForProject(new[] { PermissionType.View }, t.ProjectId)).Select(t =>
            {
                var dataTable = new DataTable(t);
                var connection = dataTable.GetSqlDataSourceConnection(_inMemoryCore);
                dataTable.Rows = connection.GetNumberOfRows(dataTable.GetDataSourceTableReference(_inMemoryCore, connection.GetDatabaseTableNamePrefix()), DataSourceObjectTypeType.Table);
                return dataTable;
            }).ToList();
        }

        /// <summary>
        /// The data tables with the given ids as <see cref="GetDataTableById"/> gives them; an unknown one is an error when
        /// <paramref name="throwErrorIfNotFound"/>, otherwise left out.
        /// </summary>
        public IEnumerable<DataTable> GetDataTables(IEnumerable<long> ids, IDictionary<string, string> parameters, bool loadIfNotLoaded, bool checkPermissions, bool throwErrorIfNotFound)
            => ids.Select(id => GetDataTableById(id, parameters, loadIfNotLoaded, checkPermissions)
                    ?? (throwErrorIfNotFound ? throw UnsupportedOperation.Make($"Data table {id} not found.") : null))
                .Where(dataTable => dataTable != null).ToList();

        /// <summary>
        /// With permission check a table that is not there or not visible to the user is an error; without it the
        /// metadata kept in memory is returned, read first when loadIfNotLoaded.
        /// </summary>
        public DataTable GetDataTableById(long id, IDictionary<string, string> parameters = null, bool loadIfNotLoaded = true, bool checkPermissions = true)
        {
            if (checkPermissions)
                return GetDataTables(new[] { id }, parameters).FirstOrDefault() ?? throw UnsupportedOperation.Make($"Data table {id} not found.");

            if (_dataTables.TryGetValue(id, out var dataTable) || !loadIfNotLoaded)
                return dataTable;

            var table = PaContext.OperationWrapper(_inMemoryCore, dbContext => dbContext.IntegrationTables.AsNoTracking().FirstOrDefault(t => t.Id == id));
            return table == null ? null : _dataTables[id] = new DataTable(table);
        }

        /// <summary>
        /// Without a configuration the table is of the default data source with no columns yet;
        /// <paramref name="cacheMetadata"/> keeps its metadata in memory.
        /// </summary>
        public DataTable CreateDataTable(long projectId, string name, string configuration, string description, bool checkPermissions = true, bool cacheMetadata = false)
        {
            if (checkPermissions)
                _inMemoryCore.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.CanEdit }, projectId);
            configuration ??= JsonConvert.SerializeObject(new DataTableConfiguration { Type = _inMemoryCore.DefaultDataSource, Columns = [] });

            var table = PaContext.OperationWrapper(_inMemoryCore, dbContext =>
            {
                var now = DateTime.Now;
                var userId = _inMemoryCore.SessionManager.CurrentUserId;
                var newTable = new DbIntegrationTable
                {
                    ProjectId = projectId,
                    Name = name,
                    Description = description,
                    Configuration = configuration,
                    Flags = 0,
                    CreatedDate = now,
                    CreatedById = userId,
                    LastModifiedDate = now,
                    LastModifiedById = userId
                };
                dbContext.IntegrationTables.Add(newTable);
                dbContext.SaveChanges();
                return newTable;
            });
            return cacheMetadata ? _dataTables[table.Id] = new DataTable(table) : new DataTable(table);
        }

        /// <summary>
        /// Imports the rows into the data table the parameters name (DataTableId, else DataTableName in the project, made
        /// when there is none); returns its id.
        /// </summary>
        public long? Import(long projectId, SimpleDataTable table, ImportOperationContext importContext, IDictionary<string, string> parameters,
            bool importExistingColumnsOnly)
        {
            var tableId = GetSymbolicDataTableId(parameters, ref projectId);
            if (tableId == null)
                return ImportToDataTableWithTableName(projectId, parameters.GetParameterValue("DataTableName", "DataTable", true), importContext, table,
                    parameters, importExistingColumnsOnly);

            ImportToDataTableWithTableId(tableId.Value, table, importContext, parameters, importExistingColumnsOnly);
            return tableId;
        }

        /// <summary>
        /// The data table the parameters name: DataTableId (then projectId becomes its project), else the table named
        /// DataTableName in the project; null when there is none.
        /// </summary>
        public long? GetSymbolicDataTableId(IDictionary<string, string> parameters, ref long projectId)
        {
            var tableId = parameters.GetParameterValue("DataTableId", 0L, true);
            if (tableId == 0)
            {
                var tableName = parameters.GetParameterValue("DataTableName", null, true);
                return tableName == null ? null : GetTableIdByName(projectId, tableName);
            }

            projectId = GetDataTableById(tableId, loadIfNotLoaded: true, checkPermissions: false)?.ProjectId ?? throw UnauthorizedAccess.Make();
            return tableId;
        }

        /// <summary>
        /// Imports the rows into the table named in the project, made when there is none; returns its id.
        /// </summary>
        public long? ImportToDataTableWithTableName(long projectId, string tableName, ImportOperationContext importContext, SimpleDataTable table,
            IDictionary<string, string> parameters, bool importExistingColumnsOnly)
        {
            if (string.IsNullOrEmpty(tableName))
                throw UnsupportedOperation.Make($"Invalid TableName '{tableName ?? "<null>"}' was given as parameter.", "Unsupported operation.");
            _inMemoryCore.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Create }, projectId);

            var tableId = GetTableIdByName(projectId, tableName) ?? CreateDataTable(projectId, tableName, null, null, false).Id;
            ImportToDataTableWithTableId(tableId, table, importContext, parameters, importExistingColumnsOnly);
            return tableId;
        }

        /// <summary>
        /// Imports the rows into the data table through its data source (replacing its rows unless Append, the default),
        /// then saves its columns and the import in its metadata.
        /// </summary>
        public void ImportToDataTableWithTableId(long tableId, SimpleDataTable table, ImportOperationContext importContext,
            IDictionary<string, string> parameters, bool importExistingColumnsOnly)
        {
            var dataTable = GetDataTableById(tableId, loadIfNotLoaded: true, checkPermissions: false) ?? throw UnauthorizedAccess.Make();
            if (!parameters.GetParameterValueAsBool("Append", true))
                _inMemoryCore.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Delete }, dataTable.ProjectId);

            var connection = dataTable.GetSqlDataSourceConnection(_inMemoryCore);
            var tableRef = dataTable.GetDataSourceTableReference(_inMemoryCore, connection.GetDatabaseTableNamePrefix());
            connection.Import(tableRef, table, dataTable.ColumnTypes?.ToList() ?? new List<KeyValuePair<string, ColumnDataTypeConfiguration>>(), importExistingColumnsOnly, parameters);
            var columns = connection.GetColumnsForTable(tableRef);

            PaContext.OperationWrapper(_inMemoryCore, dbContext =>
            {
                var dbTable = dbContext.IntegrationTables.Single(t => t.Id == tableId);
                var configuration = DataTable.GetConfigurationFromJson(dbTable.Configuration) ?? new DataTableConfiguration { Type = _inMemoryCore.DefaultDataSource };
                configuration.Columns = columns.Select(column => new DataTableConfiguration.Column { Name = column.Key, DataType = column.Value }).ToList();
                dbTable.Configuration = JsonConvert.SerializeObject(configuration);
                dbTable.LastImportDate = DateTime.Now;
                dbTable.LastImportById = _inMemoryCore.SessionManager.CurrentUserId;
                dbTable.Log += $"{DateTime.Now} \tUser id: {dbTable.LastImportById} \tSuccessfully imported {table.Rows.Count} rows having {table.Columns.Count} columns.{Environment.NewLine}";
                dbContext.SaveChanges();
            }, nameof(ImportToDataTableWithTableId));
            DropCachedDataTableMetadata(tableId, true);
        }

        /// <summary>
        /// Deletes the data tables, their data in their data sources included, after checking the Delete permission on
        /// their projects.
        /// </summary>
        public void DeleteDataTables(IEnumerable<long> tableIds)
        {
            var dataTables = tableIds.Select(tableId => GetDataTableById(tableId, loadIfNotLoaded: true, checkPermissions: false) ?? throw UnauthorizedAccess.Make()).ToList();
            foreach (var projectId in dataTables.Select(dataTable => dataTable.ProjectId).Distinct())
                _inMemoryCore.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.Delete }, projectId);

            foreach (var dataTable in dataTables)
            {
                var connection = dataTable.GetSqlDataSourceConnection(_inMemoryCore);
                connection.DeleteExternalData(dataTable.GetDataSourceTableReference(_inMemoryCore, connection.GetDatabaseTableNamePrefix()));
            }
            var ids = dataTables.Select(dataTable => dataTable.Id).ToList();
            PaContext.OperationWrapper(_inMemoryCore, dbContext => dbContext.IntegrationTables.Where(t => ids.Contains(t.Id)).ExecuteDelete(), nameof(DeleteDataTables));
            foreach (var id in ids)
                DropCachedDataTableMetadata(id, true);
        }

        /// <summary>
        /// Creates a data table in the project with the columns and foreign keys of the data frame,
        /// and imports its rows into the data source.
        /// </summary>
        public DataTable PersistToDataTable(string dataTableName, SimpleDataTable dataFrame, IDictionary<string, string> parameters, long projectId, DistributedSqlConnection dataSource)
        {
            var configuration = new DataTableConfiguration
            {
                Type = dataSource.SourceConfiguration?.Type ?? _inMemoryCore.DefaultDataSource,
                Columns = dataFrame.ColumnTypes.Select(column => new DataTableConfiguration.Column { Name = column.Key, DataType = column.Value }).ToList(),
                ForeignKeys = dataFrame.ForeignKeys?.ToList()
            };
            var dataTable = CreateDataTable(projectId, dataTableName, JsonConvert.SerializeObject(configuration), null);

            var tableName = dataSource.GetDatabaseTableNamePrefix() + dataTable.Id;
            var tableRef = new DataSourceTableReference { TableId = dataTable.Id, TableName = tableName, FullName = dataSource.SupportedSqlDialect.EncodeTableName(tableName) };
            dataSource.Import(tableRef, dataFrame, new List<KeyValuePair<string, ColumnDataTypeConfiguration>>(), false, parameters);
            DropCachedDataTableMetadata(dataTable.Id, true);
            return dataTable;
        }

        /// <summary>
        /// Writes the rows of the data flow into a new data table of the flow's project (else the
        /// project of the context's model or the ProjectId parameter) in the default data source;
        /// the optional expression gives the parameters of the import.
        /// </summary>
        public DataTable Persist(Calc.Context.BaseContext context, string dataTableName, DataFlow dataFlow, Selvano.Utils.Calc.Domain.LogicalExpression parametersExpression)
        {
            var parameters = parametersExpression == null ? new Dictionary<string, string>() : Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(parametersExpression));
            var projectId = dataFlow.ProjectId ?? context.EventLog?.ModelInformation?.ProjectId ?? Selvano.Utils.Functions.GetParameterValue(parameters, "ProjectId", 0L);
            if (projectId == 0)
                throw UnsupportedOperation.Make($"No project to persist data table '{dataTableName}' in.");
            return PersistToDataTable(dataTableName, dataFlow.Collect(), parameters, projectId, DataTable.GetSqlDataSourceConnection(_inMemoryCore, null, projectId));
        }

        /// <summary>
        /// The data table analysis: the rows of the data table the parameters name (DataTableId,
        /// or DataTableName in ProjectId).
        /// </summary>
        public GenericAnalysis GetDataTableAnalysis(PaContext dbContext, IDictionary<string, string> parameters)
        {
            var settings = new DataTableAnalysisSettings(parameters, _inMemoryCore, false);
            return new DataTableAnalysis(_inMemoryCore, settings) { Contents = ReadDataFrame(settings, false, out _, null, null, null, null, false) };
        }

        /// <summary>
        /// Hands the rows of the data table to the action; false when the parameters name none.
        /// </summary>
        public bool GetDataTableAnalysisWithReaderAction(IDictionary<string, string> parameters, Action<SimpleDataTable> resultHandlingAction)
        {
            var settings = new DataTableAnalysisSettings(parameters, _inMemoryCore, false);
            if (settings.TableId == null)
                return false;
            resultHandlingAction(ReadDataFrame(settings, false, out _, null, null, null, null, false));
            return true;
        }

        /// <summary>
        /// The rows of the data table of the settings as read from its data source, at most
        /// RealMaximumCount of them when that is positive, with the loader's row functions applied
        /// (see SimpleDataTable.ApplyRowFunctions); metadata is the table's configuration.
        /// </summary>
        public SimpleDataTable ReadDataFrame(DataTableAnalysisSettings settings, bool useExpressionBuilder, out string metadata,
            ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes, Func<SimpleDataTable.ColumnCollection, int> getColumns,
            Func<object[], bool> filterRow, Func<object[], long, IDictionary<string, string>, object[]> manipulateRow, bool fromStartupModelLoading)
        {
            var dataTable = settings.TableId == null ? null : GetDataTableById(settings.TableId.Value, loadIfNotLoaded: true, checkPermissions: !fromStartupModelLoading);
            if (dataTable == null)
                throw UnsupportedOperation.Make("Unable to find data table with given parameters", "Unsupported operation.");
            metadata = dataTable.ConfigurationJson;
            var contents = (SimpleDataTable)dataTable.GetDataTableContents(_inMemoryCore, false);
            if (settings.RealMaximumCount > 0 && contents.Rows.Count > settings.RealMaximumCount)
                contents.Rows = contents.Rows.Take(settings.RealMaximumCount).ToList();
            contents.ApplyRowFunctions(filterRow, getColumns, manipulateRow);
            contents.Name = dataTable.Name;
            return contents;
        }

        /// <summary>
        /// Whether results calculated at analysisTime from the data tables of the model are still
        /// valid: none of its events and cases tables was imported into or changed since.
        /// </summary>
        public bool VerifyDataTableCache(ModelViewId ids, DateTime analysisTime)
        {
            var model = ids.ModelId == null ? null : _inMemoryCore.ModelManager.GetModelInformation(ids.ModelId.Value);
            var dataSource = model?.Configuration?.DataSource;
            var tableNames = new[] { dataSource?.Events?.DataTableName, dataSource?.Cases?.DataTableName }.Where(name => name != null).ToList();
            if (!tableNames.Any()) return true;
            return PaContext.OperationWrapper(_inMemoryCore, dbContext => !dbContext.IntegrationTables.AsNoTracking()
                .Any(t => t.ProjectId == model.ProjectId && tableNames.Contains(t.Name) && (t.LastImportDate > analysisTime || t.LastModifiedDate > analysisTime)));
        }

        /// <summary>
        /// Keeps the metadata of all data tables of the project in memory.
        /// </summary>
        public void EnsureProjectDataTablesCached(long projectId)
        {
            var tables = PaContext.OperationWrapper(_inMemoryCore, dbContext => dbContext.IntegrationTables.AsNoTracking().Where(t => t.ProjectId == projectId).ToList());
            foreach (var table in tables)
                _dataTables.TryAdd(table.Id, new DataTable(table));
        }

        /// <summary>
        /// The SQL Server type of a column: from its PA type when known or when no database type is
        /// given, otherwise the database type.
        /// </summary>
        public static string SqlServerGetColumnTypeAsString(ColumnDataTypeConfiguration dataTypeConfiguration, string databaseType)
            => (dataTypeConfiguration?.TypeInPa ?? ColumnDataType.Unknown) != ColumnDataType.Unknown || string.IsNullOrEmpty(databaseType)
                ? SqlServerDialect.GetSqlServerDataTypeForColumnDataType(dataTypeConfiguration)
                : databaseType;

        /// <summary>
        /// Deletes the data tables of a project that is being deleted.
        /// </summary>
        public void DeleteProjectTables(PaContext dbContext, long projectId)
        {
            var tableIds = dbContext.IntegrationTables.AsNoTracking().Where(t => t.ProjectId == projectId).Select(t => t.Id).ToList();
            if (!tableIds.Any()) return;
            if (!SqlCore.IsSqlServerMetadataDatabase)
            {
                DeleteDataTables(tableIds);
                return;
            }
            _inMemoryCore.Integration.DeleteDataTables(tableIds);
            foreach (var tableId in tableIds)
                DropCachedDataTableMetadata(tableId, true);
        }

        /// <summary>
        /// Forgets the metadata of the data table; with dropCachedData also its cached contents.
        /// </summary>
        public void DropCachedDataTableMetadata(long dataTableId, bool dropCachedData)
        {
            _dataTables.TryRemove(dataTableId, out _);
            if (dropCachedData)
                _inMemoryCore.RemoveCachedDataTables(dataTableId);
        }
    }
}
