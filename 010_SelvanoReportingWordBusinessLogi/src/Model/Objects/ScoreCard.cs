/*
 * Scorecard node with a top element and its parent scorecard id. Its child scorecard list starts
 * empty and cannot be replaced from outside.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ScoreCard : BaseObject
    {
        public ScoreCard(string newObjectId) : base(newObjectId) {
            ChildScoreCards = new List<ScoreCard>();
        }

        public ScoreCardElement TopElement { get; internal set; }

        public IList<ScoreCard> ChildScoreCards { get; private set; }

        public string ParentScoreCardId { get; internal set; }
    }
}
