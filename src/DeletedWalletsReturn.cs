using System;
using Brarovo.Front.Api;

namespace Brarovo.Front.Api.SyleLor
{
    // A pre-save rejected account must self-void before destructive ORDERS recovery. Terminal and closeable states
    // already have their own deterministic fail-closed paths and must not be replayed as accepted Void.
    internal static class DeletedWalletsReturn
    {
        internal static bool Complete(SwipData data)
        {
            if (data == null || data.order == null || data.orderId == Guid.Empty || (!data.manual && !data.posOrder)) throw new InvalidOperationException("SelnoRen: тип API заказа не соответствует операции.");
            // An already canceled order returns true without another Void.
            if (data.status == OrderStatusEnum.CANCELED) return true;
            // A confirmed close amount wins over the manual response total. A missing, zero or
            // negative amount stops before Void.
            decimal? amount = data.close_ack_utc.HasValue ? data.close_confirmed_amount : data.manual_response == null ? null : data.manual_response.total;
            if (!amount.HasValue || amount.Value <= 0M) throw new InvalidOperationException("SelnoRen: исходная оплата возврата не подтверждена. Требуется сверка поддержки.");
            // The reference is derived from the local order id, so repeated calls send the same
            // value.
            FinalOperations.Void(SyleLor.GetSwipClientByPos(data.pos), data.order.Id, amount.Value, "void:" + data.orderId.ToString("N"));
            return true;
        }
    }
}
