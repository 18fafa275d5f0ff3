/*
 * Exposes HTTP endpoints to list, read, update, copy, create and delete the filters that belong to
 * a model. Every action wraps its work in a lambda and hands it to Utils.ProcessCoreInterfaceCall,
 * along with the current Request, a dictionary of request parameters, an optional ModelViewId and
 * a name string for the call. The lambda calls Utils.Core, and the filter records come back
 * through the view methods GetViewsForModel, GetView, CopyView and DeleteViews. The read actions
 * map those records to Filter objects, while the write actions take a FilterDefinition body.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// Responsible for management of component filters
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class FiltersController : BaseController
    {

        /// <summary>
        /// Gets all filters of the specified model. Return a list of Filters, with Id property set.
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        public IActionResult GetAll(long modelId)
        {
            return Utils.ProcessCoreInterfaceCall(_ =>
            {
                // The second argument is passed as false for every filter of the model.
                var filters = Utils.Core.GetViewsForModel(modelId, false);

                // Unlike Get, this list leaves CreatedBy and LastModifiedBy null and sends only
                // the user ids, so no user lookup happens. A null Description becomes an empty
                // string.
                var returnValueFilters = filters.Select(filter => new Filter
                {
                    Id = filter.Id,
                    ModelId = filter.ModelId,
                    Name = filter.Name,
                    Description = filter.Description ?? string.Empty,
                    Flags = filter.Flags,
                    CreatedDate = filter.CreatedDate,
                    CreatedBy = null,
                    CreatedByUserId = filter.CreatedByUserId,
                    LastModifiedDate = filter.LastModifiedDate,
                    LastModifiedBy = null,
                    LastModifiedByUserId = filter.LastModifiedByUserId,
                    PublishMode = filter.PublishMode,
                    RulesJson = filter.RulesJson,
                    ProjectId = filter.ProjectId
                }).ToList();

                // The list can be empty, in which case the response is 200 with an empty JSON
                // array.
                return Ok(returnValueFilters);
            }, Request, new Dictionary<string, string>(), null, "FiltersController.GetAllInModel");
        }

        /// <summary>
        /// Gets filter with the specified id. Returns Filter.
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [Route("{id}")]
        [HttpGet]
        public Filter Get(long id)
        {
            return Utils.ProcessCoreInterfaceCall(_ =>
            {
                var filter = Utils.Core.GetView(id);
                // Returning null from an action typed as Filter makes ASP.NET Core answer 204 No
                // Content by default, not 404.
                if (filter == null)
                    return null;

                // Builds a map from user id to display text. For a user with FullName "A B" and
                // Name "ab" the text is "A B (ab)", and a blank FullName gives just "ab". The same
                // user can be both creator and last modifier, so both ids go into one lookup.
                var modifier = Utils.Core.GetUserPublicData(new List<int> { filter.CreatedByUserId, filter.LastModifiedByUserId })
                    .ToDictionary(x => x.IdAsInteger, x => string.IsNullOrWhiteSpace(x.FullName) ? x.Name : $"{x.FullName} ({x.Name})");

                // GetValueOrDefault leaves CreatedBy or LastModifiedBy null when the lookup
                // returned no entry for that id.
                return new Filter
                {
                    Id = filter.Id,
                    ModelId = filter.ModelId,
                    Name = filter.Name,
                    Description = filter.Description ?? string.Empty,
                    Flags = filter.Flags,
                    CreatedDate = filter.CreatedDate,
                    CreatedByUserId = filter.CreatedByUserId,
                    CreatedBy = modifier.GetValueOrDefault(filter.CreatedByUserId),
                    LastModifiedDate = filter.LastModifiedDate,
                    LastModifiedByUserId = filter.LastModifiedByUserId,
                    LastModifiedBy = modifier.GetValueOrDefault(filter.LastModifiedByUserId),
                    PublishMode = filter.PublishMode,
                    RulesJson = filter.RulesJson,
                    ProjectId = filter.ProjectId
                };
            }, Request, new Dictionary<string, string>(), null, "FiltersController.GetOne");
        }

        /// <summary>
        /// Updates the specified filter.
        /// All existing properties of the filter object will be overwritten if the filter object contains such a property.
        /// </summary>
        /// <returns>NoContent</returns>
        [ProcessAnalyzerAuthorize]
        [Route("{filterId}")]
        [HttpPut]
        public IActionResult Put(long filterId, [FromBody] FilterDefinition filter)
        {
            // Only the filter id goes into the parameters. The request body is not logged here,
            // unlike in Post.
            Utils.ProcessCoreInterfaceCall(_ =>
            {
                Utils.Core.UpdateFilter(filterId, filter);
            }, Request, parameters: filterId.CopyTo("id", Functions.GetSafeParameters(new Dictionary<string, string>())), ids: ModelViewId.CreateForFilter(filterId), "FiltersController.Put");

            // Whatever the wrapper returns is ignored. The 204 is sent once the call returns.
            return StatusCode(204);
        }

        /// <summary>
        /// Copies the filter with the specified id. Returns the id of the newly created filter.
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [Route("copy/{filterId}")]
        [HttpPut]
        public IActionResult Copy(long filterId)
        {
            // The lambda ignores its parameter and passes on the new id that CopyView returns.
            var filterIdNew = Utils.ProcessCoreInterfaceCall(p => Utils.Core.CopyView(filterId), Request, parameters: filterId.CopyTo("id", Functions.GetSafeParameters(new Dictionary<string, string>())), ids: ModelViewId.CreateForFilter(filterId), "FiltersController.Copy");

            // The response body is just the new filter id, not a Filter object.
            return Ok(filterIdNew);
        }

        /// <summary>
        /// Creates a Filter. Returns the id of the newly created Filter.
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [Route("{modelId:long:min(1)}")]
        [HttpPost]
        public IActionResult Post(long modelId, [FromBody] FilterDefinition filter)
        {
            // The ModelViewId carries only the model id, since the filter does not exist yet. The
            // same object goes to both CreateFilter and the wrapper.
            var ids = new ModelViewId(modelId: modelId);
            // The route constraint min(1) means a modelId of 0 or below never reaches this action.
            // The parameters record the model id and the body, serialized to JSON with Newtonsoft.
            var filterId = Utils.ProcessCoreInterfaceCall(p => Utils.Core.CreateFilter(ids, filter), Request, new Dictionary<string, string>
            {
                ["modelId"] = modelId.ToString(),
                ["filter"] = JsonConvert.SerializeObject(filter)
            }, ids, "FiltersController.Post");

            return Ok(filterId);
        }

        /// <summary>
        /// Deletes a Filter
        /// </summary>
        /// <returns>NoContent</returns>
        [ProcessAnalyzerAuthorize]
        [Route("{filterId}")]
        [HttpDelete]
        public IActionResult Delete(long filterId)
        {
            Utils.ProcessCoreInterfaceCall(_ =>
            {
                // DeleteViews takes a collection, so the single id is wrapped in a one-element
                // array, and null is passed as the second argument.
                Utils.Core.DeleteViews(new[] { filterId }, null);
            }, Request, parameters: new Dictionary<string, string> { { "id", filterId.ToString() } }, ids: ModelViewId.CreateForFilter(filterId), "FiltersController.Delete");

            // As in Put, the action answers 204 once the wrapped call returns.
            return StatusCode(204);
        }
    }
}
