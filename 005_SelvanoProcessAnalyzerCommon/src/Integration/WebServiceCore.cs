/*
 * Forwards integration calls to the wrapped service core: table listing, row import and table
 * deletion each run inside its TopLevelServiceCallWrapper, whose lambda calls the matching client
 * method with the connection's server session id and the passed parameters.
 */
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  [DataContract( Namespace = "http://schemas.example/ns/" )]
  public class WebServiceCore : IIntegrationCore
  {
    /// <summary>
    /// Set once in the constructor and used by every forwarded call.
    /// </summary>
    private readonly IWebServiceCore mainCore;

    public WebServiceCore( IWebServiceCore mainCore )
    {
      this.mainCore = mainCore;
    }

    public IEnumerable<IntegrationTable> GetIntegrationTables( IEnumerable<long> integrationTableIds,
      IDictionary<string, string> parameters = null, Func<IEnumerable<long>> getProjectIdsFunc = null )
    {
      // A null id list is sent as a null array, not an empty one; ToList converts every returned
      // service object before returning.
      return mainCore.TopLevelServiceCallWrapper( parameters, ( connection, p ) =>
        connection.Client.GetIntegrationTables( connection.ServerSessionId, integrationTableIds == null ? null : integrationTableIds.ToArray(), p ) )
        .Select( IntegrationTable.CreateFromServiceObject ).ToList();
    }

    public long ImportRows( long projectId, string tableName, SimpleDataTable rows, IDictionary<string, string> parameters = null )
    {
      return mainCore.TopLevelServiceCallWrapper( parameters, ( connection, p ) =>
        connection.Client.ImportRows( connection.ServerSessionId, projectId, tableName, rows, p ) );
    }

    public void ValidateDatabaseQuotas( DatabaseQuotaDefinitions quotas )
    {
    }

    public void DeleteDataTables( IEnumerable<long> tableIds, IDictionary<string, string> parameters = null )
    {
      mainCore.TopLevelServiceCallWrapper( parameters, ( connection, p ) =>
      {
        // tableIds must not be null, since ToArray throws ArgumentNullException.
        connection.Client.DeleteDataTables( connection.ServerSessionId, tableIds.ToArray(), p );
        // The wrapper's callback must return a value; this true is discarded.
        return true;
      } );
    }

    public long GetNumRowsInTable( long tableId )
    {
      throw new NotSupportedException( "GetNumRowsInTable is not available through the integration service." );
    }
  }
}
