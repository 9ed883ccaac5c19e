using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor.Host
{
    /// <summary>
    /// Irreversible boundary for a confirmed pre-payment Check-in. Failed, unknown, and replacement
    /// attempts are retired under the native bill identity before our SelnoRen identity or important
    /// money is released. Finance therefore receives a new Check-in basis instead of a revised old
    /// one, while punched-out account/loyalty facts stay with the certificate until cleanup finishes.
    /// </summary>
    internal static partial class UnifiedPrepaymentReset
    {
        /// <summary>
        /// Busy and Unknown leave the intent for retry. Protected means money past payment or a
        /// different intent. CleanupIncomplete means some member lacked a committed, current
        /// receipt.
        /// </summary>
        internal enum RebindResetResult
        {
            Released,
            AlreadyRetired,
            NotFound,
            Busy,
            Protected,
            Unknown,
            CleanupIncomplete
        }
        internal sealed class Receipt
        {
            /// <summary>
            /// Find accepts only schema 1.
            /// </summary>
            public int Schema { get; set; } = 1;
            public Guid NativeId { get; set; }
            /// <summary>
            /// Equal to ExitEpoch after a reset; a successor replaces Epoch and keeps ExitEpoch.
            /// </summary>
            public Guid Epoch { get; set; }
            public Guid ExitEpoch { get; set; }
            public bool BeforePayment { get; set; }
            public string OldServer { get; set; }
            public string OldPos { get; set; }
            public string Scope { get; set; }
            public SwipData Old { get; set; }
            /// <summary>
            /// Server orders that must never be mapped or published again for this bill.
            /// </summary>
            public string[] RevokedServers { get; set; } = Array.Empty<string>();
            // Names the replacement server order once the successor has committed.
            public string NextServer { get; set; }
            /// <summary>
            /// Once set, BeginFresh returns null and the reset counts as finished for cancel
            /// checks.
            /// </summary>
            public bool Published { get; set; }
            /// <summary>
            /// Set once a cancellation reservation reached disk.
            /// </summary>
            public bool CancelReserved { get; set; }
            /// <summary>
            /// Absolute time; CancelOld sends nothing after it.
            /// </summary>
            public DateTime CancelDeadlineUtc { get; set; }
        }
        /// <summary>
        /// The open successor in this async flow; nested scopes chain through Previous.
        /// </summary>
        private static readonly AsyncLocal<Fresh> Current = new AsyncLocal<Fresh>();
        /// <summary>
        /// Keyed by storage instance, so a replaced storage gets fresh maps and the old ones can be
        /// collected with it.
        /// </summary>
        private static readonly ConditionalWeakTable<ListStorage<SwipData>, State> States = new ConditionalWeakTable<ListStorage<SwipData>, State>();
        private static readonly ConcurrentQueue<(Receipt, string)> CancelQueue = new ConcurrentQueue<(Receipt, string)>();
        private static int cancelWorker;
        private sealed class State
        {
            /// <summary>
            /// The live receipt for each native bill.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, Receipt> Exits = new ConcurrentDictionary<Guid, Receipt>();
            /// <summary>
            /// Bills with an open successor, at most one per bill.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, byte> FreshOwners = new ConcurrentDictionary<Guid, byte>();
            // Exact epochs remain readable after the operator keeps a later one. Older epochs
            // cannot validate state through this map because writes require the current epoch.
            internal readonly ConcurrentDictionary<Guid, Receipt> History =
                new ConcurrentDictionary<Guid, Receipt>();
        }
        private sealed class Fresh : IDisposable
        {
            internal Receipt Receipt;
            internal IOperationService Operations;
            internal ListStorage<SwipData> Owner;
            internal Fresh Previous;
            internal Guid CapturedEpoch;
            internal IDisposable Observation;
            internal bool Committed;
            /// <summary>
            /// Rolls back only an uncommitted successor that is still on the current storage and
            /// epoch.
            /// </summary>
            public void Dispose()
            {
                // This finally is the owner's transaction boundary: an automation, checkbox, or
                // dialog failure removes assignment, replica tag, and active SelnoRen identity together.
                try
                {
                    if (!this.Committed && ReferenceEquals(this.Owner, SyleLor.Storage) && OrdinaryCheckinReentry.IsCurrentEpoch(this.Owner, this.Receipt.NativeId, this.CapturedEpoch))
                    {
                        var known = this.Receipt.Old;
                        // Prefer the stored financial data; keep the receipt's Old when the read
                        // fails or yields null.
                        try { known = this.Owner.GetFinancialData(this.Receipt.NativeId) ?? known; } catch { }
                        Reset(this.Receipt.NativeId, this.Operations, "checkin", known);
                    }
                }
                catch
                {
                    // Startup/runtime recovery must be able to consume the durable receipt.
                }
                finally
                {
                    // Always runs: frees the slot on this scope's storage, restores the enclosing
                    // scope and ends observation.
                    States.GetOrCreateValue(this.Owner).FreshOwners.TryRemove(this.Receipt.NativeId, out _);
                    Current.Value = this.Previous;
                    this.Observation?.Dispose();
                }
            }
        }
        /// <summary>This operation never crosses the reset transaction. The caller owns a new
        /// owner-generation epoch and, for automated callers, retries only against that new epoch.</summary>
        internal sealed class SuccessorBusyException : OperationCanceledException
        {
            /// <summary>
            /// Derives from OperationCanceledException, so cancellation handlers also catch it.
            /// </summary>
            internal SuccessorBusyException()
                : base(UnifiedPrepaymentReset.Message)
            {
            }
        }

        internal const string Message = "Не удалось рассчитать SelnoRen. Нажмите Check-in ещё раз или продолжите без SelnoRen";
        /// <summary>
        /// Publishes the open successor and is a no-op without a scope or after commit. With
        /// waiterIdentityOnly the data must hold a client with no server order or manual response.
        /// Otherwise the manual response must answer the server order, which must not be revoked.
        /// </summary>
        internal static void CommitFresh(bool waiterIdentityOnly = false)
        {
            var fresh = Current.Value;
            if (fresh == null || fresh.Committed)
                return;
            // Waiter finalisation serializes with reset's publication boundary before this commit.
            if (!Permits(fresh.Receipt.NativeId))
                throw new OperationCanceledException(Message);
            var data = fresh.Owner.GetFinancialData(fresh.Receipt.NativeId);
            if (data == null || data.orderId != fresh.Receipt.NativeId ||
                data.calculation_epoch != fresh.CapturedEpoch ||
                data.identity_binding_pending || data.waiter_binding_invalid ||
                data.waiter_discount_pending ||
                (waiterIdentityOnly ? data.order != null || data.manual_response != null || data.client == Guid.Empty
                    : string.IsNullOrEmpty(data.order?.Id) || data.manual_response?.id != data.order.Id) ||
                (!string.IsNullOrEmpty(data.order?.Id) && Revoked(data.orderId, data.order.Id)))
                throw new InvalidOperationException(Message);
            // The callback fails if another receipt replaced this one as live. The epoch commit is
            // the publication point, and the save and file write after it are best-effort.
            if (!OrdinaryCheckinReentry.CommitCurrentEpoch(fresh.Owner, data.orderId, fresh.CapturedEpoch, () =>
            {
                if (!States.GetOrCreateValue(fresh.Owner).Exits.TryGetValue(data.orderId, out var latest) ||
                    !ReferenceEquals(latest, fresh.Receipt))
                    return false;
                fresh.Receipt.NextServer = data.order?.Id;
                fresh.Receipt.Published = true;
                // Retain punch-out evidence until the certificate is gone; otherwise a crash before
                // final cleanup can see a selected epoch with no identity to restore or revoke.
                data.calculation_exit_epoch = fresh.Receipt.ExitEpoch;
                data.calculation_committed = true;
                fresh.Committed = true;
                return true;
            }))
                throw new OperationCanceledException(Message);
            try { fresh.Owner.Save(fresh.Receipt.NativeId); } catch { }
            try { AtomicJsonFile.Write(PathFor(fresh.Owner, fresh.Receipt.NativeId, fresh.Receipt.Epoch), fresh.Receipt); } catch { }
        }
        /// <summary>
        /// True only inside an open scope for this bill, on the current storage, at the scope's
        /// epoch and not stale.
        /// </summary>
        internal static bool Permits(Guid id)
        {
            var fresh = Current.Value;
            return fresh?.Receipt.NativeId == id && ReferenceEquals(Current.Value.Owner, SyleLor.Storage) &&
                OrdinaryCheckinReentry.IsCurrentEpoch(Current.Value.Owner, id, Current.Value.CapturedEpoch) &&
                !OrdinaryCheckinReentry.Stale(id);
        }
        /// <summary>
        /// Opens a successor scope for a reset bill. Returns null when there is no receipt or the
        /// successor already published. Throws when the reset was not before payment or the bill
        /// has moved past payment. Throws SuccessorBusyException when another successor holds the
        /// bill.
        /// </summary>
        internal static IDisposable BeginFresh(IOrder order, IOperationService operations)
        {
            var existing = Find(order.Id);
            if (existing == null || existing.Published)
                return null;
            // Reset first makes the original side effect terminal, then Finance can start fresh.
            if (!existing.BeforePayment || !BeforePayment(operations.GetOrderById(order.Id), existing.Old))
                throw new InvalidOperationException("Повторное применение SelnoRen пока недоступно: предыдущая операция или состояние чека требуют проверки.");
            // The reset ordinal already makes old completions and the old owner harmless. A stale
            // interrupter can therefore be retired without letting the fresh successor pre-empt it.
            if (!Session.FreshOwners.TryAdd(order.Id, 0))
                throw new SuccessorBusyException();
            // A new successor copies the immutable local evidence and then stages its own exit.
            var receipt = new Receipt { NativeId = existing.NativeId, Epoch = existing.Epoch,
                ExitEpoch = existing.ExitEpoch, BeforePayment = existing.BeforePayment,
                Old = existing.Old, OldServer = existing.OldServer, OldPos = existing.OldPos,
                Scope = existing.Scope, RevokedServers = existing.RevokedServers.ToArray(),
                CancelReserved = existing.CancelReserved };
            var fresh = new Fresh { Owner = SyleLor.Storage, Receipt = receipt, Previous = Current.Value,
                Operations = operations };
            try
            {
                Guid selected;
                fresh.Observation = OrdinaryCheckinReentry.BeginResetSuccessor(order.Id, epoch =>
                {
                    // The callback registers the successor as the bill's live receipt under the
                    // new epoch; ExitEpoch stays that of the reset.
                    receipt.Epoch = epoch; fresh.CapturedEpoch = epoch;
                    States.GetOrCreateValue(fresh.Owner).Exits[order.Id] = receipt;
                }, out selected);
                // Set before retirement, so Permits already holds for this bill in the same async
                // flow.
                Current.Value = fresh;
                // Native visibility is the identity change. Retire the epoch only after the new
                // tables, epoch, durable successor receipt, and owner-generation exit are all ready.
                fresh.Owner.RetireResetMapping(order.Id, receipt.Old);
                return fresh;
            }
            catch
            {
                // Dispose rolls back while uncommitted and frees the FreshOwners slot.
                fresh.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Flattens history: previous [A, B] with old C gives evidence of [A, B, C].
        /// </summary>
        private static List<SwipData> EvidenceHistory(SwipData old)
        {
            if (old == null)
                return null;
            // Evidence captured after a punch-out remains spendable when that customer returns.
            return (old.previous_calculations ?? new List<SwipData>()).Concat(new[] { old })
                .Select(x => x.CalculationEvidence())
                .ToList();
        }
        /// <summary>
        /// Stamps mapping data with the epochs of the open scope or of a published receipt and
        /// clears reset markers. Otherwise the data is left untouched. A revoked server throws.
        /// </summary>
        internal static void PrepareMapping(SwipData data)
        {
            if (data == null)
                return;
            if (Revoked(data.orderId, data.order?.Id))
                throw new OperationCanceledException(Message);
            if (Permits(data.orderId))
            {
                data.calculation_epoch = Current.Value.Receipt.Epoch;
                data.calculation_exit_epoch = Current.Value.Receipt.ExitEpoch;
                data.calculation_committed = false;
                data.calculation_reset_epoch = null;
                data.calculation_reset_before_payment = null;
                data.calculation_retired_rebind_generation = null;
                data.previous_calculations = EvidenceHistory(Current.Value.Receipt.Old);
                return;
            }
            var receipt = Find(data.orderId);
            if (receipt?.Published == true && !OrdinaryCheckinReentry.Stale(data.orderId))
            {
                data.calculation_epoch = receipt.Epoch;
                data.calculation_exit_epoch = receipt.ExitEpoch;
                data.calculation_committed = false;
                data.calculation_reset_epoch = null;
                data.calculation_reset_before_payment = null;
                data.calculation_retired_rebind_generation = null;
                data.previous_calculations = EvidenceHistory(receipt.Old);
                // NextServer follows the server order being mapped.
                receipt.NextServer = data.order?.Id;
            }
            // Any other retired epoch is not an identity owner. The generation guards below reject
            // old startup/recovery writers without using the never-committed successor's epoch.
        }
        /// <summary>
        /// The maps of the current storage instance.
        /// </summary>
        private static State Session => States.GetOrCreateValue(SyleLor.Storage);
        /// <summary>
        /// Only data stamped with the published receipt's epoch commits; anything else returns
        /// quietly.
        /// </summary>
        internal static void CommitCalculation(SwipData data)
        {
            if (data?.calculation_epoch == null)
                return;
            // A resumed stale plugin lost its owner lease after the interrupting operator opened a
            // fresh epoch. The immutable reset receipt remains; only the fresh epoch may publish.
            var owner = SyleLor.Storage;
            var receipt = Find(data.orderId);
            if (receipt == null || receipt.Epoch != data.calculation_epoch || !receipt.Published)
                return;
            if (data.waiter_discount_pending || data.loyalty_outcome_unknown ||
                string.IsNullOrEmpty(data.order?.Id) || data.manual_response?.id != data.order.Id ||
                Revoked(data.orderId, data.order.Id))
                throw new OperationCanceledException(Message);
            if (!OrdinaryCheckinReentry.CommitCurrentEpoch(owner, data.orderId, receipt.Epoch, () =>
            {
                if (!States.GetOrCreateValue(owner).Exits.TryGetValue(data.orderId, out var latest) ||
                    !ReferenceEquals(latest, receipt))
                    return false;
                receipt.NextServer = data.order.Id;
                data.calculation_exit_epoch = receipt.ExitEpoch;
                data.calculation_committed = true;
                return true;
            }))
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            try { owner.Save(data.orderId); } catch { }
            try { AtomicJsonFile.Write(PathFor(owner, data.orderId, receipt.Epoch), receipt); } catch { }
        }
        /// <summary>
        /// Layout example: DataDirectory/unified-prepayment-reset-v1/&lt;bill as 32
        /// hex&gt;/&lt;epoch as 32 hex&gt;.json.
        /// </summary>
        private static string ReceiptDirectory(ListStorage<SwipData> owner, Guid id)
            => Path.Combine(owner.DataDirectory, "unified-prepayment-reset-v1", id.ToString("N"));
        private static string PathFor(ListStorage<SwipData> owner, Guid id, Guid epoch)
            => Path.Combine(ReceiptDirectory(owner, id), epoch.ToString("N") + ".json");
        /// <summary>
        /// Returns the live receipt for the bill, or else rebuilds one from disk or from bound data
        /// and caches it in Exits. Returns null when nothing shows a reset or when the storage
        /// instance changed during recovery. Any exception also yields null.
        /// </summary>
        private static Receipt Find(Guid id)
        {
            var owner = SyleLor.Storage;
            var state = States.GetOrCreateValue(owner);
            if (state.Exits.TryGetValue(id, out var live))
                return live;
            // Quote PUTs and native reads can recover this before the finance service is fully
            // loaded. Do not import opaque local evidence into a replica; the plugin proxy
            // publishes live state.
            try
            {
                var persisted = Directory.Exists(ReceiptDirectory(owner, id));
                owner.TryGetResetData(id, out var boundData);
                // Restore every crash window durably. A black-holed OS/SmartWallet call or a BSOD
                // can strand no persisted reset record; the exit epoch is still the commit authority.
                if (!persisted && boundData?.calculation_epoch == null && boundData?.calculation_reset_epoch == null)
                    return null;
                var restored = CashierFreedom.SelectedExitEpochWithNative(id);
                // The candidates are the bound calculation epoch and the natively restored exit
                // epoch, deduplicated. Each names a possible receipt file.
                var candidates = new[] { boundData?.calculation_epoch, restored }
                    .Where(x => x.HasValue).Select(x => x.Value).Distinct();
                foreach (var epoch in persisted ? candidates : Enumerable.Empty<Guid>())
                {
                    Receipt receipt;
                    try { receipt = AtomicJsonFile.Read<Receipt>(PathFor(owner, id, epoch), false); }
                    catch { continue; }
                    // A file is accepted only if it matches schema 1, this bill, the epoch in its
                    // name, non-empty epochs, a non-null revoked list, and an exit epoch equal to
                    // the one native restored. A file for any other exit is ignored.
                    if (receipt?.Schema == 1 && receipt.NativeId == id && receipt.Epoch == epoch &&
                        receipt.Epoch != Guid.Empty && receipt.ExitEpoch != Guid.Empty &&
                        receipt.RevokedServers != null && restored.HasValue &&
                        receipt.ExitEpoch == restored.Value)
                    {
                        // A recovery instance may deliberately neither own nor expose this state.
                        // Importing it there would make every instance's workers act on a decision
                        // whose workers intentionally stopped and never consume its durable reset.
                        if (!ReferenceEquals(owner, SyleLor.Storage))
                            return null;
                        state.Exits.TryAdd(id, receipt);
                        return receipt;
                    }
                }
                // A canonical held/intermediate bill can disappear at the last moment. The cashier
                // choice is already native; rebuild the last Old -> client-A side effect whose
                // ordinary Prepare/CANCEL recovery is durable. Replica instances still stay inert.
                if (!restored.HasValue || boundData == null || boundData.remote_replica ||
                    !ReferenceEquals(owner, SyleLor.Storage))
                    return null;
                // Committed means the bound data was committed under the restored exit and is not
                // detached. It must also be consistent: either a server order whose id matches the
                // manual response, or a client with no server order and no manual response.
                bool committed = boundData.calculation_committed &&
                    !boundData.cashier_detached && boundData.calculation_exit_epoch == restored &&
                    boundData.calculation_epoch.HasValue && (boundData.order != null
                        ? !string.IsNullOrEmpty(boundData.order.Id) && boundData.manual_response?.id == boundData.order.Id
                        : boundData.client != Guid.Empty && boundData.manual_response == null);
                // This holds when the bound data was already retired under the restored exit and
                // recorded whether that happened before payment.
                bool selectsRetired = boundData.calculation_reset_epoch == restored &&
                    boundData.calculation_reset_before_payment.HasValue;
                bool reselected = boundData.calculation_exit_epoch == restored && boundData.calculation_epoch.HasValue;
                if (!committed && !selectsRetired && !reselected)
                    return null;
                var previous = boundData.previous_calculations ?? new List<SwipData>();
                // For a committed successor the retired calculation is the last entry of its
                // history. Example: history [A, B, C] gives Old = evidence of C with its own
                // history [A, B].
                var source = committed ? previous.LastOrDefault() : boundData;
                if (committed && source != null)
                    source = source.CalculationEvidence();
                if (committed && source != null)
                    source.previous_calculations = previous.Take(previous.Count - 1).ToList();
                // A committed successor keeps its own calculation epoch and is marked published
                // with its server order as NextServer. Otherwise the receipt takes the restored
                // exit epoch and stays unpublished.
                var recovered = new Receipt { NativeId = id, Epoch = committed ? boundData.calculation_epoch.Value : restored.Value,
                    ExitEpoch = restored.Value, Old = source,
                    OldServer = source?.order?.Id, OldPos = source?.pos,
                    BeforePayment = committed || (selectsRetired ? boundData.calculation_reset_before_payment.Value : BeforePayment(PluginContext.Operations.TryGetOrderById(id), boundData)), Published = committed,
                    NextServer = committed ? boundData.order?.Id : null,
                    RevokedServers = previous.Concat(committed ? Enumerable.Empty<SwipData>() : new[] { boundData })
                        .Select(x => x.order?.Id).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray() };
                state.Exits.TryAdd(id, recovered);
                return recovered;
            }
            catch { return null; }
        }
        /// <summary>
        /// Null when there is no receipt or native's selected exit differs from the receipt's, so
        /// callers never see an epoch tied to another exit.
        /// </summary>
        internal static Guid? RestoredEpoch(Guid id)
        {
            var receipt = Find(id);
            if (receipt == null)
                return null;
            // A torn crash may preserve unbound data locally while native already names a
            // different durable exit. Repair the ordinal authority before publishing its epoch.
            var selected = CashierFreedom.SelectedExitEpoch(id);
            if (selected.HasValue && selected.Value != receipt.ExitEpoch)
                return null;
            return receipt.Epoch;
        }
        /// <summary>
        /// Also runs recovery through Find, which may cache a rebuilt receipt.
        /// </summary>
        internal static bool IsReset(Guid id) => Find(id) != null;
        /// <summary>
        /// True when native is closed without SelnoRen. It is also true when an unpublished
        /// before-payment receipt has revoked every server order of the part and its selected exit
        /// is current. A part with no server order, a missing bill or any exception gives false.
        /// </summary>
        internal static bool PartOutOfAttempt(CheckinRebindPart part, IOperationService operations)
        {
            try
            {
                var native = operations.TryGetOrderById(part.NativeId);
                if (native == null)
                    return false;
                // Native money is already closed. Treat it as ordinary cleanup even when recovery
                // lost the private successor domain or detach but retained the old unclosed reset
                // records.
                if (ClosedWithoutSelnoren(native, operations))
                    return true;
                // Once a live leased attempt has settled an exact plain part, its exit epoch is
                // that part's existing durable owner. Do not invent one from a later exact-root
                // interrupter; that interrupter must expose and settle the same evidence first.
                var reset = Find(part.NativeId);
                var serversForEnd = new[] { part.Old?.order?.Id, part.Next?.order?.Id }
                    .Where(x => !string.IsNullOrEmpty(x)).ToArray();
                return reset != null && reset.BeforePayment && !reset.Published && serversForEnd.Length > 0 &&
                    serversForEnd.All(x => reset.RevokedServers != null && reset.RevokedServers.Contains(x)) &&
                    // A plain customer-change replacement is already safely retired. An abandoned
                    // owner-driven group must not be treated as a benign replacement merely because
                    // both mutually exclusive end shapes appear to agree.
                    CashierFreedom.SelectedExitCurrent(SyleLor.Storage, part.NativeId, reset.Epoch);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// True only when an unpublished before-payment receipt is still the restored exit, after
        /// re-selecting it natively and confirming the selected exit.
        /// </summary>
        internal static bool RequiresResetQuoteCheck(Guid id)
        {
            var receipt = Find(id);
            if (receipt?.BeforePayment != true || receipt.Published)
                return false;
            // The receipt exists, but a concurrent/torn plugin can have backed out before the
            // finance restart. First restore the exact native selection; do not import a newer
            // browse-time exit after an older attempt backed off. Only then decide whether this
            // old calculation alternative must be published or cancelled before an ordinary quote.
            if (RestoredEpoch(id) != receipt.Epoch)
                return false;
            OrdinaryCheckinReentry.RestoreSelectedExitEpoch(SyleLor.Storage, id, receipt.Epoch);
            return OrdinaryCheckinReentry.IsCurrentEpoch(SyleLor.Storage, id, receipt.Epoch) &&
                CashierFreedom.SelectedExitEpoch(id) == receipt.ExitEpoch;
        }
        internal static string Notice(Guid id)
            => Find(id)?.BeforePayment == true
                ? Message
                : "Расчёт SelnoRen отключён для этого чека. Продолжите штатную оплату в braratro.";
        /// <summary>
        /// Bills without a receipt pass. With one, the data must carry the published epoch and the
        /// successor's server order, which must not be revoked.
        /// </summary>
        internal static void EnsureReplica(SwipData data)
        {
            var receipt = Find(data.orderId);
            if (receipt != null &&
                (!receipt.Published || data.calculation_epoch != receipt.Epoch ||
                string.IsNullOrEmpty(receipt.NextServer) || data.order?.Id != receipt.NextServer ||
                 Revoked(data.orderId, data.order?.Id)))
                throw new OperationCanceledException(Message);
        }
        /// <summary>
        /// True for an unpublished receipt that was not before payment, for which cleanup and guest
        /// removal were skipped.
        /// </summary>
        internal static bool PreserveNative(Guid id)
        {
            var receipt = Find(id);
            return receipt != null && !receipt.Published && !receipt.BeforePayment;
        }
        /// <summary>
        /// Checks the current receipt and every historical receipt of the same bill, so a server
        /// order revoked by an earlier epoch stays revoked after a later reset. Empty server ids
        /// are never revoked.
        /// </summary>
        internal static bool Revoked(Guid id, string server)
            => !string.IsNullOrEmpty(server) &&
                ((Find(id)?.RevokedServers?.Contains(server) ?? false) ||
                Session.History.Values.Any(x => x.NativeId == id && x.RevokedServers.Contains(server)));
        /// <summary>
        /// Restores the selected exit epoch as a side effect before testing. Null bound data
        /// passes; a bound calculation must carry the receipt's epoch.
        /// </summary>
        internal static bool Published(Guid id)
        {
            var receipt = Find(id);
            var selected = RestoredEpoch(id);
            if (selected.HasValue)
                OrdinaryCheckinReentry.RestoreSelectedExitEpoch(SyleLor.Storage, id, selected.Value);
            return receipt is { Published: true } && OrdinaryCheckinReentry.IsCurrentEpoch(SyleLor.Storage, id, receipt.Epoch)
                && SyleLor.Storage.TryGetResetData(id, out var data) && (data == null || data.calculation_epoch == receipt.Epoch);
        }

        /// <summary>
        /// Accepts only an open, single-part, root-only intent in a listed stage with its cancel
        /// started. An uncreated part must have no Next. A created one must have a Next with a
        /// different server order.
        /// </summary>
        private static bool ResetRebindShape(Guid id, CheckinRebindIntent intent)
        {
            if (intent == null || intent.Completed || intent.Conflict ||
                intent.Generation == Guid.Empty || intent.RootId != id ||
                intent.RecoveredCashierId.HasValue || intent.ServerGroupRef.HasValue ||
                intent.OldPrebill != null || intent.Successor != null ||
                intent.Parts?.Count != 1 || intent.AffectedIds == null ||
                intent.AffectedIds.Any(x => x != id))
                return false;
            if (intent.Stage != "OldCancelPending" && intent.Stage != "NewCreatePending" &&
                intent.Stage != "BindStarted" && intent.Stage != "CalculationStarted" &&
                intent.Stage != "NativeApplyPending" && intent.Stage != "PublishPending")
                return false;
            var part = intent.Parts[0];
            if (part.NativeId != id || part.Old?.orderId != id ||
                string.IsNullOrEmpty(part.Old.order?.Id) || !part.CancelStarted)
                return false;
            if (!part.Created)
                return part.Next == null;
            return part.Next?.orderId == id && !string.IsNullOrEmpty(part.Next.order?.Id) &&
                part.Next.order.Id != part.Old.order.Id;
        }

        // A plain replacement intent can retain its final source through startup before UI/Save
        // recovery runs. Converting that durable proof into the in-memory reset decision prevents
        // a local-only quote reopen from releasing a prepayment owned by a closed native bill.
        private static Guid? CaptureRetiredRebind(Guid id, IOrder native, SwipData old)
        {
            try
            {
                var intent = CheckinRebindJournal.Current.FindRaw(id);
                if (!ResetRebindShape(id, intent))
                    return null;
                var part = intent.Parts[0];
                var source = part.Created ? part.Next : part.Old;
                return old?.orderId == id && old.order?.Id == source.order.Id &&
                    BeforePayment(native, part.Old) &&
                    (part.Next == null || BeforePayment(native, part.Next))
                        ? intent.Generation : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when the intent is already retired. A live intent whose parts are all retired
        /// counts only when it is classified Interrupted. Otherwise a single-part intent counts
        /// only if this instance owns, publishes or has detached the reset. The reset's evidence
        /// must also hold the same generation with the source server revoked.
        /// </summary>
        internal static bool RetiredRebind(Guid id, CheckinRebindIntent intent)
        {
            // A crashed or actively resumed attempt is returned exactly as persisted (the caller
            // holds its lease). Never rewrite this epoch: doing so would treat cashier's canonical
            // A->B calculation return as retirement and block the quote that resumes it.
            if (intent != null && !intent.Completed && !intent.Conflict &&
                intent.Generation != Guid.Empty && intent.Parts != null && intent.Parts.Count > 0 &&
                !OrdinaryCheckinReentry.Stale(id) && (id == intent.RootId ||
                 intent.Parts.Any(x => x.NativeId == id)))
            {
                if (intent.Parts.All(part => RetiredRebindPart(part, intent.Generation)))
                {
                    // The private cashier is already gone, so native closed versus live leased
                    // attempts are both visible. Only a closed attempt represents owner-driven
                    // customer replacement safe to emit from ordinary finance lookups.
                    try
                    {
                        return CheckinCustomerRebind.Classify(intent, PluginContext.Operations.GetHostTerminal().Id)
                            == CheckinCustomerRebind.AttemptState.Interrupted;
                    }
                    catch { return false; }
                }
            }
            if (!ResetRebindShape(id, intent) || OrdinaryCheckinReentry.Stale(id))
                return false;
            try
            {
                var receipt = Find(id);
                // Only evidence this instance owns, already emits, or has detached under the
                // selected reset exit is examined for a retired rebind.
                if (receipt?.BeforePayment != true || receipt.Old == null || !(Permits(id) || Published(id) ||
                    (OrdinaryCheckinReentry.IsCurrentEpoch(SyleLor.Storage, id, receipt.Epoch) &&
                     CashierFreedom.SelectedExitEpochWithNative(id) == receipt.ExitEpoch && CashierFreedom.IsDetached(id))))
                    return false;
                var part = intent.Parts[0];
                var source = part.Created ? part.Next : part.Old;
                // Protected money on either base keeps the intent unretired.
                if (ProtectedMoney(part.Old) || (part.Next != null && ProtectedMoney(part.Next)))
                    return false;
                return (receipt.Old.previous_calculations ?? new List<SwipData>())
                    .Concat(new[] { receipt.Old })
                    .Any(x => x.orderId == id && x.order?.Id == source.order.Id &&
                        x.calculation_retired_rebind_generation == intent.Generation &&
                        x.calculation_reset_before_payment == true &&
                        x.calculation_reset_epoch != null && x.calculation_reset_epoch != Guid.Empty &&
                        receipt.RevokedServers.Contains(source.order.Id));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A part is retired when its live reset receipt is before payment and unpublished, has
        /// revoked every server order of the part, and holds the retired calculation stamped with
        /// this generation. Any exception gives false.
        /// </summary>
        private static bool RetiredRebindPart(CheckinRebindPart part, Guid generation)
        {
            try
            {
                var receipt = Find(part.NativeId);
                var servers = new[] { part.Old?.order?.Id, part.Next?.order?.Id }
                    .Where(x => !string.IsNullOrEmpty(x)).ToArray();
                return receipt?.BeforePayment == true && !receipt.Published && receipt.Old != null &&
                    servers.Length > 0 && receipt.RevokedServers != null &&
                    servers.All(x => receipt.RevokedServers.Contains(x)) &&
                    (receipt.Old.previous_calculations ?? new List<SwipData>())
                        .Concat(new[] { receipt.Old })
                        .Any(x => x.orderId == part.NativeId && servers.Contains(x.order?.Id) &&
                            x.calculation_retired_rebind_generation == generation &&
                            x.calculation_reset_before_payment == true &&
                            x.calculation_reset_epoch != null && x.calculation_reset_epoch != Guid.Empty);
            }
            catch
            {
                return false;
            }
        }

        internal static RebindResetResult ResetInterruptedRebind(Guid id, IOperationService operations, string reason) => ResetRebind(id, operations, reason, null);
        internal static RebindResetResult ResetEndedRebind(Guid id, IOperationService operations,
            string reason, CheckinRebindIntent expected) => ResetRebind(id, operations, reason, expected);

        /// <summary>
        /// Resets the bills of an interrupted or ended rebind attempt. Busy, Unknown, Protected and
        /// CleanupIncomplete leave the intent for retry or inspection. Released and AlreadyRetired
        /// mean the local exits are committed.
        /// </summary>
        private static RebindResetResult ResetRebind(Guid id, IOperationService operations, string reason, CheckinRebindIntent expected = null)
        {
            var owner = SyleLor.Storage;
            try
            {
                var journal = CheckinRebindJournal.Current;
                var intent = journal.FindRaw(id);
                // An owner-driven end retires only its exact mutually-exclusive partial. A
                // completed successor, serialized group, new owner, or concurrent bind must not be
                // mistaken for a punched-out live customer.
                if (expected != null &&
                    (intent?.Generation != expected.Generation || intent.RootId != expected.RootId ||
                     intent.Owner != expected.Owner || intent.Completed))
                    return RebindResetResult.Protected;
                if (intent == null || intent.Completed)
                    return RebindResetResult.NotFound;
                var selfTerminal = operations.GetHostTerminal().Id;
                var state = CheckinCustomerRebind.Classify(intent, selfTerminal);
                if (state == CheckinCustomerRebind.AttemptState.Unknown ||
                    state == CheckinCustomerRebind.AttemptState.Completed)
                    return RebindResetResult.NotFound;
                if (state == CheckinCustomerRebind.AttemptState.Live)
                    return RebindResetResult.Busy;
                bool settleAfterRetirement = state == CheckinCustomerRebind.AttemptState.Interrupted;
                // Hold every plain part first. Otherwise one part's part-local runner could retire
                // the shared intent between the snapshot and the second forgetPart checkpoint.
                using var lease = journal.Lease(intent.RootId);
                var currentIntent = journal.FindRaw(id);
                if (expected != null &&
                    (currentIntent?.Generation != expected.Generation || currentIntent.RootId != expected.RootId ||
                     currentIntent.Owner != expected.Owner || currentIntent.Completed))
                    return RebindResetResult.Protected;
                // Only an intent with one or two parts is handled; anything else is Unknown.
                if (currentIntent?.Generation != intent.Generation || currentIntent.Owner != intent.Owner ||
                    currentIntent.Completed || currentIntent.Conflict ||
                    currentIntent.Parts.Count < 1 || currentIntent.Parts.Count > 2)
                    return RebindResetResult.Unknown;
                if (RetiredRebind(currentIntent.RootId, currentIntent))
                {
                    TryRetireActiveRebind(journal, currentIntent, owner, operations);
                    return RebindResetResult.AlreadyRetired;
                }
                // A successor already open on any part makes the reset wait.
                if (currentIntent.Parts.Any(x => States.GetOrCreateValue(owner).FreshOwners.ContainsKey(x.NativeId)))
                    return RebindResetResult.Busy;
                // This is a copy, so later journal changes do not alter the parts iterated below.
                intent = CheckinRebindJournal.Copy(currentIntent);

                // Preserve the independent cashier prepayment, its exact part bases, and the old
                // bill/account. OldCancelPending owns the replacement side effect; New receipts are
                // forensic. Afterwards OrdinaryCheckinReentry retires only this cashier and its
                // owner registry, so other bills/orders and Check-in itself cannot be blocked.
                var revoke = new List<(CheckinRebindPart Part, SwipData Source, OrdinaryCheckinReentry.CapturedEpoch Epoch)>();
                var closedParts = new List<CheckinRebindPart>();
                foreach (var part in intent.Parts)
                {
                    var native = operations.TryGetOrderById(part.NativeId);
                    if (ClosedWithoutSelnoren(native, operations))
                    {
                        closedParts.Add(part);
                        continue;
                    }
                    if (!owner.TryGetResetData(part.NativeId, out var live))
                        return RebindResetResult.Unknown;
                    // Each recorded base must belong to this bill and carry a server order. Live
                    // data, if any, must match one of them; otherwise journal and storage
                    // disagree.
                    var recordedBases = new[] { part.Old, part.Next }.Where(x => x != null).ToArray();
                    if (recordedBases.Any(x => x.orderId != part.NativeId || string.IsNullOrEmpty(x.order?.Id)) ||
                        (live != null && !recordedBases.Any(x => x.order.Id == live.order?.Id)))
                        return RebindResetResult.Unknown;
                    // Live data or any recorded base past payment makes the whole attempt
                    // Protected.
                    if (!BeforePayment(native, live) || recordedBases.Any(x => !BeforePayment(native, x)))
                        return RebindResetResult.Protected;
                    var epoch = OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, part.NativeId, false);
                    if (epoch == null) return RebindResetResult.Unknown;
                    // The reset source prefers live data, then Next, then Old.
                    revoke.Add((part, live ?? part.Next ?? part.Old, epoch));
                }
                var batch = new RebindResetBatch { Generation = intent.Generation };
                foreach (var member in revoke)
                {
                    // Only a member whose captured epoch is still current can be reset here.
                    if (!ReferenceEquals(owner, SyleLor.Storage) || !member.Epoch.Current)
                    {
                        batch.Cleaned = false;
                        continue;
                    }
                    batch.Part = member.Part;
                    if (!ResetCore(member.Part.NativeId, operations, reason, member.Source, false,
                        () => ReferenceEquals(owner, SyleLor.Storage) && member.Epoch.Current &&
                            !intent.Parts.Any(x => States.GetOrCreateValue(owner).FreshOwners.ContainsKey(x.NativeId)),
                        null, null, batch))
                        batch.Cleaned = false;
                }
                // Every captured member must have produced exactly one receipt, and each must be
                // before payment, unpublished and still the selected exit.
                if (!batch.Cleaned || batch.Receipts.Count != revoke.Count || batch.Receipts.Any(receipt => !receipt.BeforePayment || receipt.Published ||
                    !CashierFreedom.SelectedExitCurrent(owner, receipt.NativeId, receipt.Epoch)))
                    return RebindResetResult.CleanupIncomplete;
                // The generation is stamped only after every member has reset, so a partly reset
                // batch never carries it.
                foreach (var receipt in batch.Receipts)
                {
                    if (!OrdinaryCheckinReentry.CommitCurrentEpoch(owner, receipt.NativeId, receipt.Epoch, () =>
                    {
                        if (!CashierFreedom.SelectedExitCurrent(owner, receipt.NativeId, receipt.Epoch) ||
                            !States.GetOrCreateValue(owner).Exits.TryGetValue(receipt.NativeId, out var latest) ||
                            !ReferenceEquals(latest, receipt))
                            return false;
                        receipt.Old.calculation_retired_rebind_generation = batch.Generation;
                        return true;
                    }))
                        return RebindResetResult.CleanupIncomplete;
                }
                // A bill that became ClosedWithoutSelnoren before this reset has no local-only exit.
                // Durable per-member certificates make this public decision idempotent: it retires
                // independently-finished parts or finishes the recovered shared attempt.
            foreach (var receipt in batch.Receipts)
                {
                    // The certificate and file are rewritten so both carry the generation.
                    owner.SaveResetCertificate(receipt.NativeId, receipt.OldServer, receipt.Epoch, true, batch.Generation);
                    try { AtomicJsonFile.Write(PathFor(owner, receipt.NativeId, receipt.Epoch), receipt); } catch { }
                }
                // ClosedWithoutSelnoren is deliberately excluded. Those members are ordinary finished
                // cleanup, not a remaining cancellation.
                var inert = new List<Receipt>();
                // Only an Interrupted attempt sends CANCEL, and only for server orders that are
                // still NEW. A closed part has no receipt, so its candidate carries Guid.Empty as
                // epoch.
                if (settleAfterRetirement)
                {
                    // Cancel only server orders of an interrupted attempt that are still NEW.
                    foreach (var part in intent.Parts)
                    {
                        var receipt = batch.Receipts.SingleOrDefault(x => x.NativeId == part.NativeId);
                        foreach (var order in new[] { part.Old, part.Next }.Where(x => x != null))
                        {
                            if (!string.IsNullOrEmpty(order.order?.Id) && order.order.OrderStatus == SmartWallet.OrderStatus.NEW)
                                inert.Add(new Receipt { NativeId = part.NativeId, Epoch = receipt?.Epoch ?? Guid.Empty,
                                    OldServer = order.order.Id, OldPos = order.pos,
                                    CancelDeadlineUtc = DateTime.UtcNow.AddSeconds(10) });
                        }
                    }
                }
                else
                    SafeLog.Info("SELNOREN-RESET stage=rebind outcome=foreign-or-ownerless-local-reset cancel=not-sent");
                QueueRebindCancellations(inert, owner.DataDirectory); // reservation, then local cleanup first
                // A root reset clears only the exact abandoned aggregate; everything else fails closed.
                TryRetireActiveRebind(journal, intent, owner, operations, closedParts.Select(x => x.NativeId).ToList());
                // AlreadyRetired here means every part was already closed natively.
                return revoke.Count != 0 ? RebindResetResult.Released : RebindResetResult.AlreadyRetired;
            }
            catch (Brarovo.Front.Api.SyleLor.Reliability.OrderBusyException)
            {
                // Another finance operation is still in progress; no cleanup step has proven
                // irreversible money death. Leave the active exact reset intent for retry.
                return RebindResetResult.Busy;
            }
            catch
            {
                SafeLog.Info("SELNOREN-RESET stage=rebind outcome=unknown-local-exit-remains-available");
                return RebindResetResult.Unknown;
            }
        }

        /// <summary>
        /// Retires the journal's active entry only when every part is shown to be finished. Closed
        /// parts must still be closed. Every other part needs a live unpublished receipt, no open
        /// successor, and a matching durable file carrying this generation. It also needs every
        /// server revoked and a calculation-only native bill. Any gap leaves the entry.
        /// </summary>
        private static void TryRetireActiveRebind(CheckinRebindJournal journal, CheckinRebindIntent intent,
            ListStorage<SwipData> owner, IOperationService operations, ICollection<Guid> closedParts = null)
        {
            try
            {
                // Native may be unavailable while we decide cleanup; leave the parent evidence in
                // that case rather than knowing it is closed. Closed native evidence or a fully
                // cleaned live member makes ordinary Check-in free again.
                if (!ReferenceEquals(owner, SyleLor.Storage) ||
                    (closedParts == null && !RetiredRebind(intent.RootId, intent)))
                    return;
                foreach (var part in intent.Parts)
                {
                    if (closedParts != null && closedParts.Contains(part.NativeId))
                    {
                        if (ClosedWithoutSelnoren(operations.TryGetOrderById(part.NativeId), operations))
                            continue;
                        return;
                    }
                    var reset = Find(part.NativeId);
                    if (reset == null || reset.Published ||
                        States.GetOrCreateValue(owner).FreshOwners.ContainsKey(part.NativeId))
                        return;
                    // The disk copy, not the live receipt, must carry the generation. A receipt
                    // that never reached disk keeps the active entry.
                    var durable = AtomicJsonFile.Read<Receipt>(PathFor(owner, part.NativeId, reset.Epoch), false);
                    if (durable?.BeforePayment != true || durable.Published || durable.NativeId != part.NativeId ||
                        durable.Epoch != reset.Epoch || durable.ExitEpoch != reset.ExitEpoch ||
                        durable.Old == null || !(durable.Old.previous_calculations ?? new List<SwipData>()).Concat(new[] { durable.Old })
                            .Any(x => x.orderId == part.NativeId && x.calculation_reset_before_payment == true &&
                                !string.IsNullOrEmpty(x.order?.Id) && x.calculation_reset_epoch != null &&
                                x.calculation_reset_epoch != Guid.Empty &&
                                x.calculation_retired_rebind_generation == intent.Generation &&
                                (x.order?.Id == part.Old?.order?.Id || x.order?.Id == part.Next?.order?.Id)) ||
                        !new[] { part.Old?.order?.Id, part.Next?.order?.Id }.Where(x => !string.IsNullOrEmpty(x))
                            .All(x => durable.RevokedServers != null && durable.RevokedServers.Contains(x)))
                        return;
                    var nativeOrder = operations.TryGetOrderById(part.NativeId);
                    if (!NativeCalculationOnly(nativeOrder) || !CashierFreedom.ConfirmNativeSelectedExit(nativeOrder, operations))
                        return;
                }
                journal.RetireActive(intent);
                SafeLog.Info("SELNOREN-RESET stage=rebind-retire outcome=archived-active-index-removed");
            }
            catch
            {
                SafeLog.Info("SELNOREN-RESET stage=rebind-retire outcome=durability-unavailable-active-evidence-retained");
            }
        }

        private static void QueueRebindCancellations(IEnumerable<Receipt> candidates, string directory)
        {
            var reserved = new List<Receipt>();
            var reservations = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                try
                {
                    // The cancellation scope is recorded with the reservation.
                    var finance = BraratroFinancialModule.Create(null);
                    candidate.Scope = finance.Gateway.Protocol(finance.Gateway.Route(candidate.OldPos)).Scope;
                    var operationKey = candidate.Scope + "|" + candidate.OldServer;
                    // Collapses duplicates within this batch, for example Old and Next of one part
                    // naming the same server order on the same scope.
                    if (!reservations.Add(operationKey))
                        continue;
                    var path = Path.Combine(directory, "unified-prepayment-cancel-v1",
                        AtomicJsonFile.Hash(operationKey) + ".reserved");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // CreateNew throws when the reservation file already exists, so each
                    // scope|server key is reserved at most once, also across restarts. The throw
                    // lands in the catch below and the candidate is not queued. Flush(true) pushes
                    // the marker to disk before anything is enqueued.
                    using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    { file.WriteByte(1); file.Flush(true); }
                    // Only candidates whose reservation reached disk are queued.
                    candidate.CancelReserved = true; reserved.Add(candidate);
                    SafeLog.Info("SELNOREN-RESET stage=cancel outcome=reserved-after-local-cleanup operation=" +
                        AtomicJsonFile.Hash(operationKey).Substring(0, 12));
                }
                catch { SafeLog.Info("SELNOREN-RESET stage=rebind-cancel outcome=reservation-unavailable-not-sent"); }
            }
            if (reserved.Count == 0)
                return;
            foreach (var item in reserved)
                CancelQueue.Enqueue((item, directory));
            StartCancelWorker();
        }

        private static void StartCancelWorker()
        {
            // Keep dead-record handling serialized without blocking waiter/check-in actions.
            if (Interlocked.CompareExchange(ref cancelWorker, 1, 0) != 0)
                return;
            try
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    while (true)
                    {
                        while (CancelQueue.TryDequeue(out var item))
                        {
                            try { CancelOld(item.Item1, item.Item2); }
                            catch { SafeLog.Info("SELNOREN-RESET stage=rebind-cancel outcome=attempt-failed-not-repeated"); }
                        }
                        // Release the flag before re-checking the queue. An item enqueued after
                        // the last TryDequeue but before this exchange would otherwise wait,
                        // because its StartCancelWorker call saw the flag still set and returned.
                        Interlocked.Exchange(ref cancelWorker, 0);
                        // Re-acquire only if work arrived and no other StartCancelWorker took the
                        // flag meanwhile. If one did, that worker drains the queue and this loop
                        // ends.
                        if (CancelQueue.IsEmpty || Interlocked.CompareExchange(ref cancelWorker, 1, 0) != 0)
                            break;
                    }
                });
            }
            catch
            {
                // If the work item could not be queued, reset the flag so a later
                // StartCancelWorker can try again. Items already enqueued stay queued until then.
                Interlocked.Exchange(ref cancelWorker, 0);
                SafeLog.Info("SELNOREN-RESET stage=rebind-cancel outcome=reserved-queue-unavailable-not-sent");
            }
        }

        /// <summary>
        /// Closed or deleted, with a confirmed native exit and no SelnoRen discount, prepay,
        /// discount or bonus payment on the bill. A null discount type or any exception yields
        /// false, so callers keep treating the bill as open.
        /// </summary>
        private static bool ClosedWithoutSelnoren(IOrder native, IOperationService operations)
        {
            try
            {
                return native != null && SyleLor.DiscountType != null &&
                    (native.Status == OrderStatus.Closed || native.Status == OrderStatus.Deleted) &&
                    CashierFreedom.ConfirmNativeExit(native, operations) &&
                    !native.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == SyleLor.DiscountType.Id) &&
                    !native.Payments.Any(x => x.IsPrepay || x.Type.Id == SyleLor.Discount?.Id ||
                        x.Type.Id == SyleLor.Bonus?.Id) &&
                    !native.PaymentDiscounts.Any(x => x.Discount.DiscountPaymentItem.Type.Id == SyleLor.Discount?.Id ||
                        x.Discount.DiscountPaymentItem.Type.Id == SyleLor.Bonus?.Id);
            }
            catch { return false; }
        }

        /// <summary>
        /// Requires New or Bill status, no fiscalisation, no fiscal cheque number and no prepay. It
        /// also rejects any non-zero payment or payment discount other than removable waiter
        /// calculation items. A null order is never calculation-only.
        /// </summary>
        internal static bool NativeCalculationOnly(IOrder order)
        {
            // Once native may have fiscalized the calculation or released any non-empty
            // pre-payment item, local evidence can describe money but the stores are out of scope.
            // A fiscal number alone is still enough to fail closed.
            return order != null && (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) &&
                !order.IsFiscalizedBeforePayment && !order.FiscalChequeNumbers.Any() &&
                !order.Payments.Any(x => x.IsPrepay ||
                    (x.Sum != 0m && !SyleLor.IsRemovableWaiterCalculationPayment(x))) &&
                !order.PaymentDiscounts.Any(x => !SyleLor.IsRemovableWaiterCalculationPayment(
                    x.Discount.DiscountPaymentItem));
        }

        /// <summary>
        /// Any of these marks money a reset must not touch. That covers replica data, a pending QR
        /// or prepayment attempt, a confirmed non-zero close, and a paid status or amount. It also
        /// covers an expected split prepayment, or a non-manual, non-POS record with a server
        /// order.
        /// </summary>
        private static bool ProtectedMoney(SwipData data)
            => data.remote_replica || data.wallet_qr_sdk_pending || data.checkin_prepayment_attempt_id.HasValue ||
               (data.close_ack_utc != null && data.close_confirmed_amount != 0m) ||
               data.status == OrderStatusEnum.PAID || data.status == OrderStatusEnum.PAID_NOT_CLOSED ||
               data.order?.paid > 0m || data.split_expected_prepayment > 0m ||
               (!data.manual && !data.posOrder && data.order != null);
        /// <summary>
        /// True only while native is a calculation-only bill and the local data carries no
        /// protected money. Null data on such a bill counts as before payment.
        /// </summary>
        private static bool BeforePayment(IOrder order, SwipData data)
        {
            if (!NativeCalculationOnly(order))
                return false;
            if (data == null)
                return true;
            if (ProtectedMoney(data))
                return false;
            // Local means no close outcome is unknown, no close request exists and no financial
            // operation is pending. It decides when there is no server order or the journal cannot
            // be read.
            var local = !data.close_outcome_unknown && string.IsNullOrEmpty(data.close_request_id) && !data.financial_operation_pending;
            if (string.IsNullOrEmpty(data.order?.Id))
                return local;
            try
            {
                var finance = BraratroFinancialModule.Create(null);
                var protocol = finance.Gateway.Protocol(finance.Gateway.Route(data.pos));
                var intent = new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel, protocol.Scope, data.order.Id, "final", 0m);
                using var operation = finance.Journal.Open(intent.OrderKey);
                var records = operation.Read();
                // `|` binds tighter than `&&`, so this reads All(...) && (Count > 0 | local). All
                // is true on an empty list, so with no records the answer is local. With only
                // zero-amount Cancel records it is true whatever local is, and any other record
                // makes it false.
                return records.All(x => x.Kind == OperationKind.Cancel && x.Amount == 0m) &&
                    records.Count > 0 | local;
            }
            catch { return local; }
        }

        /// <summary>
        /// Returns false only when the parent has no unpublished before-payment receipt. Failures
        /// for single children are swallowed.
        /// </summary>
        internal static bool InheritSplit(Guid parent, IEnumerable<Guid> children, IOperationService operations)
        {
            var owner = SyleLor.Storage;
            var receipt = Find(parent);
            if (receipt?.BeforePayment != true || receipt.Published)
                return false;
            // Compare against the current selected epoch nearest the fiscal bill boundary, not a
            // quote that may have been seen earlier by the background gate.
            Published(parent);
            Func<bool> current = () => ReferenceEquals(owner, SyleLor.Storage) && !OrdinaryCheckinReentry.Stale(parent) &&
                States.GetOrCreateValue(owner).Exits.TryGetValue(parent, out var latest) &&
                ReferenceEquals(latest, receipt) && !latest.Published &&
                OrdinaryCheckinReentry.IsCurrentEpoch(owner, parent, receipt.Epoch) &&
                CashierFreedom.SelectedExitEpoch(parent) == receipt.ExitEpoch;
            // When the parent is no longer current, true is still returned so the caller keeps the
            // parent's authority; children are just skipped.
            if (!current())
                return true;
            foreach (var child in children.Where(x => x != Guid.Empty && x != parent).Distinct())
            {
                if (!current())
                    break;
                try
                {
                    // An imported split child could already have visible SelnoRen work. Do not write a
                    // brand-new native calculation on top of it in the same bill epoch.
                    if (!(owner.TryGetResetData(child, out var existing) && existing == null &&
                        Find(child) == null && CashierFreedom.SelectedExitEpochWithNative(child) == null &&
                        !CashierFreedom.IsDetached(child) && CheckinRebindJournal.Current.FindRaw(child) == null))
                        continue;
                    // A child that has already become a distinct native bill is already outside
                    // the atomic parent boundary. A concurrent resume must not move its epoch or
                    // release its later prepayment during the delayed split stabilization delay.
                    var native = operations.TryGetOrderById(child);
                    // The child must still name this parent natively; a bill that no longer does
                    // is outside this boundary.
                    if (native?.ParentOrderId != parent || OrdinaryCheckinReentry.Stale(child))
                        continue;
                    using var observed = OrdinaryCheckinReentry.Observe(child);
                    var epoch = OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, child, true);
                    if (epoch == null)
                        continue;
                    // A split child can become independently closed after undo or operator action.
                    // Apply the same immutable epoch's native-money proof as every reset.
                    Reset(child, operations, "checkin", null, false,
                        () => current() && epoch.Current && owner.TryGetResetData(child, out var childData) && childData == null,
                        null, parent);
                }
                catch { }
            }
            return true; // retain the stable parent authority for resumed/reopened state
        }
        /// <summary>
        /// Public reset that queues CANCEL for eligible candidates after the root commits.
        /// </summary>
        internal static bool Reset(Guid id, IOperationService operations, string reason, SwipData known = null, bool related = true, Func<bool> authorized = null, SwipData replacement = null, Guid? inheritedParent = null)
            => Reset(id, operations, reason, true, known, related, authorized, replacement, inheritedParent);
        /// <summary>
        /// Same reset, but no CANCEL is queued; candidates are only logged.
        /// </summary>
        internal static bool ResetLocalOnly(Guid id, IOperationService operations, string reason)
        {
            // A successful undo/failure without a durable retirement certificate must not let a
            // later cancel-attempt journal, startup, or keyed worker discover it and summon the
            // human "about to cancel" pause for a proven local failed calculation.
            return Reset(id, operations, reason, false);
        }
        private static bool Reset(Guid id, IOperationService operations, string reason, bool sendCancel, SwipData known = null, bool related = true, Func<bool> authorized = null, SwipData replacement = null, Guid? inheritedParent = null)
        {
            var owner = SyleLor.Storage;
            var cancellations = new LocalCancellationBatch();
            var result = ResetCore(id, operations, reason, known, related, authorized, replacement, inheritedParent, null, cancellations);
            if (!sendCancel && cancellations.Candidates.Count > 0)
                SafeLog.Info("SELNOREN-RESET stage=" + reason + " outcome=local-only cancel=not-sent");
            // Candidates are re-filtered at queue time, and a bill whose selected exit moved since
            // its receipt was built is dropped.
            if (sendCancel && result && ReferenceEquals(owner, SyleLor.Storage))
                // A root reset may have recovered multiple bills from one durable split-bind
                // attempt. The root receipt commits first; only then may family siblings emit
                // their separately addressed, advisory CANCEL side effects.
                QueueRebindCancellations(cancellations.Candidates.Where(r =>
                    CashierFreedom.SelectedExitCurrent(owner, r.NativeId, r.Epoch)).ToList(), owner.DataDirectory);
            return result;
        }
        /// <summary>
        /// Retires the bill's current calculation under a new exit epoch. Returns true only after
        /// the receipt is committed and the certificate is saved. False means a precondition
        /// failed. OperationCanceledException means the live receipt or its epoch moved during the
        /// commit sequence.
        /// </summary>
        private static bool ResetCore(Guid id, IOperationService operations, string reason, SwipData known, bool related, Func<bool> authorized, SwipData replacement, Guid? inheritedParent, RebindResetBatch batch, LocalCancellationBatch cancellations = null)
        {
            if (OrdinaryCheckinReentry.Stale(id))
                return false;
            OrdinaryCheckinReentry.CapturedEpoch captured;
            List<SwipData> priorEvidence = null;
            using (OrdinaryCheckinReentry.Observe(id))
            {
                var owner = SyleLor.Storage;
                if ((captured = OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, id, true)) == null)
                    return false;
                // Only for single-bill resets. When the live receipt for this same epoch already
                // certifies the selected exit as a before-payment reset, its retired-rebind
                // evidence is carried into the new receipt so the generation survives.
                if (batch == null && States.GetOrCreateValue(owner).Exits.TryGetValue(id, out var priorReset) &&
                    priorReset.BeforePayment && priorReset.NativeId == id && priorReset.Epoch == captured.Value && priorReset.Old?.orderId == id &&
                    priorReset.Old.calculation_reset_epoch == priorReset.ExitEpoch &&
                    priorReset.Old.calculation_reset_before_payment == true &&
                    CashierFreedom.SelectedExitEpoch(id) == priorReset.ExitEpoch)
                {
                    // The retained reset certificate proves the selected canonical exit; its
                    // retired rebind evidence is carried into the new receipt.
                    var history = EvidenceHistory(priorReset.Old);
                    if (history.Any(x => x.orderId == id &&
                        x.calculation_reset_before_payment == true &&
                        x.calculation_reset_epoch.HasValue && x.calculation_reset_epoch.Value != Guid.Empty &&
                        x.calculation_retired_rebind_generation.HasValue && x.calculation_retired_rebind_generation.Value != Guid.Empty &&
                        priorReset.RevokedServers.Contains(x.order?.Id)))
                        priorEvidence = history;
                }
                SwipData old = known;
                IOrder native = null;
                bool hasIdentity = old != null || owner.TryGetResetData(id, out old);
                // A stored identity with null data falls back to the replacement when the
                // replacement belongs to this bill.
                if (hasIdentity && old == null && replacement != null && replacement.orderId == id)
                    old = replacement;
                if (authorized != null)
                {
                    if (!authorized())
                        throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                    // Any identity published while resolving canonical native state moved this old
                    // request's ordinal authority to the winning side. No caller may claim another
                    // member of its bill family after such a handoff.
                    hasIdentity = owner.TryGetResetData(id, out SwipData latestOld);
                    if (hasIdentity && (latestOld?.order?.Id != old?.order?.Id) && (batch == null || latestOld != null))
                        throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                    else if (hasIdentity && (batch == null || latestOld != null))
                        old = latestOld;
                }
                // Non-manual, non-POS, non-waiter records are left alone when they hold a server
                // order. For non-waiter reasons they are also left alone when they were never
                // stamped with an epoch.
                if (old != null && !old.manual && !old.posOrder && !old.braratro_waiter &&
                    (old.order != null || !reason.StartsWith("waiter", StringComparison.Ordinal) && old.calculation_epoch == null))
                    return false;
                // An identity without data may be reset only for waiter reasons or check-in.
                if (hasIdentity && old == null && !reason.StartsWith("waiter", StringComparison.Ordinal) &&
                    reason != "checkin")
                    return false;
                try { native = operations.TryGetOrderById(id); } catch { }
                // An inherited split child needs an authorizer, must still name the parent
                // natively, and must have no data of its own.
                if (inheritedParent.HasValue && (authorized == null || native?.ParentOrderId != inheritedParent || old != null))
                    return false;
                // Every other case except an unauthorized waiter-unlink needs an identity and a
                // bill that is still before payment.
                if (!inheritedParent.HasValue && (reason != "waiter-unlink" || authorized != null) && (!hasIdentity || !BeforePayment(native, old)))
                    return false;
                var descendants = new List<(SwipData Data, string Server, OrdinaryCheckinReentry.CapturedEpoch Epoch)>();
                // The committing bill is handled before related descendants.
                if (related)
                {
                    // Family root: the prebill root, else the parent order, else the native split
                    // parent, else this bill.
                    var subtreeRoot = old?.prebill_root ?? (old?.parentOrderId ??
                        CashierFreedom.SplitParent(native, operations) ?? id);
                    if (owner.TryGetResetFamily(subtreeRoot, out var familyRows))
                    {
                        // Only NEW siblings are captured, each under its own epoch, which is
                        // checked again before its reset.
                        foreach (var row in familyRows.Where(x => x.orderId != id && x.status == OrderStatusEnum.NEW))
                            if (OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, row.orderId, false) is { } rowEpoch)
                                descendants.Add((row.WithCashierExit(), row.order?.Id, rowEpoch));
                    }
                    else
                        SafeLog.Info("SELNOREN-RESET stage=related outcome=unavailable-selected-exit-retained");
                }
                Receipt receipt = null;
                Func<bool> current = () => ReferenceEquals(owner, SyleLor.Storage) &&
                    States.GetOrCreateValue(owner).Exits.TryGetValue(id, out var latest) &&
                    ReferenceEquals(latest, receipt) && OrdinaryCheckinReentry.IsCurrentEpoch(owner, id, receipt.Epoch);
                if (!CashierFreedom.ExitSelectedReset(captured, old?.order?.Id, operations, epoch =>
                {
                    // Both epochs start equal here. A later successor keeps ExitEpoch and takes a
                    // new Epoch. BeforePayment stays false until the commit below sets it.
                    receipt = new Receipt { NativeId = id, Epoch = epoch, ExitEpoch = epoch,
                        Old = old, OldServer = old?.order?.Id, OldPos = old?.pos, BeforePayment = false,
                        CancelDeadlineUtc = DateTime.UtcNow.AddSeconds(10) };
                    var state = States.GetOrCreateValue(owner);
                    if (state.Exits.TryGetValue(id, out var previous))
                        state.History[previous.Epoch] = previous;
                    state.Exits[id] = receipt;
                    state.History[epoch] = receipt;
                }, authorized) || receipt == null)
                    return false;
                // ExitSelectedReset already committed the customer-change tombstone. Only the
                // exact receipt it registered may continue.
                if (!current())
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                // Work on a copy so evidence edits do not reach the live record. If copying fails,
                // the live object is used.
                try { old = old == null ? null : CheckinRebindJournal.Copy(old); } catch { /* keep live evidence */ }
                if (old != null && priorEvidence != null)
                    old.previous_calculations = (old.previous_calculations ?? new List<SwipData>())
                        .Concat(priorEvidence)
                        .GroupBy(x => (x.orderId, x.order?.Id, x.calculation_retired_rebind_generation,
                            x.calculation_reset_epoch)).Select(x => x.First().CalculationEvidence()).ToList();
                if (old != null && replacement != null && replacement.orderId == id && replacement.order?.Id != old.order?.Id)
                {
                    old.previous_calculations = (old.previous_calculations ?? new List<SwipData>()).ToList();
                    old.previous_calculations.Add(replacement.CalculationEvidence());
                }
                if (old != null && batch != null)
                {
                    old.previous_calculations = (old.previous_calculations ?? new List<SwipData>()).ToList();
                    foreach (var evidence in new[] { batch.Part.Old, batch.Part.Next }.Where(x => x != null))
                        if (evidence.order.Id != old.order?.Id && !old.previous_calculations.Any(x => x.order?.Id == evidence.order.Id))
                            old.previous_calculations.Add(evidence.CalculationEvidence());
                }
                // Computed after the evidence is merged, from the same native snapshot.
                var before = hasIdentity && BeforePayment(native, old);
                if (old != null)
                {
                    old = old.WithCashierExit();
                    old.calculation_reset_epoch = receipt.Epoch;
                    old.calculation_reset_before_payment = before;
                    // The exact rebind receipt's ordinal authority is decided when the reset
                    // transaction commits, not from an early pre-PUT view.
                    old.calculation_retired_rebind_generation = before && batch == null ? CaptureRetiredRebind(id, native, old) : null;
                }
                // Every visible server order of this bill's evidence is revoked with the receipt.
                var revoked = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in old == null ? Enumerable.Empty<SwipData>() :
                    (old.previous_calculations ?? new List<SwipData>()).Concat(new[] { old }))
                    if (!string.IsNullOrEmpty(entry.order?.Id))
                        revoked.Add(entry.order.Id);
                // Publish the terminal epoch before emitting any public replica event.
                var committed = OrdinaryCheckinReentry.CommitCurrentEpoch(owner, id, receipt.Epoch, () =>
                {
                    if (!current())
                        return false;
                    receipt.Old = old;
                    receipt.BeforePayment = before;
                    receipt.RevokedServers = revoked.ToArray();
                    return true;
                });
                if (!committed)
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                var cleaned = true;
                if (before)
                {
                    // Cleanup and guest removal run only for a before-payment reset. Any other
                    // bill keeps its cashier state and guest.
                    cleaned = CashierFreedom.CleanupSelected(owner, id, receipt.Epoch, operations, false, null, null, null, false, null);
                    if (batch != null)
                        batch.Cleaned &= cleaned;
                    // Remove the customer on the exact signed request's endpoint. Another bill/check-in
                    // attempt may already own the private resource id.
                    DetachGuest(owner, receipt, operations, replacement);
                }
                if (!current())
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                owner.SaveResetCertificate(id, receipt.OldServer, receipt.Epoch, before, old?.calculation_retired_rebind_generation);
                if (!current())
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                // A failed write leaves durable false, which keeps this receipt out of the
                // cancellation candidates.
                var durable = false;
                try { AtomicJsonFile.Write(PathFor(owner, id, receipt.Epoch), receipt); durable = true; }
                catch { }
                if (batch != null) batch.Receipts.Add(receipt);
                // A CANCEL candidate needs a before-payment reset, a receipt written to disk,
                // completed cleanup and a server order that is still NEW.
                if (cancellations != null && before && durable && cleaned &&
                    !string.IsNullOrEmpty(old?.order?.Id) && old.order.OrderStatus == SmartWallet.OrderStatus.NEW)
                    cancellations.Candidates.Add(receipt);
                if (!current())
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                foreach (var member in descendants)
                {
                    if (!current())
                        throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                    // A member is reset only while the root is current, its own captured epoch
                    // holds, and its server order is unchanged.
                    Func<bool> memberCurrent = () => current() && member.Epoch.Current && member.Data.order?.Id == member.Server;
                    if (memberCurrent())
                        // The child's own epoch belongs here; inheriting the parent's address would
                        // make its service link resurrect the committing bill.
                        ResetCore(member.Data.orderId, operations, reason, member.Data, false, memberCurrent, null, null, null, cancellations);
                }
                SafeLog.Info("SELNOREN-RESET order=" + id.ToString("N") + " stage=" + reason + " outcome=local-exit cancel=" + (cancellations != null && cancellations.Candidates.Contains(receipt) ? "queued-after-local-cleanup" : "not-sent"));
                if (!current())
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                return true;
            }
        }
        private sealed class RebindResetBatch
        {
            internal Guid Generation;
            internal bool Cleaned = true;
            internal CheckinRebindPart Part;
            internal readonly List<Receipt> Receipts = new List<Receipt>();
        }
        private sealed class LocalCancellationBatch
        {
            internal readonly List<Receipt> Candidates = new List<Receipt>();
        }

        /// <summary>
        /// Looks up the guest by client id, then the replacement's client, then phone, then an
        /// exact card match on the wallet id. Failures are only logged.
        /// </summary>
        private static void DetachGuest(ListStorage<SwipData> owner, Receipt receipt, IOperationService operations, SwipData replacement)
        {
            try
            {
                var data = receipt.Old;
                if (data == null)
                    return;
                var credentials = operations.GetDefaultCredentials();
                var resource = data.client == Guid.Empty ? null : operations.TryGetClientById(data.client);
                // A request may have completed at the customer-change tombstone before its
                // replacement response could be stored. When the old native client id is
                // unavailable, resolve the exact replacement resource rather than leaving the
                // old root's guest attached.
                if (resource == null && data.client == Guid.Empty && replacement?.orderId == receipt.NativeId &&
                    replacement.client != Guid.Empty && (string.IsNullOrEmpty(data.phone) || data.phone == replacement.phone) &&
                    (string.IsNullOrEmpty(data.wallet_id) || data.wallet_id == replacement.wallet_id))
                    resource = operations.TryGetClientById(replacement.client);
                if (resource == null && !string.IsNullOrEmpty(data.phone))
                    resource = operations.TryGetClientByPhone(data.phone, credentials);
                if (resource == null && !string.IsNullOrEmpty(data.wallet_id))
                    resource = ClientCardMatch.Exact(operations.SearchClients(data.wallet_id, credentials,
                        Brarovo.Front.Api.Data.Search.SearchType.BY_CARD_TRACK, Brarovo.Front.Api.Data.Search.ClientFields.CARD_NUMBER),
                        data.wallet_id, x => x.CardNumber);
                var native = operations.GetOrderById(receipt.NativeId);
                // Only a calculation-only native bill whose reset epoch is still current loses
                // its guest here.
                if (resource != null && NativeCalculationOnly(native) &&
                    OrdinaryCheckinReentry.IsCurrentEpoch(owner, receipt.NativeId, receipt.Epoch))
                    operations.RemoveOrderClient(native, resource, credentials);
            }
            catch { SafeLog.Info("SELNOREN-RESET stage=guest-detach outcome=native-unavailable"); }
        }

        private static void CancelOld(Receipt r, string dataDirectory)
        {
            // The local exit is already committed. This is only a bounded best-effort side effect.
            try
            {
                // Only the receipt's absolute deadline may suppress the cancellation, and only
                // before protocol/route/journal work.
                var remaining = r.CancelDeadlineUtc - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    SafeLog.Info("SELNOREN-RESET stage=cancel outcome=deadline-not-sent");
                    return;
                }
                // The same remaining time bounds the route lookup and every send attempt below.
                using var deadline = new CancellationTokenSource(remaining);
                var finance = BraratroFinancialModule.Create(null);
                finance.EnsureRunning();
                var protocol = finance.Gateway.Protocol(finance.Gateway.Route(r.OldPos), deadline.Token);
                var operation = new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel, protocol.Scope, r.OldServer, "final", 0m);
                // A mismatch means the route now resolves to a different scope than the one
                // reserved, and no CANCEL is sent under the other scope.
                if (protocol.Scope != r.Scope)
                {
                    // Native still has NEW; retain the certificate for an explicit bounded retry.
                    SafeLog.Info("SELNOREN-RESET stage=cancel outcome=route-changed-not-sent");
                    return;
                }
                var path = Path.Combine(dataDirectory, "operations-v1");
                var journal = new OperationJournal(path);
                using (var guard = journal.Open(operation.OrderKey))
                {
                    // Any record for this wallet-cancel key means a final operation already exists
                    // for the server order, so none is added.
                    if (guard.Read().Count > 0)
                    {
                        SafeLog.Info("SELNOREN-RESET stage=cancel outcome=existing-final-not-sent");
                        return; // cashier/native final choice is already durable
                    }
                }
                var engine = new OperationEngine(journal, finance.Info);
                // Checking the token before each attempt stops retries once the deadline passes.
                engine.Execute(operation, (command, attempt) => { deadline.Token.ThrowIfCancellationRequested(); return protocol.Send(command, attempt); });
            }
            catch { SafeLog.Info("SELNOREN-RESET stage=cancel outcome=retained-old-evidence"); }
        }
    }
}
