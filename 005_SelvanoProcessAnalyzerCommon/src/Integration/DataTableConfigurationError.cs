/*
 * Builds exceptions for invalid data table configuration. Make writes the error code's name under
 * the "code" parameter and wraps the context through CreateException as an invalid-input error.
 */
using System;
using System.Collections.Generic;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Integration;

internal class DataTableConfigurationError : ErrorContext
{
    public DataTableConfigurationError(Exception innerException, Dictionary<string, object> parameters)
        : base("Data table configuration exception", innerException, null, ExceptionCodes.InputDataInvalid, parameters)
    {
    }

    public static Exception Make(DataTableConfigurationErrorCode code, Dictionary<string, object>? parameters = null)
    {
        return Make(code, null, parameters);
    }

    public static Exception Make(DataTableConfigurationErrorCode code, Exception? innerException, Dictionary<string, object>? parameters = null)
    {
        // A dictionary the caller passes in is reused as is, so the "code" entry is written into
        // the caller's own dictionary and replaces any "code" key already there.
        var exceptionParams = parameters ?? new Dictionary<string, object>();
        exceptionParams["code"] = code.ToString();
        var context = new DataTableConfigurationError(innerException!, exceptionParams);
        return CreateException<DataTableConfigurationError>(context);
    }
}
