using Newtonsoft.Json.Linq;

namespace Selvano.Utils
{
    /// <summary>
    /// A client task as the gateway sends it back in JSON: the fields of every task type, of which
    /// ClientTask.CreateFromJson takes those of the given Type.
    /// </summary>
    public class ClientTaskJson
    {
        public ClientTask.TaskType? Type { get; set; }
        public JObject Parameters { get; set; }
        public string Log { get; set; }
        public string Error { get; set; }
        public JObject Exception { get; set; }
        public string ScriptMessage { get; set; }
        public SimpleDataTable Contents { get; set; }
        public ObjectCounts ObjectCounts { get; set; }
        public DataFlowWorkItemTask.DataFlowWorkItemTaskType WorkItemType { get; set; }
        public string ResponseDataFlowId { get; set; }
        public bool FromSql { get; set; }
        public IList<string> SapWhereClauseSelect { get; set; }
    }
}
