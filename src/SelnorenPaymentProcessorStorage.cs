/*
 * Implements the payment processor's order-level callbacks for Selnoren loyalty payments.
 * CollectData runs first. Under an order lock it checks the order, resets or reuses the stored
 * Selnoren record, runs a check-in and bonus write-off, waits through WaitForPay, and hands a
 * trimmed Selnoren order back as rollback data. OnPaymentAdded then sizes the front's payment
 * items from that order through SetType, and Pay or PaySilently close the Selnoren order or mark
 * it closed. State passes between these calls through the SyleLor.Storage record for each order,
 * the payment context's rollback data, the static Data map and the instance fields client, total
 * and waitWindow. ReturnPayment and the emergency and silent cancel and return callbacks all go to
 * RefundWorkflow.Return.
 */
namespace Brarovo.Front.Api.SyleLor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brarovo.Front.Api;
    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Payments;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.Exceptions;
    using Brarovo.Front.Api.Extensions;
    using Brarovo.Front.Api.SyleLor.Host;
    using Brarovo.Front.Api.SyleLor.Properties;
    using Brarovo.Front.Api.UI;
    using Newtonsoft.Json;
    using SmartWallet;
    using System.Windows;
    using OrderStatus = SmartWallet.OrderStatus;

    public sealed partial class SelnorenPaymentProcessor
    {
        /// <summary>
        /// Returns normally when the wallet payment succeeds and also when it stops early, for
        /// example for an order already in Data or a declined anonymous-reset prompt. Failures
        /// leave as PaymentActionFailedException with a translated message, and cancels leave as
        /// PaymentActionCancelledException or OperationCanceledException. On success the trimmed
        /// Selnoren order sits in rollback data, where OnPaymentAdded and Pay read it.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The order lock and the recovery entry are held for the whole method.
            // recoveryEntry.Complete is called only on the four successful returns, so the early
            // returns and every exception leave the entry uncompleted.
            using (Reliability.OrderLocks.Enter(orderId))
            using (var recoveryEntry = Host.AppPaymentRecovery.Enter(orderId))
            {
            // A detached order is stopped before the order is even read.
            Host.CheckinPrepaymentDetach.EnsureActive(orderId);
            IOrder braratroOrder;

                braratroOrder = PluginContext.Operations.GetOrderById(orderId);
                // This check runs before the inner try, so its OperationCanceledException reaches
                // the caller directly instead of being turned into a payment failure.
                try
                {
                    SyleLor.EnsureLoyaltyEntryAllowed(braratroOrder, false);
                }
                catch (CheckinRebindGuard.EntryException unresolvedBinding)
                {
                    throw new OperationCanceledException(unresolvedBinding.Message);
                }
                _logger.SignedInfo("Start collect data", braratroOrder, "CollectData");

                // A native external discount either blocks the payment, when
                // block_external_discount is set, or is passed later to WithdrawCore for a Wallet
                // or phone check-in.
                bool bankExternalDiscount = BankExternalDiscount.HasNativeExternalDiscount(braratroOrder);
                if (bankExternalDiscount && Settings.Default.block_external_discount)
                {
                    throw new PaymentActionFailedException(
                        "Применена внешняя скидка: удалите скидку и повторите попытку");
                }

                // Each check re-reads the order from PluginContext.Operations rather than using
                // braratroOrder; a zero ResultSum is refused as an empty order.
                if (PluginContext.Operations.GetOrderById(orderId).ResultSum == decimal.Zero)
                {
                    throw new PaymentActionFailedException("Заказ пустой");
                }

                // Only one payment of this processor's type is allowed per order; a second attempt
                // is logged and refused.
                if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(a => a.Type.Id == paymentTypeId))
                {
                    _logger.SignedInfo($"Order already has payment type. Merchant: {Settings.Default.merchant_name}", braratroOrder, "CollectData");

                    throw new PaymentActionFailedException("Нельзя добавлять в заказ больше одной оплаты " + Settings.Default.merchant_name);
                }

                // These flags are declared outside the try because the finally block reads them.
                // merchantDiscount suppresses the stop call, resultSendFiscal4Before marks the
                // application-QR flow, and applicationQrCancelRequested keeps a cancelled order
                // out of the auto-pay and auto-fiscal maps.
                bool merchantDiscount = false;
                bool resultSendFiscal4Before = false;
                var applicationQrCancelRequested = false;
                try
                {
                    // An order already parked in Data by OnPaymentAdded's card-bonus path gets no
                    // new collection. The finally block still runs, but it skips the stop call
                    // because the order is in Data.
                    if (Data.ContainsKey(orderId))
                    {
                        _logger.SignedInfo($"Order already created!", braratroOrder, "CollectData");
                        return;
                    }

                    var storageData = SyleLor.Storage.GetData(orderId);
                    // A record still waiting for an identity binding stops a new check-in; the
                    // general catch below rethrows this InvalidOperationException as a
                    // PaymentActionFailedException.
                    if (storageData?.identity_binding_pending == true)
                    {
                        throw new InvalidOperationException(
                            "SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                    }
                    _logger.SignedInfo($"Storage data: {JsonConvert.SerializeObject(storageData) ?? "<NULL>"}", braratroOrder, "CollectData");

                    // Anonymous discounts are reset only with the cashier's consent. Declining
                    // ends the method without change. Accepting runs CheckinReset, which removes
                    // the stored record, and clears storageData so the rest proceeds as a fresh
                    // check-in.
                    if (storageData != null && storageData.anonimous)
                    {
                        if (!viewManager.ShowYesNoPopup("Выберите действие", "Применены анонимные скидки. Отменить и считать клиента?", null, null))
                        {
                            return;
                        }
                        CheckinReset.Execute(
                            storageData,
                            () => SyleLor.Storage.RemoveData(orderId));
                        storageData = null;
                    }

                    // The point of sale comes from the split check of the current order and falls
                    // back to the stored pos; it selects the Selnoren client used for every later
                    // remote call in this method.
                    var newPosName = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(orderId))?.PointOfSale?.Name ??
                                 storageData?.pos;
                    SwipClient selnorenClient = SyleLor.GetSwipClientByPos(newPosName);
                    SmartWallet.Order order = storageData?.order;

                    // A rejected identity binding is retried rather than recreated. The purchases
                    // of a freshly built order model must match what the record expects, and order
                    // is cleared so the creation branch below runs. For an application-identity
                    // model, a retry intent is also handed to CheckinWalletCore.
                    var identityRetry = storageData?.identity_binding_rejected == true;
                    CreateRecovery.IdentityRetryIntent identityRetryIntent = null;
                    var posName = newPosName ?? storageData?.pos;
                    if (identityRetry)
                    {
                        // The parent order id goes into the model only when the record has a bank
                        // modifier quantity and is not a remote replica; RequireBankIdentityRetry
                        // applies the same rule.
                        var bankModifier = storageData.bank_modifier_quantity
                            && !storageData.remote_replica;
                        var securedOrder = SmartWalletClient.CreateSwipOrderModel(
                            orderId,
                            cashier,
                            true,
                            bankModifier ? storageData.parentOrderId : null,
                            false,
                            bankModifier);
                        // The model counts as application identity only when customer identity is
                        // off and no positional, modifier-quantity or external-net marker is set
                        // on the record or scoped for the order.
                        var modelIsApplicationIdentity = !Settings.Default.IsCustomerIdentity
                            && !storageData.single_checkin_positional
                            && !storageData.checkin_modifier_quantity
                            && !storageData.waiter_positional_origin
                            && !storageData.waiter_positional_created
                            && storageData.checkin_external_net == null
                            && !CheckinExternalNet.IsScoped(orderId);
                        // Preserve the wallet/phone recipient when user resumes a rejected wallet/phone binding.
                        IdentityRetryRules.RequireIdentityRetry(
                            storageData,
                            modelIsApplicationIdentity && !Settings.Default.use_multimerchants
                                ? null
                                : posName,
                            JsonConvert.SerializeObject(securedOrder.Purchases));
                        if (modelIsApplicationIdentity)
                        {
                            identityRetryIntent = new CreateRecovery.IdentityRetryIntent(
                                SyleLor.Storage,
                                storageData,
                                selnorenClient,
                                Settings.Default.use_multimerchants,
                                posName,
                                securedOrder);
                        }
                        order = null;
                    }

                    // A stored record that was neither pre-created for multi-merchant nor under
                    // identity retry has its previous Selnoren order closed or deleted. order then
                    // becomes whatever CloseOrDeleteSwipOrder returns, and a null there leads to a
                    // new creation below.
                    if (storageData != null && !storageData.multi_merchant_pre_created && !identityRetry)
                    {
                        storageData = SyleLor.CloseOrDeleteSwipOrder(selnorenClient, braratroOrder);
                        order = storageData?.order;
                    }

                    // The guest client is cleared so that OnPaymentAdded and Pay only see a guest
                    // found by this run's WaitForPay.
                    client = null;
                    var txt = "";
                    _logger.SignedInfo($"Start", braratroOrder, "CollectData");

                    var message = (string)null;
                    var shortCode = (string)null;
                    var paid = false;

                    // Creation runs when there is no usable Selnoren order or when a
                    // multi-merchant pre-created record still has to be checked in; otherwise the
                    // stored order is reused as it is.
                    if (order == null || storageData != null && storageData.multi_merchant_pre_created)
                    {
                        // With customer identity, the customer's QR is read in a CardWindow opened
                        // on the UI thread. An error there is logged and leaves answer empty,
                        // which then fails as a read error.
                        if (Settings.Default.IsCustomerIdentity)
                        {
                            _logger.SignedInfo($"Cusomer identity, waiting for qr code", braratroOrder, "CollectData");

                            viewManager.ChangeProgressBarMessage("Пожалуйста, подождите");

                            txt = "Пожалуйста, подождите";

                            var answer = "";
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    CardWindow cardWindow = new CardWindow();

                                    cardWindow.ShowDialog();

                                    answer = cardWindow.Track;
                                }
                                catch (Exception ex)
                                {
                                    _logger.SignedError("Error on show CardWindow", braratroOrder, ex, "CollectData");
                                }
                            });

                            _logger.SignedInfo("Answer is '" + answer + "'", braratroOrder, "CollectData");
                            // Only the text from the first 'sw' onward is kept. A scan of '12sw34'
                            // sends 'sw34', and a scan without 'sw' is refused.
                            var index = answer.IndexOf("sw");
                            if (answer == "" || index == -1)
                            {
                                throw new PaymentActionFailedException("Ошибка при чтении QR кода");
                            }
                            else
                            {
                                answer = answer.Substring(index);
                            }

                            _logger.SignedInfo("Qr is " + answer, braratroOrder, "CollectData");

                            viewManager.ChangeProgressBarMessage("QR код прочитан");

                            viewManager.ChangeProgressBarMessage("Ожидание оплаты");

                            // CreateOrder returns null on failure, with the reason in message; on
                            // success paid is filled and decides below whether any waiting is
                            // needed.
                            if (SmartWalletClient.CreateOrder(orderId, cashier, out message, out paid, out shortCode, answer) == null)
                            {
                                throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                            }
                        }
                        else
                        {
                            // Without customer identity, the cashier picks a check-in type in
                            // CheckinWalletCore, here with the retry intent and the bank-modifier
                            // flag; the chosen type comes back in choise.
                            var availableBonuses = 0;

                            if (!CheckinWalletCore(orderId, cashier, viewManager, braratroOrder, ref storageData, posName, ref txt, ref message, ref shortCode, ref paid, ref availableBonuses, out var choise, false, false, null, identityRetryIntent, false, true))
                            {
                                return;
                            }

                            // Choosing 'Приложение' marks the application-QR flow. Its wait gets
                            // cancel callbacks, and the finally block treats a window closed by
                            // the user as a cancel request.
                            resultSendFiscal4Before = choise == "Приложение";

                            var writeOffAmount = 0;

                            // Wallet and phone check-ins go on to the bonus write-off prompt; the
                            // external-discount flag reaches WithdrawCore only for those two
                            // choices.
                            if (choise != "Приложение")
                            {
                                if (!WithdrawCore(orderId, viewManager, braratroOrder, ref storageData, posName, out message, storageData?.wallet_id, storageData?.phone, availableBonuses, ref txt, ref writeOffAmount, false, null, bankExternalDiscount && (choise == "Wallet" || choise == "Телефон")))
                                {
                                    return;
                                }
                            }
                        }
                    }

                    // The record is re-read because the check-in and write-off steps replace it in
                    // storage. Without a Selnoren order in it there is nothing to wait on, and the
                    // payment is refused.
                    storageData = SyleLor.Storage.GetData(orderId);
                    order = storageData.order;
                    if (order == null)
                    {
                        throw new PaymentActionFailedException("Не напечатан пречек/не отправлен заказ");
                    }

                    _logger.SignedInfo($"MerchantOrderNumber is {order.MerchantOrderNumber}", braratroOrder, "CollectData");

                    // An order that CreateOrder already reports as paid skips the wait and is
                    // handed over as rollback data at once.
                    if (paid)
                    {
                        _logger.SignedInfo($"Order already paid", braratroOrder, "CollectData");
                        context.SetRollbackData(GetMini(order));
                        recoveryEntry.Complete();
                        return;
                    }

                    // The wait window is rebuilt on the UI thread with the text gathered during
                    // check-in, after any window left from an earlier call is closed.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (waitWindow != null)
                        {
                            waitWindow.Close();
                        }

                        waitWindow = new WaitWindow(txt);
                        waitWindow.Show();
                        waitWindow.Activate();
                    });

                    Action onApplicationQrUserCancelRequested = null;
                    Action onApplicationQrUserCancelConfirmed = null;
                    // Cancel callbacks exist only for the application-QR flow; WaitForPay calls
                    // them only when the cashier cancelled through the window before the timeout.
                    if (resultSendFiscal4Before)
                    {
                        // On a cancel request the order leaves both auto maps at once, so no
                        // automatic payment or fiscalization is triggered while the cancel is
                        // being confirmed.
                        onApplicationQrUserCancelRequested = () =>
                        {
                            applicationQrCancelRequested = true;
                            SyleLor.autoPayOrders.TryRemove(orderId, out _);
                            SyleLor.autoFiscalOrders.TryRemove(orderId, out _);
                            _logger.SignedInfo("SELNOREN-WALLET-CANCEL stage=requested source=CollectData reason=user-button requestSent=false", braratroOrder, "CollectData");
                        };
                        // Runs after WaitForPay has closed the Selnoren order with zero. The
                        // stored record is removed only if it is still the very object loaded
                        // above and shows an unpaid, unbound, non-manual attempt with a recorded
                        // close acknowledgement and zero confirmed close amount. Any other state
                        // raises an InvalidOperationException, which reaches the caller as a
                        // payment failure; after a removal, PaymentActionCancelledException ends
                        // the wait.
                        onApplicationQrUserCancelConfirmed = () =>
                        {
                            var activeStorage = SyleLor.Storage.GetData(orderId);
                            if (!ReferenceEquals(activeStorage, storageData)
                                || activeStorage == null
                                || activeStorage.orderId != orderId
                                || activeStorage.order?.Id != order.Id
                                || activeStorage.status != OrderStatusEnum.NOT_PAYED
                                || activeStorage.manual
                                || activeStorage.posOrder
                                || activeStorage.manual_response != null
                                || activeStorage.anonimous
                                || activeStorage.remote_replica
                                || activeStorage.parentOrderId != null
                                || activeStorage.prebill_root != null
                                || activeStorage.multi_merchant_pre_created
                                || activeStorage.split_preparation_pending
                                || activeStorage.split_transfer_attempted
                                || activeStorage.split_parent_snapshot != null
                                || activeStorage.identity_binding_pending
                                || activeStorage.financial_operation_pending
                                || activeStorage.loyalty_outcome_unknown
                                || activeStorage.close_outcome_unknown
                                || activeStorage.write != decimal.Zero
                                || activeStorage.close_ack_utc == null
                                || activeStorage.close_confirmed_amount != decimal.Zero
                                || activeStorage.order.paid > decimal.Zero
                                || activeStorage.order.cash)
                            {
                                _logger.SignedInfo("SELNOREN-WALLET-CANCEL stage=cleanup-blocked reason=attempt-state requestSent=false", braratroOrder, "CollectData");
                                throw new InvalidOperationException(
                                    "SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                            }
                            SyleLor.Storage.RemoveData(orderId);
                            _logger.SignedInfo("SELNOREN-WALLET-CANCEL stage=completed reason=confirmed-zero-cancel mapping=removed journal=retained requestSent=false", braratroOrder, "CollectData");
                            throw new PaymentActionCancelledException();
                        };
                    }
                    // WaitForPay polls until the order is paid, discounted or set to cash, the
                    // time runs out or the window closes; on a matching guest discount card it
                    // sets client and reports merchantDiscount.
                    var waitResult = WaitForPay(order, waitWindow, context, selnorenClient, out merchantDiscount, out var timeout,
                        onApplicationQrUserCancelRequested, onApplicationQrUserCancelConfirmed);

                    // A guest discount card ends collection here: the window is hidden, and
                    // OnPaymentAdded continues with the guest stored in client.
                    if (merchantDiscount)
                    {
                        _logger.SignedInfo($"Switсh to onPaymentadded", braratroOrder, "CollectData");
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            waitWindow.Hide();
                        });

                        recoveryEntry.Complete();
                        return;
                    }

                    // The outcome depends on the state. Any paid amount or the cash flag is
                    // success, and PAID with nothing paid waits for fiscalization. OPEN with
                    // nothing paid is not yet paid, CANCELED is split by timeout, and a null
                    // result or any other state is a check error.
                    if ((waitResult != null && waitResult.paid > decimal.Zero) || (waitResult != null && waitResult.cash))
                    {
                        order.cash = waitResult.cash;
                        _logger.SignedInfo($"Success", braratroOrder, "CollectData");
                        context.SetRollbackData(GetMini(waitResult));
                        recoveryEntry.Complete();
                        return;
                    }
                    else if (waitResult != null && waitResult.OrderStatus == OrderStatus.PAID && waitResult.paid == decimal.Zero)
                    {
                        _logger.SignedInfo($"Waiting for fiscalization", braratroOrder, "CollectData");

                        context.SetRollbackData(GetMini(waitResult));
                        recoveryEntry.Complete();
                        return;
                    }
                    else if (waitResult != null && waitResult.OrderStatus == OrderStatus.OPEN && waitResult.paid == decimal.Zero)
                    {
                        throw new PaymentActionFailedException("Заказ еще не оплачен");
                    }
                    else if (waitResult != null && waitResult.OrderStatus == OrderStatus.CANCELED)
                    {
                        // timeout comes from WaitForPay and selects the message that asks the
                        // cashier to take the payment again.
                        if (timeout)
                        {
                            throw new PaymentActionFailedException(
                                "Оплата не прошла, так как истекло время тайм-аута на оплату." +
                                $"Примите оплату со {Settings.Default.merchant_name} еще раз,"
                                + $" чтобы закрыть заказ на кассе.");
                        }
                        else
                        {
                            throw new PaymentActionFailedException("Заказ был отменен");
                        }
                    }
                    else
                    {
                        throw new PaymentActionFailedException("Ошибка при проверке заказа");
                    }
                }
                catch (PaymentActionCancelledException)
                {
                    throw;
                }
                catch (PaymentActionFailedException e)
                {
                    _logger.SignedError("PaymentActionFailedException", braratroOrder, e, "CollectData");
                    throw new PaymentActionFailedException(UiErrors.ToRussian(e.Message));
                }
                catch (Exception e)
                {
                    SafeLog.Error(e);
                    _logger.SignedError("Error", braratroOrder, e, "CollectData");
                    throw new PaymentActionFailedException(UiErrors.ToRussian(e.Message));
                }
                finally
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        waitWindow?.Close();
                    });

                    _logger.SignedInfo($"Finish", braratroOrder, "CollectData");

                    // The order is re-read so that the fast-food and fiscalization checks below
                    // see its state after this run.
                    braratroOrder = PluginContext.Operations.GetOrderById(orderId);

                    // In the application-QR flow, a window the user closed counts as a cancel
                    // request even when no callback ran, and both auto maps are cleared.
                    if (resultSendFiscal4Before && (waitWindow?.UserCancelled ?? false))
                    {
                        applicationQrCancelRequested = true;
                        SyleLor.autoPayOrders.TryRemove(orderId, out _);
                        SyleLor.autoFiscalOrders.TryRemove(orderId, out _);
                    }

                    // Applies to fast-food orders when auto click is enabled and there was no
                    // cancel request. An order needing a fiscal check before payment is queued for
                    // auto fiscalization unless it is already fiscalized; any other order is
                    // queued for auto payment.
                    if (!applicationQrCancelRequested && Settings.Default.auto_click_enable && braratroOrder.IsFastFoodOrder)
                    {
                        if (SyleLor.NeedFiscalCheckBeforePayment(braratroOrder))
                        {
                            if (!braratroOrder.IsFiscalizedBeforePayment)
                            {
                                SyleLor.autoFiscalOrders[orderId] = true;
                            }
                        }
                        else
                        {
                            SyleLor.autoPayOrders[orderId] = true;
                        }
                    }

                    // The stop call goes out when enabled, unless a guest discount was handed to
                    // OnPaymentAdded or the order is parked in Data.
                    if (Settings.Default.stopEnable && !merchantDiscount && !Data.ContainsKey(orderId))
                    {
                        SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser, Settings.Default.stopPassword, null);
                    }
                }
            }
        }

        /// <summary>
        /// Emergency cancel is handled exactly like a regular return.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Sizes the front's payment items after the payment is added, using the stored record and
        /// the Selnoren order left by CollectData. Errors inside the try become an error message
        /// plus a zeroed payment item. Detachment of the order ends the method quietly at each
        /// checkpoint.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id})", order, "OnPaymentAdded");
            var storageData = SyleLor.Storage.GetData(order.Id);

            // Without a stored record there is nothing to size, and the payment item is left as
            // added.
            if (storageData == null)
            {
                return;
            }

            _logger.SignedInfo($"Selnoren data is " + JsonConvert.SerializeObject(storageData), order, "OnPaymentAdded");

            var fiscalCheckBeforePayment = SyleLor.NeedFiscalCheckBeforePayment(order);
            SwipClient selnorenClient = null;

            try
            {
                // A bound customer's record (manual) is settled by discount. The discount type
                // receives totalOriginal minus total from the binding response, and a zero sum
                // removes the added item. With totalOriginal 1000 and total 850, the discount item
                // gets 150.
                if (storageData.manual)
                {
                    var rest = storageData.manual_response.totalOriginal - storageData.manual_response.total;
                    _logger.SignedInfo($"Available sum: {rest}", order, "OnPaymentAdded");
                    SetType(SyleLor.Discount, order.Id, rest, rest, rest, operationService);
                    SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                    return;
                }

                // Rollback data set by CollectData or WaitForPay is preferred; Data is the
                // fallback for an order parked by an earlier call.
                var selnorenOrder = context.GetRollbackData<SmartWallet.Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null);
                if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;

                _logger.SignedInfo($"Selnoren order:" + JsonConvert.SerializeObject(selnorenOrder, Formatting.None), order, "OnPaymentAdded");

                // The item sum is the Selnoren Total when a fiscal check comes before payment, and
                // the paid amount otherwise; with no Selnoren order it is zero. maxSum starts at
                // the same value and becomes the item's upper bound.
                var paymentItemSum = selnorenOrder == null ? 0 : (fiscalCheckBeforePayment ? selnorenOrder.Total : selnorenOrder.paid);
                var maxSum = paymentItemSum;

                // Proposed and added payments are gathered only for the log.
                var existing = PluginContext.Operations.GetOrderById(order.Id)
                    .Payments.Where(a => a.Status == PaymentStatus.Proposed || a.Status == PaymentStatus.Added).ToList();
                if (existing.Count > 0)
                {
                    _logger.SignedInfo(
                        $"Sum: {paymentItemSum}. Payments:\r\n. {string.Join("\r\n", existing.Select(p => $"Name {p.Type.Name} Sum {p.Sum} State {p.Status}"))}",
                        order, "OnPaymentAdded");
                }

                // A guest found by WaitForPay and not yet handled is attached to the order inside
                // a publish scope. total is captured before attaching, so the later drop in
                // ResultSum is the guest's discount.
                if (client != null && !Data.ContainsKey(order.Id))
                {
                    using (Host.CheckinPrepaymentDetach.Publish(order.Id))
                    {
                        total = order.ResultSum;
                        if (operationService.AddClientToOrder(order, client, operationService.GetDefaultCredentials()))
                        {
                            try
                            {
                                _logger.SignedInfo($"Client '{client.Name}' added to order", order, "OnPaymentAdded");
                                var orderGuestItemStub = operationService.AddOrderGuest(client.Name, operationService.GetOrderById(order.Id), operationService.GetDefaultCredentials());
                                operationService.DeleteOrderGuest(operationService.GetOrderById(order.Id), orderGuestItemStub, operationService.GetDefaultCredentials());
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

                    // With card bonuses, the popup answer is only logged. The item sum is set to
                    // zero and the Selnoren order is parked in Data for Pay. The outer Data check
                    // keeps Add from meeting an existing key.
                    if (Settings.Default.UseBraratroCardBonus)
                    {
                        if (selnorenOrder?.loyaltyAction?.form != null
                            ? viewManager.ShowChooserPopup(selnorenOrder.loyaltyAction.form.title,
                                new List<string> { selnorenOrder.loyaltyAction.form.button1, selnorenOrder.loyaltyAction.form.button2 },
                                -1, ButtonWidth.Single, null) == 0
                            : viewManager.ShowYesNoPopup("Бонусы BRARATROCard",
                                "Для списания бонусов зайдите в БЕЗНАЛИЧНЫЙ РАСЧЕТ - Оплата баллами.\r\n\r\n\r\nСписать баллы?",
                                null, null))
                        {
                            _logger.SignedInfo("BraratroCard bonuses write-off", order, "OnPaymentAdded");
                        }

                        if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
                        paymentItemSum = 0;
                        Data.Add(order.Id, selnorenOrder);
                    }
                    else if (selnorenOrder != null)
                    {
                        selnorenClient = SyleLor.GetSwipClientByPos(
                            PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name);

                        var newOrder = PluginContext.Operations.GetOrderById(order.Id);

                        var discount = total - newOrder.ResultSum;
                        selnorenOrder.Total -= discount;
                        paymentItemSum = selnorenOrder.Total;
                        selnorenOrder.merchantDiscount = discount;
                        // Update sends the reduced Total and merchantDiscount to Selnoren before
                        // the new wait.
                        selnorenClient.Update(selnorenOrder);

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // WaitForPay closes this window when it ends.
                            waitWindow = new WaitWindow("Ожидание оплаты");
                            waitWindow.Show();
                            waitWindow.Activate();
                        });

                        selnorenOrder = WaitForPay(selnorenOrder, waitWindow, context, selnorenClient, out _, out _);

                        if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
                        if (Settings.Default.stopEnable)
                        {
                            SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser,
                            Settings.Default.stopPassword, null);
                        }

                        // Only an OPEN order with a positive paid amount passes; every other
                        // result throws, and the catch below zeroes the payment item.
                        if (selnorenOrder != null && selnorenOrder.OrderStatus == OrderStatus.OPEN && selnorenOrder.paid > decimal.Zero)
                        {
                            _logger.SignedInfo($"Success", newOrder, "OnPaymentAdded");
                        }
                        else if (selnorenOrder != null && selnorenOrder.OrderStatus == OrderStatus.OPEN && selnorenOrder.paid == decimal.Zero)
                        {
                            throw new PaymentActionFailedException("Заказ еще не оплачен");
                        }
                        else if (selnorenOrder != null && selnorenOrder.OrderStatus == OrderStatus.CANCELED)
                        {
                            throw new PaymentActionFailedException("Заказ отменен");
                        }
                        else
                        {
                            throw new PaymentActionFailedException("Ошибка при проверке заказа");
                        }
                    }
                }

                if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
                // A Selnoren discount goes onto the discount type. The item sum and its maximum
                // are then cut so that, with the discount added, they do not exceed the order's
                // ResultSum. With ResultSum 1000, discount 150 and item sum 900, the item sum
                // becomes 850.
                if (selnorenOrder != null && selnorenOrder.swipDiscount > decimal.Zero)
                {
                    operationService.CreateEditSession();
                    var amount = selnorenOrder.swipDiscount;

                    if (amount > decimal.Zero)
                    {
                        SetType(SyleLor.Discount, order.Id, amount, amount, amount, operationService);
                    }

                    if (paymentItemSum + amount > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
                    {
                        paymentItemSum = PluginContext.Operations.GetOrderById(order.Id).ResultSum - amount;
                    }

                    if (maxSum + amount > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
                    {
                        maxSum = PluginContext.Operations.GetOrderById(order.Id).ResultSum - amount;
                    }
                }

                // When the customer pays by cash or card, the cashier is told bonuses are
                // calculated, and the added Selnoren item is deleted so the order can be paid
                // another way.
                if (selnorenOrder != null && selnorenOrder.cash)
                {
                    _logger.SignedInfo($"Bonuses in merchant: {Settings.Default.merchant_name} calculated for customer", order, "OnPaymentAdded");

                    viewManager.ShowOkPopup(Settings.Default.merchant_name ?? "",
                        "Бонусы в " + Settings.Default.merchant_name + " для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");

                    if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
                    using (Host.CheckinPrepaymentDetach.Publish(order.Id))
                    {
                    operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id),
                        operationService.GetDefaultCredentials());
                    }
                }
                else
                {
                    // Raising the maximum keeps the item's range covering its own sum after the
                    // discount cap.
                    if (paymentItemSum > maxSum)
                    {
                        maxSum = paymentItemSum;
                    }

                    _logger.SignedInfo($"ChangePaymentItemSum to {paymentItemSum}", order, "OnPaymentAdded");

                    // When use_sbp_payment_type is on, an SBP Selnoren payment moves the amount to
                    // the SBP type and zeroes the added item. Otherwise the added item carries the
                    // amount and any SBP item is removed.
                    if (selnorenOrder?.paymentProvider == "SBP" && Settings.Default.use_sbp_payment_type)
                    {
                        SetType(SyleLor.SBP, order.Id, paymentItemSum, paymentItemSum, maxSum, operationService);
                        SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                    }
                    else
                    {
                        SetType(paymentItem.Type, order.Id, paymentItemSum, paymentItemSum, maxSum, operationService);
                        SetType(SyleLor.SBP, order.Id, 0, 0, 0, operationService);
                    }
                }

                if (order.IsFiscalizedBeforePayment)
                {
                    if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
                    // The record is re-read here. A client is chosen from the split-check point of
                    // sale when the guest branch did not already pick one, and a failed fiscal
                    // print for a non-anonymous record only shows a warning.
                    var storage = SyleLor.Storage.GetData(order.Id);
                    if (selnorenClient == null)
                    {
                        selnorenClient = SyleLor.GetSwipClientByPos(
                            PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name);
                    }

                    if (!storage.anonimous && !selnorenClient.FiscalCheckOrderPrint(storage.order.Id, out var message))
                    {
                        PluginContext.Operations.AddWarningMessage(UiErrors.ToRussian(message), Settings.Default.merchant_name,
                            null);
                    }
                }

            }
            catch (Exception e)
            {
                // A detached order ends quietly; any other error is shown to the cashier and the
                // added item is removed through a zero sum.
                if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return;
                PluginContext.Operations.AddErrorMessage(UiErrors.ToRussian(e.Message),
                    Settings.Default.merchant_name, null);
                _logger.SignedError("Error", e, "OnPaymentAdded");
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
            finally
            {
                _logger.SignedInfo($"OnPaymentAdded END", "OnPaymentAdded");
            }
        }

        /// <summary>
        /// Brings the first payment item of a type in line with sum inside a publish scope. An
        /// existing item is deleted on zero or resized within min and max; a missing one is added
        /// only for a non-zero sum. A null type does nothing, and processed is only logged. Errors
        /// while adding are logged and swallowed, while errors on an existing item reach the
        /// caller.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool processed = false)
        {
            using (Host.CheckinPrepaymentDetach.Publish(orderId))
            {
            if (type == null)
            {
                return;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo($"Type: {type.Name}" + $" sum: {sum}, processed: {processed}", order, "SetType");
            // The session is submitted only when an item is changed, deleted or added.
            var session = operations.CreateEditSession();
            var orderItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

            if (orderItem != null)
            {
                if (sum == decimal.Zero)
                {
                    _logger.SignedInfo($"Delete type " + orderItem.Type.Name, order, "SetType");
                    session.DeletePaymentItem(orderItem, order);
                }
                else
                {
                    _logger.SignedInfo($"Change type {orderItem.Type.Name} sum to {sum}", order, "SetType");
                    session.ChangePaymentItemSum(sum, min, max, orderItem, order);
                }

                operations.SubmitChanges(session, operations.GetDefaultCredentials());
            }
            else
            {
                if (sum != decimal.Zero)
                {
                    _logger.SignedInfo($"Add type {type.Name} with sum {sum}", order, "SetType");
                    try
                    {
                        var payment = session.AddPaymentItem(sum, null, type, order);
                        session.ChangePaymentItemSum(sum, min, max, payment, order);
                        operations.SubmitChanges(session, operations.GetDefaultCredentials());
                    }
                    catch (Exception e)
                    {
                        _logger.SignedError("Error", order, e, "SetType");
                    }
                }
            }
            }
        }

        /// <summary>
        /// Closes the Selnoren order for the amount the front charges. The detachment check comes
        /// before the order lock and refuses the payment, telling the cashier to pick another
        /// method.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (Host.CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                throw new PaymentActionFailedException(
                    "Расчёт SelnoRen отключён. Выберите обычный способ оплаты braratro.");
            }
            using (Reliability.OrderLocks.Enter(order.Id))
            {
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order);
            var selnorenClient = SyleLor.GetSwipClientByPos(pos?.Name);

            var storageData = SyleLor.Storage.GetData(order.Id);
            _logger.SignedInfo($"Storage Data:\r\n" + JsonConvert.SerializeObject(storageData), order);

            // A bound customer's record is not closed but marked closed with the part of the order
            // this payment does not cover; with ResultSum 1000 and sum 800 the mark is 200. The
            // record is then set PAID and saved.
            if (storageData.manual)
            {
                FinalOperations.MarkClosed(selnorenClient, order.ResultSum - sum, storageData.order.Id,
                    out var message);
                if (!string.IsNullOrEmpty(message))
                {
                    throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                }

                storageData.status = OrderStatusEnum.PAID;
                SyleLor.Storage.Save();
                return;
            }

            // By default the stored Selnoren order is closed; the guest path below switches to the
            // order kept in rollback data or Data.
            var discountOrderId = storageData?.order?.Id;

            try
            {
                _logger.SignedInfo($"Start pay with sum {sum}", order);
                // A zero payment returns without closing anything.
                if (sum == decimal.Zero)
                {
                    return;
                }

                // The guest path needs both a guest client and an order parked in Data. The
                // guest's discount is applied, the charged sum becomes the Selnoren Total, and the
                // remainder is booked as merchant points.
                if (client != null && Data.ContainsKey(order.Id))
                {
                    _logger.SignedInfo("(client != null && Data.ContainsKey(order.Id)", order);
                    var selnorenOrder = context.GetRollbackData<SmartWallet.Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null);
                    discountOrderId = selnorenOrder?.Id;

                    var newOrder = PluginContext.Operations.GetOrderById(order.Id);
                    {
                        // Example: with total 1000, ResultSum now 950 and sum 900, the discount is
                        // 50. Total goes from 1000 to 950, merchantPoints becomes 50 and Total
                        // becomes 900.
                        var discount = total - newOrder.ResultSum;
                        selnorenOrder.Total -= discount;
                        selnorenOrder.merchantDiscount = discount;

                        selnorenOrder.merchantPoints = selnorenOrder.Total - sum;
                        selnorenOrder.Total = sum;
                        selnorenClient.Update(selnorenOrder);
                    }

                    // The order is marked OPEN and stored in rollback data and in Data before the
                    // wait, so a later callback sees the updated totals.
                    selnorenOrder.OrderStatus = OrderStatus.OPEN;
                    context.SetRollbackData(GetMini(selnorenOrder));

                    if (Data.ContainsKey(order.Id))
                    {
                        Data[order.Id] = selnorenOrder;
                    }

                    var mechantDiscount = false;
                    var timeout3 = false;
                    // The wait reuses whatever window the waitWindow field holds.
                    selnorenOrder = WaitForPay(selnorenOrder, waitWindow, context, selnorenClient, out mechantDiscount, out timeout3);

                    if (Settings.Default.stopEnable)
                    {
                        SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser,
                            Settings.Default.stopPassword, null);
                    }

                    // The wait fails unless something was paid or a Selnoren discount was granted;
                    // the message separates not yet paid, cancelled and other results.
                    if (selnorenOrder == null || selnorenOrder.paid <= decimal.Zero)
                    {
                        if (selnorenOrder == null || selnorenOrder.swipDiscount <= decimal.Zero)
                        {
                            if (selnorenOrder != null && selnorenOrder.OrderStatus == OrderStatus.OPEN && selnorenOrder.paid == decimal.Zero)
                            {
                                throw new PaymentActionFailedException("Заказ еще не оплачен");
                            }
                            else if (selnorenOrder != null && selnorenOrder.OrderStatus == OrderStatus.CANCELED)
                            {
                                throw new PaymentActionFailedException("Заказ отменен");
                            }
                            else
                            {
                                throw new PaymentActionFailedException("Ошибка при проверке заказа");
                            }
                        }
                    }

                    _logger.SignedInfo("Success", order);
                    _logger.SignedInfo($"Pay", order);
                }

                // FinalOperations.Close returns false when the Selnoren order could not be closed;
                // the Data entry is removed only after a successful close.
                if (!FinalOperations.Close(selnorenClient, discountOrderId, sum))
                {
                    throw new PaymentActionFailedException("Не удалось закрыть заказ");
                }
                if (Data.ContainsKey(order.Id))
                {
                    Data.Remove(order.Id);
                }
            }
            catch (PaymentActionFailedException e)
            {
                // Payment failures and both kinds of cancel are rethrown unchanged (failures and
                // OperationCanceledException are logged first); any other error becomes a
                // translated failure.
                _logger.SignedError("PaymentActionFailedException", order, e, "Pay");

                throw;
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (OperationCanceledException e)
            {
                _logger.SignedError("OperationCanceledException", order, e, "Pay");

                throw;
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", order, e, "Pay");

                throw new PaymentActionFailedException(UiErrors.ToRussian(e.Message));
            }
            }
        }

        /// <summary>
        /// Every refund and emergency cancel callback of this processor ends here, passing on only
        /// the sum, order id and transaction id.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            RefundWorkflow.Return(sum, orderId, transactionId);
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Decides whether a silent payment may go ahead. Without an order id, with a record
        /// already PAID, or with no fiscal check before payment, it may; without a record it may
        /// not. Otherwise the Selnoren order is fetched, and the answer is yes when paid equals
        /// Total and the state is PAID or CANCELED, or when the record is manual.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            if (orderId.HasValue)
            {

                var storageData = SyleLor.Storage.GetData(orderId.Value);
                if (storageData == null)
                {
                    _logger.SignedInfo($"Order (id: {orderId}). Selnoren data for order not found", "CanPaySilently");
                    return false;
                }

                if (storageData.status == OrderStatusEnum.PAID)
                {
                    return true;
                }

                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                if (!SyleLor.NeedFiscalCheckBeforePayment(order))
                {
                    return true;
                }

                // The remote order is queried before the manual check, so a manual record still
                // costs one request.
                var selnorenOrder = SyleLor.GetSwipClientByPos(storageData.pos).GetOrder(storageData.order.Id, true);

                _logger.SignedInfo($"Selnoren order state: paid: {selnorenOrder.paid}, total: {selnorenOrder.Total}, state: {selnorenOrder.OrderStatus}", order, "CanPaySilently");

                if (selnorenOrder.paid == selnorenOrder.Total)
                {
                    if (selnorenOrder.OrderStatus == OrderStatus.PAID || selnorenOrder.OrderStatus == OrderStatus.CANCELED)
                    {
                        _logger.SignedInfo("CanPaySilently TRUE", order, "CanPaySilently");
                        return true;
                    }
                }

                if (storageData.manual)
                {
                    _logger.SignedInfo("CanPaySilently TRUE", order, "CanPaySilently");
                    return true;
                }

                _logger.SignedInfo("CanPaySilently FALSE", order, "CanPaySilently");
                return false;
            }
            else
            {
                _logger.SignedInfo($"Order (id: {orderId}). CanPaySilently TRUE", "CanPaySilently");
                return true;
            }
        }

        /// <summary>
        /// A return with no source operation is refused in every case.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new PaymentActionFailedException(
                "SelnoRen: возврат без исходной операции не поддерживается. Найдите исходный чек или обратитесь в поддержку.");
        }

        /// <summary>
        /// Only a bound customer's (manual) record is settled here; for any other record, or none,
        /// the call only logs inside the wallet QR auto-close scope.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            if (Host.CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                throw new PaymentActionFailedException(
                    "Расчёт SelnoRen отключён. Выберите обычный способ оплаты braratro.");
            }
            using (Host.WalletTable.WalletQrAutoClose.EnterPaymentCallback(
                order,
                paymentItem,
                sum,
                pointOfSale))
            {
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order);
            var selnorenClient = SyleLor.GetSwipClientByPos(pointOfSale?.Name);
            var storageData = SyleLor.Storage.GetData(order.Id);
            _logger.SignedInfo($"Selnoren data:\r\n" + JsonConvert.SerializeObject(storageData ?? new object()), order);

            if (storageData != null && storageData.manual)
            {
                var bankExternalDiscount = BankExternalDiscount.OwnsAttempt(storageData);
                // The write-off is the sum cast to int, which drops fractions: 150.75 writes off
                // 150. A bank external discount also passes the payment item id.
                var writeoff = SmartWalletClient.SetWriteOiffAmount(storageData.order.Id, (int)sum, pointOfSale?.Name,
                    out var message, false, bankExternalDiscount, bankExternalDiscount ? (Guid?)paymentItem.Id : null);
                // A missing response or any message stops the payment before the order is marked
                // closed.
                if (writeoff == null || !string.IsNullOrEmpty(message))
                {
                    throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                }

                // The remainder after this payment is marked closed. The record is set PAID and
                // saved only after both remote calls succeed.
                FinalOperations.MarkClosed(selnorenClient, order.ResultSum - sum, storageData.order.Id,
                    out message);
                if (!string.IsNullOrEmpty(message))
                {
                    throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                }

                storageData.status = OrderStatusEnum.PAID;
                SyleLor.Storage.Save();
            }
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Deleting a payment only records the cashier in the log.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.SignedInfo($"Cashier: {cashier.Name} (id:{cashier.Id})", order, "OnPaymentDeleting");
        }
    }
}
