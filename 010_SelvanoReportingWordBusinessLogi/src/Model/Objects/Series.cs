/*
 * Series object that adds a display symbol to its base fields.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class Series : BaseObject
    {
        public Series(string newObjectId) : base(newObjectId) {
        }

        public string Symbol { get; set; }
    }
}
