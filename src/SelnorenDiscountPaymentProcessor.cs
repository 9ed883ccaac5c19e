/*
 * Implements a host payment processor for a discount payment type that cashiers cannot add by
 * hand; it acts only when the host pays or deletes it. Pay and PaySilently share one flow. They
 * skip detached orders and load the order's saved record from SyleLor.Storage. Waiter-positional
 * orders go to late-payment validation, and manual orders are closed through
 * FinalOperations.MarkClosed with the PAID status saved. Otherwise a payment is accepted only when
 * the remote order has a cash discount or the order also holds a Bonus or SBP payment. PaySilently
 * re-reads the remote order from the server first, and OnPaymentDeleting logs failures, rethrowing
 * only PaymentActionFailedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using Brarovo.Front.Api;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using Brarovo.Front.Api.Data.Organization;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Bank;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// As a MarshalByRefObject, calls from another application domain reach this instance through a
    /// proxy rather than acting on a copy.
    /// </summary>
    public sealed class SelnorenDiscountPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Returned as-is by PaymentSystemKey; it is a different string from paymentSystemName.
        /// </summary>
        private const string paymentSystemKey = "SwipDiscount";
        private const string paymentSystemName = "SelnorenDiscount";

        public string PaymentSystemKey => paymentSystemKey;
        public string PaymentSystemName => paymentSystemName;

        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so the remoting proxy to this object does not time out
            // while the host holds it.
            return null;
        }
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always throws, so this type can never be added by a cashier; the message says the
            // payment type cannot be added manually.
            throw new PaymentActionFailedException("Данный тип оплаты нельзя добавлять вручную", false);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Shared by every instance; entries are tagged with this class name.
        /// </summary>
        static readonly PluginLogger _logger = new PluginLogger(nameof(SelnorenDiscountPaymentProcessor));
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Forwards to ReturnPayment, which is empty, so an emergency cancel changes nothing
            // here.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Only logs the added item; all acceptance rules are left to Pay and PaySilently.
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id})", order);
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Orders that CheckinPrepaymentDetach reports as detached are accepted with no checks,
            // before the lock is taken.
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                return;
            }

            // The lock for this order id is held until the using block ends, covering the storage
            // read, the MarkClosed call and Save.
            using (var _ = OrderLocks.Enter(order.Id))
            {
                _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order);

                var data = SyleLor.Storage.GetData(order.Id);
                // Waiter-positional orders skip every rule below;
                // ValidateWaiterPositionalLatePayment is their only check.
                if (SyleLor.UsesWaiterPositional(data))
                {
                    SyleLor.ValidateWaiterPositionalLatePayment(order, sum);
                    return;
                }

                var selnorenClient = SyleLor.GetSwipClientByPos(pos?.Name);

                if (data != null && data.manual)
                {
                    // The remote order is closed with the amount left after this payment:
                    // ResultSum 1000 and sum 200 pass 800. Any reported error is passed through
                    // UiErrors.ToRussian and thrown, so the PAID status is then neither set nor
                    // saved.
                    FinalOperations.MarkClosed(selnorenClient, order.ResultSum - sum, data.order.Id, out var errorClose);
                    if (!string.IsNullOrEmpty(errorClose))
                    {
                        throw new PaymentActionFailedException(UiErrors.ToRussian(errorClose), false);
                    }
                    // Set in memory and written by Save only after MarkClosed reported no error.
                    data.status = OrderStatusEnum.PAID;
                    SyleLor.Storage.Save();
                    return;
                }
                else if (data != null && data.anonimous)
                {
                    // Anonymous records accept the payment with no further checks.
                    return;
                }

                var storageOrder = data?.order;
                // Both the stored order and the host's payments are logged before the decision, so
                // a refusal can be traced afterwards.
                _logger.SignedInfo("Storage selnoren order: " + (JsonConvert.SerializeObject(storageOrder) ?? "<NULL>"), order);
                _logger.SignedInfo("Payments: " + JsonConvert.SerializeObject(order.Payments), order);

                // A stored order with a positive discount and the cash flag accepts the payment at
                // once; every other case falls through to the three checks below.
                if (storageOrder != null && storageOrder.swipDiscount > 0 && storageOrder.cash)
                {
                    //                разрешена оплата
                }
                else
                {
                    // Each of the three checks refuses the payment unless the order also holds a
                    // Bonus or SBP payment; they fire on a zero discount, on a missing stored
                    // order, or on paid above zero. Example: discount 50, cash false, paid 0
                    // matches none of them and is accepted.
                    if (storageOrder != null && storageOrder.swipDiscount == 0)
                    {
                        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
                        {
                            if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
                            {
                                throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                            }
                        }
                    }

                    if (storageOrder == null)
                    {
                        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
                        {
                            if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
                            {
                                throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                            }
                        }
                    }
                    if (storageOrder != null && storageOrder.paid > 0)
                    {
                        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
                        {
                            if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
                            {
                                throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing; EmergencyCancelPayment and ReturnPaymentSilently forward here, so returns
        /// leave storage and the remote order untouched.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Only logs, with a null order id shown as <NULL>; nothing is reversed.
            _logger.SignedInfo($"Order (id: {orderId?.ToString() ?? "<NULL>"}). PaymentType {paymentTypeId} Sum {sum}", nameof(EmergencyCancelPaymentSilently));
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Accepts every silent payment regardless of sum or order; the real checks run inside
            // PaySilently.
            return true;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                return;
            }

            // Instead of OrderLocks, this path runs inside the scope returned by
            // WalletQrAutoClose.EnterPaymentCallback, which gets the order, item, sum and point of
            // sale and is disposed when the block ends.
            using (Host.WalletTable.WalletQrAutoClose.EnterPaymentCallback(order, paymentItem, sum, pointOfSale))
            {
                _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order);

                var data = SyleLor.Storage.GetData(order.Id);
                if (SyleLor.UsesWaiterPositional(data))
                {
                    SyleLor.ValidateWaiterPositionalLatePayment(order, sum);
                    return;
                }

                var selnorenClient = SyleLor.GetSwipClientByPos(pointOfSale?.Name);

                if (data != null && data.manual)
                {
                    // Once close_ack_utc is set or the status is PAID on a waiter record, a
                    // repeated silent payment is refused instead of writing off again.
                    if (data.braratro_waiter && (data.close_ack_utc != null || data.status == OrderStatusEnum.PAID))
                    {
                        throw new PaymentActionFailedException("SelnoRen: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.", false);
                    }

                    // The cast truncates toward zero, so a sum of 199.99 becomes 199; this integer
                    // is what SetWriteOiffAmount receives.
                    int commission = (int)sum;
                    var nameTerminal = pointOfSale.Name;
                    string errorPayRequest = null;

                    if (data.braratro_waiter)
                    {
                        // Waiter records first call SetWriteOiffAmount for the remote order; a
                        // null result or an error message aborts before MarkClosed, otherwise the
                        // response is kept in manual_response.
                        var res = SmartWalletClient.SetWriteOiffAmount(data.order.Id, commission, nameTerminal, out errorPayRequest);
                        if (res == null || !string.IsNullOrEmpty(errorPayRequest))
                        {
                            throw new PaymentActionFailedException(UiErrors.ToRussian(errorPayRequest), false);
                        }
                        data.manual_response = res;
                    }

                    // errorPayRequest is reused as the out variable; the amount passed is the
                    // order's ResultSum minus this payment, as in Pay.
                    FinalOperations.MarkClosed(selnorenClient, order.ResultSum - sum, data.order.Id, out errorPayRequest);
                    if (!string.IsNullOrEmpty(errorPayRequest))
                    {
                        throw new PaymentActionFailedException(UiErrors.ToRussian(errorPayRequest), false);
                    }
                    // Save writes manual_response and the PAID status together, and is reached
                    // only when every remote call succeeded.
                    data.status = OrderStatusEnum.PAID;
                    SyleLor.Storage.Save();
                    return;
                }
                else if (data != null && data.anonimous)
                {
                    return;
                }

                // A record already marked PAID makes repeated silent callbacks return without
                // contacting the server.
                if (data != null && data.status == OrderStatusEnum.PAID)
                {
                    return;
                }

                var storageOrder = data?.order;
                _logger.SignedInfo("Storage Selnoren order: " + (JsonConvert.SerializeObject(storageOrder) ?? "<NULL>"), order);
                _logger.SignedInfo("Payments: " + JsonConvert.SerializeObject(order.Payments), order);

                // Unlike Pay, a missing stored order is refused outright, even when a Bonus or SBP
                // payment is present.
                if (storageOrder == null)
                {
                    throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                }

                _logger.SignedInfo("Make request to check discount", nameof(PaySilently));
                // The decision uses a fresh copy read from the server, not the stored one; if the
                // server returns null, the null check below applies and only a Bonus or SBP
                // payment lets the payment through.
                storageOrder = selnorenClient.GetOrder(storageOrder.Id, noQueue: true);
                // Same three rules as in Pay, applied to the server copy.
                if (storageOrder != null && storageOrder.swipDiscount > 0 && storageOrder.cash)
                {
                    //                разрешена оплата
                }
                else
                {
                    if (storageOrder != null && storageOrder.swipDiscount == 0)
                    {
                        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
                        {
                            if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
                            {
                                throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                            }
                        }
                    }

                    if (storageOrder == null)
                    {
                        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
                        {
                            if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
                            {
                                throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                            }
                        }
                    }
                    if (storageOrder != null && storageOrder.paid > 0)
                    {
                        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
                        {
                            if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
                            {
                                throw new PaymentActionFailedException("Скидка " + Properties.Settings.Default.merchant_name +
                                    " будет удалена, так как удалена оплата " + Properties.Settings.Default.merchant_name);
                            }
                        }
                    }
                }
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Forwards to the empty ReturnPayment, passing no view manager.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Detached orders are ignored, matching Pay and PaySilently.
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                return;
            }

            _logger.SignedInfo($"Cashier: {cashier.Name} (id:{cashier.Id})", order);
            try
            {
                var data = SyleLor.Storage.GetData(order.Id);
                // Manual records are left untouched when the payment is removed.
                if (data != null && data.manual)
                {
                    return;
                }
                if (data == null)
                {
                    _logger.SignedInfo("Selnoren data for order not found", order);
                    return;
                }
                var selnorenOrder = data.order;
                if (selnorenOrder == null || string.IsNullOrEmpty(selnorenOrder.Id))
                {
                    _logger.SignedInfo("Selnoren order not found in storage", order);
                    return;
                }

                // The client is chosen from the POS name saved on the record, not from the
                // terminal making this call.
                var selnorenClient = SyleLor.GetSwipClientByPos(data.pos);
                var selnorenOrderOnServer = selnorenClient.GetOrder(selnorenOrder.Id, false);
                // A remote order the server does not return ends the handler after logging.
                if (selnorenOrderOnServer == null)
                {
                    _logger.SignedInfo("Selnoren order with Id '" + selnorenOrder.Id + "' not found on selnoren server", order);
                    return;
                }
                _logger.SignedInfo($"Selnoren order on server: paid: {selnorenOrderOnServer.paid}, total: {selnorenOrderOnServer.Total}, state: {selnorenOrderOnServer.OrderStatus}", order);

                // For a manual record whose remote order is unpaid and still NEW, the remote order
                // is closed or deleted and this order is detached from split bookkeeping.
                if (data.manual && selnorenOrderOnServer.paid == 0 && selnorenOrderOnServer.OrderStatus == SmartWallet.OrderStatus.NEW)
                {
                    SyleLor.CloseOrDeleteSwipOrder(selnorenClient, order);
                    // TryRemove yields the parent that held this child order; RemoveWhen then
                    // takes this id out of the parent's group and drops the group once it is
                    // empty, or at once if it is null.
                    if (SyleLor.SplittedChildOrders.TryRemove(order.Id, out var parent))
                    {
                        SyleLor.SplittedOrders.RemoveWhen(parent, group =>
                        {
                            if (group == null)
                            {
                                return true;
                            }

                            group.Remove(order.Id);
                            return group.Count == 0;
                        });
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                // Refusals are logged and rethrown so the host receives them.
                _logger.SignedError("Payment action Failed. Error on delete payment item '" + (paymentItem?.Type?.Name) + "'", order, ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and swallowed, so the deletion call returns
                // normally.
                _logger.SignedError("Error on delete payment item '" + (paymentItem?.Type?.Name) + "'", order, ex);
            }
        }
    }
}
