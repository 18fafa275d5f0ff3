namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Kinds of rows in the script log table (its Type column); script runs are the rows PaContext reads as Type 0.
    /// </summary>
    public static class ScriptLog
    {
        public enum TypeType
        {
            Script = 0
        }
    }
}
