using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.Utils;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Interface for all filterable data rows.
    /// </summary>
    public interface IFilterableRowDataObject
    {
        /// <summary>
        /// Write row.
        /// </summary>
        /// <param name="analysis"></param>
        /// <param name="contents"></param>
        void WriteRow(AnalysisRowData analysis, SimpleDataTable contents);

        /// <summary>
        /// Id.
        /// </summary>
        long Id { get; }
        /// <summary>
        /// Order.
        /// </summary>
        object Order { get; }
    }

    /// <summary>
    /// Model type.
    /// </summary>
    public enum ModelType
    {
        /// <summary>
        /// Base model.
        /// </summary>
        BaseModel = 0,
        /// <summary>
        /// View.
        /// </summary>
        View = 1,
        /// <summary>
        /// Project.
        /// </summary>
        Project = 2,
        /// <summary>
        /// Any model, identified by the id type given in the parameters (the name the core uses for BaseModel).
        /// </summary>
        Generic = BaseModel
    }

    /// <summary>
    /// Interface for objects that implements payloads.
    /// </summary>
    public interface IPayloadObject
    {
        /// <summary>
        /// Performs get payload attribute operation. Tells if already done.
        /// </summary>
        string GetPayloadAttribute(string attributeName);

        /// <summary>
        /// Performs set payload attribute operation. Tells if already done.
        /// </summary>
        void SetPayloadAttribute(string attributeName, string value);
    }

    /// <summary>
    /// Describes a script parameter error.
    /// </summary>
    public enum ScriptParameterError
    {
        /// <summary>
        /// No error.
        /// </summary>
        NoError = 0,
        /// <summary>
        /// Parameter missing.
        /// </summary>
        ParameterMissing = 1,
        /// <summary>
        /// Invalid parameter value.
        /// </summary>
        InvalidValue = 2
    }
}
