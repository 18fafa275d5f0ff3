/*
 * Serializable pair of a project id container and an optional ETL analysis, with a factory that
 * builds one from the service client's type of the same name.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
  [DataContract(Namespace = "http://www.selvano.com/ns/")]
  public class EtlReportIdContainer
  {
    [DataMember] public ProjectIdContainer ProjectIdContainer { get; set; }

    [DataMember] public EtlAnalysis EtlAnalysis { get; set; }

    public EtlReportIdContainer(ProjectIdContainer ids, EtlAnalysis etlAnalysis = null)
    {
      ProjectIdContainer = ids;
      EtlAnalysis = etlAnalysis;
    }

    public static EtlReportIdContainer CreateFromServiceObject(Selvano.ProcessAnalyzer.Service.Client.ServiceReference.EtlReportIdContainer copyFrom)
    {
      // A null source gives null rather than an empty container.
      if (copyFrom == null) return null;
      // The project ids are copied through MakeCopy, and a null ProjectIdContainer stays null.
      var ids = copyFrom.ProjectIdContainer == null ? null : copyFrom.ProjectIdContainer.MakeCopy();
      EtlAnalysis a = null;
      if (copyFrom.EtlAnalysis != null)
        a = new EtlAnalysis(CoreInterface.Instance, copyFrom.EtlAnalysis);
      return new EtlReportIdContainer(ids, a);
    }
  }
}
