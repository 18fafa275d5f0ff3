/*
 * Executes a Table tag by choosing one of three table generators from the TableType option.
 * ExecuteTag substitutes variables into the object id, returns a failure early when the id or the
 * type is empty, reads dates and string options, and dispatches to RelatedActions, Values or
 * SubMeasure. Each helper builds a fresh manager and generator, taking the logger factory and
 * object factory from the Ninject singleton kernel and passing null as the manager's first
 * constructor argument. The generator's ITableData is returned wrapped in a TagResult.
 * ParseParameters reports the same options, with TableType already converted to the enum.
 */
using System;
using System.Collections.Generic;
using Ninject.Core;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Implements the Table tag.
    /// </summary>
    /// <remarks>
    /// {Table.ObjectId=".." Table.TableType="Values" Table.From="2011-10-20" Table.To="2011-10-23"}...{Table.EndTable /}
    /// {Table.ObjectId=".." Table.TableType="RelatedActions" Table.From="2011-10-20" Table.To="2011-10-23"}...{Table.EndTable /}
    /// {Table.ObjectId=".." Table.TableType="SubMeasure"}...{Table.EndTable /}
    /// </remarks>
    public class TableTag : TagBase
    {
        public TableTag ( string definition, IDictionary<string, string> parameters )
            : base ( definition, parameters )
        {
            TagType = TagType.Table;
        }

        #region Overrides of TagBase

        public override ITagResult ExecuteTag( ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters )
        {
            string tableRootId = GetParameterValue( TagDefinitionOptionType.FullId, scope, parameters );
            string tableType = GetParameterValue( TagDefinitionOptionType.TableType );

            // Returns a Failed result with no value instead of throwing.
            if ( string.IsNullOrEmpty( tableRootId ) || string.IsNullOrEmpty( tableType ) )
                return new TagResult( TagExecutionResult.Failed );

            // Enum.Parse without ignoreCase is case-sensitive and throws ArgumentException for a
            // name that is not a TableType member; only the empty case is caught above.
            TableType type = ( TableType ) Enum.Parse ( typeof ( TableType ), tableType );
            // Dates must be in yyyy-MM-dd form; missing or differently formatted values become
            // null instead of causing a failure.
            DateTime? startDate = GetDateParameterValue( TagDefinitionOptionType.StartDate );
            DateTime? endDate = GetDateParameterValue( TagDefinitionOptionType.EndDate );
            // Series is used only by the Values table, captions and column properties only by
            // RelatedActions, and SubMeasure uses none of them.
            string series = GetParameterValue ( TagDefinitionOptionType.Series ) ?? string.Empty;
            string captions = GetParameterValue ( TagDefinitionOptionType.ColumnCaptions ) ?? string.Empty;
            string columnProperties = GetParameterValue ( TagDefinitionOptionType.ColumnProperties ) ?? string.Empty;

            switch ( type )
            {
                case TableType.RelatedActions:
                    return GetRelatedActions( dataProvider, tableRootId, captions, columnProperties );
                case TableType.Values:
                    return GetValues ( dataProvider, tableRootId, startDate, endDate, series );
                case TableType.SubMeasure:
                    return GetSubMeasures( dataProvider, tableRootId );
                // Hit only by a TableType member that has no case here; the caller then gets null
                // instead of a TagResult.
                default:
                    return null;
            }
        }

        #endregion

        protected override IDictionary<TagDefinitionOptionType, object> ParseParameters()
        {
            var resultValues = new Dictionary<TagDefinitionOptionType, object>
                                   {
                                       {
                                           TagDefinitionOptionType.FullId,
                                           GetParameterValue( TagDefinitionOptionType.FullId )
                                           }
                                   };

            string tableType = GetParameterValue( TagDefinitionOptionType.TableType );
            // There is no empty check here, unlike ExecuteTag, so reading Parameters throws
            // ArgumentException when TableType is absent or not a member name.
            TableType type = ( TableType ) Enum.Parse ( typeof ( TableType ), tableType );
            resultValues[ TagDefinitionOptionType.TableType ] = type;
            // The date entries hold boxed DateTime? values, which are null when the option is
            // absent.
            resultValues[ TagDefinitionOptionType.StartDate ] = GetDateParameterValue( TagDefinitionOptionType.StartDate );
            resultValues[ TagDefinitionOptionType.EndDate ] = GetDateParameterValue( TagDefinitionOptionType.EndDate );
            resultValues[ TagDefinitionOptionType.Series ] = GetParameterValue( TagDefinitionOptionType.Series ) ?? string.Empty;
            resultValues[ TagDefinitionOptionType.ColumnCaptions ] = GetParameterValue( TagDefinitionOptionType.ColumnCaptions ) ?? string.Empty;
            resultValues[ TagDefinitionOptionType.ColumnProperties ] = GetParameterValue( TagDefinitionOptionType.ColumnProperties ) ?? string.Empty;

            return resultValues;
        }

        private static ITagResult GetSubMeasures( ISelvanoDataProviderAdaptor dataProvider, string rootId )
        {
            // A new manager and generator are created on every call, so no state is shared between
            // table tags.
            var logger = SingletonKernel.Instance.Components.Get<Ninject.Core.Logging.ILoggerFactory>().GetLogger( typeof ( ScoreCardManager ) );
            var subMeasuresGenerator = new SubElementsTableGenerator ( new ScoreCardManager ( null, SingletonKernel.Instance.Get<IObjectFactory> (), logger ) );

            var subElementsData = subMeasuresGenerator.GetData( dataProvider, rootId );

            return new TagResult( subElementsData );
        }

        private static ITagResult GetValues( ISelvanoDataProviderAdaptor dataProvider, string rootId, DateTime? startDate, DateTime? endDate,
                                             string series )
        {
            var logger = SingletonKernel.Instance.Components.Get<Ninject.Core.Logging.ILoggerFactory>().GetLogger( typeof ( ScoreCardManager ) );
            // The object initializer sets the date window and the visible series before GetData
            // runs; null dates are passed through unchanged.
            var valuesGenerator = new ValuesTableDataGenerator ( new ScoreCardManager ( null, SingletonKernel.Instance.Get<IObjectFactory>(), logger ) )
                                          {
                                              StartDate = startDate,
                                              EndDate = endDate,
                                              VisibleSeries = series
                                          };

            var valuesData = valuesGenerator.GetData( dataProvider, rootId );
            return new TagResult( valuesData );
        }

        private static ITagResult GetRelatedActions( ISelvanoDataProviderAdaptor dataProvider, string rootId, string tableCaptions, string tableColumnProperties )
        {
            // Two loggers are created, one per type, reusing the variable: the manager gets the
            // ActionsManager logger and the generator gets the ActionsTableDataGenerator logger.
            var logger = SingletonKernel.Instance.Components.Get<Ninject.Core.Logging.ILoggerFactory>().GetLogger( typeof ( ActionsManager ) );
            var actionsManager = new ActionsManager ( null, SingletonKernel.Instance.Get<IObjectFactory>(), logger );
            logger = SingletonKernel.Instance.Components.Get<Ninject.Core.Logging.ILoggerFactory>().GetLogger( typeof ( ActionsTableDataGenerator ) );
            // Captions and column properties are passed as raw strings, and the generator
            // interprets them.
            var actionsGenerator = new ActionsTableDataGenerator ( actionsManager, logger, tableCaptions, tableColumnProperties );

            var relatedActionsData = actionsGenerator.GetData( dataProvider, rootId );
            return new TagResult( relatedActionsData );
        }
    }
}
