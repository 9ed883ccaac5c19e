/*
 * Checks the saved files under a root folder at start-up, keeps named local event queues for
 * orders, and writes a health report that sums them up. The constructor opens a runtime session,
 * hashes the running assembly, counts saved files that fail to read and writes a first report. If
 * any of that throws, the session is disposed before the exception is rethrown. Each name must be
 * registered through Queue before Observe or Finish uses it. Stop reports once more and, only when
 * drained, marks the session clean and disposes the queues and the session.
 */
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.SyleLor.Reliability;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Host;

internal sealed class LocalRecoveryCoordinator : IDisposable
{
    private readonly string root;
    private readonly RuntimeSession session;
    private readonly string assemblyHash;
    /// <summary>
    /// damaged counts saved files that failed to read at start-up; rejected counts events that
    /// Observe could not queue.
    /// </summary>
    private int damaged, rejected;
    private readonly Dictionary<string, LocalEventQueue> queues = new();
    private readonly object reportGate = new();
    internal LocalRecoveryCoordinator(string root)
    {
        this.root = root;
        session = new RuntimeSession(Path.Combine(root, "runtime-v1"));
        try
        {
            // The hash is the lowercase hex of the assembly file's SHA-256, 64 characters once the
            // dashes are removed.
            using var stream = File.OpenRead(Assembly.GetExecutingAssembly().Location);
            using var sha = SHA256.Create();
            this.assemblyHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            // Any failure to read a saved file only raises the damaged count, so one bad file
            // never stops start-up.
            // data.json is the order store's root (SchemaVersion 2) once the store has written it,
            // and a legacy file before its first start.
            var store = Path.Combine(root, "data.json");
            // The store-root read is tried first and the plain read only if it throws, so damaged
            // rises once, and only when both reads fail.
            try { try { AtomicJsonFile.ReadStoreRoot<JToken>(store, out _, true); } catch { AtomicJsonFile.Read<JToken>(store, true); } } catch { damaged++; }
            foreach (var dir in new[] { "operations-v1", "loyalty-receipts-v1", "prebill-groups", "create-attempts-v1", "checkin-prepayment-v1" })
            {
                var full = Path.Combine(root, dir);
                // Names ending in .pending or .bak are cut back to the base name, so
                // a.json.pending loses 8 characters and becomes a.json. Distinct then keeps one
                // copy, so a file with leftovers is read and counted once.
                if (Directory.Exists(full)) foreach (var file in Directory.EnumerateFiles(full).Where(x => x.EndsWith(".json") || x.EndsWith(".json.pending") || x.EndsWith(".json.bak")).Select(x => x.EndsWith(".pending") ? x.Substring(0, x.Length - 8) : x.EndsWith(".bak") ? x.Substring(0, x.Length - 4) : x).Distinct())
                {
                    try { AtomicJsonFile.Read<JToken>(file, dir=="prebill-groups"); } catch { damaged++; }
                }
            }
            Report();
        }
        catch { session.Dispose(); throw; }
    }
    internal LocalEventQueue Queue(string name)
    {
        var q = new LocalEventQueue(Path.Combine(root, "local-events-v1", name + ".json"), 2048);
        // Dictionary.Add throws on a name that is already registered, so each name can be queued
        // only once.
        queues.Add(name, q); return q;
    }
    internal void Observe(string name, Guid orderId)
    {
        // An unregistered name throws KeyNotFoundException here, which is counted as rejected like
        // any other failure, and a report is then written.
        try { queues[name].Add(orderId); }
        catch (Exception ex) { Interlocked.Increment(ref rejected); Log(ex); Report(); }
    }
    internal void Finish(string name, Guid orderId, bool success)
    {
        try { queues[name].Complete(orderId, success); } catch (Exception ex) { Log(ex); }
    }
    internal void RecoverNotifications()
    {
        // Only queues whose Available is true are read, and each entry in RecoveryRequired is
        // completed as unsuccessful.
        foreach (var q in queues.Values) if (q.Available) foreach (var e in q.Snapshot().Where(x => x.State == LocalEventState.RecoveryRequired)) q.Complete(e.OrderId, false);
        Report();
    }
    internal void Report()
    {
        // The lock keeps concurrent callers, such as several failing Observe calls, from building
        // and writing the report at the same time.
        lock (reportGate)
            try
            {
                // quarantined counts both Blocked and RecoveryRequired entries. The age comes from
                // the earliest CreatedUtc across entries of any state, is clamped at zero, and is
                // 0 for an empty or unavailable queue.
                var queueStats = queues.Select(x => new { queue = x.Key, available = x.Value.Available, states = x.Value.Available ? x.Value.Snapshot() : Array.Empty<LocalEvent>() })
                    .Select(x => new { x.queue, x.available, pending = x.states.Count(y => y.State == LocalEventState.Queued), processing = x.states.Count(y => y.State == LocalEventState.Processing), quarantined = x.states.Count(y => y.State is LocalEventState.Blocked or LocalEventState.RecoveryRequired), oldestPendingAgeSeconds = x.states.Length == 0 ? 0 : Math.Max(0, (DateTime.UtcNow - x.states.Min(y => y.CreatedUtc)).TotalSeconds) }).ToArray();
                var reportPath = Path.Combine(root, "health-report.json");
                // A leftover report .pending file is passed to Quarantine and deleted before the
                // new report is written.
                if (File.Exists(reportPath + ".pending")) { AtomicJsonFile.Quarantine(reportPath); File.Delete(reportPath + ".pending"); }
                AtomicJsonFile.Write(reportPath, new
                {
                    schemaVersion = 1, pluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    assemblyHash, generatedUtc = DateTime.UtcNow, bootUtc = session.StartedUtc, previousUnclean = session.PreviousUnclean,
                    invalidSentinel = session.InvalidMarker, damagedCount = damaged, rejectedEvents = rejected, pendingFiscalTasks = PluginRuntime.PendingCount,
                    openCircuitBreakers = Reliability.SwipHttpTransport.Breaker.OpenCount, queues = queueStats
                });
            }
            catch (Exception ex) { try { SafeLog.Error(ex); } catch { } }
    }
    internal void StartReadOnlyRecovery(Action start)
    {
        CheckinPrepaymentDetach.RecoverSavedExits(PluginContext.Operations);
        start();
        Report();
    }
    private static void Log(Exception ex) { try { SafeLog.Error(ex); } catch { } }
    internal void Stop(bool drained) {
        Report();
        // When the queues are not drained, the session is not marked clean and nothing is
        // disposed.
        if (!drained) return;
        try { session.MarkClean(); }
        finally { Dispose(); }
    }
    public void Dispose()
    {
        foreach (var q in queues.Values) q.Dispose();
        session.Dispose();
    }
}
