using Selvano.ProcessAnalyzer.Service.Api.Auth;
using Selvano.Utils;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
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
        [ResponseType(typeof(void))]
        [HttpPut]
        [Route("api/operations/terminate")]
        public IHttpActionResult TerminateOperations(ICollection<long> operationIds)
        {
            return Utils.ProcessCoreInterfaceCall(p =>
            {
                if (!this.ModelState.IsValid)
                {
                    return this.BadRequest(this.ModelState);
                }

                Utils.Core.OperationManager.CancelOperation(null, operationIds);

                return StatusCode(System.Net.HttpStatusCode.NoContent);
            }, Request, operationIds.CopyTo("operationIds"), methodName: "OperationsController.TerminateOperations");
        }
    }
}
