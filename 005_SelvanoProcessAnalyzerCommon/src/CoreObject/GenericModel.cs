/*
 * Holds the metadata shared by projects, models and views as data-contract properties, plus
 * helpers for the "IdType" entry of a string parameter dictionary. SetIdTypeToParameters and
 * GetIdTypeFromParameters form a round trip: writing stores the enum name, and reading parses it
 * back case-insensitively. A missing or unusable value reads back as Model. CopyGenericModelFrom
 * lets subclasses take over every shared field of another instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Fields shared by projects, models and views: names, audit data and the object counts.
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public abstract class GenericModel : BaseObject
    {
        /// <summary>
        /// Tells which kind of object an id in the parameters refers to (parameter "IdType").
        /// </summary>
        public enum IdType
        {
            /// <summary>
            /// Model is 0, so it is also the value GetIdTypeFromParameters falls back to.
            /// </summary>
            Model = 0,
            Filter = 1,
            Project = 2,
            DatabaseId = 3
        }

        public const string IdTypeParameterName = "IdType";

        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public long ProjectId { get; set; }
        [DataMember] public long? ParentProjectId { get; set; }
        [DataMember] public long? DefaultViewId { get; set; }
        [DataMember] public DateTime CreatedDate { get; set; }
        [DataMember] public int CreatedByUserId { get; set; }
        [DataMember] public DateTime LastModifiedDate { get; set; }
        [DataMember] public int LastModifiedByUserId { get; set; }
        [DataMember] public DateTime? DeletedDate { get; set; }
        [DataMember] public int? DeletedByUserId { get; set; }
        [DataMember] public long NModels { get; set; }
        [DataMember] public long NViews { get; set; }
        [DataMember] public long NAnalyses { get; set; }
        [DataMember] public long NReports { get; set; }
        /// <summary>
        /// These counts are nullable, unlike the four above, so null here stays distinct from a
        /// count of zero.
        /// </summary>
        [DataMember] public long? NEvents { get; set; }
        [DataMember] public long? NCases { get; set; }
        [DataMember] public long? NEventTypes { get; set; }
        [DataMember] public long? NEventAttributes { get; set; }
        [DataMember] public long? NCaseAttributes { get; set; }

        /// <summary>
        /// The constructor only forwards both ids to the base class, so subclasses fill in every
        /// other field themselves.
        /// </summary>
        protected GenericModel(long? modelId, long id) : base(modelId, id) { }

        /// <summary>
        /// Reads "IdType"; a missing or unknown value means the id is a model id.
        /// </summary>
        public static IdType GetIdTypeFromParameters(IDictionary<string, string> parameters)
        {
            var value = Functions.GetParameterValue(parameters, IdTypeParameterName, "", true);
            // Enum.TryParse also accepts numeric text, for example "7", which yields an undefined
            // value. IsDefined rejects that, so "7" returns Model, while "2" returns Project and
            // "filter" returns Filter.
            return Enum.TryParse(value, true, out IdType result) && Enum.IsDefined(typeof(IdType), result) ? result : IdType.Model;
        }

        /// <summary>
        /// Writes "IdType" into the given parameters (a new dictionary when null) and returns them.
        /// </summary>
        public static IDictionary<string, string> SetIdTypeToParameters(IdType idType, IDictionary<string, string> parameters = null)
        {
            // The caller's dictionary is changed in place and returned; only a null argument gets
            // a fresh dictionary.
            parameters ??= new Dictionary<string, string>();
            // An existing entry is overwritten. The stored text is the enum name, such as
            // "Project", which the reader parses back.
            parameters[IdTypeParameterName] = idType.ToString();
            return parameters;
        }

        protected void CopyGenericModelFrom(GenericModel other)
        {
            // Id and ModelId are copied too, so the receiver ends up with the same identity as the
            // source, not as a new object.
            Id = other.Id; ModelId = other.ModelId; Name = other.Name; Description = other.Description;
            ProjectId = other.ProjectId; ParentProjectId = other.ParentProjectId; DefaultViewId = other.DefaultViewId;
            CreatedDate = other.CreatedDate; CreatedByUserId = other.CreatedByUserId;
            LastModifiedDate = other.LastModifiedDate; LastModifiedByUserId = other.LastModifiedByUserId;
            DeletedDate = other.DeletedDate; DeletedByUserId = other.DeletedByUserId;
            NModels = other.NModels; NViews = other.NViews; NAnalyses = other.NAnalyses; NReports = other.NReports; NEvents = other.NEvents; NCases = other.NCases;
            NEventTypes = other.NEventTypes; NEventAttributes = other.NEventAttributes; NCaseAttributes = other.NCaseAttributes;
        }
    }
}
