/*
 * Period level whose Periods list starts empty, while the internal PeriodIds list stays null until
 * it is assigned.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class PeriodLevel : BaseObject
    {
        public PeriodLevel(string newObjectId) : base(newObjectId) {
            Periods = new List<Period>();
        }

        public IList<Period> Periods { get; private set; }

        internal IList<string> PeriodIds { get; set; }
    }
}
