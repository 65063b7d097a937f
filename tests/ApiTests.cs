/*
 * Checks how CustomRfidApi reports failures against the shared test service: a token without
 * credit, an error text from the service, an http address, and a server that drops every
 * connection. Each failure is expected as an exception whose message is shown to the user as is.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    /// <summary>
    /// The collection shares one ServiceFixture, so the service process starts once for these tests
    /// and the window tests.
    /// </summary>
    [Collection("service")]
    public class ApiTests
    {
        readonly ServiceFixture _service;

        public ApiTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// Waits through GetAwaiter so the InvalidOperationException comes out itself rather than
        /// wrapped in an AggregateException, and returns its message.
        /// </summary>
        static string ErrorOf(Func<Task> call) { return Assert.Throws<InvalidOperationException>(() => call().GetAwaiter().GetResult()).Message; }

        [Fact]
        public void NoCreditLeftAsksForTopUp()
        {
            using (var api = new CustomRfidApi(_service.Url, "empty-token"))
                Assert.Equal("Crédit insuffisant. Rechargez votre compte sur vendor.example/custom-rfid.", ErrorOf(() => api.IssueAsync(1, Guid.NewGuid().ToString())));
        }

        [Fact]
        public void ServiceErrorTextIsPassedOn()
        {
            using (var api = new CustomRfidApi(_service.Url, "unknown-token"))
                Assert.Equal("Token manquant ou inconnu.", ErrorOf(() => api.ProfileAsync()));
        }

        [Fact]
        public void PlainHttpAddressIsRefused()
        {
            var address = _service.Url.Replace("https:", "http:");
            // The constructor and the static release check must both refuse the http address with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new CustomRfidApi(address, "demo-token"));
            Assert.Throws<ArgumentException>(() => CustomRfidApi.LatestReleaseAsync(address).GetAwaiter().GetResult());
        }

        [Fact]
        public void ServiceDownIsRetriedOnceThenReportedUnavailable()
        {
            // A port that accepts connections and closes them at once, as a failing server would.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var attempts = 0;
            // Stopping the listener makes AcceptTcpClient throw, which ends this loop.
            Task.Run(() => { while (true) using (var client = listener.AcceptTcpClient()) Interlocked.Increment(ref attempts); });
            try
            {
                using (var api = new CustomRfidApi("https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/custom-rfid", "demo-token"))
                    Assert.StartsWith("Le serveur Custom RFID est momentanément indisponible.", ErrorOf(() => api.ProfileAsync()));
                // Two connections: the first attempt and one retry, after which the error is
                // reported.
                Assert.Equal(2, attempts);
            }
            finally { listener.Stop(); }
        }
    }
}
