/*
 * Calc function SetSystemSettings with a single argument. It evaluates that argument, converts it
 * to a string-to-object dictionary, writes it through SystemSettingsService with no write options
 * and returns null. It carries the same security flags as GetSystemSettings.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    class SetSystemSettingsFunction : FunctionBase<BaseContext>
    {
        public override string Name => "SetSystemSettings";
        /// <summary>
        /// A new list is built on each read of Arguments.
        /// </summary>
        public override IList<FunctionDefinition.ParameterDefinition> Arguments =>
            new List<FunctionDefinition.ParameterDefinition>
            {
                new FunctionDefinition.ParameterDefinition("settings")
            };
        public override FunctionDefinition.FlagsType Flags => 
            FunctionDefinition.FlagsType.ContainsSecurityInformation |
            FunctionDefinition.FlagsType.ContainsSecurityCriticalInformation;
        public override object Invoke(BaseContext context, FunctionArgs args)
        {
            // The OrdinalIgnoreCase comparer makes lookups treat "Timeout" and "timeout" as the
            // same key.
            var settings = Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(
                context.EvaluateChildExpression(args.Parameters[0]), 
                comparer: StringComparer.OrdinalIgnoreCase);

            SystemSettingsService.Set(context.Core, settings, SystemSettingsWriteOptions.None);

            return null;
        }
    }
}
