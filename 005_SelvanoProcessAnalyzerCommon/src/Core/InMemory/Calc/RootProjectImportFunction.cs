using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    class RootProjectImportFunction : ProjectImportFunction<BaseContext>
    {
    }
}
