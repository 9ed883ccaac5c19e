/*
 * Guards an order's entry points against a customer rebind that the journal records as unfinished,
 * and gathers the new identity and points for a rebind. Check reads the order's raw journal entry.
 * An absent or completed entry lets the caller go on; otherwise a reset routine runs, and its
 * outcome either returns or throws. EntryException tells the caller whether a fresh Check-in is
 * offered, and NativeOnlyExit hands back an order that may continue without the plugin.
 * CheckinRebindIntent and CheckinRebindPart are the JSON-serialised rebind state that Points and
 * the journal read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.UI;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class CheckinRebindGuard
    {
        /// <summary>
        /// A missing entry makes the null-conditional yield null, and null == false is false, so
        /// only an existing entry with Completed false counts as pending.
        /// </summary>
        internal static bool IsPending(Guid orderId) => CheckinRebindJournal.Current
            .Find(orderId)?.Completed == false;
        /// <summary>
        /// With preserveProtectedFlow false, a journal read failure propagates unchanged and every
        /// unresolved outcome throws EntryException instead of returning false.
        /// </summary>
        internal static void EnsureReady(Guid orderId, string stage)
        {
            Check(orderId, stage, false, out _);
        }
        /// <summary>
        /// Passes the caller's intent as expected, so Check throws a non-reset EntryException
        /// unless the stored entry has the same Generation, RootId and Owner and is still
        /// incomplete; this stage name has no local exit in LocalExit.
        /// </summary>
        internal static void EnsureEndedAttemptReady(Guid orderId, CheckinRebindIntent expected)
        {
            Check(orderId, "rebind-failed-after-permit", false, out _, expected: expected);
        }
        /// <summary>
        /// Returns true when the order is clear and false when it is still blocked but no exception
        /// was chosen, for example an Unknown reset outcome with no local exit.
        /// </summary>
        internal static bool BeforeEntry(Guid orderId, string stage)
        {
            return Check(orderId, stage, true, out _);
        }
        internal static bool BeforeEntry(Guid orderId, string stage, out CheckinRebindIntent observed)
        {
            return Check(orderId, stage, true, out observed);
        }
        /// <summary>
        /// Lets a native action skip the reset: Check returns false when NativeExit accepts the
        /// order, or throws NativeOnlyExit when the journal is unreadable.
        /// </summary>
        internal static bool BeforeNativeEntry(Guid orderId, string stage)
        {
            return Check(orderId, stage, true, out _, nativeAction: true);
        }
        /// <summary>
        /// Returns the order only when it is not stale, is detached, was found under the same id
        /// and passes both CashierFreedom checks; otherwise returns null.
        /// </summary>
        private static IOrder? NativeExit(Guid id, bool unreadable = false)
        {
            if (OrdinaryCheckinReentry.Stale(id) || !CheckinPrepaymentDetach.IsDetached(id)) return null;
            var op = PluginContext.Operations;
            var order = op.TryGetOrderById(id);
            if (order == null || order.Id != id) return null;
            // Only when the journal is unreadable it also requires status New or Bill, no fiscal
            // receipts, configured Discount, Bonus and DiscountType, and no prepay, locally
            // fiscalised, discount or bonus payment or discount; the null checks short-circuit
            // before the lambdas read the Id values.
            if (unreadable && ((order.Status != OrderStatus.New
                && order.Status != OrderStatus.Bill) || order.IsFiscalizedBeforePayment
                || order.FiscalChequeNumbers.Any()
                || SyleLor.Discount == null || SyleLor.Bonus == null || SyleLor.DiscountType == null
                || order.Payments.Any(x => x.IsPrepay || x.IsFiscalizedLocally
                    || x.Type.Id == SyleLor.Discount.Id || x.Type.Id == SyleLor.Bonus.Id)
                || order.PaymentDiscounts.Any(x => x.Discount.DiscountPaymentItem.Type.Id == SyleLor.Discount.Id
                    || x.Discount.DiscountPaymentItem.Type.Id == SyleLor.Bonus.Id))) return null;
            if (!CashierFreedom.ConfirmNativeExit(order, op)
                || !CashierFreedom.OrdinarySplitProjectionAbsent(order)) return null;
            return order;
        }
        /// <summary>
        /// Reset true gives the message offering another Check-in or continuing without SWiP; false
        /// warns that the rebind is unfinished and the order must not be paid yet.
        /// </summary>
        internal sealed class EntryException : OperationCanceledException
        {
            internal readonly bool Reset;
            internal EntryException(bool reset, string? message = null) : base(message ??
                (reset
                    ? "Не удалось рассчитать SWiP. Нажмите Check-in ещё раз или продолжите без SWiP"
                    : "SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для " +
                      "проверки состояния; до подтверждения результата не оплачивайте заказ."))
            { Reset = reset; }
        }
        /// <summary>
        /// Carries the order accepted by NativeExit so the caller can continue natively when the
        /// journal cannot be read.
        /// </summary>
        internal sealed class NativeOnlyExit : Exception
        {
            internal readonly IOrder Current;
            internal NativeOnlyExit(IOrder current)
            { Current = current; }
        }

        /// <summary>
        /// Returns true when the order may proceed, false when a protected flow should stop
        /// quietly, and throws for every other outcome.
        /// </summary>
        private static bool Check(
            Guid orderId,
            string stage,
            bool preserveProtectedFlow,
            out CheckinRebindIntent observed,
            bool nativeAction = false,
            CheckinRebindIntent expected = null)
        {
            UnifiedPrepaymentReset.RebindResetResult result;
            try
            {
                // Only the exact unreadable-journal message is caught, and only for protected
                // flows; other exceptions and non-protected callers see the original failure.
                observed = CheckinRebindJournal.Current.FindRaw(orderId);
            }
            catch (InvalidOperationException ex) when (preserveProtectedFlow
                && ex.Message == "SWiP: журнал операций недоступен или повреждён. " +
                    "Операция остановлена; обратитесь в поддержку.")
            {
                if (nativeAction)
                {
                    var stale = NativeExit(orderId, true);
                    if (stale != null) throw new NativeOnlyExit(stale);
                }
                // A successful local reset quarantines the unreadable entry and asks for a fresh
                // Check-in; if the local reset fails, the original exception is rethrown.
                if (LocalExit(orderId, stage, "journal-unreadable"))
                {
                    CheckinRebindJournal.Current.QuarantineUnreadable(orderId);
                    throw new EntryException(true);
                }
                throw;
            }
            // A null observed entry fails the Generation comparison, so an expected intent with no
            // stored entry also throws.
            if (expected != null && (observed?.Generation != expected.Generation
                || observed.RootId != expected.RootId || observed.Owner != expected.Owner
                || observed.Completed)) throw new EntryException(false);
            // Absent or completed entries need no recovery.
            if (observed?.Completed ?? true) return true;
            // Native actions on an order NativeExit accepts stop here, so no reset runs for them.
            if (nativeAction && NativeExit(orderId) != null) return false;
            // Interrupted rebinds reset without an intent, ended attempts reset against the
            // expected one.
            result = expected == null
                ? UnifiedPrepaymentReset.ResetInterruptedRebind(
                    orderId, PluginContext.Operations, stage)
                : UnifiedPrepaymentReset.ResetEndedRebind(
                    orderId, PluginContext.Operations, stage, expected);
            // Logs a 12-character prefix of the hash of the order id in N format rather than the
            // id itself.
            SafeLog.Info("SWIP-REBIND stage=" + stage + " outcome=" + result
                + " operation=" + AtomicJsonFile.Hash(
                    orderId.ToString("N")).Substring(0, 12));
            switch (result)
            {
                // Nothing left to recover, so observed is cleared and the caller proceeds.
                case UnifiedPrepaymentReset.RebindResetResult.AlreadyRetired:
                case UnifiedPrepaymentReset.RebindResetResult.NotFound:
                    observed = null; return true;
                // The rebind was undone or partly cleaned, so the user is asked to start Check-in
                // again.
                case UnifiedPrepaymentReset.RebindResetResult.Released:
                case UnifiedPrepaymentReset.RebindResetResult.CleanupIncomplete:
                    throw new EntryException(true);
                // Another operation holds the order; the non-reset exception carries a retry
                // message.
                case UnifiedPrepaymentReset.RebindResetResult.Busy:
                    throw new EntryException(false,
                        "SWiP: операция по этому заказу ещё выполняется. Повторите через несколько секунд.");
                // Only protected flows attempt a local exit, and on success the observed entry is
                // retired before the reset exception.
                case UnifiedPrepaymentReset.RebindResetResult.Unknown:
                    if (preserveProtectedFlow && LocalExit(orderId, stage, "unknown-shape"))
                    {
                        CheckinRebindJournal.Current.TryRetireAfterLocalExit(observed);
                        throw new EntryException(true);
                    }
                    break;
            }
            // Unknown without a local exit falls through: protected callers get false, others an
            // exception.
            if (preserveProtectedFlow) return false;
            throw new EntryException(false);
        }
        /// <summary>
        /// Maps four stages to local exit names; any other stage, a reset that reports not done, or
        /// any exception returns false.
        /// </summary>
        private static bool LocalExit(Guid orderId, string stage, string reason)
        {
            var exit = stage == "checkin-entry" ? "checkin"
                : stage == "payment-navigation" ? "payment-entry"
                : stage == "before-payment" ? "before-payment"
                : stage == "before-bill" ? "before-bill" : null;
            if (exit == null) return false;
            try
            {
                var done = UnifiedPrepaymentReset.ResetLocalOnly(
                    orderId, PluginContext.Operations, exit);
                SafeLog.Info("SWIP-REBIND stage=" + stage + " reason=" + reason
                    + " outcome=r01-reset done=" + done + " operation="
                    + AtomicJsonFile.Hash(orderId.ToString("N")).Substring(0, 12));
                return done;
            }
            catch { return false; }
        }
    }
    internal static class CheckinRebindIdentity
    {
        /// <summary>
        /// Offers only the formats enabled in settings; with exactly one the chooser is skipped,
        /// with none it throws, and an index outside the list cancels the payment action.
        /// </summary>
        internal static (string? Wallet, string? Phone) Read(IViewManager view)
        {
            var formats = new List<string>();
            if (Properties.Settings.Default.enableWalletIdentityNew) formats.Add("Wallet");
            if (Properties.Settings.Default.enablePhoneIdentityNew) formats.Add("Телефон");
            if (formats.Count == 0)
                throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. " +
                    "Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var format = formats.Count == 1 ? 0 : view.ShowChooserPopup(
                "swip - выберите формат", formats);
            if (format < 0 || format >= formats.Count)
                throw new PaymentActionCancelledException();
            return Read(view, formats[format] == "Телефон");
        }
        /// <summary>
        /// The input dialog for one format already chosen: a phone when phone is true, otherwise a
        /// wallet id.
        /// </summary>
        internal static (string? Wallet, string? Phone) Read(IViewManager view, bool phone)
        {
            var result = view.ShowExtendedInputDialog(phone ? "Введите телефон" : "Введите Wallet Id",
                "", phone ? new ExtendedInputDialogSettings {
                    EnablePhone = true, EnableCardSlider = true,
                    TabTitlePhone = "Телефон" } : new ExtendedInputDialogSettings {
                    EnableBarcode = true, EnableCardSlider = true,
                    TabTitleBarcode = "Wallet ID" });
            // The result type matches the chosen tab; a card swipe's Track2 is the fallback when
            // that type is absent.
            var raw = phone ? (result as PhoneInputDialogResult)?.PhoneNumber
                : (result as BarcodeInputDialogResult)?.Barcode;
            raw ??= (result as CardInputDialogResult)?.Track2;
            if (string.IsNullOrWhiteSpace(raw)) throw new PaymentActionCancelledException();
            raw = raw.Trim();
            if (phone)
            {
                // A leading '+' is allowed but not kept in the check: "+123" checks "123" and
                // returns "+123"; "+" alone or any non-digit cancels.
                var number = raw.TrimStart('+');
                if (number.Length == 0 || !number.All(char.IsDigit))
                    throw new PaymentActionCancelledException();
                return (null, raw);
            }
            // The wallet must parse as a positive long, so "0" or "abc" cancels; the trimmed text
            // is returned, not the parsed value.
            if (!long.TryParse(raw, out var wallet) || wallet <= 0)
                throw new PaymentActionCancelledException();
            return (raw, null);
        }
        /// <summary>
        /// Returns the points to spend, or 0 meaning accrue, summing availablePoints over each
        /// part's Next data; earned points use the first part, plus all parts when there are
        /// several.
        /// </summary>
        internal static int Points(IViewManager view, CheckinRebindIntent intent)
        {
            var olds = intent.Parts.Select(x => x.Next).ToArray();
            var available = olds.Sum(x => x.manual_response?.pointCalcResult?.availablePoints ?? 0);
            var earned = EarnedPointsDisplay.ForOrder(olds[0], olds.Length == 1 ? null : olds);
            var message = "Доступно к начислению: " + earned + "\r\n" +
                "Доступно к списанию: " + available;
            if (intent.Balance != null) message = "Клиент: " + intent.Balance.name +
                "\r\nБонусов: " + intent.Balance.balance + "\r\n" + message;
            // Choosing spend opens a number input prefilled with the available total; a value
            // below 0 or above that total throws.
            if (available > 0 && view.ShowYesNoPopup("SWIP", message, "Списать", "Начислить"))
            {
                var response = view.ShowInputDialog("Списание бонусов",
                    InputDialogTypes.Number, available);
                if (!(response is NumberInputDialogResult number))
                    throw new PaymentActionCancelledException();
                if (number.Number < 0 || number.Number > available)
                    throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. " +
                        "Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                return number.Number;
            }
            // With nothing to spend the user only sees a close popup; declining to spend skips it
            // and goes straight to the optional notification.
            if (available == 0) view.ShowClosePopup("SWIP", message +
                "\r\nНет бонусов доступных для списания. Бонусы будут начислены автоматически " +
                "(если они доступны)", "Начислить");
            if (Properties.Settings.Default.show_notification_window)
                view.ShowOkPopup("SWIP", "Будут начислены бонусы");
            return 0;
        }
    }
    /// <summary>
    /// Journal record of one rebind, compared in Check by Generation, RootId, Owner and Completed;
    /// the Recovered ids are left out of the JSON when null.
    /// </summary>
    internal sealed class CheckinRebindIntent
    {
        public long Revision { get; set; }
        public int Schema { get; set; } = 1;
        public Guid RootId { get; set; }
        public Guid Generation { get; set; }
        public Guid Owner { get; set; }
        public Guid? ServerGroupRef { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? RecoveredCashierId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? RecoveredDiscountType { get; set; }
        public List<Guid> AffectedIds { get; set; } = new List<Guid>();
        public string? Phone { get; set; }
        public string? Wallet { get; set; }
        public string Stage { get; set; }
        public bool Completed { get; set; }
        public bool CompletionObserved { get; set; }
        public bool Conflict { get; set; }
        public bool BindStarted { get; set; }
        public bool Bound { get; set; }
        public int? Points { get; set; }
        public bool CalculationStarted { get; set; }
        public bool Calculated { get; set; }
        public bool NativeVerified { get; set; }
        public bool Published { get; set; }
        public GetCustomerInfoResponse? Balance { get; set; }
        public PrebillGroup? OldPrebill { get; set; }
        public PrebillGroup? Successor { get; set; }
        /// <summary>
        /// Parts is initialised non-empty-safe as an empty list, but Points reads Parts[0] and so
        /// needs at least one part.
        /// </summary>
        public List<CheckinRebindPart> Parts { get; set; } = new List<CheckinRebindPart>();
    }
    /// <summary>
    /// Per-order slice of a rebind holding the old and next SWiP data, the request and the cancel
    /// and create progress flags.
    /// </summary>
    internal sealed class CheckinRebindPart
    {
        public Guid NativeId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? RecoveredPointOfSaleId { get; set; }
        public string BasketHash { get; set; }
        /// <summary>
        /// Both scope hashes are omitted from the JSON when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? PointsOnlyTwoPosScopeHash { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? NumericTwoPosNativeScopeHash { get; set; }
        public string RouteHash { get; set; }
        public SwipData Old { get; set; }
        public SwipData Next { get; set; }
        public Order Request { get; set; }
        public bool Positional { get; set; }
        public bool BillCanceled { get; set; }
        public bool CancelStarted { get; set; }
        public bool Canceled { get; set; }
        public OperationRecord? CancelReceipt { get; set; }
        public bool CreateStarted { get; set; }
        public bool Created { get; set; }
        public bool Applied { get; set; }
    }
}
