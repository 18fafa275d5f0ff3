using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

/// <summary>
/// Database entity representing a model attribute in the PA_MODEL_ATTRIBUTE table.
/// </summary>
[Table("PA_MODEL_ATTRIBUTE")]
public class DbModelAttribute : IValidatableObject
{
    /// <summary>
    /// Model attribute ID. Primary key.
    /// </summary>
    [Key]
    [Column("MA_ID")]
    public long Id { get; set; }

    /// <summary>
    /// Model ID. Foreign key to owning model.
    /// </summary>
    [ForeignKey("Model")]
    [Column("MA_MODEL_ID")]
    public long ModelId { get; set; }

    /// <summary>
    /// Model attribute type.
    /// </summary>
    [Column("MA_TYPE")]
    public ModelAttributeType Type { get; set; }

    /// <summary>
    /// Model attribute name.
    /// </summary>
    [Column("MA_NAME")]
    [LimitedLengthString]
    public required string Name { get; set; }

    /// <summary>
    /// Model attribute description.
    /// </summary>
    [Column("MA_DESCRIPTION")]
    public string? Description { get; set; }

    /// <summary>
    /// Model attribute scripting content.
    /// </summary>
    [Column("MA_CONTENT")]
    public required string Content { get; set; }

    /// <summary>
    /// Created date.
    /// </summary>
    [Column("MA_CREATED_DATE")]
    public DateTime CreatedDate { get; set; }

    /// <summary>
    /// Created by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(CreatedByUser))]
    [Column("MA_CREATED_BY")]
    public int CreatedByUserId { get; set; }

    /// <summary>
    /// Last modified date.
    /// </summary>
    [Column("MA_LAST_MODIFIED_DATE")]
    public DateTime LastModifiedDate { get; set; }

    /// <summary>
    /// Last modified by user ID. Foreign key to PA_USER table.
    /// </summary>
    [ForeignKey(nameof(LastModifiedByUser))]
    [Column("MA_LAST_MODIFIED_BY")]
    public int LastModifiedByUserId { get; set; }

    /// <summary>
    /// Model that owns this model attribute.
    /// </summary>
    public virtual DbModel Model { get; set; }

    /// <summary>
    /// User that created this model attribute.
    /// </summary>
    [DeleteBehavior(DeleteBehavior.NoAction)]
    public virtual DbUser CreatedByUser { get; set; }

    /// <summary>
    /// User that last modified this model attribute.
    /// </summary>
    [DeleteBehavior(DeleteBehavior.NoAction)]
    public virtual DbUser LastModifiedByUser { get; set; }

    /// <summary>
    /// Validate the model attribute.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The required modifier only makes callers set Name and Content at construction. It still
        // allows an empty or whitespace-only string, and this check rejects those values.
        if (string.IsNullOrWhiteSpace(Name))
        {
            yield return new ValidationResult("Name is required.");
        }

        // Both checks run independently, so an entity missing both values yields two results
        // rather than stopping at the first.
        if (string.IsNullOrWhiteSpace(Content))
        {
            yield return new ValidationResult("Content is required.");
        }
    }
}
