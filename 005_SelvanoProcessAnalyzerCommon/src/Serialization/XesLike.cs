/*
 * Writes a model or project, with its users, scripts and cases, as one XML "log" element, and
 * reads such streams back into the metadata and event data stores. On export, ExportToStream loads
 * and preprocesses the event log, writes the log attributes and the users, and lets the model
 * information's own XML writer call back into ExportCasesToXmlWriter where the "cases" element
 * belongs. On import, ReadLogAttributes first fixes the stream version, the exporting user and
 * whether the source database differs. ImportFromStream then walks users, model, cases, event
 * types, attribute lists, views and reports in that order, and each step leaves the reader where
 * the next one searches. Cases are buffered in two SimpleDataTable instances and flushed to the
 * import operation in batches, while the shared _idMapper collects source-to-target ids that later
 * steps apply to views and reports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Serialization
{
    /// <summary>
    /// A class for serializing and deserializing models. The serialization process is
    /// analogous (almost) to the XES standard definition
    /// </summary>
    internal class XesLike
    {
        /// <summary>
        /// Highest "version" attribute that ReadLogAttributes accepts; a stream with a larger
        /// number is rejected before any of its users, model or cases are read.
        /// </summary>
        private const int MaxSupportedStreamVersion = 7;

        private readonly Core.SqlCore _core;
        /// <summary>
        /// Set by ReadLogAttributes when the stream's "database" id differs from this database's
        /// id. It loosens the creator checks for views and reports, changes the owner they are
        /// mapped to, and, unless a project is being copied, prevents user import in
        /// IsUserDataImportAllowed.
        /// </summary>
        private bool _importingFromOtherDatabase;
        private readonly SqlImportDatabaseOperation _importOperation;
        /// <summary>
        /// The import on other metadata databases than SQL Server (ImportToDataTables), where _importOperation is null.
        /// </summary>
        private Sql.DataServices.ImportOperationContext _importContext;
        /// <summary>
        /// Holds the source-to-target mappings for users, views, filter rules, cases, variations,
        /// event types and attributes, which the import steps fill and later steps read. Only the
        /// constructor that takes an import operation creates it, so the import paths, starting
        /// with ReadLogAttributes, need an instance made that way.
        /// </summary>
        private readonly IdMapper _idMapper;
        private readonly IDictionary<string, string> _parameters;
        /// <summary>
        /// Id of the user named by the log's "exportedByUserId", or of the importing user when that
        /// attribute is absent; on a stream from another database, views and reports created by
        /// this user are accepted.
        /// </summary>
        private int _exportedByUserId;
        /// <summary>
        /// Version read from the log element, 0 when absent; version 0 makes both import paths read
        /// the case elements straight under the log element and skip everything else.
        /// </summary>
        private int _streamVersion;
        /// <summary>
        /// Whether the importing user holds AdminPublicProjectsAndViews, checked without a model id
        /// when the import constructor runs; it stays false for an instance made by the export
        /// constructor.
        /// </summary>
        private readonly bool _userIsUserManager;
        /// <summary>
        /// Operator precedence makes this A || (B &amp;&amp; C &amp;&amp; D). A project copy always
        /// allows user import. Otherwise the user must be a user manager, the target model must
        /// have been created by this import (per the operation, or per _importContext when there is
        /// none), and the stream must come from this same database.
        /// </summary>
        private bool IsUserDataImportAllowed => (_importOperation?.CopyingProject ?? false) || _userIsUserManager && (_importOperation?.ModelCreated ?? _importContext.ModelCreated) && !_importingFromOtherDatabase;

        /// <summary>
        /// Constructor for exporting. It sets neither an import operation nor an id mapper and
        /// leaves _userIsUserManager false, so the import methods, which use the id mapper, need
        /// the other constructor.
        /// </summary>
        public XesLike(Core.SqlCore core, IDictionary<string, string> parameters = null)
        {
            _core = core;
            _parameters = Functions.GetSafeParameters(parameters);
        }

        /// <summary>
        /// Constructor for importing. The operation may be null for ImportToDataTables, which
        /// supplies its context later, and the user-manager permission is captured once here for
        /// the whole import.
        /// </summary>
        public XesLike(Core.SqlCore core, SqlImportDatabaseOperation operation, IDictionary<string, string> parameters = null)
        {
            _core = core;
            _importOperation = operation;
            _parameters = Functions.GetSafeParameters(parameters);
            _idMapper = new IdMapper(false);
            _userIsUserManager = _core.SessionManager.UserHasPermissionForModel(new[] { PermissionType.AdminPublicProjectsAndViews }, null);
        }
        
        /// <summary>
        /// Assigned by ExportToStream only when a view id is given, and read by
        /// ExportCasesToXmlWriter to decide whether cases without events are added.
        /// </summary>
        View _view = null;
        /// <summary>
        /// Writes the content of the "cases" element the caller has opened. It writes a
        /// numberOfCases attribute, then one "case" element per case of the log with its case
        /// attributes and, when event attributes are exportable, "event" children carrying their
        /// own attributes.
        /// </summary>
        private void ExportCasesToXmlWriter(XmlWriter xmlWriter, EventLog eventLog)
        {
            var exportCaseAttributes = eventLog.ModelInformation.CasesExportable;
            var exportEventAttributes = eventLog.ModelInformation.EventsExportable;

            // Nothing at all is written when neither attribute set is exportable, not even
            // numberOfCases; the importer then falls back to a progress maximum of 1 and finds no
            // case elements.
            if (!exportCaseAttributes && !exportEventAttributes)
            {
                return;
            }
            
            // Counts only the cases in eventLog.Cases; the cases that have only attribute values,
            // added further down for a view without rules, are not included.
            xmlWriter.WriteAttributeString("numberOfCases", eventLog.Cases.Count().ToString(CultureInfo.InvariantCulture));

            // Writes one self-closing "attribute" element from the value at the tuple's index,
            // with the value's runtime type name (for example System.Int32) and its
            // invariant-culture text. A DBNull value is written with type System.DBNull, which the
            // importer turns back into null. A null value writes nothing, so on import that slot
            // stays null.
            Action<object[], Tuple<string, long>> writeIfExists = (values, attribute) =>
            {
                if (values[attribute.Item2] != null)
                {
                    xmlWriter.WriteStartElement("attribute");
                    xmlWriter.WriteAttributeString("key", attribute.Item1);
                    xmlWriter.WriteAttributeString("type", values[attribute.Item2].GetType().ToString());
                    xmlWriter.WriteAttributeString("value",
                        Convert.ToString(values[attribute.Item2], CultureInfo.InvariantCulture));
                    xmlWriter.WriteEndElement();
                }
            };

            // Pairs each visible, exportable attribute's name with its position in the value
            // arrays; an attribute without a position falls back to index 0. Both lists are built
            // once and reused for every case.
            var caseAttributesIndices = eventLog.VisibleCaseAttributes?.Where(item => item.Exportable).Select(
                attribute => new Tuple<string, long>(attribute.Name,
                    eventLog.GetArrayIndexOfCaseAttribute(attribute.Id) ?? 0)).ToList();
            var eventAttributesIndices = eventLog.VisibleEventAttributes?.Where(item => item.Exportable).Select(
                attribute => new Tuple<string, long>(attribute.Name,
                    eventLog.GetArrayIndexOfEventAttribute(attribute.Id) ?? 0)).ToList();

            foreach (var traceElement in eventLog.Cases.Values)
            {
                xmlWriter.WriteStartElement("case");
                xmlWriter.WriteAttributeString("id", traceElement.Id.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("name", traceElement.Name);

                // A case without a variation mapping writes variationId 0, because TryGetValue
                // leaves the out value at its default.
                eventLog.CaseIdToVariationIdMap.TryGetValue(traceElement.Id, out long variationId);
                xmlWriter.WriteAttributeString("variationId", variationId.ToString(CultureInfo.InvariantCulture));

                if (exportCaseAttributes)
                {
                    foreach (var caseAttributeIndex in caseAttributesIndices)
                    {
                        writeIfExists(eventLog.CaseAttributeValueDictionary[traceElement.Id], caseAttributeIndex);
                    }
                }

                if (exportEventAttributes)
                {
                    // Event arrays are read by position: index 0 holds the event id, index 3 the
                    // event type id looked up in EventTypes, and index 4 the timestamp. The
                    // attribute indices built above address the same array.
                    foreach (var eventElement in traceElement.Events)
                    {
                        xmlWriter.WriteStartElement("event");
                        xmlWriter.WriteAttributeString("id", ((int)eventElement[0]).ToString(CultureInfo.InvariantCulture));
                        var eventTypeId = (long) eventElement[3];
                        xmlWriter.WriteAttributeString("name", eventLog.EventTypes[eventTypeId].Name);
                        // The timestamp is written as invariant-culture text, which is the form
                        // ImportEventFromXmlReader parses back with Convert.ToDateTime under the
                        // same culture.
                        xmlWriter.WriteAttributeString("timestamp",
                            ((DateTime)eventElement[4]).ToString(CultureInfo.InvariantCulture));
                        foreach (var eventAttributeIndex in eventAttributesIndices)
                        {
                            writeIfExists(eventElement, eventAttributeIndex);
                        }

                        xmlWriter.WriteEndElement();
                    }
                }

                xmlWriter.WriteEndElement();
            }
            // For a view without rules, cases that have case attribute values but are not in
            // eventLog.Cases are appended as well. Each gets variationId 0 and a name taken from
            // slot 1 of its value array, or an empty string when that slot is null.
            if(_view != null && !_view.Rules.Any())
            {
                foreach (var caseId in eventLog.CaseAttributeValueDictionary.Keys.Where(caseId => !eventLog.Cases.ContainsKey(caseId)))
                {
                    xmlWriter.WriteStartElement("case");
                    xmlWriter.WriteAttributeString("id", caseId.ToString(CultureInfo.InvariantCulture));
                    var values = eventLog.CaseAttributeValueDictionary[caseId];
                    xmlWriter.WriteAttributeString("name", Convert.ToString(values[1], CultureInfo.InvariantCulture) ?? "");
                    xmlWriter.WriteAttributeString("variationId", 0.ToString());

                    foreach(var caseAttributeIndex in caseAttributesIndices)
                    {
                        writeIfExists(values, caseAttributeIndex);
                    }

                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Always writes a "users" element. It gets "user" children only when the current user
        /// holds AdminPublicProjectsAndViews on the project, and then only the project's users,
        /// with their roles resolved by id through the role dictionary.
        /// </summary>
        public void ExportUsersToXml(XmlWriter xmlWriter, long projectId)
        {
            xmlWriter.WriteStartElement("users");
            if (_core.SessionManager.UserHasPermissionForProject(new []{ PermissionType.AdminPublicProjectsAndViews }, projectId))
            {
                var users = _core.GetUsers(null, new Dictionary<string, string>{
                    {"OnlyUsersOfProject", projectId.ToString(CultureInfo.InvariantCulture)},
                    {"IncludeRoles", true.ToString(CultureInfo.InvariantCulture)}
                });
                var roleDictionary = _core.GetUserRoles().ToDictionary(key => key.Id, item => item);
                foreach (User user in users)
                {
                    user.ExportToXml(xmlWriter, roleDictionary, projectId);
                }
            }
            xmlWriter.WriteEndElement();
        }
        
        /// <summary>
        /// Writes a project export: the log attributes with type "Project", the users, and the
        /// project's own XML with its project-context scripts, all inside one database operation
        /// whose wrapper is given this method's name.
        /// </summary>
        public void ExportProjectToStream(long projectId, Stream oStream, IDictionary<string, string> parameters = null)
        {
            using (new DebugTimer())
            {
                // Scripts are included only when the user may export scripts globally and also
                // administers this project; otherwise an empty sequence goes to the project
                // writer.
                var scripts = _core.SessionManager.UserHasGlobalPermission(PermissionType.GlobalAdminExportScripts) &&
                              _core.SessionManager.UserHasPermissionForProject(new[] { PermissionType.AdminProject },
                                  projectId)
                    ? _core
                        .GetScripts(new[] { projectId }, new Dictionary<string, string>
                        {
                            {"ProjectIdUsed", bool.TrueString}
                        }).Where(item =>
                            item.ContextType == Script.ContextTypeType.Project).ToList()
                    : Enumerable.Empty<Script>();

                SqlDatabaseOperation.OperationWrapper(CoreInterface.Instance.ConnectionString, false, operation =>
                {

                    // The read permission is checked inside the operation, after the script query
                    // above has already run.
                    _core.SessionManager.CheckUserPermissionForProject(new[] {PermissionType.CanReadProject}, projectId);
                    var project = _core.GetProject(projectId);

                    if (project == null)
                    {
                        // A missing project aborts the export before anything has been written to
                        // the stream.
                        throw new ApplicationException("Attempted to export invalid project");
                    }

                    // The writer is flushed at the end but not disposed, so the stream is left to
                    // the caller.
                    var xmlWriter = XmlWriter.Create(oStream);

                    xmlWriter.WriteStartElement("log");
                    xmlWriter.WriteAttributeString("projectId", projectId.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("name", project.Name);
                    xmlWriter.WriteAttributeString("database", _core.DatabaseId.ToString());
                    xmlWriter.WriteAttributeString("version", _core.StreamVersion.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("exportDate", DateTime.Now.ToString(CultureInfo.InvariantCulture));
                    xmlWriter.WriteAttributeString("type", "Project");
                    var session = _core.SessionManager.CurrentSession;
                    xmlWriter.WriteAttributeString("exportedBy", session.LogOnName);
                    xmlWriter.WriteAttributeString("exportedByUserId", session.UserId?.ToString(CultureInfo.InvariantCulture) ?? "<undefined>");

                    ExportUsersToXml(xmlWriter, projectId);
                    project.ExportToXml(_core, xmlWriter, scripts);
                    xmlWriter.WriteEndElement();

                    xmlWriter.Flush();
                }, nameof(ExportProjectToStream));
            }
        }

        /// <summary>
        /// Writes a model export, optionally for one view. It writes the log attributes with type
        /// "Model", the users of the model's project, and the model information, into which the
        /// cases are written by a callback. modelNameOut receives the model's name only after
        /// everything has been flushed.
        /// </summary>
        public void ExportToStream(ModelViewId ids, Stream oStream, out string modelNameOut, IDictionary<string, string> parameters = null)
        {
            using (new DebugTimer())
            {
                string modelName = null;

                // Uses the same script rule as project export, but checked against model
                // administration and limited to model-context scripts; ids.ModelId must have a
                // value here.
                var scripts =
                    _core.SessionManager.UserHasGlobalPermission(PermissionType.GlobalAdminExportScripts) &&
                    _core.SessionManager.UserHasPermissionForModel(new[] {PermissionType.AdminModel}, ids)
                        ? _core
                            .GetScripts(new[] {ids.ModelId.Value}, new Dictionary<string, string> {{
                                "ModelIdUsed", true.ToString(CultureInfo.InvariantCulture)}}).Where(item =>
                                item.ContextType == Script.ContextTypeType.Model).ToList()
                        : Enumerable.Empty<Script>();


                // The compatibility and read checks run before the event log is loaded, so a
                // refused export writes nothing to the stream.
                _core.CheckModelCompatibilityVersion(ids);
                _core.SessionManager.CheckUserPermissionForModel(new[] { PermissionType.CanReadModel }, ids);

                // The cast throws for any core that is not an InMemoryCore, so this export only
                // works on one.
                var inMemoryCore = (Core.InMemoryCore)_core;
                var eventLog = inMemoryCore.GetEventLog(ids, "ExportToStream", false);
                eventLog.PreProcess(EventAnalysis.PreProcessTypes.ModelLoaded | EventAnalysis.PreProcessTypes.CaseEvents);
                var modelInformation = inMemoryCore.GetModelInformation(ids.ModelId.Value);

                modelName = modelInformation.Name;
                var modelId = modelInformation.ModelId.GetValueOrDefault();

                var xmlWriter = XmlWriter.Create(oStream, new XmlWriterSettings
                {
                    CheckCharacters = false // Faster because no character checking is performed
                });
                xmlWriter.WriteStartElement("log");
                xmlWriter.WriteAttributeString("id", modelId.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("name", modelName);
                xmlWriter.WriteAttributeString("database", _core.DatabaseId.ToString());
                xmlWriter.WriteAttributeString("version", _core.StreamVersion.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("exportDate", DateTime.Now.ToString(CultureInfo.InvariantCulture));
                xmlWriter.WriteAttributeString("type", "Model");
                var session = _core.SessionManager.CurrentSession;
                xmlWriter.WriteAttributeString("exportedBy", session.LogOnName);
                xmlWriter.WriteAttributeString("exportedByUserId", session.UserId?.ToString(CultureInfo.InvariantCulture) ?? "<undefined>");

                ExportUsersToXml(xmlWriter, modelInformation.ProjectId);

                // Only visible views and reports are fetched, together with their filter rules;
                // these lists are handed to the model information writer at the end.
                var model = _core.GetModel(modelId, new Dictionary<string, string>
                {
                    {"VisibleViewsOnly", true.ToString(CultureInfo.InvariantCulture)},
                    {"VisibleReportsOnly", true.ToString(CultureInfo.InvariantCulture)},
                    {"IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture)}
                });
                // On other metadata databases than SQL Server, the filters that the user sees in the model's context, the hidden (test)
                // ones left out.
                if (!Core.SqlCore.IsSqlServerMetadataDatabase)
                {
                    model.Views = _core.GetViewsForModel(modelId, true).Where(view => view.PublishMode != PublishMode.Hidden).ToList();
                }
                
                // A view id must name one of the model's visible views or a view that GetViews
                // returns; otherwise the export fails as unauthorized before the model is written.
                // The view's rules then decide in ExportCasesToXmlWriter whether cases without
                // events are added.
                if (ids.ViewId != null)
                {
                    _view = model.Views.FirstOrDefault(view => view.Id == ids.ViewId.Value);
                    _view = _view ?? _core.GetViews(new[] {ids.ViewId.Value}, new Dictionary<string, string> { { "IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture) } }).FirstOrDefault();
                    if (_view == null)
                    {
                        throw UnauthorizedAccess.Make();
                    }
                }

                // The callback runs inside the model information writer, so the "cases" element
                // lands wherever that writer places it among the model's other elements. The
                // importer expects it before "eventTypes", "eventAttributes", "caseAttributes",
                // "views" and "reports".
                modelInformation.ExportToXml(xmlWriter, _core, eventLog, () =>
                {
                    xmlWriter.WriteStartElement("cases");
                    using (new ProgressLevel())
                    {
                       ExportCasesToXmlWriter(xmlWriter, eventLog); 
                    }

                    // One progress step is counted for the whole cases element, after its nested
                    // ProgressLevel has ended.
                    ProgressHelper.AdvanceProgress();
                    xmlWriter.WriteEndElement();
                }, scripts, model.Reports, model.Views);
                xmlWriter.WriteEndElement();

                xmlWriter.Flush();
                modelNameOut = modelName;
            }
        }

        /// <summary>
        /// Reads the current "attribute" element into an intermediate column index and a value. A
        /// key seen for the first time gets the next free index, so indices are dense in first-seen
        /// order: with "A" and "B" already at 0 and 1, a new "C" gets 2. Returns false, with index
        /// -1, when the key is missing or empty.
        /// </summary>
        private static bool ImportAttributeFromXmlReader(XmlReader reader,
            IDictionary<string, int> attributeNameToIntermediateIdMap, out int index, out object value)
        {
            var key = reader.GetAttribute("key");
            if (string.IsNullOrEmpty(key))
            {
                index = -1;
                value = null;
                return false;
            }

            if (!attributeNameToIntermediateIdMap.TryGetValue(key, out index))
            {
                index = attributeNameToIntermediateIdMap.Count;
                attributeNameToIntermediateIdMap[key] = index;
            }
            
            var attributeType = reader.GetAttribute("type");


            // These types are not converted: a missing type, String, Guid, Byte[], DateTimeOffset
            // and TimeSpan all keep the written text, and System.DBNull becomes null.
            if (string.IsNullOrEmpty(attributeType))
            {
                value = reader.GetAttribute("value");
            }
            else if (attributeType.Equals("System.DBNull"))
            {
                value = null;
            }
            else if (attributeType.Equals("System.String"))
            {
                value = reader.GetAttribute("value");
            }
            else if (attributeType.Equals("System.Guid"))
            {
                value = reader.GetAttribute("value");
            }
            else if (attributeType.Equals("System.Byte[]"))
            {
                value = reader.GetAttribute("value");
            }
            else if (attributeType.Equals("System.DateTimeOffset"))
            {
                value = reader.GetAttribute("value");
            }
            else if (attributeType.Equals("System.TimeSpan"))
            {
                value = reader.GetAttribute("value");
            }
            else
            {
                // Any other type name is resolved with Type.GetType and the text converted under
                // the invariant culture, so type "System.Int32" with value "42" gives the int 42.
                // A name that Type.GetType cannot resolve yields null.
                var attributeTypeInfo = Type.GetType(attributeType);
                value = attributeTypeInfo != null ? Convert.ChangeType(
                    reader.GetAttribute("value"),
                    attributeTypeInfo, CultureInfo.InvariantCulture) : null;
            }

            return true;
        }

        /// <summary>
        /// Builds one event row: slot 0 holds the case name, slot 1 the event type name, slot 2 the
        /// parsed timestamp, and slot 3 + i the value of the attribute with intermediate index i.
        /// The row is sized by the attribute map as it stands when the event starts, so rows read
        /// earlier can be shorter than later ones.
        /// </summary>
        private static object[] ImportEventFromXmlReader(XmlReader reader, string caseName, ref long cellCount,
            IDictionary<string, int> attributeNameToIntermediateIdMap)
        {
            // Read the event attributes
            var values = new object[3 + attributeNameToIntermediateIdMap.Count];
            // Intermediate values:
            values[0] = caseName;
            values[1] = reader.GetAttribute("name");
            var timeStamp = Convert.ToDateTime(reader.GetAttribute("timestamp"), CultureInfo.InvariantCulture);
            values[2] = timeStamp;
            
            // ReadToDescendant moves into the event's children. After the last attribute,
            // ReadToNextSibling leaves the reader on the event's end tag, and the case loop
            // continues from there.
            if (reader.ReadToDescendant("attribute"))
                do
                {
                    if (ImportAttributeFromXmlReader(reader, attributeNameToIntermediateIdMap, out int index, out object value))
                    {
                        // A key first met in this event lies past the row's end, so the row grows
                        // to the map's new size. For example, with two known keys the row has 5
                        // slots; a new key gets index 2, 2 >= 5 - 3, so one null slot is appended
                        // and the value goes to slot 5.
                        if (index >= values.Length - 3)
                        {
                            values = values.Concat(Enumerable.Repeat((object)null, attributeNameToIntermediateIdMap.Count - (values.Length - 3))).ToArray();
                        }
                        values[3 + index] = value;
                    }
                } while (reader.ReadToNextSibling("attribute"));

            // cellCount adds this row's length; ImportCaseDataFromXmlReader compares that total
            // against its batch threshold.
            cellCount += values.Length;

            return values;
        }

        /// <summary>
        /// Reads one "case" element. It records the source id to name and the variation id to case
        /// id, appends each event row to eventData, and collects the case attributes into one
        /// caseExtraData row. That row is added only when the case has at least one attribute that
        /// was read.
        /// </summary>
        private static void ImportCaseFromXmlReader(XmlReader reader, SimpleDataTable eventData, SimpleDataTable caseExtraData,
            ref long cellCount, IDictionary<string, int> eventAttributeNameToIntermediateIdMap,
            IDictionary<string, int> caseAttributeNameToIntermediateIdMap,
            IDictionary<long, string> caseSourceIdToNameMap,
            IDictionary<long, long> variationSourceIdToCaseSourceIdMap)
        {
            var caseId = long.Parse(reader.GetAttribute("id"), CultureInfo.InvariantCulture);
            var caseName = reader.GetAttribute("name");
            caseSourceIdToNameMap[caseId] = caseName;
            // The variation id is optional; when several cases share one, the map ends up holding
            // the last case read with it.
            var variationIdString = reader.GetAttribute("variationId");
            if (!string.IsNullOrEmpty(variationIdString))
            {
                var variationId = long.Parse(variationIdString);
                variationSourceIdToCaseSourceIdMap[variationId] = caseId;
            }

            object[] caseData = null;

            // Each Read moves to the next node, and the switch goes by that node's name. The loop
            // ends on the first node with another name, such as the case's end tag, and the
            // caller's ReadToNextSibling("case") continues from there.
            var readingCase = true;
            while (readingCase)
            {
                reader.Read();
                switch (reader.Name)
                {
                    case "attribute":
                        if (ImportAttributeFromXmlReader(reader, caseAttributeNameToIntermediateIdMap, out int index, out object attributeValue))
                        {
                            if (caseData == null)
                            {
                                // The case row is created only when the first attribute is read,
                                // with slot 0 the case name and slot 1 + i for case attribute i,
                                // sized by the map at that moment.
                                caseData = new object[1 + caseAttributeNameToIntermediateIdMap.Count];
                                caseData[0] = caseName;
                            }

                            // Grows the row the same way event rows grow: with one known key the
                            // row has 2 slots; a new key gets index 1, 1 >= 2 - 1, so one null
                            // slot is added and the value goes to slot 2.
                            if (index >= caseData.Length - 1)
                            {
                                caseData = caseData.Concat(Enumerable.Repeat((object)null, caseAttributeNameToIntermediateIdMap.Count -
                                                                                        (caseData.Length - 1))).ToArray();
                            }
                            caseData[1 + index] = attributeValue;
                        }

                        break;
                    case "event":
                        var eventDataRow = ImportEventFromXmlReader(reader, caseName, ref cellCount,
                            eventAttributeNameToIntermediateIdMap);
                        
                        eventData.AddRow(eventDataRow);
                        break;
                    default:
                        readingCase = false;
                        break;
                }
            }

            if (caseData != null)
            {
                cellCount += caseData.Length;
                caseExtraData.AddRow(caseData);
            }
        }

        /// <summary>
        /// Flushes the buffered event and case rows to the operation. With importAll true, every
        /// non-empty table is written. With false, a table is written only once its rows times its
        /// column count reach 200000: for example, 50000 event rows with one attribute give 50000 ×
        /// 4 = 200000. Each write is committed and its rows cleared, while the columns stay for the
        /// next batch.
        /// </summary>
        internal static void ImportTables(SqlImportDatabaseOperation operation,
            SimpleDataTable eventData, SimpleDataTable caseExtraData,
            IDictionary<string, int> eventAttributeNameToIntermediateIdMap,
            IDictionary<string, int> caseAttributeNameToIntermediateIdMap, bool importAll = true)
        {
            if (eventData != null && eventData.Rows.Any())
            {
                if (importAll || eventData.Rows.Count * (3 + eventAttributeNameToIntermediateIdMap.Count) >= 200000)
                {
                    if (eventData.Columns.Count == 0)
                    {
                        eventData.AddColumn("Case Name", ColumnSortMode.String);
                        eventData.AddColumn("Event Type", ColumnSortMode.String);
                        eventData.AddColumn("Start Time", ColumnSortMode.String);
                    }

                    // New columns are named from the map's keys by position, column 3 + i taking
                    // the i-th key, which relies on the keys enumerating in the order their
                    // indices were handed out. With 5 columns and 3 keys, one column is added,
                    // named after key 2.
                    if (eventData.Columns.Count < 3 + eventAttributeNameToIntermediateIdMap.Count)
                    {
                        for (var i = eventData.Columns.Count; i < 3 + eventAttributeNameToIntermediateIdMap.Count; i++)
                        {
                            var attribute = eventAttributeNameToIntermediateIdMap.Keys.ToArray();
                            eventData.AddColumn(attribute[i - 3],
                                ColumnSortMode.String);
                        }
                    }
                    // Each import runs through ExecuteDeadlockingAction and is committed before
                    // the buffered rows are cleared.
                    operation.ExecuteDeadlockingAction(() => { operation.ImportEvents(eventData); });
                    operation.Commit();
                    eventData.ClearRows();
                }
            }
            // Progress advances by one after each table, whether or not that table was written.
            ProgressHelper.AdvanceProgress();
            if (caseExtraData != null && caseExtraData.Rows.Any())
            {
                if (importAll || caseExtraData.Rows.Count * (1 + caseAttributeNameToIntermediateIdMap.Count) >= 200000)
                {
                    if (caseExtraData.Columns.Count == 0)
                    {
                        caseExtraData.AddColumn("Case Name", ColumnSortMode.String);
                    }

                    if (caseExtraData.Columns.Count < 1 + caseAttributeNameToIntermediateIdMap.Count)
                    {
                        for (var i = caseExtraData.Columns.Count; i < 1 + caseAttributeNameToIntermediateIdMap.Count; i++)
                        {
                            var attribute = caseAttributeNameToIntermediateIdMap.Keys.ToArray();
                            caseExtraData.AddColumn(attribute[i - 1],
                                ColumnSortMode.String);
                        }
                    }
                    operation.ExecuteDeadlockingAction(() => { operation.ImportCaseExtraData(caseExtraData); });
                    operation.Commit();
                    caseExtraData.ClearRows();
                }
            }
            ProgressHelper.AdvanceProgress();
        }

        /// <summary>
        /// Reads every "case" element of the "cases" element, or, for version 0, the cases directly
        /// under the log. It asks for a partial flush whenever the running cell count passes
        /// 200000, and writes whatever remains at the end.
        /// </summary>
        private static void ImportCaseDataFromXmlReader(SqlImportDatabaseOperation operation, XmlReader reader, SimpleDataTable eventData, SimpleDataTable caseExtraData,
            ref long cellCount, IDictionary<string, int> eventAttributeNameToIntermediateIdMap,
            IDictionary<string, int> caseAttributeNameToIntermediateIdMap,
            IDictionary<long, string> caseSourceIdToNameMap,
            IDictionary<long, long> variationSourceIdToCaseSourceIdMap,
            int streamVersion
        )
        {
            var positionInBatch = 0;
            // For version 0 the reader stays on the log element; otherwise it must already be on
            // "cases" or find it below, and without it no case is read.
            bool readSuccess = streamVersion == 0 || // Old version, no cases in a separate element
                reader.Name.Equals("cases") || reader.ReadToDescendant("cases");
            if (readSuccess)
            {
                // The case count written by the exporter becomes the progress maximum; when it is
                // absent, as on a version 0 log element, 1 is used.
                ProgressHelper.IncreaseProgressMaximum(int.Parse(reader.GetAttribute("numberOfCases") ?? "1"));
                if (reader.ReadToDescendant("case"))
                {
                    do
                    {
                        ImportCaseFromXmlReader(reader, eventData, caseExtraData, ref cellCount,
                            eventAttributeNameToIntermediateIdMap, caseAttributeNameToIntermediateIdMap, caseSourceIdToNameMap, variationSourceIdToCaseSourceIdMap);
                        // Passing 200000 cells asks ImportTables for a partial flush, which still
                        // checks each table against its own estimate; cellCount is reset whether
                        // or not a table was written.
                        if (cellCount > 200000)
                        {
                            ImportTables(operation, eventData, caseExtraData, eventAttributeNameToIntermediateIdMap, caseAttributeNameToIntermediateIdMap, false);
                            cellCount = 0;
                        }

                        // The comparison uses the value before the increment, so progress advances
                        // every 102 cases. After case 102 the stored value was 101, so the test
                        // passes, and the counter, now 102, is reported and reset.
                        if (positionInBatch++ > 100)
                        {
                            ProgressHelper.AdvanceProgress(positionInBatch);
                            positionInBatch = 0;
                        }

                    } while (reader.ReadToNextSibling("case"));
                }

                // Cases left over from the last partial progress batch are reported before the
                // final flush.
                if (positionInBatch > 0)
                {
                    ProgressHelper.AdvanceProgress(positionInBatch);    
                }

                // The final call writes every non-empty table, whatever its size.
                ImportTables(operation, eventData, caseExtraData, eventAttributeNameToIntermediateIdMap, caseAttributeNameToIntermediateIdMap);
            }
        }

        /// <summary>
        /// Imports the users listed before the model when IsUserDataImportAllowed holds. A listed
        /// user that exists here with the same id and name keeps its id and has its roles on the
        /// target project added; any other listed user is mapped to the importing user.
        /// </summary>
        private void ImportUsersFromXmlReader(SqlImportDatabaseOperation operation, XmlTextReader reader)
        {
            var usersThatAreIdentifiedByIdButCanNotBeFound = new HashSet<long>();

            // ReadToDescendant("users") runs first, so the reader moves onto the users element
            // even when user import is not allowed; the model step then searches from there.
            if (reader.ReadToDescendant("users") &&
                IsUserDataImportAllowed &&
                reader.ReadToDescendant("user"))
            {
                var usersAndRoles = new List<Dictionary<string, string>>();
                // Roles in the stream are matched to this database's roles by name.
                var rolesWithNames = _core.GetUserRoles().ToDictionary(key => key.Name, item => item.Id);
                var existingUsers =
                    _core.GetUsersWithoutPermissionCheck(null, null, true)
                        .ToDictionary(key => key.IdAsInteger, item => item);

                do
                {
                    // The target project comes from the operation, or from the import context when
                    // there is no operation.
                    var projectId = operation?.ProjectId ?? _importContext.ProjectId;
                    var user = User.CreateFromXml(reader, projectId.GetValueOrDefault(), rolesWithNames);
                    // A user counts as the same only when both id and name match; a name mismatch
                    // maps the source id to the importing user.
                    if (existingUsers.TryGetValue(user.IdAsInteger, out User existingUser) && existingUser.Name.Equals(user.Name))
                    {
                        _idMapper.AddUserIdMapping(user.IdAsInteger, user.IdAsInteger);
                        // No role change is queued for the importing user. Each role becomes
                        // "userId:projectId:roleId", joined with commas: user 7 with roles 2 and 5
                        // in project 3 gives "7:3:2,7:3:5".
                        if (user.IdAsInteger != _core.SessionManager.CurrentUserId)
                        {
                            var roles = string.Join(",",
                                user.Roles.Select(item =>
                                    $"{user.IdAsInteger}:{projectId}:{item.RoleId}"));
                            usersAndRoles.Add(new Dictionary<string, string>
                            {
                                {"AddRoles", roles}
                            });
                        }
                    }
                    else
                    {
                        _idMapper.AddUserIdMapping(user.IdAsInteger, _core.SessionManager.CurrentUserId);
                        usersThatAreIdentifiedByIdButCanNotBeFound.Add(user.IdAsInteger);
                    }

                } while (reader.ReadToNextSibling("user"));

                // Role changes are applied only after all users have been read: directly through
                // the core when there is no operation, otherwise through the operation with
                // deadlock handling and one commit at the end.
                usersAndRoles.ForEach(change =>
                {
                    if (operation == null) _core.ModifyUserRelations(change);
                    else operation.ExecuteDeadlockingAction(() => { operation.ModifyUserRelations(_core.SessionManager, change); });
                });
                operation?.Commit();
            }
        }

        /// <summary>
        /// Imports the "views" element that is current or follows as a sibling. A view is kept only
        /// if its creator and last modifier are valid users here, or the stream comes from another
        /// database. The importer must also be allowed to bring it in: as a user manager on the
        /// same database, as its creator, through the exporting user on a foreign stream, or
        /// because the view is private.
        /// </summary>
        private void ImportViewsFromXmlReader(SqlImportDatabaseOperation operation, XmlTextReader reader, IDictionary<int, string> validUsers)
        {

            if (reader.Name.Equals("views") || reader.ReadToNextSibling("views"))
            {
                if (reader.ReadToDescendant("view"))
                {
                    // A user manager counts as view manager only for streams from this same
                    // database.
                    var userIsViewManager = !_importingFromOtherDatabase && _userIsUserManager;
                    var idOfUserDoingImport = _core.SessionManager.CurrentUserId;

                    var views = new Dictionary<long, View>();
                    var publicViewsToCreate = new Queue<long>();
                    var usersWithoutCorrectRights = new HashSet<long>();

                    var parameters = new Dictionary<string, string>
                    {
                        {"IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture)}
                    };
                    do
                    {
                        // The project id must be known here, from the operation or from the
                        // context; .Value throws otherwise.
                        var view = View.CreateFromXml(_core, reader, (operation?.ProjectId ?? _importContext.ProjectId).Value, operation?.ModelId ?? _importContext.SafeModelId, _importingFromOtherDatabase);
                        if (_importingFromOtherDatabase ||
                            validUsers.ContainsKey(view.CreatedByUserId) && validUsers.ContainsKey(view.LastModifiedByUserId))
                        {
                            if (userIsViewManager ||
                                _importingFromOtherDatabase && _exportedByUserId == view.CreatedByUserId ||
                                !_importingFromOtherDatabase && idOfUserDoingImport == view.CreatedByUserId ||
                                view.PublishMode == PublishMode.Private)
                            {
                                views[view.Id] = view;
                                // Private views are created right away, while public and shared
                                // ones are queued for the second loop, which orders them by their
                                // dependencies.
                                if (view.PublishMode == PublishMode.Private)
                                {
                                    // The owner goes to the importing user unless a user manager
                                    // imports from this same database, in which case a null
                                    // override is passed.
                                    view.ApplyIdMapping(_idMapper,
                                        _userIsUserManager && !_importingFromOtherDatabase ? null : (int?)idOfUserDoingImport);
                                    // Without an operation, the view becomes a filter through
                                    // CreateFilter, and continue jumps to the loop condition,
                                    // which reads the next view element.
                                    if (operation == null)
                                    {
                                        CreateFilter(view);
                                        continue;
                                    }
                                    // The source id is mapped to the operation's DefaultViewId
                                    // before creation, so later lookups through the id mapper find
                                    // it.
                                    var viewId = view.Id;
                                    view.Id = operation.DefaultViewId;
                                    _idMapper.AddViewIdMapping(viewId, view.Id);
                                    operation.ExecuteDeadlockingAction(() =>
                                    {
                                        _core.CreateNewView(view, operation, true, _idMapper, parameters);
                                    });
                                    view.RefreshCache(_core);
                                }
                                else
                                {
                                    publicViewsToCreate.Enqueue(view.Id);
                                }
                            }
                            else
                            {
                                // Ids of rejected views are kept; the second loop drops a deferred
                                // view whose id is among them.
                                usersWithoutCorrectRights.Add(view.Id);
                            }
                        }
                        else
                        {
                            usersWithoutCorrectRights.Add(view.Id);
                        }
                    }
                    while (reader.ReadToNextSibling("view"));

                    var count = 0;
                    // Create public / shared views in a loop. If the target mapping could not be found for the parent view when the request 
                    // is handled, the view is enqueued and handled later
                    while (publicViewsToCreate.Any())
                    {
                        // count holds the number of deferrals since the last creation and is reset
                        // by each creation. Once it reaches the queue's length, every remaining
                        // view has been deferred since that creation and none can progress, so the
                        // rest are left uncreated.
                        if (count >= publicViewsToCreate.Count)
                        {
                            // We weren't able to resolve some view ids, so let's stop to avoid an infinite loop
                            break;
                        }
                        var id = publicViewsToCreate.Dequeue();
                        var view = views[id];

                        bool shouldWait = false;
                        // A view is ready when every expression inherited from a filter rule has a
                        // mapped target rule, and when its parent, if any, already has a target
                        // id, which then replaces the source parent id. shouldWait true means the
                        // view is created in this pass. Example: in queue [A, B] where B is A's
                        // parent, A is requeued with count 1, B is created and count reset, and A
                        // is created once B's mapping is known.
                        if (view.AllExpressions.Select(item => item.InheritedFromId)
                                .Where(item => item.HasValue).All(item => _idMapper.GetTargetFilterRule(item).HasValue))
                        {
                            if (view.ParentId != 0)
                            {
                                var parentId = _idMapper.GetTargetView(view.ParentId);
                                if (parentId != null)
                                {
                                    view.ParentId = parentId.Value;
                                    shouldWait = true;
                                }
                            }
                            else shouldWait = true;
                        }

                        if (!shouldWait)
                        {
                            if (!usersWithoutCorrectRights.Contains(id))
                            {
                                publicViewsToCreate.Enqueue(id);
                                count++;
                            }
                        }
                        else
                        {
                            // Uses the same owner rule as private views; creation passes false
                            // where private views pass true.
                            view.ApplyIdMapping(_idMapper,
                                _userIsUserManager && !_importingFromOtherDatabase ? null : (int?)idOfUserDoingImport);
                            if (operation == null) CreateFilter(view);
                            else operation.ExecuteDeadlockingAction(() =>
                            {
                                _core.CreateNewView(view, operation, false, _idMapper, parameters);
                            });
                            count = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A view of the stream as a filter of the model on other metadata databases than SQL Server, made as its creator through
        /// CreateFilter (what api/filters uses); its new id is mapped for the views that follow.
        /// </summary>
        private void CreateFilter(View view)
        {
            // A null RulesJson gives a filter with no rules.
            _idMapper.AddViewIdMapping(view.Id, ((Core.InMemoryCore)_core).CreateFilter(ModelViewId.CreateForModel(view.ModelId), new FilterDefinition
            {
                Name = view.Name, Description = view.Description, PublishMode = view.PublishMode,
                Rules = view.RulesJson == null ? null : Selvano.Utils.Calc.SelectionConfiguration.Parse(view.RulesJson)
            }, view.CreatedByUserId));
        }

        /// <summary>
        /// Imports reports with the same validity and permission rules as views, but without the
        /// exception for private items. It reads operation.ModelId, so it needs an operation.
        /// Reports that CreateFromXml returns as null are skipped.
        /// </summary>
        private void ImportReportsFromXmlReader(SqlImportDatabaseOperation operation, XmlTextReader reader, IDictionary<int, string> validUsers)
        {
            if (reader.Name.Equals("reports") || reader.ReadToNextSibling("reports"))
            {
                
                if (reader.ReadToDescendant("report"))
                {
                    var userIsReportManager = _userIsUserManager;
                    var idOfUserDoingImport = _core.SessionManager.CurrentUserId;

                    var reports = new List<Report>();

                    do
                    {
                        var report = Report.CreateFromXml(_core, reader, operation.ModelId, _exportedByUserId, _importingFromOtherDatabase);
                        if (report != null)
                        {
                            if (_importingFromOtherDatabase ||
                                validUsers.ContainsKey(report.CreatedByUserId) && validUsers.ContainsKey(report.LastModifiedByUserId))
                            {
                                if (userIsReportManager ||
                                    _importingFromOtherDatabase && _exportedByUserId == report.CreatedByUserId ||
                                    !_importingFromOtherDatabase && idOfUserDoingImport == report.CreatedByUserId)
                                {
                                    reports.Add(report);
                                }
                            }
                        }
                    }
                    while (reader.ReadToNextSibling("report"));

                    // All id mappings are applied, using the same owner rule as views and the
                    // stream version, before any report is created; the creations then run in one
                    // deadlock-handled action.
                    foreach (var report in reports)
                    {
                        report.ApplyIdMapping(_idMapper,  _userIsUserManager && !_importingFromOtherDatabase ? null : (int?)idOfUserDoingImport, _streamVersion);
                    }
                    operation.ExecuteDeadlockingAction(() =>
                        {
                            foreach (var report in reports)
                            {
                                _core.CreateReport(report, operation);
                            }
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Reads the model element and everything after it for a stream whose version is not 0. The
        /// configuration is merged and the model stored first; then scripts are written and
        /// committed; then the cases callback runs. Only after that are event types, event
        /// attributes and case attributes read and mapped, followed by views and reports. A missing
        /// eventTypes, eventAttributes or caseAttributes element ends the import there, so views
        /// and reports are then not read.
        /// </summary>
        private void ImportModelInformationFromXmlReader(SqlImportDatabaseOperation operation, XmlTextReader reader,
            Action importCasesAction, Dictionary<int, string> validUsers, Dictionary<long, string> caseSourceIdToNameMap, Dictionary<long, long> variationSourceIdToCaseSourceIdMap)
        {
            if (reader.ReadToNextSibling("model"))
            {
                var model = _core.GetModel(operation.ModelId);
                var configurationJson = reader.GetAttribute("configuration");

                // The stream's configuration JSON is merged over the model's current configuration
                // rather than replacing it.
                model.ValidateAndSetConfigurationJson(Functions.MergeJson(model.ConfigurationJson, configurationJson));
                
                var scripts = model.ReadFromXml(reader, _core.SessionManager, _streamVersion);
                operation.SetModel(model, model, _core.SessionManager.CurrentUserId, null,
                    (Integration.SqlCore)_core.Integration);
                
                var dataSourceType = model.Configuration?.DataSource?.Events?.DataSourceType;
                // Data object id mapping is turned on when UsesPaDatabaseAsDataSource holds or the
                // events come from a data table.
                _idMapper.ApplyIdMappingForDataObjects = model.UsesPaDatabaseAsDataSource ||
                                                         dataSourceType ==
                                                         Model.DataSourceTypes.DataTable;
                
                // scripts is materialized once, so it is not enumerated twice.
                var scriptArray = scripts as Script[] ?? scripts?.ToArray();
                if (scripts != null)
                {
                    foreach (var script in scriptArray)
                    {
                        script.WriteToDatabase(operation, false, false, false);
                    }
                }

                operation.Commit();
                // When scripts were read, the reader is moved forward to the "cases" element,
                // which ImportCaseDataFromXmlReader accepts as its current node; otherwise that
                // method searches for "cases" below the current node.
                if (scripts != null && scriptArray.Any())
                {
                    reader.ReadToFollowing("cases");
                }
                importCasesAction();
                
                // The commit, the event log load and the model validation all follow the cases
                // import; for data-table sources, the variation map is taken from that log.
                if (!reader.ReadToNextSibling("eventTypes")) return;

                operation.Commit();
                var eventLog = ((Core.InMemoryCore)_core).GetEventLog(ModelViewId.CreateForModel(model.Id), "ImportModelFromXml", false);

                _core.ValidateModel(operation.ModelId);

                _idMapper.TargetModelViewId = model.ModelViewId;
                // For data-table sources, each case name is hashed into its id; otherwise the
                // operation's CaseNameToId supplies the ids.
                _idMapper.InitializeCaseMap(caseSourceIdToNameMap, dataSourceType ==
                                                          Model.DataSourceTypes.DataTable
                    ? GetNameToIdDictionary(caseSourceIdToNameMap.Values.ToList())
                    : _importOperation.CaseNameToId);
                // For data-table sources, the variation lookup ignores the requested case ids and
                // returns the whole map of the event log loaded above.
                _idMapper.InitializeVariationMap(variationSourceIdToCaseSourceIdMap,
                    dataSourceType == Model.DataSourceTypes.DataTable
                        ? caseIds => eventLog.CaseIdToVariationIdMap
                        : (Func< IEnumerable<long>, IDictionary<long, long>>)operation.GetCaseIdToVariationIdMap);

                var eventTypeSourceIdToNameMap = Functions.ReadFromFlatXml(new Dictionary<long, string>(), reader);
                IDictionary<string, long> eventTypeNameToId =
                    dataSourceType == Model.DataSourceTypes.DataTable
                        ? GetNameToIdDictionary(eventTypeSourceIdToNameMap.Values.ToList())
                        : null;
                // Event type names not yet known to the operation are created first, compared
                // case-sensitively; the operation's ActivityNameToId is then used for the mapping.
                if (dataSourceType != Model.DataSourceTypes.DataTable)
                {
                    var newEventTypes = eventTypeSourceIdToNameMap.Values.ToList()
                        .Except(
                            _importOperation.ActivityNameToId.Keys.ToList()).ToList();
                    if (newEventTypes.Any())
                    {
                        ImportEventTypesFromXmlReader(operation, newEventTypes);
                    }
                    eventTypeNameToId = _importOperation.ActivityNameToId;
                }

                _idMapper.InitializeEventTypeMap(eventTypeSourceIdToNameMap, eventTypeNameToId);

                // The current node is checked before searching siblings, since the previous list
                // read can stop on it.
                if (!reader.Name.Equals("eventAttributes") && !reader.ReadToNextSibling("eventAttributes")) return;
                var eventAttributeSourceIdToNameMap = Functions.ReadFromFlatXml(new Dictionary<long, string>(), reader);
                IDictionary<string, long> eventAttributeNameToId =
                    dataSourceType == Model.DataSourceTypes.DataTable
                        ? GetAttributeNameToIdDictionary(eventAttributeSourceIdToNameMap.Values.ToList(),
                            ExtraAttributeType.EventExtra)
                        : null;
                if (dataSourceType != Model.DataSourceTypes.DataTable)
                {
                    // Attribute names are looked up upper-cased, so an existing "AMOUNT" type
                    // counts for the stream name "Amount"; this differs from the case-sensitive
                    // event type comparison above.
                    var newAttributes = eventAttributeSourceIdToNameMap.Values.Where(item =>
                        !_importOperation.EventAttributeTypeNameToId.ContainsKey(item.ToUpper())).ToList();
                    if (newAttributes.Any())
                    {
                        ImportAttributesFromXmlReader(operation, newAttributes, ExtraAttributeType.EventExtra);
                    }
                    eventAttributeNameToId = _importOperation.EventAttributeTypeNameToId;
                }
                _idMapper.InitializeEventAttributeMap(eventAttributeSourceIdToNameMap,
                    eventAttributeNameToId);

                if (!reader.Name.Equals("caseAttributes") && !reader.ReadToNextSibling("caseAttributes")) return;
                var caseAttributeSourceIdToNameMap = Functions.ReadFromFlatXml(new Dictionary<long, string>(), reader);
                IDictionary<string, long> caseAttributeNameToId =
                    dataSourceType == Model.DataSourceTypes.DataTable
                        ? GetAttributeNameToIdDictionary(caseAttributeSourceIdToNameMap.Values.ToList(),
                            ExtraAttributeType.CaseExtra)
                        : null;
                if (dataSourceType != Model.DataSourceTypes.DataTable)
                {
                    var newAttributes = caseAttributeSourceIdToNameMap.Values.Where(item =>
                        !_importOperation.CaseAttributeTypeNameToId.ContainsKey(item.ToUpper())).ToList();
                    if (newAttributes.Any())
                    {
                        ImportAttributesFromXmlReader(operation, newAttributes, ExtraAttributeType.CaseExtra);
                    }
                    caseAttributeNameToId = _importOperation.CaseAttributeTypeNameToId;
                }
                _idMapper.InitializeCaseAttributeMap(caseAttributeSourceIdToNameMap,
                    caseAttributeNameToId);

                // Views and reports come last, once users, cases, event types and attributes have
                // all been mapped.
                ImportViewsFromXmlReader(operation, reader, validUsers);
                ImportReportsFromXmlReader(operation, reader, validUsers);
            }
        }

        /// <summary>
        /// Creates the given event type names in one deadlock-handled action and commits them
        /// before the caller reads the operation's name map.
        /// </summary>
        private void ImportEventTypesFromXmlReader(SqlImportDatabaseOperation operation, List<string> eventTypes)
        {
            operation.ExecuteDeadlockingAction(() =>
            {
                operation.ImportEventTypes(eventTypes);
            });
            operation.Commit();
        }

        /// <summary>
        /// Creates the given attribute names of one attribute type in a deadlock-handled action and
        /// commits them before the caller reads the operation's name map.
        /// </summary>
        private void ImportAttributesFromXmlReader(SqlImportDatabaseOperation operation, List<string> attributes, ExtraAttributeType attributeType)
        {
            operation.ExecuteDeadlockingAction(() =>
            {
                operation.ImportAttributes(attributes, attributeType);
            });
            operation.Commit();
        }

        /// <summary>
        /// Imports a project export: the users first, then the "project" sibling, whose scripts are
        /// written to the database; the project takes the operation's project id.
        /// </summary>
        private void ImportProjectFromXmlReader(SqlImportDatabaseOperation operation, XmlTextReader reader)
        {
            ImportUsersFromXmlReader(operation, reader);
            if (reader.ReadToNextSibling("project"))
            {
                var project = CoreObject.Project.CreateNew(_core);
                IEnumerable<Script> scripts;
                project.Id = project.ProjectId = operation.ProjectId.Value;
                scripts = project.ReadFromXml(reader, _streamVersion);
                // The ProjectName parameter is a format string applied to the exported name: "{0}
                // (copy)" turns "Sales" into "Sales (copy)".
                if (_parameters.ContainsKey("ProjectName"))
                {
                    project.Name = string.Format(_parameters["ProjectName"], project.Name);
                }

                operation.SetProject(project);
                if (scripts != null)
                {
                    foreach (var script in scripts)
                    {
                        script.WriteToDatabase(operation, false, false, false);
                    }
                }

            }
        }

        /// <summary>
        /// Gives each name an id from HashGenerator.ComputeHashFromString; a repeated name makes
        /// ToDictionary throw an ArgumentException.
        /// </summary>
        private Dictionary<string, long> GetNameToIdDictionary(List<string> names) =>
            names.Select(item => new KeyValuePair<string, long>(item, HashGenerator.ComputeHashFromString(item)))
                .ToDictionary(key => key.Key, val => val.Value);

        /// <summary>
        /// The attribute type is prefixed before hashing, for example "EventExtra" plus the name
        /// for event attributes, so an event attribute and a case attribute with the same name get
        /// different hash inputs.
        /// </summary>
        private Dictionary<string, long> GetAttributeNameToIdDictionary(List<string> names,
            ExtraAttributeType attributeType) =>
            names.Select(item => new KeyValuePair<string, long>(item,
                    HashGenerator.ComputeHashFromString(attributeType + item)))
                .ToDictionary(key => key.Key, val => val.Value);

        /// <summary>
        /// Reads the "log" element's version (a stream newer than this code reads is refused before any model data is read), the
        /// exporting user, mapped to the importing one, and whether the stream comes from another database.
        /// </summary>
        private void ReadLogAttributes(XmlReader reader)
        {
            var version = reader.GetAttribute("version");
            var defaultUserId = _core.SessionManager.CurrentUserId;
            // A missing attribute falls back to the importing user, who is then mapped to itself;
            // a value that is not an integer makes int.Parse throw.
            var userId = _exportedByUserId = int.Parse(reader.GetAttribute("exportedByUserId") ?? defaultUserId.ToString(CultureInfo.InvariantCulture));
            _idMapper.AddUserIdMapping(userId, defaultUserId);
            // An absent or empty version counts as 0.
            _streamVersion = string.IsNullOrEmpty(version) ? 0 : Convert.ToInt32(version);
            if (_streamVersion > MaxSupportedStreamVersion)
            {
                throw UnsupportedOperation.Make($"Unsupported import stream version: {_streamVersion}. The maximum supported version is: {MaxSupportedStreamVersion}", "Unsupported operation.");
            }
            var modelDatabase = reader.GetAttribute("database");
            // A missing database id becomes Guid.Empty and is compared like any other id; a
            // malformed one makes Guid.Parse throw.
            var exportGuid = String.IsNullOrEmpty(modelDatabase) ? Guid.Empty : Guid.Parse(modelDatabase);
            _importingFromOtherDatabase = !exportGuid.Equals(CoreInterface.Instance.DatabaseId);
        }

        /// <summary>
        /// Reads a model export on other metadata databases than SQL Server: the configuration of
        /// the "model" element is merged into the model that getModel gives (a new one is made with
        /// that configuration where it names its own events data source, else with data table
        /// sources), as ImportModelInformationFromXmlReader merges it, and its cases go into the
        /// model's data tables through the import service where the events come from no data
        /// source of the configuration. The users and views are imported by the rules of
        /// ImportUsersFromXmlReader and ImportViewsFromXmlReader, the views as filters of the model.
        /// </summary>
        internal Model ImportToDataTables(Stream iStream, Func<string, Model> getModel, Sql.DataServices.ImportOperationContext importContext)
        {
            // The cast requires an InMemoryCore.
            var core = (Core.InMemoryCore)_core;
            _importContext = importContext;
            // A text reader takes the export's byte-order mark: the XML reader itself sizes its first read by the length of a seekable
            // stream, which a request body that is being buffered gives as what it holds so far (one byte), too short for the mark.
            using var reader = new XmlTextReader(new StreamReader(iStream, System.Text.Encoding.UTF8, true))
            {
                WhitespaceHandling = WhitespaceHandling.None,
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Ignore
            };
            // ReadToFollowing leaves the reader on the log element, whose attributes
            // ReadLogAttributes reads.
            reader.ReadToFollowing("log");
            ReadLogAttributes(reader);

            // Version 0 streams hold nothing but cases. The users come before the model element, but their roles go to the project of the
            // model that the configuration makes, so they are read once it is there.
            var usersXml = _streamVersion > 0 && reader.ReadToDescendant("users") ? reader.ReadOuterXml() : null;
            // ReadOuterXml returns the users element and moves past it, so IsStartElement("model")
            // tests the node right after users before later siblings are searched. Without a users
            // element, no model is looked for.
            var hasModel = usersXml != null && (reader.IsStartElement("model") || reader.ReadToNextSibling("model"));
            var configurationJson = hasModel ? reader.GetAttribute("configuration") : null;
            // Only a configuration naming DataSource.Events.DataSourceType counts; getModel
            // receives the configuration only in that case, and null otherwise.
            var eventsFromConfiguration = !string.IsNullOrWhiteSpace(configurationJson) &&
                Newtonsoft.Json.Linq.JObject.Parse(configurationJson)["DataSource"]?["Events"]?["DataSourceType"] != null;
            var model = getModel(eventsFromConfiguration ? configurationJson : null);
            if (hasModel)
            {
                model.ValidateAndSetConfigurationJson(Functions.MergeJson(model.ConfigurationJson, configurationJson));
                importContext.DbContext.SetModel(core, model, model, _core.SessionManager.CurrentUserId);
                // The users are read again from the saved XML with no operation, so role changes
                // go through the core and no commit follows.
                ImportUsersFromXmlReader(null, new XmlTextReader(new StringReader(usersXml)));
            }
            // The views follow the cases and the attribute lists; the users imported above count as their creators.
            Model ImportViews()
            {
                // ReadToFollowing searches forward from wherever the case import stopped; the
                // creator check uses the user ids that the context now holds.
                if (hasModel && reader.ReadToFollowing("views"))
                    ImportViewsFromXmlReader(null, reader, importContext.DbContext.GetUserIds());
                return model;
            }
            // Cases are skipped when the configuration supplies the events, when a stream whose
            // version is not 0 has no "cases" element, or when no "case" element is found; the
            // views are still read.
            if (eventsFromConfiguration || !(_streamVersion == 0 || reader.ReadToDescendant("cases")) || !reader.ReadToDescendant("case"))
            {
                return ImportViews();
            }

            var eventAttributeNameToIntermediateIdMap = new Dictionary<string, int>();
            var caseAttributeNameToIntermediateIdMap = new Dictionary<string, int>();
            var eventData = new SimpleDataTable();
            var caseExtraData = new SimpleDataTable();
            long cellCount = 0;
            do
            {
                // The source-id maps passed here are new for each case and then discarded; this
                // path records no case or variation mapping.
                ImportCaseFromXmlReader(reader, eventData, caseExtraData, ref cellCount, eventAttributeNameToIntermediateIdMap,
                    caseAttributeNameToIntermediateIdMap, new Dictionary<long, string>(), new Dictionary<long, long>());
            } while (reader.ReadToNextSibling("case"));

            // The rows read before an attribute first showed up are shorter than the columns.
            void AddColumns(SimpleDataTable table, IEnumerable<string> names)
            {
                foreach (var name in names)
                {
                    // Columns take the fixed names followed by the map's keys in enumeration
                    // order, and are typed as SQL_VARIANT.
                    table.AddColumn(name, ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT");
                }
                for (var i = 0; i < table.Rows.Count; i++)
                {
                    var row = table.Rows[i];
                    // A short row is padded with nulls: a row of 4 slots in a table of 6 columns
                    // gets two null slots at its end.
                    if (row.Length < table.Columns.Count)
                    {
                        Array.Resize(ref row, table.Columns.Count);
                        table.Rows[i] = row;
                    }
                }
            }
            AddColumns(eventData, new[] { "Case Name", "Event Type", "Start Time" }.Concat(eventAttributeNameToIntermediateIdMap.Keys));
            AddColumns(caseExtraData, new[] { "Case Name" }.Concat(caseAttributeNameToIntermediateIdMap.Keys));
            // All rows go to the import service in one call, without the 200000-cell batching that
            // ImportFromStream uses.
            new Sql.DataServices.ImportService(importContext).ImportTables(core, model, eventData, caseExtraData);
            return ImportViews();
        }

        /// <summary>
        /// Imports a model or project stream through the SQL import operation. Project streams go
        /// to ImportProjectFromXmlReader, and version 0 streams import only cases. Any other model
        /// stream imports users, then the model information, which invokes the cases callback at
        /// its place in the stream.
        /// </summary>
        public void ImportFromStream(SqlImportDatabaseOperation operation, Stream iStream, IDictionary<string, string> parameters = null)
        {
            using (new DebugTimer())
            {
                // Unlike ImportToDataTables, the XML reader reads the stream directly, without a
                // StreamReader.
                using (var reader = new XmlTextReader(iStream)
                {
                    // Skip whitespaces => better performance without any other impacts
                    WhitespaceHandling = WhitespaceHandling.None,
                    XmlResolver = null,
                    DtdProcessing = DtdProcessing.Ignore
                })
                {
                    var eventAttributeNameToIntermediateIdMap = new Dictionary<string, int>();
                    var caseAttributeNameToIntermediateIdMap = new Dictionary<string, int>();
                    var caseSourceIdToNameMap = new Dictionary<long, string>();
                    var variationSourceIdToCaseSourceIdMap = new Dictionary<long, long>();
                    var eventData = new SimpleDataTable();
                    var caseExtraData = new SimpleDataTable();
                    long cellCount = 0;

                    using (new DebugTimer("Create model objects"))
                    {
                        reader.ReadToFollowing("log");
                        ReadLogAttributes(reader);
                        var exportType = reader.GetAttribute("type");

                        // A missing type is treated as a model export.
                        if (exportType == null)
                        {
                            exportType = "";
                        }

                        if (exportType.Equals("Project"))
                        {
                            ImportProjectFromXmlReader(operation, reader);
                            return;
                        }

                        // Model streams must carry the source model id; long.Parse throws when it
                        // is missing.
                        _idMapper.SourceModelId = long.Parse(reader.GetAttribute("id"));
                        // The callback closes over the tables, maps and cellCount declared above;
                        // the case and variation maps it fills are read afterwards by
                        // ImportModelInformationFromXmlReader.
                        var reader1 = reader;
                        Action importCasesAction = () => { ImportCaseDataFromXmlReader(operation, reader1, eventData, caseExtraData, ref cellCount,
                            eventAttributeNameToIntermediateIdMap, caseAttributeNameToIntermediateIdMap, caseSourceIdToNameMap, variationSourceIdToCaseSourceIdMap, _streamVersion); };

                        // The operation is committed before any data from the stream is written.
                        operation.Commit();

                        if (_streamVersion == 0)
                        {
                            // Invoke reading all cases directly
                            importCasesAction();
                        }
                        else
                        {
                            ImportUsersFromXmlReader(operation, reader);
                            // Valid users are read from the operation after the user import, whose
                            // role changes have been committed by then.
                            var validUsers = operation.GetUserIds(operation);
                            ImportModelInformationFromXmlReader(operation, reader, importCasesAction, validUsers, caseSourceIdToNameMap, variationSourceIdToCaseSourceIdMap);
                        }
                    }
                }
            }
        }
    }
}
