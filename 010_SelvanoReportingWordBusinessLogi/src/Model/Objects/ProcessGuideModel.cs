/*
 * Process guide model tied to a parent folder. Its Name returns HierarchyName whenever that is
 * non-empty and the base name otherwise. The setter always writes the base name, so a value set
 * through Name shows only while HierarchyName is empty.
 */
using Selvano.WebServices.BaseInterface;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ProcessGuideModel : BaseObject
    {
        public ProcessGuideModel(string objectId) : base(objectId) {
        }

        public string ParentFolderId { get; internal set; }

        public string HierarchyName { get; internal set; }

        public override string Name {
            get {
                if(!string.IsNullOrEmpty(HierarchyName))
                {
                    return this.HierarchyName;
                }
                return base.Name;
            }
            set { base.Name = value; }
        }
    }
}
