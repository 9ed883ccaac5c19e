/*
 * Runs the plugin's entry into the payment screen and a background loop that settles orders
 * already paid through the wallet service. NavigateToPaymentScreen runs recovery and guard checks
 * first, then reconciles the stored SwipData for the order with the live order: it recreates a
 * waiter check-in when the sum changed, calculates anonymous discounts when nothing usable is
 * stored, or adds a discount payment from the wallet order. Its nested catch blocks turn failures
 * into OperationCanceledException with a Russian message, which cancels navigation, and may first
 * try UnifiedPrepaymentReset. HandleBlockingOrders consumes order ids from blockingOrders, then
 * pays and closes orders the wallet reports as paid by non-cash. Both methods read and write
 * Storage, and editingOrderId links them.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using System;
using System.Linq;
using SmartWallet;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.SyleLor.Properties;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
        /// <summary>
        /// Returning normally lets navigation go on, and throwing OperationCanceledException
        /// cancels it. Many checks return early, each when some recovery or split component has
        /// already taken over entry. Code past the waiter branch applies only to non-waiter
        /// entries.
        /// </summary>
        private void NavigateToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService operations, IViewManager view, INavigatingToPaymentScreenOperationContext context) ctx)
        {
            // The order that goes to the pay screen; OnNext(IScreen) forgets it on any other screen.
            editingOrderId = ctx.order.Id;
            // The observation scope covers the whole method, including every catch path, and ends
            // whether the method returns or throws.
            using (Host.OrdinaryCheckinReentry.Observe(ctx.order.Id))
            {
                // Declared outside both try blocks so that either reset call can pass it as the
                // replacement. It is set only when a waiter check-in is recreated and its old
                // wallet order is closed.
                SwipData recreateReturned = null;
                try
                {
                // A false result is not fatal here. EnsureReady is then called later, after
                // additions and failed check-in recovery have run.
                var preflightGuardSatisfied = CheckinRebindGuard.BeforeNativeEntry(ctx.order.Id, "payment-navigation");
                // The recovered state picks the path. NativeOnly returns at once, Protected
                // cancels, NeedsSelectedExit offers an exit and cancels if it is refused, and
                // VerifiedSibling goes on to the prebill validation and then returns.
                var recovered = ObserveRecoveredSplitPayment(ctx.order.Id, ctx.operations, null, ctx.order, false, false, false);
                if (recovered == RecoveredSplitPayment.NativeOnly) return;
                if (recovered == RecoveredSplitPayment.Protected)
                    throw new System.OperationCanceledException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                if (recovered == RecoveredSplitPayment.NeedsSelectedExit)
                {
                    if (OfferRecoveredPendingExit(ctx.order, ctx.operations, ctx.view, null, true))
                        return;
                    throw new System.OperationCanceledException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                }
                // A detached prepayment is recovered and cleaned up, and nothing else runs for
                // this navigation.
                if (Host.CheckinPrepaymentDetach.IsDetached(ctx.order.Id))
                {
                    // Read before Recover, so the cleanup gets the split-part state as it was
                    // before recovery.
                    var detachedWasSplitPart = Host.CashierFreedom.SplitPartCarriesSwip(ctx.order.Id, ctx.operations);
                    Host.CheckinPrepaymentDetach.Recover(ctx.order.Id, ctx.operations);
                    Host.CashierFreedom.CleanupDetachedSplitPart(ctx.order.Id, ctx.operations, notify: true, hadSwip: detachedWasSplitPart);
                    return;
                }

                // This call sits outside the inner try. A failure here reaches only the outer
                // handlers, unless the order is a two-POS prebill child that can be exited or
                // cancelled directly.
                try { _logger.SignedInfoCallerOnly(ctx.order, "NavigateToPaymentScreen"); }
                catch (Exception error)
                {
                    if (CaptureTwoPosPrebillChildExit(ctx.order) != null)
                    {
                        if (ExitTwoPosPrebillChild(ctx.order, ctx.operations, ctx.view)) return;
                        throw new System.OperationCanceledException(UiErrors.ToRussian(error.Message));
                    }
                    throw;
                }

                try
                {
                    // If the addition flow handles navigation, nothing else runs.
                    if (AdditionNavigation(ctx.order, ctx.operations, ctx.view)) return;
                    Host.FailedCheckinAttempt.Recover(ctx.order, ctx.operations, ctx.view, false);
                    if (!preflightGuardSatisfied) CheckinRebindGuard.EnsureReady(ctx.order.Id, "payment-navigation");
                    // Captured once. The later deletion lookup reads Bonus again.
                    var bonusPayment = Bonus;

                    var data = Storage.GetData(ctx.order.Id);

                    // Runs before the VerifiedSibling return, so verified siblings are still
                    // validated as prebill payments.
                    ValidatePrebillPayment(ctx.order);

                    if (recovered == RecoveredSplitPayment.VerifiedSibling)
                    {
                        return;
                    }

                    // True means split preparation has handled this entry.
                    bool entryPrepared = PrepareSplitAtNavigation(ctx.order, ctx.operations, ctx.view);
                    if (entryPrepared)
                    {
                        return;
                    }

                    // Read again because the calls above may have replaced or changed the stored
                    // entry, and later steps must see it as it stands now.
                    data = Storage.GetData(ctx.order.Id);
                    // The external-net scope covers everything up to the discount step and is
                    // disposed when the block ends.
                    using (var externalNet = CheckinExternalNet.OpenNavigation(data, ctx.order))
                    {
                    if (CheckinExternalNet.OrdinaryCashWithoutLoyalty(data, ctx.order)) return;
                    _logger.SignedInfo("Storage data: " + (JsonConvert.SerializeObject(data) ?? "<NULL>"), ctx.order, "NavigateToPaymentScreen");

                    // A locally fiscalized bonus payment on an order that needs a fiscal check is
                    // removed when the wallet order is an alternative-provider cash order with
                    // something paid. The cashier is then told to take payment on the till.
                    if (ctx.order.Payments.Any(p => p.Type.Id == bonusPayment.Id && p.IsFiscalizedLocally) && NeedFiscalCheckBeforePayment(ctx.order))
                    {
                        _logger.SignedInfo($"Order has '{bonusPayment.Name}' payment and need fiscal before payment", ctx.order, "NavigateToPaymentScreen");
                        if (data != null)
                        {
                            var swipOrder = GetSwipClientByPos(data.pos).GetOrder(data.order.Id, true);
                            if (swipOrder.paymentProvider == "ALTERNATIVE" && swipOrder.cash && swipOrder.paid > 0)
                            {
                                ctx.view.ShowOkPopup(Settings.Default.merchant_name ?? "", $"Бонусы в {Settings.Default.merchant_name} для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.", null);
                                // The order is fetched again, so the payment search and the
                                // deletion both use the current order state.
                                var paymentForDelete = PluginContext.Operations.GetOrderById(ctx.order.Id).Payments.FirstOrDefault(p => p.Type.Id == Bonus.Id);
                                if (paymentForDelete != null)
                                {
                                    _logger.SignedInfo($"Payment {paymentForDelete.Id} deleted", ctx.order, "NavigateToPaymentScreen");
                                    ctx.operations.DeletePaymentItem(paymentForDelete, PluginContext.Operations.GetOrderById(ctx.order.Id), ctx.operations.GetDefaultCredentials());
                                }
                            }
                        }
                    }

                    // An anonymous entry from an earlier visit is dropped. With data null, the
                    // anonymous branch below recalculates the discount if anonymous discounts are
                    // enabled.
                    if (data != null && data.anonimous)
                    {
                        Storage.RemoveData(ctx.order.Id);
                        data = null;
                    }

                    // Waiter check-ins are handled entirely inside this branch, which always
                    // returns.
                    if (data != null && data.braratro_waiter)
                    {
                        var previousQuantity = data.checkin_modifier_quantity;
                        var previousPositional = UsesWaiterPositional(data);
                        // True only for a plain manual waiter check-in on this exact order. It
                        // must have no prebill, parent, split, multi-merchant, replica or wallet
                        // QR state, and its manual response id must equal the wallet order id.
                        bool SingleLocalCheckinContext(SwipData d) => d != null && d.orderId == ctx.order.Id
                            && d.braratro_waiter && d.manual && d.posOrder && !d.anonimous && !d.fastfood && !d.remote_replica
                            && !d.prebill_root.HasValue && !d.parentOrderId.HasValue && !d.multi_merchant_pre_created
                            && d.split_parent_snapshot == null && !d.split_expected_prepayment.HasValue
                            && !d.split_transfer_attempted && !d.split_server_discount.HasValue
                            && !d.split_calculation_ready && !d.split_preparation_pending && string.IsNullOrEmpty(d.wallet_qr_prebill_order_id) && !d.wallet_qr_sdk_pending
                            && !string.IsNullOrWhiteSpace(d.order?.Id) && d.manual_response?.id == d.order.Id;
                        // Phone, wallet, quantity and positional mode are captured before the
                        // entry can be replaced, so the new check-in reuses them.
                        var waiterPhone = data?.phone;
                        var orderForCheckin = ctx.order;
                        SafeLog.Info("Check order " + orderForCheckin.FullSum);
                        var watchedWaiterCheckinId = ctx.order.Id;
                        var waiterWallet = data?.wallet_id;

                        // A sum change forces a new check-in, except for split children. Example:
                        // stored full_sum 1000 and order FullSum 1200 differ, so the check-in is
                        // recreated.
                        if (data != null && data.full_sum != orderForCheckin.FullSum && !SplittedChildOrders.ContainsKey(ctx.order.Id))
                        {
                            // These values come from the old entry before it is closed and
                            // removed. They are used to restore redemption and the edit-screen
                            // origin afterwards.
                            var oldExplicitTotalChange = data.is_order_edit_screen && SingleLocalCheckinContext(data);
                            var oldExplicitOrderId = data.order?.Id;
                            var oldExplicitWrite = data.write;
                            SafeLog.Info("Order was changed on payments limits, was " + data.full_sum + " now is " + orderForCheckin.FullSum);
                            // The old wallet order is closed with a zero amount and its entry is
                            // removed. The entry is kept in recreateReturned for a possible reset.
                            if (data.manual_response != null)
                            {
                                recreateReturned = data;
                                FinalOperations.Close(GetSwipClientByPos(data.pos), data.manual_response.id, 0);
                                Storage.RemoveData(watchedWaiterCheckinId);
                            }

                            // Uses the captured values rather than the old entry. full_sum is then
                            // set to the current order sum so the next navigation sees no change.
                            data = CheckinAndApplyDiscount(null, orderForCheckin.Id, waiterPhone, waiterWallet, false, ctx.operations, previousQuantity, previousPositional);
                            data.full_sum = orderForCheckin.FullSum;

                            // A previous positive write amount is applied again to the new
                            // check-in. Positional mode recalculates points; otherwise the amount
                            // is capped and sent as a new write-off.
                            if (oldExplicitWrite > 0)
                            {
                                if (previousPositional)
                                {
                                    WaiterPositionalCalculationClient.RecalculatePoints(data, (int)oldExplicitWrite, true, null);
                                    data.waiter_points_prepared = true;
                                    data.waiter_points_prepared_amount = (int)oldExplicitWrite;
                                    Storage.SaveAndSync(watchedWaiterCheckinId);
                                }
                                else
                                {
                                var previous = data.manual_response;
                                var waiterNet = Host.CheckinPrepaymentDetach.IsQualifiedAttempt(watchedWaiterCheckinId);
                                // The cap gets the stricter flag only for a qualified attempt on
                                // an order with a parent or a default split requirement.
                                var recalculatedWrite = CheckinPrepaymentRules.CapRedemption(orderForCheckin, data, (int)oldExplicitWrite, waiterNet && (data.parentOrderId.HasValue || PluginContext.Operations.NeedToSplitOrderBeforePayment(orderForCheckin).CheckSplitRequiredResult == Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult.CheckSplitDefault));
                                // A qualified attempt whose capped amount is 0 sends no write-off.
                                // Unqualified attempts always send, even 0.
                                if (recalculatedWrite > 0 || !waiterNet)
                                {
                                Host.CheckinPrepaymentDetach.EnsureActive(watchedWaiterCheckinId);
                                var waiterSet = SmartWalletClient.SetWriteOiffAmount(data.order.Id, recalculatedWrite, data.pos, out _, previousQuantity);
                                // Inside the publication scope, the new manual response and sum
                                // are stored and the redemption is checked against the previous
                                // response. The write amount is stored and synced only for
                                // qualified attempts.
                                using (var publication = Host.CheckinPrepaymentDetach.Publish(watchedWaiterCheckinId))
                                {
                                    Host.CheckinPrepaymentDetach.EnsureActive(data);
                                    data.manual_response = waiterSet;
                                    data.full_sum = ctx.order.FullSum;
                                    CheckinPrepaymentRules.VerifyRedemption(orderForCheckin, data, previous, recalculatedWrite);
                                    if (waiterNet)
                                    {
                                        data.write = recalculatedWrite;
                                        Storage.SaveAndSync(watchedWaiterCheckinId);
                                    }
                                }
                                }
                                }
                            }

                            // Its return value is discarded. The block below reads the stored
                            // entry afresh.
                            CheckinAndApplyDiscount(null, orderForCheckin.Id, waiterPhone, waiterWallet, false, ctx.operations, previousQuantity, previousPositional);

                            {
                                var d = Storage.GetData(watchedWaiterCheckinId);
                                // The edit-screen flag comes back only if the old entry was an
                                // explicit edit-screen check-in and the new one is still the same
                                // single context. The stored object must also be the one just
                                // created, with a different wallet order id. Logging failures are
                                // swallowed.
                                if (oldExplicitTotalChange && SingleLocalCheckinContext(d) && ReferenceEquals(d, data) && d.order.Id != oldExplicitOrderId)
                                {
                                    d.is_order_edit_screen = true;
                                    Storage.SaveAndSync(watchedWaiterCheckinId);
                                    try { SafeLog.Info("SWIP-CHECKIN-ORIGIN stage=NavigationRecreate reason=ExplicitCheckinOrigin result=Restored operation=" + Reliability.AtomicJsonFile.Hash(watchedWaiterCheckinId.ToString("N")).Substring(0, 12) + " requestSent=false"); } catch (Exception) {}
                                }
                            }
                        }

                        // Validates against a freshly fetched order. The branch returns either
                        // way.
                        if (UsesSingleCheckinPositional(data) || CheckinExternalNet.IsScoped(watchedWaiterCheckinId)) ValidateSingleCheckinDiscount(PluginContext.Operations.GetOrderById(watchedWaiterCheckinId), "navigation");
                        return;
                    }

                    var swipStorageOrder = data?.order;
                    // With nothing stored, only the diagnostic runs, unless anonymous discounts
                    // are enabled.
                    if (data == null)
                    {
                        bool requestAnonymousDiscounts = Settings.Default.use_anonimous_discounts;
                        ProductMappingDiagnostic.Navigation(ctx.order, false, requestAnonymousDiscounts, !requestAnonymousDiscounts);
                        if (!requestAnonymousDiscounts)
                        {
                            return;
                        }
                    }

                    // True only for a non-replica entry with bank modifier quantity. Only then
                    // does the model get the parent order id and bank limits.
                    bool bankLoyaltyLimits = data?.bank_modifier_quantity == true && !data.remote_replica;
                    var swipOrderForCalculation = SmartWalletClient.CreateSwipOrderModel(ctx.order.Id, ctx.order.Cashier, false, bankLoyaltyLimits ? data.parentOrderId : null, false, bankLoyaltyLimits);

                    // Covers both a missing entry and an entry without a wallet order.
                    if (swipStorageOrder == null)
                    {
                        _logger.SignedInfo("Storage swip order for merchant '" + Settings.Default.merchant_name + "' is null", ctx.order, "NavigateToPaymentScreen");

                        // The setting is checked again because a stored entry with a null order
                        // reaches here without the earlier check.
                        if (!Settings.Default.use_anonimous_discounts) return;

                        _logger.SignedInfo("Calculate anonymous discounts for merchant '" + Settings.Default.merchant_name + "'", ctx.order, "NavigateToPaymentScreen");
                        var result = SmartWalletClient.AnonymousOrder(swipOrderForCalculation, ctx.pos?.Name);

                        // A positive calculated discount is set as the Discount payment for all
                        // three amounts. An anonymous entry is then stored, so later events can
                        // apply or remove it.
                        if (result != null && result.discountCalcResult?.discount > 0)
                        {

                            // В момент добавления заказа ставим скидку, далее по событию её удаляем или применяем
                            SelnorenPaymentProcessor.SetType(Discount, ctx.order.Id, result.discountCalcResult?.discount ?? 0, result.discountCalcResult?.discount ?? 0, result.discountCalcResult?.discount ?? 0, ctx.operations);
                            Storage.AddData(Host.BackgroundWaiting.RegisterCreated(new SwipData { orderId = ctx.order.Id, order = swipOrderForCalculation, fastfood = ctx.order.IsFastFoodOrder, anonimous = true, status = OrderStatusEnum.NEW, pos = ctx.pos?.Name, multi_merchant_pre_created = false, posOrder = false }), true);
                        }

                        return;
                    }

                    _logger.SignedInfo($"Swip order for merchant '{Settings.Default.merchant_name}' exists in storage. Request order from swip for {ctx.pos?.Name} pos", ctx.order, "NavigateToPaymentScreen");


                    // The client is picked by the current POS name, not by the POS saved in the
                    // entry.
                    var swipClient = GetSwipClientByPos(ctx.pos?.Name);

                    var selfData = swipClient.GetOrder(swipStorageOrder.Id, true);
                    // check affected orders
                    if (Settings.Default.use_multimerchants)
                    {
                        var orderToSplitForPayments = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(ctx.order.Id));
                        var parentOrg = orderToSplitForPayments.PointOfSale?.Name;
                    }

                    // Use data from SWiP service (remote)
                    var itemJsonStorage = JsonConvert.SerializeObject(swipOrderForCalculation.Purchases.Select(a => new { id = a.Id, price = a.Price.ToString("0.00"), amount = a.Amount.ToString("0.00"), name = a.Name, product_id = a.ProductId, quantity = a.Quantity.ToString("0.00") }));

                    var itemJsonApi = JsonConvert.SerializeObject(selfData.Purchases.Select(a => new { id = a.Id, price = a.Price.ToString("0.00"), amount = a.Amount.ToString("0.00"), name = a.Name, product_id = a.ProductId, quantity = a.Quantity.ToString("0.00") }));

                    // On a mismatch the wallet order is closed with zero, the entry is removed,
                    // and no discount is applied on this navigation.
                    if (itemJsonStorage != itemJsonApi)
                    {
                        // The wallet-service purchases are logged as Old and the freshly built
                        // model as New.
                        _logger.SignedInfo("Swip order purchase changed. Clear data about order\r\nOld: " + itemJsonApi + "\r\nNew: " + itemJsonStorage, ctx.order, "NavigateToPaymentScreen");
                        FinalOperations.Close(swipClient, selfData.Id, 0);
                        Storage.RemoveData(ctx.order.Id);

                        return;
                    }

                    var procDiscount = Discount;
                    // Without a Discount payment type there is nothing to apply.
                    if (procDiscount == null) return;

                    // Только если оплата наличными!
                    if (selfData != null && selfData.OrderStatus == SmartWallet.OrderStatus.CACULATED && selfData.paid > 0 && selfData.cash)
                    {
                        // Добавляем тип оплаты,если есть скидка
                        _logger.SignedInfo($"SwipOrder {selfData.Id}. Add payment type '{procDiscount.Name}' with sum {selfData.swipDiscount}", ctx.order, "NavigateToPaymentScreen");
                        // For a calculated cash order with something paid, the wallet's own
                        // discount amount is used.
                        SelnorenPaymentProcessor.SetType(Discount, ctx.order.Id, selfData.swipDiscount, selfData.swipDiscount, selfData.swipDiscount, ctx.operations);
                    }
                    else
                    {
                        // Otherwise only a manual non-waiter split child with no receipt loyalty
                        // and a known parent gets a discount. The discount is the manual
                        // response's original total minus its total.
                        if (data != null && data.manual && !data.braratro_waiter && !HasReceiptLoyalty(ctx.order) && SplittedChildOrders.TryGetValue(ctx.order.Id, out var parentForDiscount) && SplittedOrders.TryGetValue(parentForDiscount, out var childs))
                        {
                            // Example: totalOriginal 1500 and total 1350 give 150. A null manual
                            // response yields null, the check below fails, and nothing is set.
                            var discountSum = data.manual_response?.totalOriginal - data.manual_response?.total;
                            if (discountSum > 0)
                            {
                                _logger.SignedInfo($"SwipOrder {selfData.Id}. Add payment type '{procDiscount.Name}' with sum {discountSum}", ctx.order, "NavigateToPaymentScreen");
                                SelnorenPaymentProcessor.SetType(Discount, ctx.order.Id, discountSum.Value, discountSum.Value, discountSum.Value, ctx.operations);
                            }
                        }
                    }
                    }
                }
                catch (CheckinPrepaymentCalculationException requestError)
                {
                    // The prepayment is exited without a prompt and the error is shown. This
                    // handler does not throw, so navigation is not cancelled.
                    Host.CheckinPrepaymentDetach.Exit(ctx.order.Id, ctx.operations, null, promptAfterExit: false);
                    ctx.view.ShowErrorPopup(UiErrors.ToRussian(requestError.Message), null);
                }
                catch (CheckinRebindGuard.EntryException)
                {
                    // Rethrown so the outer EntryException handler shows the message and cancels.
                    throw;
                }
                catch (OrdinarySplitReturnRequestedException)
                {
                    // Rethrown so the outer handler turns it into a cancellation with a return
                    // message.
                    throw;
                }
                catch (AdditionReturnRequestedException)
                {
                    // Handled the same way as a split return request.
                    throw;
                }
                catch (System.OperationCanceledException) when (Host.CheckinPrepaymentDetach.IsDetached(ctx.order.Id))
                {
                }
                catch (Exception error)
                {
                    // A successful reset is reported as an EntryException, which the outer handler
                    // shows and turns into a cancellation.
                    if (Host.UnifiedPrepaymentReset.Reset(ctx.order.Id, ctx.operations, "payment-entry", replacement:recreateReturned))
                    {
                        throw new CheckinRebindGuard.EntryException(true);
                    }
                    // A two-POS prebill child is exited if possible. Otherwise the error is shown,
                    // with popup and logging failures swallowed, and navigation is cancelled.
                    if (CaptureTwoPosPrebillChildExit(ctx.order) != null)
                    {
                        try { _logger.SignedError("Error", error, "NavigateToPaymentScreen"); } catch { }
                        if (ExitTwoPosPrebillChild(ctx.order, ctx.operations, ctx.view)) return;
                        try { ctx.view.ShowErrorPopup(UiErrors.ToRussian(error.Message), null); } catch { }
                        throw new System.OperationCanceledException(UiErrors.ToRussian(error.Message));
                    }
                    // For every other failure the error is logged and shown, then navigation is
                    // cancelled.
                    _logger.SignedError("Error", error, "NavigateToPaymentScreen");
                    ctx.view.ShowErrorPopup(UiErrors.ToRussian(error.Message), null);
                    throw new System.OperationCanceledException(UiErrors.ToRussian(error.Message));
                }
                }
                catch (CheckinRebindGuard.NativeOnlyExit exit)
                {
                    // The native-only exit checks the current quote and then lets navigation
                    // continue.
                    ValidateNativeExitQuote(ctx.order, exit.Current);
                    return;
                }
                catch (CheckinRebindGuard.EntryException denied)
                {
                    // The view may be null here, so the popup is skipped, but the cancellation is
                    // still thrown.
                    ctx.view?.ShowErrorPopup(denied.Message, null);
                    throw new System.OperationCanceledException(denied.Message);
                }
                catch (Exception caught) when (caught is OrdinarySplitReturnRequestedException || caught is AdditionReturnRequestedException)
                {
                    // Both return requests end as one cancellation with a message saying work on
                    // the order can continue.
                    throw new System.OperationCanceledException("Переход к оплате отменён. Можно продолжить работу с заказом.");
                }
                catch
                {
                    // Exceptions thrown by the inner handlers, including their
                    // OperationCanceledException, reach here as well, so Reset can be called a
                    // second time for one failure. If a reset happens, its notice replaces the
                    // original message.
                    if (Host.UnifiedPrepaymentReset.Reset(ctx.order.Id, ctx.operations, "payment-entry", replacement:recreateReturned))
                    {
                        ctx.view?.ShowErrorPopup(Host.UnifiedPrepaymentReset.Notice(ctx.order.Id), null);
                        throw new System.OperationCanceledException("Не удалось рассчитать SWiP. Нажмите Check-in ещё раз или продолжите без SWiP");
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs a blocking consumer through PluginRuntime until the token stops it. Each order id
        /// taken from blockingOrders is checked once per item.
        /// </summary>
        private void HandleBlockingOrders()
        {
            // Kept across items and set only after the order is loaded, so the warning uses the
            // last number that was read.
            var number = 0;
            PluginRuntime.Run(token =>
            {
            foreach (var blk in blockingOrders.GetConsumingEnumerable(token))
            {
                // Reported to localRecovery for every consumed id, including skipped ones. The
                // continue statements still run the finally block; only exceptions set it false.
                var ordinary = true;
                try
                {
                    // Detached orders are left alone.
                    if (Host.CheckinPrepaymentDetach.IsDetached(blk)) continue;
                    // The worker scope covers loading and paying the order and is released before
                    // the next item.
                    using (Host.LegacyOrderCoordinator.Worker(blk, token))
                    {
                    var order = PluginContext.Operations.GetOrderById(blk);
                    // Closed and deleted orders need no settlement.
                    if (order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Closed || order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted) continue;
                    number = order.Number;
                    var data = Storage.GetData(blk);
                    if (data == null)
                    {
                        _logger.SignedInfo("Swip order not found", order, "HandleBlockingOrders");
                        continue;
                    }

                    _logger.SignedInfo("Check swip order: " + JsonConvert.SerializeObject(data), order, "HandleBlockingOrders");

                    // Is order paymanet started?
                    if (data.status != OrderStatusEnum.PAID)
                    {
                        var swipClient = GetSwipClientByPos(data.pos);
                        var swipOrderInner = swipClient.GetOrder(data.order.Id, true);

                        // Only a positive non-cash wallet payment triggers automatic payment. Cash
                        // payments are left to the cashier.
                        if (swipOrderInner.paid > 0 && !swipOrderInner.cash)
                        {
                            // Status and wallet order are saved before paying, so the
                            // paid-but-not-closed state survives a failure in the steps that
                            // follow.
                            data.status = OrderStatusEnum.PAID_NOT_CLOSED;
                            data.order = swipOrderInner;
                            Storage.Save();
                            // If this order is open on the pay screen, automatic payment is
                            // skipped and a warning is shown instead. The saved PAID_NOT_CLOSED
                            // state stays.
                            if (editingOrderId.HasValue && editingOrderId.Value == order.Id && screen is IOrderPayScreen) throw new AlreadyInUseCustomException();

                            _logger.SignedInfo("Pay blocking order", order, "HandleBlockingOrders");
                            // The front order is paid with user authentication before the wallet
                            // order is closed.
                            PluginContext.Operations.PayOrder(order, true, PluginContext.Operations.AuthenticateByUser());
                            // The wallet order is closed with the amount it reports as paid, and
                            // only then is the status set to PAID; a failed close is retried by
                            // the next table pass.
                            if (FinalOperations.Close(swipClient, data.order.Id, swipOrderInner.paid))
                                data.status = OrderStatusEnum.PAID;
                            // Saved whether or not the close succeeded, so a failed close leaves
                            // PAID_NOT_CLOSED.
                            Storage.SaveAndSync(data.orderId);
                            PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + ": оплачен", Settings.Default.merchant_name);
                        }
                    }
                    }
                }
                catch (AlreadyInUseCustomException)
                {
                    ordinary = false;
                    // The cashier is told to close the order manually.
                    PluginContext.Operations.AddWarningMessage($"Автоматическое закрытия заказа {number} невозможно из-за режима редактирования заказа, закройте заказ самостоятельно", Settings.Default.merchant_name ?? "");
                }
                catch (Exception error)
                {
                    // Other failures are only logged, and the loop moves on to the next id.
                    ordinary = false;
                    _logger.SignedError("Error", error, "HandleBlockingOrders");
                }
                finally
                {
                    // Runs for every consumed id, whether processing succeeded, was skipped or
                    // failed.
                    localRecovery.Finish("blocking", blk, ordinary);
                }
            }
            }, null);
        }
    }
}
