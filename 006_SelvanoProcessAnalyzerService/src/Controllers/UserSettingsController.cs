/*
 * Exposes two authorized endpoints that store per-user key/value attributes through
 * Utils.Core.SetUserAttribute. The POST takes many pairs in a JSON body, and the PUT takes one
 * pair from the route. Both run their work inside Utils.ProcessCoreInterfaceCall with a method key
 * string, and on success answer 204 with no body.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Model.BuiltIn;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// API controller for storing user settings
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class UserSettingsController : BaseController
    {
        [ProcessAnalyzerAuthorize]
        [HttpPost]
        public IActionResult Post([FromBody] UserSettings settings)
        {
            return Utils.ProcessCoreInterfaceCall(_ =>
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Each pair is written with its own call, and Lol skips any pair whose value is
                // null, so those keys are left unchanged.
                foreach (var (key, value) in settings)
                {
                    Lol(key, value);
                }

                return StatusCode(204);
            }, Request, respType: null, modelId: null, methodKey: "api/usersettings:Post");

            void Lol(string key, string value)
            {
                if (value != null)
                {
                    Utils.Core.SetUserAttribute(Utils.GetUserId(User), null, null, key, value);
                }
            }
        }

        [Route("/api/usersetting/{key}/{value}")]
        [ProcessAnalyzerAuthorize]
        [HttpPut]
        public IActionResult SetUserSetting(string key, string value)
        {
            return Utils.ProcessCoreInterfaceCall(_ =>
            {
                // Unlike Post, there is no null check on value here.
                Utils.Core.SetUserAttribute(Utils.GetUserId(User), null, null, key, value);
                return StatusCode(204);
            }, Request, methodKey: $"api/usersetting/{key}/{value}:SetUserSetting");
        }
    }
}
