using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.ScriptLauncher.Properties;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.ScriptLauncher
{
    /// <summary>
    /// Runs one script by id through the service (ConnectionType WebAPI) or the database (ConnectionType SQL) and writes
    /// its log to LogFilePath and its result tables to OutputDirectory; exits with code 1 when the run fails.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Section "Application" of appsettings.json, then the environment (Application__ScriptId), then the command line (--Application:ScriptId=1).
            var section = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", true)
                .AddEnvironmentVariables()
                .AddCommandLine(args)
                .Build()
                .GetSection(ApplicationOptions.Application);
            var options = section.Get<ApplicationOptions>() ?? new ApplicationOptions();
            section.Bind(Common.Properties.Settings.Default);
            section.Bind(Selvano.Utils.Properties.Settings.Default);

            // The log4net section of the .config file writes through RollingFileWithActivityLogAppender to %property{LogFilePath}.
            Log.RegisterFileLogWriter(options.LogFilePath);

            var connectionSettings = options.ConnectionType == "SQL"
                ? new Dictionary<string, string> { ["ConnectionType"] = "Database", ["ConnectionString"] = options.SqlDatabaseConnectionString }
                : new Dictionary<string, string> { ["ConnectionType"] = "Service", ["ServiceUrl"] = options.ServiceUrl };
            connectionSettings["LogOnName"] = options.LogOnName;
            connectionSettings["Password"] = options.Password;

            var parameters = new Dictionary<string, string>(options.Parameters ?? new Dictionary<string, string>());
            if (options.ScriptId.HasValue) parameters["ScriptId"] = options.ScriptId.Value.ToString(CultureInfo.InvariantCulture);
            if (options.ProjectId.HasValue) parameters["ProjectId"] = options.ProjectId.Value.ToString(CultureInfo.InvariantCulture);
            if (options.ModelId.HasValue) parameters["ModelId"] = options.ModelId.Value.ToString(CultureInfo.InvariantCulture);
            if (options.FilterId.HasValue) parameters["FilterId"] = options.FilterId.Value.ToString(CultureInfo.InvariantCulture);

            // In SQL mode the core runs here: the expression language's function libraries and context types, as the service registers them.
            if (options.ConnectionType == "SQL")
                Common.Core.InMemory.Calc.Context.BaseContext.RegisterContextTypes();

            Common.Utils.RunScriptAndOutputToLog(connectionSettings, parameters, null, result => WriteResults(result, options.OutputDirectory));
        }

        /// <summary>
        /// Writes each table the script returned to OutputDirectory as a CSV file named by its sheet name.
        /// </summary>
        private static void WriteResults(EtlAnalysis result, string outputDirectory)
        {
            if (result.Result.TryGetValue("MessageText", out var message)) Log.WriteLogEntry("Script message: " + message);
            if (string.IsNullOrEmpty(outputDirectory)) return;

            Directory.CreateDirectory(outputDirectory);
            int counter = 1;
            foreach (var rowData in (result.ChildAnalyses ?? Enumerable.Empty<GenericAnalysis>()).OfType<AnalysisRowData>().Where(item => item.Contents != null))
            {
                var sheetName = rowData.Settings?.SheetName;
                if (string.IsNullOrEmpty(sheetName))
                    sheetName = "ScriptRunResult-" + (counter++);
                var fileName = Path.Combine(outputDirectory, Functions.SanitizeFileName(sheetName + ".csv"));

                Log.WriteLogEntry("Store to '" + fileName + "'.");
                using (var stream = File.Create(fileName))
                {
                    rowData.Contents.ExportAsCsv(stream, true);
                }
            }
        }
    }
}
