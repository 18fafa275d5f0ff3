/*
 * Loads and caches event logs for models and views. GetEventLog checks access and deletion, then
 * GetFilterEventLog builds a view's filtered log from the user's model log.
 * GetModelEventLogForUser derives that model log from the base log, applying in-model permissions,
 * and GetModelEventLog loads the base log on a dedicated thread that the caller joins. While a
 * load runs, its EventLogLoader is registered by model id, so loads can be aborted, nested loads
 * can find their parent loader, and a load that asks for its own model is rejected. The registry
 * and the _disposing flag are guarded by locking the dictionary, and memory failures clear the
 * cache and retry.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using static Selvano.ProcessAnalyzer.Common.Core.CoreCache;
using EventLog = Selvano.ProcessAnalyzer.Common.Analysis.EventLog;

#pragma warning disable CA1826 // Use property instead of Linq Enumerable method (performance)

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory
{
	/// <summary>
	/// Holds no event logs in fields; finished logs live in the core's CoreCache, and this class
	/// only tracks loads in progress.
	/// </summary>
	public class EventLogManager : IDisposable
	{
		private readonly InMemoryCore _inMemoryCore;
		/// <summary>
		/// Maps a model id to the loader currently loading that model. Dictionary.Add throws on a
		/// duplicate key, so at most one registered loader exists per model. The dictionary is also
		/// the lock object for itself and for _disposing.
		/// </summary>
		private readonly Dictionary<long, EventLogLoader> _eventLogLoadingThreads = new Dictionary<long, EventLogLoader>();

		/// <summary>
		/// Set once by Dispose(true) under the lock. From then on, adds and removes are ignored and
		/// IsModelLoading reports false.
		/// </summary>
		private bool _disposing;

		public EventLogManager(InMemoryCore inMemoryCore)
		{
			_inMemoryCore = inMemoryCore;
		}

		#region IDisposable implementation

		/// <summary>
		/// Calls Dispose(false), which takes no action; only the disposing path cancels loaders.
		/// </summary>
		~EventLogManager()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			// Call the Dispose method that does all the dirty cleaning
			Dispose(true);
			// Tell .NET garbage collector not to call the destructor
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Cancels every registered loader but neither joins their threads nor clears the
		/// dictionary.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Functions.SafeActionWrapper(() =>
				{
					lock (_eventLogLoadingThreads)
					{
						// The flag is set under the same lock as the loop, so loader threads
						// finishing later skip their removal and the enumerated dictionary is not
						// changed.
						_disposing = true;
						// Cancel model loading threads that are still loading models
						foreach (var keyValue in _eventLogLoadingThreads)
						{
							Log.WriteLogEntry($"Aborting loading event log for model id={keyValue.Key}", ErrorCode.Critical);
							keyValue.Value.Cancel();
						}
					}
				});
			}
		}

		// Dispose() calls Dispose(true)
		#endregion

		#region Public methods

		/// <summary>
		/// Gets the event log for a model or view given by the ids
		/// </summary>
		/// <param name="ids"></param>
		/// <param name="operationName"></param>
		/// <param name="startupModelLoading"></param>
		/// <returns></returns>
		public EventLog? GetEventLog(ModelViewId ids, string operationName, bool startupModelLoading = false)
		{
			// Startup loading skips this check; otherwise a user with an empty permission set for
			// the model or view is rejected before any database work.
			if (!startupModelLoading && _inMemoryCore.SessionManager.GetUserPermissionsForModel(ids).Count == 0)
			{
				throw UnauthorizedAccess.Make("You don't have permissions to model " + ids + " (user id: " + _inMemoryCore.SessionManager.CurrentUserId + ")");
			}

			// Wrap the call so that we can handle Unauthorized -access
			return PaContext.OperationWrapper(
				() => PaContext.CreateContextForConnectionString(_inMemoryCore.ConnectionString),
				dbContext =>
				{

					var timer = new ObjectCounts();

					// Delegates with no object selection and no parameters, FilterEventLog
					// preprocessing and loading allowed; the fresh ObjectCounts is discarded
					// afterwards.
					return GetEventLog(dbContext, operationName, timer, ids, false, null, EventLog.PreProcessTypes.FilterEventLog, true, startupModelLoading);
				}, "InMemoryCore.GetEventLog");
		}

		/// <summary>
		/// Gets the event log for a model or view given by the ids. Handles memory exceptions.
		/// </summary>
		/// <param name="dbContext"></param>
		/// <param name="operationName"></param>
		/// <param name="objectCounts"></param>
		/// <param name="ids"></param>
		/// <param name="applyObjectSelection"></param>
		/// <param name="parameters"></param>
		/// <param name="minimumPreProcessTypes"></param>
		/// <param name="allowLoading"></param>
		/// <param name="startupModelLoading"></param>
		/// <returns></returns>
		internal EventLog? GetEventLog(PaContext dbContext, string operationName, ObjectCounts objectCounts, ModelViewId ids, bool applyObjectSelection, IDictionary<string, string>? parameters,
					EventLog.PreProcessTypes minimumPreProcessTypes = EventLog.PreProcessTypes.FilterEventLog, bool allowLoading = true, bool startupModelLoading = false)
		{
			Log.WriteLogEntry($"Getting event log for ids: {ids}, operation: {operationName}", ErrorCode.Debug1);

			var modelId = ids.ModelId;
			var viewId = ids.ViewId;
			// A view-only id resolves its model through the database; an unknown view ends in an
			// UnsupportedOperation error.
			if (!modelId.HasValue)
			{
				modelId = dbContext.GetModelIdForViewId(viewId!.Value);
				if (!modelId.HasValue)
				{
					throw UnsupportedOperation.Make($"Invalid view id: {viewId}", "Unsupported operation.");
				}
			}

			EventLog? returnValue = null;

			var retries = 0;
			var modelInformation = _inMemoryCore.ModelManager.GetModelInformation(modelId.Value);

			// Deleted models are refused before any cache lookup or loading.
			if ((modelInformation.Flags & Model.FLAG_DELETED) == Model.FLAG_DELETED)
			{
				throw UnsupportedOperation.Make($"Model '{modelInformation.Name}' (id={modelId}) is deleted (moved to the recycle bin), and deleted models cannot be opened. Restored the model to open it.", "Unsupported operation.");
			}

			// The suffix is appended to the view cache key and to the per-user model key; a null
			// suffix becomes an empty string.
			var eventLogKeySuffix = modelInformation.GetEventLogKeySuffix(_inMemoryCore, startupModelLoading) ?? "";

			using (var timer = new DebugTimer("IM: Retrieve event log"))
			{
				var loadingSettings = new EventLogLoadingSettings(parameters)
				{
					OperationName = operationName,
				};

				// Arguments are cache type, key, factory, model and a flag. With caching disabled
				// the factory runs directly, so each request rebuilds the view log, although the
				// per-user permissioned log still goes through CoreCache.
				Func<CacheTypes, string, Func<EventLog?>, Model, bool, EventLog?> cacheGet;
				// when caching is disabled, just load it
				if (loadingSettings.DisableEventLogCaching)
				{
					ProgressHelper.AddMessage($"In-memory: Event log caching disabled!");
					cacheGet = (cacheType, name, func, _, _) => func();
				}
				else
				{
					cacheGet = _inMemoryCore.CoreCache.CacheGet;
				}

				ProgressHelper.ReportMemoryUsage();

				// Without loading, only an already cached view or model log is returned, and the
				// base model entry is touched. A cache miss returns null. A hit skips the retry
				// loop below because retry starts false.
				if (allowLoading == false)
				{
					returnValue = _inMemoryCore.CoreCache.CacheGetIfAvailable<EventLog>(GetEventLogCacheKey(modelId.Value, viewId, eventLogKeySuffix), true);
					if (returnValue == null)
					{
						return null;
					}
					else
					{
						_inMemoryCore.CoreCache.CacheTouch<Model>(GetModelEventLogCacheKey(modelId.Value));
					}
				}

				// Rejects a request made from a loader thread for the same model, which would
				// otherwise wait on its own load.
				CheckIfCurrentThreadHierarchyIsLoadingModel(modelId.Value);

				// GetFilterEventLog returns null after a memory failure that cleared the cache.
				// Outside startup, the loop repeats until a log comes back; retries only decides
				// when the critical warning is logged.
				var retry = returnValue == null;
				while (retry)
				{
					returnValue = GetFilterEventLog(objectCounts, modelId.Value, viewId, startupModelLoading, cacheGet, eventLogKeySuffix, modelInformation, loadingSettings, ref retries);
					retry = returnValue == null && startupModelLoading == false; // no retry on startup
				}

				// On startup GetModelEventLogForUser returns null after the base log has been
				// loaded into the cache, so startup calls end here with null.
				if (returnValue == null)
				{
					ProgressHelper.AddMessage($"In-memory: Filter event log not retrieved. ViewId={viewId}, ModelId={modelId.Value} {timer.GetElapsedTimeString()}.");
					return null;
				}
				else
				{
					ProgressHelper.AddMessage($"In-memory: Filter event log retrieved. ViewId={viewId}, ModelId={modelId.Value} {timer.GetElapsedTimeString()}.");
				}
			}

			// Runtime object selection runs only when requested and parameters exist; the memory
			// delta around it is reported.
			if (applyObjectSelection && (parameters != null))
			{
				var before = GC.GetTotalMemory(false);
				returnValue = returnValue.ApplyObjectSelection(_inMemoryCore, null, parameters, false, null, false, minimumPreProcessTypes);
				var after = GC.GetTotalMemory(false);
				ProgressHelper.AddMessage($"In-memory: Memory usage after applying runtime filter: {after} bytes. Delta: {after - before} bytes.");
			}

			if (minimumPreProcessTypes != EventLog.PreProcessTypes.NoChanges)
			{
				// don't check if obsolete as we want to run the preprocessing for the case where a missing case url column has been fixed
				// in the data to be able to properly regenerate cases
				returnValue.PreProcess(minimumPreProcessTypes, false);
			}

			// Copies the log's counts into the caller's ObjectCounts so callers see the final
			// numbers.
			objectCounts.OverrideWithValuesFrom(returnValue.ObjectCounts);

			returnValue.SetAccessed();

			ProgressHelper.AddMessage($"Returned event log: model={returnValue.ModelInformation?.Name} (id={returnValue.ModelId}), preprocessing={returnValue.AppliedPreProcessTypes}, # events={returnValue.Events.Count}, # cases={returnValue.Cases?.Count}, # event types={returnValue.EventTypes?.Count ?? returnValue.EventTypeNames?.Count}, # variations={returnValue.Variations?.Count}, # event attributes={returnValue.EventAttributeTypes.Count()}, # case attributes={returnValue.CaseAttributeTypes.Count()}, event log id={returnValue.Id}, ");
			return returnValue;
		}

		/// <summary>
		/// For a view, the filtered log is cached under Filters by model, view and suffix; its
		/// factory fetches the user's model log and the view definition, then applies the view's
		/// filter rules. For a model alone, the user's model log is returned after an explicit read
		/// check. The retries counter is shared by reference with GetEventLog.
		/// </summary>
		private EventLog? GetFilterEventLog(ObjectCounts objectCounts, long modelId, long? viewId, bool startupModelLoading, Func<CacheTypes, string, Func<EventLog?>, Model, bool, EventLog?> cacheGet,
			string eventLogKeySuffix, Model modelInformation, EventLogLoadingSettings eventLogParameters, ref int retries)
		{
			long? usedMem = null;
			EventLog? returnValue = null;
			try
			{
				usedMem = GC.GetTotalMemory(false);
				if (viewId != null)
				{
					returnValue = cacheGet(CacheTypes.Filters, GetEventLogCacheKey(modelId, viewId, eventLogKeySuffix), () =>
					{
						var eventLog = GetModelEventLogForUser(objectCounts, modelId, startupModelLoading, cacheGet, eventLogKeySuffix, modelInformation, eventLogParameters, ref usedMem);
						if (eventLog == null) return null;

						// A non-SQL Server metadata database is read through the context; SQL
						// Server reads the view with IncludeFilterRules set to True. A missing
						// view gives null, which the caller treats as a retry.
						var viewInformation = !SqlCore.IsSqlServerMetadataDatabase ? _inMemoryCore.GetViewsFromContext(new[] { viewId!.Value }, !startupModelLoading).FirstOrDefault() : SqlDatabaseOperation.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(_inMemoryCore.ConnectionString, _inMemoryCore.SessionManager),
							operation => _inMemoryCore.GetView(viewId!.Value, operation.Connection, operation.Transaction, new Dictionary<string, string> { { "IncludeFilterRules", true.ToString(CultureInfo.InvariantCulture) } }, !startupModelLoading), "GetView");

						return viewInformation?.ProcessFilterRulesForFilter(_inMemoryCore, eventLog);
					}, modelInformation, false);
				}
				else
				{
					var eventLog = GetModelEventLogForUser(objectCounts, modelId, startupModelLoading, cacheGet, eventLogKeySuffix, modelInformation, eventLogParameters, ref usedMem);

					// Check permissions if not loaded on startup (from task)
					if ((!startupModelLoading) && (_inMemoryCore.SessionManager.CurrentSession.IsBuiltInSession == false))
					{
						_inMemoryCore.SessionManager.CheckUserPermissionForModel(new[] { PermissionType.Read }, ModelViewId.CreateForModel(modelId));
					}

					// This early return skips the SetAccessed call, the memory report and the
					// model cache touch that follow.
					return eventLog;
				}

				returnValue?.SetAccessed();

				var after = GC.GetTotalMemory(false);
				ProgressHelper.AddMessage($"In-memory: Memory usage after applying filter: {after} bytes. Delta: {after - usedMem} bytes.");
			}
			catch (InsufficientMemoryException)
			{
				retries++;
				if (retries >= 2)
				{
					ProgressHelper.AddMessage($"In-memory: Unable to free enough memory for event log for model {modelId} to fit into physical memory. It is recommended that you increase the amount of physical memory available in the system. The performance of the ProcessAnalyzer server will be degraded and could even stop working.", ErrorCode.Critical);
				}

				ProgressHelper.AddMessage($"In-memory: Not enough memory to store the requested event log for model {modelId} into memory cache. Clearing memory cache and retrying.");
				_inMemoryCore.ClearInMemoryCache(false);
			}

			// touch the model cache item to keep it longer
			_inMemoryCore.CoreCache.CacheTouch<Model>(GetModelEventLogCacheKey(modelId));

			return returnValue;
		}

		/// <summary>
		/// Modifies model event logs and gets event logs caching the model event logs per user for non-built in users.
		/// </summary>
		/// <returns></returns>
		private EventLog? GetModelEventLogForUser(ObjectCounts objectCounts, long modelId, bool startupModelLoading, Func<CacheTypes, string, Func<EventLog?>, Model, bool, EventLog?> cacheGet,
			string eventLogKeySuffix, Model modelInformation, EventLogLoadingSettings eventLogParameters, ref long? usedMem)
		{
			// usedMem must be non-null here; GetFilterEventLog sets it before calling. It serves
			// as the memory baseline for the loader.
			var modelEventLog = GetModelEventLog(objectCounts, modelId, startupModelLoading, cacheGet, usedMem!.Value, modelInformation, eventLogParameters);

			// Memory usage may have changed after calling GetModelEventLog
			usedMem = GC.GetTotalMemory(false);

			// When starting the model, do not apply permissions
			if (startupModelLoading)
			{
				// Returns null at startup even though the base log is now cached, so no per-user
				// copy is built.
				return null;
			}

			// Check that logged in user have built-in permissions for the model
			if (modelEventLog.ModelInformation!.HasInModelPermissions == false)
			{
				// Without in-model permissions, the shared base model log is returned unchanged.
				return modelEventLog;
			}

			// The permissioned copy is cached under Filters with the suffixed key. It uses
			// CoreCache.CacheGet directly rather than the cacheGet delegate, so it is cached even
			// when event log caching is disabled.
			var permissionedModelEventLog = _inMemoryCore.CoreCache.CacheGet(CacheTypes.Filters, GetModelEventLogCacheKey(modelId, eventLogKeySuffix), () =>
			{
				var eventLog = modelEventLog.ApplyModelPermissionsToEventLog(null);

				eventLog.SetAccessed();
				eventLog.IsModelEventLogForUser = true;

				return eventLog;
			}, modelInformation, false);

			return permissionedModelEventLog;
		}

		/// <summary>
		/// Runs the cached load on a new named thread and blocks on Join until it ends. An
		/// exception from that thread is stored and rethrown on the caller with its original stack
		/// trace through ExceptionDispatchInfo. The do-while repeats the cached load until it
		/// yields a non-null log.
		/// </summary>
		private EventLog? GetModelEventLog(ObjectCounts objectCounts, long modelId, bool startupModelLoading, Func<CacheTypes, string, Func<EventLog?>, Model, bool, EventLog?> cacheGet, long usedMem, Model modelInformation, EventLogLoadingSettings eventLogParameters)
		{
			Exception? error = null;
			EventLog? returnValue = null;

			// Captured before the new thread starts; inside the lambda, Thread.CurrentThread would
			// be the loader thread itself.
			var currentThread = Thread.CurrentThread;

			var loadingThread = new Thread(() =>
			{
				try
				{
					do
					{
						returnValue = cacheGet(CacheTypes.Models, GetModelEventLogCacheKey(modelId), () =>
						{
							try
							{
								// When the caller is itself running inside a loader, that loader
								// becomes the parent, chaining nested loads.
								var parentLoader = GetEventLogLoaderForThread(currentThread);
								var loader = new EventLogLoader(_inMemoryCore, modelInformation, parentLoader);
								// Registered before LoadEventLog so IsModelLoading and
								// AbortModelLoading can see it; a second concurrent loader for the
								// same model id makes Add throw.
								AddModelLoadingThread(modelId, loader);

								return loader.LoadEventLog(objectCounts, modelId, usedMem, eventLogParameters);
							}
							finally
							{
								Log.WriteLogEntry($"Model loading thread for model Id={modelId} finished.", ErrorCode.Debug1);
								// Runs even when loading fails, so the registry entry is removed
								// unless disposal has begun.
								RemoveModelLoadingThread(modelId);
							}
						}, modelInformation, startupModelLoading);
					} while (returnValue == null);
				}
				catch (Exception ex)
				{
					// Any failure, including one caused by cancellation, is kept for the caller.
					error = ex;
				}
			})
			{
				Name = $"Model loader thread for model id {modelId}"
			};

			loadingThread.Start();
			loadingThread.Join();

			if (error != null)
			{
				ExceptionDispatchInfo.Capture(error).Throw();
			}

			return returnValue;
		}

		/// <summary>
		/// Reports false after disposal even though cancelled entries remain in the dictionary.
		/// </summary>
		internal bool IsModelLoading(long modelId)
		{
			lock (_eventLogLoadingThreads)
			{
				return _disposing == false && _eventLogLoadingThreads.ContainsKey(modelId);
			}
		}

		private void AddModelLoadingThread(long modelId, EventLogLoader loader)
		{
			lock (_eventLogLoadingThreads)
			{
				if (_disposing == false)
				{
					_eventLogLoadingThreads.Add(modelId, loader);
				}
			}
		}

		private void RemoveModelLoadingThread(long modelId)
		{
			lock (_eventLogLoadingThreads)
			{
				if (_disposing == false)
				{
					_eventLogLoadingThreads.Remove(modelId);
				}
			}
		}

		/// <summary>
		/// Cancels under the lock but joins after releasing it. The loading thread takes the same
		/// lock in RemoveModelLoadingThread when it finishes.
		/// </summary>
		internal void AbortModelLoading(long modelId)
		{
			EventLogLoader? loader = null;

			lock (_eventLogLoadingThreads)
			{
				if (_eventLogLoadingThreads.ContainsKey(modelId) && _disposing == false)
				{
					loader = _eventLogLoadingThreads[modelId];
					loader.Cancel();
				}
			}

			loader?.Join();
		}

		private void CheckIfCurrentThreadHierarchyIsLoadingModel(long modelId)
		{
			// Check that the we are not trying to load the model from within the event log loading thread - this would cause a deadlock
			lock (_eventLogLoadingThreads)
			{
				// A match needs both conditions: a loader running in this thread that is also
				// loading this model id.
				if (_eventLogLoadingThreads.Values.FirstOrDefault(ldr => ldr.IsRunningInThread(Thread.CurrentThread) && ldr.IsLoadingModel(modelId)) != null)
				{
					throw UnsupportedOperation.Make($"Error in loading model (modelId = {modelId}): attempted to access event log from an expression used to create that event log", "Unsupported operation.");
				}
			}
		}

		/// <summary>
		/// Returns the first loader running in the given thread, or null when the caller is not
		/// inside a load.
		/// </summary>
		private EventLogLoader? GetEventLogLoaderForThread(Thread thread)
		{
			EventLogLoader? returnValue;

			lock (_eventLogLoadingThreads)
			{
				returnValue = _eventLogLoadingThreads.Values.FirstOrDefault(ldr => ldr.IsRunningInThread(thread));
			}

			return returnValue;
		}

		#endregion

		#region Internal methods

		/// <summary>
		/// Goes through the normal GetEventLog path, including the permission check; no cache entry
		/// is evicted here, so the result depends on the current cache state.
		/// </summary>
		internal void ReloadModel(long modelId)
		{
			using var timer = new DebugTimer("IM: Reload event log");
			ProgressHelper.AddMessage($"In-memory: Reload event log. ModelId: {modelId}.");

			GetEventLog(ModelViewId.CreateForModel(modelId), "Reload");
			ProgressHelper.AddMessage("In-memory: Event log reloaded " + timer.GetElapsedTimeString() + ".");
		}

		/// <summary>
		/// Load a model event log on startup, without exceptions being leaked to the caller
		/// </summary>
		/// <param name="model"></param>
		/// <returns>Returns false on error</returns>
		internal bool LoadModelOnStartup(Model model)
		{
			try
			{
				using (var timer = new DebugTimer("Startup load event log"))
				{
					ProgressHelper.AddMessage($"Startup: '{model.Name}'(id ={model.Id}) start.");

					GetEventLog(ModelViewId.CreateForModel(model.Id), "Startup", true);

					ProgressHelper.AddMessage($"Startup: '{model.Name}'(id ={model.Id}) completed {timer.GetElapsedTimeString()}.");
				}

				return true;
			}
			catch (Exception ex)
			{
				// Every exception is logged and converted to false, so one failing model does not
				// stop the startup of others.
				Log.WriteLogEntry($"Model loading on startup failed. ModelId={model.Id}. Operation exception: " + ex, ErrorCode.Error);

				return false;
			}
		}

		#endregion
	}
}
