/*
 * Guards removal of a local SWiP record: Execute calls the supplied remove action only after
 * EnsureAllowed finds no loyalty link, pending or unknown operation, prebill or split state, write
 * count, or payment.
 */
using System;
using Brarovo.Front.Api.SyleLor;
namespace Brarovo.Front.Api.SyleLor
{
    internal static class CheckinReset
    {
        internal const string Protected = "SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.";
        internal static void Execute(SwipData data, Action remove)
        {
            EnsureAllowed(data);
            remove();
        }
        internal static void EnsureAllowed(SwipData data)
        {
            // A null record passes. Any single marker throws the Protected message, for example
            // write = 1 or order.paid = 5; a null order counts as unpaid.
            if (data == null || (!data.identity_binding_pending && !data.financial_operation_pending && !data.loyalty_outcome_unknown && !data.close_outcome_unknown
                && !data.remote_replica && !data.prebill_root.HasValue
                && !data.split_preparation_pending && !data.split_transfer_attempted && data.manual_response == null
                && !data.close_ack_utc.HasValue && data.write == 0 && data.status != OrderStatusEnum.PAID
                && data.status != OrderStatusEnum.PAID_NOT_CLOSED && !(data.order?.paid > 0))) return;
            throw new InvalidOperationException(Protected);
        }
    }
}
