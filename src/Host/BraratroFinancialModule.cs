/*
 * Assembles the FinancialDependencies used by the finance module. It supplies an operation journal
 * stored under "operations-v1" in the plugin data directory, an order store backed by
 * SyleLor.Storage and CheckinPrepaymentDetach, and a gateway that builds FinalOperationProtocol
 * instances from the configured host and port. It also passes PluginRuntime.EnsureRunning and the
 * SafeLog callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal static class BraratroFinancialModule {
		internal static FinancialDependencies Create() {
			// One journal instance serves both as the journal and, through OrderKeys, as the
			// order-key source, so both dependencies read the same state.
			OperationJournal j = new OperationJournal(Path.Combine(
				PluginContext.Integration.GetDataStorageDirectoryPath(), "operations-v1"), null);
			return new FinancialDependencies(new OrderStore(), new Gateway(), j,
					j.OrderKeys, PluginRuntime.EnsureRunning,
					SafeLog.Info, ex => SafeLog.Error(ex));
		}
		/// <summary>
		/// Each member forwards directly to storage or to CheckinPrepaymentDetach; Save with no id
		/// passes null through to SaveAndSync.
		/// </summary>
		private sealed class OrderStore : IFinancialOrderStore, IPrepaidFinancialProjection, ICashierExitProjection {
			public bool IsDetachedServer(string id) { return CashierFreedom.IsDetachedServer(id); }
			public bool IsDetached(Guid id) { return CheckinPrepaymentDetach.IsDetached(id); }
			public IDisposable Publish(Guid id) { return CheckinPrepaymentDetach.Publish(id); }
			public SwipData[] Snapshot() { return SyleLor.Storage.GetFinancialSnapshot(); }
			public SwipData Get(Guid id) { return SyleLor.Storage.GetFinancialData(id); }
			public void Save(Guid? id = null) { SyleLor.Storage.SaveAndSync(id); }
		}
		private sealed class Gateway : IFinancialGateway {
			public PrebillRoute Route(string pos) { return SmartWalletClient.PrepareRoute(pos); }
			/// <summary>
			/// Builds the protocol from a live client's credentials and passes a null reader.
			/// </summary>
			public IFinalOperationProtocol Protocol(SmartWallet.SwipClient client) {
				return new FinalOperationProtocol(Properties.Settings.Default.Host,
					Properties.Settings.Default.Port, client.auth_token,
					client.merchant_id, client.merchant_store, client.merchant_cash, null, null);
			}
			/// <summary>
			/// Builds the protocol from a prepared route. Without a caller-supplied reader, it
			/// reads by sending GET through SwipHttpTransport with the given cancellation token.
			/// </summary>
			public IFinalOperationProtocol Protocol(PrebillRoute route,
				CancellationToken token = default,
				Func<Uri, System.Collections.Generic.IDictionary<string, string>, TransportReply> reader = null) {
				return new FinalOperationProtocol(Properties.Settings.Default.Host,
					Properties.Settings.Default.Port, route.Token, route.Merchant,
					route.Store, route.Cash, null, reader ??
					((uri, headers) => SwipHttpTransport.Send(uri, null, headers, "GET", token)));
			}
			public SmartWallet.Order ReadOrder(SmartWallet.SwipClient client, string id) {
				return client.GetOrder(id, true);
			}
		}
	}
}
