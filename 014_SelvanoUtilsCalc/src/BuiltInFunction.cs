/*
 * Wraps host-side delegates as calculation functions and properties so they can be evaluated like
 * other function definitions. BuiltInFunction checks the supplied arguments against its declared
 * parameters before running its delegate. When that check fails, it marks the call as not handled
 * instead of running the delegate. BuiltInProperty refuses any parameters and runs whichever
 * delegate it was given. Both record the context type they belong to and report its formatted name
 * in place of the base class's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{

    [JsonConverter(typeof(FunctionDefinition.JsonConverter))]
    public class BuiltInFunction : FunctionDefinition
    {
        public Type ContextType;
        public string ContextName;

        private readonly Func<BaseContext, FunctionArgs, object> _body;
        
        public BuiltInFunction(
            Type contextType, 
            string name,
            IList<ParameterDefinition> parameters,
            Func<BaseContext, FunctionArgs, object> functionBody) : base(name, parameters)
        {
            ContextType = contextType;
            // Built from the short type Name, so contextType must not be null; this formatted
            // value is what GetContextTypeName reports.
            ContextName = Functions.FormatContextTypeForCalculationContext(contextType.Name);
            _body = functionBody;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // A captured context gives the arrow form, such as "f(x)=><built-in>"; otherwise the
            // declaration form "function f(x) <built-in>" is used.
            if (HasCapturedContext)
            {
                sb.Append(Name + "(" + GetParametersAsString() + ")=><built-in>");
            }
            else
            {
                sb.Append("function " + Name + "(" + GetParametersAsString() + ") <built-in>");
            }
            return sb.ToString();
        }

        protected override string GetContextTypeName()
        {
            return ContextName ?? base.GetContextTypeName();
        }

        public override object Evaluate(BaseContext context, FunctionArgs args)
        {
            // On a failed check the body never runs; WasNotHandled plus EmptyResult.Instance lets
            // the caller tell this apart from a real result.
            if (!CheckArgs(args))
            {
                args.WasNotHandled = true;
                return EmptyResult.Instance;
            }

            return _body(context, args);
        }
    }

    [JsonConverter(typeof(FunctionDefinition.JsonConverter))]
    public class BuiltInProperty : FunctionDefinition
    {
        public Type ContextType;
        public string ContextName;

        private readonly Func<BaseContext, Object> _body;
        private readonly Func<BaseContext, FunctionArgs, object> _bodyWithArgs;
        
        /// <summary>
        /// Passes null as the parameter list to the base class, since a property declares no
        /// parameters.
        /// </summary>
        public BuiltInProperty(Type contextType, string name, Func<BaseContext, Object> functionBody, Func<BaseContext, FunctionArgs, object> functionBodyWithArgs = null) : base(name, null)
        {
            ContextType = contextType;
            ContextName = Functions.FormatContextTypeForCalculationContext(contextType.Name);
            _body = functionBody;
            _bodyWithArgs = functionBodyWithArgs;
        }

        public override string ToString()
        {
            return "property " + Name + " <built-in>";
        }

        protected override string GetContextTypeName()
        {
            return ContextName ?? base.GetContextTypeName();
        }

        public override object Evaluate(BaseContext context, FunctionArgs args)
        {
            // Null args and an empty parameter list are both accepted; only a call that supplies
            // parameters is rejected.
            if (args != null && args.Parameters.Any())
            {
                throw new CalculationException("Attempted to evaluate a property as a function taking parameters");
            }

            // functionBody takes precedence; the argument-taking delegate runs only when
            // functionBody was null.
            return _body == null ? _bodyWithArgs(context, args) : _body(context);
        }        
    }
}
