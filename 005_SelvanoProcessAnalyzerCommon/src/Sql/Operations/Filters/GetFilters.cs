/*
 * Loads the filters whose ids a request lists and turns each into a View. A caller holding Read on
 * project 0 searches all filters with their models loaded, while any other caller searches only
 * active filters. When the request asks for permission checks, each filter is checked against its
 * model's project before it is converted.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;

class GetFilters : InMemoryCoreOperation<GetFilters.Request, GetFilters.Response>
{
	public GetFilters(InMemoryCore core) : base(core, 0)
	{
	}

	internal override async Task<Response> Execute(PaContext dbContext, Request request)
	{
		// A null id list returns an empty result without querying the database, but an empty list
		// still runs the query.
		var filterIds = request.FilterIds?.ToArray();
		if (filterIds == null)
			return new Response() { Filters = [] };
		var userId = request.UserId;
		List<DbFilter> dbFilters;
		if (Core.PermissionManager.GetUserPermissionsForProject(userId, 0)
			.Contains(PermissionType.Read))
		{
			dbFilters = await (dbContext.Filters
				.Include(x => x.Model)
				.Where(x => filterIds.Contains(x.Id)))
				.ToListAsync();
		}
		else
		{
			dbFilters = await (dbContext.ActiveFilters
			.Where(x => filterIds.Contains(x.Id)))
			.ToListAsync();
		}
		return new Response
		{
			Filters = dbFilters
			.Where(filter =>
			{
				if (!request.CheckPermissions)
					return true;
				// With checks on, a filter that has no model or no project id is dropped instead
				// of checked.
				var projectId = filter.Model?.ProjectId;
				if (projectId == null)
					return false;
				var projectIdValue = projectId.Value;
				// Example: a private filter created by user 7 and requested by user 3 needs
				// ManageAdmin. User 7, or anyone asking for a public or shared filter, needs only
				// Read.
				var permissionType =
					filter.PublishMode == PublishMode.Private && filter.CreatedByUserId != userId ?
					PermissionType.ManageAdmin : PermissionType.Read;
				Core.PermissionManager.CheckUserPermissionsForProject(userId, projectIdValue, [permissionType]);
				return true;
			})
			.Select(CoreObject.View.CreateFromDatabase)
			.ToArray()
		};
	}

	internal class Request
	{
		public required int UserId { get; init; }

		public required IEnumerable<long> FilterIds { get; init; }

		public bool CheckPermissions { get; set; }
	}

	internal class Response
	{
		public required View[] Filters { get; init; }
	}
}
