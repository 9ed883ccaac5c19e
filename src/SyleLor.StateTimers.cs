/*
 * Two timer callbacks poll stored wallet order records and move each one through its statuses:
 * they read the wallet order, write payment types and discounts onto the POS order, pay it, and
 * close the wallet order. StateCallback handles non-fastfood records that are WAITING or
 * PAID_NOT_CLOSED. FastfoodTimerCallback handles WAITING fastfood records. The two filters never
 * pick the same record, because one needs fastfood false and the other fastfood true. Each
 * callback has its own lock object and timer; it pushes the timer an hour out while a pass runs
 * and then rearms it with the configured interval. HandleException turns an in-use conflict into a
 * cashier warning and, when asked, blocks the record so later passes skip it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using System.Reactive.Linq;
using Brarovo.Front.Api.Data.Orders;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Organization;
using System.Windows.Forms;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Screens;
using System.Security.Cryptography;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Orders.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Automation.Objects;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.SyleLor.Host;
using System.Reactive.Subjects;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Modules.Orders;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
        /// <summary>
        /// Timer callback for table orders. Monitor.TryEnter does not block, so a tick that arrives
        /// while another pass holds the lock returns at once instead of queuing behind it.
        /// </summary>
        private void StateCallback(object q)
        {
            if (!Monitor.TryEnter(monitor_lock_object))
            {
                return;
            }


            // The lock enters the monitor a second time on the thread that already took it through
            // TryEnter, so the count goes to two. The Monitor.Exit in the finally drops it to one,
            // and leaving this block releases it fully.
            lock (monitor_lock_object)
            {
                try
                {
                    // Moves the next tick an hour ahead so the timer does not fire again during a
                    // long pass. The finally restores the configured interval, which then counts
                    // from the end of the pass.
                    stateTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));


                    // Selects only records still being tracked: waiting or paid-but-not-closed,
                    // and not fastfood, anonymous, blocked or manual. POS-created orders are
                    // included only when OrderLifecycle.CanRunLegacy allows them. Manual and
                    // isBlocked are set further down, so setting either one drops a record from
                    // every later pass.
                    var filter = Storage.GetMatchingData(candidate =>
                                 (candidate.status == OrderStatusEnum.WAITING
		                          || candidate.status == OrderStatusEnum.PAID_NOT_CLOSED)
		                         && candidate.fastfood == false
		                         && candidate.anonimous == false
                                 && candidate.isBlocked == false
                                 && candidate.manual == false
                                 && (
                                     !candidate.posOrder
                                     || OrderLifecycle.CanRunLegacy(candidate)));


                    // ToList takes a snapshot, so removing records from Storage inside the loop
                    // does not disturb the enumeration.
                    foreach (var selnorenData in filter.ToList())
                    {
                        // Records with a financial operation in flight, or with an unknown close
                        // result, are skipped before any coordinator lease or wallet client is
                        // touched. The same checks run again below once the lease is held.
                        if (selnorenData.status == OrderStatusEnum.PAID_NOT_CLOSED
                            && (selnorenData.financial_operation_pending
                                || selnorenData.close_outcome_unknown
                                || BackgroundFinancialObserver.IsKnownPending(selnorenData)))
                        {
                            continue;
                        }

                        // Ordinary QR waiting orders go through a BackgroundWaiting read permit.
                        // Every other record gets a null permit, which the using declaration does
                        // not dispose.
                        var ordinaryQrWaiting = selnorenData.status == OrderStatusEnum.WAITING
                                                && BackgroundWaiting.IsOrdinaryQr(selnorenData);
                        using var readPermit = ordinaryQrWaiting
                            ? BackgroundWaiting.TryQr(selnorenData, blockingOrders.Contains(selnorenData.orderId))
                            : null;
                        // A QR order that gets no permit this pass is left unchanged and tried
                        // again on the next tick.
                        if (ordinaryQrWaiting && readPermit == null)
                        {
                            continue;
                        }

                        SmartWallet.SwipClient presentationClient = null;
                        SmartWallet.Order presentationOrder = null;
                        var presentationPrepared = false;

                        if (ordinaryQrWaiting)
                        {
                            if (blockingOrders.Contains(selnorenData.orderId))
                            {
                                continue;
                            }

                            // This lease is only a readiness probe and is disposed as soon as its
                            // block ends. The lease that covers the rest of the iteration is taken
                            // again further down.
                            using (var coordinatorLease = LegacyOrderCoordinator.Poll(selnorenData))
                            {
                                if (coordinatorLease == null)
                                {
                                    // The permit is passed to GuardNotReady before the order is
                                    // skipped, so BackgroundWaiting learns the coordinator was not
                                    // ready.
                                    BackgroundWaiting.GuardNotReady(readPermit);
                                    continue;
                                }
                            }

                            // Admit must succeed before the wallet order is read with the permit.
                            if (!BackgroundWaiting.Admit(readPermit))
                            {
                                continue;
                            }

                            // The wallet order is read only while the POS order exists and is
                            // neither closed nor deleted. Otherwise presentationPrepared stays
                            // false, and the closed-order branch below handles the record.
                            var liveOrder = PluginContext.Operations.TryGetOrderById(selnorenData.orderId);
                            if (liveOrder != null
                                && liveOrder.Status != Data.Orders.OrderStatus.Closed
                                && liveOrder.Status != Data.Orders.OrderStatus.Deleted)
                            {
                                // Any failure while getting the client or reading the order skips
                                // only this record; the next tick tries again.
                                try
                                {
                                    presentationClient = GetSwipClientByPos(selnorenData.pos);
                                    presentationOrder = BackgroundWaiting.ReadOrder(
                                        readPermit,
                                        presentationClient,
                                        selnorenData.order.Id,
                                        false);
                                    presentationPrepared = true;
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }

                        // This lease stays held until the end of the loop body. It covers every
                        // status change, payment and the save in the finally below. A null lease
                        // skips the record for this pass.
                        using var coordinatorSource = LegacyOrderCoordinator.Poll(selnorenData);
                        if (coordinatorSource == null)
                        {
                            continue;
                        }

                        // Non-QR records reach the blockingOrders check here for the first time.
                        if (blockingOrders.Contains(selnorenData.orderId))
                        {
                            _logger.SignedInfo($"Order {selnorenData.order?.MerchantOrderId} is blocked, skip", "StateCallback");
                            continue;
                        }

                        _logger.SignedInfo($"SelnorenOrder from storage {selnorenData.order?.Id}. State: {selnorenData.order?.OrderStatus}, cash: {selnorenData.order?.cash}, paid: {selnorenData.order?.paid}", "StateCallback");


                        // Reuses the client from the QR read, so the same client serves the read
                        // and every later wallet call.
                        var client = presentationClient ?? GetSwipClientByPos(selnorenData.pos);

                        // Paid-but-not-closed records only need the wallet order closed and never
                        // reach PayOrder again. That is why the status is saved as PAID_NOT_CLOSED
                        // before the POS payment further down.
                        if (selnorenData.status == OrderStatusEnum.PAID_NOT_CLOSED)
                        {
                            // The pending flags are checked again now that the lease is held,
                            // since they may have changed since the check at the top of the loop.
                            if (selnorenData.financial_operation_pending || selnorenData.close_outcome_unknown)
                            {
                                continue;
                            }

                            // A pending financial operation found through the client also defers
                            // the close to a later pass.
                            if (BackgroundFinancialObserver.HasPending(selnorenData, client))
                            {
                                continue;
                            }

                            // Orders in the WalletQrAutoClose scope are resumed by that component
                            // instead of being closed here.
                            if (Host.WalletTable.WalletQrAutoClose.UsesScope(selnorenData, selnorenData.order))
                            {
                                Host.WalletTable.WalletQrAutoClose.Resume(selnorenData, client);
                                continue;
                            }

                            // A true result sets PAID, which takes the record out of the filter. A
                            // false result keeps PAID_NOT_CLOSED, so the next tick retries the
                            // close.
                            if (!FinalOperations.Close(client, selnorenData.order.Id, selnorenData.order.paid))
                            {
                                selnorenData.status = OrderStatusEnum.PAID_NOT_CLOSED;
                            }
                            else
                            {
                                selnorenData.status = OrderStatusEnum.PAID;
                            }

                            continue;
                        }

                        var braratroOrder = PluginContext.Operations.TryGetOrderById(selnorenData.orderId);
                        // From here the record is WAITING. A POS order that is gone, closed or
                        // deleted ends the tracking: the record becomes CANCELED and the permit,
                        // if any, is finished with reason "NativeOrderClosed".
                        if (braratroOrder == null || braratroOrder.Status == Data.Orders.OrderStatus.Closed || braratroOrder.Status == Data.Orders.OrderStatus.Deleted)
                        {
                            _logger.SignedInfo($"Order (id: {selnorenData.orderId}) was closed or deleted!", "StateCallback");
                            selnorenData.status = OrderStatusEnum.CANCELED;
                            BackgroundWaiting.FinishWaiting(readPermit, "NativeOrderClosed");
                            continue;
                        }

                        _logger.SignedInfo($"Braratro order state is {braratroOrder.Status}", braratroOrder, "StateCallback");

                        try
                        {
                            // For QR orders, the order read earlier is used only if it was
                            // prepared and BackgroundWaiting still accepts it. This continue runs
                            // the finally, but the status stays WAITING, so the permit is kept.
                            if (ordinaryQrWaiting
                                && (!presentationPrepared
                                    || !BackgroundWaiting.Accepts(readPermit, selnorenData, client)))
                            {
                                continue;
                            }

                            // QR orders reuse the order read through the permit; all others read
                            // the wallet order now through client.GetOrder.
                            var order = ordinaryQrWaiting
                                ? presentationOrder
                                : client.GetOrder(selnorenData.order.Id, false);
                            // A missing wallet order makes the record manual, which excludes it
                            // from every later pass. The finally then finishes the permit because
                            // manual is set.
                            if (order == null)
                            {
                                selnorenData.manual = true;
                                continue;
                            }

                            _logger.SignedInfo($"Selnoren orderId {selnorenData.order.Id} status is {order.OrderStatus} cash: {order.cash}, paid: {order.paid}", braratroOrder, "StateCallback");

                            if (order != null)
                            {
                                // When the cashier has this same order open on the pay screen,
                                // auto-close orders wait for the screen instead of having the
                                // order changed underneath it.
                                if (Host.WalletTable.WalletQrAutoClose.UsesScope(selnorenData, order) && editingOrderId == braratroOrder.Id && screen is IOrderPayScreen) {
                                    Host.WalletTable.WalletQrAutoClose.WaitingForScreen(braratroOrder.Id);
                                    continue;
                                }

                                // When the guest switched to the "ALTERNATIVE" provider and paid
                                // the full total, existing payment items are cleared and only the
                                // wallet discount is set again. This is skipped while a pay screen
                                // is shown.
                                if (!(screen is IOrderPayScreen) && selnorenData.order.paymentProvider != order.paymentProvider && order.paymentProvider == "ALTERNATIVE" && order.paid == order.Total)
                                {
                                    ClearPaymentItemsFromOrder(braratroOrder.Id);
                                    SetType(Discount, selnorenData.orderId, order.swipDiscount, order.swipDiscount, order.swipDiscount, PluginContext.Operations);
                                }

                                // Unpaid branch: the wallet order is still WAITING with nothing
                                // paid, so the POS order is prepared with payment amounts equal to
                                // the total.
                                if (order != null && order.OrderStatus == SmartWallet.OrderStatus.WAITING && order != null && order.paid == 0)
                                {
                                    try
                                    {
                                        _logger.SignedInfo("Not paid yet", braratroOrder, "StateCallback");

                                        if (!order.cash)
                                        {
                                            // If this order is open on the pay screen, auto-close
                                            // orders wait for the screen. All others throw
                                            // AlreadyInUseCustomException, which the catch below
                                            // turns into a block and a warning.
                                            if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen) {
                                                if (Host.WalletTable.WalletQrAutoClose.UsesScope(selnorenData, order))
                                                {
                                                    Host.WalletTable.WalletQrAutoClose.WaitingForScreen(braratroOrder.Id);
                                                    continue;
                                                }
                                                throw new AlreadyInUseCustomException();
                                            }

                                            // Exactly one of SBP and Bonus carries the amount and
                                            // the other is set to zero. Example: with Total 500,
                                            // provider "SBP" and use_sbp_payment_type on, SBP gets
                                            // 500 and Bonus 0. With the setting off, Bonus gets
                                            // 500 and SBP 0.
                                            if (order.paymentProvider == "SBP" && Brarovo.Front.Api.SyleLor.Properties.Settings.Default.use_sbp_payment_type)
                                            {
                                                SetType(SBP, selnorenData.orderId, order.Total, order.Total, order.Total, PluginContext.Operations);
                                                SetType(Bonus, selnorenData.orderId, 0, 0, 0, PluginContext.Operations);
                                            }
                                            else
                                            {
                                                SetType(Bonus, selnorenData.orderId, order.Total, order.Total, order.Total, PluginContext.Operations);
                                                SetType(SBP, selnorenData.orderId, 0, 0, 0, PluginContext.Operations);
                                            }

                                        }
                                        // The discount is also written for cash orders, because
                                        // this call sits outside the !order.cash block.
                                        SetType(Discount, selnorenData.orderId, order.swipDiscount, order.swipDiscount, order.swipDiscount, PluginContext.Operations);



                                        // The order is read again after the SetType calls, so the
                                        // fiscal check and the pre-payment cheque work on the
                                        // order as those calls left it.
                                        var currentOrder = PluginContext.Operations.GetOrderById(selnorenData.orderId);
                                        if (NeedFiscalCheckBeforePayment(currentOrder))
                                        {
                                            PrintFiscalChequeBeforePaymentOrder(currentOrder, PluginContext.Operations);
                                        }
                                    }
                                    catch (AlreadyInUseCustomException)
                                    {
                                        // Records the blocking with localRecovery, then calls
                                        // HandleException with needBlock true, which may set
                                        // isBlocked and take the record out of later passes.
                                        localRecovery.Observe("blocking", braratroOrder.Id);
                                        HandleException(braratroOrder, order, selnorenData, true);
                                    }
                                    catch (Brarovo.Front.Api.Exceptions.EntityAlreadyInUseException ex)
                                    {
                                        // A platform in-use conflict only warns without blocking,
                                        // so the record is tried again on the next tick.
                                        HandleException(braratroOrder, order, selnorenData);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Other errors are logged and rethrown to the outer catch,
                                        // which marks the record CANCELED.
                                        _logger.SignedError("Error", braratroOrder, ex, "StateCallback");
                                        throw;
                                    }
                                }

                                // A cancelled wallet order finishes the permit and removes the
                                // record from Storage. The status stays WAITING, so the finally
                                // does not finish the permit a second time.
                                if (order != null && order.OrderStatus == SmartWallet.OrderStatus.CANCEL)
                                {
                                    BackgroundWaiting.FinishWaiting(readPermit, "RemoteOrderClosed");
                                    Storage.RemoveData(selnorenData.orderId);
                                    Storage.Save();
                                }
                                else if (order != null && order.paid > 0)
                                {
                                    try
                                    {
                                        // Auto-close orders go further only when CanHandle agrees;
                                        // otherwise they wait for a later pass.
                                        if (Host.WalletTable.WalletQrAutoClose.UsesScope(selnorenData, order)
                                            && !Host.WalletTable.WalletQrAutoClose.CanHandle(selnorenData, braratroOrder, order))
                                        {
                                            continue;
                                        }

                                        // Payment types are written from the paid amount only when
                                        // no fiscal cheque is needed before payment. Example: paid
                                        // 300, not cash, SBP setting off gives Bonus 300 and SBP
                                        // 0, plus the wallet discount.
                                        if (!NeedFiscalCheckBeforePayment(braratroOrder))
                                        {
                                            if (!order.cash)
                                            {
                                                if (order.paymentProvider == "SBP" && Brarovo.Front.Api.SyleLor.Properties.Settings.Default.use_sbp_payment_type)
                                                {
                                                    SetType(SBP, selnorenData.orderId, order.paid, order.paid, order.paid, PluginContext.Operations);
                                                    SetType(Bonus, selnorenData.orderId, 0, 0, 0, PluginContext.Operations);
                                                }
                                                else
                                                {
                                                    SetType(Bonus, selnorenData.orderId, order.paid, order.paid, order.paid, PluginContext.Operations);
                                                    SetType(SBP, selnorenData.orderId, 0, 0, 0, PluginContext.Operations);
                                                }
                                            }
                                            SetType(Discount, selnorenData.orderId, order.swipDiscount, order.swipDiscount, order.swipDiscount, PluginContext.Operations);
                                        }

                                        if (!order.cash)
                                        {

                                            // Reads the order again, so the auto-close and
                                            // PayOrder see the payment types that were just
                                            // written.
                                            braratroOrder = PluginContext.Operations.GetOrderById(selnorenData.orderId);
                                            if (Host.WalletTable.WalletQrAutoClose.UsesScope(selnorenData, order))
                                            {
                                                if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen) {
                                                    Host.WalletTable.WalletQrAutoClose.WaitingForScreen(braratroOrder.Id);
                                                    continue;
                                                }

                                                // Pay receives PayOrder as a callback and returns
                                                // whether the payment went through. The cashier is
                                                // notified only on true, and the loop moves on
                                                // either way, leaving the record to the auto-close
                                                // component.
                                                if (Host.WalletTable.WalletQrAutoClose.Pay(
                                                        selnorenData,
                                                        braratroOrder,
                                                        order,
                                                        client,
                                                        () => PluginContext.Operations.PayOrder(
                                                            braratroOrder,
                                                            true,
                                                            PluginContext.Operations.AuthenticateByUser(),
                                                            null)))
                                                {
                                                    PluginContext.Operations.AddNotificationMessage(
                                                        "Заказ " + braratroOrder.Number.ToString() + ": оплачен",
                                                        Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name
                                                    );
                                                }

                                                continue;
                                            }

                                            if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen) {
                                                throw new AlreadyInUseCustomException();
                                            }

                                            // PAID_NOT_CLOSED is saved before PayOrder. A record
                                            // that gets paid on the POS but not closed is then
                                            // handled by the branch above, which only closes and
                                            // never pays twice.
                                            selnorenData.status = OrderStatusEnum.PAID_NOT_CLOSED;
                                            selnorenData.order = order;
                                            Storage.Save();

                                            PluginContext.Operations.PayOrder(braratroOrder, true, PluginContext.Operations.AuthenticateByUser());

                                            // If the close fails, the status stays PAID_NOT_CLOSED
                                            // and the next pass retries the close.
                                            if (FinalOperations.Close(client, selnorenData.order.Id, order.paid))
                                            {
                                                selnorenData.status = OrderStatusEnum.PAID;
                                            }

                                            // Saves the final status, PAID or PAID_NOT_CLOSED, and
                                            // syncs this record before the cashier is notified.
                                            Storage.SaveAndSync(selnorenData.orderId );
                                            PluginContext.Operations.AddNotificationMessage("Заказ " + braratroOrder.Number.ToString() + ": оплачен", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);

                                        }
                                        else
                                        {
                                            // The guest chose card or cash. CASH is outside the
                                            // filter, so this loop stops tracking the record and
                                            // the cashier takes the payment.
                                            selnorenData.status = OrderStatusEnum.CASH;
                                            selnorenData.order = order;
                                            Storage.Save();
                                            PluginContext.Operations.AddNotificationMessage("Заказ " + braratroOrder.Number.ToString() + ": гость выбрал оплату пластиковой картой/наличными", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
                                        }
                                    }
                                    catch (AlreadyInUseCustomException)
                                    {
                                        localRecovery.Observe("blocking", braratroOrder.Id);
                                        HandleException(braratroOrder, order, selnorenData, true);
                                    }
                                    catch (Brarovo.Front.Api.Exceptions.EntityAlreadyInUseException ex)
                                    {
                                        HandleException(braratroOrder, order, selnorenData);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Unlike the catch in the unpaid branch, this one logs
                                        // without rethrowing, so the record keeps whatever status
                                        // it had reached.
                                        _logger.SignedError("Error", ex, "StateCallback");
                                    }
                                }
                            }
                            else
                            {
                                selnorenData.status = OrderStatusEnum.CANCELED;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any error that escapes the branches above, including the rethrow
                            // from the unpaid branch, cancels the record.
                            _logger.SignedError("Error. Set CANCELED status to SelnorenOrder", ex, "StateCallback");
                            selnorenData.status = OrderStatusEnum.CANCELED;
                        }
                        finally
                        {
                            // The permit is finished once the record leaves WAITING or becomes
                            // manual; records still WAITING keep it for the next pass. The save
                            // runs on every exit from the try, continue included.
                            if (selnorenData.manual || selnorenData.status != OrderStatusEnum.WAITING)
                            {
                                BackgroundWaiting.FinishWaiting(readPermit, "WaitingEnded");
                            }

                            Storage.Save();
                        }
                    }



                }
                catch (Exception e)
                {
                    // Errors outside the per-record handling, such as one from the filter, are
                    // logged so that the finally still rearms the timer.
                    _logger.SignedError("Error", e, "StateCallback");
                }
                finally
                {
                    // Releases the TryEnter acquisition. The enclosing lock releases its own
                    // acquisition when the block ends.
                    Monitor.Exit(monitor_lock_object);
                    stateTimer.Change(Brarovo.Front.Api.SyleLor.Properties.Settings.Default.interval, Brarovo.Front.Api.SyleLor.Properties.Settings.Default.interval);
                }
            }

        }

        /// <summary>
        /// Reports an in-use conflict to the cashier. Non-cash orders that need a fiscal cheque
        /// before payment are recorded in _orders and BackgroundWaiting and can be blocked; every
        /// other order only gets the add-payment warning.
        /// </summary>
        private static void HandleException(IOrder braratroOrder, SmartWallet.Order state, SwipData selnorenData, bool needBlock = false)
        {
            if (NeedFiscalCheckBeforePayment(braratroOrder) && !state.cash)
            {
                if (needBlock)
                {
                    selnorenData.isBlocked = true;
                }

                // _orders keeps, for each POS order id, when the conflict happened, the wallet
                // status at that time, and whether the order was already fiscalized. Both branches
                // store the same triple.
                if (_orders.TryGetValue(braratroOrder.Id, out var tuple))
                {
                    tuple.Item1 = DateTime.UtcNow;
                    tuple.Item2 = state.OrderStatus;
                    tuple.Item3 = braratroOrder.IsFiscalizedBeforePayment;
                    _orders[braratroOrder.Id] = tuple;
                }
                else
                {
                    _orders[braratroOrder.Id] = (DateTime.UtcNow, state.OrderStatus, braratroOrder.IsFiscalizedBeforePayment);
                }
                BackgroundWaiting.RememberProblem(braratroOrder.Id);


                // The warning uses "закрытия" (closing) for an order already fiscalized before
                // payment and "фискализации" (fiscalization) otherwise, and tells the cashier to
                // leave order mode for that step.
                var fiscalization = "закрытия";
                if (braratroOrder.IsFiscalizedBeforePayment == false)
                {
                    fiscalization = "фискализации";
                }

                PluginContext.Operations.AddWarningMessage($"Заказ {braratroOrder.Number} заблокирован, для {fiscalization} необходимо выйти из режима заказа", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
            }
            else
            {
                // Cash orders and orders without a pre-payment cheque are never blocked, so they
                // are tried again on the next tick.
                PluginContext.Operations.AddWarningMessage($"Заказ {braratroOrder.Number} заблокирован, для добавления оплаты {Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name} необходимо выйти из режима заказа", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
            }
        }

        /// <summary>
        /// Timer callback for fastfood orders. It uses the same TryEnter-and-lock pattern and the
        /// same timer push as StateCallback, with its own lock object and timer.
        /// </summary>
        private void FastfoodTimerCallback(object q)
        {
            if (!Monitor.TryEnter(fastfood_lock_object))
            {
                return;
            }

            lock (fastfood_lock_object)
            {
                try
                {
                    fastfoodTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

                    // Selects waiting fastfood records. Anonymous ones are included here, although
                    // StateCallback excludes them.
                    var filter = Storage.GetMatchingData(candidate => candidate.status == OrderStatusEnum.WAITING && candidate.fastfood);

                    foreach (SwipData selnorenData in filter.ToList())
                    {
                        // BackgroundWaiting decides per record whether this pass may handle it.
                        if (!BackgroundWaiting.AllowFastfood(selnorenData))
                        {
                            continue;
                        }

                        // The lease stays held until the end of the loop body, and a null lease
                        // skips the record for this pass.
                        using var coordinatorLease = LegacyOrderCoordinator.Poll(selnorenData);
                        if (coordinatorLease == null)
                        {
                            continue;
                        }

                        try
                        {
                        var braratroOrder = PluginContext.Operations.TryGetOrderById(selnorenData.orderId);

                        // A record whose POS order no longer exists is removed. Closed or deleted
                        // orders are left WAITING and are selected again on every pass.
                        if (braratroOrder == null)
                        {
                            Storage.RemoveData(selnorenData.orderId);
                            continue;
                        }

                        if (braratroOrder.Status == Data.Orders.OrderStatus.Closed || braratroOrder.Status == Data.Orders.OrderStatus.Deleted)
                        {
                            continue;
                        }

                        SmartWallet.Order order = null;

                        // Anonymous records use the stored order as it is, with no wallet read, so
                        // their paid amount must already be in storage.
                        if (selnorenData.anonimous)
                        {
                            order = selnorenData.order;
                            _logger.SignedInfo($"Storage selnoren order {order.Id}. Paid: {order.paid}. Cash: {order.cash}. ANONYMOUS", "FastfoodTimerCallback");
                        }
                        else
                        {
                            order = GetSwipClientByPos(selnorenData.pos).GetOrder(selnorenData.order.Id, true);

                            _logger.SignedInfo($"Selnoren order {order.Id}. Paid: {order.paid}. Cash: {order.cash}", "FastfoodTimerCallback");
                        }

                        // Only non-cash orders with a positive paid amount are completed. Unpaid
                        // and cash orders stay WAITING and are polled again.
                        if (order.paid > 0 && !order.cash)
                        {

                            // The exception is caught below and only logged. Fastfood records are
                            // never blocked, so they are retried next tick.
                            if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen) {
                                throw new AlreadyInUseCustomException();
                            }

                            // Saved as PAID_NOT_CLOSED before the POS payment is attempted.
                            selnorenData.status = OrderStatusEnum.PAID_NOT_CLOSED;
                            selnorenData.order = order;
                            Storage.Save();

                            try
                            {
                                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(selnorenData.orderId), true, PluginContext.Operations.AuthenticateByUser());
                            }
                            catch
                            {
                                // If PayOrder fails, the status goes back to WAITING.
                                // StateCallback never selects fastfood records, so a fastfood
                                // record left in PAID_NOT_CLOSED would be picked up by neither
                                // pass.
                                selnorenData.status = OrderStatusEnum.WAITING;
                                Storage.Save();
                                throw;
                            }


                            if (!selnorenData.anonimous)
                            {
                                // Anonymous records have no wallet order to close. The Close
                                // result is not checked, and the status becomes PAID either way.
                                FinalOperations.Close(GetSwipClientByPos(selnorenData.pos), selnorenData.order.Id, order.paid);
                            }


                            selnorenData.status = OrderStatusEnum.PAID;

                            Storage.SaveAndSync(selnorenData.orderId);

                            PluginContext.Operations.AddNotificationMessage("Заказ " + braratroOrder.Number.ToString() + ": оплачен", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
                        }
                        }
                        catch (AlreadyInUseCustomException e)
                        {
                            _logger.SignedError("AlreadyInUseCustomException", e, "FastfoodTimerCallback");
                        }
                        catch (Exception e)
                        {
                            _logger.SignedError("Error", e, "FastfoodTimerCallback");
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.SignedError("Error", e, "FastfoodTimerCallback");
                }
                finally
                {
                    // Releases the TryEnter acquisition and rearms the timer with the configured
                    // interval, measured from the end of this pass.
                    Monitor.Exit(fastfood_lock_object);
                    fastfoodTimer.Change(Brarovo.Front.Api.SyleLor.Properties.Settings.Default.interval, Brarovo.Front.Api.SyleLor.Properties.Settings.Default.interval);
                }
            }
        }
    }
}
