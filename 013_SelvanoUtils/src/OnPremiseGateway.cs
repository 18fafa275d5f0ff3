/*
 * Queues client tasks on the server until a gateway client polls for them, and tracks the data
 * flows those tasks hand out until each completes. AddTask fills the queue and GetTasks drains it,
 * and both throw once the gateway is closed. A one-shot timer, re-armed by ResetHeartbeat, closes
 * the gateway when heartbeats stop: the idle action runs, and flows and pending tasks are told of
 * the timeout. Dispose closes without a timeout, failing active flows and telling pending tasks
 * that the gateway closed.
 */
using System.Collections.Concurrent;

namespace Selvano.Utils
{
    /// <summary>
    /// An on-premise gateway that allows for accessing client-side data while running server-side scripts.
    /// </summary>
    public class OnPremiseGateway : IDisposable
    {
        public long? ProjectId;
        public string TaskPoolId;
        public string Name;
        private BlockingCollection<ClientTask> _taskPool = new BlockingCollection<ClientTask>();
        Timer _idleTimer;
        /// <summary>
        /// Also the lock object for every read and change of _idleTimer.
        /// </summary>
        readonly Action<OnPremiseGateway> _onIdleAction;
        /// <summary>
        /// Used as a concurrent set; only the keys matter.
        /// </summary>
        readonly ConcurrentDictionary<DataFlow, byte> _activeDataFlows = new ConcurrentDictionary<DataFlow, byte>();
        volatile bool _disposed = false;

        public OnPremiseGateway(string name, long? projectId, Action<OnPremiseGateway> onIdleAction)
        {
            TaskPoolId = Guid.NewGuid().ToString("N");
            Name = name;
            ProjectId = projectId;
            _onIdleAction = onIdleAction;
            // Due time and period of -1 leave the timer disabled, so no timeout can fire before
            // the first ResetHeartbeat.
            _idleTimer = new Timer(OnIdleTimeout, null, -1, -1);
        }

        ~OnPremiseGateway()
        {
            // Passing false skips Close, so only an explicit Dispose or the idle timeout shuts the
            // gateway down.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close(false);
            }
        }

        public IList<ClientTask> GetTasks(Action<ClientTask, DataFlow> clientTaskRegistrationCallback)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Attempted to poll a task from an on-premise gateway named " + Name + " in project " + ProjectId + " having task pool id " + TaskPoolId + " that has been disposed");
            }

            var result = new List<ClientTask>();
            ClientTask clientTask;
            // Drains every task queued at this moment without blocking; an empty queue gives an
            // empty list.
            if (_taskPool.TryTake(out clientTask))
            {
                do
                {
                    // Each task decides through OnReturnToClient whether it brings a data flow; if
                    // it does, the flow is tracked as active and dropped on completion, and the
                    // caller's callback runs either way.
                    result.Add(clientTask.OnReturnToClient((task, dataFlow) =>
                    {
                        if (dataFlow != null)
                        {
                            dataFlow.RegisterOnCompletedCallback(df =>
                            {
                                _activeDataFlows.Remove(df, out _);
                            });
                            _activeDataFlows[dataFlow] = (byte)1;
                        }
                        clientTaskRegistrationCallback(task, dataFlow);
                    }));
                } while (_taskPool.TryTake(out clientTask));
            }

            return result;
        }

        /// <summary>
        /// In addition to received through the HTTP streams polled by the on-premise gateway, each incoming heartbeat
        /// through the gateway api will call ResetHeartbeat to indicate that the gateway is still potentially live.
        /// </summary>
        /// <param name="timeoutMs">Heartbeat timeout</param>
        public void ResetHeartbeat(int timeoutMs)
        {
            lock (_onIdleAction)
            {
                // One-shot: each heartbeat pushes the deadline back, e.g. timeoutMs 30000 fires 30
                // s after the last heartbeat; after close the timer is null and this does nothing.
                _idleTimer?.Change(timeoutMs, -1);
            }
        }

        private void OnIdleTimeout (object state)
        {
            lock (_onIdleAction)
            {
                Log.WriteLogEntry("Heartbeat was not received from on-premise gateway within the timeout interval. Closing on-premise gateway named " + Name + " in project " + ProjectId + " having task pool id " + TaskPoolId + ".");
                Close(true);
            }
            // By now _disposed is set, so this Dispose returns from Close at once and only
            // suppresses finalization.
            Dispose();
        }

        void Close(bool timeout)
        {
            if (_disposed)
                return;

            // Set first so that GetTasks and AddTask throw ObjectDisposedException from here on.
            _disposed = true;

            lock (_onIdleAction)
            {
                _idleTimer?.Dispose();
                _idleTimer = null;
            }
            
            if (timeout)
            {
                // The idle action receives the gateway before any flow or task is notified.
                _onIdleAction.Invoke(this);
                
                foreach (var dataFlow in _activeDataFlows.Keys)
                {
                    dataFlow.OnIdleTimeout();
                }

                _taskPool.Each(clientTask =>
                {
                    clientTask.OnIdleTimeout();
                });

                _taskPool = null;
            }
            else
            {
                foreach (var dataFlow in _activeDataFlows.Keys)
                {
                    // A manual close fails each active flow; pending DataFlowWorkItemTask
                    // instances fail their own flow through OnGatewayClosed.
                    dataFlow.Fail("On-premise gateway closed");
                }

                _taskPool.Each(clientTask =>
                {
                    clientTask.OnGatewayClosed();
                });
                _taskPool = null;
            }

            _activeDataFlows.Clear();
            Log.WriteLogEntry("Closed on-premise gateway named " + Name + " in project " + ProjectId + " having task pool id " + TaskPoolId + ".");
        }

        public void AddTask(ClientTask task)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("Attempted to add a task to on-premise gateway named " + Name + " in project " + ProjectId + " having task pool id " + TaskPoolId + " that has been disposed");
            }
            _taskPool.Add(task);
        }
    }
}
