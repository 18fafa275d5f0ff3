/*
 * Serves REST endpoints for UI elements held in the context's Dashboards set. It can list them per
 * project, fetch one, create, update, delete them singly or in bulk, move elements and projects
 * under another project, and build an element's identifier path. Read endpoints check permissions
 * and query directly. Write endpoints run their body inside Utils.ProcessCoreInterfaceCall(Async),
 * passing the request, the user, a dictionary built from the arguments and an operation name.
 * CreateElement and UpdateElement only stage changes in the context, and each caller saves
 * afterwards. In most endpoints a project id of 0 stands for elements that have no project.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    using System.Globalization;
    using System.Security.Principal;

    /// <summary>
    /// Owns the PaContext handed to its constructor and disposes it together with the controller.
    /// </summary>
    public class UiElementsController : BaseController
    {
        private readonly PaContext db;
        public UiElementsController(PaContext db) => this.db = db;

        /// <summary>
        /// The context is released only on an explicit dispose, before the base controller cleans
        /// up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }

        [ProducesResponseType(typeof(ProjectContents), StatusCodes.Status200OK)]
        [Route("api/uielements/projectcontents/{projectId}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public ProjectContents ProjectContents(long? projectId = null)
        {
            var userId = User.GetUserId();
            var permissions = Utils.Core.GetPermissionsForUser(userId, new[] { projectId.GetValueOrDefault() });
            if (!permissions.TryGetValue(projectId.GetValueOrDefault(), out var projectPermissions) || !projectPermissions.IsSupersetOf(new[] { PermissionType.READ_PROJECT_CONTENTS }))
            {
                throw new ErrorResultException(HttpStatusCode.Unauthorized, "Unauthorized");
            }

            // Both null and 0 select elements whose ProjectId is null. ToList runs the query
            // first, so UiElement construction and the Type, Identifier, Name ordering happen in
            // memory. For example, two elements of the same type with identifiers "b" and "a" come
            // back as "a", then "b".
            var allElements = (projectId.HasValue && projectId.Value != 0
                    ? db.Dashboards.Where(dbElement => dbElement.ProjectId == projectId.Value)
                    : db.Dashboards.Where(dbElement => dbElement.ProjectId == null)).ToList()
                .Select(dbElement => new UiElement(dbElement))
                .OrderBy(item => item.Type)
                .ThenBy(item => item.Identifier)
                .ThenBy(item => item.Name)
                .ToList();

            // The caller's permission set for the project is returned with the elements.
            return new ProjectContents(allElements, projectPermissions);
        }

        [ProcessAnalyzerAuthorize]
        [HttpGet("api/uielements")]
        public IList<UiElement> Get(long? projectId = null, string identifier = null, WorkspaceElementType? type = null, bool includeContents = true)
        {
            IEnumerable<DbDashboard> dbElements;
            // With an identifier, elements are resolved through the identifier path, and the flag
            // tells the lookup whether project 0 was asked for.
            if (!string.IsNullOrEmpty(identifier))
                dbElements = db.GetElementsBehindIdentifierPath(projectId, identifier, projectId == 0);
            else
            {
                // Here null means every project's elements, 0 means only elements without a
                // project, and any other value means that one project. This differs from
                // ProjectContents, where null behaves like 0.
                var _elements =
                    projectId == null ? db.Dashboards :
                    projectId == 0 ? db.Dashboards.Where(dbElement => dbElement.ProjectId == null) :
                    db.Dashboards.Where(dbElement => dbElement.ProjectId == projectId.Value);
                dbElements = _elements;
            }
            // The type filter applies to both branches above.
            if (type != null)
                dbElements = dbElements.Where(element => element.Type == type);

            // Elements the user cannot read are filtered out one by one, so the request does not
            // fail as a whole.
            var ret = Utils
                .GetAccessibleUiElements(User, dbElements, PermissionType.READ_PROJECT_CONTENTS)
                .Select(dbElement => new UiElement(dbElement))
                .OrderBy(item => item.Type)
                .ThenBy(item => item.Identifier)
                .ThenBy(item => item.Name)
                .ToList();
            // UiElement is used as a keyed map here; dropping "subElements" removes the nested
            // contents from each listed element.
            if (!includeContents)
            {
                ret.Each(el =>
                {
                    if (el.ContainsKey("subElements"))
                        el.Remove("subElements");
                });
            }
            return ret;
        }

        [ProducesResponseType(typeof(UiElement), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [HttpGet("api/uielements/{id}")]
        public IActionResult Get(long id)
        {
            // A missing id yields 404 before any permission check, and a found but unreadable
            // element yields 401.
            var dbElement = db.Dashboards.Find(id);
            if (dbElement == null)
            {
                return NotFound();
            }

            if (!dbElement.IsAccessible(User, PermissionType.READ_PROJECT_CONTENTS))
                return Unauthorized();

            return Ok(new UiElement(dbElement));
        }

        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [HttpPut("api/uielements/{id}")]
        public async Task<IActionResult> Put(long id, [FromBody] UiElement element)
        {
            return await Utils.ProcessCoreInterfaceCallAsync<IActionResult>(async p =>
            {
                // Checks run in order: model validation, then the route id must equal the body's
                // id, then UpdateElement. On success the response is 204.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var dbElement = element.ToDbElement();
                if (id != dbElement.Id)
                {
                    return BadRequest();
                }

                // The controller's own result factories are passed in, so UpdateElement can reply
                // without being a controller method. A non-null result means it refused, and
                // nothing is saved.
                var result = UpdateElement(User, dbElement, db, Unauthorized, NotFound, BadRequest);
                if (result != null)
                    return result;

                await db.SaveChangesAsync();
                return StatusCode((int)HttpStatusCode.NoContent);
            }, Request, User, element.CopyTo("element", id.CopyTo("id", new Dictionary<string, string>(), false), false), null, true, "UiElementsController.Put");
        }

        [ProducesResponseType(typeof(UiElement), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [HttpPost("api/uielements")]
        public async Task<IActionResult> Post([FromBody] UiElement element, long? projectId = null)
        {
            return await Utils.ProcessCoreInterfaceCallAsync<IActionResult>(async p =>
            {
                // The body's element is placed in the requested project. Creation is refused with
                // 401 unless the user holds the modification permissions for that project.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var dbElement = element.ToDbElement();
                // CreateElement sets ProjectId again, turning 0 into null.
                dbElement.ProjectId = projectId;

                if (!Utils.HasPermissionForProject(User, projectId, Constants.PermissionsRequiredForUiElementModification))
                    return Unauthorized();
                var result = CreateElement(User, dbElement, db, projectId);
                if (result != null)
                    return result;

                await db.SaveChangesAsync();
                // The element is returned after saving, so the response carries the id the
                // database assigned.
                return Ok(new UiElement(dbElement));
            }, Request, User, element.CopyTo("element", projectId.CopyTo("projectId", new Dictionary<string, string>(), false), false), null, true, "UiElementsController.Post");
        }

        [ProducesResponseType(typeof(UiElement), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [HttpDelete("api/uielements/{id}")]
        public async Task<IActionResult> Delete(long id)
        {
            return await Utils.ProcessCoreInterfaceCallAsync<IActionResult>(async p =>
            {
                // Deleting needs the modification permissions on the element itself. The deleted
                // element is returned as it was.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                var dbElement = db.Dashboards.Find(id);
                if (dbElement == null)
                {
                    return NotFound();
                }

                if (!dbElement.IsAccessible(User, Constants.PermissionsRequiredForUiElementModification))
                    return Unauthorized();

                db.Dashboards.Remove(dbElement);

                await db.SaveChangesAsync();

                return Ok(new UiElement(dbElement));
            }, Request, User, id.CopyTo("id", new Dictionary<string, string>(), false), null, true, "UiElementsController.DeleteOne");
        }


        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [HttpDelete("api/uielements")]
        public IActionResult Delete([FromBody] ICollection<TypedId> idContainers)
        {
            return Utils.ProcessCoreInterfaceCall<IActionResult>(p =>
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // A null body is rejected before the id list is split into project ids and UI
                // element ids.
                if (idContainers == null)
                {
                    return BadRequest();
                }

                TypedId.SplitList(idContainers, out var projectIds, out var uiElementIds);

                // Check that we have all the given objects, and that user has permission to remove it
                DbDashboard[] dbElements = null;
                // Every lookup and permission check finishes before anything is deleted. So one
                // unknown or forbidden id rejects the whole request with nothing removed. For
                // example, asking for three element ids and finding two returns 404.
                if (projectIds.Any())
                {
                    var dbProjects = db.FindAll<DbProject>(projectIds.ToArray());
                    if (dbProjects == null || dbProjects.Length != projectIds.Count)
                        return NotFound();

                    // Each project must pass IsAccessible with both WRITE_PROJECT_CONTENTS and
                    // DELETE_PROJECT supplied.
                    if (dbProjects.Any(dbProject => !dbProject.IsAccessible(User,
                            PermissionType.WRITE_PROJECT_CONTENTS,
                            PermissionType.DELETE_PROJECT)))
                        return Unauthorized();
                }

                if (uiElementIds.Any())
                {
                    dbElements = db.FindAll<DbDashboard>(uiElementIds.ToArray());
                    if (dbElements == null || dbElements.Length != uiElementIds.Count)
                        return NotFound();

                    // The user must be able to modify every requested element. Any one filtered
                    // out makes the counts differ and yields 401.
                    if (Utils.GetAccessibleUiElements(User, dbElements, Constants.PermissionsRequiredForUiElementModification).Count() != uiElementIds.Count)
                        return Unauthorized();
                }

                if (projectIds.Any())
                {
                    projectIds.Each(projectId =>
                    {
                        // Projects are deleted through the core with options written as
                        // invariant-culture "True"/"False" strings: the id is used as a project
                        // id, and DeleteFromDatabase is false.
                        Utils.Core.DeleteProject(ModelViewId.CreateForProject(projectId), new Dictionary<string, string>() { { "ProjectIdUsed", true.ToString(CultureInfo.InvariantCulture) }, { "DeleteFromDatabase", false.ToString(CultureInfo.InvariantCulture) } });
                    });
                }

                if (uiElementIds.Any())
                {
                    // dbElements is set here, because the earlier block that loads it runs under
                    // the same condition.
                    dbElements.Each(dbElement =>
                    {
                        db.Dashboards.Remove(dbElement);
                    });
                    // SaveChanges runs only when elements were removed. Project deletion goes
                    // through the core call above instead.
                    db.SaveChanges();
                }

                return StatusCode((int)HttpStatusCode.NoContent);
            }, Request, User, idContainers.CopyTo("idContainers", new Dictionary<string, string>(), false), null, true, "UiElementsController.Delete");
        }


        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [Route("api/uielements/identifierpath/{id}")]
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IActionResult IdentifierPath(long id, long? projectId = null)
        {
            // The element must exist and be readable, and GetProjectPath must also succeed for the
            // user and the optional project id. Otherwise the reply is 401.
            var dbElement = db.Dashboards.Find(id);
            if (dbElement == null)
            {
                return NotFound();
            }

            if (!dbElement.IsAccessible(User, PermissionType.READ_PROJECT_CONTENTS))
                return Unauthorized();

            string projectPath;
            if (!dbElement.GetProjectPath(User, out projectPath, projectId))
                return Unauthorized();

            // The result is the project path with the element's identifier appended directly, with
            // no separator added here.
            return Ok(projectPath + dbElement.Identifier);
        }

        internal static IActionResult CreateElement(IPrincipal user, DbDashboard dbElement, PaContext db, long? projectId)
        {
            // Creation and modification share one local timestamp and one user id.
            dbElement.CreatedDate = dbElement.LastModifiedDate = DateTime.Now;
            dbElement.CreatedBy = dbElement.LastModifiedBy = user.GetUserId();
            dbElement.ProjectId = projectId == 0 ? null : projectId;

            // The element is only added to the context. The caller must save. The null return
            // means success, matching UpdateElement's convention.
            db.Dashboards.Add(dbElement);
            // The negative id that numbers a new element within its dashboard is temporary: the database gives the id when the element
            // is saved (as it does for id 0).
            if (dbElement.Id < 0)
                db.Entry(dbElement).Property(element => element.Id).IsTemporary = true;

            return null;
        }

        internal static IActionResult UpdateElement(IPrincipal user, DbDashboard dbElement, PaContext db, Func<IActionResult> unauthorized, Func<IActionResult> notFound, Func<IActionResult> badRequest)
        {
            // The stored element is loaded by the incoming id. Checks run in order: 404 when it is
            // absent, 401 without modification permissions, 400 when the type would change.
            var oldElement = db.Dashboards.Find(dbElement.Id);
            if (oldElement == null)
            {
                return notFound.Invoke();
            }

            if (!oldElement.IsAccessible(user, Constants.PermissionsRequiredForUiElementModification))
                return unauthorized.Invoke();

            if (dbElement.Type != oldElement.Type)
            {
                return badRequest.Invoke();
            }

            // Incoming changes are merged into the tracked entity, which then gets new
            // modification stamps.
            oldElement.MergeChangesFrom(dbElement);
            oldElement.LastModifiedDate = DateTime.Now;
            oldElement.LastModifiedBy = user.GetUserId();

            // Setting the state to Modified makes Entity Framework treat every property as
            // changed, so the next save writes the whole row.
            db.Entry(oldElement).State = EntityState.Modified;

            return null;
        }

        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [Route("api/uielements/setproject/{projectId}")]
        [HttpPost]
        public async Task<IActionResult> SetProject(long? projectId, [FromBody] ICollection<TypedId> idContainers)
        {
            return await Utils.ProcessCoreInterfaceCallAsync<IActionResult>(async p =>
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                if (idContainers == null)
                {
                    return BadRequest();
                }

                // The read permission is checked against the target id as given, before 0 is
                // turned into null below.
                if (!Utils.HasPermissionForProject(User, projectId, new[] { PermissionType.READ_PROJECT_CONTENTS }))
                    return Unauthorized();

                TypedId.SplitList(idContainers, out var projectIds, out var uiElementIds);

                // From here on, 0 and null both mean no parent project.
                projectId = projectId == 0 ? null : projectId;

                // Update projects
                if (projectIds.Any())
                {
                    // Check permission to target
                    if (!Utils.CanCreateProjectInGivenContext(User, projectId))
                        return Unauthorized();

                    // Check for cycles:
                    var targetProject = projectId.HasValue ? db.Projects.Find(projectId.Value) : null;
                    // Example: moving project 5 under project 7, where 7's parent is 5. The walk
                    // visits 7, which is not being moved, then 5, which is, so the request returns
                    // 400.
                    HashSet<long> setProjectIds = new HashSet<long>(projectIds);
                    // Walks up from the target through the parent ids to the root; if any
                    // ancestor of the target, or the target itself, is one of the projects being
                    // moved, the move would put a project under its own descendant and is refused
                    // before anything changes.
                    while (targetProject != null)
                    {
                        if (setProjectIds.Contains(targetProject.Id))
                        {
                            return BadRequest($"Changing parent project for project {projectId} to be project {targetProject.Id} would have caused a cycle.");
                        }

                        targetProject = targetProject.ParentId.HasValue ? db.Projects.Find(targetProject.ParentId.Value) : null;
                    }

                    // Every listed project must be writable. Ids are passed as nullable values
                    // with 0 mapped to null, and any shortfall in the count returns 401.
                    var dbProjects = await db.FindAllAsync<DbProject>(projectIds);

                    if (Utils.GetAccessibleObjects(User, dbProjects.ToList(), projectIds.Select(pId => pId == 0 ? null : (long?)pId).ToList(), new[] { PermissionType.WRITE_PROJECT_CONTENTS }).ToList().Count != projectIds.Count)
                        return Unauthorized();

                    // Each moved project gets the normalized target as its parent.
                    dbProjects.Each(dbElement =>
                    {
                        dbElement.ParentId = projectId;
                    });
                }

                if (uiElementIds.Any())
                {
                    var dbElements = await db.FindAllAsync<DbDashboard>(uiElementIds);

                    // Every requested element must exist, the user must be able to modify each
                    // one, and the user must hold the modification permissions in the target
                    // project.
                    if (dbElements == null || dbElements.Length != uiElementIds.Count)
                        return NotFound();

                    // Check uiElement permissions before editing
                    if (Utils.GetAccessibleUiElements(User, dbElements, Constants.PermissionsRequiredForUiElementModification).Count() != uiElementIds.Count
                        || !Utils.HasPermissionForProject(User, projectId, Constants.PermissionsRequiredForUiElementModification))
                        return Unauthorized();

                    dbElements.Each(dbElement =>
                    {
                        dbElement.ProjectId = projectId;
                    });
                }

                // One save commits the project and element moves together. An early return after
                // projects were re-parented skips this save, so this method persists nothing in
                // that case.
                await db.SaveChangesAsync();

                return StatusCode((int)HttpStatusCode.NoContent);
            }, Request, User, projectId.CopyTo("projectId", idContainers.CopyTo("idContainers", new Dictionary<string, string>(), false), false), null, true, "UiElementsController.SetProject");
        }
    }

}
