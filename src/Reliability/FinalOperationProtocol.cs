/*
 * Sends final money operations (close, cancel, refund, reverse) to one fixed host, port, merchant,
 * store and cash, and checks the replies. Send refuses an intent whose recorded Scope differs,
 * picks the path from the API family and kind, posts through the injectable transport with a
 * per-attempt X-Request-ID, and passes the reply to Verify. ReadFinalStatus reads the order back
 * with GET. Verify turns an HTTP reply into an OperationReply whose Confirmed flag is set only by
 * the specific evidence checked there.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>Closed SWiP V2 contract. No endpoint selection comes from payment or UI data.</summary>
    internal sealed class FinalOperationProtocol : IFinalOperationProtocol
    {
        private readonly string host;
        private readonly string token;
        private readonly string merchant;
        private readonly string store;
        private readonly string cash;
        private readonly int port;
        private readonly Func<Uri, string, IDictionary<string, string>, TransportReply> transport;
        private readonly Func<Uri, IDictionary<string, string>, TransportReply> reader;

        internal FinalOperationProtocol(string host, int port, string token, string merchant, string store, string cash, Func<Uri, string, IDictionary<string, string>, TransportReply> transport = null, Func<Uri, IDictionary<string, string>, TransportReply> reader = null)
        {
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(merchant) || string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(cash)) throw new InvalidOperationException("SWiP: неполные настройки подключения. Обратитесь к администратору.");
            this.host = host; this.port = port; this.token = token; this.merchant = merchant; this.store = store; this.cash = cash;
            // POST and GET through SwipHttpTransport are used unless delegates are injected, and
            // GET carries no body.
            this.transport = transport ?? Post;
            this.reader = reader ?? ((uri, headers) => SwipHttpTransport.Send(uri, null, headers, "GET"));
        }

        /// <summary>
        /// Lowercasing the host makes the scope ignore host case. The token is not part of the
        /// scope, so changing it does not invalidate stored intents.
        /// </summary>
        public string Scope { get { return JsonConvert.SerializeObject(new object[] { host.ToLowerInvariant(), port, merchant, store, cash }); } }
        public OperationReply Send(OperationIntent intent, string attempt)
        {
            if (intent.Scope != Scope) throw new InvalidOperationException("SWiP: маршрут операции изменился. Требуется сверка поддержки.");
            string order = Uri.EscapeDataString(intent.OrderId);
            string path, payload = intent.Payload;
            if (intent.Api == ApiFamily.Wallets)
            {
                if (intent.Kind == OperationKind.Reverse) throw new InvalidOperationException("SWiP: отмена банковского холда недоступна для Wallets.");
                // The order id is escaped for the path, and Wallets closes go to a different
                // resource than the other family.
                path = "/pos-orders/" + order + (intent.Kind == OperationKind.Refund ? "/refunds" : "/actions/mark-as-closed");
            }
            else if (intent.Kind == OperationKind.Refund || intent.Kind == OperationKind.Reverse) path = intent.Kind == OperationKind.Refund ? "/refunds" : "/reverses";
            else path = "/orders/" + order + "/actions/close";
            System.UriBuilder builder = new System.UriBuilder("https", host, port, path);
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }, { "X-Merchant-ID", merchant }, { "X-Store-ID", store }, { "X-Cash-ID", cash }, { "Api-Version", "2" }, { "X-Request-ID", attempt }
            };
            TransportReply reply = transport(builder.Uri, payload, headers);
            return Verify(intent, reply);
        }

        public OperationReply ReadFinalStatus(OperationIntent intent)
        {
            // Nothing is sent when the scope differs (RouteMismatch), or for SwipWallet operations
            // other than Close or Cancel (UnsupportedOperation).
            if (intent.Scope != Scope || (intent.Api == ApiFamily.SwipWallet && intent.Kind != OperationKind.Close && intent.Kind != OperationKind.Cancel)) return new OperationReply { Reason = intent.Scope != Scope ? DiagnosticReason.RouteMismatch : DiagnosticReason.UnsupportedOperation };
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + token }, { "X-Merchant-ID", merchant }, { "X-Store-ID", store }, { "X-Cash-ID", cash }, { "Api-Version", "2" }
            };
            string path = intent.Api == ApiFamily.Wallets ? "/pos-orders/" : "/orders/";
            TransportReply reply = reader(new System.UriBuilder("https", host, port, path + Uri.EscapeDataString(intent.OrderId)).Uri, headers);
            // A Wallets read can never confirm: a 2xx reply gives WalletsProofUnavailable, and any
            // other reply is classified by its HTTP code. A null reply records status 0 and
            // NoResponse.
            if (intent.Api == ApiFamily.Wallets) return new OperationReply { HttpStatus = reply == null ? 0 : reply.Status, Reason = reply != null && reply.Status >= 200 && reply.Status < 300 ? DiagnosticReason.WalletsProofUnavailable : DealerDiagnostics.Http(reply == null ? (int?)null : reply.Status) };
            return Verify(intent, reply);
        }

        internal static OperationReply Verify(OperationIntent intent, TransportReply response)
        {
            // The reason starts as Http's view of the status, so null gives NoResponse and 200
            // gives HttpUnexpected until a later check replaces it.
            OperationReply reply = new OperationReply { HttpStatus = response == null ? 0 : response.Status, Reason = DealerDiagnostics.Http(response == null ? (int?)null : response.Status) };
            if (response == null) return reply;
            // For Wallets, only HTTP 204 counts as proof, and the body is ignored.
            if (intent.Api == ApiFamily.Wallets) { reply.Confirmed = response.Status == 204; if (reply.Confirmed) reply.Reason = DiagnosticReason.Confirmed; reply.Evidence = reply.Confirmed ? "wallets-http-204" : null; return reply; }
            // Other families require exactly 200; for example, a 201 keeps HttpUnexpected.
            if (response.Status != 200) return reply;
            if (string.IsNullOrWhiteSpace(response.Body)) { reply.Reason = DiagnosticReason.EmptyBody; return reply; }
            try
            {
                JObject body = JObject.Parse(response.Body);
                // Refund and reverse are confirmed only when status is the string "SUCCESS" and
                // code is a JSON number equal to 0.
                if (intent.Kind == OperationKind.Refund || intent.Kind == OperationKind.Reverse) { reply.Confirmed = (string)body["status"] == "SUCCESS" && Number(body, "code", 0m); reply.Reason = reply.Confirmed ? DiagnosticReason.Confirmed : DiagnosticReason.StatusMismatch; reply.Evidence = reply.Confirmed ? "wallet-success-code-0" : null; return reply; }
                if ((string)body["id"] != intent.OrderId) { reply.Reason = DiagnosticReason.OrderMismatch; return reply; }
                if ((string)body["orderStatus"] != "CLOSED") { reply.Reason = DiagnosticReason.StatusMismatch; return reply; }
                // closeAmount must be a JSON number equal to the intent amount as a decimal, so
                // 10.0 matches 10 but the string "10" does not.
                if (!Number(body, "closeAmount", intent.Amount)) { reply.Reason = DiagnosticReason.AmountMismatch; return reply; }
                JToken cashToken = body["cash"];
                if (cashToken == null || cashToken.Type != JTokenType.Boolean) { reply.Reason = DiagnosticReason.InvalidSchema; return reply; }
                // paid is optional, and paidKnown records whether it was a usable number.
                bool paidKnown = TryNumber(body, "paid", out decimal paid);
                JToken unconfirmedToken = body["unconfirmed"];
                string unconfirmed = "missing";
                if (unconfirmedToken != null)
                {
                    if (!TryNumber(body, "unconfirmed", out decimal value))
                    {
                        reply.Reason = DiagnosticReason.InvalidSchema;
                        reply.SafeDiagnostic = Proof(intent, cashToken, paidKnown, "invalid", false);
                        return reply;
                    }
                    unconfirmed = value == 0m ? "zero" : "nonzero";
                    // A negative unconfirmed amount, a nonzero one without paid, or one larger
                    // than paid gives PaymentMismatch. For example, paid 100 with unconfirmed 120
                    // fails, while paid 100 with unconfirmed 30 passes as "nonzero".
                    if (value < 0m || (!paidKnown && value != 0m) || (paidKnown && value > paid)) { reply.Reason = DiagnosticReason.PaymentMismatch; reply.SafeDiagnostic = Proof(intent, cashToken, paidKnown, unconfirmed, false); return reply; }
                }
                // Cancel needs paid present and equal to 0. Other kinds need cash true, or paid
                // equal to the amount. For example, a Close of 500 with cash false and paid 500 is
                // confirmed, but paid 400 gives UnprovenStatus.
                reply.Confirmed = intent.Kind == OperationKind.Cancel ? paidKnown && paid == 0m : (bool)cashToken || (paidKnown && paid == intent.Amount);
                reply.Evidence = reply.Confirmed ? "wallet-closed-amount-verified" : null;
                reply.Reason = reply.Confirmed ? DiagnosticReason.Confirmed : DiagnosticReason.UnprovenStatus;
                reply.SafeDiagnostic = Proof(intent, cashToken, paidKnown, unconfirmed, reply.Confirmed);
            }
            catch (JsonException) { reply.Reason = DiagnosticReason.InvalidJson; }
            return reply;
        }

        private static bool Number(JObject body, string name, decimal expected)
        {
            return TryNumber(body, name, out decimal number) && number == expected;
        }
        /// <summary>
        /// Accepts only Integer or Float tokens. Strings, null and values too large for decimal
        /// return false with number set to 0.
        /// </summary>
        private static bool TryNumber(JObject body, string name, out decimal number)
        {
            JToken token = body[name];
            if (token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer))
            {
                try { number = (decimal)token; return true; }
                catch (OverflowException) { }
            }
            number = 0m;
            return false;
        }
        /// <summary>
        /// status=closed and closeAmount=match are written as constants because every call site
        /// comes after those checks have passed. The cash token has already been checked to be a
        /// boolean.
        /// </summary>
        private static string Proof(OperationIntent intent, JToken cash, bool paidKnown, string unconfirmed, bool confirmed)
        {
            return "SWIP-FINAL-PROOF kind=" + intent.Kind + " status=closed closeAmount=match cash=" + (((bool)cash) ? "true" : "false") + " paid=" + (paidKnown ? "present" : "missing") + " unconfirmed=" + unconfirmed + " confirmed=" + (confirmed ? "true" : "false");
        }
        private static TransportReply Post(Uri endpoint, string payload, IDictionary<string, string> headers) { return SwipHttpTransport.Send(endpoint, payload, headers, "POST"); }
    }
}
