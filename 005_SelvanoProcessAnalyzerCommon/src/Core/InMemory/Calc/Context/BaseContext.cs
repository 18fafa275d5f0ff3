using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    /// <summary>
    /// Base of the server's calculation contexts: the calculation context of the expression language
    /// with the event log and the core it evaluates against. A child context gets both from its
    /// parent; the core is otherwise the event log's or the root's.
    /// </summary>
    public abstract class BaseContext : Selvano.Utils.Calc.Context.BaseContext
    {
        private InMemoryCore _core;

        protected BaseContext(Selvano.Utils.Calc.Context.BaseContext parent) : base(parent)
        {
            if (parent is BaseContext parentContext)
            {
                EventLog = parentContext.EventLog;
                _core = parentContext._core;
                DefaultPreProcessTypes = parentContext.DefaultPreProcessTypes;
                ComparisonEventLogLazy = parentContext.ComparisonEventLogLazy;
            }
        }

        private static bool _contextTypesRegistered;

        /// <summary>
        /// Registers the function libraries and the context types of the server's expression language (as
        /// <see cref="Selvano.Utils.Calc.Context.BaseContext.RegisterProductIndependentContextTypes"/> does for the library alone): the
        /// server's contexts in place of the library's ones of the same name, its generic context as the generic one. Repeated calls do nothing.
        /// </summary>
        public static void RegisterContextTypes()
        {
            if (_contextTypesRegistered)
                return;
            _contextTypesRegistered = true;

            RegisterToFunctionLibrary(true);
            FunctionLibrary.Instance.RegisterFunctions(Function("ModelById", new[] { new FunctionDefinition.ParameterDefinition("id") }, (c, args) =>
            {
                // The model the user may read, as its event log is read (EventLogManager).
                var context = (BaseContext)c;
                var modelId = Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0]), System.Globalization.CultureInfo.InvariantCulture);
                context.Core.SessionManager.CheckUserPermissionForModel(new[] { Selvano.Utils.PermissionType.Read }, modelId);
                return context.Core.GetModelInformation(modelId) ?? throw new CalculationException($"Model {modelId} not found.");
            }, PreProcessTypes.None, FunctionDefinition.FlagsType.IsUserSpecific));

            RegisterBuiltInContextType<GenericCalculationContext>(parent => new GenericCalculationContext(parent), true);
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.DateTimeCalculationContext>(parent => new Selvano.Utils.Calc.Context.DateTimeCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.TimeSpanCalculationContext>(parent => new Selvano.Utils.Calc.Context.TimeSpanCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.StringCalculationContext>(parent => new Selvano.Utils.Calc.Context.StringCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.StringDictionaryCalculationContext>(parent => new Selvano.Utils.Calc.Context.StringDictionaryCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.GroupedDataFrameCalculationContext>(parent => new Selvano.Utils.Calc.Context.GroupedDataFrameCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.SparkConnectionCalculationContext>(parent => new Selvano.Utils.Calc.Context.SparkConnectionCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.BusinessCalendarCalculationContext>(parent => new Selvano.Utils.Calc.Context.BusinessCalendarCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.SqlDataFrameCalculationContext>(parent => new Selvano.Utils.Calc.Context.SqlDataFrameCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.SnowflakeConnectionCalculationContext>(parent => new Selvano.Utils.Calc.Context.SnowflakeConnectionCalculationContext(parent));
            RegisterBuiltInContextType<Selvano.Utils.Calc.Context.RedshiftConnectionCalculationContext>(parent => new Selvano.Utils.Calc.Context.RedshiftConnectionCalculationContext(parent));
            RegisterBuiltInContextType<AttributeTypeCalculationContext>(parent => new AttributeTypeCalculationContext(parent));
            RegisterBuiltInContextType<CaseCalculationContext>(parent => new CaseCalculationContext(parent));
            RegisterBuiltInContextType<DashboardCalculationContext>(parent => new DashboardCalculationContext(parent));
            RegisterBuiltInContextType<DataFlowCalculationContext>(parent => new DataFlowCalculationContext(parent));
            RegisterBuiltInContextType<DataFrameCalculationContext>(parent => new DataFrameCalculationContext(parent));
            RegisterBuiltInContextType<DictionaryCalculationContext>(parent => new DictionaryCalculationContext((BaseContext)parent));
            RegisterBuiltInContextType<EventCalculationContext>(parent => new EventCalculationContext(parent));
            RegisterBuiltInContextType<EventLogCalculationContext>(parent => new EventLogCalculationContext(parent));
            RegisterBuiltInContextType<EventTypeCalculationContext>(parent => new EventTypeCalculationContext(parent));
            RegisterBuiltInContextType<ExceptionCalculationContext>(parent => new ExceptionCalculationContext(parent));
            RegisterBuiltInContextType<ExpressionCalculationContext>(parent => new ExpressionCalculationContext(parent));
            RegisterBuiltInContextType<FlowCalculationContext>(parent => new FlowCalculationContext(parent));
            RegisterBuiltInContextType<FlowOccurrenceCalculationContext>(parent => new FlowOccurrenceCalculationContext(parent));
            RegisterBuiltInContextType<FlowOccurrencyCalculationContext>(parent => new FlowOccurrencyCalculationContext(parent));
            RegisterBuiltInContextType<FunctionDefinitionCalculationContext>(parent => new FunctionDefinitionCalculationContext(parent));
            RegisterBuiltInContextType<MLModelCalculationContext>(parent => new MLModelCalculationContext(parent));
            RegisterBuiltInContextType<MeaConnectionCalculationContext>(parent => new MeaConnectionCalculationContext((BaseContext)parent));
            RegisterBuiltInContextType<ModelCalculationContext>(parent => new ModelCalculationContext(parent));
            RegisterBuiltInContextType<ObjectSetCalculationContext>(parent => new ObjectSetCalculationContext(parent));
            RegisterBuiltInContextType<ProjectCalculationContext>(parent => new ProjectCalculationContext((BaseContext)parent));
            RegisterBuiltInContextType<UserCalculationContext>(parent => new UserCalculationContext(parent));
            RegisterBuiltInContextType<VariationCalculationContext>(parent => new VariationCalculationContext(parent));

            // Last, because Create needs the generic context type registered above.
            InitializeTopContext(Selvano.Utils.Calc.Context.BaseContext.Create(typeof(GenericCalculationContext)));
        }

        /// <summary>
        /// The event log the context's objects belong to: the root itself when it is an event log.
        /// </summary>
        public EventLog EventLog { get => Root as EventLog ?? _eventLog; set => _eventLog = value; }

        private EventLog _eventLog;

        public InMemoryCore Core
        {
            get => _core ?? EventLog?.Core as InMemoryCore ?? Root as InMemoryCore ?? (ParentContext as BaseContext)?.Core;
            set => _core = value;
        }

        /// <summary>
        /// Where the script run in this context writes its log lines (WriteLog); the contexts under it hand theirs up to it.
        /// </summary>
        public Func<string, Selvano.Utils.ErrorCode, long?, string> ScriptLogWriter { get; set; }

        protected override string WriteScriptLog(string message, Selvano.Utils.ErrorCode errorCode = Selvano.Utils.ErrorCode.Information, long? scriptId = null)
            => ScriptLogWriter != null ? ScriptLogWriter(message, errorCode, scriptId) : base.WriteScriptLog(message, errorCode, scriptId);

        /// <summary>
        /// Pre-processing the event logs reached from this context get before they are evaluated.
        /// </summary>
        public PreProcessTypes DefaultPreProcessTypes { get; set; }

        /// <summary>
        /// The event log compared against, loaded when first used.
        /// </summary>
        public Lazy<EventLog> ComparisonEventLogLazy { get; set; }

        /// <summary>
        /// The objects of the event log (its event types, cases, events, variations, flows, flow occurrences, attribute types, model,
        /// project and the event log itself) have the contexts of their own, whose properties read them as their root; data frames and
        /// dictionaries the server's contexts, which replace the library's ones (RegisterContextTypes); other objects as in the library.
        /// </summary>
        public override Type GetCalculationContextTypeForObject(object obj) => obj switch
        {
            CoreObject.EventType => typeof(EventTypeCalculationContext),
            EventLog.Case => typeof(CaseCalculationContext),
            EventWrapper => typeof(EventCalculationContext),
            EventLog.Variation => typeof(VariationCalculationContext),
            CoreObject.Flow => typeof(FlowCalculationContext),
            CoreObject.Flow.FlowOccurrence => typeof(FlowOccurrenceCalculationContext),
            CoreObject.AttributeType => typeof(AttributeTypeCalculationContext),
            CoreObject.Model => typeof(ModelCalculationContext),
            CoreObject.Project => typeof(ProjectCalculationContext),
            Selvano.ProcessAnalyzer.Common.Analysis.EventLog => typeof(EventLogCalculationContext),
            Selvano.Utils.SimpleDataTable => typeof(DataFrameCalculationContext),
            IDictionary<object, object> => typeof(DictionaryCalculationContext),
            _ => base.GetCalculationContextTypeForObject(obj)
        };

        /// <summary>
        /// The rows of an analysis are evaluated under the server's object set context, so their objects get the contexts above
        /// and the event log.
        /// </summary>
        protected override Selvano.Utils.Calc.Context.BaseContext CreateDimensionContext() => new ObjectSetCalculationContext(this);

        /// <summary>
        /// A context of the given type for an object of the event log.
        /// </summary>
        public static BaseContext Create(EventLog eventLog, Type type, object root)
        {
            var context = (BaseContext)Selvano.Utils.Calc.Context.BaseContext.Create(type, root);
            context.EventLog = eventLog;
            return context;
        }

        /// <summary>
        /// A context of the given type for an object of the core (a model, a project...).
        /// </summary>
        public static BaseContext Create(Type type, InMemoryCore core, object root)
        {
            var context = (BaseContext)Selvano.Utils.Calc.Context.BaseContext.Create(type, root);
            context.Core = core;
            return context;
        }

        /// <summary>
        /// A function that needs the given pre-processing of the event log.
        /// </summary>
        public static Selvano.Utils.Calc.BuiltInFunction Function(string name, IList<FunctionDefinition.ParameterDefinition> parameters,
            Func<Selvano.Utils.Calc.Context.BaseContext, FunctionArgs, object> functionBody, PreProcessTypes requiredPreProcessTypes, FunctionDefinition.FlagsType flags)
            => new Calc.BuiltInFunction(name, parameters, functionBody, requiredPreProcessTypes, flags);

        /// <summary>
        /// A property that needs the given pre-processing of the event log.
        /// </summary>
        public static Selvano.Utils.Calc.BuiltInProperty Property(string name, Func<Selvano.Utils.Calc.Context.BaseContext, object> functionBody,
            Func<Selvano.Utils.Calc.Context.BaseContext, FunctionArgs, object> functionBodyWithArgs, PreProcessTypes requiredPreProcessTypes, FunctionDefinition.FlagsType flags)
            => new Calc.BuiltInProperty(name, functionBody, functionBodyWithArgs, requiredPreProcessTypes, flags);

        /// <summary>
        /// A context of the given type for a model, with the variables the settings define.
        /// </summary>
        public static BaseContext CreateCalculationContext(CoreObject.Model model, Type type, KpiAnalysisSettings settings, Selvano.Utils.Calc.Context.BaseContext parent, InMemoryCore core)
        {
            var context = (BaseContext)Selvano.Utils.Calc.Context.BaseContext.Create(type, model, parent);
            context.Core = core;
            if (settings?.VariableDefinitions != null)
                foreach (var item in settings.VariableDefinitions)
                    context.CreateVariable(item.Key, item.Value);
            return context;
        }

        /// <summary>
        /// A generic context for the in-model permission expressions, in which the initialization
        /// expression has run.
        /// </summary>
        public static BaseContext CreatePermissionCalculationContext(InMemoryCore core, string initialization)
        {
            var context = CreateGenericContext(core);
            if (!string.IsNullOrWhiteSpace(initialization))
                context.EvaluateExpression(initialization);
            return context;
        }

        /// <summary>
        /// A generic context (no root object) evaluating against the core.
        /// </summary>
        public static BaseContext CreateGenericContext(InMemoryCore core, Selvano.Utils.Calc.Context.BaseContext parent = null)
        {
            var context = (BaseContext)Selvano.Utils.Calc.Context.BaseContext.CreateGenericContext(null, parent);
            context.Core = core;
            return context;
        }

        /// <summary>
        /// The value of a calculated event attribute for each event of the event log, in the order of its rows.
        /// </summary>
        public object[] CalculateEventAttribute(CalculatedAttributeConfiguration config)
            => CalculateForObjects(config, EventLog.Contents.Rows.Select(row => (object)new EventWrapper(EventLog, row)));

        /// <summary>
        /// The value of a calculated case attribute for each case of the event log, in the order of its cases.
        /// </summary>
        public object[] CalculateCaseAttribute(CalculatedAttributeConfiguration config)
            => CalculateForObjects(config, EventLog.Cases.Values);

        private object[] CalculateForObjects(CalculatedAttributeConfiguration config, IEnumerable<object> objects)
        {
            var expression = Expression.Compile(config.Expression);
            Visitor ??= new EvaluationVisitor(this, true);
            return objects.Select(obj => EvaluateChildExpression(expression.Root, obj)).ToArray();
        }

        /// <summary>
        /// The pre-processing that the built-in functions and properties of the expression need;
        /// <paramref name="description"/> names the expression in the error when it does not compile.
        /// </summary>
        public static PreProcessTypes GetPreProcessTypesForExpression(string expression, Func<string> description)
        {
            ParsedExpression parsed;
            try
            {
                parsed = Expression.Compile(expression);
            }
            catch (Exception ex)
            {
                throw new CalculationException($"Error in {description()}: {ex.Message}", ex);
            }
            var visitor = new RequiredPreProcessingCollectorVisitor();
            parsed?.Root?.Accept(visitor);
            return visitor.RequiredPreProcessing;
        }

        /// <summary>
        /// The same for an expression that is already parsed, such as the body of a user defined function.
        /// </summary>
        public static PreProcessTypes GetPreProcessTypesForExpression(Expression expression, Func<string> description)
        {
            var visitor = new RequiredPreProcessingCollectorVisitor();
            expression?.ParsedExpression?.Root?.Accept(visitor);
            return visitor.RequiredPreProcessing;
        }
    }
}
