using System;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor {
    internal static class IdentityRetryRules {
        /// <summary>
        /// A retry is lossless only when it still contains the same order, same client identity,
        /// and an unused binding slot. Any other combination is left unchanged for manual
        /// server-side reconciliation; overwriting it would discard customer intent.
        /// </summary>
        internal static void RequireIdentityRetry(SwipData data, string pos, string purchases) {
            // Any one of these conditions stops the retry: an order already paid, closed, bound to
            // a wallet or phone, split, pre-billed or left with an unknown outcome. The POS and
            // item string must also match exactly, with an ordinal comparison.
            if (data == null || !data.identity_binding_rejected || data.identity_binding_pending
                || !data.posOrder || data.order == null || string.IsNullOrWhiteSpace(data.order.Id)
                || data.order.OrderStatus != OrderStatus.NEW || data.order.paid != decimal.Zero
                || data.status != SwipStates.NONE || data.manual_response != null || data.write != decimal.Zero
                || data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown
                || data.close_ack_utc.HasValue || data.remote_replica || data.anonimous
                || data.prebill_root.HasValue
                || data.parentOrderId.HasValue || data.split_preparation_pending || data.split_transfer_attempted
                || data.split_parent_snapshot != null
                || !string.Equals(data.pos, pos, StringComparison.Ordinal)
                || string.IsNullOrEmpty(data.item_string) || data.item_string != purchases
                || !string.IsNullOrWhiteSpace(data.wallet_id) || !string.IsNullOrWhiteSpace(data.phone))
                throw new InvalidOperationException(
                    "SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
        }
    }
}
