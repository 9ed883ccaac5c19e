/*
 * Decides whether legacy order processing may run, by opening an OrderExecutionContext for the
 * order and returning it as the disposable gate. The Poll overloads give up and return null when
 * the order is detached, busy, bound to different data or behind a pending barrier. Worker opens
 * the context with a token and throws instead. Every path that rejects an opened context disposes
 * it before returning or rethrowing.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal static class LegacyOrderCoordinator {
		internal static IDisposable Poll(SwipData data) {
			if (CheckinPrepaymentDetach.IsDetached(data.orderId)) return null;
			// A null context means the order is busy. The context must also hold the very same
			// SwipData instance, otherwise a reload is treated as a pending barrier.
			var gate = OrderExecutionContext.Open(data.orderId, false); if (gate == null) { Log(data.orderId, DiagnosticReason.OrderBusy); return null; }
			try { if (!ReferenceEquals(gate.Data, data) || !gate.CanRunLegacy) { gate.Dispose(); Log(data.orderId, DiagnosticReason.PendingBarrier); return null; } return gate; } catch { gate.Dispose(); throw; } }
		internal static IDisposable Poll(Guid id) {
			if (CheckinPrepaymentDetach.IsDetached(id)) return null;
			// With stored data, the data-based overload adds its identity check; without it, only
			// the barrier is checked.
			var data = SyleLor.Storage.GetData(id);
			if (data != null) return Poll(data);
			var gate = OrderExecutionContext.Open(id, false); if (gate == null) return null;
			try { if (!gate.CanRunLegacy) { gate.Dispose(); Log(id, DiagnosticReason.PendingBarrier); return null; } return gate; } catch { gate.Dispose(); throw; } }
		internal static IDisposable Worker(Guid id, System.Threading.CancellationToken token) {
			CheckinPrepaymentDetach.EnsureActive(id);
			// Opened with true and the token, unlike Poll's false. A pending barrier throws
			// InvalidOperationException after logging, and the context is disposed.
			var gate = OrderExecutionContext.Open(id, true, token);
			try { if (!gate.CanRunLegacy) { Log(id, DiagnosticReason.PendingBarrier);
					throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку."); }
				return gate; } catch { gate.Dispose(); throw; }
		}
		/// <summary>
		/// Writes a Blocked coordination diagnostic keyed by the hashed order id.
		/// </summary>
		private static void Log(Guid id, DiagnosticReason reason) {
			DealerDiagnostics.Write(SafeLog.Info, DiagnosticArea.Coordination, DiagnosticStage.Blocked,
				reason, AtomicJsonFile.Hash(id.ToString("N")));
		}
	}
}
