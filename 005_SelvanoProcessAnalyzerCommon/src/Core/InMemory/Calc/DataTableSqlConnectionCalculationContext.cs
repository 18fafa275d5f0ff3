/*
 * Calculation context that passes its own type to the generic registration helper of
 * SqlServerConnectionCalculationContext, so that helper registers its functions against this
 * context type. Create is a factory that wraps a parent context in a new instance of this class.
 */
using Selvano.Utils;
using Selvano.Utils.Calc;

using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Microsoft.Data.SqlClient;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.Utils.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    public class DataTableSqlConnectionCalculationContext : Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext
    {
        public static void RegisterToFunctionLibrary() => SqlServerConnectionCalculationContext.RegisterToFunctionLibraryGeneric<DataTableSqlConnectionCalculationContext>();
        public DataTableSqlConnectionCalculationContext(global::Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent) =>
                 new DataTableSqlConnectionCalculationContext(parent);
    }
}
