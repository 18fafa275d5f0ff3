/*
 * Process level node in a hierarchy. Its child list starts empty and cannot be replaced from
 * outside; it also records its parent level id, and its internal child object ids stay null until
 * set.
 */
using System.Collections.Generic;
using Selvano.WebServices.BaseInterface.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ProcessLevel : BaseObject
    {
        public ProcessLevel(string objectId) : base(objectId) {
            ChildProcessLevels = new List<ProcessLevel>();
        }

        public IList<ProcessLevel> ChildProcessLevels { get; private set; }

        public string ParentProcessLevelId { get; internal set; }

        internal IList<string> ChildObjectIds { get; set; }
    }
}
