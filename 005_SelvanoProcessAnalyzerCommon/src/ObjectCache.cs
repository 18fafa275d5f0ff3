/*
 * Keeps two in-memory caches, one of names and one of arbitrary objects, each keyed first by model
 * id, then by CLR type, then by object id. Public lookups take a view id or a ModelViewId and turn
 * it into a model id through core.ViewCache; an unresolved id becomes model 0. GenericCache guards
 * its per-model table with one ReaderWriterLock, and the inner levels are created lazily on the
 * first add. Activity and attribute name lookups fill the cache on a miss through a callback that
 * queries CoreInterface and adds the results, after which the lookup is retried once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ObjectCache
    {
        /// <summary>
        /// Used here only for core.ViewCache view-to-model id lookups; the loading callbacks go
        /// through the static CoreInterface.Instance instead.
        /// </summary>
        private readonly ICoreInterface core;
        /// <summary>
        /// Holds id-to-name maps for activities and attribute types; Clear below empties only this
        /// cache.
        /// </summary>
        private readonly GenericCache<string> nameCache = new GenericCache<string>();
        /// <summary>
        /// Holds arbitrary objects read back with a cast to the caller's type; nothing in this
        /// class clears it.
        /// </summary>
        private readonly GenericCache<object> objectCache = new GenericCache<object>();

        public ObjectCache(ICoreInterface core)
        {
            this.core = core;
        }

        /// <summary>
        /// Three levels: modelId to ModelObjectCache, Type to TypedObjectCache, id to T. Only this
        /// outer level takes the ReaderWriterLock, so the inner classes rely on their callers for
        /// thread safety.
        /// </summary>
        public class GenericCache<T>
        {
            /// <summary>
            /// One hour lock timeout
            /// </summary>
            private const int LockTimeout = 3600000;

            public class ModelObjectCache
            {
                public class TypedObjectCache
                {
                    private readonly Dictionary<long, T> cache = new Dictionary<long, T>();

                    public T Get(long id)
                    {
                        // An unknown id throws KeyNotFoundException, and GenericCache.Get depends
                        // on that exception to reach its fallback.
                        return cache[id];
                    }

                    public void Add(long id, T obj)
                    {
                        // The indexer is used rather than Dictionary.Add, so adding an existing id
                        // replaces its value instead of throwing.
                        cache[id] = obj;
                    }

                    public void Add(IEnumerable<KeyValuePair<long,T>> objs)
                    {
                        foreach (var item in objs)
                        {
                            // Pairs are applied in order, so a later pair with a repeated key
                            // overwrites the earlier one.
                            cache[item.Key] = item.Value;
                        }
                    }

                    public Dictionary<long, T> GetAll()
                    {
                        // Returns a shallow copy, so the caller can enumerate it after the lock is
                        // released without seeing later adds or removes.
                        return new Dictionary<long, T>(cache);
                    }

                    public void Remove(IEnumerable<long> ids)
                    {
                        // Removing an id that is not present is a no-op.
                        ids.Each(id => { cache.Remove(id); });
                    }
                }

                /// <summary>
                /// Not readonly because Clear swaps in a new dictionary.
                /// </summary>
                private Dictionary<Type, TypedObjectCache> cache = new Dictionary<Type, TypedObjectCache>();        

                public T Get(Type type, long id)
                {
                    // Throws KeyNotFoundException when this type was never added; GenericCache.Get
                    // treats that the same as a missing id.
                    return cache[type].Get(id);
                }

                public void Add(Type type, long id, T obj)
                {
                    TypedObjectCache c;
                    // Creates the type's cache on first use. The add-range overload below does the
                    // same even for an empty sequence, so an empty result still counts as cached.
                    if (!cache.TryGetValue(type, out c))
                    {
                        c = new TypedObjectCache();
                        cache[type] = c;
                    }
                    c.Add(id, obj);
                }

                public void Add(Type type, IEnumerable<KeyValuePair<long,T>> objs)
                {
                    TypedObjectCache c;
                    if (!cache.TryGetValue(type, out c))
                    {
                        c = new TypedObjectCache();
                        cache[type] = c;
                    }
                    c.Add(objs);
                }

                public Dictionary<long, T> GetAll(Type type)
                {                    
                    TypedObjectCache c;
                    lock (cache)
                    {
                        // Returns null, not an empty dictionary, when the type has no entry, so
                        // the outer GetAll can tell "never loaded" from "loaded but empty".
                        if (cache.TryGetValue(type, out c))
                        {
                            return c.GetAll();
                        }
                        else
                        {
                            return null;
                        }
                        
                    }
                }

                public void Remove(Type type, IEnumerable<long> ids)
                {
                    lock (cache)
                    {
                        cache[type].Remove(ids);
                    }
                }

                public void Clear()
                {
                    lock (cache)
                    {
                        cache = new Dictionary<Type, TypedObjectCache>();
                    }
                }
            }

            private Dictionary<long, ModelObjectCache> modelCaches = new Dictionary<long, ModelObjectCache>();
            private ReaderWriterLock rwl = new ReaderWriterLock();

            /// <summary>
            /// Any KeyNotFoundException, whether for the model, the type or the id, leads to the
            /// fallback. The reader lock is released in the finally block before the catch runs, so
            /// Add can take the writer lock without an upgrade.
            /// </summary>
            public T Get(long modelId, Type type, long id, Func<T> notFoundHandlerFunc = null)
            {
                try
                {
                    rwl.AcquireReaderLock(LockTimeout);
                    try
                    {
                        return modelCaches[modelId].Get(type, id);
                    }
                    finally
                    {
                        rwl.ReleaseReaderLock();
                    }
                }
                catch (KeyNotFoundException)
                {
                    if(notFoundHandlerFunc != null)
                    {
                        var obj = notFoundHandlerFunc();
                        // The loader's result is stored even when it is null. ObjectCache.Get
                        // passes () => null, so a first miss on model 5, Report, id 7 stores null
                        // there, and later calls return that null without throwing.
                        Add(modelId, type, id, obj);
                        return obj;
                    }
                    else
                    {
                        // With no loader, the original KeyNotFoundException reaches the caller.
                        throw;
                    }                    
                }                
            }

            public void Add(long modelId, Type type, long id, T obj)
            {
                rwl.AcquireWriterLock(LockTimeout);
                try
                {
                    ModelObjectCache c;
                    if (!modelCaches.TryGetValue(modelId, out c))
                    {
                        c = new ModelObjectCache();
                        modelCaches[modelId] = c;
                    }
                    c.Add(type, id, obj);
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }

            public void Add(long modelId, Type type, IEnumerable<KeyValuePair<long, T>> objs)
            {
                rwl.AcquireWriterLock(LockTimeout);
                try
                {
                    ModelObjectCache c;
                    if (!modelCaches.TryGetValue(modelId, out c))
                    {
                        c = new ModelObjectCache();
                        modelCaches[modelId] = c;
                    }
                    c.Add(type, objs);
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }

            /// <summary>
            /// The handler gets this cache and is expected to add the missing entries. The retry
            /// passes a null handler, so if nothing was added the result is an empty dictionary
            /// instead of another attempt. The handler runs with no lock held, so concurrent misses
            /// may each run it, and the later adds overwrite the earlier ones.
            /// </summary>
            public Dictionary<long, T> GetAll(long modelId, Type type, Action<GenericCache<T>> notFoundHandlerFunc = null)
            {
                Dictionary<long, T> output;
                rwl.AcquireReaderLock(LockTimeout);
                try
                {
                    ModelObjectCache mw;
                    output = modelCaches.TryGetValue(modelId, out mw) ?
                        mw.GetAll(type) :
                        null;
                }
                finally
                {
                    rwl.ReleaseReaderLock();
                }

                if (output == null)
                {
                    if (notFoundHandlerFunc != null)
                    {
                        notFoundHandlerFunc(this);                        
                        return GetAll(modelId, type, null);
                    }
                    else
                    {
                        return new Dictionary<long, T>();
                    }
                }
                else
                {
                    return output;
                }
            }

            /// <summary>
            /// The writer lock is taken here, so removals never run alongside readers. Throws
            /// KeyNotFoundException if the model or type has never been cached.
            /// </summary>
            public void Remove(long modelId, Type type, IEnumerable<long> ids)
            {
                rwl.AcquireWriterLock(LockTimeout);
                try
                {
                    // Throws KeyNotFoundException if the model was never cached, or if the type
                    // was never cached within it.
                    modelCaches[modelId].Remove(type, ids);
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }

            /// <summary>
            /// A null modelId drops every model; a given id drops only that model, and an unknown
            /// id is a no-op.
            /// </summary>
            public void Clear(long? modelId)
            {
                rwl.AcquireWriterLock(LockTimeout);
                try
                {
                    if (modelId != null)
                    {
                        modelCaches.Remove(modelId.Value);
                    }
                    else
                    {
                        modelCaches = new Dictionary<long, ModelObjectCache>();
                    }
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
        }        

        public T Get<T>(long viewId, long reportId) where T : class
        {
            var modelId = core.ViewCache.GetModelIdByViewId(viewId);            
            // If the stored object is not a T, "as" turns it into null, just like a miss. Because
            // the loader returns null, a miss also stores null for that id.
            return objectCache.Get(modelId.GetValueOrDefault(), typeof(T), reportId, () => null) as T;
        }

        public IEnumerable<T> GetAll<T>(long viewId)
        {
            var modelId = core.ViewCache.GetModelIdByViewId(viewId);
            // With no loader, a miss returns an empty sequence. Cast is deferred, so a stored
            // object that is not a T throws InvalidCastException only during enumeration.
            return objectCache.GetAll(modelId.GetValueOrDefault(), typeof(T), null).Values.Cast<T>();
        }

        public void Remove<T>(ModelViewId modelViewId, IEnumerable<long> ids)
        {
            // An explicit ModelId wins; otherwise the model comes from the view. With neither,
            // GetValueOrDefault falls back to model 0.
            var modelId = modelViewId.ModelId ??
                (modelViewId.ViewId.HasValue ? core.ViewCache.GetModelIdByViewId(modelViewId.ViewId.Value) : null);
            objectCache.Remove(modelId.GetValueOrDefault(), typeof(T), ids);
        }

        public IEnumerable<Report> GetVisibleReports(ModelViewId ids)
        {
            // There is no view fallback here: ModelId.Value throws InvalidOperationException when
            // ModelId is null.
            return objectCache.GetAll(ids.ModelId.Value, typeof(Report), null).Values.Cast<Report>();
        }

        public Dictionary<long, string> GetActivityNames(ModelViewId ids)
        {
            // ModelId is filled in on ids before the lookup, so the query inside the loader
            // receives the same ids value.
            if (ids.ModelId == null)
            {
                ids.ModelId = core.ViewCache.GetModelIdByViewId(ids.ViewId.Value);
            }
            return nameCache.GetAll(ids.ModelId.GetValueOrDefault(), typeof(Activity), cache =>
            {
                Dictionary<long, string> result = null;
                CoreInterface.PerformOperation(ids, "Querying activities", 0, () =>
                {
                    // ToDictionary throws ArgumentException if two activities share an Id.
                    result = CoreInterface.Instance.GetActivities(ids)
                        .ToDictionary(item => item.Id, item => item.Name);
                }, null, false, false);
                // A null result adds nothing, so GetAll's retry returns an empty dictionary and
                // the next call queries again.
                if (result != null)
                {
                    cache.Add(ids.ModelId.GetValueOrDefault(), typeof(Activity), result);
                }
            });
        }

        /// <summary>
        /// One query fills both the Case and Event name tables, so a miss on either kind loads
        /// both. Attribute types of any other kind are dropped.
        /// </summary>
        private void NotFoundHandlerFunc(ModelViewId ids, GenericCache<string> cache)
        {
            if(ids.ModelId == null)
            {
                ids.ModelId = core.ViewCache.GetModelIdByViewId(ids.ViewId.Value);
            }
            IList<AttributeType> allResult = null;
            CoreInterface.PerformOperation(ids, "Querying attribute types", 0, () =>
            {
                allResult = CoreInterface.Instance.GetAttributeTypes(ids)
                    .ToList();
            }, null, false, false);
            if(allResult != null)
            {
                var caseResult = allResult
                    .Where(item => item.Type == ExtraAttributeType.Case)
                    .ToDictionary(item => item.Id, item => item.Name);
                var eventResult = allResult
                    .Where(item => item.Type == ExtraAttributeType.Event)
                    .ToDictionary(item => item.Id, item => item.Name);
                // Both dictionaries are added even when empty, which creates their type entries,
                // so later lookups return an empty map instead of querying again.
                cache.Add(ids.ModelId.GetValueOrDefault(), typeof(CaseAttributeType), caseResult);
                cache.Add(ids.ModelId.GetValueOrDefault(), typeof(EventAttributeType), eventResult);
            }            
        }

        public Dictionary<long, string> GetAttributeNames(long viewId, ExtraAttributeType type)
        {
            var modelId = core.ViewCache.GetModelIdByViewId(viewId);
            // CaseAttributeType and EventAttributeType serve only as type keys into nameCache. Any
            // ExtraAttributeType other than Case maps to the Event table.
            return nameCache.GetAll(modelId.GetValueOrDefault(), (type == ExtraAttributeType.Case) ? typeof(CaseAttributeType) : typeof(EventAttributeType), cache =>
            {
                NotFoundHandlerFunc(new ModelViewId((long?)null, modelId, viewId), cache);
            });
        }

        public Dictionary<long, string> GetAttributeNames(ModelViewId ids, ExtraAttributeType type)
        {
            if (ids.ModelId == null)
            {
                ids.ModelId = core.ViewCache.GetModelIdByViewId(ids.ViewId.Value);
            }
            return nameCache.GetAll(ids.ModelId.GetValueOrDefault(), (type == ExtraAttributeType.Case) ? typeof(CaseAttributeType) : typeof(EventAttributeType), cache =>
            {
                NotFoundHandlerFunc(ids, cache);
            });
        }

        public string GetAttributeName(long viewId, long atyId, ExtraAttributeType type)
        {
            Dictionary<long, string> names = GetAttributeNames(viewId, type);            
            if(names == null)
            {
                return null;
            }
            // An atyId that is absent from a loaded table throws KeyNotFoundException rather than
            // returning null.
            return names[atyId];
        }

        public string GetAttributeNameForModelViewId(ModelViewId ids, long atyId, ExtraAttributeType type)
        {
            Dictionary<long, string> names = GetAttributeNames(ids, type);            
            if (names == null)
            {
                return null;
            }
            return names[atyId];
        }

        /// <summary>
        /// Any id that is not among the case attributes is reported as Event, including ids that
        /// are not event attributes either.
        /// </summary>
        public ExtraAttributeType GetAttributeType(long viewId, long atyId)
        {
            Dictionary<long, string> caseAttributes = GetAttributeNames(viewId, ExtraAttributeType.Case);            

            string name;
            if(caseAttributes != null && caseAttributes.TryGetValue(atyId, out name))
            {
                return ExtraAttributeType.Case;
            }
            else
            {
                return ExtraAttributeType.Event;
            }
        }

        public ExtraAttributeType GetAttributeType(ModelViewId ids, long atyId)
        {
            Dictionary<long, string> caseAttributes = GetAttributeNames(ids, ExtraAttributeType.Case);
            string name;
            if (caseAttributes != null && caseAttributes.TryGetValue(atyId, out name))
            {
                return ExtraAttributeType.Case;
            }
            else
            {
                return ExtraAttributeType.Event;
            }
        }

        public bool HasAttributes(long viewId, ExtraAttributeType type)
        {
            // Reaching this line may trigger the attribute query; an attribute kind is reported
            // present only if its table has at least one name.
            Dictionary<long, string> attributes = GetAttributeNames(viewId, type);            
            if(attributes == null)
            {
                return false;
            }
            return attributes.Count > 0;
        }

        public void AddObjectName(long modelId, Type type, long id, string name)
        {
            // Seeds a name directly. It overwrites any existing one and creates the model and type
            // entries if needed.
            nameCache.Add(modelId, type, id, name);
        }

        public void AddObject(long modelId, Type type, long id, object obj)
        {
            // Objects seeded here are what Get<T> and GetAll<T> read back, cast to the caller's
            // type.
            objectCache.Add(modelId, type, id, obj);
        }

        public void Clear(long? modelId = null)
        {
            // Only names are cleared, either for one model or for all of them when modelId is
            // null; cached objects survive.
            nameCache.Clear(modelId);
        }

        /// <summary>
        /// Returns the instance held by CoreInterface.Instance rather than a separate static
        /// instance.
        /// </summary>
        public static ObjectCache Instance => CoreInterface.Instance.ObjectCache;
    }
}
