/*
 * Lists the filters attached to one model, limited by what the calling user may see. The model is
 * looked up first to find its project. That lookup uses active models only when the caller lacks
 * Read on project 0 or asks for visible items only, and the same choice then picks active or all
 * filters. A missing model yields either an empty list or an unauthorized error, depending on the
 * request.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;

class GetFiltersForModel : InMemoryCoreOperation<GetFiltersForModel.Request, GetFiltersForModel.Response>
{
	public GetFiltersForModel(InMemoryCore core) : base(core, 0)
	{
	}

	internal override async Task<Response> Execute(PaContext dbContext, Request request)
	{
		var userId = request.UserId;
		var visibleOnly = !Core.PermissionManager.GetUserPermissionsForProject(userId, 0)
			.Contains(PermissionType.Read) || request.VisibleOnly;

		var modelQuery = visibleOnly ? dbContext.ActiveModels : dbContext.Models;
		var projectId = modelQuery
			.Where(x => x.Id == request.ModelId)
			.Select(x => x.ProjectId)
			.FirstOrDefault();
		if (projectId == null)
		{
			if (request.AllowMissingModel)
				return new Response() { Filters = [] };
			else
				throw UnauthorizedAccess.Make($"Model {request.ModelId} does not exists or user (id: {userId}) do not have access to it.", ExceptionCodes.Unauthorized);
		}

		// Other users' private filters are shown only when the caller did not ask for visible
		// items only. If checks are on, the caller must also hold ManageAdmin on the model's
		// project.
		var skipFilter = !request.VisibleOnly;
		if (request.CheckPermissions)
		{
			Core.PermissionManager.CheckUserPermissionsForProject(userId, projectId.Value, [PermissionType.Read]);
			var permissions = Core.PermissionManager.GetUserPermissionsForProject(userId, projectId.Value);
			// Example: with VisibleOnly false, CheckPermissions true and no ManageAdmin, this
			// gives false, so only the caller's own filters and the public and shared ones remain.
			skipFilter = skipFilter && permissions.Contains(PermissionType.ManageAdmin);
		}

		var filterQuery = visibleOnly ? dbContext.ActiveFilters : dbContext.Filters.Include(x => x.Model);
		var filters = await filterQuery
			.Where(x => x.ModelId == request.ModelId)
			.Where(x => skipFilter || x.CreatedByUserId == userId || x.PublishMode == PublishMode.Public || x.PublishMode == PublishMode.Shared)
			.Select(x => CoreObject.View.CreateFromDatabase(x))
			.ToArrayAsync();

		return new Response() { Filters = filters };
	}

	internal class Request
	{
		public required int UserId { get; init; }

		public required long ModelId { get; init; }

		public bool VisibleOnly { get; set; } = false;

		public bool CheckPermissions { get; set; }

		public bool AllowMissingModel { get; init; } = false;
	}

	internal class Response
	{
		public required View[] Filters { get; init; }
	}
}
