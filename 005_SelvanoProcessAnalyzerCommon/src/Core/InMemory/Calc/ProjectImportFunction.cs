/*
 * Implements the Import calculation function, which deserializes projects from one JSON string
 * argument for the current user and returns the projects created. Invoke checks the global
 * import/export permission and imports at top level with no parent. Import is protected so that a
 * derived function can supply a parent id. The data tables of imported projects are cached before
 * the projects are read back.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using static Selvano.Utils.Calc.FunctionDefinition;
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
	internal class ProjectImportFunction<TContext> : FunctionBase<TContext>
		where TContext : BaseContext
	{
		public override string Name => "Import";

		public override IList<ParameterDefinition> Arguments => new[]
		{
			new ParameterDefinition("jsonString", true)
		};

		public override FlagsType Flags => FlagsType.Immediate | FlagsType.Internal;

		public override object Invoke(TContext context, FunctionArgs args)
		{
			context.Core.SessionManager.CheckGlobalUserPermission(Selvano.Utils.PermissionType.StartProjectImportsExports);

			return this.Import(null, context, args);
		}

		protected object Import(long? parentId, TContext context, FunctionArgs args)
		{
			// The argument is evaluated and then converted with the invariant culture, so a
			// non-string value is imported as its string form.
			var toImport = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), System.Globalization.CultureInfo.InvariantCulture);

			var permissions = context.Core.SessionManager.GetUserGlobalPermissions();
			var serializer = new JsonProjectSerializer(context.Core.ConnectionString);
			// Deserialize receives the parent id, the current user and that user's global
			// permissions, and the report's ProjectIds drive both the caching and the result.
			var report = serializer.Deserialize(parentId, context.Core.SessionManager.CurrentUserId, toImport, permissions);
			foreach (var id in report.ProjectIds)
			{
				context.Core.DataTableManager.EnsureProjectDataTablesCached(id);
			}

			// The result is a dictionary with the single key "Projects", holding an array of the
			// projects looked up by the imported ids.
			return new Dictionary<string, object> { { "Projects", context.Core.GetProjects(report.ProjectIds).ToArray() } };
		}
	}
}
