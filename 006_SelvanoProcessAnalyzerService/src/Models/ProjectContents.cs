using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    /// <summary>
    /// The UI elements of a project with the user's permissions in it.
    /// </summary>
    public class ProjectContents
    {
        public ProjectContents(IList<UiElement> elements, IEnumerable<PermissionType> permissions)
        {
            Elements = elements;
            Permissions = permissions.Select(permission => permission.ToString()).OrderBy(permission => permission).ToList();
        }

        public IList<UiElement> Elements { get; }

        public IList<string> Permissions { get; }
    }
}
