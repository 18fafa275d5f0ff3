/*
 * Renders a Graph tag as an image. ExecuteTag resolves the object id and the template, replacing
 * "{name}" references from the current loop scope or from collected parameters. It then picks a
 * period id: PeriodId first, then a lookup by PeriodName, and finally a lookup by PeriodDate. The
 * raw Options text, ViewSettings, Series and Period are joined into one comma-separated option
 * string and passed to the data provider's GetImage. ParseParameters reports only FullId and
 * Options.
 */
using System.Collections.Generic;
using System.Globalization;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;
namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Implements the Graph tag.
    /// </summary>
    /// <remarks>
    /// Graph.ObjectId
    /// Graph.ViewSettings="..."
    /// 	Type="MeasureGraph"
    /// 	Series="Actual"
    /// 	Period="2009-10"
    /// 	From="2009-01-01"
    /// 	To="2011-09-01"
    /// 	ShowMarkers="true"
    /// 	ShowLatestValue="true"
    /// 	SelectedProcesslevelsOnly="false"
    /// 	ColorRangesByIndicatorColors="true;"
    /// </remarks>
    public class GraphTag : TagBase
    {
        public GraphTag( string tagDefinition, IDictionary<string, string> tagParameters )
            : base (tagDefinition, tagParameters)
        {
            TagType = TagType.Graph;
        }

        #region overrides of TagBase

        public override ITagResult ExecuteTag( ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters )
        {
            // FullId and Template go through variable substitution, while Series and Options are
            // used exactly as written in the tag.
            string objectId = GetParameterValue( TagDefinitionOptionType.FullId, scope, parameters );
            string series = GetParameterValue( TagDefinitionOptionType.Series );
            string options = GetParameterValue( TagDefinitionOptionType.Options );
            string template = GetParameterValue( TagDefinitionOptionType.Template, scope, parameters );

            string period = GetParameterValue( TagDefinitionOptionType.PeriodId, scope, parameters );
            if ( string.IsNullOrEmpty( period ) )
            {
                period = GetParameterValue( TagDefinitionOptionType.PeriodName );
                // Both lookups use the resolved object id; a missing or unparsable PeriodDate
                // reaches GetIdByDate as null.
                period = string.IsNullOrEmpty( period ) ?
                         Period.GetIdByDate( objectId, GetDateParameterValue( TagDefinitionOptionType.PeriodDate ), dataProvider ) :
                         Period.GetIdByName( objectId, period, dataProvider );

            }

            // Options goes first with no prefix. Example: options ShowMarkers="true", template T,
            // series Actual and period 7 give
            // ShowMarkers="true",ViewSettings="T",Series="Actual",Period="7". An empty value still
            // produces its entry, e.g. Series="".
            List<string> optionProps = new List<string> { options,
                string.Format ( CultureInfo.InvariantCulture, "ViewSettings=\"{0}\"", template ),
                string.Format ( CultureInfo.InvariantCulture, "Series=\"{0}\"", series ),
                string.Format ( CultureInfo.InvariantCulture, "Period=\"{0}\"", period ) };

            var image = dataProvider.GetImage( objectId, string.Join( ",", optionProps.ToArray() ) );
            return new TagResult( image );
        }

        #endregion

        /// <summary>
        /// These are raw option values, without the substitution that ExecuteTag applies.
        /// </summary>
        protected override IDictionary<TagDefinitionOptionType, object> ParseParameters()
        {
            return new Dictionary<TagDefinitionOptionType, object>
                    {
                        {TagDefinitionOptionType.FullId, GetParameterValue ( TagDefinitionOptionType.FullId )},
                        {TagDefinitionOptionType.Options, GetParameterValue (TagDefinitionOptionType.Options)}
                    };
        }
    }
}
