/*
 * Turns a column's formula into generated data columns by walking its parsed tree and rewriting it
 * in place. ProcessExpression is the entry point: it makes a root ExpressionColumn, visits the
 * tree, then passes the resulting column definition to the onAddColumn callback. Visit(Function)
 * swaps column, aggregatefrom, getvaluefrom, getrelatedvaluefrom and aggregaterelatedvaluefrom
 * calls for Column references to new columns built by the ExpressionBuilder; Visit(Property) does
 * the same for event properties. The current ExpressionColumn is shared state that each step sets
 * and then restores, and nested builders reach it through their parent builder's current visitor.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.Utils.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
    /// <summary>
    /// Walks one column's formula tree, and through NewExpression it hands the parent node a
    /// replacement for the node just visited.
    /// </summary>
    class ExpressionVisitor : TreeModifyingRecursingVisitor
    {
        private readonly ExpressionBuilder _builder;
        /// <summary>
        /// Working copy of the column definition; the constructor clears its Expression once the
        /// formula has been parsed.
        /// </summary>
        private readonly Selvano.Utils.Calc.ColumnDefinition _column;
        private readonly Selvano.Utils.Calc.Expression _valueExpression;
        /// <summary>
        /// Callback that registers a finished ExpressionColumn and returns its runtime column,
        /// which is stored as ResultColumn.
        /// </summary>
        private readonly Func<ExpressionColumn, IRuntimeColumn> _onAddColumn;
        /// <summary>
        /// When true, ProcessExpression does not register a plain column reference directly; the
        /// root instead gets one shared definition for both builder and level data.
        /// </summary>
        private readonly bool _aggregationRequired;
        private ExpressionColumn _currentExpressionColumn;
        /// <summary>
        /// Set once a generating function at the root of the whole formula has already been passed
        /// to the callback, so ProcessExpression must not add the root column a second time.
        /// </summary>
        private bool _callbackCalledForTopLevelExpressionColumn = false;

        internal ExpressionColumn CurrentExpressionColumn
        {
            // Without a local value, falls back to the enclosing builder's visitor, so a nested
            // builder working for this formula sees the column that started it.
            get { return _currentExpressionColumn ?? _builder?.ParentBuilder?.CurrentExpressionVisitor?.CurrentExpressionColumn; }
            private set
            {
                _currentExpressionColumn = value;
            }
        }

        /// <summary>
        /// Parses the formula with an EvaluationVisitor, keeping the context's visitor around the
        /// parse, and leaves the tree ready for ProcessExpression.
        /// </summary>
        public ExpressionVisitor(ExpressionBuilder builder, BaseContext context, Selvano.Utils.Calc.ColumnDefinition col, Func<ExpressionColumn, IRuntimeColumn> onAddColumn, bool aggregationRequired)
        {
            _builder = builder;
            // Only the copy is written to below; col itself is not modified here.
            _column = col.MakeCopy();
            _onAddColumn = onAddColumn;
            _aggregationRequired = aggregationRequired;
            var currentVisitor = context.Visitor;
            try
            {
                _valueExpression = context.CreateExpression(_column.Expression, new EvaluationVisitor(context, false));
                // The formula is parsed now, as it is visited before anything evaluates it; the
                // visit rewrites the tree, so it works on a copy of the shared compiled one.
                _valueExpression.ParsedExpression ??= new ParsedExpression(Expression.Compile(_column.Expression).Root.MakeCopy());
            }
            finally
            {
                // Restored in finally so the caller's visitor is back in place even when creating
                // the expression throws.
                context.Visitor = currentVisitor;
            }
            // The formula now lives in _valueExpression, so later copies of _column made for
            // ExpressionColumns carry no formula text.
            _column.Expression = null;
        }
        /// <summary>
        /// Replaces the visited function with a Column reference to colName, and tells the builder
        /// the reference exists; lookup expressions are carried over as copies so the new node does
        /// not share them with the old one.
        /// </summary>
        private ColumnFunction CreateNewColumn(Function function, string colName)
        {
            var colFunction = new ColumnFunction(colName, function);
            NewExpression = colFunction;
            _builder.OnColumnReferenceAdded(colName);
            colFunction.LookupExpressions = function.LookupExpressions?.Select(item => (LookupExpression)item.MakeCopy()).ToList();
            return colFunction;
        }

        /// <summary>
        /// Temporary marks helper columns, as opposed to the column that stands for the whole
        /// formula.
        /// </summary>
        private void OnAddColumn(ExpressionColumn exprColumn, bool isTemporary = false)
        {
            exprColumn.IsTemporary = isTemporary;
            exprColumn.ResultColumn = _onAddColumn(exprColumn);
        }

        /// <summary>
        /// For generating functions, builds an ExpressionColumn through the builder; if it gets a
        /// source data frame, replaces the call with a reference to a new uniquely named column and
        /// registers it. Every other function is only recursed into.
        /// </summary>
        public override void Visit(Function function)
        {
            // Computed for every visited function, including those that are only recursed into.
            var columnName = _builder.GetUniqueIdentifier(_column.Name);
            // True only when this call is the top node of the whole formula, e.g. a formula that
            // is just AggregateFrom(...).
            var isRootExpression = _valueExpression.ParsedExpression?.Root == function;
            // Assigns CurrentExpressionColumn as a side effect, so the builder calls below and any
            // nested builders see the new column; the finally block puts the previous value back.
            ExpressionColumn CreateExpressionColumn() => CurrentExpressionColumn = new ExpressionColumn(_builder, _column.MakeCopy(), columnName, isRootExpression, function);
            var curExpressionColumn = CurrentExpressionColumn;
            ExpressionColumn exprColumn = null;
            try
            {
                switch (function.Identifier.Name)
                {
                    case "column":
                        // The first argument is evaluated, and its invariant-culture text becomes
                        // the referenced column name.
                        CreateNewColumn(function, Convert.ToString(_builder.EvaluateExpression(function.Expressions[0]), CultureInfo.InvariantCulture));
                        var currentExpression = NewExpression;
                        // NewExpression is cleared while the logical-expression hook runs on the
                        // new node, then set again so the parent still replaces this call with it.
                        NewExpression = null;
                        OnLogicalExpressionVisited(currentExpression);
                        NewExpression = currentExpression;
                        return;
                    // Arguments: source (a RelatedObjects call or a parent-level expression),
                    // source column, optional aggregation function, optional filter.
                    case "aggregatefrom":
                        {
                            exprColumn = CreateExpressionColumn();
                            var sourceColumn = new Expression(function.Expressions[1]);
                            var aggrFunction = function.Expressions.Length > 2 ? function.Expressions[2].ToString() : null;
                            // The filter argument is evaluated to JSON and read as a
                            // SelectionConfiguration.
                            var filter = function.Expressions.Length > 3 ? GetFilterFromExpression(function.Expressions[3].ToString()) : null;
                            // The sub-function name is matched ignoring case; any other first
                            // argument goes to the parent-level aggregation.
                            if (function.Expressions[0] is Function subFuntion && subFuntion.Identifier.Name.Equals("relatedobjects", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var descriptor = RelatedObjectsDescriptor.Parse(_builder, subFuntion);
                                _builder.GenerateAggregationFromRelatedObjects(exprColumn, _column.Name, descriptor, aggrFunction, sourceColumn.ToString(), filter);

                                var evaluatedSourceColumn = aggrFunction != null ? _builder.EvaluateExpression(aggrFunction) : null;
                                // The aggregation function argument can evaluate to a dictionary with a
                                // "Function" key, matched in any case, or to a plain value whose
                                // text is the function name.
                                var aggregationFunction = evaluatedSourceColumn is IDictionary d ? d.Keys.Cast<object>()
                                    .Where(key => string.Equals(key?.ToString(), "Function", StringComparison.OrdinalIgnoreCase))
                                    .Select(key => d[key]?.ToString())
                                    .FirstOrDefault() : evaluatedSourceColumn?.ToString();
                                // Count and CountDistinct, in any case, ask for empty counts to be
                                // normalized; e.g. an argument that evaluates to {"function":
                                // "countdistinct"} yields "countdistinct" and sets this to true.
                                exprColumn.NormalizeEmptyCount = string.Equals(aggregationFunction, "Count", StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(aggregationFunction, "CountDistinct", StringComparison.OrdinalIgnoreCase);
                            }
                            else
                            {
                                _builder.GenerateAggregationFromParentLevel(exprColumn, _column.Name, function.Expressions[0], aggrFunction, sourceColumn.ToString(), filter);
                            }
                            // Called for each generating function once its generator has run.
                            _builder.RedirectIfEmpty(exprColumn, _column.Name, true);
                        }
                        break;
                    // Arguments: child level, value column, optional filter.
                    case "getvaluefrom":
                        {
                            exprColumn = CreateExpressionColumn();
                            var valueColumn = function.Expressions[1].ToString();
                            var filter = function.Expressions.Length > 2 ? GetFilterFromExpression(function.Expressions[2].ToString()) : null;
                            _builder.GenerateGetValueFromChildLevel(exprColumn, _column.Name, function.Expressions[0], valueColumn, filter);
                            _builder.RedirectIfEmpty(exprColumn, _column.Name, true);
                        }
                        break;
                    case "getrelatedvaluefrom":
                        // Exactly three arguments are required; anything else is a syntax error
                        // before any column is created.
                        if (function.Expressions.Length != 3)
                        {
                            throw new CalculationException("Invalid number of arguments for GetRelatedValueFrom-function", Selvano.Utils.ExceptionCodes.SyntaxError, null);
                        }
                        {
                            exprColumn = CreateExpressionColumn();
                            var mainFunction = function.Expressions[0];
                            var valueColumn = function.Expressions[1].ToString();
                            object relatedObjectIdentifiers = null;
                            var extractedObjectIdentifiers = _builder.EvaluateExpression(function.Expressions[2]);
                            // Identifiers become a dictionary when the first element is a
                            // HierarchicalArray, or else an array of strings (e.g. {1, 2} gives
                            // {"1", "2"}); a non-array or empty result leaves them null.
                            if (extractedObjectIdentifiers is object[] objects && objects.Length > 0)
                            {
                                if (objects[0] is HierarchicalArray)
                                {
                                    relatedObjectIdentifiers = Selvano.Utils.Calc.Functions.ConvertToDictionary(extractedObjectIdentifiers, true);
                                }
                                else
                                {
                                    relatedObjectIdentifiers = objects.Select(Convert.ToString).ToArray();
                                }
                            }
                            _builder.GenerateGetRelatedValueFromChildLevel(exprColumn, _column.Name, mainFunction, relatedObjectIdentifiers, valueColumn);
                            _builder.RedirectIfEmpty(exprColumn, _column.Name, true);
                        }
                        break;
                    case "aggregaterelatedvaluefrom":
                        // Exactly four arguments: value expression, aggregate function, value
                        // column, related object identifiers.
                        if (function.Expressions.Length != 4)
                        {
                            throw new CalculationException("Invalid number of arguments for AggregateRelatedValueFrom-function", Selvano.Utils.ExceptionCodes.SyntaxError, null);
                        }
                        {
                            exprColumn = CreateExpressionColumn();
                            var valueExpression = function.Expressions[0];
                            var aggregateFunction = new Expression(function.Expressions[1]).ToString();
                            var valueColumn = function.Expressions[2].ToString();
                            object relatedObjectIdentifiers = null;
                            var extractedObjectIdentifiers = _builder.EvaluateExpression(function.Expressions[3]);
                            if (extractedObjectIdentifiers is object[] objects && objects.Length > 0)
                            {
                                if (objects[0] is HierarchicalArray)
                                {
                                    relatedObjectIdentifiers = Selvano.Utils.Calc.Functions.ConvertToDictionary(extractedObjectIdentifiers, true);
                                }
                                else
                                {
                                    relatedObjectIdentifiers = objects.Select(Convert.ToString).ToArray();
                                }
                            }
                            _builder.GenerateAggregateRelatedValueFromParentLevel(exprColumn, _column.Name, valueExpression, relatedObjectIdentifiers, valueColumn, aggregateFunction);
                            _builder.RedirectIfEmpty(exprColumn, _column.Name, true);
                        }
                        break;
                    default:
                        // Each argument and the function definition are replaced by whatever their
                        // visit produced, so nested generating functions are rewritten first.
                        function.Expressions = function.Expressions?.Select(AcceptAndModify).ToArray();
                        function.FunctionDefinition = AcceptAndModify(function.FunctionDefinition);
                        OnLogicalExpressionVisited(function);
                        return;
                }
            }
            finally
            {
                // Restored on every path, including the early returns and exceptions above.
                CurrentExpressionColumn = curExpressionColumn;
            }

            // A generating function whose builder produced no source data frame is left in the
            // tree unchanged.
            if (exprColumn?.SourceDataFrame == null)
            {
                OnLogicalExpressionVisited(function);
                return;
            }


            // The call is replaced by a reference to the unique column name from the start of this
            // method.
            var subFunction = CreateNewColumn(function, columnName);
            exprColumn.IsExpressionGeneratingFunction = true;
            exprColumn.LogicalExpression = NewExpression;
            var origColumnDef = exprColumn.OriginalColumnDefinition;
            // An empty generated builder takes its source column from the ExpressionColumn's own
            // name when set, else from the new reference, and the level data column is renamed to
            // match.
            if (exprColumn.GeneratedEmptyBuilder == true)
            {
                var builderColDef = origColumnDef.MakeCopy();
                builderColDef.SourceColumn = exprColumn.ColumnName ?? subFunction.ColumnName;
                var levelDataColDef = origColumnDef.MakeCopy();

                // Fix expected column name for level data source column when it is defined and not from other source column
                if (!string.IsNullOrEmpty(builderColDef.SourceColumn))
                {
                    levelDataColDef.Name = builderColDef.SourceColumn;
                }
                exprColumn.BuilderColumnDefinition = builderColDef;
                exprColumn.LevelDataSourceColumnDefinition = levelDataColDef;
                // Temporary unless it stands for the whole formula, in which case the flag below
                // stops ProcessExpression adding the root again.
                OnAddColumn(exprColumn, !exprColumn.IsRootExpressionOfTheWholeExpression);
                _callbackCalledForTopLevelExpressionColumn |= exprColumn.IsRootExpressionOfTheWholeExpression;
            }
            else
            {
                // Otherwise the builder column is named after the unique identifier and is always
                // temporary.
                exprColumn.BuilderColumnDefinition = origColumnDef.MakeCopy(columnName);
                exprColumn.LevelDataSourceColumnDefinition = origColumnDef.MakeCopy();
                OnAddColumn(exprColumn, true);
            }
            // Same pattern as for column: the hook runs with NewExpression cleared, then the
            // replacement is put back.
            var expr = NewExpression;
            NewExpression = null;
            OnLogicalExpressionVisited(expr ?? function);
            NewExpression = expr;
        }

        /// <summary>
        /// Event properties become Column references to the event column for their role, with
        /// From/To prefixes; other properties are left as they are.
        /// </summary>
        public override void Visit(Property property)
        {
            switch (property.Name)
            {
                case "caseid":
                    visit(ColumnRole.CaseId, "");
                    return;
                case "eventtype":
                    visit(ColumnRole.EventType, "");
                    return;
                case "fromeventtype":
                    visit(ColumnRole.EventType, "From");
                    return;
                case "toeventtype":
                    visit(ColumnRole.EventType, "To");
                    return;
                case "timestamp":
                    visit(ColumnRole.Timestamp, "");
                    return;
                case "fromtimestamp":
                    visit(ColumnRole.Timestamp, "From");
                    return;
                case "totimestamp":
                    visit(ColumnRole.Timestamp, "To");
                    return;
                default:
                    OnLogicalExpressionVisited(property);
                    return;
            }

            // E.g. fromtimestamp gives "From" plus the timestamp column's name.
            void visit(ColumnRole columnRole, string prefix = "")
            {
                var colFunction = new ColumnFunction(prefix + _builder.EventColumnsByColumnRoles[columnRole], property);
                // Here the hook runs before NewExpression is set, unlike the function cases.
                OnLogicalExpressionVisited(colFunction);
                NewExpression = colFunction;
            }
        }

        /// <summary>
        /// Entry point: visits the whole formula and registers the root ExpressionColumn unless a
        /// generating function already did so.
        /// </summary>
        public void ProcessExpression()
        {
            // Makes this visitor reachable from nested builders through the
            // CurrentExpressionColumn fallback.
            _builder.CurrentExpressionVisitor = this;
            var curExprColumn = CurrentExpressionColumn;
            try
            {
                var uniqueColName = _builder.GetUniqueIdentifier(_column.Name);
                var rootExprColumn = CurrentExpressionColumn = new ExpressionColumn(_builder, _column.MakeCopy(), uniqueColName, true, _valueExpression.ParsedExpression.Root);
                var currentVisitor = _builder.CurrentExpressionVisitor;
                try
                {
                    _valueExpression.ParsedExpression?.Root.Accept(this);
                    // Uses the rewritten root if the visit replaced it, else the original tree.
                    var rootExpr = NewExpression ?? _valueExpression.ParsedExpression?.Root;
                    if (_callbackCalledForTopLevelExpressionColumn)
                    {
                        return;
                    }

                    var origColumnDef = rootExprColumn.OriginalColumnDefinition.MakeCopy();
                    // A bare column reference with no lookups maps straight to that source column
                    // without re-parsing.
                    if (rootExpr is ColumnFunction colFunction && !colFunction.HasLookupExpressions)
                    {
                        rootExprColumn.LogicalExpression = rootExpr;
                        origColumnDef.SourceColumn = colFunction.ColumnName;
                        origColumnDef.ExternalExpression = rootExpr?.ToString();
                        if (!_aggregationRequired)
                        {
                            if (!_builder.IsRootBuilder && colFunction.ColumnName.Equals("variation", StringComparison.InvariantCultureIgnoreCase)
                                && _builder.CurrentAggregationLevel != AggregationLevel.Variations)
                            {
                                // Variations can be overridden for sub levels at runtime. Force a mapping to Cases by SubCaseId
                                // so that the Variation column does not interfere potential overridden Variations
                                var dummyDataFrame = _builder.AddLevelColumnToLevelDataSource(AggregationLevel.Cases, ExtraColumn.Variation, false);
                                var joins = new JoinColumnConfigurations(new Dictionary<string, ColumnMappingConfiguration>
                                {
                                    { "Variation", new ColumnMappingConfiguration("Variation", true) }
                                });
                                // The root is joined to a Cases-level Variation column through a
                                // generated empty builder.
                                rootExprColumn.BuilderColumnDefinition = origColumnDef;
                                rootExprColumn.LevelDataSourceColumnDefinition = origColumnDef;
                                rootExprColumn.SourceDataFrame = new SourceDataFrame(dummyDataFrame);
                                rootExprColumn.JoinColumns = joins;
                                rootExprColumn.GeneratedEmptyBuilder = true;
                            }
                            else
                            {
                                // NOTE: fix level data source column name for potential aliased columns before simple column definition was parsed
                                var levelDataSourceColDef = origColumnDef.MakeCopy();
                                if (!string.IsNullOrEmpty(levelDataSourceColDef.SourceColumn))
                                {
                                    levelDataSourceColDef.Name = levelDataSourceColDef.SourceColumn;
                                }
                                rootExprColumn.BuilderColumnDefinition = origColumnDef;
                                rootExprColumn.LevelDataSourceColumnDefinition = levelDataSourceColDef;
                            }
                            // No aggregation is needed, so the plain column is registered here and
                            // the shared path below is skipped.
                            OnAddColumn(rootExprColumn);
                            return;
                        }
                    }
                    else
                    {
                        // Anything else is re-parsed by the builder from the invariant-culture
                        // text of the rewritten tree, which now names the generated columns.
                        _builder.ParseExpression(Convert.ToString(rootExpr, CultureInfo.InvariantCulture), true);
                        origColumnDef.ExternalExpression = rootExpr?.ToString();
                    }
                    // Both definitions get the same object here, unlike the aliased case above.
                    rootExprColumn.BuilderColumnDefinition = rootExprColumn.LevelDataSourceColumnDefinition = origColumnDef;
                    OnAddColumn(rootExprColumn);
                }
                finally
                {
                    // Put back whether or not the visit throws.
                    _builder.CurrentExpressionVisitor = currentVisitor;
                }
            }
            finally
            {
                CurrentExpressionColumn = curExprColumn;
            }
        }

        /// <summary>
        /// Wraps the text in ToJson(...), evaluates it, and deserializes the JSON; the cast throws
        /// if the evaluation does not return a string.
        /// </summary>
        private SelectionConfiguration GetFilterFromExpression(string expression)
        {
            return JsonConvert.DeserializeObject<SelectionConfiguration>((string)_builder.EvaluateExpression("ToJson(" + expression + ")"));
        }

        /// <summary>
        /// A Column call made in code with one argument holding the column name, carrying the
        /// source position of the node it replaces.
        /// </summary>
        internal class ColumnFunction : Function
        {
            /// <summary>
            /// The getter returns an empty string when the argument is not a ValueExpression or its
            /// value is null.
            /// </summary>
            public string ColumnName { get => Convert.ToString((Expressions[0] as ValueExpression)?.Value, CultureInfo.InvariantCulture); set => Expressions[0] = new ValueExpression(null, value); }

            /// <summary>
            /// Set only by the Property constructor, so event-property references are marked to map
            /// to source columns.
            /// </summary>
            public bool ForceMappingToSourceColumns = false;

            /// <summary>
            /// The one-slot argument array is filled by the ColumnName setter.
            /// </summary>
            public ColumnFunction(string columnName, Function originalFunction) : base((Antlr4.Runtime.ParserRuleContext)null, new Identifier((Antlr4.Runtime.ParserRuleContext)null, "Column"), new LogicalExpression[1])
            {
                (SourceLine, SourceColumn) = (originalFunction.SourceLine, originalFunction.SourceColumn);
                ColumnName = columnName;
            }
            public ColumnFunction(string columnName, Property property) : base((Antlr4.Runtime.ParserRuleContext)null, new Identifier((Antlr4.Runtime.ParserRuleContext)null, "Column"), new LogicalExpression[1])
            {
                (SourceLine, SourceColumn) = (property.SourceLine, property.SourceColumn);
                ColumnName = columnName;
                ForceMappingToSourceColumns = true;
            }
        }
    }
}
