/*
 * Models a stored script with its declared inputs and run log, and converts it between service
 * objects, REST JSON, export JSON and database rows. There are two parallel storage paths, one
 * through the Entity Framework context PaContext and one through hand-written SQL on
 * SqlDatabaseOperation, each with its own GetScripts, WriteToDatabase, Import, Delete and run
 * start/finish pair. A run is recorded by calling OnScriptRunStarted, which inserts a log row and
 * keeps its id in RunLogId, and then OnScriptRunFinished, which updates that row; both must be
 * called on the same instance, in that order. MCP exposure lives in three exclusive flag bits that
 * McpPrimitiveType reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.SandboxScripting;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// A script (PA_SCRIPT) with its input parameters (PA_SCRIPT_PARAMETER) and run log
    /// (PA_SCRIPT_LOG). A script may be offered to MCP clients as a tool, a resource or a prompt;
    /// that choice is kept in bits of its flags.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class Script : IRowDataObject
    {
        #region Types

        /// <summary>
        /// Bits of SCR_FLAGS. The MCP bits are exclusive: a script is one kind of MCP primitive at most.
        /// </summary>
        [Flags]
        public enum FlagsType
        {
            None = 0,
            McpTool = 0x01,
            McpResource = 0x02,
            McpPrompt = 0x04,
            /// <summary>
            /// The mask covers all three MCP bits (0x07); McpPrimitiveTypeFromFlags masks with it
            /// and treats anything other than exactly one set bit as no primitive type.
            /// </summary>
            McpPrimitiveMask = McpTool | McpResource | McpPrompt
        }

        /// <summary>
        /// Not stored as such; it is mapped to and from the McpTool, McpResource and McpPrompt bits
        /// by McpPrimitiveTypeFromFlags and SetMcpPrimitiveTypeToFlags.
        /// </summary>
        public enum McpPrimitiveTypeType
        {
            Tool,
            Resource,
            Prompt
        }

        /// <summary>
        /// Stored as its integer in SCR_LANGUAGE, while Export writes the member name and the JSON
        /// readers parse names case-insensitively. Renumbering a member therefore breaks stored
        /// rows, and renaming one breaks existing exports.
        /// </summary>
        public enum ScriptLanguage
        {
            SQL = 0,
            Expression = 1
        }

        /// <summary>
        /// Where the script belongs: a project (ProjectId) or a model (ModelId).
        /// </summary>
        public enum ContextTypeType
        {
            Project,
            Model
        }

        /// <summary>
        /// The member name, through ToString, is the text that the PaContext OnScriptRunFinished
        /// writes to the log's result column.
        /// </summary>
        public enum RunResult
        {
            Success,
            Warnings,
            Error,
            Aborted
        }

        /// <summary>
        /// One value passed to a run.
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/ns/")]
        public class ScriptParameter
        {
            [DataMember] public string Key { get; set; }
            [DataMember] public string Value { get; set; }
        }

        /// <summary>
        /// A declared input of the script; a required one (flag bit 1) must be given to run it.
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/ns/")]
        public class InputParameter
        {
            /// <summary>
            /// Bit 0 of IntFlags. ValidateParameters reports an input with this bit as missing when
            /// its value is absent or empty.
            /// </summary>
            public const int FLAG_REQUIRED = 0x01;

            [DataMember] public long? Id { get; set; }
            [DataMember] public long? ScriptId { get; set; }
            [DataMember] public string Name { get; set; }
            [DataMember] public string Description { get; set; }
            /// <summary>
            /// IntType and IntFlags are copied as raw integers to and from SCP_TYPE and SCP_FLAGS.
            /// </summary>
            [DataMember] public int IntType { get; set; }
            [DataMember] public int IntFlags { get; set; }

            public bool IsRequired => (IntFlags & FLAG_REQUIRED) == FLAG_REQUIRED;
        }

        /// <summary>
        /// The SCR_CONFIGURATION JSON: the input and output schemas of an MCP primitive and the
        /// settings of the tool, resource or prompt.
        /// </summary>
        public class ScriptConfiguration
        {
            /// <summary>
            /// System.Text.Json matches property names case-sensitively by default, so the
            /// configuration JSON must use these exact names, such as InputSchema or McpTool.
            /// </summary>
            public JsonElement? InputSchema { get; set; }
            public JsonElement? OutputSchema { get; set; }
            public JsonElement? McpTool { get; set; }
            public JsonElement? McpResource { get; set; }
            public JsonElement? McpPrompt { get; set; }

            /// <summary>
            /// Every given part must be a JSON object.
            /// </summary>
            public bool IsValid()
            {
                // A part that is absent passes the check, so an empty configuration is valid. A
                // single part given as an array, a string or a number makes the whole
                // configuration invalid.
                return new[] { InputSchema, OutputSchema, McpTool, McpResource, McpPrompt }
                    .All(item => item == null || item.Value.ValueKind == JsonValueKind.Object);
            }

            public static ScriptConfiguration Parse(string json)
            {
                // Blank or null text gives null rather than an empty configuration. Malformed JSON
                // makes Deserialize throw, so reading Configuration or Parameters on such a script
                // throws as well.
                return string.IsNullOrWhiteSpace(json) ? null : System.Text.Json.JsonSerializer.Deserialize<ScriptConfiguration>(json);
            }
        }

        /// <summary>
        /// One run of a script (a PA_SCRIPT_LOG row).
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/ns/")]
        public class LogEntry : IRowDataObject
        {
            /// <summary>
            /// This nested FlagsType is separate from Script.FlagsType. Its Canceled bit is the one
            /// that UpdateLogRecord sets and that GetScriptRunLog reports as Aborted.
            /// </summary>
            [Flags]
            public enum FlagsType
            {
                None = 0,
                Canceled = 0x01
            }

            [DataMember] public long? Id { get; set; }
            [DataMember] public long? ScriptId { get; set; }
            [DataMember] public int IntType { get; set; }
            [DataMember] public int IntFlags { get; set; }
            [DataMember] public DateTime? StartTime { get; set; }
            [DataMember] public DateTime? EndTime { get; set; }
            [DataMember] public int? UserId { get; set; }
            [DataMember] public string Result { get; set; }
            [DataMember] public string Log { get; set; }
            [DataMember] public string AdditionalData { get; set; }
            [DataMember] public long? OperationId { get; set; }

            /// <summary>
            /// Flags is a typed view over IntFlags. Only IntFlags is a data member, so
            /// serialization carries the raw integer.
            /// </summary>
            public FlagsType Flags { get => (FlagsType)IntFlags; set => IntFlags = (int)value; }
            /// <summary>
            /// True whenever bit 0 is set, whatever the other bits hold.
            /// </summary>
            public bool IsCanceled => (Flags & FlagsType.Canceled) == FlagsType.Canceled;

            /// <summary>
            /// Null Type and Flags columns become 0; every other column is copied as it is.
            /// </summary>
            public static LogEntry CreateFromDatabase(DbScriptLog log)
            {
                return new LogEntry
                {
                    Id = log.Id, ScriptId = log.ScriptId, IntType = log.Type ?? 0, IntFlags = log.Flags ?? 0, StartTime = log.StartTime, EndTime = log.EndTime,
                    UserId = log.UserId, Result = log.Result, Log = log.Log, AdditionalData = log.AdditionalData, OperationId = log.OperationId
                };
            }

            /// <summary>
            /// From a row of the script log report (cells in the order of WriteRow).
            /// </summary>
            public static LogEntry CreateFromJsonToken(JToken row)
            {
                // Accepts a row either as an array of cells or as an object whose property values
                // are taken in property order. An object row must therefore list its properties in
                // the column order of WriteRow.
                var cells = row as JArray ?? new JArray(row.Children<JProperty>().Select(item => item.Value));
                // A cell that is missing or JSON null gives default(T): null for the nullable
                // types and 0 for int.
                T Cell<T>(int index) => cells.Count > index && cells[index].Type != JTokenType.Null ? cells[index].ToObject<T>() : default;
                // Cell 4 is skipped because WriteRow puts a user name or id text there, so UserId
                // stays null on this path.
                return new LogEntry
                {
                    Id = Cell<long?>(0), ScriptId = Cell<long?>(1), StartTime = Cell<DateTime?>(2), EndTime = Cell<DateTime?>(3),
                    IntType = Cell<int>(5), IntFlags = Cell<int>(6), Result = Cell<string>(7), Log = Cell<string>(8), AdditionalData = Cell<string>(9), OperationId = Cell<long?>(10)
                };
            }

            /// <summary>
            /// Rows sort by id; an entry without an id sorts as 0.
            /// </summary>
            public object Order => Id ?? 0;

            /// <summary>
            /// When this is null, user ids are written as invariant digits rather than names.
            /// </summary>
            public Func<Type, long, string> NameConverter { get; set; }

            /// <summary>
            /// The cells follow the columns of ScriptLogReportAnalysis.
            /// </summary>
            public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
            {
                // The user cell holds the NameConverter's text when a converter is set, otherwise
                // the id in invariant digits. A null UserId leaves the cell null.
                contents.AddRow(new object[] { Id, ScriptId, StartTime, EndTime, UserId == null ? null : NameConverter != null ? NameConverter(typeof(User), UserId.Value) : UserId.Value.ToString(CultureInfo.InvariantCulture),
                    IntType, IntFlags, Result, Log, AdditionalData, OperationId });
            }

            /// <summary>
            /// Report variant that resolves users from a prepared id-to-name map and falls back to
            /// the digits for users missing from it; for example, UserId 7 absent from the map
            /// gives "7".
            /// </summary>
            internal void WriteRow(SimpleDataTable contents, IDictionary<int, string> userNames)
            {
                contents.AddRow(new object[] { Id, ScriptId, StartTime, EndTime, UserId == null ? null : userNames.TryGetValue(UserId.Value, out var name) ? name : UserId.Value.ToString(CultureInfo.InvariantCulture),
                    IntType, IntFlags, Result, Log, AdditionalData, OperationId });
            }
        }

        /// <summary>
        /// The log of one run as the run log view shows it.
        /// </summary>
        public class ScriptRunLog
        {
            public long RunId { get; set; }
            public long OperationId { get; set; }
            /// <summary>
            /// Holds only the text from the requested position on, so a caller that polls can pass
            /// the length it already has and receive just the new part.
            /// </summary>
            public string Log { get; set; }
            /// <summary>
            /// Exceptions carries the row's AdditionalData column, and AdditionalInformation
            /// carries its Result column.
            /// </summary>
            public string Exceptions { get; set; }
            public bool Aborted { get; set; }
            public bool Finished { get; set; }
            public string AdditionalInformation { get; set; }
        }

        /// <summary>
        /// The answer of a synchronous run: the log, the message, the error of a failed run and the
        /// tables the script returned.
        /// </summary>
        [DataContract(Namespace = "http://www.vendor.example/ns/")]
        public class ScriptResult
        {
            [DataMember] public string Log { get; set; }
            [DataMember] public string ScriptMessage { get; set; }
            [DataMember] public string Error { get; set; }
            /// <summary>
            /// Starts as an empty list so that the JSON constructor can add to it without a null
            /// check.
            /// </summary>
            [DataMember] public List<AnalysisRowData> Data { get; set; } = new List<AnalysisRowData>();

            public ScriptResult()
            {
            }

            /// <summary>
            /// From the JSON the service answers (Log, ScriptMessage, Error, Data).
            /// </summary>
            public ScriptResult(ICoreInterface core, JObject json)
            {
                // Keys match case-insensitively, and a missing key leaves its property null.
                Log = (string)json.GetValue("Log", StringComparison.OrdinalIgnoreCase);
                ScriptMessage = (string)json.GetValue("ScriptMessage", StringComparison.OrdinalIgnoreCase);
                Error = (string)json.GetValue("Error", StringComparison.OrdinalIgnoreCase);
                // Data that is absent or is not an array leaves the list empty, and non-object
                // items inside the array are skipped.
                if (json.GetValue("Data", StringComparison.OrdinalIgnoreCase) is JArray data)
                {
                    foreach (var item in data.OfType<JObject>())
                    {
                        var parameters = item.GetValue("Parameters", StringComparison.OrdinalIgnoreCase)?.ToObject<Dictionary<string, string>>();
                        // Each table becomes an ETL-type analysis with the default translator and
                        // the item's Parameters map. Contents is deserialized straight into
                        // SimpleDataTable, so the JSON must match that type's shape.
                        var analysis = new AnalysisRowData(core, Translator.GetDefaultTranslator(), AnalysisType.Etl, null, parameters)
                        {
                            Contents = item.GetValue("Contents", StringComparison.OrdinalIgnoreCase)?.ToObject<SimpleDataTable>()
                        };
                        Data.Add(analysis);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// MatchesParameters reads these keys. The three MCP keys can be combined, and then a
        /// script must satisfy all of them; because a script has at most one primitive kind, any
        /// two of these keys together match nothing.
        /// </summary>
        public const string GetAllParameter = "GetAll";
        public const string McpToolsOnlyParameter = "McpToolsOnly";
        public const string McpResourcesOnlyParameter = "McpResourcesOnly";
        public const string McpPromptsOnlyParameter = "McpPromptsOnly";

        /// <summary>
        /// Null until the script is first stored. Both WriteToDatabase overloads use a null Id to
        /// choose an insert over an update.
        /// </summary>
        [DataMember] public long? Id { get; set; }
        [DataMember] public long? ProjectId { get; set; }
        [DataMember] public long? ModelId { get; set; }
        [DataMember] public long? UserId { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public string ScriptText { get; set; }
        [DataMember] public ScriptLanguage Language { get; set; }
        [DataMember] public string Group { get; set; }
        [DataMember] public string Tags { get; set; }
        /// <summary>
        /// The raw SCR_FLAGS value; Flags and McpPrimitiveType are views over it.
        /// </summary>
        [DataMember] public int IntFlags { get; set; }
        /// <summary>
        /// Stored verbatim in SCR_CONFIGURATION; the write paths store it without parsing it.
        /// </summary>
        [DataMember] public string ConfigurationJson { get; set; }
        [DataMember] public DateTime? CreatedDate { get; set; }
        [DataMember] public int? CreatedByUserId { get; set; }
        [DataMember] public DateTime? LastModifiedDate { get; set; }
        [DataMember] public int? LastModifiedByUserId { get; set; }
        /// <summary>
        /// Only the SQL GetScripts fills this from PA_SCRIPT_PARAMETER; the Script(DbScript)
        /// constructor leaves it empty.
        /// </summary>
        [DataMember] public List<InputParameter> InputParameters { get; set; } = new List<InputParameter>();
        /// <summary>
        /// The PaContext GetScripts fills this only when IncludeScriptLogs is set. The SQL
        /// WriteToDatabase inserts these entries as new log rows when writeLogs is true.
        /// </summary>
        [DataMember] public List<LogEntry> Log { get; set; }

        /// <summary>
        /// An alias of Title, which maps to DbScript.Name and SCR_TITLE.
        /// </summary>
        public string Name { get => Title; set => Title = value; }
        public FlagsType Flags { get => (FlagsType)IntFlags; set => IntFlags = (int)value; }
        /// <summary>
        /// A set ModelId wins, so a script that has both a model and a project counts as a model
        /// script.
        /// </summary>
        public ContextTypeType ContextType => ModelId != null ? ContextTypeType.Model : ContextTypeType.Project;
        /// <summary>
        /// Parsed again from ConfigurationJson on every access; blank text gives null.
        /// </summary>
        public ScriptConfiguration Configuration => ScriptConfiguration.Parse(ConfigurationJson);

        /// <summary>
        /// The parameters of a run named by the declared inputs: the input parameters and the
        /// properties of the configuration's input schema.
        /// </summary>
        public IEnumerable<string> Parameters => InputParameters.Select(item => item.Name)
            .Concat(Configuration?.InputSchema is JsonElement schema && schema.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object
                ? properties.EnumerateObject().Select(item => item.Name) : Enumerable.Empty<string>())
            .Distinct();

        /// <summary>
        /// The log row of the run started last (OnScriptRunStarted).
        /// </summary>
        public long RunLogId { get; private set; }

        /// <summary>
        /// When set, the run's log goes to this function instead of PA_SCRIPT_LOG.
        /// </summary>
        public Func<string, ErrorCode, long?, string> LogWriterOverrideFunc { get; set; }

        #region MCP

        /// <summary>
        /// Reads and writes through IntFlags. The getter yields null when no MCP bit or more than
        /// one is set. The setter clears every MCP bit before setting one, so assigning null
        /// withdraws the script from MCP while the other flag bits stay.
        /// </summary>
        public McpPrimitiveTypeType? McpPrimitiveType
        {
            get => McpPrimitiveTypeFromFlags(Flags);
            set => Flags = SetMcpPrimitiveTypeToFlags(Flags, value);
        }

        /// <summary>
        /// Each of these is true only for its own kind, so at most one of the three is true for a
        /// script.
        /// </summary>
        public bool CanBeUsedAsMcpTool => McpPrimitiveType == McpPrimitiveTypeType.Tool;
        public bool CanBeUsedAsMcpResource => McpPrimitiveType == McpPrimitiveTypeType.Resource;
        public bool CanBeUsedAsMcpPrompt => McpPrimitiveType == McpPrimitiveTypeType.Prompt;

        /// <summary>
        /// The name MCP clients call the script by: the title in lower case letters and digits,
        /// words joined by underscores, then a hyphen and the script id ("get_users-123").
        /// </summary>
        public string McpPrimitiveName
        {
            get
            {
                // For example, Title "Get Users (v2)!" is lower-cased, split on runs of
                // non-alphanumerics into get, users, v2 and an empty tail that the filter drops,
                // and with Id 123 gives "get_users_v2-123". Letters outside a-z, such as accented
                // ones, also act as separators.
                var words = Regex.Split((Title ?? "").ToLowerInvariant(), "[^a-z0-9]+").Where(item => item.Length > 0);
                var name = string.Join("_", words);
                // A title with no usable characters falls back to "script". A null Id interpolates
                // as nothing, which gives "script-" or "name-".
                return $"{(name.Length == 0 ? "script" : name)}-{Id}";
            }
        }

        /// <summary>
        /// A blank title falls back to the generated name, which is then "script-" followed by the
        /// id.
        /// </summary>
        public string TitleForMcpPrimitive => string.IsNullOrWhiteSpace(Title) ? McpPrimitiveName : Title;

        public static McpPrimitiveTypeType? McpPrimitiveTypeFromFlags(FlagsType flags)
        {
            // Only a single exact bit matches. For example, flags 0x09 mask to 0x01 and give Tool,
            // while 0x03 gives null.
            return (flags & FlagsType.McpPrimitiveMask) switch
            {
                FlagsType.McpTool => McpPrimitiveTypeType.Tool,
                FlagsType.McpResource => McpPrimitiveTypeType.Resource,
                FlagsType.McpPrompt => McpPrimitiveTypeType.Prompt,
                _ => null
            };
        }

        /// <summary>
        /// Replaces the MCP bits by those of the given type (none for null); other bits stay.
        /// </summary>
        public static FlagsType SetMcpPrimitiveTypeToFlags(FlagsType flags, McpPrimitiveTypeType? type)
        {
            // Clearing first keeps the bits exclusive: switching a tool (0x01) to a resource gives
            // 0x02, not 0x03.
            flags &= ~FlagsType.McpPrimitiveMask;
            return type switch
            {
                McpPrimitiveTypeType.Tool => flags | FlagsType.McpTool,
                McpPrimitiveTypeType.Resource => flags | FlagsType.McpResource,
                McpPrimitiveTypeType.Prompt => flags | FlagsType.McpPrompt,
                _ => flags
            };
        }

        /// <summary>
        /// Runs the script for an MCP call with the call's arguments (objects as JSON) and returns
        /// its message, or the text of its first result table when there is no message.
        /// </summary>
        public Task<object> McpCallHandler(string name, ICoreInterface core, IDictionary<string, object> arguments, CancellationToken cancellationToken, bool readOnlyHint)
        {
            // Run is evaluated before Task.FromResult wraps its value. A failure therefore throws
            // from McpCallHandler itself and does not come back as a faulted task.
            object Run()
            {
                // The token is checked once, here, before the run; RunScript itself receives no
                // token.
                cancellationToken.ThrowIfCancellationRequested();
                // Every argument becomes a string or null. JSON strings are unwrapped, other JSON
                // keeps its raw text, and formattable values use the invariant culture; for
                // example, JsonElement 3.5 gives "3.5", and the object {"a":1} gives that raw JSON
                // text.
                var parameters = arguments.ToDictionary(item => item.Key, item => item.Value switch
                {
                    null => null,
                    string text => text,
                    JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString(),
                    JsonElement element => element.GetRawText(),
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                    var other => other.ToString()
                });
                // A null Id runs script id 0.
                var analysis = core.RunScript(Id.GetValueOrDefault(), parameters);
                // When no analysis comes back, the MCP client receives null.
                if (analysis == null) return null;
                // A failed run becomes an exception carrying the run-time error text, or a generic
                // message when there is no error object.
                if (!analysis.RunSuccessful) throw UnsupportedOperation.Make(analysis.RunTimePasqlError?.SafeToString() ?? "Script run failed.");
                // When the script set MessageText, that text is the whole answer and no table is
                // returned.
                if (analysis.Result != null && analysis.Result.TryGetValue("MessageText", out var message)) return message;
                // Otherwise the first AnalysisRowData child's table is serialized with Json.NET,
                // and any later tables are left out.
                var table = analysis.ChildAnalyses?.OfType<AnalysisRowData>().FirstOrDefault()?.Contents;
                return table == null ? null : JsonConvert.SerializeObject(table);
            }

            // On the calling thread: the session and the operation of the MCP call are that thread's.
            return Task.FromResult(Run());
        }

        #endregion

        /// <summary>
        /// Sets only the text; every other member keeps its default, which means Language SQL, no
        /// flags and an empty input list.
        /// </summary>
        public Script(string scriptText)
        {
            ScriptText = scriptText;
        }

        /// <summary>
        /// Maps a stored row, with a null language or flags column becoming 0. ModelId, Group, Tags
        /// and InputParameters are not taken from the row.
        /// </summary>
        public Script(DbScript script)
        {
            Id = script.Id;
            ProjectId = script.ProjectId;
            UserId = script.UserId;
            Title = script.Name;
            Description = script.Description;
            ScriptText = script.Text;
            // Casting a number that is not a member gives an undefined enum value rather than an
            // error.
            Language = (ScriptLanguage)script.Language.GetValueOrDefault();
            IntFlags = script.Flags.GetValueOrDefault();
            ConfigurationJson = script.Configuration;
            CreatedDate = script.CreatedDate;
            CreatedByUserId = script.CreatedById;
            LastModifiedDate = script.LastModifiedDate;
            LastModifiedByUserId = script.LastModifiedById;
        }

        /// <summary>
        /// Returns the inputs that a run must have and lacks, as a failed script analysis; null when
        /// every required input is given.
        /// </summary>
        public EtlAnalysis ValidateParameters(ICoreInterface core, IDictionary<string, string> parameters)
        {
            // Only declared InputParameters that have the required bit are checked; names from the
            // configuration's input schema are not. A value that is absent or empty counts as
            // missing.
            var missing = InputParameters.Where(item => item.IsRequired && string.IsNullOrEmpty(parameters.GetParameterValue(item.Name, "", true))).Select(item => item.Name).ToList();
            if (!missing.Any()) return null;
            // For example, required inputs From and To that are both absent give "Script
            // parameters missing: From, To".
            var message = $"Script parameters missing: {string.Join(", ", missing)}";
            // The message goes into the RunTimePasqlError of a new EtlAnalysis over the script
            // text. McpCallHandler and OnScriptRunFinished read that same field for a failed run.
            return new EtlAnalysis(core, Translator.GetDefaultTranslator(), parameters, ScriptText)
            {
                RunTimePasqlError = new SandboxError(Id, new ErrorContext(message, null, null), null)
            };
        }

        #region Conversions

        public static Script CreateFromServiceObject(Service.Client.ServiceReference.Script script)
        {
            // ConfigurationJson is not copied from the service object. Null service inputs become
            // an empty list.
            return new Script(script.ScriptText)
            {
                Id = script.Id, ProjectId = script.ProjectId, ModelId = script.ModelId, UserId = script.UserId, Title = script.Title, Description = script.Description,
                Language = (ScriptLanguage)script.Language, Group = script.Group, Tags = script.Tags, IntFlags = script.IntFlags,
                CreatedDate = script.CreatedDate, CreatedByUserId = script.CreatedByUserId, LastModifiedDate = script.LastModifiedDate, LastModifiedByUserId = script.LastModifiedByUserId,
                InputParameters = script.InputParameters?.Select(item => new InputParameter { Id = item.Id, ScriptId = item.ScriptId, Name = item.Name, Description = item.Description, IntType = item.IntType, IntFlags = item.IntFlags }).ToList() ?? new List<InputParameter>()
            };
        }

        /// <summary>
        /// From the script JSON of the REST service: Id, ProjectId, Name, Description, Code,
        /// Language, Configuration and McpPrimitiveType (names in any case).
        /// </summary>
        public static Script CreateFromJson(JToken json)
        {
            // The cast throws InvalidCastException when the token is not a JSON object.
            var obj = (JObject)json;
            JToken Value(string name) => obj.GetValue(name, StringComparison.OrdinalIgnoreCase);
            var configuration = Value("Configuration");
            // Configuration may arrive as a JSON string, kept verbatim, or as an object,
            // re-serialized without indentation. When it is null or absent, the script has no
            // configuration.
            var script = new Script((string)Value("Code"))
            {
                Id = (long?)Value("Id"),
                ProjectId = (long?)Value("ProjectId"),
                Title = (string)Value("Name"),
                Description = (string)Value("Description"),
                ConfigurationJson = configuration == null || configuration.Type == JTokenType.Null ? null : configuration.Type == JTokenType.String ? (string)configuration : configuration.ToString(Formatting.None)
            };
            // Names match regardless of case, and Enum.TryParse also accepts a numeric string such
            // as "1". A missing or unknown value leaves the default, which is SQL and no MCP role.
            if (Enum.TryParse((string)Value("Language"), true, out ScriptLanguage language)) script.Language = language;
            // Setting McpPrimitiveType writes the MCP bit into IntFlags, and it is the only flag
            // this reader sets.
            if (Enum.TryParse((string)Value("McpPrimitiveType"), true, out McpPrimitiveTypeType mcpType)) script.McpPrimitiveType = mcpType;
            return script;
        }

        /// <summary>
        /// Copies the editable columns onto a row; ModelId, Id and the audit columns are not
        /// touched. The caller sets creation stamps on insert and modification stamps on insert and
        /// update.
        /// </summary>
        private DbScript ToDbScript(DbScript target)
        {
            target.ProjectId = ProjectId;
            target.UserId = (int?)UserId;
            target.Name = Title;
            target.Description = Description;
            target.Text = ScriptText;
            target.Language = (int)Language;
            target.Flags = IntFlags;
            target.Configuration = ConfigurationJson;
            return target;
        }

        /// <summary>
        /// The scripts as JSON (id, project, title, description, text, language, flags,
        /// configuration, group, tags and inputs), for CreateFromExport.
        /// </summary>
        public static string Export(ICoreInterface core, IEnumerable<Script> scripts)
        {
            // Language is written by name so that CreateFromExport can parse it. ConfigurationJson
            // goes out as a string property named Configuration, and the ids are written too.
            return JsonConvert.SerializeObject(scripts.Select(item => new
            {
                item.Id, item.ProjectId, item.ModelId, item.Title, item.Description, item.ScriptText, Language = item.Language.ToString(), item.IntFlags,
                Configuration = item.ConfigurationJson, item.Group, item.Tags, item.InputParameters
            }), Formatting.Indented);
        }

        /// <summary>
        /// Reads scripts written by Export. With "ProjectId" in the parameters they go to that
        /// project; the ids are kept so that an import can update existing scripts.
        /// </summary>
        public static IEnumerable<Script> CreateFromExport(string serialized, IDictionary<string, string> parameters)
        {
            // A ProjectId parameter overrides every script's own project; without it, the exported
            // project id is kept.
            var projectId = parameters.GetParameterValue("ProjectId", (long?)null, true);
            // Items of the array that are not JSON objects are skipped.
            return JArray.Parse(serialized).OfType<JObject>().Select(item =>
            {
                // Ids are kept, so writing these scripts updates the rows with those ids.
                // Project.ReadFromXml sets them to null afterwards so that its scripts are
                // inserted as new rows.
                var script = new Script((string)item["ScriptText"])
                {
                    Id = (long?)item["Id"],
                    ProjectId = projectId ?? (long?)item["ProjectId"],
                    ModelId = (long?)item["ModelId"],
                    Title = (string)item["Title"],
                    Description = (string)item["Description"],
                    IntFlags = (int?)item["IntFlags"] ?? 0,
                    ConfigurationJson = (string)item["Configuration"],
                    Group = (string)item["Group"],
                    Tags = (string)item["Tags"],
                    InputParameters = item["InputParameters"]?.ToObject<List<InputParameter>>() ?? new List<InputParameter>()
                };
                // A language name that does not parse leaves the language at SQL.
                if (Enum.TryParse((string)item["Language"], true, out ScriptLanguage language)) script.Language = language;
                return script;
            }).ToList();
        }

        #endregion

        #region Entity Framework (PaContext)

        /// <summary>
        /// Shared by both GetScripts paths. Each MCP filter that is set rejects scripts of any
        /// other kind, and a ProjectId parameter keeps only that project's scripts; for example,
        /// McpToolsOnly with ProjectId 5 keeps only the tools of project 5.
        /// </summary>
        private static bool MatchesParameters(Script script, IDictionary<string, string> parameters)
        {
            if (parameters.GetParameterValueAsBool(McpToolsOnlyParameter) && !script.CanBeUsedAsMcpTool) return false;
            if (parameters.GetParameterValueAsBool(McpResourcesOnlyParameter) && !script.CanBeUsedAsMcpResource) return false;
            if (parameters.GetParameterValueAsBool(McpPromptsOnlyParameter) && !script.CanBeUsedAsMcpPrompt) return false;
            var projectId = parameters.GetParameterValue("ProjectId", (long?)null, true);
            return projectId == null || script.ProjectId == projectId;
        }

        /// <summary>
        /// The scripts with the given ids (all with "GetAll", or no ids) that the user may read in
        /// their projects, with the built-in system scripts; internal use skips the permission check.
        /// </summary>
        public static IEnumerable<Script> GetScripts(ICoreInterface core, PaContext dbContext, IEnumerable<long> scriptIds, IDictionary<string, string> parameters, bool forInternalUse)
        {
            var ids = scriptIds?.ToHashSet();
            // Null ids mean every script, and GetAll ignores the given ids.
            var getAll = ids == null || parameters.GetParameterValueAsBool(GetAllParameter);
            var query = dbContext.Scripts.AsQueryable();
            if (!getAll) query = query.Where(item => ids.Contains(item.Id));
            // The rows are loaded before mapping, so the MCP, project and permission filters below
            // run in memory rather than in SQL.
            var scripts = query.ToList().Select(item => new Script(item)).ToList();

            IEnumerable<Script> result = scripts;
            // An in-memory core with a script manager adds its system scripts, filtered by the
            // same ids.
            if (core is Core.InMemoryCore inMemoryCore && inMemoryCore.ScriptManager != null)
                result = result.Concat(inMemoryCore.ScriptManager.SystemScripts.Where(item => getAll || ids.Contains(item.Id.GetValueOrDefault())));
            result = result.Where(item => MatchesParameters(item, parameters));
            // Scripts without a project, or with a negative project id, are kept without a check;
            // every other script needs Read permission on its project.
            if (!forInternalUse)
                result = result.Where(item => item.ProjectId == null || item.ProjectId < 0 || core.SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, item.ProjectId.Value));
            // With IncludeScriptLogs the list is materialized once, so that all logs can be read
            // in one query and grouped per script.
            if (parameters.GetParameterValueAsBool("IncludeScriptLogs"))
            {
                var list = result.ToList();
                var listIds = list.Where(item => item.Id != null).Select(item => item.Id.Value).ToList();
                var logs = dbContext.ScriptLogs.Where(item => item.ScriptId != null && listIds.Contains(item.ScriptId.Value)).OrderBy(item => item.Id).ToList().ToLookup(item => item.ScriptId.Value);
                // A script with no log rows gets an empty list, because the lookup yields an empty
                // group; a script without an id gets null.
                list.ForEach(item => item.Log = item.Id == null ? null : logs[item.Id.Value].Select(LogEntry.CreateFromDatabase).ToList());
                return list;
            }
            return result.ToList();
        }

        /// <summary>
        /// Inserts the script (no id) or updates it. Editing needs EditScripts in the project unless
        /// the permissions are not checked. (The inputs of current scripts are described by their
        /// configuration; PA_SCRIPT has no input table.)
        /// </summary>
        public void WriteToDatabase(ICoreInterface core, PaContext dbContext, bool checkPermissions)
        {
            // With checkPermissions false, or for a script without a project, nothing is checked.
            // Otherwise EditScripts is required before any change is made.
            if (checkPermissions && ProjectId != null)
                core.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.EditScripts }, ProjectId.Value);
            var userId = core.SessionManager.CurrentUserId;
            var now = DateTime.Now;
            // An Id that no longer exists in PA_SCRIPT falls through to an insert, which receives
            // a new id.
            DbScript row = Id == null ? null : dbContext.Scripts.FirstOrDefault(item => item.Id == Id.Value);
            if (row == null)
            {
                // A new row is stamped as created and modified by the current user at local time.
                row = ToDbScript(new DbScript { CreatedDate = now, CreatedById = userId, LastModifiedDate = now, LastModifiedById = userId });
                dbContext.Scripts.Add(row);
            }
            else
            {
                ToDbScript(row);
                row.LastModifiedDate = now;
                row.LastModifiedById = userId;
            }
            // After SaveChanges the generated id and the stamps are copied back, which is how a
            // new script learns its Id.
            dbContext.SaveChanges();
            Id = row.Id;
            CreatedDate = row.CreatedDate;
            CreatedByUserId = row.CreatedById;
            LastModifiedDate = row.LastModifiedDate;
            LastModifiedByUserId = row.LastModifiedById;
        }

        public static void Import(ICoreInterface core, PaContext dbContext, IEnumerable<Script> scripts, IDictionary<string, string> parameters)
        {
            // Each script is saved by its own SaveChanges call inside WriteToDatabase.
            foreach (var script in scripts) script.WriteToDatabase(core, dbContext, true);
        }

        public static void Delete(ICoreInterface core, PaContext dbContext, IEnumerable<long> scriptIds)
        {
            // The ids are listed once, so the same list drives the permission check, the log
            // removal and the script removal.
            var ids = scriptIds.ToList();
            var rows = dbContext.Scripts.Where(item => ids.Contains(item.Id)).ToList();
            // Every affected project is checked before anything is removed, so one missing
            // permission stops the whole delete.
            foreach (var row in rows.Where(item => item.ProjectId != null))
                core.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.EditScripts }, row.ProjectId.Value);
            // Logs are removed first, and all removals are saved together by a single SaveChanges
            // call.
            dbContext.ScriptLogs.RemoveRange(dbContext.ScriptLogs.Where(item => item.ScriptId != null && ids.Contains(item.ScriptId.Value)).ToList());
            dbContext.Scripts.RemoveRange(rows);
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Starts the log row of a run (RunLogId).
        /// </summary>
        public void OnScriptRunStarted(PaContext dbContext, DateTime startTime, IDictionary<string, string> parameters, long? operationId, int userId)
        {
            // The row starts with flags 0 and no end time, log or result. GetCurrentRunIdentifier
            // and GetScriptRunLog with current treat such an open row as a running script until
            // OnScriptRunFinished or UpdateLogRecord fills it.
            var row = new DbScriptLog { ScriptId = Id, StartTime = startTime, UserId = userId, OperationId = operationId, Flags = 0, Type = (int)ScriptLog.TypeType.Script };
            dbContext.ScriptLogs.Add(row);
            dbContext.SaveChanges();
            // OnScriptRunFinished needs this id; starting another run on the same object replaces
            // it.
            RunLogId = row.Id;
        }

        /// <summary>
        /// Ends the log row of the run with the log, the run's result (Success, Error or Aborted) and the error.
        /// The result column is kept short: the log-type index of PA_SCRIPT_LOG includes it.
        /// </summary>
        public void OnScriptRunFinished(PaContext dbContext, EtlAnalysis analysis, IDictionary<string, string> parameters, bool isExpression)
        {
            // Cancellation decides the result only for an unsuccessful run. A run that succeeds
            // after a cancel request is recorded as Success while the Canceled flag is still set
            // from IsCancellationRequested.
            var result = analysis.RunSuccessful ? RunResult.Success : analysis.IsCancellationRequested ? RunResult.Aborted : RunResult.Error;
            // The log replaces any earlier text because append is false. The error text goes to
            // AdditionalData only for a failed run.
            UpdateLogRecord(dbContext, RunLogId, DateTime.Now, analysis.Log, result.ToString(),
                analysis.RunSuccessful ? null : analysis.RunTimePasqlError?.ToString(), false, analysis.IsCancellationRequested);
        }

        /// <summary>
        /// Writes the given parts into a log row; nulls leave a part as it is, and with append the
        /// log text is added after the existing one.
        /// </summary>
        public static void UpdateLogRecord(PaContext dbContext, long logId, DateTime? endTime, string log, string result, string additionalData, bool append, bool canceled = false)
        {
            // An unknown logId returns without an error and without saving.
            var row = dbContext.ScriptLogs.FirstOrDefault(item => item.Id == logId);
            if (row == null) return;
            if (endTime != null) row.EndTime = endTime;
            // For example, an existing log "A" with append and new text "B" gives "A", a newline,
            // then "B". Without append, or when the existing log is empty, the row gets just "B".
            if (log != null) row.Log = append && !string.IsNullOrEmpty(row.Log) ? row.Log + Environment.NewLine + log : log;
            if (result != null) row.Result = result;
            if (additionalData != null) row.AdditionalData = additionalData;
            // The Canceled bit is only added here, never cleared, and the other flag bits are
            // kept.
            if (canceled) row.Flags = (row.Flags ?? 0) | (int)LogEntry.FlagsType.Canceled;
            dbContext.SaveChanges();
        }

        public static long? GetMaxScriptLogIdForScriptRun(PaContext dbContext, long scriptId)
        {
            // Casting to long? lets Max return null for a script without log rows instead of
            // throwing.
            return dbContext.ScriptLogs.Where(item => item.ScriptId == scriptId).Max(item => (long?)item.Id);
        }

        /// <summary>
        /// The operation and log ids of the latest run of the script; with current only a run that
        /// has not ended.
        /// </summary>
        public static ScriptRunIdentifier GetCurrentRunIdentifier(PaContext dbContext, long scriptId)
        {
            // Only rows without an end time count, and the newest of them is chosen. A missing
            // operation id is reported as 0.
            var row = dbContext.ScriptLogs.Where(item => item.ScriptId == scriptId && item.EndTime == null).OrderByDescending(item => item.Id).FirstOrDefault();
            return row == null ? null : new ScriptRunIdentifier(row.OperationId ?? 0, row.Id);
        }

        /// <summary>
        /// The log of the latest run of the script (with current, of the run still going), from the
        /// given character position on.
        /// </summary>
        public static ScriptRunLog GetScriptRunLog(PaContext dbContext, long scriptId, bool current, int? startFromPosition)
        {
            // Without current, the latest row counts whether it has finished or not.
            var query = dbContext.ScriptLogs.Where(item => item.ScriptId == scriptId);
            if (current) query = query.Where(item => item.EndTime == null);
            var row = query.OrderByDescending(item => item.Id).FirstOrDefault();
            if (row == null) return null;
            var log = row.Log ?? "";
            // The start is clamped into the log. For example, a 10-character log with position 15
            // gives an empty text, and -3 is treated as 0.
            var start = Math.Min(Math.Max(startFromPosition ?? 0, 0), log.Length);
            // Aborted comes from the Canceled bit, and Finished is true when an end time is set.
            return new ScriptRunLog
            {
                RunId = row.Id,
                OperationId = row.OperationId ?? 0,
                Log = log.Substring(start),
                Exceptions = row.AdditionalData,
                Aborted = ((row.Flags ?? 0) & (int)LogEntry.FlagsType.Canceled) != 0,
                Finished = row.EndTime != null,
                AdditionalInformation = row.Result
            };
        }

        /// <summary>
        /// Both bounds are inclusive and are parsed with the invariant culture; text that does not
        /// parse, including null, adds no bound. Null ids mean the logs of every script.
        /// </summary>
        private static IQueryable<DbScriptLog> QueryLogs(PaContext dbContext, IEnumerable<long> scriptIds, string minStartTime, string maxStartTime)
        {
            var query = dbContext.ScriptLogs.AsQueryable();
            var ids = scriptIds?.ToList();
            if (ids != null) query = query.Where(item => item.ScriptId != null && ids.Contains(item.ScriptId.Value));
            if (DateTime.TryParse(minStartTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var min)) query = query.Where(item => item.StartTime >= min);
            if (DateTime.TryParse(maxStartTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var max)) query = query.Where(item => item.StartTime <= max);
            return query;
        }

        public static IEnumerable<int> GetScriptLogUserIds(PaContext dbContext, IEnumerable<long> scriptIds, string minStartTime, string maxStartTime)
        {
            // Distinct ids of the users who started the matching runs, in the form of the
            // userNames map keys that WriteScriptLogReportRows takes.
            return QueryLogs(dbContext, scriptIds, minStartTime, maxStartTime).Where(item => item.UserId != null).Select(item => item.UserId.Value).Distinct().ToList();
        }

        public static void WriteScriptLogReportRows(PaContext dbContext, SimpleDataTable contents, IDictionary<int, string> userNames, IEnumerable<long> scriptIds, string minStartTime, string maxStartTime)
        {
            // Rows are read in id order and written through the map-based WriteRow.
            foreach (var row in QueryLogs(dbContext, scriptIds, minStartTime, maxStartTime).OrderBy(item => item.Id).ToList())
                LogEntry.CreateFromDatabase(row).WriteRow(contents, userNames);
        }

        #endregion

        #region SQL database operation

        /// <summary>
        /// Reads columns by position, so the SELECT in GetScripts must list them in exactly this
        /// order. Passing the values through DbScript lets one constructor map both storage paths.
        /// </summary>
        private static List<Script> ReadScripts(DbCommand command)
        {
            var result = new List<Script>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(new Script(new DbScript
                    {
                        Id = reader.GetInt64(0),
                        ProjectId = reader.IsDBNull(1) ? null : reader.GetInt64(1),
                        UserId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                        CreatedDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                        CreatedById = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                        LastModifiedDate = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                        LastModifiedById = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                        Name = reader.IsDBNull(7) ? null : reader.GetString(7),
                        Text = reader.IsDBNull(8) ? null : reader.GetString(8),
                        Description = reader.IsDBNull(9) ? null : reader.GetString(9),
                        Configuration = reader.IsDBNull(10) ? null : reader.GetString(10),
                        Flags = reader.IsDBNull(11) ? null : reader.GetInt32(11),
                        Language = reader.IsDBNull(12) ? null : reader.GetInt32(12)
                    }));
                }
            }
            return result;
        }

        /// <summary>
        /// The scripts with the given ids (all for null or "GetAll") in projects the user may read;
        /// internal use skips that check.
        /// </summary>
        public static IEnumerable<Script> GetScripts(SqlDatabaseOperation operation, IEnumerable<long> scriptIds, IDictionary<string, string> parameters, bool forInternalUse)
        {
            var ids = scriptIds?.ToList();
            var getAll = ids == null || parameters.GetParameterValueAsBool(GetAllParameter);
            var command = operation.CreateCommand();
            // Each id gets a numbered parameter, so no value is written into the SQL text; for
            // example, ids 4 and 9 give IN (@id0,@id1).
            var names = getAll ? new List<string>() : ids.Select((id, index) => "@id" + index).ToList();
            if (!getAll) ids.Each((id, index) => command.Parameters.AddWithValue("@id" + index, id));
            // An empty id list without GetAll becomes WHERE 1 = 0, which returns no rows where an
            // empty IN () would not parse.
            command.CommandText = $@"
SELECT SCR_ID, SCR_PROJECT_ID, SCR_USER_ID, SCR_CREATED_DATE, SCR_CREATED_BY, SCR_LAST_MODIFIED_DATE, SCR_LAST_MODIFIED_BY,
  SCR_TITLE, SCR_TEXT, SCR_DESCRIPTION, SCR_CONFIGURATION, SCR_FLAGS, SCR_LANGUAGE
FROM PA_SCRIPT
{(getAll ? "" : names.Any() ? $"WHERE SCR_ID IN ({string.Join(",", names)})" : "WHERE 1 = 0")}
ORDER BY SCR_ID";
            // The query itself applies no MCP, project or permission filter, so those checks run
            // in memory on every row read.
            var scripts = ReadScripts(command).Where(item => MatchesParameters(item, parameters));
            // Only scripts without a project skip the Read check here; unlike the PaContext path,
            // negative project ids are checked too.
            if (!forInternalUse)
                scripts = scripts.Where(item => item.ProjectId == null || operation.SessionManager.UserHasPermissionForProject(new[] { PermissionType.Read }, item.ProjectId.Value));
            // Materialized so that the inputs read below are added to the same objects that are
            // returned.
            var list = scripts.ToList();
            foreach (var script in list)
            {
                // One query per script reads its inputs in id order; ValidateParameters relies on
                // these rows for its required-input check.
                var inputCommand = operation.CreateCommand("SELECT SCP_ID, SCP_TYPE, SCP_FLAGS, SCP_NAME, SCP_DESCRIPTION FROM PA_SCRIPT_PARAMETER WHERE SCP_SCRIPT_ID = @scriptId ORDER BY SCP_ID");
                inputCommand.Parameters.AddWithValue("@scriptId", (object)script.Id ?? DBNull.Value);
                // The using declaration disposes each reader at the end of its loop iteration,
                // before the next script's command runs.
                using var reader = inputCommand.ExecuteReader();
                while (reader.Read())
                    script.InputParameters.Add(new InputParameter { Id = reader.GetInt64(0), ScriptId = script.Id, IntType = reader.IsDBNull(1) ? 0 : reader.GetInt32(1), IntFlags = reader.IsDBNull(2) ? 0 : reader.GetInt32(2), Name = reader.IsDBNull(3) ? null : reader.GetString(3), Description = reader.IsDBNull(4) ? null : reader.GetString(4) });
            }
            return list;
        }

        /// <summary>
        /// Inserts or updates the script and its inputs.
        /// </summary>
        public void WriteToDatabase(SqlDatabaseOperation operation, bool checkPermissions, bool keepAuditFields, bool writeLogs)
        {
            if (checkPermissions && ProjectId != null)
                operation.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.EditScripts }, ProjectId.Value);
            var userId = operation.SessionManager.CurrentUserId;
            // A null Id inserts the row and reads the new id back through SCOPE_IDENTITY into the
            // output parameter @id. Otherwise the row with that Id is updated, and its creation
            // columns are left as they were.
            var command = operation.CreateCommand(Id == null
                ? @"INSERT INTO PA_SCRIPT (SCR_PROJECT_ID, SCR_USER_ID, SCR_CREATED_DATE, SCR_CREATED_BY, SCR_LAST_MODIFIED_DATE, SCR_LAST_MODIFIED_BY, SCR_TITLE, SCR_TEXT, SCR_DESCRIPTION, SCR_CONFIGURATION, SCR_FLAGS, SCR_LANGUAGE)
VALUES (@projectId, @userId, @createdDate, @createdBy, @modifiedDate, @modifiedBy, @title, @text, @description, @configuration, @flags, @language);
SELECT @id = SCOPE_IDENTITY();"
                : @"UPDATE PA_SCRIPT SET SCR_PROJECT_ID = @projectId, SCR_USER_ID = @userId, SCR_LAST_MODIFIED_DATE = @modifiedDate, SCR_LAST_MODIFIED_BY = @modifiedBy,
  SCR_TITLE = @title, SCR_TEXT = @text, SCR_DESCRIPTION = @description, SCR_CONFIGURATION = @configuration, SCR_FLAGS = @flags, SCR_LANGUAGE = @language
WHERE SCR_ID = @id;");
            var now = DateTime.Now;
            command.Parameters.AddWithValue("@projectId", (object)ProjectId ?? DBNull.Value);
            command.Parameters.AddWithValue("@userId", (object)UserId ?? DBNull.Value);
            // With keepAuditFields, the object's own stamps are written when present. A missing
            // stamp, or keepAuditFields false, falls back to the current time and user.
            command.Parameters.AddWithValue("@createdDate", keepAuditFields && CreatedDate != null ? CreatedDate.Value : now);
            command.Parameters.AddWithValue("@createdBy", keepAuditFields && CreatedByUserId != null ? CreatedByUserId.Value : userId);
            command.Parameters.AddWithValue("@modifiedDate", keepAuditFields && LastModifiedDate != null ? LastModifiedDate.Value : now);
            command.Parameters.AddWithValue("@modifiedBy", keepAuditFields && LastModifiedByUserId != null ? LastModifiedByUserId.Value : userId);
            command.Parameters.AddWithValue("@title", (object)Title ?? DBNull.Value);
            command.Parameters.AddWithValue("@text", (object)ScriptText ?? DBNull.Value);
            command.Parameters.AddWithValue("@description", (object)Description ?? DBNull.Value);
            command.Parameters.AddWithValue("@configuration", (object)ConfigurationJson ?? DBNull.Value);
            command.Parameters.AddWithValue("@flags", IntFlags);
            command.Parameters.AddWithValue("@language", (int)Language);
            var idParameter = command.CreateParameter();
            idParameter.ParameterName = "@id";
            idParameter.DbType = DbType.Int64;
            // The parameter is an output for an insert, so the generated id comes back, and an
            // input for an update, where it selects the row.
            idParameter.Direction = Id == null ? ParameterDirection.Output : ParameterDirection.Input;
            idParameter.Value = (object)Id ?? DBNull.Value;
            command.Parameters.Add(idParameter);
            command.ExecuteNonQuery();
            // After an update this reads back the Id that was passed in, so Id is unchanged.
            Id = Convert.ToInt64(idParameter.Value, CultureInfo.InvariantCulture);

            // Inputs are replaced rather than merged. Every row for the script is deleted and
            // InputParameters inserted again, so an empty list removes every input.
            var deleteInputs = operation.CreateCommand("DELETE FROM PA_SCRIPT_PARAMETER WHERE SCP_SCRIPT_ID = @scriptId");
            deleteInputs.Parameters.AddWithValue("@scriptId", (object)Id ?? DBNull.Value);
            deleteInputs.ExecuteNonQuery();
            foreach (var input in InputParameters)
            {
                var insert = operation.CreateCommand("INSERT INTO PA_SCRIPT_PARAMETER (SCP_SCRIPT_ID, SCP_TYPE, SCP_FLAGS, SCP_NAME, SCP_DESCRIPTION) VALUES (@scriptId, @type, @flags, @name, @description)");
                insert.Parameters.AddWithValue("@scriptId", (object)Id ?? DBNull.Value);
                insert.Parameters.AddWithValue("@type", input.IntType);
                insert.Parameters.AddWithValue("@flags", input.IntFlags);
                insert.Parameters.AddWithValue("@name", (object)input.Name ?? DBNull.Value);
                insert.Parameters.AddWithValue("@description", (object)input.Description ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }

            // Each write inserts these entries as new log rows without matching existing ones, and
            // SCL_OPERATION_ID is not written.
            if (writeLogs && Log != null)
            {
                foreach (var entry in Log)
                {
                    var insert = operation.CreateCommand("INSERT INTO PA_SCRIPT_LOG (SCL_SCRIPT_ID, SCL_TYPE, SCL_FLAGS, SCL_START_TIME, SCL_END_TIME, SCL_USER_ID, SCL_RESULT, SCL_LOG, SCL_ADDITIONAL_DATA) VALUES (@scriptId, @type, @flags, @start, @end, @user, @result, @log, @data)");
                    insert.Parameters.AddWithValue("@scriptId", (object)Id ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@type", entry.IntType);
                    insert.Parameters.AddWithValue("@flags", entry.IntFlags);
                    insert.Parameters.AddWithValue("@start", (object)entry.StartTime ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@end", (object)entry.EndTime ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@user", (object)entry.UserId ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@result", (object)entry.Result ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@log", (object)entry.Log ?? DBNull.Value);
                    insert.Parameters.AddWithValue("@data", (object)entry.AdditionalData ?? DBNull.Value);
                    insert.ExecuteNonQuery();
                }
            }
        }

        public static void Import(SqlDatabaseOperation operation, IEnumerable<Script> scripts, IDictionary<string, string> parameters)
        {
            // Imports with permission checks on, fresh audit stamps and no logs; scripts with an
            // id update that row, and the others are inserted.
            foreach (var script in scripts) script.WriteToDatabase(operation, true, false, false);
        }

        public static void Delete(SqlDatabaseOperation operation, IEnumerable<long> scriptIds)
        {
            // Every permission is checked first, through an internal-use read without parameters,
            // before any row is deleted.
            foreach (var script in GetScripts(operation, scriptIds, null, true).Where(item => item.ProjectId != null))
                operation.SessionManager.CheckUserPermissionForProject(new[] { PermissionType.EditScripts }, script.ProjectId.Value);
            // Each id runs one batch that removes inputs and logs before the script row; an id
            // that does not exist deletes nothing.
            foreach (var id in scriptIds)
            {
                var command = operation.CreateCommand(@"DELETE FROM PA_SCRIPT_PARAMETER WHERE SCP_SCRIPT_ID = @id;
DELETE FROM PA_SCRIPT_LOG WHERE SCL_SCRIPT_ID = @id;
DELETE FROM PA_SCRIPT WHERE SCR_ID = @id;");
                command.Parameters.AddWithValue("@id", (object)id ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The runs of the given scripts (all for null) started within "MinStartTime" and "MaxStartTime".
        /// </summary>
        public static IEnumerable<LogEntry> GetScriptLogs(SqlDatabaseOperation operation, IEnumerable<long> scriptIds, IDictionary<string, string> parameters)
        {
            var command = operation.CreateCommand();
            var wheres = new List<string>();
            if (scriptIds != null)
            {
                // Ids become numbered parameters, and an empty list gives 1 = 0, so no rows match;
                // null ids add no id condition.
                var names = scriptIds.Select((id, index) => { command.Parameters.AddWithValue("@id" + index, id); return "@id" + index; }).ToList();
                wheres.Add(names.Any() ? $"SCL_SCRIPT_ID IN ({string.Join(",", names)})" : "1 = 0");
            }
            // The bounds use the same invariant parsing as QueryLogs; a value that is missing or
            // does not parse adds no condition.
            if (DateTime.TryParse(parameters.GetParameterValue("MinStartTime", "", true), CultureInfo.InvariantCulture, DateTimeStyles.None, out var min))
            {
                wheres.Add("SCL_START_TIME >= @min");
                command.Parameters.AddWithValue("@min", min);
            }
            if (DateTime.TryParse(parameters.GetParameterValue("MaxStartTime", "", true), CultureInfo.InvariantCulture, DateTimeStyles.None, out var max))
            {
                wheres.Add("SCL_START_TIME <= @max");
                command.Parameters.AddWithValue("@max", max);
            }
            // All conditions are joined with AND; without any, every log row is returned in id
            // order.
            command.CommandText = $@"
SELECT SCL_ID, SCL_SCRIPT_ID, SCL_TYPE, SCL_FLAGS, SCL_START_TIME, SCL_END_TIME, SCL_USER_ID, SCL_RESULT, SCL_LOG, SCL_ADDITIONAL_DATA, SCL_OPERATION_ID
FROM PA_SCRIPT_LOG
{(wheres.Any() ? "WHERE " + string.Join(" AND ", wheres) : "")}
ORDER BY SCL_ID";
            var result = new List<LogEntry>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Null columns map to null, or to 0 for type and flags, as in
                    // LogEntry.CreateFromDatabase.
                    result.Add(new LogEntry
                    {
                        Id = reader.GetInt64(0), ScriptId = reader.IsDBNull(1) ? null : reader.GetInt64(1), IntType = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        IntFlags = reader.IsDBNull(3) ? 0 : reader.GetInt32(3), StartTime = reader.IsDBNull(4) ? null : reader.GetDateTime(4), EndTime = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                        UserId = reader.IsDBNull(6) ? null : reader.GetInt32(6), Result = reader.IsDBNull(7) ? null : reader.GetString(7), Log = reader.IsDBNull(8) ? null : reader.GetString(8),
                        AdditionalData = reader.IsDBNull(9) ? null : reader.GetString(9), OperationId = reader.IsDBNull(10) ? null : reader.GetInt64(10)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// This SQL variant stores (int)Language as SCL_TYPE and the session's current user as
        /// SCL_USER_ID, and it leaves SCL_OPERATION_ID empty.
        /// </summary>
        public void OnScriptRunStarted(SqlDatabaseOperation operation, DateTime startTime, IDictionary<string, string> parameters)
        {
            var command = operation.CreateCommand(@"INSERT INTO PA_SCRIPT_LOG (SCL_SCRIPT_ID, SCL_TYPE, SCL_FLAGS, SCL_START_TIME, SCL_USER_ID) VALUES (@scriptId, @type, 0, @start, @user);
SELECT @id = SCOPE_IDENTITY();");
            command.Parameters.AddWithValue("@scriptId", (object)Id ?? DBNull.Value);
            command.Parameters.AddWithValue("@type", (int)Language);
            command.Parameters.AddWithValue("@start", startTime);
            command.Parameters.AddWithValue("@user", operation.SessionManager.CurrentUserId);
            var idParameter = command.CreateParameter();
            idParameter.ParameterName = "@id";
            idParameter.DbType = DbType.Int64;
            idParameter.Direction = ParameterDirection.Output;
            command.Parameters.Add(idParameter);
            command.ExecuteNonQuery();
            // OnScriptRunFinished updates the row with this id, so it must be called on the same
            // object.
            RunLogId = Convert.ToInt64(idParameter.Value, CultureInfo.InvariantCulture);
        }

        public void OnScriptRunFinished(SqlDatabaseOperation operation, EtlAnalysis analysis, IDictionary<string, string> parameters)
        {
            // A successful run records its MessageText as the result, or "Success" when there is
            // none. A failed run records the short error text as the result and the full error in
            // SCL_ADDITIONAL_DATA.
            var message = analysis.Result != null && analysis.Result.TryGetValue("MessageText", out var text) ? text : null;
            var command = operation.CreateCommand("UPDATE PA_SCRIPT_LOG SET SCL_END_TIME = @end, SCL_LOG = @log, SCL_RESULT = @result, SCL_ADDITIONAL_DATA = @data WHERE SCL_ID = @id");
            command.Parameters.AddWithValue("@end", DateTime.Now);
            command.Parameters.AddWithValue("@log", (object)analysis.Log ?? DBNull.Value);
            // A failed run without an error object leaves both the result and the data columns
            // NULL.
            command.Parameters.AddWithValue("@result", (object)(analysis.RunSuccessful ? message ?? RunResult.Success.ToString() : analysis.RunTimePasqlError?.SafeToString()) ?? DBNull.Value);
            command.Parameters.AddWithValue("@data", (object)(analysis.RunSuccessful ? null : analysis.RunTimePasqlError?.ToString()) ?? DBNull.Value);
            command.Parameters.AddWithValue("@id", RunLogId);
            command.ExecuteNonQuery();
        }

        #endregion

        #region IRowDataObject

        /// <summary>
        /// Rows sort by title.
        /// </summary>
        public object Order => Title;

        public Func<Type, long, string> NameConverter { get; set; }

        /// <summary>
        /// Without a NameConverter, ids print as invariant digits (project 42 gives "42"); a null
        /// id gives a null cell.
        /// </summary>
        private string GetIdAsString(Type objectType, long? id)
        {
            if (id == null) return null;
            return NameConverter != null ? NameConverter(objectType, id.Value) : id.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cells follow the columns of ScriptReportAnalysis.
        /// </summary>
        public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
        {
            // The MCP column holds Tool, Resource or Prompt, or null when the script is none of
            // them; Language is written by name.
            contents.AddRow(new object[] { Title, Id, Group, Tags, GetIdAsString(typeof(Project), ProjectId), GetIdAsString(typeof(Model), ModelId), Language.ToString(),
                McpPrimitiveType?.ToString(), CreatedDate, GetIdAsString(typeof(User), CreatedByUserId), LastModifiedDate, GetIdAsString(typeof(User), LastModifiedByUserId), Description });
        }

        #endregion
    }
}
