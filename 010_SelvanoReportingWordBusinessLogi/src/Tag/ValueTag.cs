/*
 * Turns a value tag definition into a property request: it resolves the element id and a period,
 * builds a method-call text such as measure.PrettyValue(Series="A", Period="P1"), and asks the
 * data provider to evaluate it on that element. The element id and period id are resolved against
 * the execution scope and report parameters, while series, period name and unit flag are read
 * directly from the definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Tag that is used to insert a new text into the printing.
    /// </summary>
    public class ValueTag : TagBase
    {
        /// <summary>
        /// Creates a new tag instance.
        /// </summary>
        public ValueTag(string definition, IDictionary<string, string> parameters)
            : base(definition, parameters)
        {
            TagType = TagType.Value;
        }

        /// <summary>
        /// Executes the value tag.
        /// </summary>
        public override ITagResult ExecuteTag(ISelvanoDataProviderAdaptor dataProvider, IExecutionScope scope, List<ParameterData> parameters)
        {
            string tagId = GetParameterValue(TagDefinitionOptionType.FullId, scope, parameters);
            string unfilteredSeries = GetParameterValue(TagDefinitionOptionType.Series);

            string periodId = GetParameterValue(TagDefinitionOptionType.PeriodId, scope, parameters);
            if (string.IsNullOrEmpty(periodId))
            {
                string periodName = GetParameterValue(TagDefinitionOptionType.PeriodName);
                // No period id given: a non-empty period name is looked up on the element;
                // otherwise the period is derived from the PeriodDate option.
                periodId = string.IsNullOrEmpty(periodName)
                    ? Period.GetIdByDate(tagId, GetDateParameterValue(TagDefinitionOptionType.PeriodDate), dataProvider)
                    : Period.GetIdByName(tagId, periodName, dataProvider);
            }

            string showUnit = GetParameterValue(TagDefinitionOptionType.ShowUnit);

            var methodBuilder = new StringBuilder();
            // Accepts "1" or any casing of "true", so the "True" written by bool.ToString in the
            // tag writer selects the unit-bearing form.
            if ("1".Equals(showUnit, StringComparison.OrdinalIgnoreCase) || "true".Equals(showUnit, StringComparison.OrdinalIgnoreCase))
            {
                methodBuilder.Append("measure.PrettyValue(");
            }
            else
            {
                methodBuilder.Append("measure.ValueWithoutSymbol(");
            }

            if (!string.IsNullOrEmpty(unfilteredSeries))
            {
                methodBuilder.AppendFormat(CultureInfo.InvariantCulture, "Series=\"{0}\"", unfilteredSeries);
                // The separator is added only when a period argument follows, so a series-only
                // call ends as measure.X(Series="A") with no trailing comma.
                if (!string.IsNullOrEmpty(periodId))
                {
                    methodBuilder.Append(", ");
                }
            }

            if (!string.IsNullOrEmpty(periodId))
            {
                methodBuilder.AppendFormat(CultureInfo.InvariantCulture, "Period=\"{0}\"", periodId);
            }

            // With neither series nor period the call is just measure.ValueWithoutSymbol() or
            // measure.PrettyValue().
            methodBuilder.Append(")");
            
            return new TagResult(dataProvider.GetObjectProperty(tagId, methodBuilder.ToString()));
        }

        /// <summary>
        /// Parses the values tag parameters and stores them to internal storage
        /// </summary>
        protected override IDictionary<TagDefinitionOptionType, object> ParseParameters()
        {
            // Reads each option without scope or parameters, so the stored definition text is kept
            // rather than a resolved value; PeriodDate stays a date object, not text.
            IDictionary<TagDefinitionOptionType, object> definitionOptions =
                new Dictionary<TagDefinitionOptionType, object>
            {
                {TagDefinitionOptionType.FullId, GetParameterValue(TagDefinitionOptionType.FullId)},
                {TagDefinitionOptionType.Series, GetParameterValue(TagDefinitionOptionType.Series)},
                {TagDefinitionOptionType.PeriodId, GetParameterValue(TagDefinitionOptionType.PeriodId)},
                {TagDefinitionOptionType.PeriodName, GetParameterValue(TagDefinitionOptionType.PeriodName)},
                {TagDefinitionOptionType.PeriodDate, GetDateParameterValue(TagDefinitionOptionType.PeriodDate)},
                { TagDefinitionOptionType.ShowUnit, GetParameterValue(TagDefinitionOptionType.ShowUnit)}
            };

            return definitionOptions;
        }
    }
}
