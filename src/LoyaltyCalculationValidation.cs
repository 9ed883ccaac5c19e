/*
 * Checks loyalty data at two points: VerifyRequest rejects a malformed order before it is sent,
 * and Verify compares the server's calculation with the requested purchases, stopping on the first
 * mismatch with a coded LoyaltyValidationException through Fail. SameOrder tells whether two
 * orders carry identical lines and totals in any line order. All comparisons use exact decimal
 * equality, with no rounding tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class LoyaltyCalculationValidation
    {
        internal const string UnknownOutcome = "SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.";
        internal const string Invalid = "SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.";
        /// <summary>
        /// Every row needs a non-empty GUID Id, unique across rows, a product, a positive quantity
        /// and Price × Quantity equal to Amount. A row with parentId must name the ProductId of a
        /// top-level row. Example: rows of 150 × 2 = 300 and 200 with merchantDiscount 50 require
        /// TotalOriginal 450.
        /// </summary>
        internal static void VerifyRequest(Order order, decimal merchantDiscount = 0)
        {
            var rows = order?.Purchases;
            if (rows == null || rows.Count == 0 || order.TotalOriginal < 0
                || rows.Any(x => x == null || !Guid.TryParse(x.Id, out var guid) || guid == Guid.Empty
                    || string.IsNullOrWhiteSpace(x.ProductId) || x.Quantity <= 0 || x.Price < 0 || x.Amount < 0
                    || x.Price * x.Quantity != x.Amount) || rows.Select(x => x.Id).Distinct().Count() != rows.Count
                || rows.Any(x => !string.IsNullOrEmpty(x.parentId)
                    && !rows.Any(parent => string.IsNullOrEmpty(parent.parentId) && parent.ProductId == x.parentId))
                || merchantDiscount < 0
                || rows.Sum(x => x.Amount) - merchantDiscount != order.TotalOriginal)
                throw new InvalidOperationException(Invalid);
        }
        /// <summary>
        /// Returns false rather than throwing. Ids must be unique on both sides, so with equal
        /// counts the line matching is one-to-one. A null parentId equals an empty one.
        /// </summary>
        internal static bool SameOrder(Order left, Order right)
        {
            if (left?.Purchases == null || right?.Purchases == null || left.TotalOriginal != right.TotalOriginal
                || left.Purchases.Any(x => x == null) || right.Purchases.Any(x => x == null)
                || left.Purchases.Count != right.Purchases.Count
                || left.Purchases.Select(x => x.Id).Distinct().Count() != left.Purchases.Count
                || right.Purchases.Select(x => x.Id).Distinct().Count() != right.Purchases.Count)
                return false;
            return left.Purchases.All(a => right.Purchases.Any(b => a.Id == b.Id && a.ProductId == b.ProductId
                && a.Quantity == b.Quantity && a.Price == b.Price && a.Amount == b.Amount && (a.parentId ?? "") == (b.parentId ?? "")));
        }
        /// <summary>
        /// The checks run in a fixed order, and each step relies on the earlier ones having passed,
        /// such as non-null lines and distinct non-empty ItemIds.
        /// </summary>
        internal static void Verify(string id, decimal original, IReadOnlyList<Purchase> requested, ServerLoyaltyCalculation response,
            decimal merchantDiscount = 0)
        {
            if (response == null || response.id != id) Fail(LoyaltyValidationCode.ORDER_ID_MISMATCH);
            if (requested == null || requested.Count == 0 || requested.Any(x => x == null)
                || response.lineDiscounts == null || response.lineDiscounts.Count != requested.Count || response.lineDiscounts.Any(x => x == null))
                Fail(LoyaltyValidationCode.LINE_COUNT_MISMATCH);
            if (requested.Any(x => x.Amount < 0 || x.Quantity <= 0))
                Fail(LoyaltyValidationCode.AMOUNT_OR_QUANTITY_MISMATCH);
            if (requested.Any(x => !Guid.TryParse(x.Id, out var guid) || guid == Guid.Empty) || requested.Select(x => x.Id).Distinct().Count() != requested.Count
                || response.lineDiscounts.Any(x => x.ItemId == Guid.Empty)
                || response.lineDiscounts.Select(x => x.ItemId).Distinct().Count() != requested.Count)
                Fail(LoyaltyValidationCode.LINE_ID_MISMATCH);
            if (merchantDiscount < 0 || response.totalOriginal != original || requested.Sum(x => x.Amount) - merchantDiscount != original)
                Fail(LoyaltyValidationCode.TOTAL_MISMATCH);
            // Any InvalidOperationException from the response's own discount check is reported as
            // a total mismatch.
            try { response.VerifiedDiscount(); } catch(InvalidOperationException) { Fail(LoyaltyValidationCode.TOTAL_MISMATCH); throw; }
            foreach (var line in response.lineDiscounts)
            {
                // Requested Ids were proven unique above, so SingleOrDefault cannot find two
                // matches. A missing match stops at Fail, so match is non-null below.
                var match = requested.SingleOrDefault(x => Guid.TryParse(x.Id, out var guid) && guid == line.ItemId);
                if (match == null) Fail(LoyaltyValidationCode.LINE_ID_MISMATCH);
                if (line.ProductId != match.ProductId || (line.ParentProductId ?? "") != (match.parentId ?? "")) Fail(LoyaltyValidationCode.PRODUCT_OR_PARENT_MISMATCH);
                if (line.Amount != match.Amount || line.Quantity != match.Quantity) Fail(LoyaltyValidationCode.AMOUNT_OR_QUANTITY_MISMATCH);
                // A line discount may range from zero to the whole line amount.
                if (line.Discount < 0 || line.Discount > line.Amount) Fail(LoyaltyValidationCode.DISCOUNT_SUM_MISMATCH);
            }
        }
        /// <summary>
        /// Never returns, so the checks that follow a call can rely on its condition having held.
        /// </summary>
        internal static void Fail(LoyaltyValidationCode code) { throw new LoyaltyValidationException(code); }
    }
}
