/*
 * Keeps a customer rebind on a restored two-order split admissible only while the captured split
 * still holds. Capture checks the order, settings and loyalty discount, and Require re-validates
 * both stored children, their cancelled parent snapshot and the live orders on each call. Per
 * storage object, a concurrent map keyed by root order holds one active Flight or one NativeSale
 * tombstone, and the flight running on a thread sits in a thread-static field. A flight's State is
 * 0 open, 1 native edit, 2 native sale fenced, 3 disposed; disposing a fenced flight leaves the
 * tombstone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;

namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class RecoveredSplitRebind
    {
        /// <summary>
        /// Lets RequireCurrent, RequireStore and EnterNativeEdit find the thread's flight without
        /// passing it; OpenFlight refuses a thread that already has one.
        /// </summary>
        [ThreadStatic] private static Flight Executing;
        /// <summary>
        /// Each map lives with its ListStorage instance, so a new storage object starts with no
        /// flights or tombstones.
        /// </summary>
        private static readonly ConditionalWeakTable<ListStorage<SwipData>, ConcurrentDictionary<Guid, object>>
            Admission = new ConditionalWeakTable<ListStorage<SwipData>, ConcurrentDictionary<Guid, object>>();
        private readonly ListStorage<SwipData> owner;
        /// <summary>
        /// Maps each child order id to its server order id, fixed at Capture and used by
        /// AllowsPending.
        /// </summary>
        private readonly Dictionary<Guid, string> servers;
        private readonly IOperationService operations;
        private readonly Guid discountType;
        private readonly string discountName;

        internal Guid Selected { get; private set; }
        internal Guid Root { get; private set; }
        internal Guid DiscountType { get { return discountType; } }

        private sealed class Flight : IDisposable
        {
            internal readonly ListStorage<SwipData> Owner;
            internal readonly CheckinRebindIntent Intent;
            internal readonly OrdinaryCheckinReentry.CapturedEpoch SelectedEpoch;
            /// <summary>
            /// Moved only with Interlocked calls, so concurrent transitions are decided by
            /// compare-exchange.
            /// </summary>
            internal int State;

            internal Flight(ListStorage<SwipData> owner, CheckinRebindIntent intent, OrdinaryCheckinReentry.CapturedEpoch epoch)
            {
                Owner = owner;
                Intent = intent;
                SelectedEpoch = epoch;
            }

            /// <summary>
            /// A fenced flight (previous state 2) swaps its own entry for a NativeSale of the
            /// selected epoch, so later flights on that root are refused. Otherwise the entry is
            /// removed only if it still holds this flight, which leaves another caller's entry in
            /// place.
            /// </summary>
            public void Dispose()
            {
                var admission = Admission.GetOrCreateValue(Owner);
                var result = Interlocked.Exchange(ref State, 3);
                if (result == 2) admission.TryUpdate(Intent.RootId, new NativeSale(SelectedEpoch.Id), this);
                else ((ICollection<KeyValuePair<Guid, object>>)admission).Remove(new KeyValuePair<Guid, object>(Intent.RootId, this));
                Executing = null;
            }
        }


        /// <summary>
        /// The selected epoch must be captured and current, and the thread must have no flight.
        /// TryAdd then fails if a flight or tombstone already holds Root, and each case cancels.
        /// Disposing the result releases or tombstones the entry.
        /// </summary>
        internal IDisposable OpenFlight(CheckinRebindIntent intent)
        {
            var epoch = OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, Selected, true);
            if (epoch == null || !epoch.Current || Executing != null)
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            var flight = new Flight(owner, intent, epoch);
            if (!Admission.GetOrCreateValue(owner).TryAdd(Root, flight))
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            Executing = flight;
            return flight;
        }

        // A successful authoritative sale is terminal for this intent. Install
        // the exact winner-bound tombstone before unwinding.
        internal static bool FenceNativeSale(ListStorage<SwipData> owner, CheckinRebindIntent intent, bool nativeExitConfirmed)
        {
            // Needs a recovered cashier id on the intent, and also matches the intent's generation
            // against the flight's.
            return FenceNativeSale(owner, intent.RootId, intent.RecoveredCashierId.Value, intent.Generation, nativeExitConfirmed);
        }

        // A restored recovered marker recorded a successful authoritative URL
        // completion by id without retaining an intent. A later flight for the
        // same root/id therefore receives the identical native-sale tombstone.
        internal static bool FenceRestoredNativeSale(ListStorage<SwipData> owner, Guid root, Guid selected)
        {
            // With no generation and no confirmed exit, this succeeds only on an absent entry, a
            // matching tombstone, or a matching flight in state 0 or 2.
            return FenceNativeSale(owner, root, selected, null, false);
        }

        /// <summary>
        /// Returns true when root ends up fenced for selected. An absent root gets a tombstone at
        /// once, and an existing tombstone passes only for the same id. A flight must match
        /// selected and any given generation.
        /// </summary>
        private static bool FenceNativeSale(ListStorage<SwipData> owner, Guid root, Guid selected, Guid? generation, bool nativeExitConfirmed)
        {
            var admission = Admission.GetOrCreateValue(owner);
            var observed = admission.GetOrAdd(root, _ => new NativeSale(selected));
            var terminal = observed as NativeSale;
            if (terminal != null) return terminal.Selected == selected;
            var flight = observed as Flight;
            if (flight == null || flight.SelectedEpoch.Id != selected || (generation.HasValue && flight.Intent.Generation != generation.Value)) return false;
            var fenceState = Interlocked.CompareExchange(ref flight.State, 2, 0);
            // State 0 moves to 2, and an earlier fence also counts, so repeat calls stay true.
            if (fenceState == 0 || fenceState == 2) return true;
            // State 1 means a native edit is open, so the fence waits for a confirmed native exit
            // and an epoch that is no longer current before moving 1 to 2; a disposed flight (3)
            // fails.
            if (fenceState != 1 || !nativeExitConfirmed || flight.SelectedEpoch.Current) return false;
            return Interlocked.CompareExchange(ref flight.State, 2, 1) == 1;
        }

        /// <summary>
        /// Drops the tombstone once the sale is done, but only if it names the same selected id;
        /// flights, other ids and missing entries are left alone.
        /// </summary>
        internal static void FinishNativeSale(ListStorage<SwipData> owner, Guid root, Guid selected)
        {
            ConcurrentDictionary<Guid, object> admission;
            object observed;
            if (!Admission.TryGetValue(owner, out admission) || !admission.TryGetValue(root, out observed)) return;
            var terminal = observed as NativeSale;
            if (terminal != null && terminal.Selected == selected)
                ((ICollection<KeyValuePair<Guid, object>>)admission).Remove(new KeyValuePair<Guid, object>(root, terminal));
        }

        /// <summary>
        /// A flight, another id or no entry all give false.
        /// </summary>
        internal static bool HasNativeSale(ListStorage<SwipData> owner, Guid root, Guid selected)
        {
            ConcurrentDictionary<Guid, object> admission;
            object observed;
            return Admission.TryGetValue(owner, out admission) && admission.TryGetValue(root, out observed)
                && (observed as NativeSale) != null && ((NativeSale)observed).Selected == selected;
        }

        /// <summary>
        /// An intent without a recovered cashier needs no flight, while one with a recovered
        /// cashier must have a flight on this thread. That flight must hold this very intent, still
        /// own the global storage, have a current epoch and a state below 2. Open and editing
        /// flights pass, while fenced or disposed ones cancel.
        /// </summary>
        internal static void RequireCurrent(CheckinRebindIntent intent = null)
        {
            if (intent != null && !intent.RecoveredCashierId.HasValue) return;
            var flight = Executing;
            if (flight == null)
            {
                if (intent != null && intent.RecoveredCashierId.HasValue)
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
                return;
            }
            if ((intent != null && !ReferenceEquals(flight.Intent, intent)) || !ReferenceEquals(SyleLor.Storage, flight.Owner) || !flight.SelectedEpoch.Current || Thread.VolatileRead(ref flight.State) >= 2)
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
        }

        /// <summary>
        /// Only an id among the parts of the thread's flight triggers the re-check; other ids, or
        /// no flight, pass.
        /// </summary>
        internal static void RequireStore(Guid id)
        {
            var flight = Executing;
            if (flight != null && flight.Intent.Parts.Any(part => part.NativeId == id)) RequireCurrent(flight.Intent);
        }

        /// <summary>
        /// Returns null without a recovered cashier, which using accepts. The 0 to 1 exchange
        /// refuses a second edit or an edit after a fence, and disposing the result ends the edit.
        /// </summary>
        internal static IDisposable EnterNativeEdit(CheckinRebindIntent intent)
        {
            if (!intent.RecoveredCashierId.HasValue) return null;
            RequireCurrent(intent);
            var flight = Executing;
            if (Interlocked.CompareExchange(ref flight.State, 1, 0) != 0)
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            return new NativeEdit(flight);
        }

        private sealed class NativeSale
        {
            internal readonly Guid Selected;
            internal NativeSale(Guid selected) { Selected = selected; }
        }

        private sealed class NativeEdit : IDisposable
        {
            private readonly Flight flight;
            internal NativeEdit(Flight flight) { this.flight = flight; }
            /// <summary>
            /// Reverts to 0 only from 1, so a fence taken during the edit survives.
            /// </summary>
            public void Dispose() { Interlocked.CompareExchange(ref flight.State, 0, 1); }
        }

        private RecoveredSplitRebind(
            ListStorage<SwipData> owner,
            Guid selected,
            Guid root,
            Dictionary<Guid, string> servers,
            IOperationService operations,
            Guid discountType,
            string discountName)
        {
            this.owner = owner; this.servers = servers; this.operations = operations;
            this.discountType = discountType; this.discountName = discountName;
            Selected = selected; Root = root;
        }

        /// <summary>
        /// Throws unless the order is a child of a distinct parent, the restored pair for it has
        /// two distinct ids that exclude the root and include this order, each child has its own
        /// non-blank server id, and the configured discount name matches one discount type. Require
        /// runs once before return, so a fresh instance has already passed the full check.
        /// </summary>
        internal static RecoveredSplitRebind Capture(IOrder order, IOperationService operations)
        {
            var loaded = SyleLor.Storage;
            if (loaded == null || order == null || !Settings.Default.use_multimerchants || !order.ParentOrderId.HasValue || order.ParentOrderId.Value == Guid.Empty || order.ParentOrderId.Value == order.Id)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var root = order.ParentOrderId.Value;
            var group = loaded.GetRestoredSplitPair(order.Id);
            if (group == null || group.Length != 2 || group.Any(x => x.orderId == Guid.Empty || x.orderId == root)
                || group.Select(x => x.orderId).Distinct().Count() != 2
                || !group.Any(x => x.orderId == order.Id))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            // The distinct-id check above keeps ToDictionary from meeting a duplicate key.
            var servers = group.ToDictionary(x => x.orderId, x => x.order?.Id);
            if (servers.Values.Any(string.IsNullOrWhiteSpace) || servers.Values.Distinct(StringComparer.Ordinal).Count() != 2)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var discountName = Settings.Default.discount_type;
            if (string.IsNullOrWhiteSpace(discountName)) throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            // Take(2) is enough to tell a single match from several.
            var loyaltyDiscounts = operations.GetDiscountTypes().Where(x => x != null && string.Equals(x.Name, discountName, StringComparison.Ordinal)).Take(2).ToArray();
            if (loyaltyDiscounts.Length != 1 || loyaltyDiscounts[0].Id == Guid.Empty)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var capturedShape = new RecoveredSplitRebind(loaded, order.Id, root, servers, operations, loyaltyDiscounts[0].Id, discountName);
            capturedShape.Require();
            return capturedShape;
        }

        /// <summary>
        /// Null data fails at the parent comparison before orderId is read.
        /// </summary>
        internal bool AllowsPending(SwipData data)
        {
            string expect;
            return ReferenceEquals(SyleLor.Storage, owner) && data?.parentOrderId == Root && servers.TryGetValue(data.orderId, out expect) && data.order?.Id == expect;
        }

        /// <summary>
        /// Re-checks the capture on each call and returns the two entries, throwing on any drift.
        /// Each entry must belong to this split, be ordinary, calculated and transferred, have no
        /// expected prepayment (null counts as zero), and carry a consistent server response:
        /// totalOriginal 1000 with total 850 requires split_server_discount 150. Its parent
        /// snapshot must be an ordinary cancelled root with no unknown or pending outcome.
        /// </summary>
        internal SwipData[] Require()
        {
            if (!ReferenceEquals(SyleLor.Storage, owner) || !Settings.Default.use_multimerchants || Settings.Default.discount_type != discountName)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            if (SyleLor.RebindSplitBusy(Root, servers.Keys.ToArray()))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            var group = owner.GetRestoredSplitPair(Selected);
            if (group == null || group.Length != 2 || group.Select(x => x.orderId).Distinct().Count() != 2 || group.Any(x =>
                    !(AllowsPending(x) && Ordinary(x) && x.split_calculation_ready && x.split_transfer_attempted
                        && x.split_expected_prepayment.GetValueOrDefault() == 0M
                        && x.manual_response?.id == x.order.Id && x.manual_response.total >= 0M && x.manual_response.total <= x.manual_response.totalOriginal && x.split_server_discount == x.manual_response.totalOriginal - x.manual_response.total
                        && Ordinary(x.split_parent_snapshot) && x.split_parent_snapshot.orderId == Root && x.split_parent_snapshot.status == OrderStatusEnum.CANCELED
                        && !x.split_parent_snapshot.close_outcome_unknown && !x.split_parent_snapshot.financial_operation_pending && !x.split_parent_snapshot.loyalty_outcome_unknown && !x.split_parent_snapshot.identity_binding_pending
                        && x.split_parent_snapshot.split_expected_prepayment.GetValueOrDefault() == 0M && x.split_parent_snapshot.order?.Id != null
                        && x.split_parent_snapshot.manual_response?.id == x.split_parent_snapshot.order.Id)))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            // The first entry's parent snapshot is the reference, and the second must agree with
            // it on server id, both totals and route hash.
            var parent = group[0].split_parent_snapshot;
            if (group[1].split_parent_snapshot.order.Id != parent.order.Id || group[1].split_parent_snapshot.manual_response.totalOriginal != parent.manual_response.totalOriginal || group[1].split_parent_snapshot.manual_response.total != parent.manual_response.total || CheckinRebindGroups.RouteHash(group[1].split_parent_snapshot.pos) != CheckinRebindGroups.RouteHash(parent.pos))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            // Children's originals must sum to the parent's: 600 and 400 pass for 1000, while 600
            // and 450 do not.
            RecoveryPaymentRules.ValidateGroupCalculation(parent.manual_response.totalOriginal, group.Select(x => x.manual_response.totalOriginal), group.Select(x => x.manual_response.total));
            // Each child is then read back from the operation service. It must not be detached,
            // must keep its id and root, must not be fast food, and must pass the native and
            // discount checks; the discount check is told whether this is the selected child.
            foreach (var data in group)
            {
                if (CheckinPrepaymentDetach.IsDetached(data.orderId))
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                var child = operations.GetOrderById(data.orderId);
                if (child == null || child.Id != data.orderId || child.ParentOrderId != Root || child.IsFastFoodOrder)
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                CheckinRebindGroups.ValidateNative(child);
                if (!SyleLor.MatchesRecoveredSplitDiscount(data, child, discountType, data.orderId == Selected))
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            return group;
        }

        /// <summary>
        /// The entry must pass Origin and carry no fast-food, replica, detached-cashier, prebill,
        /// external-net, prepayment-attempt or split-basket marker.
        /// </summary>
        private static bool Ordinary(SwipData data)
        {
            return CheckinRebindGroups.Origin(data) && !data.fastfood && !data.remote_replica && !data.cashier_detached
                && !data.prebill_root.HasValue && data.checkin_external_net == null && !data.checkin_prepayment_attempt_id.HasValue
                && data.checkin_split_basket?.Parts == null;
        }
    }
}
