using System.Collections;
using System.Globalization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder
{
    /// <summary>
    /// Names and text generators the other ExpressionBuilder pieces share.
    /// </summary>
    public partial class ExpressionBuilder
    {
        public const string DEFAULT_CASE_ID_COLUMN = "CaseId";
        public const string DEFAULT_EVENT_TYPE_COLUMN = "EventType";
        public const string VARIATION_COLUMN = "Variation";
        public const string VARIATION_EVENT_TYPE_SEPARATOR = "->";
        public const string MODEL_VARIABLE_NAME = "_model";
        public const string CASES_VARIABLE_NAME = "_cases";
        public const string MODEL_ID_COLUMN = "ModelId";
        public const string DEFAULT_SINGLE_INDENT_STR = "  ";

        public const string DEFAULT_TIME_STAMP_COLUMN = "TimeStamp";

        private static int _uniqueIdentifierCounter;

        private string _originalEventTypeColumn;

        /// <summary>
        /// The roles of the event data columns, by column name.
        /// </summary>
        internal Dictionary<string, ColumnRole> EventColumnRolesByColumn { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The event data column of each role.
        /// </summary>
        internal Dictionary<ColumnRole, string> EventColumnsByColumnRoles { get; set; } = new();

        internal string EventCaseIdColumn => EventColumnsByColumnRoles.GetValueOrDefault(ColumnRole.CaseId) ?? DEFAULT_CASE_ID_COLUMN;

        internal string EventEventTypeColumn => EventColumnsByColumnRoles.GetValueOrDefault(ColumnRole.EventType) ?? DEFAULT_EVENT_TYPE_COLUMN;

        internal string EventTimeStampColumn => EventColumnsByColumnRoles.GetValueOrDefault(ColumnRole.TimeStamp) ?? DEFAULT_TIME_STAMP_COLUMN;

        /// <summary>
        /// The event type column of the data source before initializations added their copies.
        /// </summary>
        internal string OriginalEventTypeColumn => _originalEventTypeColumn ?? EventEventTypeColumn;

        /// <summary>
        /// The primary key columns of the event data, when its data frame defines one.
        /// </summary>
        internal string[] EventDataPrimaryKey { get; set; }

        /// <summary>
        /// A label written inside a double-quoted expression language string.
        /// </summary>
        internal static string Encode(string label) => Selvano.Utils.Calc.Functions.EncodeLabel(label);

        /// <summary>
        /// A name no other identifier of the generated expression has: variables get a globally unique
        /// suffix, columns a running number.
        /// </summary>
        public string GetUniqueIdentifier(string name, bool isVariable = false)
        {
            if (isVariable)
                return Selvano.Utils.Calc.Functions.GetVariableName(name);
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", name, Interlocked.Increment(ref _uniqueIdentifierCounter));
        }

        /// <summary>
        /// The values as an expression language array. Typed values are written as literals of their
        /// type; otherwise each value is a string label, encoded unless already encoded.
        /// </summary>
        internal static string GenerateExpressionLanguageArray(IEnumerable values, bool includeBrackets, bool labelsAlreadyEncoded = false, bool typedValues = false)
        {
            var items = string.Join(",", values.Cast<object>().Select(value =>
            {
                if (typedValues)
                    return Selvano.Utils.Calc.Functions.ToStringExpression(value);
                var label = Convert.ToString(value, CultureInfo.InvariantCulture);
                return "\"" + (labelsAlreadyEncoded ? label : Encode(label)) + "\"";
            }));
            return includeBrackets ? "[" + items + "]" : items;
        }
    }
}
