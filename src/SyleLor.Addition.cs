/*
 * Tracks a check-in order whose basket covers exactly two points of sale, so that items added
 * after the server's response can still be divided between two split children. The order's rows
 * are flattened into CheckinSplitRow values and stored as checkin_split_basket on the parent's
 * SwipData. A seed capture records Original and Current, and later captures refresh Current and
 * set the Addition and Valid flags. PrepareAdditionSplit then fixes Parts, one row set per child.
 * Child validation, payment and navigation read Parts, and they either finish split preparation or
 * let the cashier continue without SelnoRen, cancelling the current attempt by throwing
 * OperationCanceledException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Quick;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.UI;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Класс плагина
    /// </summary>
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<ValueTuple<IOrder, IUser>>
    {
        #region Static members
        /// <summary>
        /// Decides whether a parent order may still carry an addition basket. It must be a
        /// multimerchant check-in root with a server response for this same order, and it must not
        /// be a child, prebill, split, replica or fastfood order. It must be in NEW status, with no
        /// close acknowledgement, no pending or unknown financial, loyalty or identity outcome, and
        /// no rejected identity binding.
        /// </summary>
        private static bool AdditionParent(SwipData data)
        {
            return Properties.Settings.Default.use_multimerchants &&
                   CheckinRebindGroups.HasCheckinOrigin(data) &&
                   !data.parentOrderId.HasValue &&
                   !data.prebill_root.HasValue &&
                   data.split_parent_snapshot == null &&
                   data.checkin_external_net == null &&
                   !data.remote_replica &&
                   !data.fastfood &&
                   data.status == OrderStatusEnum.NEW &&
                   data.order != null &&
                   data.manual_response?.id == data.order.Id &&
                   !data.close_ack_utc.HasValue &&
                   !data.close_outcome_unknown &&
                   !data.financial_operation_pending &&
                   !data.loyalty_outcome_unknown &&
                   !data.identity_binding_pending &&
                   !data.identity_binding_rejected;
        }
        /// <summary>
        /// Builds a comparison key from every row field except Quantity and Amount, so two rows
        /// match when they describe the same position. A null ParentSku becomes an empty string,
        /// and the price uses invariant "G29", so 10.50 and 10.5 give the same key.
        /// </summary>
        private static string AdditionIdentity(CheckinSplitRow row)
        {
            return JsonConvert.SerializeObject(new { row.Id, row.Sku, parent = row.ParentSku ?? "", row.ParentItem, row.Product, row.Unit, row.Cooking, row.PosId, row.Pos, row.Route, price = row.Price.ToString("G29", System.Globalization.CultureInfo.InvariantCulture) });
        }
        /// <summary>
        /// Flattens the non-deleted order items into one row per purchase, as the check-in basket
        /// sees them. Any other item type, an empty result or a repeated row Id throws
        /// AdditionInvalid.
        /// </summary>
        private static List<CheckinSplitRow> AdditionRows(IOrder order)
        {
            var result = new List<CheckinSplitRow>();
            foreach (var item in order.Items.Where(x => !x.Deleted))
            {
                if (item is IOrderProductItem plain)
                {
                    foreach (var purchase in PurchasesForProduct(plain, checkinModifierQuantity: true, bankModifierQuantity: false, bankQuantitySelected: null))
                    {
                        // A purchase carrying the item's own Id is the product row itself, so it
                        // gets no parent id and no cooking override.
                        if (purchase.Id == plain.Id.ToString())
                        {
                            AddSplitRow(purchase, plain.Product, Guid.Empty, null, result);
                            continue;
                        }
                        // Any other purchase must be exactly one assigned modifier; Single throws
                        // when none or several match. A non-separate modifier inherits the
                        // product's cooking place type.
                        var modifier = plain.AssignedModifiers.Single(x => x.Id.ToString() == purchase.Id);
                        AddSplitRow(purchase, modifier.Product, plain.Id, modifier.IsSeparate ? null : plain.Product.CookingPlaceType, result);
                    }
                    continue;
                }
                if (item is IOrderCompoundItem compound)
                {
                    foreach (var purchase in CompoundPurchases.Create(compound))
                    {
                        var component = new[] { compound.PrimaryComponent, compound.SecondaryComponent }
                            .FirstOrDefault(x => x != null && x.Id.ToString() == purchase.Id);
                        if (component != null)
                        {
                            AddSplitRow(purchase, component.Product, compound.Id, null, result);
                            continue;
                        }
                        // Common modifiers are attributed only to the primary component, so a
                        // common-modifier purchase is parented to the primary. Single throws if
                        // the purchase fits no component or fits both.
                        var parent = new[] { compound.PrimaryComponent, compound.SecondaryComponent }
                            .Where(x => x != null)
                            .Single(x => x.Modifiers.Any(m => m.Id.ToString() == purchase.Id) ||
                                         (x == compound.PrimaryComponent && compound.CommonModifiers.Any(m => m.Id.ToString() == purchase.Id)));
                        var modifier = parent.Modifiers.Concat(parent == compound.PrimaryComponent ? compound.CommonModifiers : Enumerable.Empty<IOrderModifierItem>()).Single(x => x.Id.ToString() == purchase.Id);
                        AddSplitRow(purchase, modifier.Product, parent.Id, modifier.IsSeparate ? null : parent.Product.CookingPlaceType, result);
                    }
                    continue;
                }
                throw new InvalidOperationException(AdditionInvalid);
            }
            // A row Id seen twice would make the Id-sorted pairing in AdditionSame ambiguous, so
            // duplicates reject the whole basket.
            if (result.Count == 0 || result.Select(x => x.Id).Distinct().Count() != result.Count)
            {
                throw new InvalidOperationException(AdditionInvalid);
            }
            return result;
        }
        /// <summary>
        /// Compares two row sets regardless of order: both are sorted by Id and paired, and each
        /// pair must share identity, quantity and amount. A null on either side gives false, and so
        /// do sets of different length.
        /// </summary>
        private static bool AdditionSame(IEnumerable<CheckinSplitRow> expected, IEnumerable<CheckinSplitRow> actual)
        {
            var left = expected == null ? null : expected.OrderBy(x => x.Id).ToArray();
            var right = actual == null ? null : actual.OrderBy(x => x.Id).ToArray();
            return left != null && right != null && left.Length == right.Length &&
                   left.Zip(right, (x, y) => AdditionIdentity(x) == AdditionIdentity(y) && x.Quantity == y.Quantity && x.Amount == y.Amount)
                       .All(x => x);
        }
        /// <summary>
        /// Records the basket on the parent's SwipData. With seed it creates the baseline from the
        /// server response; otherwise it refreshes Current on an existing baseline. Any exception
        /// is swallowed, marks an existing basket invalid and writes a log line.
        /// </summary>
        private static void RememberAdditionBasket(IOrder order, bool seed = false)
        {
            SwipData data = null;
            try
            {
                data = Storage.GetData(order.Id);
                // Only discounts of DiscountType are tolerated. Any other applied discount, a
                // fiscalized order or a non-New order leaves the stored basket untouched.
                if (!AdditionParent(data) || order.Status != OrderStatus.New || order.IsFiscalizedBeforePayment || order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id))
                {
                    return;
                }

                var rows = AdditionRows(order);
                // The basket is kept only when it spans exactly two PosId values and its amount
                // equals the loyalty calculation base. For example, rows totalling 1500 against a
                // base of 1450 are ignored.
                if (rows.Select(x => x.PosId).Distinct().Count() != 2 || rows.Sum(x => x.Amount) != LoyaltyCalculationBase(order))
                {
                    return;
                }

                CheckinSplitBasket snapshot = data.checkin_split_basket;
                if (seed)
                {
                    // The seed must reproduce the server's purchases one for one, matched on id,
                    // SKU, parent, price, quantity and amount, and its total must equal
                    // totalOriginal. If not, no baseline is stored.
                    if (rows.Sum(x => x.Amount) != data.manual_response.totalOriginal ||
                        data.order.Purchases.Count != rows.Count ||
                        data.order.Purchases.Any(p => !rows.Any(r => r.Id == p.Id && r.Sku == p.ProductId && (r.ParentSku ?? "") == (p.parentId ?? "") && r.Price == p.Price && r.Quantity == p.Quantity && r.Amount == p.Amount)))
                    {
                        return;
                    }
                    // Original and Current start as the same list. Later captures replace Current
                    // with a new list, so Original stays the baseline.
                    snapshot = new CheckinSplitBasket { Root = order.Id, ServerId = data.order.Id, Original = rows, Current = rows, Valid = true };
                }
                else
                {
                    // A refresh needs a baseline for the same server order that has not been split
                    // yet. Once Parts is set, Current is frozen.
                    if (snapshot == null || snapshot.ServerId != data.order.Id || snapshot.Parts != null)
                    {
                        return;
                    }
                    snapshot.Current = rows;
                    // Addition is true only when the total grew. For example, Original 1000 and
                    // Current 1300 gives true, and 900 gives false.
                    snapshot.Addition = rows.Sum(x => x.Amount) > snapshot.Original.Sum(x => x.Amount);
                    // The basket stays valid only if every original row survives with at least its
                    // old quantity and every current row uses a PosId and Route pair from the
                    // original. Adding a third route, or lowering an original quantity, makes it
                    // invalid.
                    snapshot.Valid = snapshot.Original.All(old => rows.Any(current => AdditionIdentity(old) == AdditionIdentity(current) && current.Quantity >= old.Quantity)) &&
                                     rows.All(x => snapshot.Original.Any(old => old.PosId == x.PosId && old.Route == x.Route));
                }

                data.checkin_split_basket = snapshot;
                Storage.SaveAndSync(order.Id);
            }
            catch (Exception)
            {
                if (data?.checkin_split_basket != null)
                {
                    data.checkin_split_basket.Valid = false;
                }
                try { SafeLog.Info("SELNOREN-SPLIT-ADDITION stage=capture reason=unavailable requestSent=false"); } catch { }
            }
        }
        /// <summary>
        /// Returns true only when the split was recorded as an addition split; false leaves the
        /// split to the ordinary path.
        /// </summary>
        private static bool PrepareAdditionSplit(SwipData data, Guid[] children)
        {
            var snapshot = data.checkin_split_basket;
            // Only a valid addition basket that is not split yet is divided, and only into two
            // children. Each part holds its child's rows, and together they must hold exactly the
            // current rows; otherwise the split is handled as an ordinary one.
            if (!AdditionParent(data) || snapshot == null || !snapshot.Valid || !snapshot.Addition || snapshot.Parts != null || children.Length != 2)
            {
                return false;
            }
            // Reads each child's rows from the live child order. A child whose rows cannot be
            // built throws out of this method.
            var parts = children.ToDictionary(id => id, id => AdditionRows(PluginContext.Operations.GetOrderById(id)));
            if (!AdditionSame(snapshot.Current, parts.Values.SelectMany(x => x)))
            {
                return false;
            }
            snapshot.Parts = parts;
            Storage.SaveAndSync(data.orderId);
            return true;
        }
        /// <summary>
        /// Gives the total the split children must cover. Without Parts it is the server's
        /// totalOriginal. With Parts the whole snapshot is rechecked and the current total is
        /// returned: Original 1000 (equal to totalOriginal) plus additions of 300 yields 1300.
        /// </summary>
        private static decimal SplitExpectedTotal(SwipData parent)
        {
            var snapshot = parent.checkin_split_basket;
            if (snapshot?.Parts == null)
            {
                return parent.manual_response.totalOriginal;
            }
            // Any mismatch throws instead of falling back, so a corrupted snapshot never yields a
            // total.
            if (snapshot.Schema != 1 || !snapshot.Valid || !snapshot.Addition || snapshot.Root != parent.orderId || snapshot.ServerId != parent.order?.Id ||
                snapshot.Original == null || snapshot.Current == null || snapshot.Original.Sum(x => x.Amount) != parent.manual_response.totalOriginal ||
                snapshot.Parts.Count != 2 || !AdditionSame(snapshot.Current, snapshot.Parts.Values.SelectMany(x => x)))
            {
                throw new InvalidOperationException(AdditionInvalid);
            }
            return snapshot.Current.Sum(x => x.Amount);
        }
        /// <summary>
        /// Checks that a split child still holds exactly the rows assigned to it, and that its
        /// stored pos matches its part's point of sale. Children of a parent without Parts pass
        /// without checks.
        /// </summary>
        private static void ValidateAdditionChild(IOrder order, SwipData data)
        {
            var parent = data?.split_parent_snapshot;
            var snapshot = parent?.checkin_split_basket;
            if (snapshot?.Parts == null)
            {
                return;
            }
            // This call also revalidates the parent snapshot and throws if it is inconsistent.
            var expected = SplitExpectedTotal(parent);
            // rows[0] exists because AdditionRows never returns an empty list for a part.
            if (!snapshot.Parts.TryGetValue(order.Id, out var rows) || !AdditionSame(rows, AdditionRows(order)) || (data.pos != null && data.pos != rows[0].Pos))
            {
                throw new InvalidOperationException(AdditionInvalid);
            }
        }
        /// <summary>
        /// Returns the child's data only while its parent has addition Parts and the child's split
        /// preparation is still pending; otherwise null.
        /// </summary>
        private static SwipData PendingAddition(Guid id)
        {
            var data = Storage.GetData(id);
            return data?.split_parent_snapshot?.checkin_split_basket?.Parts == null || !data.split_preparation_pending ? null : data;
        }
        /// <summary>
        /// Runs at payment for a child of an addition split. It calls CashierFreedom.Recover and
        /// compares total, discount and bonus before and after. Failures inside are swallowed, so
        /// an exception leaves recovered false and shows the reconciliation popup.
        /// </summary>
        private static void RecoverDetachedAdditionAtPayment(Guid id, IOperationService operations, IViewManager view)
        {
            try { if (Storage.GetFinancialData(id)?.split_parent_snapshot?.checkin_split_basket?.Parts == null) { return; } } catch { return; }
            var recovered = false;
            var changed = false;
            try
            {
                var before = FinancialState(operations.GetOrderById(id));
                recovered = CashierFreedom.Recover(id, operations, false, false);
                changed = recovered && (before.discount != 0 || before.bonus != 0);
                var after = FinancialState(operations.GetOrderById(id));
                changed = before.total != after.total || before.discount != after.discount || before.bonus != after.bonus;
            }
            catch { }
            if (!recovered)
            {
                view.ShowOkPopup("SelnoRen", "Чек отвязан от SelnoRen. Не удалось полностью убрать скидку SelnoRen: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
            }
            // A changed amount stops the payment with OperationCanceledException, so the cashier
            // confirms the new total before paying.
            if (changed)
            {
                view.ShowOkPopup("SelnoRen", "Сумма заказа изменилась. Проверьте её и повторите оплату.");
                throw new OperationCanceledException("Сумма изменилась. Требуется повторное подтверждение оплаты.");
            }
        }
        /// <summary>
        /// Runs at payment for an addition-split child whose preparation is unfinished. Each path
        /// that gets past the early returns ends by setting continuingKnownLocalExit and throwing
        /// OperationCanceledException, so the caller must treat that exception as a deliberate
        /// stop.
        /// </summary>
        private void PrepareAdditionAtPayment(Guid id, IOperationService operations, IViewManager view, ref bool continuingKnownLocalExit)
        {
            var data = Storage.GetData(id);
            var parent = data?.split_parent_snapshot;
            var snapshot = parent?.checkin_split_basket;
            if (snapshot?.Parts == null)
            {
                return;
            }
            var children = Storage.GetMatchingData(x => data.parentOrderId.HasValue && x.parentOrderId == data.parentOrderId).Where(x => data.parentOrderId.HasValue && x.parentOrderId == data.parentOrderId).ToArray();
            // Nothing is done unless this order is tracked in PendingSplitOrders or it or a
            // sibling still has preparation pending.
            if (!PendingSplitOrders.ContainsKey(id) && !data.split_preparation_pending && !children.Any(x => x.split_preparation_pending))
            {
                return;
            }
            var prepared = false;
            try
            {
                // The structure must be exact: the child belongs to this parent, there are two
                // parts, and both siblings are keys of Parts. Otherwise the error is only logged
                // and the chooser is shown.
                if (data.parentOrderId != parent.orderId || snapshot.Parts.Count != 2 || !snapshot.Parts.ContainsKey(id) || children.Length != 2 || children.Any(x => !snapshot.Parts.ContainsKey(x.orderId)))
                {
                    throw new InvalidOperationException(AdditionInvalid);
                }
                var pending = children.FirstOrDefault(x => x.split_preparation_pending);
                // Preparation runs locally only when a sibling is pending, earlier preparation has
                // not failed, no split worker is active for the parent, and both parts report
                // calculation ready.
                if (pending != null && !snapshot.PreparationFailed && !SplitWorkers.ContainsKey(parent.orderId) && snapshot.Parts.Keys.All(child => Storage.GetData(child)?.split_calculation_ready == true))
                {
                    PrepareNativeSplitForPayment(pending.orderId, operations, true, false);
                    EnsureSplitPreparationReady(id, ordinaryExit: false);
                    prepared = true;
                }
            }
            catch (Exception)
            {
                try { SafeLog.Info("SELNOREN-SPLIT-ADDITION stage=payment-prepare reason=local-recovery-unavailable requestSent=false"); } catch { }
            }
            if (prepared)
            {
                view.ShowOkPopup("SelnoRen", "Расчёт SelnoRen обновлён. Проверьте сумму и повторите оплату.");
                continuingKnownLocalExit = true;
                throw new OperationCanceledException("Расчёт SelnoRen обновлён. Требуется повторное подтверждение оплаты.");
            }
            // Index 1 means continuing without SelnoRen. Postponing or closing the chooser only
            // cancels the attempt.
            if (view.ShowChooserPopup("SelnoRen — обновление расчёта", new[] { "Отложить оплату", "Продолжить без SelnoRen" }, selectedIndex: -1, buttonWidth: ButtonWidth.Medium) == 1)
            {
                // Choosing to continue detaches the order before the attempt is cancelled, so the
                // retried payment runs without SelnoRen.
                CheckinPrepaymentDetach.Exit(id, operations, view, promptAfterExit: false);
                view.ShowOkPopup("SelnoRen", "Проверьте итоговую сумму и повторите оплату.");
            }
            continuingKnownLocalExit = true;
            throw new OperationCanceledException("Текущая попытка оплаты отменена. Можно продолжить работу с заказом.");
        }
        /// <summary>
        /// Asks the cashier to return or leave SelnoRen when an addition child is still pending or
        /// no longer matches its part. It returns false when no prompt was needed and true once the
        /// prompt was shown. With cancelNavigation, choosing to return throws
        /// AdditionReturnRequestedException.
        /// </summary>
        private static bool OfferAdditionExit(IOrder order, IOperationService operations, IViewManager view, bool cancelNavigation = false)
        {
            var data = Storage.GetData(order.Id);
            if (data?.split_parent_snapshot?.checkin_split_basket?.Parts == null)
            {
                return false;
            }
            if (!data.split_preparation_pending)
            {
                try
                {
                    // A consistent, non-pending child needs no prompt; a validation failure falls
                    // through to the chooser.
                    ValidateAdditionChild(order, data);
                    return false;
                }
                catch
                {
                }
            }
            if (view.ShowChooserPopup("SelnoRen — обновление расчёта", new[] { "Вернуться к заказу", "Продолжить без SelnoRen" }, selectedIndex: -1, buttonWidth: ButtonWidth.Medium) == 1)
            {
                CheckinPrepaymentDetach.Exit(order.Id, operations, null, false);
            }
            else if (cancelNavigation)
            {
                throw new AdditionReturnRequestedException();
            }
            return true;
        }
        /// <summary>
        /// Decides navigation for a pending addition child. True means the order was recovered or
        /// detached, and false means it may proceed. Otherwise it throws to keep the cashier on the
        /// order while preparation runs.
        /// </summary>
        private bool AdditionNavigation(IOrder order, IOperationService operations, IViewManager view)
        {
            var pending = PendingAddition(order.Id);
            if (pending == null)
            {
                return false;
            }
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                // An already detached order is recovered rather than prompted again.
                CheckinPrepaymentDetach.Recover(order.Id, operations);
                return true;
            }
            var parent = pending.split_parent_snapshot;
            var children = parent.checkin_split_basket.Parts.Keys.ToArray();
            if (!SplitWorkers.ContainsKey(parent.orderId))
            {
                if (!parent.checkin_split_basket.PreparationFailed && children.All(id => Storage.GetData(id)?.split_calculation_ready == true))
                {
                    return false;
                }
                // After a failed preparation or an attempted transfer the split cannot be prepared
                // again here, so the order leaves SelnoRen.
                if (parent.checkin_split_basket.PreparationFailed || children.Any(id => Storage.GetData(id)?.split_transfer_attempted == true))
                {
                    CheckinPrepaymentDetach.Exit(order.Id, operations, null, false);
                    return true;
                }
                // With no worker running and preparation unfinished, split loyalty is scheduled
                // before the cashier is asked.
                ScheduleSplitLoyalty(parent.orderId, children, null, parent);
            }
            OfferAdditionExit(order, operations, view, cancelNavigation: true);
            if (CheckinPrepaymentDetach.IsDetached(order.Id))
            {
                return true;
            }
            // Both parts may have become ready while the chooser was open, in which case
            // navigation proceeds.
            if (children.All(id => Storage.GetData(id)?.split_calculation_ready == true))
            {
                return false;
            }
            throw new OperationCanceledException("SelnoRen обновляет расчёт. Можно вернуться к заказу или продолжить без SelnoRen.");
        }

        /// <summary>
        /// An exit can be recovered only for an order that has no fiscal cheque, is not fiscalized
        /// before payment, and is in New or Bill status.
        /// </summary>
        private static bool CanRecoverTwoPosCheckinExit(IOrder order)
        {
            return order != null &&
                   !order.IsFiscalizedBeforePayment &&
                   !order.FiscalChequeNumbers.Any() &&
                   (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill);
        }
        /// <summary>
        /// Recognizes the root of a two-point check-in, judged from both the live order and its
        /// stored data. Unlike AdditionParent, it accepts Bill status as well as New, requires that
        /// no payments exist, and uses CheckinRebindGroups.Origin for the origin check.
        /// </summary>
        private static bool TwoPosCheckinRoot(IOrder order, SwipData data)
        {
            return Properties.Settings.Default.use_multimerchants &&
                   order != null &&
                   !order.ParentOrderId.HasValue &&
                   (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) &&
                   !order.IsFiscalizedBeforePayment &&
                   !order.FiscalChequeNumbers.Any() &&
                   !order.Payments.Any() &&
                   data?.orderId == order.Id &&
                   CheckinRebindGroups.Origin(data) &&
                   !data.remote_replica &&
                   !data.parentOrderId.HasValue &&
                   !data.prebill_root.HasValue &&
                   data.checkin_external_net == null &&
                   data.order != null &&
                   data.manual_response?.id == data.order.Id;
        }
        #endregion
    }
}
