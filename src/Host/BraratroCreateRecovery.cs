/*
 * Restores the local mapping for an order whose create request was stored in a CreateAttempt.
 * Restore reads the frozen request from the attempt payload and hands positional requests to
 * WaiterCreateRecovery. Any other request needs a readable marker, an open OrderExecutionContext
 * and a gate from CheckinExternalNet. Only then does CreateMappingRecoveryService run, with a new
 * instance of this class as its ICreateMappingHost supplying Resolve and Save. Trace records which
 * branch was taken.
 */
using System;
using Brarovo.Front.Api.SyleLor.Modules.Orders;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal sealed class BraratroCreateRecovery : ICreateMappingHost {
		/// <summary>
		/// Set from the marker's byPlugin value and passed on as the last argument of
		/// CreateSwipOrderModel in Resolve.
		/// </summary>
		private readonly bool positionalCheckin;
		private BraratroCreateRecovery(bool positionalCheckin) {
			this.positionalCheckin = positionalCheckin;
		}
		/// <summary>
		/// Returns false on a null attempt or a missing LocalOrderId, and also when the payload,
		/// marker, context or gate step fails, so callers get a single success flag.
		/// </summary>
		internal static bool Restore(CreateAttempt attempt) {
			if (attempt == null || !attempt.LocalOrderId.HasValue) return false;
			SmartWallet.Order frozen;
			bool positional;
			if (!WaiterPositionalCalculationClient.TryRestoreRequest(
					attempt.ResponsePayload, out frozen, out positional))
				return false;
			if (positional)
				return WaiterCreateRecovery.Restore(attempt, frozen);
			bool byPlugin;
			if (!CreateMappingRecoveryService.TryReadPositionalMarker(
					attempt.ResponsePayload, out byPlugin)) {
				Trace(attempt.LocalOrderId.Value, false, "invalid-marker", false);
				return false;
			}
			OrderExecutionContext context = OrderExecutionContext.Open(
				attempt.LocalOrderId.Value, false);
			// The using statement accepts a null context, so the null check sits inside it; a null
			// context is traced only when the marker is plugin-owned.
			using (context) {
				if (context == null) {
					if (byPlugin)
						Trace(attempt.LocalOrderId.Value, true,
							"evidence-mismatch-or-busy", false);
					return false;
				}
				IDisposable gate;
				if (!CheckinExternalNet.TryOpenCreateRecovery(attempt, out gate)) {
					Trace(attempt.LocalOrderId.Value, byPlugin, "invalid-net-origin", false);
					return false;
				}
				// The gate is disposed before the context, so the service runs while both are
				// held.
				using (gate) {
					bool restored = new CreateMappingRecoveryService(
						new BraratroCreateRecovery(byPlugin))
						.Restore(attempt);
					// Only a plugin-owned marker leaves a fact about the host
					// mapping decision.
					if (byPlugin) Trace(attempt.LocalOrderId.Value, true,
						restored ? "restored" : "evidence-mismatch-or-busy", restored);
					return restored;
				}
			}
		}
		public CreateMappingSnapshot Resolve(Guid id) {
			var braratro = PluginContext.Operations.GetOrderById(id); if (braratro == null) return null;
			return new CreateMappingSnapshot {
				Current = SmartWalletClient.CreateSwipOrderModel(
					id, braratro.Cashier, true, CheckinExternalNet.RecoveryParent(id),
					positionalCheckin),
				Existing = SyleLor.Storage.GetData(id), FastFood = braratro.IsFastFoodOrder }; }
		public bool Save(Guid id, CreateMappingSnapshot snapshot, SwipData data) {
			// The reference comparison makes Save refuse when storage now holds a different object
			// than the one Resolve captured, so a concurrent change fails the restore instead of
			// being overwritten.
			if (!object.ReferenceEquals(SyleLor.Storage.GetData(id), snapshot.Existing)) return false;
			// With no existing data the new record is added first; in both cases SaveAndSync then
			// persists it.
			if (snapshot.Existing == null) SyleLor.Storage.AddData(data, true);
			SyleLor.Storage.SaveAndSync(id); return true; }
		// This deliberately excludes the request payload — the fact is about
		// the path branch, not its content.
		private static void Trace(Guid id, bool positional, string reason, bool restored) {
			// Only the first 12 characters of the order-id hash are logged, and any logging
			// exception is swallowed so tracing cannot change the restore result.
			try { SafeLog.Info(
				"SWIP-SINGLE-CHECKIN operation=" +
				AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) +
				" stage=create-recovery positional=" + positional +
				" reason=" + reason + " restored=" + restored + " httpSent=false"); }
			catch { }
		}
	}
}
