/*
 * Implements a point-of-sale payment processor that sends an order to a SmartWallet service
 * through a per-terminal client. It then polls that service until the customer pays, a discount
 * card or cash choice arrives, the wait window closes, or the configured timeout passes.
 * OnPaymentAdded drives the interactive flow: it links a loyalty client found by card to the
 * order, sends the adjusted total, waits through WaitForPay, and rewrites the order's payment
 * items through SetType so that the sum lands on the plugin type or the SBP type. Pay prints any
 * required fiscal cheque and closes the wallet order, first re-sending the amount and waiting
 * again when the bonus path left the order in the static Data map. Pay's bonus branch runs only
 * when the instance fields client and total were set earlier on the same instance and Data holds
 * the order. OnPaymentAdded, SetType, Pay and PaySilently each check CheckinPrepaymentDetach
 * first, and they stop or refuse once the order is detached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Smws;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Host.WalletTable;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
using SmartWallet;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.Data.Brd.Clients;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Extensions.Common;
using Order = SmartWallet.Order;
using OrderStatus = SmartWallet.OrderStatus;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// The host uses this class as an IPaymentProcessor. Deriving from MarshalByRefObject lets it
    /// be called by reference across an application-domain boundary.
    /// </summary>
    public sealed class SwipSbpPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger("SwipSbpPaymentProcessor");

        /// <summary>
        /// The key and the display name hold the same string, and the host reads them through the
        /// two properties below.
        /// </summary>
        private const string paymentSystemKey = "SwipSBP";

        private const string paymentSystemName = "SwipSBP";



        /// <summary>
        /// Holds the loyalty client that WaitForPay finds by discount card. OnPaymentAdded attaches
        /// it to the order, and Pay's bonus branch needs it to be non-null. Nothing in this class
        /// sets it back to null, so it stays set for later orders handled by the same instance.
        /// </summary>
        IClient client = null;
        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        /// This window is shown while the wallet is polled. WaitForPay cancels its wait when the
        /// window starts closing, and it closes the window on the UI thread when the wait ends.
        /// </summary>
        WaitWindow waitWindow;

        /// <summary>
        /// Holds the order's ResultSum taken just before the client is linked. OnPaymentAdded and
        /// Pay treat the drop from this value to the later ResultSum as the merchant discount.
        /// </summary>
        decimal total;

        /// <summary>
        /// Returning null gives this remoting object an infinite lease, so it is not reclaimed
        /// while the host still holds a proxy to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }


        // Для хранения текущей информации о заказах
        public static Dictionary<Guid, Order> Data = new Dictionary<Guid, Order>();

        /// <summary>
        /// Always refuses. After logging, it throws a message telling the cashier to choose the
        /// merchant's own option, and the order is fetched only for the log line.
        /// </summary>
        public void CollectData(
            Guid orderId,
            Guid paymentTypeId,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {

            IOrder order = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo($"Collect data. ViewManager: {viewManager}", order, "CollectData");

            throw new PaymentActionFailedException($"Нельзя применить. Выберите {Settings.Default.merchant_name}", false);
        }

        /// <summary>
        /// Clears Purchases on the given object itself and returns that same object, so the
        /// caller's order also loses its purchase list. It is used to shrink what is stored as
        /// rollback data.
        /// </summary>
        private Order GetMini(Order order)
        {
            order.Purchases = null;
            return order;
        }

        /// <summary>
        /// Polls the wallet about once a second and returns the last state it read, or null if none
        /// came back. The wait ends on timeout or a closing window. It also ends on a pending order
        /// whose discount card matches a client, or a pending order that needs a fiscal cheque
        /// first. A payment, a wallet discount or a cash choice ends it too. merchantDiscount is
        /// true only on the discount-card return.
        /// </summary>
        private Order WaitForPay(Order orderToPay, WaitWindow waitWindow, IPaymentDataContext context, SwipClient instance, out bool merchantDiscount)
        {
            merchantDiscount = false;
            Order order = null;

            try
            {
                // The window's Closing handler sets this flag, and the loop tests it once per
                // pass, so a close is noticed within about a second.
                bool cancel = false;
                if (waitWindow != null)
                {
                    waitWindow.Closing += (sender, args) =>
                    {
                        cancel = true;
                    };
                }


                _logger.SignedInfo("Fast food or customer identity, waiting... Timeout: " + Settings.Default.Timeout, "WaitForPay");
                DateTime startTime = DateTime.Now;
                // The loop measures elapsed time with wall-clock DateTime.Now. For example, with
                // Timeout 120 there are at most about 120 passes, because each pass that neither
                // returns nor breaks sleeps for one second.
                while (DateTime.Now.Subtract(startTime) < TimeSpan.FromSeconds(Settings.Default.Timeout) && !cancel)
                {
                    PluginRuntime.EnsureRunning();

                    _logger.SignedInfo("Swip OrderId " + orderToPay.Id, "WaitForPay");
                    order = instance.GetOrder(orderToPay.Id, true);

                    // No state came back yet, so the loop sleeps and polls again without running
                    // the checks below.
                    if (order == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // A pending order with a discount card is looked up by card among the host's
                    // clients. On a match the client is kept for OnPaymentAdded and the wait ends
                    // at once. With no match an error is posted and the pass goes on to the other
                    // checks, so the error can repeat every second while the card stays unmatched.
                    if (!string.IsNullOrWhiteSpace(order.discountCard) && order.OrderStatus == OrderStatus.pending)
                    {
                        _logger.SignedInfo("Discount card: " + order.discountCard, "WaitForPay");

                        
                        IClient client = PluginContext.Operations.SearchClients(order.discountCard, PluginContext.Operations.GetDefaultCredentials(), Brarovo.Front.Api.Data.Search.SearchType.ByCard).FirstOrDefault();
                        if (client != null)
                        {
                            _logger.SignedInfo("Guest Name: " + client.Name, "WaitForPay");
                            this.client = client;
                            // GetMini strips Purchases from the polled order itself, so the order
                            // returned here has no purchase list either.
                            context.SetRollbackData(GetMini(order));
                            merchantDiscount = true;
                            return order;
                        }
                        else
                        {
                            _logger.SignedInfo("No client", "WaitForPay");
                            PluginContext.Operations.AddErrorMessage($"Не удается найти карту с номером {orderToPay.discountCard}", Settings.Default.merchant_name);
                        }
                    }


                    _logger.SignedInfo($"FiscalCheckBeforePayment {orderToPay.FiscalCheckBeforePayment}, OrderStatus {order.OrderStatus}", "WaitForPay");
                    // When the order must be fiscalised before payment, a pending state is enough
                    // to return, without waiting for a payment.
                    if (orderToPay.FiscalCheckBeforePayment && order.OrderStatus == OrderStatus.pending)
                    {
                        return order;
                    }

                    _logger.SignedInfo($"Order {order.MerchantOrderNumber} state is {order.OrderStatus}", "WaitForPay");
                    // A payment or a wallet discount ends the wait. Breaking here normally leaves
                    // the elapsed time under the timeout, so the wallet order is not closed below.
                    if (order != null && order.paid > 0 || order != null && order.swipDiscount > 0)
                    {
                        _logger.SignedInfo("Paid >0 || discount >0", "WaitForPay");
                        break;
                    }
                    else if (order.cash)
                    {
                        // A cash choice also ends the wait, and the caller then shows the cash
                        // prompt.
                        _logger.SignedInfo("Cash!", "WaitForPay");
                        break;
                    }
                    Thread.Sleep(1000);
                }

                _logger.SignedInfo("Cancel: " + cancel, "WaitForPay");
                // This counts as a timeout only when the full period passed. A closed wait window
                // ends the loop early without counting as a timeout, so the wallet order is left
                // open in that case.
                var timeout = DateTime.Now.Subtract(startTime) > TimeSpan.FromSeconds(Settings.Default.Timeout);
                _logger.SignedInfo("Timeout: " + timeout, "WaitForPay");

                if (timeout)
                {
                    _logger.SignedInfo("Timeout before fiscalization", "WaitForPay");
                    // On timeout the wallet order is closed with a zero sum and the local copy is
                    // marked cancelled. Both callers then report it as a cancelled order.
                    FinalOperations.Close(instance, orderToPay.Id, 0m);
                    if (order != null)
                        order.OrderStatus = OrderStatus.cancelled;
                }
            }
            finally
            {
                try
                {
                    // This runs on every exit, including the early returns, and marshals the close
                    // to the UI thread because WPF windows are touched only there. A failure, such
                    // as having no running Application, is only logged.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        waitWindow?.Close();
                    });
                }
                catch (Exception ex)
                {
                    _logger.SignedWarn("Error occurred while closing window", ex, "WaitForPay");
                }
            }
            return order;
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Delegates to ReturnPayment, so an emergency cancel is handled as an ordinary refund of
        /// sum.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        // Called when a cashier have added a payment item with the plugin's type to an order
        public void OnPaymentAdded(IOrder order,
                                   IPaymentItem paymentItem,
                                   IUser cashier,
                                   IOperationService operationService,
                                   IReceiptPrinter printer,
                                   IViewManager viewManager,
                                   IPaymentDataContext context)
        {
            // The detach check is repeated after each step that can take a while, such as popups,
            // client linking and the wallet wait. A detached order leaves the method with no
            // further edits or error messages.
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
                return;
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id})", order, "OnPaymentAdded");

            try
            {
                // The wallet order comes from the rollback data set by WaitForPay, or else from
                // Data. If neither has it, reading Total below throws, and the catch removes the
                // plugin's payment item.
                var orderDto = (context.GetRollbackData<Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null));
                if (CheckinPrepaymentDetach.IsDetached(order.Id))
                    return;

                // rsum becomes the item's sum and currentModernPromotionItem becomes its upper
                // limit in SetType. Both start at the wallet total and are lowered below for
                // discounts.
                decimal currentModernPromotionItem = orderDto.Total;
                decimal rsum = orderDto.Total;

                // Only New and Confirmed payments are gathered, and only for the log line.
                var ordersPayments = PluginContext.Operations.GetOrderById(order.Id).Payments.Where(payment => payment.Status == PaymentStatus.New || payment.Status == PaymentStatus.Confirmed).ToList();
                if (ordersPayments.Count() > 0)
                    _logger.SignedInfo($"Sum: {rsum}. Payments:\r\n. {string.Join("\r\n", ordersPayments.Select(p => $"Name {p.Type.Name} Sum {p.Sum} State {p.Status}"))}", order, "OnPaymentAdded");

                // This block is the first pass for an order with a linked client, before Data has
                // an entry. Inside the Publish scope the sum before linking is stored in total, so
                // that the later drop in ResultSum can be taken as the merchant discount.
                if (client != null && !Data.ContainsKey(order.Id))
                {
                    using (CheckinPrepaymentDetach.Publish(order.Id))
                    {
                        this.total = order.ResultSum;
                        if (operationService.AddClientToOrder(order, client, operationService.GetDefaultCredentials()))
                        {
                            try
                            {
                                _logger.SignedInfo($"Client '{client.Name}' added to order", order, "OnPaymentAdded");
                                // A guest named after the client is added and deleted at once.
                                // Errors here are only logged and do not stop the payment.
                                var orderGuest = operationService.AddOrderGuest(client.Name, operationService.GetOrderById(order.Id),
                                    operationService.GetDefaultCredentials());
                                operationService.DeleteOrderGuest(operationService.GetOrderById(order.Id),
                                    orderGuest,
                                    operationService.GetDefaultCredentials());
                            }
                            catch (Exception ex)
                            {
                                _logger.SignedError("Error", ex, "OnPaymentAdded");
                            }

                        }
                        else
                        {
                            _logger.SignedInfo($"Client '{client.Name}' NOT added to order", order, "OnPaymentAdded");
                        }
                    }

                    bool useBraratroCardBonus = false;
                    // A bonus write-off is offered only when the setting is on. With a loyalty
                    // form from the wallet, its first button means yes; otherwise a yes/no popup
                    // asks.
                    if (Settings.Default.UseBraratroCardBonus)
                    {
                        if (orderDto.loyaltyAction?.form != null)
                        {
                            useBraratroCardBonus = viewManager.ShowChooserPopup(orderDto.loyaltyAction.form.title, new List<string>() { orderDto.loyaltyAction.form.button1, orderDto.loyaltyAction.form.button2 }, -1, ButtonWidth.M) == 0;
                        }
                        else
                        {
                            useBraratroCardBonus = viewManager.ShowYesNoPopup("Бонусы BRARATROCard", "Для списания бонусов зайдите в БЕЗНАЛИЧНЫЙ РАСЧЕТ - Оплата баллами.\r\n\r\n\r\nСписать баллы?");
                        }
                    }

                    if (CheckinPrepaymentDetach.IsDetached(order.Id))
                        return;
                    // Bonus path: the item sum becomes 0, so SetType below deletes the item, and
                    // the wallet order is kept in Data. A later pass skips this block because the
                    // key exists, and Pay uses the entry. Data.Add cannot hit a duplicate key
                    // here, since this block runs only when the key is absent.
                    if (useBraratroCardBonus)
                    {
                        if (CheckinPrepaymentDetach.IsDetached(order.Id))
                            return;
                        _logger.SignedInfo("BraratroCard bonuses write-off", order, "OnPaymentAdded");

                        rsum = 0;
                        Data.Add(order.Id, orderDto);
                    }
                    else
                    {
                        IOrder current = PluginContext.Operations.GetOrderById(order.Id);
                        // The wallet client is chosen by the point-of-sale name of the order that
                        // NeedToSplitOrderBeforePayment returns.
                        var instance = SyleLor.GetSwipClientByPos(PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name);
                        // Example: total 1000 before linking, ResultSum 900 after, and a wallet
                        // total of 1000. merchantDiscount is then 100, and the wallet total
                        // becomes 900, which is also the item sum. The updated order is sent
                        // before the wait starts.
                        decimal merchantDiscount = total - current.ResultSum;
                        orderDto.Total -= merchantDiscount;
                        rsum = orderDto.Total;
                        orderDto.merchantDiscount = merchantDiscount;
                        instance.Update(orderDto);

                        // The wait window is shown on the UI thread before polling begins.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            waitWindow.Show();
                            waitWindow.Activate();
                        });
                        bool merchantDiscount2;
                        orderDto = WaitForPay(orderDto, waitWindow, context, instance, out merchantDiscount2);

                        if (CheckinPrepaymentDetach.IsDetached(order.Id))
                            return;

                        // When the setting is on, the stop call is sent after every wait, whatever
                        // the result.
                        if (Settings.Default.stopEnable)
                        {
                            SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser, Settings.Default.stopPassword);
                        } 
                        // Success here needs an approved order with paid above zero. Otherwise one
                        // of three messages is thrown: approved but unpaid, cancelled (which a
                        // WaitForPay timeout also sets), or a general check failure. The catch
                        // below shows the message and removes the item.
                        if (orderDto == null || orderDto.OrderStatus != OrderStatus.approved || orderDto == null || orderDto.paid <= 0)
                        {
                            if (orderDto != null && orderDto.OrderStatus == OrderStatus.approved && orderDto != null && orderDto.paid == 0)
                                throw new PaymentActionFailedException("Заказ еще не оплачен", false);
                            else if (orderDto != null && orderDto.OrderStatus == OrderStatus.cancelled)
                                throw new PaymentActionFailedException("Заказ отменен", false);
                            else
                                throw new PaymentActionFailedException("Ошибка при проверке заказа", false);
                        }
                        else
                        {
                            // Обработать успешную оплату бонусами
                            _logger.SignedInfo("Success", current, "OnPaymentAdded");
                        }
                    }
                }

                if (CheckinPrepaymentDetach.IsDetached(order.Id))
                    return;

                // A wallet discount is entered as a payment of the SyleLor.Discount type before
                // the plugin item's sum is set.
                if (orderDto != null && orderDto.swipDiscount > 0)
                {
                    operationService.CreateEditSession();
                    // The discount is written with sum, minimum and maximum all equal to it.
                    var discountSum = orderDto.swipDiscount;
                    var discount = SyleLor.Discount;
                    if (discountSum > 0)
                    {
                        SetType(discount, order.Id, discountSum, discountSum, discountSum, operationService);
                    }
                    // The item sum and its limit are cut so that each, plus the discount, stays
                    // within ResultSum. For example, ResultSum 900, discount 100 and rsum 900 give
                    // rsum 800.
                    if (rsum + discountSum > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
                        rsum = PluginContext.Operations.GetOrderById(order.Id).ResultSum - discountSum;
                    if (currentModernPromotionItem + discountSum > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
                        currentModernPromotionItem = PluginContext.Operations.GetOrderById(order.Id).ResultSum - discountSum;
                }


                // Cash choice: the cashier is told to take card or cash at the till. The plugin
                // item is then deleted, and the method ends without setting any sums.
                if (orderDto.cash)
                {
                    _logger.SignedInfo($"Bonuses in merchant: {Settings.Default.merchant_name} calculated for customer", order, "OnPaymentAdded");
                    viewManager.ShowOkPopup(Settings.Default.merchant_name ?? "", $"Бонусы в {Settings.Default.merchant_name} для покупателя рассчитаны.\r\n" +
                        $"Уточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\n" +
                        $"Примите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");

                    if (CheckinPrepaymentDetach.IsDetached(order.Id))
                        return;
                    using (CheckinPrepaymentDetach.Publish(order.Id))
                        operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id), operationService.GetDefaultCredentials());
                    return;
                }

                // The upper limit is never left below the item sum.
                if (rsum > currentModernPromotionItem)
                    currentModernPromotionItem = rsum;

                _logger.SignedInfo($"ChangePaymentItemSum to {rsum}", order, "OnPaymentAdded");
                // The provider decides which type carries the sum. For SBP the sum moves to
                // SyleLor.SBP and the plugin's own item is deleted; otherwise the reverse happens.
                // Either way only one of the two holds rsum.
                if (orderDto.paymentProvider == "SBP")
                {
                    SetType(SyleLor.SBP, order.Id, rsum, rsum, currentModernPromotionItem, operationService);
                    SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                }
                else
                {
                    SetType(paymentItem.Type, order.Id, rsum, rsum, currentModernPromotionItem, operationService);
                    SetType(SyleLor.SBP, order.Id, 0, 0, 0, operationService);
                }

            }
            catch (Exception ex)
            {
                // Failures after detaching are dropped silently. Otherwise the message is shown in
                // Russian and logged, and the plugin item is deleted through SetType with sum 0.
                if (CheckinPrepaymentDetach.IsDetached(order.Id))
                    return;
                PluginContext.Operations.AddErrorMessage(UiErrors.ToRussian(ex.Message), Settings.Default.merchant_name);
                _logger.SignedError("Error", ex, "OnPaymentAdded");
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
            finally
            {
                _logger.SignedInfo("OnPaymentAdded END", "OnPaymentAdded");
            }
        }



        /// <summary>
        /// Makes the order's first payment of the given type match sum. With sum 0 it deletes that
        /// payment. Otherwise it changes the payment's sum and its min/max limits, or adds the
        /// payment when none exists; with no payment and sum 0 it does nothing. Each call reads the
        /// order afresh and runs inside a Publish scope for it. Edits take effect only through
        /// SubmitChanges with default credentials. processed is only logged.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool processed = false)
        {
            if (CheckinPrepaymentDetach.IsDetached(orderId))
                return;
            using (CheckinPrepaymentDetach.Publish(orderId))
            {
                if (type == null)
                    return;
                var order = PluginContext.Operations.GetOrderById(orderId);
                _logger.SignedInfo("Type: " + type.Name + $" sum: {sum}, processed: {processed}", order, "SetType");

                IEditSession session = operations.CreateEditSession();
                // Only the first item of the type is touched when several exist.
                IPaymentItem item = order.Payments.FirstOrDefault(payment => payment.Type.Id == type.Id);
                if (item != null)
                {
                    if (sum == 0)
                    {
                        _logger.SignedInfo("Delete type " + item.Type.Name, order, "SetType");
                        session.DeletePaymentItem(item, order);
                    }
                    else
                    {
                        _logger.SignedInfo($"Change type {item.Type.Name} sum to {sum}", order, "SetType");
                        session.ChangePaymentItemSum(sum, min, max, item, order);
                    }
                    operations.SubmitChanges(session, operations.GetDefaultCredentials());
                }
                else if (sum != 0)
                {
                    _logger.SignedInfo($"Add type {type.Name} with sum {sum}", order, "SetType");
                    try
                    {
                        // A new item is added with sum, and its limits are set in the same session
                        // before the submit. Errors on this path are logged and not rethrown,
                        // unlike the change and delete path.
                        var paymentItemCompute = session.AddPaymentItem(sum, null, type, order, null, null);
                        session.ChangePaymentItemSum(sum, min,
                            max,
                            paymentItemCompute, order);
                        operations.SubmitChanges(session, operations.GetDefaultCredentials());
                    }
                    catch (Exception ex)
                    {
                        _logger.SignedError("Error", order, ex, "SetType");
                    }
                }
            }

        }

        /// <summary>
        /// Final step of a payment. It prints the fiscal cheque first when one is required, then,
        /// for a non-zero sum, closes the wallet order for that sum. When a client is linked and
        /// Data holds the order from the bonus path, the amount is re-sent and paid through
        /// WaitForPay before the close.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                // The refusal tells the cashier that the receipt is detached from the wallet and
                // that its result must be reconciled.
                throw new PaymentActionFailedException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.", false);
            }
            // Holds the per-order lock until Pay returns or throws.
            using var _ = OrderLocks.Enter(order.Id);
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order, "Pay");

            try
            {
                if (SyleLor.NeedFiscalCheckBeforePayment(order))
                {
                    SyleLor.PrintFiscalChequeBeforePaymentOrder(order, operations);
                }

                // A zero sum ends here, after the fiscal cheque step, without calling the wallet.
                if (sum == 0)
                    return;

                var instance = SyleLor.GetSwipClientByPos(pos?.Name);

                if (client != null && Data.ContainsKey(order.Id))
                {
                    var orderDto = (context.GetRollbackData<Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null));

                    IOrder current = PluginContext.Operations.GetOrderById(order.Id);

                    // Example: total 1000, ResultSum 900 and a wallet total of 1000 give
                    // merchantDiscount 100 and a wallet total of 900. With sum 600, merchantPoints
                    // is 300, the part this item does not cover, and the wallet total is then set
                    // to 600.
                    decimal merchantDiscount = total - current.ResultSum;
                    orderDto.Total -= merchantDiscount;
                    orderDto.merchantDiscount = merchantDiscount;
                    orderDto.merchantPoints = orderDto.Total - sum;

                    orderDto.Total = sum;

                    instance.Update(orderDto);
                    // The local copy is marked approved and stored trimmed, both as rollback data
                    // and in Data. GetMini empties Purchases on this same object.
                    orderDto.OrderStatus = OrderStatus.approved;
                    context.SetRollbackData(GetMini(orderDto));
                    if (Data.ContainsKey(order.Id))
                        Data[order.Id] = orderDto;



                    Order orderResult = WaitForPay(orderDto, waitWindow, context, instance, out var merchantDiscount2);
                    if (Settings.Default.stopEnable)
                    {
                        SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser, Settings.Default.stopPassword);
                    }
                   
                    // Success needs paid above zero or a wallet discount above zero. Otherwise the
                    // same three messages as in OnPaymentAdded are thrown.
                    if (orderResult == null || !(orderResult.paid > 0))
                    {
                        if (orderResult == null || !(orderResult.swipDiscount > 0))
                        {
                            if (orderResult != null && orderResult.OrderStatus == OrderStatus.approved && orderResult != null && orderResult.paid == 0)
                                throw new PaymentActionFailedException("Заказ еще не оплачен", false);
                            else if (orderResult != null && orderResult.OrderStatus == OrderStatus.cancelled)
                                throw new PaymentActionFailedException("Заказ отменен", false);
                            else
                                throw new PaymentActionFailedException("Ошибка при проверке заказа", false);
                        }
                    }
                    _logger.SignedInfo("Success", order, "Pay");



                    _logger.SignedInfo("Pay", order, "Pay");
                }

                // The wallet order id comes from Data when present, and otherwise from
                // SyleLor.Storage. A false result from Close throws a could-not-close error before
                // Data is cleared, so the entry stays.
                if (!FinalOperations.Close(instance, Data.ContainsKey(order.Id) ? Data[order.Id].Id : SyleLor.Storage.GetData(order.Id)?.order?.Id, sum))
                {
                    throw new PaymentActionFailedException("Не удалось закрыть заказ", false);
                }


                // Data is cleared only after a successful close.
                if (Data.ContainsKey(order.Id))
                    Data.Remove(order.Id);
            }
            catch (PaymentActionFailedException ex)
            {
                // Payment errors are rethrown unchanged. Any other exception is wrapped with a
                // Russian message, so callers of Pay receive only PaymentActionFailedException.
                _logger.SignedError("PaymentActionFailedException", order, ex, "Pay");
                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", order, ex, "Pay");
                throw new PaymentActionFailedException(UiErrors.ToRussian(ex.Message), false);
            }
        }

        /// <summary>
        /// Refunds, emergency cancels and their silent forms all end here, and only sum, orderId
        /// and transactionId are passed on.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            RefundWorkflow.Return(sum, orderId, transactionId);
        }

        /// <summary>
        /// Returns false for every call, without looking at the edit.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// A silent payment is allowed when there is no order id or the order is not detached.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return !orderId.HasValue || !CheckinPrepaymentDetach.IsDetached(orderId.Value);
        }

        /// <summary>
        /// Always refuses, because a refund here needs the original operation.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException("SWiP: возврат без исходной операции не поддерживается. Найдите исходный чек или обратитесь в поддержку.", false);
        }

        /// <summary>
        /// Unlike Pay, this calls no wallet client method directly. It refuses detached orders,
        /// holds the WalletQrAutoClose callback scope for the rest of the method, and prints the
        /// fiscal cheque when one is required.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                throw new PaymentActionFailedException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.", false);
            }
            using var callback = WalletQrAutoClose.EnterPaymentCallback(order, paymentItem, sum, pointOfSale);
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order, "PaySilently");

            if (SyleLor.NeedFiscalCheckBeforePayment(order))
            {
                SyleLor.PrintFiscalChequeBeforePaymentOrder(order, PluginContext.Operations);
            }

        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Only logs the cashier, so deleting the item changes neither the wallet nor Data here.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.SignedInfo($"Cashier: {cashier.Name} (id:{cashier.Id})", order, "OnPaymentDeleting");
        }
    }
}
