/*
 * Builds, tags and checks loyalty calculations for orders created through a waiter positional
 * flow, and binds a customer to one such order or to a group of child orders over HTTP. Bind and
 * BindGroup check each SwipData with RequireOrigin, mark and persist the orders in BeginBinding,
 * send a POST, and then either hand a non-200 reply to RejectedBinding or mark receipt, parse and
 * verify the body, and store the result in CompleteBindings. Progress is kept as flags on SwipData
 * and saved through SyleLor.Storage before each next step, so flags left set by an interrupted
 * call block a later binding or recalculation. RecalculatePoints and RecoverConfirmed wrap the
 * loyalty host in WaiterLoyaltyHost, which re-verifies every server reply and stored receipt
 * against the current order. WaiterWalletContract picks a balance source in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// All members are static; the only per-call state lives on the SwipData instances passed in.
    /// </summary>
    internal static class WaiterPositionalCalculationClient
    {
        /// <summary>
        /// Marker written into receipts and fingerprints; TryRestoreRequest accepts a tagged
        /// payload only if this exact string sits under OriginProperty.
        /// </summary>
        internal const string CreateOrigin = "braratro-waiter-positional-v1";
        internal const string OriginProperty = "swipCreateOrigin";

        /// <summary>
        /// Clones the order by a JSON round trip, so properties are matched by name into the new
        /// WaiterPositionalOrder, and then forces positionalDiscount on.
        /// </summary>
        internal static WaiterPositionalOrder Request(Order order)
        {
            if (order == null) { throw new ArgumentNullException("order"); }
            WaiterPositionalOrder result = JsonConvert.DeserializeObject<WaiterPositionalOrder>(JsonConvert.SerializeObject(order));
            result.positionalDiscount = true;
            return result;
        }

        /// <summary>
        /// Properties are serialized in this fixed order, so equal totals, purchases and parent
        /// refs give equal strings; a null parentOrderRef and an empty one give the same
        /// fingerprint.
        /// </summary>
        internal static string Fingerprint(Order order)
        {
            if (order == null) { throw new ArgumentNullException("order"); }
            return JsonConvert.SerializeObject(new
            {
                total = order.TotalOriginal,
                purchases = order.Purchases,
                positionalDiscount = true,
                origin = CreateOrigin,
                parentOrderRef = order.parentOrderRef ?? ""
            });
        }

        /// <summary>
        /// Produces exactly the shape TryRestoreRequest accepts: the order's JSON plus the origin
        /// marker and positionalDiscount set to true.
        /// </summary>
        internal static string OriginReceipt(Order order)
        {
            if (order == null) { throw new ArgumentNullException("order"); }
            JObject receipt = JObject.FromObject(order);
            receipt[OriginProperty] = CreateOrigin;
            receipt["positionalDiscount"] = true;
            return receipt.ToString(Formatting.None);
        }

        /// <summary>
        /// The return value means the payload is acceptable, not that an order was found. An empty
        /// or untagged payload returns true with order null and isWaiter false; a tag present but
        /// malformed returns false. Example: a correct origin with "positionalDiscount":"true"
        /// fails because the flag is a string, not a boolean.
        /// </summary>
        internal static bool TryRestoreRequest(string payload, out Order order, out bool isWaiter)
        {
            order = null;
            isWaiter = false;
            if (string.IsNullOrWhiteSpace(payload)) { return true; }

            try
            {
                // ReadBody throws on a non-object root or trailing content; those errors are
                // caught below and turn into false.
                JObject body = ReadBody(payload);
                JToken origin = body[OriginProperty];
                if (origin == null) { return true; }
                // An origin that is present but of the wrong type or value is a rejection, not a
                // plain order.
                if (origin.Type != JTokenType.String || (string)origin != CreateOrigin) { return false; }
                JToken flag = body["positionalDiscount"];
                if (flag == null || flag.Type != JTokenType.Boolean) { return false; }
                if (!(bool)flag) { return false; }

                // A type mismatch during ToObject throws a JsonException subtype and also ends in
                // false.
                order = body.ToObject<Order>();
                if (order == null) { return false; }
                isWaiter = true;
                return true;
            }
            catch (JsonException) { return false; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
        }

        internal static void Verify(SwipData data, ServerLoyaltyCalculation calculation)
        {
            RequireOrigin(data);
            LoyaltyCalculationValidation.VerifyRequest(data.order);
            LoyaltyCalculationValidation.Verify(data.order.Id, data.order.TotalOriginal, data.order.Purchases, calculation);
            if (calculation.lineDiscounts.Any(x => Decimal.Round(x.Discount, 2) != x.Discount)
                || calculation.lineDiscounts.Sum(x => x.Discount) != calculation.VerifiedDiscount())
            {
                throw new LoyaltyValidationException(LoyaltyValidationCode.DISCOUNT_SUM_MISMATCH);
            }
        }

        /// <summary>
        /// Parses with decimals preserved, checks the echoed flag's type, reads one calculation and
        /// verifies it against the stored order before returning it.
        /// </summary>
        internal static ServerLoyaltyCalculation ParseAndVerify(string json, SwipData data)
        {
            JObject body = ReadBody(json);
            VerifyEchoType(body);
            ServerLoyaltyCalculation calculation = ServerGroupCalculationClient.ParseOne(body);
            Verify(data, calculation);
            return calculation;
        }

        /// <summary>
        /// Checks the children before touching the response, validates the raw JSON shape, then
        /// parses the typed bindings again from the same string.
        /// </summary>
        internal static SwipClient.CustomerBindings ParseGroup(string json, IReadOnlyList<SwipData> children)
        {
            VerifyChildren(children);
            JObject body = ReadBody(json);
            VerifyEchoType(body);
            JArray orders = body["orders"] as JArray;
            if (orders == null) { throw Invalid(); }
            // VerifyEchoType also rejects any array element that is not an object.
            foreach (JToken order in orders) { VerifyEchoType(order); }
            SwipClient.CustomerBindings bindings = ServerGroupCalculationClient.Parse(json);
            // Count and distinct-id checks together with the per-child match below mean the
            // response ids equal the child ids one to one. Example: three children and responses
            // with ids A, A, B pass the count but fail the distinct count of 2.
            if (bindings.orders == null || bindings.orders.Count != children.Count
                || bindings.orders.Any(x => x == null)
                || bindings.orders.Select(x => x.id).Distinct().Count() != children.Count)
            {
                throw Invalid();
            }
            foreach (SwipData child in children)
            {
                SetWriteoffResponse[] matches = bindings.orders.Where(x => x.id == child.order.Id).ToArray();
                if (matches.Length != 1 || !(matches[0] is ServerLoyaltyCalculation calculation)) { throw Invalid(); }
                Verify(child, calculation);
            }
            return bindings;
        }

        /// <summary>
        /// Returns the verified calculation, or null with message set. The send parameter replaces
        /// the default transport.
        /// </summary>
        internal static ServerLoyaltyCalculation Bind(string host, int port, SwipClient client,
            SwipData data, string wallet, string phone, out string message,
            Func<Uri, string, IDictionary<string, string>, string, Reliability.TransportReply> send = null)
        {
            message = null;
            bool dispatched = false;
            bool httpStatusKnown = false;
            // Falls back to Guid.Empty so Trace can still run when data is null and RequireOrigin
            // throws.
            Guid operationId = data?.orderId ?? Guid.Empty;
            try
            {
                RequireOrigin(data);
                // The order id is escaped so it stays one path segment.
                Uri uri = new UriBuilder("https", host, port, "/pos-orders/" + Uri.EscapeDataString(data.order.Id) + "/customer-bindings").Uri;
                JObject payload = BindingPayload(wallet, phone);
                IDictionary<string, string> headers = Headers(client);
                // alreadyPrepared lets a single-order binding proceed while
                // identity_binding_pending is already set; the group path does not allow that. The
                // pending state is persisted before anything is sent.
                BeginBinding(new[] { data }, true);
                Trace(operationId, "binding", "dispatch", "false");
                dispatched = true;
                Func<Uri, string, IDictionary<string, string>, string, Reliability.TransportReply> transport = send ?? Reliability.SwipHttpTransport.Send;
                Reliability.TransportReply response = transport(uri, payload.ToString(Formatting.None), headers, "POST");
                httpStatusKnown = true;
                // A null reply counts as failure; BindingError gives the generic message for it.
                if (response == null || response.Status != 200)
                {
                    message = BindingError(response);
                    RejectedBinding(new[] { data }, message);
                    Trace(operationId, "binding", "reject-http", "true");
                    return null;
                }

                // waiter_binding_invalid is saved before parsing, so if parsing or verification
                // throws the flag stays set, and BeginBinding and RecalculatePoints refuse the
                // order afterwards.
                ReceivedBinding(new[] { data });
                ServerLoyaltyCalculation calculation = ParseAndVerify(response.Body, data);
                CompleteBindings(new[] { data }, new[] { calculation });
                Trace(operationId, "binding", "verified-response", "true");
                return calculation;
            }
            catch (Exception ex)
            {
                message = "SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.";
                Trace(operationId, "binding", "reject-" + ex.GetType().Name, httpStatusKnown ? "true" : (dispatched ? "unknown" : "false"));
                return null;
            }
        }

        /// <summary>
        /// Same flow as Bind, but for at least two child orders of one parent and posted to the
        /// multi-binding endpoint.
        /// </summary>
        internal static SwipClient.CustomerBindings BindGroup(string host, int port, SwipClient client,
            Guid parent, IReadOnlyList<SwipData> children, string wallet, string phone, out string message,
            Func<Uri, string, IDictionary<string, string>, string, Reliability.TransportReply> send = null)
        {
            message = null;
            bool dispatched = false;
            bool httpStatusKnown = false;
            try
            {
                VerifyChildren(children);
                // Every child must name the same non-empty parent, which is also sent as
                // parentOrderRef.
                if (parent == Guid.Empty || children.Any(x => x.parentOrderId != parent)) { throw Invalid(); }
                Uri uri = new UriBuilder("https", host, port, "/customer-multi-bindings").Uri;
                JObject payload = BindingPayload(wallet, phone);
                payload["parentOrderRef"] = parent.ToString();
                IDictionary<string, string> headers = Headers(client);
                // Without alreadyPrepared, any child already pending blocks the whole group.
                BeginBinding(children);
                Trace(parent, "group-binding", "dispatch", "false");
                dispatched = true;
                Func<Uri, string, IDictionary<string, string>, string, Reliability.TransportReply> transport = send ?? Reliability.SwipHttpTransport.Send;
                Reliability.TransportReply response = transport(uri, payload.ToString(Formatting.None), headers, "POST");
                httpStatusKnown = true;
                if (response == null || response.Status != 200)
                {
                    message = BindingError(response);
                    RejectedBinding(children, message);
                    Trace(parent, "group-binding", "reject-http", "true");
                    return null;
                }

                ReceivedBinding(children);
                SwipClient.CustomerBindings bindings = ParseGroup(response.Body, children);
                // The cast holds because ParseGroup already required every element to be a
                // ServerLoyaltyCalculation.
                CompleteBindings(children, bindings.orders.Cast<ServerLoyaltyCalculation>().ToArray());
                Trace(parent, "group-binding", "verified-response", "true");
                return bindings;
            }
            catch (Exception ex)
            {
                message = "SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.";
                Trace(parent, "group-binding", "reject-" + ex.GetType().Name, httpStatusKnown ? "true" : (dispatched ? "unknown" : "false"));
                return null;
            }
        }

        /// <summary>
        /// Refuses while a binding is pending, rejected, or received but unverified, then
        /// recalculates through WaiterLoyaltyHost so every reply is checked against this order.
        /// </summary>
        internal static ServerLoyaltyCalculation RecalculatePoints(SwipData data, int selectedPoints, bool allowDispatch = true,
            Modules.Loyalty.ILoyaltyHost testHost = null)
        {
            RequireOrigin(data);
            if (data.waiter_binding_invalid || data.identity_binding_pending || data.identity_binding_rejected) { throw Invalid(); }
            var service = new Modules.Loyalty.LoyaltyCalculationService(new WaiterLoyaltyHost(testHost ?? new Host.BraratroLoyaltyHost(null, false), data));
            ServerLoyaltyCalculation result = service.Recalculate(data.order.Id, selectedPoints, data.pos, allowDispatch);
            // Example: a stored split_server_discount of 120.00 and a recalculated
            // VerifiedDiscount of 100.00 store 100.00 and save; equal values skip the save.
            if (data.split_calculation_ready && data.split_server_discount != result.VerifiedDiscount())
            {
                data.split_server_discount = result.VerifiedDiscount();
                if (testHost == null) { SyleLor.Storage.SaveAndSync(data.orderId); }
                else { testHost.Save(data.orderId); }
            }
            return result;
        }

        /// <summary>
        /// Returns true when nothing is outstanding. If the outcome is unknown and no requested
        /// points were recorded, it returns false. Otherwise it replays the recalculation without
        /// dispatch and returns false on any exception.
        /// </summary>
        internal static bool RecoverConfirmed(SwipData data, Modules.Loyalty.ILoyaltyHost testHost = null)
        {
            RequireOrigin(data);
            if (!data.loyalty_outcome_unknown && data.loyalty_request_hash == null) { return true; }
            if (!data.loyalty_requested_points.HasValue) { return !data.loyalty_outcome_unknown; }
            try
            {
                // If the host ever invokes this delegate, it throws and recovery ends in the catch
                // below.
                Modules.Loyalty.ILoyaltyHost host = testHost ?? new Host.BraratroLoyaltyHost(
                    delegate { throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку."); },
                    false);
                // allowDispatch false, so the replay sends no new request.
                RecalculatePoints(data, data.loyalty_requested_points.Value, false, host);
                // WaiterLoyaltyHost.Save clears waiter_points_prepared if the service calls it
                // during the replay, so the prepared state is set again here afterwards.
                if (data.loyalty_requested_points.Value > 0 && !data.waiter_points_prepared)
                {
                    data.waiter_points_prepared = true;
                    data.waiter_points_prepared_amount = data.loyalty_requested_points.Value;
                    data.waiter_discount_pending = true;
                    if (testHost == null) { SyleLor.Storage.SaveAndSync(data.orderId); }
                    else { testHost.Save(data.orderId); }
                }
                Trace(data.orderId, "points-recovery", "restored-local", "false");
                // The result reflects loyalty_outcome_unknown as it stands after the replay.
                return !data.loyalty_outcome_unknown;
            }
            catch (Exception ex)
            {
                Trace(data.orderId, "points-recovery", "stop-" + ex.GetType().Name, "false");
                return false;
            }
        }

        /// <summary>
        /// The order must be flagged as both origin and created in the waiter positional flow,
        /// carry both ids and be a POS order, and every listed exclusion flag, prebill root and
        /// wallet QR field must be off or empty.
        /// </summary>
        private static void RequireOrigin(SwipData data)
        {
            if (data == null || !data.waiter_positional_origin || !data.waiter_positional_created
                || data.orderId == Guid.Empty || data.order == null || string.IsNullOrWhiteSpace(data.order.Id)
                || !data.posOrder || data.anonimous || data.remote_replica || data.prebill_root.HasValue
                || data.single_checkin_positional || data.checkin_modifier_quantity
                || !String.IsNullOrEmpty(data.wallet_qr_prebill_order_id) || data.wallet_qr_sdk_pending)
            {
                throw Invalid();
            }
        }

        /// <summary>
        /// Needs at least two children, each passing RequireOrigin, with both order.Id and orderId
        /// unique. Example: two children sharing an order.Id but with different orderId values are
        /// rejected.
        /// </summary>
        private static void VerifyChildren(IReadOnlyList<SwipData> children)
        {
            if (children == null || children.Count < 2) { throw Invalid(); }
            foreach (SwipData data in children) { RequireOrigin(data); }
            if (children.Select(x => x.order.Id).Distinct().Count() != children.Count
                || children.Select(x => x.orderId).Distinct().Count() != children.Count)
            {
                throw Invalid();
            }
        }

        /// <summary>
        /// Null becomes an empty string, which JObject.Load rejects. Decimal float handling keeps
        /// amounts exact for Verify's comparisons, and any token after the object, as in "{}{}",
        /// makes this throw.
        /// </summary>
        private static JObject ReadBody(string json)
        {
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? ""))
            {
                FloatParseHandling = FloatParseHandling.Decimal
            })
            {
                JObject body = JObject.Load(reader);
                if (reader.Read()) { throw Invalid(); }
                return body;
            }
        }

        /// <summary>
        /// An absent flag is accepted; a present one must be boolean, but its value is not checked,
        /// so false passes.
        /// </summary>
        private static void VerifyEchoType(JToken body)
        {
            if (!(body is JObject)) { throw Invalid(); }
            JToken echoed = body["positionalDiscount"];
            if (echoed != null && echoed.Type != JTokenType.Boolean) { throw Invalid(); }
        }

        /// <summary>
        /// Strips every "+" from the phone, so "+100" becomes "100". A non-numeric wallet makes
        /// Int64.Parse throw, and in Bind and BindGroup that happens before dispatch.
        /// </summary>
        private static JObject BindingPayload(string wallet, string phone)
        {
            JObject payload = new JObject();
            if (!string.IsNullOrEmpty(phone)) { payload["phone"] = phone.Replace("+", ""); }
            if (!string.IsNullOrEmpty(wallet)) { payload["passId"] = Int64.Parse(wallet); }
            return payload;
        }

        private static IDictionary<string, string> Headers(SwipClient client)
        {
            return new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + client.auth_token },
                { "X-Merchant-ID", client.merchant_id },
                { "X-Store-ID", client.merchant_store },
                { "X-Cash-ID", client.merchant_cash },
                { "Api-Version", "2" }
            };
        }

        /// <summary>
        /// Checks every order before changing any, so a refused group leaves all flags untouched.
        /// It then sets pending, clears any rejection, request hash and prepared points, and
        /// persists once.
        /// </summary>
        private static void BeginBinding(IReadOnlyList<SwipData> children, bool alreadyPrepared = false)
        {
            foreach (SwipData data in children)
            {
                if (data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown
                    || data.waiter_binding_invalid || (!alreadyPrepared && data.identity_binding_pending))
                {
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                }
            }
            foreach (SwipData data in children)
            {
                data.identity_binding_pending = true;
                data.identity_binding_rejected = false;
                data.loyalty_request_hash = null;
                data.waiter_points_prepared = false;
                data.waiter_points_prepared_amount = null;
            }
            SyleLor.Storage.SaveAndSync(null);
        }

        /// <summary>
        /// Marks that a reply arrived but is not yet verified; CompleteBindings clears it.
        /// </summary>
        private static void ReceivedBinding(IReadOnlyList<SwipData> children)
        {
            foreach (SwipData data in children) { data.waiter_binding_invalid = true; }
            SyleLor.Storage.SaveAndSync(null);
        }

        /// <summary>
        /// Verifies every child before writing, so one failure leaves no child completed. Single
        /// throws when a child's id is missing from the calculations or appears twice. It saves
        /// once, then syncs each order.
        /// </summary>
        private static void CompleteBindings(IReadOnlyList<SwipData> children, IReadOnlyList<ServerLoyaltyCalculation> calculations)
        {
            foreach (SwipData data in children)
            {
                ServerLoyaltyCalculation calculation = calculations.Single(x => x.id == data.order.Id);
                Verify(data, calculation);
            }
            foreach (SwipData data in children)
            {
                data.manual_response = calculations.Single(x => x.id == data.order.Id);
                data.manual = true;
                data.waiter_discount_pending = true;
                data.waiter_binding_invalid = false;
                data.identity_binding_pending = false;
                data.identity_binding_rejected = false;
            }
            SyleLor.Storage.SaveAndSync(null);
            foreach (SwipData data in children) { SyleLor.Storage.Sync(data.orderId); }
        }

        /// <summary>
        /// Only a definitive rejection clears pending. Otherwise the flags stay pending, which
        /// blocks a later group binding but not a single-order Bind.
        /// </summary>
        private static void RejectedBinding(IReadOnlyList<SwipData> children, string message)
        {
            if (!UiErrors.IsDefinitiveBindingRejection(message)) { return; }
            foreach (SwipData data in children)
            {
                data.waiter_binding_invalid = false;
                data.identity_binding_pending = false;
                data.identity_binding_rejected = true;
            }
            SyleLor.Storage.SaveAndSync(null);
        }

        /// <summary>
        /// A null reply or any parse failure gives the generic text, and a description containing
        /// "not found" gives its own fixed message. A definitive rejection passes through unchanged
        /// so RejectedBinding can recognise it; other descriptions go through UiErrors.ToRussian.
        /// </summary>
        private static string BindingError(Reliability.TransportReply response)
        {
            if (response == null) { return "Не удалось выполнить операцию SWiP. Обратитесь в поддержку. Если операция связана с оплатой или баллами, не повторяйте её до проверки результата."; }
            try
            {
                string description = (string)JObject.Parse(response.Body)["description"];
                if (description != null && description.Contains("not found")) { return "Покупатель еще не зарегистрирован в системе. Проверьте введенный номер"; }
                return UiErrors.IsDefinitiveBindingRejection(description) ? description : UiErrors.ToRussian(description);
            }
            catch { return "Не удалось выполнить операцию SWiP. Обратитесь в поддержку. Если операция связана с оплатой или баллами, не повторяйте её до проверки результата."; }
        }

        /// <summary>
        /// Builds a new exception on each call; callers throw it.
        /// </summary>
        private static InvalidOperationException Invalid()
        {
            return new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
        }

        /// <summary>
        /// Logs a 12-character prefix of a hash of the order id rather than the id itself. Any
        /// failure, including in hashing, is swallowed, so Trace never throws into its caller.
        /// </summary>
        internal static void Trace(Guid orderId, string stage, string decision, string httpSent)
        {
            try
            {
                SafeLog.Info("SWIP-WAITER-POSITIONAL operation=" + Reliability.AtomicJsonFile.Hash(orderId.ToString("N")).Substring(0, 12)
                    + " stage=" + stage + " decision=" + decision + " httpSent=" + httpSent);
            }
            catch { }
        }

        /// <summary>
        /// Decorates the real host: EnsureRunning, Info and CurrentOrder pass straight through,
        /// while saving, session setup and receipts are limited to this one order and re-verified.
        /// </summary>
        private sealed class WaiterLoyaltyHost : Modules.Loyalty.ILoyaltyHost
        {
            private readonly Modules.Loyalty.ILoyaltyHost inner;
            private readonly SwipData data;

            internal WaiterLoyaltyHost(Modules.Loyalty.ILoyaltyHost inner, SwipData data)
            {
                this.inner = inner;
                this.data = data;
            }

            public void EnsureRunning() { inner.EnsureRunning(); }
            public void Info(string message) { inner.Info(message); }
            public Order CurrentOrder(Guid id) { return inner.CurrentOrder(id); }

            /// <summary>
            /// Refuses other orders, marks the discount pending and drops prepared points before
            /// the inner save.
            /// </summary>
            public void Save(Guid id)
            {
                if (id != data.orderId) { throw WaiterPositionalCalculationClient.Invalid(); }
                data.waiter_discount_pending = true;
                data.waiter_points_prepared = false;
                data.waiter_points_prepared_amount = null;
                inner.Save(id);
            }

            /// <summary>
            /// The session must carry this same data and the order's id, and the stored
            /// manual_response must still verify. The contract hash covers the session scope, the
            /// origin marker and both creation flags, so a change to any of them gives a different
            /// contract.
            /// </summary>
            public Modules.Loyalty.LoyaltySession Resolve(string pos, string id)
            {
                Modules.Loyalty.LoyaltySession session = inner.Resolve(pos, id);
                if (session.Data != data || id != data.order?.Id) { throw WaiterPositionalCalculationClient.Invalid(); }
                WaiterPositionalCalculationClient.RequireOrigin(data);
                if (data.waiter_binding_invalid || data.identity_binding_pending || data.identity_binding_rejected) { throw WaiterPositionalCalculationClient.Invalid(); }
                ServerLoyaltyCalculation existing = data.manual_response as ServerLoyaltyCalculation;
                if (existing == null) { throw WaiterPositionalCalculationClient.Invalid(); }
                WaiterPositionalCalculationClient.Verify(data, existing);
                string contract = Reliability.AtomicJsonFile.Hash(JsonConvert.SerializeObject(new
                {
                    checkin = session.Scope,
                    origin = WaiterPositionalCalculationClient.CreateOrigin,
                    create = data.waiter_positional_origin,
                    created = data.waiter_positional_created
                }));

                // Only status 200 bodies are parsed and verified, and a mismatch throws out of the
                // send; other replies return unchecked.
                return new Modules.Loyalty.LoyaltySession(data, delegate(string payload, string attempt)
                {
                    Reliability.TransportReply reply = session.SendPoints(payload, attempt);
                    if (reply != null && reply.Status == 200)
                    {
                        ServerLoyaltyCalculation result = WaiterPositionalCalculationClient.ParseAndVerify(reply.Body, data);
                        VerifyCurrent(result);
                    }
                    return reply;
                }, contract);
            }

            /// <summary>
            /// A null receipt passes through; otherwise its result must match the current order.
            /// </summary>
            public Modules.Loyalty.LoyaltyReceipt ReadReceipt(string attempt)
            {
                Modules.Loyalty.LoyaltyReceipt receipt = inner.ReadReceipt(attempt);
                if (receipt != null) { VerifyCurrent(receipt.Result); }
                return receipt;
            }

            /// <summary>
            /// Rejects null and verifies before delegating, so the inner host never stores an
            /// unverified result.
            /// </summary>
            public void SaveReceipt(string attempt, Modules.Loyalty.LoyaltyReceipt receipt)
            {
                if (receipt == null) { throw WaiterPositionalCalculationClient.Invalid(); }
                VerifyCurrent(receipt.Result);
                inner.SaveReceipt(attempt, receipt);
            }

            /// <summary>
            /// After the usual Verify, reloads the order from the inner host and requires it to be
            /// valid and SameOrder as the stored one, so a result is rejected if the order changed
            /// since binding.
            /// </summary>
            private void VerifyCurrent(ServerLoyaltyCalculation result)
            {
                WaiterPositionalCalculationClient.Verify(data, result);
                Order current = inner.CurrentOrder(data.orderId);
                LoyaltyCalculationValidation.VerifyRequest(current);
                if (!LoyaltyCalculationValidation.SameOrder(current, data.order)) { throw WaiterPositionalCalculationClient.Invalid(); }
            }
        }
    }

    internal static class WaiterWalletContract
    {
        /// <summary>
        /// A profile value wins even when it is zero. Example: profile null and availablePoints 150
        /// return 150 with source "CALCULATION_AVAILABLE_POINTS"; both null return 0 with the
        /// fallback source.
        /// </summary>
        internal static decimal Balance(decimal? profile, int? availablePoints, out string source)
        {
            if (profile.HasValue)
            {
                source = "PROFILE";
                return profile.Value;
            }
            if (availablePoints.HasValue)
            {
                source = "CALCULATION_AVAILABLE_POINTS";
                return availablePoints.Value;
            }
            source = "UNAVAILABLE_ZERO_FALLBACK";
            return 0M;
        }
    }
}
