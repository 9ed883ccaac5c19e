/*
 * Sends the steps of a shared prebill to the server over HTTPS: Create registers one part's order,
 * Bind attaches all parts to a parent customer, and Calculate fetches loyalty results for the
 * whole group. Close and both Cancel overloads go through SmartWalletClient.ConfirmPosClosed
 * instead. Every HTTP call goes through Post, which resolves credentials via Route, sets routing
 * headers, writes attempted/succeeded/failed diagnostics and throws on any status other than 200.
 * Bind compares the server's ids with each part's ServerOrderId, so those must already be filled
 * in before it runs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor {
    internal sealed class PrebillApi : IPrebillApi, IPrebillCancellationPolicy {
        private readonly Func<Uri, string, IDictionary<string, string>, string, TransportReply> send;
        private readonly Action<string> info;
        private readonly Action<Exception> error;
        /// <summary>
        /// Any null argument falls back to the default transport or logger, so callers can replace
        /// only some of the three.
        /// </summary>
        internal PrebillApi(Func<Uri, string, IDictionary<string, string>, string, TransportReply> send = null, Action<string> info = null, Action<Exception> error = null) {
            this.send = send ?? SwipHttpTransport.Send;
            this.info = info ?? SafeLog.Info;
            this.error = error ?? SafeLog.Error;
        }
        /// <summary>
        /// A route with a blank merchant, store, cash or token is rejected before any request is
        /// built, with the same text as PrebillRules.Invalid.
        /// </summary>
        internal static PrebillRoute Route(string pos) {
            PrebillRoute route = SmartWalletClient.PrepareRoute(pos);
            if (new[] { route.Merchant, route.Store, route.Cash, route.Token }.Any(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            return route;
        }
        /// <summary>
        /// The resolved ids must also equal those recorded on the part, compared ordinally. If the
        /// POS now resolves to a different store or cash than when the part was built, the call
        /// stops here.
        /// </summary>
        private static PrebillRoute Route(PrebillPart part) {
            PrebillRoute route = Route(part.Pos);
            if (route.Merchant != part.MerchantId || route.Store != part.StoreId || route.Cash != part.CashId) throw new InvalidOperationException("SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            return route;
        }
        public string Create(PrebillPart part) {
            Order order = part.Request;
            // The camel-case resolver turns MerchantOrderId into merchantOrderId; names written in
            // lower case, such as total, pass through unchanged. positionalDiscount is always sent
            // as true.
            string body = JsonConvert.SerializeObject(new { order.MerchantOrderId, order.MerchantOrderNumber, total = order.TotalOriginal, purchases = order.Purchases, order.MerchantCashierId, order.MerchantCashier, order.TableNumber, positionalDiscount = true, fiscalCheckBeforePayment = order.FiscalCheckBeforePayment, parentOrderRef = order.parentOrderRef }, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
            string key = "part:" + order.MerchantOrderId;
            // CreateRecovery.Send gets the key, the body and a delegate that posts to /pos-orders
            // and reads the reply's orderId field as a string.
            string id = CreateRecovery.Send(key, part.Pos, order.MerchantOrderId, body, () => (string)Newtonsoft.Json.Linq.JObject.Parse(Post(Route(part), "/pos-orders", body, DiagnosticArea.PrebillCreate, order.MerchantOrderId))["orderId"], x => x, null);
            // Reached only when Send returned without throwing, so a failed create leaves its key
            // uncompleted.
            CreateRecovery.Complete(key);
            return id;
        }
        public void Bind(PrebillGroup group) {
            var body = new Newtonsoft.Json.Linq.JObject { ["parentOrderRef"] = group.GroupId.ToString() };
            // long.Parse throws on a non-numeric wallet_id. A phone such as "+123" is sent as
            // "123".
            if (!string.IsNullOrEmpty(group.Parent.wallet_id)) body["passId"] = long.Parse(group.Parent.wallet_id);
            else if (!string.IsNullOrEmpty(group.Parent.phone)) body["phone"] = group.Parent.phone.TrimStart('+');
            else throw new InvalidOperationException("SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            // The first part's route is used for the whole group. If the reply has no "orders"
            // array, orders is null and the check below rejects it.
            var orders = Newtonsoft.Json.Linq.JObject.Parse(Post(Route(group.Parts[0]), "/customer-multi-bindings", body.ToString(Formatting.None), DiagnosticArea.PrebillBind, group.GroupId.ToString("N")))["orders"] as Newtonsoft.Json.Linq.JArray;
            string[] ids = orders?.Select(x => (string)x["id"]).ToArray();
            // The returned ids must be non-null, as many as the parts, free of duplicates and
            // equal as a set to the parts' ServerOrderIds. For parts "A","B", a reply of ["B","A"]
            // passes and ["A","A"] fails.
            if (ids == null || ids.Length != group.Parts.Count || ids.Distinct().Count() != ids.Length || !ids.OrderBy(x => x).SequenceEqual(group.Parts.Select(x => x.ServerOrderId).OrderBy(x => x))) throw new InvalidOperationException("SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
        }
        public IReadOnlyList<ServerLoyaltyCalculation> Calculate(PrebillGroup group) => ServerGroupCalculationClient.Parse(Post(Route(group.Parts[0]), "/loyalty-multi-calculations", JsonConvert.SerializeObject(new { parentOrderRef = group.GroupId.ToString(), points = group.Points }), DiagnosticArea.PrebillCalculate, group.GroupId.ToString("N"))).orders.Cast<ServerLoyaltyCalculation>().ToArray();
        public void Cancel(string pos, string serverId) => SmartWalletClient.ConfirmPosClosed(pos, serverId, 0, null);
        /// <summary>
        /// The same close with amount 0 as the public Cancel, plus a readback flag computed from
        /// the group.
        /// </summary>
        void IPrebillCancellationPolicy.Cancel(PrebillGroup group, string pos, string serverId) => SmartWalletClient.ConfirmPosClosed(pos, serverId, 0, null, CancellationReadbackEligible(group, pos, serverId));
        private static bool CancellationReadbackEligible(PrebillGroup group, string pos, string serverId) {
            // Eligible only for a two-part root group whose parent is local, is not a child, has a
            // server order matching its manual response and passes CheckinRebindGroups.Origin.
            // Both parts need distinct point-of-sale ids and distinct POS strings.
            bool Pair() => group != null && group.OrderId != Guid.Empty && group.GroupId != Guid.Empty && group.Parent?.orderId == group.OrderId && !group.Parent.remote_replica && group.Parent.checkin_external_net == null && (group.Parent.prebill_root ?? group.Parent.parentOrderId) == null && !string.IsNullOrWhiteSpace(group.Parent.order?.Id) && group.Parent.manual_response?.id == group.Parent.order.Id && CheckinRebindGroups.Origin(group.Parent) && group.Parts?.Count == 2 && !group.Parts.Any(x => x == null || x.PointOfSaleId == Guid.Empty || string.IsNullOrWhiteSpace(x.Pos)) && group.Parts.Select(x => x.PointOfSaleId).Distinct().Count() == 2 && group.Parts.Select(x => x.Pos).Distinct(StringComparer.Ordinal).Count() == 2 && !string.IsNullOrWhiteSpace(serverId);
            if (!Pair()) return false;
            // For the parent's own pos and order id, no part may share that id. Otherwise exactly
            // one part must hold serverId, on that same pos. With parts (posA,"1") and (posB,"2"),
            // posB with "2" is eligible and posA with "2" is not.
            return group.Parent.pos == pos && group.Parent.order.Id == serverId ? !group.Parts.Any(x => x.ServerOrderId == serverId) : group.Parts.Count(x => x.ServerOrderId == serverId) == 1 && group.Parts.Count(x => x.Pos == pos && x.ServerOrderId == serverId) == 1;
        }
        public void Close(string pos, string serverId, decimal amount) => SmartWalletClient.ConfirmPosClosed(pos, serverId, amount, null);
        /// <summary>
        /// Each call gets a fresh id, used as X-Request-ID and in both id slots of every
        /// diagnostic. The checksum covers area, identity and route ids but not the token or the
        /// body.
        /// </summary>
        private string Post(PrebillRoute route, string path, string json, DiagnosticArea area, string identity) {
            Guid logicalId = Guid.NewGuid();
            String requestId2 = logicalId.ToString("N");
            String checksum = AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { area, identity, route.Merchant, route.Store, route.Cash }));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int? status = null; var reason = DiagnosticReason.Unknown;
            DealerDiagnostics.Write(info, area, DiagnosticStage.Attempted, default(DiagnosticReason), checksum, requestId2, requestId2, null, 0, default(int));
            try {
                Uri uri = new UriBuilder("https", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Host, Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Port, path).Uri;
                var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + route.Token, ["X-Merchant-ID"] = route.Merchant, ["X-Store-ID"] = route.Store, ["X-Cash-ID"] = route.Cash, ["Api-Version"] = "2", ["X-Request-ID"] = requestId2 };
                // A null reply leaves status null, records NoResponse, and fails the 200 check
                // below.
                TransportReply reply = send(uri, json, headers, "POST"); status = reply?.Status; reason = reply == null ? DiagnosticReason.NoResponse : DealerDiagnostics.Http(status);
                // Thrown inside the try, so it is logged as Failed and rethrown like a transport
                // error.
                if (status != 200) throw new InvalidOperationException("SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                DealerDiagnostics.Write(info, area, DiagnosticStage.Succeeded, DiagnosticReason.ResponseReceived, checksum, requestId2, requestId2, status, clock.ElapsedMilliseconds, 0);
                return reply.Body;
            } catch (Exception ex) {
                // The HTTP-derived reason is kept unless the failure came from the transport or no
                // reason was set.
                var transport = ex as TransportFailureException; if (transport != null || reason == DiagnosticReason.Unknown) reason = DealerDiagnostics.Cause(ex);
                DealerDiagnostics.Write(info, area, DiagnosticStage.Failed, reason, checksum, requestId2, requestId2, transport?.HttpStatus ?? status, clock.ElapsedMilliseconds, 0, transport?.Phase);
                // A throwing error logger is ignored so that the original exception, with its
                // stack, is what rethrows.
                try { error(ex); } catch { }
                throw;
            }
        }
    }
}
