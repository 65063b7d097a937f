using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peldevik.RfidProgrammer.Tests
{
    /// <summary>
    /// Starts the service stand-in (stubs/custom_rfid_service.py) on a free port, and points the
    /// program's settings folder at a temporary one so the tests never touch the user's settings.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        const string Profile = "GET /custom-rfid/api/app/profile";
        readonly Process _service;
        readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        readonly string _settings = Path.Combine(Path.GetTempPath(), "custom-rfid-tests-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _settings);
            var port = FreePort();
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "custom_rfid_service.py"))) stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            _service = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "stubs", "custom_rfid_service.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            _service.ErrorDataReceived += (s, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
            _service.BeginErrorReadLine();
            // The service prints its address once its certificate is trusted and its port is bound.
            string line;
            do line = _service.StandardOutput.ReadLine() ?? throw new InvalidOperationException("Le service de test ne démarre pas.");
            while (!line.Contains("https://localhost:"));
            Url = "https://localhost:" + port + "/custom-rfid";
        }

        public string Url { get; }

        public int Credits(string token)
        {
            using (var api = new CustomRfidApi(Url, token)) return api.ProfileAsync().Result.credits;
        }

        /// <summary>
        /// How many times the service has answered 200 to this request, such as "POST /custom-rfid/api/app/verify".
        /// The log comes in order, so once a new profile request shows in it, every earlier line is there too.
        /// </summary>
        public int Served(string request)
        {
            Func<string, int> count = r => _log.Count(line => line.Contains("\"" + r + " HTTP/1.1\" 200"));
            var profiles = count(Profile);
            Credits("demo-token");
            SpinWait.SpinUntil(() => count(Profile) > profiles, 5000);
            return count(request);
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _service.Kill();
            Directory.Delete(_settings, true);
        }
    }

    /// <summary>
    /// Passes each connection on to the service. While Lose is set, a connection closes at the service's
    /// first answer, after the request has reached it, as when an answer is lost on the way.
    /// </summary>
    sealed class Relay : IDisposable
    {
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public volatile bool Lose;

        public Relay(string serviceUrl)
        {
            var service = new Uri(serviceUrl);
            _listener.Start();
            Url = "https://localhost:" + ((IPEndPoint)_listener.LocalEndpoint).Port + service.AbsolutePath;
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient(), server = new TcpClient("127.0.0.1", service.Port);
                    Task.Run(() => Copy(client.GetStream(), server.GetStream(), false));
                    Task.Run(() => Copy(server.GetStream(), client.GetStream(), true));
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Copies TLS records whole; a record of type 23 (application data) from the service is its answer.
        /// </summary>
        void Copy(Stream from, Stream to, bool answers)
        {
            var header = new byte[5];
            try
            {
                while (Read(from, header))
                {
                    var record = new byte[header[3] << 8 | header[4]];
                    if (!Read(from, record) || answers && Lose && header[0] == 23) break;
                    to.Write(header, 0, header.Length); to.Write(record, 0, record.Length);
                }
            }
            catch (Exception) { }
            from.Close(); to.Close();
        }

        static bool Read(Stream from, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n) if ((n = from.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        public void Dispose() { _listener.Stop(); }
    }

    [CollectionDefinition("service")]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
