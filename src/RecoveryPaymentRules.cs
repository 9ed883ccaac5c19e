/*
 * Checks payment totals for recovered split orders and throws InvalidOperationException on any
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class RecoveryPaymentRules
    {
        /// <summary>
        /// Needs at least two children, none negative, summing exactly to expected: 300 and 200
        /// pass for 500, but a lone 500 does not.
        /// </summary>
        internal static void ValidateGroupTotal(decimal expected, IEnumerable<decimal> children)
        {
            var values = children.ToArray();
            if (values.Length < 2 || values.Any(x => x < 0M) || values.Sum() != expected)
                throw new InvalidOperationException("SelnoRen: итог дочерних заказов не совпадает с исходным расчётом.");
        }

        /// <summary>
        /// Also needs equal counts, with each child's total at most its original; only originals
        /// are summed.
        /// </summary>
        internal static void ValidateGroupCalculation(decimal expectedOriginal, IEnumerable<decimal> childOriginals, IEnumerable<decimal> childTotals)
        {
            var originals = childOriginals.ToArray();
            var totals = childTotals.ToArray();
            if (originals.Length < 2 || originals.Length != totals.Length || originals.Any(x => x < 0M) || totals.Any(x => x < 0M)
                || originals.Where((value, index) => totals[index] > value).Any() || originals.Sum() != expectedOriginal)
                throw new InvalidOperationException("SelnoRen: итог дочерних заказов не совпадает с исходным расчётом.");
        }

        /// <summary>
        /// Subtracts discount payments and returns the result only when it is positive and equals
        /// the loyalty total: 1000 minus 150 gives 850 and passes for a loyalty total of 850, while
        /// a null total throws.
        /// </summary>
        internal static decimal FinalAmount(decimal resultSum, decimal discountPayments, decimal? loyaltyTotal)
        {
            var final = resultSum - discountPayments;
            if (final <= 0M || !loyaltyTotal.HasValue || final != loyaltyTotal.Value)
                throw new InvalidOperationException("SelnoRen: итог кассы не совпадает с расчётом лояльности. Закрытие в SelnoRen не отправлено; нужна сверка поддержки.");
            return final;
        }
    }
}
