/*
 * Supports the payment callbacks with two helpers. GetMini strips the purchase list from a
 * Selnoren order before it is stored as rollback data. WaitForPay polls the Selnoren order about
 * once a second. It stops when the order is paid, discounted or set to cash, when a guest discount
 * card is found, when a fiscal-first order is PAID, on timeout, or on a window cancel. On timeout
 * or cancel it closes the order with zero and reports it as CANCELED, and it closes the wait
 * window on every exit.
 */
namespace Brarovo.Front.Api.SyleLor
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using Brarovo.Front.Api.Data.Search;
    using Brarovo.Front.Api.Extensions;
    using Brarovo.Front.Api.SyleLor.Properties;
    using SmartWallet;
    using OrderStatus = SmartWallet.OrderStatus;

    public sealed partial class SelnorenPaymentProcessor
    {
        /// <summary>
        /// Changes the given object and returns the same instance, so the caller's order also loses
        /// its purchases.
        /// </summary>
        private SmartWallet.Order GetMini(SmartWallet.Order order)
        {
            order.Purchases = null;
            return order;
        }

        /// <summary>
        /// Returns the last fetched order, or orderToPay itself marked CANCELED after a timeout or
        /// cancel with nothing fetched. Sets the instance field client when a guest card matches.
        /// </summary>
        private SmartWallet.Order WaitForPay(SmartWallet.Order orderToPay, WaitWindow waitWindow, IPaymentDataContext context, SwipClient selnorenClient, out bool merchantDiscount, out bool timeout, Action onUserCancelRequested = null, Action onUserCancelConfirmed = null)
        {
            merchantDiscount = false;
            timeout = false;
            SmartWallet.Order selnorenOrder = null;
            try
            {
                // cancel starts set only when cancel callbacks were given and the user already
                // cancelled the window. Any later close of the window also sets it through the
                // Closing handler, and the loop reads it on every pass.
                var cancel = onUserCancelRequested != null && (waitWindow?.UserCancelled ?? false);
                if (waitWindow != null)
                {
                    waitWindow.Closing += (sender, args) => cancel = true;
                    if (onUserCancelRequested != null && waitWindow.UserCancelled)
                    {
                        cancel = true;
                    }
                }

                _logger.SignedInfo("Fast food or customer identity, waiting... Timeout: " + Settings.Default.Timeout, "WaitForPay");
                var start = DateTime.Now;

                // Settings.Default.Timeout is in seconds. With 120, the loop polls about once a
                // second for up to two minutes, plus the time each request takes.
                while (DateTime.Now.Subtract(start) < TimeSpan.FromSeconds(Settings.Default.Timeout) && !cancel)
                {
                    // PluginRuntime.EnsureRunning is checked before each request.
                    PluginRuntime.EnsureRunning();
                    _logger.SignedInfo("Selnoren Order Id " + (orderToPay.Id ?? "<NULL>"), "WaitForPay");
                    selnorenOrder = selnorenClient.GetOrder(orderToPay.Id, false);
                    // A missing order is retried after a second.
                    if (selnorenOrder == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    // A discount card on a PAID order is looked up as an exact client match. If
                    // found, the guest goes into client and the order into rollback data, and the
                    // method returns with merchantDiscount set. An unknown card only raises an
                    // error message, and the checks below continue.
                    if (!string.IsNullOrWhiteSpace(selnorenOrder.discountCard) && selnorenOrder.OrderStatus == OrderStatus.PAID)
                    {
                        _logger.SignedInfo("Selnoren Discount Card: " + selnorenOrder.discountCard, "WaitForPay");
                        var guest = PluginContext.Operations.SearchClients(
                            selnorenOrder.discountCard,
                            PluginContext.Operations.GetDefaultCredentials(),
                            SearchType.ExactMatch,
                            ClientFields.All).FirstOrDefault();
                        if (guest != null)
                        {
                            _logger.SignedInfo("Guest Name: " + guest.Name, "WaitForPay");
                            client = guest;
                            context.SetRollbackData(GetMini(selnorenOrder));
                            merchantDiscount = true;
                            return selnorenOrder;
                        }

                        _logger.SignedInfo("No client", "WaitForPay");
                        PluginContext.Operations.AddErrorMessage("Не удается найти карту с номером " + selnorenOrder.discountCard, Settings.Default.merchant_name, null);
                    }

                    _logger.SignedInfo($"FiscalCheckBeforePayment {orderToPay.FiscalCheckBeforePayment} OrderStatus {selnorenOrder.OrderStatus}", "WaitForPay");
                    // An order flagged for a fiscal check before payment is done as soon as it is
                    // PAID.
                    if (orderToPay.FiscalCheckBeforePayment && selnorenOrder.OrderStatus == OrderStatus.PAID)
                    {
                        return selnorenOrder;
                    }

                    _logger.SignedInfo($"Order {selnorenOrder.MerchantOrderNumber} state is {selnorenOrder.OrderStatus}", "WaitForPay");
                    // Any paid amount, Selnoren discount or cash choice ends polling without a
                    // cancel.
                    if (selnorenOrder.paid > decimal.Zero || selnorenOrder.swipDiscount > decimal.Zero)
                    {
                        _logger.SignedInfo("Paid >0 || discount >0", "WaitForPay");
                        break;
                    }

                    if (selnorenOrder.cash)
                    {
                        _logger.SignedInfo("Cash!", "WaitForPay");
                        break;
                    }

                    Thread.Sleep(1000);
                }

                _logger.SignedInfo("Cancel: " + cancel, "WaitForPay");
                // timeout is measured after the loop, so a wait that ran past the limit counts as
                // timed out.
                timeout = DateTime.Now.Subtract(start) > TimeSpan.FromSeconds(Settings.Default.Timeout);
                _logger.SignedInfo("Timeout: " + timeout, "WaitForPay");

                if (timeout || cancel)
                {
                    // A user cancel is a window cancel by the user before the timeout, with a
                    // request callback given. The request callback runs before the zero close and
                    // the confirm callback after it; the confirm callback may throw to end the
                    // wait.
                    var userCancelled = !timeout && cancel
                        && (waitWindow?.UserCancelled ?? false)
                        && onUserCancelRequested != null;
                    if (userCancelled)
                    {
                        onUserCancelRequested();
                        selnorenOrder = selnorenOrder ?? orderToPay;
                    }

                    selnorenOrder = selnorenOrder ?? orderToPay;
                    // The order is closed with zero and marked CANCELED only in the returned
                    // object; if no order was fetched, orderToPay is used.
                    FinalOperations.Close(selnorenClient, selnorenOrder.Id, decimal.Zero);
                    selnorenOrder.OrderStatus = OrderStatus.CANCELED;

                    if (userCancelled && onUserCancelConfirmed != null)
                    {
                        onUserCancelConfirmed();
                    }
                }
            }
            finally
            {
                // The window is closed on the UI thread; a failure here is only logged as a
                // warning.
                try
                {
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

            return selnorenOrder;
        }

    }
}
