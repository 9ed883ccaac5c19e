/*
 * Checks and applies a per-line loyalty discount for single check-in positional orders against a
 * stored server loyalty calculation, and supports split orders. SingleCheckinDiscountVector
 * matches the live order to the calculation and reduces it to (item id, discount) pairs, throwing
 * on any difference. ApplySingleCheckinDiscount writes those pairs through an edit session and
 * reads the order back. TryRestoreSingleCheckinDiscount replays the write when the persisted
 * pending flag was left set, and ValidateSingleCheckinDiscount rechecks the result at a named
 * stage. The remaining helpers compute totals and prepayments, guard loyalty entry, and check and
 * record split child orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin
    {
        /// <summary>
        /// Returns true only for a POS order with the modifier-quantity flag, no parent order and a
        /// single check-in context, whose split check says no split is needed or a split to another
        /// node with a known point of sale. namedDnsPos is filled before the split verdict is
        /// tested, so it can be set even when false is returned.
        /// </summary>
        internal static bool CanCreateSingleCheckinPositional(IOrder order, SwipData data, bool posOrder, Guid? parentOrderId, bool checkinModifierQuantity, bool captureNamedDnsPos, out string namedDnsPos) {
            namedDnsPos = null;
            if (!posOrder || !checkinModifierQuantity || parentOrderId.HasValue || !SingleCheckinContext(data)) return false;
            // The split check result supplies both the verdict and the point of sale used below.
            var root = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
            if (captureNamedDnsPos) { var kiosk = root.PointOfSale?.Name; if (SmartWalletClient.IsNamedInitialCheckinPos(root.CheckSplitRequiredResult, kiosk)) namedDnsPos = kiosk; }
            var actualCheckinOrder = root.CheckSplitRequiredResult == CheckSplitRequiredResult.NotNeeded || (root.CheckSplitRequiredResult == CheckSplitRequiredResult.NeedSplitToOtherPosNode && root.PointOfSale != null);
            if (!actualCheckinOrder) return false;
            // Any applied discount of a type other than the plugin's DiscountType blocks creation;
            // an order with no discounts passes.
            return !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id);
        }

        /// <summary>
        /// Builds the expected discount vector, throwing InvalidOperationException with the same
        /// user message on every mismatch, so callers cannot tell which check failed.
        /// </summary>
        private static List<ValueTuple<Guid, decimal>> SingleCheckinDiscountVector(IOrder order, SwipData data) {
            // The stored calculation must be a single-check result for this very order, and no
            // binding, financial, close or loyalty outcome may still be unresolved.
            if (!UsesSingleCheckinPositional(data) || !SingleCheckinContext(data) || !data.checkin_modifier_quantity || !data.manual || !data.posOrder || data.orderId != order.Id || data.order == null || !(data.manual_response is ServerLoyaltyCalculation result) || result.multiCheckCalculation || result.id != data.order.Id || data.identity_binding_pending || data.financial_operation_pending || data.single_checkin_binding_invalid || data.close_outcome_unknown || data.loyalty_outcome_unknown || order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id)) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            var purchases = new List<Purchase>();
            // Deleted items are skipped; product lines and compound items are expanded into
            // purchases, and any other item kind is rejected.
            foreach (var item in order.Items.Where (x => !x.Deleted)) {
                if (item is IOrderProductItem line) purchases.AddRange(PurchasesForProduct(line, true, false, null));
                else if (item is IOrderCompoundItem compound) purchases.AddRange(CompoundPurchases.Create(compound));
                else throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            var purchaseDiscounts = result.lineDiscounts;
            // Purchases and calculated lines must pair one-to-one: equal counts, no null or empty
            // ItemId, and unique ids on both sides.
            if (purchases.Count == 0 || purchaseDiscounts == null || purchaseDiscounts.Count != purchases.Count || purchaseDiscounts.Any(x => x == null || x.ItemId == Guid.Empty) || purchaseDiscounts.Select(x => x.ItemId).Distinct().Count() != purchaseDiscounts.Count || purchases.Select(x => x.Id).Distinct().Count() != purchases.Count)
                throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            foreach (var line in purchaseDiscounts) {
                // Purchase ids are text, so each is parsed as a Guid before comparing with the
                // calculated line.
                var purchase = purchases.SingleOrDefault(x => Guid.TryParse(x.Id, out var itemId) && itemId == line.ItemId);
                // Example: quantity 2 at price 150 needs amount 300, and a discount of 45.50
                // passes while 45.505 fails the two-decimal check. For quantity 1, amount 150 and
                // discount 20, any PriceWithoutDiscount must be 130. A merchant discount must be
                // absent or zero.
                if (purchase == null || purchase.ProductId != line.ProductId || (purchase.parentId ?? "") != (line.ParentProductId ?? "") || purchase.Quantity <= 0 || purchase.Quantity != line.Quantity || purchase.Amount != line.Amount || purchase.Price * purchase.Quantity != purchase.Amount || line.Discount < 0 || line.Discount > line.Amount || decimal.Round(line.Discount, 2) != line.Discount || (line.Price.HasValue && line.Price != purchase.Price) || (line.MerchantDiscount.HasValue && line.MerchantDiscount != 0) || (line.Quantity == 1 && line.PriceWithoutDiscount.HasValue && line.PriceWithoutDiscount != line.Amount - line.Discount))
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            // Line checks alone are not enough; the order total must equal totalOriginal and the
            // discounts must sum to the verified discount.
            if (purchases.Sum(x => x.Amount) != result.totalOriginal || purchaseDiscounts.Sum(x => x.Discount) != result.VerifiedDiscount())
                throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            // Pairs keep the calculation's line order.
            return purchaseDiscounts.Select(x => new ValueTuple<Guid, decimal>(x.ItemId, x.Discount)).ToList();
        }

        /// <summary>
        /// The stage variable records the last step reached so the catch block can trace where a
        /// rejection happened. On any exception the pending flag is set in memory and the exception
        /// is rethrown.
        /// </summary>
        private static bool ApplySingleCheckinDiscount(IOrder order, IOperationService operations, SwipData data) {
            var stage = "validate-vector"; SingleCheckinCalculationClient.Trace(order.Id, "discount", "begin", "false");
            try {
                var expected = SingleCheckinDiscountVector(order, data);
                var total = expected.Sum(x => x.Item2);
                // Pending is saved before any order edit, so an interrupted write leaves a
                // persisted marker for TryRestoreSingleCheckinDiscount.
                data.single_checkin_discount_pending = true; Storage.SaveAndSync(data.orderId);
                // If the order already carries exactly this vector, the write is skipped and only
                // the read-back runs.
                if (!MultiCheckDiscountMatches(order, expected)) {
                    stage = "selective-setup";
                    // A positive total needs a discount type that allows selective, flexible-sum
                    // use; a zero total only removes existing discounts.
                    if (total > 0 && (DiscountType?.CanApplySelectively != true || !DiscountType.DiscountByFlexibleSum)) throw new InvalidOperationException("SWiP: для общего пречека разрешите применение скидки SWiP к отдельным позициям в настройках braratro.");
                    stage = "order-state"; if (order.Status != OrderStatus.New) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                    stage = "native-write"; var session = operations.CreateEditSession();
                    // Existing discounts of this type are deleted first, so the new amount
                    // replaces rather than adds to them.
                    foreach (var existing in order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == DiscountType.Id)) session.DeleteDiscount(existing.Discount, order);
                    if (total > 0) {
                        // One flexible-sum discount of the total is added, then spread over only
                        // those lines whose discount is positive.
                        session.AddFlexibleSumDiscount(total, DiscountType, order);
                        session.ChangeSelectiveDiscount(expected.Where(x => x.Item2 > 0).ToArray(), order, DiscountType);
                    }
                    operations.SubmitChanges(session, operations.GetDefaultCredentials());
                }
                stage = "native-readback";
                // The order is fetched again so the check sees the submitted state rather than the
                // instance passed in.
                var refreshed = operations.GetOrderById(order.Id);
                if (!MultiCheckDiscountMatches(refreshed, expected) || RealizedTotal(refreshed) != data.manual_response.total) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                // Pending is cleared and saved only after the read-back matched both the vector
                // and the calculated total.
                data.full_sum = refreshed.FullSum; data.braratro_waiter = true; data.is_order_edit_screen = true; data.single_checkin_discount_pending = false; Storage.SaveAndSync(data.orderId);
                SingleCheckinCalculationClient.Trace(order.Id, "discount", "verified-vector", "false"); return true;
            } catch { SingleCheckinCalculationClient.Trace(order.Id, "discount", "reject-" + stage, "false"); data.single_checkin_discount_pending = true; throw; }
        }

        /// <summary>
        /// Returns false when the order is not positional or nothing is pending; otherwise re-runs
        /// the apply, whose exceptions propagate, so true means the discount was restored and
        /// verified.
        /// </summary>
        private static bool TryRestoreSingleCheckinDiscount(IOrder order, IOperationService operations) {
            var data = Storage.GetData(order.Id);
            if (!UsesSingleCheckinPositional(data) || !data.single_checkin_discount_pending) return false;
            ApplySingleCheckinDiscount(order, operations, data);
            SingleCheckinCalculationClient.Trace(order.Id, "discount-recovery", "restored-local", "false");
            return true;
        }

        /// <summary>
        /// An external validator may accept first, and non-positional orders are skipped. Any
        /// failure inside the try is rethrown as OperationCanceledException; exceptions of other
        /// types pass through unchanged.
        /// </summary>
        private static void ValidateSingleCheckinDiscount(IOrder order, string stage) {
            var data = Storage.GetData(order.Id);
            if (CheckinExternalNet.ValidateApplied(order,data,stage)) return;
            if (!UsesSingleCheckinPositional(data)) return;
            // An order with no loyalty activity yet passes silently: no calculation, no pending or
            // unknown flags, not paid or canceled, nothing written, and no discount or bonus
            // payments.
            if (SingleCheckinContext(data) && !data.manual && data.manual_response == null && !data.single_checkin_binding_invalid && !data.single_checkin_discount_pending && !data.financial_operation_pending && !data.close_outcome_unknown && !data.close_ack_utc.HasValue && data.status != OrderStatusEnum.PAID && data.status != OrderStatusEnum.CANCELED && !data.loyalty_outcome_unknown && data.write == 0 && !data.loyalty_requested_points.HasValue && !order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == DiscountType.Id) && !order.Payments.Any(x => x.Type.Id == Discount.Id || x.Type.Id == Bonus.Id)) return;
            try {
                var expected = SingleCheckinDiscountVector(order, data);
                // A still-pending flag rejects even a matching order, because the last write was
                // never confirmed.
                if (data.single_checkin_discount_pending || !MultiCheckDiscountMatches(order, expected) || RealizedTotal(order) != data.manual_response.total)
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                SingleCheckinCalculationClient.Trace(order.Id, stage, "verified-vector", "false");
            } catch (InvalidOperationException ex) {
                SingleCheckinCalculationClient.Trace(order.Id, stage, "reject-vector", "false");
                throw new OperationCanceledException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.", ex);
            }
        }

        /// <summary>
        /// Children are added to PendingSplitOrders by PersistNativeSplit.
        /// </summary>
        internal static bool IsSplitPreparationPending(Guid id) => PendingSplitOrders.ContainsKey(id);
        internal static bool HasReceiptLoyalty(IOrder order) => order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == DiscountType.Id && x.DiscountSum > 0);
        /// <summary>
        /// Adds this plugin's discount back to the realized total; for example, ResultSum 900 with
        /// a 100 loyalty discount gives a base of 1000.
        /// </summary>
        internal static decimal LoyaltyCalculationBase(IOrder order) => RealizedTotal(order) + order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == DiscountType.Id).Sum(x => x.DiscountSum);
        /// <summary>
        /// Prepayment discounts processed as discounts are added back to ResultSum; for example,
        /// ResultSum 800 with such a 200 prepayment discount gives 1000.
        /// </summary>
        internal static decimal RealizedTotal(IOrder order) => order.ResultSum + order.PaymentDiscounts.Where(x => x.Discount.DiscountPaymentItem?.IsPrepay == true && x.Discount.DiscountPaymentItem.IsProcessedAsDiscount).Sum(x => x.DiscountSum);
        private static decimal PrepaymentSum(IOrder order) => order.Payments.Where(x => x.IsPrepay).Sum(x => x.Sum);
        /// <summary>
        /// The rebind guard always runs first; an explicit check-in may skip the prepayment rule
        /// when CheckinPrepaymentRules allows entry.
        /// </summary>
        internal static void EnsureLoyaltyEntryAllowed(IOrder order, bool explicitCheckin = false) {
            CheckinRebindGuard.EnsureReady(order.Id, "loyalty-entry");
            if (explicitCheckin && CheckinPrepaymentRules.AllowsEntry(order)) return;
            LoyaltyEntryRules.EnsurePrepayment(RealizedTotal(order), PrepaymentSum(order));
        }

        private static void ValidateSplitSettlement(IOrder order) {
            // A child must be New or Bill and not fiscalized before payment; only prepayments may
            // be non-zero, and they must be non-negative and not of the bonus or discount type.
            if ((order.Status != OrderStatus.New && order.Status != OrderStatus.Bill) || order.IsFiscalizedBeforePayment || order.Payments.Any(x => x.Sum != 0 && !x.IsPrepay) || order.Payments.Any(x => x.IsPrepay && (x.Sum < 0 || x.Type.Id == Bonus.Id || x.Type.Id == Discount.Id)))
                throw new InvalidOperationException("SWiP: дочерний заказ уже рассчитан или содержит неподдерживаемую оплату. Нужна сверка поддержки.");
        }

        private static void ValidateSplitPrepayments(SwipData parent, IEnumerable<Guid> children, IOperationService operations) {
            // Each child is reloaded by id; a missing expected prepayment counts as zero.
            var total = children.Sum(id => PrepaymentSum(operations.GetOrderById(id))); var expected = parent.split_expected_prepayment.GetValueOrDefault();
            // The outcome is logged before any throw, so a mismatch is recorded with both sums.
            _logger.SignedInfo(Reliability.SafeDiagnostics.SplitPrepayment(total == expected ? "verified" : "blocked", total == expected ? "CONSERVED" : "PREPAYMENT_MISMATCH", expected, total), "ValidateSplitPrepayments");
            if (total != expected) throw new InvalidOperationException("SWiP: предоплата после разделения не совпадает с исходной. Не вносите её повторно; нужна сверка поддержки.");
        }

        /// <summary>
        /// True only when the parent has no loyalty calculation, write, close uncertainty or split
        /// state, and the order has no loyalty discount or bonus/discount payments.
        /// </summary>
        private static bool IsPlainPrecheck(SwipData parent, IOrder order) => !parent.posOrder && !parent.manual && parent.manual_response == null && !parent.braratro_waiter && !parent.is_order_edit_screen && parent.write == 0 && !parent.close_outcome_unknown && !parent.split_transfer_attempted && !parent.split_preparation_pending && !parent.split_calculation_ready && parent.split_parent_snapshot == null && !HasReceiptLoyalty(order) && !order.Payments.Any(x => x.Type.Id == Bonus.Id || x.Type.Id == Discount.Id);

        private static void PersistNativeSplit(Guid parentId, Guid[] children, SwipData parent) {
            // A split must yield at least two distinct child ids.
            if (children.Length < 2 || children.Distinct().Count() != children.Length) throw new InvalidOperationException("SWiP: braratro не вернул дочерние заказы после разделения.");
            // If a child id maps to the parent's own record object, that entry is removed, so the
            // per-child edits below do not modify the parent.
            foreach (var id in children) { PendingSplitOrders.TryAdd(id, 0); if (ReferenceEquals(Storage.GetData(id), parent)) Storage.RemoveData(id); }
            EnsureSplitPlaceholders(children);
            // Each child links back to the parent, keeps the parent as its snapshot, and is marked
            // positional-origin only when the parent was both the origin and created.
            foreach (var id in children) { var child = Storage.GetData(id); child.parentOrderId = parentId; child.split_parent_snapshot = parent; child.waiter_positional_origin = parent.waiter_positional_origin && parent.waiter_positional_created; child.manual = true; child.braratro_waiter = true; child.is_order_edit_screen = parent.is_order_edit_screen; Storage.SaveAndSync(id); }
        }
    }
}
