using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// Controller for analysis dashboards built from stored UI elements. One context instance is
    /// shared by every action of a request, so elements created or updated through it are saved
    /// together by a single SaveChangesAsync call.
    /// </summary>
    public class DashboardsController : BaseController
    {
        readonly PaContext db;
        public DashboardsController(PaContext db) => this.db = db;

        //// GET: api/Dashboards/5
        /// <summary>
        ///     Get analysis dashboard by application UI element identifier.
        /// </summary>
        /// <param name="id">Application UI element identifier.</param>
        /// <param name="includeProjectPath">Whether to include the project path in the response.</param>
        /// <returns>Analysis dashboard.</returns>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(Dashboard), StatusCodes.Status200OK)]
        [HttpGet("api/dashboards/{id}")]
        public IActionResult Get(long id, bool includeProjectPath = true)
        {
            // Returns NotFound rather than Unauthorized when the element exists but is not
            // readable, so the response does not reveal whether the identifier exists.
            var element = db.Dashboards.Find(id);
            if (element == null || !element.IsAccessible(User, PermissionType.Read))
                return NotFound();

            var elements = element.GetRelatedElements(db);
            var dashboard = new Dashboard(elements);
            // The element itself may be readable while a related element of the dashboard is not,
            // so the assembled dashboard is checked again.
            if (!dashboard.IsAccessible(User, new[] { PermissionType.Read }))
                return Unauthorized();

            dashboard.AddPermissionsAndProjectPath(db, User, Utils.GetReadableProjectIds(db), includeProjectPath);
            return Ok(dashboard);
        }

        //// GET: api/Dashboards
        /// <summary>
        ///     Get analysis dashboard/s by identifier path.
        /// </summary>
        /// <param name="identifierPath">
        ///     Identifier path of dashboard/s.
        ///     Empty string returns no dashboards.
        /// </param>
        /// <param name="includeProjectPath">Whether to include the project path in the response.</param>
        /// <param name="projectId">Project identifier to return dashboard/s from.</param>
        /// <returns>List of analysis dashboard/s.</returns>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(IList<Dashboard>), StatusCodes.Status200OK)]
        [HttpGet("api/dashboards")]
        public IList<Dashboard> Get(string identifierPath, bool includeProjectPath = true, long? projectId = null)
        {
            var dashboards = new List<Dashboard>();

            // Retrieve the elements matching the specified identifier path.
            IEnumerable<DbDashboard> elements = new List<DbDashboard>();
            // Null or empty path skips the database lookup and yields an empty list. A project id
            // of zero is passed as a separate flag to the path lookup.
            if (!string.IsNullOrEmpty(identifierPath))
                elements = db.GetElementsBehindIdentifierPath(projectId, identifierPath, projectId == (long) 0);

            Utils.GetAccessibleUiElements(User, elements, PermissionType.Read).ToList()
                .Each(el =>
                {
                    var dashboard = new Dashboard(el.GetRelatedElements(db));

                    // Several matching elements can resolve to the same dashboard, so the Contains
                    // check keeps only the first copy. This relies on the equality Dashboard
                    // defines.
                    if (dashboard.IsAccessible(User, new[] { PermissionType.Read }) && !dashboards.Contains(dashboard))
                    {
                        dashboard.AddPermissionsAndProjectPath(db, User, Utils.GetReadableProjectIds(db), includeProjectPath);
                        dashboards.Add(dashboard);
                    }
                });

            return dashboards;
        }

        // PUT api/Dashboards/5
        /// <summary>
        ///     Update first view found in current list of dashboards by application UI element identifier. 
        ///     Updating other types than first view are not supported.
        /// </summary>
        /// <param name="id">Requested dashboard identifier.</param>
        /// <param name="dashboard">Dashboard.</param>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [HttpPut("api/dashboards/{id}")]
        public async Task<IActionResult> Put(long id, [FromBody] Dashboard dashboard)
        {
            return await Utils.ProcessCoreInterfaceCallAsync<IActionResult>(async p =>
            {
                // A dashboard without views is rejected, because the identifier in the URL is
                // matched against its first view.
                if (!ModelState.IsValid || dashboard?.Views == null || !dashboard.Views.Any())
                    return BadRequest(ModelState);

                // Unlike Post, the database context is passed to the permission check here, as the
                // elements being updated already exist.
                if (!dashboard.IsAccessible(User, Constants.PermissionsRequiredForUiElementModification, db))
                    return Unauthorized();

                // Check that the updated element is the same that was identified in the URL path.
                var dbElement = dashboard.DbUiElements.FirstOrDefault(el => el.Type == WorkspaceElementType.View);
                // Only the first view is compared with the URL identifier. Other elements in the
                // body are still created or updated below.
                if (dbElement == null || dbElement.Id != id)
                    return BadRequest();

                // The first failing element stops the loop and is returned before
                // SaveChangesAsync, so earlier pending changes in the context are not saved.
                foreach (var element in dashboard.DbUiElements)
                {
                    // Each element is created into its own project id, not one given in the
                    // request.
                    var result = CreateOrUpdateElement(element, element.ProjectId);
                    if (result != null)
                        return result;
                }

                await db.SaveChangesAsync();
                return StatusCode((int)HttpStatusCode.NoContent);
            }, Request, User, dashboard.CopyTo(nameof(dashboard), id.CopyTo(nameof(id), new Dictionary<string, string>(), false), false),
                null, true, "DashboardsController.Put");
        }

        // POST api/Dashboards
        /// <summary>
        ///     Set dashboards' information to the Process Analyzer.
        ///     This request does not update or delete existing dashboards but new ones will be created.
        /// </summary>
        /// <param name="dashboard">Dashboard.</param>
        /// <param name="projectId">Project identifier to create the dashboard to(overrides all the given project identifiers).</param>
        /// <returns>
        ///     Created dashboard form, i.e. first view name and id with all the id mappings made
        ///     from given ids to created ids. Id mappings are valid only if the given ids were negative.
        ///     If the given ids were positive values, the returned dictionary is empty because
        ///     there's no need to make id mappings, i.e. the created ids equal to given ids.
        /// </returns>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(CreateDashboardResult), StatusCodes.Status200OK)]
        [HttpPost("api/dashboards")]
        public async Task<IActionResult> Post([FromBody] Dashboard dashboard, long? projectId = null)
        {
            return await Utils.ProcessCoreInterfaceCallAsync<IActionResult>(async p =>
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (dashboard?.Views == null || !dashboard.Views.Any())
                    return BadRequest();

                // Both the dashboard's elements and the target project must allow modification.
                // When projectId is given, CreateOrUpdateElement applies it to every newly created
                // element.
                if(!dashboard.IsAccessible(User, Constants.PermissionsRequiredForUiElementModification) || 
                    !Utils.HasPermissionForProject(User, projectId, Constants.PermissionsRequiredForUiElementModification, true))
                    return Unauthorized();

                var result = new CreateDashboardResult();

                // Given ids are recorded in element order before saving, because saving replaces
                // the ids of new elements with generated values.
                var ids = new List<long>();
                foreach (var element in dashboard.DbUiElements)
                {
                    ids.Add(element.Id);

                    var actionResult = CreateOrUpdateElement(element, projectId);
                    if (actionResult != null)
                        return actionResult;

                    // First view is the view the user "sees".
                    if (element.Type == WorkspaceElementType.View && result.Name == null)
                    {
                        result.Name = element.Name;
                        result.Id = element.Id;
                    }
                }

                await db.SaveChangesAsync();

                // Map the given ids to the generated ids (based on the ordering).
                var mappings = result.IdMappings = new IdMapping();
                // Pairs by position. For example, given ids [-1, -2] that are saved as [105, 106]
                // give the mappings -1→105 and -2→106. This requires DbUiElements to keep its
                // order and count across the save.
                for (var x = 0; x < dashboard.DbUiElements.Count; x++)
                    mappings[ids[x]] = dashboard.DbUiElements[x].Id;

                // No need to apply to other identifiers because they
                // are assumed to be actual identifiers anyway (positive values).
                if (result.Id.HasValue)
                    result.Id = mappings[result.Id.Value];

                return Ok(result);
            }, Request, User, dashboard.CopyTo(nameof(dashboard), projectId.CopyTo(nameof(projectId), new Dictionary<string, string>(), false), false),
                null, true, "DashboardsController.Post");
        }

        /// <summary>
        /// Returns null on success, or the error result to return. Elements not yet in the database
        /// are created, and all others are updated.
        /// </summary>
        private IActionResult CreateOrUpdateElement(DbDashboard dbElement, long? projectIdForCreation)
        {
            if (!dbElement.ExistsInDatabase)
            {
                return UiElementsController.CreateElement(User, dbElement, db, projectIdForCreation);
            }

            return UiElementsController.UpdateElement(User, dbElement, db, Unauthorized, NotFound, BadRequest);
        }
    }
}
