using System;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Provides functions to write Selvano Reporting tags to a document.
    /// </summary>
    public interface ITagWriter
    {
        /// <summary>
        /// Gets a value indicating whether writing a tag into the current location is allowed.
        /// </summary>
        bool CurrentLocationWritable { get; }

        /// <summary>
        /// Starts the writing process for inserting a new property.
        /// </summary>
        /// <remarks>
        /// After calling BeginWrite one of the insertion methods can be called in succession to write the tags.
        /// At the end we should call EndWrite to make the method available for writig another tag.
        /// </remarks>
        void BeginWrite();

        /// <summary>
        /// Finishes the tag writing process and releases the tag writer.
        /// </summary>
        void EndWrite();

        /// <summary>
        /// Inserts a property separator into a document.
        /// </summary>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendSeparator();

        /// <summary>
        /// Inserts a property tag into a document.
        /// </summary>
        /// <param name="objectId">The full id of a SELVANO Process Analyzer object.</param>
        /// <param name="propertyName">The name of a property of the object</param>
        /// <param name="propertyPlaceholder">The placeholder value for the inserted property until the real value is populated.</param>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendProperty(string objectId, string propertyName, string propertyPlaceholder);

        /// <summary>
        /// Inserts a parameter tag into a document.
        /// </summary>
        /// <param name="parameterName">The name of a document parameter</param>
        /// <param name="parameterDescription">The description of the parameter</param>
        /// <param name="parameterQuery">The query to get values for the document parameter.</param>
        /// <param name="parameterAttributes">The attributes to fetch for the query.</param>
        /// <param name="isMultiSelectable">States whether users should be able to select multiple values for this parameter.</param>
        /// <param name="propertyPlaceholder">The placeholder value for the inserted parameter until the real value is populated.</param>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendParameter(string parameterName, string parameterDescription, string parameterQuery, string parameterAttributes, bool isMultiSelectable, string propertyPlaceholder);

        /// <summary>
        /// Adds a Graph tag.
        /// </summary>
        /// <param name="objectId">The full id of a SELVANO Process Analyzer object.</param>
        /// <param name="graphType">The type of a graph.</param>
        /// <param name="graphTemplate">The template of the graph.</param>
        /// <param name="series">The series of a value object. If none is specified all are included.</param>
        /// <param name="periodId">The period id of a value object. If none is specified all are included.</param>
        /// <param name="periodName">The period name of a value object. If none is specified all are included.</param>
        /// <param name="periodDate">The period date of a value object. If none is specified all are included.</param>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendGraph(string objectId, GraphTagType graphType, string graphTemplate, string series, string periodId, string periodName, DateTime? periodDate);

        /// <summary>
        /// Adds a loop start into a document.
        /// </summary>
        /// <param name="loopQuery">The query to execute for each loop item.</param>
        /// <param name="variableName">The name of a variable to populate in the loop.</param>
        /// <param name="loopTagPlaceholder">The placeholder value for the loop variable until the real value is populated.</param>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendLoopStart(string loopQuery, string variableName, string loopTagPlaceholder);

        /// <summary>
        /// Adds a loop end tag.
        /// </summary>
        /// <param name="loopTagPlaceholder">The placeholder value for the loop variable until the real value is populated.</param>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendLoopEnd(string loopTagPlaceholder);

        /// <summary>
        /// Writes a new table tag into a document.
        /// </summary>
        /// <param name="properties">The properties of a table tag.</param>
        /// <param name="tagFiller">The text to insert to the tag to make it visible in the doc.</param>
        /// <returns>The tag writer to write further tags to the document.</returns>
        ITagWriter AppendTable(TableProperties properties, string tagFiller);

        /// <summary>
        /// Adds a value tag.
        /// </summary>
        /// <param name="elementId">The full id of a SELVANO Process Analyzer scorecard element.</param>
        /// <param name="series">The series of a value object. If none is specified all are included.</param>
        /// <param name="periodId">The period id of a value object. If none is specified all are included.</param>
        /// <param name="periodName">The period name of a value object. If none is specified all are included.</param>
        /// <param name="periodDate">The period date of a value object. If none is specified all are included.</param>
        /// <param name="showUnit">Whether to show the value unit.</param>
        /// <param name="tagPlaceholder">Placeholder shown in document until insertion is finished.</param>
        /// <returns>Reference to the tag writer for accessing of more tags.</returns>
        ITagWriter AppendValue(string elementId, string series, string periodId, string periodName, DateTime? periodDate, bool showUnit, string tagPlaceholder);

        /// <summary>
        /// Rewrites the parameters of a property tag.
        /// </summary>
        /// <param name="tagIndex">The index of the tag.</param>
        /// <param name="objectId">The identifier that is assigned to the scorecard element.</param>
        /// <param name="propertyName">The name of the property.</param>
        void RewritePropertyDefinition(int tagIndex, string objectId, string propertyName);

        /// <summary>
        /// Rewrites the parameters of a parameter tag.
        /// </summary>
        /// <param name="tagIndex">The index of the tag.</param>
        /// <param name="parameterName">The name of the parameter.</param>
        /// <param name="parameterDescription">The description of the parameter.</param>
        /// <param name="parameterQuery">The query for getting the values for the parameter.</param>
        /// <param name="parameterAttributes">The query attributes for populating the query.</param>
        /// <param name="selectedParametersList">List of pre-selected parameter values.</param>
        /// <param name="isMultiSelectable">States whether users should be able to select multiple values for this parameter.</param>
        void RewriteParameterDefinition(int tagIndex, string parameterName, string parameterDescription, string parameterQuery, string parameterAttributes, string selectedParametersList, bool isMultiSelectable);

        /// <summary>
        /// Rewrites the parameters of a loop start tag.
        /// </summary>
        /// <param name="tagIndex">The index of the tag.</param>
        /// <param name="properties">The properties to set to the loop tag.</param>
        void RewriteLoopStartDefinition(int tagIndex, LoopProperties properties);

        /// <summary>
        /// Rewrites the parameters of a graph tag.
        /// </summary>
        /// <param name="tagIndex">The index of the tag.</param>
        /// <param name="objectId">The identifier that is assigned to the scorecard element</param>
        /// <param name="graphType">The type of graph tag.</param>
        /// <param name="graphTemplate">The template of the graph.</param>
        /// <param name="series">The series of a value object. If none is specified all are included.</param>
        /// <param name="periodId">The period id of a value object. If none is specified all are included.</param>
        /// <param name="periodName">The period name of a value object. If none is specified all are included.</param>
        /// <param name="periodDate">The period date of a value object. If none is specified all are included.</param>
        void RewriteGraphDefinition(int tagIndex, string objectId, GraphTagType graphType, string graphTemplate, string series, string periodId, string periodName, DateTime? periodDate);

        /// <summary>
        /// Rewrites the parameters of a table tag.
        /// </summary>
        /// <param name="tagIndex">The index of the tag</param>
        /// <param name="properties">The properties to set for the table tag.</param>
        void RewriteTableDefinition(int tagIndex, TableProperties properties);

        /// <summary>
        /// Rewrites the parameters of a value tag.
        /// </summary>
        /// <param name="tagIndex">The index of the tag.</param>
        /// <param name="objectId">The identifier that is assigned to the scorecard element</param>
        /// <param name="series">The series of a value object. If none is specified all are included.</param>
        /// <param name="periodId">The period id of a value object. If none is specified all are included.</param>
        /// <param name="periodName">The period name of a value object. If none is specified all are included.</param>
        /// <param name="periodDate">The period date of a value object. If none is specified all are included.</param>
        /// <param name="showUnit">Whether to show the value unit.</param>
        void RewriteValueDefinition(int tagIndex, string objectId, string series, string periodId, string periodName, DateTime? periodDate, bool showUnit);

        /// <summary>
        /// Surrounds a previously written tag sequence with loop tags.
        /// </summary>
        /// <param name="loopProperties">Properties for loop tags.</param>
        /// <param name="loopTagText">Text for loop tags.</param>
        void SurroundWithLoopTags(LoopProperties loopProperties, string loopTagText);

        /// <summary>
        /// Removes a tag from a document.
        /// </summary>
        /// <param name="tagIndex">The index of the tag to be removed.</param>
        void RemoveTag(int tagIndex);

        /// <summary>
        /// Removes a tag and all it's children from a document.
        /// </summary>
        /// <param name="startTagIndex">The index of the start tag to be removed.</param>
        /// <param name="endTagIndex">The index of the end tag to be removed.</param>
        void RemoveTagsScope(int startTagIndex, int endTagIndex);
    }
}
