/*
 * Imports event rows and case attribute rows into a model's data sources that are backed by data
 * tables, and runs generic data table imports from readers and serialized streams. ImportEvents
 * and ImportCaseExtraData first normalize a SimpleDataTable in place by truncating strings, moving
 * a cost column and collapsing repeated case ids. They then make sure the model has a data source
 * configuration, set up the table name and column mapping on the first import, and hand the rows
 * to the data table layer. The reader-based methods read each result set in chunks into one reused
 * table, clearing its rows between chunks. The ImportOperationContext given to the constructor is
 * shared by every method: it supplies model and project ids and the database context, and it
 * receives TableId after a plain table import.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using static Selvano.Utils.Calc.AnalysisConfiguration.AnalysisSourceData;
using System;
using System.Collections.Generic;
using ModelDataSourceTypes = Selvano.ProcessAnalyzer.Common.CoreObject.Model.DataSourceTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Integration;
using static Selvano.Utils.StringUtils;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices
{
    internal sealed class ImportService
    {
        /// <summary>
        /// Shared by all imports; the model and project lookups, permission checks and model saves
        /// all go through this context.
        /// </summary>
        private readonly ImportOperationContext importContext;
        public ImportService(ImportOperationContext importContext)
        {
            this.importContext = importContext;
        }

        #region Event Import

        /// <summary>
        /// Columns 0, 1 and 2 are read by position as case id, event type and timestamp. When model
        /// is null it is loaded from the context. updateMetadata only controls whether the
        /// first-import mapping is saved.
        /// </summary>
        internal void ImportEvents(
            InMemoryCore core,
            SimpleDataTable table,
            Model model = null,
            bool updateMetadata = true)
        {
            // The three key columns are positional, so a table with fewer columns cannot be mapped
            // to case id, event type and timestamp.
            if (table.Columns.Count < 3)
            {
                throw UserInputErrorOperation.Make($"Minimum 3 columns needed ({table.Columns.Count} columns)", "Import Error: Invalid data");
            }

            table.Rows.Each(row =>
            {
                // Only columns 0 and 1 are capped at 440 characters. Column 2, the timestamp, is
                // skipped, and attribute columns from index 3 on are capped at 4000.
                for (int i = 0; i < 2; i++)
                {
                    if (row[i] is string)
                    {
                        row[i] = ((string) row[i]).Truncate(440);
                    }
                }

                for (int i = 3; i < row.Length; i++)
                {
                    if (row[i] is string)
                    {
                        row[i] = ((string) row[i]).Truncate(4000);
                    }
                }
            });
            // The caption match ignores case, so "Cost" or "COST" is found too, and the column is
            // moved to index 3, right after the key columns.
            var costColumn = table.Columns.FirstOrDefault(item => item.Caption.Equals("cost", StringComparison.InvariantCultureIgnoreCase));

            if (costColumn != null)
            {
                var costColumnIndex = table.Columns.IndexOf(costColumn);
                // At index 3 the column is already in place. An index below 3 would be a key
                // column, so it is left alone.
                if (costColumnIndex > 3)
                {
                    table.Rows.Each(row =>
                    {
                        var tempCost = row[costColumnIndex];

                        // Values are shifted right to free slot 3 while the other columns keep
                        // their order. With cost at index 5, values at 3 and 4 move to 4 and 5 and
                        // cost lands at 3.
                        for (int i = costColumnIndex; i > 3; i--)
                        {
                            row[i] = row[i - 1];
                        }
                        row[3] = tempCost;
                    });

                    // The column definition is moved in the same way, so captions stay aligned
                    // with the reordered row values.
                    table.Columns.Remove(costColumn);
                    table.Columns.Insert(3, costColumn);
                }
            }

            if (model == null)
            {
                model = core.ModelManager.GetModelInformation(importContext.SafeModelId, throwErrorIfNotFound: true);
            }

            // A model without a data source gets an empty DataSource object, which is saved at
            // once, whatever updateMetadata says.
            if (!model.IsDataSourceDefined)
            {
                model.ValidateAndSetConfigurationJson("{\"DataSource\":{}}");
                importContext.DbContext.SetModel(core, model, model, core.SessionManager.CurrentUserId);
            }

            // A missing Events section makes the comparison false, so it is rejected in the same
            // way as a non-table source type.
            if (model.Configuration?.DataSource?.Events?.DataSourceType == ModelDataSourceTypes.DataTable)
            {
                // An empty table name marks the first import. Blank headers get default names, and
                // the configuration records a table named after the model plus the current
                // captions of the three key columns.
                if (string.IsNullOrEmpty(model.Configuration.DataSource.Events.DataTableName))
                {
                    if (string.IsNullOrEmpty(table.ColumnLabels[0]))
                    {
                        table.Columns[0].Caption = "CaseId";
                    }

                    if (string.IsNullOrEmpty(table.ColumnLabels[1]))
                    {
                        table.Columns[1].Caption = "EventType";
                    }

                    if (string.IsNullOrEmpty(table.ColumnLabels[2]))
                    {
                        table.Columns[2].Caption = "Timestamp";
                    }

                    var configuration = JObject.Parse(model.ConfigurationJson);
                    var events = (JObject)configuration["DataSource"]?["Events"];
                    if (events != null)
                    {
                        events["DataTableName"] = $"{model.Name} events";
                        events["Columns"] = new JObject(
                                new JProperty("CaseId", table.ColumnLabels[0]),
                                new JProperty("EventType", table.ColumnLabels[1]),
                                new JProperty("Timestamp", table.ColumnLabels[2])
                            );
                    }

                    // The configuration is set again so that model.Configuration holds the new
                    // DataTableName, which the import parameters below read. Without
                    // updateMetadata the change stays in memory only.
                    model.ValidateAndSetConfigurationJson(configuration.ToString());

                    if (updateMetadata)
                    {
                        importContext.DbContext.SetModel(core, model, model, core.SessionManager.CurrentUserId);
                    }
                }
                else
                {
                    // Once a mapping exists, the incoming headers of the first three columns are
                    // replaced by the configured names, so the positional data lands in the
                    // table's existing columns.
                    table.Columns[0].Caption = model.Configuration.DataSource.Events.Columns["CaseId"];
                    table.Columns[1].Caption = model.Configuration.DataSource.Events.Columns["EventType"];
                    table.Columns[2].Caption = model.Configuration.DataSource.Events.Columns["Timestamp"];
                }

                using (new DebugTimer("ImportEvents"))
                {
                    // Append is always true, so each call adds rows to the events table rather
                    // than replacing it.
                    var importParameters = new Dictionary<string, string>()
                    {
                        { "DataTableName", model.Configuration.DataSource.Events.DataTableName },
                        { "Append",(true).ToString(CultureInfo.InvariantCulture) }
                    };
                    // Overwriting captions can leave two columns with the same name, for example
                    // an attribute column also called CaseId, so duplicates are renamed before the
                    // import.
                    table.RenameDuplicateColumnNames();
                    core.DataTableManager.Import(model.ProjectId, table, importContext, importParameters, false);
                }
            }
            else
            {
                // Only the data table events data source accepts imported rows, and any other type
                // is rejected.
                throw UnsupportedOperation.Make($"Unable to import event data to model {model.Id} as the configured event data source does not support importing event data");
            }
        }

        #endregion

        #region Case Extra Data Import

        /// <summary>
        /// Column 0 is the case id and every later column is a case attribute. When model is null
        /// it is looked up by the context's model id.
        /// </summary>
        internal void ImportCaseExtraData(
            InMemoryCore core, 
            SimpleDataTable table, 
            Model model = null)
        {
            if (table.Columns.Count < 2)
            {
                throw UserInputErrorOperation.Make("Data for Case Attributes import should contain at least one case attribute column", "Import Error: Invalid import data");
            }

            table.Rows.Each(row =>
            {
                // Case ids are capped at 440 characters, like the event key columns, and attribute
                // values at 4000.
                if (row[0] is string)
                {
                    row[0] = ((string) row[0]).Truncate(440);
                }

                for (int i = 1; i < row.Length; i++)
                {
                    if (row[i] is string)
                    {
                        row[i] = ((string) row[i]).Truncate(4000);
                    }
                }
            });

            // Grouping on column 0 finds repeated case ids. When any id repeats, only the last row
            // of each group is kept, and the groups follow the order in which each id first
            // appeared. Rows (A,1), (B,2), (A,3) become (A,3), (B,2).
            var grouped = table.Rows.GroupBy(item => item[0]).ToList();

            //Check for the case tables containig multiple rows with same CaseId's (So import the last row)
            if(grouped.Where(g => g.Count() > 1).ToList().Count > 0)
            {
                var newTable = new SimpleDataTable(table, false);

                foreach(var item in grouped)
                {
                    newTable.Rows.Add(item.Last());
                }
                table = newTable;
            }

            if (model == null)
            {
                model = core.ModelManager.GetModels(
                    importContext.DbContext,
                    new[] { importContext.SafeModelId }, throwErrorIfNotFound: false).FirstOrDefault();
            }

            // This is the same setup as for events: a model with no data source gets an empty
            // DataSource object saved before the type check.
            if (!model.IsDataSourceDefined)
            {
                model.ValidateAndSetConfigurationJson("{\"DataSource\": {}}");
                importContext.DbContext.SetModel(core, model, model, core.SessionManager.CurrentUserId);
            }

            // A missing Cases section or any type other than a data table ends in the exception
            // below.
            if (model.Configuration?.DataSource?.Cases?.DataSourceType == ModelDataSourceTypes.DataTable)
            {
                // On the first import only the CaseId column is mapped. Unlike the event path, the
                // new configuration is always saved.
                if (string.IsNullOrEmpty(model.Configuration.DataSource.Cases.DataTableName))
                {
                    if (string.IsNullOrEmpty(table.ColumnLabels[0]))
                    {
                        table.Columns[0].Caption = "CaseId";
                    }

                    var configuration = JObject.Parse(model.ConfigurationJson);
                    var cases = (JObject)configuration["DataSource"]?["Cases"];
                    if (cases != null)
                    {
                        cases["DataTableName"] = $"{model.Name} cases";
                        cases["Columns"] = new JObject(new JProperty("CaseId", table.ColumnLabels[0]));
                    }

                    model.ValidateAndSetConfigurationJson(configuration.ToString());
                    importContext.DbContext.SetModel(core, model, model, core.SessionManager.CurrentUserId);
                }
                else
                {
                    // With an existing mapping, column 0 is renamed to the configured case id
                    // column name.
                    table.Columns[0].Caption = model.Configuration.DataSource.Cases.Columns["CaseId"];
                }

                table.RenameDuplicateColumnNames();
                var dataTableName = model.Configuration.DataSource.Cases.DataTableName;
                var config = new Dictionary<string, string>() { { "DataTableName", dataTableName }, { "Append", (true).ToString(CultureInfo.InvariantCulture) } };
                // Update permission on the project is checked before the target table is looked up
                // by name. The table is created when no table of that name exists, and the rows
                // are then imported through it.
                core.SessionManager.CheckUserPermissionForProject(PermissionType.Required | PermissionType.Update, importContext.SafeProjectId);
                var tableId = core.DataTableManager.GetTableIdByName(importContext.SafeProjectId, dataTableName)
                    ?? core.DataTableManager.CreateDataTable(importContext.SafeProjectId, dataTableName, null, null, true, false).Id;
                
                core.DataTableManager.GetDataTables(new [] {  tableId }, null, true, false, true)
                    .First().ImportCaseData(importContext, core, table, config);
            }
            else
            {
                throw UnsupportedOperation.Make($"Unable to import case data to model {model.Id} as the configured case data source does not support importing case data");
            }
        }

        /// <summary>
        /// Each result set gets its own table built from the reader. Rows are read 200,000 at a
        /// time, and each chunk is imported as case data on its own, so keeping the last row per
        /// case id applies within a chunk only.
        /// </summary>
        internal void SqlImportCaseExtraData(
            InMemoryCore core,
            IDataTableReader reader)
        {
            var browserHints = new Dictionary<string, string>();
            do
            {
                var table = new SimpleDataTable(reader, false);

                while (table.ReadChunk(reader, 200 * 1000, browserHints))
                {
                    ImportCaseExtraData(core, table, null);
                    // Clearing the rows lets the same table object and its columns be reused for
                    // the next chunk.
                    table.ClearRows();
                }
            } while (reader.NextResult());
        }
        #endregion

        #region Data Table Import

        /// <summary>
        /// ChunkSize defaults to 200,000 rows. Each chunk goes through the full ImportEvents path,
        /// so the first chunk sets up and saves the table mapping and later chunks take the
        /// existing-mapping branch.
        /// </summary>
        internal void SqlImportEvents(
            InMemoryCore core,
            IDataTableReader reader,
            IDictionary<string, string> parameters = null)
        {
            var chunkSize = parameters.GetParameterValue("ChunkSize", 200000, validOnly: true);
            var browserHints = new Dictionary<string, string>();
            do
            {
                var table = new SimpleDataTable(reader, false);

                // This counter only numbers the chunks in progress messages, starting from 1.
                var n = 1;

                while (table.ReadChunk(reader, chunkSize, browserHints))
                {
                    ProgressHelper.AddMessage($"Import {table.Rows.Count} events in chunk {n}.");
                    ImportEvents(core, table);
                    table.ClearRows();
                    ProgressHelper.AddMessage($"Import chunk {n} complete.");
                    n++;
                }
            } while (reader.NextResult());
        }

        /// <summary>
        /// Each result set is imported in chunks of 4,000,000 rows. targetTableId starts as the
        /// context's project id, may be changed by GetSymbolicDataTableId, and is then used as the
        /// project for the permission check and the by-name import.
        /// </summary>
        internal void SqlImportDataTable(
            InMemoryCore core,
            IDataTableReader reader,
            bool importExistingColumnsOnly,
            IDictionary<string, string> parameters)
        {
            var browserHints = new Dictionary<string, string>();
            do
            {
                var table = new SimpleDataTable(reader, false);

                var targetTableId = importContext.ProjectId.GetValueOrDefault();
                var tableId = core.DataTableManager.GetSymbolicDataTableId(parameters, ref targetTableId);

                var tableName = parameters.GetParameterValue("DataTableName", "DataTable", validOnly: true);
                core.SessionManager.CheckUserPermissionForProject(PermissionType.Required | PermissionType.Update, ModelViewId.CreateForProject(targetTableId).SafeProjectId);
                
                var n = 1;

                // The first chunk is read before the loop, so the body runs at least once per
                // result set even when that read returns false, and an empty result set still
                // makes one import call.
                table.ReadChunk(reader, 4 * 1000 * 1000, browserHints);
                do
                {
                    ProgressHelper.AddMessage($"Import chunk {n}. {table.Rows.Count} rows.");
                    
                    // Until an id is known, the import goes by name and the returned id is kept,
                    // so later chunks of this result set use the id path.
                    if (tableId.GetValueOrDefault() != 0)
                    {
                        core.DataTableManager.ImportToDataTableWithTableId(tableId.Value, table, importContext, parameters, 
                            importExistingColumnsOnly);
                    }
                    else
                    {
                        tableId = core.DataTableManager.ImportToDataTableWithTableName(targetTableId, tableName,
                            importContext, table, null,
                            importExistingColumnsOnly);
                    }
                    
                    // This changes the caller's dictionary: after the first chunk, every later
                    // chunk and result set appends instead of replacing.
                    parameters["Append"] = true.ToString();
                    table.ClearRows();
                    
                    ProgressHelper.AddMessage($"Import chunk {n} complete. TableId: {tableId}");
                    n++;
                } while (table.ReadChunk(reader, 4 * 1000 * 1000, browserHints));
            } while (reader.NextResult());
        }

        internal void ImportSimpleDataTable(
            InMemoryCore core,
            SimpleDataTable table,
            IDictionary<string, string> parameters)
        {
            // ImportMode defaults to 0. Events and CaseData use the context's model, and Table
            // stores the new table id on the context. A value matching no case does nothing.
            var mode = (ImportMode)parameters.GetParameterValue("ImportMode", 0, validOnly: true);
            switch (mode)
            {
                case ImportMode.Events:
                    ImportEvents(core, table);
                    break;
                case ImportMode.CaseData:
                    ImportCaseExtraData(core, table);
                    break;
                case ImportMode.Table:
                    importContext.TableId = core.DataTableManager.Import(importContext.ProjectId.GetValueOrDefault(), table,
                        importContext, parameters, false);
                    break;
            }
        }

        internal void ImportSimpleDataTableFromStream(
            InMemoryCore core,
            Stream stream,
            IDictionary<string, string> parameters)
        {
            var table = SimpleDataTable.DeserializeUnsafe(stream);

            // A null result from deserialization is rejected before any import runs.
            if (table == null)
            {
                throw UnsupportedOperation.Make("Attempted to import empty table");
            }

            ImportSimpleDataTable(core, table, parameters);
        }
        #endregion

        /// <summary>
        /// Import two SimpleDataTables to the model. The event import and the case data import each persist
        /// the model metadata they change.
        /// </summary>
        internal void ImportTables(
            InMemoryCore core,
            Model model,
            SimpleDataTable eventData,
            SimpleDataTable caseExtraData)
        {
            // This is read before the event import runs.
            var hasCaseData = caseExtraData.Rows.Any();
            // Events are imported only when rows exist, and the rows are cleared afterwards.
            if (eventData.Rows.Any())
            {
                ImportEvents(core, eventData, model, true);
                eventData.ClearRows();
            }

            if (hasCaseData)
            {
                // The same model instance is passed on, so configuration changes made by the event
                // import in memory are seen here.
                ImportCaseExtraData(core, caseExtraData, model);
                caseExtraData.ClearRows();
            }
        }
    }
}
