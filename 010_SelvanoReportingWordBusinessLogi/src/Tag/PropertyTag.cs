/*
 * Reads one property of one object. ExecuteTag substitutes scope variables and parameter values
 * into FullId, takes PropertyName verbatim, and returns the provider's GetObjectProperty string as
 * a text result. ParseParameters reports both options without substitution.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Implements the Property tag.
    /// </summary>
    /// <remarks>
    /// Property.TagObjectId=".."
    /// Property.ObjectId=".."
    /// Property.PropertyName="Responsbile.Name"
    /// </remarks>
    public class PropertyTag : TagBase
    {
        public PropertyTag( string tagDefinition, IDictionary<string, string> tagParameters ) 
            : base ( tagDefinition, tagParameters )
        {
            TagType = TagType.Property;
        }

        #region overrides of TagBase

        public override ITagResult ExecuteTag( ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters )
        {
            var objectIdParameter = GetParameterValue ( TagDefinitionOptionType.FullId, scope, parameters );
            var propertyNameParameter = GetParameterValue ( TagDefinitionOptionType.PropertyName );
            // A missing option reaches the provider as an empty string, because GetParameterValue
            // returns an empty string in place of null.
            return new TagResult( dataProvider.GetObjectProperty( objectIdParameter, propertyNameParameter ) );
        }

        #endregion

        protected override IDictionary<TagDefinitionOptionType, object> ParseParameters()
        {
            return new Dictionary<TagDefinitionOptionType, object>
                    {
                        {TagDefinitionOptionType.FullId, GetParameterValue (TagDefinitionOptionType.FullId)},
                        {TagDefinitionOptionType.PropertyName, GetParameterValue (TagDefinitionOptionType.PropertyName)},
                    };
        }
    }
}
