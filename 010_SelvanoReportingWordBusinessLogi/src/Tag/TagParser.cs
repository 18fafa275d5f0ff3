/*
 * Parses tag text and resolves values inside it. ParseTagString splits a definition on ";" and
 * reads the tag type from the first element after the marker prefix. It collects "key=value" pairs
 * from the remaining elements, where a trailing backslash joins an element to the next one while
 * keeping the ";", and passes them to TagBase.CreateTag. ReplaceVariableReferenceWithValue fills
 * "{name}" placeholders, first from the loop scope and then from collected parameters. The other
 * helpers classify graph option strings, parse yyyy-MM-dd dates, and recognise tag comments by
 * their initials and author.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public static class TagParser
    {
        #region private fields
        private static readonly char[] TagDefinitionSplitChar = new[] { ';' };
        private static readonly char[] TagParameterDefinitionSplitChar = new[] { '=' };
        #endregion

        #region public methods
        public static ITag ParseTagString( string tagDefinition )
        {
            if ( string.IsNullOrEmpty ( tagDefinition ) )
                return null;

            // Empty elements are dropped, so ";;" splits the same way as ";".
            string[] tagElements = tagDefinition.Split ( TagDefinitionSplitChar, StringSplitOptions.RemoveEmptyEntries );

            TagType tagType;
            var initialTag = tagElements[ 0 ];
            // Text before the SELVANO marker is dropped, e.g. "xSELVANOGraph" becomes
            // "SELVANOGraph".
            var qprindex = initialTag.IndexOf( "SELVANO", StringComparison.Ordinal );
            if ( qprindex > 0 )
            {
                initialTag = initialTag.Substring ( qprindex );
            }
            // The prefix comparison ignores case, and only the text after the prefix is parsed as
            // the tag type.
            if ( initialTag.StartsWith ( "SELVANO", StringComparison.OrdinalIgnoreCase ) )
            {
                string tagTypeName = initialTag.Substring ( "SELVANO".Length );

                try
                {
                    // The type name is matched to a TagType member ignoring case; a name that
                    // matches no member makes the whole result null.
                    tagType = ( TagType ) Enum.Parse ( typeof ( TagType ), tagTypeName, true );
                }
                catch ( ArgumentException )
                {
                    return null;
                }
            }else
            {
                return null;
            }

            IDictionary<string, string> parameters = new Dictionary<string, string> ();
            var sb = new StringBuilder();
            // While this is true, the builder is kept so the next element is appended to the
            // current one.
            bool continueParameterWithNewLine = false;
            for ( int index = 1; index < tagElements.Length; index++ )
            {
                var parameter = tagElements[ index ];
                if ( string.IsNullOrEmpty ( parameter ) ) continue;

                if ( !continueParameterWithNewLine )
                    sb = new StringBuilder();

                // Continuation never applies to the last element, so a trailing backslash there
                // stays in the value. Example: the elements A=x\ and y become "A=x;y".
                continueParameterWithNewLine = index < tagElements.Length - 1 && parameter.EndsWith ( "\\" );
                if ( continueParameterWithNewLine )
                {
                    sb.Append ( parameter.Remove ( parameter.Length - 1 ) ).Append ( TagDefinitionSplitChar );
                    continue;
                }
                sb.Append ( parameter );
                string immutableForKeyValue = sb.ToString ();
                int index2 = immutableForKeyValue.IndexOfAny ( TagParameterDefinitionSplitChar );
                // Elements with no "=", or with "=" as their first character, are skipped without
                // error.
                if ( index2 <= 0 || index2 >= immutableForKeyValue.Length ) continue;
                // Only the first "=" splits, so "Query=Type=X" gives key "Query" and value
                // "Type=X". Key and value are trimmed, and surrounding quotes are kept.
                string key = immutableForKeyValue.Substring ( 0, index2 ).Trim (); 
                string value = immutableForKeyValue.Substring ( index2 + 1 ).Trim();
                
                // Add throws ArgumentException for a repeated key with the same casing; keys that
                // differ only in case pass here but collide in TagBase's case-insensitive copy.
                parameters.Add ( key, value );
            }
            // The whole unsplit definition is kept as the tag's TagDefinition.
            return TagBase.CreateTag ( tagType, tagDefinition, parameters );
        }

        public static bool TryParseTagString( string tagDefinition, out ITag parsedTag )
        {
            parsedTag = ParseTagString ( tagDefinition );
            return parsedTag != null;
        }

        public static string ReplaceVariableReferenceWithValue( string template, IExecutionScope currentScope, List<ParameterData> parameters )
        {
            // The name may contain only word characters, so "{Process Level}" is not treated as a
            // reference.
            Regex regex = new Regex ( @"\{(?<name>\w+)}", RegexOptions.Compiled | RegexOptions.IgnoreCase );
            var matches = regex.Matches ( template );

            var resultTemplate = template;
            foreach ( Match match in matches )
            {
                GroupCollection groups = match.Groups;

                // Group 0 is the whole "{name}" text and group 1 is the name alone.
                var key = groups[ 0 ].Value;
                var variableName = groups[ 1 ].Value;

                // Scope values take precedence; an empty scope value counts as absent and falls
                // through to the parameter list.
                if ( !string.IsNullOrEmpty ( currentScope[ variableName ] ) )
                {
                    // Replace swaps every occurrence, so a repeated reference is filled on its
                    // first match.
                    resultTemplate = resultTemplate.Replace ( key, currentScope[ variableName ] );
                    continue;
                }
             
                if ( parameters != null )
                {
                    var param = parameters.Find ( p => p.Name.Equals ( variableName, StringComparison.OrdinalIgnoreCase ) );
                    if ( param != null )
                    {
                        // Selected values are joined with commas: values "a" and "b" turn
                        // "{Level}" into "a,b". A reference found in neither source stays in the
                        // text unchanged.
                        resultTemplate = resultTemplate.Replace ( key, string.Join ( ",", param.ParameterValues.ToArray () ) );
                    }
                }
            }
            return resultTemplate;
        }

        public static GraphTagType ConvertGraphTypeOption( string graphTypeOption )
        {
            // The checks run in this order and the first hit wins. "processlevel" is matched
            // anywhere without a leading "=", so text containing it maps to a flowchart even if it
            // also contains "=graph".
            if ( graphTypeOption.IndexOf( "processlevel", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return GraphTagType.Flowchart;
            }
            if ( graphTypeOption.IndexOf ( "=scorecardview", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return GraphTagType.ScoreCard;
            }
            if ( graphTypeOption.IndexOf ( "=strategymapview", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return GraphTagType.StrategyMap;
            }
            if ( graphTypeOption.IndexOf ( "=graph", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return GraphTagType.ElementGraph;
            }
            if ( graphTypeOption.IndexOf ( "=trend", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return GraphTagType.TrendIcon;
            }
            if ( graphTypeOption.IndexOf ( "=rangecolor", StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return GraphTagType.RangeColor;
            }
            // Text that matches no check throws instead of returning a default.
            throw new ArgumentException("Unknown graphTypeOption: " + graphTypeOption, "graphTypeOption");
        }
        public static DateTime? ParseDate( string formattedDate )
        {
            DateTime? dateTime = null;
            if ( !string.IsNullOrEmpty ( formattedDate ) )
            {
                try
                {
                    // Only the exact format is accepted: "2011-10-20" parses, while
                    // "2011-10-20T00:00" or "20.10.2011" gives null.
                    dateTime = DateTime.ParseExact ( formattedDate, "yyyy-MM-dd", CultureInfo.InvariantCulture );
                }
                catch ( FormatException )
                {
                    return null;
                }
            }
            return dateTime;
        }

        public static bool IsSELVANOTag ( string initial, string author )
        {
            // Both the initials and the author must match, and both comparisons ignore case.
            return "SELVANO".Equals ( initial, StringComparison.OrdinalIgnoreCase ) && "SELVANO AddIn".Equals ( author, StringComparison.OrdinalIgnoreCase );
        }
        #endregion
    }
}
