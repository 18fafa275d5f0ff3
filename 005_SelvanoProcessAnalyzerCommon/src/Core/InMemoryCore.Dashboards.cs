using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using System.Globalization;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Dashboards changed from expressions (DashboardCalculationContext); the calling functions
    /// require project write permission.
    /// </summary>
    public partial class InMemoryCore
    {
        /// <summary>
        /// Deletes the dashboard for good; its user attributes go with it.
        /// </summary>
        public void DeleteDashboard(long dashboardId)
        {
            PaContext.OperationWrapper(this, dbContext => dbContext.Dashboards.Where(d => d.Id == dashboardId).ExecuteDelete());
        }

        /// <summary>
        /// Saves the Name, Identifier, Description and Content given in the values (looked up as
        /// the caller's dictionary compares keys); the others stay. Returns the saved dashboard.
        /// </summary>
        public Dashboard UpdateDashboard(long dashboardId, IDictionary<string, object> values)
        {
            return PaContext.OperationWrapper(this, dbContext =>
            {
                var element = dbContext.Dashboards.Single(d => d.Id == dashboardId);
                if (values.TryGetValue(nameof(Dashboard.Name), out var name)) element.Name = Convert.ToString(name, CultureInfo.InvariantCulture);
                if (values.TryGetValue(nameof(Dashboard.Identifier), out var identifier)) element.Identifier = Convert.ToString(identifier, CultureInfo.InvariantCulture);
                if (values.TryGetValue(nameof(Dashboard.Description), out var description)) element.Description = Convert.ToString(description, CultureInfo.InvariantCulture);
                if (values.TryGetValue(nameof(Dashboard.Content), out var content)) element.PropertiesString = content as string ?? JsonConvert.SerializeObject(content);
                element.LastModifiedDate = DateTime.Now;
                element.LastModifiedBy = SessionManager.CurrentUserId;
                dbContext.SaveChanges();
                return Dashboard.CreateFromDatabase(element);
            });
        }
    }
}
