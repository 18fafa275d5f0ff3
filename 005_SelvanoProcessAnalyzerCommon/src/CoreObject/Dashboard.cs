/*
 * Holds a dashboard in memory and builds it from its database row, parsing the stored properties
 * string into a dynamic JSON object.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    public class Dashboard
    {
        public long Id { get; set; }
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public long ProjectId { get; set; }
        public object Content { get; set; }
        public DateTime CreatedDate { get; set; }
        public int CreatedByUserId { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public int LastModifiedByUserId { get; set; }

        /// <summary>
        /// Returns null for a null row. Missing project and user ids become 0, and missing dates
        /// become the current local time, so a row without a created date gets the time it was
        /// loaded.
        /// </summary>
        public static Dashboard CreateFromDatabase(DbDashboard element)
        {
            if (element == null) return null;
            var result = new Dashboard()
            {
                Id = element.Id,
                Identifier = element.Identifier,
                Name = element.Name,
                Description = element.Description,
                ProjectId = element.ProjectId ?? 0,
                Content = JsonConvert.DeserializeObject<dynamic>(element.PropertiesString, new CustomJsonConverter()),
                CreatedDate = element.CreatedDate ?? DateTime.Now,
                CreatedByUserId = element.CreatedBy ?? 0,
                LastModifiedDate = element.LastModifiedDate ?? DateTime.Now,
                LastModifiedByUserId = element.LastModifiedBy ?? 0
            };
            return result;
        }
    }
}
