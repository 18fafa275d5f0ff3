/*
 * Influencer and duration-influence analysis results held as a tabular SimpleDataTable, plus a row
 * type for individual influencer values. InfluencerAnalysis always wraps its raw parameters in
 * InfluencerAnalysisSettings, so the Settings cast succeeds. InitializeDataTable builds the column
 * layout from the analysis type and the WeightedByCost flag. GetColumnDatabaseTypes walks those
 * columns by index and assigns SQL types, so the two methods must keep the same column order.
 * LimitResultRows trims the table to its first and last rows, and MakeShallowCopy and
 * ShallowCopyFrom duplicate the analysis, giving the copy its own settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core;
using System.Runtime.Serialization;


namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// One influencer result row whose properties have private setters only. Order exposes
    /// ContributionPercent (boxed) as the row's ordering value.
    /// </summary>
    public class InfluencerRowObject : BaseObject, IFilterableRowDataObject 
    {
        public object Order
        {
            get { return ContributionPercent; }
        }

        [DataMember]
        public string AttributeType { get; private set; }

        [DataMember]
        public long AttributeTypeId { get; private set; }

        [DataMember]
        public object GroupValue { get; private set; }

        [DataMember]
        public string GroupValueAsString { get; private set; }

        /// <summary>
        /// Recomputed on every access by summing Counts; Enumerable.Sum throws
        /// ArgumentNullException if Counts is null. TotalCost works the same way over Costs.
        /// </summary>
        public long TotalCount
        {
            get { return Counts.Sum(); }
        }

        public double TotalCost
        {
            get { return Costs.Sum(); }
        }

        [DataMember]
        public long Subset { get; private set; }

        [DataMember]
        public IList<long> Counts { get; private set; }

        [DataMember]
        public IList<double> Costs { get; private set; }
        
        [DataMember]
        public IList<double> Durations { get; private set; }

        [DataMember]
        public double Change { get; private set; }

        public double ContributionPercent { get; private set; }

        [DataMember]
        public double Contribution { get; private set; }

        [DataMember]
        public double Percentage { get; private set; }


        [DataMember]
        public String StructuralType
        {
            get;
            private set;
        }

        [DataMember]
        public String StructuralDescription
        {
            get;
            private set;
        }

        [DataMember]
        public String ObjectId
        {
            get;
            private set;
        }

        public InfluencerRowObject()
            :base(0, 0)
        {
            
        }

        /// <summary>
        /// Always throws: these results are produced directly as a table, so there is no per-row
        /// writing into a SimpleDataTable.
        /// </summary>
        public void WriteRow(AnalysisRowData analysis, Selvano.Utils.SimpleDataTable contents)
        {
            throw Selvano.Utils.UnsupportedOperation.Make("This function should not called. InfluencerAnalysis result is already tabular format.", "Unsupported operation.");
        }
    }

    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class InfluencerAnalysis : AnalysisRowData
    {
        /// <summary>
        /// The as-cast returns null when Parameters is another AnalysisSettings type, and members
        /// reading Settings.WeightedByCost would then throw NullReferenceException.
        /// </summary>
        public InfluencerAnalysisSettings Settings
        {
            get { return Parameters as InfluencerAnalysisSettings; }
        }

        /// <summary>
        /// The raw dictionary is wrapped into InfluencerAnalysisSettings before it reaches the
        /// base. Passing initializeContent as false skips building the empty table, which
        /// MakeShallowCopy relies on.
        /// </summary>
        public InfluencerAnalysis(ICoreInterface core, AnalysisType analysisType, bool initializeContent, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, analysisType, objectCounts, CreateParameterContainerStatic(parameters), childAnalyses)
        {
            if (initializeContent)
            {
                Contents = InitializeDataTable();
            }
        }

        public InfluencerAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis)
        {
            // Runs after the base constructor and replaces Parameters with settings built from the
            // service object's dictionary, so Settings resolves to an InfluencerAnalysisSettings.
            Parameters = CreateParameterContainerStatic(analysis.Parameters);
        }

        /// <summary>
        /// With no dictionary, the result is fresh settings using the default translator. Otherwise
        /// the settings are built from the given keys, with the second constructor argument false.
        /// </summary>
        private static AnalysisSettings CreateParameterContainerStatic(IDictionary<string, string> copyFrom = null)
        {
            return copyFrom != null ? new InfluencerAnalysisSettings(copyFrom, false) : new InfluencerAnalysisSettings(Translator.GetDefaultTranslator());
        }

        /// <summary>
        /// Get empty copy of parameter container from this analysis
        /// </summary>
        /// <param name="copyFrom"></param>
        /// <returns></returns>
        public override AnalysisSettings CreateParameterContainer(IDictionary<String, String> copyFrom = null)
        {
            return CreateParameterContainerStatic(copyFrom);
        }

        /// <summary>
        /// Pairs each column caption with a SQL type in column order. counter indexes
        /// Contents.Columns, so this layout must mirror InitializeDataTable, and WeightedByCost
        /// must hold the same value it had when the table was built. Influencers give 12 columns,
        /// or 13 when weighted; DurationInfluence gives 9, or 10 when weighted. Any other type
        /// returns null.
        /// </summary>
        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
        {
            var tmp = this.Contents.Columns;
            int counter = 0;

            switch (this.Type)
            {
                case AnalysisType.Influencers:
                    // Fixed leading columns: attribute name, attribute id, attribute value, value
                    // as string, subset rank, cases count.
                    List<Tuple<string, string>> influencerColumns = new List<Tuple<string, string>>()
                    {
                        new Tuple<string, string>(tmp[counter++].Caption, "NVARCHAR(MAX)"),
                        new Tuple<string, string>(tmp[counter++].Caption, "BIGINT"),
                        new Tuple<string, string>(tmp[counter++].Caption, "NVARCHAR(MAX)"),
                        new Tuple<string, string>(tmp[counter++].Caption, "NVARCHAR(MAX)"),
                        new Tuple<string, string>(tmp[counter++].Caption, "BIGINT"),
                        new Tuple<string, string>(tmp[counter++].Caption, "BIGINT"),
                    };

                    // When weighted, the three columns are Cases Value, Selected Value and
                    // Compared Value, all FLOAT. When unweighted, only Selected # and Compared #
                    // follow, as BIGINT.
                    if (Settings.WeightedByCost)
                    {
                        influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Cost
                        influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Cost
                        influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Cost
                    }
                    else
                    {
                        influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "BIGINT")); // Count
                        influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "BIGINT")); // Count
                    }

                    influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Percent
                    influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Percent
                    influencerColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Contribution
                    // The last column uses counter without incrementing. In the unweighted case
                    // counter has reached 11 here, the twelfth and final column.
                    influencerColumns.Add(new Tuple<string, string>(tmp[counter].Caption, "FLOAT")); // Contribution %

                    return influencerColumns;

                case AnalysisType.DurationInfluence:
                    // The duration layout has no Subset Rank column, so Cases # is the fifth and
                    // last fixed column.
                    var durationInfluenceColumns = new List<Tuple<string, string>>()
                    {
                        new Tuple<string, string>(tmp[counter++].Caption, "NVARCHAR(MAX)"),
                        new Tuple<string, string>(tmp[counter++].Caption, "BIGINT"),
                        new Tuple<string, string>(tmp[counter++].Caption, "NVARCHAR(MAX)"),
                        new Tuple<string, string>(tmp[counter++].Caption, "NVARCHAR(MAX)"),

                        new Tuple<string, string>(tmp[counter++].Caption, "BIGINT"),

                    };

                    // A weighted table has an extra Cases Value column before the four duration
                    // columns; skipping it would shift every later index.
                    if (Settings.WeightedByCost)
                        durationInfluenceColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT"));

                    durationInfluenceColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Selected Avg
                    durationInfluenceColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Difference
                    durationInfluenceColumns.Add(new Tuple<string, string>(tmp[counter++].Caption, "FLOAT")); // Overtime
                    durationInfluenceColumns.Add(new Tuple<string, string>(tmp[counter].Caption, "FLOAT")); // Overtime %

                    return durationInfluenceColumns;
            }

            return null;
        }


 

        /// <summary>
        /// Builds the empty result table with translated captions. Settings are rebuilt from
        /// Parameters to read WeightedByCost. countCaption is joined before translation, so the
        /// text looked up is, for example, "Selected #" or "Selected Value".
        /// </summary>
        private SimpleDataTable InitializeDataTable()
        {
            var parameters = new InfluencerAnalysisSettings(Parameters, false);
            
            string countCaption = parameters.WeightedByCost ? "Value" : "#";
            string totalCost = Translate("Cases Value");

            SimpleDataTable table = new SimpleDataTable(Translate("Influencers"));

            // Only DurationInfluence gets the duration layout; every other type, not just
            // Influencers, falls to the influencer layout in the else branch.
            if (Type == AnalysisType.DurationInfluence)
            {
                table.AddColumn(Translate("Case Attribute"));
                table.AddColumn(Translate("Case Attribute Id"), ColumnSortMode.None, false, true);
                table.AddColumn(Translate("Attribute Value"));
                table.AddColumn(Translate("Attribute Value As String"), ColumnSortMode.None, true, true);
                table.AddColumn(Translate("Cases #"));
                if (parameters.WeightedByCost)
                {
                    table.AddColumn(totalCost);
                    table.AddColumn(Translate("Weighted Avg Duration Days"), ColumnSortMode.None, false, false, false, 2);
                    table.AddColumn(Translate("Difference Days"), ColumnSortMode.None, false, false, false, 2);
                    table.AddColumn(Translate("Weighted Overtime Days"), ColumnSortMode.None, false, false, false, 2);
                    table.AddColumn(Translate("Weighted Overtime %"), ColumnSortMode.None, false, false, useThousandSeparator: true, numberDecimals: 2);
                    
                }
                else
                {
                    table.AddColumn(Translate("Avg Duration Days"), ColumnSortMode.None, false, false, false, 2);
                    table.AddColumn(Translate("Difference Days"), ColumnSortMode.None, false, false, false, 2);
                    table.AddColumn(Translate("Overtime Days"), ColumnSortMode.None, false, false, false, 2);
                    table.AddColumn(Translate("Overtime %"), ColumnSortMode.None, false, false, useThousandSeparator: true, numberDecimals: 2);
                }
            }
            else
            {
                table.AddColumn(Translate("Case Attribute"));
                table.AddColumn(Translate("Case Attribute Id"), ColumnSortMode.None, false, true);
                table.AddColumn(Translate("Attribute Value"));
                table.AddColumn(Translate("Attribute Value As String"), ColumnSortMode.None, true, true);
                table.AddColumn(Translate("Subset Rank"), ColumnSortMode.None, false, true);
                table.AddColumn(Translate("Cases #"));
                
                // Both branches add Selected and Compared columns; weighting only inserts Cases
                // Value in front of them.
                if (parameters.WeightedByCost)
                {
                    table.AddColumn(totalCost);
                    table.AddColumn(Translate("Selected " + countCaption));
                    table.AddColumn(Translate("Compared " + countCaption));
                }
                else
                {
                    table.AddColumn(Translate("Selected " + countCaption));
                    table.AddColumn(Translate("Compared " + countCaption));
                }

                table.AddColumn(Translate("Selected %"), ColumnSortMode.None, false, false, false, 0, true);
                table.AddColumn(Translate("Difference %"), ColumnSortMode.None, false, false, false, 0, true);
                // The only column given a descending sort mode.
                table.AddColumn(Translate("Contribution " + countCaption), ColumnSortMode.Descending);
                table.AddColumn(Translate("Contribution %"), ColumnSortMode.None, false, false, false, 0, true);
            }

            return table;
        }

        /// <summary>
        /// When ShowAll is false and there are more than 2×MaximumCount rows, keeps the first and
        /// the last MaximumCount rows in their current order. Example: MaximumCount 5 and 23 rows
        /// give middle 13, keeping rows 0–4 and, after skipping 18, rows 18–22. With MaximumCount
        /// 0, any non-empty table loses all rows.
        /// </summary>
        public void LimitResultRows(InfluencerAnalysisSettings settings)
        {
            int influencerCount = settings.MaximumCount;

            if ((settings.ShowAll == false) && Contents.Rows.Count > influencerCount * 2)
            {
                var middle = Contents.Rows.Count - influencerCount * 2;
                var top = Contents.Rows.Take(influencerCount);
                var bottom = Contents.Rows.Skip((influencerCount + middle)).Take(influencerCount);

                Contents.Rows = top.Concat(bottom).ToList();
            }
        }


        /// <summary>
        /// Built with initializeContent false so no empty table is created. ShallowCopyFrom then
        /// copies the source's state into the new instance.
        /// </summary>
        public override GenericAnalysis MakeShallowCopy()
        {
            var result = new InfluencerAnalysis(Core, Type, false, Translator, ObjectCounts, Parameters);
            result.ShallowCopyFrom(this);
            
            return result;
        }

        /// <summary>
        /// The cast throws InvalidCastException if other is not an InfluencerAnalysis. The copy
        /// then gets its own InfluencerAnalysisSettings object, built from the source's Parameters,
        /// in place of the one set by the constructor.
        /// </summary>
        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);

            var o = (InfluencerAnalysis)other;
            Parameters = new InfluencerAnalysisSettings(o.Parameters, false);
        }
    }
}
