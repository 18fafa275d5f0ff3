/*
 * Base of every function and property in the expression language. It describes the parameter
 * shape, derives the allowed argument counts from it, and wraps evaluation with optional tracing
 * and a functionality check. Subclasses supply the actual work through EvaluateInternal. A nested
 * converter writes a definition to JSON as name, argument display names and body text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Antlr4.Runtime.Misc;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc
{
    [JsonConverter(typeof(FunctionDefinition.JsonConverter))]
    public abstract class FunctionDefinition
    {
        /// <summary>
        /// Values are powers of two, so several can be combined on one definition and tested with
        /// HasFlag.
        /// </summary>
        [Flags]
        public enum FlagsType : int
        {
            None                       = 0,
            IsUserSpecific             = 1,
            IsConstantFoldable         = 2,
            IsPotentiallyLongRunning   = 4,
            RequiresFullFunctionality  = 8,
            CalculationShared          = 0x10,
            LibraryShared              = 0x20,
            CalculationPrivate         = 0x40,
            CalculationIndependent     = 0x80,
            ContainsSecurityInformation = 0x100,
            ContainsSecurityCriticalInformation = 0x200,
            ReturnType                 = 0x400,
            Immediate                  = 0x800,
            Internal                   = 0x1000,
            MayModifyRecords           = 0x2000,
            ProperParentRequired       = 0x4000,
            ProjectReadRequired        = 0x8000,
            ProjectWriteRequired       = 0x10000,
            ContainsUserSpecificLogic  = 0x20000
        }

        /// <summary>
        /// Default value of a parameter that has none, which makes the parameter mandatory.
        /// </summary>
        public static readonly object NotSet = new object();

        public FlagsType Flags;

        public string Name { get; private set; }

        /// <summary>
        /// RemoveLeafResult.Instance marks that no context has been captured; HasCapturedContext
        /// compares by reference, so any other value counts as captured, null included.
        /// </summary>
        public object Root = RemoveLeafResult.Instance;
        public bool HasCapturedContext => !(Root == RemoveLeafResult.Instance);

        public IList<ParameterDefinition> Parameters;
        private IList<string> _parameterNames;

        public int MinNumParameters = 0;
        /// <summary>
        /// Null means there is no upper bound on the argument count.
        /// </summary>
        public int? MaxNumParameters = 0;

        public Expression Expression;

        /// <summary>
        /// This form passes no flags, so the definition starts with FlagsType.None.
        /// </summary>
        protected FunctionDefinition(string name, IList<string> parameterNames) 
            : this(name, parameterNames?.Select(n => new ParameterDefinition(n)).ToList())
        { }

        protected FunctionDefinition(string name, IList<ParameterDefinition> parameterDefinitions, FlagsType flags = 0)
        {
            Name = name;
            Parameters = parameterDefinitions ?? new List<ParameterDefinition>();
            Flags = flags;

            foreach (var parameter in Parameters)
            {
                // A named parameter takes one position. An unnamed one stands for a group and
                // takes as many positions as it has direct children, or none when it has no
                // children.
                var numPositions = !string.IsNullOrEmpty(parameter.Name) ? 1 :
                                   (parameter.ChildDefinitions?.Count ?? 0);
                // Whether the group itself is mandatory decides this; the children's own
                // IsMandatory is not considered here.
                if (parameter.IsMandatory)
                {
                    MinNumParameters += numPositions;
                }
                if (MaxNumParameters != null)
                {
                    MaxNumParameters = MaxNumParameters + numPositions;
                }
                // Once a repeating parameter is seen, the maximum stays null because the check
                // above skips every later parameter. Example: mandatory a, optional b, mandatory
                // repeating c gives a minimum of 2 and an unbounded maximum.
                if (parameter.CanRepeat)
                {
                    MaxNumParameters = (int?)null;
                }
            }
        }

        public IList<string> ParameterNames
        {
            get
            {
                // The names are built once and cached, so later changes to Parameters are not
                // reflected here.
                if (_parameterNames == null)
                {
                    _parameterNames = Parameters.SelectMany(p => p.GetParameterNames()).ToList();
                }
                return _parameterNames;
            }
        }

        public string ContextTypeName => GetContextTypeName();

        public virtual void PrepareContextForEvaluation(BaseContext context)
        { }

        protected string GetParametersAsString()
        {
            return string.Join(",", ParameterNames);
        }

        public object Evaluate(BaseContext context, FunctionArgs args)
        {
            Activity activity = null;
            // The Activity is created only when tracing is enabled. StartActivity can return null
            // when nothing listens, hence the ?. calls, and using a null Activity is allowed.
            if (Selvano.Utils.Properties.Settings.Default.EnableExpressionLanguageTracing)
            {
                activity = TracingSources.ExpressionLanguageActivitySource.StartActivity($"{GetContextTypeName()}: {Name}", ActivityKind.Internal);
                activity?.SetTag("parameters", string.Join(", ", ParameterNames));
                // Argument text is attached only under the separate sensitive-data setting,
                // because it holds the caller's actual expressions.
                if (Selvano.Utils.Properties.Settings.Default.AllowExtendedTracingWithSensitiveDataLogging)
                {
                    activity?.SetTag("arguments", string.Join(", ", args.Parameters.Select(p => p.ToString())));
                }
            }

            using (activity)
            {
                // This check runs before the subclass is entered, so a subclass never runs without
                // full functionality when it carries this flag.
                if (Flags.HasFlag(FlagsType.RequiresFullFunctionality))
                {
                    BaseContext.EnsureFullFunctionalityEnabled(context);
                }

                return EvaluateInternal(context, args);
            }
        }

        protected abstract object EvaluateInternal(BaseContext context, FunctionArgs args);

        /// <summary>
        /// Checks the supplied count against the range. Example: with a minimum of 1 and a maximum
        /// of 2, three arguments fail; with a null maximum, any count of at least 1 passes.
        /// </summary>
        protected bool CheckArgs(FunctionArgs args)
        {
            int numSpecifiedArgs = args.Parameters.Length;
            return numSpecifiedArgs >= MinNumParameters
                && (MaxNumParameters == null || numSpecifiedArgs <= MaxNumParameters);
        }

        public class ParameterDefinition
        {
            public string Name;
            public bool IsMandatory = true;
            public bool CanRepeat;
            public IList<ParameterDefinition> ChildDefinitions;

            public IEnumerable<string> GetParameterNames(bool inRepeatingContext = false)
            {
                // A repeating parent passes its repeating state down, so its children are shown
                // with the repeat marker too.
                inRepeatingContext |= CanRepeat;
                var result = new List<string>();
                if (!string.IsNullOrEmpty(Name))
                {
                    // A repeating name gets a "..." prefix and an optional name gets a "?" suffix.
                    // Example: a repeating group with children x and optional y lists "...x" and
                    // "...y?".
                    result.Add((inRepeatingContext ? "..." : "") + Name + (IsMandatory ? "" : "?"));
                }
                if (ChildDefinitions != null)
                {
                    result.AddRange(ChildDefinitions.SelectMany(child => child.GetParameterNames(inRepeatingContext)));
                }
                return result;
            }

            public ParameterDefinition(string name, bool isMandatory = true, bool canRepeat = false, IList<ParameterDefinition> childDefinitions = null)
            {
                Name = name;
                IsMandatory = isMandatory;
                CanRepeat = canRepeat;
                ChildDefinitions = childDefinitions;
            }

            /// <summary>
            /// Typed form used by the built-in function registrations: a parameter is optional only
            /// when it is given a default value other than <see cref="NotSet"/>.
            /// </summary>
            public ParameterDefinition(FunctionArgument additionalAvailableTypes = FunctionArgument.None, object defaultValue = null,
                StringValueType stringValueType = StringValueType.None, bool isNotNullValueExpression = false, bool isRepeating = false,
                string name = null, bool isDotNetFormat = false)
                : this(name, defaultValue == null || ReferenceEquals(defaultValue, NotSet), isRepeating)
            {
                AdditionalAvailableTypes = additionalAvailableTypes;
                // A null default also makes the parameter mandatory, and NotSet is stored as null,
                // so DefaultValue never holds the sentinel.
                DefaultValue = ReferenceEquals(defaultValue, NotSet) ? null : defaultValue;
                StringValueType = stringValueType;
                IsNotNullValueExpression = isNotNullValueExpression;
                IsDotNetFormat = isDotNetFormat;
            }

            public FunctionArgument AdditionalAvailableTypes;
            public object DefaultValue;
            public StringValueType StringValueType;
            public bool IsNotNullValueExpression;
            public bool IsDotNetFormat;
        }

        public class JsonConverter : Newtonsoft.Json.JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value,
                Newtonsoft.Json.JsonSerializer serializer)
            {
                // The output has three parts: the name, the display form of each parameter from
                // ParameterNames, and the body taken from Expression.ToString().
                var function = (FunctionDefinition)value;

                writer.WriteStartObject();
                writer.WritePropertyName("name");
                writer.WriteValue(function.Name);

                writer.WritePropertyName("arguments");
                writer.WriteStartArray();
                foreach(var arg in function.ParameterNames)
                {
                    writer.WriteValue(arg);
                }
                writer.WriteEndArray();

                writer.WritePropertyName("body");
                writer.WriteValue(function.Expression.ToString());

                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                Newtonsoft.Json.JsonSerializer serializer)
            {
                throw new NotImplementedException();
            }

            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(JsonConverter);
            }
        }

        protected virtual string GetContextTypeName()
        {
            // Used in the tracing activity name and in ContextTypeName; subclasses that know their
            // context override it.
            return "Base";
        }

        public virtual object IterateAndEvaluate(BaseContext context, object[] array)
        {
            // Subclasses that support array iteration override this; the default rejects it.
            throw new CalculationException($"Unable to use object of type {GetType()} for array iteration function", ExceptionCodes.CalculationException);
        }
    }
}
