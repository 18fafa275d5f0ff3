using Selvano.Utils;
using Selvano.Utils.Calc;

using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Microsoft.Data.SqlClient;
using Selvano.Utils.Collections;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    public class DataTableSqlConnectionCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary() => SqlServerConnectionCalculationContext.RegisterToFunctionLibraryGeneric<DataTableSqlConnectionCalculationContext>();
        public DataTableSqlConnectionCalculationContext(Utils.Calc.Context.BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent) =>
                 new DataTableSqlConnectionCalculationContext(parent);
    }
}
