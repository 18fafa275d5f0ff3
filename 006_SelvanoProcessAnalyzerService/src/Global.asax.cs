/*
 * Runs WebApiConfig.Register against the global Web API configuration when the ASP.NET application
 * starts.
 */
using System.Web;
using System.Web.Http;

namespace Selvano.ProcessAnalyzer.Service
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
