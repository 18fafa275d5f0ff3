using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Ninject.Core.Logging;
using Selvano.DataServer;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;
using Xunit;

namespace Selvano.Reporting.Word.Tests
{
    /// <summary>
    /// The add-in's data provider opening a session with the stand-in data server over SOAP.
    /// </summary>
    public class ClientDataProviderTests : IDisposable
    {
        private readonly ServiceHost host;
        private readonly Uri address;
        private readonly SelvanoWebServiceDataProvider provider;

        public ClientDataProviderTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            address = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/SelvanoService");
            listener.Stop();

            var store = new ObjectStore();
            store.Users["reporter"] = "secret";
            host = new DataServer.DataServer(store).Open(address);
            provider = new SelvanoWebServiceDataProvider(new WebServiceResultCache(CacheFactory.GetCacheManager()), new NullLogger(typeof(SelvanoWebServiceDataProvider)));
        }

        public void Dispose()
        {
            provider.Dispose();
            host.Close();
        }

        [Fact]
        public void SessionStopsAtTheLicenceCheck()
        {
            var error = Assert.Throws<SelvanoWebServiceException>(() => provider.OpenSession(address, "reporter", "secret"));

            Assert.Equal("Product is not licensed.", error.Message);
        }

        [Fact]
        public void WrongPasswordIsAUserInputError()
        {
            var error = Assert.Throws<SelvanoWebServiceException>(() => provider.OpenSession(address, "reporter", "wrong"));

            Assert.Equal(WebServiceExceptionType.UserInputError, error.ExceptionType);
        }
    }
}
