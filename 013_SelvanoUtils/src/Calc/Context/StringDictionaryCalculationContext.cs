/*
 * Exposes a dictionary with string keys to calculations by reusing the shared logic in
 * DictionaryCalculationContext. Each call supplies a key converter that turns any key into text
 * with the invariant culture. Property and function lookups try the base context first and fall
 * back to the dictionary only when the base does not handle the name. The nested CalculationType
 * maps an object to this context only when it is an IDictionary<string, object>.
 * GetCloneConstantFunction hands out BaseContext.DeepCloneCalculationObject for copying constants
 * of this type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Context
{
    // Supports dictionaries with string keys
    public class StringDictionaryCalculationContext : BaseContext, IMutableConstant
    {
        /// <summary>
        /// Root is cast on every access, so a root of another type throws InvalidCastException at
        /// first use.
        /// </summary>
        private IDictionary<string, object> Dictionary => (IDictionary<string, object>)Root;

        public override bool EvaluateProperty(string name, out object result)
        {
            if (!base.EvaluateProperty(name, out result))
                return DictionaryCalculationContext.EvaluateCustomProperty(this, Dictionary, name, key => Convert.ToString(key, CultureInfo.InvariantCulture), out result);
            else
                return true;
        }
        public override bool EvaluateFunction(string name, FunctionArgs args, out object result)
        {
            if (!base.EvaluateFunction(name, args, out result))
                return DictionaryCalculationContext.EvaluateCustomFunction(this, Dictionary, name, args, key => Convert.ToString(key, CultureInfo.InvariantCulture), out result);
            else
                return true;
        }

        public override object PerformLookup(object value, object lookupObject)
        {
            // Lookups use the same key converter as properties and functions, so all three treat
            // keys alike.
            return DictionaryCalculationContext.PerformLookup(this, value, lookupObject, Dictionary, key => Convert.ToString(key, CultureInfo.InvariantCulture));
        }

        public static void RegisterToFunctionLibrary()
        {
            DictionaryCalculationContext.RegisterDictionaryTypeToFunctionLibrary<StringDictionaryCalculationContext, string>(key => Convert.ToString(key, CultureInfo.InvariantCulture));
        }

        public StringDictionaryCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public class CalculationType : Selvano.Utils.Calc.CalculationType
        {

            protected override Type GetContextType() => typeof(StringDictionaryCalculationContext);
            public override BaseContext Constructor(BaseContext parent) => new StringDictionaryCalculationContext(parent);

            public override Type GetContextTypeForObject(object obj)
            {
                // Any other object returns null, including a dictionary with non-string keys or
                // non-object values.
                if (obj is IDictionary<string, object>)
                    return typeof(StringDictionaryCalculationContext);
                else
                    return null;
            }
        }

        public static Func<object, object> GetCloneConstantFunction()
        {
            return BaseContext.DeepCloneCalculationObject;
        }
    }
}
