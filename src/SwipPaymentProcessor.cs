/*
 * Settles front orders through Swip orders, using shared state kept in SyleLor (Storage records,
 * the split-order maps and the MultiBindedOrders and SplitHandledOrders sets) and the static Data
 * map. CollectData runs first. It checks the order, identifies the customer by scanned QR code, by
 * wallet or phone binding (including every open child of a split parent) or by a QR code shown at
 * the register, then polls the Swip order through WaitForPay. The Swip order it ends with is
 * stored as rollback data, and OnPaymentAdded reads it to size or replace payment items through
 * SetType. Pay or PaySilently then closes the Swip order for the charged sum, and ReturnPayment
 * and its wrappers refund it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it through a remoting proxy. The
    /// instance fields client, waitWindow and total carry state from one interface call to the next
    /// on the same instance, so CollectData, OnPaymentAdded and Pay depend on being called on one
    /// object.
    /// </summary>
    public sealed class SwipPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Used as both the key and the display name, returned unchanged by PaymentSystemKey and
        /// PaymentSystemName.
        /// </summary>
        private const string paymentSystemKey = "Swip";
        private const string paymentSystemName = "Swip";
        /// <summary>
        /// One static logger for every instance; each call passes the calling method's name as its
        /// last argument.
        /// </summary>
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("SwipPaymentProcessor");
        /// <summary>
        /// Shared across instances and keyed by front order id. An entry means a merchant discount
        /// was taken and the BraratroCard bonus branch ran, so CollectData returns early for that order
        /// and Pay finishes the payment. Pay removes the entry once the Swip order is closed.
        /// </summary>
        public static Dictionary<Guid, SmartWallet.Order> Data = new Dictionary<Guid, SmartWallet.Order>();

        /// <summary>
        /// Front client matched from the Swip discount card in WaitForPay. OnPaymentAdded attaches
        /// it to the order, and Pay's merchant-discount branch runs only while it is set together
        /// with a Data entry. CollectData resets it to null before identification starts.
        /// </summary>
        private Data.Brd.IClient client;

        /// <summary>
        /// Wait window created on the dispatcher thread by CollectData and by OnPaymentAdded.
        /// WaitForPay hooks its Closing event to stop polling, and Pay passes the same field to
        /// WaitForPay again.
        /// </summary>
        private WaitWindow waitWindow;
        /// <summary>
        /// Order ResultSum saved in OnPaymentAdded before the matched client is attached. Later the
        /// difference from the current ResultSum is treated as the merchant discount: for example
        /// 1000 saved and 900 after the client is added gives a diff of 100, which is taken off the
        /// Swip Total.
        /// </summary>
        private decimal total;

        /// <summary>
        /// A null lease means the remoting infrastructure never expires this object while the host
        /// holds a proxy to it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        /// Runs before the payment item is added. Every exit that is not success throws
        /// PaymentActionFailedException or PaymentActionCancelledException. A plain return leaves
        /// the follow-up to OnPaymentAdded and Pay, which read the Storage record, the rollback
        /// data and Data.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // Fetched once for logging and for the discount check; the empty-order and
            // duplicate-payment checks fetch the order again.
            var braratroOrder = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo("Start collect data", braratroOrder, "CollectData");
            // With the block_external_discount setting on, any discount already applied to the
            // front order stops the payment before a Swip order is touched.
            if (braratroOrder.AppliedDiscounts.Any() && Properties.Settings.Default.block_external_discount)
            {
                throw new PaymentActionFailedException("Применена внешняя скидка: удалите скидку и повторите попытку", false);
            }
          
            // An order whose ResultSum is zero is rejected as empty.
            if (PluginContext.Operations.GetOrderById(orderId).ResultSum == 0)
            {
                throw new PaymentActionFailedException("Заказ пустой", false);
            }

            // Only one payment of this payment type is allowed per order; a second attempt is
            // logged with the merchant name and refused.
            if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(a => a.Type.Id == paymentTypeId))
            {
                _logger.SignedInfo($"Order already has payment type. Merchant: {Properties.Settings.Default.merchant_name}", braratroOrder, "CollectData");
                throw new PaymentActionFailedException($"Нельзя добавлять в заказ больше одной оплаты {Properties.Settings.Default.merchant_name}", false);
            }

            // Declared outside the try so the finally block can read it and skip the stop call
            // when payment continues in OnPaymentAdded.
            var merchantDiscount = false;
            try
            {
                // A Data entry means OnPaymentAdded already took the BraratroCard bonus branch for
                // this order, so nothing is collected again and Pay completes the payment.
                if (Data.ContainsKey(orderId))
                {
                    _logger.SignedInfo("Order already created!", braratroOrder, "CollectData");

                    return;
                }

                // Per-order record kept by SyleLor.Storage. It may be null when no Swip order has
                // been created for this front order yet.
                var storageData = SyleLor.Storage.GetData(orderId);
                _logger.SignedInfo($"Storage data: {JsonConvert.SerializeObject(storageData) ?? "<NULL>"}", braratroOrder, "CollectData");
                // Anonymous discounts were applied earlier. Answering yes removes the record and
                // continues with customer identification. Answering no returns without error and
                // keeps the anonymous discounts.
                if (storageData?.anonimous == true)
                {
                    if (viewManager.ShowYesNoPopup("Выберите действие", $"Применены анонимные скидки. Отменить и считать клиента?"))
                    {
                        SyleLor.Storage.RemoveData(orderId);
                        storageData = null;
                    }
                    else return;
                }
                // The point of sale name, taken from the split check on the current order, picks
                // the Swip client. A null anywhere in the chain passes a null name on to
                // GetSwipClientByPos.
                var posName = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(orderId))?.PointOfSale?.Name;
                var swipClient = SyleLor.GetSwipClientByPos(posName);
                var order = storageData?.order;
                // The test is against false, not null. A record that exists but was not
                // pre-created for multi-merchant is closed or deleted in Swip and replaced by what
                // CloseOrDeleteSwipOrder returns. When storageData is null the comparison is
                // false, so this step is skipped.
                if (storageData?.multi_merchant_pre_created == false)
                {
                    storageData = SyleLor.CloseOrDeleteSwipOrder(swipClient, braratroOrder);
                    order = storageData?.order;
                }

                // Clears a client matched by an earlier call on this instance, so a stale discount
                // client cannot reach OnPaymentAdded or Pay.
                client = null;
                // Text for the wait window. It stays empty when a stored order is reused without
                // identification.
                var txt = "";
                _logger.SignedInfo("Start", braratroOrder, "CollectData");

                // Out values filled by the order-creation and binding calls; when paid turns true,
                // the wait loop is skipped further down.
                string message = null;
                string shortCode = null;
                var paid = false;
                // Identification runs only when there is no Swip order yet or the record was
                // pre-created for multi-merchant. Otherwise control drops straight to the
                // stored-order lookup below.
                if (order == null || storageData?.multi_merchant_pre_created == true)
                    if (Properties.Settings.Default.IsCustomerIdentity) // Поиск клиента по QR коду
                    {
                        _logger.SignedInfo("Cusomer identity, waiting for qr code", braratroOrder, "CollectData");
                        viewManager.ChangeProgressBarMessage("Пожалуйста, подождите");
                        txt = "Пожалуйста, подождите";
                        var answer = "";
                        // CardWindow is a WPF window, so it is built and shown on the UI thread.
                        // Invoke blocks until ShowDialog returns, so answer is set before it is
                        // read. A failure to show the window is only logged, which leaves answer
                        // empty.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                var browser = new CardWindow();
                                browser.ShowDialog();
                                answer = browser.Track;
                            }
                            catch (Exception ex)
                            {
                                _logger.SignedError("Error on show CardWindow", braratroOrder, ex, "CollectData");
                            }
                        });

                        _logger.SignedInfo($"Answer is '{answer}'", braratroOrder, "CollectData");
                        // Everything before the first "sw" is dropped: a track "abcsw123" becomes
                        // "sw123". An empty answer or one without "sw" fails as a QR read error.
                        var i = answer.IndexOf("sw");
                        if (answer == "" || i == -1)
                        {
                            throw new PaymentActionFailedException("Ошибка при чтении QR кода", false);
                        }

                        answer = answer.Substring(i);
                        _logger.SignedInfo($"Qr is {answer}", braratroOrder, "CollectData");
                        viewManager.ChangeProgressBarMessage("QR код прочитан");
                        viewManager.ChangeProgressBarMessage("Ожидание оплаты");

                        // The track is passed to CreateOrder as the customer identity. A null
                        // result means creation failed, and the returned message becomes the error
                        // shown to the cashier.
                        if (SmartWalletClient.CreateOrder(orderId, cashier, out message, out paid, out shortCode, answer) == null)
                        {
                            throw new PaymentActionFailedException(message, false);
                        }
                    }
                    else
                    {
                        // Enabled identification types in a fixed order. The chosen index points
                        // into this list, so with only wallet and phone enabled the list is
                        // ["Wallet", "Телефон"] and index 1 means phone.
                        var availableSwipAuthTypes = new List<string>();
                        if (Properties.Settings.Default.enableApplicationIdentity)
                        {
                            availableSwipAuthTypes.Add("Приложение");
                        }
                        if (Properties.Settings.Default.enableWalletIdentity)
                        {
                            availableSwipAuthTypes.Add("Wallet");
                        }
                        if (Properties.Settings.Default.enablePhoneIdentity)
                        {
                            availableSwipAuthTypes.Add("Телефон");
                        }

                        // Without any enabled identification type the payment cannot proceed.
                        if (availableSwipAuthTypes.Count == 0)
                        {
                            throw new PaymentActionFailedException("Не настроены типы идентификации клиента", false);
                        }

                        var swipAuthTypeIndex = 0;
                        _logger.SignedInfo($"Available swip auth types: {string.Join(", ", availableSwipAuthTypes)}", braratroOrder, "CollectData");
                        // A wallet id or phone kept in the record from an earlier attempt selects
                        // that type without asking. The wallet is checked first, so when both are
                        // stored the wallet wins.
                        if (Properties.Settings.Default.enableWalletIdentity && storageData?.wallet_id != null)
                        {
                            _logger.SignedInfo($"\"Wallet\" was selected before", braratroOrder, "CollectData");
                            swipAuthTypeIndex = availableSwipAuthTypes.IndexOf("Wallet");
                        }
                        else if (Properties.Settings.Default.enablePhoneIdentity && storageData?.phone != null)
                        {
                            _logger.SignedInfo($"\"Телефон\" was selected before", braratroOrder, "CollectData");
                            swipAuthTypeIndex = availableSwipAuthTypes.IndexOf("Телефон");
                        }
                        else
                        {
                            _logger.SignedInfo("Identity type required", braratroOrder, "CollectData");
                            // With a single option the chooser is skipped and index 0 is used.
                            // Otherwise the popup's result is used, where -1 means the cashier
                            // dismissed it.
                            swipAuthTypeIndex = availableSwipAuthTypes.Count == 1 ? 0 : viewManager.ShowChooserPopup("Swip - выбор способа оплаты", availableSwipAuthTypes);
                        }
                        _logger.SignedInfo($"Chosen identity type index {swipAuthTypeIndex}", braratroOrder, "CollectData");
                       
                        if (swipAuthTypeIndex == -1)
                        {
                            // A dismissed chooser cancels the payment; the catch below rethrows
                            // the cancellation without logging it.
                            throw new PaymentActionCancelledException();
                        }
                        _logger.SignedInfo($"Chosen identity type {availableSwipAuthTypes[swipAuthTypeIndex]}", braratroOrder, "CollectData");
                        if (availableSwipAuthTypes[swipAuthTypeIndex] != "Приложение") // Поиск клиента по идентичности Wallet или номеру телефона
                        {
                            _logger.SignedInfo($"Check for multiorder, storage data: {JsonConvert.SerializeObject(storageData) ?? "<NULL>"}", braratroOrder, "CollectData");
                            string walletId = null;
                            string phone = null;

                            var closedOrders = new HashSet<Guid>();
                            HashSet<Guid> childOrders;

                            // Runs when there is no record yet or the record was not pre-created.
                            // It creates the Swip order or orders, asks for any missing wallet id
                            // or phone, and then binds split child orders in one request.
                            if (storageData == null || storageData.multi_merchant_pre_created == false)
                            {
                                // For a split child this creates Swip orders for every open
                                // sibling; otherwise it creates one for this order. On false the
                                // message from the failed creation is shown.
                                if (!CheckForSplittedOrderAndCreate(orderId, cashier, ref message, ref shortCode, ref paid, walletId, phone))
                                {
                                    throw new PaymentActionFailedException(message, false);
                                }

                                // Asks only when the record had no wallet id before creation and
                                // wallet was chosen. Read is called with false for the wallet and
                                // with true for the phone.
                                if (string.IsNullOrWhiteSpace(storageData?.wallet_id) && availableSwipAuthTypes[swipAuthTypeIndex] == "Wallet")
                                {
                                    walletId = CheckinRebindIdentity.Read(viewManager, false).Wallet;
                                }
                                if (string.IsNullOrWhiteSpace(storageData?.phone) && availableSwipAuthTypes[swipAuthTypeIndex] == "Телефон")
                                {
                                    phone = CheckinRebindIdentity.Read(viewManager, true).Phone;
                                }

                                // Fetches multi-order bindings for the parent's children and
                                // writes them into each child's record.
                                storageData = FillChildOrdersData(orderId, braratroOrder, posName, ref message, walletId, phone);
                            }

                            // Read again because creation and binding replaced or changed the
                            // record. Values typed in during this call take precedence over stored
                            // ones.
                            storageData = SyleLor.Storage.GetData(orderId);
                            walletId = walletId ?? storageData?.wallet_id;
                            phone = phone ?? storageData?.phone;
                            _logger.SignedInfo($"Check for multiorder finished, storage data: {JsonConvert.SerializeObject(storageData) ?? "<NULL>"}", braratroOrder, "CollectData");
                            // data for first child order can be without manual answer (swip customer bindings appears only after manual customer bind request)
                            if (storageData.manual_response == null)
                            {
                                // The record exists but has no bind response yet. If the needed
                                // identity is still empty, the cashier is asked again before
                                // BindCustomer is called.
                                if (string.IsNullOrWhiteSpace(phone) && availableSwipAuthTypes[swipAuthTypeIndex] == "Телефон")
                                {
                                    _logger.SignedInfo($"Repeat request for phone number, because it's empty. Order '{storageData.orderId}' with parent '{storageData.parentOrderId}'", braratroOrder, "CollectData");
                                    phone = CheckinRebindIdentity.Read(viewManager, true).Phone;
                                }
                                if (string.IsNullOrWhiteSpace(walletId) && availableSwipAuthTypes[swipAuthTypeIndex] == "Wallet")
                                {
                                    _logger.SignedInfo($"Repeat request for wallet ID, because it's empty. Order '{storageData.orderId}' with parent '{storageData.parentOrderId}'", braratroOrder, "CollectData");
                                    walletId = CheckinRebindIdentity.Read(viewManager, false).Wallet;
                                }
                                // Binds the customer to this Swip order. A non-empty message is an
                                // error, and a message containing "формат" is replaced by a
                                // clearer message for customer data that is not registered.
                                var resp = SmartWalletClient.BindCustomer(storageData.order.Id, walletId, phone, posName, storageData.parentOrderId, out message);
                                if (!string.IsNullOrEmpty(message))
                                {
                                    if (message.Contains("формат"))
                                    {
                                        throw new PaymentActionFailedException("Покупатель с такими данными еще не зарегистрирован в системе. Проверьте данные.", false);
                                    }

                                    throw new PaymentActionFailedException(message, false);
                                }
                                // Marks the record as manual. OnPaymentAdded, Pay, PaySilently and
                                // CanPaySilently all take their manual branches based on this flag
                                // and on manual_response.
                                storageData.manual = true;
                                storageData.manual_response = resp;
                                storageData.wallet_id = walletId;
                                storageData.phone = phone;
                            }

                            // A sibling already finished the loyalty step for this parent. The
                            // cashier is told the discounts are calculated and the write-off is
                            // skipped.
                            if (storageData.parentOrderId != null && SyleLor.SplitHandledOrders.Contains(storageData.parentOrderId.Value))
                            {
                                _logger.SignedInfo($"Swip order '{storageData.orderId}' with parent '{storageData.parentOrderId.Value}'. Loyalty already calculated for multiorder, skip write-off step", braratroOrder, "CollectData");
                                viewManager.ShowClosePopup("SWIP", "Скидки уже рассчитаны. Завершите оплату");
                                return;
                            }

                            // For a split parent the available points of all child records are
                            // added, skipping values that are zero or below: children with 100 and
                            // 50 give 150. A single order uses its own availablePoints, or 0 when
                            // there is no response.
                            var bonuses = 0;
                            if (storageData.parentOrderId != null && SyleLor.SplittedOrders.TryGetValue(storageData.parentOrderId.Value, out childOrders) && childOrders?.Count > 0)
                            {
                                foreach (var childOrderId in childOrders)
                                {
                                    var data = SyleLor.Storage.GetData(childOrderId);
                                    if (data != null)
                                    {
                                        var multi_availablePoints = data.manual_response?.pointCalcResult?.availablePoints ?? 0;
                                        if (multi_availablePoints > 0)
                                        {
                                            bonuses += data.manual_response.pointCalcResult.availablePoints;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                bonuses = storageData.manual_response?.pointCalcResult?.availablePoints ?? 0;
                            }
                            // The first button writes points off; the second accrues only. The
                            // prompt appears only when bonuses is above zero.
                            if (bonuses > 0 && viewManager.ShowYesNoPopup("SWIP", "Доступно к списанию: " + bonuses, "Списать бонусы", "Только начисление"))
                            {
                                // Defaults to the full available amount; a null result means the
                                // dialog was dismissed and the payment is cancelled.
                                var inputResponse = viewManager.ShowInputDialog("Списание бонусов", InputDialogTypes.Number, bonuses);
                                if (inputResponse == null)
                                {
                                    throw new PaymentActionCancelledException();
                                }
                                // Entered points are capped at what is available: entering 200
                                // with 150 available writes off 150.
                                var points = Math.Min(bonuses, ((Data.View.NumberInputDialogResult)inputResponse).Number);

                                if (storageData.parentOrderId != null && SyleLor.SplittedOrders.TryGetValue(storageData.parentOrderId.Value, out childOrders) && childOrders?.Count > 0)
                                {
                                    _logger.SignedInfo($"Swip order '{storageData.orderId}' with parent '{storageData.parentOrderId.Value}'. Calculate multi loyalty. Points to redeem: {points}", braratroOrder, "CollectData");

                                    // One multi-order calculation for the parent id. Its orders
                                    // list is matched to each child record by Swip order id.
                                    var loyaltyResult = SmartWalletClient.LoyaltyMultiCalculations(storageData.parentOrderId.Value.ToString(), points, posName, out message);
                                    if (!string.IsNullOrEmpty(message))
                                    {
                                        throw new PaymentActionFailedException(message, false);
                                    }

                                    foreach (var childOrderId in childOrders)
                                    {
                                        // Only children still New or in Bill status get the new
                                        // result; a child with no record is skipped.
                                        var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);
                                        if (childOrder != null && (childOrder.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.New || childOrder.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Bill))
                                        {
                                            var childOrderData = SyleLor.Storage.GetData(childOrderId);
                                            if (childOrderData == null)
                                            {
                                                _logger.SignedInfo($"Skip update child order '{childOrderId}' with new multi loyalty calculation result. Storage data not found", braratroOrder, "CollectData");
                                                continue;
                                            }

                                            if (closedOrders.Contains(childOrderId))
                                            {
                                                _logger.SignedInfo($"Skip update child order '{childOrderId}' with new multi loyalty calculation result. Order already closed in swip", braratroOrder, "CollectData");
                                                continue;
                                            }

                                            _logger.SignedInfo($"Update child order '{childOrderId}' with new multi loyalty calculation result", braratroOrder, "CollectData");

                                            childOrderData.phone = phone;
                                            childOrderData.wallet_id = walletId;
                                            childOrderData.manual = true;
                                            // Replaced by the entry whose id matches the child's
                                            // Swip order; with no match FirstOrDefault yields
                                            // null.
                                            childOrderData.manual_response = loyaltyResult.orders.FirstOrDefault(x => x.id == childOrderData.order.Id);

                                            // Saved after each child, so children updated before a
                                            // later failure keep their new results.
                                            SyleLor.Storage.Save();
                                        }
                                    }
                                    // MultiBindedOrders stops FillChildOrdersData from rebinding
                                    // this parent. SplitHandledOrders makes each sibling's
                                    // CollectData skip the write-off step.
                                    SyleLor.MultiBindedOrders.Add(storageData.parentOrderId.Value);
                                    SyleLor.SplitHandledOrders.Add(storageData.parentOrderId.Value);
                                    
                                    // This order's record was among the children just updated, so
                                    // it is read again.
                                    storageData = SyleLor.Storage.GetData(orderId);
                                }
                                else
                                {
                                    // Single-order write-off. The returned calculation replaces
                                    // manual_response; a null result with no message still fails,
                                    // with a generic check error.
                                    var result = SmartWalletClient.SetWriteOiffAmount(storageData.order.Id,
                                        points, posName, out message);
                                    if (!string.IsNullOrEmpty(message) || result == null)
                                    {
                                        throw new PaymentActionFailedException(message ?? "Ошибка при проверке заказа", false);
                                    }
                                    storageData.manual_response = result;
                                   
                                }
                                // Returns without waiting. OnPaymentAdded later sizes the discount
                                // from manual_response as totalOriginal minus total: 1000 and 850
                                // give a discount item of 150.
                                return;
                            }
                            else
                            {
                                // The notice appears only when nothing is available. When points
                                // exist but accrual only was chosen, no popup is shown.
                                if (bonuses == 0)
                                {
                                    viewManager.ShowClosePopup("SWIP", "Нет бонусов доступных для списания. Бонусы будут начислены автоматически (если они доступны)", "Продолжить");
                                }

                                // Marks the parent as handled even without a write-off, so
                                // siblings skip the bonus prompt.
                                if (storageData.parentOrderId != null && SyleLor.SplittedOrders.TryGetValue(storageData.parentOrderId.Value, out childOrders) && childOrders?.Count > 0)
                                {
                                    SyleLor.SplitHandledOrders.Add(storageData.parentOrderId.Value);
                                }

                            }

                            // The manual path needs a record and a bind response. When total
                            // equals totalOriginal no discount applies, so the payment is
                            // cancelled rather than added at zero.
                            if (storageData == null)
                            {
                                throw new PaymentActionCancelledException();
                            }

                            if (storageData.manual_response == null)
                            {
                                throw new PaymentActionCancelledException();
                            }
                            if (storageData.manual_response.total == storageData.manual_response.totalOriginal)
                            {
                                throw new PaymentActionCancelledException();
                            }


                            return;
                        }
                        else // Обычный вариант
                        {
                            // QR shown at the register: the Swip order is created without a track
                            // and the customer scans and pays on their side.
                            if (SmartWalletClient.CreateOrder(orderId, cashier, out message, out paid, out shortCode, "") == null)
                            {
                                throw new PaymentActionFailedException(message, false);
                            }

                            _logger.SignedInfo("Fast food, waiting for customer", braratroOrder, "CollectData");
                            viewManager.ChangeProgressBarMessage("Просканируйте QR код с кассы и оплатите. Ожидание оплаты");
                            txt = $"Для оплаты нужно посмотреть на экран {Properties.Settings.Default.merchant_name}-box или в мобильном приложении просканировать QR код с кассы и оплатить.\r\nОжидание оплаты.";
                        }
                    }

                // Common continuation for every non-manual path: the stored Swip order is
                // required. A record without an order means the pre-check was not printed or the
                // order was not sent.
                storageData = SyleLor.Storage.GetData(orderId);
                order = storageData.order;
                if (order == null)
                {
                    throw new PaymentActionFailedException("Не напечатан пречек/не отправлен заказ", false);
                }

                _logger.SignedInfo($"MerchantOrderNumber is {order.MerchantOrderNumber}", braratroOrder, "CollectData");

                // Already paid at creation: the trimmed Swip order becomes rollback data for
                // OnPaymentAdded and no wait window is shown.
                if (paid) // Если заказ уже оплачен
                {
                    _logger.SignedInfo("Order already paid", braratroOrder, "CollectData");
                    context.SetRollbackData(GetMini(order));
                    return;
                }

                // A window left from an earlier call is closed before a new one is shown; all
                // window work runs on the UI thread.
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


                // Blocks this thread while polling Swip. merchantDiscount comes back true when the
                // Swip discount card matched a front client, and timeout when the configured time
                // ran out.
                var order2 = WaitForPay(order, waitWindow, context, swipClient, out merchantDiscount, out var timeout);
                // A discount card was matched. Payment continues in OnPaymentAdded, which opens
                // a new wait window, so this one is only hidden here.
                if (merchantDiscount)
                {
                    _logger.SignedInfo("Switсh to onPaymentadded", braratroOrder, "CollectData");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        waitWindow.Hide();
                    });
                    return;
                }

                // Paid or cash settles the collection step; the trimmed Swip order is stored so
                // OnPaymentAdded can size the payment item.
                if (order2?.paid > 0 || order2?.cash == true)
                {
                    order.cash = order2.cash;
                    _logger.SignedInfo("Success", braratroOrder, "CollectData");
                    context.SetRollbackData(GetMini(order2));
                }
                else if (order2?.OrderStatus == OrderStatus.waitFiscalisation && order2?.paid == 0)
                {
                    _logger.SignedInfo("Waiting for fiscalization", braratroOrder, "CollectData");
                    context.SetRollbackData(GetMini(order2));
                }
                else if (order2?.OrderStatus == OrderStatus.New && order2?.paid == 0)
                {
                    throw new PaymentActionFailedException("Заказ еще не оплачен", false);
                }
                else if (order2?.OrderStatus == OrderStatus.Canceled)
                {
                    if (timeout)
                    {

                        throw new PaymentActionFailedException($"Оплата не прошла, так как истекло время тайм-аута на оплату.Примите оплату со {Properties.Settings.Default.merchant_name} еще раз, чтобы закрыть заказ на кассе.", false);
                    }
                    throw new PaymentActionFailedException("Заказ был отменен", false);
                }
                else
                {
                    throw new PaymentActionFailedException("Ошибка при проверке заказа", false);
                }
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.SignedError("PaymentActionFailedException", braratroOrder, ex, "CollectData");
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                _logger.SignedError("Error", braratroOrder, ex, "CollectData");
                throw new PaymentActionFailedException(ex.Message, false);
            }
            finally
            {
                // Runs on every exit, including the early returns and the merchant-discount
                // return, and closes whatever window the field refers to.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    waitWindow?.Close();
                });
                _logger.SignedInfo("Finish", braratroOrder, "CollectData");

                // Fetched again because the order may have changed during collection. For
                // fast-food orders with auto_click_enable, the order is flagged for automatic
                // fiscalization when a fiscal check is needed and not yet done, or otherwise for
                // automatic payment.
                braratroOrder = PluginContext.Operations.GetOrderById(orderId);
                if (Properties.Settings.Default.auto_click_enable && braratroOrder.IsFastFoodOrder)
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
                // Перестраховка, так как если отменить заказ, то иногда PayMewWindow остается запущенной
                if (Properties.Settings.Default.stopEnable && !merchantDiscount && !Data.ContainsKey(orderId))
                {
                    // Skipped when payment continues in OnPaymentAdded or when Data marks the
                    // order for Pay, since those steps make the same call after their own waits.
                    SmartWalletClient.SendCall(Properties.Settings.Default.stopUrl,
                        Properties.Settings.Default.stopUser,
                        Properties.Settings.Default.stopPassword);
                }
            }
        }

        /// <summary>
        /// Binds all children of a split parent at once and returns the record read at entry. It
        /// returns null with message set when the bindings call reports an error, and null when the
        /// order has no record. Nothing is done when the parent is already in MultiBindedOrders or
        /// has no children.
        /// </summary>
        public static SwipData FillChildOrdersData(Guid orderId, Data.Orders.IOrder braratroOrder, string posName, ref string message, string walletId, string phone)
        {
            var storageData = SyleLor.Storage.GetData(orderId);
            if (storageData != null)
            {
                #region Bind and set loyalty for split orders, if exists
                var orders = new HashSet<Guid>();
                // TryGetValue overwrites orders with the parent's child set; the condition needs a
                // parent id, no earlier multi-binding and at least one child.
                if (storageData.parentOrderId != null && !SyleLor.MultiBindedOrders.Contains((Guid)storageData.parentOrderId) && SyleLor.SplittedOrders.TryGetValue(storageData.parentOrderId.Value, out orders) && orders?.Count > 0)
                {
                    _logger.SignedInfo($"Swip order '{storageData.orderId}' with parent '{storageData.parentOrderId.Value}'. Get customer multi bindings for child orders", braratroOrder, "FillChildOrdersData");
                    var customerMultiBindings = SmartWalletClient.GetCustomerMultiBindings(walletId, phone, posName, storageData.parentOrderId, out message);
                    // On error the parent is not added to MultiBindedOrders, so a later call tries
                    // the bindings again.
                    if (!string.IsNullOrEmpty(message))
                    {
                        return null;
                    }

                    foreach (var order in orders)
                    {
                        var childOrderData = SyleLor.Storage.GetData(order);
                        if (childOrderData == null)
                        {
                            continue;
                        }

                        childOrderData.phone = phone;
                        childOrderData.wallet_id = walletId;
                        childOrderData.manual = true;
                        // Each child gets the binding entry whose id matches its Swip order, or
                        // null when the response has no such entry.
                        childOrderData.manual_response = customerMultiBindings.orders.FirstOrDefault(x => x.id == childOrderData.order.Id);

                        SyleLor.Storage.Save();
                    }
                    // Recorded only after every child was processed, so this parent is never bound
                    // twice.
                    SyleLor.MultiBindedOrders.Add((Guid)storageData.parentOrderId);
                }
                #endregion
            }


            return storageData;
        }

        /// <summary>
        /// Creates Swip orders with posOrder set. A split child, found through the child-to-parent
        /// map, creates one for each sibling still New or in Bill status, passing the parent id;
        /// any other order creates only its own. It returns false at the first failed creation with
        /// message set, and siblings created before that keep their orders. A parent with no
        /// recorded children creates nothing and returns true.
        /// </summary>
        public static bool CheckForSplittedOrderAndCreate(Guid orderId, Data.Security.IUser cashier, ref string message, ref string shortCode, ref bool paid, string walletId, string phone)
        {
            if (SyleLor.SplittedChildOrders.TryGetValue(orderId, out var parrentOrderId))
            {
                if (SyleLor.SplittedOrders.TryGetValue(parrentOrderId, out var orders) && orders?.Count > 0)
                {
                    foreach (var order in orders)
                    {
                        var childOrder = PluginContext.Operations.TryGetOrderById(order);
                        if (childOrder != null && (childOrder.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.New || childOrder.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Bill))
                        {
                            _logger.SignedInfo($"Create child swip order from parent order '{parrentOrderId}'", childOrder, "CheckForSplittedOrderAndCreate");
                            if (SmartWalletClient.CreateOrder(order, cashier, out message, out paid, out shortCode, posOrder: true, parentOrderId: parrentOrderId) == null)
                            {
                                return false;
                            }

                            // Reads the record of the order just created and stores the identity
                            // passed in, then saves.
                            var orderData = SyleLor.Storage.GetData(order);
                            orderData.phone = phone;
                            orderData.wallet_id = walletId;
                            SyleLor.Storage.Save();
                        }
                        else
                        {
                            _logger.SignedInfo($"Skip create child swip order for parent order '{parrentOrderId}'", childOrder, "CheckForSplittedOrderAndCreate");
                        }
                    }
                }

            }
            else
            {
                if (SmartWalletClient.CreateOrder(orderId, cashier, out message, out paid, out shortCode, posOrder: true) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears Purchases on the same object and returns it, so rollback data stays small; the
        /// caller's order also loses its purchase list.
        /// </summary>
        private SmartWallet.Order GetMini(Order order)
        {
            order.Purchases = null;
            return order;
        }

        /// <summary>
        /// Polls the Swip order once a second for up to Settings.Timeout seconds, or until the wait
        /// window closes. It returns early on a matched discount card or a fiscal-check status. On
        /// timeout or close it cancels the Swip order and returns it marked Canceled; it may also
        /// return null when no poll got an answer in time and neither condition held.
        /// </summary>
        private Order WaitForPay(Order orderToPay,
            WaitWindow waitWindow, IPaymentDataContext context, SwipClient swipClient, out bool merchantDiscount,
            out bool timeout)
        {
            merchantDiscount = false;
            timeout = false;
            Order order = null;
            try
            {
                var cancel = false;
                if (waitWindow != null)
                {
                    // Closing the window, by the user or by code, sets the flag that ends the loop
                    // at the next check.
                    waitWindow.Closing += (object o, CancelEventArgs e) =>
                    {
                        cancel = true;
                    };
                }
                _logger.SignedInfo("Fast food or customer identity, waiting... Timeout: " + Properties.Settings.Default.Timeout, "WaitForPay");
                var d = DateTime.Now;
                // Elapsed time is measured on the wall clock from the start of this call; each
                // iteration costs at least one second of sleep plus the request.
                while (DateTime.Now.Subtract(d) < TimeSpan.FromSeconds(Properties.Settings.Default.Timeout) && !cancel)
                {
                    _logger.SignedInfo($"Swip Order Id {orderToPay.Id ?? "<NULL>"}", "WaitForPay");
                    // A null answer counts as not ready yet: sleep and poll again.
                    order = swipClient.GetOrder(orderToPay.Id);
                    if (order == null)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    var guestName = "<NULL>";
                    // A discount card reported while the order waits for fiscalization is looked
                    // up among front clients by exact match on card, name or magnetic string. The
                    // first match ends the wait with merchantDiscount set and the order stored as
                    // rollback data.
                    if (!string.IsNullOrWhiteSpace(order.discountCard) && order.OrderStatus == OrderStatus.waitFiscalisation)
                    {
                        _logger.SignedInfo($"Swip Discount Card: {order.discountCard}", "WaitForPay");
                        var client = PluginContext.Operations.SearchClients(order.discountCard, PluginContext.Operations.AuthenticateByPin("<service-pin>"), SearchType.Exact, ClientFields.Cards | ClientFields.Name | ClientFields.MagneticCardString).FirstOrDefault();
                        if (client != null)
                        {
                            guestName = client.Name;
                            _logger.SignedInfo($"Guest Name: {guestName}", "WaitForPay");
                            this.client = client;
                            context.SetRollbackData(GetMini(order));
                            merchantDiscount = true;
                            return order;
                        }
                        else
                        {
                            _logger.SignedInfo($"No client", "WaitForPay");
                            // An unknown card only produces an error message; polling continues
                            // and repeats the same lookup on the next iteration.
                            PluginContext.Operations.AddErrorMessage($"Не удается найти карту с номером {order.discountCard}", Properties.Settings.Default.merchant_name);
                        }
                    }
                    _logger.SignedInfo($"FiscalCheckBeforePayment {orderToPay.FiscalCheckBeforePayment} OrderStatus {order.OrderStatus}", "WaitForPay");
                    // With a fiscal check before payment, waitFiscalisation ends the wait even
                    // though nothing is paid; CollectData treats that as waiting for
                    // fiscalization.
                    if (orderToPay.FiscalCheckBeforePayment && order.OrderStatus == OrderStatus.waitFiscalisation)
                    {
                        return order;
                    }
                    _logger.SignedInfo($"Order {order.MerchantOrderNumber} state is {order.OrderStatus}", "WaitForPay");

                    // Payment, a Swip discount or a cash choice ends polling without marking a
                    // timeout.
                    if (order.paid > 0 || order?.swipDiscount > 0)
                    {
                        _logger.SignedInfo("Paid >0 || discount >0", "WaitForPay");
                        break;
                    }

                    if (order.cash)
                    {
                        _logger.SignedInfo("Cash!", "WaitForPay");
                        break;
                    }
                    Thread.Sleep(1000);
                }

                _logger.SignedInfo($"Cancel: {cancel}", "WaitForPay");
                // Only an exit caused by elapsed time sets timeout. With Timeout 120, a loop that
                // ends after about 121 seconds gives true; a break after 30 seconds gives false.
                timeout = DateTime.Now.Subtract(d) > TimeSpan.FromSeconds(Properties.Settings.Default.Timeout);
                _logger.SignedInfo($"Timeout: {timeout}", "WaitForPay");
                if (timeout || cancel)
                {
                    // A Swip order that was cancelled or timed out is closed for 0. If no poll
                    // ever answered, the passed order object is the one marked Canceled.
                    swipClient.CloseOrder(orderToPay.Id, 0);
                    order = order ?? orderToPay;
                    order.OrderStatus = OrderStatus.Canceled;
                }
            }
            finally
            {
                // The window is closed on the UI thread; a failure here is only logged so the
                // polled result still returns.
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        waitWindow?.Close();
                    });
                }
                catch(Exception ex)
                {
                    _logger.SignedWarn($"Error occurred while closing window", ex, "WaitForPay");
                }
            }

            return order;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Emergency cancellation is handled as an ordinary refund of the given sum.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pos, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Runs after the payment item exists and turns the collected Swip state into payment
        /// items. Errors are not rethrown: the catch shows the message and removes this item by
        /// setting its sum to zero.
        /// </summary>
        public void OnPaymentAdded(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id})", order, "OnPaymentAdded");

            var swipData = SyleLor.Storage.GetData(order.Id);
            _logger.SignedInfo($"Swip data is {JsonConvert.SerializeObject(swipData)}", order, "OnPaymentAdded");
            // Manual binding: the Swip discount is totalOriginal minus total and goes on the
            // Discount payment type, while this item is removed. For example 1000 minus 850 adds a
            // 150 discount item.
            if (swipData.manual)
            {
                var sum = swipData.manual_response.totalOriginal - swipData.manual_response.total;
                _logger.SignedInfo("Available sum: " + sum, order, "OnPaymentAdded");
                SetType(SyleLor.Discount, order.Id, sum, sum, sum, operationService);
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                return;
            }

            // When fiscalization happens before payment, Swip has paid nothing yet, so the amount
            // is taken from Total instead of paid.
            var currentFlowFiscalize = SyleLor.NeedFiscalCheckBeforePayment(order);

            SwipClient swipClient = null;
            try
            {
                // Rollback data stored by CollectData or WaitForPay comes first; the Data map is
                // the fallback for the bonus flow.
                var swipOrderData = context.GetRollbackData<SmartWallet.Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null);
                var orderId = swipOrderData?.Id;
                _logger.SignedInfo($"Swip order:{JsonConvert.SerializeObject(swipOrderData, Newtonsoft.Json.Formatting.None)}", order, "OnPaymentAdded");
                // Without Swip data the amount is 0, which ends with this item deleted by SetType.
                var swipOrderAmount = swipOrderData == null ? 0 : (currentFlowFiscalize ? swipOrderData.Total : swipOrderData.paid);
                var orderAmount = swipOrderAmount;
                var orderMaxAmount = swipOrderAmount;

                // Processed or waiting-for-print payments are collected only to be logged.
                var debug = PluginContext.Operations.GetOrderById(order.Id).Payments.Where(a => a.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.Processed || a.Status == Brarovo.Front.Api.Data.Orders.PaymentStatus.WaitingForPrint).ToList();
                if (debug.Count() > 0)
                {
                    _logger.SignedInfo($"Sum: {orderAmount}. Payments:\r\n. {string.Join("\r\n", debug.Select(p => $"Name {p.Type.Name} Sum {p.Sum} State {p.Status}"))}", order, "OnPaymentAdded");
                }

                // First pass after a discount card match: the total is saved before the client is
                // attached, so any discount the front applies for that client can be measured
                // afterwards.
                if (client != null && !Data.ContainsKey(order.Id))
                {
                    total = order.ResultSum;
                    // After the client is attached, a guest with the client's name is added and
                    // removed at once; failures there are only logged.
                    if (operationService.AddClientToOrder(order, client, operationService.AuthenticateByPin(Properties.Settings.Default.Pin)))
                    {
                        try
                        {
                            _logger.SignedInfo($"Client '{client.Name}' added to order", order, "OnPaymentAdded");
                            var guest = operationService.AddOrderGuest(client.Name, operationService.GetOrderById(order.Id), operationService.AuthenticateByPin(Properties.Settings.Default.Pin));
                            operationService.DeleteOrderGuest(operationService.GetOrderById(order.Id), guest, operationService.AuthenticateByPin(Properties.Settings.Default.Pin));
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

                    // With the bonus setting, the Swip loyalty form (when present) or a yes/no
                    // prompt is shown, but the answer is only logged. In both cases the Swip
                    // amount becomes zero, and Data.Add cannot collide because this branch runs
                    // only when the key is absent.
                    if (Properties.Settings.Default.UseBraratroCardBonus)
                    {
                        if (swipOrderData?.loyaltyAction?.form != null ? viewManager.ShowChooserPopup(
                            swipOrderData.loyaltyAction.form.title,
                            new List<string>()
                            {
                                swipOrderData.loyaltyAction.form.button1,
                                swipOrderData.loyaltyAction.form.button2,
                            }) == 0 : viewManager.ShowYesNoPopup("Бонусы BRARATROCard",
        "Для списания бонусов зайдите в БЕЗНАЛИЧНЫЙ РАСЧЕТ - Оплата баллами.\r\n\r\n\r\nСписать баллы?"))
                        {
                            _logger.SignedInfo("BraratroCard bonuses write-off", order, "OnPaymentAdded");
                        }
                        // With BraratroCard bonuses the Swip amount is set to zero here and settled
                        // later in Pay. Data marks the order for that.
                        orderAmount = 0;
                        Data.Add(order.Id, swipOrderData);

                    }
                    else if (swipOrderData != null)
                    {
                        var freshOrder = PluginContext.Operations.GetOrderById(order.Id);
                        swipClient = SyleLor.GetSwipClientByPos(PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale?.Name);
                        var diff = total - freshOrder.ResultSum;
                        swipOrderData.Total -= diff;
                        orderAmount = swipOrderData.Total;
                        var swipOrderSum = swipOrderData.Total;
                        swipOrderData.merchantDiscount = diff;
                        swipClient.Update(swipOrderData);


                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            waitWindow = new WaitWindow("Ожидание оплаты");
                            waitWindow.Show();
                            waitWindow.Activate();
                        });

                        // The discount flag is ignored here because the client is already matched.
                        swipOrderData = WaitForPay(swipOrderData, waitWindow, context, swipClient, out _,
                            out var timeout);
                        if (Properties.Settings.Default.stopEnable)
                        {
                            SmartWalletClient.SendCall(Properties.Settings.Default.stopUrl,
                                Properties.Settings.Default.stopUser,
                                Properties.Settings.Default.stopPassword);
                        }

                        // Only New with a positive paid counts as success; the thrown failures are
                        // caught below and end with this item removed.
                        if (swipOrderData?.OrderStatus == OrderStatus.New && swipOrderData?.paid > 0)
                        {
                            _logger.SignedInfo("Success", freshOrder, "OnPaymentAdded");
                        }
                        else if (swipOrderData?.OrderStatus == OrderStatus.New && swipOrderData?.paid == 0)
                        {
                            throw new PaymentActionFailedException("Заказ еще не оплачен", false);
                        }
                        else if (swipOrderData?.OrderStatus == OrderStatus.Canceled)
                        {
                            throw new PaymentActionFailedException("Заказ отменен", false);
                        }
                        else
                        {
                            throw new PaymentActionFailedException("Ошибка при проверке заказа", false);
                        }
                    }
                }
                // A Swip discount goes on the Discount type, and the amounts are capped so amount
                // plus discount never exceeds the order total: with ResultSum 1000, discount 200
                // and amount 900, the amount becomes 800.
                if (swipOrderData?.swipDiscount > 0)
                {
                    operationService.CreateEditSession();

                    var swipOrderDiscountAmount = swipOrderData.swipDiscount; 
                    
                    if (swipOrderDiscountAmount > 0)
                    {
                        SetType(SyleLor.Discount, order.Id, swipOrderDiscountAmount, swipOrderDiscountAmount, swipOrderDiscountAmount, operationService);
                    }

                    if (orderAmount + swipOrderDiscountAmount > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
                    {
                        orderAmount = PluginContext.Operations.GetOrderById(order.Id).ResultSum - swipOrderDiscountAmount;
                    }

                    if (orderMaxAmount + swipOrderDiscountAmount > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
                    {
                        orderMaxAmount = PluginContext.Operations.GetOrderById(order.Id).ResultSum - swipOrderDiscountAmount;
                    }
                }

                // The customer pays by card or cash at the register: the cashier is told so and
                // this payment item is deleted.
                if (swipOrderData?.cash == true)
                {
                    _logger.SignedInfo($"Bonuses in merchant: {Properties.Settings.Default.merchant_name} calculated for customer", order, "OnPaymentAdded");
                    viewManager.ShowOkPopup(
                        Properties.Settings.Default.merchant_name ?? "",
                        $"Бонусы в {Properties.Settings.Default.merchant_name} для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");

                    operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id),
                        operationService.AuthenticateByPin("<service-pin>"));

                }
                else
                {
                    // The maximum is raised so it is never below the amount being set.
                    if (orderAmount > orderMaxAmount)
                    {
                        orderMaxAmount = orderAmount;
                    }

                    _logger.SignedInfo($"ChangePaymentItemSum to {orderAmount}", order, "OnPaymentAdded");
                    // With the SBP setting, an SBP-provided payment moves to the SBP type and this
                    // item is removed. Otherwise this item gets the amount and any SBP item is
                    // removed.
                    if (swipOrderData?.paymentProvider == "SBP" && Properties.Settings.Default.use_sbp_payment_type)
                    {
                        SetType(SyleLor.SBP, order.Id, orderAmount, orderAmount, orderMaxAmount, operationService);
                        SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
                    }
                    else
                    {
                        SetType(paymentItem.Type, order.Id, orderAmount, orderAmount, orderMaxAmount, operationService);
                        SetType(SyleLor.SBP, order.Id, 0, 0, 0, operationService);
                    }
                }
                // Orders fiscalized before payment ask Swip to print the fiscal check unless the
                // record is anonymous; a failure only raises a warning.
                if (order.IsFiscalizedBeforePayment)
                {
                    var data = SyleLor.Storage.GetData(order.Id);
                    if (swipClient == null)
                    {
                        swipClient = SyleLor.GetSwipClientByPos(PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale?.Name);
                    }
                    if (!data.anonimous && !swipClient.FiscalCheckOrderPrint(data.order.Id, out var error))
                    {
                        PluginContext.Operations.AddWarningMessage($"Ошибка при фискализации заказа: {error}", Properties.Settings.Default.merchant_name);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage(ex.Message, Properties.Settings.Default.merchant_name);
                _logger.SignedError("Error", ex, "OnPaymentAdded");
                SetType(paymentItem.Type, order.Id, 0, 0, 0, operationService);
            }
            finally
            {
                _logger.SignedInfo("OnPaymentAdded END", "OnPaymentAdded");
            }
        }

        /// <summary>
        /// Finds the order's first payment item of the given type, then deletes it when sum is zero
        /// or changes its sum and limits otherwise. With no item, it adds one only for a non-zero
        /// sum. A null type does nothing. Errors while adding are logged and swallowed, while
        /// errors on an existing item propagate.
        /// </summary>
        public static void SetType(Data.Payments.IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool processed = false)
        {
            if (type == null)
            {
                return;
            }
            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo("Type: " + type.Name + $" sum: {sum}, processed: {processed}", order, "SetType");
            var e = operations.CreateEditSession();
            var p = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (p != null)
            {
                if (sum == 0)
                {
                    _logger.SignedInfo("Delete type " + p.Type.Name, order, "SetType");
                    e.DeletePaymentItem(p, order);
                }
                else
                {
                    _logger.SignedInfo($"Change type {p.Type.Name} sum to {sum}", order, "SetType");
                    e.ChangePaymentItemSum(sum, min, max, p, order);
                }
                operations.SubmitChanges(e, operations.AuthenticateByPin("<service-pin>"));
            }
            else if (sum != 0)
            {
                _logger.SignedInfo($"Add type {type.Name} with sum {sum}", order, "SetType");
                try
                {
                    // The item is added and its min and max set in the same edit session before
                    // one submit.
                    var p2 = e.AddPaymentItem(sum, null, type, order);
                    e.ChangePaymentItemSum(sum, min, max, p2, order);
                    operations.SubmitChanges(e, operations.AuthenticateByPin("<service-pin>"));
                }
                catch (Exception ex)
                {
                    _logger.SignedError("Error", order, ex, "SetType");
                }
            }
        }

        /// <summary>
        /// Charges the payment. The manual and bonus branches finish their own Swip work; otherwise
        /// the stored Swip order is closed for sum and any Data entry is removed.
        /// </summary>
        public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pos, Data.Security.IUser cashier, IOperationService operations, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order, "Pay");
            var swipClient = SyleLor.GetSwipClientByPos(pos?.Name);
            var data = SyleLor.Storage.GetData(order.Id);
            _logger.SignedInfo($"Storage Data:\r\n{JsonConvert.SerializeObject(data)}", order, "Pay");
            // Manual binding: Swip is told the order is closed with the difference between order
            // total and charged sum, for example 1000 and 850 giving 150. The record is then
            // marked PAID and saved, which lets CanPaySilently return true.
            if (data.manual)
            {
                swipClient.MarkClosed(order.ResultSum - sum, data.order.Id, out var error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error, false);
                }
                else
                {
                    data.status = OrderStatusEnum.PAID;
                    SyleLor.Storage.Save();
                }

                return;
            }
            string orderId = data?.order?.Id;
            try
            {
                _logger.SignedInfo($"Start pay with sum {sum}", order, "Pay");
                // A zero sum closes nothing and keeps any Data entry.
                if (sum == 0)
                {
                    return;
                }

                // Completes the BraratroCard bonus flow. After the diff is applied, merchantPoints
                // is what the charged sum does not cover and Total becomes the sum: Total 900 with
                // a sum of 700 gives 200 points and Total 700.
                if (client != null && Data.ContainsKey(order.Id))
                {
                    _logger.SignedInfo($"(client != null && Data.ContainsKey(order.Id)", order, "Pay");
                    var swipOrderData = context.GetRollbackData<SmartWallet.Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null);
                    orderId = swipOrderData?.Id;
                    var freshOrder = PluginContext.Operations.GetOrderById(order.Id);
                    var diff = total - freshOrder.ResultSum;
                    swipOrderData.Total -= diff;
                    swipOrderData.merchantDiscount = diff;
                    swipOrderData.merchantPoints = swipOrderData.Total - sum;
                    swipOrderData.Total = sum;
                    swipClient.Update(swipOrderData);

                    // Marked New locally so the stored rollback copy matches the order now being
                    // awaited again.
                    swipOrderData.OrderStatus = OrderStatus.New;
                    context.SetRollbackData(GetMini(swipOrderData));

                    if (Data.ContainsKey(order.Id))
                    {
                        Data[order.Id] = swipOrderData;
                    }

                    swipOrderData = WaitForPay(swipOrderData, waitWindow, context, swipClient, out _, out var timeout);
                    if (Properties.Settings.Default.stopEnable)
                    {
                        SmartWalletClient.SendCall(Properties.Settings.Default.stopUrl, Properties.Settings.Default.stopUser, Properties.Settings.Default.stopPassword);
                    }
                    // Paid or discounted counts as success; unpaid or cancelled results fail.
                    if ((swipOrderData?.paid > 0) || (swipOrderData?.swipDiscount > 0))
                    {
                        _logger.SignedInfo($"Success", order, "Pay");
                    }
                    else if (swipOrderData?.OrderStatus == OrderStatus.New && swipOrderData?.paid == 0)
                    {
                        throw new PaymentActionFailedException("Заказ еще не оплачен", false);
                    }
                    else if (swipOrderData?.OrderStatus == OrderStatus.Canceled)
                    {
                        throw new PaymentActionFailedException("Заказ отменен", false);
                    }
                    else
                    {
                        throw new PaymentActionFailedException("Ошибка при проверке заказа", false);
                    }

                    _logger.SignedInfo("Pay", order, "Pay");
                }


                // Without the branch above, the stored record's Swip order is closed.
                var r = swipClient.CloseOrder(orderId, sum);
                // Any failure to close the Swip order fails the payment, and the Data entry then
                // stays.
                if (!r)
                {
                    throw new PaymentActionFailedException("Не удалось закрыть заказ", false);
                }

                if (Data.ContainsKey(order.Id))
                {
                    Data.Remove(order.Id);
                }
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.SignedError("PaymentActionFailedException", order, ex, "Pay");
                throw;
            }
            catch (OperationCanceledException ex)
            {
                _logger.SignedError("OperationCanceledException", order, ex, "Pay");
                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", order, ex, "Pay");
                throw new PaymentActionFailedException(ex.Message, false);
            }
        }

        /// <summary>
        /// Refunds sum on the stored Swip order and requires a Storage record. A Swip answer saying
        /// the order is not yet paid means there is nothing to refund, and FAIL becomes a payment
        /// failure.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pos, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            // An empty Guid is used for the lookup when no id is given; the result is used only
            // for logging.
            var braratroOrder = PluginContext.Operations.TryGetOrderById(orderId ?? Guid.Empty);
            _logger.SignedInfo($"PaymentTypeId: {paymentTypeId} on sum {sum}", braratroOrder, "ReturnPayment");
            var data = SyleLor.Storage.GetData(orderId.Value);
            if (data == null)
            {
                throw new PaymentActionFailedException("Data not found", false);
            }

            var swipClient = SyleLor.GetSwipClientByPos(pos?.Name);
            try
            {
                var r = swipClient.Refund(data.order.Id, sum);
                _logger.SignedInfo("Swip refund result: " + r.description, braratroOrder, "ReturnPayment");
                if (r.description?.Contains("not yet paid") ?? false)
                {
                    return;
                }
                if (r.status == "FAIL")
                {
                    throw new PaymentActionFailedException(r.description, false);
                }

                // Success marks the record CANCELED without saving it here and adds the order to
                // OrderWatcher.RefundOrders.
                data.status = OrderStatusEnum.CANCELED;
                OrderWatcher.RefundOrders.Add(orderId.Value);
            }
            catch (PaymentActionFailedException ex)
            {
                // Errors whose message contains "ApiError" are swallowed in both catch blocks, so
                // the refund counts as done; the general path logs before checking.
                if (ex.Message.Contains("ApiError"))
                {
                    return;
                }

                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", braratroOrder, ex, "ReturnPayment");

                if (ex.Message.Contains("ApiError"))
                {
                    return;
                }

                throw new PaymentActionFailedException(ex.Message, false);
            }
        }

        /// <summary>
        /// Returns false and does nothing else.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Delegates to ReturnPayment with no view manager, which ReturnPayment does not use.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// No order id allows silent payment. A missing record denies it. A PAID record or an order
        /// with no fiscal check before payment allows it. Otherwise Swip is asked: paid equal to
        /// Total in waitFiscalisation or Canceled allows it, for example 500 of 500. A manual
        /// record also allows it, and anything else denies it.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            if (orderId != null)
            {
                var data = SyleLor.Storage.GetData(orderId.Value);
                if (data == null)
                {
                    _logger.SignedInfo($"Order (id: {orderId}). Swip data for order not found", "CanPaySilently");
                    return false;
                }
                if (data.status == OrderStatusEnum.PAID)
                {
                    return true;
                }

                var braratroOrder = PluginContext.Operations.GetOrderById(orderId.Value);
                if (!SyleLor.NeedFiscalCheckBeforePayment(braratroOrder))
                {
                    return true;
                }

                var swipOrder = SyleLor.GetSwipClientByPos(data.pos).GetOrder(data.order.Id, true);

                _logger.SignedInfo($"Swip order state: paid: {swipOrder.paid}, total: {swipOrder.Total}, state: {swipOrder.OrderStatus}", braratroOrder, "CanPaySilently");
                if (swipOrder.paid == swipOrder.Total && (swipOrder.OrderStatus == OrderStatus.waitFiscalisation || swipOrder.OrderStatus == OrderStatus.Canceled))
                {
                    _logger.SignedInfo("CanPaySilently TRUE", braratroOrder, "CanPaySilently");
                    return true;
                }
                if (data.manual)
                {
                    _logger.SignedInfo("CanPaySilently TRUE", braratroOrder, "CanPaySilently");
                    return true;
                }

                _logger.SignedInfo("CanPaySilently FALSE", braratroOrder, "CanPaySilently");
                return false;
            }

            _logger.SignedInfo($"Order (id: {orderId}). CanPaySilently TRUE", "CanPaySilently");
            return true;
        }

        /// <summary>
        /// Does nothing for a return without an order.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, UI.IViewManager viewManager)
        {
        }

        /// <summary>
        /// Acts only on manual records: the sum, truncated to whole points so 150.75 becomes 150,
        /// is set as the write-off, Swip is told the order is closed, and the record is saved as
        /// PAID. Other records are only logged.
        /// </summary>
        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order, "PaySilently");

            var swipClient = SyleLor.GetSwipClientByPos(pointOfSale?.Name);
            var data = SyleLor.Storage.GetData(order.Id);
            // A missing record is logged as an empty JSON object.
            _logger.SignedInfo("Swip data:\r\n" + JsonConvert.SerializeObject(data ?? new object()), order, "PaySilently");
            if (data?.manual == true)
            {
                var resp = SmartWalletClient.SetWriteOiffAmount(data.order.Id, (int)sum, pointOfSale.Name, out var error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error, false);
                }

                swipClient.MarkClosed(order.ResultSum - sum, data.order.Id, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new PaymentActionFailedException(error, false);
                }

                data.status = OrderStatusEnum.PAID;
                SyleLor.Storage.Save();
                return;
            }
        }

        /// <summary>
        /// Same refund path as the emergency silent cancel, without a view manager.
        /// </summary>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }

        /// <summary>
        /// Only logs the cashier; the deletion is not blocked or changed.
        /// </summary>
        public void OnPaymentDeleting(Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Data.Security.IUser cashier, IOperationService operationService, IReceiptPrinter printer, UI.IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.SignedInfo($"Cashier: {cashier.Name} (id:{cashier.Id})", order, "OnPaymentDeleting");
        }
    }
}
