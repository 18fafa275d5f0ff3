/*
 * Sets up Web API attribute and convention routing, JSON serialization and the error detail policy
 * at startup.
 */
using System.Linq;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Selvano.ProcessAnalyzer.Service
{
    public static class WebApiConfig 
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API routes
            config.MapHttpAttributeRoutes();

            // For example api/users/5/12 maps id=5 and projectId=12; both trailing segments are
            // optional.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}/{projectId}",
                defaults: new {id = RouteParameter.Optional, projectId = RouteParameter.Optional}
            );

            var jsonFormatter = config.Formatters.OfType<JsonMediaTypeFormatter>().First();
            // Reference loops are skipped instead of throwing during serialization, and dates are
            // written in ISO 8601 form.
            jsonFormatter.SerializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
            jsonFormatter.SerializerSettings.DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat;

            // Lets requests accepting text/html, such as from a browser, receive JSON.
            GlobalConfiguration.Configuration.Formatters.JsonFormatter.SupportedMediaTypes
                .Add(new MediaTypeHeaderValue("text/html"));

            // Error responses never carry exception details or stack traces.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Never;
        }
    }
}
