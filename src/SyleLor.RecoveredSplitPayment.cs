/*
 * Decides whether a deleted pre-bill order is still owned, cleans such orders up, and classifies a
 * restored two-part split order so its payment can go through the native order.
 * ObserveRecoveredSplitPayment first tries a recovered rebind intent from the journal. Failing
 * that, it takes the restored pair from Storage, checks that both parts agree on one parent
 * snapshot, and compares each native order with its stored part through ObserveRestoredPart and
 * MatchesRecoveredSplitDiscount. It then rechecks Storage and busy state before fencing or
 * finishing the native sale. recoveredSaleFences keeps, per storage, the ids fenced during native
 * settlement until the native order closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;
using Guid = System.Guid;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor {
public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<Brarovo.Front.Api.Data.Screens.IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<ValueTuple<IOrder, IUser>> {
    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so this is true for a stored pre-bill that is not
    /// canceled, or whenever a pre-bill child still exists.
    /// </summary>
    static bool PrebillOwnsDeletedParent(Guid id) {
        using(EnterPrebill(id, Array.Empty<Guid>())) {
            var p = PrebillStore.Read(id);
            return p != null && !p.Canceled || FindPrebillChild(PrebillStore, id) != null;
        }
    }
    /// <summary>
    /// Returns true once a pre-bill child was found, even when completing it failed, so the
    /// caller does not void its wallet order again. A worker running with durableWorker set sees
    /// failures rethrown after logging.
    /// </summary>
    static bool CleanupDeletedPrebillOrder(Guid id, bool durableWorker = false) {
        // Set only after a child is found, so an exception thrown later still returns true from
        // the final return.
        var active = false;
        try {
            using(EnterPrebill(id, Array.Empty<Guid>())) {
                CheckinRebindGuard.EnsureReady(id, "deleted-prebill");
                var journal = PrebillStore;
                var child = FindPrebillChild(journal, id);
                if(child != null) {
                    active = true;
                    // The callback reads Storage when it runs, so it completes the wallet return
                    // with whatever data is stored at that moment.
                    PrebillEngine(journal).CompleteDeletedChild(child, id, delegate {
                        DeletedWalletsReturn.Complete(Storage.GetData(id));
                    });
                    // The data is reloaded after completion and marked CANCELED; if nothing is
                    // stored for the id, nothing is saved.
                    var deleted = Storage.GetData(id);
                    if(deleted != null) {
                        deleted.status = OrderStatusEnum.CANCELED;
                        Storage.SaveAndSync(id);
                    }
                    return true;
                }
                // With no child, an open pre-bill group is canceled and the method returns false.
                var group = journal.Read(id);
                if(group != null && !group.Canceled) PrebillEngine(journal).Cancel(group);
            }
        } catch(Exception ex) { SafeLog.Error(ex); if(durableWorker) throw; }
        return active;
    }
    static RecoveredSplitPayment ObserveRecoveredSplitPayment(Guid id, IOperationService operations, IReadOnlyCollection<IPaymentItem> chequePayments = null, IOrder observedOrder = null, bool nativeSettlement = false, bool afterFiscal = false, bool retainUnresolvedClose = false) {
        // Without the multimerchant setting, or without an operation service when no unresolved
        // close is being retained, nothing is observed.
        if(!Settings.Default.use_multimerchants || (operations == null && !retainUnresolvedClose)) return RecoveredSplitPayment.NotApplicable;
        // Controls the catch filter: while true, exceptions propagate instead of becoming
        // NotApplicable.
        var unresolved = retainUnresolvedClose;
        try {
            var owner = Storage;
            if(owner == null) return RecoveredSplitPayment.NotApplicable;
            var immediate = FindRecoveredIntent(owner, id, observedOrder, retainUnresolvedClose);
            // Narrowed so exceptions propagate only when a retained intent names this id as its
            // recovered cashier.
            unresolved = retainUnresolvedClose && immediate != null && immediate.RecoveredCashierId == id;
            if(immediate != null) return ObservePendingRecoveredPayment(owner, immediate, id, operations, chequePayments, observedOrder, nativeSettlement, afterFiscal, retainUnresolvedClose);
            var parts = owner?.GetRestoredSplitPair(id);
            // Every part must pass OrdinaryRestoredPart, and at least one must carry a positive
            // server discount.
            if(parts == null || !parts.All(OrdinaryRestoredPart)
                || !parts.Any(part => (part.split_server_discount ?? 0) > 0)) return RecoveredSplitPayment.NotApplicable;
            var root = parts[0].parentOrderId.Value;
            // Rejected while a rebind of this root is busy, or when the parts disagree on parent
            // id, parent order id, either parent total or the route hash of the parent pos.
            if(RebindSplitBusy(root, parts.Select(part => part.orderId).ToArray())
                || parts.Any(part => part.split_parent_snapshot.orderId != root
                    || part.split_parent_snapshot.order.Id != parts[0].split_parent_snapshot.order.Id
                    || part.split_parent_snapshot.manual_response.totalOriginal
                        != parts[0].split_parent_snapshot.manual_response.totalOriginal
                    || part.split_parent_snapshot.manual_response.total
                        != parts[0].split_parent_snapshot.manual_response.total
                    || CheckinRebindGroups.RouteHash(part.split_parent_snapshot.pos)
                        != CheckinRebindGroups.RouteHash(parts[0].split_parent_snapshot.pos)))
                return RecoveredSplitPayment.NotApplicable;
            // If this throws, the catch turns it into NotApplicable unless an unresolved close is
            // retained.
            RecoveryPaymentRules.ValidateGroupCalculation(SplitExpectedTotal(parts[0].split_parent_snapshot),
                parts.Select(part => part.manual_response.totalOriginal),
                parts.Select(part => part.manual_response.total));
            // Single throws unless exactly one part has this id and exactly one does not, so only
            // a pair of two distinct ids gets past here.
            var ownPart = parts.Single(item => item.orderId == id); var other = parts.Single(item => item.orderId != id);
            var native = operations.TryGetOrderById(id); if(native == null) return RecoveredSplitPayment.NotApplicable;
            IOrder nativeOther = null;
            // If this part's native order does not look like it lacks its discount, the sibling
            // must; its native order is kept for reuse below.
            if(!PossiblyAbsentRecoveredDiscount(ownPart, native)) {
                if((other.split_server_discount ?? 0) <= 0) return RecoveredSplitPayment.NotApplicable;
                nativeOther = operations.TryGetOrderById(other.orderId);
                if(!PossiblyAbsentRecoveredDiscount(other, nativeOther)) return RecoveredSplitPayment.NotApplicable;
            }
            if(parts.Any(item => CheckinPrepaymentDetach.IsDetached(item.orderId))) return RecoveredSplitPayment.NotApplicable;
            var configuredName = Settings.Default.discount_type;
            if(string.IsNullOrWhiteSpace(configuredName)) return RecoveredSplitPayment.NotApplicable;
            // Take(2) is enough to tell a unique match from an ambiguous one; exactly one type
            // with the configured name and a non-empty id is required.
            var discountTypes = operations.GetDiscountTypes().Where(type => type != null && type.Name == configuredName).Take(2).
                ToArray(); if(discountTypes.Length != 1 || discountTypes[0].Id == Guid.Empty) return RecoveredSplitPayment.NotApplicable;
            var discountType = discountTypes[0].Id;
            var fences = recoveredSaleFences.GetOrCreateValue(owner);
            // An entry holding Guid.Empty is the one written after a successful fence below, so
            // later observations keep treating the discount as absent.
            var prepareAbsent = fences.TryGetValue(id, out var absentOwner) && absentOwner == Guid.Empty || (afterFiscal && native.Status == OrderStatus.Closed);
            var outcome = ObserveRestoredPart(ownPart, native, discountType, prepareAbsent);
            // When retaining an unresolved close, any applicable outcome is reported as Protected
            // until the native order is closed and its payments cover its sum.
            if(retainUnresolvedClose && outcome != RecoveredSplitPayment.NotApplicable && !IsSettledRecoveredClose(native)) return RecoveredSplitPayment.Protected;
            // A verified part is accepted only if the sibling still lacks its discount natively
            // and the live point of sale matches this part's pos.
            if(outcome == RecoveredSplitPayment.VerifiedSibling) {
                nativeOther = nativeOther ?? operations.TryGetOrderById(other.orderId);
                if(nativeOther == null || ObserveRestoredPart(other, nativeOther, discountType,
                    nativeOther.Status == OrderStatus.Closed) != RecoveredSplitPayment.NativeOnly
                    || !MatchesRecoveredLiveRoute(native, operations, ownPart.pos))
                    return RecoveredSplitPayment.NotApplicable;
            }
            // Rechecked after the lookups in case Storage was swapped, the pair changed or a
            // rebind started meanwhile.
            if(!ReferenceEquals(Storage, owner) || owner.GetRestoredSplitPair(id) != parts
                || RebindSplitBusy(root, parts.Select(item => item.orderId).ToArray())) return RecoveredSplitPayment.NotApplicable;
            if(chequePayments != null && !chequePayments.All(OrdinaryRestoredTender)) return RecoveredSplitPayment.NotApplicable;
            // Before native settlement the amounts must match, then the sale is fenced; a refused
            // fence yields Protected instead of NativeOnly.
            if(outcome == RecoveredSplitPayment.NativeOnly && nativeSettlement) {
                if(!RecoveredNativeAmountMatches(native, observedOrder, chequePayments))
                    return RecoveredSplitPayment.AmountChanged;
                if(!RecoveredSplitRebind.FenceRestoredNativeSale(owner, root, id)) return RecoveredSplitPayment.Protected;
                fences[id] = Guid.Empty;
            }
            // Once the native order is closed the sale is finished and its fence entry dropped.
            if(outcome == RecoveredSplitPayment.NativeOnly && native.Status == OrderStatus.Closed) {
                RecoveredSplitRebind.FinishNativeSale(owner, root, id); fences.TryRemove(id, out _);
            }
            return outcome;
        } catch when(!unresolved) { return RecoveredSplitPayment.NotApplicable; }
    }
    /// <summary>
    /// For example, a part with totalOriginal 100, total 90 and discount 10 qualifies when its
    /// native order has ResultSum 100 and an empty applied-discount list; a null list fails.
    /// </summary>
    static bool PossiblyAbsentRecoveredDiscount(SwipData part, IOrder native) => (part.split_server_discount ?? 0) > 0
        && native != null && native.Id == part.orderId && native.ParentOrderId == part.parentOrderId
        && native.ResultSum == part.manual_response.totalOriginal
        && native.AppliedDiscounts?.Count == 0;
    /// <summary>
    /// Requires a canceled parent snapshot, no pending or unknown outcomes, no prepayment, an
    /// unpaid child with its own order id, and totals that agree with the discount, as in 100 - 90
    /// == 10.
    /// </summary>
    static bool OrdinaryRestoredPart(SwipData part) {
        var parent = part?.split_parent_snapshot;
        return OrdinarySplitChildOrigin(part)
            && OrdinarySplitOrigin(parent) && parent.status == OrderStatusEnum.CANCELED
            && parent.order != null && !string.IsNullOrWhiteSpace(parent.order.Id)
            && parent.manual_response?.id == parent.order.Id && !parent.close_outcome_unknown
            && !parent.financial_operation_pending && !parent.loyalty_outcome_unknown
            && part.parentOrderId != part.orderId && part.split_calculation_ready
            && part.split_transfer_attempted && part.manual && part.braratro_waiter
            && !part.fastfood && !part.cashier_detached && !part.loyalty_outcome_unknown
            && !part.financial_operation_pending && !part.close_outcome_unknown
            && !part.identity_binding_pending && !part.identity_binding_rejected
            && !part.single_checkin_positional && !part.single_checkin_binding_invalid
            && !part.single_checkin_discount_pending && !part.waiter_binding_invalid
            && !part.waiter_discount_pending && (part.split_expected_prepayment ?? 0) == 0
            && (parent.split_expected_prepayment ?? 0) == 0 && part.order != null
            && part.order.paid == 0 && !string.IsNullOrWhiteSpace(part.order.Id)
            && part.order.Id != parent.order.Id && part.manual_response?.id == part.order.Id
            && part.split_server_discount != null && part.split_server_discount >= 0
            && part.manual_response.total > 0 && part.manual_response.totalOriginal
                - part.manual_response.total == part.split_server_discount;
    }
    /// <summary>
    /// Fiscalized orders, either fiscalized before payment or not closed with cheque numbers, are
    /// accepted only when afterFiscal is set and payments exist.
    /// </summary>
    static RecoveredSplitPayment ObserveRestoredPart(SwipData part, IOrder native, Guid discountType, bool afterFiscal) {
        if(native.Id != part.orderId || native.ParentOrderId != part.parentOrderId || !(native.Status == OrderStatus.New
                || native.Status == OrderStatus.Bill || native.Status == OrderStatus.Closed)
            || native.WasPrepaid || native.PaymentDiscounts.Count != 0
            || !native.Payments.All(OrdinaryRestoredTender)
            || (native.Status == OrderStatus.Closed && native.Payments.Count == 0)
            || ((native.IsFiscalizedBeforePayment || native.Status != OrderStatus.Closed
                && native.FiscalChequeNumbers.Any()) && (!afterFiscal || native.Payments.Count == 0))) return RecoveredSplitPayment.NotApplicable;
        // The discounted total is what a confirmed close must report.
        var amount = part.manual_response.total;
        // NativeOnly means the native order still lacks the discount while the part is new with no
        // close acknowledged or requested.
        if(MatchesRecoveredSplitDiscount(part, native, discountType, true) && part.status == OrderStatusEnum.NEW
            && part.close_ack_utc == null && string.IsNullOrEmpty(part.close_request_id)) return RecoveredSplitPayment.NativeOnly;
        // Otherwise the discount must be present, and the part either still unrequested or PAID
        // with an acknowledged close of exactly the discounted total on a closed native order.
        return MatchesRecoveredSplitDiscount(part, native, discountType, false)
            && (part.status == OrderStatusEnum.NEW && part.close_ack_utc == null
                    && string.IsNullOrEmpty(part.close_request_id)
                || part.status == OrderStatusEnum.PAID && native.Status == OrderStatus.Closed
                    && part.close_ack_utc != null && part.close_confirmed_amount == amount)
            ? RecoveredSplitPayment.VerifiedSibling : RecoveredSplitPayment.NotApplicable;
    }
    internal static bool MatchesRecoveredSplitDiscount(SwipData part, IOrder native, Guid discountType, bool absent) {
        var response = part?.manual_response;
        if(native == null || response == null || response.id != part.order?.Id) return false;
        var discounts = native.AppliedDiscounts;
        var extra = response.totalOriginal - response.total;
        // At most one applied discount is allowed, of the given type and manually applicable; a
        // nonzero Sum and Percent must be equal, and a negative Percent needs a positive Sum.
        if(discounts == null || discounts.Count > 1 || discounts.Any(item => item == null
            || item.DiscountTypeId != discountType || !item.CanBeAppliedManually()
            || item.Sum != 0 && item.Percent != 0 && item.Sum != item.Percent
            || item.Percent < 0 && item.Sum <= 0)) return false;
        // Absent mode: with totalOriginal 100 and total 90, the native order must show 100 and no
        // discounts.
        if(absent) return extra > 0 && discounts.Count == 0 && native.ResultSum == response.totalOriginal;
        // Present mode: the native order must show 90 with discounts summing to 10, plus the
        // multi-check checks when the part has a multi-check calculation.
        return native.ResultSum == response.total && discounts.Sum(item => item.Sum) == extra
            && (!HasMultiCheckCalculation(part) || UsesCheckinMultiCheckDiscount(native, part)
                && MultiCheckDiscountMatches(native, MultiCheckDiscountVector(native, part)));
    }
    static CheckinRebindIntent FindRecoveredIntent(ListStorage<SwipData> owner, Guid id, IOrder native, bool retainUnresolvedClose = false) {
        // The stored mapping is consulted only when no native order was passed in.
        var mapping = native == null ? owner.GetRecoveryMapping(id) : null;
        var parent = native?.ParentOrderId ?? mapping?.parentOrderId;
        // A known order or mapping without a parent id gives no intent unless an unresolved close
        // is retained.
        if(!retainUnresolvedClose && (native != null || mapping != null) && !parent.HasValue) return null;
        return new CheckinRebindJournal(Path.Combine(owner.DataDirectory, "checkin-rebind-v1"))
            .FindRecovered(id, parent, retainUnresolvedClose);
    }
    static RecoveredMappingState CurrentRecoveryMapping(ListStorage<SwipData> owner, CheckinRebindIntent intent) {
        // Conflicting wins over Unavailable; Unavailable is reported only when some current
        // mapping could not be read but all fallback mappings fit.
        if(!ReferenceEquals(Storage, owner)) return RecoveredMappingState.Conflicting;
        var state = RecoveredMappingState.Current;
        foreach(var part in intent.Parts) {
            var current = owner.TryGetCurrentRecoveryMapping(part.NativeId, out var found);
            if(!current) { state = RecoveredMappingState.Unavailable; found = owner.GetRecoveryMapping(part.NativeId); }
            // A missing mapping is accepted when the current read failed, or when the part was
            // created and has a next order; a present one must match the root, the old pos and the
            // old or next order id, with no replica, pre-bill or check-in fields set.
            var ok = found == null ? !current || part.Created && part.Next?.order != null : found.parentOrderId == intent.RootId
                && found.pos == part.Old.pos && !found.remote_replica && found.prebill_root == null
                && found.checkin_external_net == null && found.checkin_prepayment_attempt_id == null
                && found.order?.Id != null && (found.order.Id == part.Old.order.Id
                    || found.order.Id == part.Next?.order?.Id);
            if(!ok) return RecoveredMappingState.Conflicting;
        }
        return state;
    }
    static bool MatchesRecoveredLiveRoute(IOrder native, IOperationService operations, string pos, Guid? expected = null) {
        // The point of sale comes from the split check before payment; it needs a non-empty id,
        // the expected id if one is given, and an ordinal name match with pos.
        var point = operations.NeedToSplitOrderBeforePayment(native)?.PointOfSale;
        return point != null && point.Id != Guid.Empty && (expected == null || point.Id == expected.Value)
            && string.Equals(point.Name, pos, StringComparison.Ordinal);
    }
    /// <summary>
    /// Each side is skipped when null; for example payments of 50 and 40 cover a ResultSum of 90.
    /// </summary>
    static bool RecoveredNativeAmountMatches(IOrder current, IOrder observed, IReadOnlyCollection<IPaymentItem> payments) =>
        (observed == null || observed.Id == current.Id && observed.ResultSum == current.ResultSum)
            && (payments == null || payments.Sum(payment => payment.Sum) >= current.ResultSum);
    /// <summary>
    /// Uses the order's own payments as the tender collection.
    /// </summary>
    static bool IsSettledRecoveredClose(IOrder native) => native.Status == OrderStatus.Closed
        && RecoveredNativeAmountMatches(native, null, native.Payments);
}
}
