/*
 * Stops an order operation while that order has an unfinished customer rebind in the journal. It
 * logs a shortened hash instead of the order id, then throws a cancellation so no request is sent.
 */
using System;

namespace Brarovo.Front.Api.SyleLor {
    internal static class CheckinRebindGuard {
        internal static bool IsPending(Guid orderId) {
            CheckinRebindIntent value = CheckinRebindJournal.Current.Find(orderId);
            return value != null && !value.Completed;
        }

        internal static void EnsureReady(Guid orderId, string stage) {
            if (!IsPending(orderId)) return;
            SafeLog.Info("SWIP-REBIND stage=" + stage + " decision=stop reason=replacement-pending requestSent=false operation=" +
                Reliability.AtomicJsonFile.Hash(orderId.ToString("N")).Substring(0, 12));
            throw new OperationCanceledException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
        }
    }
}
