/*
 * Resolves function and property names for a calculation context and implements built-in
 * operations over nested arrays, object trees, groups, variables and clusters. EvaluateFunction
 * and EvaluateProperty try registered functions, variables, external handlers, the visible parent
 * and then the _parentContext chain, stopping at the first step that succeeds. ReplaceLeafValues
 * measures how deeply a value is nested and applies a function at a chosen depth, splitting wide
 * arrays into segments run through the overridable ParallelForEach. Recurse, RecursiveFind and
 * RecurseWithHierarchy walk object graphs by repeatedly evaluating a child expression. GroupBy,
 * Percentile and the clustering methods reshape evaluated arrays into nested object arrays.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Accord.Statistics;
using Accord.Math;
using Accord.Math.Distances;
using Accord.MachineLearning;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Tokens;
using SharpCluster;
using Selvano.Utils.Exceptions;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext : IEvaluator
    {
        /// <summary>
        /// Next context up the chain. When local lookups fail, function and property names are
        /// forwarded to it through the FromChildContext methods, and a null value ends the chain
        /// with a failed lookup.
        /// </summary>
        protected BaseContext _parentContext;

        // This function finds objects recursively and replaces them using a replace function.
        private int RecurseLeafValuesRec(object node, int levelsUp, Func<object, object> replaceFunc, out object result, bool allowParallelProcessing)
        {
            // Returns how deeply node is nested: 0 for a non-collection, otherwise one more than
            // the depth of its first element, so [[1,2],[3]] gives 2. The depth is taken from the
            // first element only and handed to RecurseLeafValuesRecProcessItem for every element,
            // which produces each element's output. A HierarchicalArray node is rebuilt around the
            // same Root after its children are mapped.
            HierarchicalArray harr;
            var valAsObj = Functions.SafeGetPrimitiveObject(node, out harr);

            var val = valAsObj as ICollection<object>;
            if (val != null)
            {
                int childLevelsUp = 0;
                // An empty collection becomes an empty array and still counts as depth 1.
                if (!val.Any())
                {
                    result = new object[] { };
                } else
                {
                    var first = val.FirstOrDefault();
                    object firstRes;

                    // The first element's depth fixes childLevelsUp; the value written to firstRes
                    // here is replaced by the call below.
                    childLevelsUp = RecurseLeafValuesRec(first, levelsUp, replaceFunc, out firstRes, allowParallelProcessing);

                    // When processing the first element reports false, the whole node yields a
                    // null result but still reports its depth to the caller.
                    if (!RecurseLeafValuesRecProcessItem(first, replaceFunc, childLevelsUp, levelsUp, out firstRes, allowParallelProcessing))
                    {
                        result = null;
                        return childLevelsUp + 1;
                    }

                    // Capacity covers every element, although dropped items can leave the list
                    // shorter.
                    var resultList = new List<object>(val.Count());
                    // Items mapped to RemoveLeafResult are dropped, except a HierarchicalArray,
                    // which keeps its Root in place of its children.
                    if (firstRes != RemoveLeafResult.Instance)
                    {
                        resultList.Add(firstRes);
                    } else if (first is HierarchicalArray)
                    {
                        resultList.Add((first as HierarchicalArray).Root);
                    }

                    //Parallelize when processing only parallel task groups with more than a defined number of distances to process.
                    var parallelSize = GetParallelTaskSize() / 10;
                    if (allowParallelProcessing && val.Count > parallelSize)
                    {
                        // The first element was handled above, so only the remaining elements are
                        // segmented.
                        var segments = val.Skip(1).CreateSegments(parallelSize).ToArray();
                        var segmentResults = new List<object>[segments.Length];

                        //Launch parallel tasks to calculate each segment of objects
                        ParallelForEach(segments, (segment, segmentIndex) =>
                        {
                            var segmentVals = segment.ToArray();
                            var segmentRes = segmentResults[segmentIndex] = new List<object>(segmentVals.Length);

                            foreach (var item in segmentVals)
                            {
                                object itemRes;

                                // Nested collections inside a segment are processed with
                                // parallelism allowed, so deeper levels may split further.
                                RecurseLeafValuesRecProcessItem(item, replaceFunc, childLevelsUp, levelsUp, out itemRes, true);

                                if (itemRes != RemoveLeafResult.Instance)
                                {
                                    segmentRes.Add(itemRes);
                                }
                                else if (item is HierarchicalArray)
                                {
                                    segmentRes.Add((item as HierarchicalArray).Root);
                                }
                            }
                        });

                        // Slots are joined in segment index order, not in the order the tasks
                        // finished.
                        foreach (var segmentValues in segmentResults)
                        {
                            resultList.AddRange(segmentValues);
                        }
                    }
                    else
                    {
                        foreach (var item in val.Skip(1))
                        {
                            // In the sequential path, firstRes is reused as the per-item output
                            // variable.
                            RecurseLeafValuesRecProcessItem(item, replaceFunc, childLevelsUp, levelsUp, out firstRes, allowParallelProcessing);

                            if (firstRes != RemoveLeafResult.Instance)
                            {
                                resultList.Add(firstRes);
                            }
                            else if (item is HierarchicalArray)
                            {
                                resultList.Add((item as HierarchicalArray).Root);
                            }
                        }
                    }

                    result = resultList.ToArray();
                }

                // Keeps the node's hierarchy root when the node came wrapped in a
                // HierarchicalArray.
                result = harr != null ? new HierarchicalArray(harr.Root, (object[])result) : result;
                return childLevelsUp + 1;
            }

            // Non-collections yield null here. ReplaceLeafValues then applies replaceFunc to them
            // directly, because their depth of 0 never exceeds a non-negative levelsUp.
            result = null;
            return 0;
        }

        // Replaces leaf values (objects that would not have children as such) of val with replaceFunc. All leaf 
        // values having levelsUp higher in hierarchy are replaced with what ever replaceFunc returns.
        public object ReplaceLeafValues(object val, int levelsUp, Func<object, object> replaceFunc, bool replaceNonArray = true, bool allowParallelProcessing = true)
        {
            object result;
            // valueLevelsUp is the nesting depth of val. With levelsUp 1, [1,2,3] (depth 1) is
            // passed whole to replaceFunc, while [[1,2],[3]] (depth 2) returns the mapped result
            // built during recursion.
            var valueLevelsUp = RecurseLeafValuesRec(val, levelsUp, replaceFunc, out result, allowParallelProcessing);

            if (valueLevelsUp <= levelsUp || (replaceNonArray && valueLevelsUp < levelsUp))
            {
                HierarchicalArray harr;
                var valAsObj = Functions.SafeGetPrimitiveObject(val, out harr);

                result = replaceFunc(valAsObj);

                // When val was a HierarchicalArray and replaceFunc returns a plain array, the
                // array is rewrapped under the original Root so the hierarchy is not lost.
                if (harr != null && !(result is HierarchicalArray) && result is object[])
                {
                    return new HierarchicalArray(harr.Root, (object[])result);
                }

                return result;
            } else if (valueLevelsUp < levelsUp)
            {
                return EmptyResult.Instance;
            } else
            {
                return result;
            }
        }

        // Modifies the given array or array of arrays (depending on levelsUp) using the given function.
        public object ModifyArray(object val, int levelsUp, Func<ICollection<object>, object[]> modifyFunc, bool allowParallelProcessing = true)
        {
            // Replaces the arrays at depth levelsUp with modifyFunc's output. Anything reaching
            // the callback that is not a collection makes the calculation fail with "Array
            // expected".
            return ReplaceLeafValues(val, levelsUp, item =>
            {
                if (!(item is ICollection<object>))
                {
                    throw new CalculationException("Array expected");
                }

                return modifyFunc((ICollection<object>)item);
            }, true, allowParallelProcessing);
        }

        // Converts both any objects (recursively) to a single level array.
        private void FlattenRec(object obj, ICollection<object> result, bool includeContextObjects = false)
        {
            HierarchicalArray harr;
            // Only object[] values are descended into; other collections and scalars are added as
            // single items. With includeContextObjects, a value that comes with a
            // HierarchicalArray contributes its Root before its children.
            object val = Functions.SafeGetPrimitiveObject(obj, out harr);

            if (val is object[])
            {
                if (includeContextObjects && harr != null) {
                    result.Add(harr.Root);
                }

                ((object[])val).Each(child => FlattenRec(child, result, includeContextObjects));
            }
            else
            {
                result.Add(val);
            }
        }


        //Gets all the indexes where a given subArray is in the given array
        private static IEnumerable<int> GetStartingIndexes(IList<object> array, IList<object> subarray)
        {
            // Returns no indexes early when the sub-array cannot fit.
            if (array.Count + 1 < subarray.Count)
            {
                return Enumerable.Empty<int>();
            }

            //On function calculates the indexes where a given sub-array can match
            //Example check for array {1, 1, 2} having sub-array {1, 1}
            //n index         0  1  2
            //1st sub-arr index[0, 1, _]
            //2nd sub-arr idx [_, 0, 1]
            //-> Possible indexes where this can match is 0, 1
            IEnumerable<int> result = Enumerable.Range(0, array.Count - subarray.Count + 1);

            for (var i = 0; i < subarray.Count; ++i)
            {
                // ToArray runs the filter immediately. Without it, the deferred lambda would read
                // the shared loop variable i only after the loop has finished.
                result = result.Where(n => array[n + i].Equals(subarray[i])).ToArray();
            }

            return result;
        }

        /// <summary>
        /// Returns true when traversal should stop at obj. With a condition, it stops when the
        /// condition evaluates to a null value or false for obj; without one, it stops only when
        /// obj itself is a null value.
        /// </summary>
        private bool EvaluateStopConditionExpression(Expression stopConditionExpression, object obj)
        {
            //Stop condition null of false -> Stop
            if (stopConditionExpression != null)
            {
                var stopConditionResult = EvaluateChildExpression(stopConditionExpression, obj);
                if (EvaluationVisitor.IsNullValue(stopConditionResult) || !Convert.ToBoolean(stopConditionResult, CultureInfo.InvariantCulture))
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

        // Returns root and all the objects found by recursively evaluating the given expression for each object
        // until the stop condition is not fulfilled or the maximum depth is reached.
        private object Recurse(object root, IList<Expression> parameters)
        {
            // Parameters are the child expression evaluated per object, an optional stop condition
            // and an optional depth limit (default 1000). The depth limit is evaluated once in
            // this context rather than per object.
            var expression = parameters[0];
            var stopConditionExpression = parameters.Count > 1 ? parameters[1] : null;
            var maxDepth = (int)(parameters.Count > 2 ? Convert.ToInt32(EvaluateChildExpression(parameters[2])) : 1000);

            var resultList = new List<object>();

            // The lambda is declared before it is assigned so that it can call itself. The walk is
            // depth-first pre-order: each accepted object is added before its children, and a
            // stopped object hides its whole subtree.
            Action<object, int> doRecursion = null;
            doRecursion = (obj, depth) =>
            {
                if (EvaluateStopConditionExpression(stopConditionExpression, obj))
                {
                    return;
                }

                resultList.Add(obj);

                // The root is depth 1, so maxDepth 1 returns only the root and maxDepth 2 adds its
                // direct children. This limit is also what ends the walk on structures that refer
                // back to themselves.
                if (depth < maxDepth)
                {
                    // allowNonCollection lets the child expression return a single object instead
                    // of an array.
                    Functions.ConvertToArray(EvaluateChildExpression(expression, obj), allowNonCollection: true).Each(item =>
                    {
                        doRecursion(item, depth + 1);
                    });
                }
            };

            doRecursion(root, 1);

            return resultList.ToArray();
        }


        // Same as Recurse but returns only the objects matching the find condition.
        // The children of a matching object are searched only if continuing after finding is requested.
        private object RecursiveFind(object root, IList<Expression> parameters)
        {
            // Parameters are the child expression, the find condition, an optional stop condition,
            // an optional flag to keep searching below a match, and an optional depth limit
            // (default 1000).
            var expression = parameters[0];
            var findConditionExpression = parameters[1];
            var stopConditionExpression = parameters.Count > 2 ? parameters[2] : null;
            // The flag and the depth limit are evaluated once in this context, not per object.
            var continueAfterFinding = parameters.Count > 3 && Convert.ToBoolean(EvaluateChildExpression(parameters[3]), CultureInfo.InvariantCulture);
            var maxDepth = (int)(parameters.Count > 4 ? Convert.ToInt32(EvaluateChildExpression(parameters[4])) : 1000);

            var resultList = new List<object>();

            Action<object, int> doRecursion = null;
            doRecursion = (obj, depth) =>
            {
                if (EvaluateStopConditionExpression(stopConditionExpression, obj))
                {
                    return;
                }

                //Return leafs that match
                if (Convert.ToBoolean(EvaluateChildExpression(findConditionExpression, obj), CultureInfo.InvariantCulture))
                {
                    // A matching object is added. Unless continueAfterFinding is true, its
                    // children are skipped, while objects that do not match are still descended
                    // into.
                    resultList.Add(obj);
                    if (!continueAfterFinding)
                    {
                        return;
                    }
                }

                if (depth < maxDepth)
                {
                    Functions.ConvertToArray(EvaluateChildExpression(expression, obj), allowNonCollection: true).Each(item =>
                    {
                        doRecursion(item, depth + 1);
                    });
                }
            };

            doRecursion(root, 1);

            // When nothing is found, the result is EmptyResult rather than an empty array.
            return resultList.Any() ? (object)resultList.ToArray() : EmptyResult.Instance;
        }


        // Like Recurse, but the objects found on each level are stored under their parent objects (HierarchicalArray)
        // so that they form a hierarchy tree.
        // Note: Since there are arrays inside the 'tree' instead of just the leafs, one has to be carefull when doing operations such as checking whether something exists or using a filter to check whether and item matches.
        private object RecurseWithHierarchy(object root, IList<Expression> parameters)
        {
            var expression = parameters[0];
            var stopConditionExpression = parameters.Count > 1 ? parameters[1] : null;
            var maxDepth = (int)(parameters.Count > 2 ? Convert.ToInt32(EvaluateChildExpression(parameters[2])) : 1000);

            Func<object, int, object> doRecursion = null;
            // Returns null when obj is stopped, otherwise obj's children arranged as a subtree. At
            // maxDepth the children are returned as evaluated, without checking the stop condition
            // on them.
            doRecursion = (obj, depth) =>
            {
                if (EvaluateStopConditionExpression(stopConditionExpression, obj))
                {
                    return null;
                }

                var items = Functions.ConvertToArray(EvaluateChildExpression(expression, obj), allowNonCollection: true);

                if (depth >= maxDepth)
                {
                    return items;
                }

                // For each child: a stopped child is dropped, a child with no children of its own
                // stays a plain leaf, and any other child becomes a HierarchicalArray with the
                // child as Root and its subtree as values. For example, root A with children B
                // (child C) and D (none) gives A over [B over [C], D].
                return items.SelectMany(item =>
                {
                    var res = (object[])doRecursion(item, depth + 1);

                    if (res != null)
                    {
                        if (!res.Any())
                        {
                            return new[] { item };
                        }

                        return new[] { new HierarchicalArray(item, Functions.ConvertToArray(res, allowNonCollection: true)) };
                    }

                    return Enumerable.Empty<object>();
                }).ToArray();
            };

            // A stopped root yields EmptyResult; otherwise the root wraps the top-level children.
            var resultList = doRecursion(root, 1);

            if (resultList == null)
            {
                return EmptyResult.Instance;
            }

            return new HierarchicalArray(root, Functions.ConvertToArray(resultList, allowNonCollection: true));
        }

        public virtual bool EvaluateFunction(string name, FunctionArgs args, out object result)
        {
            // Lookup order is: registered function, the "_" name for Root, a variable holding an
            // expression or function definition, external handlers in registration order, the
            // visible parent, and finally the parent chain. The first step that handles the call
            // wins.
            result = null;

            var func = GetFunction(name);
            if (func != null)
            {
                result = func.Evaluate(this, args);
                // A function can decline the call by setting WasNotHandled. The flag is cleared so
                // that later steps start from a handled state.
                if (!args.WasNotHandled)
                {
                    return true;
                }
                else
                {
                    args.WasNotHandled = false;
                }
            }

            if (name.Equals("_"))
            {
                // "_" stands for the context Root, which is treated as a function only when Root
                // holds an Expression or FunctionDefinition.
                result = Root;
                if (TestAndEvaluateVariableExpression(this, name, ref result, args))
                {
                    return true;
                }
            }

            // A variable holding a plain value makes TestAndEvaluateVariableExpression return
            // false with a null result, so the search continues past it.
            if (GetVariable(name, out result) && TestAndEvaluateVariableExpression(this, name, ref result, args))
            {
                return true;
            }

            // Call external function handlers if currently built in handling was not martched
            foreach (var handler in _externalFunctionEvaluators)
            {
                if (handler(this, name, args, out result))
                {
                    return true;
                }
            }

            // The visible parent receives a full EvaluateFunction call. The _parentContext only
            // receives the FromChildContext call, which in this base class skips the parent's own
            // local lookup.
            if (VisibleParentContext?.EvaluateFunction(name, args, out result) == true)
            {
                return true;
            }

            return _parentContext?.EvaluateFunctionFromChildContext(this, name, args, out result) == true;
        }

        /// <summary>
        /// Does nothing here; derived contexts can override it to check the requested access.
        /// </summary>
        protected virtual void CheckUserPermissions(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null)
        {
        }

        public virtual bool EvaluateFunctionFromChildContext(BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            // Passes the original childContext upward unchanged, so an overriding ancestor can see
            // which context started the lookup. At the top of the chain the result is null and the
            // return value is false.
            result = null;
            return _parentContext?.EvaluateFunctionFromChildContext(childContext, name, args, out result) == true;
        }

        private object GroupBy(FunctionArgs args)
        {
            // The first parameter is the array to group, and each further parameter is an
            // expression evaluated per element. One grouping expression gives a flat grouping;
            // several give a nested one.
            if (args.Parameters.Length < 2)
            {
                throw new CalculationException("GroupBy() takes at least 2 arguments");
            }

            //First parameter must be an array of objects and there must be least one property
            //(actually if it were empty and we wanted to group everything into single group then use empty string as a property)
            var array = Functions.GetContextArray(EvaluateChildExpression(args.Parameters[0]));
            if (array == null)
            {
                throw new CalculationException("GroupBy() must have array as the first parameter");
            }

            //Evaluate objects hash code to create unique keys for grouping
            var groupedByObjects = new Dictionary<string, GroupedObjects>();


            var propCount = args.Parameters.Length - 1;

            //If there are multiple grouping properties create a hierarchical result
            if (propCount > 1)
            {
                // A reused buffer holds one element's grouping values. It is copied with ToArray
                // when a new group is created, because the next element overwrites it.
                var groupingPropValues = new object[propCount];

                var rootGroupedObjects = new GroupedObjectHierarchyLevel();
                foreach (var obj in array)
                {
                    var key = "";
                    for (var i = 1; i <= propCount; ++i)
                    {
                        var val = EvaluateChildExpression(args.Parameters[i], obj);
                        groupingPropValues[i - 1] = val;

                        // The key joins the values' hash codes with underscores, so hash codes 12
                        // and 5 give "12_5". Null values are replaced by _nullValue so they share
                        // a key.
                        key += (string.IsNullOrEmpty(key) ? "" : "_") + ((val ?? _nullValue).GetHashCode()); //There could also be pick or product used
                    }

                    GroupedObjects groupedObject;
                    if (!groupedByObjects.TryGetValue(key, out groupedObject))
                    {
                        // Each new key also gets a path in the level tree, one level per grouping
                        // value, with the group stored at the last level. Existing keys skip this
                        // step and only collect the element.
                        groupedObject = groupedByObjects[key] = new GroupedObjects(groupingPropValues.ToArray());
                        //Construct the group hierarchy based on the tree structure
                        var currentLevel = rootGroupedObjects;
                        foreach (var groupVal in groupingPropValues)
                        {
                            var nonNullValue = groupVal ?? _nullValue;
                            GroupedObjectHierarchyLevel nextLevel;

                            if (!currentLevel.Children.TryGetValue(nonNullValue, out nextLevel))
                            {
                                nextLevel = currentLevel.Children[nonNullValue] = new GroupedObjectHierarchyLevel();
                            }

                            currentLevel = nextLevel;
                        }
                        currentLevel.Objects = groupedObject;
                    }

                    groupedObject.Values.Add(obj);
                }

                // ConvertToHierarchicalObject turns the level tree into the nested result.
                return rootGroupedObjects.ConvertToHierarchicalObject(null);
            }
            //single grouping property -> create a non hierarchical result
            else
            {
                // With a single grouping expression, the values themselves are the dictionary keys
                // (nulls mapped to _nullValue), so value equality decides the groups.
                var groupedObjects = new Dictionary<object, List<object>>();

                foreach (var obj in array)
                {
                    var groupVal = EvaluateChildExpression(args.Parameters[1], obj) ?? _nullValue;

                    List<object> objList;
                    if (!groupedObjects.TryGetValue(groupVal, out objList))
                    {
                        objList = new List<object>();
                        groupedObjects[groupVal] = objList;
                    }

                    objList.Add(obj);
                }

                return Functions.ConvertToHierarchicalObject(groupedObjects);
            }
        }

        private void ModifyVariable(FunctionArgs args, ref object result, bool createVariable)
        {
            // Shared by Let, which calls CreateVariable, and Set, which calls SetVariable with the
            // name lowercased.
            var type = createVariable ? "Let" : "Set";

            if (args.Parameters.Length < 2)
            {
                throw new CalculationException(type + "() takes at least 2 arguments");
            }

            // Parameters come in name/value pairs, and each name expression is evaluated and
            // converted to a string.
            if (args.Parameters.Length % 2 != 0)
            {
                throw new CalculationException(type + "() takes even number of arguments");
            }

            // One pair returns the assigned value. Several pairs return an array of the values in
            // order, so Let("a", 1, "b", 2) gives [1, 2].
            if (args.Parameters.Length == 2)
            {
                //Single variable creation
                var varName = EvaluateChildExpression(args.Parameters[0]).ToString();
                var value = EvaluateChildExpression(args.Parameters[1]);

                if (createVariable)
                {
                    CreateVariable(varName, value);
                }
                else
                {
                    SetVariable(varName.ToLower(), value);
                }

                result = value;
            }
            else
            {
                //Multiple variable creations - create all and store all results in an array
                var results = new List<object>();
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

                    results.Add(value);
                }

                result = results.ToArray();
            }
        }

        protected static bool TestAndEvaluateVariableExpression(BaseContext context, string name, ref object result, FunctionArgs args)
        {
            FunctionDefinition functionDefinition;

            //If variable is an expresion, then create a user defined function with it
            var expression = result as Expression;
            if (expression != null)
            {
                functionDefinition = new UserDefinedFunction(name, expression);
            }
            else
            {
                functionDefinition = result as FunctionDefinition;
            }

            if (functionDefinition != null)
            {
                result = functionDefinition.Evaluate(context, args);
                if (!args.WasNotHandled)
                {
                    return true;
                }
                else
                {
                    args.WasNotHandled = false;
                }
            }

            // Any other value, or a function that declines the call, leaves result null and
            // returns false so the caller keeps searching.
            result = null;
            return false;
        }


        public virtual bool EvaluateProperty(string name, out object result)
        {
            // Property lookup order is: variable, function (returned as a value without being
            // invoked), external property handlers, visible parent, and then the parent chain.
            if (GetVariable(name, out result))
            {
                return true;
            }

            var func = GetFunction(name);
            //Functions are mapped to variables for evaluation
            if (func != null)
            {
                result = func;
                return true;
            }


            foreach (var handler in _externalPropertyEvaluators)
            {
                if (handler(this, name, out result))
                {
                    return true;
                }
            }

            if (VisibleParentContext?.EvaluateProperty(name, out result) == true)
            {
                return true;
            }

            // Clears anything left in result by earlier failed lookups before the parent chain is
            // tried, and gives result a value when there is no parent.
            result = null;

            return _parentContext?.EvaluatePropertyFromChildContext(this, name, out result) == true;
        }

        public virtual bool EvaluatePropertyFromChildContext(BaseContext childContext, string name, out object result)
        {
            result = null;
            return _parentContext?.EvaluatePropertyFromChildContext(childContext, name, out result) == true;
        }

        /// <summary>
        /// Runs each segment in a separate thread.
        /// </summary>
        public virtual void ParallelForEach<T>(IEnumerable<T> segments, Action<T> segmentAction)
        {
            // Virtual so that derived contexts can change how segments are scheduled.
            Selvano.Utils.Functions.ParallelForEach(segments, segmentAction, -1);
        }

        /// <summary>
        /// Runs each segment in a separate thread.
        /// </summary>
        public virtual void ParallelForEach<T>(IEnumerable<T> segments, Action<T, long> segmentAction)
        {
            // This overload also hands each segment its index, which RecurseLeafValuesRec uses to
            // store results in input order.
            Selvano.Utils.Functions.ParallelForEach(segments, segmentAction, -1);
        }

        public IEnumerable<object> FilterObjects(ICollection<object> objects, string filterExpression, int parallelTaskSize)
        {
            // Splits objects into segments of parallelTaskSize and evaluates filterExpression per
            // element on parallel tasks. An empty input is returned as is.
            if (objects.Any())
            {
                var segments = objects.CreateSegments(parallelTaskSize);

                var results = new List<object>();

                //Create a shared root object from the first value of the array for the new segment contexts
                var rootObject = objects.First();
                var contextType = GetCalculationContextTypeForObject(rootObject);

                ParallelForEach(segments, (segment) =>
                {
                    //Create a context having reference to the given root node
                    var taskContext = CreateChildContextForParallelExecution(rootObject, contextType);
                    //Create an expression for the task to process
                    var exp = taskContext.CreateExpression(filterExpression);

                    var segmentResult = segment.Where(item =>
                    {
                        //Set target context to task context to calculate the filter function using given context
                        taskContext.Root = item;
                        return Convert.ToBoolean(taskContext.EvaluateExpression(exp));
                    }).ToArray();

                    // Segments append under the lock as they finish. The output keeps each
                    // segment's internal order but not necessarily the input order.
                    lock (results)
                    {
                        results.AddRange(segmentResult);
                    }
                });

                return results;
            }

            return objects;
        }

        public virtual bool GenericKMeans(FunctionArgs args, out object result, bool balanced)
        {
            // Parameters are the data, the cluster count, an optional distance, and an optional
            // settings object whose ComputeCovariance entry defaults to false.
            var obj = EvaluateChildExpression(args.Parameters[0]);
            var nClusters = Convert.ToInt32(EvaluateChildExpression(args.Parameters[1]));
            var distanceFunc = Functions.GetDistanceFunction(args.Parameters.Length > 2 ? EvaluateChildExpression(args.Parameters[2]) : null);
            var computeCovariance = args.Parameters.Length > 3 ? Selvano.Utils.Functions.GetParameterValueAsBool(Functions.ConvertToDictionary(EvaluateChildExpression(args.Parameters[3])), "ComputeCovariance", false) : false;

            // The as-cast gives null for a distance that is not IDistance<double[]>, which selects
            // the default K-Means distance. The method always reports the call as handled.
            result = ClusterKMeans(obj, nClusters, distanceFunc as IDistance<double[]>, computeCovariance, balanced);

            return true;
        }

        private object ClusterKMeans(object obj, int nClusters, IDistance<double[]> distanceFunc = null, bool computeCovariance = false, bool balanced = false)
        {
            var matrix = obj.GetAsMatrix(Convert.ToDouble);

            // Set the seed for random initialization 
            // in order to obtain reproducible results.
            Accord.Math.Random.Generator.Seed = 0;

            // Create the K-Means algorithm:
            var kmeans = distanceFunc == null ? (balanced ? (KMeans)new Accord.MachineLearning.BalancedKMeans(nClusters) : new KMeans(nClusters)) : (balanced ? (KMeans)new BalancedKMeans(nClusters, distanceFunc) : new KMeans(nClusters, distanceFunc));
            kmeans.ComputeCovariances = computeCovariance;
            kmeans.MaxIterations = 1000;

            // Run the algorithm
            var clusteringResult = kmeans.Learn(matrix);

            // The result holds the per-row cluster labels from Decide, then [Error, Iterations],
            // then, when covariances are requested, one matrix per cluster as nested object
            // arrays.
            if (computeCovariance)
            {
                return new object[] {
                clusteringResult.Decide(matrix).Cast<object>().ToArray(),
                new object[]{ kmeans.Error, kmeans.Iterations }, // Return properties
                clusteringResult.Covariances.Select(cluster =>
                    cluster.Select(row => row.Select(x => (object)x).ToArray()).ToArray()
                ).ToArray() // Covariance matrices of each cluster'
            };
            }

            return new object[] {
                clusteringResult.Decide(matrix).Cast<object>().ToArray(),
                new object[]{ kmeans.Error, kmeans.Iterations } // Return properties
            };
        }

        private object ClusterKModes(object obj, int nClusters, IDistance<int[]> distanceFunc = null)
        {
            // Follows the same flow as ClusterKMeans, but on integer rows with K-Modes and without
            // a covariance option.
            var matrix = obj.GetAsMatrix(Convert.ToInt32);

            // Set the seed for random initialization 
            // in order to obtain reproducible results.
            Accord.Math.Random.Generator.Seed = 0;

            // Create the kmodes algorithm:
            var kmodes = distanceFunc != null ? new KModes<int>(nClusters, distanceFunc) : new KModes(nClusters);

            // Run the algorithm
            var clusteringResult = kmodes.Learn(matrix);

            return new object[] {
            clusteringResult.Decide(matrix).Cast<object>().ToArray(),
            new object[] { kmodes.Error, kmodes.Iterations } // Return properties
        };
        }

        public static object Percentile(BaseContext context, object values, object origK, object defValue = null)
        {
            // origK may be one rank in [0, 1] or a collection of ranks. Each rank is checked
            // before any data is processed, because ToArray forces the check.
            var kDouble = 0D;
            double[] kArray = null;
            if (origK is IEnumerable)
            {
                kArray = Functions.ConvertToArray(origK).Select(k =>
                {
                    kDouble = Convert.ToDouble(k);
                    if (kDouble < 0 || kDouble > 1)
                    {
                        throw new CalculationException("The 2nd parameter of Percentile -function must be a number between 0 and 1 (inclusive)");
                    }

                    return kDouble;
                }).ToArray();
            }
            else
            {
                kDouble = Convert.ToDouble(origK);
                if (kDouble < 0 || kDouble > 1)
                {
                    throw new CalculationException("The 2nd parameter of Percentile -function must be a number between 0 and 1 (inclusive)");
                }
            }

            //Based on https://en.wikipedia.org/wiki/Percentile#The_linear_interpolation_between_closest_ranks_method
            Func<double, object, object> getPercentile = (k, obj) =>
            {
                // Values are sorted with the default object ordering, so they must be mutually
                // comparable. n is a 1-based fractional rank: for [10, 20, 30, 40] and k 0.5, n =
                // 3 * 0.5 + 1 = 2.5, kth = 2, d = 0.5, and the result is 20 + 0.5 * (30 - 20) =
                // 25.
                var vals = ((ICollection)obj).Cast<object>().OrderBy(val => val).ToArray();

                var N = (int)vals.Length;
                var n = (N - 1) * k + 1;

                // k 0 and k 1 return the smallest and largest element unchanged, and a single
                // element is returned for any k. Interpolated numeric results are doubles.
                if (n == 1)
                {
                    return vals[0];
                }
                else if (n == N)
                {
                    return vals[N - 1];
                }

                var kth = (int)n;
                var d = n - kth;

                var first = vals[kth - 1];
                var second = vals[kth];

                if (first == null && second == null)
                {
                    return null;
                }

                // DateTime and TimeSpan values are interpolated through ticks, and a null lower
                // neighbour counts as zero ticks.
                if (first is DateTime && second is DateTime)
                {
                    return new DateTime(((DateTime)first).Ticks + (long)(d * ((DateTime)second - (DateTime)first).Ticks));
                }
                else if (first == null && second is DateTime)
                {
                    return new DateTime((long)(d * ((DateTime)second).Ticks));
                }

                if (first is TimeSpan && second is TimeSpan)
                {
                    return new TimeSpan(((TimeSpan)first).Ticks + (long)(d * ((TimeSpan)second - (TimeSpan)first).Ticks));
                }
                else if (first == null && second is TimeSpan)
                {
                    return new TimeSpan((long)(d * ((TimeSpan)second).Ticks));
                }

                return Convert.ToDouble(first) + d * (Convert.ToDouble(second) - Convert.ToDouble(first));
            };


            // Depth 1 applies the percentile to each innermost array. An empty array or a
            // non-collection gives defValue, and several ranks give one result per rank.
            return context.ReplaceLeafValues(values, 1, (item) =>
            {
                var val = Functions.SafeGetPrimitiveObject(item);
                if (val is ICollection && ((ICollection)val).Count > 0)
                {
                    //Multiple results if multiple arguments given
                    return kArray?.Select(k => getPercentile(k, val)).ToArray() ?? getPercentile(kDouble, val);
                }

                return defValue;
            });
        }

        private void Agglomerative(FunctionArgs args, out object result)
        {
            // Parameters are the data, the cluster count, an optional distance, an optional
            // initial cluster number per row, and optional settings whose LinkageCriteria entry
            // picks the linkage.
            var obj = EvaluateChildExpression(args.Parameters[0]);
            var nClusters = Convert.ToInt32(EvaluateChildExpression(args.Parameters[1]));
            var distanceFunc = Functions.GetDistanceFunction(args.Parameters.Length > 2 ? EvaluateChildExpression(args.Parameters[2]) : null);
            int[] initialClusters = null;

            if (args.Parameters.Length > 3)
            {
                initialClusters = Functions.ConvertToArray(EvaluateChildExpression(args.Parameters[3])).Select(val => Convert.ToInt32(val)).ToArray();
            }

            var matrix = obj.GetAsMatrix(Convert.ToDouble);

            var linkageCriteria = ClusterDistance.Strategy.AverageLinkageUPGMA; //default

            if (args.Parameters.Length > 4)
            {
                var criteriaValue = Selvano.Utils.Functions.GetParameterValue(Functions.ConvertToDictionary(EvaluateChildExpression(args.Parameters[4])), "LinkageCriteria", "", true);
                // Matching is case-insensitive. An empty value, "default" or "averageupgma" keeps
                // UPGMA, and any other unknown name fails the calculation.
                switch (criteriaValue.ToLower())
                {
                    case "single":
                        linkageCriteria = ClusterDistance.Strategy.SingleLinkage;
                        break;
                    case "complete":
                        linkageCriteria = ClusterDistance.Strategy.CompleteLinkage;
                        break;
                    case "averagewpgma":
                        linkageCriteria = ClusterDistance.Strategy.AverageLinkageWPGMA;
                        break;
                    case "":
                    case "default":
                    case "averageupgma":
                        linkageCriteria = ClusterDistance.Strategy.AverageLinkageUPGMA;
                        break;
                    default:
                        throw new CalculationException("Invalid linkage criteria name: " + criteriaValue);
                }
            }

            // This is a direct cast, so a distance object of another type throws
            // InvalidCastException here, unlike the as-cast in GenericKMeans.
            result = DoAgglomerativeClustering(matrix, nClusters, (IDistance<double[], double[]>)distanceFunc, initialClusters, linkageCriteria);
        }

        private object DoAgglomerativeClustering(double[][] dataSet, int nClusters, IDistance<double[], double[]> distanceFunc, int[] initialClusters, ClusterDistance.Strategy linkageCriteria)
        {
            // Prepare and run the agglomerative hierarchial clustering.
            var cc = new Agnes(dataSet, distanceFunc);

            // Labels come back as an object[] indexed like the input rows. Each pattern's Id is
            // used as its row index and its cluster's position in GetClusters as its label, so
            // rows 0 and 2 in the first cluster and row 1 in the second give [0, 1, 0].
            var clusters = cc.ExecuteClustering(linkageCriteria, nClusters, initialClusters);

            //Add a int value for each vector based in its index

            object[] classInstance = new object[dataSet.Length]; //Classinstance[0] denotes the class of the first vector etc.
            clusters.GetClusters().Each((cluster, index) =>
            {
                cluster.GetAllPatterns().Each(pat =>
                {
                    classInstance[pat.Id] = index;
                });
            });

            return classInstance;
        }
    }
}
