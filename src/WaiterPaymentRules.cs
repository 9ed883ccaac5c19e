/*
 * Payment-screen checks that stop a payment by throwing OperationCanceledException with a waiter
 * message: one while discount preparation is pending, one when payments fall short.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class WaiterPaymentRules
    {
        internal const string Preparing =
            "SWiP: согласование скидок выполняется. Через несколько секунд откройте оплату снова. Если сообщение повторяется, обратитесь в поддержку.";
        internal const string StalePayment =
            "SWiP: сумма оплаты устарела или недостаточна. Обновите экран оплаты и проверьте доплату; заказ не заблокирован.";
        internal const string AfterCloseMismatch =
            "SWiP: закрытие заказа уже подтверждено. Не повторяйте оплату или списание; требуется сверка завершения чека в поддержке.";

        internal static void EnsureReady(bool pending)
        {
            if (pending) throw new OperationCanceledException(Preparing);
        }

        /// <summary>
        /// Sums the amounts that are money or not compatible, leaving out compatible non-money
        /// entries. Example: (100, money), (50, compatible non-money) and (30, incompatible) give
        /// 130; an empty list gives 0.
        /// </summary>
        internal static decimal Covered(IEnumerable<(decimal Amount, bool Money, bool Compatible)> payments)
        {
            return payments.Where(x => !x.Compatible || x.Money).Sum(x => x.Amount);
        }

        /// <summary>
        /// Only a shortfall throws; an equal or larger covered amount passes.
        /// </summary>
        internal static void EnsureCovered(decimal expected, decimal covered)
        {
            if (covered < expected) throw new OperationCanceledException(StalePayment);
        }
    }
}
