using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Grammar;

namespace Selvano.Utils.Calc
{

	/// <summary>
	/// This object represents parsed expression that is ready for evaluation. Expression is parsed lazily when evaluate
	/// method is called
	/// </summary>
	public class Expression
	{
		#region Compilation caching
		/// <summary>
		/// When caching is enabled, the engine caches compilation results to expressions. The downside 
		/// is that it is then more difficult to get rid of compilations. If cache is disabled,
		/// any previous expression compilations will be released
		/// </summary>
		public static bool CacheEnabled
		{
			// Turning caching off also discards all existing cache entries; turning it back on
			// starts empty.
			get { return _cacheEnabled; }
			set
			{
				_cacheEnabled = value;
				if (!CacheEnabled)
				{
					//Release cache
					_compiledExpressions = new Dictionary<string, WeakReference>();
				}
			}
		}

		private static bool _cacheEnabled = true;
		/// <summary>
		/// Keyed by expression text plus windowing options, so the same text compiled with
		/// different windowing is cached separately. Values are weak, so unused compilations can be
		/// collected.
		/// </summary>
		static Dictionary<string,WeakReference> _compiledExpressions = new Dictionary<string, WeakReference>();
		private static readonly ReaderWriterLock Rwl = new ReaderWriterLock();

		/// <summary>
		/// Drops entries whose targets were collected. Runs under the writer lock on every new
		/// cache insertion.
		/// </summary>
		private static void CleanCache()
		{
			//Cache cleaning is needed, because cached ParsedExpressions are only weakly referenced and their
			//entries would otherwise never be removed. This method removes entries whose references have been released.
			var removeKeys = new List<string>();
			try
			{
				Rwl.AcquireWriterLock(-1);
				foreach (var entry in _compiledExpressions)
				{
					if(!entry.Value.IsAlive)
						removeKeys.Add(entry.Key);
				}
				foreach (var key1 in removeKeys)
				{
					_compiledExpressions.Remove(key1);
					Log.WriteTrace("Cache entry released: " + key1);
				}
			}
			finally
			{
				Rwl.ReleaseReaderLock();
			}
		}
		#endregion

		#region Parsed expression
		public static ParsedExpression Compile(string expression, int? maxNumResultArrayElements=null, int? firstIndex=null, EvaluationVisitor visitor=null)
		{
			ParsedExpression root = null;
			// For example, "max=10,fi=:a+b" when only a maximum of 10 is given.
			var expressionKey =	$"max={maxNumResultArrayElements},fi={firstIndex}:{expression}";
			if (_cacheEnabled)
			{
				try
				{
					Rwl.AcquireReaderLock(-1);
					if (_compiledExpressions.ContainsKey(expressionKey))
					{
						var rf = _compiledExpressions[expressionKey];
						root = rf.Target as ParsedExpression;
						//Make sure that element needs to have key and weakreference
						if (rf.IsAlive && root != null)
						{
							return root;
						}
					}
				}
				finally
				{
					Rwl.ReleaseReaderLock();
				}
			}
			if (root == null)
			{
				//Start using antlr lexer and parser

				var inputStream = new AntlrInputStream(expression);
				var lexer = new CalcLexer(inputStream);
				var commonTokenStream = new CommonTokenStream(lexer);
				var parser = new CalcParser(commonTokenStream);
				var myErrorListener = new DescriptiveErrorListener();
				parser.AddErrorListener(myErrorListener);
				// The tree is built even when errors were reported; the error check follows before
				// optimization or caching.
				var exprAsLogicalTree = parser.program().result;
				
				root = new ParsedExpression(exprAsLogicalTree);
				//Did we had parsing errors
				if (myErrorListener.HasErrors)
					throw new ParseException(myErrorListener);
				// Optimization receives the windowing options and may set EventWindowOptimized,
				// which tells Evaluate to skip its own windowing.
				root = new ExpressionOptimizer(visitor){FirstIndex = firstIndex, MaxNumResultArrayElements = maxNumResultArrayElements}.Optimize(root);
				if (_cacheEnabled)
				{
					try
					{
						Rwl.AcquireWriterLock(-1);
						//Create new weak reference and add cache item
						_compiledExpressions[expressionKey] = new WeakReference(root);
					}
					finally
					{
						Rwl.ReleaseWriterLock();
					}
					//Clean unused cache items
					CleanCache();
					Trace.TraceInformation("Expression added to cache: "+ expressionKey);
				}
			}
			return root;
		}
		#endregion

		/// <summary>
		/// Indicates if there were parsing errors
		/// </summary>
		public Exception Error { get; private set; }


		public Expression(string expression = "")
		{
			OriginalExpression = expression ?? "";
		}

		protected string OriginalExpression;

		/// <summary>
		/// Parsed mathematical operator nodes. This holds reference to deepest Child.
		/// </summary>
		public ParsedExpression ParsedExpression { get; set; }

		private Dictionary<string, object> _parameters;

		public Dictionary<string, object> Parameters
		{
			get { return _parameters ?? (_parameters = new Dictionary<string, object>()); }
			set { _parameters = value; }
		}

		/// <summary>
		/// Parsed at once, so callers read ParsedExpression straight away; the visitor's context is
		/// the one the constant folding of the compilation uses.
		/// </summary>
		public Expression(string expression, EvaluationVisitor visitorForParsing) : this(expression)
		{
			_visitorForParsing = visitorForParsing;
			ParsedExpression = Compile(OriginalExpression, visitor: visitorForParsing);
		}

		private readonly EvaluationVisitor _visitorForParsing;

		public Expression(LogicalExpression expression)
		{
			if (expression == null)
				throw new ArgumentException("Expression can't be null", nameof(expression));
			ParsedExpression = new ParsedExpression(expression);
		}

		public Expression(LogicalExpression expression, Dictionary<string, object> parameters) : this(expression)
		{
			Parameters = parameters;
		}

		public Expression(Expression from, Dictionary<string, object> parameters)
		{
			if (from == null)
				throw new ArgumentException("Can't create copy of null Expression", nameof(from));
			ParsedExpression = from.ParsedExpression;
			OriginalExpression = from.OriginalExpression;
			Error = from.Error;
			Parameters = parameters;
		}

		#region Evaluate
		/// <summary>
		/// Evaluates the expression using specified visitor and returns result
		/// <param name="visitor">Expression evaluation visitor</param>
		/// </summary>
		/// <returns></returns>
		public object Evaluate(EvaluationVisitor visitor = null, int? maxNumResultArrayElements = null, int? firstIndex = null)
		{
			bool windowingApplied;
			return Evaluate(out windowingApplied, visitor, maxNumResultArrayElements, firstIndex);
		}

		/// <summary>
		/// windowingApplied reports whether the result is already windowed, either here or by the
		/// optimizer.
		/// </summary>
		public object Evaluate(out bool windowingApplied, EvaluationVisitor visitor = null, long? maxNumResultArrayElements = null, int? firstIndex = null, Action<Expression> onExpressionParsed = null)
		{
			windowingApplied = false;
			try
			{
				//Parse, may throw exception
				if (ParsedExpression == null)
					ParsedExpression = Compile(OriginalExpression, (int?)maxNumResultArrayElements, firstIndex, visitor ?? _visitorForParsing);
			}
			catch (Exception e)
			{
				//Save error
				Error = e;
			}
			//Throw error if we have error
			if (Error != null)
			{
				throw new ParseException(Error);
			}
			onExpressionParsed?.Invoke(this);
			visitor = visitor ?? _visitorForParsing ?? new EvaluationVisitor(Context.BaseContext.CreateGenericContext());
			var globalParameters = visitor.Parameters;
			try
			{
				// This expression's parameters replace the visitor's only for this evaluation and
				// are always put back in finally.
				visitor.Parameters = Parameters;
				//Travel Depth First -------------
				CalculationException.WrapException(() =>
				{
					if(ParsedExpression != null && ParsedExpression.Root != null)
						ParsedExpression.Root.Accept(visitor);
					else
						visitor.Result = EmptyResult.Instance;
				},()=>$"expression: {ParsedExpression}",ParsedExpression?.Root);
			}
			finally
			{
				visitor.Parameters = globalParameters;
			}
			var evalResult = visitor.Result;
			//Apply windowing
			if (maxNumResultArrayElements != null || firstIndex != null)
			{
				// Only enumerable results are windowed; scalars are returned unchanged.
				if (ParsedExpression?.EventWindowOptimized != true && evalResult is System.Collections.IEnumerable && !(evalResult is string))
				{
					windowingApplied = true;
					//Perform windowing on results
					var expanded = ((System.Collections.IEnumerable)evalResult).Cast<object>().ToArray();
					IEnumerable<object> result = null;
					if (firstIndex != null)
					{
						if (firstIndex < 0)
						{
							//Negative index
							firstIndex = expanded.Length + firstIndex;
						}
						result = expanded.Skip(firstIndex.Value);
					}
					if (maxNumResultArrayElements != null)
						result = (result ?? expanded).Take((int)maxNumResultArrayElements.Value);
					return result.ToArray();
				}
			}
			if(ParsedExpression?.EventWindowOptimized == true)
				windowingApplied = true;
			return evalResult;
		}
		#endregion

		#region Reset

		public override string ToString()
		{
			return $"{ParsedExpression}";
		}

		/// <summary>
		/// Resets expression to evaluate another expression using same evaluator
		/// </summary>
		/// <param name="expression"></param>
		/// <param name="evaluator"></param>
		/// <param name="parameters"></param>
		public void Reset(LogicalExpression expression, IEvaluator evaluator, Dictionary<string, object> parameters = null)
		{
			ParsedExpression = new ParsedExpression(expression);
			Parameters = parameters;
		}
		#endregion
	}
}
