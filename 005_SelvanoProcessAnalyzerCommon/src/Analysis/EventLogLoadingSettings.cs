/*
 * Stores event log loading options as string pairs and exposes typed accessors. A missing key
 * reads as false or as an empty string. Flags are written as invariant-culture text.
 */
using System.Collections.Generic;
using System.Globalization;
using Selvano.Utils;
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    public class EventLogLoadingSettings : Dictionary<string, string>
    {
        public bool DisableEventLogPreProcessingInheritance
        {
            get => this.GetParameterValue(nameof(DisableEventLogPreProcessingInheritance), false);
            set => this[nameof(DisableEventLogPreProcessingInheritance)] = value.ToString(CultureInfo.InvariantCulture);
        }

        public bool DisableEventLogCaching
        {
            get => this.GetParameterValue(nameof(DisableEventLogCaching), false);
            set => this[nameof(DisableEventLogCaching)] = value.ToString(CultureInfo.InvariantCulture);
        }
        public string OperationName
        {
            get => this.GetParameterValue(nameof(OperationName), "");
            set => this[nameof(OperationName)] = value.ToString(CultureInfo.InvariantCulture);
        }

        public EventLogLoadingSettings() { }
        /// <summary>
        /// A null input leaves the settings empty. A key that repeats in the input keeps its last
        /// value.
        /// </summary>
        public EventLogLoadingSettings(IEnumerable<KeyValuePair<string, string>>? parameters)
        {
            if (parameters == null) return;
            foreach (var item in parameters) this[item.Key] = item.Value;
        }

    }
}
