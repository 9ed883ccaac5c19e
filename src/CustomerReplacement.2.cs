/*
 * Removes a local check-in record so that a new customer can be attached, but only after the
 * supplied cancellation is confirmed.
 */
using System;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class CustomerReplacement
    {
        internal static void CancelWallets(SwipData data, Action confirmCancellation, Action remove)
        {
            // Only a manual or POS order with a server order ID and status NONE qualifies. Any
            // pending or unknown operation, close acknowledgement, replica, prebill or parent
            // link, or split state throws before either action runs.
            if (data == null || (!data.manual && !data.posOrder) || data.order == null || string.IsNullOrWhiteSpace(data.order.Id)
                || data.status != OrderStatusEnum.NONE || data.financial_operation_pending || data.close_outcome_unknown
                || data.loyalty_outcome_unknown || data.close_ack_utc.HasValue || data.remote_replica || data.prebill_root.HasValue || data.parentOrderId.HasValue
                || data.split_preparation_pending || data.split_transfer_attempted)
            {
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            }
            // Removal follows confirmation; if confirmCancellation throws, remove is not called.
            confirmCancellation();
            remove();
        }
    }
}
