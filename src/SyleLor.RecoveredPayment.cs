/*
 * Decides whether an order restored from an interrupted multi-merchant split check-in may be paid
 * natively, must first leave the plugin's discount through a selected exit, or must be blocked.
 * ObservePendingRecoveredPayment classifies an order against its rebind intent and records
 * per-storage sale fences keyed by the intent generation. OfferRecoveredPendingExit and
 * TryExitPendingRecoveredCashier carry out the cashier-facing exit. RequireRecoveredOldDiscounts,
 * ObserveRecoveredClosedOrder and ValidateNativeExitQuote throw OperationCanceledException to stop
 * payment when state has drifted. Several paths re-read Storage or the intent after their checks,
 * so a replacement made in between is refused rather than acted on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SwipDTO;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>,
        IObserver<EntityChangedEventArgs<IOrder>>, IObserver<ValueTuple<IOrder, IUser>>
    {
        /// <summary>
        /// Classifies one native order of a recovered intent. NotApplicable means the intent
        /// belongs to another cashier order, Protected blocks payment, NeedsSelectedExit asks for
        /// an exit first, AmountChanged reports a different total, and NativeOnly allows native
        /// payment. When nativeSettlement is true, a NativeOnly result also fences the sale and
        /// stores the intent generation.
        /// </summary>
        private static RecoveredSplitPayment ObservePendingRecoveredPayment(ListStorage<SwipData> owner,
            CheckinRebindIntent intent, Guid id, IOperationService operations,
            IReadOnlyCollection<IPaymentItem> payments, IOrder observedOrder, bool nativeSettlement, bool afterFiscal,
            bool retainUnresolvedClose = false)
        {
            // Only the order the intent names as its recovered cashier is judged; every other id
            // is left to other logic.
            if (intent.RecoveredCashierId != id) return RecoveredSplitPayment.NotApplicable;
            RecoveredMappingState mapping = CurrentRecoveryMapping(owner, intent);
            // A conflicting mapping, or an intent owned by another terminal, can never be settled
            // here.
            if (mapping == RecoveredMappingState.Conflicting || operations.GetHostTerminal().Id != intent.Owner)
                return RecoveredSplitPayment.Protected;
            // Single throws unless the intent holds exactly one part for this native id.
            CheckinRebindPart part = intent.Parts.Single(x => x.NativeId == id);
            // The stored route hash must still match the old part's point of sale, so a restored
            // part whose route was altered is refused.
            if (!OrdinaryRestoredPart(part.Old) || part.RouteHash != CheckinRebindGroups.RouteHash(part.Old.pos))
                return RecoveredSplitPayment.Protected;
            IOrder native = operations.TryGetOrderById(id);
            // Every condition must hold, or the method falls through to Protected: same root, an
            // open or closed non-prepaid order, only ordinary tenders, and, if closed, at least
            // one payment. The plugin discount type must also still match the intent and the
            // configured name.
            if (native != null && native.Id == id && native.ParentOrderId == intent.RootId &&
                (native.Status == OrderStatus.New || native.Status == OrderStatus.Bill ||
                 native.Status == OrderStatus.Closed) &&
                !native.IsFastFoodOrder && !native.WasPrepaid && native.PaymentDiscounts.Count == 0 &&
                native.Payments.All(OrdinaryRestoredTender) &&
                (payments == null || payments.All(OrdinaryRestoredTender)) &&
                (native.Status != OrderStatus.Closed || native.Payments.Count != 0) &&
                (!retainUnresolvedClose || IsSettledRecoveredClose(native)) &&
                MatchesRecoveredLiveRoute(native, operations, part.Old.pos, part.RecoveredPointOfSaleId) &&
                DiscountType?.Id == intent.RecoveredDiscountType.Value &&
                DiscountType.Name == Settings.Default.discount_type && native.AppliedDiscounts != null &&
                native.AppliedDiscounts.All(x => x?.Discount?.DiscountType != null)) {
                // A non-null epoch means the cashier already chose the selected exit for this
                // order.
                Guid? selectedEpoch = Host.CashierFreedom.SelectedExitEpoch(id);
                bool selected = selectedEpoch != null;
                ConcurrentDictionary<Guid, Guid> sales = recoveredSaleFences.GetOrCreateValue(owner);
                // A sale counts as bound only when the fence stored for this id carries this
                // intent's generation; a fence from an older intent does not count.
                bool bound = sales.TryGetValue(id, out Guid generation) && generation == intent.Generation;
                // Example: a closed order with one payment and no bound fence is fiscal-capable
                // only when afterFiscal is true.
                bool fiscalCapable = native.Payments.Count != 0 && (bound || afterFiscal && native.Status == OrderStatus.Closed);
                // An order fiscalized before payment, or carrying cheque numbers, is refused
                // unless that fiscal state can be attributed to this recovered sale.
                if ((native.IsFiscalizedBeforePayment || native.FiscalChequeNumbers.Any()) && !fiscalCapable)
                    return RecoveredSplitPayment.Protected;
                IReadOnlyList<IAppliedDiscountItem> discounts = native.AppliedDiscounts;
                // After a selected exit the discount must be gone entirely; without one, the old
                // split discount must still be in place.
                bool oldDiscount = selected
                    ? !discounts.Any(x => x.Discount.DiscountType.Id == intent.RecoveredDiscountType)
                    : MatchesRecoveredSplitDiscount(part.Old, native, intent.RecoveredDiscountType.Value, true);
                // The discount matches neither state, so the order is recoverable only if a
                // calculated next split is what is now applied.
                if (!oldDiscount) {
                    if (!intent.Calculated || part.Next == null ||
                        !MatchesRecoveredSplitDiscount(part.Next, native, intent.RecoveredDiscountType.Value, false))
                        return RecoveredSplitPayment.Protected;
                    return RecoveredSplitPayment.NeedsSelectedExit;
                }

                // Without a readable mapping, only a cashier who already chose the exit can go on.
                if (mapping == RecoveredMappingState.Unavailable && !selected)
                    return RecoveredSplitPayment.NeedsSelectedExit;
                if (nativeSettlement && !RecoveredNativeAmountMatches(native, observedOrder, payments))
                    return RecoveredSplitPayment.AmountChanged;
                // Without native settlement nothing needs fencing. Otherwise the plain fence is
                // tried first, and the selected-exit fence only after the host confirms that exit.
                bool fenced = !nativeSettlement
                    || RecoveredSplitRebind.FenceNativeSale(owner, intent, false)
                    || (selected
                        && Host.CashierFreedom.ConfirmNativeSelectedExit(native, operations)
                        && RecoveredSplitRebind.FenceNativeSale(owner, intent, true));
                // The mapping is re-read because fencing may run while another path changes it,
                // and a conflict found now still blocks payment.
                if (CurrentRecoveryMapping(owner, intent) == RecoveredMappingState.Conflicting || !fenced)
                    return RecoveredSplitPayment.NeedsSelectedExit;
                if (nativeSettlement) sales[id] = intent.Generation;
                // A closed order ends the native sale, so its fence is dropped to keep the
                // dictionary from holding finished ids.
                if (native.Status == OrderStatus.Closed) {
                    RecoveredSplitRebind.FinishNativeSale(owner, intent.RootId, id);
                    sales.TryRemove(id, out _);
                }

                return RecoveredSplitPayment.NativeOnly;
            }

            return RecoveredSplitPayment.Protected;
        }

        /// <summary>
        /// Turns a blocking classification of a closed order into a cancelled operation, so the
        /// caller stops before payment; other results are returned unchanged.
        /// </summary>
        private static RecoveredSplitPayment ObserveRecoveredClosedOrder(Guid id) {
            RecoveredSplitPayment result = ObserveRecoveredSplitPayment(id, PluginContext.Operations,
                null, null, false, true, true);
            if (result == RecoveredSplitPayment.Protected || result == RecoveredSplitPayment.NeedsSelectedExit)
                throw new System.OperationCanceledException("SWiP: перепривязка покупателя не завершена. " +
                    "Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            return result;
        }

        /// <summary>
        /// Throws when an open order's live total no longer matches the quote the cashier saw.
        /// Orders that are not New or Bill, or payment lists with a prepayment-linked item, are
        /// skipped.
        /// </summary>
        private static void ValidateNativeExitQuote(IOrder observed, IOrder current,
            IReadOnlyCollection<IPaymentItem> payments = null) {
            if (observed.Status != OrderStatus.New && observed.Status != OrderStatus.Bill ||
                payments?.Any(x => x?.Status == PaymentStatus.LinkedToOrderPaymentsPrepayment) == true) return;
            // A vanished order always fails. An order that has moved past New or Bill is not
            // compared.
            if (current == null ||
                ((current.Status == OrderStatus.New || current.Status == OrderStatus.Bill) &&
                 !RecoveredNativeAmountMatches(current, observed, ResetQuoteTender(observed, current, payments))))
                throw new System.OperationCanceledException("Сумма заказа обновлена. Подтвердите оплату по актуальной сумме.");
        }

        /// <summary>
        /// Builds the tender list used for the amount check. It returns null when there is nothing
        /// but prepayments; otherwise it appends the order's added prepayments that the list lacks,
        /// matched by Id. Example: payments [cash A] and current prepay P with status Added give
        /// [A, P].
        /// </summary>
        private static IReadOnlyCollection<IPaymentItem> ResetQuoteTender(IOrder observed, IOrder current,
            IReadOnlyCollection<IPaymentItem> payments) {
            if (payments == null || payments.Count == 0 || payments.All(x => x?.IsPrepay == true)) return null;
            // The current order's payments are used first, then the observed order's, then an
            // empty set.
            return payments.Concat((current?.Payments ?? observed?.Payments ?? Array.Empty<IPaymentItem>())
                .Where(x => x != null && x.IsPrepay && x.Status == PaymentStatus.Added &&
                    payments.All(p => p?.Id != x.Id))).ToList();
        }

        /// <summary>
        /// True only when the unshown classifier reports NativeOnly.
        /// </summary>
        internal static bool IsRecoveredNativeCheque(Guid id, IOperationService operations, bool afterFiscal) {
            return ObserveRecoveredSplitPayment(id, operations, null, null, false, afterFiscal, false) ==
                RecoveredSplitPayment.NativeOnly;
        }

        /// <summary>
        /// On any exception the answer falls back to retainUnresolvedClose, so callers that keep
        /// unresolved closes treat a failed lookup as still pending.
        /// </summary>
        internal static bool IsPendingRecoveredCashier(Guid id, bool retainUnresolvedClose = false) {
            try {
                ListStorage<SwipData> owner = Storage;
                return Settings.Default.use_multimerchants && owner != null &&
                    FindRecoveredIntent(owner, id, null, retainUnresolvedClose)?.RecoveredCashierId == id;
            } catch {
                return retainUnresolvedClose;
            }
        }

        /// <summary>
        /// Returns false when nothing is pending for this cashier order. Otherwise it tries the
        /// exit without a confirmation popup. If that does not succeed, it shows a warning to check
        /// discounts and still returns true.
        /// </summary>
        internal static bool TryExitPendingRecoveredCashier(Guid id, IOperationService operations,
            IViewManager view, IOrder observed = null) {
            CheckinRebindIntent captured = null;
            try {
                ListStorage<SwipData> owner = Storage;
                if (!Settings.Default.use_multimerchants || owner == null) return false;
                captured = FindRecoveredIntent(owner, id, observed);
                if (captured == null || captured.RecoveredCashierId != id) return false;
                IOrder current = operations.TryGetOrderById(id);
                if (current != null && OfferRecoveredPendingExit(current, operations, view, captured, false)) return true;
            } catch {
                // An exception before the intent was known to target this order means nothing was
                // attempted, so false is returned.
                if (captured?.RecoveredCashierId != id) return false;
            }
            view.ShowOkPopup("SWiP", "Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: "
                + "проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
            return true;
        }

        /// <summary>
        /// Drops a recorded native sale when a recovered order was reopened for editing and left
        /// unpaid, but only once its intent is gone and its restored split pair still exists.
        /// Exceptions are swallowed.
        /// </summary>
        private static void ReleaseAbandonedRecoveredPayment(IOrder paidScreen, IOrder editScreen) {
            ListStorage<SwipData> owner = Storage;
            if (owner == null || paidScreen == null || editScreen == null || paidScreen.Id != editScreen.Id ||
                editScreen.ParentOrderId == null) return;
            Guid nativeId = editScreen.Id;
            Guid rootId = editScreen.ParentOrderId.Value;
            if (!RecoveredSplitRebind.HasNativeSale(owner, rootId, nativeId)) return;
            try {
                if (FindRecoveredIntent(owner, nativeId, editScreen) != null ||
                    owner.GetRestoredSplitPair(nativeId) == null) return;
                IOrder delayed = PluginContext.Operations.TryGetOrderById(nativeId);
                // The order must still be untouched: open, not prepaid or fiscalized, and without
                // payments or payment discounts. Storage must not have been replaced meanwhile.
                if (delayed == null || delayed.Id != nativeId || delayed.ParentOrderId != rootId ||
                    (delayed.Status != OrderStatus.New && delayed.Status != OrderStatus.Bill) ||
                    delayed.WasPrepaid || delayed.IsFiscalizedBeforePayment || delayed.FiscalChequeNumbers.Any() ||
                    delayed.Payments.Count != 0 || delayed.PaymentDiscounts.Count != 0 ||
                    !ReferenceEquals(owner, Storage)) return;
                RecoveredSplitRebind.FinishNativeSale(owner, rootId, nativeId);
                // The fence is removed only if one was created for this storage.
                if (recoveredSaleFences.TryGetValue(owner, out ConcurrentDictionary<Guid, Guid> sales))
                    sales.TryRemove(nativeId, out _);
            } catch {}
        }

        /// <summary>
        /// Throws unless every part of a restored split pair still carries its old server discount.
        /// Pairs that are not ordinary, or that have no positive split discount, are not checked.
        /// </summary>
        private static void RequireRecoveredOldDiscounts(Guid id, IOperationService operations) {
            ListStorage<SwipData> listStorage = Storage;
            SwipData[] restored = listStorage?.GetRestoredSplitPair(id);
            if (restored == null || !restored.All(OrdinaryRestoredPart) ||
                !restored.Any(part => part.split_server_discount > 0m)) return;
            // The root comes from the first part; every part is then required to have that same
            // parent.
            Guid rootId = restored[0].parentOrderId.Value;
            IDiscountType oldReason = DiscountType;
            if (oldReason == null || oldReason.Id == Guid.Empty || oldReason.Name != Settings.Default.discount_type)
                throw new System.OperationCanceledException("SWiP: перепривязка покупателя не завершена. " +
                    "Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            // Each part must have no recorded native sale and must still be loaded under its own
            // id and root with the old discount matched.
            foreach (SwipData part in restored) {
                IOrder native = operations.TryGetOrderById(part.orderId);
                if (!RecoveredSplitRebind.HasNativeSale(listStorage, rootId, part.orderId) &&
                    native != null && native.Id == part.orderId && native.ParentOrderId == rootId &&
                    MatchesRecoveredSplitDiscount(part, native, oldReason.Id, false)) continue;
                throw new System.OperationCanceledException("SWiP: перепривязка покупателя не завершена. " +
                    "Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            }
            // Re-read after the loop: a replaced storage, or a different pair reference, means the
            // checks ran on stale data.
            if (!ReferenceEquals(Storage, listStorage) || listStorage.GetRestoredSplitPair(id) != restored)
                throw new System.OperationCanceledException("SWiP: перепривязка покупателя не завершена. " +
                    "Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
        }

        /// <summary>
        /// Returns true when the order was handled as a pending recovered cashier order, whether by
        /// offering the exit or by a status popup. Otherwise it runs the recovered rebind only for
        /// restored discounted pairs that are not detached and classify as NativeOnly.
        /// </summary>
        private bool TryRecoveredSplitCheckin(IOrder order, IOperationService operations, IViewManager view,
            CheckinRebindIntent observedRebind = null, bool hasRebindObservation = false) {
            if (!Settings.Default.use_multimerchants || order?.ParentOrderId == null) return false;
            ListStorage<SwipData> owner = Storage;
            if (owner == null) return false;
            CheckinRebindIntent captured = FindRecoveredIntent(owner, order.Id, order);
            if (captured?.RecoveredCashierId == order.Id) {
                // Observed without native settlement, so no fence or generation is written here.
                RecoveredSplitPayment state = ObservePendingRecoveredPayment(owner, captured, order.Id,
                    operations, null, order, false, false);
                if (state == RecoveredSplitPayment.NeedsSelectedExit)
                    OfferRecoveredPendingExit(order, operations, view, captured);
                else view.ShowOkPopup("SWiP", state == RecoveredSplitPayment.NativeOnly
                    ? "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки."
                    : "SWiP: перепривязка покупателя не завершена. " +
                      "Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                return true;
            }
            SwipData[] restored = owner.GetRestoredSplitPair(order.Id);
            if (restored == null || !restored.Any(part => part.split_server_discount > 0m)) return false;
            if (Host.CheckinPrepaymentDetach.IsDetached(order.Id)) return false;
            if (ObserveRecoveredSplitPayment(order.Id, operations, null, order, false, false, false) !=
                RecoveredSplitPayment.NativeOnly)
                return false;
            RecoveredSplitRebind captureNative = RecoveredSplitRebind.Capture(order, operations);
            return CheckinCustomerRebind.TryExecuteRecovered(this, order, operations, view, captureNative, observedRebind,
                hasRebindObservation);
        }

        /// <summary>
        /// Removes the plugin discount from a pending recovered order through the selected exit.
        /// With confirm set, the cashier must pick the second chooser option first. It returns
        /// false whenever anything changed between capture and exit.
        /// </summary>
        private static bool OfferRecoveredPendingExit(IOrder order, IOperationService operations, IViewManager view,
            CheckinRebindIntent captured = null, bool confirm = true) {
            ListStorage<SwipData> owner = Storage;
            if (captured == null) captured = FindRecoveredIntent(owner, order.Id, order);
            if (captured?.RecoveredCashierId != order.Id ||
                CurrentRecoveryMapping(owner, captured) == RecoveredMappingState.Conflicting) return false;
            if (confirm && view.ShowChooserPopup("SWiP — Отменить применение SWiP",
                new[] { "Вернуться к заказу", "Продолжить без SWiP" }, -1, ButtonWidth.OneThird) != 1) return false;
            // The intent is looked up again after the popup; a different generation means another
            // path replaced it while the cashier decided.
            CheckinRebindIntent current = FindRecoveredIntent(owner, order.Id, order);
            if (current?.Generation != captured.Generation ||
                CurrentRecoveryMapping(owner, current) == RecoveredMappingState.Conflicting ||
                operations.GetHostTerminal().Id != current.Owner) return false;
            CheckinRebindPart part = current.Parts.Single(x => x.NativeId == order.Id);
            Guid discountType = current.RecoveredDiscountType.Value;
            IOrder fresh = operations.TryGetOrderById(order.Id);
            // The order must still be open and without prepayment, fiscalization or any non-zero
            // payment. It must also carry either the old split discount or, for a calculated
            // intent, the next one.
            if (fresh != null && fresh.Id == order.Id && fresh.ParentOrderId == current.RootId &&
                (fresh.Status == OrderStatus.New || fresh.Status == OrderStatus.Bill) &&
                !fresh.IsFastFoodOrder && !fresh.WasPrepaid && !fresh.IsFiscalizedBeforePayment &&
                !fresh.FiscalChequeNumbers.Any() && !fresh.Payments.Any(
                    x => x.IsPrepay || x.Sum != decimal.Zero) && !fresh.PaymentDiscounts.Any() &&
                DiscountType?.Id == discountType && MatchesRecoveredLiveRoute(fresh, operations,
                    part.Old.pos, part.RecoveredPointOfSaleId) &&
                (MatchesRecoveredSplitDiscount(part.Old, fresh, discountType, true) ||
                    current.Calculated && MatchesRecoveredSplitDiscount(part.Next, fresh, discountType, false))) {
                using (Host.OrdinaryCheckinReentry.Observe(order.Id)) {
                    Host.OrdinaryCheckinReentry.CapturedEpoch prior =
                        Host.OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, order.Id, true);
                    SwipData mapping = owner.GetRecoveryMapping(order.Id);
                    // The event id comes from the current mapping, then the next part, and finally
                    // the old part.
                    string eventId = mapping?.order?.Id ?? part.Next?.order?.Id ?? part.Old.order.Id;
                    if (!Host.CashierFreedom.ExitSelectedRecovered(
                        prior, eventId, operations, current.RootId, discountType,
                        native => MatchesRecoveredSplitDiscount(part.Next, native, discountType, false),
                        out bool complete)) return false;
                    // complete reports whether the discount was fully removed; either way the
                    // order is detached and true is returned.
                    view.ShowOkPopup("SWiP", complete
                        ? "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки."
                        : "Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: "
                          + "проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts only positive cash or cashless payments with a non-empty type that are not the
        /// Discount or Bonus types and not discount-like, prepayment, donation or
        /// prepayment-linked. A missing type gives false.
        /// </summary>
        private static bool OrdinaryRestoredTender(IPaymentItem payment)
        {
            if (payment?.Type != null && payment.Type.Id != Guid.Empty)
                return ((payment.Type.Kind == PaymentTypeKind.Cashless ||
                         payment.Type.Kind == PaymentTypeKind.Cash) && payment.Type.Id != (Discount?.Id ?? Guid.Empty) &&
                        (payment.Type.Id != (Bonus?.Id ?? Guid.Empty)) &&
                        !payment.Type.ProcessAsDiscount && !payment.IsProcessedAsDiscount && !payment.IsPrepay &&
                        payment.DonationType == null &&
                        payment.Status != PaymentStatus.LinkedToOrderPaymentsPrepayment &&
                        payment.Sum > decimal.Zero);
            return false;
        }

        /// <summary>
        /// A null record gives false.
        /// </summary>
        private static bool UsesSingleCheckinPositional(SwipData data)
        {
            return data?.single_checkin_positional == true;
        }

        /// <summary>
        /// A null record counts as a single check-in context; otherwise every remote, anonymous,
        /// prebill, split and wallet marker must be unset.
        /// </summary>
        private static bool SingleCheckinContext(SwipData data)
        {
            return data == null || (!data.remote_replica && !data.anonimous && data.prebill_root == null &&
                                    data.parentOrderId == null && !data.multi_merchant_pre_created &&
                                    data.split_parent_snapshot == null && data.split_expected_prepayment == null &&
                                    !data.split_transfer_attempted && data.split_server_discount == null &&
                                    !data.split_calculation_ready && !data.split_preparation_pending &&
                                    string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) &&
                                    !data.wallet_qr_sdk_pending);
        }
    }
}
