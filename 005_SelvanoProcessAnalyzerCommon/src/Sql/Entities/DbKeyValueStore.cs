using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing an entry in the PA_KEY_VALUE_STORE table.
/// Key-value pairs for general purposes.
/// </summary>
[Table("PA_KEY_VALUE_STORE")]
public class DbKeyValueStore
{
    /// <summary>
    /// Key-value store entry ID. Primary key.
    /// </summary>
    [Key]
    [Column("KVS_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Entry type identifier.
    /// </summary>
    [Column("KVS_TYPE")]
    public int? Type { get; set; }

    /// <summary>
    /// Project ID. Foreign key to owning project.
    /// </summary>
    [ForeignKey(nameof(Project))]
    [Column("KVS_PROJECT_ID")]
    public long? ProjectId { get; set; }

    /// <summary>
    /// Entry key.
    /// </summary>
    [Column("KVS_KEY")]
    [LimitedLengthString]
    public string Key { get; set; }

    /// <summary>
    /// Entry value.
    /// </summary>
    [Column("KVS_VALUE")]
    public string Value { get; set; }

    /// <summary>
    /// Project that owns this entry.
    /// </summary>
    public virtual DbProject Project { get; set; }
}
