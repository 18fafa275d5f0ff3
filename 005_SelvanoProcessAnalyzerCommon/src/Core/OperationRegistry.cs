using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Contains set of operation ids (ids of the server side GUI operations)
    /// </summary>
    public class OperationIds
    {
        /// <summary>
        /// Every access to the set goes through a lock on the set itself.
        /// </summary>
        private readonly HashSet<long> _ids = new HashSet<long>();

        /// <summary>
        /// Default constrictor
        /// </summary>
        internal OperationIds() { }

        /// <summary>
        /// Constructor with initial value
        /// </summary>
        /// <param name="operationId">Id of the server side GUI operation</param>
        internal OperationIds(long operationId)
        {
            // Zero is treated as no operation, because a missing operation id reaches this
            // constructor as 0.
            if (operationId == 0) return;
            _ids.Add(operationId);
        }
        
        /// <summary>
        /// Adds new operation id
        /// </summary>
        /// <param name="operationId">Id of the server side GUI operation</param>
        internal void Add(long operationId)
        {
            lock (_ids)
            {
                _ids.Add(operationId);
            }
        }

        /// <summary>
        /// Removes the operation id
        /// </summary>
        /// <param name="operationId">Id of the server side GUI operation</param>
        internal void Remove(long operationId)
        {
            lock (_ids)
            {
                _ids.Remove(operationId);
            }
        }

        /// <summary>
        /// Merges the operation ids to this operation ids container
        /// </summary>
        /// <param name="from">Operation ids to merge to this</param>
        /// <returns>This operation ids container</returns>
        internal OperationIds Merge(OperationIds from)
        {
            // The source is copied under its own lock before this lock is taken, so two
            // containers' locks are never held at once, even when two containers merge into each
            // other concurrently.
            var fromIds = from.ToList();
            lock (_ids)
            {
                _ids.UnionWith(fromIds);
            }

            return this;
        }

        /// <summary>
        /// Returns a list containing same ids that this operations container contains
        /// </summary>
        /// <returns>A list containing same ids that this operations container contains</returns>
        internal List<long> ToList()
        {
            lock (_ids)
            {
                return _ids.ToList();
            }
        }
    }

    /// <summary>
    /// This registry holds the ids of server-side GUI operations, and allows querying (what GUI operations are currently
    /// running in the session and what query identifiers they contain), adding (or queries after query identifiers), and
    /// removing (operation has been completed so it need not be tracked anymore)
    /// </summary>
    public class OperationRegistry : ConcurrentDictionary<string, OperationIds>
    {

        /// <summary>
        /// Gets the operation collection key from given session an query identifiers
        /// </summary>
        /// <param name="sessionId">Session id to encode to the key</param>
        /// <param name="queryIdentifier">Query identifier to encode to the key</param>
        /// <returns>The operation collection key</returns>
        private static string OperationCollectionKey(string sessionId, string queryIdentifier)
        {
            // Each key is scoped to one session and one query identifier. For example, session
            // "s1" with identifier "q" gives "s1_q".
            return sessionId + '_' + queryIdentifier;
        }

        /// <summary>
        /// Gets the the ids of server-side GUI operations by session and query identifiers
        /// </summary>
        /// <param name="sessionId">Session id to which the operations belong to</param>
        /// <param name="queryIdentifiers">Query identifiers of the queries to which the operations belong to</param>
        /// <returns>A list of ids of server-side GUI operations</returns>
        public List<long> GetOperations(string sessionId, IEnumerable<string> queryIdentifiers)
        {
            // The ids gathered from every identifier go into one set, so an id registered under
            // several identifiers is returned once.
            var operationIds = new OperationIds();
            foreach (var queryIdentifier in queryIdentifiers)
            {
                var key = OperationCollectionKey(sessionId, queryIdentifier);
                OperationIds collection;
                // Identifiers with no registered operations are skipped.
                if (TryGetValue(key, out collection)) operationIds.Merge(collection);
            }

            // The result is a copy, so callers can use it without holding any lock.
            return operationIds.ToList();
        }

        /// <summary>
        /// Gets the the ids of server-side GUI operations that should be cancelled before executing a new query
        /// If the query defines a unreserved query identifier which should replace earlier queries with same
        /// identifier, returns the ids of operations with the same identifier
        /// </summary>
        /// <param name="sessionId">Session id to which the operations belong to</param>
        /// <param name="parameters">Query parameters</param>
        /// <returns>A list of ids of server-side GUI operations</returns>
        public List<long> GetOperationsToCancelBeforeQuery(string sessionId, IDictionary<string, string> parameters)
        {
            // Lock not necessary: we only return the OperationIds collection that must be queried separately in lock

            var queryIdentifier = Functions.GetParameterValue(parameters, "QueryIdentifier");
            
            // Operations are returned for cancelling only when the query names an identifier and
            // asks to replace earlier queries that share it.
            if (!string.IsNullOrEmpty(queryIdentifier) &&
                Functions.GetParameterValueAsBool(parameters, "CancelEarlierQueriesWithIdentifier"))
            {
                var key = OperationCollectionKey(sessionId, queryIdentifier);
                TryGetValue(key, out var operationIds);
                // A snapshot copy is returned, so later adds and removes on the stored container
                // do not change it.
                if (operationIds != null) return operationIds.ToList();
            }

            // Null, not an empty list, means there is nothing to cancel, and callers must check
            // for it.
            return null;
        }

        /// <summary>
        /// Adds a server-side GUI operation id to a query identifier
        /// </summary>
        /// <param name="sessionId">Session id to which the operation belongs to</param>
        /// <param name="operationId">Server-side GUI operation id</param>
        /// <param name="parameters">Query parameters</param>
        public void AddOperation(string sessionId, long? operationId, IDictionary<string, string> parameters)
        {
            var queryIdentifier = Functions.GetParameterValue(parameters, "QueryIdentifier");

            // Without a query identifier there is no key to file the operation under, so nothing
            // is tracked.
            if (!string.IsNullOrEmpty(queryIdentifier))
            {
                OperationIds collection;
                var key = OperationCollectionKey(sessionId, queryIdentifier);
                TryGetValue(key, out collection);

                if (collection == null)
                {
                    collection = new OperationIds(operationId ?? 0);
                    // Another thread may have stored this key since the lookup. The update
                    // delegate then folds the stored ids into the new container and replaces the
                    // stored one, so no earlier id is lost. The delegate may run more than once
                    // under contention, and merging the same ids again only repeats set additions.
                    AddOrUpdate(key, collection, (k, oldValue) => collection.Merge(oldValue));

                } else collection.Add(operationId ?? 0); // Lock in collection
            }
        }

        /// <summary>
        /// Removes the server-side GUI operation id from the operations of the query identifier
        /// </summary>
        /// <param name="sessionId">Session id to which the operation belongs to</param>
        /// <param name="operationId">Server-side GUI operation id</param>
        /// <param name="queryIdentifier">Query identifier</param>
        public void RemoveOperation(string sessionId, long? operationId, string queryIdentifier)
        {
            // Operations added without an identifier were never tracked, so there is nothing to
            // remove.
            if (string.IsNullOrEmpty(queryIdentifier)) return;

            var key = OperationCollectionKey(sessionId, queryIdentifier);
            
            TryGetValue(key, out var collection);
            // The key stays in the registry even after its set of ids becomes empty. A key that
            // has not been registered is ignored.
            collection?.Remove(operationId ?? 0);
        }
    }
}
