/*
 * Accepts a batch of system settings over POST and writes them through SystemSettingsService
 * inside Utils.ProcessCoreInterfaceCall, passing the sorted setting names as extra call details.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    [ApiController]
    [Route("api/systemsettings")]
    public class SystemSettingsController : BaseController
    {
        [ProcessAnalyzerAuthorize]
        [HttpPost]
        public IActionResult Post([FromBody] SystemSettingsRequest? settings)
        {
            // Model validation runs first, so an invalid body answers 400 with the validation
            // errors rather than a bare 400.
            if (!ModelState.IsValid) return BadRequest(ModelState);
            if (settings == null) return BadRequest();
            return Utils.ProcessCoreInterfaceCall(
                _ =>
                {
                    // The write through the API keeps the API's restrictions and allows no secrets.
                    SystemSettingsService.Set(Utils.Core, settings);
                    return Ok();
                },
                Request,
                functionName: "SystemSettingsController.Post",
                additionalInfo: new Dictionary<string, string>()
                {
                    ["settingNames"] = string.Join(", ", settings.Keys.OrderBy(key => key, StringComparer.Ordinal)),
                }
            );
        }
    }
}
