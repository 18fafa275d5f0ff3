/*
 * Builds the operation log analysis and its settings. OperationLogAnalysis turns a parameter
 * dictionary into an OperationLogAnalysisSettings container, falling back to default-translator
 * defaults when none is given. GetColumnDatabaseTypes pairs each result column, by position, with
 * a SQL type. The ShowOpenOnly setting decides whether one DATETIME column exists, so the type
 * list must follow the same column order as Contents. The settings class stores every value as an
 * invariant-culture string under a fixed key.
 */
using System;
using System.Collections.Generic;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System.Globalization;
using System.Runtime.Serialization;
using static Selvano.Utils.SimpleDataTable;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis {
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class OperationLogAnalysis : AnalysisRowData {
        public OperationLogAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters) : base(core, translator, AnalysisType.OperationLog, null, CreateParameterContainerStatic(parameters)) {
        }
        /// <summary>
        /// The base constructor runs first; the parameters are then replaced with a typed settings
        /// container built from the analysis's own parameters, or with defaults when those are
        /// null.
        /// </summary>
        public OperationLogAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis) {
            Parameters = CreateParameterContainerStatic(analysis.Parameters);
        }

        /// <summary>
        /// A null dictionary gives default settings under the default translator. Otherwise
        /// defaults are set first and the given pairs are applied over them, so missing keys keep
        /// their defaults.
        /// </summary>
        private static AnalysisSettings CreateParameterContainerStatic(IDictionary<string, string> copyFrom = null) {
            if (copyFrom != null) {
                return new OperationLogAnalysisSettings(copyFrom);
            } else {
                return new OperationLogAnalysisSettings(Translator.GetDefaultTranslator());
            }
        }

        public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null) {
            return CreateParameterContainerStatic(copyFrom);
        }

        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes() {
            // Copies the current parameters into a typed settings object so that ShowOpenOnly can
            // be read.
            OperationLogAnalysisSettings p = new OperationLogAnalysisSettings(this.Parameters);
            // The index walks Contents.Columns in order, so every entry must match the column at
            // the same position.
            int i = 0;
            var ret = new List<Tuple<string, string>> {
                new Tuple<string, string>( Contents.Columns[i++].Caption, "BIGINT"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "NVARCHAR(MAX)"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "NVARCHAR(440)"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "INT"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "NVARCHAR(440)"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "BIGINT"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "BIGINT"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "NVARCHAR(440)"),
                new Tuple<string, string>( Contents.Columns[i++].Caption, "DATETIME"),
            };
            // With ShowOpenOnly set this column is skipped, so the list has 16 entries instead of
            // 17 and every later caption shifts down by one.
            if (!p.ShowOpenOnly) {
                ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "DATETIME"));
            }

            ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "FLOAT"));
            ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "DATETIME"));
            ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "INT"));
            ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "BIGINT"));
            ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "BIGINT"));
            ret.Add(new Tuple<string, string>(Contents.Columns[i++].Caption, "NVARCHAR(MAX)"));
            // The last entry reads index i without advancing it: index 16 normally, or 15 with
            // ShowOpenOnly.
            ret.Add(new Tuple<string, string>(Contents.Columns[i].Caption, "NVARCHAR(MAX)"));
            return ret;
        }

        public override GenericAnalysis MakeShallowCopy() {
            // A fresh instance is built with the same core, translator and parameters;
            // ShallowCopyFrom then copies the remaining state from this one.
            var r = new OperationLogAnalysis(Core, this.Translator, this.Parameters);
            r.ShallowCopyFrom(this);
            return r;
        }
    }

    [Serializable]
    public class OperationLogAnalysisSettings : AnalysisSettings {

        public bool ShowOpenOnly {
            // A missing key reads as false.
            get { return this.GetParameterValueAsBool("ShowOpenOnly", default(bool)); }
            set { this["ShowOpenOnly"] = value.ToString(CultureInfo.InvariantCulture); }
        }
        public int MaxTextLength
        {
            get { return this.GetParameterValue("MaxTextLength", default(int), true); }
            set { this["MaxTextLength"] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationLogAnalysisSettings"/> class.
        /// </summary>
        public OperationLogAnalysisSettings() : base() {
            this.InitializeDefaultValues();
        }

        public OperationLogAnalysisSettings(Translator translator) : base(translator) {
            this.InitializeDefaultValues();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationLogAnalysisSettings"/> class.
        /// </summary>
        public OperationLogAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false) {
            // Defaults are set before the given parameters are applied, so supplied values
            // override them.
            this.InitializeDefaultValues();
            this.InitializeParameters(parameters, forDefaultSettings);
        }
        /// <summary>
        /// Skips InitializeDefaultValues and relies on the values copied from the source settings.
        /// </summary>
        public OperationLogAnalysisSettings(AnalysisSettings copyFrom) : base(copyFrom) {
        }

        protected OperationLogAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context) {
        }

        /// <summary>
        /// Sealed, so no subclass override can run from these constructors. It sets a maximum count
        /// of 1000 and a MaxTextLength of 0.
        /// </summary>
        protected sealed override void InitializeDefaultValues() {
            base.InitializeDefaultValues();
            this.MaximumCount = 1000;
            this.MaxTextLength = 0;
        }

        protected override AnalysisType GetDefaultAnalysisType() {
            return AnalysisType.OperationLog;
        }

        protected override string GetAnalysisName() {
            return "Operation Log";
        }

        public override int GetDefaultMaximumCount() {
            return 1000;
        }

        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null) {
            // Returns a plain AnalysisRowData that uses these settings and the given child
            // analyses.
            return new AnalysisRowData(core, this.Translator, this.AnalysisType, null, this, childAnalyses);
        }
    }
}
