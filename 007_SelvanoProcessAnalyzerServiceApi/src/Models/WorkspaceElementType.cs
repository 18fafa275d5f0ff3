/*
 * Names five workspace element kinds: view, panel, data table, model and script.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Web.Http.Routing;

namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public enum WorkspaceElementType
    {
        View,
        Panel,
        DataTable,
        Model,
        Script
    }
}
