/*
 * Serves REST endpoints that list, read, create, update, delete and export process models,
 * checking the caller's permissions before changing anything. Create, update and delete run inside
 * Utils.ProcessCoreInterfaceCall wrappers, which receive the request and a dictionary of the input
 * values; listing, reading and export query the context directly. The static Create and Update
 * helpers hold the write logic and signal a refusal by returning an IActionResult, with null
 * meaning success, so callers must check for null before going on. Update saves changes itself,
 * while Create only adds the entity and leaves saving to its caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Principal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;
using Models = Selvano.ProcessAnalyzer.Service.Models;
using Entities = Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Newtonsoft.Json;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    public class ModelsController : BaseController
    {
        /// <summary>
        /// Shared by all actions of one controller instance and passed to the static helpers, so an
        /// entity added by Create is saved by the same context that CreateModel saves.
        /// </summary>
        private readonly Entities.PaContext _db;
        public ModelsController(Entities.PaContext db) => _db = db;

        // GET: api/models
        [Route("api/models"), ProcessAnalyzerAuthorize, HttpGet]
        public IList<Models.Model> GeModels(long? projectId = null)
        {
            // A null projectId lists models from all projects; otherwise the query is narrowed to
            // that project before permissions are filtered.
            var models = projectId == null ? _db.Models : _db.Models.Where(model => model.ProjectId == projectId);
            // Permission filtering comes first, then inactive models are dropped, and the rest are
            // mapped to API models and sorted by name.
            return Utils.GetAccessibleModels(User, models, PermissionType.View)
                .Where(model => model.IsActive())
                .Select(model => new Models.Model(model))
                .OrderBy(model => model.Name)
                .ToList();
        }

        // GET: api/models/{id}
        [Route("api/models/{id}"), ProducesResponseType(typeof(Models.Model), StatusCodes.Status200OK), ProcessAnalyzerAuthorize, HttpGet]
        public IActionResult GetModel(long id)
        {
            var model = _db.Models.Find(id);
            // An inactive model gets the same 404 as a missing one, so a caller cannot tell the
            // two apart.
            if (model == null || !model.IsActive())
            {
                return NotFound();
            }

            // Because existence is checked first, a user without View rights gets 404 for absent
            // ids and 403 only for active models that exist.
            if (!model.IsAccessible(User, PermissionType.View)) return Forbidden(string.Format("You don't have permissions {0} to model {1} (user id: {2}).", PermissionType.View, id, Utils.GetUserId(User)));
            return Ok(new Models.Model(model));
        }

        // POST: api/models
        [Route("api/models"), ProducesResponseType(typeof(Models.Model), StatusCodes.Status200OK), ProcessAnalyzerAuthorize, HttpPost]
        public async Task<IActionResult> CreateModel([FromBody] Models.Model model)
        {
            // The arguments after the input dictionary come in the order null, true, name here,
            // but null, name, false in the synchronous calls below.
            return await Utils.ProcessCoreInterfaceCallAsync(async (p) =>
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                // Forces the new-model path. The id is assigned by the database on save (EF Core
                // sends any other value than 0 as the key).
                model.Id = 0;  // Do not let user specify id of new model
                var dbModel = model.ToDbModel();
                // Two permissions are required: Modify on the project named in the request body,
                // and the global Create permission.
                if (!Utils.HasPermissionForProject(User, dbModel.ProjectId, new[] { PermissionType.Modify }, true)) return Forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", string.Join(", ", PermissionType.Modify), dbModel.ProjectId, Utils.GetUserId(User)));
                if (!Utils.HasGlobalPermission(User, PermissionType.Create)) return Forbidden(string.Format("You don't have permissions {0} (user id: {1}).", PermissionType.Create, Utils.GetUserId(User)));
                // Create as written returns null every time, so execution always reaches the save.
                IActionResult existingResult = Create(User, dbModel, _db);
                if (existingResult != null) return existingResult;
                // Persists the entity that Create added; the response is built from dbModel after
                // the save, so it reflects the stored values.
                await _db.SaveChangesAsync();
                return Ok(new Models.Model(dbModel));
            }, Request, model.CopyTo("model", new Dictionary<string, string>(), false), null, true, "ModelsController.CreateModel");
        }

        // PUT: api/models/{id}
        [Route("api/models/{id}"), ProducesResponseType(typeof(void), StatusCodes.Status200OK), ProcessAnalyzerAuthorize, HttpPut]
        public IActionResult UpdateModel(long id, [FromBody] Models.Model model, bool? moveLinkedDataTables = true)
        {
            return Utils.ProcessCoreInterfaceCall((p) =>
            {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var dbModel = model.ToDbModel();
                // The body id must equal the route id; a mismatch is rejected before any lookup or
                // permission check.
                if (id != dbModel.Id)
                {
                    return BadRequest();
                }

                // A missing query value counts as true, so data tables are skipped only on an
                // explicit false, and only when the project changes.
                IActionResult result = Update(User, dbModel, _db, Forbidden, NotFound, !moveLinkedDataTables.HasValue || moveLinkedDataTables.Value);
                if (result != null) return result;

                // Success returns 204 with no body.
                return StatusCode((int)System.Net.HttpStatusCode.NoContent);
            }, Request, model.CopyTo("model", id.CopyTo("id", new Dictionary<string, string>(), false), false), null, "ModelsController.UpdateModel", false);
        }

        // DELETE: api/models/{id}
        [Route("api/models/{id}"), ProducesResponseType(typeof(void), StatusCodes.Status200OK), ProcessAnalyzerAuthorize, HttpDelete]
        public IActionResult DeleteModel(long id, bool? deletePermanently = false)
        {
            return Utils.ProcessCoreInterfaceCall<IActionResult>((p) =>
            {
                var model = _db.Models.Find(id);
                if (model == null || !model.IsActive())
                {
                    return NotFound();
                }

                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // A permanent delete needs the global Delete permission and sends
                // DeleteFromDatabase to the core; a normal delete needs only Delete on the model
                // and sends an empty parameter set.
                if (deletePermanently.HasValue && deletePermanently.Value)
                {
                    if (!Utils.HasGlobalPermission(User, PermissionType.Delete)) return Forbidden(string.Format("You don't have permissions {0} (user id: {1}).", PermissionType.Delete, Utils.GetUserId(User)));
                    parameters.Add("DeleteFromDatabase", true.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    if (!model.IsAccessible(User, PermissionType.Delete)) return Forbidden(string.Format("You don't have permissions {0} to model {1} (user id: {2}).", PermissionType.Delete, id, Utils.GetUserId(User)));
                }

                var modelId = new ModelViewId(model.ProjectId, id, null);
                // Deletion goes through the core, not the EF context, so _db is never saved here.
                Utils.Core.DeleteModel(modelId, parameters);
                return StatusCode((int)System.Net.HttpStatusCode.NoContent);
            }, Request, id.CopyTo("id", new Dictionary<string, string>(), false), null, "ModelsController.Delete", false);
        }

        // GET: api/models/export/{id}
        [Route("api/models/export/{id}"), ProcessAnalyzerAuthorize, HttpGet]
        public IActionResult ExportModel(long id)
        {
            var model = _db.Models.Find(id);
            if (model == null || !model.IsActive())
            {
                return NotFound();
            }

            if (!model.IsAccessible(User, PermissionType.View)) return Forbidden(string.Format("You don't have permissions {0} to model {1} (user id: {2}).", PermissionType.View, id, Utils.GetUserId(User)));

            var modelId = new ModelViewId(model.ProjectId, id);
            // Not disposed here; File passes the stream to the framework, which writes and
            // disposes it after the action returns.
            var stream = new MemoryStream();
            var parameters = new Dictionary<string, string> { { "Compress", true.ToString(CultureInfo.InvariantCulture) } };
            // The core writes the compressed export into the stream and returns the download file
            // name.
            string filename = Utils.Core.ExportToStream(modelId, stream, parameters);
            // Rewind after writing; otherwise the response would start at the end of the data and
            // be empty.
            stream.Position = 0;

            return File(stream, "application/octet-stream", filename);
        }

        /// <summary>
        /// Stamps the created and last-modified fields with one local time and the caller's user
        /// id, then adds the entity to the context without saving.
        /// </summary>
        internal static IActionResult Create(IPrincipal user, Entities.DbModel model, Entities.PaContext db)
        {
            model.CreatedDate = model.LastModifiedDate = DateTime.Now;
            model.CreatorId = model.LastModifierId = Utils.GetUserId(user);
            db.Models.Add(model);
            return null;
        }

        /// <summary>
        /// Loads the stored model, requires Modify on it, and when ProjectId changes also requires
        /// Modify and Delete on the source project and Create and Modify on the target before the
        /// optional data table move. It then merges the incoming fields into the tracked entity,
        /// saves, and passes the old and new configuration to the model manager. Returns null on
        /// success; failures are built by the supplied forbidden and notFound delegates.
        /// </summary>
        internal static IActionResult Update(IPrincipal user, Entities.DbModel model, Entities.PaContext db, Func<string, IActionResult> forbidden, Func<IActionResult> notFound, bool moveLinkedDataTables = true)
        {
            var existingModel = db.Models.Find(model.Id);
            if (existingModel == null || !existingModel.IsActive())
            {
                return notFound();
            }

            if (!existingModel.IsAccessible(user, PermissionType.Modify)) return forbidden(string.Format("You don't have permissions {0} to model {1} (user id: {2}).", PermissionType.Modify, model.Id, Utils.GetUserId(user)));
            if (model.ProjectId != existingModel.ProjectId)
            {
                var sourceProject = db.Projects.Find(existingModel.ProjectId);
                // A missing source or target project gives not found, and so does a failed data
                // table move.
                if (sourceProject == null) return notFound();
                if (!sourceProject.IsAccessible(user, PermissionType.Modify, PermissionType.Delete)) return forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", string.Join(", ", PermissionType.Modify, PermissionType.Delete), existingModel.ProjectId, Utils.GetUserId(user)));
                var targetProject = db.Projects.Find(model.ProjectId);
                if (targetProject == null) return notFound();
                if (!targetProject.IsAccessible(user, PermissionType.Create, PermissionType.Modify)) return forbidden(string.Format("You don't have permissions {0} to project {1} (user id: {2}).", string.Join(", ", PermissionType.Create, PermissionType.Modify), model.ProjectId, Utils.GetUserId(user)));

                // Move datatables of the model
                if (moveLinkedDataTables && !Utils.MoveModelDataTables(existingModel, model.ProjectId, Utils.GetUserId(user), db)) return notFound();
            }

            // Captured before MergeChangesFrom overwrites it, so the configuration hook can
            // compare old and new.
            string oldConfiguration = existingModel.Configuration;
            existingModel.MergeChangesFrom(model);
            existingModel.LastModifiedDate = DateTime.Now;
            existingModel.LastModifierId = Utils.GetUserId(user);
            // Marking the entity Modified makes EF write every column, not just the changes it
            // detected.
            db.Entry(existingModel).State = EntityState.Modified;
            db.SaveChanges();

            // Runs after SaveChanges and takes the new configuration from the request body, not
            // from the merged entity.
            Utils.Core.ModelManager.ApplyConfigurationChange(model.Id, oldConfiguration, model.Configuration);
            return null;
        }
    }
}
