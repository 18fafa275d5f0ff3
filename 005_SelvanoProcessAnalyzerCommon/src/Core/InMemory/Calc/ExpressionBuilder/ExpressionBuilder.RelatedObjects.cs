/*
 * Builds a per-case aggregation over objects reached from each case object by following
 * object-to-object relations in an object-centric model. GenerateAggregationFromRelatedObjects
 * validates the request, gathers the final object type's attribute columns and the active object
 * and event filters, then has GenerateRelatedObjectsSourceExpression emit an expression-language
 * script that walks the relation path. That script becomes the cases source of a child
 * AnalysisConfiguration, grouped by the originating case id, and the child builder is joined back
 * to this builder through the expression column. Each related object acts as a case in the child,
 * so events and values are evaluated per related object and then aggregated per root case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Selvano.Utils;
using Selvano.Utils.Calc;
using static System.Environment;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

public partial class ExpressionBuilder
{
    /// <summary>
    /// Rejects the request unless the model is object-centric, the current level is Cases and the
    /// path has steps; a null Model fails the first check because the null-conditional yields null,
    /// not true. Afterwards exprColumn holds the child builder and the join columns that link it to
    /// this builder.
    /// </summary>
    internal void GenerateAggregationFromRelatedObjects(
        ExpressionColumn exprColumn,
        string originalTargetColumn,
        RelatedObjectsDescriptor descriptor,
        string externalExpression,
        string aggregationExpression,
        SelectionConfiguration filter)
    {
        if (Model?.IsOcelModel != true)
        {
            throw new CalculationException("RelatedObjects requires an object-centric model", ExceptionCodes.InvalidAggregationConfiguration);
        }

        if (CurrentAggregationLevel != AggregationLevel.Cases)
        {
            throw new CalculationException("RelatedObjects requires the current aggregation level to identify a case object", ExceptionCodes.InvalidAggregationConfiguration);
        }

        if (descriptor?.Path == null || descriptor.Path.Count <= 0)
        {
            throw new CalculationException("RelatedObjects requires a non-empty relation path", ExceptionCodes.InvalidAggregationConfiguration);
        }

        var relatedObjectAttributes = GetRelatedObjectAttributeColumns(descriptor);
        var relatedObjectFilterRules = GetActiveOcelFilterRules(CurrentFilter?.OcelItems, descriptor.Filter?.OcelItems);
        var relatedEventFilterOperations = GetActiveRelatedEventFilterOperations(CurrentFilter);
        // Unique names keep the helper case columns from colliding with model columns; the
        // qualifier column keeps a fixed name so it matches the column name the generated script
        // outputs.
        var rootCaseColumn = GetUniqueIdentifier("RelatedParentCaseId");
        var relatedCaseColumn = GetUniqueIdentifier("RelatedCaseId");
        var relatedQualifierColumn = "OcelObjectToObjectQualifier";
        var relatedSource = GenerateRelatedObjectsSourceExpression(
            descriptor,
            rootCaseColumn,
            relatedCaseColumn,
            relatedQualifierColumn,
            relatedObjectAttributes,
            relatedObjectFilterRules,
            out var relatedObjectType);

        // The related object id is mapped as the child's case id, so every related object is a
        // case there, while the root case column is carried along so results can be grouped back
        // per originating case.
        var relatedCasesColumnMappings = new Dictionary<string, string>()
        {
            [DEFAULT_CASE_ID_COLUMN] = relatedCaseColumn,
            [rootCaseColumn] = rootCaseColumn,
            ["OcelObjectId"] = "OcelObjectId",
            ["OcelObjectType"] = "OcelObjectType",
            [relatedQualifierColumn] = relatedQualifierColumn
        };
        foreach (var relatedObjectAttribute in relatedObjectAttributes)
        {
            relatedCasesColumnMappings[relatedObjectAttribute] = relatedObjectAttribute;
        }

        // Joins this builder's case id column to the child's root case column, which is how child
        // results attach to the parent's cases.
        var joinConfigurations = new JoinColumnConfigurations(new Dictionary<string, ColumnMappingConfiguration>()
        {
            { this.CaseCaseIdColumn, new ColumnMappingConfiguration(rootCaseColumn, true) }
        });

        // The single dimension on the root case column makes the child produce one row per
        // originating case, aggregating over all objects reached from it.
        var aggregationConfiguration = new AnalysisConfiguration()
        {
            ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.RootBuilder,
            Root = AggregationLevel.Cases.ToString(),
            Dimensions = new List<Dimension>()
            {
                new Dimension()
                {
                    Name = rootCaseColumn,
                    SourceColumn = rootCaseColumn,
                }
            },
            SourceData = new AnalysisConfiguration.AnalysisSourceData()
            {
                Cases = new AnalysisConfiguration.AnalysisSourceData.DataSource()
                {
                    Expression = relatedSource,
                    Columns = relatedCasesColumnMappings
                },
                Events = new AnalysisConfiguration.AnalysisSourceData.DataSource()
                {
                    Expression = GenerateRelatedEventsSourceExpression(relatedCaseColumn, relatedObjectType, relatedEventFilterOperations),
                    Columns = new Dictionary<string, string>()
                    {
                        [DEFAULT_CASE_ID_COLUMN] = relatedCaseColumn,
                        [DEFAULT_EVENT_TYPE_COLUMN] = "OcelEventType",
                        [DEFAULT_TIME_STAMP_COLUMN] = "OcelEventTime"
                    }
                }
            },
            Values = new List<Value>()
            {
                new Value()
                {
                    // With no external expression the value reads the related object id column
                    // directly, so the aggregation expression works on the set of related objects.
                    Name = exprColumn.ColumnName,
                    Expression = externalExpression,
                    SourceColumn = string.IsNullOrEmpty(externalExpression) ? relatedCaseColumn : null,
                    OriginalColumn = originalTargetColumn,
                    AggregationConfigurationExpression = aggregationExpression,
                }
            },
            Filter = filter,
        };

        // The final object type of the path is passed on, so the child builder knows which object
        // type its cases represent.
        var relatedObjectsBuilder = Create(_context, aggregationConfiguration, null, null, this, false, isDataSourceScope: false, true, relatedObjectType);
        exprColumn.Builder = this.AddChildBuilder(relatedObjectsBuilder, joinConfigurations);
        exprColumn.JoinColumns = joinConfigurations;
    }

    /// <summary>
    /// Validates every path step's object type against the configured OCEL object types before any
    /// script is built, then returns the final step type's case columns. OcelObjectId is dropped
    /// because the script emits it separately, and duplicates are removed ignoring case, so Id and
    /// ID count as one column.
    /// </summary>
    private IReadOnlyList<string> GetRelatedObjectAttributeColumns(RelatedObjectsDescriptor descriptor)
    {
        var ocelObjectTypes = Model?.Configuration?.OcelDataSource?.ObjectTypes;
        if (ocelObjectTypes == null)
        {
            throw new CalculationException("RelatedObjects requires configured OCEL object types", ExceptionCodes.InvalidAggregationConfiguration);
        }

        foreach (var pathStep in descriptor.Path)
        {
            if (!ocelObjectTypes.ContainsKey(pathStep.ObjectType))
            {
                throw new CalculationException($"RelatedObjects object type '{pathStep.ObjectType}' was not found in the model", ExceptionCodes.InvalidAggregationConfiguration);
            }
        }

        // Only the last path step's type matters for attributes, since the rows that reach the
        // child are objects of that type.
        var relatedObjectTypeColumns = Model.GetOcelCaseColumnsForObjectType(this.Core.DataTableManager, descriptor.Path[descriptor.Path.Count - 1].ObjectType);
        return (relatedObjectTypeColumns ?? Enumerable.Empty<KeyValuePair<string, ColumnDataTypeConfiguration>>())
            .Select(column => column.Key)
            .Where(column => !column.Equals("OcelObjectId", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Flattens any number of rule sources, skipping null sources and null rules; a rule whose
    /// Disabled is null counts as active because only true excludes it.
    /// </summary>
    private static IReadOnlyList<OcelFilterRule> GetActiveOcelFilterRules(params IEnumerable<OcelFilterRule> [] ruleSources)
    {
        return ruleSources
            .Where(source => source != null)
            .SelectMany(source => source)
            .Where(rule => rule != null && rule.Disabled != true)
            .ToList();
    }

    /// <summary>
    /// Keeps only enabled operations that include or exclude events or event attributes, since only
    /// those apply to the related objects' events; a null filter or item list gives an empty list
    /// rather than null.
    /// </summary>
    private static IReadOnlyList<SelectionOperation> GetActiveRelatedEventFilterOperations(SelectionConfiguration filter)
    {
        var items = filter?.Items;
        if (items == null)
        {
            return new List<SelectionOperation>();
        }

        return items
            .Where(operation => operation != null && !operation.Disabled &&
                (operation.Type == SelectionOperation.ConfigurationExpressionType.IncludeEvents ||
                operation.Type == SelectionOperation.ConfigurationExpressionType.ExcludeEvents ||
                operation.Type == SelectionOperation.ConfigurationExpressionType.IncludeEventAttributes ||
                operation.Type == SelectionOperation.ConfigurationExpressionType.ExcludeEventAttributes))
            .ToList();
    }

    /// <summary>
    /// Matches both the OCEL event type column and the default event type column, ignoring case.
    /// </summary>
    private static bool IsRelatedEventTypeColumn(string attribute)
    {
        return attribute.Equals("OcelEventType", StringComparison.OrdinalIgnoreCase) ||
            attribute.Equals(DEFAULT_EVENT_TYPE_COLUMN, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a braced script whose last statement yields one row per root case and reachable
    /// object, and outputs the final object type through relatedObjectType. Path steps are chained:
    /// each step joins the current rows to relation rows whose source is the current object, then
    /// moves the current object to the relation target.
    /// </summary>
    private string GenerateRelatedObjectsSourceExpression(
        RelatedObjectsDescriptor descriptor,
        string parentCaseColumn,
        string relatedCaseColumn,
        string qualifierColumn,
        IReadOnlyList<string> relatedObjectAttributes,
        IReadOnlyList<OcelFilterRule> relatedObjectFilterRules,
        out string relatedObjectType)
    {
        relatedObjectType = descriptor.Path[descriptor.Path.Count - 1].ObjectType;
        var objectIdColumn = Encode("OcelObjectId");
        var objectTypeColumn = Encode("OcelObjectType");
        var sourceIdColumn = Encode("OcelObjectToObjectSourceId");
        var sourceTypeColumn = Encode("OcelObjectToObjectSourceType");
        var targetIdColumn = Encode("OcelObjectToObjectTargetId");
        var targetTypeColumn = Encode("OcelObjectToObjectTargetType");
        var relatedQualifierColumn = Encode("OcelObjectToObjectQualifier");
        var rootCaseJoinColumn = Encode(parentCaseColumn);
        var relatedCaseJoinColumn = Encode(relatedCaseColumn);
        var relatedQualifierJoinColumn = Encode(qualifierColumn);
        var currentObjectIdColumn = Encode(GetUniqueIdentifier("RelatedCurrentObjectId"));
        var sourceObjectIdColumn = Encode(GetUniqueIdentifier("RelatedSourceObjectId"));
        var sourceObjectTypeColumn = Encode(GetUniqueIdentifier("RelatedSourceObjectType"));
        var targetObjectIdColumn = Encode(GetUniqueIdentifier("RelatedTargetObjectId"));
        var targetObjectTypeColumn = Encode(GetUniqueIdentifier("RelatedTargetObjectType"));
        var objectsTableVar = "dtRelatedObjects";
        var normalizedObjectsVar = "dfRelatedObjects";
        var objectToObjectTableVar = "dtRelatedObjectToObject";
        var currentObjectToObjectVar = "dfRelatedObjectToObjectRows";
        var currentCaseVar = "dfRelatedCurrentRows";
        // Falls back to the plain cases variable when no shared root case rows exist; otherwise
        // this builder is added to that shared variable's users.
        var rootCaseRows = this.RootCaseRows?.VariableName ?? ExpressionBuilder.CASES_VARIABLE_NAME;
        this.RootCaseRows?.Users.Add(this);
        var rootCaseIdColumn = Encode(CaseCaseIdColumn);
        // Schema of the empty relation table used when the model has no object-to-object data:
        // source id, target id and qualifier, all strings.
        var objectToObjectColumns = $"[#{{\"Name\":\"{sourceIdColumn}\",\"DataType\":\"String\"}},#{{\"Name\":\"{targetIdColumn}\",\"DataType\":\"String\"}},#{{\"Name\":\"{relatedQualifierColumn}\",\"DataType\":\"String\"}}]";
        var headerParts = new List<string>();
        var lastObjectType = _relatedObjectsCaseObjectType ?? this.CurrentFilter?.Perspective?.ObjectType;
        // Both relation endpoints are inner-joined to the objects table, so relations pointing at
        // unknown objects are dropped and endpoint types come from the objects table. The starting
        // rows copy each root case id into both the root column and the current object column,
        // treating the case itself as the first current object.
        var source = $"{{\r\n  let {objectsTableVar} = {MODEL_VARIABLE_NAME}.OcelObjects;\r\n  let {normalizedObjectsVar} = {objectsTableVar}.SqlDataFrame;\r\n  let {objectToObjectTableVar} = {MODEL_VARIABLE_NAME}.OcelObjectToObject;\r\n  let {currentObjectToObjectVar};\r\n  if (IsNullTop({objectToObjectTableVar})) {{\r\n\t{currentObjectToObjectVar} = {objectsTableVar}.DataSourceConnection.ToSqlDataFrame(ToDataFrame([], {objectToObjectColumns}));\r\n  }}\r\n  else {{\r\n\t{currentObjectToObjectVar} = {objectToObjectTableVar}.SqlDataFrame;\r\n  }}\r\n  {currentObjectToObjectVar} = {currentObjectToObjectVar}\r\n\t.Join({normalizedObjectsVar}.Select([\"{sourceObjectIdColumn}\": \"{objectIdColumn}\", \"{sourceObjectTypeColumn}\": \"{objectTypeColumn}\"]), [\"{sourceIdColumn}\": \"{sourceObjectIdColumn}\"], \"inner\")\r\n\t.Join({normalizedObjectsVar}.Select([\"{targetObjectIdColumn}\": \"{objectIdColumn}\", \"{targetObjectTypeColumn}\": \"{objectTypeColumn}\"]), [\"{targetIdColumn}\": \"{targetObjectIdColumn}\"], \"inner\")\r\n\t.Select([\"{sourceIdColumn}\", \"{sourceTypeColumn}\": \"{sourceObjectTypeColumn}\", \"{targetIdColumn}\", \"{targetTypeColumn}\": \"{targetObjectTypeColumn}\", \"{relatedQualifierColumn}\"])\r\n\t.SelectDistinct([\"{sourceIdColumn}\", \"{sourceTypeColumn}\", \"{targetIdColumn}\", \"{targetTypeColumn}\", \"{relatedQualifierColumn}\"]);\r\n  let {currentCaseVar} = {rootCaseRows}.Select([\"{rootCaseJoinColumn}\": \"{rootCaseIdColumn}\", \"{currentObjectIdColumn}\": \"{rootCaseIdColumn}\"]).SelectDistinct([\"{rootCaseJoinColumn}\", \"{currentObjectIdColumn}\"]);";

        for (var pathIndex = 0; pathIndex < descriptor.Path.Count; pathIndex++)
        {
            var pathStep = descriptor.Path[pathIndex];
            var isFinalObjectType = pathIndex == descriptor.Path.Count - 1;
            var outgoingRelations = GetUniqueIdentifier("dfRelatedOutgoingRows", true);
            var incomingRelations = GetUniqueIdentifier("dfRelatedIncomingRows", true);
            var orientedRelations = GetUniqueIdentifier("dfRelatedOrientedRows", true);
            var nextCurrentCases = GetUniqueIdentifier("dfRelatedNextRows", true);
            // A null qualifier list adds no restriction; otherwise only relations with one of the
            // listed qualifiers pass.
            var qualifierAllowList = pathStep.Qualifiers != null
                ? $".IncludeOnlyValues(\"{relatedQualifierColumn}\", {GenerateExpressionLanguageArray(pathStep.Qualifiers, true, false, false)})"
                : "";
            // Restricts the relation source to the previous step's type; for the first step that
            // is the case object type, and when it is blank the source type is left unrestricted.
            var sourceType = string.IsNullOrWhiteSpace(lastObjectType) ? "" : $".IncludeOnlyValues(\"{sourceTypeColumn}\", {GenerateExpressionLanguageArray(new[] { lastObjectType }, true, false, false)})";
            var targetType = $".IncludeOnlyValues(\"{targetTypeColumn}\", {GenerateExpressionLanguageArray(new[] { pathStep.ObjectType }, true, false, false)})";
            var sharedFilters = sourceType + targetType + qualifierAllowList;
            // Incoming relations swap source and target columns before the shared filters run, so
            // after the swap the source side is always the current object and the same filters and
            // join serve both directions.
            var incomingOrientedRelations = pathStep.Direction == RelatedObjectsDirection.Incoming || pathStep.Direction == RelatedObjectsDirection.Combined
                ? $@"let {incomingRelations} = {currentObjectToObjectVar}.Select([""{sourceIdColumn}"": ""{targetIdColumn}"", ""{sourceTypeColumn}"": ""{targetTypeColumn}"", ""{targetIdColumn}"": ""{sourceIdColumn}"", ""{targetTypeColumn}"": ""{sourceTypeColumn}"", ""{relatedQualifierColumn}""] ){sharedFilters};".TrimEnd()
                : "";
            // Combined unions both orientations and removes duplicates; Outgoing, and any value
            // other than Incoming or Combined, uses the outgoing rows.
            var orientedRelationsSource = pathStep.Direction switch
            {
                RelatedObjectsDirection.Combined => $"{outgoingRelations}.Append([{incomingRelations}]).SelectDistinct([\"{sourceIdColumn}\", \"{sourceTypeColumn}\", \"{targetIdColumn}\", \"{targetTypeColumn}\", \"{relatedQualifierColumn}\"])",
                RelatedObjectsDirection.Incoming => incomingRelations,
                _ => outgoingRelations
            };
            var incomingStep = string.IsNullOrEmpty(incomingOrientedRelations) ? "" : incomingOrientedRelations + NewLine;
            // Intermediate steps keep only distinct root and object pairs. The final step also
            // keeps type and qualifier and groups them, so an object reached through several
            // relations appears once with any one of their qualifiers. Example: relations O1 to I1
            // and O1 to I2, then P1 to I1 and P1 to I2 walked Incoming, give two O1 and P1 rows
            // that group into one.
            var nextCasesSource = isFinalObjectType
                ? $@".Join({orientedRelations}, [{GenerateColumnJoinExpression(currentObjectIdColumn, sourceIdColumn, true)}], ""inner"")
.Select([""{rootCaseJoinColumn}"", ""{currentObjectIdColumn}"": ""{targetIdColumn}"", ""{objectTypeColumn}"": ""{targetTypeColumn}"", ""{relatedQualifierJoinColumn}"": ""{relatedQualifierColumn}""])
.GroupBy([""{rootCaseJoinColumn}"", ""{currentObjectIdColumn}"", ""{objectTypeColumn}""]).Aggregate([""{relatedQualifierJoinColumn}""], [""Any""])"
                : $@".Join({orientedRelations}, [{GenerateColumnJoinExpression(currentObjectIdColumn, sourceIdColumn, true)}], ""inner"")
.Select([""{rootCaseJoinColumn}"", ""{currentObjectIdColumn}"": ""{targetIdColumn}""])
.SelectDistinct([""{rootCaseJoinColumn}"", ""{currentObjectIdColumn}""])";
            headerParts.Add(
$@"  let {outgoingRelations} = {currentObjectToObjectVar}{sharedFilters};
{incomingStep}  let {orientedRelations} = {orientedRelationsSource};
  let {nextCurrentCases} = {currentCaseVar}{nextCasesSource};");
            // The next step starts from this step's output and filters its source type by this
            // step's target type.
            currentCaseVar = nextCurrentCases;
            lastObjectType = pathStep.ObjectType;
        }

        var objectFilterStep = "";
        // Object filter rules are serialized to JSON and escaped to sit inside a string literal.
        // An inner join against the cached filtered objects table then drops reached objects that
        // fail the rules, and the helper id column is removed afterwards.
        if (relatedObjectFilterRules.Count > 0)
        {
            var filteredObjectIdColumn = Encode(GetUniqueIdentifier("RelatedFilteredObjectId"));
            var rulesVar = "relatedObjectFilterRules";
            var filteredVar = "dfRelatedFilteredObjects";
            var serializedRules = Selvano.Utils.Functions.JsonStringEncode(JsonConvert.SerializeObject(relatedObjectFilterRules), '"');
            objectFilterStep = $@"  let {rulesVar} = ParseJson(""{serializedRules}"");
  let {filteredVar} = {MODEL_VARIABLE_NAME}.CacheTableSqlDataFrame(#{{ ""Perspective"": #{{}}, ""OcelItems"": {rulesVar}, ""CacheTableType"": ""Objects"" }});
  {currentCaseVar} = {currentCaseVar}
	.Join({filteredVar}.Select([""{filteredObjectIdColumn}"": ""{objectIdColumn}""]), [""{currentObjectIdColumn}"": ""{filteredObjectIdColumn}""], ""inner"")
	.RemoveColumns([""{filteredObjectIdColumn}""]);";
        }

        var attributesStep = "";
        // Attribute columns come from the final object type's case data. The left outer join keeps
        // reached objects that have no attribute row, leaving their attributes empty.
        if (relatedObjectAttributes.Count > 0)
        {
            var attributesObjectIdColumn = Encode(GetUniqueIdentifier("RelatedObjectDataId"));
            var attributesTypeArray = GenerateExpressionLanguageArray(new[] { descriptor.Path[descriptor.Path.Count - 1].ObjectType }, false, false, false);
            var attributesCaseColumns = string.Join(", ", new[] { $"\"{attributesObjectIdColumn}\": \"{objectIdColumn}\"" }
                .Concat(relatedObjectAttributes.Select(attribute => $"\"{Encode(attribute)}\"")));
            var attributesVar = "dfRelatedObjectData";
            attributesStep = $@"  let {attributesVar} = _system.Ocpm.GetObjectTypeAsCaseData({MODEL_VARIABLE_NAME}, {attributesTypeArray}).Select([{attributesCaseColumns}]);
  {currentCaseVar} = {currentCaseVar}.Join({attributesVar}, [{GenerateColumnJoinExpression(currentObjectIdColumn, attributesObjectIdColumn, true)}], ""leftouter"");";
        }

        // The current object id is written both as the related case id and as OcelObjectId,
        // matching the column mappings the caller sets up for the child's cases.
        var finalColumns = new List<string>()
        {
            "\"" + rootCaseJoinColumn + "\"",
            "\"" + relatedCaseJoinColumn + "\": \"" + currentObjectIdColumn + "\"",
            "\"" + objectIdColumn + "\": \"" + currentObjectIdColumn + "\"",
            "\"" + objectTypeColumn + "\"",
            "\"" + Encode(qualifierColumn) + "\""
        }.Concat(relatedObjectAttributes.Select(attribute => "\"" + Encode(attribute) + "\"")).ToList();
        
        // Pieces are concatenated in a fixed order: base relations and start rows, the path steps,
        // then object filtering and attributes. Each later piece reads the variable named by
        // currentCaseVar that the earlier pieces leave behind.
        var sourceExpression = $"{source}{string.Concat(headerParts)}{objectFilterStep}{attributesStep}{DEFAULT_SINGLE_INDENT_STR}{currentCaseVar}.Select([{String.Join(", ", finalColumns)}]);\r\n}}";
        return sourceExpression;
    }
}
