/*
 * Calc function GetSystemSettings, which returns the system settings read through
 * SystemSettingsService for the context's core. It declares no arguments and is flagged as
 * containing both security information and security-critical information.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    class GetSystemSettingsFunction : FunctionBase<BaseContext>
    {
        public override string Name => "GetSystemSettings";
        public override FunctionDefinition.FlagsType Flags => 
            FunctionDefinition.FlagsType.ContainsSecurityInformation |
            FunctionDefinition.FlagsType.ContainsSecurityCriticalInformation;
        public override object Invoke(BaseContext context, FunctionArgs args)
        {
            return SystemSettingsService.Get(context.Core);
        }        
    }
}
