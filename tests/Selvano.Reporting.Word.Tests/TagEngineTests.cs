/*
 * One engine is wired to a data server over an in-memory object store, through a server-side data
 * provider and an adaptor. Each test parses tag strings with TagParser and executes them in
 * sequence on that engine. Loop scopes and parameters therefore carry from one tag to the next,
 * and the tests inspect them afterwards. xUnit builds a new instance for every test, so each test
 * starts with an empty scope stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Ninject.Core.Logging;
using Selvano.DataServer;
using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Xunit;

namespace Selvano.Reporting.Word.Tests
{
    /// <summary>
    /// Tags parsed from their definitions and run by the tag execution engine against the stand-in
    /// data server, through the server-side data provider the report generator uses.
    /// </summary>
    public class TagEngineTests
    {
        /// <summary>
        /// After a run, its CurrentScope and Parameters hold the state that the executed tags left
        /// behind.
        /// </summary>
        private readonly TagExecutionEngine engine;

        public TagEngineTests()
        {
            var store = new ObjectStore();
            store.Users["reporter"] = "secret";
            // "PG" lists its models as "PG.1,PG.2". Each model has a Name and a value stored under
            // the exact measure key that a Value tag with Series=Actual and PeriodId=SC.1.5 reads,
            // which yields 42 and 17.
            store.Add("PG").Set("Models", "PG.1,PG.2");
            store.Add("PG.1").Set("Name", "Order to cash").Set("measure.ValueWithoutSymbol(Series=\"Actual\", Period=\"SC.1.5\")", "42");
            store.Add("PG.2").Set("Name", "Purchase to pay").Set("measure.ValueWithoutSymbol(Series=\"Actual\", Period=\"SC.1.5\")", "17");

            var server = new DataServer.DataServer(store);
            // The session id comes from signing in with the user registered in the store above.
            var session = new SessionConfiguration { SessionId = server.Authenticate("reporter", "secret") };
            var cache = new WebServiceResultCache(CacheFactory.GetCacheManager());
            var provider = new SelvanoWebServiceServerSideDataProvider(cache, new NullLogger(typeof(SelvanoWebServiceServerSideDataProvider)), server, session);
            // The provider uses the server, session and cache directly, and the adaptor puts it
            // behind the interface the engine calls.
            engine = new TagExecutionEngine(new SelvanoServerSideDataProviderAdaptor(provider, server, new NullLogger(typeof(SelvanoServerSideDataProviderAdaptor))));
        }

        private List<ITagResult> Run(params string[] definitions)
        {
            // Parses and executes each definition in the given order and returns one result per
            // definition. Order matters because ForEach and Parameter tags change state that later
            // tags read.
            return definitions.Select(definition => engine.ExecuteTag(TagParser.ParseTagString(definition))).ToList();
        }

        [Fact]
        public void ParserReadsTypeAndOptions()
        {
            // Text before the prefixed type name is ignored, and "\;" keeps a semicolon inside a
            // value instead of ending the option. Options can appear in any order.
            var tag = TagParser.ParseTagString("Text SELVANOForEach; Query=@a = [PG].Models\\; @a; VariableName=m; LoopType=customquery;");

            Assert.Equal(TagType.ForEach, tag.TagType);
            Assert.Equal("@a = [PG].Models; @a", tag.GetParameterValue(TagDefinitionOptionType.Query));
            Assert.Equal("m", tag.GetParameterValue(TagDefinitionOptionType.VariableName));
        }

        [Fact]
        public void MalformedTagsAreRejected()
        {
            // An unknown type name and a known name without the prefix both parse to null. A
            // repeated option that differs only in case throws, so option names are compared
            // without regard to case.
            Assert.Null(TagParser.ParseTagString("SELVANOChart; FullId=PG.1;"));
            Assert.Null(TagParser.ParseTagString("Property; FullId=PG.1;"));
            Assert.Throws<ArgumentException>(() => TagParser.ParseTagString("SELVANOProperty; FullId=PG.1; fullid=PG.2;"));
        }

        [Fact]
        public void ForEachRepeatsItsBodyForEveryObjectAndClosesItsScope()
        {
            // The engine does not replay tags, so the caller sends the body once per object.
            // ForEach opens a scope bound to PG.1, whose body gives "Order to cash" and "42". The
            // first end tag returns NextIteration and moves to PG.2, whose body gives "Purchase to
            // pay" and "17". The second end tag closes the scope.
            var results = Run(
                "SELVANOForEach; Query=[PG].Models; VariableName=model;",
                "SELVANOProperty; FullId={model}; PropertyName=Name;",
                "SELVANOValue; FullId={model}; Series=Actual; PeriodId=SC.1.5;",
                "SELVANOForEachEnd;",
                "SELVANOProperty; FullId={model}; PropertyName=Name;",
                "SELVANOValue; FullId={model}; Series=Actual; PeriodId=SC.1.5;",
                "SELVANOForEachEnd;");

            Assert.Equal(
                new[] { TagExecutionResult.ScopeOpen, TagExecutionResult.Value, TagExecutionResult.Value, TagExecutionResult.NextIteration,
                        TagExecutionResult.Value, TagExecutionResult.Value, TagExecutionResult.ScopeClose },
                results.Select(r => r.ExecutionResult).ToArray());
            Assert.Equal(new[] { "Order to cash", "42", "Purchase to pay", "17" },
                         results.Where(r => r.ExecutionResult == TagExecutionResult.Value).Select(r => r.ResultText));
            // Once the loop closes, the current scope is the root again, which has no parent.
            Assert.Null(engine.CurrentScope.Parent);
        }

        [Fact]
        public void ParametersFeedLaterTags()
        {
            // The Parameter tag keeps its list in the given order, so the loop over {models}
            // visits PG.2 before PG.1, whatever order the store holds them in.
            var results = Run(
                "SELVANOParameter; ParameterName=models; SelectedParametersList=PG.2,PG.1;",
                "SELVANOForEach; Query={models}; VariableName=m;",
                "SELVANOProperty; FullId={m}; PropertyName=Name;",
                "SELVANOForEachEnd;",
                "SELVANOProperty; FullId={m}; PropertyName=Name;",
                "SELVANOForEachEnd;");

            Assert.Equal(new[] { "PG.2", "PG.1" }, engine.Parameters.Single(p => p.Name == "models").ParameterValues);
            Assert.Equal(new[] { "Purchase to pay", "Order to cash" },
                         results.Where(r => r.ExecutionResult == TagExecutionResult.Value).Select(r => r.ResultText));
            Assert.Equal(TagExecutionResult.ScopeClose, results.Last().ExecutionResult);
        }

        [Fact]
        public void LoopsWithoutObjectsOrOpenerDoNotOpenScopes()
        {
            // PG.1 has no Models, so the first loop gives EmptyResult and opens no scope. The loop
            // without a query fails, and the end tag fails because no scope is open.
            var results = Run(
                "SELVANOForEach; Query=[PG.1].Models; VariableName=m;",
                "SELVANOForEach; VariableName=m;",
                "SELVANOForEachEnd;");

            Assert.Equal(new[] { TagExecutionResult.EmptyResult, TagExecutionResult.Failed, TagExecutionResult.Failed },
                         results.Select(r => r.ExecutionResult).ToArray());
            Assert.Null(engine.CurrentScope.Parent);
        }
    }
}
