/*
 * Pairs a raw value with its formatted display form.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ValuePair
    {
        public string Value { get; set; }

        public string PrettyValue { get; set; }

    }
}
