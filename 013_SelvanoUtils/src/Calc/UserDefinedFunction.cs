/*
 * Implements functions declared in the expression language: each UserDefinedFunction keeps its
 * parsed body, parameter names and defining context. A call evaluates arguments in the caller's
 * context, binds them as variables in a child of the defining context and evaluates the body
 * there, turning a ReturnException into the result. IterateAndEvaluate applies a one-parameter
 * function to each array element.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc
{
	public class LowercaseNamingStrategy: NamingStrategy
	{
		protected override string ResolvePropertyName(string name)
		{
			return name.ToLowerInvariant();
		}
	}

	[JsonConverter(typeof(FunctionDefinition.JsonConverter))]
	public class UserDefinedFunction: FunctionDefinition
	{
		public BaseContext Context;
		public UserDefinedFunction(string name, IList<string> parameterNames, LogicalExpression functionExpression, BaseContext context, bool includeContextObject)
			: base(name, parameterNames)
		{
			this.Expression = new Expression(functionExpression);
			this.ParameterNames.Each(item => this.Expression.Parameters[item] = null);
			// RemoveLeafResult.Instance marks a function without its own root; calls then use the
			// caller's root.
			this.Root = includeContextObject ? context.Root : RemoveLeafResult.Instance;
			this.Context = context;
		}

		public override string ToString()
		{
			var visitor = new Domain.SerializationVisitor();
			// Rebuilds a definition node so the serialization visitor prints the function back as
			// expression text.
			visitor.Visit(new FunctionDefinitionExpression(null, new Identifier(null, this.Name), this.ParameterNames.Select(name => new Identifier(null, name)).ToList(), this.Expression.ParsedExpression.Root, this.HasCapturedContext));
			return visitor.Result.ToString();
		}

		protected override object EvaluateInternal(BaseContext context, FunctionArgs args)
		{
			var parameters = this.PrepareParametersForEvaluation(context, args, out var parameterValueResult);
			if (parameterValueResult != null)
				return parameterValueResult;
			var expression = new Expression(this.Expression, parameters);
			try
			{
				// Deriving from the defining context gives the body the variables in scope at its
				// declaration; it runs as parallel only when the caller is parallel under a
				// different parallel root.
				var functionContext = this.Context.CreateChildContextForPrimitiveObject(this.Root != RemoveLeafResult.Instance ? this.Root : context.Root, isParallelExecutionContext: context.IsInParallelExecutionContext && this.Context.ParallelExecutionRootContext != context.ParallelExecutionRootContext, programFlowContext: context);
				var visitor = context.Visitor;
				return visitor.WrapPossibleContextSwitching(() => {
					parameters.Each(item => functionContext.CreateVariable(item.Key, item.Value));
					return functionContext.EvaluateChildExpression(expression.ParsedExpression.Root, visitor);
				});
			} catch (ReturnException rtExc)
			{
				return rtExc.ReturnValue;
			}
		}

		private Dictionary<string, object> PrepareParametersForEvaluation(BaseContext context, FunctionArgs args, out object parameterValueResult)
		{
			// Rejected arguments mark the call unhandled and yield EmptyResult, which
			// EvaluateInternal returns directly.
			if (!CheckArgs(args))
			{
				args.WasNotHandled = true;
				parameterValueResult = EmptyResult.Instance;
				return null;
			}

			var parameters = new Dictionary<string, object>();
			for (int i = 0; i < args.Parameters.Length; i++)
			{
				var name = this.ParameterNames[i];
				object val;
				// A parameter with a leading & gets the unevaluated argument expression, so &body
				// binds body; other arguments are evaluated in the caller's context.
				if (name.StartsWith("&"))
				{
					val = args.Parameters[i];
					name = name.Substring("&".Length);
				} else
				{
					val = context.EvaluateChildExpression(args.Parameters[i]);
				}
				parameters[name] = val;
			}
			parameterValueResult = null;
			return parameters;
		}

		public override object IterateAndEvaluate(BaseContext context, object[] array)
		{
			// Rejects functions that need more than one argument or accept none.
			if (this.MinNumParameters > 1 || (this.MaxNumParameters.HasValue && this.MaxNumParameters.Value < 1))
				throw new CalculationException("Array iteration requires a function supporting evocation using one parameter", ExceptionCodes.CalculationException);
			var newArr = new object[array.Length];
			var varName = this.ParameterNames[0];
			var expression = this.Expression.ParsedExpression.Root;
			var oldRoot = context.Root;
			for (int i = 0; i < array.Length; i++)
			{
				// Each element is bound in the caller's context itself, and the root is restored
				// after each step because the body may change it.
				context.CreateVariable(varName, array[i]);
				newArr[i] = context.EvaluateChildExpression(expression);
				context.Root = oldRoot;
			}
			return newArr;
		}
	}
}
