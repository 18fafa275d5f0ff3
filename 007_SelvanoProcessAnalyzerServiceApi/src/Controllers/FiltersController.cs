using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Api.Auth;
using Selvano.Utils;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Model = Selvano.ProcessAnalyzer.Common.CoreObject.Model;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    /// <summary>
    ///     REST API for saved analysis filters.
    /// </summary>
    public class FiltersController : BaseController
    {
        //// GET: api/Filters
        /// <summary>
        ///     Get all saved analysis filters of model by model identifier.
        /// </summary>
        /// <param name="modelId">Model identifier.</param>
        /// <returns>
        ///     List of saved analysis filters.
        /// </returns>
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        [Route("api/filters")]
        public IHttpActionResult GetAll(long modelId)
        {
            return Utils.ProcessCoreInterfaceCall<IHttpActionResult>(p =>
            {
                var model = Utils.Core.GetUserSpecificModelInformation(modelId);
                if (model == null)
                    return BadRequest($"Error getting model information for model having id {modelId}");

                // The user-specific model information is returned here, and its view list is what
                // the API exposes as the filters.
                return Ok(model.Views); // all the views are act as the filters, not the actual model views
            }, Request, User, new Dictionary<string, string>(), null, true, "FiltersController.GetAllInModel");
        }

        //// GET: api/Filters/1
        /// <summary>
        ///     Get a single filter by identifier.
        /// </summary>
        /// <param name="id">Filter identifier.</param>
        /// <returns>
        ///     Saved analysis filter.
        /// </returns>
        [ProcessAnalyzerAuthorize]
        [HttpGet]
        [Route("api/filters/{id}")]
        public View Get(long id)
        {
            // Requires Utils.Core to be a SqlCore; any other core type makes the cast throw. No
            // parameters are passed on for logging.
            return Utils.ProcessCoreInterfaceCall(p =>
            {
                return ((SqlCore)Utils.Core).GetView(id);
            }, Request, User, new Dictionary<string, string>(), null, true, "FiltersController.GetOne");
        }

        // PUT: api/Filters/5
        /// <summary>
        ///     Update an existing filter.
        /// </summary>
        /// <param name="filterId">Identifier of the filter to update.</param>
        /// <param name="parameters">Parameters for the filter.</param>
        [ProcessAnalyzerAuthorize]
        [ResponseType(typeof(void))]
        [HttpPut]
        [Route("api/filters/{filterId}")]
        public async Task<IHttpActionResult> Put(long filterId, ParameterContainer parameters)
        {
            // NOTE: Create the filter already here because "id" overrides the original filter id reference from the body.
            var view = View.CreateFromDictionary(Utils.Core, filterId, parameters);
            if (view == null || view.Id != filterId)
                return BadRequest();

            await Utils.ProcessCoreInterfaceCallAsync(async p =>
            {
                ((SqlCore)Utils.Core).SetView(view, p);
            }, Request, User, filterId.CopyTo("id", Functions.GetSafeParameters(
                new Dictionary<string, string>()), false),
                new ModelViewId(modelViewId: null, modelId: null, viewId: filterId), true, "FiltersController.Put");

            return StatusCode(HttpStatusCode.NoContent);
        }

        // POST api/Filters/{type}
        /// <summary>
        ///     Set filter information to the Process Analyzer.
        /// </summary>
        /// <param name="filterType">Filter type.</param>
        /// <param name="parameters">Parameters for the filter.</param>
        /// <param name="filterId">
        ///     Identifier of the existing filter to be modified. If no filter is defined,
        ///     a new filter is created and its identifier is returned.
        /// </param>
        /// <param name="modelId">Model identifier which is used to target the filter</param>
        /// <returns>Filter identifier.</returns>
        [ProcessAnalyzerAuthorize]
        [ResponseType(typeof(long))]
        [HttpPost]
        [Route("api/filters/{filterType}")]
        public async Task<IHttpActionResult> Post(ViewFilterType filterType, ParameterContainer parameters, long? filterId = null, long? modelId = null)
        {
            // Either identifier may be null. Per the documented contract, a null filterId creates
            // a new filter and its identifier is returned.
            var ids = new ModelViewId(modelViewId: null, modelId: modelId, viewId: filterId);

            var result = await Utils.ProcessCoreInterfaceCallAsync<long>(async p =>
            {
                return ((SqlCore)Utils.Core).ApplyAnalysisFilters(ids, filterType, p);
            }, Request, User, filterType.CopyTo(nameof(filterType), modelId.CopyTo(nameof(modelId), filterId.CopyTo(nameof(filterId),
                Functions.GetSafeParameters(parameters), false), false), false), ids, true, "FiltersController.Post");

            return Ok(result);
        }

        // DELETE: api/Filters/5
        /// <summary>
        ///     Delete existing filters.
        /// </summary>
        /// <param name="filterId">Filter identifier to delete.</param>
        [ProcessAnalyzerAuthorize]
        [ResponseType(typeof(void))]
        [HttpDelete]
        [Route("api/filters/{filterId}")]
        public async Task<IHttpActionResult> Delete(long filterId)
        {
            // Deletes one filter by wrapping its id in a one-element array. NoContent is returned
            // whenever the core call completes.
            await Utils.ProcessCoreInterfaceCallAsync(async p =>
            {
                ((SqlCore)Utils.Core).DeleteViews(new long[] { filterId }, null);
            }, Request, User, filterId.CopyTo("id", Functions.GetSafeParameters(
                new Dictionary<string, string>()), false),
                new ModelViewId(modelViewId: null, modelId: null, viewId: filterId), true, "FiltersController.Delete");

            return StatusCode(HttpStatusCode.NoContent);
        }
    }
}
