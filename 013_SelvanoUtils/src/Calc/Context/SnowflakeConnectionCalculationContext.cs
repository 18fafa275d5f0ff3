/*
 * Registers two functions that work against a Snowflake connection reached as the context's root.
 * CallStoredProcedure evaluates a procedure name, a dictionary of arguments and an optional
 * configuration, then runs the procedure inside a database operation. ToSqlDataFrame turns an
 * in-memory table into a SQL data frame on that connection. Create builds the context from a
 * parent.
 */
#nullable enable

using Selvano.Utils.Calc.Sql;

namespace Selvano.Utils.Calc.Context
{
	public class SnowflakeConnectionCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterFunctions<SnowflakeConnectionCalculationContext>(
				Function(
					"CallStoredProcedure",
					[
						new FunctionDefinition.ParameterDefinition("procedureName"),
						new FunctionDefinition.ParameterDefinition("arguments"),
						new FunctionDefinition.ParameterDefinition("configuration", false, false, null)
					],
					(context, args) =>
						{
							// GetConnection casts the context's root, so a root that is not a
							// SnowflakeConnection throws here before any argument is evaluated.
							var conn = GetConnection(context);
							var procedureName = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0])) ??
								"";
							// A null conversion, turned into "" above, fails here too, so no
							// database operation begins without a procedure name.
							if (string.IsNullOrEmpty(procedureName))
							{
								throw new CalculationException("CallStoredProcedure: No name given for the procedure to call",
									ExceptionCodes.CalculationException, null);
							}
							var arguments = Functions.ConvertToStringObjectDictionary(
								context.EvaluateChildExpression(args.Parameters[1]),
								true,
								StringComparer.InvariantCultureIgnoreCase);
							var hasTabularResult = false;

							// The configuration parameter is optional, so only its presence
							// decides whether it is read. Keys are matched case-insensitively; for
							// example, "hastabularresult" set to true requests a tabular result.
							if(args.Parameters.Length > 2)
							{
								var configuration = Functions.ConvertToStringObjectDictionary(
									context.EvaluateChildExpression(args.Parameters[2]),
									true,
									StringComparer.InvariantCultureIgnoreCase);

								// default is false
								hasTabularResult = configuration.TryGetValue("HasTabularResult", out var hasTabularResultObj) && Convert.ToBoolean(hasTabularResultObj);
							}

							// The operation is disposed in finally, so it ends whether the
							// procedure call returns or throws.
							DbOperation? operation = conn.BeginDbOperation(false);
							try
							{
								return conn.CallStoredProcedure(
									context,
									procedureName,
									hasTabularResult,
									arguments,
									operation);
							}
							finally
							{
								operation?.Dispose();
							}
						},
						FunctionDefinition.FlagsType.IsPotentiallyLongRunning),
				Function(
					"ToSqlDataFrame",
					[
						new FunctionDefinition.ParameterDefinition(
							"dataFrame")
					],
					(context, args) =>
						{
							var conn = GetConnection(context);
							// Null or any value that is not a SimpleDataTable throws a
							// CalculationException instead of reaching the conversion.
							var df = context.EvaluateChildExpression(args.Parameters[0]) as SimpleDataTable ??
								throw new CalculationException("ToSqlDataFrame: Invalid Argument. Expected InMemory DataFrame.",
									ExceptionCodes.CalculationException, null);

							return SqlDataFrame.ToSqlDataFrame(conn, df);

						}, FunctionDefinition.FlagsType.IsPotentiallyLongRunning)
			);
		}

		public SnowflakeConnectionCalculationContext(BaseContext parent) : base(parent)
		{
		}

		public static BaseContext Create(BaseContext parent)
		{
			return new SnowflakeConnectionCalculationContext(parent);
		}

		internal static SnowflakeConnection GetConnection(BaseContext context)
		{
			return (SnowflakeConnection)(context.Root);
		}
	}
}
