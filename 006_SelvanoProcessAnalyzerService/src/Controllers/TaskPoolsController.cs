using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;

using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
	[ApiController]
	[Route("api/[controller]")]
	public class TaskPoolsController : BaseController
	{
		/// <summary>
		/// Gets the tasks that are waiting in the task pool and are ready for execution. Running tasks are removed from the pool.
		/// </summary>
		[ProcessAnalyzerAuthorize]
		[HttpGet("{taskPoolId}")]
		public IList<ClientTask> GetTasks(string taskPoolId)
		{
			return Utils.ProcessCoreInterfaceCall(
				_ =>
				{
					return Utils.Core.TaskManager.GetTasks(taskPoolId);
				},
				Request,
				taskPoolId.CopyTo(nameof(taskPoolId), new Dictionary<string, string>())
			);
		}

		/// <summary>
		/// Registers an on-premise gateway to be used with a certain project's custom data sources or with a script. Provide projectId or scriptId as a parameter.
		/// </summary>
		[ProcessAnalyzerAuthorize]
		[HttpPost("gateways/{name}")]
		public IActionResult RegisterOnPremiseGateway(string name, long? projectId = null, long? scriptId = null)
		{
			// Exactly one of projectId and scriptId must be set: a gateway serves either one
			// project's custom data sources or one script, never both and never neither.
			if ((projectId == null && scriptId == null) || (projectId != null && scriptId != null))
			{
				return BadRequest();
			}

			// Unlike the other endpoints, this call passes extra positional options to
			// ProcessCoreInterfaceCall, including a fixed operation name; their order must match
			// that method's parameters.
			return Ok(Utils.ProcessCoreInterfaceCall(
				_ =>
				{
					return Utils.Core.TaskManager.RegisterGateway(name, projectId, scriptId);
				},
				Request,
				name.CopyTo(nameof(name), projectId.CopyTo(nameof(projectId), scriptId.CopyTo(nameof(scriptId), new Dictionary<string, string>()))),
				null,
				"TaskPoolsController.RegisterOnPremiseGateway",
				false,
				0,
				null,
				false,
				true
			));
		}


		/// <summary>
		/// Unregisters a gateway.
		/// </summary>
		[ProcessAnalyzerAuthorize]
		[HttpDelete("gateways/{onPremiseGatewayId}")]
		public IActionResult UnregisterOnPremiseGateway(string onPremiseGatewayId)
		{
			Utils.ProcessCoreInterfaceCall(
				_ =>
				{
					Utils.Core.TaskManager.UnregisterGateway(onPremiseGatewayId);
				},
				Request,
				onPremiseGatewayId.CopyTo(nameof(onPremiseGatewayId), new Dictionary<string, string>())
		   );
			// Unregistering returns no body, so the result is 204 rather than Ok.
			return StatusCode(StatusCodes.Status204NoContent);
		}
	}
}
