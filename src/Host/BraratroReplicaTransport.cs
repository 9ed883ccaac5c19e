/*
 * Queues background delivery of an order snapshot to every terminal except the host terminal. Each
 * target is called through the external "Sync" operation, with ReplicaDelivery driving the
 * per-target calls. Failures to schedule, failures while running and cancellation each write a
 * Sync diagnostic keyed by the hashed order id, and none of them propagate to the caller.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Modules.Replication;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal static class BraratroReplicaTransport {
		internal static void Schedule(Guid orderId, string snapshot) {
			// Hashed once so every diagnostic for this order uses the same key.
			string diagnosticKey = AtomicJsonFile.Hash(orderId.ToString("N"));
			try {
			PluginRuntime.EnsureRunning();
			PluginRuntime.Enqueue(token => { try {
				var host = PluginContext.Operations.GetHostTerminal();
				// When no host terminal is returned, every terminal becomes a target.
				var targets = PluginContext.Operations.GetTerminals()
					.Where(x => host == null || x.Id != host.Id).ToArray();
				// ReplicaDelivery receives target ids as "N" strings; each call maps the id back
				// to its terminal with Single, which requires exactly one match.
				ReplicaDelivery.Deliver(targets.Select(x => x.Id.ToString("N")),
					id => PluginContext.Operations.CallExternalOperation<string, string>(21019218,
						"Brarovo.Front.Api.SyleLor", "Sync", snapshot,
						targets.Single(x => x.Id.ToString("N") == id)), token,
					SafeLog.Info, ex => SafeLog.Error(ex), diagnosticKey);
			} catch (OperationCanceledException) when (token.IsCancellationRequested) {
			// Cancellation is logged as Stopped only when this queue's token was actually
			// cancelled; other cancellations fall to the generic failure branch.
			DealerDiagnostics.Write(SafeLog.Info, DiagnosticArea.Sync,
				DiagnosticStage.Stopped, DiagnosticReason.Stopping, diagnosticKey);
			} catch (Exception ex) {
			DealerDiagnostics.Write(SafeLog.Info, DiagnosticArea.Sync,
				DiagnosticStage.Failed,
				DiagnosticReason.ReplicaFailed, diagnosticKey);
			try { SafeLog.Error(ex); } catch { } } }, () => DealerDiagnostics.Write(
				SafeLog.Info, DiagnosticArea.Sync, DiagnosticStage.Stopped,
				DiagnosticReason.Stopping, diagnosticKey));
			} catch (Exception ex) {
			// Errors from EnsureRunning or Enqueue land here as ReplicaScheduleFailed, separate
			// from ReplicaFailed raised while the work runs.
			DealerDiagnostics.Write(SafeLog.Info, DiagnosticArea.Sync,
				DiagnosticStage.Failed, DiagnosticReason.ReplicaScheduleFailed,
				diagnosticKey);
			try { SafeLog.Error(ex); } catch { } }
		} }
}
