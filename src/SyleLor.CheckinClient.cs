/*
 * Links a loyalty customer to an order from an HTTP check-in request, applies the loyalty discount
 * that results, and checks waiter payments against the stored loyalty calculation. On POST,
 * CheckinClient sorts the identity into a phone or a card, prepares split child orders, binds the
 * customer through SmartWalletClient and saves the result to Storage. Any other method resets the
 * link instead. SetDiscount tries several discount routes in a fixed order, and the first one that
 * applies ends it. ValidateWaiterPayment, EnsureWaiterSnapshotReady and WaiterPositionalVector
 * share the per-order SwipData in Storage and the split registries, and they throw to stop a
 * payment whose state or sums do not agree.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Devices;
using Brarovo.Front.Api.Data.Loyalty;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Quantity;
using Brarovo.Front.Api.Data.Quantity.Units;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Views;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Samples.ChequeQrPay;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
using SmartWallet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Windows;
using static System.Net.Mime.MediaTypeNames;

namespace Brarovo.Front.Api.SyleLor
{
	/// <summary>
	/// Main plugin class.
	/// </summary>
	[PluginLicenseModuleId(21019218)]
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
        #region Implementation

        /// <summary>
        /// Picks one discount route for the order, and the first one that applies returns. The
        /// routes in order are waiter positional, then the scoped external net, then single
        /// check-in positional, and last a whole-order discount equal to totalOriginal minus total.
        /// For example, 1000 and 850 give 150. If manual_response is null, the nullable subtraction
        /// gives null, which becomes 0, and nothing is applied. A failed apply throws
        /// EntityAlreadyInUseException only when throw_exception is set.
        /// </summary>
        private static void SetDiscount(Guid orderId, bool throw_exception, IOperationService os, SwipData storageData)
        {
            // The published scope covers every branch below, so it is disposed on the early
            // returns as well.
            using (CheckinPrepaymentDetach.Publish(orderId))
            {
                CheckinPrepaymentDetach.EnsureActive(orderId);
                CheckinPrepaymentDetach.EnsureActive(storageData);
                if (CheckinPrepaymentDetach.IsQualifiedAttempt(orderId))
                {
                    // The order is recalculated against the stored data only for a qualified
                    // attempt, and this happens before any discount is chosen.
                    CheckinPrepaymentRules.EnsureCalculation(PluginContext.Operations.GetOrderById(orderId), storageData);
                }
                if (UsesWaiterPositional(storageData))
                {
                    ApplyWaiterPositionalDiscount(os.GetOrderById(orderId), os, storageData, false);
                    return;
                }
                if (CheckinExternalNet.IsScoped(orderId) && CheckinExternalNet.TryApplyDiscount(os.GetOrderById(orderId), os, storageData))
                {
                    return;
                }
                if (UsesSingleCheckinPositional(storageData))
                {
                    ApplySingleCheckinDiscount(PluginContext.Operations.GetOrderById(orderId), os, storageData);
                    return;
                }
                SafeLog.Info("Total original: " + storageData.manual_response?.totalOriginal.ToString());
                SafeLog.Info("Total: " + storageData.manual_response?.total.ToString());
                decimal discount_amount = (storageData.manual_response?.totalOriginal - storageData.manual_response?.total).GetValueOrDefault();
                if (discount_amount > 0)
                {
                    SafeLog.Info("Try to set discount");
                    IPaymentType Discount_1 = Discount; // это значит, что у платежного типа должен быть отмечен тип "дисконт" 
                    // Hands the amount to the overload that takes an amount, an order and the
                    // operation service, and reads back whether it succeeded.
                    if (!SetDiscount(discount_amount, PluginContext.Operations.GetOrderById(orderId), os) && throw_exception)
                    {
                        throw new EntityAlreadyInUseException();
                    }
                }
            }
        }

        /// <summary>
        /// Any method other than POST is treated as an unlink. When send_answer is false, errors
        /// are thrown as InvalidOperationException instead of being written to the response, and a
        /// success writes nothing. A null os falls back to PluginContext.Operations.
        /// </summary>
        private void CheckinClient(string method, HttpListenerResponse response, string body, Guid orderId, bool send_answer = true, IOperationService os = null, bool checkinModifierQuantity = false)
        {
            CheckinRebindGuard.EnsureReady(orderId, "checkin-client");
            if (os == null)
            {
                os = PluginContext.Operations;
            }
            if (method == "POST")
            {
                CheckinRequest vals = JsonConvert.DeserializeObject<CheckinRequest>(body);
                string identity = vals.Value?.TrimStart('+');
                SwipData storageData = Storage.GetData(orderId);
                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                string card_id = null;
                string phone = null;
                string error_txt = null;
                string new_phone = null;
                bool isOrderDeleted = false;
                // An 11-character value starting with 7 or 8 is a phone, so "79161234567" becomes
                // phone. A shorter value such as "7123", or one starting with any other character,
                // is treated as a card id.
                if (identity.StartsWith("7") || identity.StartsWith("8"))
                {
                    if (identity.Length == 11)
                        phone = identity;
                    else
                        card_id = identity;
                }
                else
                {
                    card_id = identity;
                }
                // When the data was already pre-created for several merchants, split handling is
                // skipped. Otherwise storageData is replaced by the child-order data, and a null
                // result is reported as an error.
                if (storageData?.multi_merchant_pre_created != true)
                {
                    if (!SelnorenPaymentProcessor.CheckForSplittedOrderAndCreate(orderId, order.Waiter, ref error_txt, ref new_phone, ref isOrderDeleted, card_id, phone, checkinModifierQuantity))
                    {
                        if (!send_answer)
                            throw new InvalidOperationException(UiErrors.ToRussian(error_txt));
                        // Errors reach the waiter as HTTP 200 with a WaiterMessage body, not as an
                        // error status, so clients must read the body.
                        SendAnswer(response, (int)HttpStatusCode.OK, new { WaiterMessage = UiErrors.ToRussian(error_txt) });
                        return;
                    }
                    storageData = SelnorenPaymentProcessor.FillChildOrdersData(orderId, order, null, ref error_txt, card_id, phone);
                    if (storageData == null)
                    {
                        if (!send_answer)
                            throw new InvalidOperationException(UiErrors.ToRussian(error_txt));
                        SendAnswer(response, (int)HttpStatusCode.OK, new { WaiterMessage = UiErrors.ToRussian(error_txt) });
                        return;
                    }
                }
                // The customer is bound only when no calculation is stored yet, so a repeated
                // check-in keeps the first manual_response and only refreshes the balance.
                if (storageData.manual_response == null)
                {
                    var result = SmartWalletClient.BindCustomer(storageData.order.Id, card_id, phone, storageData.pos, storageData.parentOrderId, out error_txt);
                    if (!string.IsNullOrEmpty(error_txt))
                    {
                        if (!send_answer)
                            throw new InvalidOperationException(UiErrors.ToRussian(error_txt));
                        SendAnswer(response, (int)HttpStatusCode.OK, new { WaiterMessage = UiErrors.ToRussian(error_txt) });
                        return;
                    }
                    storageData.manual = true;
                    storageData.manual_response = result;
                    storageData.wallet_id = card_id;
                    storageData.phone = phone;
                }
                // The balance is fetched on every POST. Its phone and name pass through
                // null-conditionals, so a null balance response passes nulls to
                // AddOrReplaceStorageData.
                storageData.balance_response = SmartWalletClient.GetCustomerInfo(card_id, phone, storageData.pos, out error_txt);
                using (CheckinPrepaymentDetach.Publish(orderId))
                {
                    CheckinPrepaymentDetach.EnsureActive(orderId);
                    if (CheckinPrepaymentDetach.IsQualifiedAttempt(orderId))
                    {
                        CheckinPrepaymentRules.EnsureCalculation(PluginContext.Operations.GetOrderById(orderId), storageData);
                    }
                    Helper.AddOrReplaceStorageData(orderId, storageData.manual_response, card_id, storageData.balance_response?.phone, storageData.balance_response?.name, os);
                    // Saving happens inside the published scope, after the recalculation, so the
                    // synced data includes it.
                    Storage.SaveAndSync(orderId);
                }
                // Answering 204 also makes SendAnswer commit the fresh reset state.
                if (send_answer)
                    SendAnswer(response, (int)System.Net.HttpStatusCode.NoContent, null);
            }
            else
            {
                // The reset gets whatever TryGetResetData found, which is null when nothing is
                // stored.
                Storage.TryGetResetData(orderId, out SwipData existingData);
                UnifiedPrepaymentReset.Reset(orderId, os, "waiter-unlink", existingData);
                if (send_answer)
                    SendAnswer(response, (int)System.Net.HttpStatusCode.NoContent, null);
            }
        }

        /// <summary>
        /// Writes the HTTP reply and logs any exception without rethrowing it. A 204 commits the
        /// fresh reset state first, even when response is null and nothing is written. A JSON body
        /// with a Content-Type header is sent only when resp is non-null.
        /// </summary>
        private void SendAnswer(HttpListenerResponse response, int code, object resp)
        {
            if (code == 204)
            {
                UnifiedPrepaymentReset.CommitFresh(false);
            }
            try
            {
                if (response == null)
                    return;
                SafeLog.Info($"HTTP CODE: {code}, BODY: {(resp == null ? "null" : JsonConvert.SerializeObject(resp))}");
                response.StatusCode = code;
                if (resp != null)
                {
                    response.Headers.Add("Content-Type", "application/json");
                    using (StreamWriter output = new StreamWriter(response.OutputStream, Encoding.UTF8))
                    {
                        output.WriteLine(JsonConvert.SerializeObject(resp));
                    }
                }
                response.OutputStream.Close();
            }
            catch (Exception exc)
            {
                SafeLog.Error(exc);
            }
        }

        /// <summary>
        /// Stops financial commands while a split is in progress. The parent is parentOrderId, or
        /// the order itself. The order is blocked if it is pending a split or its parent has a
        /// split worker. Otherwise it is blocked if it or any sibling under the same parent is
        /// preparing or pending. For a verified restored sibling, the restored pair must exist and
        /// neither half may be pending. The blocked flag is handed to
        /// WaiterPaymentRules.EnsureReady, and an unknown loyalty outcome always throws.
        /// </summary>
        private static void EnsureWaiterSnapshotReady(Guid id, bool verifiedRestoredSibling = false, bool rebindChecked = false)
        {
            // Callers that have already run the rebind guard pass rebindChecked so it is not
            // repeated.
            if (!rebindChecked)
            {
                CheckinRebindGuard.EnsureReady(id, "waiter-snapshot");
            }
            SwipData orderData = Storage.GetData(id);
            Guid parent = orderData?.parentOrderId ?? id;
            bool blocked = PendingSplitOrders.ContainsKey(id) || SplitWorkers.ContainsKey(parent);
            if (!blocked)
            {
                if (!verifiedRestoredSibling)
                {
                    blocked = orderData?.split_preparation_pending == true || Storage.GetMatchingData(x => x.parentOrderId == parent).Any(x => x.parentOrderId == parent && (x.split_preparation_pending || PendingSplitOrders.ContainsKey(x.orderId)));
                }
                else
                {
                    SwipData[] pair = Storage.GetRestoredSplitPair(id);
                    blocked = pair == null || pair.Any(x => PendingSplitOrders.ContainsKey(x.orderId));
                }
            }
            if (blocked)
            {
                SafeLog.Info("SELNOREN-DIAG Waiter Snapshot Preparing; financial command not sent");
            }
            WaiterPaymentRules.EnsureReady(blocked);
            if (orderData?.loyalty_outcome_unknown == true)
            {
                throw new OperationCanceledException("SelnoRen: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
            }
        }

        /// <summary>
        /// Applies only to waiter orders that hold a loyalty calculation, and returns quietly for
        /// all others. settlementPayments, when given, replaces the order's own payments, for
        /// example to check a payment set that is still being proposed. The positional route
        /// refuses orders that are already closed and then checks only the loyalty prepayments. The
        /// non-positional route separates orders that are already closed from orders that are still
        /// open.
        /// </summary>
        private static void ValidateWaiterPayment(IOrder order, bool requireCoverage = true, IEnumerable<(decimal Amount, bool AcceptsLoyaltyDiscount, bool IsPrepay, Guid TypeId)> settlementPayments = null, bool verifiedRestoredSibling = false)
        {
            SwipData data = Storage.GetData(order.Id);
            if (data?.braratro_waiter != true || data.manual_response == null)
            {
                return;
            }
            EnsureWaiterSnapshotReady(order.Id, verifiedRestoredSibling, false);
            // Payments are reduced to amount, loyalty acceptance, prepay flag and type id, so both
            // sources are checked the same way.
            var payments = (settlementPayments ?? order.Payments.Select(x => (x.Sum, x.Type.AcceptsLoyaltyDiscount, x.IsPrepay, x.Type.Id))).ToArray();
            if (UsesWaiterPositional(data))
            {
                if (data.status == OrderStatusEnum.PAID || data.close_ack_utc.HasValue)
                {
                    throw new OperationCanceledException("SelnoRen: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
                }
                ValidateWaiterPositionalDiscount(order, "payment-validation");
                if (!requireCoverage)
                {
                    return;
                }
                decimal coveredBonus = WaiterPaymentRules.Covered(payments.Where(x => x.AcceptsLoyaltyDiscount && x.IsPrepay).Select(x => (x.Amount, x.AcceptsLoyaltyDiscount, x.IsPrepay)));
                WaiterPaymentRules.EnsureCovered(data.manual_response.total, coveredBonus);
                return;
            }
            // Only payment discounts of the plugin's own discount type count toward
            // appliedDiscount.
            decimal appliedDiscount = order.PaymentDiscounts.Where(x => ((IEntity)x.Discount.DiscountType).Id == ((IEntity)DiscountType).Id).Sum(x => x.DiscountSum);
            decimal realizedTotal = data.manual_response.total;
            decimal realizedDiscount = RealizedTotal(order);
            if (data.close_ack_utc.HasValue || data.status == OrderStatusEnum.PAID)
            {
                decimal committedDiscount = payments.Where(x => x.AcceptsLoyaltyDiscount && x.IsPrepay).Sum(x => x.Amount);
                // A missing requested amount becomes -1, which fails the requested >= 0 test, so a
                // closed order without one is always refused.
                decimal requested = data.loyalty_requested_points ?? -1;
                // A close is confirmed only if it is paid and acknowledged, the confirmed amount
                // equals the calculated total, and no operation is pending or unknown. The loyalty
                // amount must appear once, either as committed prepayments or as an applied
                // discount. The order's realized sum must equal the total, or the total plus the
                // requested amount.
                bool confirmedClose = requireCoverage && data.status == OrderStatusEnum.PAID && data.close_ack_utc.HasValue && data.close_confirmed_amount > 0 && data.close_confirmed_amount == realizedTotal && !data.financial_operation_pending && !data.close_outcome_unknown && !data.remote_replica && requested >= 0 
                    && (committedDiscount == requested || (committedDiscount == 0 && appliedDiscount == requested))
                    && (appliedDiscount == 0 || appliedDiscount == requested)
                    && (realizedDiscount == realizedTotal || realizedDiscount == realizedTotal + requested);
                decimal coveredBonus = WaiterPaymentRules.Covered(payments.Where(x => x.AcceptsLoyaltyDiscount && x.IsPrepay).Select(x => (x.Amount, x.AcceptsLoyaltyDiscount, x.IsPrepay)));
                SafeLog.Info(SafeDiagnostics.WaiterPayment(realizedTotal, coveredBonus));
                if (!confirmedClose || coveredBonus < realizedTotal)
                {
                    throw new OperationCanceledException("SelnoRen: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
                }
                return;
            }
            // The order must agree with the calculation, with or without the applied discount.
            // Example: total 850, realized 700 and applied 150 pass, but realized 700 with applied
            // 0 throws.
            if (realizedDiscount != realizedTotal && realizedDiscount + appliedDiscount != realizedTotal)
            {
                throw new OperationCanceledException("SelnoRen: сумма оплаты устарела или недостаточна. Обновите экран оплаты и проверьте доплату; заказ не заблокирован.");
            }
            if (!requireCoverage)
            {
                return;
            }
            // Coverage adds the rule-based covered sum to every loyalty-accepting payment, leaving
            // out prepayments of zero or less.
            decimal confirmed = WaiterPaymentRules.Covered(payments.Select(x => (x.Amount, x.AcceptsLoyaltyDiscount, x.IsPrepay))) + payments.Where(x => x.AcceptsLoyaltyDiscount && !(x.IsPrepay && x.Amount <= 0)).Sum(x => x.Amount);
            SafeLog.Info(SafeDiagnostics.WaiterPayment(realizedTotal, confirmed));
            WaiterPaymentRules.EnsureCovered(realizedTotal, confirmed);
        }

        /// <summary>
        /// Null data gives false. Both the origin flag and the created flag are needed, and the
        /// modifier-quantity and single check-in modes each take precedence over this route.
        /// </summary>
        internal static bool UsesWaiterPositional(SwipData data)
        {
            return data?.waiter_positional_origin == true
                && data.waiter_positional_created
                && !data.checkin_modifier_quantity
                && !data.single_checkin_positional;
        }

        /// <summary>
        /// An order already on the positional route may continue. Existing binding data, another
        /// check-in mode, an edit screen, a replica, a prebill, an anonymous order or a pending
        /// wallet QR all rule it out, as does any applied discount of another type.
        /// </summary>
        private static bool CanStartWaiterPositional(IOrder order, SwipData data)
        {
            if (UsesWaiterPositional(data)) return true;
            if (data?.order != null || data?.checkin_modifier_quantity == true || data?.single_checkin_positional == true
                || data?.is_order_edit_screen == true
                || data?.remote_replica == true || data?.prebill_root != null || data?.anonimous == true
                || data?.wallet_qr_sdk_pending == true || !string.IsNullOrEmpty(data?.wallet_qr_prebill_order_id)) return false;
            // Чужая внешняя скидка, привязка, точка приема или несохраненное предчековое намерение закрепляют старый путь.
            return !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id);
        }

        /// <summary>
        /// Returns without change when the order cannot start the route, and creates SwipData when
        /// none exists. Because already-positional data passes CanStartWaiterPositional early, the
        /// second check can still throw for it. On success the origin flag is set and synced.
        /// </summary>
        private static void EnsureWaiterPositionalOrigin(Guid id)
        {
            SwipData data = Storage.GetData(id);
            IOrder order = PluginContext.Operations.GetOrderById(id);
            if (!CanStartWaiterPositional(order, data))
            {
                return;
            }
            if (data == null)
            {
                data = new SwipData { orderId = id };
                Storage.AddData(data, true);
            }
            if (data.remote_replica || data.prebill_root != null || data.checkin_modifier_quantity || data.single_checkin_positional || data.anonimous || data.wallet_qr_sdk_pending || !string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) || order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id))
            {
                throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            data.waiter_positional_origin = true;
            Storage.SaveAndSync(id);
        }

        /// <summary>
        /// Rebuilds the purchase vector from the order's live items and checks it against the
        /// stored server calculation. The result is each server line's item id and discount, in
        /// server order. Any mismatch throws before any discount is applied.
        /// </summary>
        private static List<(Guid position, decimal discount)> WaiterPositionalVector(IOrder order, SwipData data)
        {
            if (!UsesWaiterPositional(data) || data.manual != true || data.posOrder != true || data.orderId != order.Id || data.remote_replica || data.anonimous
                || data.prebill_root != null || data.identity_binding_pending || data.waiter_binding_invalid || data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown || data.wallet_qr_sdk_pending || !string.IsNullOrEmpty(data.wallet_qr_prebill_order_id)
                || !(data.manual_response is ServerLoyaltyCalculation result) || order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id))
            {
                throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            WaiterPositionalCalculationClient.Verify(data, result);
            List<SmartWallet.Purchase> vector = new List<SmartWallet.Purchase>();
            // Deleted items are skipped. Products and compounds each expand to purchases, and any
            // other item type stops the payment.
            foreach (IOrderRootItem item in order.Items.Where(x => !x.Deleted))
            {
                if (item is IOrderProductItem productItem)
                {
                    vector.AddRange(PurchasesForProduct(productItem));
                }
                else if (item is IOrderCompoundItem compoundItem)
                {
                    vector.AddRange(CompoundPurchases.Create(compoundItem));
                }
                else
                {
                    throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                }
            }
            LoyaltyCalculationValidation.Verify(data.order.Id, result.totalOriginal, vector, result);
            List<ServerPurchaseDiscount> lines = result.lineDiscounts;
            // The vector must be non-empty, match the server lines one to one, have unique ids,
            // and add up to totalOriginal. Example: purchases of 300 and 200 need totalOriginal
            // 500 and exactly two lines.
            if (vector.Count == 0 || lines.Count != vector.Count || vector.Select(x => x.Id).Distinct().Count() != vector.Count || vector.Sum(x => x.Amount) != result.totalOriginal)
            {
                throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            foreach (ServerPurchaseDiscount line in lines)
            {
                // Lines are matched by parsing each purchase id as a Guid. The distinct-id check
                // above keeps SingleOrDefault from seeing two matches.
                SmartWallet.Purchase vectorPurchase = vector.SingleOrDefault(x => Guid.TryParse(x.Id, out Guid itemId) && itemId == line.ItemId);
                // For each line, the discount must lie between 0 and the amount with at most two
                // decimals. Price times quantity must equal the amount, and the merchant discount
                // must be absent or zero. For a single unit, the price without discount must be
                // the amount minus the discount, so 300 with a discount of 45.50 needs 254.50.
                if (vectorPurchase == null || vectorPurchase.ProductId != line.ProductId || (vectorPurchase.parentId ?? "") != (line.ParentProductId ?? "")
                    || vectorPurchase.Quantity <= 0 || vectorPurchase.Quantity != line.Quantity || vectorPurchase.Amount != line.Amount || vectorPurchase.Price * vectorPurchase.Quantity != vectorPurchase.Amount
                    || line.Discount < 0 || line.Discount > line.Amount || decimal.Round(line.Discount, 2) != line.Discount || (line.Price != null && line.Price != vectorPurchase.Price) || (line.MerchantDiscount != null && line.MerchantDiscount != 0)
                    || (line.Quantity == 1 && line.PriceWithoutDiscount != null && line.PriceWithoutDiscount != line.Amount - line.Discount))
                {
                    throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                }
            }
            return lines.Select(x => (x.ItemId, x.Discount)).ToList();
        }

        /// <summary>
        /// Returns the order's payments of the Discount payment type that are not prepayments.
        /// </summary>
        private static IPaymentItem[] WaiterBonusPayments(IOrder order)
        {
            return order.Payments.Where(x => x.Type.Id == Discount.Id && !x.IsPrepay).ToArray();
        }
        #endregion
    }
}
