/*
 * Rebuilds the link between a local order and its server order after a create call whose response
 * was recorded but never marked complete. Restore checks the journaled attempt against the order's
 * key and reads the positional flag from the stored response. It then asks the host for a snapshot
 * and compares request fingerprints against both the local order and the server response. It saves
 * only when every check passes, either re-saving the existing mapping or building a new one from
 * the response. Any mismatch returns false without saving.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
namespace Brarovo.Front.Api.SyleLor.Modules.Orders {
 internal sealed class CreateMappingSnapshot { internal Order Current; internal SwipData Existing; internal bool FastFood; }
 internal sealed class CreateMappingRecoveryService {
  private readonly ICreateMappingHost host;
  internal CreateMappingRecoveryService(ICreateMappingHost host) { this.host = host; }
  internal bool Restore(CreateAttempt attempt) {
   if (attempt == null || !attempt.LocalOrderId.HasValue || attempt.LocalOrderId.Value == Guid.Empty || attempt.Observation != "ResponseReceived" || attempt.Completed) return false;
   Guid orderId = attempt.LocalOrderId.Value;
   // The attempt must belong to this order: its key is rebuilt from "order:" plus the id in N
   // format (32 hex digits, no hyphens) and must equal the journaled key.
   if (CreateAttemptJournal.Key("order:" + orderId.ToString("N")) != attempt.Key) return false;
   bool positional;
   // A null payload passes here as non-positional, but it later deserializes to null and is
   // rejected.
   if (!TryReadPositionalMarker(attempt.ResponsePayload, out positional)) return false;
   CreateMappingSnapshot snapshot = host.Resolve(orderId); Order current = snapshot != null ? snapshot.Current : null;
   if (current == null || Fingerprint(current, positional) != attempt.RequestHash) return false;
   Order response = JsonConvert.DeserializeObject<Order>(attempt.ResponsePayload ?? "null");
   // The response must look like a freshly created order that nothing has touched: status NEW,
   // nothing paid, no discount, no close amount and an unchanged total.
   if (response == null || response.Id != attempt.ServerId || response.MerchantOrderId != attempt.MerchantOrderId || response.OrderStatus != OrderStatus.NEW || response.paid != 0m || response.swipDiscount != 0m || response.Total != response.TotalOriginal || response.closeAmount != 0m || Fingerprint(response, positional) != attempt.RequestHash) return false;
   CheckinExternalNetSnapshot net = CheckinExternalNet.SnapshotFor(orderId); bool checkinNet = net != null;
   if (checkinNet && !CheckinExternalNet.ValidateCreateRecovery(attempt, snapshot, response)) return false;
   SwipData existing = snapshot.Existing;
   if (existing != null) {
    if (existing.remote_replica || existing.order?.Id != attempt.ServerId || checkinNet && existing.checkin_external_net == null || existing.single_checkin_positional != positional) return false;
    if (positional) {
     // Split, prebill and parent-order links are tolerated only when the order belongs to an
     // external check-in net.
     if (!existing.checkin_modifier_quantity || existing.orderId != orderId || !existing.posOrder || existing.anonimous || existing.pos != attempt.Pos || existing.order.MerchantOrderId != attempt.MerchantOrderId || Fingerprint(existing.order, true) != attempt.RequestHash || !string.IsNullOrEmpty(existing.wallet_qr_prebill_order_id) || existing.wallet_qr_sdk_pending || !checkinNet && (existing.prebill_root.HasValue || existing.parentOrderId.HasValue || existing.multi_merchant_pre_created || existing.split_parent_snapshot != null || existing.split_expected_prepayment.HasValue || existing.split_transfer_attempted || existing.split_server_discount.HasValue || existing.split_calculation_ready || existing.split_preparation_pending || !string.IsNullOrEmpty(existing.order.parentOrderRef) || !string.IsNullOrEmpty(response.parentOrderRef))) return false;
    }
    return host.Save(orderId, snapshot, existing);
   }
   if (!checkinNet && !string.IsNullOrEmpty(response.parentOrderRef)) return false;
   // A new mapping takes a parent order id only from the net snapshot. Modifier-quantity mode is
   // on when either the net or the positional flag is present.
   return host.Save(orderId, snapshot, new SwipData { orderId = orderId, order = response, status = OrderStatusEnum.NEW, fastfood = snapshot.FastFood, pos = attempt.Pos, item_string = JsonConvert.SerializeObject(current.Purchases), posOrder = true, checkin_modifier_quantity = checkinNet || positional, single_checkin_positional = positional, parentOrderId = !checkinNet ? null : net.ParentOrderId, multi_merchant_pre_created = checkinNet && net.ParentOrderId.HasValue, checkin_external_net = net });
  }
  /// <summary>
  /// Returns false only for unparsable JSON or a non-boolean positionalDiscount. An empty payload
  /// or a missing marker counts as non-positional.
  /// </summary>
  internal static bool TryReadPositionalMarker(string payload, out bool positionalCheckin) {
   positionalCheckin = false;
   if (string.IsNullOrWhiteSpace(payload)) return true;
   JObject response; try { response = JObject.Parse(payload); } catch (JsonException) { return false; }
   JToken marker = response["positionalDiscount"]; if (marker == null) return true;
   if (marker.Type != JTokenType.Boolean) return false;
   positionalCheckin = (bool)marker; return true;
  }
  private static string Fingerprint(Order order, bool positionalCheckin) {
   // The positional flag is part of the hashed shape, so two requests with equal totals and
   // purchases hash differently when only one of them is positional.
   var identity = positionalCheckin ? new { order.TotalOriginal, order.Purchases, positionalDiscount = true } as object : new { order.TotalOriginal, order.Purchases };
   return AtomicJsonFile.Hash(JsonConvert.SerializeObject(identity));
  }
 }
}
