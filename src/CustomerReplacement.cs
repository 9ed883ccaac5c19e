using System;
using Brarovo.Front.Api;

namespace Brarovo.Front.Api.SyleLor
{
    // Remote replacement is valid only before Failure/Success/restart recovery ownership exists anywhere in ORDERS.wallet.
    internal static class CustomerReplacement
    {
        /// <summary>
        /// Only a waiting manual or POS order with a server id and none of the blocking flags is
        /// eligible. Both callbacks are skipped when the check fails.
        /// </summary>
        internal static void CancelWallets(SwipData data, Action confirmCancellation, Action remove)
        {
            // Only an unaffiliztaed, positionally isolated new API root may be removed. Prior values remain ORDERS
            // mapping: possible partial Bind side effects and every recovery/split/payment/audit flag block this.
            if (data == null || (!data.manual && !data.posOrder) || data.order == null || string.IsNullOrWhiteSpace(data.order.Id) || data.status != OrderStatusEnum.WAIT_FOR_CONFIRMATION || data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown ||
                data.close_ack_utc.HasValue || data.remote_replica || data.prebill_root.HasValue || data.parentOrderId.HasValue || data.split_preparation_pending || data.split_transfer_attempted) throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            // Confirmation runs first, so if it throws, the mapping is not removed.
            confirmCancellation();
            remove();
        }
    }
}
