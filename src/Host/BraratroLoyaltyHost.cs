/*
 * Connects the loyalty module to plugin storage, logging, detachment checks and HTTP. Receipts
 * live as one JSON file per attempt id under "loyalty-receipts-v1". CurrentOrder builds the order
 * model from the live order. Resolve locates the single stored record for an order and checks that
 * its route matches the terminal's client. It then returns a LoyaltySession whose callback POSTs
 * to the order's points-recalculate endpoint, with headers built from the client captured at
 * resolve time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Modules.Loyalty;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal sealed class BraratroLoyaltyHost : ILoyaltyHost, ILoyaltyAttemptLifecycle {
		/// <summary>
		/// The HTTP sender takes a URI, body, headers and method; it can be replaced through the
		/// constructor, and SwipHttpTransport.Send is used when none is given.
		/// </summary>
		private readonly Func<Uri, string, System.Collections.Generic.IDictionary<string, string>, string,
			TransportReply> send;
		private readonly bool checkinModifierQuantity;
		internal BraratroLoyaltyHost(
			Func<Uri, string, System.Collections.Generic.IDictionary<string, string>, string,
				TransportReply> send = null, bool checkinModifierQuantity = false) {
			this.send = send ?? SwipHttpTransport.Send;
			this.checkinModifierQuantity = checkinModifierQuantity; }
		public void EnsureRunning() { PluginRuntime.EnsureRunning(); }
		public void Info(string message) { SafeLog.Info(message); }
		/// <summary>
		/// A reply is retained when the order is either a qualified attempt or already detached.
		/// </summary>
		public bool RetainReplyBeforeCurrentValidation(SwipData data) {
			return CheckinPrepaymentDetach.IsQualifiedAttempt(data.orderId) || CheckinPrepaymentDetach.IsDetached(data.orderId);
		}
		public void EnsureActive(SwipData data) { CheckinPrepaymentDetach.EnsureActive(data); }
		public IDisposable Publish(SwipData data) { return CheckinPrepaymentDetach.Publish(data.orderId); }
		public void Save(Guid id) { SyleLor.Storage.SaveAndSync(id); }
		/// <summary>
		/// The attempt must parse as a non-empty 32-digit "N" GUID, otherwise an exception is
		/// thrown. Re-formatting the parsed value gives one file name per GUID, so "ABC…" and
		/// "abc…" resolve to the same lowercase file.
		/// </summary>
		private static string ReceiptPath(string attempt) {
			Guid parsed;
			if (!Guid.TryParseExact(attempt, "N", out parsed) || parsed == Guid.Empty)
				throw new InvalidOperationException(
					"SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
			return Path.Combine(
				PluginContext.Integration.GetDataStorageDirectoryPath(),
				"loyalty-receipts-v1", parsed.ToString("N") + ".json");
		}
		public LoyaltyReceipt ReadReceipt(string attempt) {
			return AtomicJsonFile.Read<LoyaltyReceipt>(ReceiptPath(attempt), false);
		}
		public void SaveReceipt(string attempt, LoyaltyReceipt receipt) {
			AtomicJsonFile.Write(ReceiptPath(attempt), receipt);
		}
		public SmartWallet.Order CurrentOrder(Guid id) {
			var braratro = PluginContext.Operations.GetOrderById(id);
			// The log line carries only the hashed order id, and logging failures are ignored.
			if (checkinModifierQuantity)
				try { SafeLog.Info("SWIP-LOYALTY-CONTEXT stage=CurrentOrder reason=ExplicitCheckin outcome=Mapping order=" + AtomicJsonFile.Hash(id.ToString("N")) + " mapperRequestSent=False"); } catch { }
			return SmartWalletClient.CreateSwipOrderModel(id, braratro.Cashier, true, null, checkinModifierQuantity);
		}
		public LoyaltySession Resolve(string pos, string id) {
			var client = SyleLor.GetSwipClientByPos(pos);
			var matches = SyleLor.Storage.GetMatchingData(m => m.order?.Id == id)
				.Where(x => x.order?.Id == id).ToArray();
			// Zero matches or more than one both throw, so the recalculation never runs against an
			// ambiguous record.
			if (matches.Length != 1)
				throw new InvalidOperationException(
					"SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
			var data = matches[0];
			CheckinPrepaymentDetach.EnsureActive(data);
			var route = SmartWalletClient.PrepareRoute(data.pos);
			// Replica records, and routes whose merchant, store or cash differ from the client's,
			// are rejected before any request is built.
			if (data.remote_replica || route.Merchant != client.merchant_id
				|| route.Store != client.merchant_store || route.Cash != client.merchant_cash)
				throw new InvalidOperationException(
					"SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
			var endpoint = new UriBuilder("https", Properties.Settings.Default.Host,
				Properties.Settings.Default.Port,
				"/pos-orders/" + Uri.EscapeDataString(id) + "/actions/points-recalculate").Uri;
			string merchant = client.merchant_id, store = client.merchant_store,
				cash = client.merchant_cash, token = client.auth_token;
			// The operation key hashes the endpoint and merchant identifiers but not the token. A
			// token change therefore keeps the same key, while a different order or cash gives a
			// new one.
			string opKey = AtomicJsonFile.Hash(JsonConvert.SerializeObject(
				new { endpoint = endpoint.AbsoluteUri, merchant, store, cash }));
			// Activity is checked again on each send, since the callback may run after Resolve
			// returns; the attempt id becomes X-Request-ID.
			return new LoyaltySession(data, (payload, attempt) => {
				CheckinPrepaymentDetach.EnsureActive(data);
				Dictionary<string, string> headers = new Dictionary<string, string> {
						["Authorization"] = "Bearer " + token,
						["X-Merchant-ID"] = merchant,
						["X-Store-ID"] = store,
						["X-Cash-ID"] = cash,
						["Api-Version"] = "2",
						["X-Request-ID"] = attempt
					};
				return send(endpoint, payload, headers, "POST");
			}, opKey);
		}
	}
}
