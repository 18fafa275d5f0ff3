/*
 * Generates the text of a calculation-language script that builds a data frame from an analysis
 * configuration (root, dimensions, values, criteria, ordering and row limits) over a model or an
 * event log. The constructor resolves the root to a level data frame (events, cases, flow
 * occurrences, flows, variations or event types), each derived from a lower level through a
 * template with placeholder tags. Expression-based columns become child builders whose output is
 * joined back through generated key columns. Level frames are cached in a map on the scope
 * builder, with the root builder's map as a fallback, so builders in one tree share the same let
 * variables. ToExpressionString then emits the let bindings, nested child blocks and the select or
 * group-and-aggregate chain, and FixColumnNamesIfNeeded restores expected label casing on a result
 * table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
  /// <summary>
  /// One instance describes one data frame expression in a tree. The root builder writes the outer
  /// let bindings, and each child created for aggregatefrom, getvaluefrom, event durations or a
  /// nested expression configuration is written as a nested block assigned to the child's _id
  /// variable.
  /// </summary>
  public class ExpressionBuilder
  {
    private const string ModelVariableName = "_model";
    private const string EventLogVariableName = "_eventLog";
    /// <summary>
    /// These tags are placeholders inside level frame templates. AggregationLevelDataFrame.ToString
    /// replaces them with the parent frame variable, the filter, the level joins, the extra
    /// expression columns, and the aggregate mapping and configuration lists.
    /// </summary>
    private const string TagColumnMappings = "{##COLUMN_MAPPINGS##}";
    private const string TagColumnConfigurations = "{##COLUMN_CONFIGURATIONS##}";
    private const string TagExtraColumns = "{##EXTRA_COLUMNS##}";
    private const string TagVariableName = "{##VARIABLE##}";
    private const string TagFilters = "{##FILTERS##}";
    private const string TagJoins = "{##JOINS##}";

    /// <summary>
    /// Pass parentBuilder as null for a root builder. Children pass their creator, so they inherit
    /// its root builder and can share its cached level data frames.
    /// </summary>
    public ExpressionBuilder(BaseContext rootContext, AnalysisConfiguration configuration, ExpressionBuilder parentBuilder = null)
    {
      // Only model and event log contexts are accepted here; any other BaseContext makes the cast
      // throw InvalidCastException.
      if (rootContext is ModelCalculationContext modelContext)
        _context = modelContext;
      else
        _context = (EventLogCalculationContext) rootContext;
      _parentBuilder = parentBuilder;
      // A builder with no parent is its own root, and each child points at the same root as its
      // parent.
      _rootBuilder = _parentBuilder?._rootBuilder ?? this;
      // When the configured Root parses to a property with a plain dot child, such as
      // Events.IncludeOnlyValues("CaseId", ["A"]), the child text becomes ctxRootName and is later
      // used as a filter on the level frame. A null-conditional chain or any other chain type
      // gives null.
      var rootExpr = rootContext.CreateExpression(configuration.Root).ParsedExpression?.Root as Property;
      string ctxRootName = 
       rootExpr?.ChildInContext != null &&
       rootExpr.ChildInContextChainType == ContextChainType.DotNotation &&
       !rootExpr.ChildInContextNullConditional
       ? rootExpr.ChildInContext.ToString()
       : null;

      // A builder with a root filter is its own scope builder, so the level frames it prepares,
      // including its filtered frame, go into its own map and are emitted inside its own block.
      // Otherwise it uses the parent's scope, then the root builder.
      _dataSourceScopeBuilder = !string.IsNullOrEmpty(ctxRootName)
        ? this
        : _parentBuilder?._dataSourceScopeBuilder
        ?? _rootBuilder
        ?? this;
      // The unique name is used both as the let variable for this builder's block and as its key
      // in the parent's _childBuilders.
      _id = Functions.GetVariableName("dfSelect");
      AggregationLevel? initialFromRootLevel = null;
      // FromRootLevel is parsed case-sensitively; a name that does not match leaves
      // initialFromRootLevel null, so the root frame is looked up by level alone.
      if (!string.IsNullOrWhiteSpace(configuration.FromRootLevel) && 
        Enum.TryParse(configuration.FromRootLevel, out AggregationLevel from))
      {
        initialFromRootLevel = from;
      }
      AggregationLevelDataFrame rootLevelDataSource = null;
      // The root name is matched case-insensitively. Any root that is not a known level, or that
      // names Custom, is kept as raw text in _customRoot and written verbatim as the start of the
      // chain.
      if (Enum.TryParse(rootExpr?.Name, true, out AggregationLevel fromRoot) && fromRoot != AggregationLevel.Custom)
      {
        // The root level frame is taken from the cache or built here. This builder is also
        // registered as one of its users, so ToExpressionString emits it.
        rootLevelDataSource = PrepareDataFrameForModel(fromRoot, initialFromRootLevel, includeRootScope: true);
        if (rootLevelDataSource != null)
        {
          if (!string.IsNullOrEmpty(ctxRootName))
          {
            // The shared frame is wrapped in a filtered frame whose variable name ends in
            // Filtered. It is stored under that variable name in this builder's scope, so the
            // unfiltered frame stays unchanged for other builders.
            rootLevelDataSource = new AggregationLevelDataFrame(this, rootLevelDataSource, ctxRootName);
            rootLevelDataSource.Users.Add(this);
            SetLevelDataSource(rootLevelDataSource);
          }
          _rootDataFrame = rootLevelDataSource;
        }
      }
      else
      {
        _customRoot = configuration.Root;
      }

      // The criteria must be set before the dimensions are processed, because AddDimension checks
      // HasOwnScope and that property counts row criteria.
      _finalizationRowFiltering = configuration.Criteria;
      AggregationLevelDataFrame aggregateDataFrame = null;
      foreach (var dimension in configuration.Dimensions.OrEmptyIfNull())
      {
        // A dimension with an Expression or an ExpressionConfiguration becomes a join against a
        // child builder's output. A plain source column goes through AddDimension, which may
        // replace the root with a coarser level frame prepared by the parent.
        if (ProcessField(rootContext, dimension, out var addDimension, out var joinColumns, out var generatedEmptyBuilder))
        {
          _dimensions.AddFromColumnOfVariable(dimension, addDimension, joinColumns);
          continue;
        }
        aggregateDataFrame = AddDimension(dimension, CurrentAggregationLevel);
        // When the parent returns a level frame, it becomes this builder's root, so later
        // dimensions see the new CurrentAggregationLevel. For example, a child rooted at Events
        // with a CaseId dimension switches to the parent's Cases-from-Events frame.
        _rootDataFrame = aggregateDataFrame ?? _rootDataFrame;
      }
      // Counts the value columns pushed into a level frame owned by another builder. If that
      // covers every value, this builder has nothing of its own left to output.
      var columnsAddedConvertedToColumnGeneration = 0;
      AggregationLevelDataFrame anAggregateDataFrame = null;
      foreach (var valueColumn in configuration.Values.OrEmptyIfNull())
      {
        ValueColumn columnToAdd;
        if (ProcessField(rootContext, valueColumn, out var variableName, out var joinColumns, out var generatedEmptyBuilder))
        {
          // generatedEmptyBuilder decides whether the column joins a renamed child output directly
          // or first selects its keys from a redirected level frame.
          columnToAdd = new ValueColumn(valueColumn, variableName, joinColumns, generatedEmptyBuilder);
        }
        else
        {
          columnToAdd = new ValueColumn(valueColumn);
        }
        _valueColumns.Add(columnToAdd);
        // With a dimension frame, the value is aggregated inside that frame's template. Without
        // one, but with a level root, it is computed after grouping on the root frame and marked
        // as generated elsewhere, so this builder does not emit it a second time.
        if (aggregateDataFrame != null)
        {
          aggregateDataFrame.AddAggregatedColumn(valueColumn);
          if (aggregateDataFrame.Builder != this)
          {
            anAggregateDataFrame = aggregateDataFrame;
            columnsAddedConvertedToColumnGeneration++;
          }
        }
        else if (rootLevelDataSource != null)
        {
          rootLevelDataSource.AddValueColumnAfterGrouping(valueColumn);
          columnToAdd.Configuration.ExternalExpressionGeneratedElsewhere = true;
        }
      }
      // If every value moved into another builder's frame, this non-root builder becomes empty.
      // IsEmpty then returns true, ToExpressionString yields "null", and callers reference the
      // aggregated frame's variable instead. For example, one value moved out of one gives a
      // redirect.
      if (!IsRootBuilder && configuration.Values.Count == columnsAddedConvertedToColumnGeneration)
      {
        // Replace this (empty) dataframe with a reference to the aggregated dataframe instead: 
        rootLevelDataSource?.Users.Remove(this);
        _redirectedDataFrame = anAggregateDataFrame;      
      }
      else
      {
        // Add ordering:
        foreach (var order in configuration.Ordering.OrEmptyIfNull())
        {
          // Only ASC maps to true; any other direction is written as descending in OrderByColumns.
          _orderByColumns.Add(new Tuple<string, bool>(order.Name, order.Direction == SortDirection.ASC));
        }
      }
      _finalizationRowFiltering = configuration.Criteria;
      // When set, the row limit is written as Head after filtering and ordering.
      _maximumRowCount = configuration.MaximumRowCount;
    }

    /// <summary>
    /// Returns false when the column has neither an Expression nor an ExpressionConfiguration, so
    /// the caller treats it as a plain column. Otherwise variable names the child builder or the
    /// redirect frame, and joinColumns maps this level's key columns to the unique names in that
    /// output. generatedEmptyBuilder stays null for expression configurations.
    /// </summary>
    private bool ProcessField(BaseContext rootContext, ColumnDefinition col, out string variable, out Dictionary<string, string> joinColumns, out bool? generatedEmptyBuilder)
    {
      variable = null;
      joinColumns = null;
      generatedEmptyBuilder = null;

      if (!string.IsNullOrWhiteSpace(col.Expression))
      {
        var expression = rootContext.CreateExpression(col.Expression);
        variable = GenerateExpression(expression.ParsedExpression?.Root, col, out joinColumns, out var generatedEmpty);
        generatedEmptyBuilder = generatedEmpty;
      }
      else if (col.ExpressionConfiguration != null)
      {
        variable = JoinWithExpressionConfiguration(col, out joinColumns);
      }
      else
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Builds a standalone root builder that reads every column of the events or cases level,
    /// optionally restricted or sampled. Any other level throws.
    /// </summary>
    public ExpressionBuilder(BaseContext rootContext, int? eventLogSampleSize, AggregationLevel aggregationLevel, ICollection<string> caseNamesToInclude)
    {
      _context = rootContext;
      _parentBuilder = null;
      _dataSourceScopeBuilder = _rootBuilder = this;
      _id = Functions.GetVariableName("dfEventLog");
      // Select-all makes AppendValueColumns write nothing, and it also prevents CombineIfPossible
      // from merging this builder.
      _selectAllColumns = true;
      switch (aggregationLevel)
      {
        case AggregationLevel.Events:
          _rootDataFrame = PrepareDataFrameForModel(AggregationLevel.Events);
          if (eventLogSampleSize.HasValue && caseNamesToInclude != null)
          {
            // The case filter is applied only when both a sample size and a case list are given.
            // For cases A and B the filter is .IncludeOnlyValues("CaseId", ["A","B"]), with each
            // name escaped.
            _rootDataFrame.FilterExpression = $".IncludeOnlyValues(\"CaseId\", [{string.Join(",", caseNamesToInclude.Select(item => $"\"{EncodeLabel(item)}\""))}])";
          }
          break;
        case AggregationLevel.Cases:
          // At case level the sample is applied at the end of the chain through TakeSample instead
          // of a case filter.
          _sampleSize = eventLogSampleSize;
          _rootDataFrame = PrepareDataFrameForModel(AggregationLevel.Cases, returnAllCases: true);
          break;
        default:
          throw UnsupportedOperation.Make($"Unsupported aggregation level for reading all aggregation level rows: {aggregationLevel}");
      }
      // The level frame's column names are copied here for FixColumnNamesIfNeeded; other builders
      // fill this list later, in ToExpressionString.
      _columnNames = _rootDataFrame.ColumnNames.ToList();
    }

    /// <summary>
    /// Maps the source column to a level case-insensitively. For example, FromEventType and
    /// ToEventType both map to Flows, and unknown columns map to Custom. Without its own scope, the
    /// builder asks its parent for that level's frame derived from the current level, searching
    /// only the parent's scope. It returns null for a root builder, for a builder with its own
    /// scope, and for Custom.
    /// </summary>
    private AggregationLevelDataFrame AddDimension(Dimension configuration, AggregationLevel fromRootLevel)
    {
      var sourceColumn = configuration.SourceColumn;
      var newLevel = sourceColumn.ToLower() switch {
        "caseid" => AggregationLevel.Cases,
        "eventtype" => AggregationLevel.EventTypes,
        "variation" => AggregationLevel.Variations,
        "fromeventtype" => AggregationLevel.Flows,
        "toeventtype" => AggregationLevel.Flows,
        _ => AggregationLevel.Custom
      };
      // The dimension is always recorded, so its grouping key reaches GroupBy and Select even when
      // a level frame is also returned.
      _dimensions.AddFromColumn(configuration, sourceColumn);
      if (!HasOwnScope)
      {
        return _parentBuilder?.PrepareDataFrameForModel(newLevel, fromRootLevel, false, false);
      }

      return null;
    }

    private bool IsRootBuilder => _rootBuilder == this;

    /// <summary>
    /// True when the root frame carries a filter or row criteria are set. Such builders keep their
    /// aggregation local and are never merged by CombineIfPossible.
    /// </summary>
    private bool HasOwnScope => (_rootDataFrame?.IsFiltered ?? false) || !string.IsNullOrEmpty(_finalizationRowFiltering);

    /// <summary>
    /// An empty builder writes "null"; callers use _redirectedDataFrame's variable instead.
    /// </summary>
    private bool IsEmpty => _redirectedDataFrame != null;
    
    /// <summary>
    /// With a custom root there is no level frame, so the level reads as Custom.
    /// </summary>
    private AggregationLevel CurrentAggregationLevel => _rootDataFrame?.AggregationLevel ?? AggregationLevel.Custom;

    /// <summary>
    /// Falls back to the event log's model information when the context is an event log context.
    /// </summary>
    private Model Model =>
      (Model) ((_context as ModelCalculationContext)?.Root ?? EventLog?.ModelInformation);
    private EventLog EventLog => (EventLog) (_context as EventLogCalculationContext)?.Root;

    private readonly Dimensions _dimensions = new Dimensions();

    private readonly List<ValueColumn> _valueColumns = new List<ValueColumn>();
    /// <summary>
    /// Keyed by each child's _id; ToExpressionString uses the key as the child's let variable name.
    /// </summary>
    private readonly Dictionary<string, ExpressionBuilder> _childBuilders = new Dictionary<string, ExpressionBuilder>();

    public InMemoryCore Core => _context.Core;

    /// <summary>
    /// Adds the child builder.
    /// </summary>
    /// <param name="child">The child.</param>
    /// <param name="joinColumns">The join columns.</param>
    /// <returns></returns>
    private ExpressionBuilder AddChildBuilder(ExpressionBuilder child, Dictionary<string, string> joinColumns)
    {
      // A compatible existing child absorbs the new child's value columns and is returned instead
      // of the new one. Clearing the caller's join map leaves that column with no join keys, so
      // for columns renamed for join, AppendExpressionValueColumns does not join the same child
      // variable a second time.
      foreach(var existingChild in _childBuilders.Values)
      {
        if(existingChild.CombineIfPossible(child))
        {
          joinColumns.Clear();
          return existingChild;
        }
      }
      // A new child is stored under its own id and returned unchanged.
      _childBuilders[child._id] = child;
      return child;
    }

    /// <summary>
    /// Only plain builders merge: the root frame, root builder, scope builder, context and custom
    /// root must match. Neither side may have its own scope, children, dimensions, finalization,
    /// criteria, row limit, sample or select-all; each equality check is paired with an emptiness
    /// check, so both sides must be empty.
    /// </summary>
    private bool CombineIfPossible(ExpressionBuilder other)
    {
      if (_rootDataFrame == other._rootDataFrame &&
          _rootBuilder == other._rootBuilder &&
          _dataSourceScopeBuilder == other._dataSourceScopeBuilder &&
          HasOwnScope == other.HasOwnScope &&
          !HasOwnScope && 
          _context == other._context &&
          _childBuilders?.Count == other._childBuilders?.Count &&
          (_childBuilders?.Count ?? 0) == 0 &&
          _customRoot == other._customRoot &&
          _dimensions.IsEmpty == other._dimensions.IsEmpty &&
          _dimensions.IsEmpty &&
          _finalization == other._finalization &&
          string.IsNullOrEmpty(_finalization) &&
          _finalizationRowFiltering == other._finalizationRowFiltering &&
          string.IsNullOrEmpty(_finalizationRowFiltering) &&
          _maximumRowCount == other._maximumRowCount &&
          !_maximumRowCount.HasValue &&
          _sampleSize == other._sampleSize &&
          !_sampleSize.HasValue &&
          _selectAllColumns == other._selectAllColumns &&
          !_selectAllColumns)
      {
        // Columns already present as equivalent are skipped, so repeated requests for the same
        // value add it once.
        foreach (var valueColumn in other._valueColumns)
        {
          if(!_valueColumns.Any(vc => vc.IsEquivalent(valueColumn)))
            _valueColumns.Add(valueColumn);
        }
        return true;
      }

      return false;
    }

    /// <summary>
    /// Generates an aggregation that has to be computed from a lower level:
    /// </summary>
    /// <param name="targetColumnName">Name of the target column.</param>
    /// <param name="sourceColumn">The source column.</param>
    /// <param name="aggregationSourceLevel">The aggregation source level.</param>
    /// <param name="externalExpression">The external expression.</param>
    /// <param name="aggregationExpression">The aggregation expression.</param>
    /// <param name="joinColumns">The join columns.</param>
    /// <returns></returns>
    private ExpressionBuilder GenerateAggregationFromParentLevel(string targetColumnName, string sourceColumn,
      AggregationLevel aggregationSourceLevel, string externalExpression, string aggregationExpression,
      Dictionary<string, string> joinColumns)
    {
      // A builder at Variations level that aggregates from events first prepares the
      // Variations-from-Events frame. It then registers a join of the events frame's CaseId,
      // renamed to a unique name, into that frame's template.
      if (CurrentAggregationLevel == AggregationLevel.Variations &&
          aggregationSourceLevel == AggregationLevel.Events)
      {
        var eventsLevel = PrepareDataFrameForModel(AggregationLevel.Events);
        var levelVal = PrepareDataFrameForModel(CurrentAggregationLevel, aggregationSourceLevel);
        var ciName = EncodeLabel(Functions.GetVariableName("CaseId"));
        levelVal.AddLevelJoin(eventsLevel,
          $".Join({TagVariableName}.Select([\"CaseId\": \"{ciName}\"]), [\"CaseId\": \"{ciName}\"], \"inner\")");
      }
      // The child is rooted at the source level with FromRootLevel set to this builder's level,
      // uses the join keys as dimensions and has one aggregated value. For example, at Cases
      // aggregating from Events, the child's CaseId dimension makes this builder prepare a
      // Cases-from-Events frame, and the child redirects to it.
      var nextLevel = new AnalysisConfiguration
      {
        ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
        Root = aggregationSourceLevel.ToString(),
        FromRootLevel = CurrentAggregationLevel.ToString(),
        Dimensions = joinColumns.Select(item => new Dimension{ SourceColumn = item.Key, Name = item.Value}).ToList(),
        Values = new List<Value>
        {
          new Value
          {
            Name = targetColumnName,
            ExternalExpression = externalExpression,
            SourceColumn = sourceColumn,
            AggregationConfigurationExpression = aggregationExpression
          }
        }
      };
      // The child is created with this builder as parent, so AddDimension inside it prepares
      // frames through this builder.
      var addBuilder = new ExpressionBuilder(_context, nextLevel, this);
      // May return an existing compatible child in place of the new one; callers use the returned
      // builder's id.
      return AddChildBuilder(addBuilder, joinColumns);
    }

    /// <summary>
    /// Generates the get value from child level.
    /// </summary>
    /// <param name="targetColumnName">Name of the target column.</param>
    /// <param name="sourceColumn">The source column.</param>
    /// <param name="sourceLevel">The source level.</param>
    /// <param name="externalExpression">The external expression.</param>
    /// <param name="joinColumns">The join columns.</param>
    /// <returns></returns>
    private ExpressionBuilder GenerateGetValueFromChildLevel(string targetColumnName, string sourceColumn, AggregationLevel sourceLevel, string externalExpression, out Dictionary<string, string> joinColumns)
    {
      // By default the join keys are the source level's key columns, for example Cases gives
      // CaseId under a unique name. resultColumns are the source columns the child must output,
      // and joinColumns maps this builder's columns to those unique names.
      joinColumns = GetJoinColumnsForLevel(sourceLevel);
      var resultColumns = joinColumns;
      switch (CurrentAggregationLevel)
      {
        // At events level, variation values are matched by case only. Flow occurrence values are
        // matched by case, with EventType and TimeStamp joined to the occurrence's FromEventType
        // and FromTimeStamp.
        case AggregationLevel.Events:
          if (sourceLevel == AggregationLevel.Variations)
          {
            resultColumns = joinColumns = new Dictionary<string, string>()
            {
              ["CaseId"] = Functions.GetVariableName("CaseId")
            };
          }
          else if (sourceLevel == AggregationLevel.FlowOccurrences)
          {
            resultColumns = new Dictionary<string, string>
            {
              ["CaseId"] = Functions.GetVariableName("CaseId"),
              ["FromEventType"] = Functions.GetVariableName("FromEventType"),
              ["FromTimeStamp"] = Functions.GetVariableName("FromTimeStamp")
            };
            joinColumns = new Dictionary<string, string>
            {
              ["CaseId"] = resultColumns["CaseId"],
              ["EventType"] = resultColumns["FromEventType"],
              ["TimeStamp"] = resultColumns["FromTimeStamp"]
            };
          }
          break;
        case AggregationLevel.Cases:
          if (sourceLevel == AggregationLevel.Variations)
          {
            resultColumns = joinColumns = new Dictionary<string, string>()
            {
              ["CaseId"] = Functions.GetVariableName("CaseId")
            };
          }
          break;
      }
      // FromRootLevel is null when both levels match, so the child uses the plain level frame.
      var nextLevel = new AnalysisConfiguration
      {
        ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
        Root = sourceLevel.ToString(),
        FromRootLevel = sourceLevel == CurrentAggregationLevel ? null : CurrentAggregationLevel.ToString(),
        Values = new List<Value>
        {
          new Value
          {
            Name = targetColumnName,
            ExternalExpression = externalExpression,
            SourceColumn = sourceColumn,
          }
        }
      };
      var dataFrameAnalysisConfiguration = nextLevel;
      // Each key column is added to the child's values under its unique name, so the child's
      // output carries the join keys. For example, source Cases adds CaseId renamed to its unique
      // name beside the target column.
      resultColumns.Each(valueColumn => 
        dataFrameAnalysisConfiguration.Values.Add(new Value { Name = valueColumn.Value, SourceColumn = valueColumn.Key }));
      var analysis = new ExpressionBuilder(this._context, dataFrameAnalysisConfiguration, this);
      return AddChildBuilder(analysis, joinColumns);
    }

    /// <summary>
    /// Dispatches on the function name of the column expression's root: aggregatefrom, getvaluefrom
    /// and durationbetweeneventcolumnvalues. Any other function, or a root that is not a function,
    /// throws UnsupportedOperation. The return value is the variable to join against.
    /// </summary>
    private string GenerateExpression(LogicalExpression expr, ColumnDefinition column, out Dictionary<string, string> joinColumns, 
      out bool generatedEmptyBuilder)
    {
      bool generatedEmptyBuilderOut = false;
      Dictionary<string, string> joinColumnsOut = null;
      // For a non-empty child it returns the child's id. For an empty child it sets the flag,
      // takes the join map from the child's dimension mappings, and returns the variable of the
      // frame the child redirected to.
      string RedirectIfEmpty(ExpressionBuilder eb)
      {
        if (!eb.IsEmpty)
          return eb._id;
        generatedEmptyBuilderOut = true;
        joinColumnsOut = eb._dimensions.JoinColumns.SelectMany(jc => jc.ColumnMapping)
          .ToDictionary(jc => jc.Key, jc => jc.Value);
        return eb._redirectedDataFrame.VariableName;
      }
      // The finally block copies the locals, which the switch and RedirectIfEmpty both change,
      // into the out parameters on every exit, including the throws.
      try
      {
        if (expr is Function function)
        {
          switch (function.Identifier.Name)
          {
            case "aggregatefrom":
              joinColumnsOut = GetJoinColumnsForLevel(CurrentAggregationLevel);
              // The first argument is evaluated in a child context and must produce a level name,
              // which is parsed case-sensitively; otherwise the call throws.
              var aggregateFrom = Convert.ToString(_context.CreateChildContext()
                .EvaluateExpression(new Expression(function.Expressions[0])), CultureInfo.InvariantCulture);
              if (!Enum.TryParse(aggregateFrom, out AggregationLevel si))
                throw UnsupportedOperation.Make(
                  $"Unable to aggregate from level {aggregateFrom} to level {CurrentAggregationLevel}");
              var expr1 = new Expression(function.Expressions[1]);
              // An optional third argument replaces the column's own external expression for the
              // child.
              var external = function.Expressions.Length > 2 ? function.Expressions[2].ToString() : column.ExternalExpression;
              // The child computes this column, so this builder must not add its own expression
              // column for it.
              column.ExternalExpressionGeneratedElsewhere = true;
              return RedirectIfEmpty(GenerateAggregationFromParentLevel(column.Name, column.SourceColumn, si,
                external, expr1.ToString(),
                joinColumnsOut));
            case "getvaluefrom":
              var getValueFrom = Convert.ToString(_context.CreateChildContext()
                .EvaluateExpression(new Expression(function.Expressions[0])), CultureInfo.InvariantCulture);
              if (!Enum.TryParse(getValueFrom, out AggregationLevel sie))
                throw UnsupportedOperation.Make(
                  $"Unable to aggregate from level {getValueFrom} to level {CurrentAggregationLevel}");
              // A non-null second argument overwrites the column definition's ExternalExpression,
              // so the child and later code see the new expression.
              if (function.Expressions.Length > 1 && function.Expressions[1] != null)
                column.ExternalExpression = function.Expressions[1].ToString();
              column.ExternalExpressionGeneratedElsewhere = true;
              return RedirectIfEmpty(GenerateGetValueFromChildLevel(column.Name, column.SourceColumn, sie,
                column.ExternalExpression, out joinColumnsOut));
            case "durationbetweeneventcolumnvalues":
              joinColumnsOut = GetJoinColumnsForLevel(CurrentAggregationLevel);
              // The join map is set before the level check, so it is still copied to the out
              // parameter when the call throws.
              if(CurrentAggregationLevel != AggregationLevel.Cases)
                throw UnsupportedOperation.Make(
                  $"{function.Identifier.Name} is unsupported at {CurrentAggregationLevel} level");
              var context = _context.CreateChildContext();
              // The first argument names the event column to filter on; the second and third give
              // that column's values for the start and end events.
              var caseId = context.EvaluateExpression(new Expression(function.Expressions[0]));
              var firstEvent = context.EvaluateExpression( new Expression(function.Expressions[1]));
              var secondEvent = context.EvaluateExpression(new Expression(function.Expressions[2]));
              var caseIdLabel = EncodeLabel(Convert.ToString(caseId, CultureInfo.CurrentCulture));
              var firstEventLabel = EncodeLabel(Convert.ToString(firstEvent, CultureInfo.CurrentCulture));
              var secondEventLabel = EncodeLabel(Convert.ToString(secondEvent, CultureInfo.CurrentCulture));
              // First helper: events filtered to the first value, grouped per CaseId, taking the
              // minimum TimeStamp as Min.
              var firstEvtAgg = new ExpressionBuilder(_context, new AnalysisConfiguration
              {
                ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
                Root = $"Events.IncludeOnlyValues(\"{caseIdLabel}\", [\"{firstEventLabel}\"])",
                Dimensions = new List<Dimension>
                {
                  new Dimension
                  {
                    Name = "CaseId",
                    SourceColumn = "CaseId"
                  }
                },
                Values = new List<Value>
                {
                  new Value
                  {
                    Name = "Min",
                    SourceColumn = "TimeStamp",
                    AggregationFunction = "Min"
                  }
                },
              }, this);
              var caseCi = Functions.GetVariableName("CaseId");
              // Second helper: the same with the second value and the maximum TimeStamp as Max.
              // The case key is renamed to a unique name, so both key columns survive the join.
              var secondEvtAgg = new ExpressionBuilder(_context, new AnalysisConfiguration
              {
                ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
                Root = $"Events.IncludeOnlyValues(\"{caseIdLabel}\", [\"{secondEventLabel}\"])",
                Dimensions = new List<Dimension>
                {
                  new Dimension
                  {
                    Name = caseCi,
                    SourceColumn = "CaseId"
                  }
                },
                Values = new List<Value>
                {
                  new Value
                  {
                    Name = "Max",
                    SourceColumn = "TimeStamp",
                    AggregationFunction = "Max"
                  }
                },
              }, this);
              // Joins both helpers on case id. The inner join drops cases that lack either event.
              // The value is the seconds between Min and Max, and the case id is coalesced into
              // the caller's join column name.
              var result = new ExpressionBuilder(_context, new AnalysisConfiguration
              {
                ProcessingMethod = AnalysisConfiguration.ProcessingMethodType.DataTable,
                Root = $"{firstEvtAgg._id}.Join({secondEvtAgg._id}, [\"CaseId\": \"{EncodeLabel(caseCi)}\"], \"inner\")",
                Values = new List<Value>
                {
                  new Value
                  {
                    Name = column.Name,
                    ExternalExpression = "Seconds(DurationBetweenColumns(Column(\"Min\"), Column(\"Max\")))"
                  },
                  new Value
                  {
                    Name = joinColumnsOut["CaseId"],
                    ExternalExpression = $"Coalesce(Column(\"CaseId\"), Column(\"{EncodeLabel(caseCi)}\"))"
                  }
                }
              }, this);
              // The helpers become children of the joining builder, so their let blocks are nested
              // inside its block.
              result.AddChildBuilder(firstEvtAgg, joinColumnsOut);
              result.AddChildBuilder(secondEvtAgg, joinColumnsOut);
              return AddChildBuilder(result, joinColumnsOut)._id;
          }
          throw UnsupportedOperation.Make("Unsupported expression function name: " + function.Identifier.Name);
        }
      }
      finally
      {
        generatedEmptyBuilder = generatedEmptyBuilderOut;
        joinColumns = joinColumnsOut;
      }
      throw UnsupportedOperation.Make($"Unsupported expression: {expr}");
    }

    /// <summary>
    /// Turns a nested analysis configuration into a child builder. Each join pair [source, name]
    /// maps the source to a unique version of the name. For example, a ValueColumn Cost, a column
    /// TotalCost and a pair [CaseId, CaseId] give .Select(["Cost" : "TotalCost", "CaseId":
    /// &lt;unique&gt;]).
    /// </summary>
    private string JoinWithExpressionConfiguration(ColumnDefinition column, out Dictionary<string, string> joinColumns)
    {
      var rootConfiguration = column.ExpressionConfiguration;
      var ret = new ExpressionBuilder(_context, rootConfiguration, this);
      joinColumns = rootConfiguration.JoinColumns.ToDictionary(jc => jc[0],
        jc => Functions.GetVariableName(jc[1]));
      ret._finalization += ".Select([\"" + EncodeLabel(rootConfiguration.ValueColumn) + "\" : \"" + EncodeLabel(column.Name) + "\", " + string.Join(",", joinColumns.Select(jc => $"\"{EncodeLabel(jc.Key)}\": \"{EncodeLabel(jc.Value)}\"")) + "])";
      var variableName = AddChildBuilder(ret, joinColumns)._id;
      // When the nested root differs from this builder's root, a value column must also be
      // aggregated down to this level from the nested root's level.
      var currentRoot = _rootDataFrame?.AggregationLevel.ToString() ?? _customRoot;
      if (rootConfiguration.Root != currentRoot)
      {
        if (column is Value valueColumn)
        {
          if (!Enum.TryParse(rootConfiguration.Root, out AggregationLevel sie))
            throw UnsupportedOperation.Make(
              $"Unable to aggregate from level {rootConfiguration.Root} to level {CurrentAggregationLevel}");
          var expr1 = new Expression(valueColumn.AggregationFunction);
          expr1.Parse(null, out var _);
          // The aggregation is built as a separate child. If it redirects to a level frame, the
          // configuration child is redirected to the same frame, writes "null", and its id is
          // returned.
          var aggregateLevel = GenerateAggregationFromParentLevel(column.Name, rootConfiguration.ValueColumn, sie, null,
            "\"" + EncodeLabel(valueColumn.AggregationFunction) + "\"", joinColumns);
          if (aggregateLevel.IsEmpty)
          {
            ret._redirectedDataFrame = aggregateLevel._redirectedDataFrame;
            return ret._id;
          }
        }
      }

      return variableName;
    }

    /// <summary>
    /// Key columns for each level. Empty arrays mean that level has no join keys, so joins from
    /// Events, FlowOccurrences or Custom use an empty map.
    /// </summary>
    private static readonly Dictionary<AggregationLevel, string[]> AggregationLevelKeys = new Dictionary<AggregationLevel, string[]>
    {
      [AggregationLevel.Custom] = new string[] { },
      [AggregationLevel.Events] = new string[] { },
      [AggregationLevel.Cases] = new[] {"CaseId"},
      [AggregationLevel.Flows] = new[] {"FromEventType", "ToEventType"},
      [AggregationLevel.FlowOccurrences] = new string[] { },
      [AggregationLevel.Variations] = new[] {"Variation"},
      [AggregationLevel.EventTypes] = new[] {"EventType"}
    };

    /// <summary>
    /// For example, Flows gives FromEventType and ToEventType, each mapped to a unique variable
    /// name from Functions.GetVariableName.
    /// </summary>
    private Dictionary<string, string> GetJoinColumnsForLevel(AggregationLevel level)
    {
      string[] join = AggregationLevelKeys[level];
      return ConvertColumnNamesToUniqueNames(join);
    }

    private Dictionary<string, string> ConvertColumnNamesToUniqueNames(IEnumerable<string> columnNames)
    {
      if (columnNames == null)
        return null;
      return columnNames.ToDictionary(item => item, Functions.GetVariableName);
    }

    /// <summary>
    /// Returns the expression that loads the raw events or cases table, with the filter tag
    /// appended. It also outputs a map of default names to source columns and the function used to
    /// rename them. An event log is read with a script; a model reads a data table or an external
    /// table.
    /// </summary>
    private string ApplyModelDataFrameRoot(EventLog eventLog, Model.DataSourceParameters config,
      ModelDataTableType modelDataTableType,
      out Dictionary<string, string> columns, out string columnRenameFunction)
    {
      string expression;
      if (eventLog != null)
      {
        var columnsOut = new Dictionary<string, string>();
        if (modelDataTableType == ModelDataTableType.Events)
        {
          // The script pairs case name, event type and timestamp with each event attribute value,
          // using the model's event attributes sorted by name, and labels the columns CaseId,
          // EventType, TimeStamp and the attribute names.
          expression = @"{let attrs = """".OrderBy(_model.EventAttributes, Name);
ToDataFrame(
  _eventLog.Events.Concat(
    [Case.Name, Type.Name, TimeStamp], 
	{ let evt = _; attrs.{ let att = _; evt.Attribute(att)} }
  ), 
  Concat(
    [""CaseId"", ""EventType"", ""TimeStamp""], attrs.Name
  )
)}";
          // The map is the identity here, because the script already uses the default names.
          columnsOut["CaseId"] = "CaseId";
          columnsOut["EventType"] = "EventType";
          columnsOut["TimeStamp"] = "TimeStamp";
          // ReSharper disable once AssignNullToNotNullAttribute
          eventLog.VisibleEventAttributes.OrderBy(att => att.Name)
            .Each(att => columnsOut[att.Name] = att.Name);
        }
        else
        {
          expression = @"{let attrs = """".OrderBy(_model.CaseAttributes, Name);
ToDataFrame(
  _eventLog.Cases.Concat(
    [Name], 
    {let cas = _; attrs.{let att = _; cas.Attribute(att)}}
  ), 
  Concat(
    [""CaseId""], attrs.Name
  )
)}";
          columnsOut["CaseId"] = "CaseId";
          // ReSharper disable once AssignNullToNotNullAttribute
          eventLog.VisibleCaseAttributes.OrderBy(att => att.Name)
            .Each(att => columnsOut[att.Name] = att.Name);
        }
        columnRenameFunction = "RenameColumns";
        columns = columnsOut;
        // The filter tag lets a level frame insert its filter straight after the raw read.
        expression += TagFilters;
      }
      else
      {
        switch (config.DataSourceType)
        {
          case Model.DataSourceTypes.DataTable:
            var dataTable = ModelCalculationContext.GetDataTable(Core.DataTableManager,Model.ProjectId, config);
            // Local data tables are renamed with RenameColumns and other data tables with Select;
            // external tables always use Select.
            columnRenameFunction = dataTable.IsLocal ? "RenameColumns" : "Select";
            expression = $"_model.{(modelDataTableType == ModelDataTableType.Events ? "EventsDataTable" : "CasesDataTable")}.DataFrame";
            break;
          case Model.DataSourceTypes.ExternalDataTable:
            columnRenameFunction = "Select";
            switch (config.ExternalDataSourceType)
            {
              case Model.ExternalDataSourceTypeType.Redshift:
                // With no inline connection string but a key, the connection is looked up by
                // project id and key. Otherwise the inline string is used, or the core's default
                // when none is set. Snowflake and Spark below make the same choice.
                var redshiftArg = string.IsNullOrEmpty(config.OdbcConnectionString) && !string.IsNullOrEmpty(config.OdbcConnectionStringKey) 
                  ? $"#{{\"ProjectId\": \"{Model.ProjectId.ToString()}\", \"OdbcConnectionStringKey\": \"{EncodeLabel(config.OdbcConnectionStringKey)}\"}}"
                  : $"#{{\"OdbcConnectionString\": \"{EncodeLabel(config.OdbcConnectionString ?? Core.RedshiftConnectionString)}\"}}";
                expression =
                    $"CreateRedshiftConnection({redshiftArg}).Table(\"{EncodeLabel(config.ExternalTableName)}\")";
                break;
              case Model.ExternalDataSourceTypeType.Snowflake:
                var snowArg = string.IsNullOrEmpty(config.OdbcConnectionString) && !string.IsNullOrEmpty(config.OdbcConnectionStringKey) 
                  ? $"#{{\"ProjectId\": \"{Model.ProjectId.ToString()}\", \"OdbcConnectionStringKey\": \"{EncodeLabel(config.OdbcConnectionStringKey)}\"}}"
                  : $"#{{\"OdbcConnectionString\": \"{EncodeLabel(config.OdbcConnectionString ?? Core.SnowflakeConnectionString)}\"}}";
                expression =
                  $"CreateSnowflakeConnection({snowArg}).Table(\"{EncodeLabel(config.ExternalTableName)}\")";
                break;
              case Model.ExternalDataSourceTypeType.Spark:
                var sparkArg = string.IsNullOrEmpty(config.OdbcConnectionString) && !string.IsNullOrEmpty(config.OdbcConnectionStringKey) 
                  ? $"#{{\"ProjectId\": \"{Model.ProjectId.ToString()}\", \"OdbcConnectionStringKey\": \"{EncodeLabel(config.OdbcConnectionStringKey)}\"}}"
                  : $"#{{\"OdbcConnectionString\": \"{EncodeLabel(config.OdbcConnectionString ?? Core.SparkConnectionString)}\"}}";
                expression =
                  $"CreateSparkConnection({sparkArg}).Table(\"{EncodeLabel(config.ExternalTableName)}\")";
                break;
              default:
                throw UnsupportedOperation.Make(
                  $"Unsupported external data source: {config.ExternalDataSourceType}");
            }
            break;
          default:
            throw UnsupportedOperation.Make($"Unsupported data source type: {config.DataSourceType}");
        }
        
        // The model's column map is copied, so later changes here leave the configuration's
        // dictionary unchanged.
        columns = new Dictionary<string, string>(config.Columns);
        expression += TagFilters;
      }
      return expression;
    }

    private static string RenameColumnsToDefaults(Dictionary<string, string> returnedColumns, string[] mandatoryColumns,
      string columnRenameFunction, out Dictionary<string, string> columnsOut)
    {
      // If defined, we ensure the mandatory columns are the first columns in that order as we're applying the column renaming function:
      if (returnedColumns != null)
      {
        // Lookups are case-insensitive; a mandatory column missing from the map throws
        // KeyNotFoundException.
        returnedColumns = new Dictionary<string, string>(returnedColumns, StringComparer.InvariantCultureIgnoreCase);
        var columns = new Dictionary<string, string>();
        mandatoryColumns.Each(col =>
        {
          columns[col] = returnedColumns[col];
          returnedColumns.Remove(col);
        });
        // columnsOut receives the same dictionary, so the remaining columns added next appear in
        // it too.
        columnsOut = columns;
        returnedColumns.Each(col => columns[col.Key] = col.Value);
        // Each pair is written as source to default name. For example, mandatory CaseId with map
        // {CaseId: cid, Cost: cost} gives .RenameColumns(["cid":"CaseId","cost":"Cost"]).
        return "." + columnRenameFunction + "([" + string.Join(",", columns.Select(col => "\"" + EncodeLabel(col.Value) + "\":\"" + EncodeLabel(col.Key) + "\"")) + "])";
      }
      // With no map, no rename is appended and the column list is empty.
      columnsOut = new Dictionary<string, string>();
      return "";
    }

    /// <summary>
    /// Builds a new level frame. Its parent frame is prepared recursively from a lower level, and
    /// its template groups that parent. Events, and cases when returnAllCases is set, read the raw
    /// table instead. Custom returns null.
    /// </summary>
    private AggregationLevelDataFrame GetLevelDataSourceExpression(AggregationLevel level,
      AggregationLevel? fromRootLevel,
      bool returnAllCases, bool includeRootScope)
    {
      Dictionary<string, string> originalColumns = null;
      string[] oldJoinColumns = null;
      string columnRenameFuncBase = null;
      string returned = "";
      AggregationLevelDataFrame nextDataFrame = null;
      switch (level)
      {
        case AggregationLevel.Events:
          returned = ApplyModelDataFrameRoot(EventLog, Model.Configuration.DataSource.Events,
            ModelDataTableType.Events, out originalColumns, out columnRenameFuncBase);
          oldJoinColumns = new[] { "CaseId", "EventType", "TimeStamp" };
          break;
        case AggregationLevel.Cases:
          if (returnAllCases)
          {
            returned = ApplyModelDataFrameRoot(EventLog, Model.Configuration.DataSource.Cases,
              ModelDataTableType.Cases, out originalColumns, out columnRenameFuncBase);
            oldJoinColumns = new[] {"CaseId"};
          }
          else
          {
            // Cases derived from another level group on a compound key, so there is one row per
            // case and event type, per case and flow, or per case and variation.
            if (fromRootLevel == AggregationLevel.EventTypes)
            {
              nextDataFrame = PrepareDataFrameForModel(AggregationLevel.Events, includeRootScope: includeRootScope);
              returned =
                $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"CaseId\", \"EventType\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
            }
            else if (fromRootLevel == AggregationLevel.FlowOccurrences || fromRootLevel == AggregationLevel.Flows)
            {
              nextDataFrame = PrepareDataFrameForModel(AggregationLevel.FlowOccurrences, includeRootScope: includeRootScope);
              returned =
                $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"CaseId\", \"FromEventType\", \"ToEventType\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
            }
            else if (fromRootLevel == AggregationLevel.Variations)
            {
              nextDataFrame = PrepareDataFrameForModel(AggregationLevel.Cases, includeRootScope: includeRootScope);
              returned =
                $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"CaseId\", \"Variation\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
            }
            else
            {
              nextDataFrame = PrepareDataFrameForModel(AggregationLevel.Events, includeRootScope: includeRootScope);
              returned =
                $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy(\"CaseId\").Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
            }
            oldJoinColumns = new[] {"CaseId"};
            // When the model has a separate case table, the grouped result is inner-joined to that
            // table on CaseId, so case attributes are added.
            if (Model.Configuration.DataSource.Cases != null)
            {
              var oldReturned = returned;
              returned = ApplyModelDataFrameRoot(EventLog, Model.Configuration.DataSource.Cases,
                ModelDataTableType.Cases, 
                out var caseColumnsToBeRenamedExplicitly,
                out columnRenameFuncBase);
              var mergedColsToRename = new Dictionary<string, string>(caseColumnsToBeRenamedExplicitly);
              var ourJoinCol = Functions.GetVariableName("CaseId");
              // The case table's CaseId source is moved under a unique join name, so the rename
              // produces that name and it does not clash with the grouped CaseId.
              mergedColsToRename[ourJoinCol] = mergedColsToRename["CaseId"];
              mergedColsToRename.Remove("CaseId");
              returned += RenameColumnsToDefaults(mergedColsToRename, new[]{ourJoinCol}, columnRenameFuncBase, out _);
              returned = oldReturned + $".Join({returned}, [\"CaseId\": \"{EncodeLabel(ourJoinCol)}\"], \"inner\")";
            }
          }
          break;
        case AggregationLevel.FlowOccurrences:
          // Ranks events within each case by timestamp and outer-joins each event to the event
          // ranked one after it. For events A, B, C this gives A to B, B to C, plus C with no To
          // and A with no From; the case id is coalesced from both sides.
          nextDataFrame = PrepareDataFrameForModel(AggregationLevel.Events, includeRootScope: includeRootScope);
          var rankCol = Functions.GetVariableName("Rank");
          var prevRankCol = Functions.GetVariableName("PrevRank");
          var leftRankCol = Functions.GetVariableName("dfRank1");
          var rightRankCol = Functions.GetVariableName("dfRank2");
          var caseColumn = Functions.GetVariableName("CaseId");
          returned = $@"{{
  let {leftRankCol}={TagVariableName}{TagFilters}{TagJoins}.WithRowNumberColumn(""{rankCol}"", [""TimeStamp""], [""CaseId""]);
  let {rightRankCol}={leftRankCol}.WithExpressionColumn(""{prevRankCol}"", #sql{{ Column(""{rankCol}"") - 1}}).Select([""CaseId"": ""{EncodeLabel(caseColumn)}"", ""{prevRankCol}"", ""EventType"": ""ToEventType"", ""TimeStamp"": ""ToTimeStamp""]);
  {leftRankCol}.Join({rightRankCol}, [""CaseId"": ""{EncodeLabel(caseColumn)}"", ""{rankCol}"": ""{prevRankCol}""], ""outer"").WithExpressionColumn(""CaseIdCombined"", #sql{{Coalesce(Column(""CaseId""), Column(""{EncodeLabel(caseColumn)}""))}}).Select([""CaseIdCombined"": ""CaseId"", ""EventType"": ""FromEventType"", ""TimeStamp"": ""FromTimeStamp"", ""ToEventType"", ""ToTimeStamp""])
}}";
          break;
        case AggregationLevel.Flows:
          nextDataFrame = PrepareDataFrameForModel(AggregationLevel.FlowOccurrences, includeRootScope: includeRootScope);
          returned =
            $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"FromEventType\", \"ToEventType\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
          break;
        case AggregationLevel.EventTypes:
          // Event types derived from cases group the Cases-from-EventTypes frame; otherwise they
          // group events directly.
          var prepareDataFrameForModel = fromRootLevel == AggregationLevel.Cases ? PrepareDataFrameForModel(AggregationLevel.Cases, AggregationLevel.EventTypes, includeRootScope: includeRootScope) : PrepareDataFrameForModel(AggregationLevel.Events, includeRootScope: includeRootScope);
          nextDataFrame = prepareDataFrameForModel;
          returned =
            $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"EventType\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
          break;
        case AggregationLevel.Variations:
          // Both branches group the case frame with a Variation column added. Coming from events,
          // or from cases while this builder is not at Variations level, keeps CaseId in the key;
          // otherwise there is one row per variation.
          if (fromRootLevel == AggregationLevel.Events || (CurrentAggregationLevel != AggregationLevel.Variations && fromRootLevel == AggregationLevel.Cases))
          {
            nextDataFrame = AddLevelColumnToLevelDataSource(AggregationLevel.Cases, ExtraColumn.Variation, includeRootScope: includeRootScope);
            returned =
              $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"Variation\", \"CaseId\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
          }
          else
          {
            nextDataFrame = AddLevelColumnToLevelDataSource(AggregationLevel.Cases, ExtraColumn.Variation, includeRootScope: includeRootScope);
            returned =
              $"{TagVariableName}{TagFilters}{TagJoins}{TagExtraColumns}.GroupBy([\"Variation\"]).Aggregate([{TagColumnMappings}], [{TagColumnConfigurations}])";
          }
          break;
        case AggregationLevel.Custom:
          return null;
      }
      // A rename is appended only for raw reads, where originalColumns was set.
      returned += RenameColumnsToDefaults(originalColumns, oldJoinColumns, columnRenameFuncBase, out var columnsOut);
      return new AggregationLevelDataFrame(this, nextDataFrame, level, fromRootLevel, returned, columnsOut.Keys);
    }

    /// <summary>
    /// Reuses a cached frame when one is found, otherwise builds it. Either way the frame is stored
    /// under its keys and this builder is added to its users, which ToExpressionString requires
    /// before it emits the frame.
    /// </summary>
    private AggregationLevelDataFrame PrepareDataFrameForModel(AggregationLevel level, 
      AggregationLevel? fromRootLevel = null, 
      bool returnAllCases = false,
      bool includeRootScope = true)
    {
      var dataFrame = GetLevelDataSource(level, fromRootLevel, includeRootScope);
      if (dataFrame == null)
      {
        dataFrame = GetLevelDataSourceExpression(level, fromRootLevel, returnAllCases, includeRootScope); 
        if (dataFrame == null)
          return null;
      }
      SetLevelDataSource(dataFrame, level, fromRootLevel);
      dataFrame.Users.Add(this);
      return dataFrame;
    }

    /// <summary>
    /// For example, Cases with no source gives "Cases", and Cases from Events gives "Cases from
    /// Events".
    /// </summary>
    private string GetLevelDataSourceKey(AggregationLevel level, AggregationLevel? fromRootLevel = null)
    {
      if (!fromRootLevel.HasValue)
        return level.ToString();
      return $"{level} from {fromRootLevel}";
    }

    /// <summary>
    /// The frame is stored under its specific key when it has a source level. It is stored under
    /// the plain level key only if the root builder's map lacks that key, while the write itself
    /// goes to the scope builder's map.
    /// </summary>
    private void SetLevelDataSource(AggregationLevelDataFrame lds, AggregationLevel level, AggregationLevel? fromRootLevel = null)
    {
      lds.JoinedFromLevel = fromRootLevel;
      if (fromRootLevel.HasValue)
      {
        // If we have some specific case (eg. a join), remap it:
        var levelKey = GetLevelDataSourceKey(level, fromRootLevel);
        SetLevelDataSource(lds, levelKey);
      }

      // As well as to the base level for a fallback (with the same join):
      var regularKey = GetLevelDataSourceKey(level);
      if (!_rootBuilder._levelDataSources.ContainsKey(regularKey))
        SetLevelDataSource(lds, regularKey);
    }
    
    private void SetLevelDataSource(AggregationLevelDataFrame lds, string key = null)
    {
      // A null key means the frame's variable name is used, as for filtered root frames.
      _dataSourceScopeBuilder._levelDataSources[key ?? lds.VariableName] = lds;
    }

    /// <summary>
    /// Only scope builders fill this map; ToExpressionString emits the frames found in the emitting
    /// builder's own map.
    /// </summary>
    private readonly Dictionary<string, AggregationLevelDataFrame> _levelDataSources = 
      new Dictionary<string, AggregationLevelDataFrame>();

    // If we have some specific case, search in computational context where we can have defined this value...
    
    private AggregationLevelDataFrame GetLevelDataSource(AggregationLevel level, AggregationLevel? fromRootLevel, bool includeRootScope)
    {
      // The scope builder is searched first. With includeRootScope false the search stops there;
      // otherwise it falls back to the root builder's map when the two differ.
      var levelDatasource = _dataSourceScopeBuilder.GetLevelDataSource(level, fromRootLevel);
      if (levelDatasource != null || !includeRootScope)
        return levelDatasource;
      if (_rootBuilder == _dataSourceScopeBuilder)
        return null;
      // ...not found. Next look up from global scope where there still might exist something:
      return _rootBuilder.GetLevelDataSource(level, fromRootLevel);
    }
    
    /// <summary>
    /// Tries the specific key, then the plain level key. A plain-key frame built as a join from
    /// another level is rejected unless it was joined from the same level. For example, a Cases
    /// frame joined from Events is not returned for a request of Cases with no source level.
    /// </summary>
    private AggregationLevelDataFrame GetLevelDataSource(AggregationLevel level, AggregationLevel? fromRootLevel)
    {
      var specificKey = GetLevelDataSourceKey(level, fromRootLevel);
      if (_levelDataSources.TryGetValue(specificKey, out var levelDatasource))
        return levelDatasource;
      var genericKey = GetLevelDataSourceKey(level);
      // Try base level instead unless it is joined from another level:
      if (_levelDataSources.TryGetValue(genericKey, out levelDatasource) && 
          levelDatasource.JoinedFromLevel.HasValue && fromRootLevel != levelDatasource.JoinedFromLevel)
        return null;
      return levelDatasource;
    }

    /// <summary>
    /// Adds a Variation column to the cases frame: the list of EventType values ordered by
    /// TimeStamp, with the given separator. It also prepares the events frame, which adds this
    /// builder to that frame's users. If the column already exists, it is not added again.
    /// </summary>
    private AggregationLevelDataFrame AddLevelColumnToLevelDataSource(AggregationLevel aggregationLevel,
      ExtraColumn column, bool includeRootScope)
    {
      if (aggregationLevel == AggregationLevel.Cases && column == ExtraColumn.Variation)
      {
        var levelVal = PrepareDataFrameForModel(AggregationLevel.Cases, includeRootScope: includeRootScope);
        PrepareDataFrameForModel(AggregationLevel.Events);
        levelVal.AddAggregatedValueColumn("Variation", "\"Variation\": \"EventType\"",
          $"#{{\"Function\": \"List\", \"Ordering\": [\"TimeStamp\"], \"Separator\": \"#,#\"}}");
        return levelVal;
      }

      throw UnsupportedOperation.Make(
        $"Unsupported column type: {column} for aggregation level {aggregationLevel}");
    }

    private enum ExtraColumn
    {
      Variation
    }

    /// <summary>
    /// Backslashes and double quotes are escaped, so a label can sit inside a quoted string literal.
    /// </summary>
    private static string EncodeLabel(string label) => label.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Quotes each item and escapes it unless already encoded. For example, Cost and Time give
    /// ["Cost","Time"], or "Cost","Time" without brackets; an empty input gives [] or an empty
    /// string.
    /// </summary>
    private string GenerateArrayOfStrings<T>(IEnumerable<T> sourceArray, Func<T, string> stringFunc, bool includeBrackets = true, bool labelsAlreadyEncoded = false)
    {
      if (labelsAlreadyEncoded)
        return includeBrackets ? "[" + string.Join(",", sourceArray.Select(item => "\"" + stringFunc(item) + "\"")) + "]" : 
          string.Join(",", sourceArray.Select(item => "\"" + stringFunc(item) + "\""));
      return includeBrackets ? "[" + string.Join(",", sourceArray.Select(item => "\"" + EncodeLabel(stringFunc(item)) + "\"")) + "]" : 
        string.Join(",", sourceArray.Select(item => "\"" + EncodeLabel(stringFunc(item)) + "\""));
    }

    /// <summary>
    /// A pair with equal key and value writes one name; otherwise it writes "key":"value". For
    /// example, {CaseId: unique} gives ["CaseId":"&lt;unique&gt;"].
    /// </summary>
    private string GenerateColumnMappingArray(Dictionary<string, string> mapping, bool includeBrackets = true)
    {
      return GenerateArrayOfStrings(mapping.Select(cm => cm.Key == cm.Value ? EncodeLabel(cm.Key) : EncodeLabel(cm.Key) + "\":\"" + EncodeLabel(cm.Value)), c => c, includeBrackets, true);
    }

    /// <summary>
    /// Skips columns with no expression and columns marked as generated elsewhere. The expression
    /// is wrapped in #sql{...} and parsed before WithExpressionColumn is appended.
    /// </summary>
    private static void GenerateExternalExpression(StringBuilder sb, Value expressionColumn)
    {
      if (string.IsNullOrEmpty(expressionColumn.ExternalExpression) || 
          expressionColumn.ExternalExpressionGeneratedElsewhere)
        return;
      var expression = "#sql{" + expressionColumn.ExternalExpression + "}";
      var expr = new Expression(expression);
      expr.Parse(null, out _);
      sb.Append(".WithExpressionColumn(\"" + EncodeLabel(expressionColumn.Name) + "\", " +
                 expression + ")");
    }

    /// <summary>
    /// Records each value column's name for FixColumnNamesIfNeeded. Expression columns become
    /// computed columns. Columns from another frame are joined in only when that variable was
    /// emitted as a let and is not the root frame itself.
    /// </summary>
    private void AppendExpressionValueColumns(StringBuilder sb, HashSet<string> addedDataSourceVariables)
    {
      foreach (var expressionColumn in _valueColumns)
      {
        _columnNames.Add(expressionColumn.Configuration.Name);
        if (!string.IsNullOrWhiteSpace(expressionColumn.Configuration.ExternalExpression))
        {
          GenerateExternalExpression(sb, expressionColumn.Configuration);
          // Not strictly speaking true, but the column selection checks whether the source column is specified or not: 
          expressionColumn.Configuration.SourceColumn = expressionColumn.Configuration.Name;
        }
        else if (!string.IsNullOrWhiteSpace(expressionColumn.SourceDataFrameVariable) &&
                 addedDataSourceVariables.Contains(expressionColumn.SourceDataFrameVariable) &&
                 _rootDataFrame?.VariableName != expressionColumn.SourceDataFrameVariable)
        {
          // Columns from a non-empty child already carry unique key names, so they join directly;
          // an empty map means a merged child already joined. Columns from a redirected level
          // frame first select only the keys and this value, then join.
          if (expressionColumn.ColumnRenamedForJoin)
          {
            if (expressionColumn.ColumnMapping.Count > 0)
              sb.Append($".Join({expressionColumn.SourceDataFrameVariable}, {GenerateColumnMappingArray(expressionColumn.ColumnMapping)}, \"inner\")");
          }
          else
          {
            var selectSb = new StringBuilder();
            selectSb.Append(expressionColumn.SourceDataFrameVariable);
            var valCols = GenerateArrayOfStrings(new[] {expressionColumn.Configuration}, val => val.Name,
              includeBrackets: false, labelsAlreadyEncoded: false);
            selectSb.Append(".Select([" + GenerateColumnMappingArray(expressionColumn.ColumnMapping, false) + (string.IsNullOrEmpty(valCols) ? "" : ("," + valCols)) + "])");
            sb.Append($".Join({selectSb}, {GenerateColumnMappingArray(expressionColumn.ColumnMapping)}, \"inner\")");
          }
        }
      }
    }

    /// <summary>
    /// Records the output names, adds value columns and their joins, joins dimension source frames,
    /// then groups by the dimension keys, aggregates the values and selects the dimensions followed
    /// by the values.
    /// </summary>
    private void AppendAggregation(StringBuilder sb, Dimensions dimensions,
      HashSet<string> addedDataSourceVariables)
    {
      foreach (var exportedColumn in dimensions.JoinColumns)
      {
        if(exportedColumn.Name != null)
          _columnNames.Add(exportedColumn.Name);
        else
          exportedColumn.ColumnMapping.Each(cm => _columnNames.Add(cm.Value));
      }

      AppendExpressionValueColumns(sb, addedDataSourceVariables);

      foreach (var dimensionColumn in dimensions.JoinColumns.Where(item => item.SourceDataFrameVariable != null && addedDataSourceVariables.Contains(item.SourceDataFrameVariable) && _rootDataFrame?.VariableName != item.SourceDataFrameVariable))
        sb.Append($".Join({dimensionColumn.SourceDataFrameVariable}, {GenerateColumnMappingArray(dimensionColumn.ColumnMapping)}, \"inner\")");

      // Normal aggregation columns:
      var valueColumnsJoined = GenerateArrayOfStrings(_valueColumns, agg => agg.Configuration.Name,
        false);
      // Variable-backed dimensions group by their name; plain ones group by source column. For
      // example, a dimension Case with source CaseId gives GroupBy(["CaseId"]) and then
      // Select(["CaseId":"Case", ...]).
      var groupByFields = GenerateArrayOfStrings(dimensions.JoinColumns.SelectMany(jc => jc.Name == null ? jc.ColumnMapping.Select(cm => cm.Key) : EncodeLabel(jc.Name).Yield()), col => col, labelsAlreadyEncoded: true);
      var selectFieldsJoined = GenerateArrayOfStrings(dimensions.JoinColumns.SelectMany(jc => jc.Name == null ? jc.ColumnMapping.Select(cm => cm.Key == cm.Value ? cm.Key : EncodeLabel(cm.Key) + "\":\"" + EncodeLabel(cm.Value)) : EncodeLabel(jc.Name).Yield()), col => col, includeBrackets: false, labelsAlreadyEncoded: true);
      sb.Append($".GroupBy({groupByFields})");
      // The first list maps each value to its source column; the second holds each value's
      // aggregation configuration in the same order.
      sb.Append(".Aggregate(" + GenerateArrayOfStrings(_valueColumns, agg => agg.ValueExpression, labelsAlreadyEncoded: true) + ", [" +
      string.Join(",", _valueColumns.Select(item => item.AggregationExpression)) + "])");
      sb.Append(".Select([" + selectFieldsJoined + (string.IsNullOrEmpty(valueColumnsJoined) ? "" : ("," + valueColumnsJoined)) + "])");
    }

    private readonly ExpressionBuilder _rootBuilder;
    private readonly string _id;
    private readonly string _finalizationRowFiltering;
    private readonly ExpressionBuilder _parentBuilder;
    private readonly BaseContext _context;
    private readonly string _customRoot;
    /// <summary>
    /// The level frame this builder starts from; it is null when the root is custom text.
    /// </summary>
    private readonly AggregationLevelDataFrame _rootDataFrame;
    private readonly ExpressionBuilder _dataSourceScopeBuilder;
    /// <summary>
    /// Raw text appended last, just before Collect; used for the renaming Select on expression
    /// configuration children.
    /// </summary>
    private string _finalization;
    /// <summary>
    /// Set when this builder's values live in another builder's frame; this makes IsEmpty true.
    /// </summary>
    private AggregationLevelDataFrame _redirectedDataFrame;
    private readonly bool _selectAllColumns;
    /// <summary>
    /// The output column names in order; FixColumnNamesIfNeeded uses them to restore label casing.
    /// </summary>
    private List<string> _columnNames;
    private int? _maximumRowCount;
    private int? _sampleSize;

    /// <summary>
    /// Writes nothing for select-all or when there are no values. Otherwise it selects each value,
    /// renaming source to name. For example, source c with name Cost gives "c":"Cost"; columns with
    /// an Expression or no source keep only their name.
    /// </summary>
    private void AppendValueColumns(StringBuilder sb, HashSet<string> addedDataSourceVariables)
    {
      if (_selectAllColumns || _valueColumns.Count == 0)
        return;

      AppendExpressionValueColumns(sb, addedDataSourceVariables);
      // Rename source columns if required and apply a rename to others:
      sb.Append(".Select(" + GenerateArrayOfStrings(_valueColumns, val =>
        val.Configuration.Name == val.Configuration.SourceColumn || val.Configuration.SourceColumn == null || !string.IsNullOrEmpty(val.Configuration.Expression) ? EncodeLabel(val.Configuration.Name) :
          EncodeLabel(val.Configuration.SourceColumn) + "\":\"" +
          EncodeLabel(val.Configuration.Name), labelsAlreadyEncoded: true) + ")");
    }

    public string ToExpressionString(bool includeCollect)
    {
      if (IsEmpty)
        return "null";
      
      // Builders that did not capture names in a constructor start from the root frame's columns,
      // or an empty list.
      _columnNames = _columnNames ?? _rootDataFrame?.ColumnNames ?? new List<string>();
      void AddFilterExpression(StringBuilder stringBuilder, string filterExpression)
      {
        // The filter is parsed before it is appended.
        var expr = new Expression(filterExpression);
        expr.Parse(null, out _);
        stringBuilder.Append("." + filterExpression);
      }
      var builder = new StringBuilder();
      if (IsRootBuilder)
      {
        // Only the root builder binds the script input: an event log context binds _eventLog to it
        // and _model to its Model, and a model context binds _model directly.
        builder.AppendLine(_context is EventLogCalculationContext
          ? "let _eventLog=_, _model=Model;"
          : "let _model=_;");
      }
      var addedDataSourceVariables = new HashSet<string>();
      // Emits each used level frame in this builder's map once. Several keys can hold the same
      // frame, so emitted variable names are tracked.
      foreach (var levelDataSource in _levelDataSources.Values.Where(lds => lds.Users.Any()))
      {
        var variableName = levelDataSource.VariableName;
        if (!addedDataSourceVariables.Contains(variableName))
        {
          builder.AppendLine($"let {levelDataSource};");
          addedDataSourceVariables.Add(variableName);
        }
      }
      foreach (var childBuilder in _childBuilders.Where(cb => !cb.Value.IsEmpty))
      {
        // Non-empty children are emitted as nested blocks under their ids. The ids are recorded so
        // value and dimension joins may reference them.
        builder.AppendLine("let " + childBuilder.Key + "={" + Environment.NewLine + childBuilder.Value.ToExpressionString(false) + Environment.NewLine + "};");
        addedDataSourceVariables.Add(childBuilder.Key);
      }
      // The chain starts from the root frame's variable, or from the custom root text.
      builder.Append(_rootDataFrame?.VariableName ?? _customRoot);
      if (_dimensions.IsEmpty)
      {
        AppendValueColumns(builder, addedDataSourceVariables);
      }
      else
      {
        AppendAggregation(builder, _dimensions, addedDataSourceVariables);
      }
      // The fixed order is criteria filter, ordering, Head, TakeSample, finalization, then
      // Collect.
      if (!string.IsNullOrWhiteSpace(_finalizationRowFiltering))
        AddFilterExpression(builder, _finalizationRowFiltering);
      if(_orderByColumns.Count > 0)
        builder.Append(
          $".OrderByColumns({GenerateArrayOfStrings(_orderByColumns, obc => obc.Item1)}, {GenerateArrayOfStrings(_orderByColumns, obc => obc.Item2.ToString(CultureInfo.InvariantCulture))})");
      if(_maximumRowCount.HasValue)
        builder.Append($".Head({_maximumRowCount.Value})");
      if(_sampleSize.HasValue)
        builder.Append($".TakeSample({_sampleSize})");
      if (!string.IsNullOrEmpty(_finalization))
        builder.Append(_finalization);
      if (includeCollect)
        builder.Append(".Collect()");
      return builder.ToString();
    }

    private readonly List<Tuple<string, bool>> _orderByColumns = new List<Tuple<string, bool>>();

    /// <summary>
    /// Replaces each label with the first recorded name matching it case-insensitively and keeps
    /// unmatched labels. For example, caseid becomes CaseId. When no names are recorded, nothing
    /// changes.
    /// </summary>
    public void FixColumnNamesIfNeeded(SimpleDataTable sdt)
    {
      if ((_columnNames?.Count ?? 0) == 0)
        return;
      sdt.ColumnLabels = sdt.ColumnLabels.Select(label =>
        _columnNames.FirstOrDefault(newLabel => label.Equals(newLabel, StringComparison.InvariantCultureIgnoreCase))
        ?? label).ToArray();
    }

    /// <summary>
    /// Holds the dimensions in order; any entry makes the builder group and aggregate.
    /// </summary>
    private class Dimensions
    {
      public bool IsEmpty => !JoinColumns.Any();

      public void AddFromColumn(Dimension configuration, string sourceColumn)
      {
        JoinColumns.Add(new DimensionColumn(configuration, sourceColumn));
      }

      public void AddFromColumnOfVariable(Dimension configuration, string variable, Dictionary<string, string> joinColumns)
      {
        JoinColumns.Add(new DimensionColumn(configuration, variable, joinColumns));
      }

      public readonly List<DimensionColumn> JoinColumns = new List<DimensionColumn>();

      public class DimensionColumn
      {
        /// <summary>
        /// Name is set only for variable-backed dimensions; plain dimensions use their mapping from
        /// source column to dimension name.
        /// </summary>
        public string Name => !string.IsNullOrEmpty(SourceDataFrameVariable) ? _configuration.Name : null;

        public readonly Dictionary<string, string> ColumnMapping;
        public readonly string SourceDataFrameVariable;
        private readonly Dimension _configuration;

        public DimensionColumn(Dimension configuration, string sourceColumn)
        {
          _configuration = configuration;
          ColumnMapping = new Dictionary<string, string>() { [sourceColumn] = _configuration.Name };
        }

        public DimensionColumn(Dimension configuration, string variable, Dictionary<string, string> columns)
        {
          _configuration = configuration;
          ColumnMapping = columns;
          SourceDataFrameVariable = variable;
        }
      }
    }

    public enum AggregationLevel
    {
      Custom,
      Events,
      Cases,
      Flows,
      FlowOccurrences,
      Variations,
      EventTypes
    }

    /// <summary>
    /// One output value plus, for joined values, the source variable and key mapping used to bring
    /// it in.
    /// </summary>
    private class ValueColumn
    {
      public readonly Value Configuration;
      public readonly Dictionary<string, string> ColumnMapping;
      public readonly string SourceDataFrameVariable;
      public readonly bool ColumnRenamedForJoin;

      /// <summary>
      /// A value with no source, or a source equal to its name, writes the name alone; otherwise it
      /// writes "name":"source".
      /// </summary>
      public string ValueExpression => string.IsNullOrEmpty(Configuration.SourceColumn) ? EncodeLabel(Configuration.Name) : 
        (Configuration.Name == Configuration.SourceColumn ? EncodeLabel(Configuration.Name) :
        EncodeLabel(Configuration.Name) + "\":\"" + EncodeLabel(Configuration.SourceColumn));

      /// <summary>
      /// Equivalent means the same instance, or equal configurations compared through Equals with
      /// false, together with the same source variable.
      /// </summary>
      public bool IsEquivalent(ValueColumn other)
      {
        return
          this == other || (Configuration?.Equals(other.Configuration, false) ?? other.Configuration == null)
                        && SourceDataFrameVariable == other.SourceDataFrameVariable;
      }

      /// <summary>
      /// An explicit aggregation configuration wins; otherwise the aggregation function name is
      /// quoted and escaped.
      /// </summary>
      public string AggregationExpression => !string.IsNullOrEmpty(Configuration.AggregationConfigurationExpression) ? Configuration.AggregationConfigurationExpression : 
        "\"" + EncodeLabel(Configuration.AggregationFunction) + "\"";

      public ValueColumn(Value configuration)
      {
        Configuration = new Value(configuration);
      }

      public ValueColumn(Value configuration, string sourceDataFrameVariable, Dictionary<string, string> columnMapping, bool? generatedEmptyBuilder)
      {
        Configuration = new Value(configuration);
        SourceDataFrameVariable = sourceDataFrameVariable;
        ColumnMapping = columnMapping;
        // True only when the generator reported a non-empty child. A redirected frame (true) or an
        // expression configuration (null) gives false.
        ColumnRenamedForJoin = generatedEmptyBuilder == false;
      }
    }

    public enum ModelDataTableType
    {
      Events,
      Cases
    }

    /// <summary>
    /// A level frame as a let binding: a template over a parent frame, with aggregated columns,
    /// extra expression columns, post-grouping columns and joins collected from the builders that
    /// use it.
    /// </summary>
    private class AggregationLevelDataFrame
    {
      public AggregationLevel AggregationLevel { get; }
      public AggregationLevel? JoinedFromLevel;
      public readonly ExpressionBuilder Builder;
      private readonly string _expressionTemplate;
      private readonly AggregationLevelDataFrame _parent;
      public string FilterExpression;
      public readonly List<string> ColumnNames;

      /// <summary>
      /// For example, Cases joined from Events with a filter gives
      /// dfLevelCasesJoinedFromEventsFiltered, so equal frames built in different builders share a
      /// name.
      /// </summary>
      public string VariableName => $"dfLevel{AggregationLevel}{(JoinedFromLevel.HasValue ? $"JoinedFrom{JoinedFromLevel}" : "")}{(IsFiltered ? "Filtered" : "")}";
      
      public bool IsFiltered => !string.IsNullOrEmpty(FilterExpression);

      private readonly Dictionary<string, AggregatedValueColumn> 
        _aggregatedValueColumns = new Dictionary<string, AggregatedValueColumn>();

      private readonly Dictionary<string, Value>
        _valueColumnsAfterGrouping = new Dictionary<string, Value>();

      private readonly Dictionary<AggregationLevelDataFrame, string>
        _levelJoins = new Dictionary<AggregationLevelDataFrame, string>();
      
      private readonly List<Value>
        _externalExpressionColumns = new List<Value>();

      /// <summary>
      /// Builders that reference this frame; ToExpressionString emits only frames with at least one
      /// user.
      /// </summary>
      public readonly HashSet<ExpressionBuilder> Users = new HashSet<ExpressionBuilder>(); 
        
      public AggregationLevelDataFrame(ExpressionBuilder builder, AggregationLevelDataFrame parent, AggregationLevel aggregationLevel, AggregationLevel? joinedFromLevel, string expressionTemplate, IEnumerable<string> columnNames = null)
      {
        Builder = builder;
        AggregationLevel = aggregationLevel;
        JoinedFromLevel = joinedFromLevel;
        _parent = parent;
        _expressionTemplate = expressionTemplate;
        ColumnNames = columnNames?.ToList();
      }
      
      /// <summary>
      /// The copy keeps the level and source level and passes the parent through with its filter
      /// and joins. The filter is parsed, then stored with a leading dot.
      /// </summary>
      public AggregationLevelDataFrame(ExpressionBuilder builder, AggregationLevelDataFrame from, string resultFilterExpression)
        : this(builder, from, from.AggregationLevel, from.JoinedFromLevel, TagVariableName + TagFilters + TagJoins, from.ColumnNames)
      {
        if (!string.IsNullOrEmpty(resultFilterExpression))
        {
          var expr = new Expression(resultFilterExpression);
          expr.Parse(null, out _);
          FilterExpression = "." + resultFilterExpression;
        }
      }

      /// <summary>
      /// Renders "name=template", substituting the parent variable, joins, filter, extra columns,
      /// and aggregate mappings and configurations; dummyColumns stays empty. Post-grouping
      /// expression columns are appended after the whole template.
      /// </summary>
      public override string ToString()
      {
        var valueCols = _aggregatedValueColumns.Values;
        var columnMapping = string.Join(",", valueCols.Select(col => col.ColumnMappingExpression));
        var columnConfiguration = string.Join(",", valueCols.Select(col => col.AggregationConfigurationExpression));
        string dummyColumns = "";
        var columnConfigurations = new StringBuilder();
        foreach (var col in _externalExpressionColumns)
          ExpressionBuilder.GenerateExternalExpression(columnConfigurations, col);
        var columnConfigurationsPostProcess = new StringBuilder();
        foreach (var col in _valueColumnsAfterGrouping.Values)
          ExpressionBuilder.GenerateExternalExpression(columnConfigurationsPostProcess, col);
        var joins = new StringBuilder();
        foreach (var join in _levelJoins)
        {
          // Each join template gets the joined frame's variable name in place of the tag.
          joins.Append(join.Value.Replace(TagVariableName, join.Key.VariableName));
        }
        return $"{VariableName}={_expressionTemplate.Replace(TagVariableName, _parent?.VariableName ?? "").Replace(TagJoins, $"{joins}").Replace(TagFilters, FilterExpression ?? "").Replace(TagExtraColumns, $"{columnConfigurations}").Replace(TagColumnMappings, dummyColumns + columnMapping).Replace(TagColumnConfigurations, dummyColumns + columnConfiguration)}{columnConfigurationsPostProcess}";
      }

      /// <summary>
      /// The first registration of a column name wins; later ones return false and change nothing.
      /// </summary>
      public bool AddAggregatedValueColumn(string columnName, string columnMappingExpression, string aggregationConfigurationExpression)
      {
        if (!_aggregatedValueColumns.ContainsKey(columnName))
        {
          var agg = new AggregatedValueColumn(columnMappingExpression, aggregationConfigurationExpression);
          _aggregatedValueColumns[columnName] = agg;
          return true;
        }

        return false;
      }

      /// <summary>
      /// When the name is already aggregated, the method returns early, so that value's external
      /// expression is not added either. For example, Cost with source c and function Sum maps
      /// "Cost":"c" with "Sum".
      /// </summary>
      public void AddAggregatedColumn(Value val)
      {
        if (!string.IsNullOrEmpty(val.AggregationConfigurationExpression) || !string.IsNullOrEmpty(val.AggregationFunction))
        {
          if (!AddAggregatedValueColumn(val.Name, 
            string.IsNullOrEmpty(val.SourceColumn) ? 
              $"\"{EncodeLabel(val.Name)}\"" : 
              $"\"{EncodeLabel(val.Name)}\":\"{EncodeLabel(val.SourceColumn)}\"",
            val.AggregationConfigurationExpression ?? ("\"" + EncodeLabel(val.AggregationFunction) + "\"")))
            return;
        }

        if (!string.IsNullOrEmpty(val.ExternalExpression))
          _externalExpressionColumns.Add(val);
      }

      public void AddValueColumnAfterGrouping(Value val)
      {
        // The first value registered under a name is kept.
        if (!_valueColumnsAfterGrouping.ContainsKey(val.Name))
          _valueColumnsAfterGrouping[val.Name] = val;
      }

      public void AddLevelJoin(AggregationLevelDataFrame lds, string joinExpressionTemplate)
      {
        // A second join for the same frame replaces the earlier template.
        _levelJoins[lds] = joinExpressionTemplate;
      }

      private class AggregatedValueColumn
      {
        public readonly string ColumnMappingExpression;
        public readonly string AggregationConfigurationExpression;

        public AggregatedValueColumn(string columnMappingExpression, string aggregationConfigurationExpression)
        {
          ColumnMappingExpression = columnMappingExpression;
          AggregationConfigurationExpression = aggregationConfigurationExpression;
        }
      }
    }
  }
}
