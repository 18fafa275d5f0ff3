/*
 * Scorecard element node holding child elements, its parent id, value settings, period level, and
 * the latest period name and value. Internal id properties sit beside the resolved objects they
 * name. The constructor starts the element with no children, marks it as not a reference, and
 * gives it an empty original scorecard name.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ScoreCardElement : BaseObject
    {
        public ScoreCardElement(string newObjectId) : base(newObjectId) {
            ChildElements = new List<ScoreCardElement>();
            ReferenceElement = false;
            OriginalScoreCardName = string.Empty;
        }

        public IList<ScoreCardElement> ChildElements { get; private set; }

        public string ParentElementId { get; internal set; }

        public bool ReferenceElement { get; internal set; }

        public string OriginalScoreCardName { get; internal set; }

        public ScoreCard ScoreCard { get; internal set; }

        public ValueSettings ElementValueSettings { get; internal set; }

        public PeriodLevel ElementPeriodLevel { get; internal set; }

        public string LatestPeriodName { get; internal set; }

        public string LatestPeriodValue { get; internal set; }

        /// <summary>
        /// A reference element shows its origin: name "Revenue" with original scorecard "Sales"
        /// reads "Revenue - Sales". The setter always writes the plain name.
        /// </summary>
        public override string Name {
            get {
                return this.ReferenceElement ? base.Name + " - " + this.OriginalScoreCardName : base.Name;
            }
            set { base.Name = value; }
        }

        internal string OriginalElementId { get; set; }

        internal string ElementValueSettingsId { get; set; }

        internal string ElementPeriodLevelId { get; set; }
    }
}
