/*
 * Holds a value computed ahead of time in place of an expression and returns it on every
 * evaluation. The context type can implement IMutableConstant and expose a public static
 * GetCloneConstantFunction. When it does, the function that call returns is kept, and each
 * evaluation hands out that function's output for the stored value instead of the stored value
 * itself.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Util;

using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;


namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class ConstantExpression : OptimizedExpression, IValueExpression
    {
        public object Value { get; private set; }
        private Func<object, object> _cloneFunc;

        public bool IsMutableValue => _cloneFunc != null;

        private ConstantExpression(ConstantExpression copyFrom)
            : base(copyFrom)
        {
            this.Value = copyFrom.Value;
            // A copy shares the stored value and the cloner with its source.
            this._cloneFunc = copyFrom._cloneFunc;
        }
        public ConstantExpression(LogicalExpression origExpression, object value = null, Type ctxType = null)
            : base(origExpression)
        {
            // With lookups and child cleared, the constant stands for the whole chain it replaces
            // and nothing runs after it.
            this.LookupExpressions = null;
            this.ChildInContext = null;
            this.Value = value;
            if (ctxType != null)
            {
                this.InitializeForValue(value, ctxType);
            }
        }

        // ctxType is the type of the runtime evaluation context
        public void InitializeForValue(object value, Type ctxType)
        {
            this.Value = value;
            var interfaces = ctxType.GetInterfaces();
            // The cloner is taken only when exactly one public static member with that name
            // exists. Otherwise evaluations return the stored object itself.
            if (interfaces.Contains(typeof(IMutableConstant)) && ctxType.GetMember("GetCloneConstantFunction", BindingFlags.Public | BindingFlags.Static).Length == 1)
            {
                _cloneFunc = (Func<object, object>)ctxType.InvokeMember("GetCloneConstantFunction", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null, null);
            }
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override bool Evaluate(EvaluationVisitor visitor)
        {
            visitor.Result = _cloneFunc != null ? _cloneFunc(this.Value) : this.Value;
            return true;
        }

        public override LogicalExpression MakeCopy()
        {
            return new ConstantExpression(this);
        }
    }

}
