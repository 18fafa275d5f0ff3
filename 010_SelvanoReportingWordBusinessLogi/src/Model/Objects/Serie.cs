/*
 * Holds one series label and its value pairs keyed by period.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class Serie
    {
        public string Label { get; set; }

        public IDictionary<string, ValuePair> Values { get; set; }
    }
}
