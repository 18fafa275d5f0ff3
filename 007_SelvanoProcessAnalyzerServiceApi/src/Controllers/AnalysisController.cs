/*
 * Exposes two authorized POST endpoints that pass analysis work to the core through
 * Utils.ProcessCoreInterfaceCall, along with the request, the user and an operation name. Get
 * cleans the body parameters and builds AnalysisSettings from them. It then returns the core's
 * analysis with status 200. CancelQuery asks the core to cancel the listed queries in the current
 * server session and answers 204.
 */
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// Analysis controller
    /// </summary>
    public class AnalysisController : BaseController
    {
        /// <summary>
        /// Get analysis
        /// </summary>
        /// <param name="analysisType">Type of analysis</param>
        /// <param name="parameters">Parameters</param>
        /// <param name="filterId">Filter id</param>
        /// <param name="modelId">Model id</param>
        /// <returns>Analysis</returns>
        [ProducesResponseType(typeof(GenericAnalysis), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [HttpPost]
        [Route("api/analysis/{analysisType}")]
        public IActionResult Get(AnalysisType analysisType, [FromBody] ParameterContainer parameters, long? filterId = null, long? modelId = null)
        {
            var safeParameters = Functions.GetSafeParameters(parameters);
            // Query-string ids come first, and the FilterId or ModelId body parameters are read
            // only when they are absent. For example, ?filterId=5 with a body FilterId of 7 gives
            // ViewId 5, and with neither present ViewId stays null.
            var analysisSettings = new AnalysisSettings(safeParameters)
            {
                ViewId = filterId ?? Functions.GetNullableParameterValue<long>(safeParameters, "FilterId"),
                ModelId = modelId ?? Functions.GetNullableParameterValue<long>(safeParameters, "ModelId"),
                AnalysisType = analysisType
            };

            // The lambda works on the p that ProcessCoreInterfaceCall hands it, and the settings
            // and their ModelViewId are passed in as separate arguments.
            var analysis = Utils.ProcessCoreInterfaceCall(
                p => Utils.Core.GetAnalysis(p),
                Request,
                User,
                analysisSettings,
                analysisSettings.ModelViewId,
                true,
                "AnalysisController.Get");

            return Ok(analysis);
        }

        /// <summary>
        /// Cancel query operation. Try to cancel running queries for specified identifiers.
        /// </summary>
        /// <param name="queryIdentifiers">Query identifiers</param>
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [ProcessAnalyzerAuthorize]
        [Route("api/analysis/cancel")]
        [HttpPost]
        public IActionResult CancelQuery([FromBody] ICollection<string> queryIdentifiers)
        {
            // The lambda ignores p and uses the captured identifiers. The joined list (["a","b"]
            // becomes "a,b") is stored under queryIdentifiers through CopyTo. A null body makes
            // string.Join throw ArgumentNullException before the core is reached.
            Utils.ProcessCoreInterfaceCall(
                p => Utils.Core.CancelQueryOperation(Utils.Core.SessionManager.CurrentServerSessionId, queryIdentifiers),
                Request,
                User,
                string.Join(",", queryIdentifiers).CopyTo("queryIdentifiers", new Dictionary<string, string>(), false),
                null,
                true,
                "AnalysisController.CancelQuery");

            return StatusCode((int)HttpStatusCode.NoContent);
        }
    }
}
