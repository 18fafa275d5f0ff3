/*
 * Maps the PA_SCRIPT table to an entity class for Entity Framework Core, with links to its project
 * and to the users who created and last changed it. Most columns are nullable, so a new instance
 * starts with nulls rather than zeros. The extra McpPrimitiveType property is not stored. It reads
 * and writes its value through the Flags column.
 */
namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

[Table("PA_SCRIPT")]
public class DbScript
{
    [Key]
    [Column("SCR_ID")]
    public long Id { get; set; } = default;
    
    [ForeignKey(nameof(Project))]
    [Column("SCR_PROJECT_ID")]
    public long? ProjectId { get; set; }
    
    [Column("SCR_USER_ID")]
    public int? UserId { get; set; } = default;
    
    [Column("SCR_CREATED_DATE")]
    public DateTime? CreatedDate { get; set; } = default;
    
    [ForeignKey(nameof(CreatedByUser))]
    [Column("SCR_CREATED_BY")]
    public int? CreatedById { get; set; } = default;
    
    [Column("SCR_LAST_MODIFIED_DATE")]
    public DateTime? LastModifiedDate { get; set; } = default;
    
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("SCR_LAST_MODIFIED_BY")]
    public int? LastModifiedById { get; set; } = default;
    
    [Column("SCR_TITLE")]
    [LimitedLengthString(440)]
    public string Name { get; set; } = default;
    
    [Column("SCR_TEXT")]
    public string Text { get; set; } = default;
    
    [Column("SCR_DESCRIPTION")]
    public string Description { get; set; } = default;
    
    [Column("SCR_CONFIGURATION")]
    public string Configuration { get; set; } = default;
    
    /// <summary>
    /// Also backs McpPrimitiveType, so setting that property rewrites this column.
    /// </summary>
    [Column("SCR_FLAGS")]
    public int? Flags { get; set; } = default;
    [Column("SCR_LANGUAGE")]
    public int? Language { get; set; } = default;
    
    /// <summary>
    /// Not mapped, so it has no column of its own and its value lives only in Flags.
    /// </summary>
    [NotMapped]
    public Common.CoreObject.Script.McpPrimitiveTypeType? McpPrimitiveType
    {
        // A null Flags is read as 0 before the helper extracts the type, so a script with no flags
        // still returns a result.
        get => Common.CoreObject.Script.McpPrimitiveTypeFromFlags((Common.CoreObject.Script.FlagsType)Flags.GetValueOrDefault());
        // Passes the current flags (0 if null) to the helper, which builds the new value. Flags is
        // non-null after any set.
        set => Flags = (int)(Common.CoreObject.Script.SetMcpPrimitiveTypeToFlags((Common.CoreObject.Script.FlagsType)Flags.GetValueOrDefault(), value));
    }
    
    public virtual DbProject Project { get; set; }
    
    public virtual DbUser CreatedByUser { get; set; }
    
    public virtual DbUser LastModifiedByUser { get; set; }
}
