/*
 * Describes either a user or a group, told apart by IsGroup. It carries login and contact details,
 * an active flag, a default dashboard, and ids and dates for creation and last change.
 */
using System;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class UserOrGroup
    {
        public long Id { get; set; }
        public bool IsGroup { get; set; }
        public string LoginName { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public bool IsActive { get; set; }
        public string Description { get; set; }
        public string DefaultDashboard { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int LastModifiedBy { get; set; }
        public DateTime LastModifiedDate { get; set; }
    }
}
