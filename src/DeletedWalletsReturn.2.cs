/*
 * Voids the server order of a manual or POS record, using the amount confirmed for that order.
 */
using System;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class DeletedWalletsReturn
    {
        internal static bool Complete(SwipData data)
        {
            if (data?.order == null || data.orderId == Guid.Empty || (!data.manual && !data.posOrder)) throw new InvalidOperationException("SWiP: тип API заказа не соответствует операции.");
            // An already canceled record counts as done, and no void is sent.
            if (data.status == OrderStatusEnum.CANCELED) return true;
            // The confirmed close amount is used once a close acknowledgement exists, otherwise
            // the calculation total; a missing or non-positive amount throws.
            var amount = data.close_ack_utc.HasValue ? data.close_confirmed_amount : data.manual_response?.total;
            if (!amount.HasValue || amount.Value <= 0) throw new InvalidOperationException("SWiP: исходная оплата возврата не подтверждена. Требуется сверка поддержки.");
            // The last argument is "void:" plus the local order ID in 32-hex form, so it is the
            // same string for every call on one order.
            FinalOperations.Void(SyleLor.GetSwipClientByPos(data.pos), data.order.Id, amount.Value, "void:"+data.orderId.ToString("N"));
            return true;
        }
    }
}
