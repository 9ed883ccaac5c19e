/*
 * Builds and installs a shared pre-bill that splits one order across points of sale.
 * ProposePrebill checks the stored payload, groups the order's root items by the point of sale
 * each resolves to through PrebillPos, turns each group into a merchant request with its own
 * purchase lines, and hashes the stable fields into a fingerprint. PreparePrebill is the entry
 * point: under guards and a per-order preparation scope it reads the journaled group, records the
 * owning terminal in order external data, prepares the group, then makes the order's SelnoRen
 * discount match the calculated per-item vector, rewriting it and re-reading the order when they
 * differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Extensions;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>,
        IObserver<(IOrder, IUser)>
    {
        /// <summary>
        /// Maps one product line to purchases: the product itself first, then one purchase per live
        /// modifier. Any field or mapping it cannot express exactly is logged through
        /// ProductMappingDiagnostic and aborts the whole pre-bill with an exception instead of
        /// being skipped. validateRoute also requires each modifier to resolve to the parent's
        /// point of sale.
        /// </summary>
        private static List<Purchase> ProductPurchases(IOrderProductItem item, bool validateRoute,
            bool checkinModifierQuantity = false, bool bankModifierQuantity = false,
            Action bankQuantitySelected = null)
        {
            if (item.Amount <= 0 || item.Price < 0 || string.IsNullOrWhiteSpace(item.Product.Number))
            {
                ProductMappingDiagnostic.Rejected(item, null, validateRoute,
                    ProductMappingRejection.ProductFields);
                throw new InvalidOperationException(
                    "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
            }
            var purchases = new List<Purchase>
            {
                PrebillPurchase(item)
            };
            // Deleted modifiers are ignored; the rest are validated before any arithmetic.
            foreach (var modifier in item.AssignedModifiers.Where(x => !x.Deleted))
            {
                if (modifier.Amount < 0 || modifier.Price < 0 || modifier.Cost < 0 ||
                    modifier.PayableAmount < 0 || modifier.PayableAmount > modifier.Amount)
                {
                    ProductMappingDiagnostic.Rejected(item, modifier, validateRoute,
                        ProductMappingRejection.ModifierFields);
                    throw new InvalidOperationException(
                        "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                }
                // A modifier with zero amount and zero cost adds nothing to the bill, so it gets
                // no purchase line.
                if (modifier.Amount == 0 && modifier.Cost == 0)
                    continue;
                // Parent-dependent modifiers scale with the product quantity: product amount 2
                // with modifier amount 1.5 gives quantity 3; an independent modifier keeps 1.5.
                var quantity = modifier.Amount * (modifier.AmountIndependentOfParentAmount
                    ? 1M
                    : item.Amount);
                var amount = modifier.Price * quantity;
                // && binds tighter than ||, so the bank flag only counts when routes are not
                // validated. The case holds when the scaled amount disagrees with the cost but the
                // unscaled one matches it: product amount 2, modifier amount 1, price 50, cost 50
                // gives scaled amount 100, while 1 × 50 = 50 equals the cost.
                var checkinQuantity = (checkinModifierQuantity || bankModifierQuantity && !validateRoute) &&
                    !modifier.AmountIndependentOfParentAmount && modifier.Price > 0 &&
                    modifier.PayableAmount == modifier.Amount &&
                    amount != modifier.Cost && modifier.Amount * modifier.Price == modifier.Cost;
                // In that case the parent multiplier is dropped, so the purchase carries quantity
                // 1 and amount 50, matching the stored cost.
                if (checkinQuantity)
                {
                    quantity = modifier.Amount;
                    amount = modifier.Price * quantity;
                }
                // Final gate after the quantity choice: the amount must equal the modifier's cost
                // exactly and have at most two decimals, and a priced modifier must be fully
                // payable.
                if (quantity <= 0 || modifier.Price > 0 && modifier.PayableAmount != modifier.Amount ||
                    amount != modifier.Cost || Math.Round(amount, 2) != amount ||
                    string.IsNullOrWhiteSpace(item.Product.Number) ||
                    string.IsNullOrWhiteSpace(modifier.Product.Number) ||
                    validateRoute && PrebillPos(modifier, item).Id != PrebillPos(item).Id)
                {
                    ProductMappingDiagnostic.Rejected(item, modifier, validateRoute,
                        ProductMappingRejection.ModifierMapping, quantity, amount);
                    throw new InvalidOperationException(
                        "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                }
                // Only the quantity correction is reported here, through the diagnostic that
                // matches the flag that enabled it.
                if (checkinQuantity)
                {
                    if (checkinModifierQuantity)
                    {
                        ProductMappingDiagnostic.CheckinQuantity(item, modifier, quantity,
                            amount, validateRoute);
                    }
                    else
                    {
                        ProductMappingDiagnostic.ObserveBankQuantity(bankQuantitySelected);
                    }
                }
                // The parent is linked by product number rather than line id, and the modifier's
                // line id becomes the purchase id.
                purchases.Add(new Purchase
                {
                    Id = modifier.Id.ToString(),
                    ProductId = modifier.Product.Number,
                    parentId = item.Product.Number,
                    Name = modifier.Product.Name,
                    Quantity = quantity,
                    Price = modifier.Price,
                    Amount = amount,
                    unit = modifier.Product.MeasuringUnit.Name
                });
            }
            return purchases;
        }

        /// <summary>
        /// The product's cooking place type picks its point of sale; a missing type or an unmapped
        /// type both abort the pre-bill.
        /// </summary>
        private static IPointOfSale PrebillPos(IOrderProductItem item)
        {
            var kitchen = item.Product.CookingPlaceType ?? throw new InvalidOperationException(
                "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
            return PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(kitchen) ??
                throw new InvalidOperationException(
                    "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
        }
        /// <summary>
        /// Resolves the single point of sale for a root item. Compound items must have a primary
        /// component, and both components plus every contributing modifier must land on the same
        /// point of sale, otherwise the item cannot be placed in one part.
        /// </summary>
        private static IPointOfSale PrebillPos(IOrderRootItem item)
        {
            if (item is IOrderProductItem product) return PrebillPos(product);
            if (!(item is IOrderCompoundItem compound) || compound.PrimaryComponent == null)
                throw new InvalidOperationException(
                    "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
            IPointOfSale pos = null;
            // The secondary component is optional and filtered out when null.
            foreach (var component in new[] { compound.PrimaryComponent, compound.SecondaryComponent }.Where(x => x != null))
            {
                var kitchen = component.Product.CookingPlaceType ?? throw new InvalidOperationException(
                    "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                var componentPos = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(kitchen);
                if (componentPos == null || pos != null && pos.Id != componentPos.Id)
                    throw new InvalidOperationException(
                        "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                pos = componentPos;
                // Common modifiers are checked once, together with the primary component.
                var modifiers = component.Modifiers.Where(x => !x.Deleted);
                if (component == compound.PrimaryComponent)
                    modifiers = modifiers.Concat(compound.CommonModifiers.Where(x => !x.Deleted));
                foreach (var modifier in modifiers)
                {
                    // Modifiers without a cooking place type follow their component unless marked
                    // separate; a separate modifier must have its own type that maps to the same
                    // point of sale.
                    if (modifier.Amount == 0 && modifier.Cost == 0) continue;
                    var kitchenType = modifier.Product.CookingPlaceType;
                    if (kitchenType == null && !modifier.IsSeparate) continue;
                    if (kitchenType == null || PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(kitchenType)
                            ?.Id != pos.Id)
                        throw new InvalidOperationException(
                            "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                }
            }
            return pos;
        }

        /// <summary>
        /// A modifier without a cooking place type that is not separate inherits its parent's point
        /// of sale; a separate one must have its own mapped type.
        /// </summary>
        private static IPointOfSale PrebillPos(IOrderModifierItem item, IOrderProductItem parent)
        {
            var kitchen = item.Product.CookingPlaceType;
            if (kitchen == null && !item.IsSeparate) return PrebillPos(parent);
            if (kitchen == null)
                throw new InvalidOperationException(
                    "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
            return PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(kitchen) ??
                throw new InvalidOperationException(
                    "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
        }

        /// <summary>
        /// Creates an unsaved group from the order and a payload that must be a manual, still-new,
        /// fully answered payload for the same order, with a write value that is a non-negative
        /// whole number fitting in int.
        /// </summary>
        private static PrebillGroup ProposePrebill(IOrder order, SwipData data)
        {
            if (data?.order == null || !data.manual || data.close_outcome_unknown ||
                data.status != OrderStatusEnum.NEW || data.manual_response == null ||
                data.manual_response.id != data.order.Id || data.write < 0 ||
                decimal.Truncate(data.write) != data.write || data.write > int.MaxValue)
                throw new InvalidOperationException(
                    "SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            // The whole construction runs inside a continuation scope opened for this payload,
            // which is disposed on return or exception.
            using (CheckinExternalNet.OpenContinuation(data, "prebill-propose"))
            {
            // Each call yields a fresh GroupId. Parent is a deep copy made by a JSON round trip,
            // so later changes to the payload object do not reach the group.
            var group = new PrebillGroup
            {
                OrderId = order.Id,
                GroupId = Guid.NewGuid(),
                OwnerTerminalId = PluginContext.Operations.GetHostTerminal().Id,
                Points = (int)data.write,
                ExpectedPrepayment = PrepaymentSum(order),
                Parent = JsonConvert.DeserializeObject<SwipData>(JsonConvert.SerializeObject(data))
            };
            // Root items are grouped by the point of sale id and ordered by it, and purchases are
            // ordered by id, so the parts and lines come out in the same order for the same order
            // content.
            foreach (var roots in PrebillProducts(order).GroupBy(x => PrebillPos(x).Id).OrderBy(x => x.Key))
            {
                // All roots in a group resolve to this same point of sale, so the first one names
                // it; its name selects the merchant, store and cash route.
                var pos = PrebillPos(roots.First());
                var route = PrebillApi.Route(pos.Name);
                var purchases = roots.SelectMany(PrebillPurchases)
                    .OrderBy(x => x.Id).ToList();
                var lineTotal = purchases.Sum(x => x.Amount);
                // A part total with more than two decimals cannot be sent, so it aborts the
                // proposal.
                if (Math.Round(lineTotal, 2) != lineTotal)
                    throw new InvalidOperationException(
                        "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                // Each part becomes its own merchant order with a new MerchantOrderId, tied to the
                // others through parentOrderRef set to the group id.
                group.Parts.Add(new PrebillPart
                {
                    PointOfSaleId = pos.Id, Pos = pos.Name, MerchantId = route.Merchant,
                    StoreId = route.Store, CashId = route.Cash,
                    Request = new Order
                    {
                        MerchantOrderId = Guid.NewGuid().ToString(),
                        MerchantOrderNumber = order.Number.ToString(),
                        parentOrderRef = group.GroupId.ToString(), MerchantId = route.Merchant,
                        MerchantStore = route.Store, MerchantCash = route.Cash,
                        MerchantCashierId = order.Cashier?.Id.ToString() ?? "",
                        MerchantCashier = order.Cashier?.Name ?? "",
                        TableNumber = order.Tables.FirstOrDefault()?.Number,
                        FiscalCheckBeforePayment = NeedFiscalCheckBeforePayment(order),
                        Total = lineTotal, TotalOriginal = lineTotal,
                        Purchases = purchases
                    }
                });
            }
            // The fingerprint basis leaves out the newly generated group and merchant order ids,
            // so two proposals for the same points, wallet, phone, routes and purchases hash to
            // the same Base64 SHA-256 value.
            var basis = JsonConvert.SerializeObject(new
            {
                group.Points, data.wallet_id, phone = data.phone,
                parts = group.Parts.Select(x => new { x.PointOfSaleId, x.MerchantId, x.StoreId, x.CashId, x.Request.Purchases })
            });
            using (var sha = SHA256.Create())
                group.Fingerprint = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(basis)));
            return group;
            }
        }

        /// <summary>
        /// True only when the order's realized total equals the sum of the parts' calculated totals
        /// and the order's SelnoRen discounts reproduce the per-item vector computed for the group.
        /// </summary>
        private static bool PrebillDiscountMatches(IOrder order, PrebillGroup group)
        {
            var vector = PrebillRules.Discounts(group);
            if (RealizedTotal(order) !=
                group.Parts.Sum(x => x.Calculation.total)) return false;
            var selnoren = order.AppliedDiscounts
                .Where(x => x.Discount.DiscountType.Id == DiscountType.Id).ToArray();
            // When the vector discounts nothing, any SelnoRen discounts present must all be zero;
            // no discount at all also passes.
            if (vector.Sum(x => x.discount) == 0)
                return selnoren.All(x => x.DiscountSum == 0);
            // Otherwise exactly one selective SelnoRen discount must exist, and its per-item sums
            // must match the vector in both directions; an item missing from the actual map counts
            // as 0, so zero vector entries need no entry.
            if (selnoren.Length != 1 || !selnoren[0].Discount.IsSelectivelyApplied) return false;
            var actual = selnoren[0].DiscountSumByOrderItemId;
            return actual.All(x => vector.Any(v => v.id == x.Key && v.discount == x.Value)) &&
                vector.All(x => (actual.TryGetValue(x.id, out var a) ? a : 0) == x.discount);
        }

        /// <summary>
        /// Replaces rather than adjusts: every SelnoRen discount is deleted first, then a single
        /// flexible-sum discount of the vector total is added and spread over the positive entries.
        /// A vector of (A,30),(B,0),(C,20) gives a 50 discount applied selectively to A and C only.
        /// </summary>
        private static void WritePrebillDiscounts(IEditSession edit, IOrder order,
            IReadOnlyList<(Guid itemId, decimal discount)> vector)
        {
            foreach (var discount in order.AppliedDiscounts
                .Where(x => x.Discount.DiscountType.Id == DiscountType.Id))
                edit.DeleteDiscount(discount.Discount, order);
            var sum = vector.Sum(x => x.discount);
            // With a zero or negative total the order is left with no SelnoRen discount.
            if (sum <= 0) return;
            edit.AddFlexibleSumDiscount(sum, DiscountType, order);
            edit.ChangeSelectiveDiscount(vector.Where(x => x.discount > 0).ToArray(), order,
                DiscountType);
        }

        /// <summary>
        /// Installs or re-checks the shared pre-bill for an order before billing. It returns
        /// quietly when multi-merchant mode is off, when the payload is not manual, or when no
        /// split is required, and it throws while an earlier financial or loyalty outcome is
        /// unresolved. captureTwoPosCheckin, when given, is called exactly once per preparation
        /// attempt, with the payload for the two-point check-in case or null otherwise.
        /// </summary>
        private static void PreparePrebill(IOrder order, IOperationService os,
            Action<SwipData> captureTwoPosCheckin = null)
        {
            CheckinRebindGuard.EnsureReady(order.Id, "prepare-prebill");
            if (Storage.GetData(order.Id)?.financial_operation_pending ?? false)
                throw new InvalidOperationException(
                    "SelnoRen: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
            if (Storage.GetData(order.Id)?.loyalty_outcome_unknown ?? false)
                throw new InvalidOperationException(
                    "SelnoRen: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
            if (!Properties.Settings.Default.use_multimerchants) return;
            using (EnterPrebillForPreparation(order))
            {
            // The readiness check is repeated after entering the preparation scope, since state
            // may change while waiting for it.
            CheckinRebindGuard.EnsureReady(order.Id, "prepare-prebill-locked");
            var journal = PrebillStore;
            var group = journal.Read(order.Id);
            if (group != null) PrebillRules.Known(group);
            // Once native children or a prebill root exist, the group is past preparation and only
            // the payment is validated.
            if (group?.NativeChildren.Count > 0 || Storage.GetData(order.Id)?.prebill_root != null)
            {
                ValidatePrebillPayment(order);
                return;
            }
            var payloadData = Storage.GetData(order.Id);
            // A live group without a payload means the previous preparation result is unknown, so
            // it stops instead of repeating loyalty.
            if (group != null && !group.Canceled && payloadData == null)
                throw new InvalidOperationException(
                    "SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            if (!(payloadData?.manual ?? false)) return;
            if (PluginContext.Operations.NeedToSplitOrderBeforePayment(order)
                    .CheckSplitRequiredResult != CheckSplitRequiredResult.ShouldBeSplit)
            {
                // If the order no longer needs splitting, an existing live group is cancelled and
                // the order stays whole.
                if (group != null && !group.Canceled) PrebillEngine(journal).Cancel(group);
                return;
            }
            // The discount vector is written as one flexible-sum discount applied selectively, so
            // the discount type must allow both.
            if (DiscountType?.CanApplySelectively != true || !DiscountType.DiscountByFlexibleSum)
                throw new InvalidOperationException(
                    "SelnoRen: для общего пречека разрешите применение скидки SelnoRen к отдельным позициям в настройках braratro.");
            var proposed = ProposePrebill(order, payloadData);
            // The two-point check-in path needs a callback, exactly two parts and a
            // TwoPosCheckinRoot match.
            var results = captureTwoPosCheckin != null && proposed.Parts.Count == 2 &&
                TwoPosCheckinRoot(order, payloadData);
            if (captureTwoPosCheckin != null)
                captureTwoPosCheckin.Invoke(results ? payloadData : null);
            var installed = PluginContext.Operations.TryGetOrderExternalDataByKey(order, PrebillOwnerKey);
            // The owner key must be absent or equal to this terminal's id, and a key may only
            // exist together with a journaled group; anything else stops the preparation.
            if (installed != null && installed != proposed.OwnerTerminalId.ToString() ||
                installed != null && group == null)
                throw new InvalidOperationException(
                    "SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            // The proposal is journaled before ownership is written to the order, so an installed
            // key implies a saved group on later attempts.
            if (group == null) journal.Save(proposed);
            if (installed == null)
            {
                os.AddOrderExternalData(PrebillOwnerKey,
                    new ExternalDataItem(proposed.OwnerTerminalId.ToString(), false),
                    order, os.GetDefaultCredentials());
                // The order is re-read so the following checks see the external data just added.
                order = PluginContext.Operations.GetOrderById(order.Id);
            }
            var prepared = PrebillEngine(journal).Prepare(proposed);
            // For the two-point case the detach mapping scope stays open until discounts are
            // verified and the group is saved.
            using (results ? Host.CheckinPrepaymentDetach.Mapping(payloadData) : null)
            {
                if (results)
                {
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    VerifyTwoPosCheckinPrebill(order, payloadData, prepared);
                }
                if (!PrebillDiscountMatches(order, prepared))
                {
                    // Discounts are only rewritten while the order is still New; otherwise the
                    // mismatch cancels printing and payment.
                    if (order.Status != OrderStatus.New)
                        throw new InvalidOperationException(
                            "SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
                    var edit = os.CreateEditSession();
                    WritePrebillDiscounts(edit, order, PrebillRules.Discounts(prepared));
                    os.SubmitChanges(edit, os.GetDefaultCredentials());
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // The rewritten discounts are checked again on a fresh copy of the order, and
                    // a second mismatch aborts.
                    if (!PrebillDiscountMatches(order, prepared))
                        throw new InvalidOperationException(
                            "SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
                }
                // Applied and the current prepayment sum are saved only after the discounts match.
                prepared.Applied = true;
                prepared.ExpectedPrepayment = PrepaymentSum(order);
                journal.Save(prepared);
                SafeLog.Info("SELNOREN-PREBILL: exact group discounts verified before bill; root=" + order.Id);
            }
            }
        }
    }
}
