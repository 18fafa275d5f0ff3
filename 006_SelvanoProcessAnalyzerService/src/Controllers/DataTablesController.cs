using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
  [ApiController]
  [Route("api/[controller]")]
  public class DataTablesController : BaseController
  {
    #region GET

    /// <summary>
    /// Return all the data tables.
    /// </summary>
    /// <param name="projectId">If specified, restrict returned data tables to ones belonging the given project.</param>
    [ProcessAnalyzerAuthorize]
    [HttpGet]
    public IList<Models.DataTable> GetDataTables(long? projectId = null)
    {
      // Both branches exclude logs. Only the branch with a project id restricts the result to that
      // project and excludes deleted projects.
      var serviceDataTables = ProcessCoreInterfaceCall(_ =>
      {
        var dataTables = projectId == null
          ? Core.DataTableManager.GetDataTables(null, new Dictionary<string, string> { { "IncludeLogs", false.ToString() } })
          : Core.DataTableManager.GetDataTables(
            new List<long> { projectId.Value },
            new Dictionary<string, string>
            {
              { "IncludeLogs", false.ToString(CultureInfo.InvariantCulture) },
              { "IncludeDeletedProjects", false.ToString(CultureInfo.InvariantCulture) },
              { "ProjectIdUsed", true.ToString(CultureInfo.InvariantCulture) },
            });

        var serviceDataTables = dataTables
          .Select(serviceDataTable => new Models.DataTable(serviceDataTable))
          .OrderBy(serviceDataTable => serviceDataTable.Name)
          .ToList();

        return serviceDataTables;
      }, Request, null, null, "api/datatables:GetDataTables");

      return serviceDataTables;
    }

    /// <summary>
    /// Return a specific data table.
    /// </summary>
    /// <param name="id">Id of a data table.</param>
    /// <param name="includeLog">Whether to include the data table's log.</param>
    [Route("{id}")]
    [ProcessAnalyzerAuthorize]
    [HttpGet]
    public IActionResult GetDataTable(long id, bool? includeLog = false)
    {
      // A null includeLog counts as false.
      var returnLog = includeLog != null && includeLog.Value;
      var parameters = new Dictionary<string, string> { { "IncludeLogs", returnLog.ToString() } };
      var serviceDataTable = ProcessCoreInterfaceCall(_ => Core.DataTableManager.GetDataTableById(id, parameters), Request, null, null, "api/datatables:GetDataTable");
      return Ok(new Models.DataTable(serviceDataTable, returnLog));
    }

    #endregion

    #region POST

    /// <summary>
    /// Create a new data table and return it.
    /// </summary>
    /// <param name="serviceDataTable">A data table to create.</param>
    [ProcessAnalyzerAuthorize]
    [HttpPost]
    public IActionResult CreateDataTable(Models.DataTable serviceDataTable)
    {
      return ProcessCoreInterfaceCall(_ =>
      {
        // The checks run inside ProcessCoreInterfaceCall, so a rejected request still goes through
        // the same wrapper and call name as a successful one.
        if (!ModelState.IsValid) return BadRequest(ModelState);

        // Any id sent by the client is overwritten; the new table's id comes from CreateDataTable.
        serviceDataTable.Id = -1L;
        const PermissionType permissionType = PermissionType.CanEdit;
        if (!HasPermissionForProject(User, serviceDataTable.ProjectId, [permissionType])) return Forbidden($"You don't have permissions {permissionType} to project {serviceDataTable.ProjectId} (user id: {GetUserId(User)}).");

        const string KeyConfiguration = "configuration";
        // A missing or blank configuration becomes the core's default data source with no columns.
        if (!serviceDataTable.ContainsKey(KeyConfiguration) || string.IsNullOrWhiteSpace(Convert.ToString(serviceDataTable[KeyConfiguration], CultureInfo.InvariantCulture)))
        {
          var dataTableConfiguration = new DataTableConfiguration { Type = Core.DefaultDataSource, Columns = [] };
          serviceDataTable[KeyConfiguration] = JsonConvert.SerializeObject(dataTableConfiguration);
        }

        var configuration = serviceDataTable.GetSafeStringValue(KeyConfiguration);
        var description = serviceDataTable.GetSafeStringValue("description");
        var dataTable = Core.DataTableManager.CreateDataTable(serviceDataTable.ProjectId, serviceDataTable.Name, configuration, description);
        var serviceDataTableCreated = new Models.DataTable(dataTable);

        return Ok(serviceDataTableCreated);
      }, Request, serviceDataTable.CopyTo("serviceDataTable", new Dictionary<string, string>()), null, "api/datatables:CreateDataTable");
    }

    #endregion

    #region PUT

    /// <summary>
    /// Updates the specified data table with request body's data table updated fields.
    /// </summary>
    /// <param name="id">Id of a data table to update.</param>
    /// <param name="serviceDataTable">request body's data table with updated fields</param>
    [Route("{id}")]
    [ProcessAnalyzerAuthorize]
    [HttpPut]
    public IActionResult UpdateDataTable(long id, Models.DataTable serviceDataTable)
    {
      return ProcessCoreInterfaceCall(_ =>
      {
        if (!ModelState.IsValid) return BadRequest(ModelState);
        // The id in the path must match the id in the body, or the request is rejected.
        if (id != serviceDataTable.Id) return BadRequest();

        var dataTable = Core.DataTableManager.GetDataTableById(serviceDataTable.Id);

        const PermissionType permissionType = PermissionType.CanEdit;
        // Edit permission is checked against the table's current project, not the ProjectId in the
        // body.
        if (!GetAccessibleObjects(User, [this], parameters: [dataTable.ProjectId], type: [permissionType]).Any()) return Forbidden($"You don't have permissions {permissionType} to data table {serviceDataTable.Id} (user id: {GetUserId(User)}).");

        // Moving a table needs edit and delete on the source project and edit on the destination.
        // Either project missing gives 404.
        if (serviceDataTable.ProjectId != dataTable.ProjectId)
        {
          // Move from the current project to the destination project. Need additional permissions to both projects.
          var editAndDeletePermissions = (PermissionType[])[PermissionType.CanEdit, PermissionType.CanDelete];
          var editPermissions = (PermissionType[])[PermissionType.CanEdit];
          var project = Core.GetProject(dataTable.ProjectId);
          if (project == null) return NotFound();
          if (!GetAccessibleObjects(User, [this], [project.Id], type: editAndDeletePermissions).Any()) return Forbidden($"You don't have permissions {string.Join(", ", editAndDeletePermissions)} to project {dataTable.ProjectId} (user id: {GetUserId(User)}).");
          project = Core.GetProject(serviceDataTable.ProjectId);
          if (project == null) return NotFound();
          if (!GetAccessibleObjects(User, [this], [project.Id], type: editPermissions).Any()) return Forbidden($"You don't have permissions {string.Join(", ", editPermissions)} to project {serviceDataTable.ProjectId} (user id: {GetUserId(User)}).");
        }

        dataTable.UpdateDataTable(Core, serviceDataTable);
        return StatusCode(204);
      }, Request, serviceDataTable.CopyTo("element", id.CopyTo("id", new Dictionary<string, string>())), null, "api/datatables:UpdateDataTable");
    }

    /// <summary>
    /// Copy the specified data table with the request body's data table data and then return it.
    /// </summary>
    /// <param name="id">Id of a data table to copy.</param>
    /// <param name="serviceDataTable">request body's defines which data table to copy to, and how the data source configuration should be edited for the copied data table.</param>
    [Route("copy/{id}")]
    [ProcessAnalyzerAuthorize]
    [HttpPost]
    public IActionResult CopyDataTable(long id, [FromBody] Models.DataTable serviceDataTable)
    {
      // The session is read on the request thread, so the background copy below can run under the
      // same session.
      var session = Core.SessionManager.CurrentSession;

      return ProcessCoreInterfaceCall(_ =>
      {
        if (!ModelState.IsValid) return BadRequest(ModelState);

        var sourceDataTable = Core.DataTableManager.GetDataTableById(id);

        var sourcePermissionType = PermissionType.CanCopy;
        if (!HasPermissionForProject(User, sourceDataTable.ProjectId, [sourcePermissionType])) return Forbidden($"You don't have permissions {sourcePermissionType} to project {sourceDataTable.ProjectId} (user id: {GetUserId(User)}).");

        serviceDataTable.Id = -1L;
        PermissionType[] permissions = [PermissionType.CanCopy, PermissionType.CanEdit];
        if (!HasPermissionForProject(User, serviceDataTable.ProjectId, permissions)) return Forbidden($"You don't have permissions {string.Join(", ", permissions)} to project {serviceDataTable.ProjectId} (user id: {GetUserId(User)}).");

        const string KeyConfiguration = "configuration";
        // Without a destination configuration, the source's configuration is reused with its
        // foreign keys dropped. A source with no readable configuration gets an empty one.
        if (!serviceDataTable.ContainsKey(KeyConfiguration) || string.IsNullOrWhiteSpace(Convert.ToString(serviceDataTable[KeyConfiguration], CultureInfo.InvariantCulture)))
        {
          var dataSourceConfiguration = Common.Integration.DataTable.GetConfigurationFromJson(sourceDataTable.ConfigurationJson) ?? new DataTableConfiguration();
          dataSourceConfiguration.ForeignKeys = null;
          serviceDataTable[KeyConfiguration] = JsonConvert.SerializeObject(dataSourceConfiguration);
        }
        else
        {
          var destinationConfiguration = Convert.ToString(serviceDataTable[KeyConfiguration], CultureInfo.InvariantCulture);
          if (!string.IsNullOrWhiteSpace(destinationConfiguration))
          {
            var destinationDataSourceConfiguration = JsonConvert.DeserializeObject<DataTableConfiguration>(destinationConfiguration);
            // A Default data source type becomes SqlServer when a SQL Server connection string is
            // configured.
            if (destinationDataSourceConfiguration?.Type == DataSourceTypeType.Default)
              destinationDataSourceConfiguration.Type = string.IsNullOrEmpty(Core.SqlServerConnectionString) ? DataSourceTypeType.Default : DataSourceTypeType.SqlServer;
            serviceDataTable[KeyConfiguration] = JsonConvert.SerializeObject(destinationDataSourceConfiguration);
          }
        }

        var configuration = serviceDataTable.GetSafeStringValue(KeyConfiguration);
        var description = serviceDataTable.GetSafeStringValue("description");
        var dataTable = Core.DataTableManager.CreateDataTable(serviceDataTable.ProjectId, serviceDataTable.Name, configuration, description, false);

        // Null column count is treated as zero. With nothing to copy, the response carries
        // operationId 0 and no background work starts.
        var columnCount = sourceDataTable.Columns ?? 0;
        if (columnCount == 0) return Ok(new { id = dataTable.Id, operationId = 0L });

        var operationId = 0L;
        var additionalData = new { SourceDataTableId = sourceDataTable.Id, TargetDataTableId = dataTable.Id, SourceProjectId = sourceDataTable.ProjectId, TargetProjectId = dataTable.ProjectId };
        // The request thread waits on this event until the background task has created the
        // operation and read its id, so that id can go in the response.
        var mre = new System.Threading.ManualResetEventSlim();
        var task = Task.Run(() =>
        {
          ProgressHelper.Handler = null;
          var client = new Common.CoreClient(session, Core);
          using (var co = new ComplexOperationWrapper(client, null, "Copy datatable", additionalData))
          {
            // Because this thread is a background thread, we need to set the session to the correct one
            Core.SessionManager.CurrentSession = session;
            operationId = co.ProgressHelper.OperationId;
            mre.Set(); // Let the main thread continue
            try
            {
              dataTable.CopyFrom(Core, sourceDataTable);
            }
            catch (Exception exc)
            {
              Log.WriteLogEntryForException(exc, null, null, null, false, nameof(CopyDataTable));
              client.OnException(exc);
              client.CancelOperation();
              throw;
            }
          }
        });
        // Also sets the event when the task ends early, for example if creating the operation
        // throws before Set runs. Without it, mre.Wait would block forever.
        task.ContinueWith(_ => mre.Set(), TaskScheduler.Default);
        mre.Wait();

        // Determine how long should we wait before we will cancel this operation and return a successful result
        var timeoutToAssumeSuccess = dataTable.DataSourceType == DataSourceTypeType.SqlArguments
        // Copying datable from an Sql datatable can be quite slow, as the sql query was (maybe) a dummy.
        // Wait a maximum of 30 seconds
        ? 30000
        // No need to wait, as the copy will probably be quite fast
        : Common.Constants.DatatableCopySyncTimeout;

        // If the copy finishes inside the timeout, operationId is cleared to 0. A nonzero
        // operationId in the response means the copy was still running when the response was sent.
        if (task.Wait(timeoutToAssumeSuccess)) operationId = 0L;

        return Ok(new { id = dataTable.Id, operationId });
      }, Request, serviceDataTable.CopyTo("element", id.CopyTo("id", new Dictionary<string, string>())), null, "api/datatables:CopyDataTable");
    }

    #endregion

    #region DELETE

    /// <summary>
    /// Delete the specified data table.
    /// </summary>
    /// <param name="id">Id of a data table to delete.</param>
    [Route("{id}")]
    [ProcessAnalyzerAuthorize]
    [HttpDelete]
    public IActionResult DeleteDataTable(long id)
    {
      return ProcessCoreInterfaceCall(_ =>
      {
        if (!ModelState.IsValid) return BadRequest(ModelState);

        var dataTable = Core.DataTableManager.GetDataTableById(id);

        const PermissionType permissionType = PermissionType.CanDelete;
        // Delete permission is checked against the project that owns the table.
        if (!GetAccessibleObjects(User, [this], [dataTable.ProjectId], type: [permissionType]).Any()) return Forbidden($"You don't have permissions {permissionType} to data table {id} (user id: {GetUserId(User)}).");

        var ids = new List<long> { dataTable.Id };
        DropDataTables(ids);
        return StatusCode(204);
      }, Request, id.CopyTo("id", new Dictionary<string, string>()), null, "api/datatables:DeleteDataTable");
    }

    public static void DropDataTables(IList<long> ids)
    {
      // An empty id list returns without calling the core.
      if (ids.Count == 0) return;
      Core.DeleteDataTables(ids);
    }

    #endregion
  }
}
