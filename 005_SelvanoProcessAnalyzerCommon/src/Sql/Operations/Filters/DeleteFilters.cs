/*
 * Deletes a batch of filters by id after checking the user's permission for each one. Nothing is
 * deleted unless every found filter passes the check. Ids that match no filter are skipped
 * silently. After the delete, each removed filter's cached data and its model's view cache are
 * cleared. Each affected model that lost a Default filter is notified once.
 */
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Selvano.Utils.ExceptionCodes;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;

internal class DeleteFilters(InMemoryCore core)
	: InMemoryCoreOperation<DeleteFilters.Request, DeleteFilters.Response>(core)
{
	internal class Request
	{
		public int UserId { get; init; }
		public IEnumerable<long> FilterIds { get; init; } = [];
	}

	internal class Response
	{
		public static readonly Response Empty = new();
	}

	internal override async Task<Response> Execute(PaContext dbContext, Request request)
	{
		// Get inputs from the request
		int userId = request.UserId;
		// A null id list is treated as empty, and the method returns before touching the database.
		long[] filterIds = request.FilterIds?.ToArray() ?? [];
		if (filterIds.Length == 0)
		{
			return Response.Empty;
		}

		// Model is loaded with each filter because its ProjectId is needed for the permission
		// check.
		Sql.Entities.DbFilter[] views = await dbContext.Filters
			.Include(x => x.Model)
			.Where(x => filterIds.Contains(x.Id))
			.ToArrayAsync();

		foreach (var filter in views)
		{
			long modelId = filter.ModelId ?? 0;
			long? projectId = filter.Model?.ProjectId ?? throw UnauthorizedAccess.Make($"Filter id={filter.Id} is not found or you do not have access to it.", ModelNotFound);
			HashSet<PermissionType> userPermissions = Core.PermissionManager.GetUserPermissionsForProject(userId, projectId.Value);
			PermissionType requiredPermission;
			// A creator needs TestChanges to delete their own Test filter and SaveDraft for their
			// own other non-Default filters. Default filters, and filters made by someone else,
			// need EditModel.
			if (filter.PublishMode == PublishMode.Test && filter.CreatedByUserId == userId)
				requiredPermission = PermissionType.TestChanges;
			else if (filter.PublishMode != PublishMode.Default && filter.CreatedByUserId == userId)
				requiredPermission = PermissionType.SaveDraft;
			else
				requiredPermission = PermissionType.EditModel;
			if (!userPermissions.Contains(requiredPermission))
				throw UnauthorizedAccess.Make(filter.PublishMode == PublishMode.Default ?
					$"User does not have rights to delete model default filter in model (Id={modelId})" :
					$"User does not have rights to delete filter '{filter.Name}' (Id={filter.Id}) in model (Id={modelId})", ModelNotFound);
		}

		// This delete runs only after the loop above, because a single failed permission check
		// throws and aborts the whole batch.
		await dbContext.Filters
			.Where(v => filterIds.Contains(v.Id))
			.ExecuteDeleteAsync();

		// remove deleted IDs from all caches
		foreach (var view in views)
		{
			Core.CoreCache.RemoveCachedDataForView(view.Id);
			if (view.ModelId != null)
				Core.ViewCache.ClearModelIdCache(view.ModelId.Value);
		}

		// Notify all changed models
		foreach (long? modelId in views.Where(x => x.PublishMode == PublishMode.Default).Select(x => x.ModelId).Distinct())
		{
			// Distinct notifies a model only once, even when it loses several Default filters.
			Core.ModelManager.OnModelMetadataChanged(modelId.Value);
		}

		return Response.Empty;
	}
}
