namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Settings of a connection to the MEA data source, as created by CreateMeaConnection: the
    /// project whose connection strings apply and the key of the connection string (none for the
    /// default MeaConnectionString).
    /// </summary>
    public class MeaConnection
    {
        public MeaConnection(long? projectId, string connectionStringKey = null)
        {
            ProjectId = projectId;
            ConnectionStringKey = connectionStringKey;
        }

        public long? ProjectId { get; }

        public string ConnectionStringKey { get; }
    }
}
