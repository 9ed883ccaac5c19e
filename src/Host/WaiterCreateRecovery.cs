/*
 * Restores the local mapping for an order whose create request got a server response but whose
 * journaled attempt was never marked completed. Restore first checks the attempt against the
 * response, then, inside an order execution context, checks the stored record, any split parent,
 * the native order, its point of sale and a freshly rebuilt request body. Any failed check is
 * logged with a reason and returns false. When every check passes, an existing mapping is kept, or
 * the response is written into a new or placeholder record and saved.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Host
{
    internal static class WaiterCreateRecovery
    {
        /// <summary>
        /// Only schema 1 attempts that are not completed and whose observation is
        /// "ResponseReceived" qualify. True means the mapping was either preserved or restored.
        /// </summary>
        internal static bool Restore(CreateAttempt attempt, global::SmartWallet.Order response)
        {
            if (attempt == null || attempt.LocalOrderId == null ||
                attempt.LocalOrderId == Guid.Empty || attempt.Schema != 1 ||
                attempt.Completed || attempt.Observation != "ResponseReceived")
                return false;
            Guid id = attempt.LocalOrderId.Value;
            // The journal key must match the one derived from "order:" plus the id in "N" format.
            // The response must echo the recorded server and merchant ids and still look
            // untouched: OrderCreate status, zero paid, discount and points fields, total equal to
            // the original total, and a hash equal to the recorded request hash.
            if (CreateAttemptJournal.Key("order:" + id.ToString("N")) != attempt.Key ||
                response == null || response.Id != attempt.ServerId ||
                string.IsNullOrWhiteSpace(response.Id) ||
                response.MerchantOrderId != attempt.MerchantOrderId ||
                !Guid.TryParse(attempt.MerchantOrderId, out Guid merchantScope) ||
                merchantScope == Guid.Empty ||
                response.OrderStatus != global::SmartWallet.OrderStatus.OrderCreate ||
                response.paid != 0 || response.swipDiscount != 0 ||
                response.closeAmount != 0 || response.merchantDiscount != 0 ||
                response.merchantPoints != 0 || response.Total != response.TotalOriginal ||
                Hash(response) != attempt.RequestHash)
                return Reject(id, "receipt-mismatch");
            // A null context is rejected as "busy". The using block disposes the context on every
            // return below.
            using (OrderExecutionContext context = OrderExecutionContext.Open(id, false))
            {
                if (context == null) return Reject(id, "busy");
                SwipData current = SyleLor.Storage.GetData(id);
                // An existing record must belong to this order, be of positional origin and not be
                // flagged by Foreign.
                if (current != null && (Foreign(current) || current.orderId != id ||
                    !current.waiter_positional_origin))
                    return Reject(id, "foreign-origin");
                Guid? expectedParent = null;
                SwipData parent = null;
                // With a parent reference, the parent comes from the current record's snapshot if
                // there is one, otherwise from storage. It must be a cancelled positional POS
                // order with a server id and no unknown or pending outcomes. A current record must
                // point at the same parent and keep its snapshot.
                if (!string.IsNullOrEmpty(response.parentOrderRef))
                {
                    if (!Guid.TryParse(response.parentOrderRef, out Guid parsed) ||
                        parsed == Guid.Empty) return Reject(id, "invalid-parent");
                    expectedParent = parsed;
                    parent = current?.split_parent_snapshot ??
                        SyleLor.Storage.GetData(parsed);
                    if (parent == null || parent.orderId != parsed || Foreign(parent) ||
                        !parent.waiter_positional_origin || !parent.waiter_positional_created ||
                        !parent.posOrder || parent.order == null ||
                        string.IsNullOrEmpty(parent.order.Id) ||
                        parent.status != OrderStatusEnum.CANCELED ||
                        parent.close_outcome_unknown || parent.financial_operation_pending ||
                        parent.loyalty_outcome_unknown || (current != null &&
                        (current.parentOrderId != expectedParent ||
                         current.split_parent_snapshot == null)))
                        return Reject(id, "parent-context");
                }
                else if (current != null && (current.parentOrderId.HasValue ||
                    current.split_parent_snapshot != null || current.multi_merchant_pre_created ||
                    current.split_transfer_attempted || current.split_preparation_pending))
                    return Reject(id, "unexpected-parent");
                IOrder native = PluginContext.Operations.GetOrderById(id);
                if (native == null) return Reject(id, "native-missing");
                string nativePos = null;
                // A blank point-of-sale name is accepted only when there is no parent and the
                // split calculation result is SplitCalcSuppressed. With multimerchants off,
                // nativePos stays null, so the attempt's Pos must also be null to pass the ordinal
                // comparison.
                if (Settings.Default.use_multimerchants)
                {
                    var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(native);
                    if (split == null) return Reject(id, "native-pos-missing");
                    nativePos = split.PointOfSale?.Name;
                    if (string.IsNullOrWhiteSpace(nativePos) && (expectedParent.HasValue ||
                        split.CheckSplitRequiredResult != CheckSplitRequiredResult.SplitCalcSuppressed))
                        return Reject(id, "native-pos-missing");
                }
                if (!string.Equals(nativePos, attempt.Pos, StringComparison.Ordinal))
                    return Reject(id, "native-pos-changed");
                // The body is rebuilt from the native order as it is now. If its hash differs from
                // the recorded one, the basket changed after the request was sent.
                global::SmartWallet.Order current_body = SmartWalletClient.CreateSwipOrderModel(
                    id, native.Cashier, true, expectedParent, false);
                if (current_body == null ||
                    current_body.parentOrderRef != response.parentOrderRef ||
                    Hash(current_body) != attempt.RequestHash)
                    return Reject(id, "current-basket");
                try
                {
                    // Only InvalidOperationException is mapped to "invalid-basket". Any other
                    // exception propagates to the caller.
                    LoyaltyCalculationValidation.VerifyRequest(current_body);
                    LoyaltyCalculationValidation.VerifyRequest(response);
                }
                catch (InvalidOperationException) { return Reject(id, "invalid-basket"); }
                // An already mapped record must agree with the attempt on every field. It is saved
                // and synced unchanged.
                if (current?.order != null)
                {
                    if (!current.waiter_positional_created || !current.posOrder ||
                        current.pos != attempt.Pos || current.order.Id != attempt.ServerId ||
                        current.order.MerchantOrderId != attempt.MerchantOrderId ||
                        current.order.parentOrderRef != response.parentOrderRef ||
                        Hash(current.order) != attempt.RequestHash)
                        return Reject(id, "mapped-context");
                    SyleLor.Storage.SaveAndSync(id);
                    Trace(id, "mapped-preserved", true);
                    return true;
                }
                // Without a mapping, the record may only be an empty placeholder.
                if (current != null && !EmptyPlaceholder(current))
                    return Reject(id, "placeholder-effects");
                if (native.Status != OrderStatus.New || native.IsFiscalizedBeforePayment ||
                    native.Payments.Any() || native.PaymentDiscounts.Any())
                    return Reject(id, "native-settlement");
                // Without a parent, any applied discount rejects. With a parent, only discounts
                // whose type id equals SyleLor.DiscountType's id are allowed.
                if (native.AppliedDiscounts.Any(x => parent == null ||
                    SyleLor.DiscountType == null ||
                    x.Discount.DiscountType.Id != SyleLor.DiscountType.Id))
                    return Reject(id, "native-discount");
                // Storage is read again to confirm that the record checked above was not replaced
                // during the checks.
                if (!ReferenceEquals(current, SyleLor.Storage.GetData(id)))
                    return Reject(id, "storage-changed");
                // This either reuses the placeholder or creates a fresh positional record for this
                // order.
                SwipData data = current ?? new SwipData { orderId = id, waiter_positional_origin = true };
                data.order = response;
                data.pos = attempt.Pos;
                data.posOrder = true;
                data.waiter_positional_created = true;
                data.fastfood = native.IsFastFoodOrder;
                // These are the purchases of the rebuilt body, whose hash matched the recorded
                // request hash.
                data.item_string = Newtonsoft.Json.JsonConvert.SerializeObject(
                    current_body.Purchases);
                if (expectedParent.HasValue)
                {
                    // A split child keeps its parent id and snapshot and is flagged as pre-created
                    // with split preparation still pending.
                    data.parentOrderId = expectedParent;
                    data.split_parent_snapshot = parent;
                    data.multi_merchant_pre_created = true;
                    data.split_preparation_pending = true;
                }
                // Only a new record is added. SaveAndSync runs for both new and reused records.
                if (current == null) SyleLor.Storage.AddData(data, true);
                SyleLor.Storage.SaveAndSync(id);
                Trace(id, "mapping-restored", true);
                return true;
            }
        }

        /// <summary>
        /// If any of these flags is set, a prebill root exists or a wallet QR prebill id is
        /// present, the record is treated as foreign and Restore rejects it.
        /// </summary>
        private static bool Foreign(SwipData data) => data.remote_replica || data.anonimous ||
            data.checkin_modifier_quantity || data.single_checkin_positional ||
            data.single_checkin_discount_pending || data.single_checkin_binding_invalid ||
            data.prebill_root.HasValue || data.wallet_qr_sdk_pending ||
            !string.IsNullOrEmpty(data.wallet_qr_prebill_order_id);

        /// <summary>
        /// True only for an ORDER_CREATED record with no pending, unknown, prepared, requested,
        /// close or split data.
        /// </summary>
        private static bool EmptyPlaceholder(SwipData data) => data.status ==
            OrderStatusEnum.ORDER_CREATED && !data.waiter_positional_created &&
            !data.financial_operation_pending && !data.close_outcome_unknown &&
            !data.loyalty_outcome_unknown && !data.identity_binding_pending &&
            !data.identity_binding_rejected && !data.waiter_binding_invalid &&
            !data.waiter_discount_pending && !data.waiter_points_prepared &&
            data.waiter_points_prepared_amount == null && data.manual_response == null &&
            data.write == 0 && data.loyalty_requested_points == null &&
            string.IsNullOrEmpty(data.loyalty_request_id) &&
            string.IsNullOrEmpty(data.loyalty_request_hash) &&
            string.IsNullOrEmpty(data.loyalty_context_hash) &&
            string.IsNullOrEmpty(data.close_request_id) &&
            data.close_ack_utc == null && data.close_confirmed_amount == null &&
            data.split_expected_prepayment == null && data.split_server_discount == null &&
            !data.split_calculation_ready;

        /// <summary>
        /// The response, the rebuilt body and the stored order are all hashed this way, so each can
        /// be compared with the attempt's RequestHash.
        /// </summary>
        private static string Hash(global::SmartWallet.Order order) =>
            AtomicJsonFile.Hash(WaiterPositionalCalculationClient.Fingerprint(order));

        /// <summary>
        /// Logs the reason as not restored and returns false, so each check above can reject in a
        /// single return.
        /// </summary>
        private static bool Reject(Guid id, string reason)
        {
            Trace(id, reason, false);
            return false;
        }

        private static void Trace(Guid id, string reason, bool restored)
        {
            try
            {
                // Only the first 12 characters of the hashed id are logged. The catch stops a
                // logging failure from changing Restore's result.
                SafeLog.Info("SELNOREN-WAITER-POSITIONAL operation=" +
                    AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) +
                    " stage=create-recovery reason=" + reason +
                    " restored=" + restored + " httpSent=false");
            }
            catch { }
        }
    }
}
