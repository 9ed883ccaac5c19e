/*
 * Keeps file-backed state for automatic retry work, one record per string key, under a versioned
 * directory. Each key has a record file, a "known" enrollment marker and, while it can run, an
 * "active" marker, all named by the hash of the key. Every state change takes an exclusive per-key
 * state lock file, reads and validates the record, applies time and attempt checks, and writes it
 * back through AtomicJsonFile. Callers register a key, list runnable keys with ActiveKeys, and
 * call TryReserve to get a lease for one attempt. Network work is also serialized across all keys
 * by a shared rate file with a ready queue and by an HTTP cooldown, each guarded by its own lock
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class AutomaticWorkStore
    {
        /// <summary>
        /// All paths derive from the root given to the constructor; only the locks directory is
        /// created here, on demand by Lock.
        /// </summary>
        private readonly string directory, records, active, known, locks;

        internal AutomaticWorkStore(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
                throw new ArgumentNullException("rootDirectory");
            directory = Path.Combine(rootDirectory, "automatic-work-v1");
            records = Path.Combine(directory, "records");
            active = Path.Combine(directory, "active");
            known = Path.Combine(directory, "known");
            locks = Path.Combine(directory, "locks");
        }

        private static string Hash(string key)
        {
            // Blank keys and keys over 2048 characters throw here, so every path helper and lock
            // name rejects them before any file is touched.
            if (string.IsNullOrWhiteSpace(key) || key.Length > 2048)
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return AtomicJsonFile.Hash(key);
        }

        private string RecordPath(string key) => Path.Combine(records, Hash(key) + ".json");
        private string KnownPath(string key) => Path.Combine(known, Hash(key) + ".json");
        private string ActivePath(string key) => Path.Combine(active, Hash(key) + ".json");
        /// <summary>
        /// Opens the lock file with FileShare.None, so any other open of the same name fails with
        /// IOException until the returned stream is disposed; the open does not wait. Lock files
        /// are never deleted, and only the open handle counts. Callers that must not fail catch
        /// IOException and skip; the others let it propagate.
        /// </summary>
        private IDisposable Lock(string name)
        {
            Directory.CreateDirectory(locks);
            return new FileStream(Path.Combine(locks, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Returns null only when both the enrollment and the record are absent. Any other state
        /// throws: one file without the other, a stored Key that differs from the requested key, a
        /// wrong schema, negative counters, non-UTC times, AwaitingData without a fingerprint, or a
        /// running record whose deadline is missing or not after its origin.
        /// </summary>
        internal AutomaticWorkRecord Read(string key)
        {
            var enrolled = AtomicJsonFile.Read<Enrollment>(KnownPath(key), false);
            var value = AtomicJsonFile.Read<AutomaticWorkRecord>(RecordPath(key), false);
            if (enrolled == null && value == null)
                return null;
            // Example: a known file exists but the record does not, so value is null, value?.Key
            // != key is true, and the method throws instead of returning null.
            if (enrolled?.Key != key || value?.Key != key || value.Schema != 1 || value.Attempts < 0 || value.MaxAttempts < 0 || value.IntervalSeconds < 0
                || string.IsNullOrWhiteSpace(value.Phase) || value.Phase.Length > 128
                || value.OriginUtc.HasValue && !Utc(value.OriginUtc.Value) || value.DeadlineUtc.HasValue && !Utc(value.DeadlineUtc.Value)
                || value.EpisodeStartedUtc.HasValue && !Utc(value.EpisodeStartedUtc.Value)
                || value.BusinessOriginUtc.HasValue && !Utc(value.BusinessOriginUtc.Value)
                || !Utc(value.LastObservedUtc) || !Utc(value.NextUtc) || value.LastStartUtc.HasValue && !Utc(value.LastStartUtc.Value)
                || value.AwaitingData && string.IsNullOrWhiteSpace(value.AwaitFingerprint)
                || !value.Stopped && (!value.OriginUtc.HasValue || !value.DeadlineUtc.HasValue || value.DeadlineUtc.Value <= value.OriginUtc.Value))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return value;
        }

        private static bool Utc(DateTime value) => value.Kind == DateTimeKind.Utc;

        /// <summary>
        /// Idempotent. If a record already exists it is returned unchanged, and the new lifetime,
        /// phase and limits are ignored.
        /// </summary>
        internal AutomaticWorkRecord Register(string key, DateTime? originUtc, TimeSpan lifetime, int maxAttempts, string phase, bool network, int intervalSeconds = 0)
        {
            if (lifetime <= TimeSpan.Zero || maxAttempts < 0 || intervalSeconds < 0 || string.IsNullOrWhiteSpace(phase) || phase.Length > 128)
                throw new ArgumentOutOfRangeException();
            using (Lock(Hash(key) + "-state"))
            {
                var current = Read(key);
                if (current != null)
                    return current;
                // An origin is accepted only if it is given, is not default and has Kind Utc.
                // Otherwise the record is created already stopped with "OriginUnavailable" and
                // MinValue times, which satisfies Read's rule that only running records need an
                // origin and a deadline.
                bool immutableOrigin = originUtc.HasValue && originUtc.Value != default(DateTime) && Utc(originUtc.Value);
                DateTime now = immutableOrigin ? originUtc.Value : DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
                // Example: origin 12:00Z with a one-hour lifetime gives DeadlineUtc 13:00Z and
                // NextUtc 12:00Z, so the first reservation is allowed as soon as the clock reaches
                // 12:00Z.
                current = new AutomaticWorkRecord { Key = key, OriginUtc = immutableOrigin ? originUtc : (DateTime?)null, DeadlineUtc = immutableOrigin ? originUtc.Value.Add(lifetime) : (DateTime?)null, NextUtc = now, LastObservedUtc = now, MaxAttempts = maxAttempts, Phase = phase, Network = network, IntervalSeconds = intervalSeconds, Stopped = !immutableOrigin, StopReason = immutableOrigin ? null : "OriginUnavailable" };
                // The enrollment is written before the record and the active marker last; Read
                // treats an enrollment without a record as corruption.
                AtomicJsonFile.Write(KnownPath(key), new Enrollment { Key = key });
                Save(current);
                if (!current.Stopped)
                    AtomicJsonFile.Write(ActivePath(key), new Enrollment { Key = key });
                return current;
            }
        }

        private void Save(AutomaticWorkRecord value)
        {
            AtomicJsonFile.Write(RecordPath(value.Key), value);
            // Every save of a stopped or waiting record drops its active marker. Markers are
            // re-created only explicitly, by Register and ResumeData.
            if (value.Stopped || value.AwaitingData)
                RemoveActive(value.Key);
        }

        private void RemoveActive(string key)
        {
            var target = ActivePath(key);
            // Deletes the marker and its ".pending" and ".bak" siblings. Failures are ignored
            // because ActiveKeys re-checks the record and removes the marker again.
            foreach (var name in new[] { ".pending", ".bak", "" })
                try { if (File.Exists(target + name)) File.Delete(target + name); } catch { /* A damaged enrollment remains scanable. */ }
        }

        internal bool IsStopped(string key)
        {
            // A missing record gives null?.Stopped, which is null and so not false, and the method
            // returns true. Read errors also give true, so false means only a readable, running
            // record. No lock is taken here.
            try { return Read(key)?.Stopped != false; }
            catch { return true; }
        }

        /// <summary>
        /// Scans the active markers. For each one it checks that the file name matches the hash of
        /// the stored key, takes that key's state lock, and clears markers whose record is missing,
        /// stopped or waiting. Keys whose state lock is held elsewhere are left out of this pass
        /// but keep their marker.
        /// </summary>
        internal IEnumerable<string> ActiveKeys(string prefix = null)
        {
            if (!Directory.Exists(active)) return Array.Empty<string>();
            var result = new List<string>();
            foreach (var file in Directory.EnumerateFiles(active, "*.json"))
                try
                {
                    var enrolled = AtomicJsonFile.Read<Enrollment>(file, false);
                    if (enrolled?.Key == null || Path.GetFileName(file) != Hash(enrolled.Key) + ".json") throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                    IDisposable stateLock;
                    try { stateLock = Lock(Hash(enrolled.Key) + "-state"); }
                    catch (IOException) { continue; }
                    using (stateLock)
                    {
                        var current = Read(enrolled.Key);
                        if (current == null || current.Stopped || current.AwaitingData) { RemoveActive(enrolled.Key); continue; }
                        if (prefix == null || enrolled.Key.StartsWith(prefix, StringComparison.Ordinal))
                            result.Add(enrolled.Key);
                    }
                }
                catch { try { if (File.Exists(file) && !File.Exists(file + ".inactive")) File.Move(file, file + ".inactive"); } catch { } }
            return result;
        }

        /// <summary>
        /// Only a running record is stopped, so the first stop reason recorded is kept.
        /// </summary>
        internal void Park(string key, string reason)
        {
            using (Lock(Hash(key) + "-state"))
            {
                var value = Read(key);
                if (value != null && !value.Stopped)
                    Stop(value, reason);
            }
        }

        private void Stop(AutomaticWorkRecord value, string reason)
        {
            value.Stopped = true;
            // A blank reason becomes "Stopped"; longer reasons are cut to 128 characters, within
            // the limit Read enforces on short strings.
            value.StopReason = string.IsNullOrWhiteSpace(reason) ? "Stopped" : reason.Substring(0, Math.Min(reason.Length, 128));
            Save(value);
        }

        /// <summary>
        /// Parks a running record until new data arrives, without setting Stopped. Save then drops
        /// the active marker, so ActiveKeys skips the record, WithinLifetime returns false and
        /// CanReserve refuses. StopReason holds the wait reason.
        /// </summary>
        internal void Await(string key, string fingerprint, string reason)
        {
            if (string.IsNullOrWhiteSpace(fingerprint) || fingerprint.Length > 2048)
                throw new ArgumentOutOfRangeException("fingerprint");
            using (Lock(Hash(key) + "-state"))
            {
                var value = Read(key);
                if (value == null || value.Stopped)
                    return;
                value.AwaitingData = true;
                value.AwaitFingerprint = fingerprint;
                value.StopReason = string.IsNullOrWhiteSpace(reason) ? "AwaitData" : reason.Substring(0, Math.Min(reason.Length, 128));
                Save(value);
            }
        }

        internal bool ResumeData(string key, string newFingerprint, DateTime now) => ResumeData(key, newFingerprint, () => now);

        /// <summary>
        /// Returns true only for a waiting record whose stored fingerprint differs from
        /// newFingerprint; the same fingerprint means no new data, and the record stays parked. The
        /// clock is read after the state lock is taken. Rollback, deadline and attempt limits stop
        /// the record rather than resume it, and any exception returns false.
        /// </summary>
        internal bool ResumeData(string key, string newFingerprint, Func<DateTime> clock)
        {
            if (clock == null || string.IsNullOrWhiteSpace(newFingerprint) || newFingerprint.Length > 2048) return false;
            try
            {
                using (Lock(Hash(key) + "-state"))
                {
                    var value = Read(key);
                    var now = clock(); if (!Utc(now)) return false;
                    if (value == null || value.Stopped || !value.AwaitingData || value.AwaitFingerprint == newFingerprint) return false;
                    if (now < value.LastObservedUtc) { Stop(value, "ClockRollback"); return false; }
                    // DeadlineUtc.Value cannot be null here, because Read rejects running records
                    // that have no deadline.
                    if (now >= value.DeadlineUtc.Value) { Stop(value, "Deadline"); return false; }
                    if (value.MaxAttempts > 0 && value.Attempts >= value.MaxAttempts) { Stop(value, "Attempts"); return false; }
                    value.AwaitingData = false;
                    value.AwaitFingerprint = newFingerprint;
                    value.LastObservedUtc = now;
                    value.StopReason = null;
                    Save(value);
                    // Save does not restore the marker, so it is rewritten here to make the key
                    // visible to ActiveKeys again.
                    AtomicJsonFile.Write(ActivePath(key), new Enrollment { Key = key });
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Only moves NextUtc later; an earlier nextUtc is ignored. A deferral to or past the
        /// deadline stops the record. Example: deadline 13:00Z and Defer to 13:00Z gives
        /// "DeferredBeyondDeadline".
        /// </summary>
        internal void Defer(string key, DateTime nextUtc)
        {
            if (!Utc(nextUtc))
                throw new ArgumentOutOfRangeException("nextUtc");
            using (Lock(Hash(key) + "-state"))
            {
                var value = Read(key);
                if (value == null || value.Stopped)
                    return;
                if (nextUtc >= value.DeadlineUtc.Value)
                {
                    Stop(value, "DeferredBeyondDeadline");
                    return;
                }
                if (nextUtc > value.NextUtc)
                {
                    value.NextUtc = nextUtc;
                    Save(value);
                }
            }
        }

        internal bool WithinLifetime(string key, DateTime now) => WithinLifetime(key, () => now);
        /// <summary>
        /// Acts as a heartbeat. LastObservedUtc only moves forward and is saved only when the clock
        /// is later, and it is the reference for detecting a clock rollback. A waiting record
        /// returns false without being stopped, and errors return false.
        /// </summary>
        internal bool WithinLifetime(string key, Func<DateTime> clock)
        {
            if (clock == null) return false;
            try
            {
                using (Lock(Hash(key) + "-state"))
                {
                    var value = Read(key);
                    var now = clock(); if (!Utc(now)) return false;
                    if (value == null || value.Stopped) return false;
                    if (now < value.LastObservedUtc) { Stop(value, "ClockRollback"); return false; }
                    if (now >= value.DeadlineUtc.Value) { Stop(value, "Deadline"); return false; }
                    if (now > value.LastObservedUtc) { value.LastObservedUtc = now; Save(value); }
                    return !value.AwaitingData;
                }
            }
            catch { return false; }
        }

        internal void EndAttempt(string key, DateTime now) => EndAttempt(key, () => now);
        /// <summary>
        /// Called after an attempt. Attempts were already counted at reservation, so with
        /// MaxAttempts 3 the call after the third reservation stops the record with "Attempts";
        /// MaxAttempts 0 means no limit. Errors are swallowed.
        /// </summary>
        internal void EndAttempt(string key, Func<DateTime> clock)
        {
            if (clock == null) return;
            try
            {
                using (Lock(Hash(key) + "-state"))
                {
                    var value = Read(key);
                    var now = clock(); if (!Utc(now)) return;
                    if (value == null || value.Stopped) return;
                    if (now < value.LastObservedUtc) Stop(value, "ClockRollback");
                    else if (now >= value.DeadlineUtc.Value) Stop(value, "Deadline");
                    else if (value.MaxAttempts > 0 && value.Attempts >= value.MaxAttempts) Stop(value, "Attempts");
                    else if (now > value.LastObservedUtc) { value.LastObservedUtc = now; Save(value); }
                }
            }
            catch { }
        }

        /// <summary>
        /// BusinessOriginUtc is set only on the first call, while status and the fiscalized flag
        /// are overwritten each time. It returns null for an unknown key and returns a stopped
        /// record unchanged.
        /// </summary>
        internal AutomaticWorkRecord RememberProblemContext(string key, DateTime originUtc, string status, bool fiscalized)
        {
            if (!Utc(originUtc) || originUtc == default(DateTime) || string.IsNullOrWhiteSpace(status) || status.Length > 128)
                throw new ArgumentOutOfRangeException();
            using (Lock(Hash(key) + "-state"))
            {
                var value = Read(key);
                if (value == null || value.Stopped)
                    return value;
                if (!value.BusinessOriginUtc.HasValue)
                    value.BusinessOriginUtc = originUtc;
                value.BusinessStatus = status;
                value.BusinessFiscalized = fiscalized;
                Save(value);
                return value;
            }
        }

        internal AutomaticWorkRecord PromoteProblem(string key, DateTime originUtc, DateTime now) => PromoteProblem(key, originUtc, () => now);
        /// <summary>
        /// Moves a running record once into the "Problem" phase, 10 hours after the business
        /// origin; a stored BusinessOriginUtc takes precedence over the argument. Invalid
        /// arguments, a non-UTC clock and store corruption throw, since nothing here catches.
        /// </summary>
        internal AutomaticWorkRecord PromoteProblem(string key, DateTime originUtc, Func<DateTime> clock)
        {
            if (!Utc(originUtc) || originUtc == default(DateTime) || clock == null) throw new ArgumentOutOfRangeException();
            using (Lock(Hash(key) + "-state"))
            {
                var value = Read(key);
                var now = clock(); if (!Utc(now)) throw new ArgumentOutOfRangeException();
                if (value == null || value.Stopped || value.AwaitingData || value.Phase == "Problem") return value;
                if (now < value.LastObservedUtc) { Stop(value, "ClockRollback"); return value; }
                var businessOrigin = value.BusinessOriginUtc ?? originUtc;
                // Example: business origin 08:00Z and now 18:03Z gives an episode start of 18:00Z
                // and a deadline of 18:06Z, capped at the old deadline. At 18:07Z the same
                // promotion stops the record at once with "Deadline". Before 18:00Z the record is
                // returned unchanged.
                var makeRequestOrigin = businessOrigin.AddHours(10); if (now < makeRequestOrigin) return value;
                var problemDeadline = makeRequestOrigin.AddMinutes(6); if (problemDeadline > value.DeadlineUtc.Value) problemDeadline = value.DeadlineUtc.Value;
                value.Phase = "Problem"; value.EpisodeStartedUtc = makeRequestOrigin; value.DeadlineUtc = problemDeadline; value.MaxAttempts = 6;
                // Attempts reset to 0 and NextUtc is the episode start, so the first Problem
                // attempt can be reserved immediately. Nominal offsets now count from
                // EpisodeStartedUtc.
                value.Attempts = 0; value.Network = true; value.IntervalSeconds = 0; value.LastStartUtc = null; value.NextUtc = makeRequestOrigin; value.LastObservedUtc = now;
                if (now >= problemDeadline) Stop(value, "Deadline"); else Save(value);
                return value;
            }
        }

        internal bool TryReserve(string key, DateTime now, out IDisposable lease) => TryReserve(key, () => now, out lease);
        /// <summary>
        /// Locks are taken in a fixed order: the per-key work lock, which the lease keeps; the
        /// per-key state lock, released before returning; then, for network work, the shared rate
        /// lock and the shared HTTP lock, which the lease keeps. If the work lock is busy, the
        /// IOException is caught and false is returned, so a key has at most one lease at a time.
        /// The clock is re-read after each lock and file read.
        /// </summary>
        internal bool TryReserve(string key, Func<DateTime> clock, out IDisposable lease)
        {
            lease = null;
            if (clock == null) return false;
            IDisposable work = null, http = null;
            try
            {
                work = Lock(Hash(key) + "-work");
                using (Lock(Hash(key) + "-state"))
                {
                    var value = Read(key);
                    var now = clock();
                    // CanReserve may stop the record and save it as a side effect.
                    if (!CanReserve(value, now)) return false;
                    Rate rate = null;
                    if (value.Network)
                    {
                        using (Lock("physical-till-rate"))
                        {
                            now = clock(); if (!CanReserve(value, now)) return false;
                            rate = ReadRate(now);
                            if (now < rate.LastObservedUtc) { Stop(value, "ClockRollback"); return false; }
                            PruneReady(rate, now, value, clock);
                            now = clock();
                            if (!CanReserve(value, now)) return false;
                            if (now < rate.LastObservedUtc) { Stop(value, "ClockRollback"); return false; }
                            // The ready queue holds at most 2048 keys, so a new key is refused
                            // without joining while the queue is full.
                            if (!rate.Ready.ContainsKey(key) && rate.Ready.Count >= 2048) { SaveRate(rate); return false; }
                            ReadyEntry readyEntry;
                            // FirstRequestedUtc is kept across retries so a key keeps its place in
                            // the queue. LastRequestedUtc is refreshed, and PruneReady drops
                            // entries not refreshed within 90 seconds.
                            if (!rate.Ready.TryGetValue(key, out readyEntry)) rate.Ready[key] = new ReadyEntry { FirstRequestedUtc = now, LastRequestedUtc = now };
                            else readyEntry.LastRequestedUtc = now;
                            rate.LastObservedUtc = now;
                            // The earliest first request wins. Ties go first to keys ordinally
                            // after LastKey, then by ordinal key, which rotates among equals.
                            // Example: tied keys "a", "b" and "c" with LastKey "b" rank "c" 0 and
                            // the others 1, so "c" is chosen.
                            var selected = rate.Ready.OrderBy(x => x.Value.FirstRequestedUtc).ThenBy(x => string.CompareOrdinal(x.Key, rate.LastKey) <= 0 ? 1 : 0).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key).FirstOrDefault();
                            // Even the selected key waits for the shared 5-second gap in
                            // rate.NextUtc. Saving the rate still records this key's queue entry.
                            if (now < rate.NextUtc || selected != key) { SaveRate(rate); return false; }
                            // A busy HTTP lock means another lease is in flight, so this caller is
                            // refused.
                            try { http = Lock("physical-till-http"); }
                            catch (IOException) { SaveRate(rate); return false; }
                            var cooldown = ReadHttpCooldown(now);
                            now = clock(); if (!CanReserve(value, now)) return false;
                            if (now < rate.LastObservedUtc || now < cooldown.LastObservedUtc) { Stop(value, "ClockRollback"); return false; }
                            rate.LastObservedUtc = now;
                            // InFlight set while the HTTP lock could be taken means an earlier
                            // lease ended without CompleteHttp. It is treated as just finished:
                            // the flag is cleared, NotBefore moves at least 5 seconds ahead, and
                            // this call is refused.
                            if (cooldown.InFlight)
                            {
                                cooldown.InFlight = false;
                                cooldown.LastObservedUtc = now;
                                var repairedWait = now.AddSeconds(5);
                                if (repairedWait > cooldown.NotBeforeUtc)
                                    cooldown.NotBeforeUtc = repairedWait;
                                SaveHttpCooldown(cooldown);
                                SaveRate(rate);
                                return false;
                            }
                            if (now < cooldown.NotBeforeUtc) { SaveRate(rate); return false; }
                            // After the attempt is counted, the cooldown is marked in flight for
                            // at least 5 seconds, the key leaves the queue, LastKey is set for
                            // rotation, and the shared gap starts again.
                            Reserve(value, now);
                            cooldown.InFlight = true;
                            cooldown.LastObservedUtc = now;
                            cooldown.NotBeforeUtc = now.AddSeconds(5);
                            SaveHttpCooldown(cooldown);
                            rate.LastKey = key;
                            rate.Ready.Remove(key);
                            rate.NextUtc = now.AddSeconds(5);
                            SaveRate(rate);
                        }
                    }
                    else Reserve(value, now);
                }
                // The work and HTTP handles pass to the lease, and nulling them keeps the finally
                // block from releasing them. On every other path the finally block releases them,
                // and exceptions return false with lease null.
                lease = new WorkLease(work, http, this, clock); work = null; http = null; return true;
            }
            catch { return false; }
            finally { if (http != null) http.Dispose(); if (work != null) work.Dispose(); }
        }

        /// <summary>
        /// Checks run in order: rollback, deadline, attempt limit, then due time. The first three
        /// stop and save the record; a record that is not yet due only returns false.
        /// </summary>
        private bool CanReserve(AutomaticWorkRecord value, DateTime now)
        {
            if (!Utc(now) || value == null || value.Stopped || value.AwaitingData) return false;
            if (now < value.LastObservedUtc) { Stop(value, "ClockRollback"); return false; }
            if (now >= value.DeadlineUtc.Value) { Stop(value, "Deadline"); return false; }
            if (value.MaxAttempts > 0 && value.Attempts >= value.MaxAttempts) { Stop(value, "Attempts"); return false; }
            return now >= value.NextUtc;
        }

        /// <summary>
        /// The rate file and its enrollment must both exist or both be missing. On first use both
        /// are created with times set to now. Schema 2, UTC times, the 2048-entry cap and the order
        /// of each entry's times are enforced; a violation throws, and TryReserve turns that into
        /// false.
        /// </summary>
        private Rate ReadRate(DateTime now)
        {
            var path = Path.Combine(directory, "rate.json");
            var enrolled = AtomicJsonFile.Read<Enrollment>(Path.Combine(directory, "rate-known.json"), false); var value = AtomicJsonFile.Read<Rate>(path, false);
            if ((value == null) != (enrolled == null) || enrolled != null && enrolled.Key != "physical-till") throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            if (value == null) { AtomicJsonFile.Write(Path.Combine(directory, "rate-known.json"), new Enrollment { Key = "physical-till" }); value = new Rate { LastObservedUtc = now, NextUtc = now }; SaveRate(value); }
            if (value.Schema != 2 || !Utc(value.LastObservedUtc) || !Utc(value.NextUtc) || value.Ready == null
                || value.Ready.Count > 2048 || value.Ready.Any(x => string.IsNullOrWhiteSpace(x.Key) || x.Key.Length > 2048 || x.Value == null || !Utc(x.Value.FirstRequestedUtc) || !Utc(x.Value.LastRequestedUtc) || x.Value.FirstRequestedUtc > x.Value.LastRequestedUtc))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return value;
        }

        private void SaveRate(Rate rate) => AtomicJsonFile.Write(Path.Combine(directory, "rate.json"), rate);

        /// <summary>
        /// Follows the same pattern as ReadRate for the shared HTTP cooldown, with schema 1.
        /// </summary>
        private HttpCooldown ReadHttpCooldown(DateTime now)
        {
            var path = Path.Combine(directory, "http-cooldown.json");
            var enrollmentPath = Path.Combine(directory, "http-cooldown-known.json");
            var enrolled = AtomicJsonFile.Read<Enrollment>(enrollmentPath, false);
            var value = AtomicJsonFile.Read<HttpCooldown>(path, false);
            if ((value == null) != (enrolled == null) || enrolled != null && enrolled.Key != "physical-till-http")
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            if (value == null)
            {
                AtomicJsonFile.Write(enrollmentPath, new Enrollment { Key = "physical-till-http" });
                value = new HttpCooldown { LastObservedUtc = now, NotBeforeUtc = now };
                SaveHttpCooldown(value);
            }
            if (value.Schema != 1 || !Utc(value.LastObservedUtc) || !Utc(value.NotBeforeUtc))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return value;
        }

        private void SaveHttpCooldown(HttpCooldown value) => AtomicJsonFile.Write(Path.Combine(directory, "http-cooldown.json"), value);

        /// <summary>
        /// Runs from the lease's Dispose while the HTTP lock is still held. It clears InFlight and
        /// sets NotBefore to at least now plus 5 seconds. A non-UTC or earlier clock leaves
        /// InFlight set, and TryReserve then handles it as an unfinished lease. Errors are
        /// swallowed.
        /// </summary>
        private void CompleteHttp(Func<DateTime> clock)
        {
            try
            {
                var now = clock(); if (!Utc(now)) return;
                var value = ReadHttpCooldown(now);
                now = clock(); if (!Utc(now) || now < value.LastObservedUtc) return; value.InFlight = false; value.LastObservedUtc = now;
                var cooldownEnd = now.AddSeconds(5);
                if (cooldownEnd > value.NotBeforeUtc)
                    value.NotBeforeUtc = cooldownEnd;
                SaveHttpCooldown(value);
            }
            catch { }
        }

        /// <summary>
        /// Drops queue entries whose last request is more than 90 seconds old or later than now,
        /// and entries whose record can no longer be reserved for network work. The caller's own
        /// key uses the in-memory record, because its state lock is already held and a second open
        /// would fail. Entries that throw are dropped.
        /// </summary>
        private void PruneReady(Rate rate, DateTime now, AutomaticWorkRecord current, Func<DateTime> clock)
        {
            foreach (var entry in rate.Ready.ToArray())
            {
                bool valid = false;
                if (now >= entry.Value.LastRequestedUtc && now - entry.Value.LastRequestedUtc <= TimeSpan.FromSeconds(90))
                    try
                    {
                        AutomaticWorkRecord value;
                        DateTime observed;
                        if (entry.Key == current.Key) { value = current; observed = clock(); }
                        else
                        {
                            IDisposable entryLock;
                            try { entryLock = Lock(Hash(entry.Key) + "-state"); }
                            catch (IOException) { continue; }
                            using (entryLock)
                            {
                                value = Read(entry.Key);
                                observed = clock();
                            }
                        }
                        if (Utc(observed) && value != null && value.Network && !value.Stopped && !value.AwaitingData && observed >= value.NextUtc && observed >= value.LastObservedUtc && observed < value.DeadlineUtc.Value && (value.MaxAttempts == 0 || value.Attempts < value.MaxAttempts))
                            valid = true;
                    }
                    catch { }
                if (!valid)
                    rate.Ready.Remove(entry.Key);
            }
        }

        /// <summary>
        /// Sets NextUtc to the later of now plus Gap and the episode start or origin plus Nominal,
        /// both using the incremented attempt count. This keeps attempts from drifting earlier than
        /// their planned offsets.
        /// </summary>
        private void Reserve(AutomaticWorkRecord value, DateTime now)
        {
            value.Attempts++;
            value.LastStartUtc = now;
            value.LastObservedUtc = now;
            var origin = value.EpisodeStartedUtc ?? value.OriginUtc.Value;
            var nominal = origin.AddSeconds(Nominal(value));
            value.NextUtc = now.AddSeconds(Gap(value));
            if (nominal > value.NextUtc)
                value.NextUtc = nominal;
            Save(value);
        }

        /// <summary>
        /// A fixed interval wins if one is set. Local work with three attempts waits 5 seconds
        /// after the first and 10 after later ones. Otherwise gaps double, 10, 20, 40, 80 and 160
        /// seconds for attempts 1 to 5, then 300; for example, attempt 3 gives 10 &lt;&lt; 2, which
        /// is 40.
        /// </summary>
        private static int Gap(AutomaticWorkRecord value)
        {
            if (value.IntervalSeconds > 0)
                return value.IntervalSeconds;
            if (value.MaxAttempts == 3 && !value.Network)
                return value.Attempts == 1 ? 5 : 10;
            return value.Attempts < 6 ? 10 << Math.Max(0, value.Attempts - 1) : 300;
        }

        /// <summary>
        /// The table holds the running sums of the gaps, 10, 30, 70, 150 and 310 seconds, measured
        /// from the origin. Example: origin 12:00:00Z and attempt 2 reserved late at 12:00:50Z
        /// gives now plus 20 seconds, 12:01:10Z, which beats the nominal 12:00:30Z.
        /// </summary>
        private static int Nominal(AutomaticWorkRecord value)
        {
            if (value.IntervalSeconds > 0)
                return 0;
            if (value.MaxAttempts == 3 && !value.Network)
                return value.Attempts == 1 ? 5 : 15;
            var nominal = new[] { 0, 10, 30, 70, 150, 310 };
            return nominal[Math.Min(value.Attempts, nominal.Length - 1)];
        }

        /// <summary>
        /// Storing the key lets a reader confirm that a hash-named file belongs to the key it
        /// expects.
        /// </summary>
        private sealed class Enrollment { public string Key { get; set; } }

        private sealed class ReadyEntry
        {
            public DateTime FirstRequestedUtc { get; set; }
            public DateTime LastRequestedUtc { get; set; }
        }

        /// <summary>
        /// Shared state for all network work: the gap in NextUtc, LastKey for rotation, and the
        /// ready queue.
        /// </summary>
        private sealed class Rate
        {
            public int Schema { get; set; } = 2;
            public DateTime LastObservedUtc { get; set; }
            public DateTime NextUtc { get; set; }
            public string LastKey { get; set; }
            public Dictionary<string, ReadyEntry> Ready { get; set; } = new Dictionary<string, ReadyEntry>();
        }

        private sealed class HttpCooldown
        {
            public int Schema { get; set; } = 1;
            public bool InFlight { get; set; }
            public DateTime LastObservedUtc { get; set; }
            public DateTime NotBeforeUtc { get; set; }
        }

        /// <summary>
        /// Holds the work lock and, for network work, the HTTP lock for one attempt.
        /// </summary>
        private sealed class WorkLease : IDisposable
        {
            private IDisposable work;
            private IDisposable http;
            private readonly AutomaticWorkStore owner;
            private readonly Func<DateTime> clock;
            private int disposed;

            internal WorkLease(IDisposable work, IDisposable http, AutomaticWorkStore owner, Func<DateTime> clock)
            {
                this.work = work;
                this.http = http;
                this.owner = owner;
                this.clock = clock;
            }

            public void Dispose()
            {
                // Only the first Dispose call does anything.
                if (Interlocked.Exchange(ref disposed, 1) != 0)
                    return;
                var hold = http;
                http = null;
                var workFile = work;
                work = null;
                try
                {
                    // CompleteHttp runs before the HTTP lock is released, so no other reservation
                    // can read the cooldown in between. The nested finally blocks release the HTTP
                    // lock and then the work lock even if an earlier step throws.
                    if (hold != null)
                        owner.CompleteHttp(clock);
                }
                finally
                {
                    try
                    {
                        if (hold != null)
                            hold.Dispose();
                    }
                    finally
                    {
                        if (workFile != null)
                            workFile.Dispose();
                    }
                }
            }
        }
    }
}
