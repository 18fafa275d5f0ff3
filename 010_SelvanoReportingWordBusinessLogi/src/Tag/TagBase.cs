/*
 * Common base for all tag kinds. It keeps a case-insensitive copy of the parsed options, looks
 * options up with a missing key turned into an empty string, and offers variants that substitute
 * "{name}" references or parse dates and integers. CreateTag maps a TagType to the matching
 * subclass. Subclasses set TagType in their constructor, implement ExecuteTag, and describe their
 * options through ParseParameters.
 */
using System;
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public abstract class TagBase : ITag
    {
        private readonly IDictionary<string, string> tagParameters;
        protected TagBase( string tagDefinition, IDictionary<string, string> parameters )
        {
            // The copy detaches the tag from the caller's dictionary and makes "fullid" and
            // "FullId" the same key. Input keys that differ only in case make this copy
            // constructor throw ArgumentException.
            tagParameters = new Dictionary<string, string>( parameters, StringComparer.OrdinalIgnoreCase );
            TagDefinition = tagDefinition;
        }

        #region Implementation of ITag
        public TagType TagType { get; protected set; }

        public string TagDefinition { get; private set; }

        /// <summary>
        /// Settable by callers; no code in this class reads it.
        /// </summary>
        public int TagIndex { get; set; }
        public IDictionary<TagDefinitionOptionType, object> Parameters
        {
            get
            {
                // Rebuilt on every read with nothing cached, so each access reruns the subclass's
                // parsing, including any exception it throws.
                return ParseParameters ();
            }
        }

        public static TagBase CreateTag( TagType tagType, string tagDefinition, IDictionary<string, string> tagParameters )
        {
            TagBase tag = null;
            // ForEach and ForEachEnd both create a ForEachTag, told apart by the third argument; a
            // TagType without a case here gives null.
            switch ( tagType )
            {
                case TagType.ForEach:
                    tag = new ForEachTag ( tagDefinition, tagParameters, false );
                    break;
                case TagType.ForEachEnd:
                    tag = new ForEachTag ( tagDefinition, tagParameters, true );
                    break;
                case TagType.Graph:
                    tag = new GraphTag ( tagDefinition, tagParameters );
                    break;
                case TagType.Property:
                    tag = new PropertyTag ( tagDefinition, tagParameters );
                    break;
                case TagType.Parameter:
                    tag = new ParameterTag ( tagDefinition, tagParameters );
                    break;
                case TagType.Table:
                    tag = new TableTag ( tagDefinition, tagParameters );
                    break;
                case TagType.Value:
                    tag = new ValueTag ( tagDefinition, tagParameters );
                    break;
            }

            return tag;
        }

        public bool HasParameter( string key )
        {
            return tagParameters.ContainsKey ( key );
        }

        /// <summary>
        /// Gets the value for the XML attribute with the given name.
        /// </summary>
        /// <param name="key">The XML attribute name.</param>
        /// <returns>The value of the XML attribute.</returns>
        /// <remarks>
        /// Returns an empty string, if the XML attribute does not exist.
        /// Never returns NULL.
        /// </remarks>
        public string GetParameterValue( string key )
        {
            string value;
            if ( !tagParameters.TryGetValue ( key, out value ) )
            {
                value = string.Empty;
            }
            return value;
        }

        public string GetParameterValue( TagDefinitionOptionType key )
        {
            // The enum name becomes the key, so TagDefinitionOptionType.FullId looks up "FullId",
            // matching any casing used in the tag text.
            return GetParameterValue( key.ToString () );
        }

        protected string GetParameterValue( TagDefinitionOptionType key, IExecutionScope currentScope, List<ParameterData> parameters )
        {
            string parameterValue = GetParameterValue ( key );
            // Substitution runs after the lookup, so a missing option stays an empty string.
            return TagParser.ReplaceVariableReferenceWithValue ( parameterValue, currentScope, parameters );
        }

        protected DateTime? GetDateParameterValue( TagDefinitionOptionType dateOptionType )
        {
            // Null when the option is missing or not in yyyy-MM-dd form.
            return TagParser.ParseDate ( GetParameterValue ( dateOptionType ) );
        }

        protected int? GetNumberParameterValue( TagDefinitionOptionType optionType )
        {
            int optionValue;
            // Null when the option is absent or not a whole number: "12" gives 12, and "1.5" gives
            // null.
            return int.TryParse ( GetParameterValue ( optionType ), out optionValue ) ? optionValue : ( int? ) null;
        }
        #endregion
        
        public abstract ITagResult ExecuteTag( ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters );

        protected abstract IDictionary<TagDefinitionOptionType, object> ParseParameters();
    }
}
