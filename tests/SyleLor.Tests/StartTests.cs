using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyleLor.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The start as the README gives it: the host stand-in program creates the plug-in. Mono has
        /// no WPF, so the constructor stops where it first needs it, and the program says so.
        /// </summary>
        [Fact]
        public void StartRunsTheConstructorThroughTheHostStandIn()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "SyleLor.sln"))) root = Path.GetDirectoryName(root);
            var dataDir = Path.Combine(Path.GetTempPath(), "sylelor-start-" + Guid.NewGuid().ToString("N"));
            var exe = Path.Combine(root, "stubs", "FrontHost", "bin", "Debug", "net48", "FrontHost.exe");
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{dataDir}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("Data directory: " + dataDir, output);
                Assert.Contains("Start: the constructor failed", output);
                Assert.Contains("PresentationFramework", output);
                Assert.Contains("Dispose: done.", output);
                Assert.Equal(1, process.ExitCode);
            }
        }
    }
}
