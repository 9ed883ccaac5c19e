/*
 * Guard before a new identity check-in. It lets a retry go ahead only after an earlier identity
 * binding was rejected and the order is still untouched. That means a POS order in created status
 * with nothing paid or written off, and no loyalty response. It must have no pending or unknown
 * financial, close or loyalty outcome, and no prebill, parent or split links. It must also be on
 * the same POS, with identical purchases and no wallet id or phone. In any other case, null data
 * included, it throws InvalidOperationException.
 */
using System;
using Brarovo.Front.Api.SyleLor.Host;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class IdentityRetryRules
    {
        internal static void RequireIdentityRetry(SwipData data, string pos, string purchases)
        {
            bool retryable = data != null && data.identity_binding_rejected
                && !data.identity_binding_pending && data.posOrder && data.order != null
                && !string.IsNullOrWhiteSpace(data.order.Id)
                && data.order.OrderStatus == OrderStatus.created
                && data.order.paid == 0 && data.status == OrderStatusEnum.ORDER_CREATED
                && data.manual_response == null && data.write == 0
                && !data.financial_operation_pending && !data.close_outcome_unknown
                && !data.loyalty_outcome_unknown && !data.close_ack_utc.HasValue
                && !data.remote_replica && !data.anonimous && !data.prebill_root.HasValue
                && !data.parentOrderId.HasValue && !data.split_preparation_pending
                && !data.split_transfer_attempted && data.split_parent_snapshot == null
                && string.Equals(data.pos, pos, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(data.item_string) && data.item_string == purchases
                && string.IsNullOrWhiteSpace(data.wallet_id)
                && string.IsNullOrWhiteSpace(data.phone);
            if (!retryable)
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
        }
    }
}
