/*
 * Serves REST endpoints to list, read, create, update, copy and delete data tables. Each action
 * hands its work to Utils.ProcessCoreInterfaceCall as a lambda, together with the request, a
 * dictionary built from the request values and an operation name, and the lambda's value becomes
 * the response. Inside, the lambda loads tables through Utils.Core.DataTableManager and checks
 * permissions on the owning project, using HasPermissionForProject or GetAccessibleObjects.
 * Creation and copying also need the global DataTableCreate permission, and both fill in an absent
 * or blank "configuration" entry before calling CreateDataTable. Copying creates the target table
 * synchronously, moves the data on a background task tracked as an operation, and returns once
 * that operation exists.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Service.Api.Auth;
using Selvano.ProcessAnalyzer.Service.Api.Models;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    /// <summary>
    /// Operations handling data tables
    /// </summary>
    public class DataTablesController : BaseController
    {
        /// <summary>
        /// Gets all the data tables.
        ///
        /// GET api/datatables
        ///
        /// </summary>
        /// <returns>List of data tables</returns>
        /// <param name="projectId">Id of the project to filter data tables</param>
        [Route("api/datatables")]
        [HttpGet]
        [ProcessAnalyzerAuthorize]
        public IList<DataTable> GetDataTables(long? projectId = null)
        {
            // The list returned by the lambda becomes the response body; it has no
            // project-permission check inside, so only the ProcessAnalyzerAuthorize attribute
            // guards it.
            return Utils.ProcessCoreInterfaceCall<List<DataTable>>((parameters) =>
            {
                IEnumerable<IntegrationTable> dataTables;

                // Without a projectId, null is passed as the project filter and only IncludeLogs
                // is sent; with one, a single-element id array is sent together with flags that
                // exclude deleted projects and mark the id filter as used.
                if (!projectId.HasValue)
                {
                    // bool.ToString gives "False" in any culture, the same text the
                    // invariant-culture calls in the other branch produce.
                    var serviceParameters = new Dictionary<string, string>() { { "IncludeLogs", false.ToString() } };
                    dataTables = Utils.Core.DataTableManager.GetIntegrationTables(null, serviceParameters);
                }
                else
                {
                    var serviceParameters = new Dictionary<string, string>() {
                        { "IncludeLogs", false.ToString(CultureInfo.InvariantCulture) },
                        { "IncludeDeletedProjects", false.ToString(CultureInfo.InvariantCulture) },
                        { "ProjectIdUsed", true.ToString(CultureInfo.InvariantCulture) }
                    };
                    dataTables = Utils.Core.DataTableManager.GetIntegrationTables(new long[] { projectId.Value }, serviceParameters);
                }

                // The integration tables are wrapped in DataTable models and ordered by Name, so
                // the order of the result does not depend on the order the manager returns.
                return dataTables.Select((dataTable) => new DataTable(dataTable)).OrderBy((dataTable) => dataTable.Name).ToList();
            }, Request, null, null, "api/datatables:GetDataTables", false);
        }


        /// <summary>
        /// Gets a specific data table.
        ///
        /// GET api/datatables/{dataTableId}
        ///
        /// </summary>
        /// <param name="id">Data table id</param>
        /// <param name="includeLog">Indicates whether to include log messages</param>
        /// <returns>Data table</returns>
        /// <response code="500">Internal server error</response>
        [Route("api/datatables/{id}")]
        [ResponseType(typeof(DataTable))]
        [HttpGet]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult GetDataTable(long id, bool? includeLog = false)
        {
            // A null includeLog counts as false, so logs are loaded only when the query asks for
            // them explicitly.
            bool log = includeLog != null && includeLog.Value;
            // Built outside the lambda and captured by it; the lambda's own parameter is not read.
            var parameters = new Dictionary<string, string>() { { "IncludeLogs", log.ToString() } };
            return Utils.ProcessCoreInterfaceCall<IHttpActionResult>((p) =>
            {
                // The table is loaded before the permission check because the check needs its
                // ProjectId.
                var dataTable = Utils.Core.DataTableManager.GetDataTableById(id, parameters);

                var requiredPermissions = PermissionType.DataTableRead;
                // Only DataTableRead on the table's project is required to read it.
                if (!Utils.HasPermissionForProject(User, dataTable.ProjectId, new[] { requiredPermissions }, true))
                {
                    return Forbidden(string.Format("You don't have permissions {0} to data table {1} (user id: {2}).", requiredPermissions, id, Utils.GetUserId(User)));
                }

                // The same log flag is passed to the model, so log messages appear only when they
                // were requested and loaded.
                return Ok(new DataTable(dataTable, log));
            }, Request, null, null, "api/datatables:GetDataTable", false);
        }

        /// <summary>
        /// Creates a data table
        /// </summary>
        /// <param name="dataTable">Data table</param>
        [Route("api/datatables")]
        [ResponseType(typeof(DataTable))]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult CreateDataTable(DataTable dataTable)
        {
            // The incoming table is copied into the parameter dictionary under "dataTable" before
            // the lambda runs.
            return Utils.ProcessCoreInterfaceCall((parameters) =>
            {
                // An invalid body returns 400 before any permission lookup or core call.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Any client-supplied id is overwritten; CreateDataTable is not given an id, and
                // the response carries the one assigned on creation.
                dataTable.Id = -1;

                // Both checks must pass: DataTableUpdate on the target project and DataTableCreate
                // as a global permission.
                var requiredPermissions = PermissionType.DataTableUpdate;
                var requiredGlobalPermissions = PermissionType.DataTableCreate;

                if (!Utils.HasPermissionForProject(User, dataTable.ProjectId, new[] { requiredPermissions }, true))
                {
                    return Forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", requiredPermissions, dataTable.ProjectId, Utils.GetUserId(User)));
                }

                if (!Utils.HasGlobalPermission(User, new[] { requiredGlobalPermissions }))
                {
                    return Forbidden(string.Format("You don't have permissions {0} (user id: {1}).", requiredGlobalPermissions, Utils.GetUserId(User)));
                }

                // A missing or whitespace-only configuration is replaced with a Manual
                // configuration whose OriginalTableName is the table name and whose column list is
                // empty, serialized to JSON.
                if (!dataTable.ContainsKey("configuration") || string.IsNullOrWhiteSpace(Convert.ToString(dataTable["configuration"], CultureInfo.InvariantCulture)))
                {
                    var configuration = new DataTableConfiguration
                    {
                        Type = DataSourceTypeType.Manual,
                        OriginalTableName = dataTable.Name,
                        Columns = new List<DataTableConfiguration.Column>()
                    };
                    dataTable["configuration"] = JsonConvert.SerializeObject(configuration);
                }

                // From this point "configuration" is always present, either as sent by the client
                // or as the default set above.
                string configurationString = dataTable.GetSafeStringValue("configuration");
                string description = dataTable.GetSafeStringValue("description");
                var createdDataTable = Utils.Core.DataTableManager.CreateDataTable(dataTable.ProjectId, dataTable.Name, configurationString, description);

                // The model is built from the created table, so the client receives the id and
                // values the manager assigned.
                return Ok(new Models.DataTable(createdDataTable));
            }, this.Request, dataTable.CopyTo("dataTable", new Dictionary<string, string>(), false), null, "api/datatables:CreateDataTable", false);
        }

        /// <summary>
        /// Updates a data table.
        ///
        /// PUT api/datatables/{id}
        /// 
        /// </summary>
        /// <param name="dataTable">dataTable</param>
        /// <param name="id">Data table identifier</param>
        /// <response code="500">Internal server error</response>
        [Route("api/datatables/{id}")]
        [ResponseType(typeof(void))]
        [HttpPut]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult UpdateDataTable(long id, DataTable dataTable)
        {
            return Utils.ProcessCoreInterfaceCall((p) =>
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // A route id that differs from the body id returns 400 before anything is loaded.
                if (id != dataTable.Id)
                {
                    return BadRequest();
                }

                // Permission checks use the stored table's ProjectId rather than the one in the
                // body, so they apply to the project the table belongs to now.
                var currentDataTable = Utils.Core.DataTableManager.GetDataTableById(dataTable.Id, null);

                var requiredPermissions = PermissionType.DataTableUpdate;

                // Access counts as granted when GetAccessibleObjects returns at least one entry
                // for the stored project with DataTableUpdate.
                if (!Utils.GetAccessibleObjects(User, new[] { this }, new List<long?> { currentDataTable.ProjectId }, new[] { requiredPermissions }).Any())
                {
                    return Forbidden(string.Format("You don't have permissions {0} to data table {1} (user id: {2}).", requiredPermissions, dataTable.Id, Utils.GetUserId(User)));
                }

                // Moving a table to another project needs Update and Delete on the old project and
                // Create and Update on the new one; if either project cannot be found, the result
                // is 404.
                if (dataTable.ProjectId != currentDataTable.ProjectId)
                {
                    var currentProjectRequiredPermissions = new[] {PermissionType.DataTableUpdate, PermissionType.DataTableDelete};
                    var newProjectRequiredPermissions = new[] { PermissionType.DataTableCreate, PermissionType.DataTableUpdate };
                    var currentProject = Utils.Core.GetProject(currentDataTable.ProjectId);
                    if (currentProject == null)
                        return NotFound();

                    if (!Utils.GetAccessibleObjects(User, new[] { this }, new long?[] { currentProject.Id }, currentProjectRequiredPermissions).Any())
                    {
                        // string.Join lists the permission names separated by commas, e.g.
                        // "DataTableUpdate, DataTableDelete".
                        return Forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", string.Join(", ",currentProjectRequiredPermissions), currentDataTable.ProjectId, Utils.GetUserId(User)));
                    }

                    var newProject = Utils.Core.GetProject(dataTable.ProjectId);
                    if (newProject == null)
                        return NotFound();

                    if (!Utils.GetAccessibleObjects(User, new[] { this }, new long?[] { newProject.Id }, newProjectRequiredPermissions).Any())
                    {
                        return Forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", string.Join(", ", newProjectRequiredPermissions), dataTable.ProjectId, Utils.GetUserId(User)));
                    }
                }

                // The stored table object applies the changes from the request model, and success
                // returns 204 with no body.
                currentDataTable.UpdateDataTable(Utils.Core, dataTable);
                return StatusCode(HttpStatusCode.NoContent); 
            }, Request, dataTable.CopyTo("element", id.CopyTo("id", new Dictionary<string, string>(), false), false), null, "api/datatables:UpdateDataTable", false);
        }


        /// <summary>
        /// Creates a copy of a data table with the new dataTable attributes
        ///
        /// POST api/datatables/copy/{dataTableId}
        ///
        /// </summary>
        /// <param name="dataTable">Data table</param>
        /// <param name="id">Id of the data table copied</param>
        /// <response code="200">DataTable copied</response>
        /// <response code="400">Bad request</response>
        /// <response code="403">Forbidden</response>
        [Route("api/datatables/copy/{id}")]
        [ResponseType(typeof(void))]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult CopyDataTable(long id, DataTable dataTable)
        {
            // The session is captured on the request thread so the background task below can reuse
            // it on its own thread.
            var session = Utils.Core.SessionManager.CurrentSession;
            return Utils.ProcessCoreInterfaceCall<IHttpActionResult>((parameters) =>
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The source table is loaded first; only DataTableRead on its project is required.
                var sourceDataTable = Utils.Core.DataTableManager.GetDataTableById(id, null);

                var requiredSourceDataTablePermissions = PermissionType.DataTableRead;
                if (!Utils.HasPermissionForProject(User, sourceDataTable.ProjectId, new[] { requiredSourceDataTablePermissions }, true))
                {
                    return Forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", requiredSourceDataTablePermissions, sourceDataTable.ProjectId, Utils.GetUserId(User)));
                }

                // As in CreateDataTable, the client id is discarded and the new table gets its
                // own.
                dataTable.Id = -1;

                // The target project needs both Read and Update, and the user also needs global
                // DataTableCreate.
                var requiredPermissions = new[] {PermissionType.DataTableRead, PermissionType.DataTableUpdate};
                var requiredGlobalPermissions = PermissionType.DataTableCreate;

                if (!Utils.HasPermissionForProject(User, dataTable.ProjectId, requiredPermissions, true))
                {
                    return Forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", String.Join(", ",requiredPermissions), dataTable.ProjectId, Utils.GetUserId(User)));
                }

                if (!Utils.HasGlobalPermission(User, new[] { requiredGlobalPermissions }))
                {
                    return Forbidden(string.Format("You don't have permissions {0} (user id: {1}).", requiredGlobalPermissions, Utils.GetUserId(User)));
                }

                // Without a configuration in the body, the source table's configuration is
                // serialized, so the copy inherits its setup.
                if (!dataTable.ContainsKey("configuration") || string.IsNullOrWhiteSpace(Convert.ToString(dataTable["configuration"], CultureInfo.InvariantCulture)))
                {
                    dataTable["configuration"] = JsonConvert.SerializeObject(sourceDataTable.Configuration);
                }

                string configurationString = dataTable.GetSafeStringValue("configuration");
                string description = dataTable.GetSafeStringValue("description");
                // The target table is created synchronously, so its id is known before the data
                // copy starts.
                var createdDataTable = Utils.Core.DataTableManager.CreateDataTable(dataTable.ProjectId, dataTable.Name, configurationString, description);
                // The client wraps the captured session and core; the operation wrapper uses it,
                // and so does the error handling below.
                Common.CoreClient client = new Common.CoreClient(session, Utils.Core);

                // Written by the background task and read after the wait; it stays 0 if the
                // operation is never created.
                long operationId = 0;
                var additionalData = $"Source dataTableID:{sourceDataTable.Id} target dataTableID:{createdDataTable.Id}. Source projectID:{sourceDataTable.ProjectId} target projectID:{createdDataTable.ProjectId}";
                System.Threading.ManualResetEvent operationCreated = new System.Threading.ManualResetEvent(false);
                // The data copy runs on a thread-pool task, so the request does not wait for the
                // copy to finish.
                var task = System.Threading.Tasks.Task.Run(() =>
                {
                    ProgressHelper.Handler = null;
                    using (var operation = new ComplexOperationWrapper(session, client, null, "Copy datatable", additionalData, 0, false, true))
                    {
                        // The captured session is made current on the worker thread after the
                        // operation wrapper is created.
                        Utils.Core.SessionManager.CurrentSession = session;
                        operationId = operation.ProgressHelper.OperationId;
                        // Signalled immediately after the operation id is stored, which lets the
                        // request thread read operationId and respond.
                        operationCreated.Set();
                        try
                        {
                            // Copies the source table's data into the new table inside the
                            // operation's using scope.
                            createdDataTable.CopyFrom(Utils.Core, sourceDataTable);
                        }
                        catch (Exception ex)
                        {
                            // On failure the client records the exception and cancels the
                            // operation, then the exception is rethrown so the task ends faulted.
                            client.OnException(ex);
                            client.CancelOperation();
                            throw;
                        }
                    }
                });

                // The request waits only until the operation exists, not until the copy completes.
                // If the wrapper constructor throws, Set is never reached, so the wait also ends when
                // the task finishes and its exception is then rethrown here.
                System.Threading.WaitHandle.WaitAny(new System.Threading.WaitHandle[] { operationCreated, ((IAsyncResult)task).AsyncWaitHandle });
                // WaitOne(0) tests the event without blocking; if it is unset, the task finished
                // first, and GetResult rethrows its original exception rather than an
                // AggregateException.
                if (!operationCreated.WaitOne(0))
                {
                    task.GetAwaiter().GetResult();
                }
                // Returns the new table id and the operation id, e.g. { DataTableId = 42,
                // OperationId = 7 }, so the caller can follow the copy that is still running.
                return Ok(new { DataTableId= createdDataTable.Id, OperationId = operationId });
            }, this.Request, dataTable.CopyTo("element", id.CopyTo("id", new Dictionary<string, string>(), false), false), null, "api/datatables:CopyDataTable", false);
        }

        /// <summary>
        /// Deletes a data table.
        ///
        /// DELETE api/datatables/{id}
        ///
        /// </summary>
        /// <param name="id">Id of the data table</param>
        /// <response code="200">Data table deleted.</response>
        /// <response code="400">Bad request</response>
        /// <response code="403">Forbidden</response>
        [Route("api/datatables/{id}")]
        [ResponseType(typeof(void))]
        [HttpDelete]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult DeleteDataTable(long id)
        {
            return Utils.ProcessCoreInterfaceCall<IHttpActionResult>((parameters) =>
            {
                // The action has no body, so ModelState only reflects how the route id was bound.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The table is loaded to find its project; DataTableDelete on that project is the
                // only permission required.
                var currentDataTable = Utils.Core.DataTableManager.GetDataTableById(id, null);
                var requiredProjectPermissions = PermissionType.DataTableDelete;
                if (!Utils.GetAccessibleObjects(User, new[] { this }, new List<long?> { currentDataTable.ProjectId }, new[] { requiredProjectPermissions }).Any())
                {
                    return Forbidden(string.Format("You don't have permissions {0} to data table {1} (user id: {2}).", requiredProjectPermissions, id, Utils.GetUserId(User)));
                }

                // Deletion goes through the shared static helper with a one-element list.
                DataTablesController.DropDataTables(new List<long> { currentDataTable.Id });

                return StatusCode(HttpStatusCode.NoContent);
            }, Request, id.CopyTo("id", new Dictionary<string, string>(), false), null, "api/datatables:DeleteDataTable", false);
        }

        /// <summary>
        /// Deletes one or more data table(s).
        /// </summary>
        /// <param name="ids">DataTable identifiers</param>
        public static void DropDataTables(IList<long> ids)
        {
            // An empty list returns at once and the core is never called; a null list throws when
            // Count is read.
            if (ids.Count == 0)
            {
                return;
            }

            // All ids are passed in one DeleteDataTables call.
            Utils.Core.DeleteDataTables(ids, null);
        }
    }
}
