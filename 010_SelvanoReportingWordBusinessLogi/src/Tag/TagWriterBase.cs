using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Selvano.Reporting.Word.BusinessLogic.Properties;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Behavior specific to a format implmentation. Ran by common code to build format independent tag definitions.
    /// </summary>
    public abstract class TagWriterBase : ITagWriter
    {
        private readonly IDictionary<GraphTagType, string> graphQueryByType;
        private readonly IDictionary<LoopType, Func<LoopProperties, string>> queryByLoopType;
        private StringBuilder definitionBuilder;
        private IDictionary<TagDefinitionOptionType, object> currentDefinitionOptions;

        /// <summary>
        /// Creates a new writer of a tag specific definition class.
        /// </summary>
        protected TagWriterBase()
        {
            // The capacity of 4 is only an initial size; the six entries below grow the dictionary
            // without harm. GraphTagType values not listed here yield an empty Options value
            // through GetGraphTypeOption, so the Options key is dropped from the graph definition.
            graphQueryByType = new Dictionary<GraphTagType, string>(4)
            {
                {GraphTagType.ElementGraph, "GraphType=Graph"},
                {GraphTagType.Flowchart, "GraphType=ProcessLevel"},
                {GraphTagType.ScoreCard, "GraphType=ScorecardView"},
                {GraphTagType.StrategyMap, "GraphType=StrategyMapView"},
                {GraphTagType.TrendIcon, "GraphType=Trend"},
                {GraphTagType.RangeColor, "GraphType=RangeColor"},
            };

            // GetQuery indexes this map directly, so a LoopType missing here throws
            // KeyNotFoundException rather than falling back to an empty query. Periods maps to a
            // builder that returns null, which then leaves the Query key out of the loop
            // definition.
            queryByLoopType = new Dictionary<LoopType, Func<LoopProperties, string>>
            {
                {LoopType.AllGroups, loopProperties => "[UM].Groups"},
                {LoopType.AllUsers, loopProperties => "[UM].Users"},
                {LoopType.ChildObjectHierarchy, GetChildObjectHierarchyQuery},
                {LoopType.Periods, loopPropeties => null},
                {LoopType.ProcessLevelsOfModel, GetProcessLevelQuery},
                {LoopType.ScoreCardElementHierarchyFromTop, GetScorecardElementQuery},
                {LoopType.SelectedObjects, loopProperties => loopProperties.Query},
                {LoopType.CustomQuery, loopProperties=> loopProperties.Query},
            };
        }

        /// <summary>
        /// Gets the placeholder image for content that is not available.
        /// </summary>
        protected static Image GraphPlaceholderImage
        {
            get { return Resources.ImagePlaceholder; }
        }

        /// <summary>
        /// Gets the small placeholder image for content that is not available.
        /// </summary>
        protected static Image SmallGraphPlaceholderImage
        {
            get { return Resources.SmallImagePlaceholder; }
        }

        /// <summary>
        /// Same as IsCurrentLocationWritable but in this case only a format has capability to tell
        /// if current location is valid for writing.
        /// </summary>
        public abstract bool CurrentLocationWritable { get; }

        /// <summary>
        /// Begin writing a tag definition to current location.
        /// </summary>
        public abstract void BeginWrite();

        /// <summary>
        /// End writing the tag definition to current location.
        /// </summary>
        public abstract void EndWrite();

        /// <summary>
        /// If supported appends a separator after current tag definition.
        /// </summary>
        public abstract ITagWriter AppendSeparator();

        /// <summary>
        /// Appends a tag containing a property definition with a place holder content printed by default SELVANO Report Designer.
        /// </summary>
        /// <param name="objectId">Object id context for the property (if not specified, uses root element).</param>
        /// <param name="propertyName">name of the property</param>
        /// <param name="propertyPlaceholder">place holder content printed for user by SELVANO Report Designer</param>
        /// <returns>This writer instance.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendProperty(string objectId, string propertyName, string propertyPlaceholder)
        {
            // FullId is added only when an id is given, so an empty objectId produces a definition
            // with no FullId key. That leaves the property bound to the root element, as the
            // parameter comment says.
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>();

            if (!string.IsNullOrEmpty(objectId))
            {
                definitionOptions.Add(TagDefinitionOptionType.FullId, objectId);
            }

            definitionOptions.Add(TagDefinitionOptionType.PropertyName, propertyName);
            string fieldText = GetTagDefinition(TagType.Property, definitionOptions);
            // GetTagDefinition must finish before the tag is inserted, because it clears its
            // shared builder and option fields in its finally block.
            InsertCommentTag(fieldText, propertyPlaceholder);
            return this;
        }

        /// <summary>
        /// Appends a tag containing a prompt/parameter definition with given place holder content.
        /// </summary>
        /// <param name="parameterName">parameter name.</param>
        /// <param name="parameterDescription">description for the parameter information window</param>
        /// <param name="parameterQuery">query that defines possible parameter values</param>
        /// <param name="parameterAttributes">list of attributes for the returned objects in the query (if available)</param>
        /// <param name="isMultiSelectable">true if multiple selections are possible for the parameter, false otherwise.</param>
        /// <param name="propertyPlaceholder">place holder content printed for user by SELVANO Report Designer</param>
        /// <returns>This writer.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendParameter(string parameterName, string parameterDescription, string parameterQuery,
            string parameterAttributes, bool isMultiSelectable, string propertyPlaceholder)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>();
            definitionOptions.Add(TagDefinitionOptionType.ParameterName, parameterName);
            definitionOptions.Add(TagDefinitionOptionType.Description, parameterDescription);
            definitionOptions.Add(TagDefinitionOptionType.Query, parameterQuery);
            definitionOptions.Add(TagDefinitionOptionType.ColumnProperties, parameterAttributes);
            definitionOptions.Add(TagDefinitionOptionType.MultiSelectableParameter, isMultiSelectable);
            //default parameter value is a null element
            definitionOptions.Add(TagDefinitionOptionType.SelectedParametersList, string.Empty);

            string fieldText = GetTagDefinition(TagType.Parameter, definitionOptions);
            // Parameter tags are inserted at target index 0, not at the current location like the
            // other Append methods.
            InsertCommentTag(0, fieldText, propertyPlaceholder);
            return this;
        }

        /// <summary>
        /// Appends a tag containing a graph definition with given graph type and placeholder image.
        /// </summary>
        /// <param name="objectId">Object which is used as graph source - can be null if graph is a nested tag...
        /// in such case nested tag defines the graph source</param>
        /// <param name="graphType">Type of the graph [ElementGraph, Flowchart, ScoreCard, StrategyMap, Range, Trend]</param>
        /// <param name="graphTemplate">Template name that should be used when generating the graph</param>
        /// <param name="series">List of series that should be shown in the graph</param>
        /// <param name="periodId">Period id that should be used, if not defined Period name is used</param>
        /// <param name="periodName">Period name that should be used</param>
        /// <param name="periodDate">Date how corresponding period should be calculated</param>
        /// <returns>This writer.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendGraph(string objectId, GraphTagType graphType, string graphTemplate, string series, string periodId, string periodName, DateTime? periodDate)
        {
            // Null strings become empty strings, and empty strings are later skipped by
            // AppendSimpleOption. A null argument therefore simply omits its key. A null
            // periodDate is a boxed null that fails the DateTime type test and is omitted as well.
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.Options, GetGraphTypeOption(graphType)},
                {TagDefinitionOptionType.Series, series ?? string.Empty},
                {TagDefinitionOptionType.Template, graphTemplate ?? string.Empty},
                {TagDefinitionOptionType.PeriodId, periodId ?? string.Empty},
                {TagDefinitionOptionType.PeriodName, periodName ?? string.Empty},
                {TagDefinitionOptionType.PeriodDate, periodDate}
            };

            //if none, leave blank for element graphs...
            if (!string.IsNullOrEmpty(objectId))
            {
                definitionOptions.Add(TagDefinitionOptionType.FullId, objectId);
            }

            string definition = GetTagDefinition(TagType.Graph, definitionOptions);
            InsertImageTag(definition, graphType);
            return this;
        }

        /// <summary>
        /// Appends a tag containing loop start definition.
        /// </summary>
        /// <param name="loopQuery">query that will be used to determine loop values</param>
        /// <param name="variableName">variable name used for loop values (can be empty)</param>
        /// <returns>This writer.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendLoopStart(string loopQuery, string variableName, string loopTagPlaceholder)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.Query, loopQuery},
                {TagDefinitionOptionType.VariableName, string.IsNullOrEmpty(variableName) ? "var" : variableName }
            };
            
            string fieldText = GetTagDefinition(TagType.ForEach, definitionOptions);
            InsertCommentTag(fieldText, loopTagPlaceholder);

            return this;
        }

        /// <summary>
        /// Appends a tag containing loop end definition.
        /// </summary>
        /// <returns>This writer.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendLoopEnd(string loopTagPlaceholder)
        {
            string tagText = GetTagDefinition(TagType.ForEachEnd, null);
            InsertCommentTag(tagText, loopTagPlaceholder);
            return this;
        }

        /// <summary>
        /// Wraps given tag text with loop tags.
        /// </summary>
        public abstract void SurroundWithLoopTags(LoopProperties loopProperties, string loopTagText);

        /// <summary>
        /// Appends a tag containing a table definition with a place holder content printed by default SELVANO Report Designer.
        /// </summary>
        /// <param name="tagFiller">place holder content printed for user by SELVANO Report Designer</param>
        /// <returns>This writer instance.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendTable(TableProperties properties, string tagFiller)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.FullId, properties.TableRootId},
                {TagDefinitionOptionType.TableType, properties.TableType},
                {TagDefinitionOptionType.StartDate, properties.StartDate},
                {TagDefinitionOptionType.EndDate, properties.EndDate},
                {TagDefinitionOptionType.Series, properties.VisibleSeriesSymbols},
                {TagDefinitionOptionType.ColumnCaptions, properties.Captions},
                {TagDefinitionOptionType.ColumnProperties, properties.ColumnProperties}
            };

            string tagText = GetTagDefinition(TagType.Table, definitionOptions);
            InsertCommentTag(tagText, tagFiller);
            return this;
        }

        /// <summary>
        /// Appends a tag containing a value definition with a place holder content printed by default SELVANO Report Designer.
        /// </summary>
        /// <param name="elementId">element the value is retrieved from</param>
        /// <param name="series">list of series</param>
        /// <param name="periodId">Period id. If not defined, perioa name is used.</param>
        /// <param name="periodName">Period name that should be used.</param>
        /// <param name="periodDate">date that is used when calculating the period name (can be null)</param>
        /// <param name="tagPlaceholder">place holder content printed for user by SELVANO Report Designer</param>
        /// <returns>This writer instance.</returns>
        /// <exception cref="InvalidOperationException">If <c>CurrentLocationWritable</c> is <c>false</c></exception>
        public ITagWriter AppendValue(string elementId, string series, string periodId, string periodName, DateTime? periodDate, bool showUnit, string tagPlaceholder)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.FullId, elementId},
                {TagDefinitionOptionType.Series, series ?? string.Empty},
                {TagDefinitionOptionType.PeriodId, periodId ?? string.Empty},
                {TagDefinitionOptionType.PeriodName, periodName ?? string.Empty},
                { TagDefinitionOptionType.ShowUnit, showUnit.ToString()},
                {TagDefinitionOptionType.PeriodDate, periodDate}
            };

            string tagText = GetTagDefinition(TagType.Value, definitionOptions);
            InsertCommentTag(tagText, tagPlaceholder);
            return this;
        }

        /// <summary>
        /// Rewrites an existing property definition.
        /// </summary>
        /// <param name="tagIndex">index of the tag to rewrite, expected to reference a property tag</param>
        /// <param name="objectId">object id context for the property (can be null to set to context without id)</param>
        /// <param name="propertyName">name of the property</param>
        public void RewritePropertyDefinition(int tagIndex, string objectId, string propertyName)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.PropertyName, propertyName},
                {TagDefinitionOptionType.FullId, objectId}
            };
            var tagDefinition = GetTagDefinition(TagType.Property, definitionOptions);
            // Unlike AppendProperty, a null objectId is passed straight through. Because
            // AppendSimpleOption skips null or empty values, the result is still a definition
            // without FullId.
            UpdateCommentTag(tagIndex, tagDefinition);
        }

        /// <summary>
        /// Rewrites an existing parameter tag definition.
        /// </summary>
        /// <param name="tagIndex">index of the tag to rewrite, expected to reference a parameter tag</param>
        /// <param name="parameterName">parameter name.</param>
        /// <param name="parameterDescription">description for the parameter information window</param>
        /// <param name="parameterQuery">query that defines possible parameter values</param>
        /// <param name="parameterAttributes">list of attributes for the returned objects in the query (if available)</param>
        /// <param name="selectedParametersList">list of selected parameter values</param>
        /// <param name="isMultiSelectable">true if multiple selections are possible for the parameter, false otherwise.</param>
        public void RewriteParameterDefinition(int tagIndex, string parameterName, string parameterDescription,
            string parameterQuery, string parameterAttributes, string selectedParametersList, bool isMultiSelectable)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.ParameterName, parameterName},
                {TagDefinitionOptionType.Description, parameterDescription},
                {TagDefinitionOptionType.Query, parameterQuery},
                {TagDefinitionOptionType.ColumnProperties, parameterAttributes},
                {TagDefinitionOptionType.SelectedParametersList, selectedParametersList},
                {TagDefinitionOptionType.MultiSelectableParameter, isMultiSelectable}
            };
            var tagDefinition = GetTagDefinition(TagType.Parameter, definitionOptions);
            UpdateCommentTag(tagIndex, tagDefinition);
        }

        /// <summary>
        /// Rewrite an existing loop start definition.
        /// </summary>
        /// <param name="tagIndex">index of tag to replace, expected to reference to loop start tag</param>
        /// <param name="properties">loop tag properties to rewrite</param>
        public void RewriteLoopStartDefinition(int tagIndex, LoopProperties properties)
        {
            // Loop rewrites build their options from LoopProperties through GetLoopTagOptions, so
            // the query is regenerated from the loop type. AppendLoopStart, by contrast, takes a
            // query string directly.
            var tagDefinition = GetTagDefinition(TagType.ForEach, GetLoopTagOptions(properties));
            UpdateCommentTag(tagIndex, tagDefinition);
        }

        /// <summary>
        /// Rewrites an existing graph definition.
        /// </summary>
        /// <param name="tagIndex">index of the tag to rewrite, expected to reference a graph tag</param>
        /// <param name="objectId">Object (null if nested tag is on context)</param>
        /// <param name="graphType">Type of the graph</param>
        /// <param name="graphTemplate">Template name (empty for default) [ElementGraph, Flowchart, ScoreCard, StrategyMap, Range, Trend]</param>
        /// <param name="series">List of series that are shown in the graph</param>
        /// <param name="periodId">Period id that is used, if not defined Period name is used</param>
        /// <param name="periodName">Period name that should be used.</param>
        /// <param name="periodDate">date how corresponding period should be calculated</param>
        public void RewriteGraphDefinition(int tagIndex, string objectId, GraphTagType graphType, string graphTemplate,
            string series, string periodId, string periodName, DateTime? periodDate)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.Options, GetGraphTypeOption(graphType)},
                {TagDefinitionOptionType.FullId, objectId},
                {TagDefinitionOptionType.Template, graphTemplate},
                {TagDefinitionOptionType.Series, series},
                {TagDefinitionOptionType.PeriodId, periodId},
                {TagDefinitionOptionType.PeriodName, periodName},
                {TagDefinitionOptionType.PeriodDate, periodDate},
            };

            var definition = GetTagDefinition(TagType.Graph, definitionOptions);
            UpdateCommentTag(tagIndex, definition);
        }

        /// <summary>
        /// Rewrites an existing table definition.
        /// </summary>
        /// <param name="tagIndex">index of the tag to rewrite, expected to reference a graph tag</param>
        /// <param name="properties">table properties to set</param>
        public void RewriteTableDefinition(int tagIndex, TableProperties properties)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.FullId, properties.TableRootId},
                {TagDefinitionOptionType.TableType, properties.TableType},
                {TagDefinitionOptionType.StartDate, properties.StartDate},
                {TagDefinitionOptionType.EndDate, properties.EndDate},
                {TagDefinitionOptionType.Series, properties.VisibleSeriesSymbols},
                {TagDefinitionOptionType.ColumnCaptions, properties.Captions},
                {TagDefinitionOptionType.ColumnProperties, properties.ColumnProperties},
            };
            var definition = GetTagDefinition(TagType.Table, definitionOptions);
            UpdateCommentTag(tagIndex, definition);
        }

        /// <summary>
        /// Rewrites an existing value tag definition.
        /// </summary>
        /// <param name="tagIndex">index of the tag to rewrite, expected to reference a value tag</param>
        /// <param name="objectId">element id</param>
        /// <param name="series">list of series for the query</param>
        /// <param name="periodId">Period id - if enpty, period name is used</param>
        /// <param name="periodName">Period name to use.</param>
        /// <param name="periodDate">date used when calculating the period name</param>
        public void RewriteValueDefinition(int tagIndex, string objectId, string series, string periodId, string periodName, DateTime? periodDate, bool showUnit)
        {
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.FullId, objectId},
                {TagDefinitionOptionType.Series, series},
                {TagDefinitionOptionType.PeriodId, periodId},
                {TagDefinitionOptionType.PeriodName, periodName},
                {TagDefinitionOptionType.PeriodDate, periodDate },
                { TagDefinitionOptionType.ShowUnit, showUnit.ToString()}
            };

            var definition = GetTagDefinition(TagType.Value, definitionOptions);
            UpdateCommentTag(tagIndex, definition);
        }

        /// <summary>
        /// Removes a tag.
        /// </summary>
        /// <param name="tagIndex">index of the tag to remove.</param>
        public void RemoveTag(int tagIndex)
        {
            RemoveCommentTag(tagIndex);
        }

        /// <summary>
        /// Removes tags starting from given start tag, and ending with given end tag.
        /// </summary>
        public void RemoveTagsScope(int startTagIndex, int endTagIndex)
        {
            RemoveCommentsScope(startTagIndex, endTagIndex);
        }

        /// <summary>
        /// Inserts a comment tag into current location.
        /// </summary>
        protected abstract void InsertCommentTag(string fieldText, string placeholderText);

        /// <summary>
        /// Inserts the comment tag on specified target index.
        /// </summary>
        protected abstract void InsertCommentTag(int targetIndex, string fieldText, string placeholderText);

        /// <summary>
        /// Inserts a comment tag into current location with an image defined as placeholder.
        /// </summary>
        protected abstract void InsertImageTag(string definition, GraphTagType graphType);

        /// <summary>
        /// Updates an existing comment tag in current location.
        /// </summary>
        /// <param name="index">index to replace</param>
        /// <param name="definition">tag definition text</param>
        protected abstract void UpdateCommentTag(int index, string definition);

        /// <summary>
        /// Removes a comment at given tag.
        /// </summary>
        protected abstract void RemoveCommentTag(int index);

        /// <summary>
        /// Removes tag text from comment aswell as removes the comment range or placeholder, if this is possible in printing format.
        /// </summary>
        /// <param name="startIndex">Start index of the comment tag to remove.</param>
        /// <param name="endIndex">End index of the comment tag to remove.</param>
        protected abstract void RemoveCommentsScope(int startIndex, int endIndex);

        /// <summary>
        /// Gets the query for specified loop tag properties.
        /// </summary>
        protected string GetQuery(LoopProperties loopProperties)
        {
            // The indexer throws when the loop type has no entry in queryByLoopType. The null
            // check only covers an entry whose value is a null delegate, not one that builds a
            // null query.
            Func<LoopProperties, string> queryBuilder = queryByLoopType[loopProperties.LoopType];
            return queryBuilder != null ? queryBuilder(loopProperties) : string.Empty;
        }

        /// <summary>
        /// Gets the subtree query for specified loop tag.
        /// </summary>
        private static string GetChildObjectHierarchyQuery(LoopProperties loopProperties)
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}].ChildObjects(Recursive=1, KeepOriginals=1)", loopProperties.RootId);
        }

        /// <summary>
        /// Gets the process level query for specified loop tag.
        /// </summary>
        private static string GetProcessLevelQuery(LoopProperties loopProperties)
        {
            // When the first and last index of "." match, RootId holds at most one dot. Only then
            // does the query first move to the ProcessLevels hierarchy roots. With two or more
            // dots, Related starts from RootId itself. RootId must not be null, or LastIndexOf
            // throws.
            string query;
            if (loopProperties.RootId.LastIndexOf(".", StringComparison.OrdinalIgnoreCase)
                == loopProperties.RootId.IndexOf(".", StringComparison.OrdinalIgnoreCase))
            {
                query = "[{0}].HierarchyRoots(Hierarchy=\"ProcessLevels\")" +
                        ".Related(Hierarchy=\"ProcessLevels\", KeepOriginals=1, Recursive=1)";
            }
            else
            {
                query = "[{0}].Related(Hierarchy=\"ProcessLevels\", KeepOriginals=1, Recursive=1)";
            }

            return string.Format(CultureInfo.InvariantCulture, query, loopProperties.RootId);
        }

        /// <summary>
        /// Gets the scorecard element query for specified loop tag.
        /// </summary>
        private static string GetScorecardElementQuery(LoopProperties loopProperties)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[{0}].TopElement.ChildObjects(Recursive=1, KeepOriginals=1)", loopProperties.RootId);
        }

        /// <summary>
        /// This method is not re-entrant. It keeps its builder and options in instance fields that
        /// the Append helpers read, so nested or concurrent calls on one writer would overwrite
        /// each other. Each definition has the form "SELVANOType;" followed by " Key=value;"
        /// pairs. Example: a property tag gives "SELVANOProperty; FullId=x; PropertyName=Name;".
        /// </summary>
        protected string GetTagDefinition(TagType definitionType, IDictionary<TagDefinitionOptionType, object> definitionOptions)
        {
            definitionBuilder = new StringBuilder();
            currentDefinitionOptions = definitionOptions;
            // BeginWrite runs before the try block, so if it throws, EndWrite is never called and
            // the fields keep the new options.
            BeginWrite();
            try
            {
                // A TagType without a case leaves the builder empty, so an empty string is
                // returned.
                switch (definitionType)
                {
                    case TagType.Property:
                        AppendText("SELVANOProperty;")
                            .AppendSimpleOption(TagDefinitionOptionType.FullId)
                            .AppendSimpleOption(TagDefinitionOptionType.PropertyName);
                        break;
                    case TagType.Parameter:
                        AppendText("SELVANOParameter;")
                            .AppendSimpleOption(TagDefinitionOptionType.ParameterName)
                            .AppendSimpleOption(TagDefinitionOptionType.Description)
                            .AppendQuery()
                            .AppendSimpleOption(TagDefinitionOptionType.ColumnProperties)
                            .AppendSimpleBoolOption(TagDefinitionOptionType.MultiSelectableParameter)
                            .AppendSimpleOption(TagDefinitionOptionType.SelectedParametersList);
                        break;
                    case TagType.Graph:
                        AppendText("SELVANOGraph;")
                            .AppendOptions();
                        break;
                    case TagType.ForEach:
                        AppendText("SELVANOForEach;")
                            .AppendQuery()
                            .AppendOptions();
                        break;
                    case TagType.ForEachEnd:
                        AppendText("SELVANOForEachEnd;");
                        break;
                    case TagType.Table:
                        AppendText("SELVANOTable;")
                            .AppendOptions();
                        break;
                    case TagType.Value:
                        AppendText("SELVANOValue;")
                            .AppendOptions();
                        break;
                }

                return definitionBuilder.ToString();
            }
            finally
            {
                definitionBuilder = null;
                currentDefinitionOptions = null;
                EndWrite();
            }
        }

        /// <summary>
        /// The query is computed here and stored as a plain option. AppendQuery then writes it with
        /// ';' escaped, before the other options.
        /// </summary>
        protected Dictionary<TagDefinitionOptionType, object> GetLoopTagOptions(LoopProperties loopProperties)
        {
            string query = GetQuery(loopProperties);
            var definitionOptions = new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.LoopType, loopProperties.LoopType},
                {TagDefinitionOptionType.VariableName, loopProperties.VariableName},
                {TagDefinitionOptionType.FullId, loopProperties.RootId},
                {TagDefinitionOptionType.MeasureId, loopProperties.MeasureId},
                {TagDefinitionOptionType.Query, query},
                {TagDefinitionOptionType.StartDate, loopProperties.StartDate},
                {TagDefinitionOptionType.StartPeriodOffset, loopProperties.StartPeriodOffset},
                {TagDefinitionOptionType.EndDate, loopProperties.EndDate},
                {TagDefinitionOptionType.EndPeriodOffset, loopProperties.EndPeriodOffset},
                {TagDefinitionOptionType.SortBy, loopProperties.SortBy}
            };

            return definitionOptions;
        }

        private string GetGraphTypeOption(GraphTagType graphType)
        {
            string result;
            return graphQueryByType.TryGetValue(graphType, out result) ? result : string.Empty;
        }

        #region Tag definition building

        private TagWriterBase AppendText(string text)
        {
            definitionBuilder.Append(text);
            return this;
        }

        /// <summary>
        /// The option must be present and an instance of T. Boxed values of another type, and
        /// nulls, are treated as absent. A DateTime? with a value boxes to DateTime, so it matches
        /// T = DateTime.
        /// </summary>
        private bool TryGetOptionValue<T>(TagDefinitionOptionType option, out T value)
        {
            value = default(T);
            object valueAsObject;
            if (currentDefinitionOptions != null
                && currentDefinitionOptions.TryGetValue(option, out valueAsObject)
                && typeof(T).IsInstanceOfType(valueAsObject))
            {
                value = (T) valueAsObject;
                return true;
            }

            return false;
        }

        private TagWriterBase AppendQuery()
        {
            string query;
            if (TryGetOptionValue(TagDefinitionOptionType.Query, out query))
            {
                // Every ';' in the query is escaped as "\;" because ';' ends each key/value pair
                // in the definition. Example: "a;b" becomes "a\;b". Query is the only value
                // escaped this way.
                query = Regex.Replace(query, "[;]", "\\;");
                definitionBuilder.Append(" ")
                    .Append(TagDefinitionOptionType.Query.ToString())
                    .AppendFormat("={0};", query);
            }

            return this;
        }
        #endregion

        #region Tag definition property building

        /// <summary>
        /// The options are written in a fixed order no matter how the dictionary was filled.
        /// TableType and LoopType are enum values written by name. Dates use the yyyy-MM-dd format,
        /// and the offsets are written as invariant integers.
        /// </summary>
        private TagWriterBase AppendOptions()
        {
            AppendSimpleOption(TagDefinitionOptionType.FullId);
            AppendSimpleOption(TagDefinitionOptionType.MeasureId);
            AppendSimpleOption(TagDefinitionOptionType.Options);
            AppendSimpleOption(TagDefinitionOptionType.Series);
            AppendSimpleOption(TagDefinitionOptionType.ColumnCaptions);
            AppendSimpleOption(TagDefinitionOptionType.ColumnProperties);
            AppendSimpleOption(TagDefinitionOptionType.VariableName);
            AppendSimpleOption(TagDefinitionOptionType.PeriodId);
            AppendSimpleOption(TagDefinitionOptionType.PeriodName);
            AppendSimpleOption(TagDefinitionOptionType.ShowUnit);
            AppendSimpleOption(TagDefinitionOptionType.SortBy);
            AppendSimpleOption(TagDefinitionOptionType.Template);

            TableType tableType;
            if (TryGetOptionValue(TagDefinitionOptionType.TableType, out tableType))
            {
                definitionBuilder.Append(" ")
                    .Append(TagDefinitionOptionType.TableType.ToString())
                    .AppendFormat(CultureInfo.InvariantCulture, "={0};", tableType);
            }

            LoopType loopType;
            if (TryGetOptionValue(TagDefinitionOptionType.LoopType, out loopType))
            {
                definitionBuilder.Append(" ")
                    .Append(TagDefinitionOptionType.LoopType.ToString())
                    .AppendFormat(CultureInfo.InvariantCulture, "={0};", loopType);
            }

            AppendSimpleDateOption(TagDefinitionOptionType.StartDate);
            AppendSimpleDateOption(TagDefinitionOptionType.EndDate);
            AppendSimpleDateOption(TagDefinitionOptionType.PeriodDate);
            AppenddSimpleIntOption(TagDefinitionOptionType.StartPeriodOffset);
            AppenddSimpleIntOption(TagDefinitionOptionType.EndPeriodOffset);
            return this;
        }

        private void AppenddSimpleIntOption(TagDefinitionOptionType optionType)
        {
            int value;
            if (TryGetOptionValue(optionType, out value))
            {
                definitionBuilder.Append(" ")
                    .Append(optionType.ToString())
                    .AppendFormat(CultureInfo.InvariantCulture, "={0};", value.ToString(CultureInfo.InvariantCulture));
            }
        }

        private TagWriterBase AppendSimpleBoolOption(TagDefinitionOptionType optionType)
        {
            bool value;
            if (TryGetOptionValue(optionType, out value))
            {
                definitionBuilder.Append(" ")
                    .Append(optionType.ToString())
                    .AppendFormat(CultureInfo.InvariantCulture, "={0};", value.ToString());
            }

            return this;
        }

        private void AppendSimpleDateOption(TagDefinitionOptionType dateOptionType)
        {
            DateTime date;
            if (TryGetOptionValue(dateOptionType, out date))
            {
                definitionBuilder.Append(" ") 
                    .Append(dateOptionType.ToString())
                    .AppendFormat(CultureInfo.InvariantCulture, "={0};", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The value is written without escaping, so a ';' inside it would split the pair when the
        /// definition is read back.
        /// </summary>
        private TagWriterBase AppendSimpleOption(TagDefinitionOptionType optionType)
        {
            string value;
            if (TryGetOptionValue(optionType, out value) && !string.IsNullOrEmpty(value))
            {
                definitionBuilder.Append(" ")
                    .Append(optionType.ToString())
                    .AppendFormat(CultureInfo.InvariantCulture, "={0};", value);
            }

            return this;
        }
        #endregion
    }
}
