/*
 * Keeps, for one source directory, a catalog of which files named by a 64-hex key are runnable,
 * and hands those keys out in rotating batches. Keys does the work under an in-process monitor and
 * an exclusive catalog.lock file. It resumes a checkpointed walk of the source directory and
 * reconciles up to 64 pending or dirty keys through AutomaticWorkStore and a classifier supplied
 * by the caller. It then saves migration.json and lists the active, unsuspended keys from a cursor
 * stored in window.json. A FileSystemWatcher, Notify and DispatchEnded add to the shared dirty set
 * between calls, and PrepareAdmission runs the same initialization and reports readiness.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>
    /// Each key has an entry file catalog/&lt;key&gt;.json and may have a pointer file
    /// active/&lt;key&gt;.active that marks it eligible. A per-key &lt;key&gt;.lock file is held
    /// while the entry is rewritten.
    /// </summary>
    internal sealed class RecoveryCatalog
    {
        /// <summary>
        /// There is one instance per full directory path in the process, compared
        /// case-insensitively, so every caller using that directory shares the gate monitor and the
        /// dirty set. Other processes are kept out only by the lock files.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RecoveryCatalog> Instances = new ConcurrentDictionary<string, RecoveryCatalog>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time source that can be replaced; it supplies the Busy registration time and is passed
        /// to every reservation call on the work store.
        /// </summary>
        internal static Func<DateTime> Clock = () => DateTime.UtcNow;
        private readonly string source;
        private readonly string catalog;
        private readonly string active;
        private readonly object gate = new object();
        /// <summary>
        /// Used as a concurrent set of keys waiting for reconciliation; the byte value is ignored.
        /// Watcher callbacks and Notify add to it without taking gate.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> dirty = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Resumable walk over source file names. It is null once the walk has finished, or when
        /// the source held no key files at startup.
        /// </summary>
        private IEnumerator<string> migration;
        private FileSystemWatcher watcher;
        /// <summary>
        /// Once Initialize has run it is never repeated for this instance.
        /// </summary>
        private volatile bool initialized;
        /// <summary>
        /// Set from the previous EverCompleted flag at startup and raised to true when a walk
        /// completes; nothing in this class sets it back to false.
        /// </summary>
        private volatile bool ready;
        /// <summary>
        /// Set by the watcher's Error handler because events may have been lost; the next Keys call
        /// restarts the walk from the first name.
        /// </summary>
        private bool rebuild;
        /// <summary>
        /// Saved walk state. Pending is capped at 64 keys, both while Keys fills it and when
        /// Initialize validates it on load.
        /// </summary>
        private Migration checkpoint;

        internal static RecoveryCatalog For(string directory)
        {
            // Path.GetFullPath normalises the directory, so relative and absolute spellings of the
            // same folder share one instance.
            return Instances.GetOrAdd(Path.GetFullPath(directory), x => new RecoveryCatalog(x));
        }

        private AutomaticWorkStore Work
        {
            // A new store over the parent of the source directory is built on every access; no
            // store object is kept between calls.
            get { return new AutomaticWorkStore(Path.GetDirectoryName(source)); }
        }

        private RecoveryCatalog(string directory)
        {
            source = directory;
            catalog = Path.Combine(directory, "automatic-catalog-v1");
            active = Path.Combine(catalog, "active");
        }

        private static bool KeyValid(string key)
        {
            // Accepts exactly 64 lowercase hex characters; null, uppercase letters or any other
            // length fail.
            return key != null && key.Length == 64 && key.All(c => "0123456789abcdef".Contains(c.ToString()));
        }

        private string PathFor(string key)
        {
            return Path.Combine(catalog, key + ".json");
        }

        private string ActiveFor(string key)
        {
            return Path.Combine(active, key + ".active");
        }

        private string SourceFor(string key)
        {
            return Path.Combine(source, key + ".json");
        }

        private Entry ReadEntry(string key)
        {
            // A null result means no entry was read, and callers treat the key as having none. An
            // entry whose Key differs from its file name, or that holds a negative number, is
            // treated as corruption and throws.
            Entry result = AtomicJsonFile.Read<Entry>(PathFor(key), false);
            if (result != null && (result.Key != key || result.Stamp < 0 || result.Length < 0 || result.Released < 0))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return result;
        }

        /// <summary>
        /// Returns the newest last-write time in ticks among the .json.released marker and its
        /// .pending and .bak companions, or 0 when none of them exists. A rewrite by DispatchEnded
        /// changes this value, which invalidates stored entries and changes the work control id.
        /// </summary>
        private long Released(string key)
        {
            long result = 0;
            foreach (string extension in new[] { "", ".pending", ".bak" })
            {
                FileInfo info = new FileInfo(Path.Combine(source, key + ".json.released") + extension);
                if (info.Exists && info.LastWriteTimeUtc.Ticks > result)
                    result = info.LastWriteTimeUtc.Ticks;
            }
            return result;
        }

        private void MarkDirty(string name)
        {
            if (name == null)
                return;
            // Accepts any name whose first ".json" starts at index 64 after a valid key, so
            // <key>.json, <key>.json.bak and <key>.json.released all mark the same key.
            if (name.IndexOf(".json", StringComparison.Ordinal) == 64 && KeyValid(name.Substring(0, 64)))
                dirty.TryAdd(name.Substring(0, 64), 0);
        }

        /// <summary>
        /// Runs once per instance, with gate and catalog.lock held by the caller. A walk that
        /// finished earlier is restarted from the first name, but admission stays open because
        /// EverCompleted is kept. Pending keys and existing pointer files are queued as dirty so
        /// that interrupted reconciliation is retried.
        /// </summary>
        private void Initialize()
        {
            if (initialized)
                return;
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(active);
            // The watcher starts before the walk is set up, so changes made during the walk still
            // mark keys dirty.
            watcher = new FileSystemWatcher(source)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            watcher.Created += (s, e) => MarkDirty(e.Name);
            watcher.Changed += (s, e) => MarkDirty(e.Name);
            watcher.Renamed += (s, e) => MarkDirty(e.Name);
            // Lost events cannot be recovered one by one, so the whole walk is redone on the next
            // Keys call.
            watcher.Error += (s, e) => { lock (gate) { rebuild = true; } };
            watcher.EnableRaisingEvents = true;
            string migrationPath = Path.Combine(catalog, "migration.json");
            checkpoint = AtomicJsonFile.Read<Migration>(migrationPath, false) ?? new Migration();
            bool reachable = checkpoint.EverCompleted;
            if (checkpoint.Complete)
            {
                checkpoint.Last = "";
                checkpoint.Complete = false;
            }
            // A missing, oversized or malformed pending list stops initialization with an
            // exception instead of being thrown away.
            if (checkpoint.Pending == null || checkpoint.Pending.Count > 64 || checkpoint.Pending.Any(x => !KeyValid(x)))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            foreach (string key in checkpoint.Pending)
                dirty.TryAdd(key, 0);
            BeginWalk();
            // Only .json, .json.pending and .json.bak files count here. A directory that holds
            // only .released markers is treated as empty, and the walk is marked complete at once.
            bool sourceEmpty = !Directory.EnumerateFiles(source)
                .Select(Path.GetFileName)
                .Any(x => x.Length >= 69 && KeyValid(x.Substring(0, 64)) && (x.Substring(64) == ".json" || x.Substring(64) == ".json.pending" || x.Substring(64) == ".json.bak"));
            if (sourceEmpty)
            {
                migration.Dispose();
                migration = null;
                checkpoint.Complete = true;
                checkpoint.EverCompleted = true;
                AtomicJsonFile.Write(migrationPath, checkpoint);
                reachable = true;
            }
            // At most 2048 pointer files are queued here.
            foreach (string key in Directory.EnumerateFiles(active, "*.active").Take(2048))
                dirty.TryAdd(Path.GetFileNameWithoutExtension(key), 0);
            ready = reachable;
            initialized = true;
        }

        /// <summary>
        /// Builds a query over names that sort after checkpoint.Last in ordinal order, so a resumed
        /// walk skips names already visited. The directory is read and sorted on the first
        /// MoveNext, so files added after that are seen only by a later walk or by the watcher.
        /// </summary>
        private void BeginWalk()
        {
            migration = Directory.EnumerateFiles(source)
                .Select(Path.GetFileName)
                .Where(x => x.Length >= 69 && KeyValid(x.Substring(0, 64)) && x.Substring(64).StartsWith(".json", StringComparison.Ordinal) && string.CompareOrdinal(x, checkpoint.Last) > 0)
                .OrderBy(x => x, StringComparer.Ordinal)
                .GetEnumerator();
        }

        /// <summary>
        /// Never blocks: if another thread holds gate or another process holds catalog.lock, it
        /// returns an empty array. Each call advances the walk by at most 64 names, reconciles at
        /// most 64 keys and returns up to 2048 runnable keys. classify decides whether a key is
        /// eligible, and its exceptions are handled per key.
        /// </summary>
        internal string[] Keys(Func<string, bool> classify)
        {
            if (!Monitor.TryEnter(gate))
                return Array.Empty<string>();
            try
            {
                Directory.CreateDirectory(catalog);
                using (FileStream catalogLede = new FileStream(Path.Combine(catalog, "catalog.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    Initialize();
                    if (rebuild)
                    {
                        migration?.Dispose();
                        checkpoint.Last = "";
                        checkpoint.Complete = false;
                        BeginWalk();
                        rebuild = false;
                    }
                    // The walk pauses when 64 keys are pending, so the checkpoint never goes over
                    // the limit Initialize accepts. The saved Last lets the next call or process
                    // resume where this one stopped.
                    for (int processed = 0; processed < 64 && migration != null && checkpoint.Pending.Count < 64; processed++)
                    {
                        if (!migration.MoveNext())
                        {
                            migration.Dispose();
                            migration = null;
                            break;
                        }
                        string name = migration.Current;
                        checkpoint.Last = name;
                        if (name.IndexOf(".json", StringComparison.Ordinal) == 64 && KeyValid(name.Substring(0, 64)))
                        {
                            string key = name.Substring(0, 64);
                            string evidence = SourceFor(key);
                            try
                            {
                                FileInfo current = new FileInfo(evidence);
                                Entry stored = ReadEntry(key);
                                // An entry that still matches the source file's write time, length
                                // and released stamp, and is not suspended, needs no work; only
                                // its pointer file is brought in line with Active. A mismatch, a
                                // missing file or a read error queues the key instead.
                                if (stored != null && !stored.Suspended && current.Exists && stored.Stamp == current.LastWriteTimeUtc.Ticks && stored.Length == current.Length && stored.Released == Released(key))
                                {
                                    RestorePointer(key, stored.Active);
                                    continue;
                                }
                            }
                            catch { }
                            dirty.TryAdd(key, 0);
                            if (!checkpoint.Pending.Contains(key))
                                checkpoint.Pending.Add(key);
                        }
                    }
                    AtomicJsonFile.Write(Path.Combine(catalog, "migration.json"), checkpoint);
                    // Pending keys come before newly dirty ones, so keys carried over from earlier
                    // calls are handled first; at most 64 keys are taken per call.
                    string[] work = checkpoint.Pending.Concat(dirty.Keys).Distinct().Take(64).ToArray();
                    foreach (string key in work)
                    {
                        byte consumed;
                        // The key is removed before it is processed, so a watcher event that
                        // arrives during the work adds it back for another pass.
                        dirty.TryRemove(key, out consumed);
                        bool resolved = false;
                        DateTime now = Clock();
                        FileInfo source = new FileInfo(SourceFor(key));
                        // The control id changes whenever the source file's write time or the
                        // released stamp changes, so each file version gets its own work record.
                        // For example, rewriting <key>.json changes its ticks and therefore the
                        // id.
                        string control = "catalog-busy:" + AtomicJsonFile.Hash(this.source) + ":" + key + ":" + (source.Exists ? source.LastWriteTimeUtc.Ticks : 0L) + ":" + Released(key);
                        AutomaticWorkRecord durable;
                        // If the work record cannot be read, the key is suspended and dropped from
                        // pending rather than retried forever.
                        try { durable = Work.Read(control); }
                        catch
                        {
                            try { Suspend(key); }
                            catch { }
                            checkpoint.Pending.Remove(key);
                            continue;
                        }
                        IDisposable attempt = null;
                        try
                        {
                            // First case: the record has stopped and the entry is suspended.
                            // classify is called again, its answer is ignored, and Update writes a
                            // fresh entry that is inactive and unsuspended. A busy signal puts the
                            // suspension back.
                            if (durable?.Stopped == true && ReadEntry(key)?.Suspended == true)
                            {
                                try { classify(key); Update(key, false); }
                                catch (OrderBusyException) { Suspend(key); }
                                catch (IOException rebuildBusy) when (OperationJournal.IsLockContention(rebuildBusy)) { Suspend(key); }
                                resolved = true;
                            }
                            else if (durable?.Stopped == true && durable.StopReason == "LocalRecovered")
                            {
                                // Second case: the work already ended as LocalRecovered. The entry
                                // is rewritten as inactive only if it no longer matches the source
                                // file.
                                Entry verified = ReadEntry(key);
                                if (verified == null || !source.Exists || verified.Stamp != source.LastWriteTimeUtc.Ticks || verified.Length != source.Length)
                                    Update(key, false);
                                resolved = true;
                            }
                            else if (durable != null && !Work.TryReserve(control, Clock, out attempt))
                            {
                                if (Work.IsStopped(control)) { Suspend(key); resolved = true; }
                            }
                            else
                            {
                                // classify's answer becomes the entry's Active flag, and parking
                                // the record as LocalRecovered sends later passes down the second
                                // case. Any failure here, including busy and lock contention, goes
                                // to Busy, which decides between retrying and suspending.
                                try
                                {
                                    Update(key, classify(key));
                                    Work.Park(control, "LocalRecovered");
                                    resolved = true;
                                }
                                catch (OrderBusyException) { resolved = Busy(key, control, now, durable != null); }
                                catch (IOException mirror) when (OperationJournal.IsLockContention(mirror)) { resolved = Busy(key, control, now, durable != null); }
                                catch { resolved = Busy(key, control, now, durable != null); }
                            }
                        }
                        catch
                        {
                            // Anything thrown outside the inner handlers suspends the key and
                            // counts it as resolved.
                            try { Suspend(key); }
                            catch { }
                            resolved = true;
                        }
                        finally
                        {
                            // Only an attempt reserved by the TryReserve above is closed here;
                            // Busy deals with its own reservation.
                            if (attempt != null)
                            {
                                Work.EndAttempt(control, Clock);
                                attempt.Dispose();
                            }
                        }
                        // An unresolved key stays in Pending and goes back into dirty for the next
                        // call.
                        if (resolved)
                            checkpoint.Pending.Remove(key);
                        else
                            dirty.TryAdd(key, 0);
                    }
                    // The migration counts as complete only when the walk has ended and nothing is
                    // pending. ready is raised after completion is written to migration.json.
                    bool complete = migration == null && checkpoint.Pending.Count == 0;
                    if (complete)
                    {
                        checkpoint.Complete = true;
                        checkpoint.EverCompleted = true;
                    }
                    AtomicJsonFile.Write(Path.Combine(catalog, "migration.json"), checkpoint);
                    if (complete)
                        ready = true;
                    // window.lock guards the rotating cursor across processes, apart from
                    // catalog.lock, which is already held.
                    using (FileStream windowMutex = new FileStream(Path.Combine(catalog, "window.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        string windowPath = Path.Combine(catalog, "window.json");
                        Cursor clock = AtomicJsonFile.Read<Cursor>(windowPath, false) ?? new Cursor();
                        string[] activeKeys = Directory.EnumerateFiles(active, "*.active")
                            .Select(Path.GetFileNameWithoutExtension)
                            .Where(KeyValid)
                            .Where(Runnable)
                            .OrderBy(x => x, StringComparer.Ordinal)
                            .ToArray();
                        // Rotates the sorted list to start after the saved cursor and wrap around.
                        // Example with 3000 runnable keys and an empty cursor: the first 2048 keys
                        // are returned and the 2048th is saved. The next call then returns the
                        // remaining 952 followed by the first 1096, and saves the 1096th.
                        string[] result = activeKeys
                            .Where(x => string.CompareOrdinal(x, clock.Last) > 0)
                            .Concat(activeKeys.Where(x => string.CompareOrdinal(x, clock.Last) <= 0))
                            .Take(2048)
                            .ToArray();
                        if (result.Length > 0)
                        {
                            clock.Last = result[result.Length - 1];
                            AtomicJsonFile.Write(windowPath, clock);
                        }
                        return result;
                    }
                }
            }
            catch (IOException e) when (OperationJournal.IsLockContention(e)) { return Array.Empty<string>(); }
            finally { Monitor.Exit(gate); }
        }

        /// <summary>
        /// Read errors count as not runnable, so a corrupt entry is left out of the result.
        /// </summary>
        private bool Runnable(string key)
        {
            try
            {
                Entry stored = ReadEntry(key);
                return stored != null && stored.Active && !stored.Suspended;
            }
            catch { return false; }
        }

        /// <summary>
        /// Makes the pointer file exist exactly when eligible is true. A new marker is empty and
        /// flushed to disk, and a failed delete is ignored.
        /// </summary>
        private void RestorePointer(string key, bool eligible)
        {
            string pointer = ActiveFor(key);
            if (eligible && !File.Exists(pointer))
            {
                using (FileStream marker = new FileStream(pointer, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                    marker.Flush(true);
            }
            if (!eligible && File.Exists(pointer))
            {
                try { File.Delete(pointer); }
                catch { }
            }
        }

        /// <summary>
        /// Unlike Runnable, this counts a missing or unreadable entry as active and does not look
        /// at suspension, so ActiveCount leans toward a higher count.
        /// </summary>
        private bool AdmissionActive(string key)
        {
            try { return ReadEntry(key)?.Active ?? true; }
            catch { return true; }
        }

        /// <summary>
        /// Returns true when the key is finished, meaning its record has stopped and the key is
        /// suspended, and false when it should be retried. Without an existing reservation, it
        /// first registers the control id with 30 seconds and 3 and makes one reserve-and-end
        /// attempt. With a reservation, it only ends the current attempt.
        /// </summary>
        private bool Busy(string key, string control, DateTime now, bool reserved)
        {
            if (!reserved)
            {
                Work.Register(control, now, TimeSpan.FromSeconds(30), 3, "Local", false);
                IDisposable first;
                if (Work.TryReserve(control, Clock, out first)) using (first) Work.EndAttempt(control, Clock);
            }
            else Work.EndAttempt(control, Clock);
            if (!Work.IsStopped(control)) return false;
            Suspend(key);
            return true;
        }

        /// <summary>
        /// Throws for an invalid key before touching the disk. Under the per-key lock it writes a
        /// fresh entry, which clears any Suspended flag, then creates or deletes the pointer. Stamp
        /// and Length are 0 when the source file is absent.
        /// </summary>
        internal void Update(string key, bool eligible)
        {
            if (!KeyValid(key))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            Directory.CreateDirectory(active);
            using (new FileStream(Path.Combine(catalog, key + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                FileInfo source = new FileInfo(SourceFor(key));
                Entry entry = new Entry { Key = key, Active = eligible, Stamp = source.Exists ? source.LastWriteTimeUtc.Ticks : 0, Length = source.Exists ? source.Length : 0, Released = Released(key) };
                AtomicJsonFile.Write(PathFor(key), entry);
                string pointer = ActiveFor(key);
                if (eligible)
                {
                    using (FileStream marker = new FileStream(pointer, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                        marker.Flush(true);
                }
                else if (File.Exists(pointer))
                    File.Delete(pointer);
            }
        }

        internal void Enroll(string key)
        {
            Update(key, true);
        }

        /// <summary>
        /// Returns the exclusive catalog.lock handle as a lease. While the caller holds it, Keys
        /// and PrepareAdmission calls that need the lock get an empty array or false. If the lock
        /// is already held, the contention is reported as OrderBusyException.
        /// </summary>
        internal IDisposable LeaseForCreateDnsRetry()
        {
            try
            {
                return new FileStream(Path.Combine(catalog, "catalog.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e) when (OperationJournal.IsLockContention(e))
            {
                throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.", e);
            }
        }

        /// <summary>
        /// First makes sure an active entry and a pointer exist, so a suspended key still counts in
        /// ActiveCount but is excluded by Runnable. The flag is then set under the per-key lock,
        /// which is taken separately from the one inside Update.
        /// </summary>
        private void Suspend(string key)
        {
            if (ReadEntry(key)?.Active != true)
                Update(key, true);
            using (new FileStream(Path.Combine(catalog, key + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Entry stored = ReadEntry(key);
                stored.Suspended = true;
                AtomicJsonFile.Write(PathFor(key), stored);
            }
        }

        /// <summary>
        /// Takes a fast path with no locking once ready. Otherwise it tries, without blocking, to
        /// initialize, and returns false when gate or catalog.lock is busy.
        /// </summary>
        internal bool PrepareAdmission()
        {
            if (initialized && ready)
                return true;
            if (!Monitor.TryEnter(gate))
                return false;
            try
            {
                Directory.CreateDirectory(catalog);
                using (new FileStream(Path.Combine(catalog, "catalog.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    Initialize();
                    return ready;
                }
            }
            catch (IOException e) when (OperationJournal.IsLockContention(e))
            {
                return false;
            }
            finally { Monitor.Exit(gate); }
        }

        internal void DispatchEnded(string key)
        {
            try
            {
                // Writing the marker changes Released(key), so the stored entry no longer matches
                // and the key is reconciled again. The key is marked dirty even if the write
                // fails.
                AtomicJsonFile.Write(Path.Combine(source, key + ".json.released"), new Cursor { Last = key });
                Notify(key);
            }
            catch { Notify(key); }
        }

        internal void Notify(string key)
        {
            if (KeyValid(key))
                dirty.TryAdd(key, 0);
        }

        internal bool Ready { get { return ready; } }

        /// <summary>
        /// Counts at most 2048 pointer files, reading each entry through AdmissionActive, and takes
        /// no locks.
        /// </summary>
        internal int ActiveCount
        {
            get
            {
                if (!Directory.Exists(active))
                    return 0;
                return Directory.EnumerateFiles(active, "*.active")
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(KeyValid)
                    .Where(AdmissionActive)
                    .Take(2048)
                    .Count();
            }
        }

        /// <summary>
        /// Stamp and Length are snapshots of the source file and Released is the release-marker
        /// stamp; the walk skips the key only when all three still match.
        /// </summary>
        private sealed class Entry
        {
            public string Key { get; set; }
            public long Stamp { get; set; }
            public long Length { get; set; }
            public bool Active { get; set; }
            public bool Suspended { get; set; }
            public long Released { get; set; }
        }

        /// <summary>
        /// Also used as the body of the .released marker, with Last set to the key.
        /// </summary>
        private sealed class Cursor
        {
            public string Last { get; set; } = "";
        }

        /// <summary>
        /// Last is the last file name walked. Initialize resets Complete, while EverCompleted
        /// survives restarts.
        /// </summary>
        private sealed class Migration
        {
            public string Last { get; set; } = "";
            public bool Complete { get; set; }
            public bool EverCompleted { get; set; }
            public List<string> Pending { get; set; } = new List<string>();
        }
    }
}
