using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{

    /// <summary>
    /// Interface definition for SELVANO tag. A Tag is a plugin which
    /// may accept parameters and execute to generate output. Tag is a 
    /// layer of abstraction between third parties (content authors) and 
    /// related business logic needed by the tag.
    /// </summary>
    public interface ITag
    {
        TagType TagType { get; }

        string TagDefinition { get; }

        /// <summary>
        /// Execution index. This more or less invisible property is used
        /// to track how many times this tag instance has been exeuted.
        /// </summary>
        /// <value>The tag index as integer.</value>
        int TagIndex { get; set; }

        /// <summary>
        /// Keyed by the option enum, while HasParameter takes a plain string key, so the two
        /// lookups use different keys.
        /// </summary>
        IDictionary<TagDefinitionOptionType, object> Parameters { get; }

        string GetParameterValue(TagDefinitionOptionType key);

        bool HasParameter(string key);

        /// <summary>
        /// Runs the tag against the data provider within the given scope and hands back its result.
        /// </summary>
        ITagResult ExecuteTag(ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters);

    }

}
