/*
 * Creates a saved filter for a model after checking the requested publish mode and the user's
 * project permission. It can rename the filter to avoid clashes with existing names and stores any
 * rules as JSON. A filter created in Default mode replaces the model's current Default filters,
 * which are demoted to Draft in the same transaction. The saved row is then turned into a cached
 * view and returned, and only Default creations raise a model metadata change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static Selvano.Utils.ExceptionCodes;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations.Filters;

internal class CreateFilter(InMemoryCore core)
	: InMemoryCoreOperation<CreateFilter.Request, CreateFilter.Response>(core)
{
	/// <summary>
	/// Finds a free numbered variant of parentName among all filter names of the model, which are
	/// read into memory and scanned here. For example, with "Sales" and "Sales.2" present, the
	/// exact match sets maxNumber to 1, and "Sales.2" raises it to max(1, 2+1) = 3, giving
	/// "Sales.3". With only "Sales" present the result is "Sales.1".
	/// </summary>
	private static string GetViewNameForParentViewName(PaContext dbContext, long modelId, string parentName)
	{
		// base pattern for numbered versions: "Parent.N"
		string prefix = parentName + ".";
		// Truly jacked, but works. There's likely better way to do this with SQL directly.
		// start by assuming that no numbered version exists
		int maxNumber = 0;
		var names = dbContext.Filters
			.Where(v => v.ModelId == modelId)
			.Select(v => v.Name);
		foreach (string name in names)
		{
			if (string.Equals(name, parentName, StringComparison.Ordinal))
			{
				// the exact parent name is already in use
				maxNumber++;
				continue;
			}
			if (name.StartsWith(prefix, StringComparison.Ordinal))
			{
				string suffix = name.Substring(prefix.Length);
				// Suffixes that are not whole integers, such as "Sales.v2", are ignored.
				if (int.TryParse(suffix, out int number))
				{
					maxNumber = Math.Max(maxNumber, number + 1);
				}
			}
		}

		// if no conflicts found, use the original name
		if (maxNumber == 0)
			return parentName;

		return prefix + maxNumber.ToString();
	}

	internal class Request : FilterDefinition
	{
		public int UserId { get; init; }
		public bool GenerateNewName { get; set; }
	}

	internal class Response
	{
		public View Filter { get; init; }
	}

	internal override async Task<Response> Execute(PaContext dbContext, Request request)
	{
		// Get inputs from the request
		long modelId = request.ModelId;
		int userId = request.UserId;
		PublishMode publishMode = request.PublishMode;
		DateTime now = DateTime.Now;

		// Only Draft, Default and Test are accepted, so the permission switch below can treat any
		// other mode as Draft.
		if (publishMode != PublishMode.Draft && publishMode != PublishMode.Default && publishMode != PublishMode.Test)
		{
			throw global::Selvano.Utils.UnsupportedOperation.Make($"Publish mode '{publishMode}' is not supported in this operation");
		}

		// fetch model and validate permissions
		var model = await dbContext.ActiveModels.FirstOrDefaultAsync(x => x.Id == modelId) ??
			throw UnauthorizedAccess.Make($"Model id={modelId} is not found or you do not have access to it.", ModelNotFound);
		// A model without a project is reported the same way as a missing model.
		long? projectId = model?.ProjectId ?? throw UnauthorizedAccess.Make($"Model id={modelId} is not found or you do not have access to it.", ModelNotFound);

		// Check that user has right to create a filter in the model
		var userPermissions = Core.PermissionManager.GetUserPermissionsForProject(userId, projectId.Value);
		PermissionType requiredPermission = publishMode switch
		{
			PublishMode.Default => PermissionType.EditModel,
			PublishMode.Test => PermissionType.TestChanges,
			_ => PermissionType.SaveDraft
		};
		// A missing permission is reported with the same "not found" message as a missing model,
		// so the caller cannot tell the two cases apart.
		if (!userPermissions.Contains(requiredPermission))
			throw UnauthorizedAccess.Make($"Model id={modelId} is not found or you do not have access to it.", ModelNotFound);

		string filterName = request.GenerateNewName ? GetViewNameForParentViewName(dbContext, modelId, request.Name) : request.Name;
		// Null rules are stored as a null RulesJson rather than as serialized "null".
		string rulesJson = request.Rules == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(request.Rules, Constants.OrderedJsonSerializerSettings);

		var newFilter = new Sql.Entities.DbFilter
		{
			ModelId = modelId,
			Name = filterName,
			Description = request.Description,
			PublishMode = publishMode,
			CreatedDate = now,
			CreatedByUserId = userId,
			LastModifiedDate = now,
			LastModifiedByUserId = userId,
			RulesJson = rulesJson,
			Model = model
		};

		if (publishMode == PublishMode.Default)
		{
			// EF Core requires a transaction opened by the caller to run inside the execution
			// strategy, so that a retry repeats the whole block.
			await dbContext.Database
				.CreateExecutionStrategy()
				.ExecuteAsync(async () =>
				{
					await using IDbContextTransaction transaction = await dbContext.Database.BeginTransactionAsync();

					// Runs directly in the database without using the change tracker, leaving the
					// new filter as the model's only Default one once the transaction commits.
					await dbContext.Filters
									.Where(v => v.ModelId == modelId && v.PublishMode == PublishMode.Default)
									.ExecuteUpdateAsync(setters => setters.SetProperty(v => v.PublishMode, _ => PublishMode.Draft));


					dbContext.Filters.Add(newFilter);
					await dbContext.SaveChangesAsync();

					// If either step fails before this point, disposing the transaction rolls back
					// both the demotion and the insert.
					await transaction.CommitAsync();
				});
		}
		else
		{
			dbContext.Filters.Add(newFilter);
			await dbContext.SaveChangesAsync();
		}

		// create the filter: convert to CoreObject.View only for the return value
		var newView = CoreObject.View.CreateFromDatabase(newFilter);
		newView.RefreshCache(Core);
		if (publishMode == PublishMode.Default)
		{
			// Notify that model has changed
			Core.ModelManager.OnModelMetadataChanged(modelId);
		}

		return new Response { Filter = newView };
	}

}
