/*
 * Consistency checks for split orders and the final till payment. Each method throws
 * InvalidOperationException with a cashier message when the figures disagree, and otherwise
 * returns silently or with the verified amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class RecoveryPaymentRules
    {
        internal static void ValidateGroupTotal(decimal expected,
            IEnumerable<decimal> children)
        {
            decimal[] values=children.ToArray();
            // Needs at least two children, none negative, summing exactly to expected: expected
            // 500 with 200 and 300 passes, while a single child of 500 fails.
            if(values.Length<2 || values.Any(x=>x<0m) ||
                values.Sum()!=expected)
                throw new InvalidOperationException(
                    "SWiP: итог дочерних заказов не совпадает с исходным расчётом.");
        }

        internal static void ValidateGroupCalculation(decimal expectedOriginal,
            IEnumerable<decimal> childOriginals,
            IEnumerable<decimal> childTotals)
        {
            decimal[] originals=childOriginals.ToArray();
            decimal[] totals=childTotals.ToArray();
            // Pairs totals with originals by position, and a child total may not exceed its own
            // original: originals 300 and 200 with totals 250 and 200 and expected 500 pass, but a
            // total of 310 against 300 fails.
            if(originals.Length<2 || originals.Length!=totals.Length ||
                originals.Any(x=>x<0m) || totals.Any(x=>x<0m) ||
                originals.Where((value,index)=>totals[index]>value).Any() ||
                originals.Sum()!=expectedOriginal)
                throw new InvalidOperationException(
                    "SWiP: итог дочерних заказов не совпадает с исходным расчётом.");
        }

        // Итоговая оплата не может отличаться от суммы, по которой лояльность
        // уже закрыта в SWiP. Это ограничивает дальнейшие платежи корректной
        // суммой и снижает вероятность ручной сверки по сверке средств.
        internal static decimal FinalAmount(decimal resultSum,decimal discountPayments,
            decimal? loyaltyTotal)
        {
            // Example: a result of 1200 minus discount payments of 200 gives 1000, which is
            // returned only if the loyalty total is exactly 1000; a missing loyalty total or a
            // zero or negative sum also throws.
            decimal sum=resultSum-discountPayments;
            if(sum<=0m || !loyaltyTotal.HasValue || sum!=loyaltyTotal.Value)
                throw new InvalidOperationException(
                    "SWiP: итог кассы не совпадает с расчётом лояльности. "+
                    "Закрытие в SWiP не отправлено; нужна сверка поддержки.");
            return sum;
        }
    }
}
