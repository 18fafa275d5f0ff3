/*
 * Element within a process level, holding only its base identity fields.
 */
namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ProcessLevelElement : BaseObject
    {
        public ProcessLevelElement(string newObjectId) : base(newObjectId) {
        }
    }

}
