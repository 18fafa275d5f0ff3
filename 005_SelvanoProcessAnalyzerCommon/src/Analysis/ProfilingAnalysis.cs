using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core;
using CS = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
using AnalysisType = Selvano.ProcessAnalyzer.Common.Analysis.AnalysisType;
using ExtraAttributeType = Selvano.Utils.ExtraAttributeType;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Profiling analysis is used to profile attributes on cases and events. The attribute may be of any type supported by analyzer.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ProfilingAnalysis : GenericAnalysis
    {
        /// <summary>
        /// Gets the ProfilingAnalysisSettings object this ProfilingAnalysis is using
        /// </summary>
        public ProfilingAnalysisSettings Settings
        {
            get
            {
                // Null if the parameters are not ProfilingAnalysisSettings.
                return Parameters as ProfilingAnalysisSettings;
            }
        }

        /// <summary>
        /// Gets the name of the attribute whose values appear in the results of this profiling analysis
        /// </summary>
        public string AttributeName
        {
            get
            {
                return Functions.GetParameterValue<string>(this.Parameters, "AttributeName", "");
            }
            internal set
            {
                this.Parameters["AttributeName"] = value;
            }
        }
        
        /// <summary>
        /// Holds the categories for this analysis instance
        /// </summary>    
        [DataMember]
        public IList<Category> Categories;
        
        /// <summary>
        /// Represents a category with a value and a count (how many times value appears in given set)
        /// </summary>
        [DataContract(Name = "Category", Namespace = "http://www.selvano.com/ns/")]
        public class Category : IFilterableRowDataObject
        {
            /// <summary>
            /// Value for this category
            /// </summary>
            [DataMember]
            public object Value { get; private set; }

            /// <summary>
            /// Number of cases/events the value appears in
            /// </summary>
            [DataMember]
            public int Count { get; private set; }

            public Category(CS.Category serviceObject)
            {
                // Id is always 0 for categories, so Id does not tell rows apart.
                this.Id = 0;
                this.Value = serviceObject.Value;
                this.Count = serviceObject.Count;
            }

            /// <summary>
            /// Initialize a new Category object with the given value
            /// </summary>
            /// <param name="value">The value of the category</param>
            /// <param name="count">The number of occurrences of this category in the analysis</param>
            public Category(object value, int count = 0)
            {
                this.Id = 0;
                this.Value = value;               
                this.Count = count;
            }

            public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
            {
                // The column order must match InitializeDataTable: value, count, then value as
                // string.
                contents.AddRow(Value, Count, Common.Utils.AttributeValueToString(Value));
            }

            public long Id
            {
                get;
                private set;
            }

            public object Order
            {
                get 
                { 
                    // Rows are ordered by occurrence count.
                    return Count; 
                }
            }
        }

        public ProfilingAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null) : base(core, translator, AnalysisType.Profiling, null, CreateParameterContainer(parameters), childAnalyses)
        {
        }
        
        private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // Always wraps the parameters in a new settings object, so a profiling analysis always
            // holds ProfilingAnalysisSettings.
            if (copyFrom != null)
            {
                // PROC-1210
                return new ProfilingAnalysisSettings(copyFrom, false);
            }

            return new ProfilingAnalysisSettings(Translator.GetDefaultTranslator());
        }

        public ProfilingAnalysis(ICoreInterface core, CS.GenericAnalysis analysis) : base(core, analysis)
        {
            var result = (CS.ProfilingAnalysis)analysis;

            // Categories stays null when the service returns none. ConvertToTabularResult then
            // treats it as an empty list.
            if (result.Categories != null)
            {
                Categories = result.Categories.Select(item => new Category(item)).ToList();
            }
            
            // Replaces the parameters set by the base constructor with profiling settings built
            // from the service parameters.
            Parameters = CreateParameterContainer(result.Parameters);
        }

        /// <summary>
        /// Initialize the columns of the data table for this analysis.
        /// </summary>
        public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
        {
            // PROC-2413: avoid confusion with AnalysisRowData.Settings and this.Settings
            
            var settings = new ProfilingAnalysisSettings(analysis.Parameters, false);

            analysis.Settings = settings;
   
            var results = new SimpleDataTable(analysis.Translate("ProfilingResults"));                
            results.AddColumn(analysis.Translate("Attribute Value"), databaseType: "SQL_VARIANT");
            // The count header depends on the attribute type, which may query the object cache.
            results.AddColumn(analysis.Translate(settings.AttributeType == ExtraAttributeType.CaseAttribute ? "Case Count" : "Event Count"), databaseType: "INT");
            results.AddColumn(analysis.Translate("Attribute Value as String"), databaseType: "NVARCHAR(MAX)");
            
            return results;
        }

        internal override AnalysisRowData ConvertToTabularResult()
        {
            AnalysisRowData data = InitializeTabularResult();
            // Contents must be set before rows are written into the table.
            data.Contents = InitializeDataTable(data);

            return GetTabularAnalysisResult(data, (Categories ?? new List<Category>()).ToList<IFilterableRowDataObject>());
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            var result = new ProfilingAnalysis(Core, Translator, Parameters, null);
            result.ShallowCopyFrom(this);

            return result;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);

            var profiling = (ProfilingAnalysis)other;

            AttributeName = profiling.AttributeName;
            // Categories are shared by reference with the source analysis, not cloned.
            Categories = profiling.Categories;
            // Parameters get a fresh settings copy, so a later edit does not affect the source
            // analysis.
            Parameters = new ProfilingAnalysisSettings(profiling.Parameters, false);
        }
    }
}
