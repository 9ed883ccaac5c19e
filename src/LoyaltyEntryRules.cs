/*
 * Blocks loyalty when a positive prepayment covers the realized total; a zero prepayment never
 * blocks, even on a zero total.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class LoyaltyEntryRules
    {
        internal const string FullyPrepaid = "SWiP: внесена полная предоплата. Для применения лояльности сначала отмените предоплату в braratro.";
        internal static void EnsurePrepayment(decimal realizedTotal, decimal prepayment)
        {
            if (prepayment > 0 && prepayment >= realizedTotal) throw new InvalidOperationException(FullyPrepaid);
        }
    }
}
