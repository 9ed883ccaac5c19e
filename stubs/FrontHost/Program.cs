// Stand-in for the point-of-sale host program: it does the host's part of the plug-in's start and no
// more. It sets up the in-memory host of stubs/Brarovo.Front.Api, creates the plug-in as the host does,
// prints what the plug-in registered and how its start ended, and disposes it.
using System;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api;
using Brarovo.Front.Api.StandIn;

namespace FrontHost
{
    internal static class Program
    {
        // Usage: FrontHost.exe [data-directory] [--port N]
        private static int Main(string[] args)
        {
            var portIndex = Array.IndexOf(args, "--port");
            var port = portIndex >= 0 && portIndex + 1 < args.Length ? int.Parse(args[portIndex + 1]) : (int?)null;
            var dataDir = args.Where((x, i) => portIndex < 0 || i != portIndex && i != portIndex + 1).FirstOrDefault()
                ?? Path.Combine(Path.GetTempPath(), "FrontHost-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);

            var host = new InMemoryHost(dataDir);
            var pos = new PointOfSale { Name = "Касса 1" };
            host.PointsOfSale.Add(pos);
            host.Users.Add(host.DefaultUser = new User { Name = "Кассир", Pin = "1111" });
            foreach (var key in new[] { "Swip", "SwipDiscount", "SwipSBP" })
                host.PaymentTypes.Add(new PaymentType { Name = key, PaymentSystemKey = key });
            InMemoryHost.Current = host;
            if (port.HasValue)
            {
                // The plug-in's settings point at the wallet service replacement on this machine.
                var settings = (System.Configuration.SettingsBase)Type.GetType("Brarovo.Front.Api.SyleLor.Properties.Settings, SyleLor", true)
                    .GetProperty("Default", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(null);
                settings["Host"] = "localhost";
                settings["Port"] = port.Value;
            }
            Console.WriteLine("Data directory: " + dataDir);

            IFrontPlugin plugin = null;
            var code = 0;
            try
            {
                plugin = new Brarovo.Front.Api.SyleLor.SyleLor();
                Console.WriteLine("Start: the constructor returned.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Start: the constructor failed: " + ex);
                code = 1;
            }
            Report(host);
            try { plugin?.Dispose(); Console.WriteLine("Dispose: done."); }
            catch (Exception ex) { Console.WriteLine("Dispose: failed: " + ex); code = 1; }
            return code;
        }

        private static void Report(InMemoryHost host)
        {
            Console.WriteLine("Refused by the host (no licence): " + (host.Refused.Count == 0 ? "none" : string.Join(", ", host.Refused)));
            var subscribed = host.Notifications.GetType().GetProperties()
                .Where(p => p.GetValue(host.Notifications) is var value && value != null
                    && (value.GetType().GetProperty("HasObservers")?.GetValue(value) as bool? == true))
                .Select(p => p.Name).ToList();
            Console.WriteLine("Subscribed notifications: " + (subscribed.Count == 0 ? "none" : string.Join(", ", subscribed)));
            Console.WriteLine("Shutdown asked: " + (host.ShutdownReason ?? "no"));
            foreach (var line in host.Log.Lines) Console.WriteLine("Log: " + line);
        }
    }
}
