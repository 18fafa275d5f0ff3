using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a dashboard in the PA_UI_ELEMENT table.
/// </summary>
[Table("PA_UI_ELEMENT")]
public class DbDashboard
{
    /// <summary>
    /// Dashboard ID. Primary key.
    /// </summary>
    [Key]
    [Column("UIE_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Dashboard identifier string.
    /// </summary>
    [Column("UIE_IDENTIFIER")]
    public string Identifier { get; set; }

    /// <summary>
    /// Project ID. Foreign key to owning project.
    /// </summary>
    [ForeignKey(nameof(Project))]
    [Column("UIE_PROJECT_ID")]
    public long? ProjectId { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("UIE_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// Created by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("UIE_CREATED_BY")]
    public int? CreatedBy { get; set; }

    /// <summary>
    /// Last modified date.
    /// </summary>
    [Column("UIE_LAST_MODIFIED_DATE")]
    public DateTime? LastModifiedDate { get; set; }

    /// <summary>
    /// Last modified by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("UIE_LAST_MODIFIED_BY")]
    public int? LastModifiedBy { get; set; }

    /// <summary>
    /// Dashboard properties as JSON string.
    /// </summary>
    [Column("UIE_PROPERTIES")]
    public string PropertiesString { get; set; }

    /// <summary>
    /// Dashboard name.
    /// </summary>
    [Column("UIE_NAME")]
    [LimitedLengthString]
    public string Name { get; set; }

    /// <summary>
    /// Dashboard description.
    /// </summary>
    [Column("UIE_DESCRIPTION")]
    public string Description { get; set; }

    /// <summary>
    /// Dashboard type.
    /// </summary>
    [Column("UIE_TYPE")]
    public WorkspaceElementType? Type { get; set; }

    /// <summary>
    /// Indicates whether the dashboard exists in database.
    /// </summary>
    public bool ExistsInDatabase { get { return Id > 0; } }

    /// <summary>
    /// DateParseHandling.None keeps date-like strings in the properties JSON as plain strings, so
    /// they are not turned into DateTime values and re-serialized in a different format.
    /// </summary>
    private static readonly JsonSerializerSettings PropertiesSerializerSettings = new() { DateParseHandling = DateParseHandling.None };
    /// <summary>
    /// Cache for Properties. It is filled on first read and never cleared, so a later change to
    /// PropertiesString is not reflected here.
    /// </summary>
    private JObject _properties;

    /// <summary>
    /// Properties as JObject (lazy-loaded from JSON).
    /// </summary>
    public JObject Properties { get { return _properties ?? (_properties = String.IsNullOrEmpty(PropertiesString) ? null : JsonConvert.DeserializeObject<JObject>(PropertiesString, PropertiesSerializerSettings)); } }

    /// <summary>
    /// User attributes assigned to this dashboard.
    /// </summary>
    public virtual ICollection<DbUserAttribute> UserAttributes { get; } = [];

    /// <summary>
    /// Project that owns this dashboard.
    /// </summary>
    public virtual DbProject Project { get; set; }

    /// <summary>
    /// User that created this dashboard.
    /// </summary>
    public virtual DbUser CreatedByUser { get; set; }

    /// <summary>
    /// User that last modified this dashboard.
    /// </summary>
    public virtual DbUser LastModifiedByUser { get; set; }

    /// <summary>
    /// Merge changes from another dashboard entity.
    /// </summary>
    public void MergeChangesFrom(DbDashboard dbElement)
    {
        // Only the content fields are copied. Id, ProjectId, Type and the created and modified
        // audit fields stay as they are on this entity. The cached Properties object is not reset
        // either.
        this.PropertiesString = dbElement.PropertiesString;
        this.Description = dbElement.Description;
        this.Identifier = dbElement.Identifier;
        this.Name = dbElement.Name;
    }
}
