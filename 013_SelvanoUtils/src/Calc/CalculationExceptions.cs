/*
 * Exception types raised while evaluating expressions. Return, break and continue are exceptions
 * that carry control flow out of nested evaluation, and the WrapException helpers rethrow them
 * untouched. Other failures go through ReThrowForCalculationException. It adds a context label,
 * with a source position when an expression is given, to an existing CalculationException and
 * rethrows it with its stack kept; any other exception is wrapped in a new CalculationException.
 * CalculationException keeps the context list, source position, code and parameters that ToString
 * and GetDetails report, and can be rebuilt from a JSON object. Subclasses fix the message, code
 * or severity for specific failures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading;
using System.Runtime.ExceptionServices;
using Antlr4.Runtime;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{

	/// <summary>
	/// Base for exceptions that move evaluation control instead of reporting an error.
	/// </summary>
	public class ControlFlowAlteringException : GenericCalculationException
	{
	}

    public class ReturnException : ControlFlowAlteringException
    {
		/// <summary>
		/// Value carried to the place where the return is caught; only the constructor sets it.
		/// </summary>
		public object ReturnValue { get; private set; }
		public ReturnException(object returnValue)
		{
			this.ReturnValue = returnValue;
		}
	}

	public class BreakException : ControlFlowAlteringException
	{

	}

	public class ContinueException : ControlFlowAlteringException
	{

	}

	public class CalculationException : GenericCalculationException, IExceptionWithDetails
	{
		public ExceptionCodes ExceptionCode { get; protected set; } = ExceptionCodes.CalculationException;
		/// <summary>
		/// Labels are added while the exception unwinds outward, so the innermost evaluation comes
		/// first.
		/// </summary>
		public List<string> Context = new List<string>();
		/// <summary>
		/// Only the first position recorded is kept; later context updates do not overwrite it.
		/// </summary>
		public int? SourceLine, SourceColumn;
		public Dictionary<string, object> ExceptionParameters = new Dictionary<string, object>();
		private readonly string _evaluationStack;
		private readonly string _innerExceptionMessage;
		private readonly string _innerExceptionType;

		/// <summary>
		/// Null means no severity cap; DataSourceException sets Warning.
		/// </summary>
		public ErrorCode? MaximumSeverity = null;

		public CalculationException(string message, ExceptionCodes exceptionCode = ExceptionCodes.CalculationException, IDictionary<string, object> parameters = null) : base(message)
		{
			ExceptionCode = exceptionCode;
			if (parameters != null)
			{
				// The parameters are copied, so later changes to the caller's dictionary do not
				// reach the exception.
				this.ExceptionParameters = new Dictionary<string, object>(parameters);
			}
		}

		public CalculationException(Exception ex) : base(ex.Message)
		{
			// Position, context and code are taken over only from another CalculationException,
			// and the Context list is shared rather than copied. For any other exception only the
			// message is kept, and InnerException stays unset.
			if (ex is CalculationException cEx)
			{
				SourceColumn = cEx.SourceColumn;
				SourceLine = cEx.SourceLine;
				Context = cEx.Context;
				ExceptionCode = cEx.ExceptionCode;
			}
		}

		public CalculationException(string message, Exception innerException, LogicalExpression expression = null, string context = null) : base(message, innerException)
		{
			UpdateSourceContext(expression, context);
			if (innerException is FaultException<OperationAborted> faultException)
			{
				// An aborted-operation fault overrides the code unless its detail code is None.
				ExceptionCode = faultException.Detail.ExceptionCode != ExceptionCodes.None ? faultException.Detail.ExceptionCode : ExceptionCode;
			}
		}

		/// <summary>
		/// A missing message becomes empty text, and Details supplies the position and a stored
		/// evaluation stack. A missing ExceptionCode falls back to CalculationException. Only the
		/// first entry of InnerExceptions is kept, as type and message text.
		/// </summary>
		public CalculationException(JObject json) : base(((string)json["ExceptionMessage"]) ?? "")
		{
			var details = json["Details"];
			if (details != null && details.Type == JTokenType.Object)
			{
				SourceLine = (int?)details["SourceLine"];
				SourceColumn = (int?)details["SourceColumn"];
				_evaluationStack = (string)details["EvaluationStack"];
			}
			ExceptionCode = ((ExceptionCodes?)(int?)json["ExceptionCode"]) ?? ExceptionCodes.CalculationException;
			var innerExceptions = json["InnerExceptions"];
			if (innerExceptions != null &&
				innerExceptions.Type == JTokenType.Array &&
				((JArray)innerExceptions).Any())
			{
				var innerException = (JObject)innerExceptions[0];
				_innerExceptionMessage = (string)innerException?["ExceptionMessage"];
				_innerExceptionType = (string)innerException?["ExceptionType"];
			}
		}


		private string GetExceptionType()
		{
			// Prefers the type name read from JSON, then the inner exception's runtime type, then
			// this exception's own type.
			return _innerExceptionType ?? (InnerException ?? this).GetType().ToString();
		}

		private string GetExceptionMessage()
		{
			// Same fallback order: the JSON message, then the inner message, then this exception's
			// message.
			return _innerExceptionMessage ?? InnerException?.Message ?? Message;
		}


		public virtual string GetEvaluationStack()
		{
			// A stack read from JSON takes precedence over one built from Context.
			if (!string.IsNullOrEmpty(_evaluationStack)) return _evaluationStack;


			var sb = new StringBuilder();
			foreach (var context in Context)
			{
				// Blank labels are skipped; for example, Context ["a", "", "b"] yields "While
				// evaluating a" and "While evaluating b".
				if (string.IsNullOrWhiteSpace(context)) continue;
				sb.AppendLine($"While evaluating {context}");
			}
			return sb.ToString();
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			// A null position prints as empty text inside the interpolation.
			sb.AppendLine($"Exception type: {GetExceptionType()} (at line: {SourceLine}, column: {SourceColumn})");
			sb.AppendLine($"Message: {GetExceptionMessage()}");
			sb.AppendLine("Evaluation stack trace:");
			sb.Append(GetEvaluationStack());

			if (InnerException != null)
			{
				sb.AppendLine("Inner exception:");
				sb.AppendLine(InnerException.ToString());
			}
			sb.AppendLine("Stack trace:");
			sb.AppendLine(StackTrace);
			return sb.ToString();
		}


		public Dictionary<string, object> GetDetails()
		{
			var parm = new Dictionary<string, object>
			{
				["EvaluationStack"] = GetEvaluationStack(),
				["SourceLine"] = SourceLine,
				["SourceColumn"] = SourceColumn
			};
			// The fixed keys go in first, then the exception parameters are added to the same
			// dictionary.
			if (ExceptionParameters != null)
				parm.AddRange(ExceptionParameters);
			return parm;
		}

		private void UpdateSourceContext(LogicalExpression expression, string context)
		{
			if (expression != null)
			{
				context = $"{context} (at line: {expression.SourceLine}, column: {expression.SourceColumn})";
			}
			// A label equal to the last one is not appended again, so a repeated wrap at the same
			// spot leaves a single entry.
			if (!Context.Any() || !context.Equals(Context.Last()))
			{
				Context.Add(context);
			}
			// The first position stays, and it is the innermost one, because updates happen while
			// unwinding outward.
			if (SourceLine.HasValue) return;
			SourceLine = expression?.SourceLine;
			SourceColumn = expression?.SourceColumn;
		}

		private static void ReThrowForCalculationException(Exception caughtException, string context, LogicalExpression contextExpression = null)
		{
			Functions.ReThrow(caughtException);

			// These return without wrapping, and the caller's bare throw then rethrows the
			// original unchanged.
			if (caughtException is ThreadInterruptedException ||
				caughtException is FaultException<OperationAborted> ||
				caughtException is ReturnException)
			{
				return;
			}

			if (caughtException is CalculationException exceptionWithExpression)
			{
				exceptionWithExpression.UpdateSourceContext(contextExpression, context);
				// ExceptionDispatchInfo rethrows the same object with its original stack trace, so
				// the added context travels with it.
				ExceptionDispatchInfo.Capture(caughtException).Throw();
			}

			// Anything else is wrapped with the original as InnerException, and the label becomes
			// the first context entry.
			throw new CalculationException("Exception caught during calculation: " +
				caughtException.Message,
				caughtException,
				contextExpression,
				context);
		}


		/// <summary>
		/// Returns the function's result. Unlike the Action overload, it does not call
		/// Functions.Tick, and stack overflow and user exceptions receive context like any other
		/// CalculationException.
		/// </summary>
		public static T WrapException<T>(Func<T> func, Func<string> contextLabelFunc, LogicalExpression contextExpression = null)
		{
			try
			{
				return func();
			}
			catch (ReturnException)
			{
				//used for control flow
				throw;
			}
			catch (BreakException)
			{
				//used for control flow
				throw;
			}
			catch (ContinueException)
			{
				//used for control flow
				throw;
			}
			catch (Exception e)
			{
				// The label function runs only on failure, so building the label costs nothing on
				// success.
				ReThrowForCalculationException(e, contextLabelFunc(), contextExpression);
				// Reached when ReThrowForCalculationException returns for a pass-through case; it
				// rethrows the original exception with its stack.
				throw;
			}
		}

		public static void WrapException(Action action, Func<string> contextLabelFunc, LogicalExpression contextExpression = null)
		{

			try
			{
				// Tick runs before each wrapped action, so every wrapped step passes through it.
				Functions.Tick();
				action();
			}
			catch (ReturnException)
			{
				//used for control flow
				throw;
			}
			catch (BreakException)
			{
				//used for control flow
				throw;
			}
			catch (ContinueException)
			{
				//used for control flow
				throw;
			}
			catch (ExpressionLanguageStackOverflowException)
			{
				//add no context to this one
				throw;
			}
			catch (UserCalculationException)
			{
				//add no context to this one
				throw;
			}
			catch (Exception e)
			{
				ReThrowForCalculationException(e, contextLabelFunc(), contextExpression);
				throw;
			}
		}
	}


	public class InvalidArithmeticOperationException : CalculationException
	{
		public InvalidArithmeticOperationException(string message = "Invalid arithmetic operation.") : base(message) { }
		public InvalidArithmeticOperationException(Exception innerException, string message = "Invalid arithmetic operation.") : base(message, innerException) { }
		public InvalidArithmeticOperationException(JObject json) : base(json) { }
	}

	public class DivideByZeroException : InvalidArithmeticOperationException
	{
		public DivideByZeroException() : base("Attempted to divide by zero.") { }
		public DivideByZeroException(Exception innerException) : base(innerException, "Attempted to divide by zero.") { }
		public DivideByZeroException(JObject json) : base(json) { }
	}

	public class FilesystemAccessException : CalculationException
	{
		public FilesystemAccessException() : base("Filesystem access is not supported") { }
		public FilesystemAccessException(Exception innerException) : base("Filesystem access is not supported", innerException) { }
		public FilesystemAccessException(JObject json) : base(json) { }
	}

	public class DataSourceException : CalculationException
	{
		public DataSourceException() : base("Error querying data source")
		{
			// Data source failures cap severity at Warning.
			MaximumSeverity = ErrorCode.Warning;
		}
		public DataSourceException(Exception innerException, string message = "Error querying data source") : base(message, innerException)
		{
			MaximumSeverity = ErrorCode.Warning;
		}
	}

	public class UnsupportedOperationException : CalculationException
	{
		public UnsupportedOperationException(string message) : base(message) { }
	}
	public class ParseException : CalculationException
	{

		public ParseException(Exception exception, int? sourceLine = null, int? sourceColumn = null) : base(exception)
		{
			// Explicit positions win; otherwise the ones copied from a wrapped
			// CalculationException stay.
			SourceLine = sourceLine ?? SourceLine;
			SourceColumn = sourceColumn ?? SourceColumn;
			ExceptionCode = ExceptionCodes.ParseException;
		}
		public ParseException(DescriptiveErrorListener listener) : base("Error occurred while parsing an expression")
		{
			// All listener errors become one context entry, one error per line.
			Context.Add(string.Join(Environment.NewLine, listener.Errors));
			SourceLine = listener.SourceLine;
			SourceColumn = listener.SourceColumn;
			ExceptionCode = ExceptionCodes.ParseException;
		}
		public ParseException(JObject json) : base(json) { }

		/// <summary>
		/// Lists the context entries as they are, without the "While evaluating" prefix, and
		/// ignores any stack stored from JSON.
		/// </summary>
		public override string GetEvaluationStack()
		{
			var sb = new StringBuilder();
			Context.Each(context => sb.AppendLine(context));
			return sb.ToString();
		}

	}

	public class CalculationIndexOutOfBoundsException : CalculationException
	{
		public CalculationIndexOutOfBoundsException() : base("Index out of bounds") { }
	}

	public class ExpressionLanguageStackOverflowException : CalculationException
	{
		/// <summary>
		/// Without a context, the label is built from the expression's string form, and no inner
		/// exception is attached.
		/// </summary>
		public ExpressionLanguageStackOverflowException(LogicalExpression expression = null, string context = null) : base("Stack overflow", null, expression, (context ?? $"expression: {expression}")) { }
	}

	public class UserCalculationException : CalculationException
	{
		public object UserException { get; }
		/// <summary>
		/// A string payload becomes the message directly; any other value is serialized to JSON, so
		/// 42 gives "User exception: 42".
		/// </summary>
		public UserCalculationException(object exception, int? sourceLine = null, int? sourceColumn = null) : base(
			(exception as string) ?? "User exception: " + JsonConvert.SerializeObject(exception),
			ExceptionCodes.CalculationException)
		{
			UserException = exception;
			SourceLine = sourceLine;
			SourceColumn = sourceColumn;
			// Replaces the CalculationException code that the base constructor set.
			ExceptionCode = ExceptionCodes.UserException;
		}
	}


	public class AccessOcelModelException : CalculationException
	{
		/// <summary>
		/// Model id and name are stored as exception parameters, so GetDetails reports them.
		/// </summary>
		public AccessOcelModelException(long modelId, string modelName) : base($"Unable to access OCEL data source for a model that has not been configured as OCEL model {modelName} (id={modelId})", ExceptionCodes.OcelModelRequired, new Dictionary<string, object>
		{
			{ "ModelId", modelId},
			{ "ModelName", modelName}
		})
		{ }
		public AccessOcelModelException(JObject json) : base(json) { }
	}

	public class ExceptionLanguageFunctionException : CalculationException
	{
		/// <summary>
		/// The function name goes into the parameters that GetDetails reports.
		/// </summary>
		public ExceptionLanguageFunctionException(string functionName, string message, ExceptionCodes exceptionCode) : base(message, exceptionCode, new Dictionary<string, object> { { "FunctionName", functionName } }) { }
		public ExceptionLanguageFunctionException(JObject json) : base(json) { }
	}
}
