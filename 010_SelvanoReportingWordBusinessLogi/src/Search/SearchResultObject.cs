/*
 * A search hit whose displayed name prefers the full name, then the pretty name, then the base
 * name.
 */
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Search
{
    public class SearchResultObject : BaseObject
    {
        public SearchResultObject(string newObjectId) : base(newObjectId)
        {
        }

        public string ParentObjectName { get; internal set; }

        public override string Name
        {
            get { return GetName(); }
            // The setter writes only the base name, so the getter still returns FullName or
            // PrettyName after a set whenever either is non-null.
            set { base.Name = value; }
        }

        internal string PrettyName { get; set; }

        internal string FullName { get; set; }

        private string GetName()
        {
            // Only null falls through; an empty FullName is still returned.
            return FullName ?? PrettyName ?? base.Name;
        }
    }
}
