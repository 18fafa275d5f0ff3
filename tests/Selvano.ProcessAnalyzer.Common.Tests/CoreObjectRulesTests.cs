/*
 * Exercises rules the core objects keep on their own, with no database or service behind them.
 * Each test builds models, projects, users, scripts, views, transitions and filter rule types
 * straight from constructor arguments, JSON or XML. It then asserts what their properties and
 * static helpers derive. The facts share no state: each builds its own objects. Several tests
 * write an object out and read it back (join tokens, script export, view XML) to show that the two
 * directions agree.
 */
using System.IO;
using System.Xml;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Xunit;

namespace Selvano.ProcessAnalyzer.Common.Tests;

/// <summary>
/// The configuration JSON, passed as the constructor's last argument, decides which data source a
/// model reports and whether IsOcelModel and HasInModelPermissions hold. The flags argument decides
/// IsDeleted.
/// </summary>
public class ModelConfigurationTests
{
    [Fact]
    public void DataSourceConfigurationIsReadFromTheModelJson()
    {
        // Only the Events part of DataSource is given, so Cases stays null. Events come from a
        // data table named ev, which is why UsesPaDatabaseAsDataSource is false.
        var model = new Model(1, 2, "m", "", 0, @"{ ""DataSource"": { ""Events"": { ""DataSourceType"": ""DataTable"", ""DataTableName"": ""ev"", ""Columns"": { ""CaseId"": ""Case"" } }, ""EventLogSampleSize"": 10 } }");

        Assert.True(model.IsDataSourceDefined);
        Assert.False(model.UsesPaDatabaseAsDataSource);
        Assert.Equal(Model.DataSourceTypes.DataTable, model.Configuration.DataSource.Events.DataSourceType);
        Assert.Equal("ev", model.Configuration.DataSource.Events.DataTableName);
        Assert.Equal(10, model.Configuration.DataSource.EventLogSampleSize);
        Assert.Null(model.Configuration.DataSource.Cases);
        // GetConfigurationColumnName looks the role up in the Columns map; CaseId is mapped to
        // Case, so the configured name comes back.
        Assert.Equal("Case", Model.GetConfigurationColumnName(DataSourceColumnNames.CaseId, model.Configuration.DataSource.Events.Columns));
        // A role the columns do not name uses the role name as the column name.
        Assert.Equal("Timestamp", Model.GetConfigurationColumnName(DataSourceColumnNames.Timestamp, model.Configuration.DataSource.Events.Columns));
    }

    [Fact]
    public void BlankConfigurationMeansThePaDatabase()
    {
        // A configuration of only whitespace counts as none: Configuration stays null and the
        // model falls back to UsesPaDatabaseAsDataSource, with neither OCEL nor in-model
        // permissions.
        var model = new Model(1, 2, "m", "", 0, "  ");

        Assert.Null(model.Configuration);
        Assert.True(model.UsesPaDatabaseAsDataSource);
        Assert.False(model.IsOcelModel);
        Assert.False(model.HasInModelPermissions);
    }

    [Fact]
    public void InvalidConfigurationIsRefusedAndTheOldOneStays()
    {
        // The model starts with an OcelDataSource section, so IsOcelModel is true before the
        // failing update.
        var model = new Model(1, 2, "m", "", 0, @"{ ""OcelDataSource"": { ""Events"": ""e"" } }");

        // Malformed JSON throws, and the next assert shows that the earlier configuration was not
        // replaced.
        Assert.ThrowsAny<Exception>(() => model.ValidateAndSetConfigurationJson("{ not json"));
        Assert.True(model.IsOcelModel);

        // A valid text replaces the whole configuration: the OcelDataSource section goes with it,
        // and the Permissions section now turns on HasInModelPermissions.
        model.ValidateAndSetConfigurationJson(@"{ ""Permissions"": { ""Case"": ""true"" } }");
        Assert.False(model.IsOcelModel);
        Assert.True(model.HasInModelPermissions);
    }

    [Fact]
    public void DeletedFlagMarksModelsAndProjects()
    {
        // IsDeleted tests only the FLAG_DELETED bit. With another bit (4) set beside it the model
        // is still deleted, and 4 alone is not.
        Assert.True(new Model(1, 2, "m", "", Model.FLAG_DELETED | 4, null).IsDeleted);
        Assert.False(new Model(1, 2, "m", "", 4, null).IsDeleted);
        Assert.True(new Project(3, null, "p", "", null, null, null, null, null, null, Project.FLAG_DELETED, null).IsDeleted);
    }
}

public class UserTests
{
    [Fact]
    public void InactiveFlagKeepsTheGroupFlag()
    {
        // isGroup: 1 sets the group flag. IsActive lives in the same flags, so toggling it either
        // way must leave IsGroup as it was.
        var group = new User(5, "admins", "Admins", null, null, isGroup: 1);

        group.IsActive = false;
        Assert.True(group.IsGroup);
        Assert.False(group.IsActive);

        group.IsActive = true;
        Assert.True(group.IsGroup);
        Assert.True(group.IsActive);
    }

    [Fact]
    public void GroupAdministratorsAreFoundByRole()
    {
        var group = new User(5, "admins", null, null, null, isGroup: 1);
        // GroupMembers maps a member's user id to its role, stored as an int.
        group.GroupMembers.Add(7, (int)User.GroupRole.Administrator);
        group.GroupMembers.Add(8, (int)User.GroupRole.Member);

        // GetUsersWithRole filters by role, so only 7 is an administrator; GetAllUsers returns
        // both ids, compared in the order added.
        Assert.Equal(new[] { 7 }, group.GroupMembers.GetUsersWithRole(User.GroupRole.Administrator));
        Assert.Equal(new[] { 7, 8 }, group.GroupMembers.GetAllUsers());
        // Adding an id that is already a member throws even with a different role, so Add cannot
        // change a member's role.
        Assert.Throws<ArgumentException>(() => group.GroupMembers.Add(7, (int)User.GroupRole.Member));
    }

    [Fact]
    public void JoinTokensRoundTripThroughTheirColumnText()
    {
        // JoinTokensString is the text form of JoinTokens; setting it on another user rebuilds an
        // equal map.
        var user = new User(1, "u", null, null, null) { JoinTokens = new Dictionary<int, string> { { 0, "abc" }, { 1, "def" } } };
        var copy = new User(2, "v", null, null, null) { JoinTokensString = user.JoinTokensString };

        Assert.Equal(user.JoinTokens, copy.JoinTokens);
        // A user without join tokens gives null text rather than an empty string.
        Assert.Null(new User(3, "w", null, null, null).JoinTokensString);
    }
}

public class ScriptFlagTests
{
    [Fact]
    public void McpPrimitiveTypeIsKeptInTheFlagsWithoutTouchingOtherBits()
    {
        // The extra 0x100 bit lets the asserts check that only the MCP type bits change.
        var flags = (Script.FlagsType)0x100 | Script.FlagsType.McpTool;

        Assert.Equal(Script.McpPrimitiveTypeType.Tool, Script.McpPrimitiveTypeFromFlags(flags));

        // Setting Prompt replaces Tool rather than adding to it: the result is 0x100 with
        // McpPrompt and no McpTool bit left.
        flags = Script.SetMcpPrimitiveTypeToFlags(flags, Script.McpPrimitiveTypeType.Prompt);
        Assert.Equal(Script.McpPrimitiveTypeType.Prompt, Script.McpPrimitiveTypeFromFlags(flags));
        Assert.Equal((Script.FlagsType)0x100 | Script.FlagsType.McpPrompt, flags);

        // null clears the MCP type, leaving exactly 0x100, and reading it back gives null.
        flags = Script.SetMcpPrimitiveTypeToFlags(flags, null);
        Assert.Null(Script.McpPrimitiveTypeFromFlags(flags));
        Assert.Equal((Script.FlagsType)0x100, flags);
    }

    [Fact]
    public void McpNameEndsWithTheScriptIdThatTheServerReadsBack()
    {
        // Example: title Get Users (all) with id 123 gives get_users_all-123. The words are
        // lower-cased and joined by underscores, the parentheses are dropped, and a hyphen and the
        // id are appended.
        var script = new Script("") { Id = 123, Title = "Get Users (all)" };

        Assert.Equal("get_users_all-123", script.McpPrimitiveName);
        // A blank title falls back to script. A negative id keeps its minus sign after the
        // separating hyphen, hence the doubled hyphen.
        Assert.Equal("script--4", new Script("") { Id = -4, Title = "  " }.McpPrimitiveName);
    }

    [Fact]
    public void ScriptConfigurationPartsMustBeObjects()
    {
        // Each configuration part must be a JSON object: an McpTool object passes, while an
        // InputSchema array fails IsValid.
        Assert.True(Script.ScriptConfiguration.Parse(@"{ ""McpTool"": { ""description"": ""d"" } }").IsValid());
        Assert.False(Script.ScriptConfiguration.Parse(@"{ ""InputSchema"": [1, 2] }").IsValid());
    }

    [Fact]
    public void ExportedScriptsAreReadBackIntoTheGivenProject()
    {
        // Language, the MCP resource flag and a required parameter are set so that each can be
        // checked after the round trip.
        var script = new Script("select 1") { Id = 4, ProjectId = 1, Title = "t", Language = Script.ScriptLanguage.Expression, IntFlags = (int)Script.FlagsType.McpResource };
        script.InputParameters.Add(new Script.InputParameter { Name = "x", IntFlags = Script.InputParameter.FLAG_REQUIRED });

        // The output of Export goes straight into CreateFromExport. Its ProjectId parameter of 9
        // replaces the exported project 1, as the first assert shows.
        var copy = Script.CreateFromExport(Script.Export(null, new[] { script }), new Dictionary<string, string> { { "ProjectId", "9" } }).Single();

        Assert.Equal(9, copy.ProjectId);
        Assert.Equal("select 1", copy.ScriptText);
        Assert.Equal(Script.ScriptLanguage.Expression, copy.Language);
        Assert.True(copy.CanBeUsedAsMcpResource);
        Assert.True(copy.InputParameters.Single().IsRequired);
    }
}

public class ViewAndFilterRuleTests
{
    [Fact]
    public void IdTypeTravelsInTheParameters()
    {
        // SetIdTypeToParameters returns a parameter dictionary, and GetIdTypeFromParameters reads
        // the id type back from it.
        var parameters = GenericModel.SetIdTypeToParameters(GenericModel.IdType.Filter);

        Assert.Equal(GenericModel.IdType.Filter, GenericModel.GetIdTypeFromParameters(parameters));
        // With no IdType entry, or one that does not parse, the id type falls back to Model.
        Assert.Equal(GenericModel.IdType.Model, GenericModel.GetIdTypeFromParameters(new Dictionary<string, string>()));
        Assert.Equal(GenericModel.IdType.Model, GenericModel.GetIdTypeFromParameters(new Dictionary<string, string> { { "IdType", "nonsense" } }));
    }

    [Fact]
    public void RuleTypeNamesMatchTheExpressionTypes()
    {
        // The asserts compare the underlying ints, so each FilterRule expression type is tied to
        // its FilterRuleExpressionType or ObjectTypeEnum counterpart by value, not by name.
        Assert.Equal((int)FilterRule.ExpressionType.Negate, (int)FilterRuleExpressionType.NegationExpression);
        Assert.Equal((int)FilterRule.ExpressionType.IncludeCases, (int)FilterRuleExpressionType.IncludeCasesExpression);
        Assert.Equal((int)FilterRule.ExpressionType.Union, (int)ObjectTypeEnum.UnionExpression);
        Assert.Equal((int)FilterRule.ExpressionType.ExcludeEventAttributes, (int)ObjectTypeEnum.ExcludeEventAttributesExpression);
    }

    [Fact]
    public void VariationPathsAreBuiltAndReadBack()
    {
        // With both flags true the path gets a # marker at each end. Each id is wrapped in dots,
        // so neighbouring ids are separated by two dots.
        var path = VariationCore.BuildPathString(new long[] { 3, 5, 7 }, true, true);

        Assert.Equal("#.3..5..7.#", path);
        // VariationPathStringToArray strips the markers, and GetActivitiesFromPath also accepts a
        // path without them.
        Assert.Equal(new long[] { 3, 5, 7 }, VariationCore.VariationPathStringToArray(path));
        Assert.Equal(new long[] { 3, 5, 7 }, VariationCore.GetActivitiesFromPath("3..5..7"));
        // Hiding id 5 removes its .5. segment and leaves 3 and 7 next to each other.
        Assert.Equal("#.3..7.#", VariationCore.ApplyHiddenIdsToPathString(path, new long[] { 5 }));
        // A path holding only the two markers yields no activities.
        Assert.Empty(VariationCore.GetActivitiesFromPath("#..#"));
    }

    [Fact]
    public void StartAndEndFlowsShareTheKeyOfTheirZeroId()
    {
        // A null id gives the same key as id 0 at either end. Swapping the two ids gives a
        // different key, so order matters.
        Assert.Equal(Flow.GetKey(0, 5), Flow.GetKey(null, 5));
        Assert.Equal(Flow.GetKey(5, 0), Flow.GetKey(5, null));
        Assert.NotEqual(Flow.GetKey(5, 6), Flow.GetKey(6, 5));
    }

    [Fact]
    public void ViewWrittenToXmlIsReadBackAndLeavesTheReaderOnItsEnd()
    {
        var view = new View(12, 3, "late cases") { Description = "d", PublishMode = PublishMode.Private, CaseSampleSize = 100, CreatedByUserId = 7, LastModifiedByUserId = 8 };
        var text = new StringWriter();
        // Two views go under one views element, so the second is found as a sibling only if
        // reading the first stops on its end.
        using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            writer.WriteStartElement("views");
            view.ExportToXml(writer);
            new View(13, 3, "second").ExportToXml(writer);
            writer.WriteEndElement();
        }

        using var reader = new XmlTextReader(new StringReader(text.ToString()));
        reader.ReadToFollowing("view");
        // The view was written with project 3 but is read back into project 1, which the later
        // assert on ProjectId checks.
        var first = View.CreateFromXml(null, reader, 1, 3, false);
        // ReadToNextSibling finds the second view only if CreateFromXml left the reader on the
        // first view's end element.
        Assert.True(reader.ReadToNextSibling("view"));
        var second = View.CreateFromXml(null, reader, 1, 3, false);

        Assert.Equal(12, first.Id);
        Assert.Equal("late cases", first.Name);
        Assert.Equal(100, first.CaseSampleSize);
        Assert.Equal(7, first.CreatedByUserId);
        Assert.Equal(1, first.ProjectId);
        Assert.Equal("second", second.Name);
    }

    [Fact]
    public void TransitionProbabilitiesComeFromTheNeighbourCounts()
    {
        // SuccessorProbability is TotalCount over ToTotalCount (5 / 10 = 0.5).
        // PredecessorProbability is TotalCount over FromTotalCount (5 / 20 = 0.25).
        var transition = new Transition { TotalCount = 5, ToTotalCount = 10, FromTotalCount = 20 };

        Assert.Equal(0.5, transition.SuccessorProbability);
        Assert.Equal(0.25, transition.PredecessorProbability);
        // With ToTotalCount left at zero the probability is 0 instead of a division by zero.
        Assert.Equal(0, new Transition { TotalCount = 5 }.SuccessorProbability);
    }
}

public class AnalysisRulesTests
{
    [Fact]
    public void KpiAnalysesAreBoundToAModelOnlyWhenTheyNameOne()
    {
        // A KPI analysis with no ModelId is not bound to a model, yet isKpi still reports it as a
        // KPI.
        Assert.False(Analysis.Utils.IsAnalysisBoundToModel(AnalysisType.KPI, new Dictionary<string, string>(), out var isKpi));
        Assert.True(isKpi);
        Assert.True(Analysis.Utils.IsAnalysisBoundToModel(AnalysisType.KPI, new Dictionary<string, string> { { "ModelId", "4" } }, out _));
        // Other analysis types are not bound even when a ModelId is given, and isKpi is false for
        // them.
        Assert.False(Analysis.Utils.IsAnalysisBoundToModel(AnalysisType.ModelReport, new Dictionary<string, string> { { "ModelId", "4" } }, out isKpi));
        Assert.False(isKpi);
    }

    [Fact]
    public void ActivityCountColumnsNameTheirEventType()
    {
        // The id is parsed from the digits after the CAS_ACTIVITY_COUNT_ prefix. Other case
        // columns, or a different prefix with a non-numeric end, are refused.
        Assert.True(ActivityCount.TryGetActivityIdFromFieldName("CAS_ACTIVITY_COUNT_17", out var id));
        Assert.Equal(17, id);
        Assert.False(ActivityCount.TryGetActivityIdFromFieldName("CAS_NAME", out _));
        Assert.False(ActivityCount.TryGetActivityIdFromFieldName("VAR_ACTIVITY_COUNT_X", out _));
    }
}
