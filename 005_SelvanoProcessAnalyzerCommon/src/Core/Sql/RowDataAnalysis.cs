/*
 * Loads rows from SQL query results or from row-data objects into analysis objects that hold a
 * tabular Contents, while feeding the shared progress reporter. The two private Process methods
 * prepare a query context, enlarge the progress maximum, read the results through a per-row
 * callback and advance progress once at the end. The internal methods sit on top of them. One
 * streams results to a handler in batches, one collects and orders objects before adding them, and
 * one copies raw event rows straight into a table built from the reader's schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.Sql
{
    /// <summary>
    /// Wraps a SqlCore, which is used only for the model permission check before reading event
    /// data.
    /// </summary>
    public class RowDataAnalysis
    {
        private readonly SqlCore _sqlCore;

        public RowDataAnalysis(SqlCore sqlCore)
        {
            _sqlCore = sqlCore;
        }

        /// <summary>
        /// Applies nameConverter to every object, creates the Contents table if the new analysis
        /// does not already have one, and then writes one row per object in ascending Order. Rows
        /// are written using the analysis's own Translator and Parameters.
        /// </summary>
        public AnalysisRowData GetAnalysis(IList<IRowDataObject> objects,
                                           AnalysisType analysisType,
                                           Translator translator,
                                           IDictionary<string, string> parameters,
                                           Func<AnalysisRowData> analysisConstructorFunc, 
                                           Func<Type, long, String> nameConverter)
        {
            var rowDataAnalysis = analysisConstructorFunc();

            // order the objects by the order property 
            var objectsInOrder = objects.OrderBy(item => item.Order).ToList();

            Func<string, string> translationFunc = rowDataAnalysis.Translate;

            // The converter is set on the input list, but the ordered copy holds the same objects,
            // so each written row sees it.
            objects.Each(obj => { obj.NameConverter = nameConverter; });

            if (rowDataAnalysis.Contents == null)
            {
                rowDataAnalysis.Contents = rowDataAnalysis.InitializeDataTable(translationFunc, 
                    rowDataAnalysis.Parameters);
            }

            foreach (var obj in objectsInOrder)
            {
                obj.WriteRow(rowDataAnalysis.Contents, rowDataAnalysis.Translator, 
                    rowDataAnalysis.Parameters);
            }

            return rowDataAnalysis;
        }

        /// <summary>
        /// The factory returning null ends reading, because the callback then returns false. A
        /// non-null object is passed to the handler with both dictionary arguments null. If the
        /// handler itself is null, the object is dropped and reading continues.
        /// </summary>
        private void ProcessNonModelBoundRowDataResult(long? approximatedObjectCount, SqlQueryContext context,
            Action<SqlQueryContext> prepareContextAction,
            Func<SqlQueryContext, SqlDataStackReader, IFilterableRowDataObject> objectFactory,
            Action<SqlQueryContext, IFilterableRowDataObject,
                       IDictionary<long, string>,
                       IDictionary<long, string>> objectHandlerAction)
        {
            using (new DebugTimer("", trace: true))
            {
                prepareContextAction(context);

                // Reserves 3 steps plus one step per expected object. With 500 objects that is 503
                // steps; a null or non-positive count reserves only 3.
                ProgressHelper.IncreaseProgressMaximum(3 + (approximatedObjectCount > 0 ? approximatedObjectCount : 0).GetValueOrDefault(), false);       // Added for calculating progress    // Room for loop count

                context.ReadObjects(reader =>
                {
                    var obj = objectFactory(context, reader);
                    if (obj != null)
                    {
                        objectHandlerAction?.Invoke(context, obj, null, null);
                        return true;
                    }
                    return false;
                }, approximatedObjectCount.GetValueOrDefault(), null, 200, 0, false);

                ProgressHelper.AdvanceProgress(); // Increase progress bar for loading data
            }
        }

        /// <summary>
        /// Unlike the non-model-bound variant, this read is not ended by the factory returning
        /// null. It stops when the reader has no more rows or when the factory returns false.
        /// </summary>
        private void ProcessSimpleEventRowDataResult(long modelId, long? approximatedObjectCount, long apporoximatedProgressSteps, SqlQueryContext context,
            Action<SqlQueryContext> prepareContextAction,
            Func<SqlQueryContext, SqlDataStackReader, bool> objectFactory,
            bool startupModelLoading = false)
        {
            using (new DebugTimer("", trace: true))
            {
                prepareContextAction(context);

                long readObjectCountVariable = 10000;
                // The permission check is skipped only during startup model loading; otherwise it
                // runs before any rows are read.
                if (!startupModelLoading)
                {
                    _sqlCore.SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Read }, modelId); // Check that the current user has permission
                }

                // Reserves one step per 10000 expected objects, matching the read batch size. For
                // example, 25000 objects add 2 steps on top of 6 plus apporoximatedProgressSteps.
                ProgressHelper.IncreaseProgressMaximum(6 + apporoximatedProgressSteps // events+activities+casevariables+attributevariables+casecontexts+contextattributevariables
                                                       + (approximatedObjectCount > 0 ? approximatedObjectCount.GetValueOrDefault() / readObjectCountVariable : 0), false); // Room for loop count

                context.ReadObjects(reader => reader.Read() ? objectFactory(context, reader) : false, approximatedObjectCount.GetValueOrDefault(), context, readObjectCountVariable, 1, true);
                ProgressHelper.AdvanceProgress(); // Increase progress bar for loading data
            }
        }

        /// <summary>
        /// Streams results to resultHandlingAction instead of keeping them all in memory. The
        /// context is created here and disposed when reading ends.
        /// </summary>
        internal void GetNonModelBoundAnalysisWithReaderAction(AnalysisRowData analysis, ModelViewId ids, AnalysisType analysisType,
            Func<SqlQueryContext> createContextFunc,
            Action<SqlQueryContext> prepareContextAction,
            Func<SqlQueryContext, SqlDataStackReader, IFilterableRowDataObject> objectFactory,
            Action<SimpleDataTable> resultHandlingAction)
        {
            using (var context = createContextFunc())
            {
                ProcessNonModelBoundRowDataResult(0, context, prepareContextAction, objectFactory,
                    (cont, obj, activityNames, attributeTypeNames) =>
                    {
                        analysis.Add(obj);
                        // Once the table grows past 200000 cells, the rows gathered so far are
                        // handed over and cleared, which bounds memory use. The handler must
                        // consume or copy the table before it returns.
                        if (analysis.Contents.CellCount > 200000)
                        {
                            resultHandlingAction(analysis.Contents);
                            analysis.Contents.ClearRows();
                        }
                    });

                // Flushes the final partial batch; nothing is sent when the last flush left the
                // table empty.
                if (analysis.Contents.Rows.Count > 0)
                    resultHandlingAction(analysis.Contents);
            }
        }

        /// <summary>
        /// Buffers every object first so the whole set can be ordered or aggregated before any of
        /// it is added to the analysis.
        /// </summary>
        internal GenericAnalysis GetNonModelBoundAnalysis(
            Func<SqlQueryContext, SqlDataStackReader, IFilterableRowDataObject> objectFactory, SqlQueryContext context,
            ModelViewId ids, AnalysisType analysisType, long approximatedObjectCount, Translator translator,
            IDictionary<string, string> parameters, Func<AnalysisRowData> analysisConstructorFunc,
            Func<IList<IFilterableRowDataObject>, IList<IFilterableRowDataObject>> aggregateFunc = null)
        {
            using (new DebugTimer("", trace: true))
            {
                IList<IFilterableRowDataObject> objects = new List<IFilterableRowDataObject>();

                var analysis = analysisConstructorFunc();
                context.Analysis = analysis;

                ProcessNonModelBoundRowDataResult(approximatedObjectCount, context, cont => { },
                    objectFactory, (cont, obj, activityNames, attributeTypeNames) =>
                    {
                        objects.Add(obj);
                    });

                // Without an aggregateFunc, objects are sorted by Order; a supplied aggregateFunc
                // replaces that sort and decides both the order and the content.
                var objectsInOrder = aggregateFunc == null
                    ? objects.OrderBy(item => item.Order).ToList()
                    : aggregateFunc(objects);

                foreach (var obj in objectsInOrder)
                {
                    analysis.Add(obj);
                }

                // Long texts are cut only for operation-log analyses whose MaxTextLength is
                // positive; zero or less leaves the strings untouched.
                if (analysis.Contents != null && new AnalysisSettings(parameters, false).AnalysisType == AnalysisType.OperationLog)
                {
                    var settings = new OperationLogAnalysisSettings(parameters, false);

                    if (settings.MaxTextLength > 0)
                        analysis.Contents.TruncateStringsTo(settings.MaxTextLength);
                }
                    

                ProgressHelper.AdvanceProgress(); // Increase progress bar for loading data

                return analysis;
            }
        }

        /// <summary>
        /// Copies raw reader rows into a table whose columns come from the first row's reader
        /// schema, plus numberOfAdditionalRuntimeDataColumns extra columns.
        /// </summary>
        internal GenericAnalysis GetEventDataAnalysis(SqlQueryContext context, long modelId, long approximatedObjectCount, long apporoximatedProgressSteps, Translator translator, IDictionary<string, string> parameters, Func<AnalysisRowData> analysisConstructorFunc, bool startupModelLoading, int numberOfAdditionalRuntimeDataColumns)
        {
            if (approximatedObjectCount > 10000)
                ProgressHelper.AddMessage(string.Format("Start reading {0} objects.", approximatedObjectCount), ErrorCode.NoError); // The notice text


            using (var debugTimer = new DebugTimer("", trace: true))
            {
                var analysis = analysisConstructorFunc();
                context.Analysis = analysis;

                var first = true;
                var strings = new Dictionary<string, string>();
                ProcessSimpleEventRowDataResult(modelId, approximatedObjectCount, apporoximatedProgressSteps, context, cont => { },
                    (cont, reader) =>
                    {
                        // The table is built lazily from the reader at the first row. If there are
                        // no rows, Contents stays as the constructor left it.
                        if (first)
                        {
                            analysis.Contents = new SimpleDataTable(reader);
                            for (var i = 0; i < numberOfAdditionalRuntimeDataColumns; i++)
                            {
                                analysis.Contents.AddColumn(string.Format("Runtime column #{0}", i+1), ColumnSortMode.None, false,
                                    false, false, null, false, "SQL_VARIANT");
                            }
                            first = false;
                        }

                        // The array is longer than FieldCount, so the runtime columns at the end
                        // stay null after GetValues fills the reader's fields.
                        var row = new object[reader.FieldCount + numberOfAdditionalRuntimeDataColumns];
                        reader.GetValues(row);
                        // DBNull becomes null. Equal strings are mapped to the first instance
                        // seen, so repeated values such as names share one object across all rows.
                        // For example, "A" read in rows 1 and 5 is stored once.
                        analysis.Contents.AddRow(row.Select(value => value == DBNull.Value ? null : value is string text ? strings.TryGetValue(text, out var shared) ? shared : strings[text] = text : value).ToArray());

                        // Always returns true, so reading ends only when reader.Read() returns
                        // false.
                        return true;
                    },
                    startupModelLoading);

                ProgressHelper.AdvanceProgress(); // Increase progress bar for loading data

                ProgressHelper.AddMessage("Reading operation complete. " + debugTimer.GetElapsedTimeString(), ErrorCode.NoError); // The notice text
                return analysis;
            }
        }

    }
}
