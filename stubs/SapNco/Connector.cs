// Stand-in for SAP NCo: destinations hold their configuration; a call fails, as no SAP system is reachable here.
using System.Collections;

namespace SAP.Middleware.Connector
{
    public class RfcConfigParameters : Dictionary<string, string>
    {
        public const string AppServerHost = "ASHOST";
        public const string MessageServerHost = "MSHOST";
        public const string SystemNumber = "SYSNR";
        public const string SystemID = "SYSID";
        public const string User = "USER";
        public const string Password = "PASSWD";
        public const string Client = "CLIENT";
        public const string SAPRouter = "SAPROUTER";
        public const string Language = "LANG";
        public const string PoolSize = "POOL_SIZE";
        public const string IdleTimeout = "IDLE_TIMEOUT";
        public const string Trace = "TRACE";

        public uint GetTraceLevelAsUint()
        {
            return TryGetValue(Trace, out var value) && uint.TryParse(value, out var level) ? level : RfcTrace.DefaultTraceLevel;
        }

        public override string ToString()
        {
            return string.Join(";", this.Where(p => p.Key != Password).Select(p => p.Key + "=" + p.Value));
        }
    }

    public interface IDestinationConfiguration
    {
        bool ChangeEventsSupported();
        event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
        RfcConfigParameters GetParameters(string destinationName);
    }

    public class RfcConfigurationEventArgs : EventArgs
    {
    }

    public static class RfcTrace
    {
        public static uint DefaultTraceLevel { get; set; }
    }

    public static class RfcDestinationManager
    {
        public delegate void ConfigurationChangeHandler(string destinationName, RfcConfigurationEventArgs args);

        private static IDestinationConfiguration _configuration;

        public static void RegisterDestinationConfiguration(IDestinationConfiguration configuration)
        {
            if (_configuration != null)
                throw new RfcInvalidStateException("A destination configuration is already registered.");
            _configuration = configuration;
        }

        public static void UnregisterDestinationConfiguration(IDestinationConfiguration configuration)
        {
            if (ReferenceEquals(_configuration, configuration)) _configuration = null;
        }

        public static RfcDestination GetDestination(string name)
        {
            if (_configuration == null)
                throw new RfcInvalidStateException("No destination configuration is registered.");
            return new RfcDestination(name, _configuration.GetParameters(name));
        }
    }

    public class RfcInvalidStateException : Exception
    {
        public RfcInvalidStateException(string message) : base(message)
        {
        }
    }

    public class RfcCommunicationException : Exception
    {
        public RfcCommunicationException(string message) : base(message)
        {
        }
    }

    public class RfcDestination
    {
        public RfcDestination(string name, RfcConfigParameters parameters)
        {
            Name = name;
            Parameters = parameters;
            Repository = new RfcRepository(this);
        }

        public string Name { get; }
        public RfcConfigParameters Parameters { get; }
        public RfcRepository Repository { get; }

        /// <summary>
        /// Ping always throws RfcCommunicationException here, whereas NCo opens a connection to the
        /// configured SAP system.
        /// </summary>
        public void Ping()
        {
            throw NotReachable();
        }

        internal RfcCommunicationException NotReachable()
        {
            Parameters.TryGetValue(RfcConfigParameters.AppServerHost, out var host);
            return new RfcCommunicationException("SAP system '" + (host ?? Name) + "' is not reachable: no SAP connector runtime is present.");
        }
    }

    public class RfcRepository
    {
        private readonly RfcDestination _destination;

        internal RfcRepository(RfcDestination destination)
        {
            _destination = destination;
        }

        /// <summary>
        /// Returns a function with no metadata and never contacts the system, unlike NCo, which
        /// loads the function's metadata through the destination and fails if the system cannot be
        /// reached or does not know the name.
        /// </summary>
        public IRfcFunction CreateFunction(string name)
        {
            return new RfcFunction(name);
        }
    }

    public interface IRfcDataContainer
    {
        void SetValue(string name, object value);
        string GetString(string name);
        int GetInt(string name);
    }

    public interface IRfcStructure : IRfcDataContainer
    {
    }

    public interface IRfcTable : IRfcDataContainer, IEnumerable<IRfcStructure>, ICollection
    {
        int RowCount { get; }
        IRfcStructure this[int index] { get; }
        void Append();
    }

    public interface IRfcFunction : IRfcDataContainer
    {
        IRfcTable GetTable(string name);
        void Invoke(RfcDestination destination);
    }

    internal class RfcStructure : IRfcStructure
    {
        private readonly Dictionary<string, object> _values = new();

        public virtual void SetValue(string name, object value) => _values[name] = value;

        /// <summary>
        /// A field that was never set reads as an empty string here, and GetInt then gives 0,
        /// whereas NCo throws for a name the container's metadata does not define.
        /// </summary>
        public string GetString(string name) => _values.TryGetValue(name, out var v) ? Convert.ToString(v) ?? "" : "";

        public int GetInt(string name) => int.TryParse(GetString(name), out var i) ? i : 0;
    }

    internal class RfcTable : IRfcTable
    {
        private readonly List<IRfcStructure> _rows = new();
        private int _current = -1;

        public int RowCount => _rows.Count;
        public int Count => _rows.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => _rows;
        public IRfcStructure this[int index] => _rows[index];

        public void Append()
        {
            _rows.Add(new RfcStructure());
            _current = _rows.Count - 1;
        }

        public void SetValue(string name, object value) => _rows[_current].SetValue(name, value);
        public string GetString(string name) => _rows[_current].GetString(name);
        public int GetInt(string name) => _rows[_current].GetInt(name);
        public void CopyTo(Array array, int index) => ((ICollection)_rows).CopyTo(array, index);
        public IEnumerator<IRfcStructure> GetEnumerator() => _rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal class RfcFunction : RfcStructure, IRfcFunction
    {
        private readonly Dictionary<string, IRfcTable> _tables = new();

        public RfcFunction(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override void SetValue(string name, object value)
        {
            if (value is IRfcTable table) _tables[name] = table;
            else base.SetValue(name, value);
        }

        public IRfcTable GetTable(string name)
        {
            if (!_tables.TryGetValue(name, out var table)) _tables[name] = table = new RfcTable();
            return table;
        }

        /// <summary>
        /// Always throws the destination's RfcCommunicationException, so no export or table is ever
        /// filled in, whereas NCo performs the remote call.
        /// </summary>
        public void Invoke(RfcDestination destination)
        {
            throw destination.NotReachable();
        }
    }
}
