/*
 * Updates one stored filter on behalf of a user: it loads the filter, validates the requested
 * publish mode and checks the user's rights in the source project and, if the filter moves, in the
 * target project. It then writes the new definition. Depending on the publish-mode transition,
 * other filters with Undefined publish mode in the source or target model are bulk-switched to
 * Normal in the same transaction as the save. Afterwards the view cache is refreshed and model
 * metadata change notifications are raised.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;

internal class UpdateFilter(InMemoryCore core) : InMemoryCoreOperation<UpdateFilter.Request, UpdateFilter.Response>(core, 0)
{
    internal override async Task<Response> Execute(PaContext dbContext, Request request)
    {
        var filterId = request.Id;
        var userId = request.UserId;

        var originalView = await dbContext.ActiveFilters.FirstOrDefaultAsync(x => x.Id == filterId);
        // A missing filter, a filter without a model and a model without a project all give the
        // same unauthorized error, so callers cannot tell which case occurred.
        if (originalView?.Model?.ProjectId == null)
            throw UnauthorizedAccess.Make($"Filter id={filterId} is not found or you do not have access to it.");
        long originalModelId = originalView.Model.Id;
        long originalProjectId = originalView.Model.ProjectId.Value;
        var originalPublishMode = originalView.PublishMode;

        var targetPublishMode = request.PublishMode;

        bool publishModeChanged = originalPublishMode != targetPublishMode;
        bool publishModeWasNull = originalPublishMode == PublishMode.Undefined;
        // True when the filter currently has Undefined mode (the "default filter" in the error
        // text below) or is being set to it; such transitions require Unrestricted permission.
        bool userCanChangePublishMode = publishModeWasNull ||
                                        targetPublishMode == PublishMode.Undefined;

        if (targetPublishMode is not (PublishMode.Undefined or PublishMode.Normal or PublishMode.Protected))
            throw UnsupportedOperation.Make($"Publish mode '{targetPublishMode}' is not supported in this operation");

        if (publishModeChanged)
        {
            Log.WriteLogEntry($"Publish mode changed from {originalPublishMode} to {targetPublishMode} in filter (id={filterId}) in model (Id={originalView.ModelId}).", ErrorCode.PublishModeChanged);
        }

        // A ModelId of 0 in the request means the filter stays in its current model.
        long targetModelId = (request.ModelId == 0) ? originalModelId : request.ModelId;
        bool modelChanged = targetModelId != originalModelId;

        // Set only when the filter leaves Undefined mode (original Undefined, target not
        // Undefined); other Undefined filters in the original model are then switched to Normal.
        long? sourceModelIdToDemote = userCanChangePublishMode && targetPublishMode != PublishMode.Undefined
            ? originalModelId
            : null;
        // When the filter is set to Undefined, every other Undefined filter in the target model is
        // switched to Normal, so this filter is the only one left with that mode there.
        long? targetModelIdToDemote = targetPublishMode == PublishMode.Undefined
            ? targetModelId
            : null;

        long targetProjectId = originalProjectId;
        if (modelChanged)
        {
            var targetModel = await dbContext.ActiveModels.FirstOrDefaultAsync(x => x.Id == targetModelId);
            long? targetModelProjectId = targetModel?.ProjectId;
            if (targetModelProjectId == null)
                throw UnauthorizedAccess.Make($"Model id={targetModelId} is not found or you do not have access to it.");
            targetProjectId = targetModelProjectId.Value;
        }

        // The first permission check always uses the original project, even when the filter is
        // moving to another project.
        var projectPermissions = this.Core.PermissionManager.GetUserPermissionsForProject(userId, originalProjectId);

        PermissionType permissionTypeToModifyFilter;
        // Example: a non-creator editing a Protected filter needs Unrestricted; its creator
        // keeping it Protected needs CreateNew; the creator changing Protected to Normal falls
        // through to DataAnalysisPrivileges.
        if (userCanChangePublishMode || (originalView.CreatedByUserId != userId && originalPublishMode == PublishMode.Protected))
            permissionTypeToModifyFilter = PermissionType.Unrestricted;
        else if (originalView.CreatedByUserId == userId && originalPublishMode == PublishMode.Protected && targetPublishMode == PublishMode.Protected)
            permissionTypeToModifyFilter = PermissionType.CreateNew;
        else
            permissionTypeToModifyFilter = PermissionType.DataAnalysisPrivileges;

        if (!projectPermissions.Contains(permissionTypeToModifyFilter))
        {
            string whatUserWantsToDo =
                originalPublishMode == PublishMode.Undefined ? "modify default filter" :
                publishModeChanged ? $"change publish mode to '{targetPublishMode}'" :
                $"modify filter '{originalView.Name}' (Id={originalView.Id})";
            throw UnauthorizedAccess.Make($"User does not have rights to {whatUserWantsToDo} in model (Id={originalModelId})");
        }

        if (modelChanged) // Check rights to the target'
        {
            var projectPermissionsTarget = this.Core.PermissionManager.GetUserPermissionsForProject(userId, targetProjectId);

            // The right needed in the target project depends only on the new publish mode, with
            // the same tiers as the source-project check.
            PermissionType permissionTypeToCreateNew = targetPublishMode switch
            {
                PublishMode.Undefined => PermissionType.Unrestricted,
                PublishMode.Protected => PermissionType.CreateNew,
                _ => PermissionType.DataAnalysisPrivileges,
            };

            if (!projectPermissionsTarget.Contains(permissionTypeToCreateNew))
            {
                throw UnauthorizedAccess.Make($"User does not have rights to move filter '{originalView.Name}' (Id={originalView.Id}) to model (Id={targetModelId})");
            }
        }

        // Null rules are stored as null rather than serialized; ordered settings keep the JSON
        // property order stable.
        var rulesJoson = request.Rules == null ? null : JsonConvert.SerializeObject(request.Rules, Constants.OrderedJsonSerializerSettings);

        DateTime now = DateTime.Now;

        // The tracked entity is changed in memory here but is written only by the SaveChangesAsync
        // calls below.
        originalView.ModelId = targetModelId;
        originalView.Name = request.Name;
        originalView.PublishMode = targetPublishMode;
        originalView.Description = request.Description;
        originalView.RulesJson = rulesJoson;
        originalView.LastModifiedByUserId = userId;
        originalView.LastModifiedDate = now;

        if (sourceModelIdToDemote != null || targetModelIdToDemote != null)
        {
            // The transaction runs inside the execution strategy's delegate, so a retry replays
            // the bulk updates, the save and the commit together.
            var strategy = dbContext.Database.CreateExecutionStrategy();
            async Task DoUpdates()
            {
                await using var transaction = await dbContext.Database.BeginTransactionAsync();
                if (sourceModelIdToDemote != null)
                {
                    // ExecuteUpdateAsync runs directly in the database outside the change tracker;
                    // excluding filterId keeps it from touching the row saved below.
                    await dbContext.Filters
                        .Where(v => v.ModelId == sourceModelIdToDemote && (int?)v.PublishMode == (int?)PublishMode.Undefined && v.Id != filterId)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(v => v.PublishMode, PublishMode.Normal)
                            .SetProperty(v => v.LastModifiedByUserId, userId)
                            .SetProperty(v => v.LastModifiedDate, now));
                }
                if (targetModelIdToDemote != null)
                {
                    await dbContext.Filters
                        .Where(v => v.ModelId == targetModelIdToDemote && (int?)v.PublishMode == (int?)PublishMode.Undefined && v.Id != filterId)
                        .ExecuteUpdateAsync(s => s
                            .SetProperty(v => v.PublishMode, PublishMode.Normal)
                            .SetProperty(v => v.LastModifiedByUserId, userId)
                            .SetProperty(v => v.LastModifiedDate, now));
                }
                // Saving inside the same transaction means the demotions and the filter update
                // commit or roll back together.
                dbContext.Filters.Update(originalView);
                await dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            await strategy.ExecuteAsync(DoUpdates);
        }
        else
        {
            dbContext.Filters.Update(originalView);
            await dbContext.SaveChangesAsync();
        }

        // The view is built from the saved entity, its cache entry is refreshed and cached data
        // computed for the old definition is removed.
        var view = View.CreateFromDatabase(originalView);
        view.RefreshCache(this.Core);
        this.Core.CoreCache.RemoveCachedDataForView(view.Id);

        // Metadata listeners fire on a move, or on a publish-mode change that involves Undefined
        // mode; Normal and Protected switches alone do not notify.
        if (modelChanged || (publishModeChanged && userCanChangePublishMode))
        {
            this.Core.ModelManager.OnModelMetadataChanged(originalModelId);
            // After a move both the source and the target model are notified.
            if (targetModelId != originalModelId)
            {
                this.Core.ModelManager.OnModelMetadataChanged(targetModelId);
            }
        }
        return new Response
        {
            Filter = view
        };
    }

    /// <summary>
    /// Carries the new filter definition plus the id of the filter to update and the acting user's
    /// id, which is used for permission checks and modification stamps.
    /// </summary>
    internal class Request : FilterDefinition
    {
        public long Id { get; init; }
        public int UserId { get; init; }
    }

    internal class Response
    {
        public View Filter { get; init; }
    }
}
