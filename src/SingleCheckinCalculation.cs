/*
 * Builds single-checkin loyalty requests, binds a customer to an order through the SWiP HTTP API
 * and checks the reply before returning a calculation. Bind marks the order data invalid and
 * persists it before it reads the reply. It clears the mark only after every check passes, and it
 * traces each outcome under a hashed order id. SingleLoyaltyCalculation runs
 * LoyaltyCalculationService either live or, in RecoverStored, as a replay whose transport always
 * throws.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor {
  internal static class SingleCheckinCalculationClient {
    /// <summary>
    /// A non-positional request returns the same instance. Otherwise a JSON round trip makes a
    /// separate SingleCheckinPositionalOrder with the flag set, and the caller's order is left
    /// unflagged.
    /// </summary>
    internal static Order Request(Order order, bool positional) {
      if (!positional) return order;
      var body = JsonConvert.DeserializeObject<SingleCheckinPositionalOrder>(JsonConvert.SerializeObject(order));
      body.positionalDiscount = true;
      return body;
    }

    internal static string Fingerprint(Order order) {
      var positional = order as SingleCheckinPositionalOrder;
      // Positional is added only when the flag is true, so the same total and purchases give
      // different strings for plain and positional requests.
      return positional != null && positional.positionalDiscount
        ? JsonConvert.SerializeObject(new { Total = order.TotalOriginal, Purchases = order.Purchases, Positional = true })
        : JsonConvert.SerializeObject(new { Total = order.TotalOriginal, Purchases = order.Purchases });
    }

    /// <summary>
    /// Returns null with a user message on any failure, and the verified calculation with a null
    /// message on success.
    /// </summary>
    internal static ServerLoyaltyCalculation Bind(string host, int port, SwipClient client, SwipData data, string wallet,
                                                  string phone, out string message) {
      message = null;
      // These two flags let the trace tell a failure before sending ("false") from one during the
      // send ("unknown") and one after a reply ("true").
      var requestSent = false;
      var responseReceived = false;
      Trace(data.orderId, "binding", "begin", "false");
      try {
        var uri = new UriBuilder("https", host, port, "/pos-orders/" + Uri.EscapeDataString(data.order.Id)
          + "/customer-bindings").Uri;
        var body = new Newtonsoft.Json.Linq.JObject();
        if (!string.IsNullOrEmpty(phone)) body["phone"] = phone.Replace("+", "");
        // A non-numeric wallet throws here; the catch below turns it into the mismatch message
        // with httpSent "false".
        if (!string.IsNullOrEmpty(wallet)) body["passId"] = long.Parse(wallet);
        var headers = new Dictionary<string, string> {
          { "Authorization", "Bearer " + client.auth_token },
          { "X-Merchant-ID", client.merchant_id },
          { "X-Store-ID",    client.merchant_store },
          { "X-Cash-ID",     client.merchant_cash },
          { "Api-Version",   "2" }
        };
        requestSent = true;
        var response = Brarovo.Front.Api.SyleLor.Reliability.SwipHttpTransport.Send(uri, body.ToString(Formatting.None), headers, "POST");
        responseReceived = true;
        if (response.Status != 200) {
          message = "Не удалось выполнить операцию SWiP. Обратитесь в поддержку. Если операция связана с оплатой или баллами, не повторяйте её до проверки результата.";
          // If the body has no parsable description, the generic message stays. A "not found"
          // description gets the unregistered-customer text, definitive rejections are shown as
          // sent, and anything else is translated.
          try {
            var answer = Newtonsoft.Json.Linq.JObject.Parse(response.Body);
            var server = (string)answer["description"];
            message = server != null && server.Contains("not found")
              ? "Покупатель еще не зарегистрирован в системе. Проверьте введенный номер"
              : UiErrors.IsDefinitiveBindingRejection(server) ? server : UiErrors.ToRussian(server);
          } catch { }
          Trace(data.orderId, "binding", "reject-http-" + response.Status, "true");
          return null;
        }
        // Saved before any parsing, so a throw or crash during verification leaves the binding
        // marked invalid; only full success clears it below.
        data.single_checkin_binding_invalid = true;
        SyleLor.Storage.SaveAndSync(data.orderId);
        // Reads numbers as decimal so money values keep exact digits. Each call builds a fresh
        // JObject from the body.
        Func<Newtonsoft.Json.Linq.JObject> parse = () => {
          using (var reader = new JsonTextReader(new StringReader(response.Body))) {
            reader.FloatParseHandling = FloatParseHandling.Decimal;
            return Newtonsoft.Json.Linq.JObject.Load(reader);
          }
        };
        // An absent flag passes, while false or a non-boolean value rejects the reply.
        var flag = parse()["positionalDiscount"];
        if (flag != null && (flag.Type != Newtonsoft.Json.Linq.JTokenType.Boolean || !(bool)flag))
          throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
        var result = ServerGroupCalculationClient.ParseOne(parse());
        LoyaltyCalculationValidation.Verify(data.order.Id, data.order.TotalOriginal, data.order.Purchases, result);
        // Line discounts of 10 and 5 pass against a verified 15 but fail against 14.
        if (result.lineDiscounts.Sum(x => x.Discount) != result.VerifiedDiscount())
          throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
        data.single_checkin_binding_invalid = false;
        Trace(data.orderId, "binding", "verified-response", "true");
        return result;
      } catch (Exception ex) {
        message = "SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.";
        Trace(data.orderId, "binding", "reject-" + ex.GetType().Name, responseReceived ? "true" : requestSent ? "unknown" : "false");
        return null;
      }
    }

    internal static void Trace(Guid orderId, string stage, string decision, string httpSent) {
      try {
        // Only the first 12 characters of a hash of the order id are logged, and logging errors
        // are swallowed so tracing cannot break a binding.
        SafeLog.Info("SWIP-SINGLE-CHECKIN operation=" + AtomicJsonFile.Hash(orderId.ToString("N")).Substring(0, 12) +
          " stage=" + stage + " decision=" + decision + " httpSent=" + httpSent);
      } catch { }
    }
  }

  internal static class SingleLoyaltyCalculation {
    internal const string Unknown = "SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.";

    /// <summary>
    /// Builds a new service for each call and passes the send delegate and flags through unchanged.
    /// </summary>
    internal static ServerLoyaltyCalculation Recalculate(string id, int points, string pos,
        Func<Uri, string, IDictionary<string, string>, string, TransportReply> send = null, bool checkinModifierQuantity = false,
        bool bankExternalDiscount = false, bool allowDispatch = true, Guid? bankReplayPaymentId = null) {
      var service = new Modules.Loyalty.LoyaltyCalculationService(
        new Host.BraratroLoyaltyHost(send, checkinModifierQuantity));
      return service.Recalculate(id, points, pos, allowDispatch, bankExternalDiscount, bankReplayPaymentId);
    }

    /// <summary>
    /// Runs under the order lock. It returns true when no outcome is unknown and false when a
    /// replay is impossible (no requested points, remote replica or no order).
    /// </summary>
    internal static bool RecoverStored(Guid orderId) {
      using (OrderLocks.Enter(orderId)) {
        var data = SyleLor.Storage.GetData(orderId);
        if (SyleLor.UsesWaiterPositional(data))
          return WaiterPositionalCalculationClient.RecoverConfirmed(data, null);
        if (data == null || !data.loyalty_outcome_unknown) return true;
        if (!data.loyalty_requested_points.HasValue || data.remote_replica || data.order == null) return false;
        // The transport throws Unknown, so recovery never makes a new HTTP call; it replays the
        // stored points without dispatch and reports whether the unknown flag is clear afterwards.
        var service = new Modules.Loyalty.LoyaltyCalculationService(new Host.BraratroLoyaltyHost(
          (u, b, h, m) => { throw new InvalidOperationException(Unknown); }, data.checkin_modifier_quantity));
        service.Recalculate(data.order.Id, data.loyalty_requested_points.Value, data.pos, false);
        return !data.loyalty_outcome_unknown;
      }
    }
  }
}
