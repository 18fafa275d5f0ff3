using Newtonsoft.Json;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils;
using Accord.Statistics;
using Selvano.Utils.Integration;
using Selvano.Utils.Calc.Sql;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;


// ReSharper disable HeapView.BoxingAllocation
// ReSharper disable UnusedMethodReturnValue.Global

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext : IEvaluator, Calc.Context.DistributedSqlConnection.IUserContext
    {
        /// <summary>
        /// Contains the original object that is being searched and evaluated by this context.
        /// </summary>
        public object Root { get; set; }

        public Type Type => GetType();

        public bool IsAllowedToAccessFileSystem { get; set; }

        /// <summary>
        /// Is set to enable the calculation expression functions to function only with restricted set of the functions. The restricted mode
        /// is typically used when the user does evaluate some expression that can contain malicious constructs to read off files from the server system. This should 
        /// be always set in public, unauthenticated, REST services and query services where calculation expressions
        /// can be given as query parameters.
        /// </summary>
        public bool EnableFullFunctionality = true;

        protected bool IsParallelExecutionRootContext { get; set; }

        internal bool IsInParallelExecutionContext => ParallelExecutionRootContext != null;

        internal BaseContext ParallelExecutionRootContext
        {
            get
            {
                if (IsParallelExecutionRootContext)
                    return this;

                return ParentContext?.ParallelExecutionRootContext;
            }
        }

        /// <summary>
        /// The top context becomes read-only once initialization completes. That is when the system
        /// library variable has been wrapped as a ReadOnlyDictionary.
        /// </summary>
        protected bool IsReadOnlyContext => this == _topContext && IsContextInitializationCompleted;

        /// <summary>
        /// Gets or sets the variables.
        /// </summary>
        /// <value>
        /// The variables.
        /// </value>
        protected Dictionary<object, object> Variables { get; set; }

        /// <summary>
        /// Gets or sets the functions defined in this context.
        /// </summary>
        /// <value>
        /// The functions.
        /// </value>
        protected Dictionary<string, FunctionDefinition> ContextFunctions { get; set; }

        /// <summary>
        /// Gets or sets the visitor.
        /// </summary>
        /// <value>
        /// The visitor.
        /// </value>
        public EvaluationVisitor Visitor
        {
            get { return _visitor; }
            set
            {
                _visitor = value;
                // Keeps the link two-way. A visitor is attached to exactly one context, and the
                // context it leaves loses its reference to it. Setting null clears only this side.
                if (value != null && value.CurrentContext != this)
                {
                    if (value.CurrentContext != null)
                        value.CurrentContext.Visitor = null;
                    value.CurrentContext = this;
                }
            }
        }

        protected BaseContext ProgramFlowContext
        {
            get
            {
                // Falls back to the parent when no flow context was set explicitly.
                return _programFlowContext ?? ParentContext;
            }
            set
            {
                _programFlowContext = value;
            }
        }

        /// <summary>
        /// Indicates that the value returned by CurrentIdentifier should descend to the matching object.
        /// </summary>
        public bool IsInObjectScope { get; set; }

        /// <summary>
        /// Contains the name of the object visible in CurrentIdentifier.
        /// </summary>
        public Identifier CurrentIdentifier { get; set; }

        public long? ProjectId => GetProjectId();
        
        /// <summary>
        /// Contains the context that is one greater (the parent) than this context.
        /// </summary>
        public BaseContext ParentContext { get; private set; }

        /// <summary>
        /// Contains a context that the current context has access into (create a new visitor based on this context member variable visibility rules).
        /// </summary>
        public BaseContext VisibleParentContext { get; protected set; }

        protected static object PerformHttpRequest(IDictionary<string, object> parameters)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Null-to-empty strings are skipped, so an empty parameter never reaches the request
            // settings. Add throws if a key is already present, and each key is added only once
            // here.
            void AddScalarParameter(IDictionary<string, object> source, IDictionary<string, string> target, string key)
            {
                if (source.TryGetValue(key, out var tmp))
                {
                    string s = tmp.ToString();
                    if (!string.IsNullOrEmpty(s))
                        target.Add(key, s);
                }
            }
            AddScalarParameter(parameters, headers, "Address");
            AddScalarParameter(parameters, headers, "Method");
            AddScalarParameter(parameters, headers, "Content-Type");
            AddScalarParameter(parameters, headers, "Encoding");
            AddScalarParameter(parameters, headers, "Timeout");
            AddScalarParameter(parameters, headers, "DefaultNetworkCredentials");

            if (parameters.TryGetValue("Body", out var parameterValue))
            {
                // A non-string body is serialized to JSON. The JSON content type is set only when
                // the caller gave no Content-Type, so an explicit value wins.
                if (!(parameterValue is string s))
                {
                    s = parameterValue.ToJson();
                    if (!headers.ContainsKey("Content-Type")) headers["Content-Type"] = "application/json";
                }
                if (!string.IsNullOrEmpty(s))
                    headers["Body"] = s;
            }
            // Entries from the Headers parameter are applied after the scalar parameters, so a key
            // such as "Address" or "Body" in Headers overwrites the value set above.
            if (parameters.TryGetValue("Headers", out parameterValue))
                foreach (KeyValuePair<string, string> kvp in parameterValue.ConvertToDictionary())
                {
                    headers[kvp.Key] = kvp.Value;
                }
            headers.TryGetValue("Address", out string address);
            // Query parameters are appended only when an address exists. The first one uses "?"
            // and the rest use "&". Keys and values are inserted without URL encoding.
            if (!string.IsNullOrEmpty(address) && parameters.TryGetValue("QueryParameters", out parameterValue))
            {
                foreach (KeyValuePair<string, string> kvp in parameterValue.ConvertToDictionary())
                {
                    if (!string.IsNullOrEmpty(kvp.Key))
                    {
                        // An address that already contains "?" keeps its query and gets "&". For
                        // example, "a?x=1" plus y=2 becomes "a?x=1&y=2".
                        string separator = address.Contains("?") ? "&" : "?";
                        address = $"{address}{separator}{kvp.Key}={kvp.Value}";
                    }
                }
                headers["Address"] = address;

            }

            WebService.CallWebService(out int responseStatus, out var responseBody, out var responseHeaders, headers);

            object responseResult = null;
            // Only responses whose Content-Type contains "json" are parsed. Any other body is
            // returned as the raw string. If parsing yields null, the raw body is used instead.
            if (responseBody != null && responseHeaders != null && responseHeaders.TryGetValue("Content-Type", out var contentType) && contentType.Contains("json"))
            {
                responseResult = JsonConvert.DeserializeObject<object>(responseBody, new CustomJsonConverter());
            }
            return new ConcurrentDictionary<string, object>
            {
                ["Response"] = responseResult ?? responseBody,
                ["StatusCode"] = responseStatus,
                ["Headers"] = responseHeaders.ConvertToObjectDictionary(false, throwExceptionIfDuplicateKey: false)
            };

        }

        protected BaseContext(BaseContext parent = null)
        {
            SetParentContext(parent);
        }

        public virtual void SetParentContext(BaseContext parent)
        {
            if (parent != null)
            {
                ParentContext = parent;
                // A child inherits the root context of its parent. A context without a parent
                // becomes its own root, and its parent falls back to the current top context,
                // which is null before initialization.
                RootContext = parent.RootContext;
            }
            else
            {
                ParentContext = _topContext;
                RootContext = this;
            }
        }

        protected virtual bool IsScriptContext()
        {
            return false;
        }

        protected virtual BaseContext GetTopParentContext(string type)
        {
            // The search tries ancestors first, so the outermost matching context wins over nearer
            // ones.
            BaseContext bc = ParentContext?.GetTopParentContext(type);
            if (bc != null)
                return bc;

            // return this if type matches
            return ContextTypeName == type ? this : null;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return GetType().Name + " for object " + (Root?.ToString() ?? "null");
        }

        protected static void RegisterContextType(Type type, CalculationType calcType)
        {
            ContextTypes[type] = calcType;

            // call .RegisterToFunctionLibrary if the static function exists
            if (type.GetMember("RegisterToFunctionLibrary",
                    BindingFlags.Static | BindingFlags.Public).Length == 1)
            {
                type.InvokeMember("RegisterToFunctionLibrary", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod, null, null,
                    new object[] { });
            }
        }

        protected static void RegisterContextType(Type type)
        {
            // Forcing the static constructor is expected to make the type perform its own
            // registration.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        protected static void RegisterBuiltInContextType<T>(Func<BaseContext, BaseContext> constructorOrig, bool isGenericContext = false) where T : BaseContext
        {
            Type type = typeof(T);
            string contextTypeName = type.Name.FormatContextTypeForCalculationContext();
            // Wraps the supplied constructor so every instance gets the context type name derived
            // from the class name. The CalculationType argument is ignored.
            Func<CalculationType, BaseContext, BaseContext> constructor = (cType, context) =>
            {
                BaseContext bc = constructorOrig(context);
                bc.ContextTypeName = contextTypeName;
                return bc;
            };
            var contextType = new BuiltInCalculationType(type, constructor);
            // The registration marked as generic becomes the fallback constructor for unregistered
            // types. Create and CreateGenericContext depend on it, so it must be registered before
            // either is used.
            if (isGenericContext)
            {
                _genericTypeConstructor = constructor;
                _genericCalculationType = contextType;
            }

            RegisterContextType(type, contextType);
        }

        public static BaseContext Create(Type type, object root = null, BaseContext parent = null)
        {
            BaseContext bc;
            // An unregistered type falls back to the generic context instead of throwing.
            if (TryGetContextType(type, out var ct))
                bc = ct.Constructor(parent);
            else
                bc = CreateGenericContext(root, parent);

            bc.Root = root;

            return bc;
        }

        /// <summary>
        /// The registration of the context type, else of the registered one of the same name that replaces it (a product's own context in
        /// place of the library's, as GetCalculationContextTypeForObject of the library's contexts still names the library's).
        /// </summary>
        private static bool TryGetContextType(Type type, out CalculationType calculationType)
        {
            if (ContextTypes.TryGetValue(type, out calculationType))
                return true;
            calculationType = ContextTypes.Values.FirstOrDefault(item => item.TypeName == type.Name);
            return calculationType != null;
        }

        public static BaseContext CreateGenericContext(object root = null, BaseContext parent = null)
        {
            // The root argument is not applied here. Create assigns the root afterwards, while
            // CreateChildContext does not.
            BaseContext bc = _genericTypeConstructor(_genericCalculationType, parent);

            return bc;
        }

        public void CheckForCancellation()
        {
            // Cancellation is checked only after the top context is initialized, so loading the
            // default library is never interrupted. This assumes _topContext has been set already.
            if (IsContextInitializationCompleted)
                Selvano.Utils.Functions.CheckForCancellation();
        }

        private void ConvertVariableToReadOnly(string variableName)
        {
            if (!GetVariable(variableName, out object value))
                throw new CalculationException("Unable to set a variable " + variableName + " to be read only.", ExceptionCodes.CalculationException);

            object readOnlyValue = ConvertToReadOnlyValue(value);
            SetVariable(variableName, readOnlyValue);
        }

        public static object ConvertToReadOnlyValue(object value)
        {
            return ConvertToReadOnlyValueRecursive(value);
        }

        public static object DeepCloneCalculationObject(object value)
        {
            return DeepCloneCalculationObjectRecursive(value);
        }

        public static void RegisterProductIndependentContextTypes()
        {
            // Guard that makes repeated calls a no-op. The flag is set before registration starts,
            // so a re-entrant call during registration also returns at once.
            if (_productIndependentContextTypesRegistered)
                return;
            _productIndependentContextTypesRegistered = true;

            // initialize all available function libraries
            RegisterToFunctionLibrary(false);

            // register the calculation context classes
            // The arguments to RegisterBuiltInContextType include a lambdaFunction used to construct the object that is stored in the CalculationType belonging to the context class.

            RegisterBuiltInContextType<GenericCalculationContext>((parent) => new GenericCalculationContext(parent), true);
            RegisterBuiltInContextType<DateTimeCalculationContext>((parent) => new DateTimeCalculationContext(parent));
            RegisterBuiltInContextType<ExceptionCalculationContext>((parent) => new ExceptionCalculationContext(parent));
            RegisterBuiltInContextType<TimeSpanCalculationContext>((parent) => new TimeSpanCalculationContext(parent));
            RegisterBuiltInContextType<FunctionDefinitionCalculationContext>((parent) => new FunctionDefinitionCalculationContext(parent));
            RegisterBuiltInContextType<ObjectSetCalculationContext>((parent) => new ObjectSetCalculationContext(parent));
            RegisterBuiltInContextType<StringCalculationContext>((parent) => new StringCalculationContext(parent));
            RegisterBuiltInContextType<DictionaryCalculationContext>((parent) => new DictionaryCalculationContext(parent));
            RegisterBuiltInContextType<StringDictionaryCalculationContext>((parent) => new StringDictionaryCalculationContext(parent));
            RegisterBuiltInContextType<MLModelCalculationContext>((parent) => new MLModelCalculationContext(parent));
            RegisterBuiltInContextType<DataFrameCalculationContext>((parent) => new DataFrameCalculationContext(parent));
            RegisterBuiltInContextType<GroupedDataFrameCalculationContext>((parent) => new GroupedDataFrameCalculationContext(parent));
            RegisterBuiltInContextType<SparkConnectionCalculationContext>((parent) => new SparkConnectionCalculationContext(parent));
            RegisterBuiltInContextType<BusinessCalendarCalculationContext>((parent) => new BusinessCalendarCalculationContext(parent));
            RegisterBuiltInContextType<SqlDataFrameCalculationContext>((parent) => new SqlDataFrameCalculationContext(parent));
            RegisterBuiltInContextType<SnowflakeConnectionCalculationContext>((parent) => new SnowflakeConnectionCalculationContext(parent));
            RegisterBuiltInContextType<RedshiftConnectionCalculationContext>((parent) => new RedshiftConnectionCalculationContext(parent));
            RegisterBuiltInContextType<DataFlowCalculationContext>((parent) => new DataFlowCalculationContext(parent));

            // Runs last, because Create needs the generic context type registered above.
            InitializeTopContext(Create(typeof(GenericCalculationContext)));
        }

        protected static void InitializeTopContext(BaseContext context, Action<BaseContext> additionalInitializationAction = null)
        {
            // Tells the function library that registration is finished. This happens before any
            // expression, including the default library, is evaluated.
            FunctionLibrary.Instance.OnAllFunctionsRegistered();
            _topContext = context;

            // create system library used to save variables with prefix "$_system." 
            var systemLibrary = new Dictionary<string, object>();
            // Created before the optional action and the library load, so both can write
            // "$_system." values while it is still mutable.
            context.CreateVariable(EXPRESSION_VARIABLE_SYSTEM_LIBRARY, systemLibrary);
            try
            {
                additionalInitializationAction?.Invoke(context);

                // load default library
                string file = Properties.Settings.Default?.DefaultLibraryFilename;
                // A missing setting or a missing file is not an error. The top context then starts
                // with an empty library.
                if (file != null && File.Exists(file))
                {
                    Log.WriteLogEntry("Loading expression library from file " + file, ErrorCode.Success, null, nameof(InitializeTopContext));
                    string code = File.ReadAllText(file);
                    object result = _topContext.EvaluateExpression(code);
                    if (result != null)
                        Log.WriteLogEntry("Expression library loaded successfully. Return value: " + result.ToPrettyString(), ErrorCode.Success, null, nameof(InitializeTopContext));
                }
                else
                {
                    Log.WriteLogEntry($"Expression library not found in \"{file}\". Using empty library.", ErrorCode.Success, null, nameof(InitializeTopContext));
                }
            }
            finally
            {
                // set main variables to read only mode
                _topContext.ConvertVariableToReadOnly(EXPRESSION_VARIABLE_SYSTEM_LIBRARY);
            }
        }

        /// <summary>
        /// Completion is detected from the type of the system library value. The conversion in the
        /// finally block of InitializeTopContext is what makes this true.
        /// </summary>
        protected static bool IsContextInitializationCompleted =>
            _topContext.GetVariable(EXPRESSION_VARIABLE_SYSTEM_LIBRARY, out var value) && value is ReadOnlyDictionary<string, object>;

        /// <summary>
        /// Contains extra parameters that the calculation expressions will receive via $RunningContext.Parameters
        /// </summary>
        public IDictionary<string, string> RunningContextParameters
        {
            get
            {
                // Inherits the parameters of the nearest ancestor that set them, unless this
                // context overrides them.
                return _runningContextParameters ?? ParentContext?.RunningContextParameters;
            }
            set
            {
                _runningContextParameters = value;
            }
        }

        internal bool RestoreContext { get; set; }
        
        public void AddFunctionEvaluator(Type contextType, EvaluateFunctionHandler handler)
        {
            ProgressHelper.AddMessage("New function evaluator added", ErrorCode.Notification, nameof(AddFunctionEvaluator));
            _externalFunctionEvaluators.Add(handler);
        }

        public void AddPropertyEvaluator(Type contextType, EvaluatePropertyHandler handler)
        {
            ProgressHelper.AddMessage("New property evaluator added", ErrorCode.Notification, nameof(AddPropertyEvaluator));
            _externalPropertyEvaluators.Add(handler);
        }

        public void AddExternalCalculationType(CalculationType calcType)
        {
            ProgressHelper.AddMessage("New external type " + calcType.ContextType.Name + " added", ErrorCode.Notification, nameof(AddExternalCalculationType));
            _externalTypes.Add(calcType);
            ContextTypes[calcType.ContextType] = calcType;
        }
        protected virtual string GetDatabaseId() => Guid.Empty.ToString("N");

        protected virtual string WriteScriptLog(string message, ErrorCode errorCode = ErrorCode.Information, long? scriptId = null)
        {
            // Stops at a context without a flow context, or one that points to itself, to avoid
            // infinite recursion. In those cases nothing is logged and null is returned.
            if (ProgramFlowContext == null || ProgramFlowContext == this)
                return null;
            return ProgramFlowContext.WriteScriptLog(message, errorCode, scriptId);
        }


        /// <summary>
        ///     Calculates the median.
        /// </summary>
        /// <param name="obj">Collection whose median is to be calculated.</param>
        /// <returns>Double precision floating point number.</returns>
        public static object CalculateMedian(ICollection obj)
        {
            // Sorts with a comparer that tolerates mixed numeric types, so the middle elements are
            // ordered by value and not by runtime type. An empty collection gives a zero-length
            // array, so the index below fails for it.
            object[] array = obj.Cast<object>().OrderBy(val => val, TypeTolerantNumberComparer.Instance).ToArray();
            int numberCount = array.Length;

            // For an odd count this is the exact middle, for example 5 items give index 2. For an
            // even count it is the lower of the two middle items, for example 4 items give index
            // 1, and numberCount / 2 gives the upper one, index 2.
            int middlePoint = (numberCount - 1) / 2;

            object middleValue = array[middlePoint];
            if (numberCount % 2 == 1)
            {
                // DateTime and TimeSpan medians keep their own type. Every other value is
                // converted to double, so a non-numeric middle value throws here.
                if (middleValue is DateTime || middleValue is TimeSpan)
                    return middleValue;
                return Convert.ToDouble(middleValue);
            }
            // The two middle ticks are added and then halved. For example, ticks 10 and 13 give
            // 11, because the long division truncates.
            if (middleValue is DateTime)
                return new DateTime((((DateTime)middleValue).Ticks + Convert.ToDateTime(array[numberCount / 2]).Ticks) / 2L);
            if (middleValue is TimeSpan)
                return new TimeSpan((((TimeSpan)middleValue).Ticks + ((TimeSpan)array[numberCount / 2]).Ticks) / 2L);
            // Plain numeric case. For example, the values 2 and 5 give 3.5.
            return (Convert.ToDouble(middleValue) +
                    Convert.ToDouble(array[numberCount / 2])) /
                   2;
        }



        /// <summary>
        /// Calculates the min or max function in cases where multiple objects are considered  equal and a inner predicate is available
        /// </summary>
        /// <param name="context">The source context.</param>
        /// <param name="args">The function arguments.</param>
        /// <param name="useMax">True to select the maximum values, false to select the minimum values.</param>
        private static object ArgMinMax(BaseContext context, FunctionArgs args, bool useMax)
        {
            object val = context.EvaluateChildExpression(args.Parameters[0], null);
            object[] items = val.ConvertToArray(false, false);

            // special case
            if (items.Length > 1)
            {
                BaseContext child = context.CreateChildContext(context.GetCalculationContextTypeForObject(items.First()), true);
                List<int> bestIndices = new List<int>();
                IComparable best = null;

                // The second parameter is evaluated once per item, with that item as the object in
                // scope of the child context.
                LogicalExpression exp = args.Parameters[1];
                for (int i = 0; i < items.Length; i++)
                {
                    // Each result must implement IComparable, or this cast throws. Results of
                    // different types can also throw inside CompareTo.
                    IComparable evalResult = (IComparable)child.EvaluateChildExpression(exp, items[i]);
                    // The value -1 stands for "no best yet", so the first item always becomes the
                    // initial best.
                    int compareResult = -1;
                    if (best != null)
                    {
                        if (useMax)
                        {
                            // For max, a positive result means the current best is strictly
                            // greater, so the item is skipped.
                            compareResult = best.CompareTo(evalResult);
                            if (compareResult > 0) continue;
                        }
                        else
                        {
                            compareResult = best.CompareTo(evalResult);
                            // For min, a negative result means the current best is strictly
                            // smaller, so the item is skipped.
                            if (compareResult < 0) continue;
                        }
                    }

                    // A strictly better value discards the indices collected so far. An equal
                    // value (compareResult == 0) adds its index to them, so every tied item is
                    // returned.
                    if (compareResult != 0)  // if not the same
                    {
                        bestIndices.Clear();

                        best = evalResult;
                    }
                    bestIndices.Add(i);
                }

                // The tied items are returned in their original input order.
                return bestIndices.Select(i => items[i]).ToArray();
            }

            // With zero or one item the second parameter is never evaluated. A single item is
            // returned as a one-element array, and no items give EmptyResult.
            if (!items.Any()) return EmptyResult.Instance;

            return items;
        }

        /// <summary>
        /// Called from context evaluation functions to create a child visitor that copies the variables of this visitor.
        /// </summary>
        /// <returns>Visitor.</returns>
        public BaseContext CreateChildContext(Type type = null, bool copyVisitor = true)
        {
            if (type == null)
                type = Type;

            BaseContext child;
            if (TryGetContextType(type, out CalculationType ct))
            {
                child = ct.Constructor(this);
                // A registered child shares the parent's root. The generic fallback below passes
                // Root but does not assign it.
                child.Root = Root;
            }
            else
            {
                child = CreateGenericContext(Root, this);
            }

            // Assigning a shared visitor moves it to the child, and the parent's Visitor becomes
            // null (see the Visitor setter).
            child.Visitor = copyVisitor ? Visitor : null;

            return child;
        }

        public virtual BaseContext CreateChildContextForPrimitiveObject(object obj, Type objectType = null, bool enableParentVisibility = false, 
            bool isParallelExecutionContext = false, BaseContext programFlowContext = null, bool copyVisitor = false)
        {
            BaseContext child = Create(objectType ?? GetCalculationContextTypeForObject(obj), obj, this);

            // enables access to 'components' (values of KPI analysis fields) inside the ObjectScope of a KPI analysis
            if (enableParentVisibility)
                child.VisibleParentContext = this;

            if (isParallelExecutionContext)
                child.IsParallelExecutionRootContext = true;

            child.Visitor = copyVisitor ? Visitor : null;
            // A null value makes ProgramFlowContext fall back to the parent.
            child.ProgramFlowContext = programFlowContext;

            return child;
        }

        /// <summary>
        /// Called from context evaluation functions to create a child context that copies the variables of this context.
        /// </summary>
        /// <returns>Context.</returns>
        public BaseContext CreateChildContextForParallelExecution(object root, 
            Type type = null, 
            bool useTypeFromRootObject = false, 
            bool createVisitor = false, 
            Func<BaseContext, EvaluationVisitor> visitorConstructorFunc = null)
        {
            if (type == null && useTypeFromRootObject)
                type = GetCalculationContextTypeForObject(root);

            // find context for the type
            BaseContext bc = Create(type ?? Type, root, this);
            // Marks a boundary, so descendants report this context as their
            // ParallelExecutionRootContext.
            bc.IsParallelExecutionRootContext = true;

            // A custom visitor factory takes precedence over the createVisitor flag.
            if (visitorConstructorFunc != null)
                bc.Visitor = visitorConstructorFunc(bc);
            else if (createVisitor)
                bc.Visitor = new EvaluationVisitor(bc);

            return bc;
        }

        /// <summary>
        /// Called from context evaluation functions to create a child visitor that copies the variables of this visitor.
        /// </summary>
        /// <returns>Visitor.</returns>
        public EvaluationVisitor CreateChildVisitorForParallelExecution(object root,
            Type type = null,
            bool useTypeFromRootObject = false)
        {
            BaseContext bc = CreateChildContextForParallelExecution(root, type, useTypeFromRootObject, false, null);

            var result = new EvaluationVisitor(bc);
            bc.Visitor = result;

            return result;
        }

        protected virtual BaseContext CreateDimensionContext()
        {
            return new ObjectSetCalculationContext(this);
        }

        protected virtual bool IsExternalDatasourcesAllowed()
        {
            return true;
        }

        public virtual Type GetCalculationContextTypeForObject(object obj)
        {
            // Checks run in order and the first match wins, so more specific types must stay above
            // broader ones. An object that matches no type goes to the external types and then to
            // the generic context.
            if (obj is string) return typeof(StringCalculationContext);
            if (obj is DateTime) return typeof(DateTimeCalculationContext);
            if (obj is TimeSpan) return typeof(TimeSpanCalculationContext);
            if (obj is ExceptionWrapper) return typeof(ExceptionCalculationContext);
            if (obj is FunctionDefinition) return typeof(FunctionDefinitionCalculationContext);
            // Object-keyed dictionaries are checked before string-keyed ones. A type implementing
            // both gets the object-keyed context.
            if (obj is IDictionary<object, object>) return typeof(DictionaryCalculationContext);
            if (obj is IDictionary<string, object>) return typeof(StringDictionaryCalculationContext);
            if (obj is MLModel) return typeof(MLModelCalculationContext);
            if (obj is SimpleDataTable) return typeof(DataFrameCalculationContext);
            if (obj is GroupedDataFrame) return typeof(GroupedDataFrameCalculationContext);
            if (obj is SparkConnection) return typeof(SparkConnectionCalculationContext);
            if (obj is BusinessCalendar) return typeof(BusinessCalendarCalculationContext);
            if (obj is Calc.Sql.SqlDataFrame) return typeof(SqlDataFrameCalculationContext);
            if (obj is SnowflakeConnection) return typeof(SnowflakeConnectionCalculationContext);
            if (obj is RedshiftConnection) return typeof(RedshiftConnectionCalculationContext);
            if (obj is DataFlow) return typeof(DataFlowCalculationContext);
            
            // The generic context is the one registered as generic (a product's own in place of this library's), so that the context
            // made for the object has the type asked for and a chain over an array reuses one context for its elements.
            return GetExternalCalculationContextTypeForObject(obj) ?? _genericCalculationType?.ContextType ?? typeof(GenericCalculationContext);
        }

        protected Type GetExternalCalculationContextTypeForObject(object obj)
        {
            Type result = null;
            // The first external type that claims the object wins, in registration order.
            foreach (CalculationType ct in _externalTypes)
            {
                result = ct.GetContextTypeForObject(obj);
                if (result != null) break;
            }
            return result;
        }

        internal BaseContext CreateChildContext(object obj, out object[] array, out HierarchicalArray hierarchicalArray)
        {
            if (obj is HierarchicalArray hierarchicalObj)
            {
                hierarchicalArray = hierarchicalObj;
                array = hierarchicalArray.Array;
                // The context type of a hierarchical array comes from its first element. Plain
                // arrays always use the generic context.
                return CreateChildContext(array.Length > 0 ? GetCalculationContextTypeForObject(array[0]) : typeof(GenericCalculationContext));
            }
            if (obj is Array arr)
            {
                hierarchicalArray = null;
                // A cast that throws for arrays that are not object[], for example int[].
                array = (object[])arr;
                return CreateChildContext(typeof(GenericCalculationContext));
            }
            hierarchicalArray = null;
            array = null;
            return CreateChildContextForPrimitiveObject(obj);
        }

        /// <summary>
        /// Evaluates the function.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="args">Arguments.</param>
        public void EvaluateFunction(string name, FunctionArgs args)
        {
            // Delegates to the visitor's current context, which may differ from this one. A false
            // return leaves args.Result untouched.
            if (Visitor.CurrentContext.EvaluateFunction(name, args, out object result))
                args.Result = result;
        }

        public Expression CreateExpression(string expression, EvaluationVisitor visitorForParsing = null)
        {
            // Parses with the given visitor, then this context's visitor, and otherwise a new one
            // bound to this context.
            return new Expression(expression, visitorForParsing ?? _visitor ?? new EvaluationVisitor(this));
        }

        protected virtual IDataFrame GetAnalysisForDataFrameExpressions(AnalysisConfiguration configuration, IDictionary<string, string> resultParameters)
        {
            throw UnsupportedOperation.Make($"DataFrame-based expressions are not supported in Selvano.Utils context");
        }

        /// <summary>
        /// Retrieves the analysis results in the form of a data table.
        /// </summary>
        /// <param name="configuration">The configuration that defines the columns (dimensions and values) of the data table.</param>
        /// <param name="resultParameters">Contains information about the resolved result information calculated when retrieving the analysis result data.</param>
        /// <returns>Analysis result data table.</returns>
        public IDataFrame GetAnalysis(AnalysisConfiguration configuration, IDictionary<string, string> resultParameters)
        {
            if (configuration.UsesDataFrameExpressions)            
                return GetAnalysisForDataFrameExpressions(configuration, resultParameters);
            
            // evaluate the X and Y dimensions as well as the value dimension to figure out the effective count of X and Y dimension objects.
            IList<KeyValuePair<object, ObjectsInDimensions>> dimValues = GetDimensionForRoots(configuration, 
                out SimpleDataTable result, out BaseContext currentDimCalcContext);

            if (dimValues != null)
            { 
                // Prepare it for value evaluation. This call will access the counts of pivoted X and Y objects.
                bool requiresDelayedCalculations = configuration.PrepareValueColumns() || configuration.HasDelayedEvaluationDimensions;
                
                // Note that currentDimCalcContext context will be used later to evaluate the columns and values

                // Create pivot object contexts for the case multiple objects will be
                // calculated for each KPI intersection.
                // First create local variable for X object and Y object
                BaseContext analysisResultRowContext = currentDimCalcContext.CreateDimensionContext();
                InitializePivotedDimensionCounts(configuration, dimValues, analysisResultRowContext);

                SortPivotedValueDimensions(configuration);

                // Create the columns for the analysis
                // Evaluate dimension names
                result = InitializeAnalysisColumns(configuration, analysisResultRowContext);

                // Create analysis result rows
                CreateAnalysisResultRows(dimValues, analysisResultRowContext, result, configuration);
                // Maps each row array by reference to its dimension values, so delayed
                // calculations still find their source after filtering, sorting and truncation. It
                // is built right after CreateAnalysisResultRows, while result.Rows[i] still lines
                // up with dimValues[i].
                Dictionary<object[], KeyValuePair<object, ObjectsInDimensions>> dimValuesByRow = null;
                if (requiresDelayedCalculations)
                {
                    dimValuesByRow = new Dictionary<object[], KeyValuePair<object, ObjectsInDimensions>>();
                    for (int i = 0; i < dimValues.Count; i++)
                    {
                        dimValuesByRow[result.Rows[i]] = dimValues[i];
                    }
                }
                result = FilterAnalysisRows(configuration, result);

                SortAnalysisRows(configuration, result);
                // Recorded before truncation, so the count is the full number of rows.
                resultParameters["ResultRowCount"] = (result.Rows?.Count ?? 0).ToString();
                
                TruncateResultRows(configuration, result);

                // Create columns, and note that the current result row is available in the CalculationContext.
                if (requiresDelayedCalculations)
                {
                    DelayedCalculateColumns(result, dimValuesByRow, analysisResultRowContext, configuration);

                    // Generate values and note that the current result row is available in the CalculationContext.
                    DelayedCalculateValues(result, dimValuesByRow, analysisResultRowContext, configuration);
                }
            }
            else
            {

                result = result ?? new SimpleDataTable(configuration.Name ?? "KPI Analysis");
                resultParameters["ResultRowCount"] = (result.Rows?.Count ?? 0).ToString();
                
                TruncateResultRows(configuration, result);
            }

            // Column ordering and hiding are applied to both branches, including the case with no
            // dimension values.
            ApplyColumnOrdering(configuration, result);
            RemoveHiddenColumns(result);

            return result;
        }

        /// <summary>
        /// Adds a sorting column to the ordering enumerable
        /// </summary>
        private static T AddSortColumn<T>(SimpleDataTable result, Order order, bool[] isDimensionValueLookupArray, 
            ref T rows, 
            Func<T, Func<object[], object>, T> orderingFuncAsc, 
            Func<T, Func<object[], object>, T> orderingFuncDesc)
        {
            // A missing name becomes "", which fails the column lookup and produces the exception
            // below.
            string orderColName = order.Name ?? "";
            int? orderingColIdx = result.GetColumnIndex(orderColName);
            if (orderingColIdx == null)
                throw new CalculationException($"Attempted to order columns by a column that does not exist \"{orderColName}\"", 
                    ExceptionCodes.CalculationException);

            // Columns holding DimensionValue are sorted by their OrderingValue and not by the
            // displayed value.
            if (isDimensionValueLookupArray[orderingColIdx.Value])
                rows = order.Direction == SortDirection.Ascending
                    ? orderingFuncAsc(rows, item => ((DimensionValue) item[orderingColIdx.Value]).OrderingValue)
                    : orderingFuncDesc(rows, item => ((DimensionValue) item[orderingColIdx.Value]).OrderingValue);
            else
                rows = order.Direction == SortDirection.Ascending
                    ? orderingFuncAsc(rows, item => item[orderingColIdx.Value])
                    : orderingFuncDesc(rows, item => item[orderingColIdx.Value]);

            return rows;
        }

        private static void SortAnalysisRows(AnalysisConfiguration configuration, SimpleDataTable result)
        {
            var ordering = configuration.EffectiveOrdering;
            // No ordering or no rows leaves the rows as they are. DimensionValue cells are then
            // not unwrapped here.
            if (ordering == null || !ordering.Any() || result.Rows.Count == 0)
                return;

            bool inParallel = Properties.Settings.Default?.EnableParallelInMemoryDataFrameRowSorting == true;
            ProgressHelper.AddMessage($"Sorting {result.Rows.Count} KPI result rows (InParallel={inParallel})", ErrorCode.Notification, nameof(SortAnalysisRows));
            
            object[] firstRow = result.Rows.First();
            // Whether a column holds DimensionValue is decided from the first row only, and this
            // is assumed to hold for every row.
            bool[] isDimensionValueLookupArray = firstRow.Select(item => item is DimensionValue).ToArray();

            try
            {
                var sortedRows = inParallel ? 
                    SortRowsInParallel(result, ordering, isDimensionValueLookupArray)
                : SortRows(result, ordering, isDimensionValueLookupArray);
                
                // After sorting, DimensionValue wrappers are replaced by their plain Value, so
                // later steps see plain cells.
                for (int colIndex = 0; colIndex < result.Columns.Count; colIndex++)
                {
                    if (isDimensionValueLookupArray[colIndex])
                        sortedRows.Each(item => item[colIndex] = ((DimensionValue)item[colIndex]).Value);
                }
                
                result.Rows = sortedRows;
            }
            catch (AggregateException aex)
            {
                // Parallel sorting wraps comparer failures in AggregateException. Only an inner
                // ArgumentException is translated, and everything else is rethrown unchanged.
                if (aex.InnerException is ArgumentException)
                {
                    throw new CalculationException("Error in sorting analysis result rows possibly due to multiple types of values in an ordering column: " + aex.Message,
                        ExceptionCodes.CalculationException);
                }

                throw;
            }
            catch (InvalidOperationException ex)
            {
                throw new CalculationException("Error in sorting analysis result rows possibly due to multiple types of values in an ordering column: " + ex.Message,
                    ExceptionCodes.CalculationException);
            }
        }
    }
}
