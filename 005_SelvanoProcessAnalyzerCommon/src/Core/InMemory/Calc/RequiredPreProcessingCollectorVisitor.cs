/*
 * Walks a parsed expression and collects, as a bitwise union, the preprocessing declared by the
 * built-in functions and properties it matched, so the caller can read RequiredPreProcessing after
 * the walk.
 */
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    public class RequiredPreProcessingCollectorVisitor : SimpleRecursingVisitor
    {
        /// <summary>
        /// Flags are only ORed in and never cleared here, so reusing an instance keeps flags from
        /// earlier walks.
        /// </summary>
        public PreProcessTypes RequiredPreProcessing;

        public override void Visit(Function function)
        {
            if (function.MatchingBuiltInFunctions != null)
            {
                function.MatchingBuiltInFunctions.Each(
                    bifOrig =>
                    {
                        var bif = bifOrig as BuiltInFunction;
                        // A match that isn't a BuiltInFunction adds None.
                        this.RequiredPreProcessing |= bif?.RequiredPreProcessTypes ?? PreProcessTypes.None;
                    });
            }

            base.Visit(function);
        }

        public override void Visit(Property property)
        {
            if (property.MatchingBuiltInProperties != null)
            {
                property.MatchingBuiltInProperties.Each(
                    bipOrig =>
                    {
                        var bip = bipOrig as BuiltInProperty;
                        this.RequiredPreProcessing |= bip?.RequiredPreProcessTypes ?? PreProcessTypes.None;
                    });

                // When built-in matches exist, base.Visit is skipped and only
                // OnLogicalExpressionVisited is raised.
                this.OnLogicalExpressionVisited(property);
            }
            else
            {
                base.Visit(property);
            }
        }
    }
}
