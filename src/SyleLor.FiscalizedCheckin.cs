/*
 * Lets the cashier leave SWiP loyalty calculation on orders that can no longer finish it normally:
 * a child of a two-POS prebill, a two-POS prebill split, and a standalone order whose fiscal
 * receipt was printed before payment. The child and fiscalized-checkin exits first snapshot the
 * order's identity and ask the cashier through a chooser popup. They then re-read the order and
 * stored SwipData, and detach through CashierFreedom only if the snapshot still matches.
 * VerifyTwoPosCheckinPrebill and MultiCheckDiscountVector check stored server calculations against
 * the live order and throw InvalidOperationException on any mismatch, while cashier-facing stops
 * throw OperationCanceledException.
 */
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
using SmartWallet;
using SmartWallet.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;



namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable,
     IObserver<IScreen>,
     IObserver<EntityChangedEventArgs<IOrder>>,
     IObserver<(IOrder, IUser)>
     {
        /// <summary>
        /// Returns true only when the cashier chose "continue without SWiP", the scope still
        /// matched under the gate, and RecoverTwoPosCheckinExit succeeded. If the local exit ran
        /// but recovery failed, an error popup asks for manual discount checks and the result is
        /// still false. Every exception is swallowed into false.
        /// </summary>
        private static bool ExitTwoPosPrebillChild(
            IOrder order,
            IOperationService operations,
            IViewManager view) {
            TwoPosPrebillChildExitScope witnessed = CaptureTwoPosPrebillChildExit(order);
            if (witnessed == null) return false;
            try {
                // Index 1 is "Продолжить без SWiP". Any other choice, including dismissal, keeps
                // the order attached.
                if (view.ShowChooserPopup(
                    "SWiP — Отменить применение SWiP",
                    new[] { "Вернуться к заказу", "Продолжить без SWiP" }) != 1) return false;
                // The scope is re-captured from a fresh read inside the publication gate. Time may
                // pass while the popup is open, and the group, root or server order may change in
                // between. A mismatch on any of the three ids cancels the exit.
                lock (CheckinPrepaymentDetach.PublicationGate) {
                    TwoPosPrebillChildExitScope now = CaptureTwoPosPrebillChildExit(
                        operations.GetOrderById(order.Id));
                    if (now == null || now.GroupId != witnessed.GroupId || now.RootId != witnessed.RootId
                        || now.ServerId != witnessed.ServerId) return false;
                    // The server id comes from the re-captured scope, not the witnessed one. The
                    // two are already proven equal at this point.
                    CashierFreedom.ExitLocalCalculation(
                        order.Id,
                        now.ServerId,
                        operations,
                        true);
                }
                if (RecoverTwoPosCheckinExit(order, operations)) return true;
                try {
                    view.ShowErrorPopup(
                        "Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. " +
                        "Результат операции на сервере требует сверки.", null);
                } catch {
                }
            } catch {
            }
            return false;
        }
        /// <summary>
        /// Returns null unless a two-child prebill split is fully bound, calculated and applied,
        /// with exactly two distinct parts. Null also covers data that belongs to a replica, a
        /// nested prebill, a child order or an external check-in. Any exception while checking also
        /// yields null, so callers treat null as "not this case".
        /// </summary>
        private static TwoPosPrebillSplitExitScope CaptureTwoPosPrebillSplitExit(
            IOrder order,
            Guid[] children) {
            Guid rootId, groupId;
            PrebillGroup group;
            try {
                // The children must be exactly two distinct non-empty ids. For example, [A, A]
                // fails on the Distinct count.
                if (!Settings.Default.use_multimerchants || order == null || children == null ||
                    children.Length != 2 || children.Any(x => x == Guid.Empty) ||
                    children.Distinct().Count() != 2) return null;
                SwipData compatibility = Storage.GetFinancialData(order.Id);
                // Financial data, when present, must describe a root order. It must also share the
                // parent's server order id, which is checked further down.
                if (compatibility != null && (compatibility.remote_replica ||
                    compatibility.prebill_root.HasValue || compatibility.parentOrderId.HasValue ||
                    compatibility.checkin_external_net != null)) return null;
                group = PrebillStore.Read(order.Id);
                // Each part needs its own point of sale, POS code and server order id.
                // NativeChildren may be empty, meaning not yet recorded; otherwise it must equal
                // the children as a set, in any order.
                if (group == null || group.OrderId != order.Id || group.GroupId == Guid.Empty ||
                    !group.Bound || !group.Calculated || !group.Applied || group.Parent?.orderId != group.OrderId ||
                    !CheckinRebindGroups.Origin(group.Parent) || group.Parent.remote_replica ||
                    group.Parent.checkin_external_net != null || group.Parent.prebill_root.HasValue ||
                    group.Parent.parentOrderId.HasValue ||
                    string.IsNullOrWhiteSpace(group.Parent.order?.Id) ||
                    (compatibility != null && compatibility.order?.Id != group.Parent.order.Id) ||
                    group.Parts?.Count != 2 || group.Parts.Any(x => x == null ||
                    x.PointOfSaleId == Guid.Empty || string.IsNullOrWhiteSpace(x.ServerOrderId) || string.IsNullOrWhiteSpace(x.Pos) ||
                    (x.NativeOrderId.HasValue && !children.Contains(x.NativeOrderId.Value))) ||
                    group.Parts.Select(x => x.PointOfSaleId).Distinct().Count() != 2 ||
                    group.Parts.Select(x => x.Pos).Distinct(StringComparer.Ordinal).Count() != 2 ||
                    group.Parts.Select(x => x.ServerOrderId).Distinct(StringComparer.Ordinal).Count() != 2 ||
                    group.NativeChildren == null ||
                    (group.NativeChildren.Count != 0 && !group.NativeChildren.OrderBy(x => x).SequenceEqual(children.OrderBy(x => x)))) return null;
                rootId = group.OrderId;
                groupId = group.GroupId;
            } catch {
                return null;
            }
            // For root R with children A and B, NativeIds is [R, A, B]. ServerIds is the parent
            // server id followed by both parts' server ids, de-duplicated ordinally.
            return new TwoPosPrebillSplitExitScope {
                RootId = rootId, GroupId = groupId,
                NativeIds = new[] { rootId }.Concat(children).Distinct().ToArray(),
                ServerIds = new[] { group.Parent.order.Id }.Concat(group.Parts.Select(x => x.ServerOrderId))
                    .Distinct(StringComparer.Ordinal).ToArray()
            };
        }
        /// <summary>
        /// Exceptions from the split exit are swallowed, so callers get no signal of failure here.
        /// </summary>
        private static void ExitTwoPosPrebillSplit(
            TwoPosPrebillSplitExitScope scope,
            IOperationService operations) {
            try {
                CashierFreedom.ExitPrebillSplitCalculations(
                    scope.NativeIds,
                    scope.ServerIds,
                    operations);
            } catch {
            }
        }
        /// <summary>
        /// Recomputes the prebill from the current order and data with ProposePrebill, then
        /// compares it part by part with the stored group. Any difference in owner terminal,
        /// points, wallet, phone, merchant, store, cash, order lines or unit throws before printing
        /// or payment.
        /// </summary>
        private static void VerifyTwoPosCheckinPrebill(IOrder current, SwipData data, PrebillGroup group) {
            if (!TwoPosCheckinRoot(current, data)) throw new InvalidOperationException(
                "SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            PrebillGroup now = ProposePrebill(current, data);
            if (now.Parts.Count != 2 || group.OrderId != current.Id ||
                group.OwnerTerminalId != now.OwnerTerminalId || group.Points != now.Points ||
                group.Parent?.wallet_id != data.wallet_id || group.Parent?.phone != data.phone ||
                group.Parts.Count != now.Parts.Count)
                throw new InvalidOperationException(
                    "SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            foreach (PrebillPart part in group.Parts) {
                // Parts are paired by point of sale. SingleOrDefault throws if the recalculation
                // produced two parts with the same point of sale.
                PrebillPart calculated = now.Parts.SingleOrDefault(x => x.PointOfSaleId == part.PointOfSaleId);
                if (calculated == null || calculated.MerchantId != part.MerchantId ||
                    calculated.StoreId != part.StoreId || calculated.CashId != part.CashId ||
                    !LoyaltyCalculationValidation.SameOrder(part.Request, calculated.Request) ||
                    part.Request.Purchases.Any(x => calculated.Request.Purchases.Single(p => p.Id == x.Id).unit != x.unit))
                    throw new InvalidOperationException(
                        "SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
                // This checks the stored server calculation against the stored request's total and
                // purchases. The zero argument is passed as shown.
                LoyaltyCalculationValidation.Verify(part.ServerOrderId, part.Request.TotalOriginal,
                    part.Request.Purchases, part.Calculation, System.Decimal.Zero);
            }
        }
        /// <summary>
        /// Applies only in single-merchant mode, to a top-level order that is not fast food, was
        /// fiscalized before payment, and is still New or Bill.
        /// </summary>
        internal static bool IsFiscalizedStandaloneCheckin(IOrder order) =>
            !Settings.Default.use_multimerchants && order != null && order.IsFiscalizedBeforePayment &&
            !order.ParentOrderId.HasValue && !order.IsFastFoodOrder &&
            (order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.New || order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Bill);
        /// <summary>
        /// Identifies SwipData created by a single POS check-in for this exact order, which already
        /// has a server order id. Waiter-positional, prepayment-attempt and external-net check-ins
        /// are excluded.
        /// </summary>
        private static bool HasFiscalizedCheckinOrigin(SwipData data, Guid id) =>
            data != null && data.orderId == id && data.posOrder && data.checkin_modifier_quantity &&
            SingleCheckinContext(data) && !data.waiter_positional_origin && !data.waiter_positional_created &&
            !data.checkin_prepayment_attempt_id.HasValue && data.checkin_external_net == null &&
            !string.IsNullOrWhiteSpace(data.order?.Id);
        /// <summary>
        /// Incomplete means nothing has been paid or closed on either side. The server order is
        /// still New with zero paid and no cash, the local status is NOT_PAID, and no close
        /// acknowledgement exists.
        /// </summary>
        private static bool IsIncompleteFiscalizedCheckin(SwipData data, Guid id) {
            return HasFiscalizedCheckinOrigin(data, id) && !data.braratro_waiter && !data.is_order_edit_screen &&
                data.status == OrderStatusEnum.NOT_PAID && data.order.OrderStatus == SmartWallet.OrderStatus.New &&
                data.order.paid == 0 && !data.order.cash && !data.close_ack_utc.HasValue;
        }
        /// <summary>
        /// True when no SWiP discount type is applied and every tender, including a payment
        /// discount's tender, is ordinary. A null entry fails the All checks and counts as a
        /// projection, while empty collections pass.
        /// </summary>
        private static bool HasNoFiscalizedCheckinProjection(IOrder order) =>
            order.AppliedDiscounts.All(x => x?.Discount?.DiscountType != null && x.Discount.DiscountType.Name != Settings.Default.discount_type) &&
            order.Payments.All(x => IsOrdinaryNativeTender(x?.Type)) &&
            order.PaymentDiscounts.All(x => x?.Discount != null && (x.Discount.DiscountPaymentItem == null || IsOrdinaryNativeTender(x.Discount.DiscountPaymentItem.Type)));
        /// <summary>
        /// A null view shows nothing, and popup failures are ignored so that a notice never changes
        /// control flow.
        /// </summary>
        private static void FiscalizedCheckinNotice(IViewManager view, string message) {
            try { if (view != null) view.ShowOkPopup("SWiP", message, null); } catch {}
        }
        private static void TraceFiscalizedCheckin(Guid id, string decision) {
            // Only the first 12 characters of a hash of the order id are logged. requestSent=false
            // records that these decisions made no server call.
            try { SafeLog.Info("SWIP-FISCALIZED-CHECKIN operation=" + AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) +
                " decision=" + decision + " requestSent=false"); } catch {}
        }
        /// <summary>
        /// If the read throws, the caller's own snapshot is returned. Callers comparing against
        /// that snapshot then rely only on the state checks.
        /// </summary>
        private static IOrder ReadFiscalizedCheckinOrder(IOrder witnessed, IOperationService operations) {
            try { return operations.TryGetOrderById(witnessed.Id); }
            catch { TraceFiscalizedCheckin(witnessed.Id, "native-read-unavailable"); return witnessed; }
        }
        /// <summary>
        /// Lets native payment continue only if the re-read order has the same id, revision and
        /// result sum and is still a clean fiscalized standalone check-in. Otherwise the cashier is
        /// told to recheck the receipt and payment is cancelled with OperationCanceledException.
        /// </summary>
        private static void ConfirmFiscalizedNativePayment(IOrder quoted, IOperationService operations, IViewManager view) {
            IOrder current = ReadFiscalizedCheckinOrder(quoted, operations);
            if (current != null && current.Id == quoted.Id && current.Revision == quoted.Revision &&
                current.ResultSum == quoted.ResultSum && IsFiscalizedStandaloneCheckin(current) && HasNoFiscalizedCheckinProjection(current))
                return;
            FiscalizedCheckinNotice(view, "Проверьте актуальный чек и подтвердите штатную оплату в braratro.");
            throw new OperationCanceledException("Проверьте актуальный чек и подтвердите штатную оплату в braratro.");
        }
        /// <summary>
        /// A failing lookup counts as no prior exit.
        /// </summary>
        private static bool HasPriorFiscalizedExit(Guid id, string server) {
            try { return OrdinaryCheckinReentry.Revoked(id, server); } catch { return false; }
        }
        /// <summary>
        /// Returns true when this method has dealt with the order, either by a notice, a completed
        /// local exit or a cashier refusal outside payment. Returns false when normal SWiP handling
        /// should proceed. When beforePayment is set, a refusal or failed exit throws
        /// OperationCanceledException instead of returning.
        /// </summary>
        private static bool TryHandleFiscalizedCheckin(
            IOrder order, IOperationService operations, IViewManager view, bool beforePayment) {
            if (!IsFiscalizedStandaloneCheckin(order)) return false;
            Guid id = order.Id; var scope = Storage;
            SwipData data = scope.GetRecoveryMapping(id);
            // Outside payment, with no stored mapping and enableApplicationIdentityNew off, a new
            // check-in is refused. The refusal only happens if a fresh read confirms the order is
            // still fiscalized and standalone.
            if (!beforePayment && data == null && !Settings.Default.enableApplicationIdentityNew) {
                if (!IsFiscalizedStandaloneCheckin(ReadFiscalizedCheckinOrder(order, operations))) return false;
                TraceFiscalizedCheckin(id, "new-checkin-unavailable");
                FiscalizedCheckinNotice(view, "Фискальный чек уже напечатан. Check-in недоступен. Продолжите штатную оплату в braratro без SWiP.");
                return true;
            }
            if (!HasFiscalizedCheckinOrigin(data, id)) return false;
            // An exit epoch already selected means the cashier left SWiP earlier. incompleteExit
            // is evaluated only when none is selected.
            Guid? selected = CashierFreedom.SelectedExitEpoch(id);
            bool incompleteExit = !selected.HasValue && IsIncompleteFiscalizedCheckin(data, id) &&
                HasNoFiscalizedCheckinProjection(order);
            if (!selected.HasValue) {
                // With no selected epoch, the method continues only for an incomplete check-in or
                // a previously revoked one. A detached order may have had its epoch selected
                // meanwhile, so it is read again.
                if (!incompleteExit && !HasPriorFiscalizedExit(id, data.order.Id)) return false;
                if (CashierFreedom.IsDetached(id)) selected = CashierFreedom.SelectedExitEpoch(id);
            }
            // A selected exit not yet published for re-entry is treated as done. Payment is
            // confirmed natively, or the cashier is told SWiP is off.
            if (selected.HasValue && !OrdinaryCheckinReentry.IsPublished(id)) {
                if (beforePayment) ConfirmFiscalizedNativePayment(order, operations, view);
                else FiscalizedCheckinNotice(view, "Расчёт SWiP отключён для этого чека. Продолжите штатную оплату в braratro.");
                return true;
            }
            // Past this point only an incomplete check-in can be exited. A selected but already
            // published epoch, or a prior exit alone, hands control back.
            if (!incompleteExit) return false;
            // Observe runs only during payment; using on null is allowed in C# and disposes
            // nothing.
            using (beforePayment ? OrdinaryCheckinReentry.Observe(id) : null) {
                OrdinaryCheckinReentry.CapturedEpoch witnessed = OrdinaryCheckinReentry.CapturedEpoch.Capture(scope, id, true);
                if (witnessed == null) return false;
                string server = data.order.Id;
                // A missing view counts as the cashier refusing. During payment that cancels the
                // payment; otherwise the order is left attached and reported handled.
                if (view == null || view.ShowChooserPopup(
                    "Фискальный чек уже напечатан, а расчёт SWiP не завершён. Продолжить без SWiP?",
                    new[] { "Вернуться к заказу", "Продолжить без SWiP" }) != 1) {
                    if (beforePayment) throw new OperationCanceledException(
                        "Фискальный чек уже напечатан, а расчёт SWiP не завершён. Продолжить без SWiP?");
                    return true;
                }
                IOrder current = ReadFiscalizedCheckinOrder(order, operations);
                SwipData currentData;
                // The current mapping is preferred, and GetRecoveryMapping is the fallback when no
                // current one exists.
                if (!scope.TryGetCurrentRecoveryMapping(id, out currentData))
                    currentData = scope.GetRecoveryMapping(id);
                // Storage and the mapping must be the same instances seen before the popup, with
                // the same server order id and still incomplete. The order must also still be
                // clean. ExitSelectedFiscalizedCheckin runs only after all of these pass, because
                // of short-circuit evaluation.
                if (!ReferenceEquals(scope, Storage) || !ReferenceEquals(currentData, data) ||
                    !IsIncompleteFiscalizedCheckin(currentData, id) || currentData.order.Id != server ||
                    current == null || current.Id != id || !IsFiscalizedStandaloneCheckin(current) ||
                    !HasNoFiscalizedCheckinProjection(current) ||
                    !CashierFreedom.ExitSelectedFiscalizedCheckin(witnessed, server, operations, !beforePayment))
                    throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
                TraceFiscalizedCheckin(id, "local-exit");
                if (beforePayment) ConfirmFiscalizedNativePayment(order, operations, view);
                else FiscalizedCheckinNotice(view, "Расчёт SWiP отключён для этого чека. Продолжите штатную оплату в braratro.");
                return true;
            }
        }
        /// <summary>
        /// Null data or a response of another type gives false.
        /// </summary>
        internal static bool HasMultiCheckCalculation(SwipData data) => (data?.manual_response as ServerLoyaltyCalculation)?.multiCheckCalculation == true;
        /// <summary>
        /// Returns false, and logs the decision, when any server line carries a merchant discount
        /// or the order already holds a discount of a type other than DiscountType. In that case
        /// the multi-check line discounts are not applied.
        /// </summary>
        private static bool UsesCheckinMultiCheckDiscount(IOrder order, SwipData data) {
            if (!HasMultiCheckCalculation(data) || !HasCheckinOrigin(data))
                return false;
            var lines = ((ServerLoyaltyCalculation)data.manual_response).lineDiscounts;
            if ((lines != null && lines.Any(x => x != null && (x.MerchantDiscount ?? 0m) != 0m)) ||
                order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id)) {
                SafeLog.Info("SWIP-MULTICHECK operation=" + AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12) +
                    " stage=discount decision=legacy-external-discount httpSent=false");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Walks the split_parent_snapshot chain and returns true if any snapshot came from a
        /// check-in. The seen set stops the walk if the chain loops back on itself.
        /// </summary>
        internal static bool HasCheckinOrigin(SwipData data) {
            var seen = new HashSet<SwipData>();
            for (var item = data; item != null && seen.Add(item); item = item.split_parent_snapshot)
                if (item.checkin_modifier_quantity)
                    return true;
            return false;
        }
        /// <summary>
        /// Rebuilds the purchase list from the order's non-deleted root items and requires a
        /// one-to-one match with the server's line discounts. Returns the (item, discount) pairs
        /// only if every line agrees. Any mismatch throws InvalidOperationException.
        /// </summary>
        private static List<(Guid itemId, decimal amount)> MultiCheckDiscountVector(IOrder order, SwipData data) {
            if (!HasMultiCheckCalculation(data) || !data.manual || !data.parentOrderId.HasValue || data.orderId != order.Id || data.order == null ||
                data.manual_response.id != data.order.Id)
                throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            var calculation = (ServerLoyaltyCalculation)data.manual_response;
            var purchases = new List<SmartWallet.Purchase>();
            // Root items that are neither products nor compounds cannot be matched to server
            // lines, so they stop payment.
            foreach (var root in order.Items.Where(x => !x.Deleted)) {
                var product = root as IOrderProductItem;
                if (product != null) purchases.AddRange(PurchasesForProduct(product, data.checkin_modifier_quantity, false, null));
                else if (root is IOrderCompoundItem compound) purchases.AddRange(CompoundPurchases.Create(compound));
                else throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            var lines = calculation.lineDiscounts;
            // Equal counts plus distinct ids on both sides, together with the per-line lookup
            // below, make the pairing one-to-one.
            if (purchases.Count == 0 || lines == null || lines.Count != purchases.Count || lines.Any(x => x == null || x.ItemId == Guid.Empty) ||
                lines.Select(x => x.ItemId).Distinct().Count() != lines.Count || purchases.Select(x => x.Id).Distinct().Count() != purchases.Count)
                throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            foreach (var line in lines) {
                // Purchase ids are stored as strings. An id that does not parse as a Guid never
                // matches a line.
                var purchase = purchases.SingleOrDefault(x => Guid.TryParse(x.Id, out Guid parsed) && parsed == line.ItemId);
                // Example: price 150 and quantity 2 require amount 300. A discount of 45.50
                // passes, while 45.505 or anything above 300 fails. A null parent id on either
                // side is compared as an empty string.
                if (purchase == null || purchase.ProductId != line.ProductId || (purchase.parentId ?? "") != (line.ParentProductId ?? "") ||
                    purchase.Quantity <= 0 || purchase.Quantity != line.Quantity || purchase.Amount != line.Amount || purchase.Price * purchase.Quantity != purchase.Amount ||
                    line.Discount < 0 || line.Discount > line.Amount || decimal.Round(line.Discount, 2) != line.Discount)
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                if ((line.Price.HasValue && line.Price != purchase.Price) ||
                    (line.MerchantDiscount.HasValue && line.MerchantDiscount != 0m))
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                // For a single unit, the server's discounted price must be amount minus discount.
                // For example, amount 150 with discount 20 requires 130.
                if (line.Quantity == 1m && line.PriceWithoutDiscount.HasValue &&
                    line.PriceWithoutDiscount != line.Amount - line.Discount)
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            // The per-line discounts must add up exactly to the calculation's verified total.
            if (lines.Sum(x => x.Discount) != calculation.VerifiedDiscount())
                throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            return lines.Select(x => (x.ItemId, x.Discount)).ToList();
        }
    }
}
