/*
 * Resolves function calls and property names for a calculation context and implements several
 * built-in operations for the expression language. A name is looked up in a fixed order: the
 * context's own function definitions, the "_" root keyword, variables, external evaluators, the
 * visible parent and finally the parent chain through the FromChildContext methods. The remaining
 * methods are built-ins that evaluate their own argument expressions: tree search and hierarchical
 * recursion, grouping, Let/Set, parallel filtering, k-means, k-modes and agglomerative clustering,
 * percentiles, array indexing, business calendar construction and rounding. Several of them
 * evaluate child expressions with an item as context, so per-item results depend on that item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Accord.Math;
using Accord.Math.Distances;
using Accord.Statistics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc.Grammar;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext : IEvaluator, DistributedSqlConnection.IUserContext
    {
        /// <summary>
        /// Depth-first, pre-order search. Parameters are: [0] an expression that yields a node's
        /// children, [1] the match condition, [2] an optional stop condition, [3] an optional
        /// continue-after-match flag and [4] an optional maximum depth, which defaults to 1000.
        /// Matches are returned as an array in visit order, or EmptyResult.Instance when nothing
        /// matched.
        /// </summary>
        private object RecursiveFind(object root, IList<LogicalExpression> parameters)
        {
            var expression = parameters[0];
            var findConditionExpression = parameters[1];
            var stopConditionExpression = parameters.Count > 2 ? parameters[2] : null;
            // The flag defaults to false, so without it a matching node's subtree is not searched.
            var continueAfterFinding = parameters.Count > 3 && Convert.ToBoolean(EvaluateChildExpression(parameters[3]), CultureInfo.InvariantCulture);
            var maxDepth = parameters.Count > 4 ? Convert.ToInt32(EvaluateChildExpression(parameters[4])) : 1000;

            var resultList = new List<Object>();

            // The delegate is declared first and assigned afterwards so the lambda can call itself
            // recursively.
            Action<object, int> doRecursion = null;

            doRecursion = (obj, depth) =>
            {
                // The stop test runs before the match test, so a stopped node is neither collected
                // nor expanded.
                if (EvaluateStopConditionExpression(stopConditionExpression, obj)) return;

                if (Convert.ToBoolean(EvaluateChildExpression(findConditionExpression, obj), CultureInfo.InvariantCulture))
                {
                    resultList.Add(obj);
                    if (!continueAfterFinding) return;
                }

                // This check runs after the match test, so nodes at maxDepth are still tested but
                // not expanded. With maxDepth 2, the root (depth 1) and its children (depth 2) are
                // tested, and grandchildren are never reached.
                if (depth >= maxDepth) return;

                // The child expression is evaluated with the current node as its context. Each
                // resulting item is visited one level deeper.
                Selvano.Utils.Calc.Functions.ConvertToArray(EvaluateChildExpression(expression, obj), true, false).Each(item => doRecursion(item, depth + 1));
            };

            doRecursion(root, 1);

            if (!resultList.Any())
            {
                return EmptyResult.Instance;
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// Builds a tree with the same child expression. Parameters are: [0] the children
        /// expression, [1] an optional stop condition and [2] an optional maximum depth, which
        /// defaults to 1000. The result is a HierarchicalArray of the root and its expanded
        /// children, or EmptyResult.Instance when the root itself is stopped.
        /// </summary>
        private object RecurseWithHierarchy(object root, IList<LogicalExpression> parameters)
        {
            var expression = parameters[0];
            var stopConditionExpression = parameters.Count > 1 ? parameters[1] : null;
            var maxDepth = parameters.Count > 2 ? Convert.ToInt32(EvaluateChildExpression(parameters[2])) : 1000;

            Func<object, int, object> doRecursion = null;

            doRecursion = (obj, depth) =>
            {
                // Null marks a stopped node; the caller at the SelectMany drops such nodes from
                // its parent's children.
                if (EvaluateStopConditionExpression(stopConditionExpression, obj)) return null;

                var items = Selvano.Utils.Calc.Functions.ConvertToArray(EvaluateChildExpression(expression, obj), true, false);

                // At maxDepth, the items are returned as plain leaves without evaluating their
                // children.
                if (depth >= maxDepth) return items;

                return items.
                    SelectMany(item =>
                    {
                        var children = (object[])doRecursion(item, depth + 1);
                        if (children != null)
                        {
                            // An item whose expansion is empty stays a bare value. An item with
                            // children is wrapped as HierarchicalArray(item, children), which
                            // gives the nesting.
                            return !children.Any() ? new[] { item } : new[] { new HierarchicalArray(item, Selvano.Utils.Calc.Functions.ConvertToArray(children, true, false)) };
                        }

                        return Enumerable.Empty<object>();
                    }).
                    ToArray();
            };

            var result = doRecursion(root, 1);

            if (result == null)
            {
                return EmptyResult.Instance;
            }

            return new HierarchicalArray(root, Selvano.Utils.Calc.Functions.ConvertToArray(result, true, false));
        }

        /// <summary>
        /// Returns true and sets result when some level handles the name. The order is: the
        /// context's own function definitions, the "_" root keyword, variables holding callable
        /// definitions, external evaluators, the visible parent, then the parent chain.
        /// </summary>
        public virtual bool EvaluateFunction(string name, FunctionArgs args, out object result)
        {
            result = null;

            FunctionDefinition function = GetFunction(name);
            if (function != null)
            {
                // A definition can decline a call by setting args.WasNotHandled; the flag is
                // cleared below so later handlers start unflagged.
                result = function.Evaluate(this, args);

                //This test is needed so that we can have context functions with the same names that are then overridden in the sub-contexts
                if (!args.WasNotHandled)
                {
                    return true;
                }
                else
                {
                    args.WasNotHandled = false;
                }
            }

            //Root -variable lookup needs to be done within the context itself since this keyword may have been overridden in the sub-contexts...
            if (name.Equals("_"))
            {
                // Root counts as handled only when it holds a FunctionDefinition that accepts the
                // call. Otherwise the helper nulls result and the lookup goes on.
                result = Root;
                if (TestAndEvaluateVariableExpression(this, name, ref result, args)) return true;
            }

            // A variable resolves a function call only when its value is a FunctionDefinition that
            // handles it; plain variable values fall through.
            if (GetVariable(name, out result) && TestAndEvaluateVariableExpression(this, name, ref result, args)) return true;

            // External evaluators are tried in list order, and the first one returning true wins.
            foreach (var evaluateFunctionHandler in _externalFunctionEvaluators)
            {
                if (evaluateFunctionHandler(this, name, args, out result)) return true;
            }

            // Comparing with true treats a missing visible parent as not handled.
            if (VisibleParentContext?.EvaluateFunction(name, args, out result) == true) return true;

            // The parent receives this context as the requesting child, so an overriding parent
            // can answer on the child's behalf.
            return ParentContext?.EvaluateFunctionFromChildContext(this, name, args, out result) == true;
        }

        /// <summary>
        /// The base implementation performs no checks; derived contexts can override it to restrict
        /// access.
        /// </summary>
        protected virtual void CheckUserPermissions(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null)
        {
        }

        /// <summary>
        /// The base version only forwards upward, keeping the original requesting child. At the top
        /// of the chain it returns false with a null result.
        /// </summary>
        public virtual bool EvaluateFunctionFromChildContext(BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            result = null;

            return ParentContext?.EvaluateFunctionFromChildContext(childContext, name, args, out result) == true;
        }

        /// <summary>
        /// Skips this context's own lookup entirely and starts resolution at the parent.
        /// </summary>
        public bool EvaluateFunctionUsingParentContext(string name, FunctionArgs args, out object result)
        {
            result = null;

            return ParentContext?.EvaluateFunctionFromChildContext(this, name, args, out result) == true;
        }

        /// <summary>
        /// Parameter 0 is the array to group, and each further parameter is a key expression
        /// evaluated per item. With a single key, items are grouped by the key value itself. With
        /// several keys, a composite hash string identifies each group, and a tree with one level
        /// per key is built for the hierarchical result.
        /// </summary>
        private object GroupBy(FunctionArgs args)
        {
            if (args.Parameters.Length < 2)
            {
                throw new CalculationException("GroupBy() takes at least 2 arguments");
            }

            var obj = EvaluateChildExpression(args.Parameters[0]);
            var array = Selvano.Utils.Calc.Functions.GetContextArray(obj);
            if (array == null)
            {
                throw new CalculationException("GroupBy() must have array as the first parameter");
            }

            var groups = new Dictionary<string, GroupedObjects>();

            int nDimensions = args.Parameters.Length - 1;
            if (nDimensions > 1)
            {
                // This buffer is reused for every item; the group takes a copy through ToArray so
                // later items cannot overwrite its keys.
                var values = new object[nDimensions];

                var hierarchyLevel = new GroupedObjectHierarchyLevel();

                foreach (var item in array)
                {
                    var groupByValue = "";
                    GroupedObjects objects;
                    for (int i = 1; i <= nDimensions; i++)
                    {
                        var value = values[i - 1] = EvaluateChildExpression(args.Parameters[i], item);
                        // The hashes are joined with "_". For example, keys "A" and 3 give
                        // hash("A") + "_" + hash(3).
                        groupByValue += (string.IsNullOrEmpty(groupByValue) ? "" : "_") + GetObjectHash(value);
                    }

                    // The first time a composite key is seen, a group is created and its key path
                    // is added to the hierarchy.
                    if (!groups.TryGetValue(groupByValue, out objects))
                    {
                        objects = groups[groupByValue] = new GroupedObjects(values.ToArray());

                        var level = hierarchyLevel;
                        foreach (var val in values)
                        {
                            // Dictionary keys cannot be null, so null key values are replaced with
                            // NullValue.
                            var key = val ?? NullValue;
                            GroupedObjectHierarchyLevel childLevel;
                            if (!level.Children.TryGetValue(key, out childLevel))
                            {
                                childLevel = level.Children[key] = new GroupedObjectHierarchyLevel();
                            }
                            level = childLevel;
                        }

                        // The leaf level holds the same GroupedObjects reference, so items added
                        // later also appear in the tree.
                        level.Objects = objects;
                    }
                    objects.Values.Add(item);
                }

                return hierarchyLevel.ConvertToHierarchicalObject();
            }

            var resultDict = new Dictionary<object, List<object>>();

            foreach (var item in array)
            {
                // The single-key path groups by the value's own equality rather than its hash,
                // again with NullValue in place of null.
                object groupByValue = EvaluateChildExpression(args.Parameters[1], item) ?? NullValue;

                List<object> values;
                if (!resultDict.TryGetValue(groupByValue, out values))
                {
                    values = new List<object>();
                    resultDict[groupByValue] = values;
                }
                values.Add(item);
            }

            return Selvano.Utils.Calc.Functions.ConvertToHierarchicalObject(resultDict);
        }

        /// <summary>
        /// Shared by Let (createVariable true) and Set. Parameters are name/value pairs. Two
        /// parameters give the single assigned value as the result; more parameters give an array
        /// of the values in pair order.
        /// </summary>
        private void ModifyVariable(FunctionArgs args, ref object result, bool createVariable)
        {

            var funcName = createVariable ? "Let" : "Set";

            if (args.Parameters.Length < 2)
            {
                throw new CalculationException(funcName + "() takes at least 2 arguments");
            }

            // Together with the check above, only 2, 4, 6 and so on parameters are accepted.
            if ((args.Parameters.Length % 2) != 0)
            {
                throw new CalculationException(funcName + "() takes even number of arguments");
            }

            if (args.Parameters.Length == 2)
            {
                var varName = EvaluateChildExpression(args.Parameters[0]).ToString();
                var value = EvaluateChildExpression(args.Parameters[1]);

                if (createVariable)
                {
                    CreateVariable(varName, value);
                }
                else
                {
                    // Set lowercases the name before assigning, while Let passes the name
                    // unchanged.
                    SetVariable(varName.ToLower(), value);
                }

                result = value;

                return;
            }

            var resultList = new List<object>();

            // Stepping by 2 visits every pair. For 4 parameters, i is 0 and then 2.
            for (var i = 0; i < args.Parameters.Length - 1; i += 2)
            {
                var varName = EvaluateChildExpression(args.Parameters[i]).ToString();
                var value = EvaluateChildExpression(args.Parameters[i + 1]);

                if (createVariable)
                {
                    CreateVariable(varName, value);
                }
                else
                {
                    SetVariable(varName.ToLower(), value);
                }

                resultList.Add(value);
            }

            result = resultList.ToArray();
        }

        /// <summary>
        /// Only a FunctionDefinition value is invoked. For any other value, or when the definition
        /// declines, result is nulled and false is returned so the caller's out value does not
        /// carry the variable along.
        /// </summary>
        protected static bool TestAndEvaluateVariableExpression(BaseContext context, string name, ref object result, FunctionArgs args)
        {
            if (result is FunctionDefinition function)
            {
                result = function.Evaluate(context, args);
                if (!args.WasNotHandled)
                {
                    return true;
                }
                else
                {
                    args.WasNotHandled = false;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// The order is: variables, function definitions (returned as values without being called),
        /// external property evaluators, the visible parent, then the parent chain. The ||
        /// short-circuits, so the parent chain is only asked when the visible parent fails.
        /// </summary>
        public virtual bool EvaluateProperty(string name, out object result)
        {
            if(GetVariable(name, out result)) return true;

            FunctionDefinition function = GetFunction(name);
            if (function != null)
            {
                result = function;
                return true;
            }

            foreach (var evaluatePropertyHandler in _externalPropertyEvaluators)
            {
                if (evaluatePropertyHandler(this, name, out result)) return true;
            }

            return VisibleParentContext?.EvaluateProperty(name, out result) == true || EvaluatePropertyUsingParentContext(name, out result);
        }

        public bool EvaluatePropertyUsingParentContext(string name, out object result)
        {
            result = null;

            // Starts at the parent, with this context recorded as the requesting child.
            return ParentContext?.EvaluatePropertyFromChildContext(this, name, out result) == true;
        }

        public virtual bool EvaluatePropertyFromChildContext(BaseContext childContext, string name, out object result)
        {
            result = null;
            // The base implementation forwards upward, keeping the original child, and returns
            // false at the top.
            return ParentContext?.EvaluatePropertyFromChildContext(childContext, name, out result) == true;
        }

        public virtual void ParallelForEach<T>(IEnumerable<T> segments, Action<T> segmentAction)
        {
            // Virtual so that derived contexts can replace how segments are scheduled.
            Selvano.Utils.Functions.ParallelForEach(segments, segmentAction);
        }

        public virtual void ParallelForEach<T>(IEnumerable<T> segments, Action<T, long> segmentAction)
        {
            Selvano.Utils.Functions.ParallelForEach(segments, segmentAction);
        }

        /// <summary>
        /// Splits the objects into segments of parallelTaskSize items, filters each segment in a
        /// separate task, and merges the matches.
        /// </summary>
        public IEnumerable<object> FilterObjects(ICollection<object> objects, string filterExpression, int parallelTaskSize)
        {
            // Empty input is returned as the same collection without creating contexts.
            if (!objects.Any()) return objects;

            var segments = Selvano.Utils.Functions.CreateSegments(objects, parallelTaskSize);

            var results = new List<object>();

            var firstRow = objects.First();
            // The context type is chosen from the first element only, and every segment's context
            // is created for that type.
            var createChildContextType = GetCalculationContextTypeForObject(firstRow);

            ParallelForEach(segments, (segment) =>
            {
                // Each task gets its own child context and compiled expression because Root is
                // reassigned per item below; a shared context would mix items between threads.
                var taskContext = CreateChildContextForParallelExecution(firstRow, createChildContextType);
                var exp = taskContext.CreateExpression(filterExpression);

                var filtered = segment.Where(item =>
                {
                    taskContext.Root = item;
                    // The filter is evaluated with Root set to the current item, and its result is
                    // converted to bool.
                    return Convert.ToBoolean(taskContext.EvaluateExpression(exp));
                }).ToArray();

                // List<T> is not thread-safe, so segments append under the lock. The result order
                // follows the order in which tasks reach the lock.
                lock (results)
                {
                    results.AddRange(filtered);
                }
            });

            return results;
        }
        
        /// <summary>
        /// Parameters are: [0] the data matrix, [1] the cluster count, [2] an optional distance and
        /// [3] an optional options dictionary whose ComputeCovariance entry defaults to false.
        /// Always returns true.
        /// </summary>
        public virtual bool GenericKMeans(FunctionArgs args, out object result, bool balanced = false)
        {
            var arg1 = EvaluateChildExpression(args.Parameters[0]);
            var nClusters = Convert.ToInt32(EvaluateChildExpression(args.Parameters[1]));
            var distanceFunction = Selvano.Utils.Calc.Functions.GetDistanceFunction(args.Parameters.Length > 2 ? EvaluateChildExpression(args.Parameters[2]) : null);

            var computeCovariances = args.Parameters.Length > 3 ?
            Selvano.Utils.Functions.GetParameterValueAsBool(Selvano.Utils.Calc.Functions.ConvertToDictionary(EvaluateChildExpression(args.Parameters[3]), true), "ComputeCovariance", false) : false;

            // The `as` cast passes null when the distance is not an IDistance<double[]>, which
            // selects the default-distance constructor.
            result = ClusterKMeans(arg1, nClusters, distanceFunction as Accord.Math.Distances.IDistance<double[]>, computeCovariances, balanced);

            return true;
        }

        /// <summary>
        /// Returns [cluster label per input row, [error, iterations]], plus per-cluster covariance
        /// matrices as nested object arrays when computeCovariance is set.
        /// </summary>
        private object ClusterKMeans(object obj, int nClusters, IDistance<double[]> distanceFunc = null,  bool computeCovariance = false, bool balanced = false)
        {
            var inputArray = Selvano.Utils.Calc.Functions.GetAsMatrix(obj, Convert.ToDouble);

            // Fixing the thread's random seed makes centroid initialisation, and so the labels,
            // repeat between runs on the same data.
            Accord.Math.Random.Generator.ThreadSeed = 0;

            var kmeans =
            distanceFunc == null ? 
            (balanced ? new Accord.MachineLearning.BalancedKMeans(nClusters) : new Accord.MachineLearning.KMeans(nClusters))
            : (balanced ? new Accord.MachineLearning.BalancedKMeans(nClusters, distanceFunc) : new Accord.MachineLearning.KMeans(nClusters, distanceFunc))
                ;

            kmeans.ComputeCovariances = computeCovariance;
            // Caps the learning loop at 1000 iterations.
            kmeans.MaxIterations = 1000;

            var clusters = kmeans.Learn(inputArray);
            if(!computeCovariance)
            {
                return new object[]
                {
                    clusters.Decide(inputArray).Cast<object>().ToArray(),
                    new object[] { kmeans.Error, kmeans.Iterations }
                };
            }

            return new object[]
            {
                clusters.Decide(inputArray).Cast<object>().ToArray(), 
                new object[] { kmeans.Error, kmeans.Iterations },
                clusters.Covariances.Select(cluster => cluster.Select(row => row.Cast<object>().ToArray()).ToArray()).ToArray()
            };
        }

        /// <summary>
        /// The integer-valued counterpart of k-means using k-modes. It has the same seeding and the
        /// same [labels, [error, iterations]] result shape, without covariances.
        /// </summary>
        private object ClusterKModes(object obj, int nClusters, IDistance<int[]> distanceFunc = null)
        {
            var inputArray = Selvano.Utils.Calc.Functions.GetAsMatrix(obj, Convert.ToInt32);

            Accord.Math.Random.Generator.ThreadSeed = 0;

            var kmodes = distanceFunc != null ? new Accord.MachineLearning.KModes<int>(nClusters, distanceFunc) : new Accord.MachineLearning.KModes(nClusters);

            var clusters = kmodes.Learn(inputArray);

            return new object[]
            {
                clusters.Decide(inputArray).Cast<object>().ToArray(), 
                new object[] { kmodes.Error, kmodes.Iterations }
            };
        }

        /// <summary>
        /// Linear-interpolation percentile at 1-based rank (n-1)k+1 over the sorted values.
        /// Example: [10,20,30,40] with k 0.5 gives term 2.5, floor 2 and fraction 0.5, so the
        /// result is 20 + 0.5 × (30 − 20) = 25. k may be a scalar or an array of values, each
        /// between 0 and 1 inclusive.
        /// </summary>
        public static object Percentile(BaseContext context, object values, object origK, object defValue = null)
        {
            double kDouble = 0;

            double[] kArray = null;

            if (origK is IEnumerable)
            {
                // Each k in an array is validated as ToArray runs, so a single bad value rejects
                // the whole call.
                kArray = Selvano.Utils.Calc.Functions.ConvertToArray(origK).Select(k =>
                 {
                     kDouble = Convert.ToDouble(k);
                     if (kDouble < 0 || kDouble > 1) throw new CalculationException("The 2nd parameter of Percentile -function must be a number between 0 and 1 (inclusive)");
                     return kDouble;
                 }).ToArray();
            }
            else
            {
                kDouble = Convert.ToDouble(origK);
                if (kDouble < 0 || kDouble > 1) throw new CalculationException("The 2nd parameter of Percentile -function must be a number between 0 and 1 (inclusive)");
            }

            Func<double, object, object> getPercentile = (double k, object obj) =>
            {
                // The type-tolerant comparer lets mixed numeric types sort together.
                var data = ((ICollection)obj).Cast<object>().OrderBy(val => val, TypeTolerantNumberComparer.Instance).ToArray();
                int n = data.Length;
                var term = (n - 1) * k + 1;

                // The term is 1 when k is 0 or when there is a single value; this returns the
                // minimum and avoids reading data[flr] past the end for n = 1. DateTime and
                // TimeSpan values are kept as they are, and anything else is converted to double.
                if (Math.Abs(term - 1) < double.Epsilon)
                {
                    return data[0] switch
                    {
                        DateTime => data[0],
                        TimeSpan => data[0],
                        _ => Convert.ToDouble(data[0])
                    };
                }

                // When k is 1 the term equals n, and the maximum is returned directly because flr
                // would be n and data[n] is out of range.
                if (Math.Abs(term - n) < double.Epsilon)
                {
                    return data[n - 1] switch
                    {
                        DateTime => data[n - 1],
                        TimeSpan => data[n - 1],
                        _ => Convert.ToDouble(data[n - 1])
                    };
                }

                // term is at least 1 here, so flr is at least 1 and flr - 1 is a valid index.
                int flr = (int)term;

                var average = term - flr;

                var lossValue = data[flr - 1];
                var upperValue = data[flr];

                if (lossValue == null && upperValue == null) return null; //Special case required to return a null instead of a false (decimal) value...

                if (lossValue is DateTime dtv && upperValue is DateTime dtv2)
                {
                    // Interpolates by ticks between the two dates. For midnight and the following
                    // midnight with fraction 0.5, the result is noon.
                    return new DateTime(dtv.Ticks + (long)(average * (dtv2 - dtv).Ticks));
                }

                if (lossValue == null && upperValue is DateTime dtv3)
                {
                    // A null lower bound is treated as tick zero, so the result is the fraction
                    // applied to the upper date's ticks.
                    return new DateTime((long)(average * dtv3.Ticks));
                }

                if (lossValue is TimeSpan ts && upperValue is TimeSpan ts2)
                {
                    return new TimeSpan(ts.Ticks + (long)(average * (ts2 - ts).Ticks));
                }

                if (lossValue == null && upperValue is TimeSpan ts3)
                {
                    return new TimeSpan((long)(average * ts3.Ticks));
                }

                var lossNumber = Convert.ToDouble(lossValue);
                var upperNumber = Convert.ToDouble(upperValue);
                
                return lossNumber + average * (upperNumber - lossNumber);
            };

            // Each leaf of values that is a non-empty collection is replaced by its percentile, or
            // by an array of percentiles when k was an array. Any other leaf becomes defValue.
            return context.ReplaceLeafValues(values, 1, (item) =>
            {
                var obj = Selvano.Utils.Calc.Functions.SafeGetPrimitiveObject(item);
                if (obj is ICollection cObj && cObj.Count > 0)
                {
                    return kArray?.Select(k => getPercentile(k, obj)).ToArray() ?? getPercentile(kDouble, obj);
                }

                return defValue;
            }, true, true);
        }

        /// <summary>
        /// Parameters are: [0] the data matrix, [1] the cluster count, [2] an optional distance,
        /// [3] optional initial cluster numbers per row and [4] an optional options dictionary
        /// whose LinkageCriteria selects the merge rule. The default rule is average linkage UPGMA.
        /// </summary>
        private void Agglomerative(FunctionArgs args, out object result)
        {
            var arg1 = EvaluateChildExpression(args.Parameters[0]);
            var nClusters = Convert.ToInt32(EvaluateChildExpression(args.Parameters[1]));

            var distanceFunc = Selvano.Utils.Calc.Functions.GetDistanceFunction(args.Parameters.Length > 2 ? EvaluateChildExpression(args.Parameters[2]) : null);

            int[] initialClusters = null;

            if (args.Parameters.Length > 3)
            {
                initialClusters = Selvano.Utils.Calc.Functions.ConvertToArray(EvaluateChildExpression(args.Parameters[3])).Select(Convert.ToInt32).ToArray();
            }

            var inputArray = Selvano.Utils.Calc.Functions.GetAsMatrix(arg1, Convert.ToDouble);

            var linkageCriteria = SharpCluster.ClusterDistance.Strategy.AverageLinkageUPGMA;

            if (args.Parameters.Length > 4)
            {
                var linkageCriteriaParam = Selvano.Utils.Functions.GetParameterValue(Selvano.Utils.Calc.Functions.ConvertToDictionary(EvaluateChildExpression(args.Parameters[4]), true), "LinkageCriteria", "", true);
                // Matching is case-insensitive. "averageupgma", "default" and an empty value
                // select UPGMA, and any other name throws.
                switch (linkageCriteriaParam.ToLower())
                {
                    case "single": linkageCriteria = SharpCluster.ClusterDistance.Strategy.SingleLinkage; break;
                    case "complete": linkageCriteria = SharpCluster.ClusterDistance.Strategy.CompleteLinkage; break;
                    case "averagewpgma": linkageCriteria = SharpCluster.ClusterDistance.Strategy.AverageLinkageWPGMA; break;
                    case "averageupgma":
                    case "default":
                    case "": linkageCriteria = SharpCluster.ClusterDistance.Strategy.AverageLinkageUPGMA; break;
                    default:
                        throw new CalculationException("Invalid linkage criteria name: $" + linkageCriteriaParam);
                }
            }

            // The direct cast throws InvalidCastException when the distance does not implement the
            // two-argument interface; a null distance passes through.
            result = DoAgglomerativeClustering(inputArray, nClusters, (IDistance<double[], double[]>)distanceFunc, initialClusters, linkageCriteria);
        }

        /// <summary>
        /// Returns one cluster index per input row. Clusters are numbered by their position in
        /// GetClusters(), and each pattern's Id is used as the row position, so Ids must lie
        /// between 0 and dataSet.Length - 1.
        /// </summary>
        private object DoAgglomerativeClustering(double[][] dataSet, int nClusters, Accord.Math.Distances.IDistance<double[], double[]> distanceFunc, int[] initialClusters, SharpCluster.ClusterDistance.Strategy linkageCriteria)
        {
            var agnes = new SharpCluster.Agnes(dataSet, distanceFunc);
            var clusters = agnes.ExecuteClustering(linkageCriteria, nClusters, initialClusters);

            var result = new object[dataSet.Length];
            clusters.GetClusters().Each((cluster, index) => 
            {
                cluster.GetAllPatterns().Each(pat => result[pat.Id] = index);
            });

            return result;
        }

        /// <summary>
        /// lookupObject must hold a single element. If that element is itself an array, it is a
        /// list of indexes: [a,b,c] with [[2,0]] gives [c,a]. Otherwise it is one index: [a,b,c]
        /// with [1] gives b.
        /// </summary>
        public virtual object PerformLookup(object value, object lookupObject)
        {
            var resultArray = Selvano.Utils.Calc.Functions.ConvertToArray(value);

            var lookupArray = Selvano.Utils.Calc.Functions.GetContextArray(lookupObject);
            if (lookupArray == null || lookupArray.Length > 1)
            {
                throw new CalculationException($"Unsupported indexing for an array {lookupObject}");
            }

            var indexesArray = Selvano.Utils.Calc.Functions.GetContextArray(lookupArray[0]);
            if (indexesArray != null)
            {
                return indexesArray.Select(item =>
                {
                    var index = Convert.ToInt32(item);
                    // Negative indexes and indexes past the end throw
                    // CalculationIndexOutOfBoundsException instead of wrapping.
                    if (index < 0 || index >= resultArray.Length) throw new CalculationIndexOutOfBoundsException();
                    return resultArray[index];
                }).ToArray();
            }

            var singleIndex = Convert.ToInt32(lookupArray[0]);
            if (singleIndex >= 0 && singleIndex < resultArray.Length) return resultArray[singleIndex];

            throw new CalculationIndexOutOfBoundsException();
        }

        /// <summary>
        /// Reads the keys Name, WeeklyWorkingHours and ExceptionDays without regard to case. Each
        /// weekly entry needs WeekDay between 0 and 6, and StartHour and EndHour between 0 and 24
        /// with EndHour not before StartHour. Equal hours are accepted.
        /// </summary>
        public static BusinessCalendar CreateBusinessCalendar(object source)
        {
            var dict = Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(source, false, StringComparer.InvariantCultureIgnoreCase);

            var name = dict.ContainsKey("Name") ? Convert.ToString(dict["Name"]) : string.Empty;

            var workingHours = new List<BusinessCalendar.WorkingHours>();

            if (dict.ContainsKey("WeeklyWorkingHours"))
            {
                var hoursArray = Selvano.Utils.Calc.Functions.ConvertToArray(dict["WeeklyWorkingHours"]);

                foreach (var o in hoursArray)
                {
                    var whDict = Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(o, false, StringComparer.InvariantCultureIgnoreCase);
                    int weekDay = Convert.ToInt32(whDict["WeekDay"], CultureInfo.InvariantCulture);
                    if (weekDay < 0 || weekDay > 6)
                    {
                        throw new CalculationException($"Invalid weekDay {weekDay} (should be between 0 and 6).");
                    }

                    double startHour = Convert.ToDouble(whDict["StartHour"], CultureInfo.InvariantCulture);
                    if (startHour < 0 || startHour > 24)
                    {
                        throw new CalculationException($"Invalid startHour {startHour} (should be between 0 and 24).");
                    }

                    double endHour = Convert.ToDouble(whDict["EndHour"], CultureInfo.InvariantCulture);
                    if (endHour < 0 || endHour > 24)
                    {
                        throw new CalculationException($"Invalid endHour {endHour} (should be between 0 and 24).");
                    }

                    if(endHour < startHour)
                    {
                        throw new CalculationException($"Invalid endHour {endHour} (should be after startHour {startHour}).");
                    }

                    workingHours.Add(new BusinessCalendar.WorkingHours(weekDay, startHour, endHour));
                }
            }
            
            // A missing ExceptionDays key gives an empty exception list, not null.
            if (!dict.ContainsKey("ExceptionDays")) return new BusinessCalendar(name, workingHours, new List<DateTime>());

            var exceptionDays = Selvano.Utils.Calc.Functions.ConvertToArray(dict["ExceptionDays"]).
                Select(item => Selvano.Utils.Functions.ConvertToDateTime(item)).ToList();

            return new BusinessCalendar(name, workingHours, exceptionDays);
        }

        /// <summary>
        /// For DateTime values, the precision is a TimeSpan or a whole number of seconds. Numbers
        /// are rounded half away from zero to precisionIn decimal places. A negative precision
        /// rounds to tens, hundreds and so on: 1234 with -2 gives a multiplier of 0.01, 12.34
        /// rounds to 12, and 12 / 0.01 gives 1200.
        /// </summary>
        private static object Round(BaseContext context, object valueToRound, object precisionIn)
        {
            if (valueToRound is DateTime)
            {
                var precision = precisionIn is TimeSpan ?
                    (TimeSpan)precisionIn :
                    TimeSpan.FromSeconds(Convert.ToInt32(precisionIn));

                return ((DateTime)valueToRound).Round(precision);
            }

            var precisionInt = Convert.ToInt32(precisionIn);
            var dValue = Convert.ToDouble(valueToRound, CultureInfo.InvariantCulture);

            if (precisionInt >= 0)
            {
                // Math.Round throws when the number of digits is above 15.
                return Math.Round(dValue, precisionInt, MidpointRounding.AwayFromZero);
            }
            else
            {
                var multiplier = Math.Pow(10, precisionInt);
                return Math.Round(dValue * multiplier, 0, MidpointRounding.AwayFromZero) / multiplier;
            }
        }
    }
}
