/*
 * Caches views by view id and two id maps, view to model and model to project, filling them
 * lazily. Lookups try the concurrent dictionaries first and only on a miss ask the database or the
 * core. They then record the returned ids, so repeat calls for the same id need no query.
 */
using System.Collections.Concurrent;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    /// <summary>
    /// Caches the views of a core and the id mappings view -> model -> project, reading what it does not hold from the metadata database.
    /// </summary>
    public class ViewCache
    {
        /// <summary>
        /// Core whose connection string is used for the database lookups and whose GetViews loads a
        /// view on a cache miss.
        /// </summary>
        private readonly ICoreInterface _core;
        private readonly ConcurrentDictionary<long, View> _views = new ConcurrentDictionary<long, View>();
        private readonly ConcurrentDictionary<long, long> _modelIdByViewId = new ConcurrentDictionary<long, long>();
        private readonly ConcurrentDictionary<long, long> _projectIdByModelId = new ConcurrentDictionary<long, long>();

        public static ViewCache Instance => CoreInterface.Instance.ViewCache;

        public ViewCache(ICoreInterface core)
        {
            _core = core;
        }

        public void AddIdMapping(ModelViewId ids)
        {
            // A missing set or model id records nothing. The view and project parts are each
            // stored only when present, overwriting any earlier entry for the same key.
            if (ids?.ModelId == null)
                return;
            if (ids.ViewId.HasValue)
                _modelIdByViewId[ids.ViewId.Value] = ids.ModelId.Value;
            if (ids.ProjectId.HasValue)
                _projectIdByModelId[ids.ModelId.Value] = ids.ProjectId.Value;
        }

        public void Add(Report report) => AddIdMapping(report.ModelViewId);

        public long? GetModelIdByViewId(long viewId)
        {
            if (_modelIdByViewId.TryGetValue(viewId, out var modelId))
                return modelId;
            // On a miss the ids come from the database. If no model id comes back nothing is
            // cached, so the next call for that view queries again.
            var ids = PaContext.OperationWrapper(_core.ConnectionString, dbContext => dbContext.GetIdsForViewId(viewId), nameof(GetModelIdByViewId));
            AddIdMapping(ids);
            return ids?.ModelId;
        }

        public long? GetProjectIdByModelId(long modelId)
        {
            if (_projectIdByModelId.TryGetValue(modelId, out var projectId))
                return projectId;
            // The looked-up project id is wrapped with the given model id so AddIdMapping can
            // store the model-to-project pair. A null project id leaves the cache unchanged.
            var ids = new ModelViewId(PaContext.OperationWrapper(_core.ConnectionString, dbContext => dbContext.GetProjectIdForModelId(modelId), nameof(GetProjectIdByModelId)), modelId, null);
            AddIdMapping(ids);
            return ids.ProjectId;
        }

        public void ClearModelIdCache(long modelId)
        {
            _projectIdByModelId.TryRemove(modelId, out _);
            // Matching view ids are gathered into a list first, then each is removed from both the
            // view-to-model map and the view cache.
            foreach (var viewId in _modelIdByViewId.Where(item => item.Value == modelId).Select(item => item.Key).ToList())
            {
                _modelIdByViewId.TryRemove(viewId, out _);
                _views.TryRemove(viewId, out _);
            }
        }

        public void ClearProjectIdCache(long projectId)
        {
            foreach (var modelId in _projectIdByModelId.Where(item => item.Value == projectId).Select(item => item.Key).ToList())
                _projectIdByModelId.TryRemove(modelId, out _);
        }

        public View Get(ModelViewId ids)
            => ids?.ViewId == null ? null : _views.GetOrAdd(ids.ViewId.Value, viewId => _core.GetViews(new[] { viewId }).FirstOrDefault());

        public string GetViewPrettyNameById(ModelViewId ids, Translator translator)
            => Get(ids)?.GetPrettyName(translator);
    }
}
