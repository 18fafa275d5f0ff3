/*
 * Evaluates a parsed expression tree by visiting each node and leaving its value in the public
 * Result field, which a parent node reads right after calling Accept on a child. Because of that
 * shared field, the order of Accept calls and reads decides every value. Arithmetic, comparison,
 * bitwise and unary operators broadcast over arrays through the nested ArrayBinaryOperators and
 * ArrayUnaryOperators helpers, which unwrap HierarchicalArray values via IsEnumerable. Function
 * calls and properties are resolved by trying built-ins matched against context type names up the
 * VisibleParentContext chain, then other sources, and finally the OnUnknown hooks. FunctionArgs
 * and Expression objects come from static pools and are returned in finally blocks.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Helper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc.Domain
{
  /// <summary>
  /// Block evaluation runs through CreateScope, and the base version throws, so a derived visitor
  /// must override it to evaluate blocks. GetCurrentEvaluator returns null by default, and that
  /// value is handed to every pooled Expression's Reset.
  /// </summary>
  public class EvaluationVisitor : LogicalExpressionVisitor
  {
    /// <summary>
    /// A static pool shared by every visitor instance. Visit(Function) and the property lookup
    /// borrow from it and return the object in a finally block, so each borrow is returned even
    /// when evaluation throws.
    /// </summary>
    protected static readonly ObjectPool<FunctionArgs> _functionArgsPool = new ObjectPool<FunctionArgs>(() => new FunctionArgs());
    /// <summary>
    /// The factory builds blank Expressions. CreateExpression re-initialises each borrowed one
    /// through Reset before it is used, so a pooled Expression carries nothing over from its
    /// previous use.
    /// </summary>
    private static readonly ObjectPool<Expression> _expressionPool = new ObjectPool<Expression>(() => new Expression(""));
    /// <summary>
    /// Holds the value of the most recently visited node. Each Visit overwrites it, so a caller
    /// must read it immediately after Accept and before visiting anything else.
    /// </summary>
    public object Result;
    /// <summary>
    /// Only the context is set here. Parameters stays null until it is assigned, and
    /// DoVisitIdentifier calls ContainsKey on it, so it must be set before any identifier is
    /// visited.
    /// </summary>
    public EvaluationVisitor(Selvano.Utils.Calc.Context.BaseContext context)
    {
      this.CurrentContext = context;
    }

    public BaseContext CurrentContext { get; set; }
    /// <summary>
    /// DoVisitIdentifier checks this dictionary before the context, and CreateExpression passes it
    /// to the expressions built for function arguments and block statements.
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; }

    /// <summary>
    /// Returns a known answer unchanged, without unwrapping. Otherwise a HierarchicalArray is
    /// replaced through ref by its inner Array and reported as enumerable. Strings count as
    /// scalars, so "abc" gives false and an int[] gives true. Callers pass the answer back in later
    /// calls to skip the type tests.
    /// </summary>
    public static bool? IsEnumerable(ref object obj, bool? objIsEnumerable)
    {
      if (!objIsEnumerable.HasValue)
      {
        if (obj is HierarchicalArray)
        {
          obj = ((HierarchicalArray)obj).Array;
          objIsEnumerable = true;
        }
        else
          objIsEnumerable = new bool?(obj is System.Collections.IEnumerable && !(obj is string));
      }
      return objIsEnumerable;
    }

    /// <summary>
    /// The returned evaluator is passed to Expression.Reset in CreateExpression.
    /// </summary>
    protected virtual IEvaluator GetCurrentEvaluator()
    {
      return null;
    }

    public override void Visit(LogicalExpression expression)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Leaves Result as it was, because nothing is evaluated for a definition node here.
    /// </summary>
    public override void Visit(FunctionDefinitionExpression expression)
    {
    }

    /// <summary>
    /// The returned value travels in a ReturnException so that it unwinds through enclosing
    /// statements to whatever catches it. A bare return carries EmptyResult.Instance rather than
    /// null.
    /// </summary>
    public override void Visit(ReturnStatement statement)
    {
      object obj;
      if (statement.Expression != null)
      {
        statement.Expression.Accept(this);
        obj = this.Result;
      }
      else
        obj = (object)EmptyResult.Instance;
      throw new ReturnException(obj);
    }

    /// <summary>
    /// The condition's exceptions are wrapped so that the message names this part of the if
    /// statement. The conversion with Convert.ToBoolean happens outside that wrapper, and a null
    /// Result converts to false.
    /// </summary>
    public override void Visit(IfStatement statement)
    {
      CalculationException.WrapException((Action)(() => statement.Condition.Accept(this)),
        (Func<string>)(() => string.Format("condition expression of an if statement: {0}", (object)statement.Condition)),
        (LogicalExpression)statement.Condition);
      if (Convert.ToBoolean(this.Result))
      {
        CalculationException.WrapException((Action)(() => statement.TrueStatement.Accept(this)),
        (Func<string>)(() => string.Format("true statement of an if statement: {0}", (object)statement.TrueStatement)),
        (LogicalExpression)statement.TrueStatement);
      }
      else
      {
        // When the condition is false and there is no else branch, Result becomes EmptyResult.
        // Otherwise the condition's false value would be left behind as the statement's value.
        if (statement.FalseStatement != null)
        {
          CalculationException.WrapException((Action)(() => statement.FalseStatement.Accept(this)),
        (Func<string>)(() => string.Format("false statement of an if statement: {0}", (object)statement.FalseStatement)),
        (LogicalExpression)statement.FalseStatement);
        }
        else
          this.Result = (object)EmptyResult.Instance;
      }
    }

    /// <summary>
    /// Result is read immediately after each condition evaluation, so the body's own result never
    /// decides whether the loop continues. Whatever the body produces, the statement ends with
    /// EmptyResult.
    /// </summary>
    public override void Visit(WhileStatement statement)
    {
      CalculationException.WrapException((Action)(() => statement.Condition.Accept(this)),
        (Func<string>)(() => string.Format("condition expression of a while statement: {0}", (object)statement.Condition)),
        (LogicalExpression)statement.Condition);
      while (Convert.ToBoolean(this.Result))
      {
        CalculationException.WrapException((Action)(() => statement.Statement.Accept(this)),
        (Func<string>)(() => string.Format("body statement a while statement: {0}", (object)statement.Statement)),
        (LogicalExpression)statement.Statement);
        CalculationException.WrapException((Action)(() => statement.Condition.Accept(this)),
        (Func<string>)(() => string.Format("condition expression of a while statement: {0}", (object)statement.Condition)),
        (LogicalExpression)statement.Condition);
      }
      this.Result = (object)EmptyResult.Instance;
    }

    public override void Visit(AssignmentExpression expression)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    public override void Visit(LookupExpression expression)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// The entries are in priority order for GetMostPreciseType. Because decimal comes last, a
    /// decimal compared with a double is converted to double.
    /// </summary>
    private static System.Type[] CommonTypes = new Type[] { typeof(double), typeof(Int64), typeof(bool), typeof(string), typeof(decimal) };

    /// <summary>
    /// Returns the first entry of CommonTypes that either operand has, so the order of the list
    /// decides the winner: double beats Int64. Comparing 3L with 3.7 converts both to double, so
    /// the comparison is 3.0 against 3.7. If neither type is listed, a's type is
    /// used.
    /// </summary>
    private static Type GetMostPreciseType(Type a, Type b)
    {
      foreach (var type in CommonTypes)
      {
        if (a == type || b == type)
          return type;
      }
      return a;
    }

      /// <summary>
      /// Checks reference identity against null and the two sentinel singletons. NullCoalescing and
      /// NullCoalescingWithRemoval both treat these values as missing.
      /// </summary>
      public static bool IsNullValue(object val)
      {
          return val == null || val == EmptyResult.Instance || val == RemoveLeafResult.Instance;
      }

    /// <summary>
    /// GetType is called on each operand, so a null operand is compared directly instead.
    /// </summary>
    public virtual int CompareUsingMostPreciseType(object a, object b)
    {
      if (a == null || b == null)
        return Comparer.Default.Compare(a, b);
      // Both operands are converted to the chosen type. Comparing the string "5" with 5L picks
      // Int64, because it comes before string in CommonTypes, so "5" becomes 5 and the two compare
      // equal. An operand that cannot be converted makes ChangeType throw.
      var preferedType = GetMostPreciseType(a.GetType(), b.GetType());
      return Comparer.Default.Compare(Convert.ChangeType(a, preferedType), Convert.ChangeType(b, preferedType));
    }

    /// <summary>
    /// Only the chosen branch is visited, so the other branch is never evaluated, and its side
    /// effects never happen.
    /// </summary>
    public override void Visit(TernaryExpression expression)
    {
      expression.LeftExpression.Accept(this);
      if (Convert.ToBoolean(this.Result))
        expression.MiddleExpression.Accept(this);
      else
        expression.RightExpression.Accept(this);
      this.OnLogicalExpressionVisited((LogicalExpression)expression);
    }

    public override void Visit(ArrayExpression arrayExpression)
    {
      // Inside the Select, Result is captured right after each item's Accept. ToArray forces the
      // items to be evaluated in order, and afterwards the whole array replaces Result.
      Result = arrayExpression.Contents.Select(item =>
      {
        item.Accept(this);
        return Result;
      }).ToArray();
      OnLogicalExpressionVisited((LogicalExpression)arrayExpression);
    }

    public override void Visit(DictionaryExpression dictionaryExpression)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// The items are evaluated in order, so Result ends as the last item's value. An empty list
    /// leaves Result unchanged from before the visit.
    /// </summary>
    public override void Visit(ExpressionList expressionList)
    {
      using (List<LogicalExpression>.Enumerator enumerator = expressionList.Contents.GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          LogicalExpression expression = enumerator.Current;
          CalculationException.WrapException((Action)(() => expression.Accept(this)),
        (Func<string>)(() => string.Format("expression: {0}", (object)expression)),
        (LogicalExpression)expression);
        }
      }
      this.OnLogicalExpressionVisited((LogicalExpression)expressionList);
    }

    /// <summary>
    /// Broadcasting rules: if both operands are enumerable, they are combined element by element
    /// and must have equal lengths. If only one is enumerable, the scalar is combined with each of
    /// its elements. Otherwise the scalar operation runs. Every recursive call re-checks the
    /// elements, so nested arrays broadcast too, and array results are always object[].
    /// </summary>
    public static class ArrayBinaryOperators
    {
      /// <summary>
      /// Calls GetType on the value, so it must be non-null. Decimal, Double and Single count as
      /// real. Integers, strings and other types do not.
      /// </summary>
      private static bool IsReal(object value)
      {
        TypeCode typeCode = Type.GetTypeCode(value.GetType());
        if (typeCode != TypeCode.Decimal && typeCode != TypeCode.Double)
          return typeCode == TypeCode.Single;
        return true;
      }

      /// <summary>
      /// Both sides are copied into object[] before zipping. Operands of lengths 3 and 2 raise a
      /// CalculationException that reports both lengths.
      /// </summary>
      private static void PrepareForTwoArrayIteration(
        object lhs,
        object rhs,
        out object[] lhsArray,
        out object[] rhsArray)
      {
        lhsArray = ((IEnumerable)lhs).Cast<object>().ToArray<object>();
        rhsArray = ((IEnumerable)rhs).Cast<object>().ToArray<object>();
        if (lhsArray.Length != rhsArray.Length)
          throw new CalculationException(string.Format("Unable to operate on arrays having different lengths {0} and {1}", (object)lhsArray.Length, (object)rhsArray.Length));
      }

      public static object Add(
        object lhs,
        object rhs,
        bool? lhsIsEnumerable = null,
        bool? rhsIsEnumerable = null)
      {
        // Strings are concatenated only with a scalar right side, so "a" + 1 gives "a1". With "a"
        // + [1,2], the code skips this line and broadcasts, giving ["a1","a2"], because the string
        // on the left is not treated as enumerable.
        if (lhs is string && (rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == false)
          return (object)((string)lhs + rhs);
        if ((rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == true)
        {
          // The rhsIsEnumerable variable is reused here to hold the left side's answer, since the
          // right side is already known to be enumerable.
          rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
          if (rhsIsEnumerable.GetValueOrDefault() == true)
          {
            EvaluationVisitor.ArrayBinaryOperators.PrepareForTwoArrayIteration(lhs, rhs, out var lhsArray, out var rhsArray);
            // The element-wise case: [1,2] + [10,20] gives [11,22]. Flags are not passed into the
            // recursive call, so each pair of elements is checked again.
            return (object)lhsArray.Zip<object, object, object>((IEnumerable<object>)rhsArray, (Func<object, object, object>)((a, b) => EvaluationVisitor.ArrayBinaryOperators.Add(a, b))).ToArray<object>();
          }
          // The left operand is scalar here, so false is passed as its flag, and only each
          // right-hand item is checked. For example, 5 + [1,2] gives [6,7].
          return (object)((IEnumerable)rhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Add(lhs, item, new bool?(false)))).ToArray<object>();
        }
        // The right side is cast to TimeSpan, so adding a number to a TimeSpan throws
        // InvalidCastException.
        if (lhs is TimeSpan)
          return (object)((TimeSpan)lhs + (TimeSpan)rhs);
        rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
        if (rhsIsEnumerable.GetValueOrDefault() == true)
          return (object)((IEnumerable)lhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Add(item, rhs, rhsIsEnumerable: new bool?(false)))).ToArray<object>();
        return Numbers.Add(lhs, rhs);
      }

      /// <summary>
      /// Follows the same broadcasting order as Add but has no string branch, so a string operand
      /// goes to Numbers.Subtract.
      /// </summary>
      public static object Subtract(
        object lhs,
        object rhs,
        bool? lhsIsEnumerable = null,
        bool? rhsIsEnumerable = null)
      {
        if ((rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == true)
        {
          rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
          if (rhsIsEnumerable.GetValueOrDefault() == true)
          {
            EvaluationVisitor.ArrayBinaryOperators.PrepareForTwoArrayIteration(lhs, rhs, out var lhsArray, out var rhsArray);
            return (object)lhsArray.Zip<object, object, object>((IEnumerable<object>)rhsArray, (Func<object, object, object>)((a, b) => EvaluationVisitor.ArrayBinaryOperators.Subtract(a, b))).ToArray<object>();
          }
          return (object)((IEnumerable)rhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Subtract(lhs, item, new bool?(false)))).ToArray<object>();
        }
        // Like addition, the right side is cast, so only TimeSpan - TimeSpan is accepted here.
        if (lhs is TimeSpan)
          return (object)((TimeSpan)lhs - (TimeSpan)rhs);
        rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
        if (rhsIsEnumerable.GetValueOrDefault() == true)
          return (object)((IEnumerable)lhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Subtract(item, rhs, rhsIsEnumerable: new bool?(false)))).ToArray<object>();
        return Numbers.Subtract(lhs, rhs);
      }

      public static object Multiply(
        object lhs,
        object rhs,
        bool? lhsIsEnumerable = null,
        bool? rhsIsEnumerable = null)
      {
        // A string with a scalar right side goes straight to Numbers.Multiply, skipping the
        // TimeSpan cases below.
        if (lhs is string && (rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == false)
          return Numbers.Multiply(lhs, rhs);
        if ((rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == true)
        {
          rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
          if (rhsIsEnumerable.GetValueOrDefault() == true)
          {
            EvaluationVisitor.ArrayBinaryOperators.PrepareForTwoArrayIteration(lhs, rhs, out var lhsArray, out var rhsArray);
            return (object)lhsArray.Zip<object, object, object>((IEnumerable<object>)rhsArray, (Func<object, object, object>)((a, b) => EvaluationVisitor.ArrayBinaryOperators.Multiply(a, b))).ToArray<object>();
          }
          return (object)((IEnumerable)rhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Multiply(lhs, item, new bool?(false)))).ToArray<object>();
        }
        // The scale factor is converted to double, so fractional factors are kept. 10 min
        // * 2 = 20 min, and 10 min * 1.5 = 15 min.
        if (lhs is TimeSpan lhsSpan)
          return (object)TimeSpan.FromTicks(Convert.ToInt64(Numbers.Multiply((object)lhsSpan.Ticks, (object)Convert.ToDouble(rhs))));
        // Multiplication is commutative here, so 2 * 10 min also gives 20 min, with the left
        // factor converted to double.
        if (rhs is TimeSpan rhsSpan)
          return (object)TimeSpan.FromTicks(Convert.ToInt64(Numbers.Multiply((object)rhsSpan.Ticks, (object)Convert.ToDouble(lhs))));
        rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
        if (rhsIsEnumerable.GetValueOrDefault() == true)
          return (object)((IEnumerable)lhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Multiply(item, rhs, rhsIsEnumerable: new bool?(false)))).ToArray<object>();
        return Numbers.Multiply(lhs, rhs);
      }

      public static object Divide(
        object lhs,
        object rhs,
        bool? lhsIsEnumerable = null,
        bool? rhsIsEnumerable = null)
      {
        // A string with a scalar right side goes straight to Numbers.Divide, skipping the TimeSpan
        // and integer handling below.
        if (lhs is string && (rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == false)
          return Numbers.Divide(lhs, rhs);
        if ((rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == true)
        {
          rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
          if (rhsIsEnumerable.GetValueOrDefault() == true)
          {
            EvaluationVisitor.ArrayBinaryOperators.PrepareForTwoArrayIteration(lhs, rhs, out var lhsArray, out var rhsArray);
            return (object)lhsArray.Zip<object, object, object>((IEnumerable<object>)rhsArray, (Func<object, object, object>)((a, b) => EvaluationVisitor.ArrayBinaryOperators.Divide(a, b))).ToArray<object>();
          }
          return (object)((IEnumerable)rhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Divide(lhs, item, new bool?(false)))).ToArray<object>();
        }
        // Dividing one TimeSpan by another gives a plain number rather than a TimeSpan. The left
        // tick count is passed as a double, so 15 min / 10 min is not divided as two Int64 tick
        // counts.
        if (lhs is TimeSpan lhsSpan)
        {
          if (rhs is TimeSpan rhsSpan)
            return Numbers.Divide((object)(double)lhsSpan.Ticks, (object)rhsSpan.Ticks);
          // A TimeSpan divided by a number divides its ticks by the number as a double, then turns
          // the quotient back into ticks with Convert.ToInt64.
          return (object)TimeSpan.FromTicks(Convert.ToInt64(Numbers.Divide((object)lhsSpan.Ticks, (object)Convert.ToDouble(rhs))));
        }
        // A number cannot be divided by a TimeSpan, and the result would have no meaningful unit,
        // so this case is rejected.
        if (rhs is TimeSpan)
          throw new FormatException("Unable to divide by TimeSpan");
        rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
        if (rhsIsEnumerable.GetValueOrDefault() == true)
          return (object)((IEnumerable)lhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Divide(item, rhs, rhsIsEnumerable: new bool?(false)))).ToArray<object>();
        // When neither operand is a real type, the left side is converted to double first. As a
        // result, 7 / 2 is computed as 7.0 / 2 rather than as an integer division.
        if (!EvaluationVisitor.ArrayBinaryOperators.IsReal(lhs) && !EvaluationVisitor.ArrayBinaryOperators.IsReal(rhs))
          return Numbers.Divide((object)Convert.ToDouble(lhs), rhs);
        return Numbers.Divide(lhs, rhs);
      }

      /// <summary>
      /// The right operand is a thunk, so for a scalar left side it is evaluated only when the left
      /// side is a null value. For an enumerable left side it is invoked once up front and reused
      /// for every element through rhsInitialized, so [1, null, 3] ?? 0 gives [1, 0, 3].
      /// </summary>
      public static object NullCoalescing(
        object lhs,
        Func<object> right,
        object rhs = null,
        bool rhsInitialized = false,
        bool? lhsIsEnumerable = null)
      {
        if ((lhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable)).GetValueOrDefault() == true)
        {
          rhs = right.Invoke();
          return (object)((IEnumerable)lhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.NullCoalescing(item, right, rhs, true))).ToArray<object>();
        }
        if (!EvaluationVisitor.IsNullValue(lhs))
          return lhs;
        if (!rhsInitialized)
          return right();
        return rhs;
      }

      /// <summary>
      /// Recursively drops null-value leaves. [1, null, [2, null]] becomes [1, [2]], and [[null]]
      /// becomes [[]], because an emptied inner array is kept. A scalar null value returns the
      /// RemoveLeafResult sentinel. A HierarchicalArray is rebuilt with its original Root around
      /// the filtered elements.
      /// </summary>
      public static object NullCoalescingWithRemoval(object obj)
      {
        HierarchicalArray hierarchicalArray = obj as HierarchicalArray;
        if (hierarchicalArray != null)
          obj = hierarchicalArray.Array;
        else if (!(obj is IEnumerable) || obj is string)
        {
          if (EvaluationVisitor.IsNullValue(obj))
            return RemoveLeafResult.Instance;
          return obj;
        }
        IEnumerable<object> source = ((IEnumerable)obj).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.NullCoalescingWithRemoval(item))).Where<object>(item => item != RemoveLeafResult.Instance);
        if (hierarchicalArray == null)
          return (object)source.ToArray<object>();
        return (object)new HierarchicalArray(hierarchicalArray.Root, source.ToArray<object>());
      }

      /// <summary>
      /// Applies the same broadcasting rules as Add to any two-argument function. Comparisons,
      /// modulo and the bitwise operators use it, so [1,5] &gt; 3 gives [false, true].
      /// </summary>
      public static object Apply(
        Func<object, object, object> evalFunc,
        object lhs,
        object rhs,
        bool? lhsIsEnumerable = null,
        bool? rhsIsEnumerable = null)
      {
        if ((rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref rhs, rhsIsEnumerable)).GetValueOrDefault() == true)
        {
          rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
          if (rhsIsEnumerable.GetValueOrDefault() == true)
          {
            EvaluationVisitor.ArrayBinaryOperators.PrepareForTwoArrayIteration(lhs, rhs, out var lhsArray, out var rhsArray);
            return (object)lhsArray.Zip<object, object, object>((IEnumerable<object>)rhsArray, (Func<object, object, object>)((a, b) => EvaluationVisitor.ArrayBinaryOperators.Apply(evalFunc, a, b))).ToArray<object>();
          }
          return (object)((IEnumerable)rhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Apply(evalFunc, lhs, item, new bool?(false)))).ToArray<object>();
        }
        rhsIsEnumerable = EvaluationVisitor.IsEnumerable(ref lhs, lhsIsEnumerable);
        if (rhsIsEnumerable.GetValueOrDefault() == true)
          return (object)((IEnumerable)lhs).Cast<object>().Select<object, object>((Func<object, object>)(item => EvaluationVisitor.ArrayBinaryOperators.Apply(evalFunc, item, rhs, rhsIsEnumerable: new bool?(false)))).ToArray<object>();
        return evalFunc(lhs, rhs);
      }
    }

    /// <summary>
    /// Operands are produced by thunks, which let And, Or and NullCoalescing skip the right side.
    /// Each thunk keeps its first non-null value, so calling it again does not visit the operand a
    /// second time.
    /// </summary>
    public override void Visit(BinaryExpression expression)
    {
      object leftValue = null;
      Func<object> leftValueFunc = () =>
      {
        // Result is copied into the local right after Accept, because visiting anything else would
        // overwrite it.
        if (leftValue == null)
        {
          expression.LeftExpression.Accept(this);
          leftValue = Result;
        }
        return leftValue;
      };
      object rightValue = null;
      Func<object> rightValueFunc = () =>
      {
        if (rightValue == null)
        {
          expression.RightExpression.Accept(this);
          rightValue = Result;
        }
        return rightValue;
      };

      switch (expression.Type)
      {
        // False && x never visits x, and true || x never visits x. These two operators convert
        // whole values with Convert.ToBoolean and do not broadcast over arrays.
        case BinaryExpressionType.And:
          this.Result = (object)(Convert.ToBoolean(leftValueFunc()) && Convert.ToBoolean(rightValueFunc()));
          break;

        case BinaryExpressionType.Or:
          this.Result = (object)(Convert.ToBoolean(leftValueFunc()) || Convert.ToBoolean(rightValueFunc()));
          break;

        case BinaryExpressionType.Div:
          this.Result = ArrayBinaryOperators.Divide(leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Equal:
          // Equality goes through the virtual CompareUsingMostPreciseType, so 3L == 3.0 is true
          // after both sides become double.
          this.Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) == 0, leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Greater:
          this.Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) > 0, leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.GreaterOrEqual:
          this.Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) >= 0, leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Lesser:
          this.Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) < 0, leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.LesserOrEqual:
          this.Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) <= 0, leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Minus:
          this.Result = ArrayBinaryOperators.Subtract(leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Modulo:
          this.Result = ArrayBinaryOperators.Apply((a, b) => Numbers.Modulo(a, b), leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.NotEqual:
          this.Result = ArrayBinaryOperators.Apply((a, b) => CompareUsingMostPreciseType(a, b) != 0, leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Plus:
          this.Result = ArrayBinaryOperators.Add(leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.Times:
          this.Result = ArrayBinaryOperators.Multiply(leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.BitwiseAnd:
          // All five bitwise operators convert each operand to UInt16, so a value outside 0 to
          // 65535 raises an OverflowException. The result is an int because of arithmetic
          // promotion: 6 & 3 gives 2, and 1 << 16 gives 65536.
          this.Result = ArrayBinaryOperators.Apply((a, b) => Convert.ToUInt16(a) & Convert.ToUInt16(b), leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.BitwiseOr:
          this.Result = ArrayBinaryOperators.Apply((a, b) => Convert.ToUInt16(a) | Convert.ToUInt16(b), leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.BitwiseXOr:
          this.Result = ArrayBinaryOperators.Apply((a, b) => Convert.ToUInt16(a) ^ Convert.ToUInt16(b), leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.LeftShift:
          this.Result = ArrayBinaryOperators.Apply((a, b) => Convert.ToUInt16(a) << Convert.ToUInt16(b), leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.RightShift:
          this.Result = ArrayBinaryOperators.Apply((a, b) => Convert.ToUInt16(a) >> Convert.ToUInt16(b), leftValueFunc(), rightValueFunc());
          break;

        case BinaryExpressionType.NullCoalescing:
          // The right side is passed as an uninvoked thunk, so it is evaluated only when
          // NullCoalescing needs it.
          this.Result = ArrayBinaryOperators.NullCoalescing(leftValueFunc(), rightValueFunc);
          break;

        // Operand thunks are never called for an unlisted operator, so Result keeps whatever value
        // it had before this visit.
        default:
          break;
      }
      this.OnLogicalExpressionVisited((LogicalExpression)expression);
    }

    /// <summary>
    /// Recursively maps a function over an operand, descending into nested enumerables and
    /// unwrapping HierarchicalArray. Strings are treated as scalars.
    /// </summary>
    private static class ArrayUnaryOperators
    {
      public static object Apply(Func<object, object> evalFunc, object operand)
      {
        if ((IsEnumerable(ref operand, null) ?? false))
          return ((IEnumerable)operand).Cast<object>().Select(item => Apply(evalFunc, item)).ToArray();
        return evalFunc(operand);
      }
    }

    public override void Visit(UnaryExpression expression)
    {
      // The operand is evaluated first, and its value is read from Result by each case below.
      expression.Expression.Accept(this);
      switch (expression.Type)
      {
        case UnaryExpressionType.Not:
          this.Result = ArrayUnaryOperators.Apply(operand => (object)!Convert.ToBoolean(operand), this.Result);
          break;

        case UnaryExpressionType.Negate:
          // Negation is computed as 0 minus the operand, so [1, -2] becomes [-1, 2].
          this.Result = ArrayUnaryOperators.Apply(operand => Numbers.Subtract((object)0, operand), this.Result);
          break;

        case UnaryExpressionType.BitwiseNot:
          // The operand becomes a UInt16 and the complement is taken as an int, so ~5 gives -6.
          this.Result = ArrayUnaryOperators.Apply(operand => (object)~Convert.ToUInt16(operand), this.Result);
          break;
      }
      this.OnLogicalExpressionVisited((LogicalExpression)expression);
    }

    public override void Visit(ValueExpression expression)
    {
      // A literal's stored value becomes the result directly, with no conversion.
      this.Result = expression.Value;
      this.OnLogicalExpressionVisited((LogicalExpression)expression);
    }

    public override void Visit(Function function)
    {
      // HasResult is cleared because the pooled object may still be marked from an earlier call.
      FunctionArgs objectToInitialize = EvaluationVisitor._functionArgsPool.GetObject();
      objectToInitialize.HasResult = false;

      // The parameter array is reused when the argument count matches and reallocated otherwise.
      // Each argument is wrapped in a pooled Expression without being evaluated, so the function
      // decides when, or whether, to evaluate it.
      if (function.Expressions.Length != objectToInitialize.Parameters.Length)
        objectToInitialize.Parameters = new Expression[function.Expressions.Length];
      for (int i = 0; i < function.Expressions.Length; ++i)
        objectToInitialize.Parameters[i] = this.CreateExpression(function.Expressions[i], this.Parameters);
      try
      {
        // The error description uses "<dynamic>" when the call has no identifier.
        CalculationException.WrapException((Action)(() => this.OnEvaluateFunction(function, objectToInitialize)),
        (Func<string>)(() => string.Format("function \"{0}\" in context \"{1}\"", (object)(function.Identifier?.OriginalName ?? "<dynamic>"), (object)this.CurrentContext)),
        (LogicalExpression)function.Identifier);
      }
      finally
      {
        // Each argument Expression goes back to its pool, then the args object does. Because this
        // runs in finally, the objects are returned even when the function throws.
        objectToInitialize.Parameters.Each<Expression>(param =>
        {
          _expressionPool.PutObject(param);
        });
        EvaluationVisitor._functionArgsPool.PutObject(objectToInitialize);
      }

      this.OnLogicalExpressionVisited((LogicalExpression)function);
    }

    /// <summary>
    /// Resolution order: built-ins matched to context type names, then a FunctionDefinition, then,
    /// for a call without an identifier, evaluation of each argument in turn, then
    /// CurrentContext.EvaluateFunction, and finally OnUnknownFunction. Any stage that handles the
    /// call returns early.
    /// </summary>
    protected void OnEvaluateFunction(Function function, FunctionArgs args)
    {
      if (function.MatchingBuiltInFunctions != null)
      {
        // The chain walk happens only when the current context has a visible parent. It tries
        // built-ins for exactly the current context's type, then each ancestor's type. After that,
        // a final pass on the current context also admits built-ins with no ContextName.
        if (this.CurrentContext?.VisibleParentContext != null)
        {
          var context = this.CurrentContext;
          do
          {
            if (EvaluateForContext(context, false))
              return;
            context = context?.VisibleParentContext;
          }
          while (context != null);
        }
        if (EvaluateForContext(CurrentContext, true))
          return;
      }
      // The definition expression must evaluate to a FunctionDefinition, which is then called with
      // the args. If it sets WasNotHandled, the flag is cleared and resolution continues with the
      // next stage.
      if (function.FunctionDefinition != null)
      {
        function.FunctionDefinition.Accept(this);
        FunctionDefinition result = this.Result as FunctionDefinition;
        if (result == null)
          throw new CalculationException(string.Format("Function definition excepted as result of expression: {0}", (object)function.FunctionDefinition));
        this.Result = (object)result.Evaluate(this.CurrentContext, args);
        if (!args.WasNotHandled)
          return;
        args.WasNotHandled = false;
      }
      // With no identifier, each argument is evaluated in order and the last value is kept. A call
      // with three arguments yields the third argument's value, and a call with none yields null.
      if (function.Identifier == null)
      {
        object obj = (object)null;
        foreach (Expression parameter in args.Parameters)
          obj = parameter.Evaluate(this, new int?(), new int?());
        this.Result = obj;
        return;
      }
      // CurrentIdentifier is set before the call so the context can see which identifier is being
      // evaluated. A true return copies ret into args.Result, and the HasResult check below
      // decides whether that value is used.
      if (this.CurrentContext != null)
      {
        this.CurrentContext.CurrentIdentifier = function.Identifier;
        object ret;
        if (this.CurrentContext.EvaluateFunction(function.Identifier.Name, args, out ret))
          args.Result = ret;
      }
      if (args.HasResult)
      {
        Result = args.Result;
        return;
      }
      this.OnUnknownFunction(function, args);

      // A null context or a null type name is matched as "Base". Because && binds tighter than ||,
      // a built-in matches when its ContextName equals the current type, or, only when
      // allowBaseContext is true, when its ContextName is null.
      bool EvaluateForContext(BaseContext currentContext, bool allowBaseContext)
      {
        string contextTypeName = currentContext?.ContextTypeName;
        if (contextTypeName == null)
          contextTypeName = "Base";
        string currentType = contextTypeName;
        Func<BuiltInFunction, bool> functionPredicate = (Func<BuiltInFunction, bool>)
          (f =>
          {
            string contextName = f.ContextName;
            return allowBaseContext && contextName == null || currentType == contextName;
          });
        // Matching built-ins are tried in order, and the first one that leaves WasNotHandled clear
        // wins. The flag is cleared after each miss so that it does not make the next built-in
        // look unhandled.
        foreach (var builtInFunction in function.MatchingBuiltInFunctions.Where(functionPredicate))
        {
          Result = builtInFunction.Evaluate(currentContext, args);
          if (!args.WasNotHandled)
            return true;
          args.WasNotHandled = false;
        }
        return false;
      }
    }

    public override void Visit(Block statement)
    {
      // Only a non-empty block opens a scope. An empty or null statement list leaves Result
      // unchanged.
      if (statement.Statements != null && statement.Statements.Any<LogicalExpression>())
      {
        this.CreateScope((Action)(() =>
        {
          foreach (var statementExpression in statement.Statements)
          {
            CalculationException.WrapException((Action)(() =>
            {
              // Each statement is wrapped in a fresh pooled Expression and evaluated with this
              // visitor, so Result ends as the last statement's value.
              Expression statementOriginalExpression = this.CreateExpression(statementExpression, this.Parameters);
              this.Result = statementOriginalExpression.Evaluate((EvaluationVisitor)this, new int?(), new int?());
            }), (Func<string>)(() => string.Format("statement in a statement block: {0}", (object)statementExpression)),
            (LogicalExpression)statementExpression);
          }
        }));
      }
      this.OnLogicalExpressionVisited((LogicalExpression)statement);
    }

    /// <summary>
    /// The Expression is borrowed from the pool and reset with this visitor's evaluator and the
    /// given parameters. The caller owns it afterwards, and Visit(Function) returns its arguments
    /// to the pool.
    /// </summary>
    private Expression CreateExpression(
      LogicalExpression expression,
      Dictionary<string, object> parameters = null)
    {
      Expression releasableObject = EvaluationVisitor._expressionPool.GetObject();
      releasableObject.Reset(expression, this.GetCurrentEvaluator(), parameters);
      return releasableObject;
    }

    /// <summary>
    /// Builds a pooled Expression for a child node without parameters, for derived visitors to use.
    /// </summary>
    protected Expression GetChildExpression(LogicalExpression current)
    {
      return this.CreateExpression(current);
    }

    /// <summary>
    /// A derived visitor is expected to run scopedAction inside a new scope. Visit(Block) passes
    /// its statement loop to this method.
    /// </summary>
    protected virtual void CreateScope(Action scopedAction)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    /// <summary>
    /// Lookup errors are wrapped with the identifier's original name and the current context.
    /// </summary>
    public override void Visit(Identifier identifier)
    {
      CalculationException.WrapException((Action)(() =>
      {
        DoVisitIdentifier(identifier);
        this.OnLogicalExpressionVisited((LogicalExpression)identifier);
      }), (Func<string>)(() => string.Format("identifier \"{0}\" in context \"{1}\"", (object)identifier.OriginalName, (object)this.CurrentContext)),
      (LogicalExpression)identifier);
    }

    public override void Visit(Property property)
    {
      CalculationException.WrapException((Action)(() =>
      {
        DoVisitProperty(property);
        this.OnLogicalExpressionVisited((LogicalExpression)property);
      }), (Func<string>)(() => string.Format("property \"{0}\" in context \"{1}\"", (object)property.OriginalName, (object)this.CurrentContext)),
      (LogicalExpression)property);
    }

    /// <summary>
    /// Mirrors OnEvaluateFunction's built-in search, using BuiltInProperty entries and an empty
    /// argument list. If no built-in handles the property, it falls back to the ordinary identifier
    /// lookup, because a Property is also an Identifier.
    /// </summary>
    protected void DoVisitProperty(Property property)
    {
      if (property.MatchingBuiltInProperties != null)
      {
        if (this.CurrentContext?.VisibleParentContext != null)
        {
          var context = this.CurrentContext;
          do
          {
            if (EvaluateForContext(context, false))
              return;
            context = context?.VisibleParentContext;
          }
          while (context != null);
        }
        if (EvaluateForContext(this.CurrentContext, true))
          return;
      }
      this.DoVisitIdentifier((Identifier)property);

      bool EvaluateForContext(BaseContext currentContext, bool allowBaseContext)
      {
        string contextTypeName = currentContext?.ContextTypeName;
        if (contextTypeName == null)
          contextTypeName = "Base";
        string currentType = contextTypeName;
        Func<BuiltInProperty, bool> func = (Func<BuiltInProperty, bool>)(f =>
        {
          string contextName = f.ContextName;
          return allowBaseContext && contextName == null || currentType == contextName;
        });
        // A pooled args object is borrowed for each context tried. Its parameters are emptied and
        // WasNotHandled is cleared so that no state from a previous use leaks in. The finally
        // block returns it to the pool even after an early return of true.
        FunctionArgs objectToInitialize = EvaluationVisitor._functionArgsPool.GetObject();
        try
        {
          if (objectToInitialize.Parameters.Length != 0)
            objectToInitialize.Parameters = new Expression[0];
          objectToInitialize.WasNotHandled = false;
          foreach (BuiltInProperty builtInProperty in property.MatchingBuiltInProperties.Where(func))
          {
            this.Result = builtInProperty.Evaluate(currentContext, objectToInitialize);
            if (!objectToInitialize.WasNotHandled)
              return true;
            objectToInitialize.WasNotHandled = false;
          }
        }
        finally
        {
          EvaluationVisitor._functionArgsPool.PutObject(objectToInitialize);
        }
        return false;
      }
    }

    private void DoVisitIdentifier(Identifier identifier)
    {
      // Parameters take precedence over the context. A parameter holding a FunctionDefinition
      // receives a copy of every current parameter, overwriting equal keys, and is then evaluated
      // with a null visitor. Any other parameter value is returned as it is.
      if (this.Parameters.ContainsKey(identifier.Name))
      {
        FunctionDefinition fd = this.Parameters[identifier.Name] as FunctionDefinition;
        if (fd != null)
        {
          foreach (var key in this.Parameters.Keys)
            fd.Expression.Parameters[key] = this.Parameters[key];
          this.Result = fd.Expression.Evaluate((EvaluationVisitor)null, new int?(), new int?());
        }
        else
          this.Result = this.Parameters[identifier.Name];
      }
      else
      {
        // CurrentContext must be non-null here. Because Result is passed as an out argument, it is
        // replaced even when the lookup fails, before OnUnknownProperty runs.
        this.CurrentContext.CurrentIdentifier = identifier;
        if (!this.CurrentContext.EvaluateProperty(identifier.Name, out this.Result))
          this.OnUnknownProperty(identifier.Name);
      }
    }

    /// <summary>
    /// By default an unknown property throws an ArgumentException, with the property name given as
    /// the parameter name. Derived visitors can override this method.
    /// </summary>
    protected virtual void OnUnknownProperty(string propertyName)
    {
      throw new ArgumentException("Property was not defined", propertyName);
    }

    /// <summary>
    /// Identifier is always non-null when this runs, because OnEvaluateFunction returns earlier for
    /// calls without an identifier.
    /// </summary>
    protected virtual void OnUnknownFunction(Function function, FunctionArgs args)
    {
      throw new ArgumentException("Function not found", function.Identifier.OriginalName);
    }
  }
}
