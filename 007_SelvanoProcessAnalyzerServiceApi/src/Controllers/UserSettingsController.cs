using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Script.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Api.Commons;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Service.Api.Auth;
using static Selvano.ProcessAnalyzer.Service.Api.Commons.Utils;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    /// <summary>
    /// User settings controller. 
    /// </summary>
    public class UserSettingsController : BaseController
    {

        /// <summary>
        /// Sets the current user's settings.
        /// </summary>
        /// <param name="settings">Settings to set.</param>
        /// <returns>Http status code (no content)</returns>
        [ResponseType(typeof(void))]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult Post(UserSettings settings)
        {
            // Call core function.
            return ProcessCoreInterfaceCall(p =>
            {
                // An invalid model returns 400 before anything is serialized or stored.
                if (!ModelState.IsValid) return BadRequest(ModelState);
                var js = new JavaScriptSerializer();
                // The whole settings object is stored as one JSON string under a single attribute,
                // so each post replaces all earlier UI settings instead of merging them.
                var json = js.Serialize(settings);
                // Userattribute key WebUiSettings is a reserved keyword!
                Core.SetUserAttribute(GetUserId(User), null, "WebUiSettings", json);
                return StatusCode(HttpStatusCode.NoContent);
            }, Request, User, settings, null, true, "UserSettingsController.Post");
        }

        /// <summary>
        /// Sets the current user's key-value pair.
        /// </summary>
        /// <param name="key">User seting key.</param>
        /// <param name="value">User setting value.</param>
        /// <returns>Http status code (no content)</returns>
        [Route("api/usersetting/{key}/{value}")]
        [ResponseType(typeof(void))]
        [HttpPut]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult SetUserSetting(string key, string value)
        {
            // Call core function.
            return ProcessCoreInterfaceCall(p =>
            {
                // Userattribute key WebUiSettings is a reserved keyword!
                Core.SetUserAttribute(GetUserId(User), null, key, value);
                // Key and value come from the route segments and are stored as given, so a key of
                // WebUiSettings writes the same attribute that Post fills.
                return StatusCode(HttpStatusCode.NoContent);
            }, Request, User, null, null, true, "UserSettingsController.SetUserSetting");

        }
    }
}
