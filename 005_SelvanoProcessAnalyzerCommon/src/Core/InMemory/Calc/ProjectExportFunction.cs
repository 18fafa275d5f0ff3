/*
 * Calc function Export, flagged as possibly modifying records. It checks that the user holds the
 * export permission on the context's project, then returns that project serialized by
 * JsonProjectSerializer over the core's connection string. The permission check runs before any
 * serialization.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    class ProjectExportFunction : FunctionBase<ProjectCalculationContext>
    {
        public override string Name => "Export";

        public override FunctionDefinition.FlagsType Flags => FunctionDefinition.FlagsType.MayModifyRecords;

        public override object Invoke(ProjectCalculationContext context, FunctionArgs args)
        {
            long projectId = context.Project.Id;
            context.Core.SessionManager.CheckUserPermissionForProject(
                PermissionType.ExportProject,
                projectId);
            
            return new JsonProjectSerializer(context.Core.ConnectionString).Serialize(projectId);
        }
    }
}
