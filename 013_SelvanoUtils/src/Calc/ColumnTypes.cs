/*
 * Defines the column settings of a calculation: an abstract base holds a column's name,
 * expression, source-column mapping and output precision, and two concrete kinds, Dimension and
 * Value, add their own expressions. Each subclass copies itself through a chain of copy
 * constructors, and it compares and hashes by calling the base version first and then adding its
 * own fields. SetRoundingFunction turns whichever of NumberPrecision, DatetimeTruncation or
 * TimespanPrecision is set into a delegate stored on the target, and Value.Round applies that
 * delegate to each result. Parsed expressions and the rounding delegate are left out of JSON and
 * out of copies, so each new instance has to rebuild them. Order pairs a column name with a sort
 * direction.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Shared settings of every column kind. Subclasses must supply MakeCopy, and they extend
    /// Equals(ColumnDefinition, bool) and GetHashCode with their own fields. A new field added here
    /// therefore has to go into the copy constructor, the comparison and the hash together.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{this.Name} (source={this.SourceColumn})={this.Expression}")]
    public abstract class ColumnDefinition : IEquatable<ColumnDefinition>
    {
        public string Name;
        public string Expression;
        public string SourceColumn;
        public string OriginalColumn;
        public string ExternalExpression;
        public bool ExternalExpressionGeneratedInLevelDataSource;
        public AnalysisConfiguration ExpressionConfiguration;
        public bool IsHidden;
        public string ExpressionType;
        public Dictionary<string, object> ExpressionParameters;
        /// <summary>
        /// Points back at the definition a copy was made from. The copy constructor keeps the
        /// earliest definition in the chain, so copying a copy still points at the first source
        /// rather than at the intermediate copy.
        /// </summary>
        public ColumnDefinition BasedOnConfiguration;
        public string AggregationFunctionForOthersRow;
        public abstract ColumnDefinition MakeCopy(string name = null);
        public int? NumberPrecision { get; set; }
        public string DatetimeTruncation { get; set; }
        public string TimespanPrecision { get; set; }
        /// <summary>
        /// Built by SetRoundingFunction from the three precision settings. It is not serialized and
        /// the copy constructor does not copy it, so a copy rounds nothing until
        /// SetRoundingFunction is called on that copy.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Func<object, object> RoundingFunction { get; set; }


        protected ColumnDefinition() { }
        /// <summary>
        /// Copies every shared setting except ExternalExpressionGeneratedInLevelDataSource and
        /// RoundingFunction. ExpressionConfiguration is assigned directly, not duplicated.
        /// </summary>
        protected ColumnDefinition(ColumnDefinition other)
        {
            this.ExternalExpression = other.ExternalExpression;
            this.Expression = other.Expression;
            this.ExpressionConfiguration = other.ExpressionConfiguration;
            this.Name = other.Name;
            this.SourceColumn = other.SourceColumn;
            this.OriginalColumn = other.OriginalColumn;
            this.IsHidden = other.IsHidden;
            this.ExpressionType = other.ExpressionType;
            // If other is itself a copy, its own origin is kept instead of other, so the chain
            // stays one step deep.
            this.BasedOnConfiguration = other.BasedOnConfiguration ?? other;
            this.NumberPrecision = other.NumberPrecision;
            this.DatetimeTruncation = other.DatetimeTruncation;
            this.TimespanPrecision = other.TimespanPrecision;
            this.AggregationFunctionForOthersRow = other.AggregationFunctionForOthersRow;
            if (other.ExpressionParameters != null)
            {
                // The parameter dictionary is duplicated by a round trip through a JObject, so
                // edits to the copy's dictionary do not reach the source. The values come back as
                // the types Json.NET produces when it reads into object, and these can differ from
                // the originals: nested objects come back as JObject, for instance. A null
                // dictionary stays null.
                this.ExpressionParameters = JObject.FromObject(other.ExpressionParameters).ToObject<Dictionary<string, object>>();
            }
        }

        /// <summary>
        /// Compares two ColumnDefinition. If comparison does not include name property, ExternalExpressionGeneratedInLevelDataSource (used to hide expression in column view) is not compared.
        /// </summary>
        public virtual bool Equals(ColumnDefinition other, bool checkName)
        {
            if (ReferenceEquals(this, other))
                return true;

            // A match needs the same name only when checkName is true, plus equal shared
            // expression, source, visibility and precision settings. ExpressionType,
            // ExpressionParameters, BasedOnConfiguration and
            // ExternalExpressionGeneratedInLevelDataSource take no part, so two columns that
            // differ only in those count as equal. A null other falls through to false.
            if (other != null &&
                (!checkName || this.Name == other.Name) &&
                this.ExternalExpression == other.ExternalExpression &&
                this.Expression == other.Expression &&
                this.ExpressionConfiguration == other.ExpressionConfiguration &&
                this.SourceColumn == other.SourceColumn &&
                this.IsHidden == other.IsHidden &&
                this.OriginalColumn == other.OriginalColumn &&
                this.NumberPrecision == other.NumberPrecision &&
                this.DatetimeTruncation == other.DatetimeTruncation &&
                this.TimespanPrecision == other.TimespanPrecision &&
                this.AggregationFunctionForOthersRow == other.AggregationFunctionForOthersRow)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the label used for this column. A plain renamed column has a source column that
        /// differs from its name and no expression of its own; it is written as the encoded name
        /// and the encoded source joined by a quote, colon, quote sequence. Name "Sales" with
        /// SourceColumn "Amount" and no expression gives EncodeLabel("Sales") + the separator +
        /// EncodeLabel("Amount"). Setting an expression, or making SourceColumn null or equal to
        /// Name, gives just the encoded name.
        /// </summary>
        public string GetColumnWithRenameSupport()
        {
            if (this.Name != this.SourceColumn && this.SourceColumn != null && string.IsNullOrEmpty(this.Expression))
                return Functions.EncodeLabel(this.Name) + "\":\"" + Functions.EncodeLabel(this.SourceColumn);

            return Functions.EncodeLabel(this.Name);
        }

        /// <summary>
        /// Chooses one rounding rule from the target's settings, checking them in the order
        /// NumberPrecision, DatetimeTruncation, TimespanPrecision. The first non-null setting wins
        /// and the rest are ignored. When all three are null, the target's existing
        /// RoundingFunction is left as it is. Each delegate returns values of other types
        /// unchanged, so a numeric rule passes dates through, and a date rule passes numbers
        /// through. An unknown unit name throws CalculationException here, at setup, not later when
        /// values are rounded.
        /// </summary>
        public static void SetRoundingFunction(ISupportRounding target)
        {
            var np = target.NumberPrecision;
            if (np != null)
            {
                // A non-negative precision rounds to that many decimals, with halves going away
                // from zero: 2.345 at precision 2 gives 2.35. The delegate rereads
                // target.NumberPrecision on each call instead of using np, so a later change to
                // the digit count takes effect. A later switch to a negative value still runs this
                // branch. A number comes back as a double whatever numeric type came in, and
                // Math.Round throws ArgumentOutOfRangeException for more than 15 digits.
                if (np >= 0)
                {
                    target.RoundingFunction = value => value.IsNumber() ? Math.Round(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture), target.NumberPrecision!.Value, MidpointRounding.AwayFromZero) : value;
                }
                else
                {
                    target.RoundingFunction = value =>
                    {
                        if (!value.IsNumber())
                            return value;

                        var d = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                        // A negative precision rounds to tens, hundreds and so on by scaling down,
                        // rounding to a whole number and scaling back. At precision -2, mult is
                        // 0.01: 432 becomes 4.32, then 4, then 400. 250 becomes 2.5, then 3 (away
                        // from zero), then 300.
                        var mult = Math.Pow(10, target.NumberPrecision!.Value);
                        return Math.Round(d * mult, 0, MidpointRounding.AwayFromZero) / mult;
                    };
                }
            }
            else if (target.DatetimeTruncation != null)
            {
                // Unit names are matched case-insensitively through ToLowerInvariant, so "Quarter"
                // and "QUARTER" select the same rule. Each DateTime rule builds its result with
                // the DateTime constructor without a kind argument, so results are
                // DateTimeKind.Unspecified even for UTC input.
                switch (target.DatetimeTruncation.ToLowerInvariant())
                {
                    case "year":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, 1, 1);
                            else
                                return value;
                        };
                        break;
                    case "halfyear":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                            {
                                // Half years start in January or July: 15 September goes to 1
                                // July, and 30 June goes to 1 January.
                                int month = dt.Month >= 7 ? 7 : 1;
                                return new DateTime(dt.Year, month, 1);
                            }
                            else
                                return value;
                        };
                        break;
                    case "quarter":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                            {
                                // Integer division finds the quarter's first month. For August, (8
                                // - 1) / 3 is 2 and 3 * 2 + 1 is 7, so the date becomes 1 July.
                                // December gives 3 * 3 + 1 = 10, so 1 October.
                                var month = 3 * (((dt.Month - 1) / 3)) + 1;
                                return new DateTime(dt.Year, month, 1);
                            }
                            else
                                return value;
                        };
                        break;
                    case "month":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, dt.Month, 1);
                            else
                                return value;
                        };
                        break;
                    case "week":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                            {
                                // Weeks start on Monday. diff counts the days back to that Monday,
                                // and Sunday, which DayOfWeek numbers 0, is mapped to 6. A
                                // Wednesday has DayOfWeek 3 and moves back 2 days; a Sunday moves
                                // back 6 days to the Monday before it. The time of day is then
                                // dropped.
                                int diff = (dt.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)dt.DayOfWeek - 1);
                                var dt2 = dt.AddDays(-diff);
                                return new DateTime(dt2.Year, dt2.Month, dt2.Day);
                            }
                            else
                                return value;
                        };
                        break;
                    case "day":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, dt.Month, dt.Day);
                            else
                                return value;
                        };
                        break;
                    case "hour":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
                            else
                                return value;
                        };
                        break;
                    case "minute":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0);
                            else
                                return value;
                        };
                        break;
                    case "second":
                        target.RoundingFunction = value =>
                        {
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                            else
                                return value;
                        };
                        break;
                    case "millisecond":
                        target.RoundingFunction = value =>
                        {
                            // Keeps whole milliseconds and drops the sub-millisecond ticks, which
                            // every coarser rule above also drops.
                            if (value is DateTime dt)
                                return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
                            else
                                return value;
                        };
                        break;
                    default:
                        // "fortnight" also ends up here, since only the TimeSpan rules know it.
                        throw new CalculationException("Unsupported time unit: " + target.DatetimeTruncation);
                }
            }
            else if (target.TimespanPrecision != null)
            {
                // Durations are rounded to the nearest multiple of the unit, not truncated as
                // dates are. Math.Round's default midpoint rule is used, which sends exact halves
                // to the even multiple. Calendar units use fixed day counts: a year is 360 days, a
                // half year 180, a quarter 90 and a month 30.
                switch (target.TimespanPrecision.ToLowerInvariant())
                {
                    case "year":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays / 360.0) * 360.0);
                            else
                                return value;
                        };
                        break;
                    case "halfyear":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays / 180.0) * 180.0);
                            else
                                return value;
                        };
                        break;
                    case "quarter":
                        target.RoundingFunction = value =>
                        {
                            // A 45-day span sits exactly at 0.5 quarters and rounds to 0 under the
                            // even rule, while 135 days (1.5 quarters) rounds to 2, giving 180
                            // days.
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays / 90.0) * 90.0);
                            else
                                return value;
                        };
                        break;
                    case "month":
                        target.RoundingFunction = value =>
                        {
                            // A 200-day span: 200 / 30 is about 6.67, which rounds to 7, giving
                            // 210 days.
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays / 30.0) * 30.0);
                            else
                                return value;
                        };
                        break;
                    // A fourteen-day unit, available only for durations.
                    case "fortnight":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays / 14.0) * 14.0);
                            else
                                return value;
                        };
                        break;
                    case "week":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays / 7.0) * 7.0);
                            else
                                return value;
                        };
                        break;
                    // From day down to millisecond, the span is rounded on its own Total property:
                    // 1 day 13 hours (about 1.54 days) becomes 2 days at day precision, and 90.4
                    // seconds becomes 90 seconds at second precision.
                    case "day":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromDays(Math.Round(ts.TotalDays));
                            else
                                return value;
                        };
                        break;
                    case "hour":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromHours(Math.Round(ts.TotalHours));
                            else
                                return value;
                        };
                        break;
                    case "minute":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromMinutes(Math.Round(ts.TotalMinutes));
                            else
                                return value;
                        };
                        break;
                    case "second":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromSeconds(Math.Round(ts.TotalSeconds));
                            else
                                return value;
                        };
                        break;
                    case "millisecond":
                        target.RoundingFunction = value =>
                        {
                            if (value is TimeSpan ts)
                                return TimeSpan.FromMilliseconds(Math.Round(ts.TotalMilliseconds));
                            else
                                return value;
                        };
                        break;
                    default:
                        // Same failure as for an unknown date unit. The message shows the unit as
                        // given, before lower-casing.
                        throw new CalculationException("Unsupported time unit: " + target.TimespanPrecision);
                }
            }
        }


        /// <summary>
        /// The IEquatable&lt;ColumnDefinition&gt; comparison always includes the name. To ignore
        /// the name, call the two-argument overload with checkName false.
        /// </summary>
        public bool Equals(ColumnDefinition other)
        {
            return Equals(other, true);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a Dimension and a Value never compare equal
            // here even when their shared fields match. The typed overload then checks the fields.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ColumnDefinition)obj);
        }

        public override int GetHashCode()
        {
            // Hashes only fields that the name-checking comparison also uses, so equal columns get
            // equal hashes. Columns that match only when the name is ignored can still hash
            // differently, so a hash set or dictionary cannot find them by that looser match.
            var hc = new HashCode();

            hc.Add(Name);
            hc.Add(Expression);
            hc.Add(SourceColumn);
            hc.Add(OriginalColumn);
            hc.Add(ExternalExpression);
            hc.Add(ExpressionConfiguration);
            hc.Add(IsHidden);
            hc.Add(AggregationFunctionForOthersRow);

            hc.Add(NumberPrecision);
            hc.Add(DatetimeTruncation);
            hc.Add(TimespanPrecision);

            return hc.ToHashCode();
        }
    }

    /// <summary>
    /// Dimension column that adds value, ordering and aggregation expressions to the shared
    /// settings. ColumnIndex and the Parsed fields are runtime state kept out of JSON.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{this.Name} (source={this.SourceColumn})={this.Expression}")]
    public class Dimension : ColumnDefinition, ISupportRounding
    {
        [Newtonsoft.Json.JsonIgnore]
        public int ColumnIndex{ get; set; }
        /// <summary>
        /// ParsedExpression is parsed from column expression, such as "Date"
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedExpression;
        /// <summary>
        /// ValueExpression is used to override the row value, for example for DateTime column with no time part (dates) the Date, Year and Month columns use date in first day of month (eg. date 20130813 = 20130801)
        /// </summary>
        public string ValueExpression;
        /// <summary>
        /// Parsed expression for ValueExpression property
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedValueExpression;
        /// <summary>
        /// OrderingExpression is used to override ordering value, for example in Month table YYYYMM column order is 1.1.2013, 1.2.2013, 1.3.2013 and 1.11.2013 but sorted value is 201310, 201311, 201312 and 201411
        /// </summary>
        public string OrderingExpression;
        /// <summary>
        /// Parsed expression for OrderingExpression property
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedOrderingExpression;
        /// <summary>
        /// AggregationExpression is used to distinct rows to dimensions, for example MONTH table distince date colum to months with expression ymdn
        /// </summary>
        public string AggregationExpression;

        public Dimension()
            : base()
        {
        }
        /// <summary>
        /// Copies the three expression strings and ColumnIndex. ParsedExpression,
        /// ParsedValueExpression and ParsedOrderingExpression stay null on the copy.
        /// </summary>
        public Dimension(Dimension other)
            : base(other)
        {
            this.ValueExpression = other.ValueExpression;
            this.OrderingExpression = other.OrderingExpression;
            this.AggregationExpression = other.AggregationExpression;
            this.ColumnIndex = other.ColumnIndex;
        }

        /// <summary>
        /// A null name keeps the source's name. Because the copy constructor runs, the copy's
        /// BasedOnConfiguration points at this column or at this column's own origin.
        /// </summary>
        public override ColumnDefinition MakeCopy(string name = null)
        {
            return new Dimension(this) { Name = name ?? this.Name };
        }

        public override bool Equals(ColumnDefinition other, bool checkName)
        {
            if (ReferenceEquals(this, other))
                return true;
            // Equal only to another Dimension with equal shared fields and equal aggregation,
            // ordering and value expressions. ColumnIndex and the parsed expressions are not
            // compared.
            return other is Dimension dim && base.Equals(other, checkName) && this.AggregationExpression == dim.AggregationExpression && this.OrderingExpression == dim.OrderingExpression && this.ValueExpression == dim.ValueExpression;
        }

        public override int GetHashCode()
        {
            var hc = new HashCode();

            // Folds in the base hash so the shared fields count, then adds the three fields this
            // override compares.
            hc.Add(base.GetHashCode());
            hc.Add(AggregationExpression);
            hc.Add(OrderingExpression);
            hc.Add(ValueExpression);

            return hc.ToHashCode();
        }
    }

    /// <summary>
    /// Value column that carries the expressions naming, filtering, grouping, pivoting and
    /// aggregating it, a ValueType, and runtime state that is not serialized. Round applies the
    /// delegate that ColumnDefinition.SetRoundingFunction builds for this column.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{this.Name} (source={this.SourceColumn})={this.Expression}")]
    public class Value : ColumnDefinition, ISupportRounding
    {
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedExpression;
        /// <summary>
        /// NameExpression is used to directly set value col row name. Overrides dimensionExpression from configuration!
        /// </summary>
        public string NameExpression;
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedNameExpression;
        /// <summary>
        /// DimensionExpression can override value's dimension(s). Uses config.initialDimensionColumns as default. You can use field {ALL} to include all configured dimensions.
		/// </summary>
		public string ValueDimensionExpression;
        /// <summary>
        /// ParsedDimensionExpression is valuecolumn's ValueDimensionExpression property.
        /// Uses config.initialDimensionColumns as default. You can use field {ALL} to include all configured dimensions.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
        public Expression ParsedValueDimensionExpression;
        /// <summary>
        /// SelectionExpression is used to filter rows
		/// </summary>
		public string SelectionExpression;
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedSelectionExpression;
        /// <summary>
        /// DefaultValue is default value when value can't be calculated because of missing data row.
        /// Dimension mutators (like iif$ function) can replace this value.
		/// </summary>
		public string DefaultValueExpression;

        /// <summary>
        /// PivotAggregationExpression is used to define pivot dimension (digit)
        /// </summary>
        public string PivotAggregationExpression;
        [Newtonsoft.Json.JsonIgnore]
        public Expression ParsedPivotAggregationExpression;
        
        public string DimensionOrderExpression;

        /// <summary>
        /// Aggregation expression defines data row aggregates. Overrides message's expression (if given). When no aggregate expression is given, expression is used as aggregate expression.
        /// </summary>
        public string AggregationExpression;
        /// <summary>
        /// Aggregation configuration expression (y,q,f,m,w,y,Y,ym,ymd,ymdn,ymw)
        /// </summary>
        public string AggregationConfigurationExpression;
        /// <summary>
        /// Defines how values are aggregated in rows where no aggregated value is defined. Rows can have same dimensions otherwise. Default is 'avg' for single value columns (numbers, datetimes) and 'allq' for list types.
        /// </summary>
        public string AggregationFunction;
        public ValueType Type;
        /// <summary>
        /// When true, aggregations are not evaluated but are evaluated after aggregation
        /// </summary>
        public bool EvaluateAfterAggregations;
        /// <summary>
        /// Runtime property (not saved)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool DelayEvaluation;
        /// <summary>
        /// Runtime property (not saved)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int ColumnIndex;

        /// <summary>
        /// Runtime pivot lookup, empty on a new instance. The copy constructor hands the same
        /// dictionary to the copy, so a copy and its source see each other's pivot entries.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IDictionary<object, Dictionary<object, System.Collections.Generic.ICollection<object>>> PivotDimensions = new Dictionary<object, Dictionary<object, System.Collections.Generic.ICollection<object>>>();
        /// <summary>
        /// Runtime property (not saved)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICollection<object> ValueDimensions = new List<object>();
        /// <summary>
        /// Value expression can reference other levels (domains). Join between those levels is defined in levelRelations configuration variable.
        /// Levels are referenced in format /levelName.
        /// </summary>
        public string RequiredExtraJoins;
        /// <summary>
        /// When true and RequiredExtraJoins is set, required level DataFrames are joined to source data frame using right inner join. When false, joins are left joins.
        /// By default (and in historical reasons) false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Populate)]
        public bool UseInnerJoinForSourceDataFrame;

        public Value() { }
        /// <summary>
        /// Copies the settings and the runtime fields ColumnIndex, DelayEvaluation, PivotDimensions
        /// and ValueDimensions. The parsed expressions and the rounding delegate are not carried
        /// over.
        /// </summary>
        public Value(Value col)
            : base(col)
        {
            this.Type = col.Type;
            this.AggregationConfigurationExpression = col.AggregationConfigurationExpression;
            this.AggregationExpression = col.AggregationExpression;
            this.AggregationFunction = col.AggregationFunction;
            this.ColumnIndex = col.ColumnIndex;
            this.DefaultValueExpression = col.DefaultValueExpression;
            this.DelayEvaluation = col.DelayEvaluation;

            this.DimensionOrderExpression = col.DimensionOrderExpression;
            this.NameExpression = col.NameExpression;
            this.PivotAggregationExpression = col.PivotAggregationExpression;
            this.PivotDimensions = col.PivotDimensions;
            this.SelectionExpression = col.SelectionExpression;
            this.ValueDimensionExpression = col.ValueDimensionExpression;
            // Unlike PivotDimensions, ValueDimensions is copied into a new list, so adding to the
            // copy leaves the source's list alone. The elements themselves are shared.
            this.ValueDimensions = col.ValueDimensions.ToList();
            this.EvaluateAfterAggregations = col.EvaluateAfterAggregations;
            this.RequiredExtraJoins = col.RequiredExtraJoins;
            this.UseInnerJoinForSourceDataFrame = col.UseInnerJoinForSourceDataFrame;
        }
        /// <summary>
        /// Turns a dimension into a single-valued Value. The base copy brings the shared settings
        /// and sets BasedOnConfiguration to the dimension or its origin, and the dimension's
        /// AggregationExpression becomes this value's. ValueExpression and OrderingExpression have
        /// no counterpart here and are not kept.
        /// </summary>
        public Value(Dimension dimConfiguration)
            : base(dimConfiguration)
        {
            this.Type = ValueType.Single;
            this.AggregationExpression = dimConfiguration.AggregationExpression;
            this.ColumnIndex = dimConfiguration.ColumnIndex;
        }

        /// <summary>
        /// Builds a value from a selection expression, taking its expression, date truncation and
        /// number precision. No base copy runs, so BasedOnConfiguration and TimespanPrecision stay
        /// null.
        /// </summary>
        public Value(string name, SelectionExpression selExpr)
        {
            this.Name = name;
            this.Expression = selExpr.Expression;
            this.DatetimeTruncation = selExpr.DatetimeTruncation;
            this.NumberPrecision = selExpr.NumberPrecision;
        }

        /// <summary>
        /// Minimal value with just a name and an expression; every other setting keeps its default.
        /// </summary>
        public Value(string name, string expr)
        {
            this.Name = name;
            this.Expression = expr;
        }

        /// <summary>
        /// True when some explicit aggregation function is defined
        /// </summary>
        public bool HasAggregationDefinition => !string.IsNullOrEmpty(this.AggregationConfigurationExpression) || !string.IsNullOrEmpty(this.AggregationExpression) || !string.IsNullOrEmpty(this.AggregationFunction);

        /// <summary>
        /// A null name keeps this column's name.
        /// </summary>
        public override ColumnDefinition MakeCopy(string name = null)
        {
            return new Value(this) { Name = name ?? this.Name };
        }

        public override bool Equals(ColumnDefinition other, bool checkName)
        {
            if (ReferenceEquals(this, other))
                return true;

            // Adds the value-specific expressions and flags to the base comparison. Type,
            // ColumnIndex, DelayEvaluation and the runtime collections are not compared, so a copy
            // with different runtime state still equals its source.
            return other is Value val &&
            base.Equals(other, checkName) &&
             this.AggregationConfigurationExpression == val.AggregationConfigurationExpression &&
             this.AggregationExpression == val.AggregationExpression &&
             this.AggregationFunction == val.AggregationFunction &&
             this.PivotAggregationExpression == val.PivotAggregationExpression &&
             this.DefaultValueExpression == val.DefaultValueExpression &&
             this.DimensionOrderExpression == val.DimensionOrderExpression &&
             this.ValueDimensionExpression== val.ValueDimensionExpression &&
             this.NameExpression == val.NameExpression &&
             this.SelectionExpression == val.SelectionExpression &&
             this.EvaluateAfterAggregations == val.EvaluateAfterAggregations &&
             this.RequiredExtraJoins == val.RequiredExtraJoins &&
            this.UseInnerJoinForSourceDataFrame == val.UseInnerJoinForSourceDataFrame;
        }

        public override int GetHashCode()
        {
            var hc = new HashCode();

            // Hashes the same value-specific fields this override compares on top of the base
            // hash, which keeps hashing consistent with the name-checking equality.
            hc.Add(base.GetHashCode());
            hc.Add(AggregationConfigurationExpression);
            hc.Add(AggregationExpression);
            hc.Add(AggregationFunction);
            hc.Add(PivotAggregationExpression);
            hc.Add(DefaultValueExpression);
            hc.Add(DimensionOrderExpression);
            hc.Add(ValueDimensionExpression);
            hc.Add(NameExpression);
            hc.Add(SelectionExpression);
            hc.Add(EvaluateAfterAggregations);
            hc.Add(RequiredExtraJoins);
            hc.Add(UseInnerJoinForSourceDataFrame);

            return hc.ToHashCode();
        }

        /// <summary>
        /// Rounds given value according to NumberPrecision property: negative values uses whole units with 0, 20 -&gt; 0, 432-&gt; 400 etc, 0 or above rounds decimals with 0...20 max
        /// </summary>
        public object Round(object value)
        {
            // A null input, or a column with no rounding delegate, returns the value unchanged.
            // The delegate exists only after SetRoundingFunction has been called with this column.
            // With DatetimeTruncation "month", a DateTime of 13 August 10:30 comes back as 1
            // August 00:00.
            if (RoundingFunction != null && value != null)
            {
                value = RoundingFunction(value);
            }
            return value;
        }
    }

    /// <summary>
    /// Pairs a column name with a sort direction; neither is checked here.
    /// </summary>
    public class Order
    {
        public string Name;
        public SortDirection Direction;
    }
}
