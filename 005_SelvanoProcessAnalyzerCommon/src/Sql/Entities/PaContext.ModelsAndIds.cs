/*
 * Reads and writes models, views, projects, users and sessions for the data-access context.
 * SetModel is the main path: it copies an edited model onto its stored row using the pre-edit copy
 * to spot changes, then saves. Those changes are restoring from the recycle bin and moving the
 * model to another project, optionally taking its events and cases data tables along. After saving
 * it drops cached table metadata, moves newly deleted models to the recycle bin and notifies the
 * session and model managers. The other members are id lookups, flag tests where bit 1 marks a
 * deleted model or project, a recycle-bin purge loop and a session close, several of them using
 * ExecuteUpdate, which writes straight to the database.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;
using ModelDataSourceTypes = Selvano.ProcessAnalyzer.Common.CoreObject.Model.DataSourceTypes;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public abstract partial class PaContext : DbContext
{
    /// <param name="parameters">
    ///     Valid parameters "MoveLinkedDatatables"
    /// </param>
    public void SetModel(InMemoryCore core, CoreObject.Model model, CoreObject.Model originalModel, int userId,
                         IDictionary<string, string> parameters = null)
    {
        // These flags record whether a data table was actually reassigned, so the cache drops
        // after the save touch only tables that moved.
        var dataSourceChangedEvents = false;
        var dataSourceChangedCases = false;
        // Overwritten by the name lookup, which may yield null when no table of that name exists
        // in the old project.
        long? casesDataTableId = 0;
        long? eventsDataTableId = 0;

        // Project is loaded so that a name clash on save can report the project name.
        var dbExistingModel = Models.Include(m => m.Project)
                                    .FirstOrDefault(m => m.Id == model.Id);

        // When no row has this id nothing is saved, but the recycle-bin step and the notifications
        // at the end still run.
        if (dbExistingModel != null)
        {
            dbExistingModel.LastModifierId = userId;
            dbExistingModel.LastModifiedDate = DateTime.Now;
            dbExistingModel.Name = model.Name;
            dbExistingModel.Description = model.Description;
            dbExistingModel.Configuration = model.ConfigurationJson ?? "";
            // Restoring applies only to the deleted-to-live transition; live-to-deleted is handled
            // after the save via MoveModelToRecycleBin.
            if (originalModel.IsDeleted && !model.IsDeleted)
            {
                // Deleted projects are included so the parent's deleted state can be tested; First
                // throws if the lookup returns nothing.
                var originalProject = core.GetProjects([originalModel.ProjectId],
                                                       new Dictionary<string, string>
                                                           {{"IncludeDeletedProjects", bool.TrueString}}).First();
                if (originalProject.IsDeleted)
                {
                    throw UnsupportedOperation.Make("Restoring a model in a deleted project is not supported.");
                }

                dbExistingModel.Flags = model.Flags;
                dbExistingModel.ArchivedDate = null;
                dbExistingModel.ArchivedByUserId = null;
            }

            // A ProjectId of 0 means no move was requested.
            if (model.ProjectId != 0 && model.ProjectId != originalModel.ProjectId)
            {
                //permission check from modelmanager
                core.SessionManager.CheckUserPermissionForProject([PermissionType.AddModel], model.ProjectId);
                // Add rights are checked on the target and delete rights on the source, both
                // before ProjectId is changed.
                core.SessionManager.CheckUserPermissionForProject([PermissionType.DeleteModel], originalModel.ProjectId);
                dbExistingModel.ProjectId = model.ProjectId;

                // Linked tables move along unless the caller says otherwise.
                if (Functions.GetParameterValue(parameters, "MoveLinkedDatatables", defaultValue: true))
                {
                    //if events or cases is define we move trough all current non-null data sources and compare between projects
                    var currentConfiguration = originalModel.Configuration;
                    // The original model's configuration is used because the table names must be
                    // resolved in the old project.
                    var currentDataSource = currentConfiguration?.DataSource;
                    if (currentDataSource?.Events?.DataSourceType == ModelDataSourceTypes.DataTable &&
                        !string.IsNullOrEmpty(currentDataSource.Events.DataTableName))
                    {
                        eventsDataTableId =
                            core.DataTableManager.GetTableIdByName(originalModel.ProjectId,
                                                                   currentDataSource.Events.DataTableName);
                        var newEventsDataTableId =
                            core.DataTableManager.GetTableIdByName(model.ProjectId,
                                                                   currentDataSource.Events.DataTableName);
                        // The table moves only if it exists in the old project and the target has
                        // no table of the same name; otherwise it stays where it is.
                        if (eventsDataTableId.HasValue && !newEventsDataTableId.HasValue)
                        {
                            // ExecuteUpdate writes to the database at once and outside the change
                            // tracker, before SaveChanges below runs.
                            IntegrationTables.Where(x => x.Id == eventsDataTableId)
                                             .ExecuteUpdate(dt => dt
                                                                  .SetProperty(o => o.ProjectId, model.ProjectId));
                            dataSourceChangedEvents = true;
                        }
                    }

                    if (currentDataSource?.Cases?.DataSourceType == ModelDataSourceTypes.DataTable &&
                        !string.IsNullOrEmpty(currentDataSource.Cases.DataTableName))
                    {
                        casesDataTableId =
                            core.DataTableManager.GetTableIdByName(originalModel.ProjectId,
                                                                   currentDataSource.Cases.DataTableName);
                        var newCasesDataTableId =
                            core.DataTableManager.GetTableIdByName(model.ProjectId,
                                                                   currentDataSource.Cases.DataTableName);
                        if (casesDataTableId.HasValue && !newCasesDataTableId.HasValue)
                        {
                            IntegrationTables.Where(x => x.Id == casesDataTableId)
                                             .ExecuteUpdate(dt => dt
                                                                  .SetProperty(o => o.ProjectId, model.ProjectId));
                            dataSourceChangedCases = true;
                        }
                    }
                }
            }

            try
            {
                // The tracked changes to the model row are written here; the data table moves
                // above have already been applied.
                SaveChanges();
            }
            catch (Exception db) when (db.GetBaseException().IsUniqueIndexViolation())
            {
                // A unique index violation is reported as two models with the same name, using the
                // new project id.
                throw MultipleObjectsHavingSameName.Make(MultipleObjectsHavingSameName.TypeName.Model,
                                                         dbExistingModel.Name, model.ProjectId,
                                                         dbExistingModel.Project?.Name);
            }
        }

        //we call the drop as last to keep the data table locked while parent model is saved
        if (dataSourceChangedEvents)
        {
            // The flag is set only after eventsDataTableId was checked to have a value, so the
            // null-forgiving access holds.
            core.DataTableManager.DropCachedDataTableMetadata(eventsDataTableId!.Value, true);
        }

        if (dataSourceChangedCases)
        {
            core.DataTableManager.DropCachedDataTableMetadata(casesDataTableId!.Value, true);
        }

        // Only the transition from live to deleted moves the model to the recycle bin.
        if (!originalModel.IsDeleted && model.IsDeleted)
        {
            MoveModelToRecycleBin(model.Id, userId);
        }

        // These notifications run on every call, including when no stored model was found.
        core.SessionManager.OnModelPermissionsChanged(model.Id);
        core.ModelManager.OnModelMetadataChanged(model.Id);
    }

    public string GetModelConfiguration(long modelId)
    {
        // Null when the model does not exist or its configuration column is null.
        return Models.Where(m => m.Id == modelId).Select(m => m.Configuration).FirstOrDefault();
    }

    //returns model configuration for setting modified properties to data source, null if configuration is not set
    public CoreObject.Model.ModelConfiguration CheckSupportOfModelDataChange(long modelId, ImportMode importMode)
    {
        // Null means the model has no configuration, so any change is allowed; otherwise the
        // parsed configuration is returned or an UnsupportedOperation is thrown.
        var configurationJson = GetModelConfiguration(modelId);
        //if configuration not set, all is supported
        if (string.IsNullOrWhiteSpace(configurationJson))
        {
            return null;
        }

        var modelConfiguration = CoreObject.Model.GetConfigurationFromJson(configurationJson);

        // Example: importing events into a model whose events source is not a data table throws,
        // naming the source type in "G" format, or "no" when none is set.
        if (importMode == ImportMode.Events)
        {
            //supported only if events are defined as data table
            if (modelConfiguration == null ||
                modelConfiguration.DataSource?.Events?.DataSourceType != ModelDataSourceTypes.DataTable)
            {
                throw UnsupportedOperation.Make($"Model (Id: {modelId}) has " +
                                                $"{modelConfiguration?.DataSource?.Events?.DataSourceType?.ToString("G") ?? "no"}" +
                                                " DataSource defined and does not support changes of events");
            }
        }

        // Import modes other than Events and CaseData pass both checks and just get the
        // configuration back.
        if (importMode == ImportMode.CaseData)
        {
            //supported only if cases are defined as data table
            if (modelConfiguration == null ||
                modelConfiguration.DataSource?.Cases?.DataSourceType != ModelDataSourceTypes.DataTable)
            {
                throw UnsupportedOperation.Make($"Model (Id: {modelId}) has " +
                                                $"{modelConfiguration?.DataSource?.Cases?.DataSourceType?.ToString("G") ?? "no"}" +
                                                " DataSource defined and does not support changes of cases");
            }
        }

        return modelConfiguration;
    }

    public long? GetProjectIdForModelId(long modelId)
    {
        // The projection is nullable, so an unknown model id yields null rather than 0.
        return Models.Where(m => m.Id == modelId).Select(m => m.ProjectId).FirstOrDefault();
    }

    public long? GetModelIdForViewId(long viewId)
    {
        // Null both when the view does not exist and when it has no model.
        return Filters.Where(v => v.Id == viewId).Select(f => f.ModelId).FirstOrDefault();
    }

    /// <summary>
    ///     Gets all model Ids regardless of what projects user has permissions. DO NOT USE THIS METHOD IN SESSIONS
    /// </summary>
    public List<long> GetAllModelIds(List<long> projectIds)
    {
        //empty list of idsFilter results in empty result
        if (projectIds?.Count == 0)
        {
            // An empty list gives an empty result, while a null list means no project filter at
            // all.
            return [];
        }

        var dbQuery = Models.AsQueryable();
        if (projectIds != null && projectIds.Any())
        {
            // The cast lets the nullable ProjectId be compared with the long ids in the filter
            // list.
            dbQuery = dbQuery.Where(m => projectIds.Contains((long) m.ProjectId));
        }

        return dbQuery.Select(m => m.Id).Distinct().ToList();
    }


    /// <summary>
    ///     Gets all model and project Ids regardless of what user has permissions. DO NOT USE THIS METHOD IN SESSIONS
    /// </summary>
    public ModelViewId? GetIdsForViewId(long viewId)
    {
        // A single query reads the view and its model's project id together.
        var ids = Filters.Where(f => f.Id == viewId).Select(f => new {ProjectId = f.Model.ProjectId, f.ModelId})
                         .FirstOrDefault();
        return ids != null ? new ModelViewId(ids.ProjectId, ids.ModelId, viewId) : null;
    }

    public bool IsDeletedModel(long modelId)
    {
        // GetModelFlags returns an entry for every requested id, so the indexer succeeds; a
        // missing model yields null and counts as deleted.
        var modelFlags = GetModelFlags(new[] {modelId})[modelId];
        // Bit 1 marks deletion, e.g. flags 3 gives 3 & 1 = 1, deleted, while flags 2 gives 0, not
        // deleted.
        return modelFlags == null || (modelFlags.Value & 1) == 1;
    }

    public Dictionary<long, long?> GetModelFlags(IEnumerable<long> modelIdsEnumerable)
    {
        // Materialised once so the input is not enumerated more than once.
        var modelIds = (modelIdsEnumerable as List<long>) ?? modelIdsEnumerable.ToList();
        if (!modelIds.Any())
        {
            return new Dictionary<long, long?>();
        }

        // Several ids are fetched in one query; ids with no row are then added with null so every
        // requested id has an entry.
        if (modelIds.Count > 1)
        {
            //many
            var result = Models.Where(m => modelIds.Contains(m.Id)).Select(m => new {m.Id, m.Flags})
                               .ToList()
                               .ToDictionary(m => m.Id, m => (long?) m.Flags);
            foreach (var modelId in modelIds.Where(modelId => !result.ContainsKey(modelId)))
            {
                result[modelId] = null;
            }

            return result;
        }

        // A single id skips the Contains query and maps a missing model to null.
        var mId = modelIds[0];
        var model = Models.Where(m => m.Id == mId).Select(m => new {m.Flags}).FirstOrDefault();

        return new Dictionary<long, long?> {{mId, (long?) model?.Flags}};
    }

    /// <summary>
    ///     Gets ids for view with permissions and id checks.
    /// </summary>
    public ModelViewId? GetAccessibleIdsForViewId(long viewId, ISessionManager sessionManager)
    {
        var ids = GetIdsForViewId(viewId);
        if (ids != null)
        {
            // Views without a model id are returned without a permission check.
            if (ids.ModelId.HasValue &&
                !sessionManager.UserHasPermissionForModel([PermissionType.Read], ids))
            {
                return null;
            }
        }

        return ids;
    }

    /// <summary>
    ///     Gets a dictionary of user logon names by their id.
    /// </summary>
    public Dictionary<int, string> GetUserIds()
    {
        // Loads every user; Id is the key, so no duplicate-key error can arise.
        return Users.Select(user => new {user.Id, user.LogOnName})
                    .ToDictionary(user => user.Id, user => user.LogOnName);
    }

    public static string SanitizeDbIdentifier(string identifierName)
    {
        // QuoteIdentifier brackets the name and doubles any closing bracket, e.g. a]b becomes
        // [a]]b].
        return new SqlCommandBuilder().QuoteIdentifier(identifierName);
    }

    /// <summary>
    ///     Sets model to modified state just by changing the ModifyDate field.
    ///     This will be used to mark model as modified when data source table changes e.g. data is loaded or updated.
    /// </summary>
    public void OnModelChanged(long modelId, int userId)
    {
        var now = DateTime.Now;

        // One bulk update sets both fields directly in the database, outside the change tracker
        // and without SaveChanges.
        Models.Where(m => m.Id == modelId).ExecuteUpdate(setters => setters.SetProperty(m => m.LastModifierId, userId)
                                                                           .SetProperty(m => m.LastModifiedDate, now));
    }


    /// <summary>
    ///     Gets ids and names of the projects readable in the active session.
    /// </summary>
    public IEnumerable<ObjectIdName> GetProjectNames(ISessionManager sessionManager)
    {
        var projectIds = GetProjectIdsWithPermissions([PermissionType.Read], sessionManager, false);
        // Projects with null flags are reported with flags 0.
        return Projects.Where(p => projectIds.Contains(p.Id))
                       .Select(p => new ObjectIdName(p.Id, p.Name, p.Flags ?? 0)).ToList();
    }

    /// <summary>
    ///     Get user logon name for user id.
    /// </summary>
    public string GetUserLogonName(int userId)
    {
        return Convert.ToString(Users.Where(user => user.Id == userId)
                                     .Select(user => user.LogOnName)
                                     .FirstOrDefault(), CultureInfo.InvariantCulture);
    }

    public List<long> GetDeletedProjects(ICollection<long> projectIds)
    {
        // An empty input returns an empty list without querying; otherwise only ids whose project
        // has bit 1 set are returned.
        return !projectIds.Any()
            ? projectIds.ToList()
            : Projects.Where(p => projectIds.Contains(p.Id) && (p.Flags & 1) != 0).Select(p => p.Id).ToList();
    }

    public void DeleteModelsInRecycleBin(InMemoryCore core, Action<string> writeLogEntry, Func<bool> abortTestFunc)
    {
        var modelListInBin = GetModelsInRecycleBin();
        if (modelListInBin == null || !modelListInBin.Any())
        {
            writeLogEntry("No models found in recycle bin.");
        }
        else
        {
            writeLogEntry($"Found {modelListInBin.Count} models in recycle bin.");
        }

        if (modelListInBin == null)
        {
            return;
        }

        // The counter is decremented before each message, e.g. with 3 models the first message
        // reports 2 left.
        var left = modelListInBin.Count;
        foreach (var modelId in modelListInBin)
        {
            // Abort is tested before each model, so a deletion already started always completes.
            if (abortTestFunc())
            {
                writeLogEntry($"Model deletion aborted. {--left} models were left in delete queue.");
                return;
            }

            writeLogEntry($"Deleting model with id {modelId}. {--left} models left in delete queue.");

            DeleteModel(core, modelId, userId: null, true);
        }

        writeLogEntry("All models found in the recycle bin have been deleted from the database.");
    }

    private IList<long> GetModelsInRecycleBin()
    {
        // Bit 1 of Flags marks a model as being in the recycle bin.
        return Models.Where(m => (m.Flags & 1) == 1).Select(m =>
            m.Id).ToList();
    }

    public void FinishSession(string sessionId, int sessionIdleTimeout, int sessionMaximumDuration)
    {
        // Guid.Parse throws a FormatException if sessionId is not a valid GUID.
        var sessionGuid = Guid.Parse(sessionId);
        var now = DateTime.Now;
        // Only an unfinished session without flag bit 1 is closed, and both timestamps get the
        // same value; a non-matching id updates no rows.
        Sessions.Where(session => session.SessionId == sessionGuid && session.FinishedDate == null &&
                                  ((session.Flags ?? 0) & 1) == 0)
                .ExecuteUpdate(setters => setters.SetProperty(session => session.FinishedDate, session => now)
                                                 .SetProperty(session => session.LastAccess, session => now));
    }
}
