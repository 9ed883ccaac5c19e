/*
 * Closes a local order automatically once its wallet QR prebill is fully paid remotely.
 * MarkPrepared stores the remote prebill id as the origin while the order is still unpaid. Pay
 * checks eligibility, saves the pending flags and registers a snapshot Context in the shared
 * active map under gate. It then runs the supplied payment action and requires a fresh host read
 * showing a closed order that still matches the snapshot before it saves PAID_NOT_CLOSED and
 * closes remotely. While the flags are pending, the callback and payment guards admit only steps
 * that match a registered Context, and Resume retries the remote close from stored data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor.Host.WalletTable
{
    internal static class WalletQrAutoClose
    {
        /// <summary>
        /// Message for every exception raised when the outcome cannot be proven. It tells the
        /// cashier not to repeat the payment and to contact support.
        /// </summary>
        internal const string Unknown =
            "SWiP: результат закрытия QR-заказа на кассе не подтверждён. Не повторяйте оплату; обратитесь в поддержку.";
        /// <summary>
        /// The origin exists once MarkPrepared has stored a non-empty remote prebill id. Null data
        /// counts as having no origin.
        /// </summary>
        internal static bool HasOrigin(SwipData data)
        {
            return !string.IsNullOrEmpty(data?.wallet_qr_prebill_order_id);
        }

        /// <summary>
        /// Requires an origin and a remote order that is neither cash nor paid through the
        /// "ALTERNATIVE" provider, which are the same provider rules that FullyPaid applies.
        /// </summary>
        internal static bool UsesScope(SwipData data, Order remote)
        {
            return HasOrigin(data) && remote != null && !remote.cash &&
                   remote.paymentProvider != "ALTERNATIVE";
        }

        /// <summary>
        /// Only logs: nothing is saved and sdkInvoked is false.
        /// </summary>
        internal static void WaitingForScreen(Guid id)
        {
            Log(id, "waiting", "payment-screen-open", false);
        }

        /// <summary>
        /// Accepts only plain data: every manual, POS, waiter, fast-food, anonymous, replica,
        /// edit-screen, check-in, prebill-root, child, multi-merchant and split marker must be off
        /// or null. Null data fails, so callers can read data fields once this returns true.
        /// </summary>
        private static bool Product(SwipData data)
        {
            return data != null && !data.manual && !data.posOrder && !data.braratro_waiter &&
                   !data.fastfood && !data.anonimous && !data.remote_replica &&
                   !data.is_order_edit_screen && !data.checkin_modifier_quantity &&
                   data.manual_response == null && data.prebill_root == null &&
                   data.parentOrderId == null && !data.multi_merchant_pre_created &&
                   data.split_parent_snapshot == null && data.split_expected_prepayment == null &&
                   !data.split_transfer_attempted && data.split_server_discount == null &&
                   !data.split_calculation_ready && !data.split_preparation_pending;
        }

        internal static void MarkPrepared(IOrder order, string qr)
        {
            // A blank QR value, a delivery order or a fast-food order returns before any lock or
            // read.
            if (string.IsNullOrWhiteSpace(qr) || order is IDeliveryOrder || order.IsFastFoodOrder)
            {
                return;
            }

            // The order lock keeps this read, check and save of stored data from interleaving with
            // other holders of the same lock.
            using (OrderLocks.Enter(order.Id))
            {
                var data = SyleLor.Storage.GetData(order.Id);
                // Records the origin only for a NOT_PAID order whose remote order exists with
                // nothing paid and with no pending, unknown, binding, acknowledged or blocked
                // state. Any other case returns silently.
                if (!Product(data) || data.orderId != order.Id || data.status != OrderStatusEnum.NOT_PAID ||
                    string.IsNullOrWhiteSpace(data.order?.Id) || data.order.paid != 0 ||
                    data.financial_operation_pending || data.wallet_qr_sdk_pending ||
                    data.close_outcome_unknown || data.loyalty_outcome_unknown ||
                    data.identity_binding_pending || data.identity_binding_rejected ||
                    data.close_ack_utc != null || data.isBlocked)
                {
                    return;
                }

                // An origin that already points at a different remote order is never overwritten.
                // The same id passes and is saved again.
                if (HasOrigin(data) && data.wallet_qr_prebill_order_id != data.order.Id)
                {
                    throw new InvalidOperationException(Unknown);
                }

                data.wallet_qr_prebill_order_id = data.order.Id;
                SyleLor.Storage.Save();
                Log(order.Id, "prepared", "qr-extension", false);
            }
        }

        internal static bool CanHandle(SwipData data, IOrder order, Order remote)
        {
            // Besides the stored flags, the local order must be in Bill status and the remote
            // order must match the origin and be fully paid.
            var eligible = Product(data) && data.orderId == order.Id &&
                           !(order is IDeliveryOrder) && !order.IsFastFoodOrder &&
                           order.Status == OrderStatus.Bill &&
                           data.status == OrderStatusEnum.NOT_PAID &&
                           !data.wallet_qr_sdk_pending && !data.financial_operation_pending &&
                           !data.close_outcome_unknown && !data.loyalty_outcome_unknown &&
                           !data.identity_binding_pending && !data.identity_binding_rejected &&
                           data.close_ack_utc == null && !data.isBlocked &&
                           MatchesOrigin(data, remote) && FullyPaid(remote);
            // Every refusal is logged, so a false answer leaves a trace without touching storage.
            if (!eligible)
            {
                Log(order.Id, "blocked", "scope-or-payment-mismatch", false);
            }

            return eligible;
        }

        private static bool MatchesOrigin(SwipData data, Order remote)
        {
            // The stored origin, the stored remote order id and the given remote id must all be
            // equal. A null remote order fails.
            return HasOrigin(data) && remote != null && data.wallet_qr_prebill_order_id == remote.Id &&
                   data.order?.Id == remote.Id;
        }

        private static bool FullyPaid(Order remote)
        {
            // Example: Total 500, paid 500, swipDiscount 50 and status ISSUED passes. Paid 450
            // fails, as does a total of 0 or a negative discount.
            return remote != null && !remote.cash && remote.Total > 0 && remote.paid == remote.Total &&
                   remote.swipDiscount >= 0 && remote.paymentProvider != "ALTERNATIVE" &&
                   (remote.OrderStatus == SmartWallet.OrderStatus.ISSUED ||
                    remote.OrderStatus == SmartWallet.OrderStatus.ISSUEDBYCOURIER);
        }

        /// <summary>
        /// Returns false with nothing saved when the order is not eligible or the host requires a
        /// split. Throws with Unknown whenever the local close cannot be proven, leaving the
        /// pending flags saved. Otherwise returns the result of Close.
        /// </summary>
        internal static bool Pay(SwipData data, IOrder order, Order remote, SwipClient client, Action pay)
        {
            if (!CanHandle(data, order, remote))
            {
                return false;
            }

            // The split check runs before any state changes, so a required split ends the call
            // with nothing saved.
            var checkResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
            if (checkResult.CheckSplitRequiredResult == CheckSplitRequiredResult.SplitRequired)
            {
                Log(order.Id, "blocked", "native-split-required", false);
                return false;
            }

            // The Context constructor validates the point of sale and the payment snapshot. It
            // throws before any flag is saved if they do not fit.
            var context = new Context(data, order, remote, checkResult.PointOfSale);
            // The checked remote order replaces the stored one, so Matches and Resume compare
            // against what was checked here.
            data.order = remote;
            // Both flags are saved before the payment action runs. If the process stops mid-call,
            // the saved flags make the payment and cheque guards refuse, and Resume re-checks the
            // order.
            data.wallet_qr_sdk_pending = true;
            data.financial_operation_pending = true;
            SyleLor.Storage.Save();
            FaultPoints.Hit("wallet-qr.after-pending-save");
            lock (gate)
            {
                // Allows only one Context per order. A second Pay for the same order while the
                // first is running throws instead of sharing the snapshot.
                if (active.ContainsKey(order.Id))
                {
                    throw new InvalidOperationException(Unknown);
                }

                active.Add(order.Id, context);
            }

            var returned = false;
            try
            {
                returned = true;
                Log(order.Id, "sdk-begin", "paid-qr-prebill", true);
                // While this runs, the Context in active is what lets EnterPaymentCallback,
                // EnsurePaymentAllowed and EnsureChequeAllowed admit host steps that match it.
                pay();
                FaultPoints.Hit("wallet-qr.after-sdk-return");
                var fresh = PluginContext.Operations.GetOrderById(order.Id);
                lock (gate)
                {
                    // The re-read order must still match the snapshot, have no callback lease open
                    // (Completed), and be Closed. Anything else is treated as an unconfirmed
                    // result.
                    if (!context.Matches(fresh) || !context.Completed || fresh.Status != OrderStatus.Closed)
                    {
                        throw new InvalidOperationException(Unknown);
                    }
                }

                FaultPoints.Hit("wallet-qr.before-confirmed-save");
                // PAID_NOT_CLOSED marks a local close that is proven while the remote close is
                // still to come.
                data.status = OrderStatusEnum.PAID_NOT_CLOSED;
                data.wallet_qr_sdk_pending = false;
                data.financial_operation_pending = false;
                try
                {
                    SyleLor.Storage.Save();
                }
                catch
                {
                    data.wallet_qr_sdk_pending = true;
                    data.financial_operation_pending = true;
                    throw;
                }

                Log(order.Id, "sdk-confirmed", "fresh-braratro-closed", true);
            }
            catch
            {
                // Any failure on this path, including a failed save, is logged as unconfirmed and
                // rethrown, with the flags left pending.
                Log(order.Id, "blocked", "sdk-result-unconfirmed", returned);
                throw;
            }
            finally
            {
                // Runs on every path, so once Pay ends, callbacks for this order fall through to
                // the order-lock path.
                lock (gate)
                {
                    active.Remove(order.Id);
                }
            }

            // The remote close happens only after the local close has been saved.
            return Close(data, client);
        }

        /// <summary>
        /// Works from stored data alone. When the local close cannot be proven, it saves the
        /// pending flags again so the order stays blocked. Otherwise it retries the remote close.
        /// </summary>
        internal static void Resume(SwipData data, SwipClient client)
        {
            var order = PluginContext.Operations.TryGetOrderById(data.orderId);
            if (!Product(data) || !MatchesOrigin(data, data.order) || !FullyPaid(data.order) ||
                order == null || order.Status != OrderStatus.Closed)
            {
                data.wallet_qr_sdk_pending = true;
                data.financial_operation_pending = true;
                SyleLor.Storage.Save();
                Log(data.orderId, "blocked", "local-close-not-proven", false);
                return;
            }

            Close(data, client);
        }

        private static bool Close(SwipData data, SwipClient client)
        {
            // Sends the remote id and the paid amount. A false result leaves the status unchanged
            // and returns false.
            if (!FinalOperations.Close(client, data.order.Id, data.order.paid))
            {
                return false;
            }

            data.status = OrderStatusEnum.PAID;
            SyleLor.Storage.SaveAndSync(data.orderId);
            Log(data.orderId, "complete", "remote-close-confirmed", true);
            return true;
        }

        /// <summary>
        /// When Pay has registered a Context, the callback must match the snapshot exactly and gets
        /// a lease that clears InCallback. Otherwise the order lock itself is returned as the
        /// lease, and it is refused when stored data shows a pending SDK result.
        /// </summary>
        internal static IDisposable EnterPaymentCallback(
            IOrder order,
            IPaymentItem payment,
            decimal sum,
            IPointOfSale pos)
        {
            lock (gate)
            {
                if (active.TryGetValue(order.Id, out var context))
                {
                    // Admitted.Add is evaluated last, so a payment id is recorded only after every
                    // other check passes. A repeat of that id is refused afterwards, as is a
                    // second callback while one is still open.
                    if (!context.Matches(order) || !context.PaymentMatches(payment) ||
                        payment.Sum != sum || pos == null || pos.Id != context.PosId ||
                        pos.Name != context.PosName || context.InCallback ||
                        !context.Admitted.Add(payment.Id))
                    {
                        Log(order.Id, "callback-rejected", "snapshot-or-duplicate", false);
                        throw new PaymentActionFailedException(Unknown, false);
                    }

                    // InCallback stays true until the lease is disposed. Meanwhile Completed is
                    // false, so Pay's post-return check fails if a lease is left open.
                    context.InCallback = true;
                    return new CallbackLease(context);
                }
            }

            var lease = OrderLocks.Enter(order.Id);
            try
            {
                // A pending flag without an active Context means an earlier payment run was never
                // confirmed.
                var pending = SyleLor.Storage.GetData(order.Id)?.wallet_qr_sdk_pending == true;
                if (pending)
                {
                    throw new PaymentActionFailedException(Unknown, false);
                }

                return lease;
            }
            catch
            {
                // Releases the lock on failure so the order is not left locked.
                lease.Dispose();
                throw;
            }
        }

        internal static void EnsurePaymentAllowed(IOrder order)
        {
            // Missing or non-pending data passes. Pending data passes only while a matching
            // Context is active.
            if (SyleLor.Storage.GetData(order.Id)?.wallet_qr_sdk_pending != true)
            {
                return;
            }

            lock (gate)
            {
                if (active.TryGetValue(order.Id, out var context) && context.Matches(order))
                {
                    return;
                }
            }

            Log(order.Id, "before-payment-rejected", "sdk-result-unconfirmed", false);
            throw new OperationCanceledException(Unknown);
        }

        internal static void EnsureChequeAllowed(IOrder order, IReadOnlyCollection<IPaymentItem> payments)
        {
            // Pending data also needs a non-empty payment list with distinct ids, each matching
            // the snapshot by id, type and sum.
            if (SyleLor.Storage.GetData(order.Id)?.wallet_qr_sdk_pending != true)
            {
                return;
            }

            lock (gate)
            {
                if (active.TryGetValue(order.Id, out var context) && context.Matches(order) &&
                    payments != null && payments.Count > 0 &&
                    payments.Select(p => p.Id).Distinct().Count() == payments.Count &&
                    payments.All(context.PaymentMatches))
                {
                    return;
                }
            }

            Log(order.Id, "before-cheque-rejected", "sdk-result-or-payments-unconfirmed", false);
            throw new OperationCanceledException(Unknown);
        }

        /// <summary>
        /// The order id is hashed before it goes to the log. The empty catch means a logging
        /// failure never changes the caller's outcome.
        /// </summary>
        private static void Log(Guid id, string stage, string reason, bool sdkInvoked)
        {
            try
            {
                SafeLog.Info("SWIP-AUTOCLOSE operation=" + AtomicJsonFile.Hash(id.ToString("N")) +
                             " stage=" + stage + " reason=" + reason +
                             " sdkInvoked=" + sdkInvoked +
                             " financialRequestSent=see-operation-journal");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Guards active and the InCallback flag of every Context.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Holds at most one Context per local order id. Pay checks for an existing entry before
        /// Add, and the finally in Pay removes it.
        /// </summary>
        private static readonly Dictionary<Guid, Context> active = new Dictionary<Guid, Context>();

        /// <summary>
        /// Snapshot taken at the start of Pay, which later host reads and callbacks are compared
        /// against.
        /// </summary>
        private sealed class Context
        {
            internal readonly SwipData Data;
            internal readonly Guid OrderId;
            internal readonly Guid PosId;
            internal readonly Guid MainPaymentType;
            internal readonly string SwipId;
            internal readonly string PosName;
            internal readonly string Route;
            internal readonly decimal Gross;
            internal readonly decimal Paid;
            internal readonly decimal Discount;
            internal readonly Dictionary<Guid, Payment> Payments;
            internal bool InCallback;
            /// <summary>
            /// Completed is simply the negation of InCallback.
            /// </summary>
            internal bool Completed => !InCallback;
            /// <summary>
            /// Payment ids already accepted by a callback. Because it is a set, each id can be
            /// admitted once.
            /// </summary>
            internal readonly HashSet<Guid> Admitted = new HashSet<Guid>();

            internal Context(SwipData data, IOrder order, Order remote, IPointOfSale pos)
            {
                Data = data;
                OrderId = order.Id;
                SwipId = remote.Id;
                Route = data.pos;
                Paid = remote.paid;
                Discount = remote.swipDiscount;
                // Example: paid 450 and discount 50 give a gross of 500.
                Gross = Paid + Discount;
                // The SBP payment type is used only when the provider is "SBP" and the setting is
                // on; otherwise the Bonus type is used.
                MainPaymentType = remote.paymentProvider == "SBP" && Properties.Settings.Default.use_sbp_payment_type
                    ? SyleLor.SBP.Id : SyleLor.Bonus.Id;
                // Rejects a missing point of sale, an empty id, a blank name, or a name that
                // differs from a non-empty stored route. Also rejects an empty payment list, any
                // prepay, empty-id, non-positive or typeless payment, and duplicate ids.
                if (pos == null || pos.Id == Guid.Empty || string.IsNullOrWhiteSpace(pos.Name) ||
                    (!string.IsNullOrEmpty(Route) && pos.Name != Route) ||
                    order.Payments.Count == 0 ||
                    order.Payments.Any(p => p.IsPrepay || p.Id == Guid.Empty || p.Sum <= 0 || p.Type == null) ||
                    order.Payments.Select(p => p.Id).Distinct().Count() != order.Payments.Count)
                {
                    throw new InvalidOperationException(Unknown);
                }

                PosId = pos.Id;
                PosName = pos.Name;
                // Payments must be filled before AmountsMatch runs, because PaymentMatches reads
                // it.
                Payments = order.Payments.ToDictionary(p => p.Id, p => new Payment(p));
                // Example with paid 450 and discount 50: exactly a main payment of 450 and a
                // Discount-type payment of 50, summing to 500. With a discount of 0, only the
                // single main payment of 450 is allowed.
                if (Payments.Values.Count(p => p.Type == MainPaymentType && p.Sum == Paid) != 1 ||
                    Payments.Values.Count(p => p.Type == SyleLor.Discount.Id && p.Sum == Discount) != (Discount > 0 ? 1 : 0) ||
                    Payments.Count != (Discount > 0 ? 2 : 1) || Payments.Values.Sum(p => p.Sum) != Gross ||
                    !AmountsMatch(order))
                {
                    throw new InvalidOperationException(Unknown);
                }
            }

            private bool AmountsMatch(IOrder order)
            {
                // With no payment discounts, ResultSum must equal the gross amount. Otherwise
                // exactly one is allowed, and only when Discount is positive. Its payment item
                // must be in the snapshot with the Discount type and its sum must equal Discount.
                // ResultSum must be either the gross amount, or the paid amount when the type is
                // processed as a discount. Example: gross 500, paid 450, ResultSum 450 passes only
                // with ProcessAsDiscount.
                var discounts = order.PaymentDiscounts;
                if (discounts.Count == 0)
                {
                    return order.ResultSum == Gross;
                }

                if (Discount <= 0 || discounts.Count != 1)
                {
                    return false;
                }

                var applied = discounts.Single();
                var paymentItem = applied.Discount?.DiscountPaymentItem;
                return PaymentMatches(paymentItem) && paymentItem.Type.Id == SyleLor.Discount.Id &&
                       applied.DiscountSum == Discount &&
                       (order.ResultSum == Gross || (order.ResultSum == Paid && paymentItem.Type.ProcessAsDiscount));
            }

            internal bool PaymentMatches(IPaymentItem p)
            {
                // Compares by id, then type and sum. A null, prepay or typeless item fails.
                return p != null && !p.IsPrepay && p.Type != null &&
                       Payments.TryGetValue(p.Id, out var expected) && expected.Type == p.Type.Id &&
                       expected.Sum == p.Sum;
            }

            internal bool Matches(IOrder order)
            {
                // Storage must still return the very same data instance, compared by reference.
                // The flags must still be pending, and every snapshotted field and payment must be
                // unchanged.
                return order != null && order.Id == OrderId && SyleLor.Storage.GetData(OrderId) == Data &&
                       Product(Data) && Data.wallet_qr_sdk_pending && Data.financial_operation_pending &&
                       Data.orderId == OrderId && Data.wallet_qr_prebill_order_id == SwipId &&
                       Data.order?.Id == SwipId && Data.pos == Route && Data.order.paid == Paid &&
                       Data.order.swipDiscount == Discount && FullyPaid(Data.order) &&
                       Data.status == OrderStatusEnum.NOT_PAID &&
                       !Data.loyalty_outcome_unknown && !Data.close_outcome_unknown &&
                       Data.close_ack_utc == null && !Data.identity_binding_pending &&
                       !Data.identity_binding_rejected && AmountsMatch(order) &&
                       order.Payments.Count == Payments.Count &&
                       order.Payments.Select(p => p.Id).Distinct().Count() == Payments.Count &&
                       order.Payments.All(PaymentMatches);
            }
        }

        /// <summary>
        /// Type id and sum are copied at snapshot time, so later host reads are compared against
        /// the values from the start of Pay.
        /// </summary>
        private sealed class Payment
        {
            internal readonly Guid Type;
            internal readonly decimal Sum;
            internal Payment(IPaymentItem p)
            {
                Type = p.Type.Id;
                Sum = p.Sum;
            }
        }

        /// <summary>
        /// Dispose clears InCallback under gate once. The context is then nulled, so repeated
        /// disposal does nothing.
        /// </summary>
        private sealed class CallbackLease : IDisposable
        {
            private Context context;
            internal CallbackLease(Context context) { this.context = context; }
            public void Dispose()
            {
                lock (gate)
                {
                    if (context == null) return;
                    context.InCallback = false;
                    context = null;
                }
            }
        }
    }
}
