using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a configuration entry in the PA_CONFIGURATION table.
/// </summary>
[Table("PA_CONFIGURATION")]
public class DbConfiguration
{
    /// <summary>
    /// Configuration key. Primary key.
    /// </summary>
    [Key]
    [Required]
    [Column("CFG_KEY")]
    [LimitedLengthString]
    public string Key { get; set; }

    /// <summary>
    /// Configuration value.
    /// </summary>
    [Column("CFG_VALUE")]
    public string Value { get; set; }
}
