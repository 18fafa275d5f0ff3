using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
	/// <summary>
	/// Visitor that evaluates expressions against BaseContext chains, switching context per
	/// evaluated object and optionally splitting array work across parallel segments.
	/// </summary>
	public class CalculationVisitor : EvaluationVisitor
	{
		/// <summary>
		/// Segment size for parallel array evaluation; zero or less means serial. Evaluate resets
		/// it to zero before iterating, so only the outermost array level runs in parallel.
		/// </summary>
		public int ParallelTaskSize { get; set; }

		#region Construction

		public CalculationVisitor(BaseContext rootContext) : base(rootContext)
		{
		}

		#endregion

		#region Context switching

		/// <summary>
		/// Runs func and afterwards restores the context and its Root that were current on entry,
		/// so callers may freely replace CurrentContext inside func. A context created inside is
		/// released unless releaseContextIfChanged is false.
		/// </summary>
		public T WrapPossibleContextSwitching<T>(Func<T> func, bool releaseContextIfChanged=true)
		{
			var originalContext = CurrentContext;
			var originalRoot = originalContext.Root;
			try
			{
				return func();
			}
			finally
			{
				var newContext = CurrentContext;
				if (originalContext != newContext)
				{
					CurrentContext = originalContext;
					if(releaseContextIfChanged)
						newContext.ReleaseContext();
				}
				// Root is restored even when the context object did not change, because func may
				// have reassigned Root on the same context.
				CurrentContext.Root = originalRoot;
			}
		}

		#endregion

		#region Expression evaluation

		/// <summary>
		/// Evaluates the provided expression in the current context
		/// </summary>
		/// <param name="expression"></param>
		/// <param name="root"></param>
		/// <param name="chainType"></param>
		/// <param name="allowArrayIteration"></param>
		/// <returns></returns>
		public object Evaluate(Expression expression, object root, ContextChainType chainType = ContextChainType.Normal, bool allowArrayIteration = true, bool nullConditional=false)
		{
			//null result has special handling as lookup expression sets context root to null result. Here we don't 
			//go deeper so "?.X" operator resolves to null instead of throwing exception because of null root context
			return WrapPossibleContextSwitching(() =>
			{
				// Captured so parallel segments can create their child visitors from this
				// visitor's context rather than from a worker's.
				var rootVisitor = this;
				// Evaluates expr with obj as context root on the given visitor. Empty and
				// RemoveLeaf markers pass through untouched, as does null when nullConditional is
				// set.
				Func<CalculationVisitor,Expression,object,object> evaluateChildExpression = (visitor, expr, obj) =>
				{
					//If null or empty, don't proceed. This is needed for proper handling of RemoveLeaf in hierarchical data, and null conditional operator "?." function
					if (obj == EmptyResult.Instance || obj == RemoveLeafResult.Instance || (nullConditional && obj==null))
						return obj;

					// A child context is created only when obj needs a different context type;
					// otherwise the current context is reused with its Root replaced.
					var objectType = visitor.CurrentContext.GetCalculationContextTypeForObject(obj);
					if (visitor.CurrentContext.Type != objectType)
						visitor.CurrentContext =
							visitor.CurrentContext.CreateChildContextForPrimitiveObject(obj, objectType, false);
					// Only the expression result is wrapped in a HierarchicalArray in StoreContext
					// mode, so the caller can later relate each result back to its source object.
					// Marker results stay unwrapped.
					visitor.CurrentContext.Root = obj;
					var result = expr.Evaluate(visitor);
					if (chainType == ContextChainType.StoreContext && result != RemoveLeafResult.Instance && result != EmptyResult.Instance)
					{
						result = new HierarchicalArray(obj, result is HierarchicalArray ? new[] { result } : result.ConvertToArray());
					}
					return result;
				};

				// With iteration off, an array root is evaluated as one object instead of item by
				// item.
				if (allowArrayIteration)
				{
					//If root object is array, we need to iterate the context over individual items
					Functions.GetContextArray(root, out var array, out var multiLeve);
					// The saved size decides this call's mode; the reset applies to everything
					// evaluated below, and it is not restored afterwards.
					var task = ParallelTaskSize;
					ParallelTaskSize = 0; //Don't allow nested parallel executions
					if (array != null)
					{
						var removeLeafCount = 0;
						if (task > 0)
						{
							//Evaluate segments in parallel
							var segments = array.CreateSegments(task).ToList();
							// One slot per segment, indexed by segment number, so the combined
							// output keeps the original item order however the segments finish.
							var results = new object[segments.Count][];
							CurrentContext.ParallelForEach(segments, (IEnumerable<object> segment, long index) =>
							{
								var list = segment.ToList();
								// Each segment gets its own visitor, because the visitor's
								// CurrentContext and Root change per item and cannot be shared
								// across threads.
								var visitor = rootVisitor.CurrentContext.CreateChildVisitorForParallelExecution(list.First());
								results[(int)index] = list.Select(item => evaluateChildExpression(visitor, expression, item)).ToArray();
							});
							//Combine segment result arrays to single array and filter empties out as opposed to nonparallel alternative
							array = results
								.SelectMany(r => r)
								.Where(item =>
								{
									// The counter is only touched while the sequential SelectMany
									// runs after all segments have finished.
									if (item == RemoveLeafResult.Instance)
										removeLeafCount++;
									return !(item == EmptyResult.Instance);
								}).ToArray();
						}
						else
						{
							//Evaluate items in serial
							//For each item we need to create child context
							array = array.Select(item => evaluateChildExpression(this, expression, item)).Where(item =>
								{
									if (item == RemoveLeafResult.Instance)
										removeLeafCount++;
									return !(item == EmptyResult.Instance);
								}).ToArray();
						}
						// For an empty result array none of this applies, and an empty array is
						// returned, not RemoveLeaf.
						if (array.Any())
						{
							//If all results were RemoveLeafResult return "RemoveLeaf" for parent
							if (array.Length == removeLeafCount)
								return RemoveLeafResult.Instance;
							//Otherwise remove RemoveLeaf items in this collection
							if (removeLeafCount > 0)
								array = array.Where(item => item != RemoveLeafResult.Instance).ToArray();
						}
						//In special Roots mode we return HierarchicalArray object with root value, allowing application to modify the data structure later on
						//This mode is used in situations where we are also modifying the data structure
						if (multiLeve != null)
							multiLeve = new HierarchicalArray(multiLeve.Root, array);
						// The array is returned here, so an array root never reaches the
						// single-object path below.
						return multiLeve ?? (object)array;
					}
				}

				//If object is null and null conditional operator is used, return null object
				if (nullConditional && IsNullValue(root))
					return root;

				// Non-array root, or iteration disabled: evaluate once with root as context.
				return evaluateChildExpression(this, expression, root);
			});
		}
		#endregion
		#region Expression Visitors

		/// <summary>
		/// Runs after a node has produced Result: applies its chained lookups in order, each on the
		/// previous result, then evaluates the in-context child with that result as root.
		/// </summary>
		protected override void OnLogicalExpressionVisited(LogicalExpression expression)
		{
			//Execute possible lookup expressions for this expression
			var lookupExpressions = expression.LookupExpressions;
			if (lookupExpressions != null)
			{
				lookupExpressions.Each(expr =>
				{
					Result = PerformLookup(Result, expr);
				});
			}
			//If this expression has "ChildInContext" property, evaluate it in current context
			if (expression.ChildInContext != null)
			{
				try
				{
					// A ReturnException thrown from the child ends only this child evaluation, and
					// its value becomes the result.
					Result = Evaluate(GetChildExpression(expression.ChildInContext), Result, expression.ChildInContextChainType, true, expression.ChildInContextNullConditional);
				}
				catch (ReturnException e)
				{
					Result = e.ReturnValue;
				}
			}
		}

		/// <summary>
		/// Evaluates the lookup key expression with value as context root, then asks the context to
		/// look up that key in value.
		/// </summary>
		private object PerformLookup(object value, LookupExpression lookupExpression)
		{
			//Null conditional operator?
			if (lookupExpression.NullConditional && IsNullValue(value))
				return null;
			return WrapPossibleContextSwitching(() =>
			{
				//Before evaluating child node we need to set aside the context, because at least EvaluationVisitor implementation
				//uses context root as a source for lookups
				var objectType = CurrentContext.GetCalculationContextTypeForObject(value);
				if (CurrentContext.Type != objectType)
					CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(value, objectType);
				CurrentContext.Root = value;

				// value is wrapped in a one-element array, so the key expression runs through the
				// array iteration path with value as its item.
				var evaluated = Evaluate(GetChildExpression(lookupExpression.Expression), new[] { value });
				//And perform the lookup
				return CurrentContext.PerformLookup(value, evaluated);
			});
		}
		#endregion

		#region Overrides

		/// <summary>
		/// ICalcObject instances are ordered by CalcId, and null or non-ICalcObject values sort
		/// before them. Nulls otherwise sort first, and a BasicSingletonResult on either side
		/// decides via its own CompareTo.
		/// </summary>
		public override int CompareUsingMostPreciseType(object a, object b)
		{
			var aa = a as ICalcObject;
			var bb = b as ICalcObject;
			if (aa != null || bb != null)
			{
				//Compare using calc ids
				if (aa == bb)
					return 0;
				if (aa == null)
					return -1;
				if (bb == null)
					return 1;
				return base.CompareUsingMostPreciseType(aa.CalcId, bb.CalcId);
			}

			if (a == null)
				return b == null ? 0 : -1;
			if (b == null)
				return 1;
			//Comparable singleton logic?
			if (a is BasicSingletonResult)
				return ((BasicSingletonResult) a).CompareTo(b);
			// The operands are swapped here, so this CompareTo call answers from b's side.
			if (b is BasicSingletonResult)
				return -((BasicSingletonResult) b).CompareTo(a);

			return base.CompareUsingMostPreciseType(a, b);
		}

		protected override void OnUnknownProperty(string propertyName)
		{
			throw new CalculationException($"Property \"{propertyName}\" was not defined in {CurrentContext.ContextTypeName} calculation context");
		}

		protected override void OnUnknownFunction(Function function, FunctionArgs args)
		{
			// For example, "Function \"f\" taking 1 argument"; a null parameter array is reported
			// as 0 arguments.
			throw new CalculationException(
				$"Function \"{function.Identifier.OriginalName}\" taking {args.Parameters?.Length??0} {(args.Parameters?.Length == 1 ? "argument" : "arguments")} was not defined in {CurrentContext.ContextTypeName} calculation context");
		}

		public override void Visit(FunctionDefinitionExpression expression)
		{
			CalculationException.WrapException(() =>
			{
				// The defined function is the node's result, so a lookup chained to the definition
				// applies to it.
				Result = expression.DefineFunction(CurrentContext);
			},()=>$"function definition \"{expression}\" in context \"{CurrentContext}\"", expression);
			
			//If there's function call with lookup, we need to perform method call and then proceed to lookup"
			OnLogicalExpressionVisited(expression);
		}

		public override void Visit(AssignmentExpression expression)
		{
			CalculationException.WrapException(() =>
			{
				Result = expression.SetVariable(CurrentContext);
				//If there's function call with lookup, we need to perform method call and then proceed to lookup"
				OnLogicalExpressionVisited(expression);
				// Assignments form a chain through Next; each is evaluated after the previous
				// one's lookups, so the last one's Result remains.
				if (expression.Next != null)
					Visit(expression.Next); //Next node
			},()=>$"assignment expression: {expression}",expression);
		}

		/// <summary>
		/// Scoped action runs in a child context sharing the current Root, so variables it defines
		/// are dropped when the scope ends.
		/// </summary>
		protected override void CreateScope(Action scopedAction)
		{
			//Create childcontext and invoke action in that
			WrapPossibleContextSwitching(() => { CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(CurrentContext.Root); scopedAction(); return true; });
		}

		#endregion

		#region Data structure initialization

		/// <summary>
		/// Evaluate dictionary expression contents
		/// </summary>
		/// <param name="dictionaryExpression"></param>
		public override void Visit(DictionaryExpression dictionaryExpression)
		{
			WrapPossibleContextSwitching(() =>
			{
				// Values are written into this dictionary while it is already the root of the
				// evaluation context, so value expressions can refer to it.
				var dictionary = new ConcurrentDictionary<object, object>();
				var originalContext = CurrentContext;
				CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(dictionary,
					dictionaryContext: true);
				try
				{
					dictionaryExpression.Contents.Each(item =>
					{
						CalculationException.WrapException(() =>
						{
							//Evaluate key. Note, item1 and item2 are null conditional expressions and that is
							//handled here
							item.Item1.Accept(this);
						},()=>$"dictionary key initialization  \"{item.Item1}\" in context \"{CurrentContext}\"", item.Item1);
						var key = Result;
						CalculationException.WrapException(() =>
						{
							//And evaluate value
							item.Item2.Accept(this);
						},()=>$"dictionary value initialization  \"{item.Item2}\" for key \"{key}\" in context \"{CurrentContext}\"", item.Item2);
						// Keys are normalized to their most precise type so numerically equal keys
						// of different types land in one slot; a repeated key overwrites the
						// earlier value.
						dictionary[key.ConvertToMostPreciseType()] = Result;
					});
				}
				finally
				{
					// Restores the outer context before the dictionary's lookups run, so they
					// resolve in the caller's context.
					CurrentContext = originalContext;
				}

				Result = dictionary;
				return true;
			});
			//Do lookups
			OnLogicalExpressionVisited(dictionaryExpression);
		}
		#endregion
	}
}
