/*
 * Holds a value computed ahead of time, so evaluating this node just hands that value back without
 * walking any expression tree. When a context type is given and implements IMutableConstant, a
 * clone function is fetched by reflection from that type. Every evaluation then passes the stored
 * value through that function instead of returning it directly.
 */
using System;
using System.Linq;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class ConstantExpression : OptimizedExpression, IValueExpression
    {
        public object Value { get; private set; }
        public bool IsMutableValue => _cloneFunc != null;
        private Func<object, object> _cloneFunc;

        /// <summary>
        /// With a null ctxType the value is stored as it is and no clone function is looked up, so
        /// IsMutableValue stays false.
        /// </summary>
        public ConstantExpression(LogicalExpression origExpression, object value = null, Type ctxType = null) : base(origExpression)
        {
            // no lookups for value expressions, these values should be constant (and no recursion to be safe)

            LookupExpressions = null;
            // Clearing both means nothing from the original expression's lookups or chained child
            // is carried along, so this node stands for the whole result.
            ChildInContext = null;

            if (ctxType != null)
            {
                InitializeForValue(value, ctxType);
            }
            else
            {
                Value = value;
            }
        }

        public void InitializeForValue(object value, Type ctxType)
        {
            Value = value;
            // Types that don't implement IMutableConstant leave _cloneFunc unchanged.
            if (ctxType.GetInterfaces().Contains(typeof(IMutableConstant)))
            {
                var getCloneConstantFunctionMember = ctxType.GetMember("GetCloneConstantFunction",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // If the name matches no public static member, or several (for example overloads),
                // no clone function is set.
                if (getCloneConstantFunctionMember.Length == 1)
                {
                    var getCloneConstantFunction = ctxType.InvokeMember("GetCloneConstantFunction",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        null, new object[0]);
                    _cloneFunc = (Func<object, object>) getCloneConstantFunction;
                }
            }
        }


        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            // With a clone function, Result is that function's output for Value rather than the
            // stored object itself.
            visitor.Result = _cloneFunc != null ? _cloneFunc(Value) : Value;
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return null;
        }
    }
}
