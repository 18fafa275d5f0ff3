/*
 * Serves two POST endpoints that evaluate expressions through Utils.Core.AnalysisManager inside
 * Utils.ProcessCoreInterfaceCall and return the result as JSON. The query endpoint serializes its
 * output with SimpleDataTable.JsonConverter and then parses that text back into a generic JSON
 * object for the response. The plain expression endpoint turns its value into JSON text with
 * Calc.Functions.ToJson and parses it as a JToken.
 */
using Selvano.ProcessAnalyzer.Service.Api.Auth;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Service.Api.Controllers
{
    /// <summary>
    /// Controller for expressions 
    /// </summary>
    public class ExpressionController : BaseController
    {
        /// <summary>
        /// Runs an expression query.
        ///
        /// POST api/expression/query
        ///
        /// </summary>
        /// <returns>Query result JSON</returns>
        [Route("api/expression/query")]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult RunExpressionAnalysis(ExpressionQueryConfiguration configuration, string responseType = "", bool stringifyValues = false)
        {
            return Utils.ProcessCoreInterfaceCall((parameters) =>
            {
                var output = Utils.Core.AnalysisManager.RunExpressionQuery(configuration);
                // responseType is compared to "object" after lowercasing, so "Object" selects
                // object output; any other value, including the default "", gives false.
                var converter = new SimpleDataTable.JsonConverter(responseType.ToLower().Equals("object"), stringifyValues);
                var json = JsonConvert.SerializeObject(output, converter);
                var settings = new JsonSerializerSettings();
                // With stringifyValues on, DateParseHandling.None keeps date-like strings as
                // strings when the JSON is parsed back, instead of turning them into DateTime
                // values.
                if (stringifyValues)
                {
                    settings.DateParseHandling = DateParseHandling.None;
                }
                // Parsing the JSON back into an object lets Ok serialize the converter's shape
                // unchanged.
                object result = JsonConvert.DeserializeObject(json, settings);
                return Ok(result);
                }, Request, responseType.CopyTo("responseType", stringifyValues.CopyTo("stringifyValues", configuration.ToStringDictionary(), false), false), null, "ExpressionController.RunExpressionAnalysis", false);
        }


        /// <summary>
        /// Runs an expression.
        ///
        /// POST api/expression
        /// 
        /// </summary>
        /// <returns>Expression result JSON</returns>
        [Route("api/expression")]
        [HttpPost]
        [ProcessAnalyzerAuthorize]
        public IHttpActionResult RunExpression(ExpressionConfiguration configuration)
        {
            return Utils.ProcessCoreInterfaceCall((parameters) =>
            {
                var value = Utils.Core.AnalysisManager.RunExpression(configuration);
                var json = Selvano.Utils.Calc.Functions.ToJson(value);

                // Parsing to a JToken makes the response JSON structure rather than one quoted
                // string.
                return Ok(JToken.Parse(json));
                }, Request, configuration.ToStringDictionary(), null, "ExpressionController.RunExpression", false);
        }
    }
}
