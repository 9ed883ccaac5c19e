/*
 * Checks a calculated group before discounts are applied. Discounts validates every part's server
 * calculation against its request and flattens the accepted line discounts, while Matches compares
 * one part with a receipt. Failures raise PrebillValidationException, whose Code and Diagnostic
 * say which part and line failed while the message stays the fixed Invalid text.
 */
using Brarovo.Front.Api.Data.Common;
using SmartWallet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor {
    /// <summary>
    /// One receipt as compared by Matches. Basis is checked against the request's TotalOriginal and
    /// Total against the calculated total.
    /// </summary>
    internal sealed class PrebillReceipt {
        internal Guid Id; internal Guid PointOfSaleId; internal decimal Basis; internal decimal Total; internal decimal Prepayment; internal List<Purchase> Purchases; internal Dictionary<Guid, decimal> Discounts;
    }
    internal sealed class PrebillValidationException : InvalidOperationException {
        internal string Code { get; }
        internal string Diagnostic { get; }
        internal PrebillValidationException(string code, int part = -1, int line = -1, decimal? actual = null, decimal? expected = null) : base(PrebillRules.Invalid) {
            // -1 and "none" mark absent values. Invariant culture keeps "." as the separator, e.g.
            // "code=TOTAL_MISMATCH; partIndex=0; lineIndex=-1; actual=10.5; expected=10".
            Code = code; Diagnostic = "code=" + code + "; partIndex=" + part + "; lineIndex=" + line + "; actual=" + (actual?.ToString(CultureInfo.InvariantCulture) ?? "none") + "; expected=" + (expected?.ToString(CultureInfo.InvariantCulture) ?? "none");
        }
    }
    internal static class PrebillRules {
        internal const string Uncertain = "SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.";
        internal const string Invalid = "SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.";
        internal const string Setup = "SelnoRen: для общего пречека разрешите применение скидки SelnoRen к отдельным позициям в настройках braratro.";
        internal const string Unsupported = "SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.";
        internal static bool Matches(PrebillPart part, PrebillReceipt receipt) {
            if (part.PointOfSaleId != receipt.PointOfSaleId || part.Request.TotalOriginal != receipt.Basis || part.Calculation.total != receipt.Total || part.Request.Purchases.Count != receipt.Purchases.Count) return false;
            // Duplicate purchase ids in the request make ToDictionary throw rather than return
            // false.
            Dictionary<string, Purchase> source = part.Request.Purchases.ToDictionary(x => x.Id);
            // Discounts must agree in both directions. A line discount missing from the receipt
            // counts as 0, so only zero discounts may be left out.
            if (receipt.Discounts == null || receipt.Discounts.Any(x => !part.Calculation.lineDiscounts.Any(l => l.ItemId == x.Key && l.Discount == x.Value)) || part.Calculation.lineDiscounts.Any(l => (receipt.Discounts.TryGetValue(l.ItemId, out var discount) ? discount : 0m) != l.Discount)) return false;
            // With equal counts and distinct ids, every request purchase is matched exactly once.
            return receipt.Purchases.Select(x => x.Id).Distinct().Count() == source.Count && receipt.Purchases.All(x => source.TryGetValue(x.Id, out Purchase expected) && expected.ProductId == x.ProductId && expected.Amount == x.Amount && expected.Quantity == x.Quantity && expected.Price == x.Price && expected.parentId == x.parentId);
        }
        internal static void Known(PrebillGroup group) { if (!string.IsNullOrEmpty(group.PendingOperation)) throw new InvalidOperationException(Uncertain); }
        internal static List<(Guid id, decimal discount)> Discounts(PrebillGroup group) {
            // A group must be calculated, not canceled and have at least two parts.
            Known(group); if (!group.Calculated || group.Canceled || group.Parts.Count < 2) throw new PrebillValidationException("GROUP_STATE_INVALID");
            // seen spans all parts, so an item id reused in another part fails as
            // LINE_ID_MISMATCH. ids rejects a repeated server order id.
            List<(Guid, decimal)> result = new List<(Guid, decimal)>(); HashSet<Guid> seen = new HashSet<Guid>(); HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (PrebillPart part in group.Parts) {
                int p = group.Parts.IndexOf(part); ServerLoyaltyCalculation c = part.Calculation;
                if (c == null || c.id != part.ServerOrderId || !ids.Add(c.id)) throw new PrebillValidationException("ORDER_ID_MISMATCH", p);
                if (c.totalOriginal != part.Request.TotalOriginal) throw new PrebillValidationException("TOTAL_MISMATCH", p, -1, c.totalOriginal, part.Request.TotalOriginal);
                if (c.lineDiscounts == null || c.lineDiscounts.Count != part.Request.Purchases.Count) throw new PrebillValidationException("LINE_COUNT_MISMATCH", p, -1, c.lineDiscounts?.Count, part.Request.Purchases.Count);
                // A purchase id that is not a Guid throws FormatException here, not a validation
                // exception.
                Dictionary<Guid, Purchase> lines = part.Request.Purchases.ToDictionary(x => Guid.Parse(x.Id));
                decimal sum = 0;
                foreach (ServerPurchaseDiscount line in c.lineDiscounts) {
                    Purchase source; int i = c.lineDiscounts.IndexOf(line);
                    if (line == null || !seen.Add(line.ItemId) || !lines.TryGetValue(line.ItemId, out source)) throw new PrebillValidationException("LINE_ID_MISMATCH", p, i);
                    if (source.Amount != line.Amount || source.Quantity != line.Quantity) throw new PrebillValidationException("AMOUNT_OR_QUANTITY_MISMATCH", p, i);
                    // A child line must carry its parent and product ids, and the request must
                    // hold a top-level purchase for that parent product.
                    if (source.parentId != null && (line.ParentProductId != source.parentId || line.ProductId != source.ProductId || !part.Request.Purchases.Any(x => x.parentId == null && x.ProductId == source.parentId))) throw new PrebillValidationException("PRODUCT_OR_PARENT_MISMATCH", p, i);
                    if (line.Discount < 0) throw new PrebillValidationException("NEGATIVE_LINE_DISCOUNT", p, i, line.Discount, 0);
                    if (line.Discount > line.Amount) throw new PrebillValidationException("LINE_DISCOUNT_EXCEEDS_AMOUNT", p, i, line.Discount, line.Amount);
                    // 1.23 passes; 1.234 fails because rounding changes it.
                    if (decimal.Round(line.Discount, 2) != line.Discount) throw new PrebillValidationException("LINE_DISCOUNT_PRECISION", p, i, line.Discount);
                    result.Add((line.ItemId, line.Discount)); sum += line.Discount;
                }
                decimal expected; try { expected = c.VerifiedDiscount(); } catch (InvalidOperationException) { throw new PrebillValidationException("TOTAL_MISMATCH", p); }
                // Equality is exact: lines of 1.50 and 2.25 need a verified discount of 3.75.
                if (sum != expected) throw new PrebillValidationException("DISCOUNT_SUM_MISMATCH", p, -1, sum, expected);
            }
            return result;
        }
    }
}
