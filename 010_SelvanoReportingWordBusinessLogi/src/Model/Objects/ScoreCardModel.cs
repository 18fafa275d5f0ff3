/*
 * Scorecard model whose scorecard list starts empty and cannot be replaced from outside.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ScoreCardModel : BaseObject
    {
        public ScoreCardModel(string newObjectId) : base(newObjectId) {
            ScoreCards = new List<ScoreCard>();
        }

        public IList<ScoreCard> ScoreCards { get; private set; }
    }
}
