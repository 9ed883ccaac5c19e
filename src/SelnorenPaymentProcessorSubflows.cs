/*
 * Runs the customer check-in and bonus write-off steps used by CollectData and by callers of the
 * public wrappers. CheckinWalletCore picks an identity type and resets or replays the stored
 * record. It then creates Selnoren orders through CheckForSplittedOrderAndCreateCore and
 * FillChildOrdersData, binds the customer and totals the available bonuses. WithdrawCore asks for
 * a write-off and recalculates loyalty for one order or for a split group. The steps repeat
 * Host.CheckinPrepaymentDetach.EnsureActive after remote calls and mostly change stored records
 * inside Publish scopes. Split groups are tracked through SyleLor.SplittedOrders,
 * SplittedChildOrders, MultiBindedOrders and SplitHandledOrders.
 */
namespace Brarovo.Front.Api.SyleLor
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.Data.View;
    using Brarovo.Front.Api.Exceptions;
    using Brarovo.Front.Api.UI;
    using Brarovo.Front.Api.SyleLor.Properties;
    using SmartWallet;
    using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

    public sealed partial class SelnorenPaymentProcessor
    {
        /// <summary>
        /// Public entry for the older identity settings, with no retry intent, no initial check-in
        /// and no bank modifier quantity.
        /// </summary>
        public static bool CheckinWallet(Guid orderId, IUser cashier, IViewManager viewManager, IOrder braratroOrder, ref SwipData storageData, string posName, ref string txt, ref string message, ref string shortCode, ref bool paid, ref int availableBonuses, out string choise, bool new_flow = false, bool checkinModifierQuantity = false, Action<string> attemptPhase = null)
        {
            return CheckinWalletCore(orderId, cashier, viewManager, braratroOrder, ref storageData, posName, ref txt, ref message, ref shortCode, ref paid, ref availableBonuses, out choise, new_flow, checkinModifierQuantity, attemptPhase, null, false, false);
        }

        /// <summary>
        /// Button entry: the new-flow identity settings and the modifier-quantity check are always
        /// on, and initialCheckin can ask for the initial-checkin order variant.
        /// </summary>
        internal static bool CheckinWalletFromButton(Guid orderId, IUser cashier, IViewManager viewManager, IOrder braratroOrder, ref SwipData storageData, string posName, ref string txt, ref string message, ref string shortCode, ref bool paid, ref int availableBonuses, out string choise, Action<string> attemptPhase, bool initialCheckin)
        {
            return CheckinWalletCore(orderId, cashier, viewManager, braratroOrder, ref storageData, posName, ref txt, ref message, ref shortCode, ref paid, ref availableBonuses, out choise, true, true, attemptPhase, null, initialCheckin, false);
        }

        /// <summary>
        /// Returns true on every path that does not throw; cancels and failures come out as
        /// exceptions. choise receives the chosen type, which CollectData uses to decide on the
        /// write-off step.
        /// </summary>
        private static bool CheckinWalletCore(Guid orderId, IUser cashier, IViewManager viewManager, IOrder braratroOrder, ref SwipData storageData, string posName, ref string txt, ref string message, ref string shortCode, ref bool paid, ref int availableBonuses, out string choise, bool new_flow, bool checkinModifierQuantity, Action<string> attemptPhase, CreateRecovery.IdentityRetryIntent bankIdentityRetry, bool initialCheckin = false, bool bankModifierQuantity = false)
        {
            using (Reliability.OrderLocks.Enter(orderId))
            {
            Host.CheckinPrepaymentDetach.EnsureActive(orderId);
            // A qualified modifier-quantity attempt never uses the initial-checkin order variant,
            // and it must pass the loyalty entry check before an application order is created.
            var checkinAttempt = checkinModifierQuantity
                && Host.CheckinPrepaymentDetach.IsQualifiedAttempt(orderId);
            initialCheckin = initialCheckin && !checkinAttempt;
            var availableAuthTypes = new List<string>();

            // The offered types follow the old or new setting group, depending on new_flow, in the
            // fixed order application, Wallet, phone; if none is offered, that is a configuration
            // failure.
            if (Settings.Default.enableApplicationIdentity && !new_flow || Settings.Default.enableApplicationIdentityNew && new_flow)
            {
                availableAuthTypes.Add("Приложение");
            }

            if (Settings.Default.enableWalletIdentity && !new_flow || Settings.Default.enableWalletIdentityNew && new_flow)
            {
                availableAuthTypes.Add("Wallet");
            }

            if (Settings.Default.enablePhoneIdentity && !new_flow || Settings.Default.enablePhoneIdentityNew && new_flow)
            {
                availableAuthTypes.Add("Телефон");
            }

            if (availableAuthTypes.Count == 0)
            {
                throw new PaymentActionFailedException("Не настроены типы идентификации клиента");
            }

            int selectedAuthIndex = 0;

            _logger.SignedInfo($"Available selnoren auth types: {string.Join(", ", availableAuthTypes)}", braratroOrder, "CheckinWallet");

            // A wallet id or phone already on the record preselects that type without a prompt.
            // Only otherwise is the cashier asked, and a single offered type is taken directly.
            if (Settings.Default.enableWalletIdentity && storageData?.wallet_id != null)
            {
                _logger.SignedInfo("\"Wallet\" was selected before", braratroOrder, "CheckinWallet");
                selectedAuthIndex = availableAuthTypes.IndexOf("Wallet");
            }
            else if (Settings.Default.enablePhoneIdentity && storageData?.phone != null)
            {
                _logger.SignedInfo("\"Телефон\" was selected before", braratroOrder, "CheckinWallet");
                selectedAuthIndex = availableAuthTypes.IndexOf("Телефон");
            }
            else
            {
                _logger.SignedInfo("Identity type required", braratroOrder, "CheckinWallet");
                selectedAuthIndex = availableAuthTypes.Count == 1
                    ? 0
                    : viewManager.ShowChooserPopup(
                        "selnoren - выберите формат",
                        availableAuthTypes,
                        -1,
                        ButtonWidth.Single,
                        null);
            }

            _logger.SignedInfo($"Chosen identity type index {selectedAuthIndex}", braratroOrder, "CheckinWallet");

            // A dismissed chooser returns -1 and cancels the check-in.
            if (selectedAuthIndex == -1)
            {
                throw new PaymentActionCancelledException();
            }

            _logger.SignedInfo($"Chosen identity type {availableAuthTypes[selectedAuthIndex]}", braratroOrder, "CheckinWallet");
            Host.CheckinPrepaymentDetach.EnsureActive(orderId);

            // The record is kept for replay only with a retry intent and a Wallet or phone choice.
            // In every other case the retry purchases are checked first if an intent exists, then
            // the stored record is reset and removed, so the check-in starts empty. A raw record
            // that was present also turns off the initial-checkin variant.
            var bankIdentityRetryReplay = bankIdentityRetry != null
                && (availableAuthTypes[selectedAuthIndex] == "Wallet" || availableAuthTypes[selectedAuthIndex] == "Телефон");
            CreateRecovery.IdentityRetryOrigin bankIdentityRetryOrigin = null;
            if (!bankIdentityRetryReplay)
            {
                if (bankIdentityRetry != null)
                {
                    IdentityRetryRules.RequireIdentityRetry(
                        storageData,
                        bankIdentityRetry.RawPos,
                        bankIdentityRetry.Purchases);
                }
                var appIdentityStorageData = SyleLor.Storage.GetDataWithRawPresence(orderId, out var appIdentityRawWasPresent);
                initialCheckin = initialCheckin && !appIdentityRawWasPresent;
                CheckinReset.Execute(appIdentityStorageData, () => SyleLor.Storage.RemoveData(orderId));
                Host.CheckinPrepaymentDetach.EnsureActive(orderId);
                storageData = null;
            }
            else
            {
                // On replay the record must still match the intent, and the origin prepared here
                // supplies the client passed to the later binding.
                bankIdentityRetry.RequireMapping(storageData);
                IdentityRetryRules.RequireIdentityRetry(
                    storageData,
                    bankIdentityRetry.MultiMerchants ? bankIdentityRetry.RawPos : null,
                    bankIdentityRetry.Purchases);
                bankIdentityRetryOrigin = CreateRecovery.PrepareIdentityRetryOrigin(
                    bankIdentityRetry,
                    storageData);
            }

            choise = availableAuthTypes[selectedAuthIndex];

            // attemptPhase reports the identity phase before any remote call. On the Wallet and
            // phone path it then reports BeforeCreate, AfterCreate, BeforeBind and AfterBind in
            // that order.
            if (attemptPhase != null) attemptPhase(choise == "Wallet" ? "IdentityWallet" : choise == "Телефон" ? "IdentityPhone" : "IdentityApplication");

            if (availableAuthTypes[selectedAuthIndex] != "Приложение")
            {
                _logger.SignedInfo($"Check for multiorder, storage data: {JsonConvert.SerializeObject(storageData) ?? "<NULL>"}", braratroOrder, "CheckinWallet");
                var walletId = (string)null;
                var phone = (string)null;
                // A multi-merchant pre-created record skips reading the identity and creating
                // orders; the stored wallet id and phone are used instead.
                var skipMultiCreation = storageData != null && storageData.multi_merchant_pre_created;
                if (!skipMultiCreation)
                {
                    // Identity is read only when the record does not already hold it; if both are
                    // empty afterwards, the check-in is cancelled.
                    if (string.IsNullOrWhiteSpace(storageData?.wallet_id) && availableAuthTypes[selectedAuthIndex] == "Wallet")
                    {
                        walletId = CheckinRebindIdentity.Read(viewManager, false).Wallet;
                    }

                    if (string.IsNullOrWhiteSpace(storageData?.phone) && availableAuthTypes[selectedAuthIndex] == "Телефон")
                    {
                        phone = CheckinRebindIdentity.Read(viewManager, true).Phone;
                    }

                    if (string.IsNullOrWhiteSpace(walletId) && string.IsNullOrWhiteSpace(phone))
                    {
                        throw new PaymentActionCancelledException();
                    }

                    Host.CheckinPrepaymentDetach.EnsureActive(orderId);

                    // Replay reuses the existing Selnoren order, so creation runs only for a fresh
                    // check-in; the bank-modifier flag applies only to Wallet and phone.
                    if (!bankIdentityRetryReplay)
                    {
                        if (attemptPhase != null) attemptPhase("BeforeCreate");
                        if (!CheckForSplittedOrderAndCreateCore(orderId, cashier, ref message, ref shortCode, ref paid, walletId, phone, checkinModifierQuantity, null, initialCheckin, posName, bankModifierQuantity && (choise == "Wallet" || choise == "Телефон")))
                        {
                            throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                        }

                        // FillChildOrdersData binds split children to the same identity, and the
                        // order's record is read again right after.
                        storageData = FillChildOrdersData(orderId, braratroOrder, posName, ref message, walletId, phone);
                        if (attemptPhase != null) attemptPhase("AfterCreate");
                    }
                }

                // The record is re-read after creation, and missing identity or pos values are
                // taken from it.
                storageData = SyleLor.Storage.GetData(orderId);
                Host.CheckinPrepaymentDetach.EnsureActive(orderId);

                walletId = walletId ?? storageData?.wallet_id;
                phone = phone ?? storageData?.phone;
                posName = posName ?? storageData.pos;
                _logger.SignedInfo($"Check for multiorder finished, storage data: {JsonConvert.SerializeObject(storageData) ?? "<NULL>"}", braratroOrder, "CheckinWallet");
                // The binding runs only while the record has no binding response; an empty
                // identity is asked for again first.
                if (storageData.manual_response == null)
                {
                    if (string.IsNullOrWhiteSpace(phone) && availableAuthTypes[selectedAuthIndex] == "Телефон")
                    {
                        _logger.SignedInfo($"Repeat request for phone number, because it's empty. Order '{storageData.orderId}' with parent '{storageData.parentOrderId}'", braratroOrder, "CheckinWallet");
                        phone = CheckinRebindIdentity.Read(viewManager, true).Phone;
                    }

                    if (string.IsNullOrWhiteSpace(walletId) && availableAuthTypes[selectedAuthIndex] == "Wallet")
                    {
                        _logger.SignedInfo($"Repeat request for wallet ID, because it's empty. Order '{storageData.orderId}' with parent '{storageData.parentOrderId}'", braratroOrder, "CheckinWallet");
                        walletId = CheckinRebindIdentity.Read(viewManager, false).Wallet;
                    }

                    if (attemptPhase != null) attemptPhase("BeforeBind");
                    Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                    // On replay, the live record, a freshly built order model and the origin are
                    // checked again right before the bind.
                    if (bankIdentityRetryReplay)
                    {
                        RequireBankIdentityRetry(bankIdentityRetryOrigin, orderId, cashier, ref storageData);
                    }

                    // The bind uses the record's Selnoren order id and parent id; on replay the
                    // client from the prepared origin is passed as well.
                    var bindCustomerResponse = SmartWalletClient.BindCustomer(storageData.order.Id, walletId, phone, posName, storageData.parentOrderId, out message, bankIdentityRetryReplay
                        ? bankIdentityRetryOrigin.Client
                        : null);
                    Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                    if (attemptPhase != null) attemptPhase("AfterBind");
                    if (!string.IsNullOrEmpty(message))
                    {
                        // A message mentioning the format is shown as an unregistered customer;
                        // any other message is translated and raised.
                        if (message.Contains("формат"))
                        {
                            throw new PaymentActionFailedException("Покупатель еще не зарегистрирован в системе. Проверьте введенный номер");
                        }

                        throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                    }
                    // The record becomes manual with the binding response and identity, and then
                    // gets the customer's balance; both changes are made inside publish scopes.
                    using (Host.CheckinPrepaymentDetach.Publish(orderId))
                    {
                    storageData.manual = true;
                    storageData.manual_response = bindCustomerResponse;
                    storageData.wallet_id = walletId;
                    storageData.phone = phone;}

                    var getCustomerInfoResponse = SmartWalletClient.GetCustomerInfo(walletId, phone, posName, out message);
                    Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                    using (Host.CheckinPrepaymentDetach.Publish(orderId))
                    {
                    storageData.balance_response = getCustomerInfoResponse;
                    }
                }

                // If a split parent was already handled, the cashier is only told the discounts
                // are done; the bonus total below is still computed.
                if (storageData.parentOrderId != null && SyleLor.SplitHandledOrders.Contains((Guid)storageData.parentOrderId))
                {
                    _logger.SignedInfo($"Selnoren order '{storageData.orderId}' with parent '{storageData.parentOrderId}'. Loyalty already calculated for multiorder, skip write-off step", braratroOrder, "CheckinWallet");

                    viewManager.ShowClosePopup(
                        "SELNOREN",
                        "Скидки уже рассчитаны. Завершите оплату",
                        null);
                }

                // For a split group, the available points of every child record with a positive
                // amount are added up; children with 40, 0 and no record give 40. Otherwise the
                // record's own amount is used, or 0.
                availableBonuses = 0;

                if (storageData.parentOrderId != null && SyleLor.SplittedOrders.TryGetValue((Guid)storageData.parentOrderId, out var splittedOrderGuids) && splittedOrderGuids != null && splittedOrderGuids.Count > 0)
                {
                    foreach (var childOrderGuid in splittedOrderGuids)
                    {
                        var childOrderData = SyleLor.Storage.GetData(childOrderGuid);
                        if (childOrderData != null && childOrderData.manual_response?.pointCalcResult?.availablePoints > 0)
                        {
                            availableBonuses += childOrderData.manual_response.pointCalcResult.availablePoints;
                        }
                    }
                }
                else
                {
                    availableBonuses = storageData.manual_response?.pointCalcResult?.availablePoints ?? 0;
                }
            }
            else
            {
                // The application path creates one Selnoren order for the customer to scan and
                // pay, and leaves txt as the wait-window text.
                if (checkinAttempt) SyleLor.EnsureLoyaltyEntryAllowed(braratroOrder, false);
                var createdOrderId = SmartWalletClient.CreateOrder(orderId, cashier, out message, out paid, out shortCode);
                Host.CheckinPrepaymentDetach.EnsureActive(orderId);
                if (createdOrderId == null)
                {
                    throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                }

                _logger.SignedInfo("Fast food, waiting for customer", braratroOrder, "CheckinWallet");

                viewManager.ChangeProgressBarMessage("Просканируйте QR код с кассы и оплатите. Ожидание оплаты");

                txt = $"Для оплаты нужно посмотреть на экран {Settings.Default.merchant_name}-box или в мобильном приложении просканировать QR код с кассы и оплатить.\r\nОжидание оплаты.";
            }

            return true;
            }
        }

        /// <summary>
        /// Re-reads the live record before a replayed bind and requires the origin's mapping on it.
        /// It rebuilds the order model with the same parent-order rule as CollectData and checks
        /// the purchases against the record, using the pos only under multi-merchants. The checked
        /// record then replaces the caller's.
        /// </summary>
        private static void RequireBankIdentityRetry(
            CreateRecovery.IdentityRetryOrigin origin,
            Guid orderId,
            IUser cashier,
            ref SwipData storageData)
        {
            var activeStorageData = SyleLor.Storage.GetData(orderId);
            origin.RequireMapping(activeStorageData);
            var pos = Settings.Default.use_multimerchants
                ? PluginContext.Operations.NeedToSplitOrderBeforePayment(
                    PluginContext.Operations.GetOrderById(orderId))?.PointOfSale?.Name
                    ?? activeStorageData.pos
                : null;
            var securedOrder = SmartWalletClient.CreateSwipOrderModel(
                orderId,
                cashier,
                true,
                activeStorageData.bank_modifier_quantity && !activeStorageData.remote_replica
                    ? activeStorageData.parentOrderId
                    : null,
                false,
                activeStorageData.bank_modifier_quantity && !activeStorageData.remote_replica);
            IdentityRetryRules.RequireIdentityRetry(
                activeStorageData,
                pos,
                JsonConvert.SerializeObject(securedOrder.Purchases));
            CreateRecovery.RequireIdentityRetryOrigin(
                origin,
                activeStorageData,
                securedOrder);
            Host.CheckinPrepaymentDetach.EnsureActive(activeStorageData);
            storageData = activeStorageData;
        }

        /// <summary>
        /// Public entry without the bank external discount flag.
        /// </summary>
        public static bool Withdraw(Guid orderId, IViewManager viewManager, IOrder braratroOrder, ref SwipData storageData, string posName, out string message, string walletId, string phone, int availableBonuses, ref string text, ref int writeOffAmount, bool checkinModifierQuantity = false, Action<string> attemptPhase = null)
        {
            return WithdrawCore(orderId, viewManager, braratroOrder, ref storageData, posName, out message, walletId, phone, availableBonuses, ref text, ref writeOffAmount, checkinModifierQuantity, attemptPhase, false);
        }

        /// <summary>
        /// Returns false on every path that does not throw. On write-off it stores the amount and
        /// the recalculated loyalty response, for one order or for each open child of a split
        /// parent. On accrual it only informs the cashier and resets writeOffAmount to 0. A record
        /// still without a binding response at the end cancels the payment.
        /// </summary>
        private static bool WithdrawCore(Guid orderId, IViewManager viewManager, IOrder braratroOrder, ref SwipData storageData, string posName, out string message, string walletId, string phone, int availableBonuses, ref string text, ref int writeOffAmount, bool checkinModifierQuantity, Action<string> attemptPhase, bool bankExternalDiscount)
        {
            _logger.SignedInfo($"availableBonus={availableBonuses}, writeOffAmount={writeOffAmount}", "Withdraw");
            HashSet<Guid> childOrdersToCalculate = new HashSet<Guid>();
            message = null;
            Host.CheckinPrepaymentDetach.EnsureActive(storageData);

            var prepaymentWasCapped = false;
            // For a qualified modifier-quantity attempt, every split child's calculation is
            // verified first, and then the offered bonuses are capped for prepayment.
            if (checkinModifierQuantity && Host.CheckinPrepaymentDetach.IsQualifiedAttempt(orderId))
            {
                var singlePrepaymentWithoutSplit = (storageData?.parentOrderId != null)
                    || PluginContext.Operations.NeedToSplitOrderBeforePayment(braratroOrder).CheckSplitRequiredResult
                        == CheckSplitRequiredResult.CheckForSplit;
                if (storageData?.parentOrderId != null
                    && SyleLor.SplittedOrders.TryGetValue(
                        (Guid)storageData.parentOrderId, out var splitPrepaymentOrders))
                {
                    // Each split child's recorded calculation is checked against its current
                    // order.
                    foreach (var childOrderId in splitPrepaymentOrders)
                    {
                        var currentOrder = PluginContext.Operations.GetOrderById(childOrderId);
                        var recordedCalculation = SyleLor.Storage.GetData(childOrderId);
                        CheckinPrepaymentRules.EnsureCalculation(
                            currentOrder,
                            recordedCalculation);
                    }
                }

                var requestedBonuses = availableBonuses;
                availableBonuses = CheckinPrepaymentRules.CapRedemption(
                    braratroOrder,
                    storageData,
                    availableBonuses,
                    singlePrepaymentWithoutSplit);
                // A cap from a positive request down to zero, such as 50 to 0, switches the
                // no-bonus popup to the prepayment wording.
                prepaymentWasCapped = requestedBonuses > 0 && availableBonuses == 0;
            }

            if (storageData != null)
            {
                // The balance is refreshed from the stored identity, using the record's pos when
                // none is given.
                var getCustomerInfoResponse = SmartWalletClient.GetCustomerInfo(storageData.wallet_id, storageData.phone, posName ?? storageData.pos, out message);
                Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                using (Host.CheckinPrepaymentDetach.Publish(orderId))
                    storageData.balance_response = getCustomerInfoResponse;
            }

            if (storageData.balance_response != null)
            {
                // Split child records are passed to EarnedPointsDisplay along with the record. The
                // resulting text with name, balance and points to accrue prefixes the later popups
                // and returns to the caller.
                var splitOrders = storageData.parentOrderId == null ? null : SyleLor.SplittedOrders.TryGetValue(
                            (Guid)storageData.parentOrderId,
                            out HashSet<Guid> splitGuids) ? splitGuids.Select(id => SyleLor.Storage.GetData(id)) : null;
                var earnedPoints = EarnedPointsDisplay.ForOrder(
                    storageData,
                    splitOrders);

                text = $"Клиент: {storageData.balance_response.name}\r\n" +
                          $"Бонусов: {storageData.balance_response.balance}\r\n" +
                          $"Доступно к начислению: {earnedPoints}\r\n";
            }

            posName = posName ?? storageData?.pos;

            if (availableBonuses > 0)
            {
                // Without a view manager, the write-off path runs with the caller's writeOffAmount
                // and no prompts; otherwise the cashier chooses between write-off and accrual.
                if (viewManager == null || viewManager.ShowYesNoPopup(
                        "SELNOREN",
                        $"{text}Доступно к списанию: {availableBonuses}",
                        "Списать",
                        "Начислить"))
                {
                    if (viewManager != null)
                    {
                        // An empty input cancels. A result that is not a number counts as the full
                        // available amount, and larger entries are cut to it: with 120 available,
                        // entering 200 writes off 120.
                        var enterAmountResult = viewManager.ShowInputDialog("Списание бонусов", InputDialogTypes.Number, availableBonuses);
                        if (enterAmountResult == null && viewManager != null)
                            {
                                throw new PaymentActionCancelledException();
                            }
                            writeOffAmount = Math.Min(availableBonuses, (enterAmountResult as NumberInputDialogResult)?.Number ?? int.MaxValue);
                    }
                    Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                    if (checkinModifierQuantity && Host.CheckinPrepaymentDetach.IsQualifiedAttempt(orderId))
                    {
                        // For a qualified attempt, a negative amount is refused and the amount is
                        // capped again after the detachment check.
                        if (writeOffAmount < 0)
                        {
                            throw new PaymentActionFailedException(
                                "SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                        }

                        writeOffAmount = Math.Min(writeOffAmount, availableBonuses);
                    }

                    if (attemptPhase != null) attemptPhase("PointsDispatching");
                    Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                    // The requested amount is stored on the record before the remote
                    // recalculation.
                    storageData.write = writeOffAmount;
                    // A split parent gets one multi-calculation. Each child in Bill or New status
                    // then takes the response entry whose id equals its Selnoren order id; if none
                    // matches, it gets null.
                    if (storageData.parentOrderId != null &&
                        SyleLor.SplittedOrders.TryGetValue((Guid)storageData.parentOrderId, out var splitChildOrders) &&
                        splitChildOrders != null && splitChildOrders.Count > 0)
                    {
                        _logger.SignedInfo($"Selnoren order '{storageData.orderId}' with parent '{storageData.parentOrderId}'. Calculate multi loyalty. Points to redeem: {writeOffAmount}", braratroOrder, "Withdraw");
                        // A message from the multi-calculation aborts inside the publish scope
                        // before any child is changed.
                        var customerBindingsResponse = SmartWalletClient.LoyaltyMultiCalculations(storageData.parentOrderId.Value.ToString(), writeOffAmount, posName, out message);
                        Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                        using (Host.CheckinPrepaymentDetach.Publish(orderId))
                        {
                        if (!string.IsNullOrEmpty(message))
                        {
                            throw new PaymentActionFailedException(UiErrors.ToRussian(message));
                        }

                        foreach (var childOrderGuid in splitChildOrders)
                        {
                            var childOrder = PluginContext.Operations.TryGetOrderById(childOrderGuid);
                            // Only children still in Bill or New status with a stored record are
                            // updated.
                            if (childOrder != null && (childOrder.Status == OrderStatus.Bill || childOrder.Status == OrderStatus.New))
                            {
                                var childOrderData = SyleLor.Storage.GetData(childOrderGuid);
                                Host.CheckinPrepaymentDetach.EnsureActive(childOrderData);
                                if (childOrderData == null)
                                {
                                    _logger.SignedInfo($"Skip update child order '{childOrderGuid}' with new multi loyalty calculation result. Storage data not found", braratroOrder, "Withdraw");
                                    continue;
                                }
                                if (childOrdersToCalculate.Contains(childOrderGuid))
                                {
                                    _logger.SignedInfo($"Skip update child order '{childOrderGuid}' with new multi loyalty calculation result. Order already closed in selnoren", braratroOrder, "Withdraw");
                                    continue;
                                }

                                _logger.SignedInfo($"Update child order '{childOrderGuid}' with new multi loyalty calculation result", braratroOrder, "Withdraw");
                                childOrderData.phone = phone;
                                childOrderData.wallet_id = walletId;
                                childOrderData.manual = true;
                                childOrderData.manual_response = customerBindingsResponse.orders.FirstOrDefault(x => x.id == childOrderData.order.Id);
                                SyleLor.Storage.Save();
                            }
                        }

                        // The parent is then marked bound and handled, so FillChildOrdersData
                        // skips the group and later check-ins show the discounts-done popup. The
                        // record is re-read before full_sum is set.
                        SyleLor.MultiBindedOrders.Add(storageData.parentOrderId.Value);
                        SyleLor.SplitHandledOrders.Add(storageData.parentOrderId.Value);
                        storageData = SyleLor.Storage.GetData(orderId);
                        storageData.full_sum = braratroOrder.FullSum;
                        }
                    }
                    else
                    {
                        // A single order keeps the previous response so VerifyRedemption can
                        // compare it with the new one. A missing response, or an outcome flagged
                        // unknown, stops the payment with a message that forbids repeating the
                        // write-off.
                        var previousWriteoffResponse = storageData.manual_response;
                        var setWriteoffResponse = SmartWalletClient.SetWriteOiffAmount(storageData.order.Id, writeOffAmount, posName, out message, checkinModifierQuantity, bankExternalDiscount);
                        Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                        using (Host.CheckinPrepaymentDetach.Publish(orderId))
                        {
                            if (setWriteoffResponse == null || storageData.loyalty_outcome_unknown)
                            {
                                throw new PaymentActionFailedException(
                                    "SelnoRen: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                            }
                            storageData.manual_response = setWriteoffResponse;
                            storageData.full_sum = braratroOrder.FullSum;
                            CheckinPrepaymentRules.VerifyRedemption(braratroOrder, storageData, previousWriteoffResponse, writeOffAmount);}
                    }

                    return false;
                }
            }

            // With nothing to write off, the cashier is told bonuses will be accrued, with a
            // prepayment-specific text when the cap removed them.
            if (availableBonuses == 0 && viewManager != null)
            {
                viewManager.ShowClosePopup(
                    "SELNOREN",
                    $"{text}{(prepaymentWasCapped ? "При предоплате списание баллов для этого расчёта недоступно. Можно продолжить с начислением баллов." : "Нет бонусов доступных для списания. Бонусы будут начислены автоматически (если они доступны)")}",
                "Начислить");
            }

            if (Settings.Default.show_notification_window && viewManager != null)
            {
                viewManager.ShowOkPopup("SELNOREN", "Будут начислены бонусы");
            }

            // Reaching accrual also marks a split parent as handled.
            if (storageData.parentOrderId != null
                && SyleLor.SplittedOrders.TryGetValue((Guid)storageData.parentOrderId, out var handledChildOrders)
                && handledChildOrders != null && handledChildOrders.Count > 0)
            {
                SyleLor.SplitHandledOrders.Add((Guid)storageData.parentOrderId);
            }
            // writeOffAmount returns to the caller as 0 on the accrual path.
            writeOffAmount = 0;

            if (storageData == null || storageData.manual_response == null)
            {
                throw new PaymentActionCancelledException();
            }

            return false;
        }

        /// <summary>
        /// Public entry without a split-group persistence store.
        /// </summary>
        public static SwipData FillChildOrdersData(Guid orderId, IOrder braratroOrder, string posName, ref string message, string walletId, string phone)
        {
            return FillChildOrdersData(orderId, braratroOrder, posName, ref message, walletId, phone, null);
        }

        /// <summary>
        /// Binds the customer to every child of a split parent once. When the parent is not yet
        /// multi-bound, one multi-binding request fills each child record with the identity and the
        /// response entry whose id matches its Selnoren order id, and the parent is marked bound.
        /// Returns the order's own record (unchanged when no group applies), or null when the
        /// request reports a message. Records come from the persistence store when one is given.
        /// </summary>
        internal static SwipData FillChildOrdersData(Guid orderId, IOrder braratroOrder, string posName, ref string message, string walletId, string phone, SplitGroupPersistence persistence)
        {
            Host.CheckinPrepaymentDetach.EnsureActive(orderId);
            var storageData = (persistence?.Store ?? SyleLor.Storage).GetData(orderId);

            if (storageData != null && storageData.parentOrderId != null &&
                !SyleLor.MultiBindedOrders.Contains((Guid)storageData.parentOrderId) &&
                SyleLor.SplittedOrders.TryGetValue((Guid)storageData.parentOrderId, out HashSet<Guid> childOrderGuids) &&
                childOrderGuids != null && childOrderGuids.Count > 0)
            {
                // The persistence store, when given, is told which children the group holds before
                // the request.
                persistence?.RequireChildren(childOrderGuids);
                _logger.SignedInfo($"Selnoren order '{storageData.orderId}' with parent '{storageData.parentOrderId}'. Get customer multi bindings for child orders", braratroOrder, "FillChildOrdersData");
                var customerBindingsResponse = SmartWalletClient.GetCustomerMultiBindings(walletId, phone, posName, (Guid)storageData.parentOrderId, out message, persistence);
                Host.CheckinPrepaymentDetach.EnsureActive(storageData);
                using (Host.CheckinPrepaymentDetach.Publish(orderId))
                {
                if (!string.IsNullOrEmpty(message))
                {
                    return null;
                }

                foreach (var childOrderGuid in childOrderGuids)
                {
                    var childOrderData = (persistence?.Store ?? SyleLor.Storage).GetData(childOrderGuid);
                    Host.CheckinPrepaymentDetach.EnsureActive(childOrderGuid);
                    // A child closed before its Selnoren order was created has no stored record
                    // and is skipped.
                    if (childOrderData == null)
                    {
                        continue;
                    }
                    childOrderData.phone = phone;
                    childOrderData.wallet_id = walletId;
                    childOrderData.manual = true;
                    childOrderData.manual_response = customerBindingsResponse.orders.FirstOrDefault(x => x.id == childOrderData.order.Id);
                    SplitGroupPersistence.SaveRecord(persistence, childOrderData);
                }

                // Marking the parent keeps a second call from binding the group again.
                SyleLor.MultiBindedOrders.Add((Guid)storageData.parentOrderId);
                }
            }

            return storageData;
        }

        /// <summary>
        /// Public entry without a split-group persistence store.
        /// </summary>
        public static bool CheckForSplittedOrderAndCreate(Guid orderId, IUser cashier, ref string message, ref string shortCode, ref bool paid, string walletId, string phone, bool checkinModifierQuantity = false)
        {
            return CheckForSplittedOrderAndCreate(orderId, cashier, ref message, ref shortCode, ref paid, walletId, phone, checkinModifierQuantity, null);
        }

        internal static bool CheckForSplittedOrderAndCreate(Guid orderId, IUser cashier, ref string message, ref string shortCode, ref bool paid, string walletId, string phone, bool checkinModifierQuantity, SplitGroupPersistence persistence)
        {
            // This path never uses the initial-checkin variant.
            return CheckForSplittedOrderAndCreateCore(orderId, cashier, ref message, ref shortCode, ref paid, walletId, phone, checkinModifierQuantity, persistence, false);
        }

        /// <summary>
        /// If the order is a split child (and a persistence store is given or the unified reset
        /// does not permit it), creates a Selnoren order for each child of its parent in Bill or
        /// New status and stores wallet and phone on each. Otherwise it creates one order, using
        /// the initial-checkin variant when asked.
        /// </summary>
        private static bool CheckForSplittedOrderAndCreateCore(Guid orderId, IUser cashier, ref string message, ref string shortCode, ref bool paid, string walletId, string phone, bool checkinModifierQuantity, SplitGroupPersistence persistence, bool initialCheckin, string initialCheckinPos = null, bool bankModifierQuantity = false)
        {
            Host.CheckinPrepaymentDetach.EnsureActive(orderId);
            // The split path applies to a known child order when a persistence store is given or
            // the unified reset does not permit the order. Every child of its parent in Bill or
            // New status then gets its own Selnoren order. The first failed creation returns false
            // at once, leaving earlier children's records as saved. initialCheckin and its pos
            // play no part on this path.
            if ((persistence != null
                    || !Host.UnifiedPrepaymentReset.Permits(orderId))
                && SyleLor.SplittedChildOrders.TryGetValue(orderId, out Guid parentOrderGuid))
            {
                if (SyleLor.SplittedOrders.TryGetValue(parentOrderGuid, out HashSet<Guid> childOrderGuids)
                    && childOrderGuids != null && childOrderGuids.Count > 0)
                {
                    persistence?.RequireChildren(childOrderGuids);
                    foreach (var childOrderId in childOrderGuids)
                    {
                        var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);
                        if (childOrder != null && (childOrder.Status == OrderStatus.Bill || childOrder.Status == OrderStatus.New))
                        {
                            _logger.SignedInfo($"Create child selnoren order from parent order '{parentOrderGuid}'", childOrder, "CheckForSplittedOrderAndCreate");
                            Host.CheckinPrepaymentDetach.EnsureActive(childOrderId);
                            // message, paid and shortCode end up holding the values from the last
                            // child created.
                            var childSelnorenOrderId = SmartWalletClient.CreateOrder(childOrderId, cashier, out message, out paid, out shortCode, "", false, true, parentOrderGuid, checkinModifierQuantity, persistence, bankModifierQuantity);
                            Host.CheckinPrepaymentDetach.EnsureActive(childOrderId);
                            using (Host.CheckinPrepaymentDetach.Publish(childOrderId))
                            {
                                if (childSelnorenOrderId == null)
                                {
                                    return false;
                                }

                                var childOrderStorageData = (persistence?.Store ?? SyleLor.Storage).GetData(childOrderId);
                                // Each created child record gets the identity entered at check-in
                                // and is saved through the persistence store when one is given.
                                childOrderStorageData.phone = phone;
                                childOrderStorageData.wallet_id = walletId;
                                SplitGroupPersistence.SaveRecord(persistence, childOrderStorageData);
                            }
                        }
                        else
                        {
                            _logger.SignedInfo($"Skip create child selnoren order for parent order '{parentOrderGuid}'", childOrder, "CheckForSplittedOrderAndCreate");
                        }
                    }
                }
                else
                {
                    // A parent without children still reports an empty child set to the store and
                    // counts as success.
                    persistence?.RequireChildren(null);
                }

                return true;
            }

            // An order outside a split group gets one Selnoren order, ordinary or initial-checkin;
            // a null id from either call means failure, with the reason in message.
            persistence?.RequireChildren(null);
            string createdOrderId;
            if (!initialCheckin)
            {
                createdOrderId = SmartWalletClient.CreateOrder(orderId, cashier, out message, out paid, out shortCode, "", false, true, null, checkinModifierQuantity, bankModifierQuantity);
            }
            else
            {
                createdOrderId = SmartWalletClient.CreateInitialCheckinOrder(
                        orderId,
                        cashier,
                        out message,
                        out paid,
                        out shortCode,
                        checkinModifierQuantity,
                        initialCheckinPos);
            }
            Host.CheckinPrepaymentDetach.EnsureActive(orderId);
            if (createdOrderId == null)
            {
                return false;
            }
            return true;
        }
    }
}
