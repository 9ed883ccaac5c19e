/*
 * Removes a guest from an order's wallet record after refusing any record tied to loyalty,
 * closing, splits, replicas or payment; each allowed path ends in one shared finish step.
 */
using System;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class WaiterGuestRemoval
    {
        internal const string NotRemoved =
            "SWiP: не удалось удалить гостя из заказа. Обновите заказ и повторите удаление гостя.";

        internal static void Execute(SwipData data, Action cancel,
                                     Func<bool> detach, Action clearDiscount,
                                     Action remove)
        {
            // Null data does nothing and calls none of the callbacks.
            if (data == null) return;
            // The pending flag is cleared before detach runs and stays cleared when detach returns
            // false; that case throws before discounts are cleared or the guest is removed.
            Action finish = delegate
            {
                data.identity_binding_pending = false;
                if (!detach()) throw new InvalidOperationException(NotRemoved);
                clearDiscount();
                remove();
            };
            // A pending binding blocks only when there is no order, and paid is read only when an
            // order exists.
            if (data.identity_binding_pending && data.order == null ||
                data.financial_operation_pending || data.loyalty_outcome_unknown ||
                data.close_outcome_unknown || data.remote_replica || data.prebill_root.HasValue ||
                data.parentOrderId.HasValue || data.split_preparation_pending ||
                data.split_transfer_attempted ||
                (data.order != null && data.order.paid > 0))
            {
                throw new InvalidOperationException(
                    "SWiP: заказ уже связан с лояльностью или незавершённой операцией. " +
                    "Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            }
            if (data.identity_binding_rejected && !data.identity_binding_pending)
            {
                IdentityRetryRules.RequireIdentityRetry(data, data.pos, data.item_string);
                finish();
                return;
            }
            // A confirmed close with a zero amount goes straight to finish, skipping wallet
            // cancellation.
            if (data.close_ack_utc.HasValue && data.close_confirmed_amount == 0m)
            {
                finish();
                return;
            }
            // With an order, finish is handed to CancelWallets; without one, the check-in state is
            // reset with an empty callback before finish runs.
            if (data.order != null) { CustomerReplacement.CancelWallets(data, cancel, finish); return; }
            CheckinReset.Execute(data, delegate { });
            finish();
        }
    }
}
