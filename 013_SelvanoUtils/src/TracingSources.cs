using System.Diagnostics;
using Microsoft.Data.SqlClient;

namespace Selvano.Utils
{
    public static class TracingSources
    {
        public const string ProcessAnalyzer = "SELVANO.ProcessAnalyzer";
        public const string ScriptLauncher = "SELVANO.ScriptLauncher";

        /// <summary>
        /// Each source name joins a prefix and a suffix, e.g. "SELVANO.ScriptLauncher.RunScript";
        /// listeners subscribe by these exact names.
        /// </summary>
        public static readonly ActivitySource RunScriptActivitySource = new ActivitySource($"{ScriptLauncher}.RunScript");
        public static readonly ActivitySource ExpressionQueryActivitySource = new ActivitySource($"{ProcessAnalyzer}.ExpressionQuery");
        public static readonly ActivitySource ExpressionLanguageActivitySource = new ActivitySource($"{ProcessAnalyzer}.ExpressionLanguage");
        public static readonly ActivitySource DatabaseOperationActivitySource = new ActivitySource($"{ProcessAnalyzer}.DatabaseOperation");
    }
}
