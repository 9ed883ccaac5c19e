/*
 * Decides, before a cheque is printed for an order, whether the native cheque may proceed, by
 * returning normally, or must be blocked, by throwing OperationCanceledException. It first lets
 * two prepayment shapes through: advances taken on new or billed orders, and returns on closed
 * orders paid partly in advance. It then runs the check-in rebind guard and the recovered
 * split-payment check, either of which can hand off to ValidateNativeExitQuote. After that, the
 * order's stored financial data selects one branch: waiter cash storno, waiter positional storno,
 * ordinary sale validation, or standalone refund reconciliation. Each refund branch logs its
 * decision with a hashed order id and fails closed when any amount or identity differs.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using Brarovo.Front.Api;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor
    {
        /// <summary>
        /// Runs on the order and the payments of the current operation. Every accepted path ends in
        /// a return, and every rejected path throws OperationCanceledException with a user-facing
        /// message.
        /// </summary>
        private static void ValidateBeforeDoCheque(
            Brarovo.Front.Api.Data.Orders.IOrder order,
            System.Collections.Generic.IReadOnlyCollection<Brarovo.Front.Api.Data.Payments.IPaymentItem> operationPayments)
        {
            // Matches a pure advance on a New or Bill order. Every operation payment must be a
            // processed, positive prepayment with non-empty ids, must not use the Discount or
            // Bonus type, must not be processed as a discount and must carry no donation, and no
            // payment id may repeat. A null or empty operation list never matches.
            if ((order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.New ||
                 order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Bill)
                && operationPayments?.Count > 0
                && operationPayments.All(p => p?.Id is { } id &&
                    id != Guid.Empty &&
                    p.IsPrepay &&
                    p.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed &&
                    p.Sum > 0 &&
                    p.Type?.Id is { } typeId &&
                    typeId != Guid.Empty &&
                    typeId != Discount?.Id &&
                    typeId != Bonus?.Id &&
                    !p.Type.ProcessAsDiscount &&
                    p.DonationType == null)
                && operationPayments.Select(p => p.Id).Distinct().Count() == operationPayments.Count)
            {
                // The log names the order by the first 12 characters of a hash of its id. The
                // try/catch keeps a logging failure from blocking the cheque.
                try { SafeLog.Info($"SELNOREN-PREPAYMENT operation={Brarovo.Front.Api.SyleLor.Reliability.AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12)} stage=before-cheque direction=native-advance-return reason=not-sale-settlement decision=allow-native requestSent=false"); } catch { }
                return;
            }
            // Matches a return on a Closed or Deleted order that holds at least one prepayment.
            // Order and operation payments must each be a prepayment or an ordinary non-discount,
            // non-donation type, ids must be unique, every operation payment must be processed,
            // and at least one operation payment must be a non-prepay tender.
            if ((order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Closed ||
                 order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted)
                && order.Payments != null &&
                order.Payments.Any(p => p != null && p.IsPrepay) &&
                order.Payments.All(p => p != null &&
                    p.Id != Guid.Empty &&
                    (p.IsPrepay ||
                        p.Type?.Id is { } refundTypeId &&
                        refundTypeId != Guid.Empty &&
                        refundTypeId != Discount?.Id &&
                        !p.IsProcessedAsDiscount &&
                        !p.Type.ProcessAsDiscount &&
                        p.DonationType == null)) &&
                order.Payments.Select(p => p.Id).Distinct().Count() == order.Payments.Count &&
                operationPayments != null && operationPayments.Count > 0 &&
                operationPayments.All(p => p != null && p.Id != Guid.Empty &&
                    (p.IsPrepay ||
                        p.Type?.Id is { } operationTypeId &&
                        operationTypeId != Guid.Empty &&
                        operationTypeId != Discount?.Id &&
                        !p.IsProcessedAsDiscount &&
                        !p.Type.ProcessAsDiscount &&
                        p.DonationType == null) &&
                    p.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed) &&
                operationPayments.Select(p => p.Id).Distinct().Count() == operationPayments.Count &&
                operationPayments.Any(p => !p.IsPrepay))
            {
                var remoteRefundOrderId = order.Id;
                var remoteRefund = Storage.GetFinancialData(remoteRefundOrderId);
                // The stored data must describe a manual waiter POS order on the edit screen that
                // is not anonymous, not fastfood, not a prebill child, not positional and has no
                // pending wallet QR. Otherwise the return falls through to the full checks below.
                if (remoteRefund?.manual == true && remoteRefund.posOrder &&
                    remoteRefund.braratro_waiter && remoteRefund.is_order_edit_screen &&
                    !remoteRefund.anonimous && !remoteRefund.fastfood &&
                    !remoteRefund.prebill_root.HasValue && !UsesWaiterPositional(remoteRefund) &&
                    !remoteRefund.wallet_qr_sdk_pending && string.IsNullOrEmpty(remoteRefund.wallet_qr_prebill_order_id))
                {
                    // Logs the order's own advance total, the non-prepay return tender and the
                    // confirmed close amount ("unknown" when absent), then allows the native
                    // return.
                    try { SafeLog.Info($"SELNOREN-CHECKIN-PREPAID-REFUND operation={Brarovo.Front.Api.SyleLor.Reliability.AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12)} stage=before-cheque direction=native-closed-return ownAdvance={order.Payments.Where(p => p.IsPrepay).Sum(p => p.Sum).ToString(System.Globalization.CultureInfo.InvariantCulture)} returnTender={operationPayments.Where(p => !p.IsPrepay).Sum(p => p.Sum).ToString(System.Globalization.CultureInfo.InvariantCulture)} confirmedAmount={remoteRefund.close_confirmed_amount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown"} decision=allow-native reason=return-is-not-sale financialDispatch=post-native-only requestSent=false"); } catch { }
                    return;
                }
            }
            // Holds the guard's result; false here means EnsureReady must run further down, after
            // the split and detach exits.
            bool localBeforeResult;
            try
            {
                // The guard either returns a flag, throws NativeOnlyExit to divert to the native
                // quote check, or throws EntryException, which is rethrown as a cancellation with
                // the same message.
                localBeforeResult = CheckinRebindGuard.BeforeNativeEntry(order.Id, "before-cheque");
            }
            catch (CheckinRebindGuard.NativeOnlyExit exit)
            {
                // The guard's current order from the exception is passed; the later exits read the
                // current order afresh.
                ValidateNativeExitQuote(order, exit.Current, operationPayments); return;
            }
            catch (CheckinRebindGuard.EntryException ex) { throw new OperationCanceledException(ex.Message); }
            // This is observed only when the operation carries payments. The cheque settles the
            // native sale, so the amount is checked and the sale fenced.
            var recoveredResult = operationPayments != null && operationPayments.Count > 0
                ? ObserveRecoveredSplitPayment(
                    order.Id, PluginContext.Operations,
                    operationPayments, order,
                    nativeSettlement: true,
                    afterFiscal: false,
                    retainUnresolvedClose: false)
                : RecoveredSplitPayment.NotApplicable;
            // NativeOnly re-reads the order from PluginContext.Operations before validating the
            // native exit.
            if (recoveredResult == RecoveredSplitPayment.NativeOnly)
            {
                ValidateNativeExitQuote(order, PluginContext.Operations.TryGetOrderById(order.Id), operationPayments); return;
            }
            // A changed amount always blocks, so the payment has to be confirmed again.
            if (recoveredResult == RecoveredSplitPayment.AmountChanged)
                throw new OperationCanceledException("Сумма изменилась. Требуется повторное подтверждение оплаты.");
            // An unfinished customer rebind, reported as NeedsSelectedExit or Protected, blocks
            // the cheque until it is resolved in check-in.
            if (recoveredResult == RecoveredSplitPayment.NeedsSelectedExit || recoveredResult == RecoveredSplitPayment.Protected)
                throw new OperationCanceledException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            // When the prepayment is detached for this order, the native exit quote check replaces
            // all the validation below.
            if (Host.CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                ValidateNativeExitQuote(order, PluginContext.Operations.TryGetOrderById(order.Id), operationPayments); return;
            }
            try
            {
                // EnsureReady runs only when BeforeNativeEntry returned false. The exits above
                // therefore never reach it.
                if (!localBeforeResult)
                    CheckinRebindGuard.EnsureReady(order.Id, "before-cheque");
            }
            catch (CheckinRebindGuard.EntryException ex) { throw new OperationCanceledException(ex.Message); }
            // Runs for every cheque that gets this far, before the stored financial data is
            // loaded.
            Host.WalletTable.WalletQrAutoClose.EnsureChequeAllowed(order,operationPayments);
            // financialData may be null, and most conditions below read it through
            // null-conditional access.
            var financialData = Storage.GetData(order.Id);
            // A split basket with no processed operation payments, which is the sale and not a
            // refund, must pass ValidateAdditionChild. Its failure becomes a cancellation with
            // AdditionInvalid, and the cause is kept as the inner exception.
            if (financialData?.split_parent_snapshot?.checkin_split_basket?.Parts != null &&
                operationPayments != null && !operationPayments.Any(x => x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed))
            {
                try { ValidateAdditionChild(order, financialData); }
                catch (Exception ex) { throw new OperationCanceledException(AdditionInvalid, ex); }
            }

            // Accepts only a non-null, plain cash tender: a non-empty type id other than
            // Discount's, cash kind, not a prepayment, not processed as a discount, and no
            // donation.
            bool OrdinaryCash(Brarovo.Front.Api.Data.Payments.IPaymentItem payment) =>
                payment?.Type is { } type && type.Id != Guid.Empty && type.Id != Discount.Id &&
                type.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash &&
                !payment.IsPrepay && !payment.IsProcessedAsDiscount &&
                !type.ProcessAsDiscount && payment.DonationType == null;
            // A true result means the prebill check-in storno was fully handled, so nothing else
            // runs.
            if (TryValidatePrebillCheckinStorno(order, operationPayments)) return;

            // Waiter+server state is a read-only mutually-exclusive branch.
            // Incomplete or deterministically incompatible state refuses before cheque.
            if (financialData?.braratro_waiter == true && financialData.manual &&
                financialData.posOrder && !financialData.is_order_edit_screen &&
                !financialData.checkin_modifier_quantity &&
                !financialData.anonimous && !financialData.fastfood &&
                !financialData.prebill_root.HasValue && !financialData.parentOrderId.HasValue &&
                !financialData.multi_merchant_pre_created && financialData.split_parent_snapshot == null &&
                !financialData.split_expected_prepayment.HasValue &&
                !financialData.split_transfer_attempted && !financialData.split_server_discount.HasValue &&
                !financialData.split_calculation_ready && !financialData.split_preparation_pending &&
                string.IsNullOrEmpty(financialData.wallet_qr_prebill_order_id) &&
                !financialData.wallet_qr_sdk_pending &&
                (!financialData.loyalty_requested_points.HasValue ||
                    financialData.loyalty_requested_points.Value == 0) &&
                financialData.write == 0 && order.Payments?.Count == 1 &&
                OrdinaryCash(order.Payments.Single()) &&
                operationPayments != null && operationPayments.Any(x => x != null &&
                    x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed) &&
                (order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Closed ||
                    financialData.status == OrderStatusEnum.PAID ||
                    financialData.close_ack_utc.HasValue ||
                    financialData.close_outcome_unknown))
            {
                // This log prefix is shared by the readiness log and the final decision log of the
                // waiter cash storno branch.
                var refundDirection = $"SELNOREN-WAITER-CASH-REFUND stage=before-cheque operation={Brarovo.Front.Api.SyleLor.Reliability.AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12)} direction=storno orderState={order.Status}";
                // When the snapshot is not ready, a reject line is logged and the same
                // cancellation is rethrown.
                try { EnsureWaiterSnapshotReady(order.Id, false, false); }
                catch (OperationCanceledException) { SafeLog.Info($"{refundDirection} decision=reject reason=snapshot-not-ready requestSent=false"); throw; }
                // Positional waiter orders also have their discount vector validated on the storno
                // path.
                if (UsesWaiterPositional(financialData)) ValidateWaiterPositionalDiscount(order, "storno-cash-vector", false);
                // Single() cannot fail here because the branch condition requires exactly one
                // order payment.
                var refundPayment = order.Payments.Single();
                // With several operation payments this is null, so OrdinaryCash fails and the
                // reason becomes payments-mismatch.
                var operationPayment = operationPayments.Count == 1 ? operationPayments.Single() : null;
                string refundReason = null;
                decimal? refundRealValue = null;
                // Reasons are checked in order and the first match wins. The close must be PAID,
                // acknowledged, positive, not pending, not of unknown outcome and not a remote
                // replica.
                if (financialData.status != OrderStatusEnum.PAID ||
                    !financialData.close_ack_utc.HasValue ||
                    financialData.close_confirmed_amount.GetValueOrDefault() <= 0 ||
                    financialData.financial_operation_pending || financialData.close_outcome_unknown ||
                    financialData.remote_replica)
                    refundReason = "close-not-confirmed";
                else if (financialData.orderId != order.Id ||
                    string.IsNullOrWhiteSpace(financialData.order?.Id) ||
                    financialData.manual_response == null ||
                    financialData.manual_response.id != financialData.order.Id)
                    refundReason = "order-mismatch";
                else if (!OrdinaryCash(operationPayment) ||
                    operationPayment.Status != Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed ||
                    refundPayment.Id == Guid.Empty || operationPayment.Id != refundPayment.Id ||
                    operationPayment.Type.Id != refundPayment.Type.Id ||
                    refundPayment.Sum <= 0 || operationPayment.Sum != refundPayment.Sum)
                    refundReason = "payments-mismatch";
                else if (order.PaymentDiscounts == null || order.PaymentDiscounts.Count != 0)
                    refundReason = "payment-discount-or-advance";
                else
                {
                    // The realized total is computed only after identity and payment checks pass.
                    // For example, with a confirmed amount of 500, the calculated total, the
                    // realized total and the tender must each be 500; a tender of 480 gives
                    // payment-amount-mismatch.
                    refundRealValue = RealizedTotal(order);
                    if (financialData.manual_response.total != financialData.close_confirmed_amount.Value)
                        refundReason = "calculation-amount-mismatch";
                    else if (refundRealValue != financialData.close_confirmed_amount.Value)
                        refundReason = "realization-amount-mismatch";
                    else if (operationPayment.Sum != financialData.close_confirmed_amount.Value)
                        refundReason = "payment-amount-mismatch";
                }
                // Amount is the local function declared at the end of the method, which is in
                // scope here. The log records every compared amount, with "unknown" for a null
                // one.
                SafeLog.Info($"{refundDirection} payments={operationPayments.Count} tender={Amount(operationPayment?.Sum)} confirmedAmount={Amount(financialData.close_confirmed_amount)} calculatedAmount={Amount(financialData.manual_response?.total)} realizedAmount={Amount(refundRealValue)} decision={(refundReason == null ? "allow" : "reject")} reason={refundReason ?? "confirmed-full-cash-storno-no-redemption"} requestSent=false");
                // Any reason blocks; a null reason allows the full cash storno without any
                // redemption.
                if (refundReason != null) throw new OperationCanceledException("SelnoRen: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
                return;
            }
            // A positional waiter order with a processed operation payment goes only through
            // ValidateWaiterPositionalStorno.
            if (UsesWaiterPositional(financialData) && operationPayments != null &&
                operationPayments.Any(x => x != null && x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed))
            { ValidateWaiterPositionalStorno(order, operationPayments); return; }

            // Standalone refund is mutually exclusive; incompatible state fails closed.
            var standaloneRefund = financialData?.braratro_waiter == true && financialData.is_order_edit_screen &&
                financialData.manual && financialData.posOrder &&
                !financialData.prebill_root.HasValue &&
                (financialData.status == OrderStatusEnum.PAID || financialData.close_ack_utc.HasValue) &&
                operationPayments.Count > 0 &&
                operationPayments.Any(x => x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed) &&
                operationPayments.All(x => !x.IsPrepay && !x.IsProcessedAsDiscount &&
                    x.Type.Id != Discount.Id) &&
                order.Payments.All(x => !x.IsPrepay && !x.IsProcessedAsDiscount &&
                    x.Type.Id != Discount.Id);
            // standaloneRefund requires a manual waiter POS order on the edit screen, not a
            // prebill child, either paid or close-acknowledged, and at least one processed
            // operation payment. Neither operation nor order payments may be prepayments or
            // discounts. Anything else is treated as a sale.
            if (!standaloneRefund)
            {
                // The check-in discount is validated only for a sale, meaning no operation payment
                // is processed yet.
                if (!operationPayments.Any(x => x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed))
                    ValidateSingleCheckinDiscount(order, "before-cheque");

                // Positional waiter discounts are validated under the same sale-only condition.
                if (!operationPayments.Any(x => x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed))
                    ValidateWaiterPositionalDiscount(order, "before-cheque", false);
                // A refund-like operation is validated as given. A sale is validated against the
                // settlement payments derived from the order and the operation payments.
                var effectivePayments = operationPayments.Any(x => x.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed)
                    ? operationPayments
                    : CheckinPrepaymentRules.SettlementPayments(order, operationPayments);
                // Each payment is reduced to its sum, its loyalty-discount acceptance, its
                // prepayment flag and its type id. The last argument is true only for a verified
                // sibling split.
                ValidateWaiterPayment(order, true, effectivePayments.Select(x =>
                    (x.Sum, x.Type.AcceptsLoyaltyDiscount, x.IsPrepay, x.Type.Id)),
                    recoveredResult == RecoveredSplitPayment.VerifiedSibling);
                return;
            }

            // The waiter snapshot must be ready before the standalone refund is reconciled.
            EnsureWaiterSnapshotReady(order.Id, false, false);
            // Arrays fix the payment order, so the first element of each can be compared in the
            // legacy cash case.
            var operations = operationPayments.ToArray();
            var original = order.Payments.ToArray();
            string reason = null;
            decimal? liveValue = null;
            decimal? realValue = null;
            // Set only when a single cash tender exceeds the confirmed amount, which is still
            // allowed.
            var legacyReturn = false;
            // The reasons follow the cash storno branch, but for any number of payments. The
            // operation and order payments must match one-to-one by id and type id, with unique
            // ids, all operation payments processed and each sum positive.
            if (financialData.status != OrderStatusEnum.PAID ||
                !financialData.close_ack_utc.HasValue ||
                financialData.close_confirmed_amount.GetValueOrDefault() <= 0 ||
                financialData.financial_operation_pending || financialData.close_outcome_unknown ||
                financialData.remote_replica)
                reason = "close-not-confirmed";
            else if (financialData.orderId != order.Id ||
                string.IsNullOrWhiteSpace(financialData.order?.Id) ||
                financialData.manual_response == null ||
                financialData.manual_response.id != financialData.order.Id)
                reason = "order-mismatch";
            else if (operations.Any(x => x.Id == Guid.Empty || x.Status != Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed || x.Sum <= 0) ||
                operations.Select(x => x.Id).Distinct().Count() != operations.Length ||
                original.Length != operations.Length ||
                original.Select(x => x.Id).Distinct().Count() != original.Length ||
                operations.Any(x => !original.Any(o => o.Id == x.Id && o.Type.Id == x.Type.Id)))
                reason = "payments-mismatch";
            else
            {
                // The tender is the sum of all operation payment sums.
                liveValue = operations.Sum(x => x.Sum);
                realValue = RealizedTotal(order);
                if (financialData.manual_response.total != financialData.close_confirmed_amount.Value)
                    reason = "calculation-amount-mismatch";
                else if (realValue != financialData.close_confirmed_amount.Value)
                    reason = "realization-amount-mismatch";
                else if (liveValue != financialData.close_confirmed_amount.Value)
                {
                    // Example: confirmed 1000 with a single cash tender of 1200 sets legacyReturn,
                    // the log shows excess=200, and the refund is allowed. A tender of 900, or
                    // 1200 split over two payments, gives payment-amount-mismatch. original[0]
                    // exists because the lengths were already checked to be equal.
                    legacyReturn = liveValue.Value > financialData.close_confirmed_amount.Value &&
                        operations.Length == 1 && operations[0].Type.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash &&
                        original[0].Type.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash &&
                        operations[0].DonationType == null && original[0].DonationType == null &&
                        !operations[0].Type.ProcessAsDiscount && !original[0].Type.ProcessAsDiscount;
                    if (!legacyReturn)
                        reason = "payment-amount-mismatch";
                }
            }
            // Formats with the invariant culture and writes "unknown" for null, so log amounts do
            // not depend on the machine's locale.
            string Amount(decimal? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";
            // Excess is the tender minus the confirmed amount. It is "unknown" whenever the tender
            // was not computed.
            SafeLog.Info($"SELNOREN-CHECKIN-REFUND stage=before-cheque operation={Brarovo.Front.Api.SyleLor.Reliability.AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12)} orderState={order.Status} payments={operations.Length} tender={Amount(liveValue)} confirmedAmount={Amount(financialData.close_confirmed_amount)} calculatedAmount={Amount(financialData.manual_response?.total)} realizedAmount={Amount(realValue)} excess={Amount(liveValue - financialData.close_confirmed_amount)} decision={(reason == null ? "allow" : "reject")} reason={reason ?? (legacyReturn ? "confirmed-full-cash-storno" : "confirmed-full-storno")} requestSent=false");
            // Any reason blocks the refund with the same message as the waiter cash branch.
            if (reason != null) throw new OperationCanceledException("SelnoRen: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
        }
    }
}
