/*
 * Records which native orders the cashier has detached from the external calculation, and makes
 * that decision survive restarts through three layers: per-storage in-memory state, JSON marker
 * files under the data directories, and an external-data value on the native order. Exit, the
 * ExitSelected variants, ExitLocalCalculation and ExitPrebillSplitCalculations record intent in
 * the session dictionaries and revoke reentry. They then persist markers and, for editable orders,
 * delete this integration's discounts and non-fiscal payments. IsDetached, the Intent helpers and
 * the Restore helpers read in the other direction and rehydrate session state from files or from
 * the native marker. Mutating passes run under CheckinPrepaymentDetach.PublicationGate. A selected
 * exit carries an epoch that must still be current before each native write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.SyleLor.Host
{
    /// <summary>
    /// Static and stateful: all mutable session data lives in State instances keyed by the current
    /// storage, plus the process-wide DegradedExitMarkers guard and the per-thread parentCopyRead
    /// flag.
    /// </summary>
    internal static class CashierFreedom
    {
        /// <summary>
        /// Caption shared by all four buttons that RegisterButtons adds to the order edit, payment,
        /// closed order and product return screens.
        /// </summary>
        internal const string Button = "Удалить расчёт SWiP";
        /// <summary>
        /// Single external-data key on the native order. Its value is "1" for a plain exit,
        /// SelectedPrefix plus an epoch for a selected exit, LocalCalculationPrefix plus one server
        /// hash, or PrebillSplitPrefix plus comma-joined server hashes.
        /// </summary>
        private const string NativeKey = "SWiP.CashierExit.v1";
        /// <summary>
        /// Followed by the epoch in "N" format (32 hex digits, no dashes). Readers parse it with
        /// Guid.TryParseExact and reject Guid.Empty.
        /// </summary>
        private const string SelectedPrefix = "ordinary-selected:v1:";
        /// <summary>
        /// The generation in "N" format is appended, so each net generation gets its own native
        /// key. Its value is "1" and is only ever added, never replaced.
        /// </summary>
        private const string NetLocalKey = "SWiP.CashierExit.NetLocal.v1.";
        /// <summary>
        /// Followed by a single AtomicJsonFile.Hash of the server order id, so the raw id is never
        /// stored on the native order.
        /// </summary>
        private const string LocalCalculationPrefix = "local-calculation:v1:";
        /// <summary>
        /// Followed by the sorted, distinct split hashes joined with commas, for example
        /// "local-calculation:v2:" plus "h1,h2" for a two-part split.
        /// </summary>
        private const string PrebillSplitPrefix = "local-calculation:v2:";
        /// <summary>
        /// Used as the exception text whenever a marker, reserve file or native value fails
        /// validation. Most callers catch it and turn it into a degraded flag or a false result.
        /// </summary>
        private const string Degraded =
            "SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.";
        // Recursive parent reads return the neutral baseline.
        [ThreadStatic] private static bool parentCopyRead;

        /// <summary>
        /// User-facing notice that CleanupDetachedSplitPart shows when its notify flag is set and
        /// the part was cleaned.
        /// </summary>
        internal const string SplitPartCleaned =
            "Сумма изменилась: скидка SWiP снята, расчёта SWiP для этого чека нет. Можно продолжить оплату.";
        /// <summary>
        /// Session state for one storage instance. Every dictionary is concurrent because buttons,
        /// background replies and recovery can touch the same order at once.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Used as a set of detached native order ids. The byte value is always written as 0
            /// and never read.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, byte> Exits = new ConcurrentDictionary<Guid, byte>();
            /// <summary>
            /// Native id mapped to the epoch of its selected exit. SelectedExitCurrent compares
            /// against this, so removing an entry makes every later cleanup for that epoch a no-op.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, Guid> SelectedExits = new ConcurrentDictionary<Guid, Guid>();
            /// <summary>
            /// Server order id mapped to native id. IsDetachedServer uses it to resolve replies,
            /// and PersistMarker folds matching keys into the marker's ServerIds.
            /// </summary>
            internal readonly ConcurrentDictionary<string, Guid> Servers =
                new ConcurrentDictionary<string, Guid>();
            /// <summary>
            /// Native id mapped to the net generation proven local. NetLocalOnly trusts an entry
            /// only while it equals the generation in the current financial record.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, Guid> NetLocalGenerations =
                new ConcurrentDictionary<Guid, Guid>();
            /// <summary>
            /// Native id mapped to the raw server id of a local calculation exit. It is filled only
            /// after LocalCalculationIdentity passed or a sidecar matched.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, string> LocalCalculationServers =
                new ConcurrentDictionary<Guid, string>();
            /// <summary>
            /// Fallback for LocalCalculationServers when the financial record was missing at
            /// restore time. Only the hash is kept until a concrete record can be matched.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, string> LocalCalculationHashes =
                new ConcurrentDictionary<Guid, string>();
            /// <summary>
            /// Validated split hash sets as PrebillSplitCandidateHashes returns them: 1 to 3
            /// entries, distinct, ordinally sorted.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, string[]> PrebillSplitHashes =
                new ConcurrentDictionary<Guid, string[]>();
        }
        /// <summary>
        /// Weak keying means that when SyleLor.Storage is replaced, the new instance starts with
        /// empty state and the old one can be collected. The checks of owner == SyleLor.Storage
        /// detect such a swap in the middle of a call.
        /// </summary>
        private static readonly ConditionalWeakTable<ListStorage<SwipData>, State> States =
            new ConditionalWeakTable<ListStorage<SwipData>, State>();
        /// <summary>
        /// Process-wide in-flight guard. TryExitUnavailableSplitOrder adds the target id before its
        /// native attempt and removes it in finally, so concurrent attempts for the same order
        /// return false.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, byte> DegradedExitMarkers =
            new ConcurrentDictionary<Guid, byte>();
        /// <summary>
        /// State for whatever storage is current at the moment of access. GetOrCreateValue throws
        /// ArgumentNullException when SyleLor.Storage is null.
        /// </summary>
        private static State Session { get { return States.GetOrCreateValue(SyleLor.Storage); } }
        /// <summary>
        /// Shape of the cashier-freedom-v1 marker and of the payloads inside envelopes. Schema
        /// defaults to 1 and ExitRequested to true, so a deserialized object reports those values
        /// even when the JSON lacked them.
        /// </summary>
        private sealed class Marker
        {
            public int Schema { get; set; } = 1;
            public Guid NativeId { get; set; }
            public bool ExitRequested { get; set; } = true;
            public string[] ServerIds { get; set; } = Array.Empty<string>();
            /// <summary>
            /// Omitted when null, so plain exits produce markers without the field.
            /// SelectedExitEpoch reads a present Guid.Empty as corruption.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public Guid? SelectedExitEpoch { get; set; }
            /// <summary>
            /// True only for reserves written by TryPublishDegradedExitReserve. PersistMarker keeps
            /// the flag only while the epoch is unchanged.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public bool? DegradedExitReserve { get; set; }

            /// <summary>
            /// Hash of a single local calculation server id. The raw id is never written here.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string LocalCalculationServerHash { get; set; }
            /// <summary>
            /// Split hash set for a prebill split exit. ReadPrebillSplitMarker re-validates it
            /// through PrebillSplitCandidateHashes.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public string[] LocalCalculationServerHashes { get; set; }
        }

        /// <summary>
        /// Snapshot of the reserve files taken by InspectDegradedExitReserve. The three hashes are
        /// compared against a second inspection before publishing, so a change between the two
        /// inspections aborts the write.
        /// </summary>
        private sealed class ExitReserve
        {
            internal string Path;
            internal string PayloadHash;
            internal string BackupHash;
            internal string ReceiptHash;
            /// <summary>
            /// Raw JSON of the primary file. TryPublishDegradedExitReserve edits only
            /// SelectedExitEpoch and keeps all other fields.
            /// </summary>
            internal JObject Payload;
            /// <summary>
            /// Null both when no primary file exists and when the file carries no epoch. Callers
            /// treat a reserve with a null epoch as "nothing reserved yet".
            /// </summary>
            internal Guid? Epoch;
            /// <summary>
            /// True when the successor epoch recorded by OrdinaryCheckinReentry equals this
            /// reserve's epoch, so that epoch already belongs to an earlier, replaced exit.
            /// </summary>
            internal bool Superseded;
        }

        /// <summary>
        /// Wrapper read from disk. Readers accept it only when Format is 1, SchemaVersion is 0 or
        /// 1, Payload is non-null and Sha256 equals AtomicJsonFile.Hash(Payload).
        /// </summary>
        private sealed class LocalCalculationMarkerEnvelope
        {
            public int Format { get; set; }
            public int SchemaVersion { get; set; }
            public string Payload { get; set; }
            public string Sha256 { get; set; }
        }

        /// <summary>
        /// Payload of a prebill-groups file. RestoreLocalCalculationFromPrebill accepts it only
        /// when it describes exactly two parts on two distinct points of sale.
        /// </summary>
        private sealed class LocalCalculationPrebillScope
        {
            public Guid OrderId { get; set; }
            public Guid GroupId { get; set; }
            public decimal? ExpectedPrepayment { get; set; }
            public bool Calculated { get; set; }
            public bool Bound { get; set; }
            public bool Applied { get; set; }
            public SwipData Parent { get; set; }
            public List<Guid> NativeChildren { get; set; }
            public List<LocalCalculationPrebillPart> Parts { get; set; }
        }

        /// <summary>
        /// One side of a two-part prebill. NativeOrderId is null until the part is bound to a
        /// native order, and bound children must have it set.
        /// </summary>
        private sealed class LocalCalculationPrebillPart
        {
            public Guid PointOfSaleId { get; set; }
            public Guid? NativeOrderId { get; set; }
            public string ServerOrderId { get; set; }
        }

        /// <summary>
        /// Rooted at the integration's data storage directory. CachedMarkerPath and PersistMarker
        /// build the same relative name under the storage's DataDirectory instead.
        /// </summary>
        private static string PathFor(Guid id)
        {
            // File name is the id in "N" format, so every native order has at most one cashier
            // marker.
            return Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                "cashier-freedom-v1",
                id.ToString("N") + ".json");
        }

        /// <summary>
        /// Sibling "net-local" folder. The file name is the id and the generation joined by a dash,
        /// so a new generation never matches an older file.
        /// </summary>
        private static string NetLocalPath(Guid id, Guid generation)
        {
            return Path.Combine(
                Path.GetDirectoryName(PathFor(id)),
                "net-local",
                id.ToString("N") + "-" + generation.ToString("N") + ".json");
        }

        /// <summary>
        /// Same relative path as PathFor but under the current storage's DataDirectory. Marker
        /// contents are read and written here.
        /// </summary>
        private static string CachedMarkerPath(Guid id)
        {
            return Path.Combine(SyleLor.Storage.DataDirectory, "cashier-freedom-v1", id.ToString("N") + ".json");
        }
        /// <summary>
        /// Fast read: returns the session epoch when present and reads files only on a miss. It
        /// never throws for disagreements.
        /// </summary>
        internal static Guid? SelectedExitEpoch(Guid id)
        {
            return SelectedExitEpoch(id, false);
        }

        /// <summary>
        /// True only when the native marker equals SelectedPrefix plus the currently known epoch
        /// exactly. Any read failure gives false.
        /// </summary>
        internal static bool ConfirmNativeSelectedExit(IOrder order, IOperationService operations)
        {
            try
            {
                Guid? epoch = SelectedExitEpoch(order.Id);
                // For example, with epoch 0f…a1 the marker must be "ordinary-selected:v1:0f…a1". A
                // plain "1" or another epoch does not confirm.
                return epoch.HasValue &&
                    operations.TryGetOrderExternalDataByKey(order, NativeKey) ==
                        SelectedPrefix + epoch.Value.ToString("N");
            }
            catch { return false; }
        }

        /// <summary>
        /// A null order counts as unconfirmed. Exceptions from the native read are swallowed as
        /// false.
        /// </summary>
        internal static bool ConfirmNativeExit(IOrder order, IOperationService operations)
        {
            if (order == null) return false;
            try
            {
                string marker = operations.TryGetOrderExternalDataByKey(order, NativeKey);
                // && binds tighter than ||. A plain "1" confirms by itself, while a selected
                // marker must also match the current epoch through ConfirmNativeSelectedExit.
                return marker == "1" || marker?.StartsWith(SelectedPrefix, StringComparison.Ordinal) == true &&
                    ConfirmNativeSelectedExit(order, operations);
            }
            catch { return false; }
        }

        /// <summary>
        /// Strict read that also consults the native order and throws Degraded when the sources
        /// disagree or cannot be read.
        /// </summary>
        internal static Guid? SelectedExitEpochWithNative(Guid id)
        {
            return SelectedExitEpoch(id, true);
        }

        /// <summary>
        /// Resolves the epoch from three sources: session, durable marker file and native marker.
        /// The non-native mode returns the session value early. The native mode reads everything
        /// and refuses to answer when the sources conflict.
        /// </summary>
        private static Guid? SelectedExitEpoch(Guid id, bool native)
        {
            // The storage is captured once. The later owner == SyleLor.Storage checks stop a
            // swapped-out storage from writing into the new session.
            ListStorage<SwipData> owner = SyleLor.Storage;
            if (owner == null) return null;
            State state = States.GetOrCreateValue(owner);
            bool hasLocal = state.SelectedExits.TryGetValue(id, out Guid local);
            // Callers of the fast read accept the session value without touching disk.
            if (!native && hasLocal) return local;
            bool degraded = false;
            Guid? localDurable = null;
            try
            {
                string path = Path.Combine(
                    owner.DataDirectory,
                    "cashier-freedom-v1",
                    id.ToString("N") + ".json");
                Marker marker = AtomicJsonFile.Read<Marker>(path, false);
                // A marker with the wrong schema or id, ExitRequested false, or an explicitly
                // empty epoch is treated as corrupt. A missing epoch is valid and means a plain
                // exit.
                if (marker != null &&
                    (marker.Schema != 1 || marker.NativeId != id ||
                     !marker.ExitRequested || marker.SelectedExitEpoch == Guid.Empty))
                {
                    throw new InvalidOperationException(Degraded);
                }
                localDurable = marker?.SelectedExitEpoch;
            }
            catch
            {
                // Any read or validation failure marks the local source degraded. The native order
                // is then consulted even in non-native mode.
                degraded = true;
            }
            Guid? native_ = null;
            if (native || degraded)
            {
                try
                {
                    IOrder order = PluginContext.Operations.TryGetOrderById(id);
                    string marker = order == null ? null :
                        PluginContext.Operations.TryGetOrderExternalDataByKey(order, NativeKey);
                    // A marker copied onto a split child from its parent does not count as the
                    // child's own and is ignored.
                    if (ParentCopy(order, marker)) marker = null;
                    if (marker?.StartsWith(SelectedPrefix, StringComparison.Ordinal) == true)
                    {
                        // The suffix must parse as an "N" Guid other than Guid.Empty. Anything
                        // else with the selected prefix is corruption.
                        if (!Guid.TryParseExact(marker.Substring(SelectedPrefix.Length),
                                "N", out Guid parsed) || parsed == Guid.Empty)
                        { throw new InvalidOperationException(Degraded); }
                        native_ = parsed;
                    }
                }
                catch { degraded = true; }
            }

            if (native)
            {
                // In native mode, degradation or disagreement throws. For example, file epoch A
                // with native epoch B throws Degraded after the session has been set to B.
                if (degraded || (localDurable.HasValue && native_.HasValue && localDurable != native_))
                {
                    // The native value wins over the file when the session is primed before
                    // throwing, so a retry starts from the native view.
                    Guid? observed = native_ ?? localDurable;
                    if (observed.HasValue && owner == SyleLor.Storage)
                    { state.SelectedExits[id] = observed.Value; }
                    throw new InvalidOperationException(Degraded);
                }
            }

            // Precedence is native, then durable file, then session. In non-native mode a session
            // hit already returned, so the session only matters here for native-mode calls with no
            // durable epoch.
            Guid? selected = native_ ?? localDurable ?? (hasLocal ? local : (Guid?)null);
            // Caching happens only while the captured storage is still current.
            if (selected.HasValue && owner == SyleLor.Storage)
            {
                state.SelectedExits[id] = selected.Value;
            }
            return selected;
        }

        // Only order selection borrows its parent. Recursive reads return the neutral baseline.
        private static bool ParentCopy(IOrder order, string marker)
        {
            // Decides whether a native marker on a split child was inherited from its parent. A
            // null order or marker, or a call made inside another parent read, never counts as a
            // copy.
            if (order == null || parentCopyRead || marker == null) return false;
            bool selected = marker.StartsWith(SelectedPrefix, StringComparison.Ordinal);
            // Only plain "1" markers and selected markers can be copies. Local calculation and
            // split markers always count as the order's own.
            if (!selected && marker != "1") return false;
            // Parent resolution prefers the plug-in's split map and falls back to the native
            // ParentOrderId. An empty or self parent means no copy.
            if (!((PluginSplitParent(order.Id) ?? order.ParentOrderId) is Guid parentId) ||
                parentId == Guid.Empty || parentId == order.Id) return false;
            Guid epoch = Guid.Empty;
            if (selected && (!Guid.TryParseExact(marker.Substring(SelectedPrefix.Length),
                    "N", out epoch) || epoch == Guid.Empty)) return false;
            // Flag set for the nested read. If that read falls into its degraded path and calls
            // ParentCopy again, the inner call returns false instead of recursing.
            parentCopyRead = true;
            try
            {
                // A selected marker is a copy when the parent's epoch equals the child's. A plain
                // marker is a copy when the parent has a marker file and the child has none.
                return selected
                    ? SelectedExitEpoch(parentId) == epoch
                    : File.Exists(PathFor(parentId)) && !File.Exists(PathFor(order.Id));
            }
            catch
            {
                // When the parent cannot be checked, the marker is kept as the order's own.
                return false;
            }
            finally { parentCopyRead = false; }
        }

        /// <summary>
        /// Split parent known to this code: the SplittedChildOrders map first, then the storage's
        /// cashier parent. Self, empty values and read failures all give null.
        /// </summary>
        private static Guid? PluginSplitParent(Guid id)
        {
            try
            {
                if (SyleLor.SplittedChildOrders.TryGetValue(id, out Guid parent) &&
                    parent != Guid.Empty && parent != id) return parent;
                if (SyleLor.Storage?.CashierParent(id) is Guid p &&
                    p != Guid.Empty && p != id) return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A split part either has a plug-in split parent or a native parent that SplitParent
        /// reports as gone.
        /// </summary>
        private static bool SplitPart(IOrder order, IOperationService operations)
        {
            return PluginSplitParent(order.Id).HasValue || SplitParent(order, operations).HasValue;
        }

        /// <summary>
        /// Drops session exit state that children only borrowed from a parent. The parent's epoch
        /// and file presence are read once up front, and read failures make fewer entries qualify
        /// for removal.
        /// </summary>
        internal static void ForgetParentCopies(Guid parent,
            IEnumerable<Guid> children, IOperationService operations)
        {
            Guid? epoch = null;
            bool held = false;
            // A failure leaves epoch null, so no borrowed selected exit matches and none is
            // removed.
            try { epoch = SelectedExitEpoch(parent); }
            catch { }
            try { held = File.Exists(PathFor(parent)); }
            catch { }
            foreach (Guid child in children ?? Enumerable.Empty<Guid>())
            {
                try
                {
                    // A target's own durable marker stays authoritative.
                    if (child == Guid.Empty || child == parent || File.Exists(PathFor(child)) ||
                        SyleLor.Storage.HasCashierExit(child)) continue;

                    // A selected entry is dropped only when it equals the parent's current epoch.
                    // For example, parent epoch A and child epoch B keep the child's entry.
                    if (Session.SelectedExits.TryGetValue(child, out Guid borrowed))
                    {
                        if (epoch != borrowed) continue;
                        Session.SelectedExits.TryRemove(child, out _);
                        Session.Exits.TryRemove(child, out _);
                    }
                    else if (held && Session.Exits.ContainsKey(child) &&
                        operations.TryGetOrderById(child) is IOrder copy &&
                        operations.TryGetOrderExternalDataByKey(copy, NativeKey) == "1")
                    {
                        // A plain exit is dropped only when the parent has a marker file and the
                        // child's native marker is exactly "1", meaning the child shows no marker
                        // of its own.
                        Session.Exits.TryRemove(child, out _);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Log-only diagnostic that classifies each child by its native ParentOrderId and never
        /// changes state. For example, three children with one pointing at parent, one null and one
        /// throwing log linked=1 absent=1 unreadable=1.
        /// </summary>
        internal static void TraceNativeSplitParents(Guid parent, Guid[] children,
            IOperationService operations)
        {
            int linked = 0, other = 0, absent = 0, unreadable = 0;
            foreach (Guid child in children ?? Array.Empty<Guid>())
            {
                try
                {
                    Guid? native = operations.TryGetOrderById(child)?.ParentOrderId;
                    // Null or empty parent counts as absent, the same parent as linked, any other
                    // Guid as other.
                    if (!native.HasValue || native.Value == Guid.Empty) absent++;
                    else if (native.Value == parent) linked++;
                    else other++;
                }
                catch { unreadable++; }
            }
            // Logs only counts and the first 12 characters of the hashed parent id.
            // requestSent=false is fixed text.
            try
            {
                // Bounded, payload-free reconciliation evidence. No exception/store message.
                SafeLog.Info("SWIP-SPLIT operation=" +
                    AtomicJsonFile.Hash(parent.ToString("N")).Substring(0, 12) +
                    " stage=native-parent parts=" + (children?.Length ?? 0) +
                    " linked=" + linked + " other=" + other +
                    " absent=" + absent + " unreadable=" + unreadable + " requestSent=false");
            }
            catch { }
        }

        /// <summary>
        /// Primes the session from a native selected marker. Markers of any other form, or with an
        /// unparsable or empty epoch, are ignored.
        /// </summary>
        private static void RestoreSelectedNative(Guid id, string marker)
        {
            if (marker?.StartsWith(SelectedPrefix, StringComparison.Ordinal) == true &&
                Guid.TryParseExact(marker.Substring(SelectedPrefix.Length), "N",
                    out Guid epoch) && epoch != Guid.Empty)
            {
                Session.SelectedExits[id] = epoch;
            }
        }

        /// <summary>
        /// An epoch is current only when the owner is still the active storage, the session holds
        /// the same epoch, and OrdinaryCheckinReentry agrees. Every selected cleanup step rechecks
        /// this.
        /// </summary>
        internal static bool SelectedExitCurrent(ListStorage<SwipData> owner, Guid id, Guid epoch)
        {
            return owner == SyleLor.Storage &&
                States.GetOrCreateValue(owner).SelectedExits.TryGetValue(id, out Guid current) &&
                current == epoch && OrdinaryCheckinReentry.IsCurrentEpoch(owner, id, epoch);
        }

        /// <summary>
        /// When allowNative is false, no native marker is written, native cleanup is skipped, there
        /// is no native fallback, and complete is forced to false.
        /// </summary>
        internal static bool ExitSelectedOrdinary(
            OrdinaryCheckinReentry.CapturedEpoch captured, string server,
            IOperationService operations, out bool complete,
            bool allowNative = true, int? nativeRevision = null)
        {
            bool selected = ExitSelected(captured, server, operations, out complete,
                writeNativeMarker: allowNative, skipNativeCleanup: !allowNative,
                allowNativeFallback: allowNative, nativeRevision: nativeRevision);
            // A run without native work is never reported complete, even if every local step
            // succeeded.
            complete &= allowNative;
            return selected;
        }

        /// <summary>
        /// Cleanup is skipped. The caller decides only whether the native selected marker is
        /// written, and the completion flag is discarded.
        /// </summary>
        internal static bool ExitSelectedFiscalizedCheckin(
            OrdinaryCheckinReentry.CapturedEpoch captured, string server,
            IOperationService operations, bool writeNativeMarker) =>
            ExitSelected(captured, server, operations, out _,
                writeNativeMarker: writeNativeMarker, skipNativeCleanup: true);

        /// <summary>
        /// Writes the native marker and skips cleanup. authorized runs inside the selection commit
        /// before the revoke, and selected receives the epoch once it is committed.
        /// </summary>
        internal static bool ExitSelectedReset(
            OrdinaryCheckinReentry.CapturedEpoch captured, string server,
            IOperationService operations, Action<Guid> selected,
            Func<bool> authorized = null) =>
            ExitSelected(captured, server, operations, out _, writeNativeMarker: true,
                skipNativeCleanup: true, onSelected: selected, beforeSelect: authorized);

        /// <summary>
        /// Null-safe session check. SelectedExitCurrent itself is never reached with a null owner
        /// from here.
        /// </summary>
        internal static bool HasSelectedBankExitInSession(Guid id, Guid epoch)
        {
            ListStorage<SwipData> owner = SyleLor.Storage;
            return owner != null && SelectedExitCurrent(owner, id, epoch);
        }

        /// <summary>
        /// Adopts a given epoch instead of minting one by revoking. The whole commit runs under a
        /// lock on data and proceeds only while isCurrent still holds.
        /// </summary>
        internal static bool ExitSelectedBankUnknown(
            OrdinaryCheckinReentry.CapturedEpoch captured, string server,
            IOperationService operations, SwipData data, Guid epoch,
            Func<bool> isCurrent) =>
            ExitSelected(captured, server, operations, out _,
                writeNativeMarker: false, selectedEpoch: epoch,
                commit: select => { lock (data) return isCurrent() && select(); },
                skipNativeCleanup: true);

        /// <summary>
        /// Full selected exit whose cleanup deletes one recovered discount of discountType under
        /// root, instead of clearing the whole projection.
        /// </summary>
        internal static bool ExitSelectedRecovered(
            OrdinaryCheckinReentry.CapturedEpoch captured, string server,
            IOperationService operations, Guid root, Guid discountType,
            Func<IOrder, bool> knownDiscount, out bool complete) =>
            ExitSelected(captured, server, operations, out complete, root, discountType,
                knownDiscount);

        /// <summary>
        /// Core of every selected exit. It commits the selection atomically through captured, then
        /// optionally writes the native marker and cleans up, then persists the cashier marker and
        /// reentry state. It returns true once the selection is committed. complete reports whether
        /// every follow-up step succeeded.
        /// </summary>
        private static bool ExitSelected(
            OrdinaryCheckinReentry.CapturedEpoch captured,
            string server,
            IOperationService operations,
            out bool complete,
            Guid? root = null,
            Guid? discountType = null,
            Func<IOrder, bool> knownDiscount = null,
            bool writeNativeMarker = true,
            bool skipNativeCleanup = false,
            Guid? selectedEpoch = null,
            Func<Func<bool>, bool> commit = null,
            bool allowNativeFallback = true,
            int? nativeRevision = null,
            Action<Guid> onSelected = null,
            Func<bool> beforeSelect = null)
        {
            complete = false;
            // Without a captured epoch nothing is selected and complete stays false.
            if (captured == null) return false;

            Guid epoch = Guid.Empty;
            ListStorage<SwipData> owner = captured.Owner;
            // The default commit just runs the work. epoch is assigned inside the delegate and
            // read after the commit succeeds.
            if (!(commit ?? (work => work()))(() => captured.CommitSelection(delegate
            {
                // A refused authorization aborts before any epoch or session change.
                if (beforeSelect != null && !beforeSelect()) return false;
                // With a supplied epoch the flow must still be the same and current, and must
                // adopt that epoch. Otherwise TryRevoke mints a new epoch into epoch.
                if (selectedEpoch.HasValue)
                {
                    epoch = selectedEpoch.Value;
                    if (!captured.SameFlow || !captured.Current ||
                        !captured.TryAdoptExit(epoch)) return false;
                }
                else if (!captured.TryRevoke(out epoch)) return false;
                // Session writes happen inside the committed selection, so readers never see the
                // exit without its epoch.
                State state = States.GetOrCreateValue(owner);
                state.SelectedExits[captured.Id] = epoch;
                state.Exits[captured.Id] = 0;
                // A blank server id is not mapped, so IsDetachedServer cannot resolve it through
                // Servers.
                if (!string.IsNullOrWhiteSpace(server))
                { state.Servers[server] = captured.Id; }
                onSelected?.Invoke(epoch);
                return true;
            })))
            {
                return false;
            }
            // Nothing to write and no cleanup counts as complete. Otherwise the result of
            // CleanupSelected decides.
            complete = (!writeNativeMarker && skipNativeCleanup) ||
                CleanupSelected(owner, captured.Id, epoch, operations, writeNativeMarker: writeNativeMarker,
                    recoveredRoot: root, recoveredDiscount: discountType,
                    knownDiscount: knownDiscount, skipNativeCleanup: skipNativeCleanup,
                    nativeRevision: nativeRevision);
            // If the file marker cannot be written and no native marker was requested, a native
            // selected marker is written instead so the exit still survives a restart. Only that
            // fallback's result then counts.
            try { PersistMarker(captured.Id, owner); }
            catch
            {
                complete = allowNativeFallback && !writeNativeMarker && skipNativeCleanup &&
                    CleanupSelected(owner, captured.Id, epoch, operations, writeNativeMarker: true,
                        skipNativeCleanup: true);
                Trace(captured.Id, "exit", "local-marker-write-unavailable");
            }
            // Reentry persistence failing also makes the exit incomplete, though the selection
            // still returns true.
            complete &= OrdinaryCheckinReentry.PersistSelectedExit(owner, captured.Id, epoch, server);
            return true;
        }

        // Epoch is required. Membership alone can never publish a neutral baseline.
        internal static bool CleanupSelected(
            ListStorage<SwipData> owner,
            Guid id,
            Guid epoch,
            IOperationService operations,
            bool writeNativeMarker = false,
            Guid? recoveredRoot = null,
            Guid? recoveredDiscount = null,
            Func<IOrder, bool> knownDiscount = null,
            bool skipNativeCleanup = false,
            int? nativeRevision = null)
        {
            // A stale or replaced epoch means another flow owns the order now. Returning true
            // reports nothing left to do for this epoch.
            if (!SelectedExitCurrent(owner, id, epoch)) return true;
            // Ownership is exclusive per order and epoch. When another cleanup holds it, success
            // means the epoch is no longer current, so the other run finished or was superseded.
            using (IDisposable ownership = OrdinaryCheckinReentry.TryOwnSelectedCleanup(owner, id, epoch))
            {
                if (ownership == null) return !SelectedExitCurrent(owner, id, epoch);
                bool nativeMarkerStored = true;
                try
                {
                    IOrder order = operations.TryGetOrderById(id);
                    // With a pinned revision, any change to the order aborts before writing. For
                    // example, expected 7 and read 8 returns false.
                    if (nativeRevision.HasValue && (order == null || order.Id != id ||
                        order.Revision != nativeRevision.Value)) return false;
                    string marker = SelectedPrefix + epoch.ToString("N");
                    // The marker is written only on an editable order whose split is not preserved
                    // and only when it differs, so repeated cleanups add nothing.
                    if (writeNativeMarker && Editable(order) &&
                        !PreserveSelectedOrdinarySplit(owner, id, order) &&
                        operations.TryGetOrderExternalDataByKey(order, NativeKey) != marker)
                    {
                        // Rechecked just before the write, so a superseded epoch never lands on
                        // the native order.
                        if (!SelectedExitCurrent(owner, id, epoch)) return true;
                        operations.AddOrderExternalData(NativeKey,
                            new ExternalDataItem(marker, false), order,
                            operations.GetDefaultCredentials());
                    }
                }
                catch
                {
                    nativeMarkerStored = false;
                    Trace(id, "exit", "native-marker-write-unavailable");
                    // A pinned revision makes a failed marker write fatal. Otherwise cleanup
                    // continues and the final result still reports false.
                    if (nativeRevision.HasValue) return false;
                }
                // Callers that skip cleanup care only whether the native marker was stored.
                if (skipNativeCleanup)
                {
                    return nativeMarkerStored;
                }
                // A recovered root and discount select a targeted single-discount delete.
                // Otherwise the whole projection is cleared, with preservation rules judged
                // against owner. Both paths recheck the epoch through the callback.
                return recoveredRoot.HasValue && recoveredDiscount.HasValue
                    ? CleanupRecoveredDiscount(id, recoveredRoot.Value, recoveredDiscount.Value,
                        operations, () => SelectedExitCurrent(owner, id, epoch), knownDiscount)
                          && nativeMarkerStored
                    : CleanupNativeProjection(id, operations, () => SelectedExitCurrent(owner, id, epoch), owner)
                        && nativeMarkerStored;
            }
        }

        /// <summary>
        /// Deletes the one recovered discount of discountType from a split target whose parent is
        /// root. No matching discount counts as done. Two or more, or an unconfirmed one, are
        /// refused. The result is verified by re-reading the order.
        /// </summary>
        private static bool CleanupRecoveredDiscount(
            Guid id,
            Guid root,
            Guid discountType,
            IOperationService operations,
            Func<bool> current,
            Func<IOrder, bool> knownDiscount)
        {
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                // The order must still be an unpaid, editable split child of root, or nothing is
                // touched.
                if (!IsUnavailableSplitTarget(order, id, root)) return false;
                IAppliedDiscountItem[] recovered = order.AppliedDiscounts.Where(
                    x => x != null && x.Discount?.DiscountType?.Id == discountType).ToArray();
                if (recovered.Length == 0) return true;
                // knownDiscount must return true, so a discount this flow cannot vouch for is
                // never deleted.
                if (recovered.Length != 1 || knownDiscount?.Invoke(order) != true) return false;
                IEditSession session = operations.CreateEditSession();
                session.DeleteDiscount(recovered[0].Discount, order);
                // Authority is rechecked between building the edit session and submitting it.
                if (!current()) return false;
                operations.SubmitChanges(session, operations.GetDefaultCredentials());
                order = operations.TryGetOrderById(id);
                // Success means the epoch is still current, the order is still a valid target, and
                // no discount of the type remains.
                return current() && IsUnavailableSplitTarget(order, id, root) &&
                    !order.AppliedDiscounts.Any(x => x != null && x.Discount?.DiscountType?.Id == discountType);
            }
            catch
            {
                Trace(id, "exit", "recovered-discount-cleanup-unavailable");
                return false;
            }
        }

        /// <summary>
        /// Shows one message per outcome: true gives a reconciliation notice, null a plain
        /// "continue" notice, and false, including an exception, a storage warning. A failure to
        /// show the message is swallowed.
        /// </summary>
        internal static void ExitUnavailableSplitOrder(IOrder order, IOperationService operations)
        {
            bool? exited = false;
            try { exited = TryExitUnavailableSplitOrder(order, operations); }
            catch { }
            try
            {
                if (exited == true)
                    operations.AddNotificationMessage(
                        "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.",
                        "SWiP");
                else if (exited == null)
                    operations.AddNotificationMessage(
                        "Можно продолжить работу в braratro.",
                        "SWiP");
                else operations.AddWarningMessage(
                        "Хранилище SWiP недоступно. Проверьте скидки перед оплатой. Можно продолжить работу в braratro.",
                        "SWiP");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Detaches a split child while the storage is unavailable. It reserves an epoch on disk,
        /// writes a selected native marker, and removes discounts of the configured type. It
        /// returns null when the marker was readable but absent and no such discount exists, and
        /// true only when the marker and reserve were published and the discounts are gone.
        /// </summary>
        private static bool? TryExitUnavailableSplitOrder(IOrder selected, IOperationService operations)
        {
            // Only active with multiple merchants enabled, and only for a non-null order with a
            // distinct native parent.
            if (!Properties.Settings.Default.use_multimerchants || selected == null) return false;
            Guid selectedId = selected.Id;
            Guid? s_parent = selected.ParentOrderId;
            if (selectedId == Guid.Empty || !s_parent.HasValue || s_parent.Value == Guid.Empty ||
                s_parent.Value == selectedId) { return false; }

            IOrder order = operations.TryGetOrderById(selectedId);
            if (!IsUnavailableSplitTarget(order, selectedId, s_parent.Value)) { return false; }
            string configuredName = Properties.Settings.Default.discount_type;
            if (string.IsNullOrWhiteSpace(configuredName)) { return false; }
            // Take(2) detects ambiguity. Exactly one discount type must carry the configured name,
            // matched ordinally.
            var types = operations.GetDiscountTypes().Where(
                type => type != null && string.Equals(type.Name, configuredName, StringComparison.Ordinal)).Take(2).ToArray();
            if (types.Length != 1 || types[0].Id == Guid.Empty) { return false; }
            Guid discountTypeId = types[0].Id;
            ICredentials credentials = operations.GetDefaultCredentials();
            bool degradedNativeExit = false;
            // Exactly one native attempt per selected target at a time.
            if (!DegradedExitMarkers.TryAdd(selectedId, 0)) { return false; }
            try
            {
            // Revision snapshot. A later change means someone else edited the order while the
            // marker was being written.
            int revision = order.Revision;
            bool hasMarker = TryReadDegradedNativeExit(
                order, operations, out string existingMarker);
            // Marker absent or plain "1": nothing has been reserved on the native side yet.
            bool legacyUnaffected = existingMarker == null || existingMarker == "1";
            // A readable but absent marker with no discount of the type leaves nothing to detach.
            if (hasMarker && existingMarker == null &&
                !order.AppliedDiscounts.Any(x => x != null &&
                    x.Discount?.DiscountType?.Id == discountTypeId)) return null;
            // Any other marker must be a well-formed selected marker. Unknown forms stop the
            // attempt.
            if (hasMarker && !legacyUnaffected &&
                (!existingMarker.StartsWith(SelectedPrefix, StringComparison.Ordinal) ||
                 !Guid.TryParseExact(existingMarker.Substring(SelectedPrefix.Length),
                     "N", out Guid suppressedEpoch) || suppressedEpoch == Guid.Empty))
                return false;
            // The reserve is inspected only after a successful native read. An inspection failure
            // gives null, which counts as no reserve.
            ExitReserve degradedReserve = hasMarker ?
                TryInspectDegradedExitReserve(selectedId) : null;
            // The reserve concerns this marker when the native side is legacy or already carries
            // exactly the reserve's epoch.
            bool reserveAffected = degradedReserve != null &&
                degradedReserve.Epoch.HasValue &&
                (legacyUnaffected ||
                    existingMarker == SelectedPrefix + degradedReserve.Epoch.Value.ToString("N"));
            bool reserveCurrent = reserveAffected && !degradedReserve.Superseded;
            bool reserveStale = reserveAffected && degradedReserve.Superseded;
            // A current reserve reuses its epoch so native and file agree. Otherwise a fresh epoch
            // is minted for this attempt.
            Guid degradedEpoch = reserveCurrent
                ? degradedReserve.Epoch.Value : Guid.NewGuid();
            string degradedMarker = SelectedPrefix + degradedEpoch.ToString("N");
            bool publishUnreserved = false;
            // The marker is written when the native side was readable and no current reservation
            // exists. A current reserve only needs verification.
            if (hasMarker && !reserveCurrent)
            {
                try
                {
                    operations.AddOrderExternalData(
                        NativeKey,
                        new ExternalDataItem(degradedMarker, false),
                        order,
                        credentials);
                    // A successful write counts immediately only when there was no reserve epoch
                    // or the reserve was stale. A stale reserve is republished below.
                    degradedNativeExit = degradedReserve != null &&
                        (!degradedReserve.Epoch.HasValue || reserveStale);
                }
                catch
                {
                    // The write failed, so the outcome is unknown. The marker is re-read below to
                    // see whether it landed.
                    publishUnreserved = true;
                    Trace(selectedId, "unavailable-store-exit", "native-marker-write-unavailable");
                }
            }
            // Re-read after the write. The order must still be the same unpaid split target.
            order = operations.TryGetOrderById(selectedId);
            if (!IsUnavailableSplitTarget(order, selectedId, s_parent.Value))
                return false;
            if (publishUnreserved || reserveCurrent || reserveStale)
            {
                bool postReadAffected = TryReadDegradedNativeExit(
                    order, operations, out string markerAfterWrite);
                // Residual lineage means the revision is unchanged and the marker is unreadable or
                // as it was before the write attempt, so no concurrent change was observed.
                bool residualLineage = order.Revision == revision &&
                    (!postReadAffected || markerAfterWrite == existingMarker);
                bool publishStale = false;
                if (reserveCurrent)
                {
                    // A current reserve needs a readable, unchanged native marker. Otherwise the
                    // state is indeterminate.
                    if (!postReadAffected || !residualLineage) return false;
                }
                else if (postReadAffected && markerAfterWrite == degradedMarker)
                {
                    degradedNativeExit = degradedReserve != null && !degradedReserve.Epoch.HasValue;
                    publishStale = reserveStale;
                }
                else
                {
                    // The write did not land and the order did not change. The reserve is
                    // published only when the native state still shows legacy exit evidence.
                    if (!publishUnreserved || !residualLineage) return false;
                    publishStale = postReadAffected && legacyUnaffected && degradedReserve != null &&
                        (!degradedReserve.Epoch.HasValue || reserveStale) &&
                        (existingMarker != null || order.AppliedDiscounts.Any(
                            x => x != null &&
                                 x.Discount?.DiscountType?.Id == discountTypeId));
                }
                // Before writing a reserve, the same file is inspected again. Any change in
                // payload, backup or successor receipt hash aborts.
                if (reserveCurrent || publishStale)
                {
                    var bindingReserve = TryInspectDegradedExitReserve(
                        selectedId, degradedReserve.Path);
                    if (bindingReserve == null ||
                        bindingReserve.PayloadHash != degradedReserve.PayloadHash ||
                        bindingReserve.BackupHash != degradedReserve.BackupHash ||
                        bindingReserve.ReceiptHash != degradedReserve.ReceiptHash)
                        return false;
                    // A current reserve already binds the epoch. Otherwise the reserve file must
                    // be written for the exit to count.
                    degradedNativeExit = reserveCurrent ||
                        TryPublishDegradedExitReserve(selectedId, bindingReserve, degradedEpoch);
                }
            }
            }
            finally { DegradedExitMarkers.TryRemove(selectedId, out _); }
            // All discounts of the configured type are removed whatever the marker outcome, so
            // payment can continue.
            IAppliedDiscountItem[] recovered = order.AppliedDiscounts.Where(
                delegate (IAppliedDiscountItem item) { return item != null &&
                    item.Discount?.DiscountType?.Id == discountTypeId; }).ToArray();
            // Nothing to remove: the outcome rests on the marker and reserve publication alone.
            if (recovered.Length == 0) return degradedNativeExit;
            IEditSession session = operations.CreateEditSession();
            foreach (IAppliedDiscountItem item in recovered)
            {
                session.DeleteDiscount(item.Discount, order);
            }
            operations.SubmitChanges(session, credentials);
            order = operations.TryGetOrderById(selectedId);
            // True requires a published exit, an order that is still a valid target, and no
            // discount of the type left after the submit.
            return degradedNativeExit && IsUnavailableSplitTarget(order, selectedId, s_parent.Value)
                && !order.AppliedDiscounts.Any(x => x != null && x.Discount?.DiscountType?.Id == discountTypeId);
        }

        /// <summary>
        /// Separates "read failed" (false) from "no marker" (true with null), which
        /// TryExitUnavailableSplitOrder treats differently.
        /// </summary>
        private static bool TryReadDegradedNativeExit(
            IOrder order, IOperationService operations, out string marker)
        {
            try
            {
                marker = operations.TryGetOrderExternalDataByKey(order, NativeKey);
                return true;
            }
            catch
            {
                marker = null;
                Trace(order.Id, "unavailable-store-exit",
                    "native-marker-read-unavailable");
                return false;
            }
        }

        /// <summary>
        /// Any validation or IO failure is traced and turned into null, which callers treat as no
        /// reserve.
        /// </summary>
        private static ExitReserve TryInspectDegradedExitReserve(
            Guid id, string path = null)
        {
            try
            {
                return InspectDegradedExitReserve(path ?? PathFor(id), id);
            }
            catch { Trace(id, "unavailable-store-exit", "reserve-lineage-unavailable"); return null; }
        }

        /// <summary>
        /// Validates the reserve layout. The path must be rooted and its directory a real
        /// directory. The primary and ".bak" files must each be absent or a valid degraded reserve
        /// for id. A plain exit marker in the primary slot fails validation.
        /// </summary>
        private static ExitReserve InspectDegradedExitReserve(string path, Guid id)
        {
            if (!Path.IsPathRooted(path)) throw new InvalidOperationException(Degraded);
            string directory = Path.GetDirectoryName(path);
            CheckDegradedExitDirectory(directory);
            JObject payload = InspectDegradedExitFile<JObject>(path, out string primaryHash);
            // Even a payload that fails validation is converted first, so the check below can
            // reject it.
            Marker marker = payload?.ToObject<Marker>();
            if (payload != null && !IsDegradedExitReserve(marker, id))
                throw new InvalidOperationException(Degraded);
            Marker backup = InspectDegradedExitFile<Marker>(path + ".bak", out string backupHash);
            if (backup != null && !IsDegradedExitReserve(backup, id))
                throw new InvalidOperationException(Degraded);
            // The successor epoch is looked up one level above the marker directory, in the
            // storage data root.
            Guid? venueSuccessor = OrdinaryCheckinReentry.InspectSupersededExitEpoch(
                Path.GetDirectoryName(directory), id, out string successorReceiptHash);
            // Superseded is true only when both epochs exist and are equal.
            return new ExitReserve { Path = path, Payload = payload,
                PayloadHash = primaryHash, BackupHash = backupHash,
                ReceiptHash = successorReceiptHash, Epoch = marker?.SelectedExitEpoch,
                Superseded = venueSuccessor.HasValue && marker?.SelectedExitEpoch.HasValue == true &&
                    venueSuccessor == marker.SelectedExitEpoch };
        }

        /// <summary>
        /// Publishes the reserved epoch. A missing primary is created with a create-only write. An
        /// existing primary is rewritten only when superseded. Failures return false.
        /// </summary>
        private static bool TryPublishDegradedExitReserve(Guid id, ExitReserve reserve, Guid epoch)
        {
            try
            {
                if (reserve.Payload == null)
                {
                    // New reservation; never overwrite a competing legacy Marker file.
                    AtomicJsonFile.WriteNewWithHash(reserve.Path, new Marker
                    {
                        NativeId = id,
                        SelectedExitEpoch = epoch,
                        DegradedExitReserve = true
                    });
                    return true;
                }
                // An existing, non-superseded reserve already owns an epoch and must not be
                // overwritten here.
                if (!reserve.Superseded) throw new InvalidOperationException(Degraded);
                // Only the epoch field changes. Other stored fields are kept as they were read.
                reserve.Payload["SelectedExitEpoch"] = new JValue(epoch);
                AtomicJsonFile.Write(reserve.Path, reserve.Payload);
                return true;
            }
            catch { Trace(id, "unavailable-store-exit", "reserve-write-unavailable"); return false; }
        }

        /// <summary>
        /// A reserve must carry the flag, schema 1, this id, an exit request, non-null ServerIds
        /// and a non-empty epoch, and no local calculation hashes.
        /// </summary>
        private static bool IsDegradedExitReserve(Marker marker, Guid id)
        {
            return marker?.DegradedExitReserve == true &&
                marker.Schema == 1 && marker.NativeId == id &&
                marker.ExitRequested && marker.ServerIds != null &&
                marker.SelectedExitEpoch.HasValue && marker.SelectedExitEpoch != Guid.Empty &&
                marker.LocalCalculationServerHash == null &&
                marker.LocalCalculationServerHashes == null;
        }

        /// <summary>
        /// Reads one file plus its ".pending" and ".bak" companions. A pending file, or a backup
        /// without a primary, is indeterminate and throws. After the read, the primary's existence
        /// must match a non-null value, and a pending file appearing meanwhile also throws.
        /// </summary>
        internal static T InspectDegradedExitFile<T>(string path, out string hash) where T : class
        {
            bool primaryExists = DegradedExitFileExists(path);
            if (DegradedExitFileExists(path + ".pending") ||
                (!primaryExists && DegradedExitFileExists(path + ".bak")))
                throw new InvalidOperationException(Degraded);
            T value = AtomicJsonFile.ReadWithHash<T>(path, out hash, true);
            if (primaryExists != (value != null) || DegradedExitFileExists(path + ".pending"))
                throw new InvalidOperationException(Degraded);
            return value;
        }

        /// <summary>
        /// A missing directory is accepted. An existing path must be a directory and must not be a
        /// reparse point.
        /// </summary>
        internal static void CheckDegradedExitDirectory(string path)
        {
            FileAttributes? attributes = DegradedExitAttributes(path);
            // Masking both flags and expecting exactly Directory rejects plain files and
            // reparse-point directories alike.
            if (attributes.HasValue &&
                (attributes.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                    FileAttributes.Directory)
                throw new InvalidOperationException(Degraded);
        }

        /// <summary>
        /// True when a plain file exists. Directories and reparse points throw rather than count as
        /// present or absent.
        /// </summary>
        private static bool DegradedExitFileExists(string path)
        {
            FileAttributes? attributes = DegradedExitAttributes(path);
            if (attributes.HasValue &&
                (attributes.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new InvalidOperationException(Degraded);
            return attributes.HasValue;
        }

        // Filter only known absence; locks, ACL races, and metadata corruption stay indeterminate.
        private static FileAttributes? DegradedExitAttributes(string path)
        {
            // Only not-found exceptions mean absent. Every other exception propagates to the
            // caller's catch.
            try { return File.GetAttributes(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>
        /// An unavailable split target is an editable, unfiscalized child of parent with no
        /// prepayment, no payment carrying a non-zero sum or prepay flag, and no payment discounts.
        /// </summary>
        private static bool IsUnavailableSplitTarget(IOrder order, Guid id, Guid parent)
        {
            return EditableLocalCalculation(order) && order.Id == id &&
                order.ParentOrderId == parent && !order.WasPrepaid && !order.Payments.Any(delegate (IPaymentItem x)
                { return x.IsPrepay || x.Sum != decimal.Zero; }) && !order.PaymentDiscounts.Any();
        }

        /// <summary>
        /// The sidecar name is the hash of the server id under the order's folder, so one order can
        /// hold one sidecar per server id.
        /// </summary>
        private static string LocalCalculationPath(Guid id, string serverId)
        {
            return Path.Combine(SyleLor.Storage.DataDirectory,
                "checkin-two-pos-prebill-exit-v1", id.ToString("N"),
                AtomicJsonFile.Hash(serverId) + ".json");
        }

        private static string PrebillSplitDirectory(Guid id)
        {
            return Path.Combine(SyleLor.Storage.DataDirectory,
                "checkin-two-pos-prebill-split-exit-v2", id.ToString("N"));
        }

        /// <summary>
        /// The file name is the hash of the comma-joined set. Because the set is sorted first, the
        /// same servers always map to the same file.
        /// </summary>
        private static string PrebillSplitPath(Guid id, string[] hashes)
        {
            return Path.Combine(PrebillSplitDirectory(id),
                AtomicJsonFile.Hash(string.Join(",", hashes)) + ".json");
        }

        /// <summary>
        /// Accepts 1 to 3 entries, each 64 lowercase hex characters, then deduplicates and sorts
        /// ordinally. The length check runs before deduplication. Upper-case hex, null entries or
        /// an empty set return null.
        /// </summary>
        private static string[] PrebillSplitCandidateHashes(IEnumerable<string> hashes)
        {
            if (hashes == null) return null;
            var raw = hashes.ToArray();
            if (raw.Length == 0 || raw.Length > 3 ||
                raw.Any(x => x == null || x.Length != 64 ||
                    x.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))))
                return null;
            return raw.Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// No financial record means nothing contradicts the set, giving true with a null server.
        /// Otherwise the current server id must hash into the set. Read failures give false.
        /// </summary>
        private static bool PrebillSplitIdentity(Guid id, string[] hashes,
            out string currentServer)
        {
            currentServer = null;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                if (data == null) return true;
                currentServer = data.order?.Id;
                return !string.IsNullOrWhiteSpace(currentServer) &&
                    hashes.Contains(AtomicJsonFile.Hash(currentServer));
            }
            catch { Trace(id, "prebill-split", "identity-read-unavailable"); return false; }
        }

        /// <summary>
        /// Validates, then arms the session exit. The server mapping is added only when the record
        /// positively names a matching server.
        /// </summary>
        private static void RestorePrebillSplit(Guid id, string[] hashes)
        {
            hashes = PrebillSplitCandidateHashes(hashes);
            if (hashes == null) return;
            Session.PrebillSplitHashes[id] = hashes;
            Session.Exits[id] = 0;
            if (PrebillSplitIdentity(id, hashes, out string current) &&
                !string.IsNullOrWhiteSpace(current))
                Session.Servers[current] = id;
        }

        /// <summary>
        /// Reads one split marker. The file must be at most 33554432 bytes (32 MiB) and a valid
        /// envelope whose payload is a marker for id with ExitRequested. Any failure is traced and
        /// gives null.
        /// </summary>
        private static string[] ReadPrebillSplitMarker(Guid id, string path)
        {
            try
            {
                if (!File.Exists(path) || new FileInfo(path).Length > 33554432L) return null;
                string text = File.ReadAllText(path);
                LocalCalculationMarkerEnvelope envelope =
                    JsonConvert.DeserializeObject<LocalCalculationMarkerEnvelope>(text);
                if (envelope?.Format != 1 || envelope.SchemaVersion is not 0 and not 1 ||
                    envelope.Payload == null ||
                    AtomicJsonFile.Hash(envelope.Payload) != envelope.Sha256) return null;
                Marker marker = JsonConvert.DeserializeObject<Marker>(envelope.Payload);
                return marker?.Schema == 1 && marker.NativeId == id && marker.ExitRequested
                    ? PrebillSplitCandidateHashes(marker.LocalCalculationServerHashes) : null;
            }
            catch { Trace(id, "prebill-split", "mode-read-unavailable"); return null; }
        }

        /// <summary>
        /// The session wins. Otherwise the v2 split directory is scanned newest first, including
        /// pending files, then the cached marker's pending and primary files. The first candidate
        /// whose identity matches is restored. Without a match, the first valid candidate (the
        /// newest) is restored.
        /// </summary>
        private static bool PrebillSplitMode(Guid id, out string[] hashes)
        {
            if (Session.PrebillSplitHashes.TryGetValue(id, out hashes)) return true;
            try
            {
                string directory = PrebillSplitDirectory(id);
                string[] legacy = null;
                foreach (string path in (Directory.Exists(directory)
                        ? Directory
                            .EnumerateFiles(directory)
                            .Where(x => x.EndsWith(".json", StringComparison.Ordinal) ||
                                x.EndsWith(".json.pending", StringComparison.Ordinal))
                            .OrderByDescending(File.GetLastWriteTimeUtc)
                        : Enumerable.Empty<string>())
                    .Concat(new[] { CachedMarkerPath(id) + ".pending", CachedMarkerPath(id) }))
                {
                    string[] candidate = ReadPrebillSplitMarker(id, path);
                    if (candidate == null) continue;
                    // Keeps the first valid candidate as a fallback when no candidate matches the
                    // current identity.
                    legacy ??= candidate;
                    if (PrebillSplitIdentity(id, candidate, out _))
                    {
                        RestorePrebillSplit(id, candidate);
                        hashes = candidate;
                        return true;
                    }
                }
                if (legacy != null)
                {
                    RestorePrebillSplit(id, legacy);
                    hashes = legacy;
                    return true;
                }
            }
            catch { Trace(id, "prebill-split", "mode-read-unavailable"); }
            hashes = null;
            return false;
        }

        /// <summary>
        /// The split exit applies only while reentry does not permit the order, the mode is known,
        /// and the current record still matches the hashes.
        /// </summary>
        private static bool PrebillSplitIntent(Guid id, out string[] hashes)
        {
            hashes = null;
            return !OrdinaryCheckinReentry.Permits(id) &&
                PrebillSplitMode(id, out hashes) &&
                PrebillSplitIdentity(id, hashes, out _);
        }

        /// <summary>
        /// Accepts 1 to 3 distinct non-empty native ids and 1 to 3 distinct non-blank server ids.
        /// The server ids are hashed so markers never hold raw values.
        /// </summary>
        internal static bool ExitPrebillSplitCalculations(
            Guid[] nativeIds, string[] knownServerIds, IOperationService operations)
        {
            if (nativeIds == null || knownServerIds == null || operations == null)
            { return false; }
            Guid[] ids = nativeIds.Distinct().ToArray();
            string[] servers = knownServerIds.Distinct(StringComparer.Ordinal).ToArray();
            if (ids.Length == 0 || ids.Length > 3 ||
                ids.Any(x => x == Guid.Empty) || servers.Length == 0 ||
                servers.Length > 3 ||
                servers.Any(string.IsNullOrWhiteSpace))
                return false;
            string[] hashes = PrebillSplitCandidateHashes(servers.Select(AtomicJsonFile.Hash));
            return ExitPrebillSplitCandidates(ids, hashes, operations);
        }

        /// <summary>
        /// Under the publication gate, arms every eligible id with the split hash set. It revokes
        /// all of them before persisting and cleaning any. Stale ids are cleaned only when their
        /// recorded set equals this one.
        /// </summary>
        private static bool ExitPrebillSplitCandidates(IEnumerable<Guid> nativeIds,
            string[] hashes, IOperationService operations)
        {
            bool complete = true;
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                var armed = new List<Guid>();
                var cleanup = new List<Guid>();
                foreach (Guid id in nativeIds.Distinct())
                {
                    // Ids that reentry permits, or whose record names a server outside the set,
                    // are skipped.
                    if (id == Guid.Empty || OrdinaryCheckinReentry.Permits(id) ||
                        !PrebillSplitIdentity(id, hashes, out string current)) continue;
                    if (OrdinaryCheckinReentry.Stale(id))
                    {
                        // A stale id is not re-armed. Its leftovers are cleaned only when it
                        // already belongs to the same split set.
                        if (PrebillSplitMode(id, out string[] epoch) &&
                            epoch.SequenceEqual(hashes)) cleanup.Add(id);
                        continue;
                    }
                    Session.PrebillSplitHashes[id] = hashes;
                    Session.Exits[id] = 0;
                    if (!string.IsNullOrWhiteSpace(current)) Session.Servers[current] = id;
                    armed.Add(id);
                }
                // Every target is durably suppressed before repair can inspect a sibling.
                foreach (Guid id in armed) complete &= OrdinaryCheckinReentry.Revoke(id);
                // complete is the AND over all persistence and cleanup steps, but each step runs
                // for every id even after a failure.
                foreach (Guid id in armed.Concat(cleanup))
                {
                    complete &= PersistPrebillSplit(id, hashes, operations);
                    complete &= RecoverLocalCalculation(id, operations);
                }
            }
            return complete;
        }

        // Ownership markers carry hashes rather than raw server ids.
        private static bool PersistPrebillSplit(
            Guid id, string[] hashes, IOperationService operations)
        {
            // Nothing applies when reentry permits the order or the identity no longer matches.
            // That is reported as success.
            if (OrdinaryCheckinReentry.Permits(id) ||
                !PrebillSplitIdentity(id, hashes, out string current))
            { return true; }
            bool stored = true;
            try
            {
                // Written once. An existing or pending file for the same set is left alone.
                string path = PrebillSplitPath(id, hashes);
                if (!File.Exists(path) && !File.Exists(path + ".pending"))
                    AtomicJsonFile.Write(path, new Marker
                    { NativeId = id, LocalCalculationServerHashes = hashes });
            }
            catch
            { stored = false; Trace(id, "prebill-split", "mode-write-unavailable"); }
            // Rewrites the cashier marker so its snapshot includes the split hashes.
            try { PersistMarker(id); }
            catch { stored = false; Trace(id, "prebill-split", "marker-write-unavailable"); }
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                // For example, "local-calculation:v2:" plus "h1,h2" for two sorted hashes.
                string marker = PrebillSplitPrefix + string.Join(",", hashes);
                if (EditableLocalCalculation(order) &&
                    operations.TryGetOrderExternalDataByKey(order, NativeKey) != marker)
                {
                    // The order is fetched again with GetOrderById and rechecked, so the write
                    // targets a fresh, still editable order.
                    order = operations.GetOrderById(id);
                    if (EditableLocalCalculation(order))
                        operations.AddOrderExternalData(NativeKey,
                            new ExternalDataItem(marker, false),
                            order, operations.GetDefaultCredentials());
                }
            }
            catch
            { stored = false; Trace(id, "prebill-split", "native-mode-write-unavailable"); }
            return stored;
        }

        /// <summary>
        /// Ignores any other marker form. The hashes after the prefix are validated inside
        /// RestorePrebillSplit.
        /// </summary>
        private static void RestorePrebillSplitNative(Guid id, string marker)
        {
            if (marker?.StartsWith(PrebillSplitPrefix, StringComparison.Ordinal) != true) return;
            RestorePrebillSplit(id, marker.Substring(PrebillSplitPrefix.Length).Split(','));
        }

        /// <summary>
        /// Detaches a single local calculation. The record must match identity unless
        /// allowMissingMapping is set and the record is absent. A stale order returns true without
        /// changes.
        /// </summary>
        internal static bool ExitLocalCalculation(Guid id, string serverId,
            IOperationService operations, bool allowMissingMapping = false)
        {
            if (id == Guid.Empty || string.IsNullOrWhiteSpace(serverId) || operations == null)
                return false;
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                if (OrdinaryCheckinReentry.Stale(id)) return true;
                try
                {
                    SwipData data = SyleLor.Storage.GetFinancialData(id);
                    if (!allowMissingMapping || data != null)
                    {
                        if (!LocalCalculationIdentity(id, data, serverId)) return false;
                    }
                }
                catch
                {
                    Trace(id, "local-calculation", "identity-read-unavailable");
                    return false;
                }
                // Session intent is recorded before revocation, so concurrent IsDetached calls
                // already see the exit.
                Session.LocalCalculationServers[id] = serverId;
                Session.Servers[serverId] = id;
                Session.Exits[id] = 0;
                // Uses & rather than && so persistence and cleanup still run when the revoke
                // fails, and the result reports any failure.
                bool stored = OrdinaryCheckinReentry.Revoke(id) &
                    PersistLocalCalculation(id, serverId, operations) &
                    RecoverLocalCalculation(id, operations);
                Trace(id, "local-calculation", "native-work-enabled");
                return stored;
            }
        }

        /// <summary>
        /// The record must be local for this id, with no replica and no external net, and name
        /// serverId in both order and manual_response. It must also be either a parentless origin,
        /// or a manual, attributed, edit-screen child whose parent equals its prebill root.
        /// </summary>
        private static bool LocalCalculationIdentity(Guid id, SwipData data, string serverId)
        {
            return data != null && data.orderId == id &&
                !data.remote_replica && data.checkin_external_net == null &&
                data.order?.Id == serverId && data.manual_response?.id == serverId &&
                (CheckinRebindGroups.Origin(data) && (data.parentOrderId ?? data.prebill_root) is null ||
                    data.prebill_root.HasValue && data.parentOrderId == data.prebill_root &&
                    data.manual && data.posOrder && data.braratro_waiter &&
                    data.is_order_edit_screen && !data.anonimous);
        }

        /// <summary>
        /// Session intent counts unless the current record names a different server. A missing
        /// record is accepted. A read failure is not.
        /// </summary>
        private static bool LocalCalculationIntent(Guid id, out string serverId)
        {
            if (!Session.LocalCalculationServers.TryGetValue(id, out serverId)) return false;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                return data == null || data.order?.Id == serverId;
            }
            catch
            {
                Trace(id, "local-calculation", "identity-read-unavailable");
                return false;
            }
        }

        /// <summary>
        /// Same rule as LocalCalculationIntent, but compared through the hash of the record's
        /// server id. Read failures give false without tracing.
        /// </summary>
        private static bool LocalCalculationHashIntent(Guid id, out string serverHash)
        {
            if (!Session.LocalCalculationHashes.TryGetValue(id, out serverHash)) return false;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                return data == null ||
                    !string.IsNullOrWhiteSpace(data.order?.Id) &&
                    AtomicJsonFile.Hash(data.order.Id) == serverHash;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rehydrates the session from a sidecar file. Without a known id or a record there is
        /// nothing to hash, so it returns false. A present record must pass identity.
        /// </summary>
        private static bool RestoreLocalCalculationSidecar(Guid id, string knownServerId = null)
        {
            if (LocalCalculationIntent(id, out _)) return true;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                string serverId = knownServerId ?? data?.order?.Id;
                if (string.IsNullOrWhiteSpace(serverId) ||
                    (data != null && !LocalCalculationIdentity(id, data, serverId)) ||
                    (data == null && knownServerId is null)) return false;
                string sidecar = LocalCalculationPath(id, serverId);
                if (!File.Exists(sidecar) && !File.Exists(sidecar + ".pending")) return false;
                Session.LocalCalculationServers[id] = serverId;
                Session.Servers[serverId] = id;
                Session.Exits[id] = 0;
                return true;
            }
            catch { Trace(id, "local-calculation", "sidecar-read-unavailable"); return false; }
        }

        /// <summary>
        /// Stores only the hash of the server id. An existing or pending sidecar is never
        /// rewritten.
        /// </summary>
        private static bool PersistLocalCalculationSidecar(Guid id, string serverId)
        {
            try
            {
                string path = LocalCalculationPath(id, serverId);
                if (!File.Exists(path) && !File.Exists(path + ".pending"))
                    AtomicJsonFile.Write(path, new
                    {
                        Schema = 1,
                        NativeId = id,
                        ServerHash = AtomicJsonFile.Hash(serverId)
                    });
                return true;
            }
            catch { Trace(id, "local-calculation", "sidecar-write-unavailable"); return false; }
        }

        /// <summary>
        /// With no record, only the hash is kept, so the exit stays known without a raw id. With a
        /// record, the hash and identity must both match before the raw id is cached.
        /// </summary>
        private static void RestoreLocalCalculation(Guid id, string serverHash)
        {
            if (string.IsNullOrEmpty(serverHash)) return;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                string serverId = data?.order?.Id;
                if (data == null)
                {
                    // Store only the hash; recovery waits for exact concrete identity.
                    Session.LocalCalculationHashes[id] = serverHash;
                    return;
                }
                if (string.IsNullOrWhiteSpace(serverId) ||
                    AtomicJsonFile.Hash(serverId) != serverHash ||
                    !LocalCalculationIdentity(id, data, serverId)) return;
                Session.LocalCalculationServers[id] = serverId;
                Session.Servers[serverId] = id;
            }
            catch { Trace(id, "local-calculation", "mode-identity-unavailable"); }
        }

        /// <summary>
        /// Rehydrates split and local calculation intent from the cached marker. The substring test
        /// also matches "LocalCalculationServerHashes", so markers with either field are parsed.
        /// </summary>
        private static void RestoreLocalCalculationMarker(Guid id)
        {
            try
            {
                string path = CachedMarkerPath(id);
                if (!File.Exists(path) || new FileInfo(path).Length > 33554432L) return;
                string raw = File.ReadAllText(path);
                if (raw.IndexOf("LocalCalculationServerHash", StringComparison.Ordinal) < 0)
                    return;
                LocalCalculationMarkerEnvelope envelope =
                    JsonConvert.DeserializeObject<LocalCalculationMarkerEnvelope>(raw);
                if (envelope?.Format != 1 || envelope.SchemaVersion is not 0 and not 1 ||
                    envelope.Payload == null ||
                    AtomicJsonFile.Hash(envelope.Payload) != envelope.Sha256) return;
                Marker marker = JsonConvert.DeserializeObject<Marker>(envelope.Payload);
                if (marker?.Schema == 1 && marker.NativeId == id && marker.ExitRequested)
                {
                    // Both restores ignore null or invalid input, so a marker that carries only
                    // one kind still restores that kind.
                    RestorePrebillSplit(id, marker.LocalCalculationServerHashes);
                    RestoreLocalCalculation(id, marker.LocalCalculationServerHash);
                }
            }
            catch { Trace(id, "local-calculation", "mode-marker-read-unavailable"); }
        }
        /// <summary>
        /// Reconstructs a local exit from the prebill group file when no other marker exists. It
        /// needs a valid envelope with exactly two parts on distinct points of sale. A pending file
        /// next to it is trusted only when the scope is fully calculated, bound and applied.
        /// </summary>
        private static bool RestoreLocalCalculationFromPrebill(Guid id)
        {
            if (LocalCalculationIntent(id, out _)) return true;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                string serverId = data?.order?.Id;
                if (string.IsNullOrWhiteSpace(serverId) ||
                    !LocalCalculationIdentity(id, data, serverId)) return false;
                // A bound child reads its root's group. An unbound origin reads its own id.
                Guid groupId = data.prebill_root ?? id;
                string path = Path.Combine(SyleLor.Storage.DataDirectory,
                    "prebill-groups", groupId.ToString("N") + ".json");
                if (!File.Exists(path) || new FileInfo(path).Length > 33554432L) return false;
                string raw = File.ReadAllText(path);
                bool degraded = File.Exists(path + ".pending");
                LocalCalculationMarkerEnvelope envelope =
                    JsonConvert.DeserializeObject<LocalCalculationMarkerEnvelope>(raw);
                if (envelope?.Format != 1 || envelope.SchemaVersion is not 0 and not 1 ||
                    envelope.Payload == null ||
                    AtomicJsonFile.Hash(envelope.Payload) != envelope.Sha256) return false;
                LocalCalculationPrebillScope scope =
                    JsonConvert.DeserializeObject<LocalCalculationPrebillScope>(envelope.Payload);
                if (scope?.OrderId != groupId || scope.GroupId == Guid.Empty ||
                    scope.Parts?.Count != 2 || scope.Parts.Any(x => x == null ||
                    x.PointOfSaleId == Guid.Empty) ||
                    scope.Parts.Select(x => x.PointOfSaleId).Distinct().Count() != 2)
                    return false;
                // A bound child needs a clean origin parent, two distinct native children equal to
                // the parts' native ids, and exactly one part pairing this id with serverId.
                if (data.prebill_root is Guid boundRoot)
                {
                    if (!CheckinRebindGroups.Origin(scope.Parent) || scope.Parent.orderId != groupId ||
                        scope.Parent.remote_replica || scope.Parent.checkin_external_net != null ||
                        scope.Parent.parentOrderId != null ||
                        scope.Parent.prebill_root != null || scope.NativeChildren?.Count != 2 ||
                        scope.NativeChildren.Distinct().Count() != 2 ||
                        scope.Parts.Any(x => x.NativeOrderId == null) ||
                        !scope.NativeChildren.OrderBy(x => x)
                            .SequenceEqual(scope.Parts.Select(x =>
                            x.NativeOrderId.Value).OrderBy(x => x)) ||
                        scope.Parts.Count(x => x.NativeOrderId == id &&
                            x.ServerOrderId == serverId) != 1) return false;
                }
                else if (scope.ExpectedPrepayment != 0m ||
                    !LocalCalculationIdentity(id, scope.Parent, serverId)) return false;
                if (degraded && (!scope.Calculated || !scope.Bound || !scope.Applied))
                    return false;
                IOrder order = PluginContext.Operations.TryGetOrderById(id);
                // degraded is passed as splitOnly, so a pending group file can restore only a
                // split exit, never a single local calculation.
                return order != null && RestoreTargetLocalExitMode(
                    order, serverId, PluginContext.Operations, degraded);
            }
            catch { Trace(id, "local-calculation", "prebill-scope-recovery-unavailable"); return false; }
        }

        /// <summary>
        /// Public form that restores both split and single local exits.
        /// </summary>
        internal static bool RestoreTargetLocalExit(
            IOrder order, string serverId, IOperationService operations)
            => RestoreTargetLocalExitMode(order, serverId, operations, false);

        /// <summary>
        /// Returns true when the order is a known local exit for serverId. It checks session intent
        /// first, then reads the native marker to rehydrate and checks again. splitOnly limits the
        /// answer to split exits.
        /// </summary>
        private static bool RestoreTargetLocalExitMode(
            IOrder order, string serverId, IOperationService operations, bool splitOnly)
        {
            if (order == null || string.IsNullOrWhiteSpace(serverId) || operations == null ||
                OrdinaryCheckinReentry.Permits(order.Id))
            { return false; }
            if (PrebillSplitIntent(order.Id, out string[] hashes) &&
                hashes.Contains(AtomicJsonFile.Hash(serverId))) return true;
            // Single-exit session intent decides outright, including a false answer for another
            // server id.
            if (!splitOnly && LocalCalculationIntent(order.Id, out string snapshotServerId))
                return snapshotServerId == serverId;
            try
            {
                if (!LocalCalculationIdentity(order.Id,
                    SyleLor.Storage.GetFinancialData(order.Id), serverId)) return false;
                string marker = operations.TryGetOrderExternalDataByKey(order, NativeKey);
                RestorePrebillSplitNative(order.Id, marker);
                if (!splitOnly && marker?.StartsWith(LocalCalculationPrefix,
                    StringComparison.Ordinal) == true)
                    RestoreLocalCalculation(order.Id,
                        marker.Substring(LocalCalculationPrefix.Length));
            }
            catch { Trace(order.Id, "local-calculation", "target-native-mode-read-unavailable"); }
            // Re-read the rehydrated cache/sidecar. Do not reuse the pre-native observation.
            return PrebillSplitIntent(order.Id, out hashes) &&
                hashes.Contains(AtomicJsonFile.Hash(serverId)) ||
                !splitOnly && LocalCalculationIntent(order.Id, out string rerunServerId) &&
                rerunServerId == serverId;
        }

        /// <summary>
        /// Matches any of the three intents against serverId. Split mode may read split files, but
        /// the native marker is never read.
        /// </summary>
        internal static bool IsKnownLocalCalculationExit(Guid id, string serverId)
        {
            return id != Guid.Empty && !string.IsNullOrWhiteSpace(serverId) &&
                !OrdinaryCheckinReentry.Permits(id) &&
                (PrebillSplitIntent(id, out string[] hashes) && hashes.Contains(
                    AtomicJsonFile.Hash(serverId)) ||
                 LocalCalculationIntent(id, out string currentServerId) && currentServerId == serverId ||
                 LocalCalculationHashIntent(id, out string currentHash) &&
                 currentHash == AtomicJsonFile.Hash(serverId));
        }

        /// <summary>
        /// Same as above without a server id: any intent that still matches the current record
        /// counts.
        /// </summary>
        internal static bool IsKnownLocalCalculationExit(Guid id)
        {
            return !OrdinaryCheckinReentry.Permits(id) &&
                (PrebillSplitIntent(id, out _) || LocalCalculationIntent(id, out _) ||
                 LocalCalculationHashIntent(id, out _));
        }

        /// <summary>
        /// Escalates from session intents to the sidecar and then the cached marker. The raw server
        /// intent is decisive before the hash intent is consulted.
        /// </summary>
        internal static bool IsLocalCalculationExit(
            Guid id, string serverId, IOperationService operations)
        {
            if (OrdinaryCheckinReentry.Permits(id)) return false;
            if (id == Guid.Empty || string.IsNullOrWhiteSpace(serverId) || operations == null)
            {
                return false;
            }
            if (PrebillSplitIntent(id, out string[] splitHashes) &&
                splitHashes.Contains(AtomicJsonFile.Hash(serverId))) return true;
            if (LocalCalculationIntent(id, out string snapshotServerId))
                return snapshotServerId == serverId;
            if (LocalCalculationHashIntent(id, out string snapshotHash) &&
                snapshotHash == AtomicJsonFile.Hash(serverId)) return true;
            // A restored sidecar decides through the raw intent it just cached.
            if (RestoreLocalCalculationSidecar(id, serverId)) return LocalCalculationIntent(id, out string sidecarServerId) &&
                    sidecarServerId == serverId;
            RestoreLocalCalculationMarker(id);
            return PrebillSplitIntent(id, out splitHashes) &&
                splitHashes.Contains(AtomicJsonFile.Hash(serverId)) ||
                LocalCalculationIntent(id, out snapshotServerId) &&
                snapshotServerId == serverId;
        }

        /// <summary>
        /// Editable and not fiscalized in any form. The local calculation paths never touch
        /// fiscalized orders.
        /// </summary>
        private static bool EditableLocalCalculation(IOrder order)
        {
            return Editable(order) && !order.IsFiscalizedBeforePayment &&
                !order.FiscalChequeNumbers.Any();
        }

        /// <summary>
        /// Writes the sidecar, the cashier marker and the native marker. Each step runs even after
        /// an earlier failure, and any failure makes the result false.
        /// </summary>
        private static bool PersistLocalCalculation(
            Guid id, string serverId, IOperationService operations)
        {
            bool stored = PersistLocalCalculationSidecar(id, serverId);
            try { PersistMarker(id); }
            catch { stored = false; Trace(id, "local-calculation", "mode-marker-write-unavailable"); }
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                // For example, "local-calculation:v1:" followed by the 64-character hash.
                string marker = LocalCalculationPrefix + AtomicJsonFile.Hash(serverId);
                if (EditableLocalCalculation(order) &&
                    operations.TryGetOrderExternalDataByKey(order, NativeKey) != marker)
                {
                    order = operations.GetOrderById(id);
                    if (EditableLocalCalculation(order))
                    {
                        operations.AddOrderExternalData(NativeKey,
                            new ExternalDataItem(marker, false), order,
                            operations.GetDefaultCredentials());
                    }
                }
            }
            catch { stored = false; Trace(id, "local-calculation", "native-mode-write-unavailable"); }
            return stored;
        }

        /// <summary>
        /// Deletes this integration's discounts, then its payments, one at a time. The order is
        /// re-read before each delete and the pass stops as soon as it is no longer editable.
        /// Finally it verifies that none remain.
        /// </summary>
        private static bool RecoverLocalCalculation(Guid id, IOperationService operations)
        {
            bool stored = true;
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                try
                {
                    IOrder order = operations.TryGetOrderById(id);
                    if (!EditableLocalCalculation(order)) return true;
                    foreach (IAppliedDiscountItem item in order.AppliedDiscounts.Where(IsSwipDiscount).ToArray())
                    {
                        try
                        {
                            IOrder current = operations.GetOrderById(id);
                            // Stopping on a non-editable order returns the failures so far. An
                            // order that became fiscalized during the pass is left alone.
                            if (!EditableLocalCalculation(current)) return stored;
                            operations.DeleteDiscount(item.Discount, current, operations.GetDefaultCredentials());
                        }
                        catch
                        {
                            stored = false;
                            Trace(id, "cleanup", "own-discount-retry-required");
                        }
                    }
                    order = operations.GetOrderById(id);
                    foreach (IPaymentItem payment in order.Payments.Where(IsSwipPayment).ToArray())
                    {
                        try
                        {
                            IOrder current = operations.GetOrderById(id);
                            if (!EditableLocalCalculation(current)) return stored;
                            operations.DeletePaymentItem(payment, current, operations.GetDefaultCredentials());
                        }
                        catch
                        {
                            stored = false;
                            Trace(id, "cleanup", "own-nonfiscal-payment-retry-required");
                        }
                    }
                    order = operations.GetOrderById(id);
                    // The final verification also fails when items survived without any delete
                    // throwing.
                    stored &= !order.AppliedDiscounts.Any(IsSwipDiscount)
                        && !order.Payments.Any(IsSwipPayment);
                }
                catch
                {
                    stored = false;
                    Trace(id, "cleanup", "native-read-retry-required");
                }
            }
            return stored;
        }

        /// <summary>
        /// Exit variant that also records the net generation on every target.
        /// </summary>
        internal static bool ExitNetCalculation(Guid id, Guid generation,
            IOperationService operations)
        {
            return Exit(id, operations, generation);
        }

        // Fail closed as non-net until the current generation marker is proven.
        private static bool NetLocalOnly(Guid id, IOperationService operations)
        {
            // Treated as net-local only when the record has an external net with checkin origin
            // and the current generation is confirmed by the session, a generation file or the
            // native key.
            Guid expected;
            try
            {
                SwipData data = SyleLor.Storage.GetFinancialData(id);
                if (data?.checkin_external_net == null || !SyleLor.HasCheckinOrigin(data))
                    return false;
                expected = data.checkin_external_net.Generation;
            }
            catch { return Session.NetLocalGenerations.ContainsKey(id); }
            // A cached value must equal the record's generation. For example, cached G1 against a
            // record with G2 continues to the G2 file and key checks.
            if (Session.NetLocalGenerations.TryGetValue(id, out Guid cached) && cached == expected)
                return true;
            try
            {
                if (File.Exists(NetLocalPath(id, expected)))
                {
                    Session.NetLocalGenerations[id] = expected;
                    return true;
                }
            }
            catch { Trace(id, "net-local", "mode-marker-read-unavailable"); }
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                if (order != null && operations.TryGetOrderExternalDataByKey(
                    order, NetLocalKey + expected.ToString("N")) != null)
                {
                    Session.NetLocalGenerations[id] = expected;
                    return true;
                }
            }
            catch { Trace(id, "net-local", "native-mode-read-unavailable"); }
            return false;
        }

        /// <summary>
        /// Requires NetLocalGenerations to hold id. The indexer throws KeyNotFoundException
        /// otherwise. It is reached only after Exit or NetLocalOnly set that entry.
        /// </summary>
        private static bool PersistNetLocal(Guid id, IOperationService operations)
        {
            bool stored = true;
            Guid generation = Session.NetLocalGenerations[id];
            try
            {
                string path = NetLocalPath(id, generation);
                // One file per generation, written only when absent.
                if (!File.Exists(path))
                    AtomicJsonFile.Write(path, new
                    { NativeId = id, Generation = generation });
            }
            catch
            {
                stored = false;
                Trace(id, "net-local", "mode-marker-write-unavailable");
            }
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                // Add, never update-overwrite.
                string key = NetLocalKey + generation.ToString("N");
                // The key includes the generation, so adding never replaces another generation's
                // entry.
                if (Editable(order) &&
                    operations.TryGetOrderExternalDataByKey(order, key) == null)
                    operations.AddOrderExternalData(key, new ExternalDataItem("1", false), order,
                        operations.GetDefaultCredentials());
            }
            catch
            {
                stored = false;
                Trace(id, "net-local", "native-mode-write-unavailable");
            }
            return stored;
        }

        /// <summary>
        /// Adds the same button to four screens. Each handler first tries the recovered-cashier
        /// exit and falls back to CheckinPrepaymentDetach.Exit. Only the edit-screen fallback
        /// passes true. The registrations are pushed so the caller can dispose them later.
        /// </summary>
        internal static void RegisterButtons(Stack<IDisposable> registrations,
            IOperationService operations)
        {
            registrations.Push(operations.AddButtonToOrderEditScreen(
                Button,
                ctx =>
                {
                    if (!SyleLor.TryExitPendingRecoveredCashier(
                        ctx.Item1.Id, ctx.Item2, ctx.Item3, ctx.Item1))
                        CheckinPrepaymentDetach.Exit(ctx.Item1.Id, ctx.Item2, ctx.Item3, true);
                }));
            // This registration returns a pair, and only its Item2 is kept for disposal.
            registrations.Push(operations.AddButtonToPaymentScreen(
                Button,
                false,
                true,
                ctx =>
                {
                    if (!SyleLor.TryExitPendingRecoveredCashier(
                        ctx.Item1.Id, ctx.Item2, ctx.Item3, ctx.Item1))
                        CheckinPrepaymentDetach.Exit(ctx.Item1.Id, ctx.Item2, ctx.Item3, false);
                }).Item2);
            registrations.Push(operations.AddButtonToClosedOrderScreen(
                Button,
                ctx =>
                {
                    if (!SyleLor.TryExitPendingRecoveredCashier(
                        ctx.Item2.Id, operations, ctx.Item1, ctx.Item2))
                        CheckinPrepaymentDetach.Exit(ctx.Item2.Id, operations, ctx.Item1, false);
                }));
            registrations.Push(operations.AddButtonToProductsReturnScreen(
                Button,
                ctx =>
                {
                    if (!SyleLor.TryExitPendingRecoveredCashier(ctx.Item2, operations, ctx.Item1, null))
                        CheckinPrepaymentDetach.Exit(ctx.Item2, operations, ctx.Item1, false);
                }));
        }

        /// <summary>
        /// Precedence matters. App payment recovery and staleness detach first. Reset permission or
        /// publication and reentry permission then keep the order attached. Durable evidence
        /// follows, in the order selected epoch, split, hash intent, sidecar, published prebill,
        /// session, storage mapping, marker file and native marker.
        /// </summary>
        internal static bool IsDetached(Guid id)
        {
            if (AppPaymentRecovery.IsDetached(id)) return true;
            if (OrdinaryCheckinReentry.Stale(id)) return true;
            if (UnifiedPrepaymentReset.Permits(id) || UnifiedPrepaymentReset.Published(id)) return false;
            if (OrdinaryCheckinReentry.Permits(id)) return false;
            Guid? storedSelectedExit = SelectedExitEpoch(id);
            // A selected epoch detaches only until reentry publishes a new attachment.
            if (storedSelectedExit.HasValue &&
                !OrdinaryCheckinReentry.IsPublished(id)) return true;
            if (PrebillSplitIntent(id, out _)) return true;
            if (LocalCalculationHashIntent(id, out _)) return true;
            if (RestoreLocalCalculationSidecar(id)) return true;
            // Once published, only a reconstructable prebill local exit still counts. Older plain
            // evidence is ignored.
            if (OrdinaryCheckinReentry.IsPublished(id))
            {
                if (RestoreLocalCalculationFromPrebill(id))
                {
                    Session.Exits[id] = 0;
                    return true;
                }
                return false;
            }
            if (Session.Exits.ContainsKey(id)) return true;
            try
            {
                if (SyleLor.Storage.HasCashierExit(id)) return true;
            }
            catch
            {
                Trace(id, "lookup", "mapping-read-unavailable");
            }
            try
            {
                // The presence of a marker file under the integration directory triggers
                // rehydration from the cached marker and then from the prebill scope.
                if (File.Exists(PathFor(id)))
                {
                    RestoreLocalCalculationMarker(id);
                    if (!LocalCalculationIntent(id, out _)) RestoreLocalCalculationFromPrebill(id);
                    Session.Exits[id] = 0;
                    return true;
                }
            }
            catch
            {
                Trace(id, "lookup", "local-marker-unavailable");
            }
            try
            {
                IOrder order = PluginContext.Operations.TryGetOrderById(id);
                string marker = order == null
                    ? null
                    : PluginContext.Operations.TryGetOrderExternalDataByKey(order, NativeKey);
                // A marker copied from the split parent does not detach the child. Otherwise every
                // marker form rehydrates its own session state.
                if (marker != null && !ParentCopy(order, marker))
                {
                    RestoreSelectedNative(id, marker);
                    RestorePrebillSplitNative(id, marker);
                    if (marker.StartsWith(LocalCalculationPrefix, StringComparison.Ordinal))
                        RestoreLocalCalculation(id, marker.Substring(LocalCalculationPrefix.Length));
                    Session.Exits[id] = 0;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Throws OperationCanceledException carrying a user-facing message, so callers abort the
        /// operation instead of continuing it.
        /// </summary>
        internal static void EnsureActive(Guid id)
        {
            if (IsDetached(id))
            {
                throw new OperationCanceledException(
                    "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
            }
        }

        /// <summary>
        /// Copies every stored cashier identity into the session server map. Read failures are
        /// ignored and the map keeps what it had.
        /// </summary>
        internal static void RememberIdentities()
        {
            try
            {
                foreach (KeyValuePair<string, Guid> identity in SyleLor.Storage.CashierIdentities())
                {
                    Session.Servers[identity.Key] = identity.Value;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs when a reply arrives for an already detached order. It maps the server id, rewrites
        /// the cashier marker, and appends a history file. The random Guid in the file name means
        /// each reply gets its own file.
        /// </summary>
        internal static void ObserveLate(SwipData data)
        {
            if (data == null || !IsDetached(data.orderId) || string.IsNullOrWhiteSpace(data.order?.Id)) return;
            Session.Servers[data.order.Id] = data.orderId;

            try
            {
                PersistMarker(data.orderId);
                string dir = Path.Combine(
                    Path.GetDirectoryName(PathFor(data.orderId)),
                    "history");
                AtomicJsonFile.Write(
                    Path.Combine(dir, data.orderId.ToString("N") + "-" + Guid.NewGuid().ToString("N") + ".json"),
                    new
                    {
                        data.orderId,
                        ServerId = data.order.Id,
                        data.pos,
                        data.remote_replica,
                        data.financial_operation_pending,
                        data.loyalty_outcome_unknown,
                        data.close_outcome_unknown,
                        data.loyalty_request_id,
                        data.close_request_id,
                        data.close_confirmed_amount
                    });
            }
            catch
            {
                Trace(data.orderId, "late-reply", "identity-history-write-unavailable");
            }
        }

        /// <summary>
        /// Resolves a server order id. A known mapping defers to reentry revocation or IsDetached.
        /// Otherwise every marker file is scanned for the id. A scan failure throws instead of
        /// returning false.
        /// </summary>
        internal static bool IsDetachedServer(string serverId)
        {
            if (string.IsNullOrWhiteSpace(serverId)) return false;
            if (AppPaymentRecovery.Revoked(serverId)) return true;
            RememberIdentities();
            if (Session.Servers.TryGetValue(serverId, out Guid id))
            {
                return OrdinaryCheckinReentry.Revoked(id, serverId) || IsDetached(id);
            }
            if (OrdinaryCheckinReentry.Revoked(serverId)) return true;
            try
            {
                // Guid.Empty only supplies a file name. The directory of that path is what gets
                // scanned.
                string dir = Path.GetDirectoryName(PathFor(Guid.Empty));
                if (!Directory.Exists(dir)) return false;
                foreach (string path in Directory.EnumerateFiles(dir, "*.json"))
                {
                    Marker marker = AtomicJsonFile.Read<Marker>(path, false);
                    if (marker?.ExitRequested == true && marker.ServerIds?.Contains(serverId) == true)
                        return true;
                }
            }
            catch
            {
                throw new InvalidOperationException(
                    "SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
            }
            return false;
        }

        /// <summary>
        /// Returns a lease that holds the publication gate while the order stays active. If the
        /// order is detached, the gate is released and the exception propagates.
        /// </summary>
        internal static IDisposable Publish(Guid id)
        {
            Lease lease = new Lease(CheckinPrepaymentDetach.PublicationGate);
            try
            {
                EnsureActive(id);
                return lease;
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only New and Bill orders are written to. Every other status leaves native state
        /// untouched.
        /// </summary>
        private static bool Editable(IOrder order)
        {
            return order != null && (order.Status == OrderStatus.New ||
                order.Status == OrderStatus.Bill);
        }

        /// <summary>
        /// Returns the native parent only when that order is missing, deleted or unreadable. A live
        /// parent, for example one with status New, gives null.
        /// </summary>
        internal static Guid? SplitParent(IOrder order, IOperationService operations)
        {
            Guid? parent = order?.ParentOrderId;
            if (!parent.HasValue) return null;
            try
            {
                IOrder origin = operations.TryGetOrderById(parent.Value);
                return origin != null && origin.Status != OrderStatus.Deleted ? null : parent;
            }
            catch
            {
                return parent;
            }
        }

        /// <summary>
        /// Holds a Monitor lock from construction until Dispose. Interlocked.Exchange makes a
        /// second Dispose find null and do nothing. Monitor.Exit requires that Dispose runs on the
        /// thread that took the lock.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private object gate;

            internal Lease(object value)
            {
                gate = value;
                Monitor.Enter(value);
            }

            public void Dispose()
            {
                object value = Interlocked.Exchange(ref gate, null);
                if (value != null)
                {
                    Monitor.Exit(value);
                }
            }
        }

        /// <summary>
        /// Plain exit with no net generation.
        /// </summary>
        internal static bool Exit(Guid id, IOperationService operations,
            bool allowIsolatedSave = false)
            => Exit(id, operations, null, allowIsolatedSave);

        /// <summary>
        /// Detaches the order and its split family. It collects targets, marks them in the session,
        /// revokes all of them, then persists and recovers each under the gate. A failed family
        /// read still detaches the order itself.
        /// </summary>
        private static bool Exit(Guid id, IOperationService operations,
            Guid? netLocalGeneration, bool allowIsolatedSave = false)
        {
            if (OrdinaryCheckinReentry.Stale(id)) return true;
            RememberIdentities();
            var targets = new HashSet<Guid> { id };
            IOrder exitingOrder = null;
            bool exitingOrderRead = false;
            try
            {
                exitingOrder = operations.TryGetOrderById(id);
                // A non-editable order is detached alone. A missing or editable one also brings
                // its root and that root's editable children.
                if (exitingOrder == null || Editable(exitingOrder))
                {
                    // The root comes from a gone native parent, then the stored cashier parent,
                    // then the order itself.
                    Guid root = SplitParent(exitingOrder, operations) ??
                        SyleLor.Storage.CashierParent(id) ?? id;
                    bool rootEditable = Editable(operations.TryGetOrderById(root));
                    if (rootEditable) targets.Add(root);
                    // With an editable root, only children mapped under that root in the local
                    // exit snapshot join. With a non-editable root, every editable child of the
                    // root joins.
                    var rootMapped = rootEditable
                        ? new HashSet<Guid>(SyleLor.Storage.GetLocalExitSnapshot()
                            .Where(x => x.parentOrderId == root).Select(x => x.orderId))
                        : null;
                    foreach (IOrder child in operations.GetOrders(true, false))
                    {
                        if (Editable(child) && child.ParentOrderId == root &&
                            (rootMapped == null || rootMapped.Contains(child.Id))) targets.Add(child.Id);
                    }
                }
                // Set only when the whole family read succeeded, which the isolated save requires.
                exitingOrderRead = true;
            }
            catch
            {
                Trace(id, "exit", "family-read-unavailable-selected-retained");
            }
            // Session marks come before revocation, so any reader already sees the targets as
            // detached.
            foreach (Guid target in targets)
            {
                Session.Exits[target] = 0;
            }
            bool stored = true;
            foreach (Guid target in targets)
            {
                stored &= OrdinaryCheckinReentry.Revoke(target);
            }
            // An isolated save applies only to a single, top-level, unpaid order after every
            // revoke succeeded.
            bool isolatedSave = allowIsolatedSave && exitingOrderRead && stored &&
                targets.Count == 1 && OrdinaryExitOrder(exitingOrder, id);
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                foreach (Guid target in targets)
                {
                    // The generation from the stored record wins. The attempt's generation is the
                    // fallback when the record is unreadable or has no external net.
                    if (netLocalGeneration.HasValue)
                    {
                        Guid storedGeneration = netLocalGeneration.Value;
                        try
                        {
                            if (SyleLor.Storage.GetFinancialData(target)
                                ?.checkin_external_net is { } storedNet)
                            {
                                storedGeneration = storedNet.Generation;
                            }
                        }
                        catch
                        {
                            // The attempt generation remains authoritative whenever the record cannot be read.
                            Trace(target, "net-local", "generation-read-unavailable-intent-retained");
                        }
                        Session.NetLocalGenerations[target] = storedGeneration;
                    }
                    stored &= Persist(target, operations, netLocalGeneration.HasValue, isolatedSave);
                    stored &= Recover(target, operations, true, netLocalGeneration.HasValue);
                }
            }
            Trace(id, "exit", "native-work-enabled");
            return stored;
        }

        /// <summary>
        /// Rewrites the cashier marker for the current storage only. A writer lock file opened with
        /// FileShare.None serializes writers. Snapshot merges the session with the existing file.
        /// Exceptions propagate to the caller.
        /// </summary>
        private static void PersistMarker(Guid id, ListStorage<SwipData> owner = null)
        {
            owner = owner ?? SyleLor.Storage;
            if (owner != SyleLor.Storage) return;
            string path = Path.Combine(owner.DataDirectory, "cashier-freedom-v1", id.ToString("N") + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (new FileStream(path + ".writer.lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None))
            {
                // The session epoch overrides the file. The reserve flag survives only while the
                // epoch is unchanged. Server ids are unioned with the file's. Local calculation
                // fields are copied for selected exits and otherwise derived from the current
                // intents.
                Marker Snapshot()
                {
                    State state = States.GetOrCreateValue(owner);
                    Marker existing = File.Exists(path)
                        ? AtomicJsonFile.Read<Marker>(path, false) : null;
                    bool selected = state.SelectedExits.TryGetValue(id, out Guid memory);
                    Guid? exitEpoch = selected ? memory : existing?.SelectedExitEpoch;
                    return new Marker
                    {
                        NativeId = id,
                        SelectedExitEpoch = exitEpoch,
                        DegradedExitReserve = IsDegradedExitReserve(existing, id)
                            && exitEpoch == existing.SelectedExitEpoch ? true : null,
                        ServerIds = state.Servers.Where(x => x.Value == id).Select(x => x.Key)
                            .Concat(existing?.ServerIds ?? Array.Empty<string>()).Distinct().ToArray(),
                        LocalCalculationServerHash = selected
                            ? existing?.LocalCalculationServerHash
                            : LocalCalculationIntent(id, out string serverId)
                                ? AtomicJsonFile.Hash(serverId)
                                : LocalCalculationHashIntent(id, out string serverHash)
                                    ? serverHash : null,
                        LocalCalculationServerHashes = selected
                            ? existing?.LocalCalculationServerHashes
                            : PrebillSplitMode(id, out string[] hashes) ? hashes : null
                    };
                }
                // The snapshot is written first and then rebuilt to see whether another thread
                // changed the selected epoch in the meantime.
                Marker marker = Snapshot();
                AtomicJsonFile.Write(path, marker);
                // If new authority appeared meanwhile, publish a corrective write.
                if (owner != SyleLor.Storage) return;
                // Only an epoch change triggers the second write. Other fields that changed
                // meanwhile wait for the next PersistMarker call.
                Marker current = Snapshot();
                if (current.SelectedExitEpoch != marker.SelectedExitEpoch)
                    AtomicJsonFile.Write(path, current);
            }
        }

        /// <summary>
        /// Top-level, editable and unpaid. All over an empty payment list gives true. Read failures
        /// give false.
        /// </summary>
        private static bool OrdinaryExitOrder(IOrder order, Guid id)
        {
            try
            {
                return Editable(order) && order.Id == id && order.ParentOrderId == null &&
                    !order.WasPrepaid && order.Payments.All(x => !x.IsPrepay && x.Sum == decimal.Zero);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the server id only for a clean, unprinted, unpaid ordinary origin record whose
        /// marker file is a plain exit with server ids confirmed by reentry. Any failure gives
        /// null, and MarkCashierExit then gets no server.
        /// </summary>
        private static string DurableOrdinaryExitServer(
            ListStorage<SwipData> owner, Guid id)
        {
            try
            {
                SwipData data = owner.GetFinancialData(id);
                string serverId = data?.order?.Id;
                if (CheckinRebindGroups.Origin(data) && data.parentOrderId == null &&
                    data.prebill_root == null && !data.fastfood && !data.remote_replica &&
                    data.checkin_prepayment_attempt_id == null &&
                    !data.financial_operation_pending && !data.loyalty_outcome_unknown &&
                    !data.close_outcome_unknown && data.checkin_external_net == null &&
                    !data.identity_binding_pending && data.close_ack_utc == null &&
                    data.order?.OrderStatus == SmartWallet.OrderStatus.NotPrinted &&
                    data.order.paid == decimal.Zero && !string.IsNullOrWhiteSpace(serverId))
                {
                    string path = Path.Combine(
                        owner.DataDirectory,
                        "cashier-freedom-v1",
                        id.ToString("N") + ".json");
                    CheckDegradedExitDirectory(Path.GetDirectoryName(path));
                    string payloadHash;
                    JObject payload = InspectDegradedExitFile<JObject>(
                        path, out payloadHash);
                    Marker marker = payload?.ToObject<Marker>();
                    // Schema and ExitRequested come from the raw JSON because Marker's defaults
                    // would report 1 and true for fields that are absent.
                    if (payload?["Schema"]?.ToObject<int?>() == 1 &&
                        payload["ExitRequested"]?.ToObject<bool?>() == true &&
                        marker.NativeId == id && marker.SelectedExitEpoch == null &&
                        marker.LocalCalculationServerHash == null &&
                        marker.LocalCalculationServerHashes == null &&
                        marker.ServerIds?.Length > 0 &&
                        OrdinaryCheckinReentry.ConfirmsLocalExit(
                            owner, id, serverId, marker.ServerIds)) return serverId;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Routes by mode. A split intent or local intent gets its own persistence. A split mode
        /// whose identity no longer matches writes nothing. Otherwise the order gets the session
        /// mark, the net or storage mapping, the cashier marker, and a native "1" when no native
        /// value exists yet.
        /// </summary>
        private static bool Persist(Guid id, IOperationService operations,
            bool netLocalExit = false, bool allowIsolatedSave = false)
        {
            if (PrebillSplitIntent(id, out string[] splitHashes))
                return PersistPrebillSplit(id, splitHashes, operations);
            if (LocalCalculationIntent(id, out string localServerId))
                return PersistLocalCalculation(id, localServerId, operations);
            // A split mode without matching identity belongs to another group, so no plain exit is
            // layered on top.
            if (PrebillSplitMode(id, out _)) return true;
            Session.Exits[id] = 0;
            bool stored = true;
            if (netLocalExit || NetLocalOnly(id, operations))
            {
                stored &= PersistNetLocal(id, operations);
            }
            else
            {
                try
                {
                    ListStorage<SwipData> owner = SyleLor.Storage;
                    // The server is passed only for isolated saves, and only when
                    // DurableOrdinaryExitServer confirms it.
                    owner.MarkCashierExit(id, allowIsolatedSave
                        ? DurableOrdinaryExitServer(owner, id) : null);
                }
                catch
                {
                    stored = false;
                    Trace(id, "persist", "mapping-write-unavailable-memory-retained");
                }
            }
            try
            {
                PersistMarker(id);
            }
            catch
            {
                stored = false;
                Trace(id, "persist", "local-marker-write-unavailable");
            }
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                // Writes "1" only when the key is absent, so an existing selected, local or split
                // marker is never replaced.
                if (Editable(order) &&
                    operations.TryGetOrderExternalDataByKey(order, NativeKey) == null)
                {
                    operations.AddOrderExternalData(NativeKey, new ExternalDataItem("1", false), order,
                        operations.GetDefaultCredentials());
                }
            }
            catch
            {
                stored = false;
                Trace(id, "persist", "native-marker-write-unavailable");
            }
            return stored;
        }

        /// <summary>
        /// Repairs native state for a detached order. A selected epoch goes through CleanupSelected
        /// unless reentry permits or published it, or a bank exit has an unknown origin. Split and
        /// local intents get their own cleanup. Everything else marks the storage mapping and
        /// clears the projection.
        /// </summary>
        internal static bool Recover(Guid id, IOperationService operations, bool exitCleanup = false,
            bool netLocalExit = false)
        {
            Guid? exitEpoch = SelectedExitEpoch(id);
            if (exitEpoch.HasValue)
            {
                if (OrdinaryCheckinReentry.Permits(id) || OrdinaryCheckinReentry.IsPublished(id))
                    return true;
                ListStorage<SwipData> owner = SyleLor.Storage;
                OrdinaryCheckinReentry.RestoreSelectedExitEpoch(owner, id, exitEpoch.Value);
                // An unknown bank exit origin leaves native state untouched and reports success.
                if (BankExternalDiscount.HasUnknownExitOrigin(owner.GetRecoveryMapping(id), id)) return true;
                return CleanupSelected(owner, id, exitEpoch.Value, operations);
            }

            if (PrebillSplitMode(id, out string[] splitHashes))
            {
                if (!OrdinaryCheckinReentry.Permits(id) && (
                    PrebillSplitIdentity(id, splitHashes, out _) ||
                    LocalCalculationIntent(id, out _) ||
                    LocalCalculationHashIntent(id, out _))) return RecoverLocalCalculation(id, operations);
                // The order is in split mode but neither identity nor intent matches, so there is
                // nothing of this split to clean.
                return true; // earlier/new group, incomplete split, or drift
            }
            // Stale orders are skipped except during an exit cleanup, which must still clear its
            // own projection.
            if (!exitCleanup && OrdinaryCheckinReentry.Stale(id)) return true;
            if (!IsDetached(id)) return true;
            // Checked again because IsDetached may just have rehydrated split mode from disk.
            if (PrebillSplitMode(id, out splitHashes))
            {
                if (!OrdinaryCheckinReentry.Permits(id) && (
                    PrebillSplitIdentity(id, splitHashes, out _) ||
                    LocalCalculationIntent(id, out _) ||
                    LocalCalculationHashIntent(id, out _))) return RecoverLocalCalculation(id, operations);
                return true; // earlier/new group, incomplete split, or drift
            }
            if (LocalCalculationIntent(id, out _) || LocalCalculationHashIntent(id, out _))
                return RecoverLocalCalculation(id, operations);
            bool stored = true;
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                // The storage mapping is left alone for net-local exits and for orders owned by
                // app payment recovery.
                if (!netLocalExit && !AppPaymentRecovery.Owns(id) && !NetLocalOnly(id, operations))
                {
                    try { SyleLor.Storage.MarkCashierExit(id); }
                    catch { stored = false; Trace(id, "cleanup", "mapping-write-unavailable"); }
                }
                stored &= CleanupNativeProjection(id, operations);
            }
            return stored;
        }

        /// <summary>
        /// True means leave the native order as it is. Outside an ordinary split identity, any
        /// known split parent preserves it. Inside one, a mismatched or non-editable order, or one
        /// where native money has started, is preserved.
        /// </summary>
        private static bool PreserveSelectedOrdinarySplit(
            ListStorage<SwipData> owner, Guid id, IOrder order)
        {
            if (owner == null) return false;
            SwipData mapping = owner.GetLocalExitEvidence(id);
            if (!SyleLor.OrdinarySplitExitIdentity(owner, id, null, out Guid parent))
                return (mapping?.parentOrderId ?? SplitParent(order, PluginContext.Operations))
                    .HasValue;
            if (order == null || order.Id != id || !EditableLocalCalculation(order) ||
                order.ParentOrderId.HasValue && order.ParentOrderId != parent) return true;
            return NativeMoneyStarted(order);
        }

        /// <summary>
        /// Money has started when the order was prepaid, has payment discounts, or has any payment
        /// other than an open original cash or card tender or the detached opening cash type.
        /// </summary>
        private static bool NativeMoneyStarted(IOrder order)
        {
            if (order.WasPrepaid || order.PaymentDiscounts.Any()) return true;
            return order.Payments.Any(p => !IsOriginalOpeningNative(p) && !IsDetachedOpeningNativeCash(p));
        }

        /// <summary>
        /// Open means typed, new, non-negative, and not prepay, preliminary, externally processed,
        /// fiscalized or a donation.
        /// </summary>
        internal static bool IsOpenNativePayment(IPaymentItem p)
        {
            return p?.Type != null && p.Type.Id != Guid.Empty && p.Status == PaymentStatus.New &&
                !p.IsPrepay && !p.IsPreliminary && !p.IsProcessedExternally &&
                !p.IsFiscalizedLocally && !p.IsFiscalizedExternally &&
                p.DonationType == null && p.Sum >= decimal.Zero;
        }

        /// <summary>
        /// An open cash or card payment on an ordinary native tender that is not processed as a
        /// discount.
        /// </summary>
        internal static bool IsOriginalOpeningNative(IPaymentItem p)
        {
            return IsOpenNativePayment(p) &&
                (p.Type.Kind == PaymentTypeKind.Cash || p.Type.Kind == PaymentTypeKind.Card) &&
                SyleLor.IsOrdinaryNativeTender(p.Type) && !p.Type.ProcessAsDiscount &&
                !p.IsProcessedAsDiscount;
        }

        /// <summary>
        /// An open payment of the configured discount payment type that prints no cheque.
        /// </summary>
        internal static bool IsDetachedOpeningNativeCash(IPaymentItem p)
        {
            return IsOpenNativePayment(p) && SyleLor.Discount != null &&
                p.Type.Id == SyleLor.Discount.Id && !p.Type.PrintCheque;
        }

        /// <summary>
        /// Cleans a detached split part. When the projection is already absent, it succeeds only if
        /// the caller reports earlier content (hadSwip) and the order is a detached split part.
        /// Otherwise a chain of checks either records a skip outcome or clears and verifies.
        /// </summary>
        internal static bool CleanupDetachedSplitPart(Guid id, IOperationService operations,
            bool notify, bool hadSwip = false)
        {
            bool stored = false;
            string outcome = null;
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                if (!EditableLocalCalculation(order) || order.Id != id)
                {
                    return false;
                }
                if (OrdinarySplitProjectionAbsent(order))
                {
                    // This branch leaves outcome null, so nothing is logged when the part was
                    // already clean.
                    stored = hadSwip && SplitPart(order, operations) && IsDetached(id);
                }
                else if (!SplitPart(order, operations))
                {
                    outcome = "skipped-not-split-part";
                }
                else if (!IsDetached(id))
                {
                    outcome = "skipped-not-detached";
                }
                else if (OrdinaryCheckinReentry.Stale(id))
                {
                    outcome = "skipped-stale";
                }
                else if (NativeMoneyStarted(order))
                {
                    outcome = "skipped-money";
                }
                else if (BankExternalDiscount.HasUnknownExitOrigin(
                    SyleLor.Storage.GetRecoveryMapping(id), id))
                {
                    outcome = "skipped-bank";
                }
                else
                {
                    // The callback stops the cleanup if the part becomes stale or reattached
                    // midway. Success is judged by re-reading the order afterwards.
                    CleanupNativeProjection(id, operations, () =>
                        !OrdinaryCheckinReentry.Stale(id) && IsDetached(id));
                    stored = OrdinarySplitProjectionAbsent(operations.GetOrderById(id));
                    outcome = stored ? "swip-discount-removed" : "retry-at-next-entry";
                }
                if (stored && notify)
                {
                    operations.AddNotificationMessage(SplitPartCleaned,
                        "SWiP");
                }
            }
            catch
            {
                // Any exception leaves stored as it was and logs a retry outcome.
                outcome = "retry-at-next-entry";
            }
            if (outcome != null)
            {
                try
                {
                    // Payload-free health reason only; no exception/store/config text.
                    SafeLog.Info("SWIP-SPLIT operation=" +
                        AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) +
                        " stage=part-cleanup reason=detached-part outcome=" + outcome +
                        " requestSent=false");
                }
                catch { }
            }
            return stored;
        }

        /// <summary>
        /// True only for an editable split part that still carries this integration's discount or
        /// payment. Read failures give false.
        /// </summary>
        internal static bool SplitPartCarriesSwip(Guid id, IOperationService operations)
        {
            try
            {
                IOrder order = operations.TryGetOrderById(id);
                return EditableLocalCalculation(order) && order.Id == id &&
                    SplitPart(order, operations) && !OrdinarySplitProjectionAbsent(order);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null order counts as not absent, so callers never treat an unreadable order as clean.
        /// </summary>
        internal static bool OrdinarySplitProjectionAbsent(IOrder order)
        {
            return order != null && !order.AppliedDiscounts.Any(IsSwipDiscount) &&
                !order.Payments.Any(IsSwipPayment);
        }

        /// <summary>
        /// With no configured discount type, nothing matches.
        /// </summary>
        private static bool IsSwipDiscount(IAppliedDiscountItem x)
        {
            return SyleLor.DiscountType != null &&
                x.Discount?.DiscountType?.Id == SyleLor.DiscountType.Id;
        }

        /// <summary>
        /// Prepayments and cheque-printing payments never count, even with the configured type.
        /// </summary>
        private static bool IsSwipPayment(IPaymentItem x)
        {
            return !x.IsPrepay && SyleLor.Discount != null &&
                x.Type?.Id == SyleLor.Discount.Id && !x.Type.PrintCheque;
        }

        /// <summary>
        /// Keeps the discount on a fiscalized standalone checkin when there is a selected owner and
        /// its recovery mapping is missing or has no parent.
        /// </summary>
        private static bool StaleVerifiedSelectedDiscount(IOrder order,
            ListStorage<SwipData> selectedOwner, Guid id)
        {
            if (selectedOwner == null || !SyleLor.IsFiscalizedStandaloneCheckin(order)) return false;
            SwipData mapping = selectedOwner.GetRecoveryMapping(id);
            return mapping == null || !mapping.parentOrderId.HasValue;
        }

        /// <summary>
        /// Deletes this integration's discounts, then its payments. The authority, preservation and
        /// reset rules are rechecked before every single delete. Authority loss returns true
        /// because the order now belongs to another flow. The result is verified at the end.
        /// </summary>
        private static bool CleanupNativeProjection(
            Guid id, IOperationService operations, Func<bool> current = null,
            ListStorage<SwipData> selectedOwner = null)
        {
            if (UnifiedPrepaymentReset.PreserveNative(id)) return true;
            bool stored = true;
            try
            {
                // Recheck the authority before mutating or restoring.
                if (current != null && !current.Invoke()) return true;
                IOrder order = operations.TryGetOrderById(id);
                if (PreserveSelectedOrdinarySplit(selectedOwner, id, order))
                    return OrdinarySplitProjectionAbsent(order);
                // Non-editable orders, stale verified selections, and resets that are not purely
                // native calculations are left as they are.
                if (!Editable(order) || StaleVerifiedSelectedDiscount(order, selectedOwner, id) ||
                    UnifiedPrepaymentReset.IsReset(id) &&
                    !UnifiedPrepaymentReset.NativeCalculationOnly(order)) return stored;
                foreach (IAppliedDiscountItem remove in order.AppliedDiscounts.Where(IsSwipDiscount).ToArray())
                {
                    try
                    {
                        IOrder latest = operations.GetOrderById(id);
                        if (current != null && !current.Invoke()) return true;
                        if (PreserveSelectedOrdinarySplit(selectedOwner, id, latest))
                            return OrdinarySplitProjectionAbsent(latest);
                        if (StaleVerifiedSelectedDiscount(latest, selectedOwner, id) ||
                            UnifiedPrepaymentReset.IsReset(id) &&
                            !UnifiedPrepaymentReset.NativeCalculationOnly(latest)) return stored;
                        operations.DeleteDiscount(remove.Discount, latest,
                            operations.GetDefaultCredentials());
                    }
                    catch
                    {
                        stored = false;
                        Trace(id, "cleanup", "own-discount-retry-required");
                    }
                }
                order = operations.GetOrderById(id);
                if (PreserveSelectedOrdinarySplit(selectedOwner, id, order))
                    return OrdinarySplitProjectionAbsent(order);
                // The stale-selection check repeats after the discounts are removed, because the
                // fiscal state may have changed between the two passes.
                if (StaleVerifiedSelectedDiscount(order, selectedOwner, id)) return stored;
                foreach (IPaymentItem remove in
                    order.Payments.Where(IsSwipPayment)
                        .ToArray())
                {
                    try
                    {
                        IOrder latest = operations.GetOrderById(id);
                        if (current != null && !current.Invoke()) return true;
                        if (PreserveSelectedOrdinarySplit(selectedOwner, id, latest))
                            return OrdinarySplitProjectionAbsent(latest);
                        if (StaleVerifiedSelectedDiscount(latest, selectedOwner, id) ||
                            UnifiedPrepaymentReset.IsReset(id) &&
                            !UnifiedPrepaymentReset.NativeCalculationOnly(latest)) return stored;
                        operations.DeletePaymentItem(
                            remove, latest, operations.GetDefaultCredentials());
                    }
                    catch
                    {
                        stored = false;
                        Trace(id, "cleanup", "own-nonfiscal-payment-retry-required");
                    }
                }
                order = operations.GetOrderById(id);
                stored &= !order.AppliedDiscounts.Any(IsSwipDiscount)
                    && !order.Payments.Any(IsSwipPayment);
            }
            catch
            {
                stored = false;
                Trace(id, "cleanup", "native-read-retry-required");
            }
            return stored;
        }

        /// <summary>
        /// Passes a detached parent's exit to its split children. A split intent arms the children
        /// with the same hash set. Otherwise the unified reset may handle them. Failing both, each
        /// child gets a plain session mark, persistence and recovery.
        /// </summary>
        internal static void InheritSplit(Guid parent, IEnumerable<Guid> children, IOperationService operations)
        {
            if (!IsDetached(parent) || children == null) return;
            if (PrebillSplitIntent(parent, out string[] splitHashes))
            {
                ExitPrebillSplitCandidates(
                    children.Where(x => x != Guid.Empty), splitHashes, operations);
                return;
            }
            if (UnifiedPrepaymentReset.InheritSplit(parent, children, operations))
                return;
            foreach (Guid child in children.Where(x => x != Guid.Empty))
            {
                Session.Exits[child] = 0;
                Persist(child, operations);
                Recover(child, operations);
            }
        }

        /// <summary>
        /// Logs the stage and reason with the first 12 characters of the hashed id. Logging
        /// failures are swallowed.
        /// </summary>
        private static void Trace(Guid id, string stage, string reason)
        {
            // Trace is best-effort and never blocks recovery. Its hash is only a fixed-width key.
            try
            {
                SafeLog.Info("SWIP-CASHIER-EXIT operation=" +
                    AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) +
                    " stage=" + stage + " reason=" + reason +
                    " outcome=Detached requestSent=false");
            }
            catch
            {
            }
        }
    }

}
