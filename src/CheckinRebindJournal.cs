/*
 * Keeps an on-disk journal of customer-rebind intents. Each root order id has one JSON intent
 * file, and each involved order has a member file that points it to a root and generation. Callers
 * hold Lease on a root while Begin, Save, RetireActive and the other writers run. Begin writes a
 * new intent, archiving a finished or retired one first, and EnsureMembers then writes the member
 * pointers. Find, FindRaw and FindRecovered resolve an order id to its intent through a member
 * file or through candidate roots. Read validates every loaded intent and throws on any
 * inconsistency, and QuarantineUnreadable moves failing files aside into history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api;

namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class CheckinRebindJournal
    {
        /// <summary>
        /// Root folder for every journal file: &lt;root&gt;.json with its .lock, members/, history/
        /// (archives, evidence, quarantine) and prior/.
        /// </summary>
        private readonly string directory;
        internal CheckinRebindJournal(string directory) { this.directory = directory; }
        /// <summary>
        /// Builds a new instance on every access; nothing is cached, so each call re-reads the
        /// integration's storage path.
        /// </summary>
        internal static CheckinRebindJournal Current { get { return new CheckinRebindJournal(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "checkin-rebind-v1")); } }
        private string PathFor(Guid root) { return System.IO.Path.Combine(directory, root.ToString("N") + ".json"); }
        private string MemberPath(Guid id) { return System.IO.Path.Combine(directory, "members", id.ToString("N") + ".json"); }
        /// <summary>
        /// Deep copy made by a JSON round trip, so only what Json.NET serializes survives in the
        /// copy.
        /// </summary>
        internal static T Copy<T>(T value) { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value)); }
        /// <summary>
        /// Each quarantine gets its own folder, named with the order id and the current UTC ticks.
        /// Any failure inside is logged and the files that have not been moved yet stay in place.
        /// </summary>
        internal void QuarantineUnreadable(Guid nativeId)
        {
            try
            {
                var target = System.IO.Path.Combine(directory, "history", "quarantine", nativeId.ToString("N") + "-" + DateTime.UtcNow.Ticks.ToString());
                CheckinRebindJournal.Member observed = null;
                // If the member file cannot be read, its files are moved at once and observed
                // stays null, so only the order itself and its live parent are checked as roots.
                try { observed = AtomicJsonFile.Read<CheckinRebindJournal.Member>(MemberPath(nativeId), false); }
                catch { MoveQuarantined(MemberPath(nativeId), ref target); }
                var roots = new List<Guid> { nativeId };
                if (observed != null && observed.RootId != Guid.Empty) roots.Add(observed.RootId);
                var nativeParent = PluginContext.Operations.TryGetOrderById(nativeId)?.ParentOrderId;
                if (nativeParent.HasValue && nativeParent.Value != Guid.Empty) roots.Add(nativeParent.Value);
                foreach (var quarantineRoot in roots.Distinct())
                {
                    // A root with a .pending file beside its intent is left untouched.
                    if (System.IO.File.Exists(PathFor(quarantineRoot) + ".pending")) continue;
                    System.IDisposable lease;
                    // A root whose lock is already held is skipped rather than aborting the whole
                    // quarantine.
                    try { lease = Lease(quarantineRoot); } catch { continue; }
                    using (lease)
                    {
                        // Read throws both on unreadable files and on validation failures, so a
                        // parseable but invalid intent is also moved aside.
                        bool readable; try { Read(quarantineRoot); readable = true; } catch { readable = false; }
                        if (!readable) { MoveQuarantined(PathFor(quarantineRoot), ref target); }
                    }
                }
                // The member file is moved only when its recorded root now has no intent; while
                // that root still holds a valid intent, the pointer is kept.
                if (observed != null)
                {
                    bool clear; try { clear = Read(observed.RootId) == null; } catch { clear = false; }
                    if (clear) MoveQuarantined(MemberPath(nativeId), ref target);
                }
                // Logs only the first 12 characters of a hash of the order id, never the id
                // itself.
                SafeLog.Info("SWIP-REBIND stage=journal-quarantine outcome=moved-aside requestSent=false operation=" + AtomicJsonFile.Hash(nativeId.ToString("N")).Substring(0, 12));
            }
            catch { SafeLog.Info("SWIP-REBIND stage=journal-quarantine outcome=unavailable-local-exit-retained"); }
        }
        /// <summary>
        /// Retires only when, under the root's lease, the stored intent still has the observed
        /// generation, is not completed, and every part is reported out of attempt. Any exception
        /// is logged and the journal is left as it was.
        /// </summary>
        internal void TryRetireAfterLocalExit(CheckinRebindIntent observed)
        {
            if (observed == null || observed.Completed) return;
            try
            {
                using (Lease(observed.RootId))
                {
                    var current = Read(observed.RootId);
                    // The generation check prevents retiring a newer intent that was started after
                    // the caller took its snapshot.
                    if (current == null || current.Generation != observed.Generation || current.Completed) return;
                    foreach (var part in current.Parts)
                        if (!UnifiedPrepaymentReset.PartOutOfAttempt(part, PluginContext.Operations)) return;
                    RetireActive(current);
                }
            }
            catch { SafeLog.Info("SWIP-REBIND stage=retire-after-local-exit outcome=evidence-retained"); }
        }
        /// <summary>
        /// The lock file is opened with FileShare.None, so a second open fails with IOException
        /// until the returned stream is disposed; callers must dispose it to release the root. The
        /// directory is created first so that the first lease on a fresh install succeeds.
        /// </summary>
        internal IDisposable Lease(Guid root)
        {
            Directory.CreateDirectory(directory);
            try { return new FileStream(PathFor(root) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (System.IO.IOException) { throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.", null); }
        }
        /// <summary>
        /// Returns null when no intent is stored; any loaded intent must pass every check or an
        /// exception is thrown.
        /// </summary>
        internal CheckinRebindIntent Read(Guid root)
        {
            var value = AtomicJsonFile.Read<CheckinRebindIntent>(PathFor(root), false);
            // Because && binds tighter than ||, "more than one part without ServerGroupRef" and
            // "Completed without all four flags" each form a single failing condition.
            if (value != null && (value.Schema != 1 || value.RootId != root || root == Guid.Empty || value.Generation == Guid.Empty || value.Owner == Guid.Empty || value.Parts == null || value.Parts.Count == 0 || value.Parts.Any(x => x == null || x.NativeId == Guid.Empty || x.Old?.order == null || x.Request == null) || value.Parts.Select(x => x.NativeId).Distinct().Count() != value.Parts.Count || value.AffectedIds == null || value.Parts.Count > 1 && !value.ServerGroupRef.HasValue || value.Completed && (!value.Published || !value.NativeVerified || !value.Calculated || !value.Bound) || !ValidRecoveredCashier(value)))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return value;
        }
        /// <summary>
        /// Both recovered fields absent means valid, and one without the other means invalid. When
        /// both are set, there must be exactly two parts, no OldPrebill and no Successor, and the
        /// cashier must be one of the parts. Each part must be a child of the root with a non-blank
        /// route hash and a point of sale. A part's Next, if set, must be created, keep the same
        /// ids and carry a different order Id. The two old order Ids must differ under ordinal
        /// comparison.
        /// </summary>
        private static bool ValidRecoveredCashier(CheckinRebindIntent value)
        {
            if (!value.RecoveredCashierId.HasValue && !value.RecoveredDiscountType.HasValue) return true;
            if (!value.RecoveredCashierId.HasValue || value.RecoveredCashierId.Value == Guid.Empty ||
                !value.RecoveredDiscountType.HasValue || value.RecoveredDiscountType.Value == Guid.Empty ||
                value.Parts.Count != 2 || value.OldPrebill != null || value.Successor != null ||
                !value.Parts.Any(part => part.NativeId == value.RecoveredCashierId.Value) ||
                !value.Parts.All(part => part.NativeId != value.RootId && part.Old.orderId == part.NativeId &&
                    part.Old.parentOrderId == value.RootId && !string.IsNullOrWhiteSpace(part.Old.order.Id) &&
                    !string.IsNullOrWhiteSpace(part.RouteHash) && part.RecoveredPointOfSaleId.HasValue &&
                    part.RecoveredPointOfSaleId.Value != Guid.Empty &&
                    (part.Next == null || part.Created && part.Next.orderId == part.NativeId &&
                        part.Next.parentOrderId == value.RootId && !string.IsNullOrWhiteSpace(part.Next.order?.Id) &&
                        part.Next.order.Id != part.Old.order.Id)) ||
                value.Parts.Select(part => part.Old.order.Id).Distinct(StringComparer.Ordinal).Count() != 2)
                return false;
            return true;
        }
        /// <summary>
        /// Returns an incomplete intent that has a recovered cashier and lists nativeId among its
        /// parts. With a parent, that root is read directly and the member file is read only when
        /// retainUnresolvedClose is set. Without a parent, the member file supplies the root.
        /// </summary>
        internal CheckinRebindIntent FindRecovered(Guid nativeId, Guid? parent, bool retainUnresolvedClose = false)
        {
            var hasParent = parent.HasValue;
            var member = !hasParent || retainUnresolvedClose ? AtomicJsonFile.Read<CheckinRebindJournal.Member>(MemberPath(nativeId), false) : null;
            if (member != null && (member.NativeId != nativeId || member.RootId == Guid.Empty || member.Generation == Guid.Empty))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            if (!hasParent)
            {
                if (member == null) return null;
                parent = member.RootId;
            }
            var candidate = Read(parent.Value);
            if (UnifiedPrepaymentReset.RetiredRebind(nativeId, candidate)) return null;
            // When the member points to a different root, that root must still have an intent. An
            // unfinished intent there that names this order as recovered cashier stops the lookup.
            if (retainUnresolvedClose && member != null)
            {
                var current = member.RootId == parent.Value ? candidate : Read(member.RootId);
                if (current == null || !member.RootId.Equals(parent.Value) && !current.Completed && current.RecoveredCashierId == nativeId)
                    throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            }
            if (candidate == null || !candidate.RecoveredCashierId.HasValue || candidate.Completed ||
                !candidate.Parts.Any(part => part.NativeId == nativeId)) return null;
            // An explicit parent skips the generation check; a root found through the member file
            // must match the member's generation. On a mismatch the result is null, unless
            // retainUnresolvedClose is set and this order is the cashier, in which case it throws.
            if (hasParent || member.Generation == candidate.Generation) return candidate;
            return retainUnresolvedClose && candidate.RecoveredCashierId == nativeId
                ? throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.")
                : null;
        }
        /// <summary>
        /// Same lookup as FindRaw, but an intent already retired for this order is reported as
        /// null.
        /// </summary>
        internal CheckinRebindIntent Find(Guid nativeId) { var value = FindRaw(nativeId); return UnifiedPrepaymentReset.RetiredRebind(nativeId, value) ? null : value; }
        internal CheckinRebindIntent FindRaw(Guid nativeId)
        {
            var member = AtomicJsonFile.Read<CheckinRebindJournal.Member>(MemberPath(nativeId), false);
            if (member == null)
            {
                // Without a member file, the order may itself be a root.
                var direct = Read(nativeId);
                // With no journal directory nothing was ever written, so the order's stored data
                // is not consulted.
                if (direct != null || !Directory.Exists(directory)) return direct;
                var data = SyleLor.Storage?.GetData(nativeId);
                var nativeParent = PluginContext.Operations.TryGetOrderById(nativeId)?.ParentOrderId;
                // Candidate roots come from the stored prebill_root, the stored parentOrderId and
                // the live parent, with empty ids, self and duplicates removed. Example:
                // prebill_root=A, parentOrderId=A, live parent=B gives {A, B}.
                var roots = new[] { data?.prebill_root, data?.parentOrderId, nativeParent }
                    .Where(x => x.HasValue && x.Value != Guid.Empty && x.Value != nativeId).Select(x => x.Value).Distinct().ToArray();
                foreach (var rootId in roots)
                {
                    var candidate = Read(rootId);
                    if (candidate == null) continue;
                    // Ambiguity matters only once some root actually holds an intent; with roots
                    // {A, B}, an intent at either one throws. If no root has an intent, the result
                    // is null.
                    if (roots.Length != 1) throw RootDiscoveryRejected(nativeId, "root-mismatch");
                    if (candidate.Parts.Any(x => x.NativeId == nativeId) || candidate.AffectedIds.Contains(nativeId)) return candidate;
                    // A completed intent that does not list the order is passed over and the next
                    // root is tried; an unfinished one stops discovery.
                    if (!candidate.Completed) throw RootDiscoveryRejected(nativeId, "membership-mismatch");
                }
                return null;
            }
            // A member file must name this order and non-empty root and generation ids, and its
            // root must hold an intent that lists the order as a part, the root itself or an
            // affected id.
            if (member.NativeId != nativeId || member.RootId == Guid.Empty || member.Generation == Guid.Empty) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            var value = Read(member.RootId) ?? throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            if (!value.Parts.Any(x => x.NativeId == nativeId) && value.RootId != nativeId && !value.AffectedIds.Contains(nativeId))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            // A generation mismatch is tolerated only while the stored intent is unfinished;
            // against a completed intent it means a stale pointer.
            return member.Generation != value.Generation && value.Completed
                ? throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.") : value;
        }
        /// <summary>
        /// Logs a hashed id and returns the exception for the caller to throw.
        /// </summary>
        private static InvalidOperationException RootDiscoveryRejected(Guid nativeId, string reason)
        {
            SafeLog.Info("SWIP-REBIND stage=member-discovery decision=stop reason=" + reason + " requestSent=false operation=" + AtomicJsonFile.Hash(nativeId.ToString("N")).Substring(0, 12));
            return new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
        }
        /// <summary>
        /// An unfinished, unretired intent at the same root blocks a new one; otherwise the old
        /// intent is archived first. Revision continues from the previous intent, so revisions keep
        /// rising across generations at one root.
        /// </summary>
        internal void Begin(CheckinRebindIntent value)
        {
            var previous = Read(value.RootId);
            if (previous != null)
            {
                if (!previous.Completed && !UnifiedPrepaymentReset.RetiredRebind(value.RootId, previous))
                    throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                Archive(previous);
            }
            value.Revision = (previous?.Revision ?? 0) + 1;
            // The intent is written before its members, so an interruption here leaves an intent
            // without pointers, which EnsureMembers can fill in later.
            AtomicJsonFile.Write(PathFor(value.RootId), value);
            EnsureMembers(value);
        }
        internal void EnsureMembers(CheckinRebindIntent value)
        {
            // Covers every part, every affected id and the root itself, each once.
            foreach (var part in value.Parts.Select(x => x.NativeId).Concat(value.AffectedIds).Concat(new[] { value.RootId }).Distinct())
            {
                var member = AtomicJsonFile.Read<CheckinRebindJournal.Member>(MemberPath(part), false);
                // A pointer owned by another root is a conflict; pointers written earlier in this
                // loop stay written.
                if (member != null && member.RootId != value.RootId) throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                // With no file the left side is null, which never equals a Guid, so missing
                // pointers are created; matching ones are not rewritten.
                if (member?.Generation != value.Generation) AtomicJsonFile.Write<CheckinRebindJournal.Member>(MemberPath(part), new CheckinRebindJournal.Member { NativeId = part, RootId = value.RootId, Generation = value.Generation });
            }
        }
        /// <summary>
        /// Optimistic check: the caller must hold the stored Generation and Revision. Example:
        /// stored revision 4 and caller 4 writes revision 5, and the next Save must then carry 5.
        /// </summary>
        internal void Save(CheckinRebindIntent value)
        {
            CheckinCustomerRebind.RequireExecutor(value);
            var current = Read(value.RootId) ?? throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            if (current.Generation != value.Generation || current.Revision != value.Revision) throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            var previousRevision = value.Revision;
            value.Revision = checked(previousRevision + 1);
            try { AtomicJsonFile.Write(PathFor(value.RootId), value); }
            catch { value.Revision = previousRevision; throw; }
        }
        /// <summary>
        /// Archives are write-once per generation; rewriting identical content does nothing, and
        /// different content throws.
        /// </summary>
        internal void Archive(CheckinRebindIntent value)
        {
            var archive = System.IO.Path.Combine(directory, "history", value.Generation.ToString("N") + ".json");
            var existing = AtomicJsonFile.Read<CheckinRebindIntent>(archive, false);
            if (existing == null) AtomicJsonFile.Write(archive, value);
            else if (JsonConvert.SerializeObject(existing) != JsonConvert.SerializeObject(value)) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
        }
        internal void RetireActive(CheckinRebindIntent value)
        {
            var current = Read(value.RootId);
            if (current == null || current.Generation != value.Generation || current.Revision != value.Revision || current.Completed) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            Archive(current);
            // The member set is collected once and used for verification, evidence and deletion,
            // so all three steps cover the same ids.
            var members = current.Parts.Select(x => x.NativeId).Concat(current.AffectedIds).Concat(new[] { current.RootId }).Distinct().ToArray();
            foreach (var member in members)
            {
                var path = MemberPath(member);
                var observed = AtomicJsonFile.Read<CheckinRebindJournal.Member>(path, false);
                // Missing member files are allowed; only pointers to another root or generation
                // stop retirement, and this check runs before anything is deleted.
                if (observed != null && (observed.RootId != current.RootId || observed.Generation != current.Generation))
                    throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            }
            // Backups are copied into evidence before any file is deleted.
            PreserveRetiredBackup(current.Generation, PathFor(current.RootId), "root");
            foreach (var member in members) PreserveRetiredBackup(current.Generation, MemberPath(member), "member-" + member.ToString("N"));
            // Members are deleted before the root intent, so an interrupted retirement can leave
            // the root intent with only some of its pointers.
            foreach (var member in members)
            {
                File.Delete(MemberPath(member) + ".bak");
                File.Delete(MemberPath(member));
                FaultPoints.Hit("rebind.retire-member");
            }
            File.Delete(PathFor(current.RootId) + ".bak");
            FaultPoints.Hit("rebind.retire-root-backup");
            File.Delete(PathFor(current.RootId));
            FaultPoints.Hit("rebind.retired");
        }
        /// <summary>
        /// Copies a .bak file into history/&lt;generation&gt;.evidence. An existing copy must be
        /// byte-identical. CreateNew never overwrites, and Flush(true) pushes the bytes to disk
        /// before returning.
        /// </summary>
        private void PreserveRetiredBackup(Guid generation, string source, string name)
        {
            if (!File.Exists(source + ".bak")) return;
            var bytes = File.ReadAllBytes(source + ".bak");
            var destination = System.IO.Path.Combine(directory, "history", generation.ToString("N") + ".evidence", name + ".bak");
            if (File.Exists(destination))
            {
                if (!File.ReadAllBytes(destination).SequenceEqual(bytes))
                    throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                return;
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
            using (var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
        /// <summary>
        /// Snapshot of what the rebind replaced: the old prebill group, the old orders and their
        /// cancellation receipts.
        /// </summary>
        private sealed class PriorEvidence
        {
            public PrebillGroup Group { get; set; }
            public List<SwipData> Orders { get; set; }
            public List<OperationRecord> Cancellations { get; set; }
        }
        /// <summary>
        /// Requires every part to be canceled with a receipt, then stores the evidence write-once
        /// under prior/&lt;generation&gt;.json, with the same content comparison as Archive.
        /// </summary>
        internal void ArchivePrior(CheckinRebindIntent value)
        {
            if (value.Parts.Any(x => !x.Canceled || x.CancelReceipt == null))
                throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            var evidence = new PriorEvidence { Group = value.OldPrebill, Orders = value.Parts.Select(x => x.Old).ToList(), Cancellations = value.Parts.Select(x => x.CancelReceipt).ToList() };
            var path = System.IO.Path.Combine(directory, "prior", value.Generation.ToString("N") + ".json");
            var existing = AtomicJsonFile.Read<PriorEvidence>(path, false);
            if (existing == null) AtomicJsonFile.Write(path, evidence);
            else if (JsonConvert.SerializeObject(existing) != JsonConvert.SerializeObject(evidence)) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
        }
        /// <summary>
        /// Moves the file together with its .bak and .pending companions. If any of them would
        /// collide with a file already in the target folder, a new GUID is appended to the folder
        /// name. Because target is passed by ref, later moves in the same quarantine use the
        /// updated folder.
        /// </summary>
        private static void MoveQuarantined(string path, ref string target)
        {
            foreach (var file in new[] { path, path + ".bak", path + ".pending" })
                if (File.Exists(file) && File.Exists(System.IO.Path.Combine(target, System.IO.Path.GetFileName(file)))) target = target + "-" + Guid.NewGuid().ToString("N");
            foreach (var file in new[] { path, path + ".bak", path + ".pending" })
                if (File.Exists(file)) { Directory.CreateDirectory(target); File.Move(file, System.IO.Path.Combine(target, System.IO.Path.GetFileName(file))); }
        }
        /// <summary>
        /// Pointer from one order to the root and generation of the intent that involves it.
        /// </summary>
        private sealed class Member { public Guid NativeId { get; set; } public Guid RootId { get; set; } public Guid Generation { get; set; } }
    }
}
