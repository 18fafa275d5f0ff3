using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  /// <summary>
  /// A data table (a PA_INTEGRATION_TABLE row): the integration table record together with its
  /// configuration, which tells where its data is and what its columns are.
  /// </summary>
  public class DataTable : IntegrationTable
  {
    public DataTable(IntegrationTable table, string configurationJson)
      : base(null, table.Id, table.ProjectId, table.Name, table.Description, table.Flags, table.CreatedDate, table.CreatedByUserId, table.LastModifiedDate,
        table.LastModifiedByUserId, table.LastImportDate, table.LastImportByUserId, table.Log, table.Columns, table.Imports, table.Rows)
    {
      ConfigurationJson = configurationJson;
    }

    public DataTable(DbIntegrationTable table)
      : base(null, table.Id, table.ProjectId, table.Name, table.Description, table.Flags ?? 0, table.CreatedDate ?? default, table.CreatedById ?? 0,
        table.LastModifiedDate ?? default, table.LastModifiedById ?? 0, table.LastImportDate, table.LastImportById ?? 0, table.Log, null, null, table.NumRows)
    {
      ConfigurationJson = table.Configuration;
      Columns = Configuration?.Columns?.Count ?? 0;
    }

    /// <summary>
    /// The configuration as stored (JSON).
    /// </summary>
    public string ConfigurationJson
    {
      get => _configurationJson;
      private set
      {
        _configurationJson = value;
        Configuration = GetConfigurationFromJson(value);
      }
    }
    private string _configurationJson;

    public DataTableConfiguration Configuration { get; private set; }

    public DataSourceTypeType DataSourceType => Configuration?.Type ?? DataSourceTypeType.Default;

    public long? NumRows => Rows;

    /// <summary>
    /// Whether the data is in the table of this server rather than in an external data source.
    /// </summary>
    public bool IsLocal => DataSourceType == DataSourceTypeType.Table || DataSourceType == DataSourceTypeType.Local;

    /// <summary>
    /// The configured columns and their types; null when the configuration names no columns.
    /// </summary>
    public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> ColumnTypes
      => Configuration?.Columns?.Select(column => new KeyValuePair<string, ColumnDataTypeConfiguration>(column.Name, column.DataType)).ToList();

    public DistributedSqlConnection GetSqlDataSourceConnection(InMemoryCore core) => GetSqlDataSourceConnection(core, Configuration, ProjectId);

    /// <summary>
    /// The roles of the columns named as the roles (CaseId, EventType, TimeStamp) in this table.
    /// </summary>
    public Dictionary<ColumnRole, string> ColumnRoleMappings
      => new[] { ColumnRole.CaseId, ColumnRole.EventType, ColumnRole.TimeStamp }
        .Where(role => ColumnTypes?.Any(column => column.Key.Equals(role.ToString(), StringComparison.OrdinalIgnoreCase)) == true)
        .ToDictionary(role => role, role => ColumnTypes.First(column => column.Key.Equals(role.ToString(), StringComparison.OrdinalIgnoreCase)).Key);

    /// <summary>
    /// A table of this data table's data source: the data table's own table, or the one named.
    /// </summary>
    public DataSourceTableReference GetDataSourceTableReference(InMemoryCore core, string tableNamePrefix, string tableName = null)
      => new DataSourceTableReference { TableId = Id, TableName = tableName ?? tableNamePrefix + Id,
        FullName = GetSqlDataSourceConnection(core).SupportedSqlDialect.EncodeTableName(tableName ?? tableNamePrefix + Id) };

    public DataSourceObjectTypeType GetDataSourceObjectType(InMemoryCore core)
    {
      var connection = GetSqlDataSourceConnection(core);
      return connection.GetDataSourceObjectType(GetDataSourceTableReference(core, connection.GetDatabaseTableNamePrefix()));
    }

    /// <summary>
    /// The rows of the data table: a data frame querying its table, or the rows read.
    /// </summary>
    public object GetDataTableContents(InMemoryCore core, bool asSqlDataFrame)
    {
      var connection = GetSqlDataSourceConnection(core);
      var dataFrame = new Selvano.Utils.Calc.Sql.SqlDataFrame(connection, GetDataSourceTableReference(core, connection.GetDatabaseTableNamePrefix()), ColumnTypes) { ColumnRoleMappings = ColumnRoleMappings };
      return asSqlDataFrame ? dataFrame : connection.Process(dataFrame, null);
    }

    /// <summary>
    /// The columns a filter cache table made of this data table has: the data table's columns.
    /// </summary>
    public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetCacheColumnTypes(InMemoryCore core) => ColumnTypes;

    /// <summary>
    /// A filter cache table made of this data table, in the data table's data source, read with the
    /// given column roles and types.
    /// </summary>
    public Selvano.Utils.Calc.Sql.SqlDataFrame GetCacheTableSqlDataFrame(InMemoryCore core, IDictionary<ColumnRole, string> columnRoleMappings, string cacheTableName, bool isOcelModel,
      ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes, bool forceCacheTableGeneration)
    {
      var connection = GetSqlDataSourceConnection(core);
      return new Selvano.Utils.Calc.Sql.SqlDataFrame(connection, GetDataSourceTableReference(core, connection.GetDatabaseTableNamePrefix(), cacheTableName), columnTypes)
      {
        ColumnRoleMappings = isOcelModel || columnRoleMappings == null ? null : new Dictionary<ColumnRole, string>(columnRoleMappings),
        ForceCacheTableGeneration = forceCacheTableGeneration
      };
    }

    /// <summary>
    /// The connection to where data tables of the configured data source keep their data: the
    /// Snowflake or SQL Server data source, otherwise the tables of this server (the metadata
    /// database's connection of the database provider).
    /// </summary>
    public static DistributedSqlConnection GetSqlDataSourceConnection(InMemoryCore core, DataSourceConfiguration configuration, long? projectId)
    {
      var type = configuration == null || configuration.Type == DataSourceTypeType.Default ? core.DefaultDataSource : configuration.Type;
      switch (type)
      {
        case DataSourceTypeType.Snowflake:
          return new SnowflakeDataConnection(null, null, core.SnowflakeConnectionString, configuration, core, core, projectId);
        case DataSourceTypeType.SqlServer:
          return new SqlServerConnection(core, configuration, core, core, projectId, null);
        default:
          var connection = Common.Properties.Settings.Default.DatabaseConnectionFactory.CreateDistributedConnection(core);
          connection.ProjectId = projectId;
          return connection;
      }
    }

    /// <summary>
    /// Null for an empty configuration.
    /// </summary>
    public static DataTableConfiguration GetConfigurationFromJson(string json)
      => string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<DataTableConfiguration>(json);

    /// <summary>
    /// Saves the project, name, description and configuration given in the values (keys as in the
    /// REST data table object); values not given stay.
    /// </summary>
    public void UpdateDataTable(InMemoryCore core, IDictionary<string, object> values)
    {
      string GetValue(string key) => values.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

      PaContext.OperationWrapper(core, dbContext =>
      {
        var table = dbContext.IntegrationTables.Single(t => t.Id == Id);
        if (GetValue("projectId") is string projectId) table.ProjectId = Convert.ToInt64(projectId, CultureInfo.InvariantCulture);
        if (GetValue("name") is string name) table.Name = name;
        if (values.ContainsKey("description")) table.Description = GetValue("description");
        if (GetValue("configuration") is string configuration && !string.IsNullOrWhiteSpace(configuration)) table.Configuration = configuration;
        table.LastModifiedDate = DateTime.Now;
        table.LastModifiedById = core.SessionManager.CurrentUserId;
        dbContext.SaveChanges();

        ProjectId = table.ProjectId;
        Name = table.Name;
        Description = table.Description;
        ConfigurationJson = table.Configuration;
      }, nameof(UpdateDataTable));
      core.DataTableManager.DropCachedDataTableMetadata(Id, true);
    }

    /// <summary>
    /// Imports all rows of the source data table into this one.
    /// </summary>
    public void CopyFrom(InMemoryCore core, DataTable source)
    {
      if (!Core.SqlCore.IsSqlServerMetadataDatabase)
      {
        var contents = (SimpleDataTable)source.GetDataTableContents(core, false);
        core.DataTableManager.ImportToDataTableWithTableId(Id, contents, null, new Dictionary<string, string> { ["Append"] = false.ToString() }, false);
        return;
      }
      var rows = new Core.Sql.IntegrationTable(core).ReadDataFrame(source.Id);
      core.Integration.ImportRows(ProjectId, Name, rows);
      core.DataTableManager.DropCachedDataTableMetadata(Id, true);
    }

    /// <summary>
    /// Imports the case data rows into this data table as the configuration (Append) says.
    /// </summary>
    public void ImportCaseData(Sql.DataServices.ImportOperationContext importContext, InMemoryCore core, SimpleDataTable table, IDictionary<string, string> configuration)
      => core.DataTableManager.ImportToDataTableWithTableId(Id, table, importContext, configuration, false);
  }
}
