/*
 * Builds PySpark script text for a dataframe as a chain of method calls and runs it through a
 * SparkConnection. Deriving a frame creates a new instance with a fresh id, the parent's call
 * chain plus one more call, the parent's variable definitions plus any new ones, and its own copy
 * of the import list. Run writes the import lines, then the variable definition lines, then
 * display(...) around the joined chain, and sends the whole text to the connection as Python. A
 * non-table result is wrapped in a one-cell table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using System.Runtime.CompilerServices;

namespace Selvano.Utils.Calc
{
    public class SparkDataFrame
    {
        SparkConnection _connection;
        string _id;
        IList<string> _scripts;
        IList<string> _variableDefinitions;
        Dictionary<string, List<string>> _imports = new Dictionary<string, List<string>>();

        public string Id { get { return _id; } }
        /// <summary>
        /// Joining with dots turns the parts into one call chain; for example spark.table("t") and
        /// filter(x) give spark.table("t").filter(x).
        /// </summary>
        public string Script { get { return String.Join(".", _scripts); } }
        /// <summary>
        /// Gives the definition lines followed by an assignment of the chain to this frame's unique
        /// id, so later script text can refer to the frame by that name.
        /// </summary>
        public string AsVariableDefinition { get { return string.Join("\n", _variableDefinitions) + "\n" + _id + "=" + Script; } }

        public SparkDataFrame(SparkConnection connection, string script)
        {
            _connection = connection;
            _id = PythonUtils.GetVariableName("df");
            _scripts = new string[] { script };
            _variableDefinitions = new string[0];
            AddImport("pyspark.sql", "functions as F");
        }

        public SparkDataFrame(SparkDataFrame parent, string subScript, string newVariableDefinitions = null, string replaceScriptsWith = null)
        {
            _connection = parent._connection;
            _id = PythonUtils.GetVariableName("df");
            // A non-null replaceScriptsWith discards the parent's whole chain and starts a new one
            // from it; variable definitions are still inherited.
            _scripts = (replaceScriptsWith != null ? new string[] { replaceScriptsWith } : parent._scripts).Concat(new string[] { subScript }).ToArray();
            _variableDefinitions = (newVariableDefinitions == null ? parent._variableDefinitions : parent._variableDefinitions.Concat(new string[] { newVariableDefinitions }).ToArray());
            // Each import list is copied, so AddImport on the child does not change the parent.
            _imports = parent._imports.ToDictionary(key => key.Key, val => new List<string>(val.Value));
        }

        public override string ToString()
        {
            // The template "{0}" leaves the chain unwrapped, so the description shows the plain
            // script rather than a display call.
            return "SparkDataFrame:" + _id + ":" + GetFullScript("{0}");
        }

        public string GetFullScript(string template = "display({0})")
        {
            // The chain is passed as a format argument, so braces inside the script are not read
            // as format placeholders.
            return String.Join("\n", _variableDefinitions) + "\n" + String.Format(template, Script);
        }

        private object Run()
        {
            var fullScript = GetFullScript("display({0})");
            // Each import line already ends with a line break and the lines are also joined with
            // one, so the lines come out separated by blank lines, for example from pyspark.sql
            // import functions as F.
            var importsScript = String.Join("\r\n", _imports.Select(import => "from " + import.Key + " import " + String.Join(",", import.Value) + "\r\n"));

            return _connection.Process(importsScript + fullScript, null, "python");
        }

        public SimpleDataTable RunAndGetResultAsDataFrame()
        {
            var obj = Run();
            // A tabular result is returned as it is; any other value becomes a single row with one
            // column named result.
            if (obj is SimpleDataTable)
                return (SimpleDataTable)obj;
            else
                return new SimpleDataTable(new object[][] { new object[] { obj } }, new string[] { "result" });
        }

        public string RunAndGetResultAsString()
        {
            return Convert.ToString(Run(), CultureInfo.InvariantCulture);
        }

        public SparkDataFrame AddSubScript(string subScript, string variableDefinitions = null, string replaceScriptsWith = null)
        {
            return new SparkDataFrame(this, subScript, variableDefinitions, replaceScriptsWith);
        }

        public void AddImport(string moduleName, string components)
        {

            List<string> importComponents;

            if (!_imports.TryGetValue(moduleName, out importComponents))
            {
                // The first component for a module creates its list; later calls append to it, so
                // one from-line lists every component, comma-separated, and duplicates are kept.
                _imports[moduleName] = (importComponents = new List<string>());
            }

            importComponents.Add(components);
        }
    }
}
