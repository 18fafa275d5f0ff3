using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
    /// <summary>
    /// The models of the in-memory core: their information kept in memory and their event logs.
    /// </summary>
    public class ModelManager
    {
        private readonly InMemoryCore _inMemoryCore;
        private readonly ConcurrentDictionary<long, Model> _modelInformation = new ConcurrentDictionary<long, Model>();
        private EventLogManager _eventLogManager;

        public ModelManager(InMemoryCore inMemoryCore)
        {
            _inMemoryCore = inMemoryCore;
        }

        public EventLogManager EventLogManager => LazyInitializer.EnsureInitialized(ref _eventLogManager, () => new EventLogManager(_inMemoryCore));

        /// <summary>
        /// The model as kept in memory, read from the database (whoever the user is) when not yet
        /// kept; null for an unknown model unless throwErrorIfNotFound.
        /// </summary>
        public Model GetModelInformation(long modelId, bool throwErrorIfNotFound = false)
        {
            if (_modelInformation.TryGetValue(modelId, out var model))
                return model;

            model = _inMemoryCore.GetModelsWithoutPermissionCheck(new[] { modelId }).FirstOrDefault();
            if (model == null)
                return throwErrorIfNotFound ? throw UnsupportedOperation.Make($"Model {modelId} not found.") : null;
            return _modelInformation[modelId] = model;
        }

        public Model GetModel(long modelId) => GetModelInformation(modelId, true);

        /// <summary>
        /// The models with the given ids as the metadata database context reads them, whoever the user is; an unknown id
        /// is an error when throwErrorIfNotFound, otherwise left out.
        /// </summary>
        public List<Model> GetModels(PaContext dbContext, IEnumerable<long> modelIds, bool throwErrorIfNotFound = false)
        {
            var ids = modelIds.ToList();
            var models = dbContext.Models.AsNoTracking().Where(m => ids.Contains(m.Id)).ToList().Select(Model.CreateFromDatabase).ToList();
            var missingId = ids.Except(models.Select(model => model.Id)).ToList();
            if (throwErrorIfNotFound && missingId.Any())
                throw UnsupportedOperation.Make($"Model {missingId.First()} not found.");
            return models;
        }

        public void UpdateModelInformation(Model model) => _modelInformation[model.Id] = model;

        /// <summary>
        /// Forgets the kept information of the model, so that it is read again when next needed.
        /// </summary>
        public void OnModelMetadataChanged(long modelId) => _modelInformation.TryRemove(modelId, out _);

        /// <summary>
        /// The ids given in the parameters, with the project of the model when only the model is given.
        /// </summary>
        public ModelViewId GetModelViewId(IDictionary<string, string> parameters)
        {
            var ids = new ModelViewId(parameters);
            if (ids.ProjectId == null && ids.ModelId != null)
                ids.ProjectId = GetModelInformation(ids.ModelId.Value)?.ProjectId;
            return ids;
        }

        /// <summary>
        /// After a model's configuration is saved: a changed configuration drops what is kept of
        /// the model, so its event log is loaded again with the new configuration.
        /// </summary>
        public void ApplyConfigurationChange(long modelId, string oldConfiguration, string newConfiguration)
        {
            OnModelMetadataChanged(modelId);
            if (oldConfiguration != newConfiguration)
                _inMemoryCore.ClearModelCache(modelId);
        }
    }
}
