/*
 * Value settings holding a series list that starts empty and a default series. The internal id
 * properties name those series and stay null until set.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ValueSettings : BaseObject
    {
        public ValueSettings(string newObjectId) : base(newObjectId) {
            ValueSeries = new List<Series>();
        }

        public IList<Series> ValueSeries { get; private set; }

        public Series DefaultSeries { get; internal set; }

        internal IList<string> ValueSeriesIds { get; set; }

        internal string DefaultSeriesId { get; set; }
    }
}
