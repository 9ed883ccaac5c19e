/*
 * Stores one PrebillGroup per root order as a JSON file named by the root id, and keeps a derived
 * on-disk index from each native child id to its root so FindNativeChild can avoid scanning every
 * group. Save writes the group, and when the child set changes it first records an
 * IndexTransaction and marks coverage not ready, then rewrites the affected child entries and
 * marks coverage ready again with a new epoch. Lookups trust the index only when the in-memory
 * state, the coverage file, the writer markers and the transaction files all agree; otherwise they
 * fall back to a full scan of the group files. RecoverIndex rebuilds the index from the group
 * files, and RetainFailedLocalSplit records roots whose unfinished two-part split should be hidden
 * from other lookups while their files stay unchanged. All instances for the same full directory
 * path share one IndexState, whose Gate serialises these operations within the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Acts as both the journal and the child lookup over one directory; an instance holds only the
    /// directory path, and all mutable index state lives in the shared IndexState returned by
    /// State.
    /// </summary>
    internal sealed class PrebillJournal : IPrebillJournal, IPrebillChildLookup
    {
        private readonly string directory;
        /// <summary>
        /// Nothing touches the disk here; the directory is created on the first Save or recovery.
        /// </summary>
        internal PrebillJournal(string directory) { this.directory = directory; }
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, the form that All and
        /// LegacyGroupsForLookup parse back with TryParseExact; the .lock, .pending and .bak
        /// siblings are built by appending to this path.
        /// </summary>
        private string PathFor(Guid id) { return Path.Combine(directory, id.ToString("N") + ".json"); }
        /// <summary>
        /// Persisted in coverage.json. Ready says the child entry files match the group files, and
        /// Epoch changes on every write, so a reader can tell whether coverage was rewritten
        /// between two reads.
        /// </summary>
        private sealed class Coverage
        {
            public Guid Epoch { get; set; }
            public bool Ready { get; set; }
        }
        /// <summary>
        /// One index file per native child, naming the root group file that lists it, the group id
        /// and the group revision at the time the entry was written; ReadIndexed accepts a root
        /// whose revision is equal or newer.
        /// </summary>
        private sealed class ChildEntry
        {
            public Guid Child { get; set; }
            public Guid Root { get; set; }
            public Guid Group { get; set; }
            public long Revision { get; set; }
        }
        /// <summary>
        /// Written to update.json before saving a group whose child set changes. Revision is the
        /// revision that save will give the group, and Removed lists the children dropped from it,
        /// which RecoverIndex uses to justify deleting their entry files.
        /// </summary>
        private sealed class IndexTransaction
        {
            public Guid Root { get; set; }
            public Guid Group { get; set; }
            public long Revision { get; set; }
            public List<Guid> Removed { get; set; }
        }
        /// <summary>
        /// Per-directory, process-wide cache: Ready and Epoch mirror the last coverage this process
        /// wrote, Children mirrors the entry files, and LocalSplitFailures holds roots registered
        /// by RetainFailedLocalSplit. Fields are read and changed under Gate.
        /// </summary>
        private sealed class IndexState
        {
            internal bool Ready;
            internal Guid Epoch;
            internal readonly object Gate = new object();
            internal Dictionary<Guid, ChildEntry> Children = new Dictionary<Guid, ChildEntry>();
            internal readonly Dictionary<Guid, FailedLocalSplit> LocalSplitFailures =
                new Dictionary<Guid, FailedLocalSplit>();
        }
        /// <summary>
        /// Guards IndexStates only; the per-directory Gate guards everything else.
        /// </summary>
        private static readonly object IndexRegistry = new object();
        /// <summary>
        /// Keys are full paths compared without case, so journals built from different spellings of
        /// the same folder share one state.
        /// </summary>
        private static readonly Dictionary<string, IndexState> IndexStates =
            new Dictionary<string, IndexState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Child entry files, coverage.json, update.json and index.lock live here; the disabled
        /// marker and the writer folder sit beside the group files instead.
        /// </summary>
        private string IndexDirectory { get { return Path.Combine(directory, "child-index-v1"); } }
        private string CoveragePath { get { return Path.Combine(IndexDirectory, "coverage.json"); } }
        private string TransactionPath { get { return Path.Combine(IndexDirectory, "update.json"); } }
        private string DisabledPath
        { get { return Path.Combine(directory, "prebill-child-index-disabled.v1"); } }
        private string WriterDirectory
        { get { return Path.Combine(directory, "prebill-child-index-writers.v1"); } }
        /// <summary>
        /// True when the disabled marker exists as a file or folder, or when any writer marker file
        /// is present, meaning some index update is running or ended without completing. A missing
        /// writer folder means no writers; any other enumeration error counts as disabled.
        /// </summary>
        private bool Disabled
        {
            get
            {
                if (File.Exists(DisabledPath) || Directory.Exists(DisabledPath)) { return true; }
                try { return Directory.EnumerateFiles(WriterDirectory, "*.lock").Any(); }
                catch (DirectoryNotFoundException) { return false; }
                catch { return true; }
            }
        }
        private string ChildPath(Guid id)
        { return Path.Combine(IndexDirectory, id.ToString("N") + ".json"); }
        /// <summary>
        /// Resolves the full path on every access, so a relative directory is keyed by the current
        /// working directory at the time of the call.
        /// </summary>
        private IndexState State
        {
            get
            {
                lock (IndexRegistry)
                {
                    string path = Path.GetFullPath(directory);
                    IndexState state;
                    if (!IndexStates.TryGetValue(path, out state))
                    { IndexStates.Add(path, state = new IndexState()); }
                    return state;
                }
            }
        }
        /// <summary>
        /// Returns the length and lowercase hex SHA-256 of a file, plus its strict UTF-8 text when
        /// textRequired is set. A missing file or folder yields a fingerprint with Exists false, so
        /// two absent files compare as the same. Files over 32 MiB throw, as do other I/O errors
        /// and invalid UTF-8.
        /// </summary>
        private static ArtifactFingerprint Fingerprint(string path, bool textRequired, out string text)
        {
            text = null;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (stream.Length > 33554432L)
                    { throw new InvalidDataException(); }
                    byte[] bytes = null;
                    using (var sha = SHA256.Create())
                    {
                        byte[] hash;
                        if (textRequired)
                        {
                            using (var memory = new MemoryStream())
                            {
                                stream.CopyTo(memory);
                                bytes = memory.ToArray();
                                // The throwing decoder makes invalid byte sequences raise instead
                                // of being replaced, and the hash covers the raw bytes rather than
                                // the decoded text.
                                text = new UTF8Encoding(false, true).GetString(bytes);
                                hash = sha.ComputeHash(bytes);
                            }
                        }
                        else
                        { hash = sha.ComputeHash(stream); }
                        return new ArtifactFingerprint
                        { Exists = true, Length = stream.Length,
                          Hash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() };
                    }
                }
            }
            catch (FileNotFoundException) { return new ArtifactFingerprint(); }
            catch (DirectoryNotFoundException) { return new ArtifactFingerprint(); }
        }
        private sealed class ArtifactFingerprint
        {
            internal bool Exists;
            internal long Length;
            internal string Hash;
            /// <summary>
            /// All three fields must match; a null argument is never the same.
            /// </summary>
            internal bool Same(ArtifactFingerprint other)
            {
                return other != null && this.Exists == other.Exists
                       && this.Length == other.Length && this.Hash == other.Hash;
            }
        }
        private sealed class FailedLocalSplit
        {
            internal Guid Group;
            internal HashSet<Guid> Participants;
            internal ArtifactFingerprint Primary;
            internal ArtifactFingerprint Pending;
        }
        /// <summary>
        /// Parses the envelope directly. Format must be 1, SchemaVersion must be 0, 1 or absent,
        /// and the Sha256 field must equal AtomicJsonFile.Hash of the Payload string; only then is
        /// the payload deserialised. Any mismatch, or a null result, throws InvalidDataException.
        /// </summary>
        private static PrebillGroup ChecksumGroup(string raw)
        {
            var envelope = JObject.Parse(raw);
            int? format = (int?)envelope["Format"];
            int schema = (int?)envelope["SchemaVersion"] ?? 0;
            string payload = (string)envelope["Payload"];
            // Because && binds tighter than ||, the schema test reads as a schema that is neither
            // 0 nor 1.
            if (format != 1 || schema != 0 && schema != 1 || payload == null
                || AtomicJsonFile.Hash(payload) != (string)envelope["Sha256"])
            { throw new InvalidDataException(); }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PrebillGroup>(payload)
                   ?? throw new InvalidDataException();
        }
        /// <summary>
        /// A lock file in the writer folder that lasts for one index update. CreateNew fails if the
        /// name already exists, and the byte is flushed so the file is really on disk. Dispose only
        /// closes the handle and leaves the file, which keeps Disabled true until RecoverIndex
        /// claims it; Complete closes and deletes it.
        /// </summary>
        private sealed class WriterMarker : IDisposable
        {
            private FileStream stream;
            internal string Path { get; private set; }
            internal WriterMarker(string path)
            {
                Path = path;
                try
                {
                    stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                    stream.WriteByte(1); stream.Flush(true);
                }
                catch { if (stream != null) { stream.Dispose(); } stream = null; throw; }
            }
            public void Dispose() { if (stream != null) { stream.Dispose(); } stream = null; }
            internal void Complete()
            { Dispose(); if (Path != null) { File.Delete(Path); Path = null; } }
        }
        /// <summary>
        /// Accepts a group only if it has the given root and group id, and its parent is the root
        /// order, passes CheckinRebindGroups.Origin, and has no remote_replica,
        /// checkin_external_net, prebill_root or parentOrderId. It must be bound, calculated and
        /// applied with zero expected prepayment. It needs exactly two parts with distinct
        /// non-empty PointOfSaleId and Pos values. Every native child and every part's
        /// NativeOrderId must be a non-empty member of participants, with no child repeated.
        /// </summary>
        private static bool LocalSplitScope(
            PrebillGroup group, Guid root, Guid groupId, HashSet<Guid> participants)
        {
            return group != null && group.OrderId == root && group.GroupId == groupId
                   && group.Parent != null && group.Parent.orderId == root
                   && CheckinRebindGroups.Origin(group.Parent)
                   && !group.Parent.remote_replica && group.Parent.checkin_external_net == null
                   && !group.Parent.prebill_root.HasValue
                   && !group.Parent.parentOrderId.HasValue
                   && group.Bound && group.Calculated && group.Applied
                   && group.ExpectedPrepayment == 0m
                   && group.Parts != null && group.Parts.Count == 2
                   && group.Parts.All(x => x != null
                                           && x.PointOfSaleId != Guid.Empty
                                           && !string.IsNullOrWhiteSpace(x.Pos))
                   && group.Parts.Select(x => x.PointOfSaleId).Distinct().Count() == 2
                   && group.Parts.Select(x => x.Pos).Distinct(StringComparer.Ordinal).Count() == 2
                   && group.NativeChildren != null
                   && group.NativeChildren.All(x => x != Guid.Empty && participants.Contains(x))
                   && group.NativeChildren.Distinct().Count() == group.NativeChildren.Count
                   && group.Parts.Where(x => x.NativeOrderId.HasValue)
                      .All(x => x.NativeOrderId.Value != Guid.Empty
                                && participants.Contains(x.NativeOrderId.Value));
        }

        /// <summary>
        /// Records that the root's group sits between its primary and .pending files in a two-part
        /// split, so lookups for orders outside the split skip this root while both files stay
        /// byte-identical. Every failure is swallowed and records nothing, including invalid input,
        /// a missing .lock file or a file that fails the checks.
        /// </summary>
        internal static void RetainFailedLocalSplit(
            string directory, Guid root, Guid groupId, Guid[] participants)
        {
            try
            {
                if (root == Guid.Empty || groupId == Guid.Empty || participants == null
                    || participants.Any(x => x == Guid.Empty))
                { return; }
                // The root joins the set: participants {A, B} with root R give three members,
                // while a list holding only the root gives one and is rejected.
                var set = new HashSet<Guid>(participants) { root };
                if (set.Count < 2 || set.Count > 3) { return; }
                var journal = new PrebillJournal(directory);
                IndexState state = journal.State;
                // The gate is taken before the file lock, the same order Save and
                // OmitFailedLocalSplit use; FileMode.Open needs the root's .lock file to exist
                // already, and FileShare.None fails while another handle holds it.
                lock (state.Gate)
                using (new FileStream(journal.PathFor(root) + ".lock", FileMode.Open,
                                      FileAccess.Read, FileShare.None))
                {
                    string primaryRaw; string pendingRaw;
                    ArtifactFingerprint primary = Fingerprint(journal.PathFor(root), true, out primaryRaw);
                    ArtifactFingerprint pending = Fingerprint(
                        journal.PathFor(root) + ".pending", true, out pendingRaw);
                    // Both versions must exist, pass the envelope checksum and fit the split
                    // scope, so a completed or never-started write is not recorded.
                    if (!primary.Exists || !pending.Exists
                        || !LocalSplitScope(ChecksumGroup(primaryRaw), root, groupId, set)
                        || !LocalSplitScope(ChecksumGroup(pendingRaw), root, groupId, set)) { return; }
                    state.LocalSplitFailures[root] = new FailedLocalSplit
                    {
                        Group = groupId, Participants = set,
                        Primary = primary, Pending = pending
                    };
                    // Dropping Ready sends the next FindNativeChild to the legacy scan, which is
                    // where this record is consulted.
                    state.Ready = false;
                }
            }
            catch { }
        }
        /// <summary>
        /// Tells the legacy scan to skip a root only when a failure is recorded, the queried order
        /// is not a participant, and, under the root's exclusive lock, both files still match their
        /// recorded fingerprints. If either file changed, the record is dropped; if the lock cannot
        /// be taken, the record stays and the root is read this time.
        /// </summary>
        private bool OmitFailedLocalSplit(Guid root, Guid queried)
        {
            IndexState state = this.State;
            lock (state.Gate)
            {
                FailedLocalSplit failed;
                if (!state.LocalSplitFailures.TryGetValue(root, out failed)
                    || failed.Participants.Contains(queried)) { return false; }
                try
                {
                    using (new FileStream(PathFor(root) + ".lock", FileMode.Open,
                                          FileAccess.Read, FileShare.None))
                    {
                        string primaryRaw; string pendingRaw;
                        if (failed.Primary.Same(Fingerprint(PathFor(root), false, out primaryRaw))
                            && failed.Pending.Same(Fingerprint(
                                PathFor(root) + ".pending", false, out pendingRaw)))
                        { return true; }
                        state.LocalSplitFailures.Remove(root);
                    }
                }
                catch { }
                return false;
            }
        }
        /// <summary>
        /// Same enumeration as All, except that roots hidden by OmitFailedLocalSplit for this query
        /// are skipped; it runs lazily, so each group is read as the caller iterates.
        /// </summary>
        private IEnumerable<PrebillGroup> LegacyGroupsForLookup(Guid queried)
        {
            if (!Directory.Exists(directory)) { yield break; }
            // Taking the text before the first ".json" folds a group file and its .pending or .bak
            // siblings into one id; names that do not parse as "N" GUIDs are ignored.
            foreach (string name in Directory.GetFiles(directory)
                     .Select(Path.GetFileName).Where(name => name.Contains(".json"))
                     .Select(name => name.Substring(0, name.IndexOf(".json", StringComparison.Ordinal)))
                     .Distinct())
            {
                Guid id;
                if (!Guid.TryParseExact(name, "N", out id) || OmitFailedLocalSplit(id, queried)) { continue; }
                PrebillGroup value = this.Read(id);
                if (value == null) { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
                yield return value;
            }
        }
        /// <summary>
        /// Any of update.json, its .pending or its .bak means an index transaction was started and
        /// not cleared.
        /// </summary>
        private bool Dirty
        { get { return new[] { "", ".pending", ".bak" }.Any(x => File.Exists(TransactionPath + x)); } }
        /// <summary>
        /// Unreadable coverage comes back as null, which every caller treats as not ready.
        /// </summary>
        private Coverage ReadCoverage()
        { try { return AtomicJsonFile.Read<Coverage>(CoveragePath, false); } catch { return null; } }
        /// <summary>
        /// Each write picks a fresh epoch, so even a ready-to-ready rewrite is visible: a reader
        /// that saw epoch E before and finds another value after knows the index changed under it.
        /// The in-memory copy is updated only after the file write succeeds.
        /// </summary>
        private void CoverageWrite(IndexState state, bool ready)
        {
            Guid epoch = Guid.NewGuid();
            AtomicJsonFile.Write(CoveragePath, new Coverage { Epoch = epoch, Ready = ready });
            state.Epoch = epoch; state.Ready = ready;
        }
        /// <summary>
        /// Used for files derived from group files, which can be rebuilt. A leftover .pending means
        /// an interrupted write, so the current file goes to AtomicJsonFile.Quarantine and the
        /// pending copy is discarded rather than completed.
        /// </summary>
        private static void RepairDerivedPending(string path)
        {
            if (!File.Exists(path + ".pending"))
            {
                return;
            }
            AtomicJsonFile.Quarantine(path);
            File.Delete(path + ".pending");
        }
        /// <summary>
        /// The .pending copy is deleted first, then the file and its .bak.
        /// </summary>
        private void ClearTransaction()
        {
            foreach (var file in new[] { TransactionPath + ".pending", TransactionPath, TransactionPath + ".bak" })
                if (File.Exists(file)) File.Delete(file);
        }
        /// <summary>
        /// Ready is cleared before the marker exists, so this process stops trusting the index even
        /// if creating the marker fails.
        /// </summary>
        private WriterMarker BeginMarker(IndexState state)
        {
            state.Ready = false;
            Directory.CreateDirectory(WriterDirectory);
            return new WriterMarker(Path.Combine(WriterDirectory, Guid.NewGuid().ToString("N") + ".lock"));
        }
        /// <summary>
        /// Once the disabled file exists, Disabled stays true and RecoverIndex returns false at
        /// once, so lookups for this directory keep using the full scan. The byte is flushed so the
        /// marker survives a crash.
        /// </summary>
        private void DisableIndexPermanently(IndexState state)
        {
            state.Ready = false;
            if (File.Exists(DisabledPath) || Directory.Exists(DisabledPath)) { return; }
            using (var stream = new FileStream(
                DisabledPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                stream.WriteByte(1); stream.Flush(true);
            }
        }
        /// <summary>
        /// Loads a child's entry file and checks it against the root group it names. The entry must
        /// be for this child, with non-empty ids and a non-negative revision, and must equal
        /// expected when one is given. The root must carry the same group id, a revision at least
        /// the entry's, and still list the child; for an entry at revision 5, a root at 7 passes
        /// and a root at 4 throws.
        /// </summary>
        private PrebillGroup ReadIndexed(Guid id, ChildEntry expected = null)
        {
            ChildEntry entry = AtomicJsonFile.Read<ChildEntry>(ChildPath(id), false);
            if (entry == null || entry.Child != id || entry.Root == Guid.Empty || entry.Group == Guid.Empty
                || entry.Revision < 0 || expected != null
                && (entry.Root != expected.Root || entry.Group != expected.Group
                    || entry.Revision != expected.Revision))
            { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
            PrebillGroup group = Read(entry.Root);
            if (group == null || group.GroupId != entry.Group || group.Revision < entry.Revision
                || group.NativeChildren == null || !group.NativeChildren.Contains(id))
            { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
            return group;
        }
        /// <summary>
        /// Returns the root group that lists id as a native child, or null. The fast path runs only
        /// when memory and coverage agree on a ready epoch, nothing is disabled and no transaction
        /// is pending; coverage is read again afterwards, so a concurrent rewrite voids the answer.
        /// Any failure or change clears Ready and falls back to scanning every group.
        /// </summary>
        public PrebillGroup FindNativeChild(Guid id)
        {
            IndexState state = State;
            lock (state.Gate)
            {
                Coverage before = ReadCoverage();
                if (state.Ready && !Disabled && before != null && before.Ready && before.Epoch == state.Epoch && !Dirty)
                {
                    try
                    {
                        PrebillGroup indexed;
                        ChildEntry entry;
                        indexed = state.Children.TryGetValue(id, out entry) ? ReadIndexed(id, entry) : null;
                        Coverage after;
                        // An id missing from the index counts as unknown only if it is not itself
                        // a root whose group lists itself or has no child list; that case throws
                        // and sends the lookup to the scan.
                        if (indexed == null)
                        {
                            PrebillGroup own = Read(id);
                            if (own != null && (own.NativeChildren == null || own.NativeChildren.Contains(id)))
                            { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
                        }
                        after = ReadCoverage();
                        if (after != null && after.Ready && after.Epoch == before.Epoch && !Disabled && !Dirty)
                        { return indexed; }
                    }
                    catch { }
                }
                state.Ready = false;
            }
            // SingleOrDefault throws when two groups claim the same child, so a duplicate surfaces
            // as an error instead of an arbitrary pick.
            return LegacyGroupsForLookup(id).SingleOrDefault(x => x.NativeChildren.Contains(id));
        }
        /// <summary>
        /// Rebuilds every child entry from the group files and returns true only when coverage ends
        /// ready. It claims the index lock and every leftover writer marker, marks coverage not
        /// ready, and rejects any child listed by two groups. It deletes the entry of a child no
        /// group lists only when the recorded transaction explains the removal; anything else
        /// leaves the index not ready and returns false.
        /// </summary>
        internal static bool RecoverIndex(string directory)
        {
            var journal = new PrebillJournal(directory);
            IndexState state = journal.State;
            lock (state.Gate)
            {
                state.Ready = false;
                WriterMarker recoveryMarker = null;
                Dictionary<string, FileStream> staleMarkers =
                    new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    Directory.CreateDirectory(directory); 
                    if (File.Exists(journal.DisabledPath) || Directory.Exists(journal.DisabledPath))
                    { return false; }
                    recoveryMarker = journal.BeginMarker(state);
                    Directory.CreateDirectory(journal.IndexDirectory);
                    using (var lockStream = new FileStream(Path.Combine(journal.IndexDirectory, "index.lock"),
                                                           FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Opening each other marker with FileShare.None fails while its writer
                        // still holds it, which aborts recovery instead of taking over a running
                        // update.
                        foreach (string marker in Directory.GetFiles(journal.WriterDirectory, "*.lock")
                                                 .Where(x => x != recoveryMarker.Path))
                        {
                            staleMarkers.Add(marker, new FileStream(
                                marker, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
                        }
                        RepairDerivedPending(journal.CoveragePath);
                        journal.CoverageWrite(state, false);
                        PrebillGroup[] values = journal.All().ToArray();
                        // ToDictionary throws on a repeated OrderId, which also ends recovery.
                        var groups = values.ToDictionary(x => x.OrderId);
                        var actual = new Dictionary<Guid, ChildEntry>();
                        foreach (PrebillGroup group in values)
                        {
                            if (group.NativeChildren == null || group.NativeChildren.Any(x => x == Guid.Empty)
                                || group.NativeChildren.Distinct().Count() != group.NativeChildren.Count)
                            { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
                            foreach (Guid child in group.NativeChildren)
                            {
                                if (actual.ContainsKey(child))
                                { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
                                actual.Add(child, new ChildEntry
                                {
                                    Child = child, Root = group.OrderId,
                                    Group = group.GroupId, Revision = group.Revision
                                });
                            }
                        }
                        IndexTransaction tx = null;
                        try { tx = AtomicJsonFile.Read<IndexTransaction>(journal.TransactionPath, false); }
                        catch { }
                        foreach (string id in Directory.GetFiles(journal.IndexDirectory).Select(Path.GetFileName)
                                 .Where(x => x.Contains(".json")).Select(x =>
                                         x.Substring(0, x.IndexOf(".json", StringComparison.Ordinal))).Distinct())
                        {
                            Guid child;
                            if (!Guid.TryParseExact(id, "N", out child) || actual.ContainsKey(child)) { continue; }
                            ChildEntry previous = AtomicJsonFile.Read<ChildEntry>(journal.ChildPath(child), false);
                            PrebillGroup owningGroup;
                            // An orphan entry is removed only if update.json names its root, lists
                            // the child as removed, and the root file already has that group id at
                            // the transaction's revision or later. For example, a save from
                            // revision 3 writes a transaction with revision 4; if the group file
                            // still reads 3, that write never landed and recovery fails.
                            if (previous == null || tx == null || previous.Root != tx.Root
                                || tx.Removed == null || !tx.Removed.Contains(child)
                                || !groups.TryGetValue(previous.Root, out owningGroup)
                                || owningGroup.GroupId != tx.Group || owningGroup.Revision < tx.Revision)
                            { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
                            AtomicJsonFile.Quarantine(journal.ChildPath(child));
                            foreach (string extra in new[] { "", ".pending", ".bak" })
                            { File.Delete(journal.ChildPath(child) + extra); }
                        }
                        foreach (ChildEntry entry in actual.Values)
                        {
                            RepairDerivedPending(journal.ChildPath(entry.Child));
                            AtomicJsonFile.Write(journal.ChildPath(entry.Child), entry);
                        }
                        // Memory is replaced only after every entry file has been written.
                        state.Children = actual;
                        // A marker that appeared after the claim belongs to a writer that started
                        // during recovery, so coverage is left not ready and that writer's result
                        // is not hidden.
                        if (Directory.GetFiles(journal.WriterDirectory, "*.lock").Any(
                            x => x != recoveryMarker.Path && !staleMarkers.ContainsKey(x)))
                        { return false; }
                        // Coverage is marked ready before the transaction is cleared; if the
                        // process stops between the two, Dirty still blocks the fast path and the
                        // next Save runs recovery again.
                        journal.CoverageWrite(state, true); journal.ClearTransaction();
                        // Stale markers are deleted only after coverage is ready, so until then
                        // Disabled keeps readers off the index.
                        foreach (KeyValuePair<string, FileStream> handle in staleMarkers)
                        { handle.Value.Dispose(); File.Delete(handle.Key); }
                        recoveryMarker.Complete();
                        return true;
                    }
                }
                catch
                {
                    state.Ready = false; return false;
                }
                finally
                {
                    // Handles are closed on every path, but stale marker files are deleted only on
                    // success, so after a failed recovery Disabled stays true until a later
                    // recovery claims them.
                    foreach (FileStream handle in staleMarkers.Values) { handle.Dispose(); }
                    try { if (recoveryMarker != null) { recoveryMarker.Complete(); } }
                    catch { state.Ready = false; }
                }
            }
        }
        /// <summary>
        /// Returns null when AtomicJsonFile.Read yields null. A group whose OrderId differs from
        /// the file name, has an empty GroupId or has no Parts, or any read error, sends the file
        /// to AtomicJsonFile.Quarantine and surfaces as the standard InvalidOperationException.
        /// </summary>
        public PrebillGroup Read(Guid id)
        {
            try
            {
                var group = AtomicJsonFile.Read<PrebillGroup>(PathFor(id), true);
                if (group == null) return null;
                if (group.OrderId != id || group.GroupId == Guid.Empty || group.Parts == null) throw new InvalidDataException();
                return group;
            }
            catch { AtomicJsonFile.Quarantine(PathFor(id)); throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
        }
        /// <summary>
        /// Lazily yields every group in the directory; a null read for a listed id throws, so a
        /// name that exists only as a sibling file is not skipped silently.
        /// </summary>
        public IEnumerable<PrebillGroup> All()
        {
            if (!Directory.Exists(directory)) yield break;
            foreach (var name in Directory.GetFiles(directory).Select(Path.GetFileName).Where(name => name.Contains(".json")).Select(name => name.Substring(0, name.IndexOf(".json", StringComparison.Ordinal))).Distinct())
            {
                Guid id; if (!Guid.TryParseExact(name, "N", out id)) continue;
                var value = Read(id);
                if (value == null) throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                yield return value;
            }
        }
        /// <summary>
        /// Writes a group under optimistic concurrency: the stored revision must equal
        /// group.Revision, and on success group.Revision is incremented to the stored value. When
        /// the child set or group id changes, the write is bracketed by an index transaction, so a
        /// crash leaves enough on disk for RecoverIndex. Every failure clears Ready and surfaces as
        /// the standard InvalidOperationException.
        /// </summary>
        public void Save(PrebillGroup group)
        {
            IndexState state = this.State;
            lock (state.Gate)
            try
            {
                Directory.CreateDirectory(directory);
                // A transaction left by an earlier write is settled first, so the one written
                // below does not replace its removal list.
                if (Dirty) RecoverIndex(directory);
                // The per-root lock file is held exclusively for the whole save, so other openers
                // of the same .lock file fail while it is held.
                using (new FileStream(PathFor(group.OrderId) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    PrebillGroup existing = Read(group.OrderId);
                    // With the stored file at revision 3, only a caller holding revision 3 may
                    // save, and the file then holds 4.
                    if (existing != null && existing.Revision != group.Revision) throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                    if (group.NativeChildren == null || group.NativeChildren.Any(x => x == Guid.Empty) || group.NativeChildren.Distinct().Count() != group.NativeChildren.Count) throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                    var previousChildren = existing == null ? new List<Guid>() : existing.NativeChildren ?? new List<Guid>();
                    // An unchanged child set needs no index work; the group id must also match
                    // unless there are no children, because each entry records the group id.
                    if (previousChildren.OrderBy(x => x).SequenceEqual(group.NativeChildren.OrderBy(x => x))
                        && (previousChildren.Count == 0 || existing.GroupId == group.GroupId))
                    {
                        long original = group.Revision;
                        group.Revision = checked(original + 1L);
                        try { AtomicJsonFile.Write(PathFor(group.OrderId), group); }
                        catch { group.Revision = original; throw; }
                        return;
                    }
                    Coverage coverage = ReadCoverage();
                    bool indexed = state.Ready && !Disabled
                                   && coverage != null && coverage.Ready
                                   && coverage.Epoch == state.Epoch && !Dirty;
                    // When the index is trusted, a new child already mapped to another root is
                    // rejected before anything is written.
                    if (indexed && group.NativeChildren.Any(x =>
                    { ChildEntry other; return state.Children.TryGetValue(x, out other) && other.Root != group.OrderId; }))
                    { throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
                    var removed = (existing == null ? new List<Guid>() : existing.NativeChildren ?? new List<Guid>())
                        .Except(group.NativeChildren).ToList();
                    // Revision is the value the group will carry after this save, which
                    // RecoverIndex compares against the group file.
                    var transaction = new IndexTransaction
                    {
                        Root = group.OrderId, Group = group.GroupId,
                        Revision = checked(group.Revision + 1L), Removed = removed
                    };
                    WriterMarker marker = null;
                    // If no marker can be created, the index is disabled for good, since a crash
                    // mid-update could then go undetected; the group itself is still saved.
                    try { marker = this.BeginMarker(state); }
                    catch
                    {
                        DisableIndexPermanently(state);
                        indexed = false;
                    }
                    FileStream lockStream = null;
                    bool transactionCreated = false;
                    try
                    {
                        // Throwing here sends the missing-marker case through the same catch,
                        // which leaves indexed false.
                        if (marker == null) { throw new IOException(); }
                        Directory.CreateDirectory(IndexDirectory);
                        lockStream = new FileStream(Path.Combine(IndexDirectory, "index.lock"),
                                   FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                        // The transaction is written before coverage is marked not ready, and both
                        // before the group file, so a crash after the group write finds Dirty or
                        // coverage that is not ready.
                        RepairDerivedPending(TransactionPath);
                        AtomicJsonFile.Write(TransactionPath, transaction);
                        RepairDerivedPending(CoveragePath);
                        CoverageWrite(state, false); transactionCreated = true;
                    }
                    catch { if (lockStream != null) lockStream.Dispose(); lockStream = null; indexed = false; }
                    long previousRevision = group.Revision;
                    group.Revision = checked(previousRevision + 1L);
                    try
                    {
                        // Revision is restored if the write fails, so the caller can retry with
                        // the same object.
                        try { AtomicJsonFile.Write(PathFor(group.OrderId), group); }
                        catch
                        { group.Revision = previousRevision; throw; }
                        // Without a trusted index and a recorded transaction, only the group file
                        // changes; the leftover transaction, marker or disabled file then keeps
                        // lookups on the full scan.
                        if (indexed && transactionCreated)
                        {
                            try
                            {
                                // Entries for dropped children are deleted before the new entries
                                // are written.
                                foreach (Guid child in removed)
                                { AtomicJsonFile.Quarantine(ChildPath(child));
                                  foreach (string extra in new[] { "", ".pending", ".bak" })
                                  { File.Delete(ChildPath(child) + extra); }
                                  state.Children.Remove(child); }
                                foreach (Guid child in group.NativeChildren) {
                                    var entry = new ChildEntry { Child = child, Root = group.OrderId,
                                        Group = group.GroupId, Revision = group.Revision };
                                    RepairDerivedPending(ChildPath(child));
                                    AtomicJsonFile.Write(ChildPath(child), entry); state.Children[child] = entry; }
                                // Only this complete path deletes the marker; on any earlier exit
                                // the finally block just closes it, leaving the file so Disabled
                                // stays true until recovery.
                                CoverageWrite(state, true); ClearTransaction();
                                marker.Complete();
                            }
                            catch { state.Ready = false; }
                        }
                    }
                    finally { lockStream?.Dispose(); marker?.Dispose(); }
                }
            }
            catch { state.Ready = false; throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); }
        }
    }
}
