using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    /// <summary>
    /// An id in a list of projects and UI elements: the type tells which ("project", or a UI element otherwise).
    /// </summary>
    public class TypedId
    {
        public const string ProjectType = "project";

        public long Id { get; set; }

        public string Type { get; set; }

        public bool IsProject => string.Equals(Type, ProjectType, StringComparison.OrdinalIgnoreCase);

        public static void SplitList(IEnumerable<TypedId> ids, out List<long> projectIds, out List<long> uiElementIds)
        {
            var list = ids.Where(id => id != null).ToList();
            projectIds = list.Where(id => id.IsProject).Select(id => id.Id).Distinct().ToList();
            uiElementIds = list.Where(id => !id.IsProject).Select(id => id.Id).Distinct().ToList();
        }
    }
}
