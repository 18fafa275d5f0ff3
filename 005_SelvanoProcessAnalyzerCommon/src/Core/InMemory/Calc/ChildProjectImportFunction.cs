/*
 * Runs a project import against the context's current project after checking the user holds the
 * permission to create packages from a child project; the inherited Import does the work.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    class ChildProjectImportFunction : ProjectImportFunction<ProjectCalculationContext>
    {
        public override object Invoke(ProjectCalculationContext context, global::Selvano.Utils.Calc.FunctionArgs args)
        {
            long projectId = context.Project.Id;
            context.Core.SessionManager.CheckUserPermissionForProject(PermissionType.CreatePackagesFromChild, projectId);
            return Import(projectId, context, args);
        }
    }
}
