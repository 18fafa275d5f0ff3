/*
 * Wraps a dashboard's stored elements as UI views and answers permission questions about it. The
 * constructor turns each stored element into a view and keeps the first stored element. Otherwise
 * DbUiElement is built lazily from the first view. IsAccessible and AddPermissionsAndProjectPath
 * both work from that first element or view, so the first entry stands for the whole dashboard.
 */
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
using System.Security.Principal;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class Dashboard
    {
        /// <summary>
        /// The constructor sets this to a materialized list in both branches, and the lazy getters
        /// below read it without a null check.
        /// </summary>
        public IEnumerable<UiElement> Views;

        private DbDashboard _dbUiElement;

        [JsonIgnore]
        public DbDashboard DbUiElement
        {
            get
            {
                // Built on first read only when the constructor did not set it; once cached, later
                // changes to Views are not reflected.
                if (_dbUiElement == null)
                {
                    _dbUiElement = Views.FirstOrDefault()?.ToDbElement();
                }

                return _dbUiElement;
            }
        }

        private IList<DbDashboard> _dbUiElements;

        /// <summary>
        /// The elements of the dashboard to store: made from the views once, so that saving them gives them their ids.
        /// </summary>
        [JsonIgnore]
        public IList<DbDashboard> DbUiElements => _dbUiElements ??= Views.Select(view => view.ToDbElement()).ToList();

        public Dashboard(IReadOnlyCollection<DbDashboard> dbElements)
        {
            // Views is materialized once. With null input Views is empty and DbUiElement stays
            // null, which IsAccessible checks with a null project id.
            Views = (dbElements == null ? Enumerable.Empty<UiElement>() : dbElements.ToList().Select(dbElement => new UiElement(dbElement))).ToList();
            if (dbElements != null)
            {
                _dbUiElement = dbElements.FirstOrDefault();
            }
        }

        public bool IsAccessible(IPrincipal principal, ICollection<PermissionType> permissionTypes, PaContext db = null)
        {
            // An element not yet saved has no stored project to check, so access is granted.
            if (DbUiElement != null && !DbUiElement.ExistsInDatabase)
                return true;
            // With a context, the project id is re-read from the stored row by id instead of the
            // in-memory element; a missing row gives a null project id.
            var projectId = (db == null || DbUiElement == null ? DbUiElement?.ProjectId : db.Find<DbDashboard>(DbUiElement.Id)?.ProjectId);
            return Utils.HasPermissionForProject(principal, projectId, permissionTypes);
        }


        public void AddPermissionsAndProjectPath(PaContext dbContext, IPrincipal principal, HashSet<long> projects, bool includeProjectPath = false)
        {
            var firstView = Views.FirstOrDefault();
            if (firstView == null)
            {
                return;
            }
            // Permissions use the first view's own ProjectId.
            firstView.Permissions = Utils.GetProjectPermissionsForUser(principal, firstView.ProjectId);
            if (!includeProjectPath)
            {
                return;
            }
            // The path lookup uses the first element's ProjectId; when it fails the view's path is
            // set to null.
            var success = Project.GetProjectPath(dbContext, DbUiElement.ProjectId, projects, out var path);
            firstView.ProjectPath = success ? path : null;
        }
    }
}
