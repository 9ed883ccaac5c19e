/*
 * HTTP client for the group pre-bill flow with the SWiP server. Create registers a part as a
 * pre-bill order, Bind attaches a customer to the whole group, and Calculate fetches per-order
 * loyalty calculations. Cancel and Close confirm closing through SmartWalletClient. Each POST goes
 * through Post, which sends bearer and merchant, store and cash headers, logs start, success or
 * failure under one request id, and treats any status other than 200 as failure. The transport and
 * log sinks can be injected and default to SwipHttpTransport.Send and SafeLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor {
    internal sealed class PrebillRoute {
        internal string Merchant, Store, Cash, Token;
    }

    internal sealed class PrebillApi : IPrebillApi {
        private readonly Func<Uri, string, IDictionary<string, string>, string, TransportReply> send;
        private readonly Action<string> info;
        private readonly Action<Exception> error;
        internal PrebillApi(Func<Uri, string, IDictionary<string, string>, string, TransportReply> send = null, Action<string> info = null, Action<Exception> error = null) { this.send = send ?? SwipHttpTransport.Send; this.info = info ?? SafeLog.Info; this.error = error ?? SafeLog.Error; }

        /// <summary>
        /// Throws if any of the four route values is blank, so no request goes out with missing
        /// credentials.
        /// </summary>
        internal static PrebillRoute Route(string pos) {
            var route = SmartWalletClient.PrepareRoute(pos);
            if (new[] { route.Merchant, route.Store, route.Cash, route.Token }.Any(string.IsNullOrWhiteSpace))
                throw new InvalidOperationException("SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            return route;
        }
        /// <summary>
        /// The live route must match the ids stored on the part. A part prepared under other
        /// merchant, store or cash ids is never sent with the current credentials.
        /// </summary>
        private static PrebillRoute Route(PrebillPart part) {
            var route = Route(part.Pos);
            if (route.Merchant != part.MerchantId || route.Store != part.StoreId || route.Cash != part.CashId)
                throw new InvalidOperationException("SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            return route;
        }

        public string Create(PrebillPart part) {
            var o = part.Request;
            // The body is camel-cased and always marks the order as a pre-bill.
            var body = JsonConvert.SerializeObject(new { merchantOrderId = o.MerchantOrderId, merchantOrderNumber = o.MerchantOrderNumber, totalOriginal = o.TotalOriginal, purchases = o.Purchases, merchantCashierId = o.MerchantCashierId, merchantCashier = o.MerchantCashier, tableNumber = o.TableNumber, prebill = true, fiscalCheckBeforePayment = o.FiscalCheckBeforePayment, parentOrderRef = o.parentOrderRef }, new JsonSerializerSettings{ContractResolver=new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()});
            var identity = "part:" + o.MerchantOrderId;
            // The recovery key is "part:" plus the merchant order id. The delegate posts and reads
            // orderId from the reply. Complete runs only if Send returned without throwing.
            var serverId = CreateRecovery.Send(identity, part.Pos, o.MerchantOrderId, body, () => (string)JObject.Parse(Post(Route(part), "/pos-orders", body, DiagnosticArea.PrebillCreate, o.MerchantOrderId))["orderId"], x => x, null);
            CreateRecovery.Complete(identity);
            return serverId;
        }
        public void Bind(PrebillGroup group) {
            // The group reference uses the Guid's default hyphenated form, while the diagnostic
            // identity below uses the "N" form.
            var body = new JObject { ["parentOrderRef"] = group.GroupId.ToString() };
            // A wallet id wins over a phone and must parse as a long, or long.Parse throws. Phone
            // loses all leading '+' characters, so "+123" becomes "123". With neither, binding
            // stops.
            if (!string.IsNullOrEmpty(group.Parent.wallet_id))
                body["passId"] = long.Parse(group.Parent.wallet_id);
            else if (!string.IsNullOrEmpty(group.Parent.phone))
                body["phone"] = group.Parent.phone.TrimStart('+');
            else throw new InvalidOperationException("SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            // Bind and Calculate route through the first part, so Parts must hold at least one
            // entry.
            var response = JObject.Parse(Post(Route(group.Parts[0]), "/customer-multi-bindings", body.ToString(Formatting.None),
                DiagnosticArea.PrebillBind, group.GroupId.ToString("N")));
            var child = response["orders"] as JArray;
            var actual = child == null ? null : child.Select(x => (string)x["id"]).ToArray();
            // The returned ids must be distinct and equal, as a sorted set, to the parts'
            // ServerOrderIds. Parts x and y accept ["y","x"] but reject ["x","x"].
            if (actual == null || actual.Length != group.Parts.Count || actual.Distinct().Count() != actual.Length ||
                !actual.OrderBy(x => x).SequenceEqual(group.Parts.Select(x => x.ServerOrderId).OrderBy(x => x)))
                throw new InvalidOperationException("SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
        }
        public IReadOnlyList<ServerLoyaltyCalculation> Calculate(PrebillGroup group) {
            // The points to spend are sent as the amount for the whole group.
            var body = JsonConvert.SerializeObject(new { parentOrderRef = group.GroupId.ToString(), amount = group.Points });
            // Cast throws InvalidCastException if any parsed order is not a
            // ServerLoyaltyCalculation; nothing here checks the results against the parts.
            return ServerGroupCalculationClient.Parse(Post(Route(group.Parts[0]), "/loyalty-multi-calculations", body, DiagnosticArea.PrebillCalculate, group.GroupId.ToString("N"))).orders.Cast<ServerLoyaltyCalculation>().ToArray();
        }
        /// <summary>
        /// Cancel is the same close confirmation as Close, with a zero amount.
        /// </summary>
        public void Cancel(string pos, string serverId) { SmartWalletClient.ConfirmPosClosed(pos, serverId, decimal.Zero, null); }
        public void Close(string pos, string serverId, decimal amount) { SmartWalletClient.ConfirmPosClosed(pos, serverId, amount, null); }
        private string Post(PrebillRoute route, string path, string json, DiagnosticArea area, string identity) {
            // A new request id is made per call, while the fingerprint covers area, identity and
            // route ids but not the token or body. A repeat of the same operation on the same
            // route keeps its fingerprint and gets a fresh request id.
            var requestId = Guid.NewGuid().ToString("N");
            var fingerprint = AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { area, identity, route.Merchant, route.Store, route.Cash }));
            var sw = Stopwatch.StartNew(); int? status = null; var reason = DiagnosticReason.Unknown;
            DealerDiagnostics.Write(info, area, DiagnosticStage.RequestStarted, DiagnosticReason.Unknown, fingerprint, requestId, requestId, null, 0, 0, null);
            try {
                // The scheme is always https; host and port come from application settings.
                var uri = new UriBuilder("https", Properties.Settings.Default.Host, Properties.Settings.Default.Port, path).Uri;
                var headers = new Dictionary<string,string>{["Authorization"]="Bearer "+route.Token,["X-Merchant-ID"]=route.Merchant,["X-Store-ID"]=route.Store,["X-Cash-ID"]=route.Cash,["Api-Version"]="2",["X-Request-ID"]=requestId};
                // A null reply leaves status null, so it fails the 200 check below and is recorded
                // as NoResponse.
                var reply = send(uri, json, headers, "POST"); status = reply == null ? (int?)null : reply.Status;
                reason = reply == null ? DiagnosticReason.NoResponse : DealerDiagnostics.Http(status);
                // Any status other than exactly 200, including other 2xx codes, is treated as
                // failure.
                if (status != 200) throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                DealerDiagnostics.Write(info, area, DiagnosticStage.Succeeded, DiagnosticReason.ResponseReceived, fingerprint, requestId, requestId, status, sw.ElapsedMilliseconds, 0, null);
                return reply.Body;
            } catch (Exception ex) {
                // A transport failure, or a failure with no HTTP-derived reason yet, takes its
                // reason from the exception; otherwise the HTTP reason is kept.
                var transport = ex as TransportFailureException; if (transport != null || reason == DiagnosticReason.Unknown) reason = DealerDiagnostics.Cause(ex);
                // The transport's own HTTP status takes precedence over the reply status. Errors
                // from the error sink are swallowed and the original exception is rethrown.
                DealerDiagnostics.Write(info, area, DiagnosticStage.Failed, reason, fingerprint, requestId, requestId, (transport == null ? null : transport.HttpStatus) ?? status, sw.ElapsedMilliseconds, 0, transport == null ? (TransportPhase?)null : transport.Phase); try { error(ex); } catch { } throw;
            }
        }
    }
}
