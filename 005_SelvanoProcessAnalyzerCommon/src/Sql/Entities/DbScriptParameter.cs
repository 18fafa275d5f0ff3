/*
 * Maps one row of the PA_SCRIPT_PARAMETER table to an entity that belongs to a script through
 * ScriptId and the Script navigation property.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_SCRIPT_PARAMETER")]
public class DbScriptParameter
{
    [Key]
    [Column("SCP_ID")]
    public long Id { get; set; }

    /// <summary>
    /// The foreign key is tied to the Script navigation by name, so renaming either member must
    /// keep them matched.
    /// </summary>
    [ForeignKey(nameof(Script))]
    [Column("SCP_SCRIPT_ID")]
    public long ScriptId { get; set; }

    /// <summary>
    /// Type and Flags are nullable, so code reading them must handle missing values.
    /// </summary>
    [Column("SCP_TYPE")]
    public int? Type { get; set; }

    [Column("SCP_FLAGS")]
    public int? Flags { get; set; }

    [Column("SCP_NAME")]
    [LimitedLengthString(440)]
    public string? Name { get; set; }

    [Column("SCP_DESCRIPTION")]
    public string? Description { get; set; }

    // Navigation properties
    public virtual DbScript Script { get; set; } = null!;
}
