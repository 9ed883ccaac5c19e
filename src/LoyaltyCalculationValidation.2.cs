/*
 * Guards the loyalty discount path in three ways. VerifyRequest checks that an outgoing order's
 * lines are internally consistent, and SameOrder compares two orders line by line whatever their
 * line order. Verify checks a server loyalty calculation against the lines that were sent, before
 * the discount is used. Request problems throw InvalidOperationException with the Invalid text,
 * while response problems go through Fail, which throws a LoyaltyValidationException carrying the
 * code of the first failed check. LoyaltyEntryRules separately blocks loyalty entry when
 * prepayment already covers the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor {
    /// <summary>Проверка ответа SWiP перед передачей скидки в braratro.</summary>
    internal static class LoyaltyCalculationValidation {
        internal const string UnknownOutcome =
            "SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.";
        internal const string Invalid =
            "SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.";

        /// <summary>
        /// A null order, null or empty lines, or any failed rule throws. Price times Quantity must
        /// equal Amount exactly: 2.50 × 3 needs Amount 7.50. Line Ids must be unique, non-empty
        /// Guids. Child lines link to a top-level line by its ProductId, not its Id. Rows of 7.50
        /// and 2.50 need TotalOriginal 10.00.
        /// </summary>
        internal static void VerifyRequest(Order order) {
            var rows = order == null ? null : order.Purchases;
            // Нулевые строки семантически допустимы: скидка в них будет нулевой.
            if (rows == null || rows.Count == 0 || order.TotalOriginal < 0 ||
                rows.Any(x => x == null || !Guid.TryParse(x.Id, out var g) || g == Guid.Empty ||
                              string.IsNullOrWhiteSpace(x.ProductId) || x.Quantity <= 0 || x.Price < 0 || x.Amount < 0 ||
                              x.Price * x.Quantity != x.Amount) || rows.Select(x => x.Id).Distinct().Count() != rows.Count ||
                rows.Any(x => !string.IsNullOrEmpty(x.parentId) &&
                              !rows.Any(parent => string.IsNullOrEmpty(parent.parentId) &&
                                                  parent.ProductId == x.parentId)) ||
                rows.Sum(x => x.Amount) != order.TotalOriginal)
                throw new InvalidOperationException(Invalid);
        }

        /// <summary>
        /// Because counts match, Ids are unique on both sides and a match needs equal Ids, every
        /// left line pairs with exactly one right line. Null and empty parentId count as equal.
        /// </summary>
        internal static bool SameOrder(Order left, Order right) {
            if (left?.Purchases == null || right?.Purchases == null || left.TotalOriginal != right.TotalOriginal ||
                left.Purchases.Any(x => x == null) || right.Purchases.Any(x => x == null) ||
                left.Purchases.Count != right.Purchases.Count ||
                left.Purchases.Select(x => x.Id).Distinct().Count() != left.Purchases.Count ||
                right.Purchases.Select(x => x.Id).Distinct().Count() != right.Purchases.Count)
                return false;
            return left.Purchases.All(a => right.Purchases.Any(b => a.Id == b.Id && a.ProductId == b.ProductId &&
                a.Quantity == b.Quantity && a.Price == b.Price && a.Amount == b.Amount &&
                (a.parentId ?? "") == (b.parentId ?? "")));
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure throws with its code. A null response
        /// fails on the first check, before any of its members are read.
        /// </summary>
        internal static void Verify(string id, decimal original, IReadOnlyList<Purchase> requested, ServerLoyaltyCalculation response) {
            if (response == null || response.id != id) Fail(LoyaltyValidationCode.ORDER_ID_MISMATCH);
            if (requested == null || requested.Count == 0 || requested.Any(x => x == null) ||
                response.lineDiscounts == null || response.lineDiscounts.Count != requested.Count ||
                response.lineDiscounts.Any(x => x == null)) Fail(LoyaltyValidationCode.LINE_COUNT_MISMATCH);
            if (requested.Any(x => x.Amount < 0 || x.Quantity <= 0)) Fail(LoyaltyValidationCode.AMOUNT_OR_QUANTITY_MISMATCH);
            // The response must cover exactly the requested lines, with distinct non-empty ItemIds
            // as many as requested.
            if (requested.Any(x => !Guid.TryParse(x.Id, out var requestedId) || requestedId == Guid.Empty) ||
                requested.Select(x => x.Id).Distinct().Count() != requested.Count ||
                response.lineDiscounts.Any(x => x.ItemId == Guid.Empty) ||
                response.lineDiscounts.Select(x => x.ItemId).Distinct().Count() != requested.Count)
                Fail(LoyaltyValidationCode.LINE_ID_MISMATCH);
            // Both the server total and the sum of the requested amounts must equal the caller's
            // original total.
            if (response.totalOriginal != original || requested.Sum(x => x.Amount) != original)
                Fail(LoyaltyValidationCode.TOTAL_MISMATCH);
            // Any InvalidOperationException from the response's own discount check is reported as
            // TOTAL_MISMATCH.
            try { response.VerifiedDiscount(); } catch (InvalidOperationException) { Fail(LoyaltyValidationCode.TOTAL_MISMATCH); throw; }
            foreach (var line in response.lineDiscounts) {
                // Matches a response line to the requested line whose string Id parses to the same
                // Guid.
                var requestedLine = requested.SingleOrDefault(x => Guid.TryParse(x.Id, out var g) && g == line.ItemId);
                if (requestedLine == null) Fail(LoyaltyValidationCode.LINE_ID_MISMATCH);
                if (line.ProductId != requestedLine.ProductId || (line.ParentProductId ?? "") != (requestedLine.parentId ?? "")) Fail(LoyaltyValidationCode.PRODUCT_OR_PARENT_MISMATCH);
                if (line.Amount != requestedLine.Amount || line.Quantity != requestedLine.Quantity) Fail(LoyaltyValidationCode.AMOUNT_OR_QUANTITY_MISMATCH);
                // Each discount must lie between zero and the line amount: on a 7.50 line, 8.00
                // fails.
                if (line.Discount < 0 || line.Discount > line.Amount) Fail(LoyaltyValidationCode.DISCOUNT_SUM_MISMATCH);
            }
        }

        /// <summary>
        /// Always throws, so no statement after a Fail call runs.
        /// </summary>
        internal static void Fail(LoyaltyValidationCode code) { throw new LoyaltyValidationException(code); }
    }

    /// <summary>
    /// Предоплата полностью закроет чек braratro; ввод суммы бонусов становится бессмысленным.
    /// </summary>
    internal static class LoyaltyEntryRules {
        internal const string FullyPrepaid = "SWiP: внесена полная предоплата. Для применения лояльности сначала отмените предоплату в braratro.";
        /// <summary>
        /// Throws only for a positive prepayment that reaches the total. Total 100 with prepayment
        /// 100 throws; a prepayment of 0 never throws.
        /// </summary>
        internal static void EnsurePrepayment(decimal realizedTotal, decimal prepayment) {
            if (prepayment > 0 && prepayment >= realizedTotal) throw new InvalidOperationException(FullyPrepaid);
        }
    }
}
