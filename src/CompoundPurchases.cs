/*
 * Converts one compound order item into flat Purchase lines for the loyalty calculation: one line
 * per present component, followed by that component's non-deleted, non-zero modifiers. The item's
 * common modifiers are attached to the primary component. Any shape that cannot be mapped
 * unambiguously throws the Unsupported message instead of returning partial lines, whether that is
 * an inconsistent price, a missing product number or a duplicate ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class CompoundPurchases
    {
        internal const string Unsupported = "SWiP: составное блюдо нельзя однозначно передать в расчёт лояльности. Обратитесь в поддержку; оплата остановлена.";

        internal static List<Purchase> Create(IOrderCompoundItem item)
        {
            if (item.Deleted || item.Amount <= 0 || item.PrimaryComponent == null)
                throw new InvalidOperationException(Unsupported);
            // Common modifiers count only if they are not deleted and have a non-zero amount or
            // cost; they are rejected when a secondary component exists, because they are attached
            // to the primary component alone.
            var commonModifiers = item.CommonModifiers.Where(x => !x.Deleted && (x.Amount != 0 || x.Cost != 0)).ToArray();
            if (item.SecondaryComponent != null && commonModifiers.Length > 0)
                throw new InvalidOperationException(Unsupported);

            var purchases = new List<Purchase>();
            foreach (var component in new[] { item.PrimaryComponent, item.SecondaryComponent }.Where(x => x != null))
            {
                // Component cost must equal price times item amount exactly, e.g. price 150 with
                // amount 2 requires cost 300.
                if (component.Id == Guid.Empty || component.Price < 0
                    || component.Price * item.Amount != component.Cost
                    || string.IsNullOrWhiteSpace(component.Product?.Number))
                    throw new InvalidOperationException(Unsupported);
                purchases.Add(new Purchase { Id = component.Id.ToString(), ProductId = component.Product.Number,
                    Name = component.Product.Name, Quantity = item.Amount, Price = component.Price,
                    Amount = component.Cost, unit = component.Product.MeasuringUnit.Name });
                var modifiers = component.Modifiers.Where(x => !x.Deleted);
                if (component == item.PrimaryComponent) modifiers = modifiers.Concat(commonModifiers);
                foreach (var modifier in modifiers)
                {
                    if (modifier.Amount == 0 && modifier.Cost == 0) continue;
                    // Quantity scales with item amount unless the modifier is amount-independent.
                    // Modifier amount 1, item amount 2 and price 30 give quantity 2 and cost 60,
                    // which must equal modifier.Cost; if independent, the result is quantity 1 and
                    // cost 30.
                    var quantity = modifier.Amount * (modifier.AmountIndependentOfParentAmount ? 1 : item.Amount);
                    var cost = modifier.Price * quantity;
                    // PayableAmount must lie between 0 and Amount, and a priced modifier must be
                    // payable in full; only zero-price modifiers may have a smaller payable
                    // amount.
                    if (modifier.Id == Guid.Empty || quantity <= 0 || modifier.Price < 0
                        || cost != modifier.Cost || modifier.PayableAmount < 0
                        || modifier.PayableAmount > modifier.Amount
                        || ((modifier.Price > 0 && modifier.PayableAmount != modifier.Amount)
                            || string.IsNullOrWhiteSpace(modifier.Product?.Number)))
                        throw new InvalidOperationException(Unsupported);
                    // Each modifier line links to its component through parentId, which holds the
                    // component's product number.
                    purchases.Add(new Purchase { Id = modifier.Id.ToString(), ProductId = modifier.Product.Number,
                        parentId = component.Product.Number, Name = modifier.Product.Name, Quantity = quantity,
                        Price = modifier.Price, Amount = cost, unit = modifier.Product.MeasuringUnit.Name });
                }
            }
            // Duplicate line IDs, such as a modifier sharing an ID with a component, reject the
            // whole item.
            if (purchases.Select(x => x.Id).Distinct().Count() != purchases.Count)
                throw new InvalidOperationException(Unsupported);
            return purchases;
        }
    }
}
