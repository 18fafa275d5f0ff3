/*
 * Carries a filter's fields to callers; FromDb builds it from a stored filter and replaces missing
 * database values with defaults.
 */
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class Filter
    {
        public long Id { get; set; }
        public long? ModelId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Flags { get; set; }
        public DateTime CreatedDate { get; set; }
        public int CreatedByUserId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public int LastModifiedByUserId { get; set; }
        public string LastModifiedBy { get; set; }
        public PublishMode PublishMode { get; set; }
        public string RulesJson { get; set; }
        public bool AreFiltersUpToDate { get; set; }
        public long? ProjectId { get; set; }

        /// <summary>
        /// Missing modification data falls back to creation data, then to DateTime.MinValue or 0; a
        /// never-modified filter with CreatedByUserId 5 reports 5 as last modifier. CreatedBy,
        /// LastModifiedBy and AreFiltersUpToDate keep their defaults, and ProjectId is null when
        /// Model is null.
        /// </summary>
        public static Filter FromDb(DbFilter filter)
        {
            return new Filter
            {
                Id = filter.Id,
                ModelId = filter.ModelId,
                Name = filter.Name,
                Description = filter.Description ?? string.Empty,
                Flags = filter.Flags ?? 0,
                CreatedDate = filter.CreatedDate ?? DateTime.MinValue,
                CreatedByUserId = filter.CreatedByUserId ?? 0,
                LastModifiedDate = filter.LastModifiedDate ?? filter.CreatedDate ?? DateTime.MinValue,
                LastModifiedByUserId = filter.LastModifiedByUserId ?? filter.CreatedByUserId ?? 0,
                PublishMode = filter.PublishMode ?? default,
                RulesJson = filter.RulesJson,
                ProjectId = filter.Model?.ProjectId
            };
        }
    }
}
