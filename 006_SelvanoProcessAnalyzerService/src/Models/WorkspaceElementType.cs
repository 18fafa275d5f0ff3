/*
 * Integer codes stored in UIE_TYPE that name the kind of workspace element; no member uses 1.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Entities;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public enum WorkspaceElementType : int
    {
        View = 0,
        DataTable = 2,
        Model = 3,
        Script = 4
    }
}
