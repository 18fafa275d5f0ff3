/*
 * Implements the ToBpmn calculation function for Snowflake connection contexts. It evaluates one
 * configuration argument, calls a stored procedure on the context's root connection and returns
 * the procedure's string result. Certain ODBC errors become a MissingDependencies function error
 * that lists the missing wheel archives; any other ODBC error is rethrown unchanged.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using static Selvano.Utils.Calc.FunctionDefinition;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
	internal class ToBpmnFunction : FunctionBase<SnowflakeConnectionCalculationContext>
    {
		public override string Name => "ToBpmn";
		public override IList<ParameterDefinition> Arguments =>
			new[]
			{
				new ParameterDefinition("configuration", true)
			};
		public override FlagsType Flags => FlagsType.ReturnType;
		
		public override object Invoke(SnowflakeConnectionCalculationContext context, FunctionArgs args)
		{
			var configObject = context.EvaluateChildExpression(args.Parameters[0]);
			// A null-like argument and a value that converts to null both lead to the exception
			// below, and the keys of the converted dictionary compare case-insensitively.
			var configuration = EvaluationVisitor.IsNullValue(configObject) ? null
				: Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(configObject, true, StringComparer.InvariantCultureIgnoreCase);
			if (configuration == null)
			{
				throw UnsupportedOperation.Make($"Function {Name} requires a non-null configuration dictionary as its argument.");
			}

			// The stored procedure receives the dictionary one level deeper, under a single
			// "configuration" key.
			configuration = new Dictionary<string, object>()
			{
				["configuration"] = configuration
			};


			// The root must be a SnowflakeConnection; any other root type makes this cast throw.
			var connection = (SnowflakeConnection)context.Root;

			// The operation is disposed whether Invoke returns or throws, including after the
			// rethrow below.
			using var dbOp = connection.BeginDbOperation(false);
			
			try
			{
				// The as-cast turns any non-string result into null instead of throwing.
				var bpmn = connection.CallStoredProcedure(context, "qprpa_sp_to_bpmn", false, configuration, dbOp) as string;
				return bpmn;
			}
			catch(OdbcException ex)
			{
				var errorMessage = ex.Message; 
				// Only the archives named in the message are listed, so a message naming only
				// graphviz.whl gives a one-item list. A message with this code that names neither
				// archive falls through to the next check.
				if (ex.ErrorCode == -2146232009 && errorMessage.Contains("22000"))
				{
					if(errorMessage.Contains("pm4py.whl") || errorMessage.Contains("graphviz.whl"))
					{
						var deps = new List<string>();
						if (errorMessage.Contains("pm4py.whl")) deps.Add("selvano/pm4py.whl");
						if (errorMessage.Contains("graphviz.whl")) deps.Add("selvano/graphviz.whl");
						throw ExceptionLanguageFunctionError.Make(this.Name, "MissingDependencies", new Dictionary<string, object> { { "MissingDependencies", deps } });
					}
				}

				// SQLSTATE 02000 mentioning selvano is reported as both archives missing, since
				// the message does not say which one is absent.
				if (ex.ErrorCode == -2146232009 && errorMessage.Contains("02000") && errorMessage.Contains("selvano", StringComparison.CurrentCultureIgnoreCase))
				{
					throw ExceptionLanguageFunctionError.Make(this.Name, "MissingDependencies", new Dictionary<string, object> { { "MissingDependencies", new List<string>() { "selvano/pm4py.whl", "selvano/graphviz.whl" } } });
				}

				throw;
			}
		}
	}
}
