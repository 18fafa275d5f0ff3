using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils;
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// This context contains functions that are generally supported by any calculation
    /// </summary>
    public abstract partial class BaseContext : IEvaluator, DistributedSqlConnection.IUserContext
    {
        /// <summary>
        /// Name of the expression variable that passes the system library
        /// </summary>
        public const string EXPRESSION_VARIABLE_SYSTEM_LIBRARY = "_system";

        /// <summary>
        /// Name of the expression variable that passes the query configuration
        /// </summary>
        public const string EXPRESSION_VARIABLE_QUERY_CONFIGURATION = "_query";

        /// <summary>
        /// Name of the expression variable that contains External data
        /// </summary>
        public const string EXPRESSION_VARIABLE_DATA_FRAMES_INPUT_PARAMETER = "_inputTables";

        /// <summary>
        /// True if independent context types are registered
        /// </summary>
        private static bool _productIndependentContextTypesRegistered = false;

        /// <summary>
        /// Context containing possible changed CalculationType value during calculation.
        /// </summary>
        private BaseContext _programFlowContext;
        private Selvano.Utils.Calc.Domain.EvaluationVisitor _visitor;

        /// <summary>
        /// A root context, if inheriting Context class
        /// </summary>
        protected BaseContext RootContext;

        /// <summary>
        /// Type definition of this context
        /// </summary>
        public string ContextTypeName;

        /// <summary>
        /// Static, so one constructor is shared by every context in the process.
        /// </summary>
        private static Func<CalculationType, BaseContext, BaseContext> _genericTypeConstructor = null;

        /// <summary>
        /// Generic calculation type
        /// </summary>
        private static CalculationType _genericCalculationType;

        /// <summary>
        /// Top context of the current generic context chain
        /// </summary>
        private static BaseContext _topContext;

        /// <summary>
        /// Run-time calculation variables e.g. ProjectId. Note: these variables could be however stored in the context class as fields.
        /// </summary>
        private IDictionary<string, string> _runningContextParameters;

        /// <summary>
        /// Retrieves database id that may be used as is to connect to storage (cache).
        /// </summary>
        public string DatabaseIdStringForExternalSystems
        {
            // Evaluated on every read, not stored.
            get => GetDatabaseId();
        }

        /// <summary>
        /// Function overrided by child contexts to restore cache if appropriate
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        public virtual bool TryRestoreCacheTable(DistributedSqlConnection connection, string tableName, bool force)
        {
            // The base context never restores a cache table.
            return false;
        }

        /// <summary>
        /// Function overrided by child contexts
        /// </summary>
        /// <returns></returns>
        public virtual object GetSession() { return null; }

        /// <summary>
        /// Function overrided by child contexts
        /// </summary>
        /// <param name="session"></param>
        public virtual void SetSessionForChildThread(object session) { }

        public virtual string GetCacheTableNamePrefix(long? modelId = null, string hashValue = null)
        {
            // The base context has no cache tables, so contexts that use them must override this.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The expression that gives this context's object again; null for contexts with no object of their own.
        /// </summary>
        public virtual string ContextAsExpression => null;

        /// <summary>
        /// This function helps to create BuiltInFunction instances
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parameters"></param>
        /// <param name="functionBody"></param>
        /// <returns></returns>
        public static BuiltInFunction Function(string name, IList<FunctionDefinition.ParameterDefinition> parameters,
            Func<BaseContext, FunctionArgs, object> functionBody, FunctionDefinition.FlagsType flags = FunctionDefinition.FlagsType.None)
        {
            return new BuiltInFunction(name, parameters, functionBody, flags);
        }

        public static void EnsureFullFunctionalityEnabled(BaseContext context)
        {
            // Walks every ancestor through ParentContext, so any context in the chain with full
            // functionality disabled blocks the operation, even when a child enables it. A null
            // context passes without throwing.
            while (context != null)
            {
                if (!context.EnableFullFunctionality)
                {
                    throw UnsupportedOperation.Make("This operation is not available in limited access mode", ExceptionCodes.LimitedModeException);
                }
                context = context.ParentContext;
            }
        }

        /// <summary>
        /// The full body receives optimizedBody as its third argument, so it can delegate to the
        /// faster path.
        /// </summary>
        public static BuiltInFunction OptimizedFunction(string name, IList<FunctionDefinition.ParameterDefinition> parameters,
            Func<BaseContext, FunctionArgs, Func<BaseContext, object, object>, object> functionBody,
            Func<BaseContext, object, object> optimizedBody,
            FunctionDefinition.FlagsType flags = FunctionDefinition.FlagsType.None)
        {
            return new OptimizedBuiltInFunction(name, parameters, functionBody, optimizedBody, flags);
        }

        /// <summary>
        /// The factory decides the concrete function type.
        /// </summary>
        public static BuiltInFunction Function(IFunctionCreateFactory factory)
        {
            return factory.Create();
        }

        public static BuiltInProperty Property(string name, Func<BaseContext, object> functionBody,
            Func<BaseContext, FunctionArgs, object> functionBodyWithArgs = null, FunctionDefinition.FlagsType flags = FunctionDefinition.FlagsType.None)
        {
            return new BuiltInProperty(name, functionBody, functionBodyWithArgs, flags);
        }

        /// <summary>
        /// Gets parameters that are used to create a new external connection
        /// </summary>
        protected Dictionary<string, string> GetParametersForConnectionCreation(FunctionArgs args, out long? projectId)
        {
            // Only the first argument is read, as a dictionary of connection settings. With no
            // arguments the dictionary is empty, so the project id comes from the context.
            Dictionary<string, string> parameters = args.Parameters.Length > 0
                ? Selvano.Utils.Calc.Functions.ConvertToDictionary(EvaluateChildExpression(args.Parameters[0], null), true)
                : new Dictionary<string, string>();
            if (parameters.ContainsKey("ProjectId"))
            {
                // An explicit ProjectId parameter overrides the context's own ProjectId. A
                // non-numeric value throws FormatException, and a value outside the long range
                // throws OverflowException.
                projectId = Convert.ToInt64(parameters["ProjectId"]);
            }
            else
            {
                projectId = ProjectId;
            }
            // OdbcConnectionStringKey wins over ConnectionStringKey. If it is present but empty,
            // ConnectionStringKey is not consulted and the project check below is skipped.
            if (!parameters.TryGetValue("OdbcConnectionStringKey", out string connectionStringKey))
            {
                parameters.TryGetValue("ConnectionStringKey", out connectionStringKey);
            }
            // A project id is required only when a connection string key is given. Without a key,
            // a null projectId is returned as is.
            if (!string.IsNullOrEmpty(connectionStringKey) && !projectId.HasValue)
            {
                throw new CalculationException("Tried to create external connection with connection string key but without project id", ExceptionCodes.CalculationException);
            }
            return parameters;
        }
    }
}
