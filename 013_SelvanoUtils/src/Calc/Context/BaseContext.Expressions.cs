/*
 * Groups the root objects of an analysis into dimension rows, and supplies the
 * expression-evaluation helpers that grouping and the rest of the context rely on.
 * GetDimensionForRoots gets the root objects through GetRootObjectArray. It splits them into
 * segments that are evaluated in parallel child contexts, keys each object by the hashes of its
 * dimension values, and then merges the per-segment dictionaries. Variables and user functions are
 * kept in per-context dictionaries and resolved by walking up ParentContext. The leaf-replacement
 * helpers walk nested arrays down to a level counted up from the leaves, rewrite the items there,
 * and keep HierarchicalArray roots around the rewritten results.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvano.Utils.Calc.Context;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils;
using Action = System.Action;
using ErrorCode = Selvano.Utils.ErrorCode;
using ExtensionMethods = Selvano.Utils.ExtensionMethods;

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext : IEvaluator, DistributedSqlConnection.IUserContext
    {
        /// <summary>
        /// Returns one entry per group of root objects that share the same dimension values, or
        /// null when the root yields a data table but no array. The out context is the one later
        /// value calculations should run in. For a data-table root that is a child context built
        /// for the table, otherwise this context.
        /// </summary>
        private IList<KeyValuePair<object, ObjectsInDimensions>> GetDimensionForRoots(AnalysisConfiguration configuration,
            out SimpleDataTable rootExpressionDataTableResult,
            out BaseContext valueCalculationContext)
        {
            var rootArray = GetRootObjectArray(configuration, out rootExpressionDataTableResult);
            valueCalculationContext = this;
            if (rootExpressionDataTableResult != null)
            {
                if (rootArray == null)
                {
                    return null;
                }

                // A data table returned by the root expression becomes the primitive object of a
                // child context, so value expressions are evaluated against it rather than against
                // this context.
                valueCalculationContext = CreateChildContextForPrimitiveObject(rootExpressionDataTableResult);
            }

            var progressGroup = MethodBase.GetCurrentMethod().GetMethodNameForLogging();
            if (configuration.Dimensions == null)
            {
                // Without dimensions there is no grouping: each root object becomes its own row,
                // keyed by its position in the root array.
                ProgressHelper.AddMessage(progressGroup, $"Dimensions were not defined. Treating each root object as an own row.",
                    ErrorCode.Notification, true);
                var result = new List<KeyValuePair<object, ObjectsInDimensions>>();
                rootArray?.Each((rootObject, index) =>
                {
                    result.Add(new KeyValuePair<object, ObjectsInDimensions>(index, new ObjectsInDimensions(null, new List<object>() { rootObject })));
                });

                if (configuration.Values == null)
                {
                    ProgressHelper.AddMessage(progressGroup, $"Values were not defined. Using root object's value itself as value.",
                            ErrorCode.Notification, true);
                    // An unnamed value of type FirstRootObject is injected so the analysis still
                    // produces a column, showing the row's root object itself.
                    configuration.Values = new List<Value>() { new Value() { Name = "", Type = ValueType.FirstRootObject } };
                }
                return result;
            }

            if (rootArray == null || !rootArray.Any())
            {
                // An empty array, not null, tells the caller the root evaluated to nothing while
                // dimensions were defined.
                return new KeyValuePair<object, ObjectsInDimensions>[] { };
            }

            // Segment size comes from GetParallelTaskSize. Each segment is processed by one task
            // and writes into its own slot of results, so the tasks never share a dictionary.
            var taskSegments = rootArray.CreateSegments(GetParallelTaskSize(rootArray.Length))
                .ToList();

            ProgressHelper.AddMessage(progressGroup, $"Processing {configuration.Dimensions.Count} dimensions " +
                $"for {rootArray.Length} root objects in {taskSegments.Count} parallel tasks",
                ErrorCode.Notification, true);
            var results = new Dictionary<object, ObjectsInDimensions>[taskSegments.Count];


            var firstObj = rootArray.First();
            // The first root object fixes the context type for every task, so all roots are
            // evaluated as if they were of that object's type.
            var type = GetCalculationContextTypeForObject(firstObj);
            var parentContext = valueCalculationContext;

            foreach (var dim in configuration.Dimensions)
            {
                // Rounding functions are attached to the dimensions once, before any task reads
                // dimension.RoundingFunction.
                ColumnDefinition.SetRoundingFunction(dim);
            }


            ParallelForEach(taskSegments, (segment, index) =>
                {
                    // Each task gets its own child context with its own visitor, because the loop
                    // below mutates Root, Variables and ContextFunctions for every root.
                    var context = parentContext.CreateChildContextForParallelExecution(
                        firstObj,
                        type,
                        false,
                        createVisitor: true);
                    var current = results[index] = new Dictionary<object, ObjectsInDimensions>();
                    foreach (var root in segment)
                    {
                        // Clearing variables and functions before each root stops values and
                        // functions defined while evaluating the previous root from leaking into
                        // this one.
                        context.Variables = null;
                        context.ContextFunctions = null;
                        context.Root = root;

                        // The key concatenates the hash of each dimension value with "_" in
                        // dimension order. For example, dimension values 5 and 7 give the key
                        // "5_7", so two roots with those values land in the same group.
                        var key = "";
                        var dims = new List<DimensionValue>();
                        var hasEmptyDimensionValue = false;


                        foreach (var dimension in configuration.Dimensions)
                        {
                            // The lambda returns true to stop evaluating further dimensions for
                            // this root; it does so only when a dimension evaluated to
                            // EmptyResult.
                            if (CalculationException.WrapException(() =>
                            {

                                object dimVal, orderingVal = null;
                                var hasExpression = !string.IsNullOrEmpty(dimension.Expression);
                                // An ordering expression is only honoured when the dimension also
                                // has a main expression. A dimension without an expression uses
                                // the root object itself as its value.
                                var hasOrderingExpression = hasExpression && !string.IsNullOrEmpty(dimension.OrderingExpression);
                                if (!hasExpression)
                                {
                                    dimVal = root;
                                }
                                else
                                {
                                    if (hasOrderingExpression)
                                    {
                                        // Parsed expressions are cached on the dimension through
                                        // the callback, so later roots and later tasks reuse the
                                        // parse instead of parsing the text again.
                                        var ordering = context.GetParsedExpression(dimension.OrderingExpression,
                                            dimension.ParsedOrderingExpression,
                                            expr => dimension.ParsedOrderingExpression = expr);

                                        orderingVal = context.EvaluateExpression(ordering);
                                        // The ordering value is exposed as the variable
                                        // OrderingValue before the dimension expression runs, so
                                        // that expression can refer to it.
                                        context.CreateVariable("OrderingValue", orderingVal);

                                    }
                                    var expression = context.GetParsedExpression(dimension.Expression,
                                        dimension.ParsedExpression,
                                        expr => dimension.ParsedExpression = expr);

                                    dimVal = context.EvaluateExpression(expression);
                                }

                                if (dimVal == EmptyResult.Instance)
                                {
                                    // A root with any EmptyResult dimension value is dropped
                                    // entirely rather than grouped under a partial key.
                                    hasEmptyDimensionValue = true;
                                    return true;
                                }

                                if (dimension.RoundingFunction != null && dimVal != null)
                                {
                                    // Rounding happens before hashing, so values that round to the
                                    // same result share a group.
                                    dimVal = dimension.RoundingFunction(dimVal);
                                }

                                dims.Add(new DimensionValue(dimension, dimVal, hasOrderingExpression ? orderingVal : null));
                                key += (string.IsNullOrEmpty(key) ? "" : "_") + GetObjectHash(dimVal);
                                return false;
                            }, () => $"dimension expression for dimension named \"{dimension.Name}\""))
                            {
                                break;
                            }
                        }

                        if (!hasEmptyDimensionValue)
                        {
                            if (!current.TryGetValue(key, out var dimensionGroup))
                            {
                                // The first root seen for a key fixes the group's DimensionValue
                                // list; later roots with that key only add themselves to the
                                // object list.
                                dimensionGroup = current[key] = new ObjectsInDimensions(dims, new List<object>());
                            }
                            dimensionGroup.Value.Add(root);
                        }
                    }
                }
            );
            ProgressHelper.AddMessage(progressGroup, $"Merging the results of {taskSegments.Count} parallel tasks",
                ErrorCode.Notification, true);

            // With a single segment there is nothing to merge, so that segment's dictionary is
            // returned as is.
            if (results.Length == 1)
            {
                return results[0].ToArray();
            }

            var resultDimDict = new Dictionary<object, ObjectsInDimensions>();
            foreach (var dim in results.SelectMany(dim => dim))
            {
                if (resultDimDict.TryGetValue(dim.Key, out var val))
                {
                    // The same key can appear in several segments; MergeFrom folds the later
                    // segment's group into the one already collected, in segment order.
                    val.MergeFrom(dim.Value);
                }
                else
                {
                    resultDimDict.Add(dim.Key, dim.Value);
                }
            }

            return resultDimDict.ToArray();
        }

        /// <summary>
        /// Produces the string a dimension value contributes to the grouping key. Null maps to
        /// NullValueHash. TimeSpan, DateTime and DateTimeOffset are keyed by numeric time values,
        /// other value types by ToString, and everything else by
        /// SimpleDataTable.GetStringifiedValue.
        /// </summary>
        private static string GetObjectHash(object value)
        {
            string result;
            switch (value)
            {
                case null:
                    result = NullValueHash;
                    break;

                case TimeSpan timeSpan:
                    // Invariant culture keeps the decimal separator of fractional milliseconds the
                    // same whatever the thread culture is.
                    result = timeSpan.TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
                    break;
                case DateTime dt:
                    // Ticks ignore DateTime.Kind, so the same clock time with different Kind
                    // values hashes the same.
                    result = dt.Ticks.ToString();
                    break;
                case DateTimeOffset dtOffset:
                    result = dtOffset.Ticks.ToString();
                    break;
                case System.ValueType:
                    result = value.ToString();
                    break;

                default:
                    result = SimpleDataTable.GetStringifiedValue(value);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Evaluates configuration.Root and returns its elements as an array, or null when the root
        /// is a data table in a single-value analysis or evaluates to EmptyResult. Any
        /// SimpleDataTable result is also handed back through the out parameter.
        /// </summary>
        private object[] GetRootObjectArray(AnalysisConfiguration configuration, out SimpleDataTable rootExpressionDataTableResult)
        {
            var progressGroup = MethodBase.GetCurrentMethod().GetMethodNameForLogging();
            ProgressHelper.AddMessage(progressGroup, "Processing root expression", ErrorCode.Notification, true);
            SimpleDataTable innerRootExpressionDataTableResult = null;

            // Ordering, dimensions, aggregated "others" or criteria change which rows come out of
            // the analysis. When any of them is present, the row window is not pushed down into
            // the root evaluation.
            var hasAmbiguousRowCountQualifiers = configuration.Ordering?.Any() == true ||
                                                 configuration.Dimensions != null ||
                configuration.AggregateOthers == true || !string.IsNullOrEmpty(configuration.Criteria);

            // Without those qualifiers the maximum row count and first row are passed into root
            // evaluation, so only that window of root elements is produced.
            var maxNumRootElements = hasAmbiguousRowCountQualifiers ? default : configuration.MaximumRowCount;
            var firstIndex = hasAmbiguousRowCountQualifiers ? default : configuration.FirstRow;

            var rootArray = CalculationException.WrapException(() =>
            {
                var windowingApplied = false;
                var rootResult = string.IsNullOrEmpty(configuration.Root) ? null :
                    EvaluateExpression(configuration.Root, out windowingApplied,
                        maxNumArrayElements: maxNumRootElements,
                        firstIndex: firstIndex);
                if (windowingApplied)
                {
                    // Once evaluation has applied the window, MaximumRowCount and FirstRow are
                    // cleared on the configuration so the window is not applied a second time to
                    // the already windowed rows.
                    configuration.MaximumRowCount = null;
                    configuration.FirstRow = null;
                }

                // The table is captured in a local inside the lambda and copied to the out
                // parameter afterwards, because an out parameter cannot be assigned inside a
                // lambda.
                innerRootExpressionDataTableResult = rootResult as SimpleDataTable;
                if (configuration.IsSingleValueAnalysis && innerRootExpressionDataTableResult != null)
                {
                    return null;
                }

                if (rootResult == EmptyResult.Instance)
                {
                    return null;
                }

                // Any other result, including a single non-array value, is converted to an object
                // array.
                return rootResult.ConvertToArray(true);
            }, () => "root expression of a KPI analysis.");
            rootExpressionDataTableResult = innerRootExpressionDataTableResult;
            return rootArray;
        }

        /// <summary>
        /// Returns the cached parse when there is one; otherwise parses the text with the given
        /// visitor or this context's Visitor and passes the new parse to cacheParsedExpression so
        /// the caller can store it.
        /// </summary>
        Expression GetParsedExpression(string expression, Expression parsedExpression,
            Action<Expression> cacheParsedExpression, EvaluationVisitor visitor = null)
        {
            var result = parsedExpression;
            if (result == null)
            {
                cacheParsedExpression(result = CreateExpression(expression, visitor ?? Visitor));
            }
            return result;
        }

        /// <summary>
        /// Creates a user-defined function bound to this context and, when it has a name, registers
        /// it under the lowercased name. A function with an empty name is returned without being
        /// registered. A later call with the same name replaces the earlier function.
        /// </summary>
        public FunctionDefinition SetFunction(string name, IList<string> parameterNames, LogicalExpression functionExpression, bool includeContext)
        {
            if (IsReadOnlyContext)
            {
                throw new CalculationException("Unable to create a function in read-only context", ExceptionCodes.CalculationException);
            }

            this.ContextFunctions ??= new Dictionary<string, FunctionDefinition>();
            var func = new UserDefinedFunction(name, parameterNames, functionExpression, this, includeContext);

            if (!string.IsNullOrEmpty(name))
            {
                this.ContextFunctions[name.ToLower()] = func;
            }

            return func;
        }

        /// <summary>
        /// Looks up the name exactly as given, first in this context and then up the ParentContext
        /// chain; callers must pass the lowercased form that SetFunction stores. Returns null when
        /// no context has it.
        /// </summary>
        FunctionDefinition GetFunction(string name)
        {
            if (this.ContextFunctions != null && this.ContextFunctions.TryGetValue(name, out var val))
            {
                return val;
            }

            return ParentContext?.GetFunction(name);
        }

        /// <summary>
        /// Always writes into this context's own dictionary under the lowercased name, shadowing
        /// any parent variable of the same name. With checkExistence, only this context's variables
        /// are checked for a clash.
        /// </summary>
        public void CreateVariable(string name, object value, bool checkExistence = false)
        {
            Variables ??= new Dictionary<object, object>();
            if (checkExistence && Variables.ContainsKey(name.ToLower()))
            {
                throw new CalculationException($"Variable \"{name}\" already exists in this context.", ExceptionCodes.CalculationException);
            }

            Variables[name.ToLower()] = value;
        }

        /// <summary>
        /// Assigns to an existing variable, searching this context and then its parents with the
        /// name used as given. It never creates a variable: assignment stops with an error before
        /// it would reach the topmost context or leave a parallel execution root context.
        /// </summary>
        internal void SetVariable(string name, object value)
        {
            if (IsReadOnlyContext)
            {
                throw new CalculationException("Unable to set the value of a variable in read-only context", ExceptionCodes.CalculationException);
            }
            if (Variables != null && Variables.ContainsKey(name))
            {
                Variables[name] = value;
            }
            else
            {
                if (ParentContext == null)
                {
                    throw new CalculationException("Unable to set the value of an uninitialized variable " + name, ExceptionCodes.CalculationException);
                }

                // Reaching the topmost evaluation context counts as not found, so assignments
                // cannot change variables held there.
                if (ParentContext == _topContext)
                {
                    throw new CalculationException($"Unable to set the value of an uninitialized variable {name} into the topmost evaluation context.",
                        ExceptionCodes.CalculationException);
                }

                // A parallel task's root context does not forward assignments to its parent, so
                // the parallel tasks cannot write into a context they share.
                if (IsParallelExecutionRootContext)
                {
                    throw new CalculationException($"Unable to set the value of an uninitialized variable {name} due to variable not being defined inside the current parallel context.",
                        ExceptionCodes.CalculationException);
                }

                ParentContext.SetVariable(name, value);
            }
        }

        /// <summary>
        /// Reads a variable from this context first and then from each parent, with the key used
        /// exactly as given, so a nearer context's variable hides one of the same name further up.
        /// </summary>
        public bool GetVariable(string key, out object value)
        {
            if (TryGetLocalVariable(key, out value))
            {
                return true;
            }
            return ParentContext?.GetVariable(key, out value) == true;
        }

        public bool TryGetLocalVariable(string key, out object value)
        {
            if (Variables != null)
            {
                return Variables.TryGetValue(key, out value);
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Convenience overload that discards the windowing flag and forwards to the overload
        /// below.
        /// </summary>
        public object EvaluateExpression(string expression, IDictionary<string, object> initialVariables = null,
            int? maxNumArrayElements = null,
            int? firstIndex = null, bool allowAstCaching = true)
            => EvaluateExpression(expression, out _, initialVariables, maxNumArrayElements, firstIndex, allowAstCaching);

        public void CreateVariables(IDictionary<string, object> variables)
        {
            // A null dictionary is treated as empty, so no variables are created.
            foreach (var variable in variables.OrEmptyIfNull())
            {
                CreateVariable(variable.Key, variable.Value);
            }
        }

        /// <summary>
        /// Parses and evaluates expression text with a new EvaluationVisitor, which replaces this
        /// context's Visitor. windowingApplied reports whether maxNumArrayElements and firstIndex
        /// were applied during evaluation. Blank text returns EmptyResult without parsing.
        /// </summary>
        public object EvaluateExpression(string expression, out bool windowingApplied, IDictionary<string, object> initialVariables = null,
            long? maxNumArrayElements = null,
            int? firstIndex = null,
            bool allowAstCaching = true,
            Action<Expression> onExpressionParsed = null)
        {
            using var activity = TracingSources.ExpressionQueryActivitySource.StartActivity("EvaluateExpression", ActivityKind.Internal);
            windowingApplied = false;
            if (string.IsNullOrWhiteSpace(expression))
            {
                activity?.AddEvent(new ActivityEvent("Empty expression"));
                return EmptyResult.Instance;
            }

            if (Selvano.Utils.Properties.Settings.Default.AllowExtendedTracingWithSensitiveDataLogging == true)
            {
                activity?.SetTag("el.expression", expression);
            }

            var expr = new Expression(expression);
            // Initial variables go into this context before evaluation starts, so the expression
            // can read them.
            CreateVariables(initialVariables);
            Visitor = new EvaluationVisitor(this, allowAstCaching);
            object result;
            try
            {
                result = expr.Evaluate(out windowingApplied, Visitor, maxNumArrayElements, firstIndex, onExpressionParsed);

            }
            catch (ReturnException ex)
            {
                result = ex.ReturnValue;
            }
            catch (BreakException)
            {
                var msg = "Attempted to use 'break' statement in a context it is not supported to be used.";
                activity?.SetStatus(ActivityStatusCode.Error, msg);

                throw new CalculationException(msg, ExceptionCodes.CalculationException);
            }
            catch (ContinueException)
            {
                var msg = "'continue' statement can be used only inside a while loop";
                activity?.SetStatus(ActivityStatusCode.Error, msg);
                throw new CalculationException(msg, ExceptionCodes.CalculationException);
            }
            catch (UserCalculationException ex)
            {
                // User errors are marked on the trace activity and logged at debug level, then
                // rethrown unchanged.
                activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                Log.WriteLogEntry(ex.Message, ErrorCode.Debug, null, nameof(EvaluateExpression));
                throw;
            }

            // RemoveLeafResult is an internal marker and is never returned to callers; it becomes
            // EmptyResult.
            return result == RemoveLeafResult.Instance ? EmptyResult.Instance : result;
        }

        /// <summary>
        /// Evaluates an already parsed expression with the context's existing Visitor, creating one
        /// only when there is none yet. A null expression or an empty parse gives EmptyResult, and
        /// RemoveLeafResult is also mapped to EmptyResult.
        /// </summary>
        public object EvaluateExpression(Expression expression)
        {
            if (expression == null)
            {
                return EmptyResult.Instance;
            }
            Visitor ??= new EvaluationVisitor(this);

            var result = expression.ParsedExpression?.Root != null ? EvaluateChildExpression(expression.ParsedExpression.Root)
                : EmptyResult.Instance;

            if (result != RemoveLeafResult.Instance)
            {
                return result;
            }

            return EmptyResult.Instance;
        }

        /// <summary>
        /// Evaluates a subtree with the given visitor, otherwise the context's Visitor, otherwise a
        /// new one. A return statement inside the subtree yields its value.
        /// </summary>
        public object EvaluateChildExpression(LogicalExpression expression, EvaluationVisitor visitor = null)
        {
            try
            {
                visitor = visitor ?? Visitor ?? new EvaluationVisitor(this);

                // When the visitor is currently bound to another context, the evaluation runs
                // inside WrapPossibleContextSwitching with CurrentContext set to this context, so
                // names resolve against this context.
                if (visitor.CurrentContext != this)
                {
                    return visitor.WrapPossibleContextSwitching(() =>
                    {
                        visitor.CurrentContext = this;
                        return visitor.Evaluate(expression);
                    });
                }

                return visitor.Evaluate(expression);
            }
            catch (ReturnException ex)
            {
                return ex.ReturnValue;
            }
        }
        /// <summary>
        /// Evaluates the parsed root in the parent context instead of this one. An expression with
        /// no parsed root gives EmptyResult.
        /// </summary>
        public object EvaluateChildExpressionOnParentContext(Expression expression)
        {
            if (expression.ParsedExpression?.Root == null)
            {
                return EmptyResult.Instance;
            }
            return ParentContext.EvaluateChildExpression(expression.ParsedExpression.Root);
        }

        /// <summary>
        /// Like the overload above, but evaluates against the given root object;
        /// allowArrayIteration is passed through to the visitor.
        /// </summary>
        public object EvaluateChildExpression(LogicalExpression expression, object root,
            bool allowArrayIteration = false, EvaluationVisitor visitor = null)
        {
            try
            {
                visitor ??= Visitor;
                if (visitor.CurrentContext != this)
                {
                    return visitor.WrapPossibleContextSwitching(() =>
                    {
                        visitor.CurrentContext = this;
                        return visitor.Evaluate(expression, root, ContextChainType.Normal, allowArrayIteration);
                    });
                }

                return visitor.Evaluate(expression, root, ContextChainType.Normal, allowArrayIteration);
            }
            catch (ReturnException ex)
            {
                return ex.ReturnValue;
            }

        }

        /// <summary>
        /// Handles one element at the level just below a collection. Returns false when the element
        /// is shallower than levelsUp. When it is exactly levelsUp deep, replaceFunc is applied to
        /// its primitive value; when it is deeper, the recursion goes on into it. Hierarchy roots
        /// of the element are kept around the result.
        /// </summary>
        bool RecurseLeafValuesRecProcessItem(object iterItem,
            Func<object, object> replaceFunc,
            int childLevelsUp,
            int levelsUp,
            out object result,
            bool allowParallelProcessing)
        {
            var simpleItem = iterItem.SafeGetPrimitiveObject(out var hierarchyRoot);
            if (childLevelsUp < levelsUp)
            {
                result = null;
                return false;
            }
            else if (childLevelsUp == levelsUp)
            {
                result = replaceFunc(simpleItem);
            }
            else
            {
                RecurseLeafValuesRec(iterItem, levelsUp, replaceFunc, out result, allowParallelProcessing);
            }

            // A result that is not already hierarchical and is not the removal marker is wrapped
            // back into a HierarchicalArray with the element's original root.
            result = hierarchyRoot != null && result is not HierarchicalArray && result != RemoveLeafResult.Instance ?
                new HierarchicalArray(hierarchyRoot.Root, result.ConvertToArray(true)) : result;
            return true;
        }
        /// <summary>
        /// Rebuilds a nested collection with the items at levelsUp replaced, and returns its depth
        /// counted from the leaves: 0 for a non-collection, one more than the first child's depth
        /// for a collection. The first child's depth is used for every sibling.
        /// </summary>
        int RecurseLeafValuesRec(object node, int levelsUp, Func<object, object> replaceFunc, out object result, bool allowParallelProcessing)
        {
            if (node.SafeGetPrimitiveObject(out var hierarchyRoot) is ICollection<object> ns)
            {
                var childLevelsUp = 0;
                if (!ns.Any())
                {
                    // An empty collection becomes an empty array with depth 1, and replaceFunc is
                    // not called.
                    result = Array.Empty<object>();
                }
                else
                {
                    object ch = ns.FirstOrDefault();
                    // Recursing into the first child gives the depth that every sibling is assumed
                    // to share.
                    childLevelsUp = RecurseLeafValuesRec(ch, levelsUp, replaceFunc, out result, allowParallelProcessing);
                    if (!RecurseLeafValuesRecProcessItem(ch, replaceFunc, childLevelsUp, levelsUp, out result, allowParallelProcessing))
                    {
                        // The children are shallower than levelsUp, so nothing is replaced here;
                        // only the depth goes back up, and ReplaceLeafValues applies the function
                        // higher up. For example, [1,2] with levelsUp 1 returns depth 1 and a null
                        // result.
                        result = null;
                        return childLevelsUp + 1;
                    }

                    var resultList = new List<object>(ns.Count);
                    // Items whose replacement is RemoveLeafResult are dropped. If such an item was
                    // a HierarchicalArray, its Root is kept in its place.
                    if (result != RemoveLeafResult.Instance)//if result is RemoveLeafResult then ignore
                    {
                        resultList.Add(result);
                    }
                    else if (ch is HierarchicalArray array)
                    {
                        resultList.Add(array.Root);
                    }

                    var numItemsInSegment = GetParallelTaskSize(ns.Count);
                    // Parallel processing is only used when the segment size computed for this
                    // collection exceeds 10; smaller collections are processed in order on the
                    // current thread.
                    if (allowParallelProcessing && numItemsInSegment > 10)
                    {
                        var segments = ns.Skip(1).CreateSegments(numItemsInSegment).ToArray();
                        // Each segment writes its own list, and the lists are appended in segment
                        // order afterwards, so the output keeps the input's element order.
                        var segmentResults = new List<object>[segments.Length];
                        ParallelForEach(segments, (segment, segmentIndex) =>
                            {
                                var items = segment.ToArray();
                                var tempResults = segmentResults[segmentIndex] = new List<object>(items.Length);
                                foreach (var item in items)
                                {
                                    RecurseLeafValuesRecProcessItem(item, replaceFunc, childLevelsUp, levelsUp, out var iterResult,
                                        true);
                                    if (iterResult != RemoveLeafResult.Instance) //if result is RemoveLeafResult then ignore
                                    {
                                        tempResults.Add(iterResult);
                                    }
                                    else if (item is HierarchicalArray array)
                                    {
                                        tempResults.Add(array.Root);
                                    }
                                }
                            }
                        );

                        foreach (var tempResult in segmentResults)
                        {
                            resultList.AddRange(tempResult);
                        }
                    }
                    else//not using paralellization
                    {
                        foreach (var item in ns.Skip(1))
                        {
                            RecurseLeafValuesRecProcessItem(item, replaceFunc, childLevelsUp, levelsUp, out var iterResult,
                                allowParallelProcessing);
                            if (iterResult != RemoveLeafResult.Instance)//if result is RemoveLeafResult then ignore
                            {
                                resultList.Add(iterResult);
                            }
                            else if (item is HierarchicalArray array)
                            {
                                resultList.Add(array.Root);
                            }
                        }
                    }

                    result = resultList.ToArray();
                }
                // A collection that came from a hierarchy is wrapped again with its root, so
                // callers keep the context object.
                result = hierarchyRoot != null ?
                    new HierarchicalArray(hierarchyRoot.Root, result.ConvertToArray(true)) : result;
                return childLevelsUp + 1;

            }
            else
            {
                result = null;
                return 0;
            }
        }

        /// <summary>
        /// Applies replaceFunc at the level levelsUp above the leaves. For example, with levelsUp 0
        /// on [[1,2],[3]] each number is replaced, giving depth 2. With levelsUp 1 each inner array
        /// is passed whole. When the value is not deeper than levelsUp, such as [1,2] with levelsUp
        /// 1 (depth 1), replaceFunc receives the whole value.
        /// </summary>
        public object ReplaceLeafValues(object val, int levelsUp, Func<object, object> replaceFunc, bool replaceNonArray = true, bool allowParallelProcessing = true)
        {
            var depth = RecurseLeafValuesRec(val, levelsUp, replaceFunc, out var result, allowParallelProcessing);
            if ((depth <= levelsUp) || (replaceNonArray && (depth < levelsUp)))
            {
                var valPart = val.SafeGetPrimitiveObject(out var hierarchyRoot);
                result = replaceFunc.Invoke(valPart);
                // An array result from the top-level replacement is wrapped again with the value's
                // hierarchy root, unless it is already hierarchical.
                return hierarchyRoot != null && result is not HierarchicalArray && result is object[] rArr ?
                    new HierarchicalArray(hierarchyRoot.Root, rArr) : result;
            }
            else if (depth < levelsUp)
            {
                return EmptyResult.Instance;
            }
            return result;
        }

        /// <summary>
        /// Passes each array found at levelsUp to modifyFunc. For example, levelsUp 1 on
        /// [[3,1],[2]] passes [3,1] and [2] separately. A non-collection reaching modifyFunc raises
        /// "Array expected", as happens with levelsUp 0 on a flat array.
        /// </summary>
        public object ModifyArray(object val, int levelsUp, Func<ICollection<object>, object[]> modifyFunc, bool allowParallelProcessing = true) =>
            ReplaceLeafValues(val, levelsUp, item =>
            {
                if (item is not ICollection<object> col)
                {
                    throw new CalculationException($"Array expected", ExceptionCodes.CalculationException);
                }
                else
                {
                    return modifyFunc(col);
                }
            }, true, allowParallelProcessing: allowParallelProcessing);

        /// <summary>
        /// Appends the leaves of nested object arrays to result, depth first, so [[1,2],3] adds 1,
        /// 2 and 3. Only object[] values are descended into; other values are added as they are.
        /// With includeContextObjects, a hierarchy root is added before its children.
        /// </summary>
        void FlattenRec(object obj, ICollection<object> result, bool includeContextObjects = false)
        {
            var simpleObj = obj.SafeGetPrimitiveObject(out var hierarchyRoot);
            if (simpleObj is object[] ns)
            {
                if (includeContextObjects && hierarchyRoot != null)
                {
                    result.Add(hierarchyRoot.Root);
                }
                ns.Each(child =>
                {
                    FlattenRec(child, result, includeContextObjects);
                });
            }
            else
            {
                result.Add(simpleObj);
            }
        }

        /// <summary>
        /// Returns every position at which subarray occurs contiguously in array. For example,
        /// array [1,2,1,2] and subarray [1,2] start with candidates 0 to 2. The first element keeps
        /// 0 and 2, and the second keeps those where array[n+1] equals 2, leaving 0 and 2.
        /// </summary>
        static IEnumerable<int> GetStartingIndexes(IList<object> array, IList<object> subarray)
        {
            // handle cases where subarray is too big
            if (array.Count + 1 < subarray.Count)
            {
                return Enumerable.Empty<int>();
            }

            // perform search
            var results = Enumerable.Range(0, array.Count - subarray.Count + 1);
            for (var i = 0; i < subarray.Count; i++)
            {
                // ToArray is needed at every step because the Where lambda captures the loop
                // variable i. Deferred filters would otherwise all run with i's final value.
                results = results.Where(n => array[n + i].Equals(subarray[i])).ToArray();
            }

            return results;
        }
        /// <summary>
        /// Returns true when recursion should stop at obj. With a stop expression, that is when the
        /// expression evaluated against obj is null or false. Without one, it is when obj itself is
        /// null.
        /// </summary>
        private bool EvaluateStopConditionExpression(LogicalExpression stopConditionExpression, object obj)
        {
            if (stopConditionExpression != null)
            {
                var stopCondition = EvaluateChildExpression(stopConditionExpression, obj);
                if (EvaluationVisitor.IsNullValue(stopCondition) || !Convert.ToBoolean(stopCondition, CultureInfo.InvariantCulture))
                {
                    return true;
                }
            }
            else if (EvaluationVisitor.IsNullValue(obj))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Collects root and the objects reached by repeatedly evaluating parameters[0], depth
        /// first in visiting order. parameters[1] is an optional stop condition and parameters[2]
        /// an optional maximum depth, 1000 by default.
        /// </summary>
        private object Recurse(object root, IList<Domain.LogicalExpression> parameters)
        {
            var expression = parameters[0];
            var stopConditionExpression = parameters.Count > 1 ? parameters[1] : null;
            // The maximum depth is evaluated once, in this context, rather than against each
            // visited object.
            var maxDepth = parameters.Count > 2 ? Convert.ToInt32(EvaluateChildExpression(parameters[2], (Domain.EvaluationVisitor)null)) : 1000;

            var resultList = new List<object>();
            Action<object, int> doRecursion = null;
            doRecursion = (obj, depth) =>
            {
                // Objects that meet the stop condition are neither added nor expanded.
                if (EvaluateStopConditionExpression(stopConditionExpression, obj))
                {
                    return;
                }
                resultList.Add(obj);
                // The root counts as depth 1, so with maximum depth 2 the root and its children
                // are added but the children's results are never evaluated.
                if (depth >= maxDepth)
                {
                    return;
                }
                // A single non-array result is converted to a one-item array, so each result of
                // the expression is recursed into the same way.
                var val = EvaluateChildExpression(expression, obj).
                    ConvertToArray(true);
                val.Each(item =>
                {
                    doRecursion(item, depth + 1);
                });
            };
            doRecursion(root, 1);
            return resultList.ToArray();
        }
    }

}
