/*
 * Checks that the text ExpressionBuilder generates compiles in the expression language and
 * contains what the analysis configuration asked for. Build makes a model whose events and cases
 * come from data tables, sets it as the Root of a ModelCalculationContext and creates the builder
 * from it. GenerateParsed turns the builder into text and compiles it before the tests search that
 * text with strings and regular expressions. The static constructor registers the
 * product-independent context types before any test runs.
 */
using System.Text.RegularExpressions;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Xunit;

namespace Selvano.ProcessAnalyzer.Common.Tests
{
    /// <summary>
    /// The expression text the model's expression builder generates for filtered and aggregated
    /// queries must be accepted by the expression language's parser and apply what was asked.
    /// </summary>
    [Collection("Calc")]
    public class ExpressionBuilderTests
    {
        /// <summary>
        /// Runs once before the class's first test, so the context types are registered before
        /// GenerateParsed compiles anything.
        /// </summary>
        static ExpressionBuilderTests() => Selvano.Utils.Calc.Context.BaseContext.RegisterProductIndependentContextTypes();

        private static ExpressionBuilder Build(AnalysisConfiguration configuration)
        {
            // The columns mapped here (Case, Activity and Time for events; Case and Region for
            // cases) are the names the asserts later expect in the generated text.
            var model = new Model(7, 1, "m", "", 0, "{\"DataSource\":{\"Events\":{\"DataSourceType\":\"DataTable\",\"Columns\":{\"CaseId\":\"Case\",\"EventType\":\"Activity\",\"TimeStamp\":\"Time\"}},\"Cases\":{\"DataSourceType\":\"DataTable\",\"Columns\":{\"CaseId\":\"Case\",\"Region\":\"Region\"}}}}");
            return ExpressionBuilder.Create(new ModelCalculationContext(null) { Root = model }, configuration, null, null, null, false, true);
        }

        private static string GenerateParsed(AnalysisConfiguration configuration)
        {
            var text = Build(configuration).ToExpressionString(false, true);
            // A non-null result from Compile is the check that the generated text parses.
            Assert.NotNull(Expression.Compile(text));
            return text;
        }

        [Fact]
        public void FilteredEventsAreReadThroughEveryFilterOfTheSelection()
        {
            // The filter keeps cases that have an Approve event and the North region, then drops
            // Reject events from them.
            var text = GenerateParsed(new AnalysisConfiguration
            {
                Root = "Events",
                Filter = SelectionConfiguration.Parse("{\"Items\":[{\"Type\":\"IncludeCases\",\"Items\":[{\"Type\":\"EventType\",\"Values\":[\"Approve\"]},{\"Type\":\"CaseAttributeValue\",\"Attribute\":\"Region\",\"Values\":[\"North\"]}]},{\"Type\":\"ExcludeEventTypes\",\"Items\":[{\"Type\":\"EventType\",\"Values\":[\"Reject\"]}]}]}"),
                Values = new List<Value> { new Value { Name = "Step", SourceColumn = "Activity" } }
            });

            Assert.Contains("ExcludeValues(\"Activity\", [\"Reject\"])", text);
            Assert.Contains("IncludeOnlyValues(\"Activity\", [\"Approve\"])", text);
            Assert.Contains("IncludeOnlyValues(\"Region\", [\"North\"])", text);
            // The rows selected are those of the last filtered frame, so each filter applies.
            var lastFiltered = Regex.Matches(text, @"let (dfFiltered_\w+)=").Last().Groups[1].Value;
            // The value Step is read from the Activity column, which gives the name-to-column pair
            // at the end of the text.
            Assert.EndsWith(lastFiltered + ".Select([\"Step\":\"Activity\"])", text);
        }

        [Fact]
        public void CaseValueAggregatedFromEventsIsCountedPerCaseAndGroupedByTheDimension()
        {
            // The value sums a per-case event count, and the rows are grouped by Region.
            var text = GenerateParsed(new AnalysisConfiguration
            {
                Root = "Cases",
                Dimensions = new List<Dimension> { new Dimension { Name = "Region", SourceColumn = "Region" } },
                Values = new List<Value> { new Value { Name = "Events", AggregationFunction = "Sum", Expression = "AggregateFrom(\"Events\", \"Count\")" } }
            });

            // First the events are grouped by Case and counted into a column named Events_
            // followed by digits.
            Assert.Matches(@"dfLevelEvents\.GroupBy\(\[""Case""\]\)\.Aggregate\(\[""Events_\d+""\], \[""Count""\]\)", text);
            // Then the case rows are grouped by Region and the Events value is summed, and the
            // text ends by selecting only Region and Events.
            Assert.Matches(@"\.GroupBy\(\[""Region""\]\)\.Aggregate\(\[[^\]]*""Events""\], \[[^\]]*""Sum""\]\)\.Select\(\[""Region"",""Events""\]\)$", text);
        }

        [Fact]
        public void SelectionOperationTheBuilderCannotApplyIsRefused()
        {
            // The builder cannot apply Union, so the exception comes from Build itself, before any
            // text is generated.
            var ex = Assert.Throws<CalculationException>(() => Build(new AnalysisConfiguration
            {
                Root = "Events",
                Filter = SelectionConfiguration.Parse("{\"Items\":[{\"Type\":\"Union\",\"Items\":[]}]}")
            }));
            // The exception code marks the feature as not implemented, and the message names the
            // operation.
            Assert.Equal(ExceptionCodes.NotImplementedFeature, ex.ExceptionCode);
            Assert.Contains("Union", ex.Message);
        }
    }
}
