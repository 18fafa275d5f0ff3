/*
 * Models the work items sent to a polling gateway client, all sharing a raw JSON Parameters object
 * and a Type that names the concrete subclass. CreateFromJson rebuilds a task either from a
 * JObject, dispatching on its "Type" property, or from a ClientTaskJson, copying the fields each
 * type uses. OnPremiseGateway calls OnReturnToClient when it hands a task out, and OnGatewayClosed
 * or OnIdleTimeout when it shuts down; only DataFlowWorkItemTask overrides these, reporting its
 * DataFlow and forwarding to it. GatewayFinishedTask carries the client's log and error and turns
 * them into a message or an exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils
{
    /// <summary>
    /// A work item executed on-prem in Dataflow prototype, sent to a client in response
    /// to its polling request to the task poll API.
    /// </summary>
    public abstract class ClientTask
    {
        public JObject Parameters;

        /// <summary>
        /// Null in the base; each subclass returns its matching TaskType, the same value
        /// CreateFromJson switches on.
        /// </summary>
        public virtual TaskType? Type
        {
            get
            {
                return null;
            }
        }

        public enum TaskType
        {
            DataFlowWorkItem,
            DataFrameResult,
            GatewayFinished
        };

        [JsonIgnore]
        public Dictionary<string, string> ParametersDict
        {
            get
            {
                // Null Parameters yields an empty dictionary, and each read converts anew, so
                // edits to the result are not written back to Parameters.
                if (Parameters == null)
                    return new Dictionary<string, string>();
                return Parameters.ToObject<Dictionary<string, string>>();
            }
        }

        [JsonIgnore]
        public Dictionary<string, object> ParametersWithObjectsDict
        {
            get
            {
                if (Parameters == null)
                    return new Dictionary<string, object>();
                return Parameters.ToObject<Dictionary<string, object>>();
            }
        }

        public static ClientTask CreateFromJson(JObject item)
        {
            // Case-sensitive; a numeric string such as "2" parses as GatewayFinished, while an
            // undefined one such as "7" parses without error and reaches the default branch. A
            // missing "Type" property fails at ToString.
            var taskType = Enum.Parse<TaskType>(item["Type"].ToString());
            switch (taskType)
            {
                case TaskType.GatewayFinished:
                    return item.ToObject<GatewayFinishedTask>();
                case TaskType.DataFrameResult:
                    return item.ToObject<DataFrameResultTask>();
                case TaskType.DataFlowWorkItem:
                {
                    // Deserialization uses the parameterless constructor, so a
                    // DataFlowWorkItemTask built here has a null DataFlow.
                    return item.ToObject<DataFlowWorkItemTask>();
                }
                default:
                {
                    throw UnsupportedOperation.Make("Received unsupported ClientTask type: " + item["Type"]);
                }
            }
        }

        /// <summary>
        /// Each branch assigns only the fields its type uses; the rest of ClientTaskJson is
        /// ignored.
        /// </summary>
        public static ClientTask CreateFromJson(ClientTaskJson item)
        {
            switch (item.Type)
            {
                case TaskType.GatewayFinished:
                    var gatewayFinishedTask = new GatewayFinishedTask
                    {
                        Log = item.Log,
                        Error = item.Error,
                        Exception = item.Exception,
                        ScriptMessage = item.ScriptMessage,
                        Parameters = item.Parameters
                    };
                    return gatewayFinishedTask;
                case TaskType.DataFrameResult:
                    var dataFrameResultTask = new DataFrameResultTask
                    {
                        Contents = item.Contents,
                        ObjectCounts = item.ObjectCounts,
                        Parameters = item.Parameters
                    };
                    return dataFrameResultTask;
                case TaskType.DataFlowWorkItem:
                {
                    var dataFlowTask = new DataFlowWorkItemTask
                    {
                        WorkItemType = item.WorkItemType,
                        ResponseDataFlowId = item.ResponseDataFlowId,
                        FromSql = item.FromSql,
                        SapWhereClauseSelect = item.SapWhereClauseSelect,
                        Parameters = item.Parameters
                    };
                    return dataFlowTask;
                }
                default:
                {
                    throw UnsupportedOperation.Make("Received unsupported ClientTask type: " + item.Type);
                }
            }
        }

        /// <summary>
        /// Reports no data flow, so the gateway tracks nothing for this task; the returned task is
        /// what the client receives.
        /// </summary>
        public virtual ClientTask OnReturnToClient(Action<ClientTask, DataFlow> clientTaskRegistrationCallback)
        {
            clientTaskRegistrationCallback(this, null);
            return this;
        }
        public virtual void OnGatewayClosed() {}
        public virtual void OnIdleTimeout() {}
    }

    public class DataFlowWorkItemTask : ClientTask
    {
        public override TaskType? Type
        {
            get
            {
                return TaskType.DataFlowWorkItem;
            }
        }

        public enum DataFlowWorkItemTaskType
        {
            ExtractSAP,
            ExtractODBC,
            ExtractOLE,
            ExtractADONET,
            ExtractSalesForce,
            CallWebService
        };

        public DataFlowWorkItemTaskType WorkItemType { get; set; }
        public string ResponseDataFlowId { get; set; }
        /// <summary>
        /// Passed from server to client
        /// </summary>
        public bool FromSql { get; set; }

        [JsonIgnore]
        public DataFlow DataFlow
        {
            get
            {
                return _dataFlow;
            }
        }
        /// <summary>
        /// Set only by the DataFlow constructor; null otherwise.
        /// </summary>
        private readonly DataFlow _dataFlow;

        /// <summary>
        /// For deserialization
        /// </summary>
        public DataFlowWorkItemTask()
        {
        }

        public DataFlowWorkItemTask(DataFlow dataFlow)
        {
            _dataFlow = dataFlow;
            // Keeps ResponseDataFlowId equal to the flow's Id, which is serialized while the flow
            // itself is not.
            ResponseDataFlowId = dataFlow.Id;
        }

        public IList<string> SapWhereClauseSelect;

        public override ClientTask OnReturnToClient(Action<ClientTask, DataFlow> clientTaskRegistrationCallback)
        {
            // Passing its flow to the callback makes OnPremiseGateway track it as active until it
            // completes.
            clientTaskRegistrationCallback(this, _dataFlow);
            return this;
        }

        public override void OnGatewayClosed()
        {
            // Fails the flow with the same message the gateway uses for its tracked flows on
            // close.
            _dataFlow.Fail("On-premise gateway closed");
        }

        public override void OnIdleTimeout()
        {
            _dataFlow.OnIdleTimeout();
        }
    }

    public class DataFrameResultTask : ClientTask
    {
        public override TaskType? Type
        {
            get
            {
                return TaskType.DataFrameResult;
            }
        }
        /// <summary>
        /// Uses the base OnReturnToClient, so no flow is tracked for it.
        /// </summary>
        public SimpleDataTable Contents;
        public ObjectCounts ObjectCounts;
    }

    public class GatewayFinishedTask : ClientTask
    {
        public override TaskType? Type
        {
            get
            {
                return TaskType.GatewayFinished;
            }
        }

        public string Log;
        public string Error;
        public JObject Exception;
        public string ScriptMessage;

        public string ErrorMessage
        {
            get
            {
                // Exception takes precedence over Error: with both set, the result is "type:
                // message" from the converted exception; with neither set, it is null.
                if (Error == null && Exception == null)
                    return null;
                if (Exception != null)
                {
                    ExceptionWrapper.ConvertJsonToException(Exception, out var exceptionType, out var exceptionMessage);
                    return exceptionType + ": " + exceptionMessage;
                }
                if (Error != null)
                    return Error;
                return "Unknown error";
            }
        }

        public Exception CreateException()
        {
            if (Exception != null)
            {
                var ex = ExceptionWrapper.ConvertJsonToException(Exception, out _, out _);
                if (ex != null)
                {
                    // A convertible Exception is thrown here, not returned; only otherwise does
                    // the caller get an UnsupportedOperation built from ErrorMessage.
                    throw ex;
                }
            }
            return UnsupportedOperation.Make(ErrorMessage);
        }
    }
}
