/*
 * Tracks order-waiting work in a persistent AutomaticWorkStore under the plugin data directory and
 * decides when a background order read, a local guard retry or a post-threshold cleanup may run.
 * Main keys are derived from order data, and in-memory dictionaries keyed by root plus key cache
 * owner keys, due times and pending guard and cleanup jobs. RestoreProblems rebuilds these
 * dictionaries from the store once per root. A caller gets a ReadPermit from TryQr or TryProblem,
 * reserves it with Admit, calls ReadOrder and disposes the permit to end the attempt.
 * GuardNotReady, TryGuard and the cleanup methods run similar reserve-then-dispose cycles, and
 * most failures are logged through Report and end with the key parked or marked parked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor.Host
{
    internal static class BackgroundWaiting
    {
        /// <summary>
        /// Prefix of main QR keys. RestoreProblems, ForgetGuardMain and TryGuard strip it and
        /// expect the next 32 characters to be the order id in "N" format.
        /// </summary>
        private const string Prefix = "legacy-wait:";
        /// <summary>
        /// Lifetime passed to Register for main QR and fastfood keys.
        /// </summary>
        private static readonly TimeSpan Horizon = TimeSpan.FromHours(36);
        /// <summary>
        /// Age after the business origin at which TryQr and TryProblem promote a key to the problem
        /// phase. Admit also uses it to cap the next pre-problem check.
        /// </summary>
        private static readonly TimeSpan ProblemThreshold = TimeSpan.FromHours(10);
        /// <summary>
        /// Roots already loaded by RestoreProblems. The byte value is unused.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> restored = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Holds the last key marked parked for each data object. The entry lives only as long as
        /// the SwipData instance, and a different key on the same object does not count as parked.
        /// </summary>
        private static readonly ConditionalWeakTable<SwipData, Parked> parked = new ConditionalWeakTable<SwipData, Parked>();
        /// <summary>
        /// Maps an order id to the main key tracked for it in SyleLor._orders. RemoveProblemMemory
        /// drops an entry only when its key matches.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, string> owners = new ConcurrentDictionary<Guid, string>();
        /// <summary>
        /// Maps CacheKey(main key) to the earliest UTC time TryProblem looks at the order again.
        /// ProblemWorkDue treats a missing entry as due.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> nextProblem = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Cleanup proofs keyed by CacheKey(control key). Entries stay until they are completed,
        /// expire or fail validation.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CleanupProof> cleanups = new ConcurrentDictionary<string, CleanupProof>();
        /// <summary>
        /// Records, per data object, the fingerprint under which its key went into waiting. The
        /// same key and fingerprint means nothing relevant has changed.
        /// </summary>
        private static readonly ConditionalWeakTable<SwipData, AwaitMarker> awaiting = new ConditionalWeakTable<SwipData, AwaitMarker>();
        /// <summary>
        /// Pending local guard jobs keyed by CacheKey(guard key).
        /// </summary>
        private static readonly ConcurrentDictionary<string, GuardJob> guards = new ConcurrentDictionary<string, GuardJob>();
        /// <summary>
        /// Order ids changed since the last ProblemWorkDue pass, used as a set.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, byte> dataEvents = new ConcurrentDictionary<Guid, byte>();
        private static string Root { get { return PluginContext.Integration.GetDataStorageDirectoryPath(); } }
        /// <summary>
        /// Each access constructs a new AutomaticWorkStore for the current Root, so methods that
        /// touch Store several times create several instances.
        /// </summary>
        private static AutomaticWorkStore Store { get { return new AutomaticWorkStore(Root); } }
        /// <summary>
        /// Joins root and key with a newline so equal keys under different data directories stay
        /// distinct; root "/d" and key "k" give "/d\nk".
        /// </summary>
        private static string CacheKey(string key) { return Root + "\n" + key; }
        private sealed class Parked { internal string Key; }
        /// <summary>
        /// MainAwait is true when the store record itself was put into Await. It is false when only
        /// the local marker holds the key back.
        /// </summary>
        private sealed class AwaitMarker { internal string Key; internal string Fingerprint; internal DateTime Deadline; internal bool MainAwait; }
        /// <summary>
        /// Due and Deadline are copied from the guard's store record, and GuardPermit.Dispose
        /// refreshes them.
        /// </summary>
        internal sealed class GuardJob { internal string Key; internal string MainKey; internal DateTime Due; internal DateTime Deadline; }

        /// <summary>
        /// Carries the key and data from TryQr or TryProblem to Admit, which sets lease and
        /// Reserved. ReadOrder then fills Merchant, StoreId and Cash for Accepts. Dispose ends the
        /// store attempt only if Reserved was set, and at most once.
        /// </summary>
        internal sealed class ReadPermit : IDisposable
        {
            internal readonly string Key;
            internal readonly SwipData Data;
            internal string Merchant;
            internal string StoreId;
            internal string Cash;
            internal string PreProblemKey;
            internal bool Reserved;
            internal IDisposable lease;
            private int ended;
            internal ReadPermit(string key, IDisposable lease, SwipData data) { Key = key; this.lease = lease; Data = data; }
            /// <summary>
            /// Releases the reservation lease right after the HTTP read. Interlocked.Exchange makes
            /// a later Dispose skip the already-released lease.
            /// </summary>
            internal void ReadFinished() { Interlocked.Exchange(ref lease, null)?.Dispose(); }
            public void Dispose()
            {
                // ended stops a second Dispose from calling EndAttempt again. The finally block
                // releases the lease even when EndAttempt throws.
                try { if (Reserved && Interlocked.Exchange(ref ended, 1) == 0) Store.EndAttempt(Key, () => DateTime.UtcNow); }
                catch { Report("ReadCompletionNotSaved"); }
                finally { ReadFinished(); }
            }
        }

        /// <summary>
        /// Returned by TryGuard while the guard key is reserved. The caller sets Ready when its
        /// local check succeeds, and Dispose records the outcome.
        /// </summary>
        internal sealed class GuardPermit : IDisposable
        {
            internal readonly GuardJob Job;
            internal readonly SwipData Data;
            internal bool Ready;
            private IDisposable lease;
            internal GuardPermit(GuardJob job, SwipData data, IDisposable lease) { Job = job; Data = data; this.lease = lease; }
            public void Dispose()
            {
                try
                {
                    var store = Store;
                    // On success the guard key is parked as LocalGuardReady, which GuardAvailable
                    // accepts. The main key is made due now, so TryProblem rechecks it at once.
                    if (Ready)
                    {
                        store.Park(Job.Key, "LocalGuardReady");
                        guards.TryRemove(CacheKey(Job.Key), out _);
                        nextProblem[CacheKey(Job.MainKey)] = DateTime.UtcNow;
                    }
                    else
                    {
                        // On failure the attempt is ended and the record is read back. If the
                        // store has stopped the guard, the main key is parked as exhausted;
                        // otherwise the job takes the store's next and deadline times.
                        store.EndAttempt(Job.Key, () => DateTime.UtcNow);
                        var current = store.Read(Job.Key);
                        if (current.Stopped)
                        {
                            store.Park(Job.MainKey, "LocalGuardExhausted");
                            MarkParked(Data, Job.MainKey);
                            RemoveProblemMemory(Data.orderId, Job.MainKey);
                            guards.TryRemove(CacheKey(Job.Key), out _);
                        }
                        else
                        {
                            Job.Due = current.NextUtc;
                            Job.Deadline = current.DeadlineUtc.Value;
                        }
                    }
                }
                catch
                {
                    // Any store failure marks the main key parked for this data object and drops
                    // the job. The finally block still releases the lease.
                    MarkParked(Data, Job.MainKey);
                    guards.TryRemove(CacheKey(Job.Key), out _);
                }
                finally { Interlocked.Exchange(ref lease, null)?.Dispose(); }
            }
        }

        private static bool IsParked(SwipData data, string key)
        {
            Parked value;
            // True only when the parked mark is for this exact key.
            return data != null && parked.TryGetValue(data, out value) && value.Key == key;
        }

        private static void MarkParked(SwipData data, string key)
        {
            // GetValue creates the marker on first use; later calls overwrite its key.
            if (data != null) parked.GetValue(data, _ => new Parked()).Key = key;
        }

        /// <summary>
        /// Returns null for null data, an empty order id or no identifier. The server order id is
        /// used, and anonymous orders without one fall back to MerchantOrderId. The result looks
        /// like "legacy-wait:" + 32 hex digits + ":" + hash(identifier + "\n" + pos), so a change
        /// of server id or pos gives a new key, which callers treat as a changed context.
        /// </summary>
        private static string Key(SwipData data)
        {
            if (data == null || data.orderId == Guid.Empty) return null;
            var identifier = data.order?.Id;
            if (string.IsNullOrWhiteSpace(identifier) && data.anonimous) identifier = data.order?.MerchantOrderId;
            if (string.IsNullOrWhiteSpace(identifier)) return null;
            return Prefix + data.orderId.ToString("N") + ":" + AtomicJsonFile.Hash(identifier + "\n" + data.pos);
        }

        private static string FastfoodKey(SwipData data)
        {
            var key = Key(data);
            // Keeps the same suffix under a different prefix, so fastfood and QR records for one
            // order never share a key.
            return key == null ? null : "fastfood-wait:" + key.Substring(Prefix.Length);
        }

        /// <summary>
        /// True only when none of the listed special-flow flags or fields is set. RegisterCreated
        /// uses it to choose which non-fastfood orders get a record.
        /// </summary>
        internal static bool IsOrdinaryQr(SwipData data)
        {
            return data != null && !data.fastfood && !data.anonimous && !data.manual && !data.posOrder &&
                   !data.braratro_waiter && data.manual_response == null && !data.is_order_edit_screen &&
                   !data.checkin_modifier_quantity && !data.single_checkin_positional &&
                   !data.waiter_positional_origin && !data.waiter_positional_created &&
                   !data.parentOrderId.HasValue && !data.prebill_root.HasValue &&
                   !data.checkin_prepayment_attempt_id.HasValue && !data.multi_merchant_pre_created &&
                   data.split_parent_snapshot == null && !data.split_expected_prepayment.HasValue &&
                   !data.split_transfer_attempted && !data.split_server_discount.HasValue &&
                   !data.split_calculation_ready;
        }

        private static void Report(string reason)
        {
            // Swallows logging failures so catch blocks can call Report without throwing again.
            try { SafeLog.Info("SWIP-AUTOMATIC area=legacy reason=" + reason + " requestSent=false"); } catch { }
        }

        /// <summary>
        /// Registers only non-replica WAITING orders that are fastfood or ordinary QR, with the
        /// current time as origin. The data is returned unchanged, and a store failure is only
        /// logged.
        /// </summary>
        internal static SwipData RegisterCreated(SwipData data)
        {
            if (data == null || data.remote_replica || data.status != OrderStatusEnum.WAITING || (!data.fastfood && !IsOrdinaryQr(data))) return data;
            var key = data.fastfood ? FastfoodKey(data) : Key(data);
            if (key == null) return data;
            try { Store.Register(key, DateTime.UtcNow, Horizon, 0, data.fastfood ? "Fastfood" : "Qr", !data.fastfood, data.fastfood ? 0 : 30); }
            catch { Report("OriginNotSaved"); }
            return data;
        }

        /// <summary>
        /// Copies the origin and status snapshot from SyleLor._orders into the main key's record.
        /// If the store returns its own business origin, memory is overwritten with it. TryAdd
        /// keeps a due time that is already cached.
        /// </summary>
        internal static void RememberProblem(Guid id)
        {
            try
            {
                (DateTime Origin, OrderStatus Status, bool Fiscalized) snapshot;
                if (!SyleLor._orders.TryGetValue(id, out snapshot)) return;
                var data = SyleLor.Storage.GetData(id);
                var key = Key(data);
                if (key == null) return;
                var store = Store;
                store.Register(key, snapshot.Origin, Horizon, 0, data.fastfood ? "Fastfood" : "Qr", true, 30);
                var persisted = store.RememberProblemContext(key, snapshot.Origin, snapshot.Status.ToString(), snapshot.Fiscalized);
                if (persisted.BusinessOriginUtc.HasValue) SyleLor._orders[id] = (persisted.BusinessOriginUtc.Value, snapshot.Status, snapshot.Fiscalized);
                owners[id] = key;
                nextProblem.TryAdd(CacheKey(key), persisted.NextUtc);
            }
            catch { Report("ProblemOriginNotSaved"); }
        }

        internal static void RestoreProblems()
        {
            try
            {
                var root = Root;
                // The root is marked before loading, so later calls return immediately, even if
                // this pass fails partway.
                if (!restored.TryAdd(root, 0)) return;
                var store = Store;
                foreach (var key in store.ActiveKeys(Prefix))
                {
                    var suffix = key.Substring(Prefix.Length);
                    // The suffix must hold 32 hex digits plus at least one more character, and the
                    // first 32 must parse as a Guid; other keys are skipped.
                    if (suffix.Length < 33 || !Guid.TryParseExact(suffix.Substring(0, 32), "N", out Guid id)) continue;
                    var record = store.Read(key);
                    if (record?.BusinessOriginUtc == null || record.Stopped || !Enum.TryParse<OrderStatus>(record.BusinessStatus, out OrderStatus status)) continue;
                    // A record is restored only if the live data still derives the same key, so
                    // records for changed ids or pos stay untouched.
                    if (Key(SyleLor.Storage.GetData(id)) != key) continue;
                    SyleLor._orders.TryAdd(id, (record.BusinessOriginUtc.Value, status, record.BusinessFiscalized));
                    owners[id] = key;
                    var preproblem = store.Read("preproblem:" + key);
                    // In the problem phase the main record's NextUtc is used. Otherwise the
                    // pre-problem guard's time is used, falling back to the main record's time.
                    nextProblem[CacheKey(key)] = record.Phase == "Problem" ? record.NextUtc : preproblem?.NextUtc ?? record.NextUtc;
                }
                foreach (var controlKey in store.ActiveKeys("problem-cleanup:"))
                {
                    try
                    {
                        // An unreadable proof, or one for a different control key, parks the
                        // control key so it is not scheduled again.
                        var proof = AtomicJsonFile.Read<CleanupProof>(CleanupPath(controlKey), false);
                        if (proof?.ControlKey == controlKey) cleanups[CacheKey(controlKey)] = proof;
                        else store.Park(controlKey, "CleanupProofUnavailable");
                    }
                    catch { store.Park(controlKey, "CleanupProofUnavailable"); }
                }
                foreach (var key in store.ActiveKeys("legacy-guard:"))
                {
                    var record = store.Read(key);
                    // The main key is the guard key without its "legacy-guard:" prefix.
                    guards[CacheKey(key)] = new GuardJob { Key = key, MainKey = key.Substring("legacy-guard:".Length), Due = record.NextUtc, Deadline = record.DeadlineUtc.Value };
                }
            }
            catch { Report("ProblemDiscoveryUnavailable"); }
        }

        /// <summary>
        /// Rechecks that the permit's data is still the stored object and still derives the same
        /// key, then reserves the main key. Any refusal pushes the next check 5 seconds ahead.
        /// </summary>
        internal static bool Admit(ReadPermit permit)
        {
            if (permit == null) return false;
            try
            {
                var store = Store;
                var now = DateTime.UtcNow;
                if (!ReferenceEquals(SyleLor.Storage.GetData(permit.Data.orderId), permit.Data) || Key(permit.Data) != permit.Key ||
                    !store.TryReserve(permit.Key, () => DateTime.UtcNow, out var owner)) { nextProblem[CacheKey(permit.Key)] = now.AddSeconds(5); return false; }
                permit.lease = owner;
                permit.Reserved = true;
                // The pre-problem key only has to be reservable: its lease is released at once,
                // and a refusal disposes the permit, which ends the main attempt. The next check
                // is an hour away, capped at origin plus the threshold. With origin 08:00 and now
                // 17:30, the candidate 18:30 is cut to 18:00.
                if (permit.PreProblemKey != null)
                {
                    if (!store.TryReserve(permit.PreProblemKey, () => DateTime.UtcNow, out var guard)) { permit.Dispose(); return false; }
                    guard.Dispose();
                    var current = store.Read(permit.Key);
                    var candidate = now.AddHours(1);
                    if (current.BusinessOriginUtc.HasValue && candidate > current.BusinessOriginUtc.Value.Add(ProblemThreshold)) candidate = current.BusinessOriginUtc.Value.Add(ProblemThreshold);
                    nextProblem[CacheKey(permit.Key)] = candidate;
                }
                else
                {
                    var current = store.Read(permit.Key);
                    // In the problem phase the stored NextUtc is used while Attempts is below 6;
                    // after that the next check is 5 seconds away.
                    if (current.Phase == "Problem") nextProblem[CacheKey(permit.Key)] = current.Attempts < 6 ? current.NextUtc : now.AddSeconds(5);
                }
                return true;
            }
            catch { permit.Dispose(); return false; }
        }

        /// <summary>
        /// Ignores empty ids and drops events once 2048 are pending. Such an order then gets no
        /// immediate recheck from ProblemWorkDue.
        /// </summary>
        internal static void DataChanged(Guid id) { if (id != Guid.Empty && dataEvents.Count < 2048) dataEvents[id] = 0; }

        /// <summary>
        /// Returns true when any guard or cleanup is due, or when any order in SyleLor._orders has
        /// no owner key, no due time, or a due time that has passed. Exceptions make it return
        /// false for this pass.
        /// </summary>
        internal static bool ProblemWorkDue()
        {
            RestoreProblems();
            try
            {
                var now = DateTime.UtcNow;
                // Each changed order whose live key has an unstopped record with an origin and a
                // parseable status is tracked again and made due now.
                foreach (var id in dataEvents.ToArray())
                {
                    dataEvents.TryRemove(id.Key, out _);
                    var key = Key(SyleLor.Storage.GetData(id.Key));
                    var record = key == null ? null : Store.Read(key);
                    if (record == null || record.BusinessOriginUtc == null || record.Stopped || !Enum.TryParse<OrderStatus>(record.BusinessStatus, out OrderStatus status)) continue;
                    owners[id.Key] = key;
                    SyleLor._orders.TryAdd(id.Key, (record.BusinessOriginUtc.Value, status, record.BusinessFiscalized));
                    nextProblem[CacheKey(key)] = now;
                }
                if (DueGuardKeys().Any()) return true;
                if (DueCleanupKeys().Any()) return true;
                foreach (var order in SyleLor._orders)
                    if (!owners.TryGetValue(order.Key, out var key) || !nextProblem.TryGetValue(CacheKey(key), out var due) || now >= due)
                        return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs ordered checks for an ordinary QR read: parked mark, unchanged await, store stop,
        /// data readiness, lifetime, guard state, due time and pending guard job. Once origin plus
        /// 10 hours has passed, it promotes the key and returns null, leaving further reads to
        /// TryProblem. A returned permit is not reserved yet, so Admit must follow.
        /// </summary>
        internal static ReadPermit TryQr(SwipData data, bool screenBlocked = false)
        {
            var key = Key(data);
            if (key == null) return null;
            try
            {
                if (IsParked(data, key)) { DropTerminalMemory(data, key); return null; }
                if (AwaitUnchanged(data, key, screenBlocked)) return null;
                var store = Store;
                var record = store.Register(key, null, Horizon, 0, "Qr", true, 30);
                if (record.Stopped) { DropTerminalMemory(data, key); return null; }
                if (!DataReady(store, record, data, screenBlocked)) return null;
                var now = DateTime.UtcNow;
                if (!store.WithinLifetime(key, () => DateTime.UtcNow)) { if (store.IsStopped(key)) DropTerminalMemory(data, key); return null; }
                if (!GuardAvailable(store, key, data, now)) return null;
                // A pending guard job blocks the main read until the guard finishes.
                if (now < record.NextUtc || guards.ContainsKey(CacheKey("legacy-guard:" + key))) return null;
                // With origin 08:00 and now 18:05, the threshold of 18:00 has passed, so the key
                // is promoted.
                if (record.BusinessOriginUtc.HasValue && now >= record.BusinessOriginUtc.Value.Add(ProblemThreshold))
                {
                    if (store.PromoteProblem(key, record.BusinessOriginUtc.Value, () => DateTime.UtcNow)?.Stopped == true) DropTerminalMemory(data, key);
                    return null;
                }
                return record.Phase == "Problem" ? null : new ReadPermit(key, null, data);
            }
            catch { DropTerminalMemory(data, key); Report("QrNotAdmitted"); return null; }
        }

        /// <summary>
        /// True when the fastfood key is not parked and the store reports it is within its
        /// lifetime. A failure marks it parked, so later calls on the same object return false at
        /// once.
        /// </summary>
        internal static bool AllowFastfood(SwipData data)
        {
            var key = FastfoodKey(data);
            if (key == null) return false;
            try
            {
                if (IsParked(data, key)) return false;
                var store = Store;
                store.Register(key, null, Horizon, 0, "Fastfood", false, 0);
                if (!store.WithinLifetime(key, () => DateTime.UtcNow)) { if (store.IsStopped(key)) MarkParked(data, key); return false; }
                return true;
            }
            catch { MarkParked(data, key); Report("FastfoodOriginUnavailable"); return false; }
        }

        /// <summary>
        /// Decides whether an order tracked in SyleLor._orders gets a read. It returns early while
        /// the cached due time is ahead. A missing or changed key drops the old tracking, and
        /// records without a business origin are forgotten.
        /// </summary>
        internal static ReadPermit TryProblem(Guid id)
        {
            try
            {
                var now = DateTime.UtcNow;
                if (owners.TryGetValue(id, out var known) && nextProblem.TryGetValue(CacheKey(known), out var due) && now < due) return null;
                var data = SyleLor.Storage.GetData(id);
                var key = Key(data);
                if (key == null)
                {
                    if (owners.TryGetValue(id, out var removed)) RemoveProblemMemory(id, removed);
                    else SyleLor._orders.TryRemove(id, out _);
                    return null;
                }
                // When the key has changed, the old key's memory is cleared and null is returned.
                // The next call starts over under the new key.
                if (owners.TryGetValue(id, out var current) && current != key) { RemoveProblemMemory(id, current); return null; }
                if (IsParked(data, key)) { DropTerminalMemory(data, key); return null; }
                var store = Store;
                var record = store.Register(key, null, Horizon, 0, "Qr", true, 30);
                if (record.Stopped || record.BusinessOriginUtc == null)
                {
                    if (record.Stopped) MarkParked(data, key);
                    SyleLor._orders.TryRemove(id, out _);
                    owners.TryRemove(id, out _);
                    nextProblem.TryRemove(CacheKey(key), out _);
                    return null;
                }
                owners[id] = key;
                if (!DataReady(store, record, data, false)) return null;
                now = DateTime.UtcNow;
                if (!store.WithinLifetime(key, () => DateTime.UtcNow)) { if (store.IsStopped(key)) DropTerminalMemory(data, key); return null; }
                if (!GuardAvailable(store, key, data, now)) return null;
                if (guards.ContainsKey(CacheKey("legacy-guard:" + key))) return null;
                var origin = record.BusinessOriginUtc.Value;
                // After the threshold the key is promoted and read back. A permit is returned only
                // when the promoted record is due, and otherwise its next time is cached.
                if (now >= origin.Add(ProblemThreshold))
                {
                    store.PromoteProblem(key, origin, () => DateTime.UtcNow);
                    var promoted = store.Read(key);
                    if (promoted.Stopped) { DropTerminalMemory(data, key); return null; }
                    if (now < promoted.NextUtc) { nextProblem[CacheKey(key)] = promoted.NextUtc; return null; }
                    return new ReadPermit(key, null, data);
                }
                // Before the threshold, a pre-problem record with lifetime ProblemThreshold from
                // origin gates the read. Its key travels on the permit so Admit reserves it too.
                var preproblemKey = "preproblem:" + key;
                var guard = store.Register(preproblemKey, origin, ProblemThreshold, 0, "PreProblem", false, 3600);
                if (guard.Stopped || guard.NextUtc > now) { nextProblem[CacheKey(key)] = guard.NextUtc; return null; }
                return new ReadPermit(key, null, data) { PreProblemKey = preproblemKey };
            }
            catch { if (owners.TryGetValue(id, out var key)) RemoveProblemMemory(id, key); else SyleLor._orders.TryRemove(id, out _); Report("ProblemNotAdmitted"); return null; }
        }

        /// <summary>
        /// Parks the owner key, or expectedKey when the current data still derives it. Returns true
        /// only if the record reads Stopped afterwards, and only then clears memory and marks the
        /// key parked.
        /// </summary>
        internal static bool FinishProblem(Guid id, string reason, string expectedKey = null)
        {
            try
            {
                var key = expectedKey;
                if (key == null && !owners.TryGetValue(id, out key)) return false;
                if (expectedKey != null && Key(SyleLor.Storage.GetData(id)) != expectedKey) return false;
                Store.Park(key, reason);
                var stopped = Store.Read(key)?.Stopped == true;
                if (stopped)
                {
                    MarkParked(SyleLor.Storage.GetData(id), key);
                    SyleLor._orders.TryRemove(id, out _);
                    owners.TryRemove(id, out _);
                    nextProblem.TryRemove(CacheKey(key), out _);
                }
                return stopped;
            }
            catch { Report("ProblemCompletionNotSaved"); return false; }
        }

        /// <summary>
        /// Merchant, StoreId and Cash stay null until ReadOrder sets them, so this requires a
        /// completed read for the same client identity on the same, still-current data object.
        /// </summary>
        internal static bool Accepts(ReadPermit permit, SwipData data, SmartWallet.SwipClient client)
        {
            return permit != null && ReferenceEquals(permit.Data, data) && ReferenceEquals(SyleLor.Storage.GetData(data.orderId), data) &&
                   Key(data) == permit.Key && client.merchant_id == permit.Merchant && client.merchant_store == permit.StoreId && client.merchant_cash == permit.Cash;
        }

        private static bool ProtectedData(SwipData data)
        {
            // Any of these flags makes DataReady put the key into waiting instead of reading.
            return data.remote_replica || data.loyalty_outcome_unknown || data.financial_operation_pending ||
                   data.close_outcome_unknown || data.wallet_qr_sdk_pending || data.split_preparation_pending;
        }

        /// <summary>
        /// Hashes only the protected flags and screenBlocked. A change in any of them gives a new
        /// fingerprint, which ends the match in AwaitUnchanged and DataReady.
        /// </summary>
        private static string Fingerprint(SwipData data, bool screenBlocked)
        {
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new {
                data.remote_replica, data.loyalty_outcome_unknown, data.financial_operation_pending,
                data.close_outcome_unknown, data.wallet_qr_sdk_pending, data.split_preparation_pending, screenBlocked }));
        }

        /// <summary>
        /// Checks the in-memory marker before touching the store. A match means the key stays
        /// blocked; once the marker's deadline passes, the key is parked, and store errors here are
        /// ignored.
        /// </summary>
        private static bool AwaitUnchanged(SwipData data, string key, bool screenBlocked)
        {
            if (!awaiting.TryGetValue(data, out var marker) || marker.Key != key || marker.Fingerprint != Fingerprint(data, screenBlocked)) return false;
            if (marker.MainAwait) RemoveProblemMemory(data.orderId, key);
            if (DateTime.UtcNow >= marker.Deadline) { try { Store.Park(key, "AwaitDeadline"); MarkParked(data, key); } catch { } }
            return true;
        }

        /// <summary>
        /// Removes the SyleLor._orders entry unless owners maps the id to a different key.
        /// </summary>
        private static void DropTerminalMemory(SwipData data, string key)
        {
            MarkParked(data, key);
            if (!owners.TryGetValue(data.orderId, out var currentKey) || currentKey == key) SyleLor._orders.TryRemove(data.orderId, out _);
            RemoveProblemMemory(data.orderId, key);
        }

        /// <summary>
        /// Removes the snapshot and owner only when the owner is this key, so a stale key cannot
        /// evict newer tracking. The due time for the given key is always removed.
        /// </summary>
        private static void RemoveProblemMemory(Guid id, string key)
        {
            if (owners.TryGetValue(id, out var currentKey) && currentKey == key)
            {
                SyleLor._orders.TryRemove(id, out _);
                owners.TryRemove(id, out _);
            }
            nextProblem.TryRemove(CacheKey(key), out _);
        }

        /// <summary>
        /// Returns true only when the data may be read now. A matching marker keeps it blocked.
        /// Protected data or a screen block sets a marker and, when mainAwait is true, also puts
        /// the store record into Await. A record already awaiting data is resumed when the store
        /// allows it and is then made due now.
        /// </summary>
        private static bool DataReady(AutomaticWorkStore store, AutomaticWorkRecord record, SwipData data, bool screenBlocked)
        {
            var fingerprint = Fingerprint(data, screenBlocked);
            var now = DateTime.UtcNow;
            if (awaiting.TryGetValue(data, out var marker) && marker.Key == record.Key && marker.Fingerprint == fingerprint)
            {
                if (marker.MainAwait) RemoveProblemMemory(data.orderId, record.Key);
                if (now >= marker.Deadline) { store.Park(record.Key, "AwaitDeadline"); MarkParked(data, record.Key); }
                return false;
            }
            if (ProtectedData(data) || screenBlocked)
            {
                // Example: a screen block with an origin and no protected flag gives false, so
                // only a local marker is set. A screen block on a record without an origin gives
                // true.
                var mainAwait = !screenBlocked || !record.BusinessOriginUtc.HasValue || ProtectedData(data);
                if (mainAwait)
                {
                    store.Await(record.Key, fingerprint, screenBlocked ? "ScreenOwner" : "ProtectedContext");
                    RemoveProblemMemory(data.orderId, record.Key);
                }
                // ConditionalWeakTable.Add throws for an existing key, so the old marker is
                // removed first.
                awaiting.Remove(data);
                awaiting.Add(data, new AwaitMarker { Key = record.Key, Fingerprint = fingerprint, Deadline = record.DeadlineUtc.Value, MainAwait = mainAwait });
                return false;
            }
            if (record.AwaitingData)
            {
                // When the store was blocked by a screen owner and this object has no marker, a
                // marker is created and the key keeps waiting instead of resuming.
                if (record.StopReason == "ScreenOwner" && marker == null)
                {
                    awaiting.Add(data, new AwaitMarker { Key = record.Key, Fingerprint = fingerprint, Deadline = record.DeadlineUtc.Value, MainAwait = true });
                    return false;
                }
                if (!store.ResumeData(record.Key, fingerprint, () => DateTime.UtcNow)) return false;
                nextProblem[CacheKey(record.Key)] = now;
            }
            awaiting.Remove(data);
            return true;
        }

        /// <summary>
        /// Protected data is sent into waiting through DataReady. Otherwise it opens or continues a
        /// 30-second guard journal for the main key and counts one attempt at once through reserve
        /// and EndAttempt.
        /// </summary>
        internal static void GuardNotReady(ReadPermit permit)
        {
            if (permit == null) return;
            try
            {
                var store = Store;
                var now = DateTime.UtcNow;
                if (ProtectedData(permit.Data)) { DataReady(store, store.Read(permit.Key), permit.Data, false); return; }
                var guardKey = "legacy-guard:" + permit.Key;
                var journal = store.Register(guardKey, now, TimeSpan.FromSeconds(30), 3, "LegacyGuard", false, 0);
                if (store.TryReserve(guardKey, () => DateTime.UtcNow, out var lease)) { lease.Dispose(); store.EndAttempt(guardKey, () => DateTime.UtcNow); }
                journal = store.Read(guardKey);
                // When the store has stopped the journal, the main key is parked as exhausted.
                if (journal.Stopped) { store.Park(permit.Key, "LocalGuardExhausted"); MarkParked(permit.Data, permit.Key); return; }
                guards[CacheKey(guardKey)] = new GuardJob { Key = guardKey, MainKey = permit.Key, Due = journal.NextUtc, Deadline = journal.DeadlineUtc.Value };
                // A UTC DateTime.MaxValue keeps TryProblem and ProblemWorkDue off the main key
                // until GuardPermit.Dispose resets it.
                nextProblem[CacheKey(permit.Key)] = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            }
            catch { MarkParked(permit.Data, permit.Key); Report("GuardBudgetUnavailable"); }
        }

        private static bool GuardAvailable(AutomaticWorkStore store, string key, SwipData data, DateTime now)
        {
            var guardKey = "legacy-guard:" + key;
            var record = store.Read(guardKey);
            // && binds tighter than ||, so the guard counts as available when it has no record, or
            // when it stopped as ready or for awaiting data.
            if (record == null || record.Stopped && (record.StopReason == "LocalGuardReady" || record.StopReason == "GuardAwaitData")) return true;
            // A guard that stopped for another reason, or is past its deadline, parks the main
            // key.
            if (record.Stopped || (record.DeadlineUtc.HasValue && now >= record.DeadlineUtc.Value))
            {
                store.Park(key, "LocalGuardStopped"); MarkParked(data, key); RemoveProblemMemory(data.orderId, key); return false;
            }
            // For a live guard, TryAdd keeps any cached job and false holds the main read back.
            guards.TryAdd(CacheKey(guardKey), new GuardJob { Key = guardKey, MainKey = key, Due = record.NextUtc, Deadline = record.DeadlineUtc.Value });
            return false;
        }

        /// <summary>
        /// Returns guard keys that are due now. It also expires jobs past their deadline by parking
        /// both guard and main keys and forgetting the main order.
        /// </summary>
        internal static IEnumerable<string> DueGuardKeys()
        {
            var now = DateTime.UtcNow;
            var keys = new List<string>();
            foreach (var item in guards.ToArray())
            {
                // Skips entries cached under another data root.
                if (item.Key != CacheKey(item.Value.Key)) continue;
                if (now >= item.Value.Deadline)
                {
                    try { Store.Park(item.Value.Key, "LocalGuardDeadline"); Store.Park(item.Value.MainKey, "LocalGuardDeadline"); } catch { }
                    ForgetGuardMain(item.Value);
                    guards.TryRemove(item.Key, out _);
                }
                else if (now >= item.Value.Due) keys.Add(item.Value.Key);
            }
            return keys;
        }

        /// <summary>
        /// The main key is marked parked only if the live data still derives it, but its memory is
        /// removed either way. A key that does not split as expected throws and is ignored.
        /// </summary>
        private static void ForgetGuardMain(GuardJob job)
        {
            try
            {
                var identifier = job.MainKey.Substring(Prefix.Length).Substring(0, 32);
                if (!Guid.TryParseExact(identifier, "N", out Guid id)) return;
                var data = SyleLor.Storage.GetData(id);
                if (Key(data) == job.MainKey) MarkParked(data, job.MainKey);
                RemoveProblemMemory(id, job.MainKey);
            }
            catch { }
        }

        /// <summary>
        /// Revalidates the job against live data before reserving the guard key. A changed key
        /// parks the guard. Protected data puts the main key into waiting and parks the guard with
        /// GuardAwaitData, which GuardAvailable later treats as available.
        /// </summary>
        internal static GuardPermit TryGuard(string key)
        {
            IDisposable lease = null;
            try
            {
                if (!guards.TryGetValue(CacheKey(key), out var job)) return null;
                var identifier = job.MainKey.Substring(Prefix.Length).Substring(0, 32);
                if (!Guid.TryParseExact(identifier, "N", out Guid id)) return null;
                var data = SyleLor.Storage.GetData(id);
                var store = Store;
                if (Key(data) != job.MainKey) { store.Park(key, "GuardContextChanged"); guards.TryRemove(CacheKey(key), out _); return null; }
                if (ProtectedData(data))
                {
                    DataReady(store, store.Read(job.MainKey), data, false);
                    store.Park(key, "GuardAwaitData");
                    guards.TryRemove(CacheKey(key), out _);
                    return null;
                }
                if (!store.TryReserve(key, () => DateTime.UtcNow, out lease)) return null;
                var permit = new GuardPermit(job, data, lease);
                // Ownership of the lease passes to the permit, and nulling the local stops the
                // finally block from releasing it.
                lease = null;
                return permit;
            }
            catch
            {
                // On failure the job is dropped, and both the main and guard keys are parked.
                if (guards.TryRemove(CacheKey(key), out var job)) { try { Store.Park(job.MainKey, "GuardUnavailable"); } catch { } ForgetGuardMain(job); }
                try { Store.Park(key, "GuardUnavailable"); } catch { }
                return null;
            }
            finally { lease?.Dispose(); }
        }

        /// <summary>
        /// With reason WaitingEnded, an unstopped record that has an origin is left running so
        /// problem tracking continues. Every other case parks the key and clears its owner and due
        /// time.
        /// </summary>
        internal static void FinishWaiting(ReadPermit permit, string reason)
        {
            if (permit == null) return;
            try
            {
                var record = Store.Read(permit.Key);
                if (reason == "WaitingEnded" && record != null && record.BusinessOriginUtc != null && !record.Stopped) return;
                Store.Park(permit.Key, reason);
                MarkParked(permit.Data, permit.Key);
                owners.TryRemove(permit.Data.orderId, out _);
                nextProblem.TryRemove(CacheKey(permit.Key), out _);
            }
            catch { Report("WaitingCompletionNotSaved"); }
        }

        /// <summary>
        /// Proof files are named by the hash of the control key.
        /// </summary>
        private static string CleanupPath(string key)
        {
            return Path.Combine(Root, "automatic-work-v1", "legacy-cleanup-proofs", AtomicJsonFile.Hash(key) + ".json");
        }

        /// <summary>
        /// Works only for a permit that Accepts the data and client. An existing proof file is
        /// reused, so the first ObservedUtc and payment ids stay fixed. The proof is cached and the
        /// control key returned only after FinishProblem stops the main key with the reason
        /// TryCleanup later requires.
        /// </summary>
        internal static string ScheduleCleanup(ReadPermit permit, SwipData data, SmartWallet.SwipClient client, IEnumerable<Guid> ownPaymentIds)
        {
            try
            {
                if (!Accepts(permit, data, client)) return null;
                var queueKey = "problem-cleanup:" + permit.Key;
                var proof = AtomicJsonFile.Read<CleanupProof>(CleanupPath(queueKey), false);
                if (proof == null)
                {
                    proof = new CleanupProof
                    {
                        ControlKey = queueKey, MainKey = permit.Key, NativeId = data.orderId, ServerId = data.order.Id, Pos = data.pos,
                        Merchant = permit.Merchant, StoreId = permit.StoreId, Cash = permit.Cash, ObservedUtc = DateTime.UtcNow,
                        PaymentIds = ownPaymentIds.Distinct().ToArray()
                    };
                    AtomicJsonFile.Write(CleanupPath(queueKey), proof);
                }
                Store.Register(queueKey, proof.ObservedUtc, TimeSpan.FromSeconds(30), 3, "ProblemCleanup", false, 0);
                if (!FinishProblem(data.orderId, "FreshStatusAtProblemThreshold", permit.Key)) return null;
                cleanups[CacheKey(queueKey)] = proof;
                return queueKey;
            }
            catch { Report("CleanupProofNotSaved"); return null; }
        }

        /// <summary>
        /// Returns control keys whose record is live, before its deadline and due. Stopped, expired
        /// or missing records are parked and dropped, and a read failure drops the proof as well.
        /// </summary>
        internal static IEnumerable<string> DueCleanupKeys()
        {
            var result = new List<string>();
            try
            {
                var now = DateTime.UtcNow;
                foreach (var item in cleanups.ToArray())
                {
                    if (item.Key != CacheKey(item.Value.ControlKey)) continue;
                    AutomaticWorkRecord record;
                    try
                    {
                        record = Store.Read(item.Value.ControlKey);
                        if (record != null && !record.Stopped && (!record.DeadlineUtc.HasValue || now < record.DeadlineUtc.Value))
                        {
                            if (now >= record.NextUtc) result.Add(item.Value.ControlKey);
                            continue;
                        }
                        Store.Park(item.Value.ControlKey, "CleanupDeadline");
                        cleanups.TryRemove(item.Key, out _);
                    }
                    catch
                    {
                        cleanups.TryRemove(item.Key, out _);
                        try { Store.Park(item.Value.ControlKey, "CleanupUnavailable"); } catch { }
                        Report("CleanupControlUnavailable");
                    }
                }
            }
            catch { Report("CleanupDiscoveryUnavailable"); }
            return result;
        }

        /// <summary>
        /// Compares every proof field with the current main record, data and client before
        /// reserving. Any mismatch parks the control key as CleanupContextChanged and forgets the
        /// proof.
        /// </summary>
        internal static CleanupPermit TryCleanup(string key)
        {
            IDisposable lease = null;
            try
            {
                if (!cleanups.TryGetValue(CacheKey(key), out var proof)) return null;
                var store = Store;
                var main = store.Read(proof.MainKey);
                var data = SyleLor.Storage.GetData(proof.NativeId);
                var client = SyleLor.GetSwipClientByPos(proof.Pos);
                if (proof.Schema != 1 || proof.ControlKey != key || proof.PaymentIds == null || main?.Stopped != true || main.StopReason != "FreshStatusAtProblemThreshold" ||
                    Key(data) != proof.MainKey || data.order?.Id != proof.ServerId || data.pos != proof.Pos || client.merchant_id != proof.Merchant ||
                    client.merchant_store != proof.StoreId || client.merchant_cash != proof.Cash)
                {
                    store.Park(key, "CleanupContextChanged");
                    cleanups.TryRemove(CacheKey(key), out _);
                    return null;
                }
                if (!store.TryReserve(key, () => DateTime.UtcNow, out lease)) return null;
                var permit = new CleanupPermit(proof, data, lease);
                lease = null;
                return permit;
            }
            catch { cleanups.TryRemove(CacheKey(key), out _); try { Store.Park(key, "CleanupUnavailable"); } catch { } Report("CleanupNotAdmitted"); return null; }
            finally { lease?.Dispose(); }
        }

        /// <summary>
        /// Parks the control key and drops the cached proof. Disposing the permit separately ends
        /// the attempt and releases the lease.
        /// </summary>
        internal static void CleanupComplete(CleanupPermit permit)
        {
            try { Store.Park(permit.Proof.ControlKey, "CleanupComplete"); cleanups.TryRemove(CacheKey(permit.Proof.ControlKey), out _); }
            catch { Report("CleanupCompletionNotSaved"); }
        }

        /// <summary>
        /// Saved as JSON. Schema defaults to 1, and TryCleanup rejects any other value.
        /// </summary>
        internal sealed class CleanupProof
        {
            public int Schema { get; set; } = 1;
            public string ControlKey { get; set; }
            public string MainKey { get; set; }
            public Guid NativeId { get; set; }
            public string ServerId { get; set; }
            public string Pos { get; set; }
            public string Merchant { get; set; }
            public string StoreId { get; set; }
            public string Cash { get; set; }
            public DateTime ObservedUtc { get; set; }
            public Guid[] PaymentIds { get; set; }
        }
        internal sealed class CleanupPermit : IDisposable
        {
            internal readonly CleanupProof Proof;
            internal readonly SwipData Data;
            private IDisposable lease;
            internal CleanupPermit(CleanupProof proof, SwipData data, IDisposable lease) { Proof = proof; Data = data; this.lease = lease; }
            public void Dispose()
            {
                // A failed EndAttempt is only logged, and the lease is still released.
                try { BackgroundWaiting.Store.EndAttempt(Proof.ControlKey, () => DateTime.UtcNow); }
                catch { BackgroundWaiting.Report("CleanupCompletionNotSaved"); }
                Interlocked.Exchange(ref lease, null)?.Dispose();
            }
        }

        /// <summary>
        /// Requires a permit that Admit has reserved. This check is outside the try block, so it
        /// throws even when throwException is false. The client identity is recorded for Accepts
        /// before the request is sent.
        /// </summary>
        internal static Order ReadOrder(ReadPermit permit, SmartWallet.SwipClient client, string id, bool throwException = true)
        {
            if (permit == null || !permit.Reserved) throw new InvalidOperationException("Фоновая проверка SWiP не допущена.");
            try
            {
                permit.Merchant = client.merchant_id;
                permit.StoreId = client.merchant_store;
                permit.Cash = client.merchant_cash;
                var headers = new Dictionary<string, string>
                {
                    ["Authorization"] = "Bearer " + client.auth_token,
                    ["X-Merchant-ID"] = client.merchant_id,
                    ["X-Store-ID"] = client.merchant_store,
                    ["X-Cash-ID"] = client.merchant_cash,
                    ["Api-Version"] = "2"
                };
                var address = new UriBuilder("https", Settings.Default.Host, Settings.Default.Port, "/orders/" + Uri.EscapeDataString(id)).Uri;
                // The timeout is the smaller of the key's remaining lifetime and 10 seconds. With
                // 4 seconds left it is 4 seconds; with 2 minutes left it is 10 seconds. A missing
                // or passed deadline cancels before sending.
                var due = Store.Read(permit.Key)?.DeadlineUtc;
                var remaining = due.HasValue ? due.Value - DateTime.UtcNow : (TimeSpan?)null;
                if (remaining == null || remaining.Value <= TimeSpan.Zero) throw new OperationCanceledException();
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(PluginRuntime.Token))
                {
                    limit.CancelAfter(remaining.Value < TimeSpan.FromSeconds(10) ? remaining.Value : TimeSpan.FromSeconds(10));
                    var reply = BackgroundHttpTransport.Read(address, headers, limit.Token);
                    limit.Token.ThrowIfCancellationRequested();
                    // The data is rechecked after the reply, because it may have been replaced or
                    // rekeyed during the request.
                    if (!ReferenceEquals(SyleLor.Storage.GetData(permit.Data.orderId), permit.Data) || Key(permit.Data) != permit.Key)
                        throw new OperationCanceledException();
                    // A retry time defers the key even when the status then makes the call throw.
                    if (reply != null && reply.RetryAfterUtc.HasValue) Store.Defer(permit.Key, reply.RetryAfterUtc.Value);
                    if (reply == null || reply.Status < 200 || reply.Status >= 300)
                        throw new InvalidOperationException("Не удалось проверить состояние заказа SWiP.");
                    var order = JsonConvert.DeserializeObject<Order>(reply.Body);
                    // A body for a different order id is rejected, and a null order is returned as
                    // null.
                    if (order != null && order.Id != id)
                        throw new InvalidOperationException("Состояние другого заказа SWiP не может быть применено.");
                    return order;
                }
            }
            catch { if (throwException) throw; return null; }
            finally { permit.ReadFinished(); }
        }
    }
}
