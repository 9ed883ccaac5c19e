/*
 * Rebuilds a local order's create mapping from a recorded create attempt, and guards financial
 * operations on an order with persisted pending flags. CreateMappingRecoveryService.Restore
 * accepts an attempt only when its key, request fingerprint and parsed server response all agree
 * with the host's current snapshot. It then either re-saves the existing SwipData after
 * consistency checks or saves a newly built one through the host. OrderLifecycle derives a phase
 * from SwipData flags, saves a pending flag before a financial operation runs and clears and saves
 * it after success. LoyaltySession only bundles the data, points sender and scope for later use.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Orders
{
    /// <summary>
    /// Host-provided view of one local order: its current order, any mapping already saved for it,
    /// and the fast-food flag that is copied into a newly built mapping.
    /// </summary>
    internal sealed class CreateMappingSnapshot
    {
        internal SmartWallet.Order Current;
        internal SwipData Existing;
        internal bool FastFood;
    }
    /// <summary>Reconstructs the local create mapping from a recorded create attempt,
    /// rejecting tampered server payloads.</summary>
    internal sealed class CreateMappingRecoveryService
    {
        private readonly ICreateMappingHost host;
        internal CreateMappingRecoveryService(ICreateMappingHost host) { this.host = host; }
        /// <summary>
        /// Returns false at the first failed check without saving anything; otherwise it returns
        /// whatever the host's Save returns.
        /// </summary>
        internal bool Restore(CreateAttempt attempt)
        {
            // The attempt must name a non-empty local order, have reached the ResponseReceived
            // observation and not be completed yet.
            if (attempt == null || attempt.LocalOrderId == null || attempt.LocalOrderId == System.Guid.Empty || attempt.Observation != "ResponseReceived" || attempt.Completed) return false;
            var localOrderId = attempt.LocalOrderId.Value;
            // The attempt's key must equal the journal key derived from the local id in
            // 32-hex-digit form without dashes, so an attempt recorded for another order is
            // rejected.
            if (CreateAttemptJournal.Key("order:" + localOrderId.ToString("N")) != attempt.Key) return false;
            // A null payload passes this marker step as non-positional but is rejected below,
            // because "null" deserializes to no order.
            if (!TryReadPositionalMarker(attempt.ResponsePayload, out bool positionalCheckin)) return false;
            var snapshot = host.Resolve(localOrderId);
            var order = snapshot?.Current;
            if (order == null) return false;
            // The recorded request hash must match a fingerprint of the current local order under
            // the same positional flag, so a local order whose total or purchases changed since
            // the request does not recover.
            if (Fingerprint(order, positionalCheckin) != attempt.RequestHash) return false;
            var paid = JsonConvert.DeserializeObject<SmartWallet.Order>(attempt.ResponsePayload ?? "null");
            // The server reply must be the same order (server and merchant ids), in the New state,
            // with nothing paid, discounted or closed and Total equal to TotalOriginal. Its own
            // fingerprint must also equal the request's; any other payload is rejected as tampered
            // or stale.
            if (paid == null || paid.Id != attempt.ServerId || paid.MerchantOrderId != attempt.MerchantOrderId || paid.OrderStatus != SmartWallet.OrderStatus.New ||
                paid.paid != 0 || paid.swipDiscount != 0 || paid.Total != paid.TotalOriginal || paid.closeAmount != 0 || Fingerprint(paid, positionalCheckin) != attempt.RequestHash) return false;
            var external = CheckinExternalNet.SnapshotFor(localOrderId);
            bool externalNet = external != null;
            // When an external-net snapshot exists for this order, its own validator must also
            // accept the attempt, snapshot and reply.
            if (externalNet && !CheckinExternalNet.ValidateCreateRecovery(attempt, snapshot, paid)) return false;
            var existing = snapshot.Existing;
            // An already saved mapping is kept rather than replaced, but only if it is not a
            // replica, points at the same server order and agrees on external-net presence and
            // positional flag.
            if (existing != null)
            {
                if (existing.remote_replica || existing.order?.Id != attempt.ServerId) return false;
                if (externalNet && existing.checkin_external_net == null) return false;
                if (existing.single_checkin_positional != positionalCheckin) return false;
                if (positionalCheckin)
                {
                    // Positional mappings must also be a non-anonymous POS order for this local id
                    // and POS, with matching merchant id and fingerprint and no wallet-QR prebill
                    // or pending SDK state.
                    if (!existing.checkin_modifier_quantity || existing.orderId != localOrderId || !existing.posOrder || existing.anonimous || existing.pos != attempt.Pos || existing.order.MerchantOrderId != attempt.MerchantOrderId ||
                        Fingerprint(existing.order, true) != attempt.RequestHash || !string.IsNullOrEmpty(existing.wallet_qr_prebill_order_id) || existing.wallet_qr_sdk_pending)
                        return false;
                    // Without external net, a positional mapping may carry no prebill, parent,
                    // multi-merchant or split state, and neither the saved nor the replied order
                    // may reference a parent order.
                    if (!externalNet && (existing.prebill_root != null || existing.parentOrderId != null || existing.multi_merchant_pre_created ||
                        existing.split_parent_snapshot != null || existing.split_expected_prepayment != null || existing.split_transfer_attempted || existing.split_server_discount != null ||
                        existing.split_calculation_ready || existing.split_preparation_pending || !string.IsNullOrEmpty(existing.order.parentOrderRef) || !string.IsNullOrEmpty(paid.parentOrderRef)))
                        return false;
                }
                return host.Save(localOrderId, snapshot, existing);
            }
            // A parent order reference in the reply is accepted only for external-net orders.
            if (!externalNet && !string.IsNullOrEmpty(paid.parentOrderRef)) return false;
            // The new mapping has status NEW and items serialized from the local order's
            // purchases. Checkin modifier quantity is set for external-net or positional orders.
            // Parent id and the multi-merchant flag come from the external-net snapshot, e.g. a
            // snapshot with ParentOrderId set gives multi_merchant_pre_created true.
            return host.Save(localOrderId, snapshot, new SwipData { orderId = localOrderId, order = paid, status = OrderStatusEnum.NEW, fastfood = snapshot.FastFood, pos = attempt.Pos, item_string = JsonConvert.SerializeObject(order.Purchases), posOrder = true, checkin_modifier_quantity = externalNet || positionalCheckin, single_checkin_positional = positionalCheckin, checkin_external_net = external, parentOrderId = externalNet ? external.ParentOrderId : null, multi_merchant_pre_created = externalNet && external.ParentOrderId.HasValue });
        }
        /// <summary>
        /// Hashes only TotalOriginal and Purchases, plus Positional=true in positional mode, so one
        /// order yields different fingerprints in the two modes and other fields never affect it.
        /// </summary>
        private static string Fingerprint(SmartWallet.Order order, bool positionalCheckin)
        {
            return AtomicJsonFile.Hash(positionalCheckin ? JsonConvert.SerializeObject(new { Total = order.TotalOriginal, Purchases = order.Purchases, Positional = true })
                : JsonConvert.SerializeObject(new { Total = order.TotalOriginal, Purchases = order.Purchases }));
        }
        /// <summary>
        /// Returns false only for unparsable JSON or a non-boolean marker; blank input and a
        /// missing marker both succeed as false, while {"positionalDiscount":null} fails because a
        /// JSON null is a Null token, not a missing one.
        /// </summary>
        internal static bool TryReadPositionalMarker(string payload, out bool positionalCheckin)
        {
            positionalCheckin = false;
            if (string.IsNullOrWhiteSpace(payload)) return true;
            Newtonsoft.Json.Linq.JObject root;
            try { root = Newtonsoft.Json.Linq.JObject.Parse(payload); }
            catch (Newtonsoft.Json.JsonException) { return false; }
            var marker = root["positionalDiscount"];
            if (marker == null) return true;
            if (marker.Type != Newtonsoft.Json.Linq.JTokenType.Boolean) return false;
            positionalCheckin = (bool)marker;
            return true;
        }
    }
} // namespace Brarovo.Front.Api.SyleLor.Modules.Orders

namespace Brarovo.Front.Api.SyleLor.Modules.Orders
{
    /// <summary>Close/cancel bookkeeping. State mutations are saved immediately, and an unconfirmed
    /// outcome blocks further financial operations until reconciliation.</summary>
    internal static class OrderLifecycle
    {
        /// <summary>
        /// Flags are checked in priority order, so e.g. a replica with a close pending still
        /// reports Replica. Only when no blocking flag is set does a recorded close acknowledgement
        /// time decide between Ready and FinalAcknowledged.
        /// </summary>
        internal static OrderFinancialPhase Phase(SwipData data)
        {
            if (data.remote_replica) return OrderFinancialPhase.Replica;
            if (data.loyalty_outcome_unknown) return OrderFinancialPhase.LoyaltyPending;
            if (data.wallet_qr_sdk_pending || data.financial_operation_pending || data.close_outcome_unknown) return OrderFinancialPhase.FinancialPending;
            return data.close_ack_utc == null ? OrderFinancialPhase.Ready : OrderFinancialPhase.FinalAcknowledged;
        }
        /// <summary>
        /// Null data allows the legacy path. Otherwise the three blocking phases and a pending
        /// split preparation block it, so both Ready and FinalAcknowledged allow it.
        /// </summary>
        internal static bool CanRunLegacy(SwipData data) => data == null ||
            (Phase(data) != OrderFinancialPhase.Replica && Phase(data) != OrderFinancialPhase.LoyaltyPending && Phase(data) != OrderFinancialPhase.FinancialPending && !data.split_preparation_pending);
        /// <summary>
        /// The pending flag is saved before the operation runs, so the persisted state shows the
        /// operation as pending for as long as its outcome is not known.
        /// </summary>
        internal static T Financial<T>(SwipData data, Action save, Func<T> operation)
        {
            if (data.wallet_qr_sdk_pending || data.remote_replica || data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
            bool previousPending = data.financial_operation_pending;
            data.financial_operation_pending = true; save();
            T result;
            // Only OperationNotDispatchedException restores the previous flag, because the request
            // never left. Any other exception leaves the flag set and blocks later operations. If
            // saving the restored flag fails, the flag is set back to true and the save error
            // propagates instead.
            try { result = operation(); } catch (OperationNotDispatchedException) { data.financial_operation_pending = previousPending; try { save(); } catch { data.financial_operation_pending = true; throw; } throw; }
            data.financial_operation_pending = false;
            // If the clearing save fails, the flag is set back so memory matches the last saved
            // pending state, and the caller gets the save error rather than the operation's
            // result.
            try { save(); } catch { data.financial_operation_pending = true; throw; }
            return result;
        }
        /// <summary>
        /// Accepts only a confirmed Close or Cancel record with a non-default update time and an
        /// order free of wallet-QR, replica and loyalty blocks. It copies the record's amount and
        /// time into the data and clears the unknown and pending flags.
        /// </summary>
        internal static void Acknowledge(SwipData data, OperationRecord record, Action save)
        {
            if (record.State != OperationState.Confirmed || record.UpdatedUtc == default(System.DateTime) ||
                (record.Kind != OperationKind.Close && record.Kind != OperationKind.Cancel) ||
                data.wallet_qr_sdk_pending || data.remote_replica || data.loyalty_outcome_unknown)
                throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
            record.RestoreIntent();
            // The previous values are kept so that a failed save rolls back all four fields in
            // memory before rethrowing.
            bool previousPending = data.financial_operation_pending;
            bool previousUnknown = data.close_outcome_unknown;
            decimal? previousAmount = data.close_confirmed_amount;
            System.DateTime? previousAck = data.close_ack_utc;
            data.close_confirmed_amount = record.Amount;
            data.close_ack_utc = record.UpdatedUtc;
            data.close_outcome_unknown = false;
            data.financial_operation_pending = false;
            try { save(); }
            catch { data.financial_operation_pending = previousPending; data.close_outcome_unknown = previousUnknown; data.close_confirmed_amount = previousAmount; data.close_ack_utc = previousAck; throw; }
        }
    }
} // namespace Brarovo.Front.Api.SyleLor.Modules.Orders

namespace Brarovo.Front.Api.SyleLor.Modules.Loyalty
{
    /// <summary>
    /// Constructing a session throws ArgumentNullException for a null data, sender or scope, so the
    /// readonly fields are never null.
    /// </summary>
    internal sealed class LoyaltySession
    {
        internal readonly SwipData Data;
        internal readonly System.Func<string, string, Brarovo.Front.Api.SyleLor.Reliability.TransportReply> SendPoints;
        internal readonly string Scope;
        internal LoyaltySession(SwipData data, System.Func<string, string, Brarovo.Front.Api.SyleLor.Reliability.TransportReply> sendPoints, string scope)
        {
            Data = data ?? throw new System.ArgumentNullException(nameof(data));
            SendPoints = sendPoints ?? throw new System.ArgumentNullException(nameof(sendPoints));
            Scope = scope ?? throw new System.ArgumentNullException(nameof(scope));
        }
    }
} // namespace Brarovo.Front.Api.SyleLor.Modules.Loyalty
