/*
 * Builds expression-language text that keeps or drops events for include and exclude selection
 * operations in data-frame KPI analysis, and stores it as this builder's root expression.
 * IncludeOnlyByProcessValue and IncludeOnlyByEventType walk the selection items. Plain
 * attribute-value and event-type items become a direct IncludeOnlyValues or ExcludeValues call,
 * while ExpressionValue items go to IncludeOnlyByExpressionValue. That method assembles a nested
 * AnalysisConfiguration, creates a child ExpressionBuilder from it, and filters the child's frame
 * with a Where built from the comparisons. It then joins the result back onto this builder's
 * events by case id or event type, or uses it directly at event level.
 * GetAttributeExpressionColumnName picks the filtered column name and can add a rounded or
 * truncated computed column.
 */
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
	public partial class ExpressionBuilder
	{
		/// <summary>
		/// filteringGranularity is Events when called from the process-value path and EventTypes
		/// when called from the event-type path, and inclusion picks keep versus drop. Throws when
		/// the item has no Configuration, or when the root's level name does not parse
		/// case-insensitively as an AggregationLevel.
		/// </summary>
		private void IncludeOnlyByExpressionValue(AggregationLevel filteringGranularity, SelectionItem selectionItem, bool inclusion) 
		{
			var sic = selectionItem.Configuration ?? throw UnsupportedOperation.Make($"Filter of type SqlExpressionValue requires Configuration property to be defined");
			string rootFilter;
			// ParseRootExpression returns the level part of the root and passes any filter part
			// out in rootFilter.
			string rootOriginal = ParseRootExpression(_context, sic.Root, out rootFilter);
			if (!Enum.TryParse(rootOriginal, true, out AggregationLevel filterRootLevel))
				throw UnsupportedOperation.Make($"Unsupported root expression for SqlExpressionValue: {sic.Root}");

			// Anything other than cases at both granularity and root counts as access to non-case
			// data.
			if (filteringGranularity != AggregationLevel.Cases || filterRootLevel != AggregationLevel.Cases)
				NonCaseDataAccessed();

			// When both are Events, the filter is evaluated on the event rows themselves, so those
			// rows form the result rather than a list of keys joined back.
			bool accessingOnlyFilteredFrame = filteringGranularity == AggregationLevel.Events && filterRootLevel == AggregationLevel.Events;

			string? uniqueCaseIdentifier = null, uniqueEventTypeIdentifier = null;
			string accessOriginalColumUniqueIdentifier = string.Empty, filteringGranularityKeyExpression = string.Empty;
			var values = new List<Value>();
			Dictionary<string, string>? eventColumnMappingForJoin = null;
			var filteringTargetLevel = default(AggregationLevel);
			// Exclusion at event level with a root filter cannot just negate the Where, because
			// the child frame holds only root-filtered rows. Those rows are instead matched and
			// removed from the full event frame by a left outer join. Otherwise
			// (useFilteredSourceFrame false) the Where is applied directly to the child frame.
			var useActualSourceFrameForJoin = accessingOnlyFilteredFrame && !inclusion && !string.IsNullOrEmpty(rootFilter);
			bool useFilteredSourceFrame = !accessingOnlyFilteredFrame || useActualSourceFrameForJoin;
			if (accessingOnlyFilteredFrame)
			{ 
				filteringTargetLevel = AggregationLevel.Events;
				if (useActualSourceFrameForJoin)
				{
					// Each event column is carried into the child frame under a fresh unique name,
					// so that after the join the original and joined columns do not collide.
					eventColumnMappingForJoin = EventColumnRolesByColumn.ToDictionary(k => k.Key, v => GetUniqueIdentifier(v.Key, false));
					foreach (var c in eventColumnMappingForJoin)
						values.Add(new Value()
						{
							Name = c.Value,
							Expression = $"Column(\"{Encode(c.Key)}\")"
						});
				}
				else
				{
					foreach (var c in EventColumnRolesByColumn)
						values.Add(new Value()
						{
							Name = c.Key,
							Expression = $"Column(\"{Encode(c.Key)}\")"
						});
				}
			}
			else
			{
				// Example: granularity Events with root Cases gives target Cases, while
				// granularity Cases or EventTypes is used as given. Only Cases and EventTypes
				// targets are supported here.
				filteringTargetLevel = filteringGranularity == AggregationLevel.Events ? filterRootLevel : filteringGranularity;
				if (filteringTargetLevel == AggregationLevel.Cases)
				{
					// A uniquely named copy of the case id becomes the key that the filtered rows
					// are reduced to and later joined on.
					uniqueCaseIdentifier = Encode(GetUniqueIdentifier(DEFAULT_CASE_ID_COLUMN, false));
					values.Add(new Value()
					{
						Name = uniqueCaseIdentifier,
						Expression = DEFAULT_CASE_ID_COLUMN
					});
					// Reduces the filtered child rows to the distinct keys that passed.
					accessOriginalColumUniqueIdentifier = $".SelectDistinct([\"{uniqueCaseIdentifier}\"])";
				}
				else if (filteringTargetLevel == AggregationLevel.EventTypes)
				{
					uniqueEventTypeIdentifier = Encode(GetUniqueIdentifier(DEFAULT_EVENT_TYPE_COLUMN, false));
					values.Add(new Value()
					{
						Name = uniqueEventTypeIdentifier,
						Expression = DEFAULT_EVENT_TYPE_COLUMN
					});
					accessOriginalColumUniqueIdentifier = $".SelectDistinct([\"{uniqueEventTypeIdentifier}\"])";
				}
				else
					throw UnsupportedOperation.Make($"Unsupported filtering granularity for SqlExpressionValue filtering: {filterRootLevel}");
			}

			var filterExpressionBuilder = new StringBuilder();
			bool firstExpression = true;
			// Each configured expression adds its extra columns, a uniquely named result column,
			// and one condition on that column.
			foreach (var sce in sic.Expressions.OrEmptyIfNull())
			{
				if (sce.Columns != null)
					values.AddRange(sce.Columns);

				string? uniqueCondition = Encode(GetUniqueIdentifier("ExpressionResult", false));
				// The inner-join flag is set only on the direct-Where exclusion path, that is, at
				// event level without a root filter.
				values.Add(new Value(uniqueCondition, sce) { UseInnerJoinForSourceDataFrame = !useFilteredSourceFrame && !inclusion });

				string secondaryFilterExpr;
				// A null Comparison becomes the enum's zero value, and a value outside
				// ComparisonType yields "1==0", which never matches.
				var comp = sce.Comparison ?? default;
				if (!Enum.IsDefined(comp))
					secondaryFilterExpr = $"1==0";
				else
				{
					string prefix = comp switch
					{
						ComparisonType.Equal => "",
						ComparisonType.NotEqual => "!",
						ComparisonType.GreaterThan => ">",
						ComparisonType.LessThan => "<",
						ComparisonType.GreaterThanOrEqual => ">=",
						ComparisonType.LessThanOrEqual => "<=",
						_ => ""
					};
					
					// Equal and NotEqual test membership in the whole value list, NotEqual negating the In call
					// with "!". The ordered comparisons instead compare against a single value, so
					// for GreaterThan with values [5, 9] the filter becomes Column(...) > 5.
					if (comp >= 0 && comp <= ComparisonType.NotEqual)
					{
						secondaryFilterExpr = $"{prefix}In(Column(\"{uniqueCondition}\"), {GenerateExpressionLanguageArray((sce.StringifiedValues == null ? sce.Values : sce.StringifiedValues.Select(SimpleDataTable.GetObjectFromSerializableCellValue).ToList()), false, false, true)})";
					}
					else
					{
						// We take the first value only.
						object? valueAny = sce.StringifiedValues == null ? sce.Values.FirstOrDefault() : sce.StringifiedValues.Select(SimpleDataTable.GetObjectFromSerializableCellValue).FirstOrDefault();
						// With no first value there is nothing to compare against, so the
						// condition is "1==0" and never holds.
						string? arrayElem = valueAny == null ? null : GenerateExpressionLanguageArray(valueAny.Yield(), false, false, true);
						secondaryFilterExpr = arrayElem == null ? $"1==0" : $"Column(\"{uniqueCondition}\"){prefix}{arrayElem}";
					}
				}

				// On the filtered-source path, conditions are always ANDed and exclusion is done
				// later by the join. On the direct exclusion path, conditions A and B become
				// "(!(A)) || (!(B))", which drops rows where all conditions hold.
				if (inclusion || useFilteredSourceFrame)
				{
					if (!firstExpression)
						filterExpressionBuilder.Append(" && ");
					filterExpressionBuilder.Append($"({secondaryFilterExpr})");
				}
				else
				{
					if (!firstExpression)
						filterExpressionBuilder.Append(" || ");

					filterExpressionBuilder.Append($"(!({secondaryFilterExpr}))");
				}
				firstExpression = false;
			}

			// The child's event source maps the default role columns onto this builder's event
			// columns, and the item's own source columns are added on top. The source expression
			// defaults to "_".
			var dataSourceEvents = new Dictionary<string, string>()
			{
				{ DEFAULT_CASE_ID_COLUMN, EventCaseIdColumn },
				{ DEFAULT_EVENT_TYPE_COLUMN, EventEventTypeColumn },
				{ DEFAULT_TIME_STAMP_COLUMN, EventTimeStampColumn }
			};
			var extraEventDataSourceProcessColumns = selectionItem.SourceData?.Events?.Columns;
			if (extraEventDataSourceProcessColumns != null)
				dataSourceEvents.AddRange(extraEventDataSourceProcessColumns, true);

			var configuration = new AnalysisConfiguration()
			{
				Root = rootOriginal,
				Values = values,
				SourceData = new AnalysisConfiguration.AnalysisSourceData()
				{
					Events = new AnalysisConfiguration.AnalysisSourceData.DataSource()
					{
						Columns = dataSourceEvents,
						Expression = selectionItem.SourceData?.Events?.Expression ?? "_"
					}
				}
			};

			// A case source is configured for the child only when this builder has one.
			if (HasCaseDataSource)
			{
				var dataSourceCases = new Dictionary<string, string>() { { DEFAULT_CASE_ID_COLUMN, CaseCaseIdColumn } };
				var extraCaseDataSourceProcessColumns = selectionItem.SourceData?.Cases?.Columns;
				if (extraCaseDataSourceProcessColumns != null)
					dataSourceCases.AddRange(extraCaseDataSourceProcessColumns, true);
				configuration.SourceData.Cases = new AnalysisConfiguration.AnalysisSourceData.DataSource()
				{
					Columns = dataSourceCases,
					Expression = selectionItem.SourceData?.Cases?.Expression ?? "_"
				};
			}

			InitializeRootCaseRowsIfNeeded(true, ParentLevelsForDataSource);
			// Registers this builder among the users of RootCaseRows only for a case-level root
			// with a filter in a non-OCEL model.
			if (filterRootLevel == AggregationLevel.Cases && !string.IsNullOrEmpty(rootFilter) && Model?.IsOcelModel != true)
				RootCaseRows.Users.Add(this);

			// Example: granularity Cases with root EventTypes creates the child at Cases level.
			// The finally block clears the override even if Create throws, so it cannot affect
			// later builds.
			if (filteringGranularity != filterRootLevel && filteringGranularity != AggregationLevel.Events && filterRootLevel != AggregationLevel.Events)
			{
				_currentAggregationLevelOverride = filteringGranularity;
			}
			ExpressionBuilder eb;
			try
			{
				eb = Create(_context, configuration, null, _settings, this, true, TryOptimizeCaseTableAccess);
			}
			finally
			{
				_currentAggregationLevelOverride = null;
			}

			// The combined condition is wrapped as #sql{...}, and with no expressions no Where is
			// added.
			string where = filterExpressionBuilder.Length > 0 ? $".Where(#sql{{{filterExpressionBuilder}}})" : "";
			string dataSourceEvents2;
			if (useFilteredSourceFrame)
			{
				string aliasDataSourceName = inclusion ? "dfIncluded" : "dfExcluded";
				// Binding the child expression to a let variable lets the join below refer to it
				// by the name dfIncluded or dfExcluded. The ";" plus newline ends that statement.
				eb._rootExpressionPrefix = $"let {aliasDataSourceName}=";

				var accessOriginalExpression = new StringBuilder(eb.SelectionExpression(accessingOnlyFilteredFrame ? DefaultSelectSelectionTypes.EventAll : DefaultSelectSelectionTypes.AllRows));

				accessOriginalExpression.Append(where);
				accessOriginalExpression.Append(accessOriginalColumUniqueIdentifier);				

				accessOriginalExpression.Append(";" + Environment.NewLine + DEFAULT_SINGLE_INDENT_STR);

				if (accessingOnlyFilteredFrame)
				{
					// Events mode.
					var keysForLeftJoin = GetAggregationLevelKeys(AggregationLevel.Events, true).ToDictionary(k => k.RightColumnName, v => v);
					// The full event frame is left-outer joined to the filtered rows on the event
					// keys. A null joined case-id copy means the event had no match and is kept.
					// The final Select restores only the original event columns, dropping the
					// copies.
					accessOriginalExpression.Append($"{eb.RootExpression}.Join({aliasDataSourceName}, {GenerateColumnMappingArrayForJoin(keysForLeftJoin, true, false)}, \"leftouter\").Where(Column(\"{eventColumnMappingForJoin![EventCaseIdColumn]}\")==null)");
					accessOriginalExpression.Append($".Select({GenerateExpressionLanguageArray(EventColumnRolesByColumn.Keys, true, false, false)})");
				}
				else
				{
					string defaultValue = "";
					string accessOriginalColumUniqueIdentifier2 = "";
					// defaultValue is the child's event column for the key, and the closing
					// SelectDistinct pairs the unique key name with it.
					if (filteringTargetLevel == AggregationLevel.Cases)
					{
						defaultValue = Encode(eb.EventCaseIdColumn);
						accessOriginalColumUniqueIdentifier2 = uniqueCaseIdentifier!;
						filteringGranularityKeyExpression = $".SelectDistinct([\"{uniqueCaseIdentifier}\":\"{defaultValue}\"])";
					}
					else if (filteringTargetLevel == AggregationLevel.EventTypes)
					{
						defaultValue = Encode(eb.EventEventTypeColumn);
						accessOriginalColumUniqueIdentifier2 = uniqueEventTypeIdentifier!;
						filteringGranularityKeyExpression = $".SelectDistinct([\"{uniqueEventTypeIdentifier}\":\"{defaultValue}\"])";
					}

					// Inclusion inner-joins the child's events to the passing keys. Exclusion
					// left-outer joins and keeps only rows whose key copy is null, meaning the key
					// did not pass.
					if (inclusion)
						accessOriginalExpression.Append($"{eb.RootExpression}.Join({aliasDataSourceName}, [{GenerateColumnJoinExpression(defaultValue, accessOriginalColumUniqueIdentifier2, true)}], \"inner\")");
					else
						accessOriginalExpression.Append($"{eb.RootExpression}.Join({aliasDataSourceName}, [{GenerateColumnJoinExpression(defaultValue, accessOriginalColumUniqueIdentifier2, true)}], \"leftouter\").Where(Column(\"{accessOriginalColumUniqueIdentifier2}\")==null)");
					
					accessOriginalExpression.Append($"{filteringGranularityKeyExpression}");
				}
				
				dataSourceEvents2 = accessOriginalExpression.ToString();
			}
			else
			{
				// Unfiltered data source frame.
				dataSourceEvents2 = $"{eb.RootExpression}{where}{accessOriginalColumUniqueIdentifier}.SetColumnMappings({EventColumnRoleMappingsForExpressions})";
			}			
			
			// For case and event-type targets, the produced key rows are inner-joined onto this
			// builder's events by case id or event type, so only events whose key survived remain.
			// At event level the produced frame becomes the root expression directly.
			if (filteringTargetLevel == AggregationLevel.Cases)
			{
				SetCachedRootExpression($"Join({{{Environment.NewLine}{dataSourceEvents2}{Environment.NewLine}}}, [{GenerateColumnJoinExpression(Encode(EventCaseIdColumn), uniqueCaseIdentifier!, true)}], \"inner\")");
			}
			else if (filteringTargetLevel == AggregationLevel.EventTypes)
			{
				SetCachedRootExpression($"Join({{{Environment.NewLine}{dataSourceEvents2}{Environment.NewLine}}}, [{GenerateColumnJoinExpression(Encode(EventEventTypeColumn), uniqueEventTypeIdentifier!, false)}], \"inner\")");
			}
			else
			{
				SetCachedRootExpression($"{{{Environment.NewLine}{dataSourceEvents2}{Environment.NewLine}}}");
			}
		}

		/// <summary>
		/// If Attribute parses case-insensitively as a ColumnRole mapped to an event column, that
		/// column's encoded name replaces attributeName. NumberPrecision takes precedence over
		/// DatetimeTruncation, and each adds a uniquely named computed column. The computed
		/// column's name is returned only when withExpressionColumnExpr is set, and the caller must
		/// apply that expression before filtering on the name.
		/// </summary>
		private string GetAttributeExpressionColumnName(SelectionItem selectionItem, string attributeName, out string? withExpressionColumnExpr)
		{
			var numberPrecision = selectionItem.NumberPrecision;
			var datetimeTruncation = selectionItem.DatetimeTruncation;
			string expressionAttributeName = attributeName;
			string sqlAttributeName = attributeName;

			//Query by columnRole mapping
			if (Enum.TryParse(selectionItem.Attribute, true, out ColumnRole columnRole) && EventColumnsByColumnRoles.TryGetValue(columnRole, out var ecName))
				sqlAttributeName = Encode(ecName);

			withExpressionColumnExpr = null;
			if (numberPrecision != null)
			{
				expressionAttributeName = Encode(GetUniqueIdentifier("RoundedAttr", false));
				withExpressionColumnExpr = $"WithExpressionColumn(\"{expressionAttributeName}\", #sql{{Round(Column(\"{sqlAttributeName}\"), {numberPrecision.Value})}})";
			}
			else if (!string.IsNullOrEmpty(datetimeTruncation))
			{
				expressionAttributeName = Encode(GetUniqueIdentifier("TruncatedAttr", false));
				withExpressionColumnExpr = $"WithExpressionColumn(\"{expressionAttributeName}\", #sql{{TruncateDate(Column(\"{sqlAttributeName}\"), \"{datetimeTruncation}\")}})";				
			}
			return withExpressionColumnExpr == null ? sqlAttributeName : expressionAttributeName;
		}
		/// <summary>
		/// IncludeEvents and IncludeEventAttributes include, and every other operation type
		/// excludes. ExpressionValue items are filtered at Events granularity.
		/// </summary>
		private void IncludeOnlyByProcessValue(SelectionOperation selectionOperation)
		{
			NonCaseDataAccessed();

			// IncludeEvents and IncludeEventAttributes select inclusion; every other operation type excludes.
			bool inclusion = selectionOperation.Type is SelectionOperation.ConfigurationExpressionType.IncludeEvents or SelectionOperation.ConfigurationExpressionType.IncludeEventAttributes;
			string inverse = inclusion ? "IncludeOnlyValues" : "ExcludeValues";

			foreach (var item in selectionOperation.Items)
			{
				switch (item.Type)
				{
					case SelectionItem.ConfigurationSelectionType.EventAttributeValue:
						// Stringified values, when present, are deserialized and take priority
						// over Values.
						IEnumerable<object> values = item.StringifiedValues == null ? item.Values : item.StringifiedValues.Select(SimpleDataTable.GetObjectFromSerializableCellValue);
						string attrByColumnRoleName = Encode(item.Attribute);
						var attrByColumnRole = GetAttributeExpressionColumnName(item, attrByColumnRoleName, out var attrByColumnRoleExpr);
						attrByColumnRoleExpr = attrByColumnRoleExpr == null ? String.Empty : attrByColumnRoleExpr + ".";
						// Example: with source expression S and a precision set, the text is
						// S.WithExpressionColumn(...).IncludeOnlyValues("name", [...]). Without
						// either, it is just the bare IncludeOnlyValues or ExcludeValues call.
						SetCachedRootExpression($"{(item.SourceData?.Events?.Expression != null ? $"{item.SourceData?.Events?.Expression}." : String.Empty)}{attrByColumnRoleExpr}{inverse}(\"{attrByColumnRole}\", {GenerateExpressionLanguageArray(values, true, false, false)})");
						break;

					case SelectionItem.ConfigurationSelectionType.ExpressionValue:
						IncludeOnlyByExpressionValue(AggregationLevel.Events, item, inclusion);
						break;

					default:
						// Only EventAttributeValue and ExpressionValue items are accepted, and any
						// other type throws.
						throw new CalculationException($"Attempted to use unsupported selection item type {item.Type} for {selectionOperation.Type} selection operation in data frame-based KPI analysis", ExceptionCodes.NotSupportedOperation, null);
				}
			}
		}

		/// <summary>
		/// Has the same shape as the process-value path, but event-type items are wrapped by a
		/// SelectionItemFilterBuilder and appended through AddRootExpression, and ExpressionValue
		/// items are filtered at EventTypes granularity.
		/// </summary>
		private void IncludeOnlyByEventType(SelectionOperation selectionOperation)
		{
			NonCaseDataAccessed();

			// Here the inclusion type is IncludeEventTypes rather than IncludeEvents.
			bool inclusion = selectionOperation.Type == SelectionOperation.ConfigurationExpressionType.IncludeEventTypes;
			string inverse = inclusion ? "IncludeOnlyValues" : "ExcludeValues";

			foreach (var item in selectionOperation.Items)
			{
				// The filter builder is created for every item, and it supplies the event type
				// column used in the generated call.
				var filterExpressionBuilder = SelectionItemFilterBuilder.Create(this, item);
				switch (item.Type)
				{
					case SelectionItem.ConfigurationSelectionType.EventType:
						IEnumerable<object> values = item.StringifiedValues == null ? item.Values : item.StringifiedValues.Select(SimpleDataTable.GetObjectFromSerializableCellValue);
						AddRootExpression(filterExpressionBuilder.GenerateFilterExpression($"{(item.SourceData?.Events?.Expression != null ? $"{item.SourceData?.Events?.Expression}." : String.Empty)}{inverse}(\"{Encode(filterExpressionBuilder.EventTypeColumn)}\", {GenerateExpressionLanguageArray(values, true, false, false)})"));
						break;

					case SelectionItem.ConfigurationSelectionType.ExpressionValue:
						IncludeOnlyByExpressionValue(AggregationLevel.EventTypes, item, inclusion);
						break;

					default:
						throw new CalculationException($"Attempted to use unsupported selection item type {item.Type} for {selectionOperation.Type} selection operation in data frame-based KPI analysis", ExceptionCodes.NotSupportedOperation, null);
				}
			}
		}
	}
}
