/*
 * Declares plain data types for the analyzer: enums with fixed numeric values and structs of
 * public mutable fields, with no behaviour or shared state.
 */
namespace Selvano.ProcessAnalyzer.Common {
    /// <summary>
    /// Values are explicit and leave gaps, so an integer cast to this enum matches a named member
    /// only at these exact numbers.
    /// </summary>
    public enum ServiceAnalysisType {
        Path = 3,
        UserPermissions = 11,
        OperationLog = 12,
        Influencers = 14,
        DataTable = 18,
        Etl = 19,
        EtlReport = 20,
        RunScript = 25,
        DurationInfluence = 29,
        FilterReport = 30,
        ScriptLogReport = 32,
        KPI = 33
    }

    /// <summary>
    /// As a struct it is copied on assignment, and a default instance has zero numbers and a null
    /// name.
    /// </summary>
    public struct ServiceColor {
        public short knownColor;
        public string name;
        public short state;
        public long value;
    }

    public struct ServicePointF {
        public float x;
        public float y;
    }

    public struct ServiceRectangleF {
        public float height;
        public float width;
        public float x;
        public float y;
    }

    public enum ServiceScriptParameterError {
        /// <summary>
        /// Being zero, this is what a default or uninitialised value reads as.
        /// </summary>
        NoError = 0,
        ParameterMissing = 1,
        InvalidValue = 2
    }

    public enum ServiceScriptScriptLanguage {
        SQL = 0,
        Expression = 1
    }

    public enum ServiceStringAlignment {
        Near = 0,
        Center = 1,
        Far = 2
    }
}
