#region

using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Selvano.Utils.Calc {
#if MODELS_014_COPIES // older copies of types 013 builds; only TrendRow and SelectionItem build from this file
    /// <summary>
    /// Writes any BasicSingletonResult subtype as an undefined JSON token. Reading one back throws
    /// NotSupportedException.
    /// </summary>
    public class JsonConverterForUndefinedValue : JsonConverter {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            writer.WriteUndefined();
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue,
            JsonSerializer serializer) {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType) {
            return objectType.IsSubclassOf(typeof(BasicSingletonResult));
        }
    }

#endif
    #region Calc
#if MODELS_014_COPIES // older copies of types 013 builds; only TrendRow and SelectionItem build from this file

    public class BreakException : GenericCalculationException {
        public BreakException() {        
        }        
    }

    public class ContinueException : GenericCalculationException {
        public ContinueException() {            
        }
    }

    public abstract class ColumnDefinition {
        protected ColumnDefinition() {
        }

        /// <summary>
        /// Copy constructor. ExpressionParameters is deep-copied, while ExpressionConfiguration is
        /// shared by reference.
        /// </summary>
        protected ColumnDefinition(ColumnDefinition other) {
            ExternalExpression = other.ExternalExpression;
            Expression = other.Expression;
            ExpressionConfiguration = other.ExpressionConfiguration;
            Name = other.Name;

            SourceColumn = other.SourceColumn;
            OriginalColumn = other.OriginalColumn;
            IsHidden = other.IsHidden;
            ExpressionType = other.ExpressionType;
            ExpressionParameters = other.ExpressionParameters.DeepCopy();
            // Always points at the first definition in a chain of copies, never at an intermediate
            // copy. Copying a copy therefore keeps the same origin.
            BasedOnConfiguration = other.BasedOnConfiguration ?? other;
        }

        public string Name;

        public string Expression;

        public string SourceColumn;
        
        public string OriginalColumn;        

        public string ExternalExpression;        
        public bool ExternalExpressionGeneratedInLevelDataSource;

        public AnalysisConfiguration ExpressionConfiguration;

        public bool IsHidden;

        public string ExpressionType;
        
        public object ExpressionParameters;

        public ColumnDefinition BasedOnConfiguration;

        public abstract ColumnDefinition MakeCopy(string name=null);

        /// <summary>
        /// Compares ExpressionConfiguration by reference and ignores ExpressionType,
        /// ExpressionParameters and BasedOnConfiguration. Name is compared only when checkName is
        /// set.
        /// </summary>
        public virtual bool Equals(ColumnDefinition other, bool checkName) {
            if (ReferenceEquals(this, other)) return true;
            return other != null
                   && (!checkName || Name == other.Name) &&
                   ExternalExpression == other.ExternalExpression &&
                   Expression == other.Expression &&
                   ReferenceEquals(ExpressionConfiguration, other.ExpressionConfiguration) &&
                   SourceColumn == other.SourceColumn &&
                   IsHidden == other.IsHidden &&
                   OriginalColumn == other.OriginalColumn;
        }
    }

    public class FlowItem {
        public string From;

        public string To;
        public int? Occurrence;
    }

#endif
    public class TrendRow {
        public string Value;
        public long[] Offsets;
    }
    public class SelectionItem {
        public bool Disabled;

        public ConfigurationSelectionType Type;

        public List<object> Values;

        public List<string> StringifiedValues;

        public List<long> Durations;

        public List<FlowItem> Flows;

        public int? Granularity;

        public long? MaximumDuration;

        public FlowItem FocusFlow;

        public string Attribute;

        public SingleSelectionConfiguration Configuration;

        public TimeGroup.TrendPeriodLevel? PeriodLevel;

        public DateTime? StartDate;

        public TimeGroup.TrendTimeStampType? TimeStampType;

        public string TimeStampCaseAttribute;

        public List<List<string>> Paths;

        public List<TrendRow> Trends;

        public bool? Predecessors;

        public bool? AbsolutePaths;

        public string RootEventType;

        /// <summary>
        /// Rounding of a numeric attribute, or truncation of a date attribute, before its values
        /// are compared; null when not applied.
        /// </summary>
        public int? NumberPrecision;

        public string DatetimeTruncation;

        /// <summary>
        /// The case and event data the selection reads, when not the model's own.
        /// </summary>
        public AnalysisConfiguration.AnalysisSourceData SourceData;

        /// <summary>
        /// The order of these members fixes their numeric values, so inserting a member in the
        /// middle shifts every member after it.
        /// </summary>
        public enum ConfigurationSelectionType {
            EventType,
            Flow,
            Case,
            Variation,
            ProcessPath,
            Duration,
            PathLength,
            
            // These require Configuration
            
            CaseAttributeValue,
            EventAttributeValue,
            EndEventAttributeValue,
            
            EventAttributeTrend,
            CaseAttributeTrend,
            EventTypeTrend,
            ExpressionValue,            
            // Events of a time window in each case, kept in a cache table of their own.
            TimeBasedEventSequenceSlice,
        }
    }
    
#if MODELS_014_COPIES // older copies of types 013 builds; only TrendRow and SelectionItem build from this file
    public class SingleSelectionConfiguration {
        public string Root;
        
        public List<SelectionExpression> Expressions;

        public Dictionary<string, string> Variables;

        /// <summary>
        /// A JSON null literal deserializes to null and is rejected here, so a successful call
        /// never returns null.
        /// </summary>
        public static SingleSelectionConfiguration Parse(string jsonString) {
            var config = JsonConvert.DeserializeObject<SingleSelectionConfiguration>(jsonString);
            if (config == null) {
                throw UnsupportedOperation.Make(
                    "Configuration needs to be defined for expression based selection");
            }
            return config;
        }

        public string ToJsonString() {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class Notification {
        public string Name;

        public AnalysisConfiguration Query;

        public EmailConfiguration Email;
    }

    public class EmailConfiguration {
        public string From;

        public string[] To;

        public string Subject;

        public string Body;

        public string[] Cc;

        public string[] Bcc;

        public string IsBodyHtml;

        public string Sender;

        public string[] ReplyTo;

        public string Priority;

        public string DeliveryNotification;

        public string BodyEncoding;

        public string SubjectEncoding;
    }

#endif
    #endregion
}
