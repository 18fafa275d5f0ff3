/*
 * Holds the parameters of a KPI analysis as string entries in the base settings dictionary and
 * turns them into an AnalysisConfiguration plus the minimum event-log preprocessing it needs.
 * GetConfigurationAndProcessingRequirements reads the "Configuration" entry first; when that is
 * empty it converts the simplified "QueryConfiguration" JSON instead. In that conversion each
 * DataDefinition builds a calculation-expression string and becomes a Value or Dimension, sharing
 * the preprocessing flags, initialization text, ordering list and column-name counters by
 * reference. The pieces are assembled into configuration JSON and deserialized again. A full
 * configuration is scanned expression by expression, and each expression's preprocessing flags are
 * ORed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils;
using Functions = Selvano.Utils.Functions;
using Selvano.Utils.Calc;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [Serializable]
    public class KpiAnalysisSettings : AnalysisSettings
    {
        #region Constructors

        /// <summary>
        /// Applies KPI defaults on top of the base defaults; parameters are set afterwards by
        /// callers or other constructors.
        /// </summary>
        public KpiAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public KpiAnalysisSettings(Translator translator = null) : base(translator)
        {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Defaults are applied before the parameters, so any parameter present in the sequence
        /// overrides the matching default value.
        /// </summary>
        public KpiAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            this.InitializeDefaultValues();
            this.InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Takes its values only through the base copy constructor; KPI defaults are not applied
        /// here.
        /// </summary>
        public KpiAnalysisSettings(VariationAnalysisSettings copyFrom) : base(copyFrom)
        {
        }

        /// <summary>
        /// The fields of an expression query as parameters, with the query itself as Configuration.
        /// </summary>
        public KpiAnalysisSettings(ExpressionQueryConfiguration configuration)
            : this(configuration.ToStringDictionary())
        {
            // Runs after the chained constructor has applied the dictionary, so this entry
            // replaces any "Configuration" value that came from it and takes priority over
            // QueryConfiguration when the configuration is read.
            this["Configuration"] = Newtonsoft.Json.JsonConvert.SerializeObject(configuration);
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        protected KpiAnalysisSettings(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Matches the MaximumCount set in InitializeDefaultValues.
        /// </summary>
        public override int GetDefaultMaximumCount() => 1000;

        protected override string GetDefaultSheetName() => "KPI";

        /// <summary>
        /// Write-only; the stored "Configuration" value is read through GetParameterValue in
        /// GetConfigurationAndProcessingRequirements, where a non-empty value wins over
        /// QueryConfiguration.
        /// </summary>
        public string Configuration
        {
            set
            {
                this["Configuration"] = value;
            }
        }
        
        public string QueryConfiguration
        {
            get
            {
                // Returns an empty string when the entry is absent;
                // ConvertSimplifiedConfigurationToConfiguration then yields null and no
                // configuration can be built from it.
                return Functions.GetParameterValue(this, "QueryConfiguration", "", true);
            }
            set
            {
                this["QueryConfiguration"] = value;
            }
        }

        /// <summary>
        /// Whether the query may run on SQL data frames instead of loading the event log.
        /// </summary>
        public bool PreferSqlDataFrame => Functions.GetParameterValue(this, "PreferSqlDataFrame", false);

        /// <summary>
        /// A result is user-specific when it reads a model or view (in-model permissions filter
        /// them per user) or its configuration refers to the current user.
        /// </summary>
        public bool IsAnalysisResultUserSpecific()
        {
            // Builds the whole configuration, so it throws the same error as
            // GetConfigurationAndProcessingRequirements when neither configuration entry is set;
            // for the simplified form the JSON searched is the generated text.
            GetConfigurationAndProcessingRequirements(out _, out var configurationJson);
            // The ordinal search matches "CurrentUser" anywhere in the JSON text, including inside
            // string literals or longer names.
            return ModelId.HasValue || ViewId.HasValue || configurationJson.Contains("CurrentUser", StringComparison.Ordinal);
        }

        public CalculationContextType ContextType
        {
            get
            {
                // Table is the fallback when a model or view id is set and Database otherwise; an
                // explicit "ContextType" entry overrides either.
                var type = ModelId.HasValue || ViewId.HasValue ? CalculationContextType.Table : CalculationContextType.Database;
                return Functions.GetParameterValueAsEnum(this, "ContextType", type);
            }
            set
            {
                this["ContextType"] = value.ToString();
            }
        }

        /// <summary>
        /// Sealed because the constructors call it, so no subclass can change what construction
        /// runs.
        /// </summary>
        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();

            // MaximumCount is 1000 and ShowAll false unless a later parameter overrides them.
            this.MaximumCount = 1000;
            this.ShowAll = false;
        }

        protected override string GetAnalysisName() => "KPI Analysis";

        protected override AnalysisType GetDefaultAnalysisType() => AnalysisType.KPI;

        /// <summary>
        /// Variables are stored as dictionary entries whose keys carry the "Variable_" prefix; the
        /// getter builds a new dictionary each time, so editing the returned dictionary does not
        /// change the settings.
        /// </summary>
        public Dictionary<string, string> VariableDefinitions
        {
            get
            {
                Dictionary<string, string> vars = new Dictionary<string, string>();
                foreach (string key in this.Keys)
                {
                    // Case-sensitive prefix test; for example the key "Variable_Region" yields the
                    // variable "Region".
                    if (key.StartsWith("Variable_"))
                    {
                        string var = key.Substring("Variable_".Length);
                        vars[var] = this[key];
                    }
                }
                return vars;
            }
            set
            {
                // Removes every existing variable before adding the new ones, so the setter
                // replaces the whole set instead of merging into it.
                foreach (var key in this.VariableDefinitions.Keys.ToArray())
                {
                    Remove("Variable_" + key);
                }
                foreach (var item in value)
                {
                    this["Variable_" + item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// Adds a variable that can be used in Expressions and Templates.
        /// </summary>
        /// <param name="name">Variable's name without braces.</param>
        /// <param name="value">Variable's value</param>
        public void AddVariable(string name, string value)
        {
            // Writes straight to the prefixed key, so adding an existing name overwrites its
            // value.
            this["Variable_" + name] = value;
        }

        /// <summary>
        /// Shape of the QueryConfiguration JSON, deserialized by
        /// ConvertSimplifiedConfigurationToConfiguration and turned field by field into Values and
        /// Dimensions.
        /// </summary>
        public class SimplifiedAnalysisConfiguration
        {
            public enum RootType
            {
                Cases = 1
            };

            /// <summary>
            /// First maps to Min and Last to Max in ApplyAggregationFunction, the same as Minimum
            /// and Maximum; Unknown makes it throw.
            /// </summary>
            public enum AggregationType
            {
                Unknown = 0,
                Average,
                Median,
                First,
                Last,
                Maximum,
                Minimum,
                Sum,
                Count,
                UniqueCount,
                ListAll,
                ListUnique,
                ListAllSortedAlphabetically,
                ListUniqueSortedAlphabetically
            };

            public enum TimeUnitType
            {
                Unknown = 0,
                Ticks,
                Milliseconds,
                Seconds,
                Minutes,
                Hours,
                Days,
                Weeks,
                Fortnights,
                Months,
                Quarters,
                HalfYears,
                Years
            };

            /// <summary>
            /// Picks which case timestamp CaseTime reads; Unknown makes
            /// GetTimeStampSourceExpression throw.
            /// </summary>
            public enum CaseTimeStampSource
            {
                Unknown = 0,
                StartTime,
                EndTime
            };

            /// <summary>
            /// Translated by ApplyPeriodTranslation into a display expression and, for most
            /// members, a separate ordering expression.
            /// </summary>
            public enum PeriodType
            {
                Unknown = 0,
                Year,
                HalfYearAndYear,
                HalfYearName,
                QuarterAndYear,
                QuarterName,
                MonthOfYear,
                MonthName,
                FirstDateOfWeekFormatted,
                FirstDateOfWeek,
                DateFormatted,
                Date,
                DayOfMonth,
                DayOfWeek,
                DayNumberOfWeek,
                DateAndHourFormatted,
                DateAndHour,
                HourFormatted,
                Hour,
                AccurateTimeFormatted,
                AccurateTime,
                AccurateTimeTicks
            };

            /// <summary>
            /// One column of the simplified query: Type selects the base expression, a non-null
            /// Aggregation makes it a value column, and a null Aggregation makes it a dimension.
            /// </summary>
            public class DataDefinition
            {
                public enum DataType
                {
                    Unknown = 0,
                    /// <summary>
                    /// All produces no column; it only marks that rows should be grouped when no
                    /// real dimension exists.
                    /// </summary>
                    All,
                    CaseCount,
                    CasePercentage,
                    CaseDuration,
                    CaseId,
                    FlowDuration,
                    DurationBetweenEventTypes,
                    NumericCaseAttribute,
                    NumericEventAttribute,

                    CaseAttribute,
                    EventAttribute,

                    CaseTime,
                    EventOccurrenceTime,

                    Variation,
                    EventCount,
                    CaseCountPerTimeUnit,
                };

                public DataType Type;
                /// <summary>
                /// Null means the field becomes a grouping dimension; a value means it becomes an
                /// aggregated value column.
                /// </summary>
                public AggregationType? Aggregation;
                public string CaseAttributeName;
                public TimeUnitType TimeUnit;
                /// <summary>
                /// Only used for the types that convert durations into time units; other types
                /// ignore it.
                /// </summary>
                public int? NumberOfDecimals;

                public CaseTimeStampSource TimeStampSource;
                public PeriodType Period;

                public string EventType;
                /// <summary>
                /// Aggregates the several per-case results of event-based types into one value per
                /// case, with _remove as the default.
                /// </summary>
                public AggregationType InternalAggregation;

                public string StartEventType;
                public string EndEventType;
                public string EventAttributeName;

                /// <summary>
                /// Any direction other than None adds an explicit Order entry for this column.
                /// </summary>
                public SortDirection SortDirection;

                /// <summary>
                /// Returns true with val set for a value column, false with dim set for a
                /// dimension, and false with both null for the All type. The ref parameters collect
                /// state across all fields of one query: preprocessing flags are ORed in,
                /// initialization text is appended, orderings are added and column-name counters
                /// are updated.
                /// </summary>
                internal bool ConvertToCalcObject(
                    ref EventAnalysis.PreProcessTypes minimumPreProcessTypes,
                    out Value val, out Dimension dim,
                    ref bool requiresTotalCount, ref string initializations, ref ICollection<Order> ordering,
                    IDictionary<string, int> colNames)
                {
                    val = null;
                    dim = null;
                    string expr;
                    // Stays null unless a period translation supplies an ordering expression.
                    var orderingExpr = null as string;
                    var isWithTimeUnits = false;

                    switch (Type)
                    {
                        // Both outputs stay null; the caller reads this as an All dimension.
                        case DataType.All: return false;
                        case DataType.CaseId: expr = "_.Name"; break;
                        case DataType.CaseCount: expr = "1"; break;
                        // Per case this is 100/TotalCount, and ApplyAggregation later multiplies
                        // it by the group's Count(_); for example 25 cases out of 200 gives 25 *
                        // 100/200 = 12.5.
                        case DataType.CasePercentage: expr = "100/TotalCount"; requiresTotalCount = true; break;

                        case DataType.CaseDuration:
                            // For example Hours gives "_.Duration.TotalHours".
                            expr = ApplyTimeUnitTranslation(TimeUnit, "_.Duration");
                            isWithTimeUnits = true;
                            break;

                        case DataType.CaseTime:
                            {
                                expr = GetTimeStampSourceExpression(TimeStampSource);
                                // For example StartTime with Year gives "(_.StartTime).Year";
                                // name-only periods return a template with a {0} placeholder that
                                // is filled in later.
                                expr = ApplyPeriodTranslation(Period, expr, out orderingExpr);
                                break;
                            }

                        // Per case this is one over the case's own span in the chosen unit; Catch
                        // supplies null as the fallback for the division. With grouping,
                        // ApplyAggregation replaces it with a group-wide rate.
                        case DataType.CaseCountPerTimeUnit:
                            expr = "(_.EndTime - _.StartTime)";
                            expr = ApplyTimeUnitTranslation(TimeUnit, expr);
                            expr = "Catch(1.0 / (" + expr + "), null)";
                            isWithTimeUnits = true;
                            break;

                        case DataType.CaseAttribute:
                        case DataType.NumericCaseAttribute:
                            // An empty name yields the literal "null" expression, which
                            // ApplyAggregation leaves unwrapped.
                            if (string.IsNullOrEmpty(CaseAttributeName))
                            {
                                expr = NullExpression;
                            }
                            else
                            {
                                // Quotes in the name are escaped so it stays inside the string
                                // literal; for example a name with an embedded quote is written
                                // with a backslash before that quote.
                                expr = "_.Attribute(\"" + ConvertToEscapedString(CaseAttributeName) + "\")";
                            }
                            break;

                        case DataType.EventCount:
                            // The flags are ORed, so each field can only add to what earlier
                            // fields required.
                            minimumPreProcessTypes |= EventAnalysis.PreProcessTypes.CaseEvents;
                            expr = "Count(_.Events)";
                            break;

                        case DataType.EventOccurrenceTime:
                            {
                                minimumPreProcessTypes |= (EventAnalysis.PreProcessTypes.CaseEvents |
                                                           EventAnalysis.PreProcessTypes.FlowsAndEventTypes);
                                if (string.IsNullOrEmpty(EventType))
                                {
                                    expr = NullExpression;
                                }
                                else
                                {
                                    expr = "EventTimeStampsByType(\"" + ConvertToEscapedString(EventType) + "\")";
                                    // Reduces the event timestamps of that type to one value per
                                    // case before the period translation is applied.
                                    expr = ApplyInternalAggregationFunction(InternalAggregation, expr);
                                    // The period translation wraps the aggregated timestamp, and
                                    // _.Catch supplies _remove as its fallback.
                                    expr = "_.Catch(" + ApplyPeriodTranslation(Period, expr, out orderingExpr) + ", _remove)";
                                }
                                break;
                            }

                        case DataType.Variation:
                            minimumPreProcessTypes |= EventAnalysis.PreProcessTypes.CaseEvents;
                            // Joins the case's event type names in order, for example "A ➜ B ➜ C".
                            expr = "StringJoin(\" ➜ \", _.Events.TypeName)";
                            break;

                        case DataType.EventAttribute:
                        case DataType.NumericEventAttribute:
                            {
                                minimumPreProcessTypes |= EventAnalysis.PreProcessTypes.CaseEvents;
                                if (string.IsNullOrEmpty(EventAttributeName))
                                {
                                    expr = NullExpression;
                                }
                                else
                                {
                                    // Reads the attribute from every event of the case, and the
                                    // internal aggregation reduces those values to one.
                                    expr = "_.Events.Attribute(\"" + ConvertToEscapedString(EventAttributeName) + "\")";
                                    expr = ApplyInternalAggregationFunction(InternalAggregation, expr);
                                }
                                break;
                            }

                        case DataType.FlowDuration:
                            {
                                minimumPreProcessTypes |= (EventAnalysis.PreProcessTypes.Variations |
                                                           EventAnalysis.PreProcessTypes.FlowOccurrences);
                                if (string.IsNullOrEmpty(StartEventType) || string.IsNullOrEmpty(EndEventType))
                                {
                                    expr = NullExpression;
                                }
                                else
                                {
                                    // Keeps only flows whose From and To events exist and have the
                                    // requested types, then takes each flow's duration.
                                    expr =
                                        "_.FlowOccurrences.Where(!IsNull(From) && From.TypeName==\"" + ConvertToEscapedString(StartEventType) +
                                        "\" && !IsNull(To) && To.TypeName==\"" + ConvertToEscapedString(EndEventType) + "\").(To.Timestamp - From.Timestamp)";
                                    expr = ApplyTimeUnitTranslation(TimeUnit, expr);
                                    // The time unit is applied to every flow duration before the
                                    // internal aggregation combines them per case.
                                    expr = ApplyInternalAggregationFunction(InternalAggregation, expr);
                                    isWithTimeUnits = true;
                                }
                                break;
                            }

                        case DataType.DurationBetweenEventTypes:
                            {
                                minimumPreProcessTypes |= (EventAnalysis.PreProcessTypes.CaseEvents |
                                                           EventAnalysis.PreProcessTypes.FlowsAndEventTypes);
                                if (string.IsNullOrEmpty(StartEventType) || string.IsNullOrEmpty(EndEventType))
                                {
                                    expr = NullExpression;
                                }
                                else
                                {
                                    // Defines a helper function in the root expression. The quotes
                                    // are written as \" because the text ends up inside the JSON
                                    // string of "Root". Each field of this type appends another
                                    // copy of the definition.
                                    initializations +=
                                        "Def(\\\"DurationBetweenEventTypes\\\", \\\"c\\\", \\\"et1\\\", \\\"et2\\\", " +
                                        "c.If(Count(EventsByType(et1)) > 0 && Count(EventsByType(et2)) > 0, (LastEvent.RecursiveFind(PreviousInCase, TypeName == et2)[0].TimeStamp - FirstEvent.RecursiveFind(NextInCase, TypeName == et1)[0].TimeStamp), _remove)" +
                                        ");";
                                    // Calls the helper defined above with the case and both
                                    // escaped event type names.
                                    expr = "_.DurationBetweenEventTypes(_, \"" + ConvertToEscapedString(StartEventType) + "\", \"" + ConvertToEscapedString(EndEventType) + "\")";
                                    expr = ApplyTimeUnitTranslation(TimeUnit, expr);
                                    isWithTimeUnits = true;
                                }
                                break;
                            }

                        default: expr = "_.ToString()"; break;
                    }

                    // Rounding is applied only to time-unit results; for example NumberOfDecimals
                    // 2 gives "(expr).Round(2)".
                    if (isWithTimeUnits && NumberOfDecimals != null)
                    {
                        expr = string.Format("({0}).Round({1})", expr, NumberOfDecimals);
                    }

                    // Repeated types get numbered names: the first CaseCount is "CaseCount" with
                    // counter 1, the second finds 1, raises it to 2 and becomes "CaseCount_2", and
                    // the third becomes "CaseCount_3".
                    string colName = Type.ToString();
                    if (colNames.TryGetValue(colName, out var existing))
                    {
                        colNames[colName] = ++existing;
                        colName = $"{colName}_{existing}";
                    }
                    else
                    {
                        existing = 1;
                    }

                    // Records the counter under the final name as well, so the suffixed name is
                    // also known to later fields.
                    colNames[colName] = existing;

                    // Explicit sorts are added in field order, ahead of the ascending dimension
                    // orders the caller appends later.
                    if (SortDirection != SortDirection.None)
                    {
                        ordering.Add(new Order {Direction = SortDirection, Name = colName});
                    }

                    if (Aggregation != null)
                    {
                        val = new Value
                        {
                            Type = Selvano.Utils.Calc.ValueType.Single,
                            Name = colName,
                            Expression = string.Format(expr, "(" + orderingExpr + ")")
                        };
                        dim = null;
                        return true;
                    }

                    // For dimensions a {0} placeholder becomes OrderingValue, so the label is
                    // computed from the ordering value. For example, with QuarterName a case in
                    // month 8 has ordering Floor(7/3) = 2 and is labelled "Q" + 3 = "Q3".
                    dim = new Dimension
                    {
                        Name = colName,
                        Expression = string.Format(expr, "OrderingValue")
                    };
                    val = null;
                    if (orderingExpr != null)
                    {
                        // Only set when the period produced one, so the dimension sorts
                        // chronologically while it displays text.
                        dim.OrderingExpression = orderingExpr;
                    }
                    return false;
                }

                /// <summary>
                /// Changes and returns the same Value object. The caller uses it only when rows are
                /// grouped, and only for value columns, so Aggregation is non-null when the default
                /// branch reads it.
                /// </summary>
                public Value ApplyAggregation(Value val)
                {
                    // A field whose expression is the literal null stays null rather than being
                    // aggregated.
                    if (val.Expression == NullExpression)
                    {
                        return val;
                    }

                    switch (Type)
                    {
                        case DataType.CaseCount:
                            // The per-case "1" is replaced by the number of rows in the group.
                            val.Expression = "Count(_)";
                            break;

                        case DataType.CasePercentage:
                            val.Expression = "Count(_) * " + val.Expression;
                            break;

                        case DataType.CaseCountPerTimeUnit:
                            // The group's rate is its count divided by the span from earliest
                            // start to latest end; for example 60 cases over 30 days in Days gives
                            // 2.
                            val.Expression = "(Max(_.EndTime) - Min(_.StartTime))";
                            val.Expression = ApplyTimeUnitTranslation(TimeUnit, val.Expression);
                            val.Expression = "Catch(Count(_) / (" + val.Expression + "), null)";
                            break;

                        default:
                            // The default value is the literal null, unlike the _remove default
                            // that the internal per-case aggregation uses.
                            val.Expression = ApplyAggregationFunction(Aggregation.Value, val.Expression, NullExpression);
                            break;
                    }

                    return val;
                }
            }

            /// <summary>
            /// The literal expression text for a missing input, also compared by ApplyAggregation
            /// to skip aggregation.
            /// </summary>
            const string NullExpression = "null";

            public RootType Root;
            /// <summary>
            /// May be null in the JSON; the conversion then produces no columns.
            /// </summary>
            public List<DataDefinition> Fields;
            /// <summary>
            /// Null becomes 10000 rows in the generated configuration.
            /// </summary>
            public long? MaximumRowCount;

            /// <summary>
            /// Months, Quarters, HalfYears and Years use fixed day counts of 30, 90, 180 and 365.
            /// Ticks, Fortnights and Unknown throw.
            /// </summary>
            private static string ApplyTimeUnitTranslation(TimeUnitType timeUnit, string expression)
            {
                // For example Weeks on "_.Duration" gives "_.Duration.(TotalDays / 7)".
                switch (timeUnit)
                {
                    case TimeUnitType.Milliseconds:
                        return expression + ".TotalMilliseconds";
                    case TimeUnitType.Seconds:
                        return expression + ".TotalSeconds";
                    case TimeUnitType.Minutes:
                        return expression + ".TotalMinutes";
                    case TimeUnitType.Hours:
                        return expression + ".TotalHours";
                    case TimeUnitType.Days:
                        return expression + ".TotalDays";
                    case TimeUnitType.Weeks:
                        return expression + ".(TotalDays / 7)";
                    case TimeUnitType.Months:
                        return expression + ".(TotalDays / 30)";
                    case TimeUnitType.Quarters:
                        return expression + ".(TotalDays / 90)";
                    case TimeUnitType.HalfYears:
                        return expression + ".(TotalDays / 180)";
                    case TimeUnitType.Years:
                        return expression + ".(TotalDays / 365)";
                    default:
                        throw CalculationError.Make("Unsupported time unit");
                }
            }

            /// <summary>
            /// The default value is passed as the second argument of Average, Median, Max, Min and
            /// Sum; Count and the list forms take no default.
            /// </summary>
            private static string ApplyAggregationFunction(AggregationType aggregation, string expression, string defaultValue = NullExpression)
            {
                switch (aggregation)
                {
                    case AggregationType.Average:
                        return "Average(" + expression + ", " + defaultValue + ")";
                    case AggregationType.Median:
                        return "Median(" + expression + ", " + defaultValue + ")";
                    case AggregationType.Last:
                    case AggregationType.Maximum:
                        return "Max(" + expression + ", " + defaultValue + ")";
                    case AggregationType.First:
                    case AggregationType.Minimum:
                        return "Min(" + expression + ", " + defaultValue + ")";
                    case AggregationType.Sum:
                        return "Sum(" + expression + ", " + defaultValue + ")";
                    case AggregationType.Count:
                        return "Count(" + expression + ")";
                    case AggregationType.UniqueCount:
                        return "Count(Distinct(" + expression + "))";
                    case AggregationType.ListAll:
                        return "StringJoin(\", \", " + expression + ")";
                    case AggregationType.ListUnique:
                        return "StringJoin(\", \", Distinct(" + expression + "))";
                    case AggregationType.ListAllSortedAlphabetically:
                        return "StringJoin(\", \", OrderByValue(" + expression + "))";
                    case AggregationType.ListUniqueSortedAlphabetically:
                        return "StringJoin(\", \", OrderByValue(Distinct(" + expression + ")))";
                    default:
                        throw CalculationError.Make("Unsupported aggregation function");
                }
            }

            /// <summary>
            /// Passes _remove instead of null as the default for the per-case aggregation of
            /// several events.
            /// </summary>
            private static string ApplyInternalAggregationFunction(AggregationType aggregation, string expression)
            {
                return ApplyAggregationFunction(aggregation, expression, "_remove");
            }

            private static string GetTimeStampSourceExpression(CaseTimeStampSource source)
            {
                switch (source)
                {
                    case CaseTimeStampSource.StartTime: return "_.StartTime";
                    case CaseTimeStampSource.EndTime: return "_.EndTime";
                    default: throw CalculationError.Make("Unsupported case time stamp source");
                }
            }

            /// <summary>
            /// Returns the display expression. When the displayed text or number would not sort in
            /// time order, it also sets an ordering expression. Name-only periods return a "{0}"
            /// template that ConvertToCalcObject fills with the ordering value; for example
            /// HalfYearAndYear puts month 3 in "H1/" plus the year with ordering Year + 0, and
            /// month 9 in "H2/" plus the year with ordering Year + 0.5.
            /// </summary>
            private static string ApplyPeriodTranslation(PeriodType period, string expression, out string orderingExpression)
            {
                orderingExpression = null;

                switch (period)
                {
                    case PeriodType.Year: return "(" + expression + ").Year";
                    case PeriodType.HalfYearAndYear:
                        orderingExpression = "(" + expression + ").(_.Year + Floor((_.Month - 1) / 6) * 0.5)";
                        return "(" + expression + ").(\"H\" + (Floor((_.Month-1)/6)+1) + \"/\" + _.Year)";
                    case PeriodType.HalfYearName:
                        orderingExpression = "(" + expression + ").(Floor((_.Month - 1) / 6))";
                        return "{0}.(\"H\" + (_+1))";
                    case PeriodType.QuarterAndYear:
                        orderingExpression = "(" + expression + ").(_.Year + Floor((_.Month-1)/3)*0.25)";
                        return "(" + expression + ").(\"Q\" + (Floor((_.Month-1)/3)+1) + \"/\" + _.Year)";
                    case PeriodType.QuarterName:
                        orderingExpression = "(" + expression + ").(Floor((_.Month-1)/3))";
                        return "{0}.(\"Q\" + (_+1))";
                    case PeriodType.MonthOfYear:
                        orderingExpression = "(" + expression + ").(_.Year + (_.Month-1)/12)";
                        return "(" + expression + ").(\"\" + If(_.Month < 10, \"0\", \"\") + _.Month + \"/\" + _.Year)";
                    case PeriodType.MonthName:
                        orderingExpression = "(" + expression + ").Month";
                        // Ordering is the month number 1 to 12, and the label indexes the list at
                        // month minus one, so 1 gives "Jan".
                        return "{0}.GetAt(_ - 1, [\"Jan\",\"Feb\",\"Mar\",\"Apr\",\"May\",\"Jun\",\"Jul\",\"Aug\",\"Sep\",\"Oct\",\"Nov\",\"Dec\"])";
                    case PeriodType.FirstDateOfWeekFormatted:
                        orderingExpression = "(" + expression + ").Round(TimeSpan(7))";
                        return "{0}.(\"\" + If(_.Day < 10, \"0\", \"\") + _.Day + \"/\" + If(_.Month < 10, \"0\", \"\") + _.Month + \"/\" + _.Year)";
                    case PeriodType.FirstDateOfWeek:
                        return "(" + expression + ").Round(TimeSpan(7))";
                    case PeriodType.DateFormatted:
                        orderingExpression = "(" + expression + ").(\"\" + _.Year + If(_.Month < 10, \"0\", \"\") + _.Month + If(_.Day < 10, \"0\", \"\") + _.Day)";
                        return "(" + expression + ").(\"\" + If(_.Day < 10, \"0\", \"\") + _.Day + \"/\" + If(_.Month < 10, \"0\", \"\") + _.Month + \"/\" + _.Year)";
                    case PeriodType.Date: return "(" + expression + ").DateTime(Year, Month, Day)";
                    case PeriodType.DayOfMonth: return "(" + expression + ").Day";
                    case PeriodType.DayOfWeek:
                        orderingExpression = "(" + expression + ").((_.Round(TimeSpan(1)) - _.Round(TimeSpan(7))).TotalDays)";
                        // The ordering value is a day count derived from two roundings of the
                        // timestamp, and the label shifts it by 3 before indexing the eight-entry
                        // name list.
                        return "{0}.GetAt(Round(_ + 3, 0), [\"Mon\",\"Tue\",\"Wed\",\"Thu\",\"Fri\",\"Sat\",\"Sun\",\"Sun\"])";
                    case PeriodType.DayNumberOfWeek:
                        return "(" + expression + ").(Round((_.Round(TimeSpan(1)) - _.Round(TimeSpan(7))).TotalDays + 3, 0))";
                    case PeriodType.DateAndHourFormatted:
                        orderingExpression = "(" + expression + ").(\"\" + _.Year + If(_.Month < 10, \"0\", \"\") + _.Month + If(_.Day < 10, \"0\", \"\") + _.Day + If(_.Hour < 10, \"0\", \"\") + _.Hour)";
                        return "(" + expression + ").(\"\" + If(_.Hour < 10, \"0\", \"\") + _.Hour + \":00 \"+ If(_.Day < 10, \"0\", \"\") + _.Day + \"/\" + If(_.Month < 10, \"0\", \"\") + _.Month + \"/\" + _.Year)";
                    case PeriodType.DateAndHour: return "(" + expression + ").DateTime(_.Year, _.Month, _.Day, _.Hour)";
                    case PeriodType.HourFormatted:
                        orderingExpression = "(" + expression + ").Hour";
                        return "{0}.(\"\" + If(_ < 10, \"0\", \"\") + _ + \":00-\" + If((_ + 1) < 10, \"0\", \"\") + (_ + 1) + \":00\")";
                    case PeriodType.Hour: return "(" + expression + ").Hour";
                    case PeriodType.AccurateTimeFormatted:
                        orderingExpression = "(" + expression + ").Ticks";
                        return "(" + expression + ").(\"\" + If(_.Hour < 10, \"0\", \"\") + _.Hour + \":\" + (\"\" + If(_.Minute < 10, \"0\", \"\") + _.Minute + \":\" + (\"\" + If(_.Second < 10, \"0\", \"\") + _.Second + \".\" + _.Millisecond + \" \" + If(_.Day < 10, \"0\", \"\") + _.Day + \"/\" + If(_.Month < 10, \"0\", \"\") + _.Month + \"/\" + _.Year)))";
                    case PeriodType.AccurateTime: return "(" + expression + ")";
                    case PeriodType.AccurateTimeTicks: return "(" + expression + ").Ticks";
                    default: throw CalculationError.Make("Unsupported period type");
                }
            }
        }

        /// <summary>
        /// Escapes only double quotes by prefixing a backslash, so the text can sit inside a quoted
        /// calculation-expression literal; null returns null.
        /// </summary>
        public static string ConvertToEscapedString(string str)
        {
            return str?.Replace("\"", "\\\"");
        }

        /// <summary>
        /// Starts from the Cases preprocessing level and lets each field add its flags. Empty input
        /// returns null, which the caller turns into an error.
        /// </summary>
        private string ConvertSimplifiedConfigurationToConfiguration(string simplified, out EventAnalysis.PreProcessTypes minimumPreProcessTypesOut)
        {
            var minimumPreProcessTypes = EventAnalysis.PreProcessTypes.Cases;
            if (string.IsNullOrEmpty(simplified))
            {
                minimumPreProcessTypesOut = minimumPreProcessTypes;
                return null;
            }

            var analysis = Newtonsoft.Json.JsonConvert.DeserializeObject<SimplifiedAnalysisConfiguration>(simplified);

            // The root is always Cases; initializations are prepended to it below.
            var root = "Cases";
            var initializations = "";
            var requiresTotalCount = false;

            var dimensions = new List<Tuple<SimplifiedAnalysisConfiguration.DataDefinition, Dimension>>();
            var values = new List<Tuple<SimplifiedAnalysisConfiguration.DataDefinition, Value>>();

            ICollection<Order> ordering = new List<Order>();

            var dimensionsArr = null as string;
            var hasAllDimension = false;
            var colNames = new Dictionary<string, int>();
            var colOrdering = new List<string>();

            // Fields are converted in order, so column numbering, explicit sorts and the column
            // ordering all follow the JSON field order.
            analysis.Fields?.Each((item, index) =>
            {
                if (item.ConvertToCalcObject(ref minimumPreProcessTypes, out var val, out var dim,
                    ref requiresTotalCount, ref initializations, ref ordering, colNames))
                {
                    colOrdering.Add(val.Name);
                    values.Add(new Tuple<SimplifiedAnalysisConfiguration.DataDefinition, Value>(item, val));
                }
                else if (dim != null)
                {
                    colOrdering.Add(dim.Name);
                    dimensions.Add(new Tuple<SimplifiedAnalysisConfiguration.DataDefinition, Dimension>(item, dim));
                }
                else
                {
                    // The All field only matters when no real dimension exists.
                    hasAllDimension = true;
                }
            });

            var hasConfiguredDimensions = dimensions.Any();
            // An All field is ignored as soon as any real dimension is configured.
            hasAllDimension = hasAllDimension && !hasConfiguredDimensions;

            if (hasAllDimension)
            {
                // An empty dimension list still counts as grouping, so the values are aggregated
                // below; a "null" list leaves every value per case, without aggregation.
                dimensionsArr = "[]";
            }
            else if (!hasConfiguredDimensions)
            {
                dimensionsArr = "null";
            }
            else
            {
                dimensionsArr = Newtonsoft.Json.JsonConvert.SerializeObject(dimensions.Select(item => item.Item2));
            }

            // TotalCount is defined once even when several percentage fields need it, and after
            // any helper definitions the fields appended.
            initializations += requiresTotalCount ? "Let(\\\"TotalCount\\\", Count(" + root + "));" : "";
            var rootExpression = initializations + root;

            if (hasConfiguredDimensions)
            {
                // Every dimension gets an ascending order after the explicit ones; a dimension
                // that also set its own SortDirection appears twice.
                ordering = ordering.Concat(dimensions.Select(item => new Order { Direction = SortDirection.Ascending, Name = item.Item2.Name })).ToArray();
            }

            var orderingStr = Newtonsoft.Json.JsonConvert.SerializeObject(ordering);
            var columnOrderingStr = Newtonsoft.Json.JsonConvert.SerializeObject(colOrdering);
            // Values are aggregated only when rows are grouped, by real dimensions or by an All
            // field; otherwise their per-case expressions are kept.
            var valuesStr = Newtonsoft.Json.JsonConvert.SerializeObject(values.Select(item => (hasAllDimension || hasConfiguredDimensions) ? item.Item1.ApplyAggregation(item.Item2) : item.Item2));
            minimumPreProcessTypesOut = minimumPreProcessTypes;
            // Doubled braces are literal braces for string.Format. Root is the only placeholder
            // inside quotes, which is why the initialization text escapes its quotes; the others
            // take raw JSON.
            const string dataTable = "{{\"Root\": \"{0}\",\"Dimensions\": {1},\"Values\": {2},\"Ordering\": {3}, \"ColumnOrdering\": {4}, \"MaximumRowCount\": {5}}}";
            return string.Format(dataTable, rootExpression, dimensionsArr, valuesStr, orderingStr, columnOrderingStr, analysis.MaximumRowCount ?? 10000);
        }

        /// <summary>
        /// The out configurationJson is either the stored configuration or the JSON generated from
        /// QueryConfiguration. The returned object is never null, because both branches throw
        /// instead.
        /// </summary>
        public AnalysisConfiguration GetConfigurationAndProcessingRequirements(
            out EventAnalysis.PreProcessTypes outMinimumPreProcessTypes, out string configurationJson)
        {
            EventAnalysis.PreProcessTypes minimumPreProcessTypes;

            configurationJson = Functions.GetParameterValue(this, "Configuration", "", true);
            if (string.IsNullOrEmpty(configurationJson))
            {
                // The simplified conversion also reports the preprocessing flags, so no expression
                // scan is needed on this branch.
                configurationJson = ConvertSimplifiedConfigurationToConfiguration(QueryConfiguration, out minimumPreProcessTypes);
                var config = configurationJson == null
                    ? null
                    : Newtonsoft.Json.JsonConvert.DeserializeObject<AnalysisConfiguration>(configurationJson);

                if (config == null)
                {
                    throw UnsupportedOperation.Make("Configuration needs to be defined for KPI analysis");
                }

                outMinimumPreProcessTypes = minimumPreProcessTypes;
                return config;
            }
            else
            {
                // A full configuration starts from None, so its flags come only from the
                // expressions it contains.
                minimumPreProcessTypes = EventAnalysis.PreProcessTypes.None;
                var config = Newtonsoft.Json.JsonConvert.DeserializeObject<AnalysisConfiguration>(configurationJson);

                if (config == null)
                {
                    throw UnsupportedOperation.Make("Configuration needs to be defined for KPI analysis");
                }

                // Each non-empty expression is analysed separately and its flags ORed in. The
                // description is passed as a delegate, so the text is built only if the callee
                // invokes it.
                if (!String.IsNullOrEmpty(config.Root))
                {
                    minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(config.Root,
                        () => "root expression of a KPI analysis.");
                }

                // Dimensions may be null, in which case nothing is scanned for them.
                config.Dimensions?.Each(item =>
                {
                    if (!String.IsNullOrEmpty(item.AggregationExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.AggregationExpression,
                            () => "aggregation expression of dimension column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.Expression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.Expression,
                            () => "expression of dimension column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.OrderingExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.OrderingExpression,
                            () => "ordering expression of value column named \"" + item.Name + "\"");
                    }
                });

                // Every expression property of each value column is scanned, so any of them can
                // raise the required preprocessing.
                config.Values?.Each(item =>
                {
                    if (!String.IsNullOrEmpty(item.AggregationExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.AggregationExpression,
                            () => "aggregation expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.DefaultValueExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.DefaultValueExpression,
                            () => "default value expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.DimensionOrderExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.DimensionOrderExpression,
                            () => "dimension order expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.Expression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.Expression,
                            () => "expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.NameExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.NameExpression,
                            () => "name expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.PivotAggregationExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.PivotAggregationExpression,
                            () => "pivot aggregation expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.SelectionExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.SelectionExpression,
                            () => "selection expression of value column named \"" + item.Name + "\"");
                    }

                    if (!String.IsNullOrEmpty(item.ValueDimensionExpression))
                    {
                        minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                            item.ValueDimensionExpression,
                            () => "value dimension expression of value column named \"" + item.Name + "\"");
                    }
                });

                // The row initialization expression is scanned last; order does not change the
                // result because the flags are only ORed.
                if (!String.IsNullOrEmpty(config.RowInitExpression))
                {
                    minimumPreProcessTypes |= BaseContext.GetPreProcessTypesForExpression(
                        config.RowInitExpression,
                        () => "row initialization expression");
                }

                outMinimumPreProcessTypes = minimumPreProcessTypes;
                return config;
            }
        }
    }
}
