/*
 * Walks an expression tree and sets UserSpecific when any function or property it reaches resolves
 * to a built-in definition flagged as containing user-specific logic. Each Visit override checks
 * the matches first and then calls the base, which recurses into the children.
 */
using System.Collections.Generic;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    public class CheckIfUserSpecificExpressionVisitor : SimpleRecursingVisitor
    {
        /// <summary>
        /// Code here only ORs into this field and never clears it, so once true it stays true for
        /// the rest of this visitor's life.
        /// </summary>
        public bool UserSpecific;

        public override void Visit(Function function)
        {
            if (function.MatchingBuiltInFunctions != null)
            {
                CheckIfUserSpecific(function.MatchingBuiltInFunctions);
            }

            base.Visit(function);
        }

        public override void Visit(Property property)
        {
            if (property.MatchingBuiltInProperties != null)
            {
                CheckIfUserSpecific(property.MatchingBuiltInProperties);
            }

            base.Visit(property);
        }

        private void CheckIfUserSpecific(IEnumerable<FunctionDefinition> properties)
        {
            foreach (var builtInProperty in properties)
            {
                UserSpecific |= builtInProperty.Flags.HasFlag(FunctionDefinition.FlagsType.ContainsUserSpecificLogic);
                // Stops scanning the remaining definitions as soon as one flag is found.
                if (UserSpecific)
                {
                    return;
                }
            }
        }
    }
}
