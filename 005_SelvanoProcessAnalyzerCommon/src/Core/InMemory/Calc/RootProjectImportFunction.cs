/*
 * Project import function bound to the root base context; its body is empty, so all behaviour is
 * inherited.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    class RootProjectImportFunction : ProjectImportFunction<BaseContext>
    {
    }
}
