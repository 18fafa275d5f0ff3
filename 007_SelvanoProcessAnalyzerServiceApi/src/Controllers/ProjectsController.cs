using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Project = Selvano.ProcessAnalyzer.Service.Models.Project;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
	/// <summary>
	/// For projects
	/// </summary>
	public class ProjectsController : BaseController
	{
		/// <summary>
		/// For Entity Framework database access
		/// </summary>
		private PaContext db;
		public ProjectsController(PaContext db) => this.db = db;

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The context is owned by this controller and is disposed with it.
				db.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Get all projects. Filters projects based on permissions.
		/// </summary>
		/// <returns>All projects that user has access to</returns>
		[ProcessAnalyzerAuthorize]
		[HttpGet("api/projects")]
		public IList<Models.Project> Get()
		{
			return Utils.ProcessCoreInterfaceCall(parameters =>
			{
				var dbProjects = GetAccessibleProjects(db.Projects, new[] { PermissionType.Read });
				// The ids include every descendant, so one permission query covers the nested
				// projects returned in the tree.
				var allProjectIds = dbProjects.SelectMany(RecurseGetProjectIds).ToList();
				var allProjectPermissions = Utils.GetProjectPermissionsForUser(User, allProjectIds);

				var projects = dbProjects.Select(dbProject =>
				{
					var project = new Project(dbProject);
					project.SetPermissions(User, allProjectPermissions);
					return project;
				}).ToList();

				return projects;
			}, Request, User, new Dictionary<string, string>(), null, true, "ProjectsController.GetAll");
		}

		/// <summary>
		/// Get one specific project
		/// </summary>
		/// <param name="id">Project id</param>
		/// <returns>Project</returns>
		[ProducesResponseType(typeof(Project), StatusCodes.Status200OK)]
		[ProcessAnalyzerAuthorize]
		[HttpGet("api/projects/{id}")]
		public IActionResult Get(long id)
		{
			return Utils.ProcessCoreInterfaceCall(parameters =>
			{
				var dbProject = db.Projects.Find(id);
				// Null means missing, deleted or not readable; all three answer Unauthorized, so
				// the response does not reveal whether the id exists.
				if (GetAccessibleProjects(dbProject, new[] { PermissionType.Read }) == null) {
					return Unauthorized();
				}

				var project = new Project(dbProject);
				var allProjectIds = RecurseGetProjectIds(dbProject);
				var allProjectPermissions = Utils.GetProjectPermissionsForUser(User, allProjectIds);

				project.SetPermissions(User, allProjectPermissions);

				return Ok(project);
			}, Request, User, id.CopyTo(nameof(id), new Dictionary<string, string>()), null, true, "ProjectsController.Get");
		}

		/// <summary>
		/// Update project
		/// </summary>
		/// <param name="id">Project id</param>
		/// <param name="project">Project</param>
		/// <param name="projectId">Parent project id (optional, but if it is not null, then it will be checked for edit rights)</param>
		[ProducesResponseType(typeof(Project), StatusCodes.Status200OK)]
		[ProcessAnalyzerAuthorize]
		[HttpPut("api/projects/{id}")]
		public IActionResult Put(long id, [FromBody] Project project, long? projectId = null)
		{
			return Utils.ProcessCoreInterfaceCall(parameters =>
			{
				if (!ModelState.IsValid) {
					return BadRequest(ModelState);
				}

				var dbProjectOld = db.Projects.Find(id);
				if (dbProjectOld == null) {
					return NotFound();
				}

				var dbProjectNew = project.ToDbProject();
				// The id in the body must match the route id; otherwise the write check below
				// would apply to a different project.
				if (id != dbProjectNew.Id) {
					return BadRequest();
				}

				if (GetAccessibleProjects(dbProjectNew, new[] { PermissionType.Write }) == null) {
					return Unauthorized();
				}

				// if parentId is null, then do not update parent flag because we don't know its value
				// and check if parentId has changed
				if (projectId != null) {
					// if ParentId is zero, then set it to null
					dbProjectNew.ParentId = projectId = projectId == 0 ? null : projectId;
					// Create rights in the target are checked only when the parent actually
					// changes. Resending the current parent needs no extra permission.
					if (dbProjectNew.ParentId != dbProjectOld.ParentId) {
						// user must be allowed to create projects in the new parent
						if ((projectId == null && !Utils.HasGlobalPermission(User, new[] { PermissionType.CreateEdit })) ||
							(projectId != null && !Utils.HasPermissionForProject(User, projectId, new[] { PermissionType.CreateEdit }, true))) {
							return Unauthorized();
						}
						// move project
						dbProjectOld.ParentId = dbProjectNew.ParentId;
					}
				}
				// Only the name, the description and the modification fields are copied from the
				// request; any other values in the body are ignored.
				dbProjectOld.Name = dbProjectNew.Name;
				dbProjectOld.Description = dbProjectNew.Description;
				dbProjectOld.LastModifiedDate = DateTime.Now;
				dbProjectOld.LastModifiedBy = Utils.GetUserId(User);

				var coreProject = dbProjectOld.ToCoreProject();
				// The change is saved through the core service, not through this context, which
				// never calls SaveChanges.
				Utils.Core.SetProject(coreProject);

				// The response is built from the updated entity, so it shows the stored parent
				// rather than the request body.
				return Ok(new Project(dbProjectOld));
			}, Request, User, project.CopyTo(nameof(project), id.CopyTo(nameof(id), new Dictionary<string, string>())), null, true, "ProjectsController.Put");
		}

		/// <summary>
		/// Create project
		/// </summary>
		/// <param name="project">project</param>
		/// <param name="projectId">(optional) Project id, the project is created inside project if set. If null, creates root project.</param>
		/// <returns>Created project</returns>
		[ProducesResponseType(typeof(Project), StatusCodes.Status200OK)]
		[ProcessAnalyzerAuthorize]
		[HttpPost("api/projects")]
		public IActionResult Post([FromBody] Project project, long? projectId = null)
		{
			return Utils.ProcessCoreInterfaceCall(parameters =>
			{
				if (!ModelState.IsValid) {
					return BadRequest(ModelState);
				}
				// A null projectId means a root project.
				if (!Utils.CanCreateProjectInGivenContext(User, projectId)) {
					return Unauthorized();
				}

				var dbProject = project.ToDbProject();
				// if ParentId is zero, then set it to null
				dbProject.ParentId = projectId == 0 ? null : projectId;

				// The core assigns the id when saving, so the id must be copied back after this
				// call.
				var coreProject = dbProject.ToCoreProject();
				Utils.Core.SetProject(coreProject);

				// set id returned from core
				dbProject.Id = coreProject.Id;
				// The dates and users are set only on the returned object, after the save, so they
				// are not part of what the core stored.
				dbProject.CreatedDate = dbProject.LastModifiedDate = DateTime.Now;
				dbProject.CreatedBy = dbProject.LastModifiedBy = Utils.GetUserId(User);

				return Ok(new Project(dbProject));
			}, Request, User, project.CopyTo(nameof(project), projectId.CopyTo(nameof(projectId), new Dictionary<string, string>())), null, true, "ProjectsController.Post");
		}

		/// <summary>
		/// Delete project
		/// </summary>
		/// <param name="id">Project id</param>
		/// <returns>Deleted project</returns>
		[ProducesResponseType(typeof(Project), StatusCodes.Status200OK)]
		[ProcessAnalyzerAuthorize]
		[HttpDelete("api/projects/{id}")]
		public IActionResult Delete(long id)
		{
			return Utils.ProcessCoreInterfaceCall(parameters =>
			{
				// Id 0 is rejected because 0 is used elsewhere in this controller to mean no
				// parent.
				if (!ModelState.IsValid || id == 0) {
					return BadRequest(ModelState);
				}

				var dbProject = db.Projects.Find(id);
				// The project must be accessible with Write and Delete as the requested permission
				// types.
				dbProject = GetAccessibleProjects(dbProject, new[] { PermissionType.Write, PermissionType.Delete });
				if (dbProject == null) {
					return Unauthorized();
				}

				var parameters2 = new Dictionary<string, string>();
				// Tells the core to treat the id as a database id.
				GenericModel.SetIdTypeToParameters(GenericModel.IdType.DatabaseId, parameters2);
				Utils.Core.DeleteProject(ModelViewId.CreateForProject(id), parameters2);

				return Ok(new Project(dbProject));
			}, Request, User, id.CopyTo(nameof(id), new Dictionary<string, string>()), null, true, "ProjectsController.Delete");
		}

		/// <summary>
		/// Get all projects from db (optionally give list of ids to not recurse in (already checked))
		/// </summary>
		/// <param name="projects">DbProjects</param>
		/// <param name="permissionTypes">What permissions are needed</param>
		/// <param name="visited">Visited project ids</param>
		/// <param name="projectIdsWithPermissions">Project ids with permission</param>
		/// <param name="allProjectIds">All project ids in tree</param>
		/// <returns>Projects</returns>
		private IList<DbProject> RecurseGetAccessible(
			ICollection<DbProject> projects,
			ICollection<PermissionType> permissionTypes,
			HashSet<long> visited = null,
			HashSet<long> projectIdsWithPermissions = null,
			List<long> allProjectIds = null)
		{
			// filter out already deleted projects
			projects = projects.Where(project => project.Flags == null || ((int)project.Flags & 1) == 0).ToList();

			// Permissions are looked up once, on the outermost call. Recursive calls pass the same
			// set and skip this block, so there is one permission query per request instead of one
			// per level.
			if (projectIdsWithPermissions == null) {
				// The ids cover the given projects plus all their descendants, so the single
				// lookup already answers for every child the recursion will reach.
				allProjectIds = allProjectIds ?? projects.SelectMany(dbProject => dbProject.GetAllChildProjectIds(Utils.Core)).ToList();
				allProjectIds.AddRange(projects.Select(item => item.Id));
				projectIdsWithPermissions = new HashSet<long>(Utils.GetAccessibleObjects(User, allProjectIds, allProjectIds.Cast<long?>().ToList(), permissionTypes));
			}

			// A project without permission is dropped together with its whole subtree, even if
			// some descendants would be accessible on their own.
			var projectsFiltered = projects.Where(project => projectIdsWithPermissions.Contains(project.Id)).ToList();
			if (projectsFiltered.Any()) {
				visited = visited ?? new HashSet<long>();
				foreach (var project in projectsFiltered) {
					// A project reachable along more than one path is expanded only once; later
					// occurrences stay in the list but are not recursed into again.
					if (visited.Contains(project.Id)) {
						continue;
					}
					visited.Add(project.Id);
					if (project.ChildProjects != null && project.ChildProjects.Any()) {
						// Replaces the entity's child collection with only the accessible
						// children, so callers see a pruned tree. Later reads of ChildProjects on
						// the same entity see the filtered list.
						project.ChildProjects = RecurseGetAccessible(project.ChildProjects, permissionTypes, visited, projectIdsWithPermissions);
					}
				}
			}
			return projectsFiltered;
		}

		/// <summary>
		/// Filter accessible projects (and child projects).
		/// Note that this variant will not read possibly incomplete child projects from the database.
		/// Instead, it relies that the given projects are complete (that is, all of its child projects
		/// with all their child projects are given as well).
		/// </summary>
		/// <param name="from"></param>
		/// <param name="permissionTypes"></param>
		/// <returns>Projects</returns>
		private ICollection<DbProject> GetAccessibleProjects(IQueryable<DbProject> from, ICollection<PermissionType> permissionTypes)
		{
			// Only root projects start the walk. Descendants are reached through ChildProjects, so
			// a non-root project appears nested under its parent rather than at top level. The
			// given projects are loaded first: the context fills ChildProjects of the rows it holds.
			from.Load();
			var fromAtRoot = from.Where(project => project.ParentId == null);
			// All ids in the source are passed in, so children are not collected again from the
			// navigation properties.
			return RecurseGetAccessible(fromAtRoot.ToList(), permissionTypes, null, null, from.Select(project => project.Id).ToList());
		}

		/// <summary>
		/// Filter accessible project (and child projects).
		/// Note that this variant also reads child projects from db.
		/// </summary>
		/// <param name="dbProject"></param>
		/// <param name="permissionTypes"></param>
		/// <returns>Project</returns>
		private DbProject GetAccessibleProjects(DbProject dbProject, ICollection<PermissionType> permissionTypes)
		{
			// filter out already deleted projects
			if (dbProject == null || (dbProject.Flags != null && ((int)dbProject.Flags & 1) != 0)) {
				// Null is returned both for a missing project and for one flagged as deleted, so
				// callers cannot tell these cases apart from missing permission.
				return null;
			}

			// The projects are loaded, so the context fills ChildProjects of this one and its descendants.
			db.Projects.Load();
			return RecurseGetAccessible(new[] { dbProject }, permissionTypes).FirstOrDefault();
		}

		/// <summary>
		/// Returns all project ids recursively
		/// </summary>
		/// <param name="project">Project</param>
		/// <returns>Project ids after flattening the hierarchy.</returns>
		private IList<long> RecurseGetProjectIds(DbProject project)
		{
			var projectIds = new List<long> { project.Id };
			// Assumes ChildProjects is non-null at every level; a null collection throws here.
			projectIds.AddRange(project.ChildProjects.SelectMany(p => RecurseGetProjectIds(p)));
			return projectIds;
		}
	}
}
