/*
 * Verifies and applies the waiter positional loyalty calculation on an order, and re-checks it
 * before payment, storno and late payment. PrepareWaiterPositionalPayment works under a per-order
 * lock. It reconciles any calculation-only bonus payment with the stored SwipData, then calls
 * ApplyWaiterPositionalDiscount. That method writes a selective flexible-sum discount through an
 * edit session and proves the result by re-reading the order from the backend.
 * ValidateWaiterPositionalDiscount and ValidateWaiterPositionalStorno later check the same
 * per-position vector, realized total and bonus state, and stop the operation on a mismatch.
 * WaitForWaiterRead retries a check while discount reconciliation is still in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// SyleLor
    /// </summary>
    public partial class SyleLor : IFrontPlugin
    {
        private static readonly object PrebillLock = new object();
        private static readonly object prebillReservationGate = new object();
        private static readonly Dictionary<Guid, PrebillAdmission> prebillChildReservations = new Dictionary<Guid, PrebillAdmission>();
        private static readonly Dictionary<Guid, int> prebillLegacyRoots = new Dictionary<Guid, int>();
        private static readonly ConditionalWeakTable<ListStorage<SwipData>, ConcurrentDictionary<Guid, Guid>> recoveredSaleFences = new ConditionalWeakTable<ListStorage<SwipData>, ConcurrentDictionary<Guid, Guid>>();
        private static readonly ConcurrentDictionary<Guid, byte> SplitCheckinOwners = new ConcurrentDictionary<Guid, byte>();
        private static readonly ConcurrentDictionary<Guid, byte> SplitWorkers = new ConcurrentDictionary<Guid, byte>();
        private static readonly ConcurrentDictionary<Guid, byte> PendingSplitOrders = new ConcurrentDictionary<Guid, byte>();
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("SyleLor");

        public static readonly OrderMap<bool> autoPayOrders = new OrderMap<bool>(null);
        public static readonly OrderMap<bool> autoFiscalOrders = new OrderMap<bool>(null);
        public static readonly ConcurrentDictionary<Guid, (DateTime phoneEnteredDateTime, SmartWallet.OrderStatus status, bool fromPlugin)> _orders =
            new ConcurrentDictionary<Guid, (DateTime phoneEnteredDateTime, SmartWallet.OrderStatus status, bool fromPlugin)>();

        /// <summary>
        /// The delegate builds a new HashSet from a given set and passes null through unchanged.
        /// </summary>
        public static readonly OrderMap<HashSet<Guid>> SplittedOrders = new OrderMap<HashSet<Guid>>(x => x != null ? new HashSet<Guid>(x) : null);
        public static readonly OrderIdSet MultiBindedOrders = new OrderIdSet();
        public static readonly OrderIdSet SplitHandledOrders = new OrderIdSet();
        public static readonly OrderMap<Guid> SplittedChildOrders = new OrderMap<Guid>(null);

        private static readonly List<Guid> _swipTypeGuids = new List<Guid>
        {
            Bonus?.Id ?? Guid.Empty,
            SBP?.Id ?? Guid.Empty,
            Discount?.Id ?? Guid.Empty
        };
        public static object lockobj = new object();

        /// <summary>
        /// True only for a waiter-positional order that carries no loyalty side effect. That means
        /// no manual entry, no split, prebill or replica markers, no pending or unknown close or
        /// loyalty outcome, nothing written off, not paid or canceled, and no discount of
        /// DiscountType or Bonus payment on the order. Callers treat it as a verified empty
        /// calculation and skip all further checks.
        /// </summary>
        private static bool WaiterWithoutLoyaltyEffect(IOrder order, SwipData data) =>
            UsesWaiterPositional(data) && !data.manual && data.manual_response == null &&
            !data.parentOrderId.HasValue && data.split_parent_snapshot == null &&
            !data.multi_merchant_pre_created && !data.split_preparation_pending &&
            !data.waiter_binding_invalid && !data.waiter_discount_pending &&
            !data.waiter_points_prepared && !data.remote_replica && !data.prebill_root.HasValue &&
            !data.anonimous && !data.financial_operation_pending &&
            !data.close_outcome_unknown && !data.close_ack_utc.HasValue &&
            !data.loyalty_outcome_unknown && !data.loyalty_requested_points.HasValue &&
            data.write == 0m && data.status != OrderStatusEnum.PAID &&
            data.status != OrderStatusEnum.CANCELED &&
            !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == DiscountType.Id) &&
            !order.PaymentDiscounts.Any(x => x.Discount.DiscountType.Id == DiscountType.Id) &&
            !order.Payments.Any(x => Bonus != null && x.Type.Id == Bonus.Id);

        /// <summary>
        /// A bonus counts as present if there is a processed, positive, whole-number bonus payment,
        /// or a discount of DiscountType with a non-negative whole sum. A processed payment of
        /// 150.50 is not counted. A discount with sum 0 is counted (0 &gt;= 0 and whole), so it
        /// makes this false.
        /// </summary>
        private static bool WaiterBonusEffectAbsent(IOrder order) =>
            !WaiterBonusPayments(order).Any(x => x.Status == PaymentStatus.Processed && x.Sum > 0 && x.Sum == Math.Truncate(x.Sum)) &&
            !order.PaymentDiscounts.Any(x =>
                x.Discount.DiscountType.Id == DiscountType.Id && x.DiscountSum >= 0 && x.DiscountSum == Math.Truncate(x.DiscountSum));

        /// <summary>
        /// The plugin payment and the native waiter SWiP payment use the same braratro type on different orders.
        /// Match the complete native bonus-payment invariant, not just a small payment amount.
        /// </summary>
        internal static bool IsRemovableWaiterCalculationPayment(IPaymentItem item)
        {
            // Cheap type checks run first. The detailed rule lives only in
            // ValidateRemovableWaiterBonus, and here its exception is mapped to false.
            if (item?.Type == null || Discount == null || item.Type.Id != Discount.Id || item.Type.PrintCheque) return false;
            try
            {
                ValidateRemovableWaiterBonus(item);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        private static void ValidateRemovableWaiterBonus(IPaymentItem item)
        {
            // Accepts only a New payment that is not prepaid, not preliminary and not processed or
            // fiscalized anywhere, whose type is processed as a discount and whose sum is a
            // non-negative whole number. For example, 120 passes, while 120.5 or -1 throws.
            if (item.Status != PaymentStatus.New || item.IsPrepay || item.IsPreliminary ||
                item.IsProcessedExternally || item.IsFiscalizedLocally || item.IsFiscalizedExternally ||
                !item.Type.ProcessAsDiscount || item.Sum < 0 || item.Sum != Math.Truncate(item.Sum))
                throw new OperationCanceledException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
        }

        /// <summary>
        /// Makes the native order carry exactly the discount vector computed from data, optionally
        /// removing calculation-only bonus payments. Returns true only after a backend read-back
        /// matches; every failure throws.
        /// </summary>
        private static bool ApplyWaiterPositionalDiscount(IOrder order, IOperationService operations, SwipData data,
            bool removeBonus = false)
        {
            // Records the step reached, so the catch block traces reject-validate-vector,
            // reject-native-write or reject-native-readback.
            string stage = "validate-vector";
            try
            {
                var vector = WaiterPositionalVector(order, data);
                // ALL calculation-only payments are validated before any of them is removed.
                var bonuses = removeBonus ? WaiterBonusPayments(order) : Array.Empty<IPaymentItem>();
                // Every payment is validated before the edit session exists, so one bad payment
                // aborts the call before anything is deleted.
                foreach (var payment in bonuses) ValidateRemovableWaiterBonus(payment);
                bool vectorMatched = MultiCheckDiscountMatches(order, vector);
                // A mismatched vector may be rewritten only on a New order not fiscalized before
                // payment. Any other order with a mismatch is rejected outright.
                if (!vectorMatched && (order.Status != OrderStatus.New || order.IsFiscalizedBeforePayment))
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");

                decimal pluginTotal = vector.Sum(x => x.discount);
                // A positive total needs DiscountType to allow selective and flexible-sum
                // application. A zero total needs neither, because nothing is added.
                if (pluginTotal > 0m && (DiscountType?.CanApplySelectively != true || !DiscountType.DiscountByFlexibleSum))
                    throw new InvalidOperationException("SWiP: для общего пречека разрешите применение скидки SWiP к отдельным позициям в настройках braratro.");
                // Pending is saved before any native write, so a failure between submit and
                // read-back leaves the order marked unverified. Only the success path further down
                // clears it.
                data.waiter_discount_pending = true; Storage.SaveAndSync(data.orderId);
                // When the vector already matches and there is no bonus to remove, no session is
                // created and control goes straight to read-back.
                if (!vectorMatched || bonuses.Length > 0)
                {
                    stage = "native-write";
                    var session = operations.CreateEditSession();
                    foreach (var payment in bonuses)
                        if (payment.IsExternal) session.DeleteExternalPaymentItem(payment, order);
                        else session.DeletePaymentItem(payment, order);
                    if (!vectorMatched)
                    {
                        // Old discounts of the type are removed, then one flexible-sum discount
                        // for the total is spread over the positive entries. For example, a vector
                        // of 30, 0, 20 gives a total of 50 applied to the two non-zero positions.
                        foreach (var discount in order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == DiscountType.Id))
                            session.DeleteDiscount(discount.Discount, order);
                        if (pluginTotal > 0m)
                        {
                            session.AddFlexibleSumDiscount(pluginTotal, DiscountType, order);
                            session.ChangeSelectiveDiscount(vector.Where(x => x.discount > 0m).ToArray(), order, DiscountType);
                        }
                    }
                    // Called immediately before submitting, and again before the calculation is
                    // committed after read-back.
                    Host.CheckinPrepaymentDetach.EnsureActive(data);
                    operations.SubmitChanges(session, operations.GetDefaultCredentials());
                }
                stage = "native-readback";
                // Read directly from backend: FullSum and the applied discount set are not a proof.
                IOrder native = operations.GetOrderById(order.Id);
                var actual = WaiterPositionalVector(native, data);
                // The read-back must match the vector and equal the loyalty response total. When
                // bonuses were removed, no bonus effect may remain.
                if (!MultiCheckDiscountMatches(native, actual) || RealizedTotal(native) != data.manual_response.total ||
                    (removeBonus && !WaiterBonusEffectAbsent(native)))
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                Host.CheckinPrepaymentDetach.EnsureActive(data);
                // Pending is cleared only here, together with storing the backend FullSum, and is
                // persisted before the calculation is committed.
                data.full_sum = native.FullSum; data.braratro_waiter = true; data.waiter_discount_pending = false;
                Storage.SaveAndSync(data.orderId); Host.UnifiedPrepaymentReset.CommitCalculation(data);
                WaiterPositionalCalculationClient.Trace(order.Id, "discount", "verified-vector", "false");
                return true;
            }
            catch
            {
                // Any failure re-marks the order pending. If Reset returns true, the original
                // error is replaced by a retry message; otherwise it is rethrown unchanged.
                data.waiter_discount_pending = true;
                WaiterPositionalCalculationClient.Trace(order.Id, "discount", "reject-" + stage, "false");
                if (Host.UnifiedPrepaymentReset.Reset(order.Id, operations, "waiter-discount", data, true))
                    throw new InvalidOperationException("Не удалось рассчитать SWiP. Нажмите Check-in ещё раз или продолжите без SWiP");
                throw;
            }
        }

        /// <summary>
        /// Entry point before payment. It turns an existing bonus payment or prepared points into a
        /// recalculation, then applies and verifies the discount.
        /// </summary>
        private static void PrepareWaiterPositionalPayment(IOrder order, IOperationService operations)
        {
            SwipData data = Storage.GetData(order.Id);
            if (!UsesWaiterPositional(data)) return;
            // Everything after the initial data read runs under the per-order lock, so recovery,
            // recalculation and the native write are not interleaved for the same order.
            using (OrderLocks.Enter(order.Id))
            {
                if (data.loyalty_outcome_unknown) WaiterPositionalCalculationClient.RecoverConfirmed(data);
                EnsureWaiterSnapshotReady(order.Id, false, false);
                // A store may legitimately have no SWiP promotion. That is still a verified empty calculation.
                if (WaiterWithoutLoyaltyEffect(order, data)) return;
                // Requested points that were never marked prepared must be confirmed by recovery;
                // otherwise the payment stops rather than repeating the write-off.
                if (!data.waiter_points_prepared && data.loyalty_requested_points.HasValue && !WaiterPositionalCalculationClient.RecoverConfirmed(data))
                    throw new OperationCanceledException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                var bonuses = WaiterBonusPayments(order);
                foreach (var payment in bonuses) ValidateRemovableWaiterBonus(payment);
                // At most one bonus payment is accepted. Because each sum was checked to be whole,
                // the int cast does not drop a fraction.
                if (bonuses.Length > 1) throw new OperationCanceledException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                int existing = (int)bonuses.Sum(x => x.Sum);
                // If points are prepared, the amount must be positive and, if a bonus payment
                // exists, equal to it. For example, prepared 200 with a bonus of 150 aborts, while
                // prepared 200 with no bonus recalculates with 200.
                if (data.waiter_points_prepared &&
                    (!data.waiter_points_prepared_amount.HasValue || data.waiter_points_prepared_amount.Value <= 0 ||
                     (bonuses.Length > 0 && existing != data.waiter_points_prepared_amount.Value)))
                    throw new OperationCanceledException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                else if (data.waiter_points_prepared)
                    WaiterPositionalCalculationClient.RecalculatePoints(data, data.waiter_points_prepared_amount.Value, false, null);
                else if (existing > 0)
                {
                    // Converting an existing bonus is allowed only on a New order not fiscalized
                    // before payment.
                    if (order.Status != OrderStatus.New || order.IsFiscalizedBeforePayment)
                        throw new OperationCanceledException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                    // The vector result is discarded here; an exception from it stops the
                    // conversion before recalculation.
                    WaiterPositionalVector(order, data);
                    WaiterPositionalCalculationClient.RecalculatePoints(data, existing, true, null);
                    // The prepared amount and pending flag are persisted before the discount is
                    // applied, so a retry takes the prepared branch instead of converting again.
                    data.waiter_points_prepared_amount = existing; data.waiter_points_prepared = true;
                    data.waiter_discount_pending = true;
                    Storage.SaveAndSync(data.orderId);
                }
                // The order is re-read after recalculation, and bonus removal is requested.
                ApplyWaiterPositionalDiscount(operations.GetOrderById(order.Id), operations, data, true);
            }
        }

        /// <summary>
        /// Read-only check used at later stages. It traces either verified-vector or reject-vector
        /// and reports failure as OperationCanceledException with the original error as inner
        /// exception.
        /// </summary>
        internal static void ValidateWaiterPositionalDiscount(IOrder order, string stage, bool allowNativePending = false)
        {
            SwipData data = Storage.GetData(order.Id);
            if (!UsesWaiterPositional(data)) return;
            if (WaiterWithoutLoyaltyEffect(order, data)) return;
            try
            {
                var vector = WaiterPositionalVector(order, data);
                // A pending native write makes the order fail unless the caller explicitly allows
                // it.
                bool pendingAllowed = allowNativePending || !data.waiter_discount_pending;
                // Requested points must be non-negative. Prepared points must be positive and
                // equal the requested points.
                if (pendingAllowed && MultiCheckDiscountMatches(order, vector) &&
                    RealizedTotal(order) == data.manual_response.total && WaiterBonusEffectAbsent(order) &&
                    (!data.loyalty_requested_points.HasValue || data.loyalty_requested_points.Value >= 0) &&
                    !(data.waiter_points_prepared && (data.waiter_points_prepared_amount != data.loyalty_requested_points ||
                        data.waiter_points_prepared_amount <= 0)))
                    WaiterPositionalCalculationClient.Trace(order.Id, stage, "verified-vector", "false");
                else throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            catch (InvalidOperationException ex)
            {
                WaiterPositionalCalculationClient.Trace(order.Id, stage, "reject-vector", "false");
                throw new OperationCanceledException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.", ex);
            }
        }

        /// <summary>
        /// Decides whether removing or storning payments on a waiter-positional order matches its
        /// verified state. Throws OperationCanceledException otherwise.
        /// </summary>
        private static void ValidateWaiterPositionalStorno(IOrder order, IReadOnlyCollection<IPaymentItem> operationPayments)
        {
            SwipData data = Storage.GetData(order.Id);
            EnsureWaiterSnapshotReady(order.Id, false, false);
            if (WaiterWithoutLoyaltyEffect(order, data))
            {
                WaiterPositionalCalculationClient.Trace(order.Id, "remove-payment", "no-loyalty-effect", "false");
                return;
            }
            var original = order.Payments.ToArray();
            var submitted = operationPayments.ToArray();
            // True when the submitted payments are a storned copy of the originals. Both sets must
            // be the same non-zero count, contain only Bonus-type whole sums with unique ids, and
            // each submitted item must match an original by id, type and sum.
            bool exactPreMutation = submitted.Length > 0 && submitted.Length == original.Length &&
                original.All(x => x.Type != null && Bonus != null && x.Type.Id == Bonus.Id && x.Sum == Math.Truncate(x.Sum)) &&
                submitted.All(x => x.Type != null && Bonus != null && x.Type.Id == Bonus.Id && x.Sum == Math.Truncate(x.Sum) && x.Status == PaymentStatus.Storned) &&
                original.Select(x => x.Id).Distinct().Count() == original.Length &&
                submitted.Select(x => x.Id).Distinct().Count() == submitted.Length &&
                submitted.All(x => original.Any(p => p.Id == x.Id && p.Type.Id == x.Type.Id && p.Sum == x.Sum));
            // Before close means paid through the order, with no close acknowledgement, amount,
            // request id, unknown outcome or pending operation, and the order still New or Bill.
            bool beforeClose = data.status == OrderStatusEnum.PAIDTHROUGHORDER && !data.close_ack_utc.HasValue &&
                !data.close_confirmed_amount.HasValue && string.IsNullOrEmpty(data.close_request_id) &&
                !data.close_outcome_unknown && !data.financial_operation_pending &&
                (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill);
            // Before close, a pending native write is tolerated and the stage is remove-payment;
            // after close it is not, and the stage is storno-vector.
            ValidateWaiterPositionalDiscount(order, beforeClose ? "remove-payment" : "storno-vector", beforeClose);
            if (beforeClose)
            {
                if (!exactPreMutation) throw new OperationCanceledException("SWiP: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
                // The storned payments must still cover the loyalty response total.
                WaiterPaymentRules.EnsureCovered(data.manual_response.total,
                    WaiterPaymentRules.Covered(submitted.Select(x => (x.Sum, x.IsPrepay, x.IsProcessedAsDiscount))));
                WaiterPositionalCalculationClient.Trace(order.Id, "remove-payment", "verified-before-close", "false");
            }
            else
            {
                // After close, storno is allowed only on a confirmed paid order whose confirmed
                // amount equals the response total. The submitted sum must equal that amount, or
                // there must be a single cash overpayment. For example, confirmed 500 with one
                // cash payment of 1000 passes.
                bool exactOriginalTender = exactPreMutation && data.status == OrderStatusEnum.PAID && data.close_ack_utc.HasValue &&
                    (data.close_confirmed_amount ?? 0m) > 0m && data.close_confirmed_amount.Value == data.manual_response.total &&
                    !data.financial_operation_pending && !data.close_outcome_unknown && !data.remote_replica &&
                    (submitted.Sum(x => x.Sum) == data.close_confirmed_amount.Value ||
                     (submitted.Length == 1 && submitted[0].Sum > data.close_confirmed_amount.Value &&
                      submitted[0].Type.Kind == PaymentTypeKind.Cash && original[0].Type.Kind == PaymentTypeKind.Cash));
                WaiterPositionalCalculationClient.Trace(order.Id, "storno", exactOriginalTender ? "verified-original-tender" : "reject-original-tender", "false");
                if (!exactOriginalTender) throw new OperationCanceledException("SWiP: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
            }
        }

        /// <summary>
        /// A non-zero late payment is always refused. A zero one is validated against a fresh
        /// backend copy of the order, with pending writes not tolerated.
        /// </summary>
        internal static void ValidateWaiterPositionalLatePayment(IOrder order, decimal sum)
        {
            if (sum != 0m)
                throw new PaymentActionFailedException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.", false);
            ValidateWaiterPositionalDiscount(PluginContext.Operations.GetOrderById(order.Id), "late-payment");
        }

        /// <summary>
        /// Waits until the waiter snapshot of the order is ready.
        /// </summary>
        private static void WaitForWaiterSnapshotReady(Guid id)
        {
            // Gives the snapshot up to 3000 ms to finish reconciling.
            WaitForWaiterRead(delegate { EnsureWaiterSnapshotReady(id, false, false); }, 3000);
        }

        internal static void WaitForWaiterRead(Action check, int timeoutMs)
        {
            var wait = Stopwatch.StartNew();
            // Retries only when the exception text equals the in-progress message exactly; any
            // other exception propagates at once. It sleeps 25 ms between attempts and rethrows
            // the last error once the timeout has elapsed.
            while (true)
                try { check(); break; }
                catch (OperationCanceledException ex) when (ex.Message == "SWiP: согласование скидок выполняется. Через несколько секунд откройте оплату снова. Если сообщение повторяется, обратитесь в поддержку.")
                {
                    if (wait.ElapsedMilliseconds >= timeoutMs) throw;
                    Thread.Sleep(25);
                }
        }
    }
}
