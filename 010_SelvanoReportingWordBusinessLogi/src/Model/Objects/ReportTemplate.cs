/*
 * Report template with its template file, overwrite and per-user publishing flags, a category, a
 * visibility and a publisher. Visibility and Publisher start null until they are assigned.
 */
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ReportTemplate : BaseObject
    {
        public ReportTemplate(string newObjectId) : base(newObjectId) {
        }

        public BinaryData TemplateFile { get; internal set; }

        public bool IsTemplateOverWriting { get; internal set; }

        public bool IsPublishedForEachUserSeparately { get; internal set; }

        public Visibility Visibility { get; set; }

        public User Publisher { get; set; }

        public string Category { get; set; }
    }
}
