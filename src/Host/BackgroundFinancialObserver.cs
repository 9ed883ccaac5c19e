/*
 * Decides whether a SwipData still has an unfinished financial operation in an on-disk operation
 * journal, and caches that answer so the journal is not reread while nothing relevant changed.
 * HasPending builds an identity string and journal key, reads the journal, and stores a Pending
 * snapshot in a weak table keyed on the data object. IsKnownPending later trusts that snapshot
 * only while the identity, the global epoch and the per-key version counter all still match. One
 * FileSystemWatcher per directory bumps a key's counter when its journal file changes, and bumps
 * the epoch on watcher errors. Prune removes version entries whose data was collected, in bounded
 * batches.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;

namespace Brarovo.Front.Api.SyleLor.Host
{
    internal static class BackgroundFinancialObserver
    {
        /// <summary>
        /// Weak keys let a snapshot disappear together with its SwipData, so the table never keeps
        /// data objects alive.
        /// </summary>
        private static readonly ConditionalWeakTable<SwipData, Pending> pending = new ConditionalWeakTable<SwipData, Pending>();
        private static readonly ConcurrentDictionary<string, Version> versions = new ConcurrentDictionary<string, Version>();
        private static readonly ConcurrentDictionary<string, FileSystemWatcher> watchers = new ConcurrentDictionary<string, FileSystemWatcher>();
        private static readonly object memory = new object();
        /// <summary>
        /// Each snapshot stores the epoch current when it was remembered, so one increment here
        /// invalidates every snapshot at once.
        /// </summary>
        private static long epoch;
        /// <summary>
        /// Last key Prune visited; the next call resumes after it.
        /// </summary>
        private static string pruneCursor = "";
        private sealed class Pending { public string Identity; public string JournalKey; public long Version; public long Epoch; }
        private sealed class Version { public WeakReference<SwipData> Data; public long Counter; }
        /// <summary>
        /// Any change to the order or manual response id, the flags, host and port, or the close
        /// and loyalty fields yields a different string, which makes an older snapshot stop
        /// matching.
        /// </summary>
        private static string Identity(SwipData data)
        {
            return ((data.order != null ? data.order.Id : null) ?? (data.manual_response != null ? data.manual_response.id : null) ?? "") + "\n" +
                data.pos + "\n" + data.manual + ":" + data.posOrder + "\n" +
                Settings.Default.Host + ":" + Settings.Default.Port + "\n" + data.financial_operation_pending + ":" + data.close_outcome_unknown + ":" + data.close_request_id + ":" + data.close_confirmed_amount + ":" + data.loyalty_request_id + ":" + data.loyalty_context_hash;
        }
        internal static bool IsKnownPending(SwipData data)
        {
            Pending known;
            if (data == null || !pending.TryGetValue(data, out known)) return false;
            if (known.Identity != Identity(data) || known.Epoch != Interlocked.Read(ref epoch)) return false;
            Version version;
            // A null journal key marks a snapshot taken without a journal, which stays valid on
            // identity and epoch alone.
            return known.JournalKey == null || (versions.TryGetValue(known.JournalKey, out version) && known.Version == Interlocked.Read(ref version.Counter));
        }
        private static void Watch(string directory)
        {
            Directory.CreateDirectory(directory);
            watchers.GetOrAdd(directory, path =>
            {
                var watcher = new FileSystemWatcher(path) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                Action<string> changed = name =>
                {
                    // Accepts only names with ".json" at index 64, such as a 64-character stem
                    // plus ".json" for 69 characters; the counter is found only when that stem
                    // equals the OrderKey used in HasPending.
                    if (name == null || name.Length < 69 || name.IndexOf(".json", StringComparison.Ordinal) != 64) return;
                    var key = path + ":" + name.Substring(0, 64);
                    Version version;
                    if (versions.TryGetValue(key, out version))
                    {
                        SwipData data;
                        // A live target means a snapshot may depend on this counter; a collected
                        // one means the entry is dead and is dropped.
                        if (version.Data.TryGetTarget(out data)) Interlocked.Increment(ref version.Counter);
                        else versions.TryRemove(key, out version);
                    }
                };
                watcher.Created += (s, e) => changed(e.Name);
                watcher.Changed += (s, e) => changed(e.Name);
                watcher.Renamed += (s, e) => changed(e.Name);
                watcher.Deleted += (s, e) => changed(e.Name);
                // Events may have been lost, so every snapshot is invalidated rather than trusting
                // any counter.
                watcher.Error += (s, e) => Interlocked.Increment(ref epoch);
                watcher.EnableRaisingEvents = true;
                return watcher;
            });
        }
        internal static bool HasPending(SwipData data, SmartWallet.SwipClient client)
        {
            // Missing inputs are reported as pending rather than resolved.
            if (data == null || client == null) return true;
            Pending previous;
            // Reuses a still-valid snapshot taken when no order id existed.
            if (pending.TryGetValue(data, out previous) && previous.JournalKey == null && IsKnownPending(data)) return true;
            string key = null; string identity = Identity(data); long version = 0;
            try
            {
                var orderId = data.order != null ? data.order.Id : null;
                if (orderId == null) { var response = data.manual_response; orderId = response != null ? response.id : null; }
                // Without an order id there is no journal to read, so the data is remembered as
                // pending with no key.
                if (string.IsNullOrWhiteSpace(orderId)) { Remember(data, identity, null, 0); return true; }
                var directory = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "operations-v1");
                Watch(directory);
                var scope = new Reliability.FinalOperationProtocol(Settings.Default.Host, Settings.Default.Port, client.auth_token, client.merchant_id, client.merchant_store, client.merchant_cash, null, null).Scope;
                var operation = new Reliability.OperationIntent(data.manual || data.posOrder ? Reliability.ApiFamily.Wallets : Reliability.ApiFamily.SwipWallet, Reliability.OperationKind.Cancel, scope, orderId, "background-observer", 0m, null);
                key = directory + ":" + operation.OrderKey;
                // Reuses a still-valid snapshot for the same journal key, skipping the disk read.
                if (pending.TryGetValue(data, out previous) && previous.JournalKey == key && IsKnownPending(data)) return true;
                var currentVersion = versions.GetOrAdd(key, _ => new Version { Data = new WeakReference<SwipData>(data) });
                currentVersion.Data = new WeakReference<SwipData>(data);
                // The counter is read before the journal is opened, so a file change during the
                // read moves it past the stored version and the snapshot fails later.
                version = Interlocked.Read(ref currentVersion.Counter);
                // An entry in Dispatching or ReconcileRequired means pending; otherwise the cache
                // and version entry are cleared and false is returned.
                using (var session = new Reliability.OperationJournal(directory, null).Open(operation.OrderKey))
                    if (!session.Read().Any(x => x.State == Reliability.OperationState.Dispatching || x.State == Reliability.OperationState.ReconcileRequired))
                    { pending.Remove(data); versions.TryRemove(key, out currentVersion); return false; }
            }
            catch { if (key == null) { pending.Remove(data); return true; } }
            // A failure after the key is set also lands here and reports pending rather than resolved.
            Remember(data, identity, key, version);
            return true;
        }
        private static void Remember(SwipData data, string identity, string key, long version)
        {
            // Removing and then adding are two separate calls on the table, and Add throws if the
            // key already exists, so the lock keeps concurrent callers from interleaving.
            lock (memory) { pending.Remove(data); pending.Add(data, new Pending { Identity = identity, JournalKey = key, Version = version, Epoch = Interlocked.Read(ref epoch) }); }
        }
        internal static void Prune()
        {
            var keys = versions.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            // With keys a, b, c and cursor b, the visit order is c, a, b, and at most 256 keys are
            // checked per call.
            foreach (var key in keys.Where(x => string.CompareOrdinal(x, pruneCursor) > 0).Concat(keys.Where(x => string.CompareOrdinal(x, pruneCursor) <= 0)).Take(256))
            {
                pruneCursor = key;
                Version version;
                SwipData data;
                if (versions.TryGetValue(key, out version) && !version.Data.TryGetTarget(out data)) versions.TryRemove(key, out version);
            }
        }
    }
}
