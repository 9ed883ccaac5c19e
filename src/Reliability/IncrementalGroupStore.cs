/*
 * Stores a list of SwipData rows as a root document that points at one of two alternating base
 * files, plus up to 128 per-key overlay files in a sibling directory, so a change to one group of
 * rows can be written without rewriting the whole base. Load takes an exclusive lock file, either
 * migrates a legacy single-file list or rebuilds the merged projection from base and overlays, and
 * then claims the store by rewriting the root with a new owner id and generation. Save, SaveGroup
 * and ReplacePersisted each take the lock and check that the on-disk root still matches the
 * in-memory root and owner before writing a fresh base or only the changed overlays. A transaction
 * marker file makes every read fail while a multi-file commit is unfinished. In-memory indexes and
 * byte counters mirror the last loaded or written state, and static helpers validate or export a
 * store without claiming it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class IncrementalGroupStore
    {
        /// <summary>
        /// Tag written into every root; ReadRoot rejects any root that carries a different tag.
        /// </summary>
        private const string Protocol = "swip-order-groups-v2-slots";

        /// <summary>
        /// Upper bound for Root.OverlayCount. ReadRoot rejects larger counts, and SaveGroup falls
        /// back to a full save when a new key would need slot 128 or higher.
        /// </summary>
        private const int MaximumOverlaySlots = 128;

        /// <summary>
        /// Overlay digest for a root with no overlays. Migrate, SaveFull and ReplacePersisted reset
        /// the root to it, and LoadProjection starts its Toggle fold from it.
        /// </summary>
        private const string EmptyDigest = "0000000000000000000000000000000000000000000000000000000000000000";

        /// <summary>
        /// Full path of the root document. Bases, the lock, backups and staged files are all named
        /// by appending a suffix to it.
        /// </summary>
        private readonly string path;

        /// <summary>
        /// Directory that holds the overlay files, one per slot, named by GroupPath.
        /// </summary>
        private readonly string directory;

        /// <summary>
        /// Barrier marker. While it exists, CheckBarrier fails every read, so a half-finished
        /// multi-file write is never loaded as if it were complete.
        /// </summary>
        private readonly string transaction;

        /// <summary>
        /// Random id for this instance. Load writes it as the root's OwnerEpoch and publishes it in
        /// Owners, and RequireCurrent and RequireDiskOwner compare against it, so only the instance
        /// that last loaded a path may write.
        /// </summary>
        private readonly string owner;

        /// <summary>
        /// Maps orderId to the row's position in the merged projection. It is filled only when the
        /// rows are selectable.
        /// </summary>
        private readonly Dictionary<Guid, long> positions = new Dictionary<Guid, long>();

        /// <summary>
        /// Maps orderId to the group key under which the row was last persisted, in the base or an
        /// overlay. SaveGroup uses it to find the keys whose old rows must be superseded.
        /// </summary>
        private readonly Dictionary<Guid, Guid> persistedKeys = new Dictionary<Guid, Guid>();

        /// <summary>
        /// Maps a group key to the base-row indexes that have that key, as computed by ResetIndex.
        /// An overlay for that key must list exactly these positions, and the projection hides them
        /// once they are covered.
        /// </summary>
        private readonly Dictionary<Guid, long[]> baseCoverage = new Dictionary<Guid, long[]>();

        /// <summary>
        /// Maps a group key to the slot, revision and file length of its current overlay. SaveGroup
        /// reuses the slot, increments the revision and adjusts overlayBytes by the length.
        /// </summary>
        private readonly Dictionary<Guid, ValueTuple<int, long, int>> registrations = new Dictionary<Guid, ValueTuple<int, long, int>>();

        /// <summary>
        /// Guards Owners, which every instance in the process shares.
        /// </summary>
        private static readonly object OwnersGate = new object();

        /// <summary>
        /// Maps a full root path, compared case-insensitively, to the owner id of the instance that
        /// last claimed it in this process.
        /// </summary>
        private static readonly Dictionary<string, string> Owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Root as last read or written by this instance. RequireDiskOwner compares the on-disk
        /// root with it field by field.
        /// </summary>
        private Root root;

        /// <summary>
        /// True when every base row has a non-empty, distinct orderId. When false, no per-row
        /// indexes are built, SaveGroup falls back to SaveFull, and any overlay on disk makes
        /// LoadProjection fail.
        /// </summary>
        private bool selectable;

        /// <summary>
        /// Length of the active base file. SaveGroup adds it to the overlay total to keep the store
        /// at or below 32 MiB.
        /// </summary>
        private long baseBytes;

        /// <summary>
        /// Sum of the lengths of all registered overlay files.
        /// </summary>
        private long overlayBytes;

        /// <summary>
        /// Only derives paths and a fresh owner id; nothing is read or written until another method
        /// runs.
        /// </summary>
        internal IncrementalGroupStore(string file)
        {
            path = Path.GetFullPath(file);
            directory = path + ".groups-v2";
            transaction = path + ".groups-transaction.pending";
            owner = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// One error type and message for every failed check, so callers see the same failure
        /// whichever check tripped.
        /// </summary>
        private static InvalidOperationException Invalid()
        {
            return new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
        }

        /// <summary>
        /// slot is "a" or "b", the only ActiveBase values that ReadRoot accepts.
        /// </summary>
        private string BasePath(string slot)
        {
            return path + ".base-" + slot + ".json";
        }

        /// <summary>
        /// Slots are zero-padded to eight digits; for example, slot 7 becomes 00000007.json inside
        /// directory.
        /// </summary>
        private string GroupPath(int slot)
        {
            return Path.Combine(directory, slot.ToString("D8", CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// Accepts only a 32-character "N" Guid that is not Guid.Empty. The round-trip comparison
        /// rejects uppercase input because ToString("N") emits lowercase.
        /// </summary>
        private static bool Canonical(string value)
        {
            return Guid.TryParseExact(value, "N", out Guid parsed) && parsed != Guid.Empty && value == parsed.ToString("N");
        }

        /// <summary>
        /// Requires exactly 64 lowercase hex characters; null, uppercase or a wrong length fails.
        /// </summary>
        private static bool Digest(string value)
        {
            return value != null && value.Length == 64 && value.All(x => (x >= '0' && x <= '9') || (x >= 'a' && x <= 'f'));
        }

        /// <summary>
        /// FileShare.None means a second writer, in this or another process, cannot open the lock
        /// until the returned stream is disposed. Callers hold it in a using block for the whole
        /// operation.
        /// </summary>
        private FileStream Lease()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string lease = path + ".writer.lock";
            return new FileStream(lease, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Convenience overload for the write paths, where the payload hash is not needed and
        /// inspection is off.
        /// </summary>
        private Root ReadRoot()
        {
            return ReadRoot(out string discard, false);
        }

        /// <summary>
        /// Checks the barrier first, then requires every root field to be well formed and in range.
        /// payloadHash returns the hash from AtomicJsonFile so callers can tell whether two reads
        /// saw the same root.
        /// </summary>
        private Root ReadRoot(out string payloadHash, bool inspection = false)
        {
            CheckBarrier();
            Root parsed = AtomicJsonFile.ReadStoreRoot<Root>(path, out payloadHash, inspection);
            if (parsed == null || parsed.Protocol != Protocol || !Canonical(parsed.StoreId)
                || !Canonical(parsed.OwnerEpoch) || !Canonical(parsed.BaseGeneration)
                || (parsed.ActiveBase != "a" && parsed.ActiveBase != "b") || !Digest(parsed.BaseSha256)
                || parsed.Generation < 1 || parsed.NextPosition < 0 || parsed.OverlayCount < 0
                || parsed.OverlayCount > MaximumOverlaySlots || !Digest(parsed.OverlayDigest))
            {
                throw Invalid();
            }
            return parsed;
        }

        /// <summary>
        /// Checks a store without claiming it or writing anything. A non-v2 file passes only if no
        /// v2 files exist beside it and it reads as JSON. A v2 store passes only if its full
        /// projection loads consistently.
        /// </summary>
        internal static bool ValidateSharedStore(string file)
        {
            IncrementalGroupStore store = new IncrementalGroupStore(file);
            store.CheckBarrier();
            if (!store.IsStoreRoot(true))
            {
                store.RequireLegacyAuthority();
                Newtonsoft.Json.Linq.JToken legacyAuthority = AtomicJsonFile.Inspect<Newtonsoft.Json.Linq.JToken>(store.path, true);
                // Rechecks the barrier after the read, so a commit that started during the
                // inspection is not reported as valid.
                store.CheckBarrier();
                return legacyAuthority != null;
            }
            store.InspectProjection();
            return true;
        }

        /// <summary>
        /// Reads the root, builds the projection, then reads the root again. Differing hashes mean
        /// a writer replaced the root in between, and a pending overlay means a write is
        /// unfinished; either case throws.
        /// </summary>
        private List<SwipData> InspectProjection()
        {
            Root first = ReadRoot(out string firstHash, true);
            List<SwipData> result = LoadProjection(first, true);
            ReadRoot(out string secondHash, true);
            if (firstHash != secondHash || HasPendingOverlays(first))
                throw Invalid();
            CheckBarrier();
            return result;
        }

        /// <summary>
        /// Copies the current projection of source into a new destination file. The destination
        /// must lie outside the source's folder and must not exist as a file, pending file, backup
        /// or directory, and neither path may pass through a reparse point.
        /// </summary>
        internal static void ExportLegacySnapshot(string source, string destination)
        {
            IncrementalGroupStore store = new IncrementalGroupStore(source);
            string target = Path.GetFullPath(destination);
            string folder = Path.GetDirectoryName(store.path);
            // Appending one separator keeps a sibling folder whose name only starts with the same
            // text from being treated as inside the folder.
            string prefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar.ToString();
            if (target.Equals(folder, StringComparison.OrdinalIgnoreCase) || target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    || HasFileEvidence(target) || Directory.Exists(target))
                throw Invalid();
            RequireUnlinkedDirectory(folder);
            RequireUnlinkedDirectory(Path.GetDirectoryName(target));
            string lease = store.path + ".writer.lock";
            if (IsLink(store.path) || IsLink(lease))
                throw Invalid();
            // FileMode.Open requires an existing lock file, and FileShare.None keeps any writer
            // out for the whole export.
            using (new FileStream(lease, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                List<SwipData> data = store.InspectProjection();
                // Rereads the file just written and compares its row count and hash with what was
                // written.
                string writtenHash = AtomicJsonFile.WriteNewWithHash<List<SwipData>>(target, data);
                List<SwipData> written = AtomicJsonFile.ReadWithHash<List<SwipData>>(target, out string readHash, true);
                if (written == null || written.Count != data.Count || writtenHash != readHash)
                    throw Invalid();
            }
        }

        /// <summary>
        /// Walks from path up to the volume root; each ancestor must exist and must not be a
        /// reparse point.
        /// </summary>
        private static void RequireUnlinkedDirectory(string path)
        {
            for (DirectoryInfo item = new DirectoryInfo(path); item != null; item = item.Parent)
            {
                if (!item.Exists || IsLink(item.FullName))
                    throw Invalid();
            }
        }

        private static bool IsLink(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// An existing marker means a multi-file commit was interrupted or is still running, so
        /// reading is refused until the marker is cleared.
        /// </summary>
        private void CheckBarrier()
        {
            if (File.Exists(transaction))
                throw Invalid();
        }

        /// <summary>
        /// Decides whether path holds a v2 root, meaning SchemaVersion equals 2. A leftover root
        /// .pending file or a root over 32 MiB throws. A missing file, non-object JSON or an absent
        /// SchemaVersion returns false. Inspection reads go through the size-bounded reader.
        /// </summary>
        private bool IsStoreRoot(bool inspection = false)
        {
            if (File.Exists(path + ".pending"))
                throw Invalid();
            if (!File.Exists(path))
                return false;
            if (new FileInfo(path).Length > 32L * 1024 * 1024)
                throw Invalid();
            string parseText = inspection
                ? AtomicJsonFile.ReadInspectionText(path, 32 * 1024 * 1024)
                : File.ReadAllText(path);
            Newtonsoft.Json.Linq.JObject document = Newtonsoft.Json.Linq.JToken.Parse(parseText) as Newtonsoft.Json.Linq.JObject;
            if (document == null)
                return false;
            try
            {
                // A SchemaVersion value that cannot convert to int raises one of the caught
                // exceptions. It is reported as the store error with the original exception kept
                // as the inner exception.
                int? schema = (int?)document["SchemaVersion"];
                return schema.GetValueOrDefault() == 2;
            }
            catch (Exception exception) when (
                exception is ArgumentException
                || exception is FormatException
                || exception is OverflowException)
            {
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.", exception);
            }
        }

        /// <summary>
        /// Looks for a .pending file or directory beside each overlay slot that the root counts.
        /// </summary>
        private bool HasPendingOverlays(Root authority)
        {
            for (int slot = 0; slot < authority.OverlayCount; slot++)
            {
                string pending = GroupPath(slot) + ".pending";
                if (File.Exists(pending) || Directory.Exists(pending))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fails once another instance in this process has loaded the same path and replaced this
        /// instance's owner id.
        /// </summary>
        internal void RequireCurrent()
        {
            lock (OwnersGate)
            {
                if (!Owners.TryGetValue(path, out string value) || value != owner)
                    throw Invalid();
            }
        }

        /// <summary>
        /// Extends RequireCurrent to the disk. The on-disk root must carry this owner id and match
        /// the in-memory root in every field except Protocol, and the active base must exist
        /// without a pending sibling. As a result, any write by another instance or process since
        /// this instance's last commit throws before anything is written.
        /// </summary>
        private void RequireDiskOwner()
        {
            RequireCurrent();
            Root disk = ReadRoot();
            if (disk.OwnerEpoch != owner || disk.StoreId != root.StoreId
                    || disk.Generation != root.Generation || disk.BaseGeneration != root.BaseGeneration
                    || disk.ActiveBase != root.ActiveBase || disk.BaseSha256 != root.BaseSha256
                    || disk.NextPosition != root.NextPosition || disk.OverlayCount != root.OverlayCount
                    || disk.OverlayDigest != root.OverlayDigest)
                throw Invalid();
            string active = BasePath(disk.ActiveBase);
            if (!File.Exists(active) || File.Exists(active + ".pending"))
                throw Invalid();
        }

        private void PublishOwner()
        {
            lock (OwnersGate)
            {
                Owners[path] = owner;
            }
        }

        /// <summary>
        /// Runs under the lock. It either migrates a legacy file or loads the v2 projection and
        /// claims the store. The claim writes a copy of the root with this owner id and Generation
        /// plus one under a unique name, then swaps it in with File.Replace and keeps the old root
        /// as .bak. The in-memory root and Owners change only after the swap succeeds.
        /// </summary>
        internal List<SwipData> Load()
        {
            using (Lease())
            {
                CheckBarrier();
                if (!IsStoreRoot())
                    return Migrate();

                root = ReadRoot();
                // The projection is loaded before the claim, so a corrupt store throws without the
                // root being rewritten.
                List<SwipData> result = LoadProjection(root);
                Root opened = root.Copy();
                opened.OwnerEpoch = owner;
                opened.Generation += 1;
                string replacement = path + ".owner-" + Guid.NewGuid().ToString("N");
                AtomicJsonFile.WriteStoreRoot(replacement, opened);
                FaultPoints.Hit("groups.owner-before-claim");
                File.Replace(replacement, path, path + ".bak");
                root = opened;
                PublishOwner();
                FaultPoints.Hit("groups.owner-claimed");
                return result;
            }
        }

        /// <summary>
        /// The file counts as present if the file itself, its .pending or its .bak exists.
        /// </summary>
        private static bool HasFileEvidence(string file)
        {
            return File.Exists(file) || File.Exists(file + ".pending") || File.Exists(file + ".bak");
        }

        /// <summary>
        /// A slot is unusable if a pending file or directory exists, or if the slot name or its
        /// .bak is a directory. A plain slot file alone does not count, because reused slots are
        /// overwritten.
        /// </summary>
        private static bool SlotOccupied(string file)
        {
            string pending = file + ".pending";
            return File.Exists(pending) || Directory.Exists(pending) || Directory.Exists(file) || Directory.Exists(file + ".bak");
        }

        /// <summary>
        /// Migration is allowed only when there is no overlay directory, no base file in either
        /// slot and no earlier legacy copy in any form. This keeps migration from overwriting a
        /// partial v2 store.
        /// </summary>
        private void RequireLegacyAuthority()
        {
            if (Directory.Exists(directory) || File.Exists(directory)
                    || HasFileEvidence(BasePath("a")) || HasFileEvidence(BasePath("b"))
                    || HasFileEvidence(path + ".legacy-v1"))
                throw Invalid();
        }

        /// <summary>
        /// Converts a legacy list file into a v2 store. Base "a" holds all rows at positions 0 to
        /// n-1, and the root has no overlays. The legacy file and its .bak are copied aside first,
        /// and base then root are written inside a barrier, so an interruption leaves the marker
        /// and later reads refuse the store.
        /// </summary>
        private List<SwipData> Migrate()
        {
            RequireLegacyAuthority();
            // A missing or null legacy list migrates as an empty store.
            List<SwipData> data = AtomicJsonFile.Read<List<SwipData>>(path, true) ?? new List<SwipData>();
            root = new Root
            {
                Protocol = Protocol,
                StoreId = Guid.NewGuid().ToString("N"),
                OwnerEpoch = owner,
                BaseGeneration = Guid.NewGuid().ToString("N"),
                ActiveBase = "a",
                Generation = 1,
                NextPosition = data.Count,
                OverlayCount = 0,
                OverlayDigest = EmptyDigest
            };
            // Both documents are prepared before any file is touched, so serialisation or size
            // errors abort with nothing written. PrepareBase also fills root.BaseSha256, which the
            // root document must include, so it must run first.
            AtomicJsonFile.PreparedDocument base0 = PrepareBase(root, data, false);
            AtomicJsonFile.PreparedDocument preparedRoot = PrepareRoot(root);
            // File.Copy without overwrite throws if a copy already exists; RequireLegacyAuthority
            // has already checked for one.
            if (File.Exists(path))
                File.Copy(path, path + ".legacy-v1");
            if (File.Exists(path + ".bak"))
                File.Copy(path + ".bak", path + ".legacy-v1.bak");
            BeginTransaction(Array.Empty<Guid>());
            AtomicJsonFile.WritePrepared(BasePath("a"), base0, true, false);
            FaultPoints.Hit("groups.migration-base-committed");
            // The root is written after the base so it never points at a base that is not yet on
            // disk.
            AtomicJsonFile.WritePrepared(path, preparedRoot, false, false);
            PublishOwner();
            FaultPoints.Hit("groups.migration-root-committed");
            // The marker is removed only after both files are committed.
            File.Delete(transaction);
            FaultPoints.Hit("groups.barrier-cleared");
            ResetIndex(data);
            baseBytes = base0.Length;
            return data;
        }

        /// <summary>
        /// Builds the visible row list from the base rows whose positions no overlay covers, plus
        /// every overlay row, ordered by position. Each overlay must belong to this store and base
        /// generation, list exactly the base positions of its key and use positions below
        /// NextPosition. The XOR of the per-key contributions must equal the root's digest. With
        /// inspection set, registrations and the byte counters are not filled.
        /// </summary>
        private List<SwipData> LoadProjection(Root authority, bool inspection = false)
        {
            string basePath = BasePath(authority.ActiveBase);
            Base basis = AtomicJsonFile.ReadStoreBase<Base>(basePath, out string basisSha, inspection);
            if (basis == null || basis.Rows == null || basis.StoreId != authority.StoreId
                    || basis.BaseGeneration != authority.BaseGeneration || basisSha != authority.BaseSha256
                    || authority.NextPosition < basis.Rows.Count)
                throw Invalid();
            // ResetIndex derives baseCoverage and selectable from the base alone, and the overlay
            // checks below rely on both. It also clears registrations before they are refilled.
            ResetIndex(basis.Rows);
            if (!inspection)
                baseBytes = new FileInfo(basePath).Length;

            List<Group> overlays = new List<Group>();
            HashSet<Guid> covered = new HashSet<Guid>();
            string digest = EmptyDigest;
            for (int slot = 0; slot < authority.OverlayCount; slot++)
            {
                string overlayPath = GroupPath(slot);
                if (Directory.Exists(overlayPath + ".pending"))
                    throw Invalid();
                Group g = AtomicJsonFile.ReadStoreOverlay<Group>(overlayPath, inspection);
                if (g == null || g.StoreId != authority.StoreId || !Canonical(g.Key)
                        || g.BaseGeneration != authority.BaseGeneration || g.Revision < 1)
                    throw Invalid();
                Guid key = Guid.ParseExact(g.Key, "N");
                if (!covered.Add(key) || g.Rows == null || g.CoveredBasePositions == null)
                    throw Invalid();
                // For example, if base rows 2 and 5 share key K, an overlay for K must list
                // exactly [2, 5]. An overlay for a key absent from the base must list none.
                long[] expected = baseCoverage.TryGetValue(key, out long[] prior) ? prior : Array.Empty<long>();
                if (!g.CoveredBasePositions.SequenceEqual(expected)
                        || g.Rows.Any(x => x == null || x.Item == null || x.Item.orderId == Guid.Empty
                            || StoredGroupClosure.Key(x.Item) != key || x.Position < 0 || x.Position >= authority.NextPosition))
                    throw Invalid();
                overlays.Add(g);
                // XOR does not depend on order, so slots can be read in any order. covered rejects
                // duplicates, so each key is folded in only once.
                digest = Toggle(digest, Contribution(authority, key));
                if (!inspection)
                {
                    // The checked cast throws OverflowException for an overlay larger than
                    // int.MaxValue bytes.
                    int length = checked((int)new FileInfo(overlayPath).Length);
                    registrations.Add(key, new ValueTuple<int, long, int>(slot, g.Revision, length));
                    overlayBytes += length;
                }
            }
            if (covered.Count != authority.OverlayCount || digest != authority.OverlayDigest)
                throw Invalid();
            // Overlays depend on row identity, so a base with null, empty or repeated orderIds
            // cannot have any.
            if (overlays.Count != 0 && !selectable)
                throw Invalid();

            // Each base position may be hidden by at most one overlay.
            HashSet<long> claimed = new HashSet<long>();
            foreach (Group g in overlays)
                foreach (long item in g.CoveredBasePositions)
                    if (!claimed.Add(item))
                        throw Invalid();
            SortedDictionary<long, SwipData> rows = new SortedDictionary<long, SwipData>();
            for (int item = 0; item < basis.Rows.Count; item++)
                if (!claimed.Contains(item))
                    rows.Add(item, basis.Rows[item]);
            foreach (Group g in overlays)
                foreach (Row row in g.Rows)
                {
                    // An overlay row may not reuse a position that is still shown from the base or
                    // already used by another overlay.
                    if (rows.ContainsKey(row.Position))
                        throw Invalid();
                    rows.Add(row.Position, row.Item);
                }
            List<SwipData> result = rows.Values.ToList();
            // After merging, the rows must again have non-empty, distinct orderIds.
            if (overlays.Count != 0)
                if (result.Any(x => x == null || x.orderId == Guid.Empty)
                        || result.Select(x => x.orderId).Distinct().Count() != result.Count)
                    throw Invalid();

            // Rebuilds positions and persistedKeys from the merged rows, so overlay rows are
            // indexed with their current keys and positions.
            positions.Clear();
            persistedKeys.Clear();
            if (selectable)
                foreach (KeyValuePair<long, SwipData> item in rows)
                {
                    positions.Add(item.Value.orderId, item.Key);
                    persistedKeys.Add(item.Value.orderId, StoredGroupClosure.Key(item.Value));
                }
            return result;
        }

        /// <summary>
        /// Rebuilds the indexes as if data were a fresh base: row i gets position i, its key, and
        /// its place in the per-key position lists. For example, rows with keys K, L, K give
        /// baseCoverage K→[0, 2] and L→[1]. Registrations and overlayBytes are cleared because a
        /// fresh base has no overlays. If any row is null, has an empty id or repeats an id,
        /// selectable becomes false and the maps stay empty.
        /// </summary>
        private void ResetIndex(IReadOnlyList<SwipData> data)
        {
            positions.Clear();
            persistedKeys.Clear();
            baseCoverage.Clear();
            registrations.Clear();
            overlayBytes = 0;
            selectable = data.All(x => x != null && x.orderId != Guid.Empty)
                && data.Select(x => x.orderId).Distinct().Count() == data.Count;
            if (!selectable)
                return;
            Dictionary<Guid, List<long>> coverage = new Dictionary<Guid, List<long>>();
            for (int position = 0; position < data.Count; position++)
            {
                SwipData row = data[position];
                Guid key = StoredGroupClosure.Key(row);
                positions.Add(row.orderId, position);
                persistedKeys.Add(row.orderId, key);
                if (!coverage.TryGetValue(key, out List<long> keyPositions))
                    coverage.Add(key, keyPositions = new List<long>());
                keyPositions.Add(position);
            }
            foreach (KeyValuePair<Guid, List<long>> item in coverage)
                baseCoverage.Add(item.Key, item.Value.ToArray());
        }

        /// <summary>
        /// CreateNew makes an existing marker throw instead of being overwritten. The marker is
        /// flushed to disk before any commit file is written. It holds the store id, the base
        /// generation, the current root generation and the sorted keys, one per line.
        /// </summary>
        private void BeginTransaction(IEnumerable<Guid> keys)
        {
            CheckBarrier();
            List<string> ordered = keys.Select(key => key.ToString("N")).OrderBy(key => key, StringComparer.Ordinal).ToList();
            byte[] bytes = Encoding.UTF8.GetBytes(root.StoreId + "\n" + root.BaseGeneration + "\n" + root.Generation.ToString() + "\n" + string.Join("\n", ordered));
            using (FileStream stream = new FileStream(transaction, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) asks the OS to write the bytes through to the disk, not just to its
                // cache.
                stream.Flush(true);
            }
            FaultPoints.Hit("groups.barrier-flushed");
        }

        /// <summary>
        /// Produces a per-key value bound to the store and base generation, so the same key under a
        /// new base contributes a different value. Toggle folds it into OverlayDigest.
        /// </summary>
        private static string Contribution(Root value, Guid key)
        {
            return AtomicJsonFile.Hash("swip-group-v2:" + value.StoreId + ":" + value.BaseGeneration + ":" + key.ToString("N"));
        }

        /// <summary>
        /// XORs two 64-digit hex strings byte by byte and returns lowercase hex. Toggling the same
        /// value twice restores the input, so adding a key and then removing it cancel out. For
        /// example, "0f" with "ff" gives "f0".
        /// </summary>
        private static string Toggle(string left, string right)
        {
            StringBuilder result = new StringBuilder(64);
            for (int index = 0; index < 64; index += 2)
            {
                byte value = (byte)(Convert.ToByte(left.Substring(index, 2), 16) ^ Convert.ToByte(right.Substring(index, 2), 16));
                result.Append(value.ToString("x2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// Always a full rewrite, done only after confirming this instance still owns the disk
        /// root. confirmedLocalExit pairs an orderId with an order id string and enables the
        /// isolated-exit path in SaveFull.
        /// </summary>
        internal void Save(List<SwipData> data, (Guid, string)? confirmedLocalExit = null)
        {
            using (Lease())
            {
                RequireDiskOwner();
                SaveFull(data, confirmedLocalExit);
            }
        }

        private static AtomicJsonFile.PreparedDocument PrepareRoot(Root authority)
        {
            AtomicJsonFile.PreparedDocument document = AtomicJsonFile.Prepare(authority, 2);
            AtomicJsonFile.RequireSize(document, false);
            return document;
        }

        /// <summary>
        /// Serialises a base for authority and stores its payload hash in authority.BaseSha256, so
        /// the root must be prepared after this call. When the base exceeds 32 MiB and
        /// checkLegacySize is set, the bare row list is size-checked first.
        /// </summary>
        private static AtomicJsonFile.PreparedDocument PrepareBase(Root authority, List<SwipData> data, bool checkLegacySize = true)
        {
            AtomicJsonFile.PreparedDocument document = AtomicJsonFile.Prepare(new Base { StoreId = authority.StoreId, BaseGeneration = authority.BaseGeneration, Rows = data }, 1);
            if (checkLegacySize && document.Length > 32 * 1024 * 1024)
                AtomicJsonFile.RequireSize(AtomicJsonFile.Prepare(data, 1), false);
            AtomicJsonFile.RequireSize(document, true);
            authority.BaseSha256 = document.PayloadHash;
            return document;
        }

        /// <summary>
        /// Writes data as a new base generation with no overlays. Normally the base is written over
        /// the active slot and then the root, inside a barrier. When confirmedLocalExit is given
        /// and the new base differs from the current projection only by that row's cashier exit,
        /// the base instead goes to the other slot through PublishIsolatedExit, without a barrier.
        /// </summary>
        private void SaveFull(List<SwipData> data, (Guid, string)? confirmedLocalExit = null)
        {
            Root next = root.Copy();
            // A new base generation invalidates every existing overlay, because LoadProjection
            // requires each overlay's BaseGeneration to match the root's.
            next.BaseGeneration = Guid.NewGuid().ToString("N");
            next.Generation += 1;
            next.NextPosition = data.Count;
            next.OverlayCount = 0;
            next.OverlayDigest = EmptyDigest;
            AtomicJsonFile.PreparedDocument document = PrepareBase(next, data);
            // The isolated path is taken only when no marker, root or active-base pending entry
            // exists as a directory and IsOnlyLocalExit confirms the change.
            if (confirmedLocalExit.HasValue && !Directory.Exists(transaction) && !Directory.Exists(path + ".pending")
                    && !Directory.Exists(BasePath(root.ActiveBase) + ".pending")
                    && IsOnlyLocalExit(confirmedLocalExit.Value, next, document))
            {
                // Writing to the inactive slot leaves the old base intact until the root switches
                // over.
                next.ActiveBase = root.ActiveBase == "a" ? "b" : "a";
                PublishIsolatedExit(next, document);
                ResetIndex(data);
                baseBytes = document.Length;
                return;
            }
            AtomicJsonFile.PreparedDocument rootDocument = PrepareRoot(next);
            BeginTransaction(Array.Empty<Guid>());
            AtomicJsonFile.WritePrepared(BasePath(next.ActiveBase), document, true, false);
            FaultPoints.Hit("groups.base-committed");
            AtomicJsonFile.WritePrepared(path, rootDocument, false, false);
            root = next;
            FaultPoints.Hit("groups.root-committed");
            File.Delete(transaction);
            FaultPoints.Hit("groups.barrier-cleared");
            ResetIndex(data);
            baseBytes = document.Length;
        }

        /// <summary>
        /// Returns true only when applying WithCashierExit to the matching row of the current
        /// projection reproduces the prepared base's payload hash. The row must exist, must not
        /// already be detached, and its order id must equal exit.Item2. Calling LoadProjection here
        /// also refreshes this instance's indexes and byte counters.
        /// </summary>
        private bool IsOnlyLocalExit((Guid, string) exit, Root next, AtomicJsonFile.PreparedDocument basis)
        {
            List<SwipData> current = LoadProjection(root);
            if (!selectable)
                return false;
            int index = current.FindIndex(row => row.orderId == exit.Item1);
            if (index < 0 || current[index].cashier_detached || current[index].order?.Id != exit.Item2)
                return false;
            current[index] = current[index].WithCashierExit();
            return AtomicJsonFile.Prepare(new Base { StoreId = next.StoreId, BaseGeneration = next.BaseGeneration, Rows = current }, 1).PayloadHash == basis.PayloadHash;
        }

        /// <summary>
        /// Stages base and root under fixed names, then swaps each one in with File.Replace,
        /// keeping .bak copies, or uses File.Move when the slot file is missing. The base lands in
        /// the inactive slot first, so until the root is replaced, the old root still points at the
        /// unchanged old base.
        /// </summary>
        private void PublishIsolatedExit(Root next, AtomicJsonFile.PreparedDocument basis)
        {
            AtomicJsonFile.PreparedDocument rootDocument = PrepareRoot(next);
            string basePath = BasePath(next.ActiveBase);
            if (File.Exists(basePath + ".pending") || Directory.Exists(basePath + ".pending"))
                throw Invalid();
            string stagedBase = path + ".exit-full-base";
            string stagedRoot = path + ".exit-full-root";
            // Clears leftovers from an earlier staged attempt; File.Delete does nothing for a
            // missing file.
            File.Delete(stagedBase);
            File.Delete(stagedBase + ".pending");
            File.Delete(stagedRoot);
            File.Delete(stagedRoot + ".pending");
            AtomicJsonFile.WritePrepared(stagedBase, basis, true, false);
            if (File.Exists(basePath))
                File.Replace(stagedBase, basePath, basePath + ".bak");
            else
                File.Move(stagedBase, basePath);
            AtomicJsonFile.WritePrepared(stagedRoot, rootDocument, false, false);
            FaultPoints.Hit("groups.exit-full-before-root-replace");
            File.Replace(stagedRoot, path, path + ".bak");
            root = next;
        }

        /// <summary>
        /// Saves only the groups touched by ids, writing one overlay file per affected key. It
        /// falls back to SaveFull when rows are not selectable, when ids are missing or include an
        /// empty id, when selection fails, when a row of an unchanged key has no position, when
        /// positions are out of order, when no slot is free, when an overlay exceeds 512 KiB, or
        /// when the projected total exceeds 32 MiB.
        /// </summary>
        internal void SaveGroup(List<SwipData> data, IEnumerable<Guid> ids)
        {
            HashSet<Guid> selected;
            Dictionary<Guid, long> assigned;
            HashSet<Guid> keys;
            using (Lease())
            {
                RequireDiskOwner();

                HashSet<Guid> requested = new HashSet<Guid>(ids ?? Array.Empty<Guid>());
                if (!selectable || requested.Count == 0 || requested.Contains(Guid.Empty))
                {
                    SaveFull(data);
                    return;
                }
                // Keys start from each requested row's last persisted key, so the new overlay
                // supersedes the row's old location even if its key has changed.
                SwipData[] items = data.ToArray();
                keys = new HashSet<Guid>();
                foreach (Guid id in requested)
                    if (persistedKeys.TryGetValue(id, out Guid known))
                        keys.Add(known);
                if (!StoredGroupClosure.TrySelect(items, requested, persistedKeys, keys, out selected))
                {
                    SaveFull(data);
                    return;
                }
                // Both the current and the persisted key of every selected row are added, so
                // moving a row between groups rewrites both groups.
                foreach (SwipData item in items.Where(x => selected.Contains(x.orderId)))
                {
                    keys.Add(StoredGroupClosure.Key(item));
                    if (persistedKeys.TryGetValue(item.orderId, out Guid persisted))
                        keys.Add(persisted);
                }
                if (keys.Count == 0)
                {
                    SaveFull(data);
                    return;
                }
                // A regular file where the overlay directory should be means no overlay can be
                // written. If the root already counts overlays, that state is inconsistent and
                // throws; otherwise the change is saved in full.
                if (File.Exists(directory))
                {
                    if (root.OverlayCount != 0)
                        throw Invalid();
                    SaveFull(data);
                    return;
                }
                // Every key that is already registered must still have its slot file, with no
                // pending or directory entries beside it, before anything is rewritten.
                foreach (Guid key in keys)
                    if (registrations.TryGetValue(key, out ValueTuple<int, long, int> registration))
                    {
                        string overlayPath = GroupPath(registration.Item1);
                        if (!File.Exists(overlayPath) || SlotOccupied(overlayPath))
                            throw Invalid();
                    }

                // Each row keeps its known position, and new rows, which must belong to changed
                // keys, take fresh positions from NextPosition. Positions must strictly increase
                // along data so that the merged projection, sorted by position, keeps the caller's
                // order. For example, known positions 0, 1 and 4 followed by a new row give that
                // row the current NextPosition, say 6, and NextPosition becomes 7. A row at
                // position 3 placed after position 4 would force a full save.
                Root next = root.Copy();
                assigned = new Dictionary<Guid, long>();
                long candidate = -1;
                foreach (SwipData item in items)
                {
                    bool changed = keys.Contains(StoredGroupClosure.Key(item));
                    if (!positions.TryGetValue(item.orderId, out long position))
                    {
                        if (!changed)
                        {
                            SaveFull(data);
                            return;
                        }
                        position = next.NextPosition++;
                    }
                    if (position <= candidate)
                    {
                        SaveFull(data);
                        return;
                    }
                    candidate = position;
                    if (changed)
                        assigned.Add(item.orderId, position);
                }
                List<ValueTuple<Guid, int, Group, AtomicJsonFile.PreparedDocument>> prepared = new List<ValueTuple<Guid, int, Group, AtomicJsonFile.PreparedDocument>>();
                long projectedBytes = overlayBytes;
                // Keys are processed in Guid order, so new slots are allocated in the same order
                // every time.
                foreach (Guid key in keys.OrderBy(x => x))
                {
                    bool prior = registrations.TryGetValue(key, out ValueTuple<int, long, int> registration);
                    // New keys take the next slots in turn; for example, with OverlayCount 3, two
                    // new keys get slots 3 and 4.
                    int slot = prior ? registration.Item1 : next.OverlayCount;
                    if (slot >= MaximumOverlaySlots)
                    {
                        SaveFull(data);
                        return;
                    }
                    if (!prior && SlotOccupied(GroupPath(slot)))
                    {
                        SaveFull(data);
                        return;
                    }
                    // assigned holds every item whose key is in keys, so this lookup succeeds. A
                    // key with no current rows yields an empty overlay, which still hides that
                    // key's base positions.
                    List<Row> rows = items.Where(x => StoredGroupClosure.Key(x) == key).Select(x => new Row { Position = assigned[x.orderId], Item = x }).ToList();
                    long revision = prior ? registration.Item2 + 1 : 1;
                    Group group = new Group { StoreId = root.StoreId, BaseGeneration = root.BaseGeneration, Key = key.ToString("N"), Revision = revision, Rows = rows, CoveredBasePositions = baseCoverage.TryGetValue(key, out long[] baseRows) ? baseRows : Array.Empty<long>() };
                    AtomicJsonFile.PreparedDocument document = AtomicJsonFile.Prepare(group, 1);
                    if (document.Length > 512L * 1024)
                    {
                        SaveFull(data);
                        return;
                    }
                    prepared.Add(new ValueTuple<Guid, int, Group, AtomicJsonFile.PreparedDocument>(key, slot, group, document));
                    // For a new key, registration is the default value, so Item3 is 0 and the full
                    // length is added. For an existing key, only the size difference is added.
                    projectedBytes += (long)document.Length - registration.Item3;
                    if (!prior)
                    {
                        next.OverlayCount += 1;
                        next.OverlayDigest = Toggle(next.OverlayDigest, Contribution(next, key));
                    }
                }
                if (baseBytes + projectedBytes > 32L * 1024 * 1024)
                {
                    SaveFull(data);
                    return;
                }

                // When one existing overlay is rewritten and no slot or position is added, the
                // root stays unchanged and only that overlay file is written, with no barrier and
                // no generation bump. Otherwise the root gets Generation plus one, and the barrier
                // spans the overlays and the root.
                bool rootOnly = prepared.Count == 1 && next.OverlayCount == root.OverlayCount && next.NextPosition == root.NextPosition;
                AtomicJsonFile.PreparedDocument rootDocument = null;
                if (!rootOnly)
                {
                    next.Generation += 1;
                    rootDocument = PrepareRoot(next);
                    BeginTransaction(keys);
                }
                foreach (ValueTuple<Guid, int, Group, AtomicJsonFile.PreparedDocument> item in prepared)
                {
                    AtomicJsonFile.WritePrepared(GroupPath(item.Item2), item.Item4, false, false);
                    FaultPoints.Hit("groups.overlay-committed");
                }
                if (!rootOnly)
                {
                    AtomicJsonFile.WritePrepared(path, rootDocument, false, false);
                    root = next;
                    FaultPoints.Hit("groups.root-committed");
                    File.Delete(transaction);
                    FaultPoints.Hit("groups.barrier-cleared");
                }
                // Removes the index entries for rows persisted under any rewritten key, then
                // re-adds them from the new overlays. Rows that were dropped from data disappear
                // from the index this way.
                foreach (Guid id in persistedKeys.Where(x => keys.Contains(x.Value)).Select(x => x.Key).ToArray())
                {
                    persistedKeys.Remove(id);
                    positions.Remove(id);
                }
                foreach (ValueTuple<Guid, int, Group, AtomicJsonFile.PreparedDocument> item in prepared)
                {
                    Guid key = item.Item1;
                    registrations[key] = new ValueTuple<int, long, int>(item.Item2, item.Item3.Revision, item.Item4.Length);
                    foreach (Row row in item.Item3.Rows)
                    {
                        positions.Add(row.Item.orderId, row.Position);
                        persistedKeys.Add(row.Item.orderId, key);
                    }
                }
                overlayBytes = projectedBytes;
            }
        }

        /// <summary>
        /// Replaces the whole store with replacement. It validates the current projection, writes a
        /// new base into the inactive slot, then swaps the root to point at it, keeping .bak
        /// copies. No barrier marker is used; until the root is replaced, the old root still names
        /// the old slot and generation. committed runs only after the root swap and the index
        /// reset, so if it throws, the new store is already on disk.
        /// </summary>
        internal void ReplacePersisted(List<SwipData> replacement, Action committed)
        {
            using (Lease())
            {
                RequireDiskOwner();
                // Called only for its consistency checks; the returned list is discarded.
                LoadProjection(root);
                Root next = root.Copy();
                next.ActiveBase = root.ActiveBase == "a" ? "b" : "a";
                next.BaseGeneration = Guid.NewGuid().ToString("N");
                next.Generation += 1;
                next.NextPosition = replacement.Count;
                next.OverlayCount = 0;
                next.OverlayDigest = EmptyDigest;
                AtomicJsonFile.PreparedDocument document = PrepareBase(next, replacement);
                AtomicJsonFile.PreparedDocument rootDocument = PrepareRoot(next);
                string pending = path + ".app-projection-" + Guid.NewGuid().ToString("N");
                AtomicJsonFile.WritePrepared(pending, document, true, false);
                string basePath = BasePath(next.ActiveBase);
                if (File.Exists(basePath))
                    File.Replace(pending, basePath, basePath + ".bak");
                else
                    File.Move(pending, basePath);
                string root0 = path + ".app-projection-root-" + Guid.NewGuid().ToString("N");
                AtomicJsonFile.WritePrepared(root0, rootDocument, false, false);
                FaultPoints.Hit("app-projection:before-replace");
                File.Replace(root0, path, path + ".bak");
                root = next;
                ResetIndex(replacement);
                baseBytes = document.Length;
                committed();
                FaultPoints.Hit("app-projection:committed");
            }
        }

        /// <summary>
        /// Serialised root document. Generation increases on every claim and every root rewrite,
        /// and NextPosition is the position the next new row receives.
        /// </summary>
        private sealed class Root
        {
            public string Protocol { get; set; }

            public string StoreId { get; set; }

            public string OwnerEpoch { get; set; }

            public string BaseGeneration { get; set; }

            public string ActiveBase { get; set; }

            public string BaseSha256 { get; set; }

            public long Generation { get; set; }

            public long NextPosition { get; set; }

            public int OverlayCount { get; set; }

            public string OverlayDigest { get; set; }

            /// <summary>
            /// Every member is a string or a number, so changing the copy's fields never affects
            /// the original.
            /// </summary>
            internal Root Copy()
            {
                return (Root)MemberwiseClone();
            }
        }

        /// <summary>
        /// Base document; a row's position in the projection is its index in Rows.
        /// </summary>
        private sealed class Base
        {
            public string StoreId { get; set; }

            public string BaseGeneration { get; set; }

            public List<SwipData> Rows { get; set; }
        }

        /// <summary>
        /// One overlay row; Position places Item in the merged projection.
        /// </summary>
        private sealed class Row
        {
            public long Position { get; set; }

            public SwipData Item { get; set; }
        }

        /// <summary>
        /// Overlay document for one key. Revision grows by one on each rewrite, and
        /// CoveredBasePositions lists the base rows it hides.
        /// </summary>
        private sealed class Group
        {
            public string StoreId { get; set; }

            public string BaseGeneration { get; set; }

            public string Key { get; set; }

            public long Revision { get; set; }

            public long[] CoveredBasePositions { get; set; }

            public List<Row> Rows { get; set; }
        }
    }
}
