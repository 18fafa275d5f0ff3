/*
 * Evaluates parsed expression trees by visiting each node type and leaving the node's value in the
 * public Result field, which a parent reads right after calling Accept on a child. CurrentContext
 * supplies variables, the root object and the current scope. Visits that open a scope or move to
 * another root object swap the context and restore it, along with its Root, through
 * WrapPossibleContextSwitching. Arithmetic, comparison and bitwise operators go through the nested
 * ArrayBinaryOperators and ArrayUnaryOperators, which apply them item by item over arrays. After
 * most node visits, OnLogicalExpressionVisited applies index lookups and walks the dot chain,
 * evaluating each link against the previous Result and iterating arrays item by item, in parallel
 * when ParallelTaskSize is set. Return, break and continue travel as exceptions that loops, switch
 * and the chaining loop catch.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain.Optimizations;
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// Result, stackDepth, exception and CurrentContext are per-instance state written during every
    /// visit, so the parallel branch of EvaluateForArrayRoot gives each segment its own child
    /// visitor rather than sharing this one.
    /// </summary>
    public class EvaluationVisitor : LogicalExpressionVisitor
    {
        /// <summary>
        /// Only computes the answer when objIsEnumerable is null; a known true or false is returned
        /// as is and obj is left alone. A HierarchicalArray is replaced through the ref parameter
        /// by its inner Array, so callers then work on the plain array. Strings and dictionaries
        /// count as scalars, so "ab" + [1] does not iterate characters. Examples: a string gives
        /// false, an int[] gives true, and passing false for an array returns false without looking
        /// at it.
        /// </summary>
        public static bool? IsEnumerable(ref object obj, bool? objIsEnumerable)
        {
            if (objIsEnumerable == null)
            {
                if (obj is HierarchicalArray harray)
                {
                    obj = harray.Array;
                    objIsEnumerable = true;
                }
                else
                {
                    objIsEnumerable = obj is IEnumerable && !(obj is string) && !(obj is IDictionary);
                }
            }

            return objIsEnumerable;
        }

        /// <summary>
        /// Segment size for the next array-root evaluation. EvaluateForArrayRoot and
        /// EvaluateForScalarRoot both reset it to 0, so a value set here affects only one
        /// evaluation, and nested evaluations inside it run sequentially. Zero or less means
        /// sequential.
        /// </summary>
        public int ParallelTaskSize { get; set; }

        /// <summary>
        /// True only for boxed decimal, double and float; null and every integer type give false.
        /// Divide uses it to decide whether to turn the left operand into a double first.
        /// </summary>
        private static bool IsReal(object value)
        {
            if (value == null) return false;

            TypeCode typeCode = Type.GetTypeCode(value.GetType());
            return typeCode == TypeCode.Decimal || typeCode == TypeCode.Double || typeCode == TypeCode.Single;
        }

        /// <summary>
        /// Treats null and the two sentinel singletons alike, compared by reference. Bitwise
        /// operators, null coalescing, TimeSpan arithmetic and null-conditional chaining all use
        /// this test.
        /// </summary>
        public static bool IsNullValue(object val)
        {
            return val == null || val == EmptyResult.Instance || val == RemoveLeafResult.Instance;
        }

        /// <summary>
        /// Order matters: GetMostPreciseType returns the first entry that either operand has, so
        /// double wins over bool, string and decimal, and decimal is chosen only when neither side
        /// is one of the first three.
        /// </summary>
        private static readonly Type[] CommonTypes = {
                                                         typeof(double), 
                                                         typeof(bool), 
                                                         typeof(string),
                                                         typeof(decimal)};

        /// <summary>
        /// Limit on how many Evaluate(LogicalExpression) calls may be active on this visitor at
        /// once.
        /// </summary>
        private const int MAX_STACK_DEPTH = 300;

        /// <summary>
        /// Incremented on entry to Evaluate(LogicalExpression) and decremented in its finally
        /// block, so it is back to 0 once the outermost call returns.
        /// </summary>
        private int stackDepth;

        /// <summary>
        /// Holds the overflow exception until the outermost Evaluate call is reached, where it is
        /// thrown and cleared.
        /// </summary>
        private Exception exception;

        /// <summary>
        /// Gets the current CalculationContext.
        /// </summary>
        /// <value>The CalculationContext property.</value>
        public BaseContext CurrentContext
        {
            get => _currentContext;

	        set
            {
                _currentContext = value;

                // A context belongs to one visitor at a time: when one bound elsewhere is assigned
                // here, the previous visitor first loses its CurrentContext, then the context is
                // pointed at this visitor. Assigning null, or a context already bound here, only
                // stores the field.
                if (value != null && value.Visitor != this)
                {
                    // to be sure that the context is not hollowing on a different visitor
                    value.Visitor?.CurrentContext = null;

                    value.Visitor = this;
                }
            }
        }

        private BaseContext _currentContext;

        /// <summary>
        /// Every Visit overwrites this field, and parents read it immediately after Accept, so
        /// another Accept between the child visit and the read replaces the value that was wanted.
        /// </summary>
        public object Result;

        /// <summary>
        /// Gets or sets a value indicating whether to allow entire ast caching. 
        /// 
        /// Ast contents are alowed to be cached according to their respective visitor state (AllowCachingByDefault) or 
        /// they can resolve according to their parsing state (ResolutionModeNeeded)
        /// 
        /// </summary>
        public bool AllowAstCaching { get; }

        /// <summary>
        /// Named values that DoVisitIdentifier checks before asking the context; Block also hands
        /// them to each Expression it builds for its statements.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; }

        /// <summary>
        /// Assigning through the property rather than the field binds the given context to this
        /// visitor.
        /// </summary>
        public EvaluationVisitor(BaseContext context, bool allowAstCaching = true)
            : base()
        {
            CurrentContext = context;
            AllowAstCaching = allowAstCaching;
        }

        /// <summary>
        /// Only concrete node types can be evaluated; reaching the abstract base type is an error.
        /// </summary>
        public override void Visit(LogicalExpression expression)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void Visit(FunctionDefinitionExpression expression)
        {
            // Result becomes whatever DefineFunction returns; the error text is passed as a
            // lambda, so the context string is built by WrapException rather than on every call.
            CalculationException.WrapException(() => {Result = expression.DefineFunction(CurrentContext);}, () => $"function definition \"{expression}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", expression);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(IncrementDecrementExpression expression)
        {
            // SetVariable both stores the new value and returns the value placed in Result;
            // lookups and chaining run inside the wrapper, so their failures are reported against
            // this expression.
            CalculationException.WrapException(() =>
            {
                Result = expression.SetVariable(CurrentContext);
                OnLogicalExpressionVisited(expression);
            }, () => $"expression: {expression}", expression);
        }

        public override void Visit(ReturnStatement statement)
        {
            // A bare return carries EmptyResult. The value leaves through ReturnException rather
            // than Result, so every enclosing loop, block and wrapper unwinds until a handler such
            // as the chaining loop in OnLogicalExpressionVisited catches it.
            object returnValue;
            if(statement.Expression != null)
            {
                statement.Expression.Accept(this);
                returnValue = Result;
            }
            else
            {
                returnValue = EmptyResult.Instance;
            }
            throw new ReturnException(returnValue);
        }

        public override void Visit(IfStatement statement)
        {
            CalculationException.WrapException(() => {statement.Condition.Accept(this);}, () => $"condition expression of an if statement: {statement.Condition}", statement.Condition);
            // Any value is accepted as a condition through Convert.ToBoolean; a value that cannot
            // convert, such as most strings, throws here.
            var testValue = Convert.ToBoolean(Result);
            if(testValue)
            {
                CalculationException.WrapException(() =>
                {
                    statement.TrueStatement.Accept(this);
                }, () => $"true statement of an if statement: {statement.TrueStatement}", statement.TrueStatement);
            }
            else if(statement.FalseStatement != null)
            {
                CalculationException.WrapException(() =>
                {
                    statement.FalseStatement.Accept(this);
                }, () => $"false statement of an if statement: {statement.FalseStatement}", statement.FalseStatement);
            }
            else
            {
                // An if without else whose condition is false still gives a defined value,
                // EmptyResult, instead of leaving the condition's boolean in Result.
                Result = EmptyResult.Instance;
            }
        }

        public override void Visit(WhileStatement statement)
        {
            CalculationException.WrapException(() => {statement.Condition.Accept(this);}, () => $"condition expression of a while statement: {statement.Condition}", statement.Condition);
            bool doBreak = false;
            // The loop value starts as EmptyResult when the body never runs; otherwise each
            // completed body run replaces it, so while (i < 3) i++ yields the value of the last
            // increment.
            object computation = Convert.ToBoolean(Result) ? Result : EmptyResult.Instance;
            while(Convert.ToBoolean(Result))
            {
                // BreakException and ContinueException are caught inside the wrapper, so neither
                // is wrapped as a calculation error; continue just falls through to the next
                // condition check.
                CalculationException.WrapException(() =>
                {
                    try
                    {
                        statement.Statement.Accept(this);
                        computation = Result;
                    }
                    catch(BreakException)
                    {
                        doBreak = true;
                    }
                    catch(ContinueException)
                    {
                    }
                }, () => $"body statement a while statement: {statement.Condition}", statement.Condition);
                if(doBreak) break;
                // The body overwrote Result, so the condition must be evaluated again before the
                // while test reads Result.
                CalculationException.WrapException(() => {statement.Condition.Accept(this);}, () => $"condition expression of a while statement: {statement.Condition}", statement.Condition);
            }
            // The statement's value is the last completed body result, not the false condition
            // that ended the loop.
            Result = computation;
        }

        /// <summary>
        /// A for loop runs in its own scope, so the loop variable does not outlive the loop. A
        /// missing condition sets Result to EmptyResult, which counts as true, so a loop without a
        /// condition runs until break.
        /// </summary>
        public override void Visit(ForStatement statement)
        {
            // The whole loop, including the initializer, runs in a child scope, so a variable
            // declared in the initializer is gone after the scope is restored.
            object computation = Result;
            CreateScope(() =>
            {
                statement.VariableInitialization?.Accept(this);
                if(statement.Condition != null) CalculationException.WrapException(() => {statement.Condition.Accept(this);}, () => $"condition expression of a For statement: {statement.Condition}", statement.Condition);
                else Result = EmptyResult.Instance;
                // A missing condition also takes this path, so in both cases the loop value starts
                // as EmptyResult and only a completed body run replaces it.
                if(Result == EmptyResult.Instance || !Convert.ToBoolean(Result))
                {
                    computation = EmptyResult.Instance;
                }

                // EmptyResult is tested first so Convert.ToBoolean never receives the sentinel.
                while(Result == EmptyResult.Instance || Convert.ToBoolean(Result))
                {
                    // Reset for each iteration; the lambda below sets it and the loop tests it
                    // right after the wrapper returns.
                    bool doBreak = false;
                    CalculationException.WrapException(() =>
                    {
                        try
                        {
                            statement.Statement.Accept(this);
                            computation = Result;
                        }
                        catch(BreakException)
                        {
                            doBreak = true;
                        }
                        catch(ContinueException)
                        {
                        }
                    }, () => $"body statement of a for statement: {statement.Condition}", statement.Condition);
                    if(doBreak) break;

                    // The update runs after a normal body run and also after continue, because
                    // ContinueException is swallowed inside the body wrapper; break skips it.
                    if(statement.VariableUpdation != null) CalculationException.WrapException(() => {statement.VariableUpdation.Accept(this);}, () => $"variable updation expression of a for statement: {statement.VariableUpdation}", statement.VariableUpdation);
                    if(statement.Condition != null) CalculationException.WrapException(() => {statement.Condition.Accept(this);}, () => $"condition expression of a For statement: {statement.Condition}", statement.Condition);
                    else Result = EmptyResult.Instance;
                }
            });
            // Set after CreateScope has restored the outer context, so the statement's value is
            // the last body result or EmptyResult.
            Result = computation;
        }

        public override void Visit(AssignmentExpression expression)
        {
            CalculationException.WrapException(() =>
            {
                Result = expression.SetVariable(CurrentContext);
                OnLogicalExpressionVisited(expression);
                // A following assignment in the Next chain is visited in turn, so Result ends as
                // the value of the last assignment in that chain.
                if(expression.Next != null) Visit(expression.Next);
            }, () => $"assignment expression: {expression}", expression);
        }

        public override void Visit(LookupExpression expression)
        {
            // Lookups are not visited as nodes; OnLogicalExpressionVisited applies them through
            // PerformLookup.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns the most precise of the two types.
        /// </summary>
        private static Type GetMostPreciseType(Type a, Type b)
        {
            // Example: int and decimal give decimal, decimal and double give double, bool and
            // string give bool because bool comes first in CommonTypes.
            foreach(Type highType in CommonTypes)
            {
                if(a == highType || b == highType)
                    return highType;
            }
            // Neither type is common, so b is converted to a's type: comparing an int with a long
            // converts the long to Int32, and Convert.ChangeType throws OverflowException when the
            // long is out of Int32 range.
            return a;
        }

        /// <summary>
        /// Compares the two objects for equallity using the most precise type of the two if needed
        /// </summary>
        /// <returns>0 if the two objects are equal, -1 if a is less then b, 1 if a is larger then b</returns>
        public virtual int CompareUsingMostPreciseType(object a, object b)
        {
            // Calc objects are handled before the null checks: if either side is one, the same
            // reference gives 0, a non-calc value (null included) sorts before a calc object, and
            // two distinct calc objects are ordered by comparing their CalcId values.
            var ac = a as ICalcObject;
            var bc = b as ICalcObject;
            if (ac != null || bc != null)
            {
                // calc objects are identified by their calc id only
                if (ReferenceEquals(ac,bc))
                    return 0;

                if (ac == null)
                    return -1;

                if (bc == null)
                    return 1;

                return BaseCompareUsingMostPreciseType(ac.CalcId, bc.CalcId);
            }

            // null values are the smallest ones
            if (a == null)
            {
                // Two nulls are equal, and null sorts below every non-null value.
                return b == null ? 0 : -1;
            }

            if (b == null)
                return 1;

            // the programmed routine changes to doubles on tha fly
            if (a is BasicSingletonResult s)
                return s.CompareTo(b);
            // When the singleton is on the right, r.CompareTo(a) is negated,
            // so the sign is that of comparing a to b.
            if (b is BasicSingletonResult r)
                return -r.CompareTo(a);

            // Example: 1 and 1.0 are both converted to double and compare as 0.
            return BaseCompareUsingMostPreciseType(a,b);
        }

        public override void Visit(TernaryExpression expression)
        {
            // Only the branch that the condition selects is evaluated, and its Result is left as
            // the value of the whole expression.
            expression.LeftExpression.Accept(this);
            if(Convert.ToBoolean(Result))
                expression.MiddleExpression.Accept(this);
            else
                expression.RightExpression.Accept(this);
            OnLogicalExpressionVisited(expression);
       }

        public override void Visit(ArrayExpression arrayExpression)
        {
            //use toarray to cache the result (no dalayed evaluation)
            Result = arrayExpression.Contents.Select(item =>
            {
                // The lambda reads the shared Result right after each item's Accept; ToArray runs
                // every item now, because a deferred sequence would run later, after Result had
                // been overwritten by other visits.
                item.Accept(this);
                return Result;
            }).ToArray();

            OnLogicalExpressionVisited(arrayExpression);
        }

        public override void Visit(DictionaryExpression dictionaryExpression)
        {
            // The dictionary is created first and passed to the child context, so key and value
            // expressions are evaluated with the dictionary being built in scope; the wrapper
            // restores the outer context and its Root.
            WrapPossibleContextSwitching(() =>
            {
                var dict = new ConcurrentDictionary<object, object>();
                var originalContext = CurrentContext;
                CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(dict, null, true);
                try
                {
                    dictionaryExpression.Contents.Each(item =>
                    {
                        CalculationException.WrapException(() => {item.Item1.Accept(this);}, () => $"dictionary key initialization  \"{item.Item1}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", item.Item1);
                        // The key is captured before the value expression runs, because evaluating
                        // the value overwrites Result.
                        var key = Result;
                        CalculationException.WrapException(() => {item.Item2.Accept(this);}, () => $"dictionary value initialization  \"{item.Item2}\" for key \"{key}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", item.Item2);
                        // The indexer overwrites, so a duplicate key keeps the value given last.
                        dict[Functions.ConvertToMostPreciseType(key)] = Result;
                    });
                }
                finally
                {
                    // Restores the outer context even when a key or value fails, before Result is
                    // set to the dictionary.
                    CurrentContext = originalContext;
                }

                Result = dict;

                return true;
            });

            OnLogicalExpressionVisited(dictionaryExpression);
        }

        public override void Visit(ExpressionList expressionList)
        {
            // Items run in order and Result keeps the last item's value; an empty list yields
            // EmptyResult rather than a stale earlier value.
            if(expressionList.Contents.Count > 0)
            {
                foreach(var expression in expressionList.Contents)
                {
                    CalculationException.WrapException(() => {expression.Accept(this);}, () => $"expression: {expression}", expression);
                }
            }
            else
            {
                Result = EmptyResult.Instance;
            }
            OnLogicalExpressionVisited(expressionList);
        }

        public override void Visit(BinaryExpression expression)
        {
            // A nested binary operand goes through Evaluate, so deep operator chains count toward
            // MAX_STACK_DEPTH and reset IsInObjectScope; other operands are visited directly.
            object getValue(LogicalExpression operand)
            {
                if(operand is BinaryExpression be)
                {
                    return Evaluate(be);
                }

                operand.Accept(this);
                return Result;
            }

            // lhs and rhs are functions, so an operand is evaluated only when its case calls it:
            // And skips rhs when the left is false, Or skips it when the left is true, and
            // NullCoalescing receives rhs itself, uncalled.
            object lhs() => getValue(expression.LeftExpression);
            object rhs() => getValue(expression.RightExpression);

            switch(expression.Type)
            {
                #region binary expression parsing

                case BinaryExpressionType.And:
                    Result = Convert.ToBoolean(lhs()) && Convert.ToBoolean(rhs());
                    break;
                case BinaryExpressionType.Or:
                    Result = Convert.ToBoolean(lhs()) || Convert.ToBoolean(rhs());
                    break;
                case BinaryExpressionType.Div:
                    Result = ArrayBinaryOperators.Divide(lhs(),rhs());
                    break;
                case BinaryExpressionType.Equal:
                    // Comparisons run item by item through Apply: [1, 2] == 1 gives [true, false],
                    // and two arrays of different length throw.
                    Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) == 0, lhs(), rhs());
                    break;
                case BinaryExpressionType.Greater:
                    Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) > 0, lhs(), rhs());
                    break;
                case BinaryExpressionType.GreaterOrEqual:
                    Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) >= 0, lhs(), rhs());
                    break;
                case BinaryExpressionType.Lesser:
                    Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) < 0, lhs(), rhs());
                    break;
                case BinaryExpressionType.LesserOrEqual:
                    Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) <= 0, lhs(), rhs());
                    break;
                case BinaryExpressionType.Minus:
                    Result = ArrayBinaryOperators.Subtract(lhs(),rhs());
                    break;
                case BinaryExpressionType.Modulo:
                    Result = ArrayBinaryOperators.Apply(Numbers.Modulo,lhs(),rhs());
                    break;
                case BinaryExpressionType.NotEqual:
                    Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) != 0, lhs(), rhs());
                    break;
                case BinaryExpressionType.Plus:
                    Result = ArrayBinaryOperators.Add(lhs(),rhs());
                    break;
                case BinaryExpressionType.Times:
                    Result = ArrayBinaryOperators.Multiply(lhs(),rhs());
                    break;
                case BinaryExpressionType.BitwiseAnd:
                    // Both operands are converted to UInt16, so a negative value or one above
                    // 65535 makes Convert throw OverflowException; the result is an int, for
                    // example 6 & 3 gives 2, and a null-like operand gives null.
                    Result = ArrayBinaryOperators.Apply((a, b) => (!IsNullValue(a) && !IsNullValue(b)) ? Convert.ToUInt16(a) & Convert.ToUInt16(b) : (object)null, lhs(), rhs());
                    break;
                case BinaryExpressionType.BitwiseOr:
                    Result = ArrayBinaryOperators.Apply((a, b) => (!IsNullValue(a) && !IsNullValue(b)) ? Convert.ToUInt16(a) | Convert.ToUInt16(b) : (object)null, lhs(), rhs());
                    break;
                case BinaryExpressionType.BitwiseXOr:
                    Result = ArrayBinaryOperators.Apply((a, b) => (!IsNullValue(a) && !IsNullValue(b)) ? Convert.ToUInt16(a) ^ Convert.ToUInt16(b) : (object)null, lhs(), rhs());
                    break;
                case BinaryExpressionType.LeftShift:
                    // The shift count is converted to UInt16 too; 1 << 3 gives 8.
                    Result = ArrayBinaryOperators.Apply((a, b) => (!IsNullValue(a) && !IsNullValue(b)) ? Convert.ToUInt16(a) << Convert.ToUInt16(b) : (object)null, lhs(), rhs());
                    break;
                case BinaryExpressionType.RightShift:
                    Result = ArrayBinaryOperators.Apply((a, b) => (!IsNullValue(a) && !IsNullValue(b)) ? Convert.ToUInt16(a) >> Convert.ToUInt16(b) : (object)null, lhs(), rhs());
                    break;
                case BinaryExpressionType.NullCoalescing:
                    // rhs is passed as a delegate so the right side is evaluated only when a
                    // null-like value needs it.
                    Result = ArrayBinaryOperators.NullCoalescing(lhs(), rhs);
                    break;
                #endregion
            }
            // Lookups and chaining apply to the operator's result, not to either operand.
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression)
        {
            // The operand is evaluated once, and its Result is what the operator works on.
            expression.Expression.Accept(this);
            switch(expression.Type)
            {
                case UnaryExpressionType.Not:
                    Result = ArrayUnaryOperators.Apply(operand => !Convert.ToBoolean(operand), Result);
                    break;
                case UnaryExpressionType.Negate:
                    // Negation is computed as 0 minus the operand, so it follows the numeric rules
                    // of Numbers.Subtract.
                    Result = ArrayUnaryOperators.Apply(operand => Numbers.Subtract(0, operand), Result);
                    break;
                case UnaryExpressionType.BitwiseNot:
                    // ~ on a UInt16 yields an int, so ~0 gives -1; values outside 0 to 65535 throw
                    // during conversion.
                    Result = ArrayUnaryOperators.Apply(operand => ~Convert.ToUInt16(operand), Result);
                    break;
            }
            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Applies a unary operator to each element of a sequence, recursing into nested sequences;
        /// a HierarchicalArray operand loses its wrapper and comes back as a plain object[].
        /// </summary>
        private static class ArrayUnaryOperators
        {
            public static object Apply(Func<object, object> evalFunc, object operand)
            {
                if (IsEnumerable(ref operand, null) == true)
                {
                    if (operand is Array)
                    {
                        return ((Array)operand).Cast<object>().Select(item => Apply(evalFunc, item)).ToArray();
                    }

                    if (operand is IEnumerable)
                    {
                        return ((IEnumerable)operand).Cast<object>().Select(item => Apply(evalFunc, item)).ToArray();
                    }
                  
                }

                // Strings, dictionaries and every other non-sequence reach evalFunc whole.
                return evalFunc(operand);
            }
        }

        /// <summary>
        /// Broadcasting rules shared by all operators: two sequences are paired index by index and
        /// must have equal lengths, one sequence and a scalar apply the scalar to each item, and
        /// sequence results are object[]. The optional flags carry an already known answer into
        /// recursive calls, so false marks a side that was already found to be a scalar.
        /// </summary>
        public static class ArrayBinaryOperators
        {
            private static void PrepareForTwoArrayIteration(object lhs, object rhs, out object[] lhsArray, out object[] rhsArray)
            {
                // Both sides are copied to arrays here; a lazy sequence runs once.
                lhsArray = ((IEnumerable) lhs).Cast<object>().ToArray();
                rhsArray = ((IEnumerable) rhs).Cast<object>().ToArray();
                if(lhsArray.Length != rhsArray.Length)
                {
                    // Example: [1, 2] + [1, 2, 3] throws with lengths 2 and 3.
                    throw new CalculationException($"Unable to operate on arrays having different lengths {lhsArray.Length} and {rhsArray.Length}", ExceptionCodes.CalculationException);
                }
            }

            public static object Add(object lhs, object rhs, bool? lhsIsEnumerable = null, bool? rhsIsEnumerable = null)
            {
                // rhs is classified first because string concatenation depends on it: "a" + 1
                // gives "a1", while "a" + [1, 2] goes through the sequence branch and gives ["a1",
                // "a2"].
                rhsIsEnumerable = IsEnumerable(ref rhs, rhsIsEnumerable);

                if(lhs is string && rhsIsEnumerable == false) return (string) lhs + rhs;

                if (rhsIsEnumerable == true)
                {
                    lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);

                    if (lhsIsEnumerable == true)
                    { 
                        PrepareForTwoArrayIteration(lhs, rhs, out object[] lhsArray, out object[] rhsArray);
                        // Pairs are added through Add again, so nested arrays are combined
                        // recursively.
                        return lhsArray.Zip(rhsArray, (a, b) => Add(a, b)).ToArray();
                    }

                    return ((IEnumerable)rhs).Cast<object>().Select(item => Add(lhs, item, false)).ToArray();
                }

                // A null-like right side gives null; any other non-TimeSpan right side makes the
                // cast throw InvalidCastException.
                if (lhs is TimeSpan tsLhs)
                    return IsNullValue(rhs) ? (object)null : tsLhs + (TimeSpan) rhs;

                lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                // Only the left operand is tested for TimeSpan in Add, so a TimeSpan on the right
                // with a number on the left is passed to Numbers.Add.
                if (lhsIsEnumerable != true)
                    return Numbers.Add(lhs, rhs);

                // Example: [1, 2] + 1 adds 1 to each item.
                return ((IEnumerable)lhs).Cast<object>().Select(item => Add(item, rhs, rhsIsEnumerable: false)).ToArray();
            }
            public static object Subtract(object lhs, object rhs, bool? lhsIsEnumerable = null,bool? rhsIsEnumerable = null)
            {
                // Same broadcasting as Add, but with no string rule.
                rhsIsEnumerable = IsEnumerable(ref rhs, rhsIsEnumerable);

                if(rhsIsEnumerable == true)
                {
                    lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                    if(lhsIsEnumerable == true)
                    {
                        PrepareForTwoArrayIteration(lhs, rhs, out object[] lhsArray, out object[] rhsArray);
                        return lhsArray.Zip(rhsArray, (a, b) => Subtract(a, b)).ToArray();
                    }

                    // A scalar minus an array subtracts each item from the scalar: 10 - [1, 2]
                    // gives [9, 8].
                    return ((IEnumerable)rhs).Cast<object>().Select(item => Subtract(lhs, item, lhsIsEnumerable: false)).ToArray();
                }
                // TimeSpan minus TimeSpan gives a TimeSpan; a null-like right side gives null.
                if (lhs is TimeSpan tsLhs)
                    return IsNullValue(rhs) ? (object)null : tsLhs - (TimeSpan) rhs;

                lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                if(lhsIsEnumerable != true)
                    return Numbers.Subtract(lhs, rhs);

                return ((IEnumerable)lhs).Cast<object>().Select(item => Subtract(item, rhs, rhsIsEnumerable: false)).ToArray();
            }

            public static object Multiply(object lhs, object rhs, bool? lhsIsEnumerable = null, bool? rhsIsEnumerable = null)
            {
                rhsIsEnumerable = IsEnumerable(ref rhs, rhsIsEnumerable);

                // A string on the left with a scalar right side bypasses broadcasting and TimeSpan
                // handling and goes straight to Numbers.Multiply.
                if(lhs is string && rhsIsEnumerable == false) return Numbers.Multiply(lhs, rhs);

                if (rhsIsEnumerable == true)
                {
                    lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                    if(lhsIsEnumerable == true)
                    {
                        PrepareForTwoArrayIteration(lhs, rhs, out object[] lhsArray, out object[] rhsArray);
                        return lhsArray.Zip(rhsArray, (a, b) => Multiply(a, b)).ToArray();
                    }

                    return ((IEnumerable) rhs).Cast<object>().Select(item => Multiply(lhs, item, lhsIsEnumerable: false)).ToArray();
                }
                // A TimeSpan is scaled through Double, so fractions of the factor are kept. For
                // example, 10 minutes * 1.5 gives 15 minutes.
                if (lhs is TimeSpan tsLhs)
                    return IsNullValue(rhs) ? (object) null : TimeSpan.FromTicks(Convert.ToInt64(Numbers.Multiply(tsLhs.Ticks, Convert.ToDouble(rhs))));
                // The factor can stand on either side: 2 * 10 minutes gives 20 minutes as well.
                if (rhs is TimeSpan tsRhs)
                    return IsNullValue(lhs) ? (object)null : TimeSpan.FromTicks(Convert.ToInt64(Numbers.Multiply(tsRhs.Ticks, Convert.ToDouble(lhs))));

                lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                if(lhsIsEnumerable == true)
                    return ((IEnumerable) lhs).Cast<object>().Select(item => Multiply(item, rhs, rhsIsEnumerable: false)).ToArray();

                return Numbers.Multiply(lhs, rhs);
            }

            public static object Divide(object lhs, object rhs, bool? lhsIsEnumerable = null,bool? rhsIsEnumerable = null)
            {
                rhsIsEnumerable = IsEnumerable(ref rhs, rhsIsEnumerable);

                // A string divided by a scalar goes straight to Numbers.Divide.
                if(lhs is string && rhsIsEnumerable == false) return Numbers.Divide(lhs, rhs);

                if (rhsIsEnumerable == true)
                {
                    lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                    if (lhsIsEnumerable == true)
                    {
                        PrepareForTwoArrayIteration(lhs, rhs, out object[] lhsArray, out object[] rhsArray);
                        return lhsArray.Zip(rhsArray, (a, b) => Divide(a, b)).ToArray();
                    }

                    return ((IEnumerable)rhs).Cast<object>().Select(item => Divide(lhs, item, lhsIsEnumerable:false)).ToArray();
                }

                // A TimeSpan divided by a TimeSpan gives a plain ratio (30 minutes / 10 minutes
                // gives 3), divided by a number gives a TimeSpan, and divided by something
                // null-like gives null.
                if (lhs is TimeSpan tsLhs)
                {
                    if (IsNullValue(rhs))
                        return null;
                    if (rhs is TimeSpan t)
                        //we have to be carefull converting into doubles and back because not every
                        // timespan value is otherwise convertible into decimal ticks.
                        return Numbers.Divide((double)tsLhs.Ticks, t.Ticks);

                    return TimeSpan.FromTicks(Convert.ToInt64(Numbers.Divide(tsLhs.Ticks, Convert.ToDouble(rhs))));
                }

                // A number cannot be divided by a TimeSpan: a null-like left side gives null and
                // anything else throws FormatException.
                if (rhs is TimeSpan)
                {
                    if (IsNullValue(lhs))
                        return null;
                    throw new FormatException("Unable to divide by TimeSpan");
                }

                // The left side is classified only here, after the TimeSpan checks, so an array
                // divided by a scalar reaches this branch.
                lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);
                if (lhsIsEnumerable == true)
                    return ((IEnumerable)lhs).Cast<object>().Select(item => Divide(item, rhs, rhsIsEnumerable: false)).ToArray();

                // de facto divide operator has to be a double-floating point division since culture specific integer division is almost never desired
                if (!IsReal(lhs) && !IsReal(rhs))
                    return Numbers.Divide(lhs == null ? (object)null : Convert.ToDouble(lhs), rhs);

                // At least one operand is already decimal, double or float, so no conversion is
                // applied.
                return Numbers.Divide(lhs, rhs);
            }

            public static object NullCoalescing(object lhs, Func<object> right, object rhs = null, bool rhsInitialized = false, bool? lhsIsEnumerable = null)
            {
                // For a sequence the right side is evaluated once and reused for each item, so [1,
                // null, 3] ?? 0 gives [1, 0, 3] with a single evaluation of 0.
                lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);

                if(lhsIsEnumerable == true)
                {
                    rhs = right();
                    return ((IEnumerable)lhs).Cast<object>().Select(item => NullCoalescing(item, right, rhs, true)).ToArray();
                }

                // For a scalar the right side is evaluated only when the left is null-like; a
                // non-null left side leaves right() uncalled.
                return IsNullValue(lhs) ? (rhsInitialized ? rhs : right()) : lhs;
            }

            /// <summary>
            /// Removes null-like entries at every level: a null-like leaf becomes RemoveLeafResult
            /// and its parent filters it out. [1, null, [null]] gives [1, []], because the emptied
            /// inner array is kept, and a null-like top-level value gives RemoveLeafResult itself.
            /// </summary>
            public static object NullCoalescingWithRemoval(object obj)
            {
                var harray = obj as HierarchicalArray;
                if(harray != null)
                {
                    obj = harray.Array;
                }

                if((obj != null) && obj is IEnumerable && !(obj is string))
                {
                    var res = ((IEnumerable)obj).Cast<object>().Select(NullCoalescingWithRemoval).Where(item => item != RemoveLeafResult.Instance).ToArray();

                    // A HierarchicalArray is rebuilt around the filtered items with its original
                    // Root.
                    return harray != null ? (object) (new HierarchicalArray(harray.Root, res)) : res;
                }

                return IsNullValue(obj) ? RemoveLeafResult.Instance : obj;
            }

            /// <summary>
            /// Both sides are classified up front; the broadcasting then matches Add, so evalFunc
            /// only ever receives two scalars.
            /// </summary>
            public static object Apply(Func<object, object, object> evalFunc, object lhs, object rhs, bool? lhsIsEnumerable = null,bool? rhsIsEnumerable = null)
            {
                rhsIsEnumerable = IsEnumerable(ref rhs, rhsIsEnumerable);
                lhsIsEnumerable = IsEnumerable(ref lhs, lhsIsEnumerable);

                if (rhsIsEnumerable == true)
                {
                    if (lhsIsEnumerable == true)
                    {
                        PrepareForTwoArrayIteration(lhs, rhs, out object[] lhsArray, out object[] rhsArray);
                        return lhsArray.Zip(rhsArray, (a, b) => Apply(evalFunc, a, b)).ToArray();

                    }

                      return ((IEnumerable)rhs).Cast<object>().Select(item => Apply(evalFunc, lhs, item, lhsIsEnumerable: false)).ToArray();
                }

                if (lhsIsEnumerable == true)
                    return ((IEnumerable)lhs).Cast<object>().Select(item => Apply(evalFunc, item, rhs, rhsIsEnumerable: false)).ToArray();

                return evalFunc(lhs, rhs);
            }
        }

        public override void Visit(ValueExpression expression)
        {
            // The literal's stored value becomes Result with no conversion.
            Result = expression.Value;
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(Function function)
        {
            // Arguments are passed as unevaluated expressions; whichever function handles the call
            // decides whether and when to evaluate them.
            var args = new FunctionArgs(function.Expressions.Length);
            for(int i = 0; i < function.Expressions.Length; i++)
            {
                args.Parameters[i] = function.Expressions[i];
            }

            CalculationException.WrapException(() =>
            {
                OnEvaluateFunction(function, args);
            },
                () => $"function \"{function.Identifier?.OriginalName ?? "<dynamic>"}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", function.Identifier);

            OnLogicalExpressionVisited(function);
        }

        /// <summary>
        /// Tries, in this order: built-ins bound to the type of the current context or one of its
        /// visible parents, then built-ins without a context name, then a function-valued
        /// expression, then for a call with no identifier the arguments in sequence, and finally
        /// the context's own EvaluateFunction. A candidate that declines sets args.WasNotHandled,
        /// which is cleared before the next one is tried. If nothing supplies a result,
        /// OnUnknownFunction is called.
        /// </summary>
        protected void OnEvaluateFunction(Function function, FunctionArgs args)
        {
            bool EvaluateForContext(BaseContext currentContext, bool allowBaseContext)
            {
                // && binds tighter than ||, so the filter is (allowBaseContext and no context
                // name) or a context name equal to currentType; with allowBaseContext false only
                // type-bound built-ins match.
                string currentType = currentContext?.ContextTypeName ?? "Base";

                // get build in functions matching current type or specified type if allowed
                var suitableBuiltInFunctions =
                    from f in function.MatchingBuiltInFunctions
                    let ctxName = f.ContextName
                    where allowBaseContext && ctxName == null || currentType == ctxName
                    select f;

                foreach(var builtInFunc in suitableBuiltInFunctions)
                {
                    Result = builtInFunc.Evaluate(currentContext, args);
                    if(!args.WasNotHandled)
                    {
                        // A built-in can set RestoreContext to make the context it ran in current
                        // again; the flag is cleared so the switch happens once.
                        if(currentContext != null && currentContext.RestoreContext)
                        {
                            currentContext.RestoreContext = false;
                            CurrentContext = currentContext;
                        }

                        return true;
                    }

                    args.WasNotHandled = false;
                }

                return false;
            }

            if (function.MatchingBuiltInFunctions != null)
            {
                // Each context in the visible chain is tried with type-bound built-ins only; the
                // final call on CurrentContext also admits context-free ones, so a type-bound
                // match anywhere in the chain wins over a generic one.
                if (CurrentContext?.VisibleParentContext != null)
                {
                    // iterate through context and its super contexts to match the function
                    var curCtx = CurrentContext;
                    do
                    {
                        if (EvaluateForContext(curCtx, false)) return;

                        curCtx = curCtx?.VisibleParentContext;
                    }
                    while (curCtx != null);
                }

                if (EvaluateForContext(CurrentContext, true)) return;
            }

            var fd = function.FunctionDefinition;
            if (fd != null)
            {
                fd.Accept(this);
                // The function expression must evaluate to a FunctionDefinition; any other value
                // throws.
                var func = Result as FunctionDefinition;
                if (func == null)
                {
                    throw new CalculationException(
                        $"Function definition excepted as result of expression: {function.FunctionDefinition}", ExceptionCodes.CalculationException);
                }
                Result = func.Evaluate(CurrentContext, args);

                // A definition that declines the call lets resolution continue to the steps below.
                if (args.WasNotHandled)
                {
                    args.WasNotHandled = false;
                }
                else return;
            }

            // With no identifier, the arguments are evaluated in order and the last value is the
            // result; with no arguments the result is null.
            if(function.Identifier == null)
            {
                object lastRes = null;
                foreach(var expression in args.Parameters)
                {
                    lastRes = Evaluate(expression);
                }

                Result = lastRes;
            }
            else
            {
                if(CurrentContext != null)
                {
                    // The identifier is recorded on the context before the lookup; a result counts
                    // only if EvaluateFunction returns true.
                    CurrentContext.CurrentIdentifier = function.Identifier;
                    if(CurrentContext.EvaluateFunction(function.Identifier.Name, args, out object funcResult))
                        args.Result = funcResult;
                }

                // Only args.HasResult decides whether the call succeeded.
                if (args.HasResult)
                {
                    Result = args.Result;
                    return;
                }
                OnUnknownFunction(function, args);
            }
        }

        public override void Visit(Block statement)
        {
            // An empty or null block evaluates nothing and leaves Result as it was.
            if(statement.Statements?.Any() ?? false)
            {
                CreateScope(() =>
                {
                    foreach(var statementExpression in statement.Statements)
                    {
                        CalculationException.WrapException(() =>
                        {
                            // Each statement is wrapped in a new Expression with this visitor's
                            // Parameters and evaluated through it, so Result holds the last
                            // statement's value after the scope is closed.
                            var expression = CreateExpression(statementExpression, Parameters);
                            Result = expression.Evaluate(this);
                        }, () => $"statement in a statement block: {statementExpression}", statementExpression);
                    }
                });
            }

            OnLogicalExpressionVisited(statement);
        }

        /// <summary>
        /// This method is not supported for this evaluation visitor.
        /// </summary>
        public override void Visit(SqlExpression sqlExpression)
        {
            throw new CalculationException("Unable to evaluate SqlExpressions", ExceptionCodes.CalculationException);
        }

        /// <summary>
        /// Creates an expression instance (which can be used to evaluate parsed expressions)
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="parameters">The expression parameters</param>
        /// <returns><see cref="Expression"/> instances</returns>
        public Expression CreateExpression(LogicalExpression expression, Dictionary<string, object> parameters = null)
        {
            return new Expression(expression, parameters);
        }

        /// <summary>
        /// The child context keeps the same Root, so variables declared inside live only until
        /// WrapPossibleContextSwitching puts the outer context back, which also happens when the
        /// action throws.
        /// </summary>
        protected virtual void CreateScope(Action scopedAction)
        {
            WrapPossibleContextSwitching(() =>
            {
                CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(CurrentContext.Root);
                scopedAction();
                return true;
            });
        }

        public override void Visit(Identifier identifier)
        {
            CalculationException.WrapException(() =>
            {
                // Lookups and chaining run inside the wrapper, so their errors are reported
                // against this identifier.
                DoVisitIdentifier(identifier);
                OnLogicalExpressionVisited(identifier);
            },
                                               () => $"identifier \"{identifier.OriginalName}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", identifier);
        }

        public override void Visit(Property property)
        {
            CalculationException.WrapException(() =>
            {
                DoVisitProperty(property);
                OnLogicalExpressionVisited(property);
            },
                () => $"property \"{property.OriginalName}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", property);
        }

        /// <summary>
        /// Resolution order: local aliases such as loop variables or lambda arguments (skipped for
        /// a property after a dot), then built-in properties matched the same way as built-in
        /// functions, then DoVisitIdentifier. The alias walk stops at the first context whose type
        /// name or object-scope flag differs from its parent's, so an alias from outside a new
        /// object's scope is not seen.
        /// </summary>
        protected void DoVisitProperty(Property property)
        {
            bool EvaluateForContext(BaseContext currentContext, bool allowBaseContext)
            {
                string currentType = currentContext?.ContextTypeName ?? "Base";

                // get build in properties matching current type or specified type if allowed
                var suitableBuiltInProperties =
                    from f in property.MatchingBuiltInProperties
                    let ctxName = f.ContextName
                    where allowBaseContext && ctxName == null || currentType == ctxName
                    select f;

                // One args object is shared by all candidates and its WasNotHandled flag is
                // cleared after each one that declines.
                var args = new FunctionArgs(0);
                foreach(var builtInProp in suitableBuiltInProperties)
                {
                    Result = builtInProp.Evaluate(currentContext, args);
                    if(!args.WasNotHandled) return true;

                    args.WasNotHandled = false;
                }

                return false;
            }

            if(!property.InsideDotExpression)
            {
                // see if this property was aliased in the current 
                // postsyntactic context (by for-loop variable or lambda argument)
                for(var ctx = CurrentContext; ctx != null; ctx = ctx.ParentContext)
                {
                    if(ctx.TryGetLocalVariable(property.Name, out object alias))
                    {
                        Result = alias;
                        return;
                    }

                    // new objects own their aliases
                    if(ctx.ContextTypeName != ctx.ParentContext?.ContextTypeName
                       || ctx.IsInObjectScope != ctx.ParentContext?.IsInObjectScope)
                        break;
                }
            }

            if (property.MatchingBuiltInProperties != null)
            {
                if (CurrentContext?.VisibleParentContext != null)
                {
                    // iterate through context and its super contexts to match the function
                    var curCtx = CurrentContext;
                    do
                    {
                        if (EvaluateForContext(curCtx, false)) return;

                        curCtx = curCtx?.VisibleParentContext;
                    }
                    while (curCtx != null);
                }

                if (EvaluateForContext(CurrentContext, true)) return;
            }

            DoVisitIdentifier(property);
        }

        private void DoVisitIdentifier(Identifier identifier)
        {
            // Parameters take precedence over anything the context defines under the same name.
            if(Parameters?.ContainsKey(identifier.Name) ?? false)
            {
                Result = Parameters[identifier.Name];
            }
            else
            {
                CurrentContext.CurrentIdentifier = identifier;
                // CurrentContext must be non-null here; whatever EvaluateProperty returns becomes
                // Result even when the name was not found.
                bool found = CurrentContext.EvaluateProperty(identifier.Name, out object propResult);

                Result = propResult;

                if(!found)
                    OnUnknownProperty(identifier.Name);
            }
        }

        /// <summary>
        /// The default throws; an override that returns normally leaves the value from
        /// EvaluateProperty in Result.
        /// </summary>
        protected virtual void OnUnknownProperty(string propertyName)
        {
            throw new CalculationException($"Property \"{propertyName}\" was not defined in {CurrentContext?.ContextTypeName} calculation context", ExceptionCodes.CalculationException);
        }

        protected virtual void OnUnknownFunction(Function function, FunctionArgs args)
        {
            // The message uses the singular for exactly one argument, for example "taking 1
            // argument", and the plural otherwise, including 0.
            throw new CalculationException($"Function \"{function.Identifier.OriginalName}\" taking {args.Parameters?.Length ?? 0} {(args.Parameters?.Length == 1 ? "argument" : "arguments")} was not defined in {CurrentContext?.ContextTypeName} calculation context", ExceptionCodes.CalculationException);
        }

        public override void Visit(OptimizedExpression expr)
        {
            // When the optimized form cannot evaluate the expression, the base visitor handles it
            // instead.
            if(expr.Evaluate(this))
            {
                expr.OnLogicalExpressionVisited(this);
            }
            else
            {
                base.Visit(expr);
            }
        }

        public override void Visit(TemplateStringLiteralExpression expr)
        {
            CalculationException.WrapException(() =>
                                               {
                                                   expr.Evaluate(this);
                                                   OnLogicalExpressionVisited(expr);
                                               }, () => $"template string \"{expr}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", expr);
        }

        public override void Visit(ConstantExpression expr)
        {
            CalculationException.WrapException(() =>
                                               {
                                                   expr.Evaluate(this);
                                                   OnLogicalExpressionVisited(expr);
                                               }, () => $"constant expression \"{expr}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", expr);
        }

        public override void Visit(BreakStatement statement)
        {
            // The enclosing while, for or switch catches this to stop.
            throw new BreakException();
        }

        public override void Visit(ContinueStatement statement)
        {
            // Caught inside the loop body wrapper, so the loop goes on to its update and
            // condition.
            throw new ContinueException();
        }

        public override void Visit(SwitchStatement statement)
        {
            // The switch value is captured before case expressions overwrite Result.
            CalculationException.WrapException(() => {statement.Expression.Accept(this);}, () => $"expression of a switch statement: {statement.Expression}", statement.Expression);
            object switchValue = Result;
            Result = EmptyResult.Instance;
            bool doBreak = false;

            // Case bodies in source order, with the default body always appended last, whatever
            // its position in the source.
            var exprBlocks = new List<LogicalExpression>();
            statement.CaseClauseStatements.Each((st,_) =>
                                                {
                                                    exprBlocks.Add(st.Statements);
                                                });

            if(statement.DefaultStatement != null) 
                exprBlocks.Add(statement.DefaultStatement.Statements);

            object currResult = Result;
            int? start = null;
            // Cases are evaluated one at a time up to the first match; later case expressions are
            // not evaluated.
            for(int i = 0; i < statement.CaseClauseStatements.Count; i++)
            {
                var expr = statement.CaseClauseStatements[i].CaseExpression;
                CalculationException.WrapException(() => {expr.Accept(this);}, () => $"case matching expression inside a switch statement: {expr}", expr);
                var caseValue = Result;
                // Result is put back after each case expression so a case value does not stand as
                // the switch result.
                Result = currResult;
                // A real number and another number are compared as == compares them, so a double
                // switch value matches an int case of the same value.
                if(Equals(switchValue, caseValue) || (switchValue.IsFloat() || caseValue.IsFloat()) && switchValue.IsNumber() && caseValue.IsNumber() && CompareUsingMostPreciseType(switchValue, caseValue) == 0)
                {
                    start = i;
                    break;
                }
            }

            // Execution starts at the matched case and falls through the following bodies,
            // including the default, until a break; with no match the start index is the case
            // count, which reaches only the default body, or nothing if there is none.
            for(int i = start ?? statement.CaseClauseStatements.Count; i < exprBlocks.Count; i++)
            {
                // A copy of i is taken for the lambdas.
                int localI = i;
                CalculationException.WrapException(() =>
                                                   {
                                                       try
                                                       {
                                                           exprBlocks[localI].Accept(this);
                                                           
                                                       }
                                                       catch(BreakException )
                                                       {
                                                           doBreak = true;
                                                       }

                                                   }, () => $"statement inside a switch statement: {exprBlocks[localI]}", exprBlocks[localI]);
                // The switch's value is whatever the last executed body left in Result, or
                // EmptyResult if none ran.
                if(doBreak) break;
            }
        }

        // nothing to do
        public override void Visit(CaseClauseStatement statement)
        {
        }

        // nothing to do
        public override void Visit(DefaultStatement statement)
        {
        }

        public override void Visit(TryStatement statement)
        {
            Result = EmptyResult.Instance;
            // The try statement's value is EmptyResult whenever it completes normally, whatever
            // its blocks computed.
            object computation = Result;
            try
            {
                statement.TryBlock.Accept(this);
            }
            catch (ControlFlowAlteringException)
            {
                // rethrow the control flow excpetions
                throw;
            }
            catch (Exception ex)
            {
                // Without a catch clause the error propagates after the finally block has run.
                if (statement.CatchClauseStatement == null)
                {
                    throw;
                }

                LogicalExpression expr = statement.CatchClauseStatement.CatchClauseBlock;
                CalculationException.WrapException(() =>
                {
                    var oldContext = CurrentContext;
                    // The catch block runs in a child context, so the exception variable is gone
                    // once the old context is restored.
                    CurrentContext = CurrentContext.CreateChildContext(null, true);
                    try
                    {
                        if (statement.CatchClauseStatement.ExceptionVariable != null)
                        {
                            var exWrapper = new ExceptionWrapper();
                            // The caught .NET exception is exposed to the script wrapped in an
                            // ExceptionWrapper.
                            exWrapper.Initialize(ex);
                            CurrentContext.CreateVariable(statement.CatchClauseStatement.ExceptionVariable.Name, exWrapper, false);
                        }
                        expr.Accept(this);
                    }
                    finally
                    {
                        CurrentContext = oldContext;
                    }
                }, () => $"catch expression after try statement: {expr}", expr);
            }
            finally
            {
                // Runs after a normal exit, a handled error, a rethrow and a control flow
                // exception alike.
                var expr = statement.FinallyStatement;
                if (expr != null)
                {
                    CalculationException.WrapException(() =>
                    {
                        expr.Accept(this);
                    }, () => $"expression of a finally statement: {expr}", expr);
                }
            }
            Result = computation;
        }

        public override void Visit(CatchClauseStatement statement)
        {
            CalculationException.WrapException(() =>
            {
                statement.CatchClauseBlock.Accept(this);
                OnLogicalExpressionVisited(statement.CatchClauseBlock);
            }, () => $"catch expression \"{statement.CatchClauseBlock}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", statement.CatchClauseBlock);
       }

        public override void Visit(FinallyStatement statement)
        {
            CalculationException.WrapException(() =>
            {
                statement.FinallyBlock.Accept(this);
                OnLogicalExpressionVisited(statement.FinallyBlock);
            }, () => $"finally expression \"{statement.FinallyBlock}\" in context \"{Functions.CalculationContextToString(CurrentContext)}\"", statement.FinallyBlock);
        }

        public override void Visit(ThrowStatement statement)
        {
            // A bare throw raises a UserCalculationException carrying EmptyResult.
            object ex;
            if (statement.Expression != null)
            {
                statement.Expression.Accept(this);
                ex = Result;
            }
            else
            {
                ex = EmptyResult.Instance;
            }

            // An existing user exception, bare or inside a wrapper, is rethrown as it is, so its
            // original data is kept.
            if (ex is UserCalculationException uce)
            {
                throw uce;
            }

            if (ex is ExceptionWrapper ew)
            {
                if (ew.Exception is UserCalculationException wrappedEx)
                {
                    throw wrappedEx;
                }

                // Any other wrapped exception is replaced by the inner exception, which becomes
                // the value of a new user exception.
                ex = ew.Exception;
            }

            // Any other thrown value is packed into a user exception together with the statement's
            // source position.
            throw new UserCalculationException(ex, statement.SourceLine, statement.SourceColumn);
        }

        public void PrepareContextForRootObject(object obj)
        {
            // A child context is created only when the object needs a different context type;
            // otherwise Root is replaced on the current context, so callers must restore the
            // previous Root afterwards.
            var newType = CurrentContext.GetCalculationContextTypeForObject(obj);
            // if calc context types mismatch then we create a primitive object scope with the proper context type
            if (CurrentContext.Type != newType)
            {
                CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(obj, objectType: newType);
            }

            CurrentContext.Root = obj;
        }

        public object Evaluate(LogicalExpression expression)
        {
            // At the limit the call records the error and returns null instead of throwing, so the
            // deeper frames unwind first; the outermost Evaluate then throws it.
            if (stackDepth >= MAX_STACK_DEPTH)
            {
                exception = new ExpressionLanguageStackOverflowException(expression, null);
                return null;
            }

            stackDepth++;
            try
            {
                CalculationException.WrapException(
                    () => {
                              if (expression != null)
                              {
                                  if (CurrentContext != null)
                                  {
                                      // Evaluation inside a dot chain sets the object-scope flag
                                      // that DoVisitProperty's alias walk compares.
                                      CurrentContext.IsInObjectScope = expression.InsideDotExpression;
                                  }

                                  expression.Accept(this);
                              }
                              else
                              {
							    // A null expression yields EmptyResult.
							    Result = EmptyResult.Instance;
                              }
                          }, 
                    () => $"expression: {expression}", expression
                );
            }
            finally
            {
                stackDepth--;
            }

            // Only the outermost call, back at depth 0, throws the stored exception, and it clears
            // the field first so the next evaluation starts clean.
            if (stackDepth == 0 && exception != null)
            {
                var pendingException = exception;
                exception = null;
                throw pendingException;
            }

            return Result;
        }

        public override void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            if(expression.LookupExpressions != null)
            {
                // Lookups are applied in order, each to the previous lookup's result, so a[0][1]
                // indexes twice.
                expression.LookupExpressions.Each(expr => { Result = PerformLookup(Result, expr); });
            }

            // When AllowChainingRecursion returns false, lookups still run but chaining does not.
            if(!AllowChainingRecursion(expression)) return;

            void ProcessChaining()
            {
                // With chaining the result may actually be quite different after each recursion
                // so the chaining is implemented through loop instead
                while(expression.ChildInContext != null)
                {
                    try
                    {
                        var chainedExpression = expression.ChildInContext;
                        var chainType = expression.ChildInContextChainType;
                        bool nullConditional = expression.ChildInContextNullConditional;

                        // A null-conditional link stops the chain and leaves the null-like value
                        // as Result.
                        if (nullConditional && IsNullValue(Result)) break;

                        if (CurrentContext != null)
                        {
                            CurrentContext.IsInObjectScope = chainedExpression.InsideDotExpression;
                        }

                        // only switch context on the root, no need to do that for each array item since
                        //the context type should not change during the iteration based on the parsing logic
                        Functions.GetContextArray(Result, out object[] array, out HierarchicalArray harray);

                        // A scalar link is evaluated against the current Result as its root, and
                        // its value becomes the root of the next link.
                        if (array == null)
                        {
                            var originalContext = CurrentContext;
                            try
                            {
                                RecurseOneLevelOfChainingToChildExpression(expression,
                                    // ReSharper disable once AccessToModifiedClosure
                                    _ => { Result = EvaluateForScalarRoot(chainedExpression, Result, chainType, nullConditional, true); });
                            }
                            finally
                            {
                                // Restores the context only when the link left none; otherwise the
                                // changed context stays for the next link.
                                if (CurrentContext == null)
                                    CurrentContext = originalContext;
                            }
                        }
                        else
                        {
                            // Each item's evaluation walks the rest of the chain itself, so the
                            // walk ends here.
                            Result = EvaluateForArrayRoot(chainedExpression, array, harray, chainType, nullConditional);
                            break;
                        }

                        // Moves to the next link; the loop ends when a link has no child.
                        expression = chainedExpression;
                    }
                    catch (ReturnException stck)
                    {
                        // A return inside a chained link ends the chain, and the returned value
                        // becomes Result.
                        Result = stck.ReturnValue;
                        break;
                    }
                }
            }

            // Without a context there is no scope to create, so the chain runs directly and
            // CurrentContext is left null afterwards.
            if(CurrentContext == null)
            {
                ProcessChaining();
                CurrentContext = null;
                return;
            }

            // The chain runs in a child scope, so context changes made by its links are undone
            // once it finishes.
            CreateScope(ProcessChaining);
        }

        /// <summary>
        /// Evaluates an expression with specified root object. The supplied <paramref name="expression"/> can be a tree of expression chain,
        /// values will be preserved in hierarchical EvaluationResult structure (in runtime only)
        /// </summary>
        /// <param name="expression">the expression to be evaluated</param>
        /// <param name="root">the root for the evaluation</param>
        /// <param name="chainType">chaining type</param>
        /// <param name="allowArrayIteration">array iteration</param>
        /// <param name="nullConditional">whether expression should evaluate null value root to a null</param>
        /// <returns>Evaluation result as an object</returns>
        public object Evaluate(LogicalExpression expression, object root, ContextChainType chainType = ContextChainType.Normal, bool allowArrayIteration = true, bool nullConditional = false)
        {
            // arrays need to be handled through the iteration, null is a valid result too
            object[] array = null;
            // With allowArrayIteration false, an array root is treated as a single object rather
            // than iterated.
            HierarchicalArray harray = null;
            if (allowArrayIteration)
                Functions.GetContextArray(root, out array, out harray);

            return
                array == null
                ? EvaluateForScalarRoot(expression, root, chainType, nullConditional)
                : EvaluateForArrayRoot(expression, array, harray, chainType, nullConditional);
        }


        /// <summary>
        /// EmptyResult and RemoveLeafResult roots pass through unevaluated, and null does too when
        /// nullConditional is set; any other root, null included otherwise, becomes the visitor's
        /// root before evaluation.
        /// </summary>
        private object EvaluateChildExpression(EvaluationVisitor visitor, LogicalExpression expr, object obj, ContextChainType chainType, bool nullConditional)
        {
            if(obj == EmptyResult.Instance || obj == RemoveLeafResult.Instance || (nullConditional && obj == null) )
            {
                return obj;
            }

            visitor.PrepareContextForRootObject(obj);
            var res = visitor.Evaluate(expr);
            if (chainType == ContextChainType.StoreContext && res != RemoveLeafResult.Instance && res != EmptyResult.Instance)
            {
                // StoreContext keeps each result under its root object; a result that is already
                // hierarchical becomes the only child, so the levels nest instead of being
                // flattened.
                res = new HierarchicalArray(obj, (res as HierarchicalArray != null) ? new object[]{ res } : Functions.ConvertToArray(res, convertObjectToArrayAutomatically: true));
            }

            return res;
        }

        private object EvaluateForArrayRoot(LogicalExpression expression, object[] rootArray, HierarchicalArray rootHierarchcalArray, ContextChainType chainType, bool nullConditional)
        {
            return WrapPossibleContextSwitching(() =>
            {
                var rootVisitor = this;
                // The size is read and then reset before any item is evaluated, so nested array
                // evaluations inside the items run sequentially.
                int parallelTaskSize = ParallelTaskSize;
                ParallelTaskSize = 0;
                int removeLeafCount = 0;
                if(parallelTaskSize > 0)
                {
                    var segments = Selvano.Utils.Functions.CreateSegments(rootArray, parallelTaskSize).ToList();
                    object[][] results = new object[segments.Count][];
                    // Each segment gets its own child visitor and writes to its own slot, so the
                    // combined result keeps the original item order.
                    CurrentContext.ParallelForEach(segments, (segment, index) =>
                    {
                        var items = segment.ToList();
                        var visitor = rootVisitor.CurrentContext.CreateChildVisitorForParallelExecution(items.First());
                        results[index] = items.Select(item => nullConditional && IsNullValue(item) ? item : EvaluateChildExpression(visitor, expression, item, chainType, nullConditional)).ToArray();
                    });

                    rootArray = results
                                .SelectMany(r => r)
                                .Where(item =>
                                {
                                    // EmptyResult items are dropped and RemoveLeafResult items are
                                    // counted. Example: [1, RemoveLeafResult, EmptyResult] becomes
                                    // [1, RemoveLeafResult] with a count of 1, then [1].
                                    if(item == RemoveLeafResult.Instance) 
                                        removeLeafCount++;
                                    return item != EmptyResult.Instance;
                                })
                                .ToArray();
                }
                else
                {
                    rootArray = rootArray
                                .Select(item => nullConditional && IsNullValue(item) ? item : EvaluateChildExpression(this, expression, item, chainType, nullConditional))
                                .Where(item =>
                                {
                                    if(item == RemoveLeafResult.Instance) 
                                        removeLeafCount++;
                                    return item != EmptyResult.Instance;
                                })
                                .ToArray();
                }

                // When every remaining item is a removed leaf, the whole array is removed from its
                // own parent; an empty input stays an empty array.
                if(rootArray.Any() && rootArray.Length == removeLeafCount)
                    return RemoveLeafResult.Instance;

                if(rootArray.Any() && removeLeafCount > 0)
                {
                    rootArray = rootArray.Where(item => item != RemoveLeafResult.Instance).ToArray();
                }

                // A hierarchical root gets its filtered items back under the same Root object.
                if(rootHierarchcalArray != null) //then the base object was also a hierarchical array
                    rootHierarchcalArray = new HierarchicalArray(rootHierarchcalArray.Root, rootArray);

                return (object)rootHierarchcalArray ?? rootArray;
            });
        }

        private object EvaluateForScalarRoot(LogicalExpression expression, object root, ContextChainType chainType, bool nullConditional, bool doNotRestoreContext = false)
        {
            // A scalar root also clears ParallelTaskSize, so a size set before this call does not
            // carry over to a later array evaluation.
            ParallelTaskSize = 0;
            if(nullConditional && IsNullValue(root))
            {
                return root;
            }

            // The chaining loop passes true: it already runs inside a scope, so the context change
            // made for this root is not undone here.
            if(doNotRestoreContext)
            {
                return EvaluateChildExpression(this, expression, root, chainType, nullConditional);
            }

            return WrapPossibleContextSwitching(() => EvaluateChildExpression(this, expression, root, chainType, nullConditional));
        }

        /// <summary>
        /// Evaluates an expression with specified root object.
        /// </summary>
        public object Evaluate(Expression expression, object root, ContextChainType chainType = ContextChainType.Normal, bool allowArrayIteration = true, bool nullConditional = false)
        {
            // An expression with no parsed form evaluates to EmptyResult.
            if (expression.ParsedExpression == null) return EmptyResult.Instance;
            return Evaluate(expression.ParsedExpression.Root, root, chainType, allowArrayIteration, nullConditional);
        }

        /// <summary>
        /// Saves the context and its Root and puts both back in a finally block, even if func
        /// throws. Root must be restored as well because PrepareContextForRootObject can change
        /// Root on the same context object without creating a new one.
        /// </summary>
        public T WrapPossibleContextSwitching<T>(Func<T> func)
        {
            var oldContext = CurrentContext;
            object root = oldContext?.Root;
            try
            {
                return func();
            }
            finally
            {
                if (!ReferenceEquals(oldContext, CurrentContext))
                {
                    CurrentContext = oldContext;
                }

                if (CurrentContext != null)
                {
                    // The context is bound to this visitor again, since another visitor may have
                    // taken it during func.
                    CurrentContext.Visitor = this;
                    CurrentContext.Root = root;
                }
            }
        }

        /// <summary>
        /// Compares the two using the most precise one of the two.
        /// </summary>
        private int BaseCompareUsingMostPreciseType(object a, object b)
        {
            // Example: 9 and "10" give string, so 9 becomes "9" and Comparer.Default compares the
            // strings, putting "10" before "9".
            var type = GetMostPreciseType(a.GetType(), b.GetType());

            return Comparer.Default.Compare(Convert.ChangeType(a, type), Convert.ChangeType(b, type));
        }

        private object PerformLookup(object value, LookupExpression lookupExpression)
        {
            // A null-conditional lookup on a null-like value gives null without evaluating the
            // index.
            if (lookupExpression.NullConditional && IsNullValue(value)) return null;

            return WrapPossibleContextSwitching(() =>
            {
                var newType = CurrentContext.GetCalculationContextTypeForObject(value);
                if (CurrentContext.Type != newType)
                {
                    CurrentContext = CurrentContext.CreateChildContextForPrimitiveObject(value, objectType: newType);
                }
                CurrentContext.Root = value;

                // The index expression is evaluated with a one-element array holding the value as
                // its root, and the context then looks up value by that result.
                var target = Evaluate(lookupExpression.Expression, new[] { value });
                return CurrentContext.PerformLookup(value, target);
            });
        }
    }
}
