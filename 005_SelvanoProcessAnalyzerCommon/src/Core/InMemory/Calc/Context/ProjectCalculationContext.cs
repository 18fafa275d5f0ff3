using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
  /// <summary>
  /// Calculation context whose root object is a Project: the project's Import and Export functions.
  /// </summary>
  public class ProjectCalculationContext : BaseContext
  {
    public static void RegisterToFunctionLibrary()
    {
      FunctionLibrary.Instance.RegisterFunctions<ProjectCalculationContext>(new[]
      {
        Function(new ChildProjectImportFunction()),
        Function(new ProjectExportFunction())
      });
    }

    public Project Project => (Project)Root;

    public ProjectCalculationContext(BaseContext parent) : base(parent)
    {
    }
  }
}
