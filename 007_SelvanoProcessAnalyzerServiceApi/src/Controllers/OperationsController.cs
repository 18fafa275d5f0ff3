/*
 * Exposes one authorized PUT endpoint that cancels a set of operations by their ids. The work runs
 * inside Utils.ProcessCoreInterfaceCall, which receives the request, the ids as logged parameters
 * and a method name. Invalid model state yields 400 before anything is cancelled.
 */
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// This controller is responible for operation operations
    /// </summary>
    public class OperationsController : BaseController
    {
        /// <summary>
        /// Terminate operations
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
        [HttpPut]
        [Route("api/operations/terminate")]
        public IActionResult TerminateOperations([FromBody] ICollection<long> operationIds)
        {
            return Utils.ProcessCoreInterfaceCall(p =>
            {
                if (!this.ModelState.IsValid)
                {
                    return this.BadRequest(this.ModelState);
                }

                // The first argument is passed as null, and the whole id collection is cancelled
                // in one call; success answers 204 No Content.
                Utils.Core.OperationManager.CancelOperation(null, operationIds);

                return StatusCode((int)System.Net.HttpStatusCode.NoContent);
            }, Request, operationIds.CopyTo("operationIds"), methodName: "OperationsController.TerminateOperations");
        }
    }
}
