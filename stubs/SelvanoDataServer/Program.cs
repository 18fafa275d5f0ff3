// Stand-in data server's start: serves an empty object store with one user at the given address until the process is ended.
using System;
using System.Threading;

namespace Selvano.DataServer
{
    public static class DataServerProgram
    {
        /// <summary>
        /// Arguments: [address] [log-on name] [password]; defaults http://127.0.0.1:8731/SelvanoService, demo, demo.
        /// </summary>
        public static void Main(string[] args)
        {
            var address = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:8731/SelvanoService");
            var store = new ObjectStore();
            store.Users[args.Length > 1 ? args[1] : "demo"] = args.Length > 2 ? args[2] : "demo";
            new DataServer(store).Open(address);
            Console.WriteLine("Serving " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
