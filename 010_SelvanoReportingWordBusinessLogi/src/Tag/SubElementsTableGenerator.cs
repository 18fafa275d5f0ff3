/*
 * Builds a four-column table of the child elements of a scorecard element. GetData points the
 * manager at the caller's web service provider when the manager also implements IObjectManager,
 * then loads the root element and takes its child list. The list is wrapped in a TableData whose
 * delegate maps columns 0 to 3 to type name, name, latest period name and latest period value.
 * Cell text is produced later, when the table is read, not inside GetData.
 */
using System;
using System.Collections.Generic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Generates table data for {Table.ObjectId=".." Table.TableType="SubMeasure" /} tag.
    /// </summary>
    public class SubElementsTableGenerator : ITableDataGenerator
    {
        /// <summary>
        /// Supplied by the constructor and kept across calls; each GetData call may switch its web
        /// service provider.
        /// </summary>
        private readonly IScoreCardManager scoreCardManager;

        public SubElementsTableGenerator ( IScoreCardManager scoreCardManagerInstance )
        {
            scoreCardManager = scoreCardManagerInstance;
        }

        #region implementation of ITableDataGenerator

        public ITableData GetData( ISelvanoDataProviderAdaptor dataProvider, string rootId )
        {
            // A manager that is not an IObjectManager keeps whatever provider it already has.
            var scm = scoreCardManager as IObjectManager;
            if ( scm != null )
                scm.OverrideWebServiceProvider( dataProvider.WebServiceDataProvider );

            var rows = scoreCardManager.GetScoreCardElement ( rootId, true ).ChildElements;

            var headers = new List<string> { "Type", "Name", "Period", "Value" };
            // A missing latest period name or value becomes an empty cell. Column indexes above 3
            // also give empty text, but TableData rejects them before the delegate runs.
            Func<ScoreCardElement, int, string> valueExtract = delegate ( ScoreCardElement rowElement, int columnIndex )
                                                                        {
                                                                            switch ( columnIndex )
                                                                            {
                                                                                case 0:
                                                                                    return rowElement.TypeName;
                                                                                case 1:
                                                                                    return rowElement.Name;
                                                                                case 2:
                                                                                    return rowElement.LatestPeriodName ?? string.Empty;
                                                                                case 3:
                                                                                    return rowElement.LatestPeriodValue ?? string.Empty;
                                                                                default:
                                                                                    return string.Empty;
                                                                            }
                                                                        };

            // The column count is taken from the header list, so a new column needs both a header
            // and a matching switch case.
            int columnCount = headers.Count;
            return new TableData<ScoreCardElement> ( rows, columnCount, valueExtract, headers );
        }

        #endregion
    }
}
