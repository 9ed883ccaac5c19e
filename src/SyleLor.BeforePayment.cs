/*
 * Runs the plugin's checks before the POS pays an order and, for orders fiscalized before payment,
 * waits for the wallet to confirm payment. BeforeProceedOrderPayment first tries several recovery
 * paths: fiscalized check-in, unknown bank exit, recovered split payment and detached prepayment.
 * Each can settle the order and return early. Otherwise it runs the split, loyalty, prebill and
 * discount validations in a fixed order. When the pay screen holds a bonus payment,
 * CheckPaymentBeforeProceedOrderPayment either waits on the stream under AppPaymentRecovery or
 * falls back to the legacy polling loop. Both set the stored SwipData to PAID_NOT_CLOSED before
 * closing the service order and to PAID after it. Throwing OperationCanceledException stops the
 * payment, and a ChangeSwipException makes the caller replace the order's payments with one
 * discount payment.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.UI;
using SmartWallet;
using OrderStatus = SmartWallet.OrderStatus;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin
    {
        /// <summary>
        /// Pre-payment handler that takes the order, view manager and operation service as one
        /// tuple. Returning normally lets the POS proceed with payment, and throwing
        /// OperationCanceledException stops it.
        /// </summary>
        private void BeforeProceedOrderPayment((IOrder order, IViewManager viewManager, IOperationService operationManager) tuple)
        {
            // The reentry scope for this order id wraps the try and all its catch blocks, so it is
            // disposed only after any exception handling has finished.
            using (Host.OrdinaryCheckinReentry.Observe(tuple.order.Id))
            {
                // Set to true, here or by the helpers that take it by ref, on paths that have
                // already told the cashier something or changed the order in this run. The general
                // catch then rethrows such an OperationCanceledException unchanged instead of
                // routing it through UnifiedPrepaymentReset.
                var boundInCurrentRun = false;
                try
                {
                    // Each TryHandle call returns true when it has dealt with the order itself,
                    // and the handler then returns so payment goes ahead natively.
                    if (TryHandleFiscalizedCheckin(tuple.order, tuple.operationManager, tuple.viewManager, true)) return;
                    if (TryHandleBankUnknownExit(tuple.order, tuple.operationManager, tuple.viewManager, ref boundInCurrentRun)) return;
                    // A false result is not acted on here. It is resolved further down with
                    // EnsureReady, only after PrepareAdditionAtPayment has run.
                    var orderReady = CheckinRebindGuard.BeforeNativeEntry(tuple.order.Id, "before-payment");
                    // The outcome picks the branch below. NativeOnly lets payment proceed
                    // untouched, AmountChanged and Protected cancel, NeedsSelectedExit offers an
                    // exit, and VerifiedSibling skips the split steps later on.
                    var recoveredPayment = ObserveRecoveredSplitPayment(tuple.order.Id, tuple.operationManager,
                        null, tuple.order, nativeSettlement: true);
                    if (recoveredPayment == RecoveredSplitPayment.NativeOnly) return;
                    if (recoveredPayment == RecoveredSplitPayment.AmountChanged)
                    {
                        // Marked as bound so the general catch passes this deliberate cancellation
                        // through without a prepayment reset.
                        boundInCurrentRun = true;
                        tuple.viewManager.ShowOkPopup("SWiP", "Сумма заказа изменилась. Проверьте её и повторите оплату.");
                        throw new OperationCanceledException("Сумма изменилась. Требуется повторное подтверждение оплаты.");
                    }
                    if (recoveredPayment == RecoveredSplitPayment.Protected)
                        throw new OperationCanceledException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    if (recoveredPayment == RecoveredSplitPayment.NeedsSelectedExit)
                    {
                        // If the offered exit is taken, the order is read again and its ResultSum
                        // is compared with the one captured at entry. For example, a change from
                        // 1500 to 1350 cancels, so the cashier confirms the new amount first.
                        if (OfferRecoveredPendingExit(tuple.order, tuple.operationManager, tuple.viewManager, null, true))
                        {
                            boundInCurrentRun = true;
                            var changed = tuple.operationManager.TryGetOrderById(tuple.order.Id);
                            if (changed == null || changed.ResultSum != tuple.order.ResultSum)
                            {
                                tuple.viewManager.ShowOkPopup("SWiP",
                                    "Сумма заказа изменилась. Проверьте её и повторите оплату.");
                                throw new OperationCanceledException(
                                    "Сумма изменилась. Требуется повторное подтверждение оплаты.");
                            }
                            // Classifies again against the reread order. Only a NativeOnly result
                            // lets payment continue, and any other result falls through to the
                            // cancellation below.
                            if (ObserveRecoveredSplitPayment(tuple.order.Id, tuple.operationManager,
                                    null, changed, nativeSettlement: true) == RecoveredSplitPayment.NativeOnly)
                                return;
                        }
                        // Reached both when the exit was declined and when the second
                        // classification was not NativeOnly.
                        throw new OperationCanceledException(
                            "SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    }
                    // Detached prepayment orders end inside this block on every path: a selected
                    // exit epoch, a known local-calculation exit, or an addition recovery, each
                    // followed by return. None of the validations below run for them.
                    if (Host.CheckinPrepaymentDetach.IsDetached(tuple.order.Id))
                    {
                        if (Host.CashierFreedom.SelectedExitEpoch(tuple.order.Id).HasValue)
                        {
                            if (RecoverOrdinarySplitExitAtPayment(tuple.order, tuple.operationManager,
                                tuple.viewManager, ref boundInCurrentRun))
                                return;
                            // Fallback when the ordinary split exit did not complete at payment.
                            // CashierFreedom recovers the order, and payment then proceeds.
                            Host.CashierFreedom.Recover(tuple.order.Id, tuple.operationManager);
                            return;
                        }
                        if (Host.CashierFreedom.IsKnownLocalCalculationExit(tuple.order.Id))
                        {
                            // Set before the call so that an OperationCanceledException thrown
                            // from the recovery is not sent to the prepayment reset.
                            boundInCurrentRun = true;
                            RecoverTwoPosCheckinExitAtEntry(tuple.order, tuple.operationManager,
                                tuple.viewManager, payment: true);
                            return;
                        }
                        RecoverDetachedAdditionAtPayment(tuple.order.Id, tuple.operationManager,
                            tuple.viewManager);
                        return;
                    }
                    // Runs before the readiness check below, so an order the guard reported not
                    // ready at entry is checked again after the addition is prepared.
                    PrepareAdditionAtPayment(tuple.order.Id, tuple.operationManager, tuple.viewManager,
                        ref boundInCurrentRun);
                    if (!orderReady)
                        CheckinRebindGuard.EnsureReady(tuple.order.Id, "before-payment");

                    Host.WalletTable.WalletQrAutoClose.EnsurePaymentAllowed(tuple.order);
                    // A VerifiedSibling recovery skips split handling and split preparation, and
                    // passes verifiedRestoredSibling to ValidateWaiterPayment.
                    if (recoveredPayment != RecoveredSplitPayment.VerifiedSibling &&
                        EnsureSplitAtPayment(tuple.order, tuple.operationManager, tuple.viewManager,
                            ref boundInCurrentRun)) return;
                    // For waiter-positional orders, a PAID status or a recorded close
                    // acknowledgement means closing was already confirmed, so paying again is
                    // refused.
                    var activeOrder = Storage.GetData(tuple.order.Id);
                    if (activeOrder != null && UsesWaiterPositional(activeOrder) &&
                        (activeOrder.status == OrderStatusEnum.PAID || activeOrder.close_ack_utc.HasValue))
                        throw new OperationCanceledException("SWiP: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.");
                    // The recovery is attempted first. The stored data is then read again, and
                    // payment cancels only if the loyalty outcome is still marked unknown after
                    // that attempt.
                    if (activeOrder != null && UsesWaiterPositional(activeOrder) &&
                        activeOrder.loyalty_outcome_unknown)
                        WaiterPositionalCalculationClient.RecoverConfirmed(activeOrder);
                    if (Storage.GetData(tuple.order.Id)?.loyalty_outcome_unknown == true)
                        throw new OperationCanceledException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                    ValidatePrebillPayment(tuple.order);
                    // VerifiedSibling is the only outcome that skips EnsureSplitPreparationReady
                    // and is passed on as verifiedRestoredSibling.
                    var rebindIntentStable = recoveredPayment == RecoveredSplitPayment.VerifiedSibling;
                    if (!rebindIntentStable)
                        EnsureSplitPreparationReady(tuple.order.Id, false);
                    // Each of these three steps fetches the order again through GetOrderById, so
                    // each one sees any change made by the step before it.
                    PrepareWaiterPositionalPayment(tuple.operationManager.GetOrderById(tuple.order.Id),
                        tuple.operationManager);
                    ValidateSingleCheckinDiscount(tuple.operationManager.GetOrderById(tuple.order.Id),
                        "before-payment");
                    ValidateWaiterPayment(tuple.operationManager.GetOrderById(tuple.order.Id),
                        false, null, verifiedRestoredSibling: rebindIntentStable);
                    /// Проверяем внешние скидки
                    var order = tuple.order;
                    // A discount counts as external when its type name differs from the configured
                    // discount_type and its sum exceeds 1. For example, a 0.50 discount is ignored
                    // while a 100 one counts. Payment is blocked only when block_external_discount
                    // is set and the order also has a Discount or Bonus payment.
                    if (order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Name != Properties.Settings.Default.discount_type && x.DiscountSum > 1) 
                        && Properties.Settings.Default.block_external_discount)
                    {
                        if (order.Payments.Any(x => x.Type.Id == Discount.Id || x.Type.Id == Bonus.Id))
                        {
                            _logger.SignedInfo("Skip print precheque. There is discount in order", order);
                            tuple.viewManager.ShowErrorPopup("Удалите внешнюю скидку для продолжения");
                            throw new OperationCanceledException("Удалите внешнюю скидку для продолжения");
                        }
                    }

                    // The wallet wait runs only when NeedFiscalCheckBeforePayment agrees, the
                    // order is fiscalized before payment and the current screen is the order pay
                    // screen.
                    if (NeedFiscalCheckBeforePayment(tuple.order) && tuple.order.IsFiscalizedBeforePayment && this.screen is IOrderPayScreen)
                    {
                        _logger.SignedInfoCallerOnly(tuple.order);
                        var paymentSuccessful = false;
                        decimal discount = 0;

                        var swipOrder = Storage.GetData(tuple.order.Id);
                        // Missing stored data, a manual order or the lack of a bonus payment each
                        // return normally, so payment proceeds without waiting on the wallet.
                        if (swipOrder == null)
                        {
                            _logger.SignedInfo("Storage order not found", tuple.order);
                            return;
                        }

                        if (swipOrder.manual)
                            return;

                        var swipClient = GetSwipClientByPos(swipOrder.pos);

                        // Passed by value, so a window the callee creates is closed by the
                        // callee's own finally. This variable is closed in the finally below only
                        // if it was ever set here.
                        WaitWindow wait_window = null;

                        var bonusSum = tuple.order.Payments.FirstOrDefault(x => x.Type.Id == Bonus.Id)?.Sum;
                        if (bonusSum == null)
                            return;

                        try
                        {
                            // The callee chooses between the stream wait and the legacy loop.
                            // Either way, a normal return without confirmed payment still cancels
                            // here.
                            CheckPaymentBeforeProceedOrderPayment(wait_window, swipOrder, swipClient, out paymentSuccessful, out discount);
                            // In either mode, returning without a confirmed payment still
                            // cancels.
                            if (!paymentSuccessful)
                                throw new OperationCanceledException("Оплата SWiP не подтверждена.");
                        }
                        catch (ChangeSwipException exc)
                        {
                            // Reached when the wallet closed its order with the ALTERNATIVE
                            // provider. The cashier is told to take payment by card or cash.
                            _logger.SignedWarn($"Bonuses for merchant: {Properties.Settings.Default.merchant_name} was calculated. "+exc.Message);
                            tuple.viewManager.ShowOkPopup(Properties.Settings.Default.merchant_name ?? "", $"Бонусы в {Properties.Settings.Default.merchant_name} для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");
                            // Deletes every payment on the order. If the callee reported a
                            // discount, it is added back as a single Discount payment, whose sum
                            // is then set to the same amount. The order is fetched again before
                            // each call so each operation works on its current state.
                            foreach (var payment in tuple.order.Payments)
                                tuple.operationManager.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(tuple.order.Id), tuple.operationManager.GetDefaultCredentials());
                            if (discount > 0)
                            {
                                tuple.operationManager.AddPaymentItem(discount, (IPaymentItemAdditionalData)null, Discount, PluginContext.Operations.GetOrderById(tuple.order.Id), tuple.operationManager.GetDefaultCredentials(), null, null);
                                var changedOrder = PluginContext.Operations.GetOrderById(tuple.order.Id);
                                tuple.operationManager.ChangePaymentItemSum(discount, discount, discount, changedOrder.Payments.FirstOrDefault(), changedOrder, tuple.operationManager.GetDefaultCredentials());
                            }
                            // Cancels even after the payments are rebuilt, so the cashier finishes
                            // with another payment method.
                            throw new OperationCanceledException(UiErrors.ToRussian(exc.Message));
                        }
                        finally
                        {
                            Application.Current.Dispatcher.Invoke((Action)(() =>
                            {
                                wait_window?.Close();
                            }));
                        }
                    }
                }
                catch (CheckinRebindGuard.NativeOnlyExit entry)
                {
                    // A NativeOnlyExit from the guard does not cancel by itself. If
                    // ValidateNativeExitQuote does not throw for the current quote, payment
                    // proceeds.
                    ValidateNativeExitQuote(tuple.order, entry.Current);
                }
                catch (CheckinRebindGuard.EntryException entry)
                {
                    // Guard errors are shown as a popup and turned into a cancellation. Because
                    // this catch comes before the general one, they never reach the prepayment
                    // reset.
                    tuple.viewManager?.ShowErrorPopup(entry.Message);
                    throw new OperationCanceledException(entry.Message);
                }
                catch (Exception exc)
                {
                    // Fallbacks run in this order. Cancellations from a bound run are rethrown.
                    // Next, a successful prepayment reset shows its notice and cancels. If no
                    // two-POS prebill child exit can be captured, the error is rethrown. Otherwise
                    // a successful exit lets payment proceed, and a failed one cancels with the
                    // error translated.
                    if (boundInCurrentRun && exc is OperationCanceledException) throw;
                    if (Host.UnifiedPrepaymentReset.Reset(tuple.order.Id, tuple.operationManager,
                            "before-payment", null, true, null, null, null))
                    {
                        tuple.viewManager?.ShowErrorPopup(Host.UnifiedPrepaymentReset.Notice(tuple.order.Id));
                        throw new OperationCanceledException("Не удалось рассчитать SWiP. Нажмите Check-in ещё раз или продолжите без SWiP");
                    }
                    if (CaptureTwoPosPrebillChildExit(tuple.order) == null) throw;
                    if (ExitTwoPosPrebillChild(tuple.order, tuple.operationManager, tuple.viewManager))
                        return;
                    throw new OperationCanceledException(UiErrors.ToRussian(exc.Message));
                }
            }
        }

        /// <summary>
        /// Picks the wait strategy by AppPaymentRecovery.Eligible. paymentSuccessful becomes true
        /// only after the wallet order is both paid and closed and the store holds PAID.
        /// </summary>
        private void CheckPaymentBeforeProceedOrderPayment(WaitWindow waitWindow, SwipData order,
            SmartWallet.SwipClient swipClient, out bool paymentSuccessful, out decimal discount)
        {
            if (!Host.AppPaymentRecovery.Eligible(order))
            {
                CheckLegacyPaymentBeforeProceedOrderPayment(
                    waitWindow, order, swipClient, out paymentSuccessful, out discount);
                return;
            }
            // The attempt from BeginWait stays alive until after the catch has passed it to Exit,
            // because the using blocks wrap the whole try.
            using (Host.OrdinaryCheckinReentry.Observe(order.orderId))
            using (var attempt = Host.AppPaymentRecovery.BeginWait(order, swipClient))
            {
                paymentSuccessful = false;
                discount = 0;
                var cancel = false;
                var paymentConfirmed = false;
                Task<Order> stream = null;
                // One UTC deadline is shared by the loop, both Wait calls and the pause. For
                // example, a Timeout of 120 gives two minutes in total, not two minutes per pass.
                var timeoutAt = DateTime.UtcNow.AddSeconds(Properties.Settings.Default.Timeout);
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (waitWindow != null) waitWindow.Close();
                        waitWindow = new WaitWindow("Ожидание оплаты");
                        // Closing the window in any way sets cancel, which the loop, the pause and
                        // the Wait callbacks all check.
                        waitWindow.Closing += (Object a, CancelEventArgs b) => { cancel = true; };
                        waitWindow.Show();
                        waitWindow.Activate();
                    });
                    while (DateTime.UtcNow < timeoutAt && !cancel)
                    {
                        PluginRuntime.EnsureRunning();
                        // A new TaskCompletionSource is made for each pass and handed to the
                        // stream read. RunContinuationsAsynchronously keeps its continuations off
                        // the completing thread. stream always holds the latest task so that Exit
                        // can inspect it.
                        var observed = new TaskCompletionSource<Order>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        stream = observed.Task;
                        var readStarted = 0;
                        Order current;
                        try
                        {
                            // An order already stored as PAID skips the read and reuses the stored
                            // wallet order.
                            current = order.status == OrderStatusEnum.PAID
                                ? order.order
                                : Host.AppPaymentRecovery.Wait(() =>
                                {
                                    Interlocked.Exchange(ref readStarted, 1);
                                    var actual = swipClient.GetStreamOrder(observed, order.order.Id, true);
                                    _logger.SignedInfo("WaitForPay stream swip orderId: " + order.order.Id);
                                    _logger.SignedInfo("SwipOrder: " + order.order.Id + ". Report: " + Environment.NewLine + JsonConvert.SerializeObject(actual, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                    return actual;
                                }, () => cancel, timeoutAt);
                        }
                        catch
                        {
                            // readStarted shows whether the read delegate ever ran. If Wait threw
                            // before it started, the pending task is cancelled here. Once the read
                            // has started, completing the task is left to the read. The
                            // Interlocked calls make the flag's value visible across threads.
                            if (Interlocked.CompareExchange(ref readStarted, 0, 0) == 0)
                                observed.TrySetCanceled();
                            throw;
                        }
                        if (cancel) break;
                        // A null order or one with a different id cancels, rather than acting on
                        // the state of another order.
                        if (current == null || current.Id != order.order.Id)
                            throw new OperationCanceledException("Не удалось подтвердить оплату SWiP.");
                        if (current.paymentProvider == "ALTERNATIVE" && current.OrderStatus == OrderStatus.CLOSED)
                        {
                            // swipDiscount is handed out before the throw so the caller can add it
                            // back as a Discount payment.
                            discount = current.swipDiscount;
                            throw new ChangeSwipException("Необходимо сменить тип оплаты");
                        }
                        // Payment counts only when the order is closed, is not ALTERNATIVE, and
                        // has paid equal to total and above zero. For example, 500 paid of 500
                        // passes, while 0 of 0 does not.
                        if (order.status == OrderStatusEnum.PAID ||
                            (current.OrderStatus == OrderStatus.CLOSED
                             && current.paymentProvider != "ALTERNATIVE"
                             && current.paid == current.Total
                             && current.paid > 0))
                        {
                            // First phase: PAID_NOT_CLOSED and the wallet order are saved under
                            // Publish before the close step. paymentConfirmed then tells Exit that
                            // the wallet side was paid if anything later fails.
                            using (Host.CheckinPrepaymentDetach.Publish(order.orderId))
                            {
                                order.status = OrderStatusEnum.PAID_NOT_CLOSED;
                                order.order = current;
                                Storage.Save();
                            }
                            paymentConfirmed = true;
                            // The close step runs through Wait with the same cancel flag and
                            // deadline. A false result cancels, and the stored status stays
                            // PAID_NOT_CLOSED.
                            if (!Host.AppPaymentRecovery.Wait(() => IsNativeSettled(order.orderId),
                                    () => cancel, timeoutAt))
                                throw new OperationCanceledException("Не удалось подтвердить оплату SWiP.");
                            using (Host.CheckinPrepaymentDetach.Publish(order.orderId))
                            {
                                // A window closed during the close step still cancels, before PAID
                                // is written.
                                if (cancel) throw new OperationCanceledException();
                                order.status = OrderStatusEnum.PAID;
                                Storage.SaveAndSync(order.orderId);
                                paymentSuccessful = true;
                            }
                            return;
                        }
                        // An OPENED order ends the loop and leads to cancellation. Any other
                        // status pauses one second in 25 ms steps, so a window close or the
                        // deadline is noticed quickly.
                        if (current.OrderStatus == OrderStatus.OPENED) break;
                        var pauseUntil = DateTime.UtcNow.AddSeconds(1);
                        while (!cancel && DateTime.UtcNow < pauseUntil && DateTime.UtcNow < timeoutAt)
                            Thread.Sleep(25);
                    }
                    // Reached on timeout, on cancel or on an OPENED order.
                    throw new OperationCanceledException("Ожидание оплаты SWiP отменено. Продолжите работу с заказом.");
                }
                catch (ChangeSwipException) { throw; }
                catch (Exception)
                {
                    // ChangeSwipException passes through untouched. Any other failure, including
                    // this method's own cancellations, goes to Exit with the attempt, confirmation
                    // flag and last stream task, and is replaced by a general message.
                    Host.AppPaymentRecovery.Exit(attempt, order, paymentConfirmed, swipClient, stream);
                    throw new OperationCanceledException("Оплата SWiP не завершена. Можно продолжить работу с заказом другим способом.");
                }
                finally
                {
                    // Errors while closing the window are swallowed so they cannot replace the
                    // exception already in flight.
                    try { Application.Current.Dispatcher.Invoke(() => { waitWindow?.Close(); }); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The close step of the stream wait, as the legacy loop does it: the service order is
        /// closed for the amount the wallet reported paid. True once the close has gone through.
        /// </summary>
        private static bool IsNativeSettled(Guid orderId)
        {
            var data = Storage.GetData(orderId);
            // Reads the stored data again on each call, so the amount closed is the paid value
            // saved in the PAID_NOT_CLOSED step.
            return FinalOperations.Close(GetSwipClientByPos(data.pos), data.order.Id, data.order.paid);
        }

        private void CheckLegacyPaymentBeforeProceedOrderPayment(WaitWindow waitWindow, SwipData order,
            SmartWallet.SwipClient swipClient, out bool paymentSuccessful, out decimal discount)
        {
            // Legacy wait: polls the wallet until Timeout on local time, sleeping one second after
            // each query. It can return normally with paymentSuccessful still false, and the
            // caller then cancels.
            _logger.SignedInfoCallerOnly("CheckPaymentBeforeProceedOrderPayment");
            paymentSuccessful = false;
            discount = 0;
            try
            {
                var cancel = false;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (waitWindow != null) waitWindow.Close();
                    waitWindow = new WaitWindow("Ожидание оплаты");
                    waitWindow.Closing += (Object a, CancelEventArgs b) => { cancel = true; };
                    waitWindow.Show();
                    waitWindow.Activate();
                });

                var start_time = DateTime.Now;
                while (DateTime.Now.Subtract(start_time) < TimeSpan.FromSeconds(Properties.Settings.Default.Timeout) && (!cancel && !paymentSuccessful))
                {
                    PluginRuntime.EnsureRunning();
                    _logger.SignedInfo("WaitForPay swip orderId: " + order.order.Id, "CheckPaymentBeforeProceedOrderPayment");
                    // A stored PAID status needs only the close step. A failed close is logged and
                    // tried again on the next pass of the loop.
                    if (order.status == OrderStatusEnum.PAID)
                    {
                        if (FinalOperations.Close(swipClient, order.order.Id, order.order.paid))
                        {
                            paymentSuccessful = true; 
                            break;
                        }
                        _logger.SignedInfo(String.Format("Failed to close swip order: {0}. PaymentProvider: {1}. Paid: {2}", order.order.Id, order.order.paymentProvider, order.order.paid), "CheckPaymentBeforeProceedOrderPayment");
                    }
                    else
                    {
                        var queried_order = swipClient.GetOrder(order.order.Id, report: true);

                        _logger.SignedInfo("SwipOrder: " + order.order.Id + ". State: " + JsonConvert.SerializeObject(queried_order, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }), "CheckPaymentBeforeProceedOrderPayment");

                        // An OPENED order ends polling without an error, leaving paymentSuccessful
                        // false.
                        if (queried_order.OrderStatus == OrderStatus.OPENED) break;

                        if (queried_order.OrderStatus == OrderStatus.CLOSED)
                        {
                            _logger.SignedInfo(String.Format("PaymentProvider: {0}. Paid: {1}", queried_order.paymentProvider, queried_order.paid), "CheckPaymentBeforeProceedOrderPayment");
                            // Follows the same order as the stream path: PAID_NOT_CLOSED is saved
                            // before Close, and PAID is saved with sync after it succeeds. If the
                            // amount paid is below the total, polling simply continues.
                            if (queried_order.paymentProvider != "ALTERNATIVE" && queried_order.paid == queried_order.Total)
                            {
                                order.status = OrderStatusEnum.PAID_NOT_CLOSED;
                                order.order = queried_order;
                                Storage.Save();
                                if (FinalOperations.Close(swipClient, order.order.Id, queried_order.paid))
                                {
                                    order.status = OrderStatusEnum.PAID;
                                    Storage.SaveAndSync(order.orderId);
                                    paymentSuccessful = true;
                                    break;
                                }
                                else
                                {
                                    _logger.SignedInfo(String.Format("SwipOrder: {0}. Close failed: {1}. Paid: {2}", order.order.Id, queried_order.paymentProvider, queried_order.paid), "CheckPaymentBeforeProceedOrderPayment");
                                }
                            }
                            if (queried_order.paymentProvider == "ALTERNATIVE")
                            {
                                discount = queried_order.swipDiscount;
                                throw new ChangeSwipException("Необходимо сменить тип оплаты");
                            }
                        }

                        Thread.Sleep(1000);
                    }
                }

                _logger.SignedInfo(string.Format("Cancel: {0}", cancel), "CheckPaymentBeforeProceedOrderPayment");
                // On cancel, the wallet order is closed with zero paid and its local status is set
                // back to OPENED.
                if (cancel)
                {
                    FinalOperations.Close(swipClient, order.order.Id, 0);
                    order.order.OrderStatus = OrderStatus.OPENED;
                }

                // Elapsed time is measured again after the loop. Only a timeout throws, while a
                // cancel or an OPENED break within the limit returns normally.
                var timeout = DateTime.Now.Subtract(start_time) > TimeSpan.FromSeconds(Properties.Settings.Default.Timeout);
                _logger.SignedInfo(string.Format("Timeout: {0}", timeout), "CheckPaymentBeforeProceedOrderPayment");
                if (timeout)
                {
                    throw new OperationCanceledException("Заказ еще не оплачен");
                }
            }
            catch (ChangeSwipException chexp)
            {
                // Both catches log the error and rethrow the same exception, so the caller still
                // tells ChangeSwipException apart from other failures.
                _logger.SignedError("ChangeSwipException", chexp, "CheckPaymentBeforeProceedOrderPayment");
                throw;
            }
            catch (Exception exp)
            {
                _logger.SignedError("Error", exp, "CheckPaymentBeforeProceedOrderPayment");
                throw;
            }
            finally
            {
                try
                {
                    // Runs on the UI dispatcher because the window belongs to that thread. Errors
                    // here are only logged so they do not mask the outcome of the wait.
                    Application.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        waitWindow?.Close();
    }));
                }
                catch (Exception exp)
                {
                    _logger.SignedError("Error on close window", exp, "CheckPaymentBeforeProceedOrderPayment");
                }
            }
        }

        private CashCheque CashCheque(Guid orderId)
        {
            return null;
        }
    }
}
