/*
 * Streams an XML event log in XES form and turns it into two tables: one row per event and, when
 * trace-level extra attributes are declared, one row per trace. Elements named global set default
 * values and declare extra columns, and each trace then yields rows built from those defaults.
 * Rows accumulate until the event cell count passes a limit, when the supplied callback takes the
 * batch, and whatever remains is passed once more at the end. The operation-based overload
 * supplies a callback that imports and commits each non-empty table and then clears it so the next
 * batch starts empty.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql {
	class XesFile {
		public XesFile(SqlCore core) {
		}

		/// <summary>
		/// Chooses the CLR type from the XES element name, e.g. an int element with value "5" gives
		/// 5; unknown element names keep the text. RoundtripKind keeps a UTC or offset marker in
		/// timestamps.
		/// </summary>
		private object ReadAttributeValue(XName type, string value) {
			switch(type.LocalName.ToLower()) {
				case "date": return DateTime.Parse(value, null, DateTimeStyles.RoundtripKind);
				case "boolean": return bool.Parse(value);
				case "int": return int.Parse(value);
				case "float": return double.Parse(value, CultureInfo.InvariantCulture);
				case "id": return Guid.Parse(value);
				default: return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Events are imported and committed before case data; progress advances twice on every
		/// call, even when both tables are empty.
		/// </summary>
		private static void ImportTables(SqlImportDatabaseOperation operation, Selvano.Utils.SimpleDataTable eventData, Selvano.Utils.SimpleDataTable caseExtraData) {
			if(eventData.Rows.Any()) {
				operation.ExecuteDeadlockingAction(() => {
					operation.ImportEvents(eventData);
				});
				operation.Commit(true);
				eventData.ClearRows();
			}
			Selvano.Utils.ProgressHelper.AdvanceProgress(1);
			if(caseExtraData.Rows.Any()) {
				operation.ExecuteDeadlockingAction(() => {
					operation.ImportCaseExtraData(caseExtraData);
				});
				operation.Commit(true);
				caseExtraData.ClearRows();
			}
			Selvano.Utils.ProgressHelper.AdvanceProgress(1);
		}

		public void ImportFromStream(SqlImportDatabaseOperation operation, Stream iStream, IDictionary<String, String> parameters = null) =>
			ImportFromStream((eventData, caseExtraData) => ImportTables(operation, eventData, caseExtraData), iStream, parameters);

		/// <summary>
		/// Reads the log and hands its events and case data to importTables in batches.
		/// </summary>
		public void ImportFromStream(Action<Selvano.Utils.SimpleDataTable, Selvano.Utils.SimpleDataTable> importTables, Stream iStream, IDictionary<String, String> parameters = null) {
			using(new Selvano.Utils.DebugTimer("", true)) {
				var includeLifecycleTransitionsInLabels = Selvano.Utils.Functions.GetParameterValueAsBool(parameters, "IncludeLifeCycleTransitionsInLabels", false);
				int cellCount = 0;
				var eventData = new Selvano.Utils.SimpleDataTable();
				var caseExtraData = new Selvano.Utils.SimpleDataTable();
				//Required data columns
				eventData.AddColumn("Case Name", Selvano.Utils.ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT"); //CaseName
				eventData.AddColumn("Event Type", Selvano.Utils.ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT"); //EventType
				eventData.AddColumn("Start Time", Selvano.Utils.ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT"); //StartTime
				caseExtraData.AddColumn("Case Name", Selvano.Utils.ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT"); //CaseName
				// Only keys declared in a global element get a column; the default-value lists
				// stay parallel to each table's columns.
				var eventAttributeNameToIndex = new Dictionary<String, int>();
				var caseAttributeNameToIndex = new Dictionary<String, int>();
				var eventColumnDefaultValues = new List<Object> { default(Object), default(Object), default(Object) };
				var caseColumnDefaultValues = new List<Object> { default(Object) };
				// XNode.ReadFrom leaves the reader on the node after the element, so skipRead
				// skips the next Read to avoid losing that node.
				Action<XmlTextReader> processLogRecursive = xr => {
					var skipRead = false;
					while(skipRead || xr.Read()) {
						skipRead = false;
						if(xr.NodeType != XmlNodeType.Element)
							continue;
						if(xr.Name.Equals("global")) {
							var node = XNode.ReadFrom(xr) as XElement;
							skipRead = true;
							if(node != null) {
								// First() throws when the scope, key or value attribute is
								// missing.
								var scpoe = node.Attributes("scope").First().Value;
								foreach(var element in node.Elements()) {
									var key = element.Attributes("key").First().Value;
									var isConceptName = key.Equals("concept:name");
									var value = ReadAttributeValue(element.Name, element.Attributes("value").First().Value);
									switch(scpoe) {
										case "event":
											if(isConceptName)
												eventColumnDefaultValues[1] = value;
											else if(key.Equals("time:timestamp"))
												eventColumnDefaultValues[2] = value;
											else {
												eventAttributeNameToIndex[key] = eventData.Columns.Count;
												eventColumnDefaultValues.Add(value);
												eventData.AddColumn(key, Selvano.Utils.ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT");
											}
											break;
										case "trace":
											if(isConceptName)
												caseColumnDefaultValues[0] = value;
											else {
												caseAttributeNameToIndex[key] = caseExtraData.Columns.Count;
												caseColumnDefaultValues.Add(value);
												caseExtraData.AddColumn(key, Selvano.Utils.ColumnSortMode.UnSorted, false, false, false, null, false, "SQL_VARIANT");
											}
											break;
									}
								}
							}
						}
						if(xr.Name.Equals("trace")) {
							var node = XNode.ReadFrom(xr) as XElement;
							skipRead = true;
							if(node != null) {
								// Events without a timestamp get synthetic times one day apart per
								// trace (1970-01-01, then 1970-01-02…), keeping their order.
								var time = new DateTime(1970, 1, 1);
								var caseData = caseColumnDefaultValues.ToArray();
								var caseName = "";
								foreach(var element in node.Elements()) {
									if(element.Name.LocalName.Equals("event")) {
										// Each event starts from a copy of the global defaults and
										// the case name read so far; an event listed before the
										// trace's concept:name gets an empty name.
										var eventRow = eventColumnDefaultValues.ToArray();
										eventRow[0] = caseName;
										eventRow[2] = time;
										String type = null;
										String lifecycle = null;
										foreach(var eventElement in element.Elements()) {
											var key = eventElement.Attributes("key").First().Value;
											var value = ReadAttributeValue(eventElement.Name, eventElement.Attributes("value").First().Value);
											switch(key) {
												// continue here moves to the next attribute, so
												// these keys skip the generic column lookup below; a
												// lifecycle value reaches a column only if a global
												// declared it.
												case "concept:name": type = Convert.ToString(value, CultureInfo.InvariantCulture); continue;
												case "lifecycle:transition":
													lifecycle = includeLifecycleTransitionsInLabels ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
													int elementIndex;
													if(eventAttributeNameToIndex.TryGetValue(key, out elementIndex))
														eventRow[elementIndex] = value;
													continue;
												case "time:timestamp": eventRow[2] = value; continue;
											}
											int index;
											if(eventAttributeNameToIndex.TryGetValue(key, out index))
												eventRow[index] = value;
										}
										// Label is "type - lifecycle" (e.g. "A - complete"), the
										// lifecycle alone, or the global default when neither
										// appears.
										if(type != null || lifecycle != null) {
											if(type != null)
												eventRow[1] = type + (lifecycle != null ? " - " + lifecycle : "");
											else
												eventRow[1] = lifecycle;
										}
										time = time.AddDays(1);
										eventData.AddRow(eventRow);
										cellCount += eventRow.Length;
									} else {
										// Trace attributes are kept as raw strings and not typed
										// through ReadAttributeValue.
										var key = element.Attributes("key").First().Value;
										var value = element.Attributes("value").First().Value;
										if(key.Equals("concept:name"))
											caseData[0] = caseName = value;
										else {
											int index;
											if(caseAttributeNameToIndex.TryGetValue(key, out index))
												caseData[index] = value;
										}
									}
								}
								// Case rows are added only when trace-scope globals declared extra
								// columns.
								if(caseAttributeNameToIndex.Count > 0)
									caseExtraData.AddRow(caseData);
								//Import tables after every X cell
								if(cellCount > 200000) {
									importTables(eventData, caseExtraData);
									cellCount = 0;
								}
							}
						}
					}
				};
				using(var reader = new XmlTextReader(iStream)) {
					// External resources are not resolved and any DTD is ignored while reading.
					reader.XmlResolver = null;
					reader.DtdProcessing = DtdProcessing.Ignore;
					while(reader.Read()) {
						// Each log element hands the reader to the inner loop, which goes on
						// reading to the end of the stream.
						if(reader.NodeType != XmlNodeType.Element || !reader.Name.Equals("log"))
							continue;

						processLogRecursive(reader);
					}
				}
				// Passes the remaining rows; this runs even when the tables are empty.
				importTables(eventData, caseExtraData);
			}
		}
	}
}
