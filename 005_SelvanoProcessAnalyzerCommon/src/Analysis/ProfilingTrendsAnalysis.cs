/*
 * Represents a profiling-trends analysis result and maps its result columns to database column
 * types for storage. The attribute name lives in the inherited parameter dictionary rather than in
 * a field. One constructor builds the analysis from core, translator, object counts and parameters
 * passed through Functions.GetSafeParameters. The other rebuilds it from a service-side
 * GenericAnalysis.
 */
using Selvano.ProcessAnalyzer.Common.Core;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
  [DataContract(Namespace = "http://www.vendor.example/ns/")]
  public class ProfilingTrendsAnalysis : AnalysisRowData
  {
    public string AttributeName {
      get { return Parameters.GetParameterValue("AttributeName", "", true); }
      private set { Parameters["AttributeName"] = value; }
    }

    public ProfilingTrendsAnalysis(ICoreInterface core, string attributeName, Translator translator, ObjectCounts objectCounts,
      IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
      : base(core, translator, AnalysisType.ProfilingTrends, objectCounts, Functions.GetSafeParameters(parameters), childAnalyses)
    {
      // Set after the base constructor has stored the parameters, so this argument replaces any
      // "AttributeName" entry that came in with them.
      AttributeName = attributeName;
    }

    public ProfilingTrendsAnalysis(ICoreInterface core, Service.Client.ServiceReference.GenericAnalysis analysis)
      : base(core, analysis)
    { }

    /// <summary>
    /// The first three columns get fixed types and every later column is INT; for five columns the
    /// result is SQL_VARIANT, NVARCHAR(MAX), INT, INT, INT.
    /// </summary>
    protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
    {
      var columns = Contents.Columns;
      var columnCount = 0;
      var retVal = new List<Tuple<string, string>>{
        new Tuple<string, string>(columns[columnCount++].Caption, "SQL_VARIANT"),
        new Tuple<string, string>(columns[columnCount++].Caption, "NVARCHAR(MAX)"),
        new Tuple<string, string>(columns[columnCount++].Caption, "INT")
      };
      // Starts at index 3, because the three post-increments in the list initializer have already
      // advanced columnCount.
      for (; columnCount < columns.Count; columnCount++)
      {
        retVal.Add(new Tuple<string, string>(columns[columnCount].Caption, "INT"));
      }
      return retVal;
    }
  }
}
