using System.Globalization;
using System.Runtime.Serialization;

namespace Selvano.Utils
{
    /// <summary>
    /// Ids of an imported or addressed object: the project it belongs to.
    /// </summary>
    [DataContract(Namespace = Log.Namespace)]
    [KnownType(typeof(ModelViewId))]
    [KnownType(typeof(ProjectTableId))]
    public class ProjectIdContainer
    {
        public ProjectIdContainer()
        {
        }

        public ProjectIdContainer(long? projectId)
        {
            ProjectId = projectId;
        }

        [DataMember] public long? ProjectId { get; set; }

        /// <summary>
        /// Project id, or an error when it is not known.
        /// </summary>
        public long SafeProjectId => ProjectId ?? throw UnsupportedOperation.Make("ProjectId was expected to be defined");

        public virtual ProjectIdContainer MakeCopy()
        {
            return new ProjectIdContainer(ProjectId);
        }

        /// <summary>
        /// Puts the known ids into the parameters, under their names.
        /// </summary>
        public virtual void AddIdsToParameterContainer(IDictionary<string, string> parameters)
        {
            if (ProjectId != null) parameters["ProjectId"] = ProjectId.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Ids of a data table and its project.
    /// </summary>
    [DataContract(Namespace = Log.Namespace)]
    public class ProjectTableId : ProjectIdContainer
    {
        public ProjectTableId()
        {
        }

        public ProjectTableId(long? projectId, long? dataTableId) : base(projectId)
        {
            DataTableId = dataTableId;
        }

        [DataMember] public long? DataTableId { get; set; }

        public override ProjectIdContainer MakeCopy()
        {
            return new ProjectTableId(ProjectId, DataTableId);
        }

        public override void AddIdsToParameterContainer(IDictionary<string, string> parameters)
        {
            base.AddIdsToParameterContainer(parameters);
            if (DataTableId != null) parameters["DataTableId"] = DataTableId.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Ids of a project, a model in it and a view (filter) of the model; each may be unknown (null).
    /// </summary>
    [DataContract(Namespace = Log.Namespace)]
    public class ModelViewId : ProjectIdContainer
    {
        /// <summary>
        /// View id that means all the views of the model.
        /// </summary>
        public const long ALL_VIEWS = -1;

        /// <summary>
        /// View id that means a view to be created.
        /// </summary>
        public const long NEW_VIEW = -2;

        public ModelViewId()
        {
        }

        public ModelViewId(long? projectId = null, long? modelId = null, long? viewId = null) : base(projectId)
        {
            ModelId = modelId;
            ViewId = viewId;
        }

        /// <summary>
        /// Copies the given ids; a given modelId or viewId replaces the copied one.
        /// </summary>
        public ModelViewId(ModelViewId modelViewId, long? modelId, long? viewId)
            : this(modelViewId?.ProjectId, modelId ?? modelViewId?.ModelId, viewId ?? modelViewId?.ViewId)
        {
        }

        /// <summary>
        /// The ids given in the parameters ProjectId, ModelId and ViewId (or FilterId, the name analysis settings store it under).
        /// </summary>
        public ModelViewId(IDictionary<string, string> parameters)
            : this(parameters.GetNullableParameterValue<long>("ProjectId"), parameters.GetNullableParameterValue<long>("ModelId"),
                parameters.GetNullableParameterValue<long>("ViewId") ?? parameters.GetNullableParameterValue<long>("FilterId"))
        {
        }

        [DataMember] public long? ModelId { get; set; }

        [DataMember] public long? ViewId { get; set; }

        public bool IsEmpty => ProjectId == null && ModelId == null && ViewId == null;

        /// <summary>
        /// Model id, or an error when it is not known.
        /// </summary>
        public long SafeModelId => ModelId ?? throw UnsupportedOperation.Make("ModelId was expected to be defined");

        public static ModelViewId CreateForProject(long? projectId)
        {
            return new ModelViewId(projectId, null, null);
        }

        public static ModelViewId CreateForModel(long? modelId)
        {
            return new ModelViewId((long?)null, modelId, null);
        }

        public static ModelViewId CreateForFilter(long? filterId)
        {
            return new ModelViewId((long?)null, null, filterId);
        }

        /// <summary>
        /// The same project and model with another view.
        /// </summary>
        public ModelViewId ReplaceViewId(long? viewId)
        {
            return new ModelViewId(ProjectId, ModelId, viewId);
        }

        public override ProjectIdContainer MakeCopy()
        {
            return new ModelViewId(ProjectId, ModelId, ViewId);
        }

        public override void AddIdsToParameterContainer(IDictionary<string, string> parameters)
        {
            base.AddIdsToParameterContainer(parameters);
            if (ModelId != null) parameters["ModelId"] = ModelId.Value.ToString(CultureInfo.InvariantCulture);
            if (ViewId != null) parameters["ViewId"] = ViewId.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Conditions on the model table (PA_MODEL) under the given alias that select the known model
        /// and project; empty when neither is known.
        /// </summary>
        public string CreateSqlWheres(string tableAlias)
        {
            var wheres = new List<string>();
            if (ModelId != null) wheres.Add(tableAlias + ".MOD_ID = " + ModelId.Value.ToString(CultureInfo.InvariantCulture));
            if (ProjectId != null) wheres.Add(tableAlias + ".MOD_PROJECT_ID = " + ProjectId.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(" AND ", wheres);
        }

        public override string ToString()
        {
            return $"ProjectId={ProjectId}, ModelId={ModelId}, ViewId={ViewId}";
        }
    }
}
