/*
 * Registers a script function, `ToSqlDataFrame`, that turns an in-memory `SimpleDataTable` into a
 * `SqlDataFrame` backed by SQL Server. The connection is not passed in; it is taken from the root
 * of the calculation context, which must be a `SqlServerConnection`. `RegisterToFunctionLibrary`
 * registers the function under this context type, and the generic variant lets other context types
 * reuse the same definition.
 */
namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;

#region Namespace imports - do not add using directives after this!

using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Sql;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using System.Linq.Expressions;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Instrumentation;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils.Calc.Dialect;
using Selvano.ProcessAnalyzer.Common.Core.InMemory;
using BaseContext = Selvano.Utils.Calc.Context.BaseContext;

#endregion

public class SqlServerConnectionCalculationContext : Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext
{
    public static void RegisterToFunctionLibrary()
    {
        RegisterToFunctionLibraryGeneric<SqlServerConnectionCalculationContext>();
    }

    public static void RegisterToFunctionLibraryGeneric<T>()
    {
        // The function list is registered against `T`, so the function is available in contexts of
        // that type.
        FunctionLibrary.Instance.RegisterFunctions<T>(new Selvano.Utils.Calc.BuiltInFunction[]
            {
                Function("ToSqlDataFrame", new[] { new FunctionDefinition.ParameterDefinition("dataFrame") }, (context, args) =>
                {

                    var sqlServerConnection = GetSqlServerConnection<T>(context);

                    // The argument is evaluated first; any result other than a `SimpleDataTable`
                    // becomes null and is rejected below as a script error.
                    var df = context.EvaluateChildExpression(args.Parameters[0]) as SimpleDataTable;

                    if (df == null)
                    {
                        throw new CalculationException($"ToSqlDataFrame: Invalid Argument. Expected InMemory DataFrame.", ExceptionCodes.ScriptError);
                    }

                    return SqlDataFrame.ToSqlDataFrame(sqlServerConnection, df);
                })
            }
        );
    }

    internal static SqlServerConnection GetSqlServerConnection<T>(BaseContext context)
    {
        // The direct cast throws `InvalidCastException` when the root context is not a
        // `SqlServerConnection`.
        return (SqlServerConnection)context.Root;
    }

    public SqlServerConnectionCalculationContext(BaseContext parent) : base(parent)
    {

    }

    /// <summary>
    /// `new` hides the base factory, so creating through this type yields a
    /// `SqlServerConnectionCalculationContext`.
    /// </summary>
    public static new BaseContext Create(BaseContext parent)
    {
        return new SqlServerConnectionCalculationContext(parent);
    }
}
