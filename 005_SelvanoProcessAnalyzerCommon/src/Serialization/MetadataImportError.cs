/*
 * Builds the exceptions raised for metadata import failures, each tagged with a restore error
 * code.
 */
using Selvano.ProcessAnalyzer.Common.Sql.DataServices.MetadataSnapshotting;
using Selvano.Utils;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Serialization;


internal class MetadataImportError : ErrorContext
{
    public MetadataImportError(Exception innerException, Dictionary<string, object> parameters)
        : base("Import exception", innerException, null,
               ExceptionCodes.MetadataImportFailure, parameters)
    {
    }

    public static Exception Make(MetadataRestoreErrorCode code, Dictionary<string, object> parameters = null)
    {
        return Make(code, null, parameters);
    }

    public static Exception Make(MetadataRestoreErrorCode code, Exception innerException, Dictionary<string, object> parameters = null)
    {
        // The code's enum name is stored under key code in the caller's own dictionary, or in a
        // new one when none is given, replacing any code entry already present.
        var data = parameters ?? [];

        data["code"] = code.ToString();

        // CreateException from the base turns this error context into the exception the caller
        // throws.
        return CreateException<MetadataImportError>(new MetadataImportError(innerException, data));
    }
}
