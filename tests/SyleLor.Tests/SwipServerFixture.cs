/*
 * Starts the SwipServer replacement as a child dotnet process once per "SwipServer" collection and
 * exposes its port, its fixed credentials and helpers for its endpoints. The constructor walks up
 * to the solution root, launches the built DLL and reads the chosen port from the first line of
 * its output. Call and Order then send HTTPS requests to that port, and Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>
    /// Starts the wallet service replacement (stubs/SwipServer) on a free port for the tests of a
    /// collection; it stops with this process.
    /// </summary>
    public sealed class SwipServerFixture : IDisposable
    {
        public const string Token = "test-token", Merchant = "test-merchant", Store = "test-store", Cash = "test-cash";
        private readonly Process process;
        public int Port { get; }

        public SwipServerFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SyleLor.sln"))) root = Path.GetDirectoryName(root);
            // The Debug build of the stub must already exist at this path.
            var dll = Path.Combine(root, "stubs", "SwipServer", "bin", "Debug", "net10.0", "SwipServer.dll");
            // Port 0 lets the server pick a free port; --parent passes this process's id to the
            // server.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" 0 --parent {Process.GetCurrentProcess().Id}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root
            });
            // Blocks until the first output line; null means the output closed before the server
            // reported its address.
            var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("SwipServer did not start.");
            // The port is the text after the last colon, e.g. a line ending in "localhost:51234"
            // gives 51234.
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        /// <summary>Calls an endpoint of the replacement; used for its /test/ endpoints.</summary>
        public JToken Call(string method, string path, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"https://localhost:{Port}{path}");
            request.Method = method;
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(JToken.FromObject(body).ToString());
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            else if (method != "GET") request.ContentLength = 0;
            // GetResponse throws on error statuses, so a failing endpoint fails the calling test.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                // An empty response body returns null instead of being parsed.
                return text.Length == 0 ? null : JToken.Parse(text);
            }
        }

        /// <summary>
        /// Finds an order by id in /test/state; yields null when the id is absent or orders is not
        /// an array.
        /// </summary>
        public JToken Order(string id) => Call("GET", "/test/state")["orders"] is JArray orders
            ? orders.FirstOrDefault(x => (string)x["id"] == id) : null;

        public void Dispose()
        {
            // Errors while killing the process are ignored, so disposal never throws.
            try { if (!process.HasExited) process.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Ties the collection name to the fixture, so all tests in that collection share one server.
    /// </summary>
    [CollectionDefinition("SwipServer")]
    public sealed class SwipServerCollection : ICollectionFixture<SwipServerFixture> { }
}
