/*
 * Group object with only the identity and naming fields of its base.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class Group : BaseObject
    {
        public Group(string newObjectId) : base(newObjectId) {
        }
    }
}
