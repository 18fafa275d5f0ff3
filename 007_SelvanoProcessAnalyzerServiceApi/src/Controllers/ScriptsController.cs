/*
 * Serves authorized HTTP endpoints that create, update and delete scripts, run them synchronously
 * or in the background, cancel a running script and read its run logs. Every endpoint first checks
 * the global AdministrateScripts permission, either directly or through Validate, which also
 * checks model state and that the script id exists. Writes and runs go through
 * Utils.ProcessCoreInterfaceCall, which is given the request, the parameters to log and a method
 * name. Running and cancelling both rely on ScriptManager.GetScriptOperationId to tell whether a
 * script already has an active operation.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// This controller is responsible for script operations
    /// </summary>
    public class ScriptsController : BaseController
    {
        /// <summary>
        /// Creates a new script
        /// </summary>
        /// <returns>Script id</returns>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(long?), StatusCodes.Status200OK)]
        [HttpPost]
        [Route("api/scripts")]
        public IActionResult CreateScript([FromBody] Models.Script script)
        {
            // A non-null result here is the 403 response, and it is returned before any core call
            // is made.
            IActionResult result;
            if ((result = CheckAdministrateScriptsPermission(this.User, m => Forbidden(m))) != null)
                return result;

            return Utils.ProcessCoreInterfaceCall(p =>
            {
                // Passing true for isNew drops any Id the client sent, so SetScript receives an
                // entity without an id, and its return value is sent back as the new script id.
                Common.CoreObject.Script scriptEntity = CreateScriptEntity(script, true);

                long? scriptId = Utils.Core.ScriptManager.SetScript(scriptEntity);

                return Ok(scriptId);
            }, Request, script.CopyTo("script"), methodName: "api/scripts:CreateScript");
        }

        /// <summary>
        /// Updates a script
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        [Route("api/scripts")]
        public IActionResult UpdateScript([FromBody] Models.Script script)
        {
            IActionResult result;
            if ((result = CheckAdministrateScriptsPermission(this.User, m => Forbidden(m))) != null)
                return result;

            return Utils.ProcessCoreInterfaceCall(p =>
            {
                // A request without an Id, or with an Id that matches no script, gets 404 and
                // nothing is written.
                Common.CoreObject.Script existingScript = script.Id.HasValue ? Utils.Core.ScriptManager.GetScripts(new long[] { script.Id.Value }).FirstOrDefault() : null;
                if (existingScript == null)
                    return NotFound();

                // Here isNew is false, so the entity keeps the client's Id when it is handed to
                // SetScript.
                Common.CoreObject.Script scriptEntity = CreateScriptEntity(script);

                Utils.Core.ScriptManager.SetScript(scriptEntity);

                return StatusCode((int)System.Net.HttpStatusCode.NoContent);
            }, Request, script.CopyTo("script"), methodName: "api/scripts:UpdateScript");
        }

        /// <summary>
        /// Deletes a script
        /// </summary>
        [ProcessAnalyzerAuthorize]
        [HttpDelete]
        [Route("api/scripts/{id}")]
        public IActionResult DeleteScript(long id)
        {
            IActionResult result;
            if ((result = CheckAdministrateScriptsPermission(this.User, m => Forbidden(m))) != null)
                return result;

            return Utils.ProcessCoreInterfaceCall(p =>
            {
                // The script is looked up first, so an unknown id returns 404 instead of reaching
                // DeleteScripts.
                Common.CoreObject.Script existingScript = Utils.Core.ScriptManager.GetScripts(new long[] { id }).FirstOrDefault();
                if (existingScript == null)
                    return NotFound();

                Utils.Core.ScriptManager.DeleteScripts(new long[] { id });

                return StatusCode((int)System.Net.HttpStatusCode.NoContent);
            }, Request, id.CopyTo("scriptId"), methodName: "api/scripts/{id}:DeleteScript");
        }

        /// <summary>
        /// Run a script synchronously returning result rowdatas.
        /// </summary>
        /// <returns>Script run result.</returns>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(Common.CoreObject.Script.ScriptResult), StatusCodes.Status200OK)]
        [HttpPost]
        [Route("api/scripts/runsync/{id}")]
        public IActionResult RunScriptSynchronously(long id, [FromBody] IList<Common.CoreObject.Script.ScriptParameter> parameters)
        {
            IActionResult result;
            // If any check in Validate fails, the request ends before the parameters are read.
            if ((result = Validate(id, this.User, this.ModelState, p => BadRequest(p), m => Forbidden(m), () => NotFound())) != null)
                return result;

            var runResult = new Common.CoreObject.Script.ScriptResult();
            // The parameter list is flattened into a dictionary, and a repeated key keeps its last
            // value: a=1 followed by a=2 leaves a=2. A null body gives an empty dictionary.
            var scriptParameters = new Dictionary<string, string>();
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                    scriptParameters[parameter.Key] = parameter.Value;
            }

            // The concurrency check is skipped when the caller already supplies a
            // WorkerOperationId. Otherwise, a script that still has an operation id gets a 200
            // response with Error text instead of a second run.
            if (string.IsNullOrEmpty(scriptParameters.GetParameterValue("WorkerOperationId")))
            {
                // script can't be run if it's already being run
                var operationId = Utils.Core.ScriptManager.GetScriptOperationId(id);
                if (operationId != null)
                {
                    runResult.Error = $"Script with id={id} is already running.";
                    return Ok(runResult);
                }
            }

            return Utils.ProcessCoreInterfaceCall(p =>
            {
                // The parameters the wrapper passes into the callback are merged into the caller's
                // parameters, and RunScript receives the combined set.
                scriptParameters.AddRange(p);

                var analysis = Utils.Core.ScriptManager.RunScript(id, scriptParameters);
                // A null analysis is reported as a failed run inside a 200 response, not as an
                // HTTP error status.
                if (analysis == null)
                {
                    runResult.Error = $"Running script with id={id} has failed.";
                    return Ok(runResult);
                }

                runResult.Log = analysis.Log;
                runResult.ScriptMessage = analysis.Result.GetParameterValue("MessageText");

                // Log and MessageText are copied even when the run failed, so the client sees the
                // log alongside the runtime error text.
                if (!analysis.RunSuccessful)
                    runResult.Error = analysis.RunTimePasqlError.SafeToString();


                // Only children that lack a sheet name use idx. For example, children named "",
                // "Sales" and "" become ScriptRunResult-1, Sales and ScriptRunResult-2.
                int idx = 1;
                if (analysis.ChildAnalyses != null)
                {
                    foreach (var child in analysis.ChildAnalyses)
                    {
                        var childAnalysis = child as AnalysisRowData;
                        // Children that are not row data are left out of Data, and their type is
                        // appended to Error, so several such children build up one combined
                        // message.
                        if (childAnalysis == null)
                        {
                            runResult.Error += $"Unsupported result type returned: {child.Type}. ";
                            continue;
                        }

                        var sheetName = childAnalysis.Settings != null ? childAnalysis.Settings.SheetName : childAnalysis.Parameters.GetParameterValue("SheetName", "");
                        if (string.IsNullOrEmpty(sheetName))
                            sheetName = $"ScriptRunResult-{idx++}";
                        // The chosen name is written back into Settings, so each returned data set
                        // carries its own sheet name.
                        childAnalysis.Settings["SheetName"] = sheetName;

                        runResult.Data.Add(childAnalysis);
                    }
                }

                return Ok(runResult);
            }, Request, id.CopyTo("scriptId", scriptParameters), methodName: "api/scripts/runsync/{id}:RunScriptSynchronously");
        }

        /// <summary>
        /// Run a script.
        /// </summary>
        /// <returns>Operation id.</returns>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(long?), StatusCodes.Status200OK)]
        [HttpPost]
        [Route("api/scripts/run/{id}")]
        public IActionResult RunScript(long id)
        {
            IActionResult result;
            if ((result = Validate(id, this.User, this.ModelState, p => BadRequest(p), m => Forbidden(m), () => NotFound())) != null)
                return result;

            // This stays null when the script is already running, so that case answers 200 with a
            // null body instead of a new operation id.
            long? operationId = null;

            // script can't be run if it's already being run
            var id2 = Utils.Core.ScriptManager.GetScriptOperationId(id);
            if (id2 != null)
                return Ok(operationId);

            // The event holds this request until the callback has resolved operationId from the
            // WorkerOperationId parameter. It is set before ScriptManager.RunScript is called, so
            // the wait covers the id lookup but not the script run.
            System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
            Utils.ProcessCoreInterfaceCall(parameters =>
            {
                string workerOperationId = parameters.GetParameterValue("WorkerOperationId", "");

                operationId = Common.CoreClient.GetOperationIdByWorkerOperationId(workerOperationId);

                mre.Set();

                return Utils.Core.ScriptManager.RunScript(id, parameters);
            }, Request, id.CopyTo("scriptId"), null, "api/scripts/run/{id}:RunScript", true);

            mre.WaitOne();

            return Ok(operationId);
        }

        /// <summary>
        /// Cancels a running script
        /// </summary>
        /// <param name="id">Script id</param>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(long?), StatusCodes.Status200OK)]
        [HttpPost]
        [Route("api/scripts/end/{id}")]
        public IActionResult EndScript(long id)
        {
            IActionResult result;
            if ((result = Validate(id, this.User, this.ModelState, p => BadRequest(p), m => Forbidden(m), () => NotFound())) != null)
                return result;

            // Only a script with an active operation id is cancelled. The response carries that
            // id, or null when nothing was running.
            var operationId = Utils.Core.ScriptManager.GetScriptOperationId(id);
            if (operationId != null)
                Utils.Core.CancelOperation(null, new List<long>() { operationId.Value });

            return Ok(operationId);
        }

        /// <summary>
        /// Gets a script's run log
        /// </summary>
        /// <param name="id">Script id</param>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(Models.ScriptRunLog), StatusCodes.Status200OK)]
        [HttpGet]
        [Route("api/scripts/runlog/current/{id}")]
        public IActionResult GetCurrentScriptRunLog(long id, int? startFromPosition = null)
        {
            IActionResult result;
            if ((result = Validate(id, this.User, this.ModelState, p => BadRequest(p), m => Forbidden(m), () => NotFound())) != null)
                return result;

            // Passes true and the optional start position to GetScriptRunLog. A null log gives a
            // 200 response with an empty body.
            var runLog = Utils.Core.ScriptManager.GetScriptRunLog(id, true, startFromPosition);
            if (runLog == null)
                return Ok();
            else
            {
                var model = new Models.ScriptRunLog(runLog);
                return Ok(model);
            }
        }

        /// <summary>
        /// Gets a script's run log
        /// </summary>
        /// <param name="id">Script id</param>
        [ProcessAnalyzerAuthorize]
        [ProducesResponseType(typeof(Models.ScriptRunLog), StatusCodes.Status200OK)]
        [HttpGet]
        [Route("api/scripts/runlog/last/{id}")]
        public IActionResult GetLastScriptRunLog(long id)
        {
            IActionResult result;
            if ((result = Validate(id, this.User, this.ModelState, p => BadRequest(p), m => Forbidden(m), () => NotFound())) != null)
                return result;

            // Works like the current-log endpoint, but passes false and no start position.
            var runLog = Utils.Core.ScriptManager.GetScriptRunLog(id, false);
            if (runLog == null)
                return Ok();
            else
            {
                var model = new Models.ScriptRunLog(runLog);
                return Ok(model);
            }
        }


        /// <summary>
        /// Checks model state, then the AdministrateScripts permission, then that the script
        /// exists, and returns the callback result for the first check that fails, or null when all
        /// pass. The callbacks let this static helper build responses through the controller's own
        /// BadRequest, Forbidden and NotFound.
        /// </summary>
        private static IActionResult Validate(long id, System.Security.Principal.IPrincipal user, Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary modelState,
            Func<Microsoft.AspNetCore.Mvc.ModelBinding.ModelStateDictionary, IActionResult> badRequest,
            Func<string, IActionResult> forbidden,
            Func<IActionResult> notFound)
        {
            if (!modelState.IsValid)
                return badRequest(modelState);

            IActionResult permissionResult = CheckAdministrateScriptsPermission(user, forbidden);
            if (permissionResult != null)
                return permissionResult;

            var script = Utils.Core.ScriptManager.GetScripts(new long[] { id }).FirstOrDefault();
            if (script == null)
                return notFound();

            return null;
        }

        /// <summary>
        /// Returns null when the user holds the global AdministrateScripts permission. Otherwise it
        /// returns the forbidden callback's result, with a message that includes the user id.
        /// </summary>
        private static IActionResult CheckAdministrateScriptsPermission(System.Security.Principal.IPrincipal user, Func<string, IActionResult> forbidden)
        {
            if (!Utils.HasGlobalPermission(user, PermissionType.AdministrateScripts))
                return forbidden($"You don't have global permissions {string.Join(", ", PermissionType.AdministrateScripts)} (user id: {Utils.GetUserId(user)}).");

            return null;
        }


        /// <summary>
        /// Maps the API model to the core Script. Language is parsed case-insensitively, and an
        /// unknown name makes Enum.Parse throw. An McpPrimitiveType that fails to parse becomes
        /// null. A string Configuration is stored as it is, and any other object is serialized to
        /// JSON.
        /// </summary>
        private static Common.CoreObject.Script CreateScriptEntity(Models.Script script, bool isNew = false)
        {
            return new Common.CoreObject.Script((string)null)
            {
                Id = isNew ? default(long?) : script.Id,
                ProjectId = script.ProjectId,
                Title = script.Name,
                Description = script.Description,
                ScriptText = script.Code,
                Language = (Common.CoreObject.Script.ScriptLanguage)Enum.Parse(typeof(Common.CoreObject.Script.ScriptLanguage), script.Language, true),
                McpPrimitiveType = Enum.TryParse(script.McpPrimitiveType, true, out Common.CoreObject.Script.McpPrimitiveTypeType mcpPrimitiveType) ? mcpPrimitiveType : null,
                ConfigurationJson = script.Configuration == null ? null : script.Configuration as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(script.Configuration)
            };
        }
    }
}
