using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.ProcessAnalyzer.Service.Models;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
  public class ExpressionController : BaseController
  {
    /// <summary>
    /// Perform a requested analysis query.
    /// </summary>
    /// <param name="configuration">Configuration of the expression query contained in the request body.</param>
    /// <param name="responseType">Optional. Specifies the data type of the response. Possible values include "object" or "jtoken".</param>
    /// <param name="stringifyValues">Optional. Converts all values in the response DataTable to strings in JSON format. Null values remain as null.</param>
    /// <param name="timeout">Optional. How long in milliseconds the server tries to run the expression, default from the Core. - 1 means wait forever. Not used for all the operations.</param>
    /// <param name="enableFullFunctionality">Optional. Allows the use of C# expressions.</param>
    [ProcessAnalyzerAuthorize]
    [Route("api/expression/query")]
    [HttpPost]
    public IActionResult RunExpressionAnalysis([FromBody] ExpressionQueryConfiguration configuration, string responseType = "", bool stringifyValues = false, int timeout = 0, bool enableFullFunctionality = false)
    {
      if (!ModelState.IsValid) return BadRequest(ModelState);
      // A body that binds to null passes model validation but is still rejected.
      if (configuration is null) return BadRequest();

      // Zero means the core's default query timeout. Other values, including -1, pass through
      // unchanged.
      timeout = timeout == 0 ? CoreInterface.Instance.QueryTimeout : timeout;
      // The query-string flag always overwrites any value sent in the body.
      configuration.ExpressionsEnableFullFunctionality = enableFullFunctionality;

      // Copy of the body plus the query options, handed to the call as requestData.
      var requestData = JObject.FromObject(configuration, Selvano.Utils.Constants.JsonSerializerInstance);
      requestData["ResponseType"] = responseType;
      requestData["StringifyValues"] = stringifyValues;
      requestData["Timeout"] = timeout;

      return ProcessCoreInterfaceCall(
        _ =>
        {
          // A null query result produces Ok with a null body.
          var result = Core.AnalysisManager.RunExpressionQuery(configuration, out _)?.Collect();
          // The table is written with its columns and rows, whatever the response type.
          var converter = new SimpleDataTable.JsonConverter(true, stringifyValues);
          // The table is serialized with the custom converter and parsed back into a generic
          // object. The framework then writes the converter's shape instead of serializing
          // SimpleDataTable directly.
          var json = result == null ? null : JsonConvert.SerializeObject(result, converter);
          var settings = new JsonSerializerSettings();
          // With stringified values, date-like strings are kept as strings on the re-read instead
          // of becoming DateTime values.
          if (stringifyValues) settings.DateParseHandling = DateParseHandling.None;
          var response = json == null ? null : JsonConvert.DeserializeObject(json, settings);
          return Ok(response);
        },
        Request, responseType.CopyTo("responseType", stringifyValues.CopyTo("stringifyValues", configuration.ToStringDictionary())),
        null, "ExpressionController.RunExpressionAnalysis", false, timeout,
        requestData: requestData
        );
    }

    /// <summary>
    /// Perform a requested analysis expression operation.
    /// </summary>
    /// <param name="configuration">Configuration of the expression contained in the request body.</param>
    /// <param name="timeout">Optional. How long in milliseconds the server tries to run the expression, default from the Core. - 1 means wait forever.</param>
    /// <param name="enableFullFunctionality">Optional. Allows the use of C# expressions.</param>
    [ProcessAnalyzerAuthorize]
    [Route("api/expression")]
    [HttpPost]
    public IActionResult RunExpression([FromBody] ExpressionConfiguration configuration, int timeout = 0, bool enableFullFunctionality = false)
    {
      if (!ModelState.IsValid) return BadRequest(ModelState);
      if (configuration is null) return BadRequest();

      timeout = timeout == 0 ? CoreInterface.Instance.QueryTimeout : timeout;
      configuration.ExpressionsEnableFullFunctionality = enableFullFunctionality;
      return ProcessCoreInterfaceCall(
        _ => Ok(JToken.Parse(Selvano.Utils.Calc.Functions.ToJson(Core.AnalysisManager.RunExpression(configuration), Formatting.None, false, false))),
        Request, configuration.ToStringDictionary(), null, "ExpressionController.RunExpression", false, timeout, requestData: new { configuration });
    }
  }
}
