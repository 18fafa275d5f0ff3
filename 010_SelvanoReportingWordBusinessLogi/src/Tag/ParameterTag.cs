/*
 * Turns a Parameter tag into a ParameterData result, named by ParameterName, whose values are
 * SelectedParametersList split on commas. IsDependent and DependsOn inspect the Query text for a
 * "{name}" placeholder, so callers can tell which other parameter a query refers to.
 * ParseParameters exposes the raw option strings, including ColumnProperties.
 */
using System.Collections.Generic;
namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Implements the Parameter tag.
    /// </summary>
    /// <remarks>
    /// Parameter.TagObjectId=".."
    /// Parameter.ParameterName="ProcessLevel"
    /// Parameter.Description="ProcessLevel"
    /// Parameter.Query="Type=ProcessLevel,ParentID={0}"
    /// Parameter.SelectedParametersList="My process levels,This process level"
    /// Parameter.MultiSelectableParameter="true"
    /// </remarks>
    public class ParameterTag : TagBase
    {
        public ParameterTag( string tagDefinition, IDictionary<string, string> tagParameters ) : base( tagDefinition, tagParameters )
        {
            TagType = TagType.Parameter;
        }

        public bool IsDependent
        {
            get
            {
                // True when Query contains both braces anywhere, in any order. An absent Query
                // reads as an empty string, so the result is false.
                return GetParameterValue ( TagDefinitionOptionType.Query ).Contains ( "{" ) && GetParameterValue ( TagDefinitionOptionType.Query ).Contains ( "}" );
            }
        }

        #region overrides of TagBase

        public override ITagResult ExecuteTag( ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters )
        {
            if ( TagType == TagType.Parameter )
            {
                // Split keeps empty entries and does not trim them: "a, b" gives "a" and " b", and
                // an empty list gives a single empty string.
                var selectedValues = GetParameterValue ( TagDefinitionOptionType.SelectedParametersList ).Split ( ",".ToCharArray () );
                return new TagResult ( new ParameterData ( GetParameterValue ( TagDefinitionOptionType.ParameterName ), selectedValues ) );
            }
            return null;
        }

        public string DependsOn()
        {
            // Takes the text between the first "{" and the first "}". For
            // "Type=ProcessLevel,ParentID={0}", index is 28 and lastIndex is 29, so the result is
            // "0". Without a "{", IndexOf returns -1 and index becomes 0.
            int index = GetParameterValue ( TagDefinitionOptionType.Query ).IndexOf( "{" ) + 1;
            int lastIndex = GetParameterValue ( TagDefinitionOptionType.Query ).IndexOf( "}" );
            if ( index < lastIndex ) 
                return GetParameterValue ( TagDefinitionOptionType.Query ).Substring ( index, lastIndex - index );

            // Reached when there are no braces, when the braces are empty as in "{}", or when "}"
            // comes before "{".
            return null;
        }
        #endregion

        protected override IDictionary<TagDefinitionOptionType, object> ParseParameters()
        {
            return new Dictionary<TagDefinitionOptionType, object>
                    {
                        {TagDefinitionOptionType.ParameterName, GetParameterValue ( TagDefinitionOptionType.ParameterName )},
                        {TagDefinitionOptionType.Description, GetParameterValue ( TagDefinitionOptionType.Description )},
                        {TagDefinitionOptionType.Query, GetParameterValue ( TagDefinitionOptionType.Query )},
                        {TagDefinitionOptionType.SelectedParametersList, GetParameterValue ( TagDefinitionOptionType.SelectedParametersList )},
                        {TagDefinitionOptionType.MultiSelectableParameter, GetParameterValue ( TagDefinitionOptionType.MultiSelectableParameter )},
                        {TagDefinitionOptionType.ColumnProperties, GetParameterValue ( TagDefinitionOptionType.ColumnProperties )}
                    };
        }
    }
}
