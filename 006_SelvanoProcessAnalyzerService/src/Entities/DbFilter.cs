/*
 * Maps each row of the PA_VIEW table to an Entity Framework entity through data annotation
 * attributes. Each row holds a named filter with audit fields, a publish mode and its rules as raw
 * JSON text, and may be tied to one model.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using static Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Requests.Module;

namespace Selvano.ProcessAnalyzer.Service.Entities
{
    [Table("PA_VIEW")]
    public class DbFilter
    {
        [Key]
        [Column("VIE_ID")]
        public long Id { get; set; }
        [Column("VIE_MODEL_ID")]
        [ForeignKey(nameof(Model))]
        public long? ModelId { get; set; }
        [Column("VIE_NAME")]
        public string Name { get; set; }
        [Column("VIE_DESCRIPTION")]
        public string Description { get; set; }
        [Column("VIE_FLAGS")]
        public int? Flags { get; set; }
        [Column("VIE_CREATED_DATE")]
        public DateTime? CreatedDate { get; set; }
        [Column("VIE_CREATED_BY")]
        public int? CreatedByUserId { get; set; }
        [Column("VIE_LAST_MODIFIED_DATE")]
        public DateTime? LastModifiedDate { get; set; }
        [Column("VIE_LAST_MODIFIED_BY")]
        public int? LastModifiedByUserId { get; set; }
        [Column("VIE_PUBLISH_MODE")]
        public PublishMode? PublishMode { get; set; }
        /// <summary>
        /// The rules come from the VIE_CONFIGURATION column and stay plain text; nothing in this
        /// class parses them.
        /// </summary>
        [Column("VIE_CONFIGURATION")]
        public string RulesJson { get; set; }
        #region Virtual Properties



        /// <summary>
        /// Navigation for ModelId, so it is null whenever ModelId is null.
        /// </summary>
        public virtual DbModel Model { get; set; }

        #endregion
    }
}
