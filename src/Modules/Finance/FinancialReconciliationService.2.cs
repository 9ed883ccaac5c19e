/*
 * Finds journal keys whose financial operations may still be unresolved and drives each one to a
 * proven final state. Discover flags a key when its journal holds an uncertain record or names a
 * pending local order, and includes it on any read error. Reconcile wraps ReconcileCore in begin
 * and end diagnostics that share one correlation id. ReconcileCore reports its latest reason
 * through a callback, so an exception is logged with the stage it reached. It checks the order and
 * route against the journal, asks the gateway protocol for the final status, then re-reads the
 * journal under the order lock before applying the result locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    /// <summary>Bounded recovery boundary for one pending financial operation; no shared state.</summary>
    internal sealed class FinancialReconciliationService
    {
        private readonly FinancialDependencies dependencies;

        internal FinancialReconciliationService(FinancialDependencies dependencies)
        {
            this.dependencies = dependencies ?? throw new ArgumentNullException("dependencies");
        }

        internal IEnumerable<string> Discover()
        {
            var journal = dependencies.Journal;
            // One order snapshot is reused for every key rather than taken per key.
            var orders = dependencies.Orders.Snapshot();
            var keys = new List<string>();
            foreach (var key in dependencies.DiscoverKeys())
            {
                // A key whose journal cannot be opened or read is still returned, so it gets a
                // Reconcile attempt instead of being dropped.
                try
                {
                    using (var session = journal.Open(key))
                    {
                        var records = session.Read();
                        // Remote replicas are ignored; a local order counts only while its
                        // financial operation is pending or its close outcome is unknown.
                        if (records.Any(x => Uncertain(x.State)) ||
                            records.Any(x => orders.Any(data => !data.remote_replica &&
                                (data.financial_operation_pending || data.close_outcome_unknown) && Matches(data, x.OrderId))))
                            keys.Add(key);
                    }
                }
                catch { keys.Add(key); }
            }
            return keys;
        }

        internal bool Reconcile(string key, CancellationToken token,
            Func<Uri, IDictionary<string, string>, TransportReply> reader = null)
        {
            // Each call gets its own correlation id, tying its begin and end diagnostics together.
            var correlation = Guid.NewGuid().ToString("N");
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Stays the reported reason if ReconcileCore throws before reporting any other.
            DiagnosticReason outcome = DiagnosticReason.JournalUnavailable;
            DealerDiagnostics.Write(dependencies.Info, DiagnosticArea.Recovery, DiagnosticStage.Begin, DiagnosticReason.Started, key, correlation);
            try
            {
                var result = ReconcileCore(key, token, reader, value => outcome = value);
                DealerDiagnostics.Write(dependencies.Info, DiagnosticArea.Recovery,
                    result ? DiagnosticStage.Success : DiagnosticStage.Failure, outcome, key, correlation, elapsedMilliseconds: watch.ElapsedMilliseconds);
                return result;
            }
            catch (Exception exc)
            {
                // Cancellation takes precedence over an OrderBusy cause; otherwise the last reason
                // ReconcileCore reported is logged.
                if (token.IsCancellationRequested) outcome = DiagnosticReason.Stopping;
                else if (DealerDiagnostics.Cause(exc) == DiagnosticReason.OrderBusy) outcome = DiagnosticReason.OrderBusy;
                DealerDiagnostics.Write(dependencies.Info, DiagnosticArea.Recovery, token.IsCancellationRequested ? DiagnosticStage.Abort : DiagnosticStage.Error,
                    outcome, key, correlation, elapsedMilliseconds: watch.ElapsedMilliseconds);
                // A failing error sink is ignored so the original exception is still rethrown.
                try { dependencies.Error?.Invoke(exc); } catch { }
                throw;
            }
        }

        private bool ReconcileCore(string key, CancellationToken token,
            Func<Uri, IDictionary<string, string>, TransportReply> reader, Action<DiagnosticReason> outcome)
        {
            // Records the reason and returns the given result, which defaults to failure.
            bool fail(DiagnosticReason reason, bool success = false) { outcome(reason); return success; }
            token.ThrowIfCancellationRequested();
            var journal = dependencies.Journal;
            OperationRecord first;
            // Only the first journal record is used to locate the order.
            using (var session = journal.Open(key)) first = session.Read().FirstOrDefault();
            // An empty journal counts as success, since nothing is pending.
            if (first == null) return fail(DiagnosticReason.NoPending, true);
            var candidates = dependencies.Orders.Snapshot().Where(x => Matches(x, first.OrderId)).ToArray();
            // Exactly one order must match, so zero matches yield NoCandidate and two yield
            // MultipleCandidates.
            if (candidates.Length != 1) return fail(candidates.Length == 0
                ? DiagnosticReason.NoCandidate : DiagnosticReason.MultipleCandidates);
            if (candidates[0].remote_replica) return fail(DiagnosticReason.RemoteOwner);
            var data = candidates[0];
            var projection = dependencies.Orders as IPrepaidFinancialProjection;
            if (projection != null && projection.IsDetached(data.orderId)) return fail(DiagnosticReason.OrderChanged);
            using (OrderLocks.Enter(data.orderId))
            {
                // The order must be the same instance as in the snapshot; a replaced order is
                // treated as changed.
                if (!ReferenceEquals(dependencies.Orders.Get(data.orderId), data)) return fail(DiagnosticReason.OrderChanged);
                if (data.loyalty_outcome_unknown) return fail(DiagnosticReason.LoyaltyUnknown);
                // A manual order or a POS order maps to the Manual family; any other maps to
                // External.
                var api = data.manual || data.posOrder ? ApiFamily.Manual : ApiFamily.External;
                if (first.Api != api) return fail(DiagnosticReason.ApiMismatch);
                // Set ahead of the gateway calls so an exception thrown inside them is reported as
                // a route mismatch.
                outcome(DiagnosticReason.RouteMismatch);
                var route = dependencies.Gateway.Route(data.pos);
                var protocol = dependencies.Gateway.Protocol(route, token, reader);
                if (first.Scope != protocol.Scope) return fail(DiagnosticReason.RouteMismatch);
                var engine = new OperationEngine(journal, message => dependencies.Info(message));
                outcome(DiagnosticReason.JournalUnavailable);
                if (!engine.Reconcile(key, protocol.ReadFinalStatus)) return fail(DiagnosticReason.UnprovenStatus);
                // Cancellation is checked again here, after the final status is proven and before
                // anything is published or saved.
                token.ThrowIfCancellationRequested();
                // A using statement accepts null, so orders without a projection simply skip
                // publishing.
                using (projection != null ? projection.Publish(data.orderId) : null)
                {
                using (var session = journal.Open(key))
                {
                    var records = session.Read();
                    // Every record must be Confirmed before the local state is touched.
                    if (records.Any(x => Uncertain(x.State) || x.State != OperationState.Confirmed))
                        return fail(DiagnosticReason.PendingBarrier);
                    // An order that is no longer pending counts as success without saving again.
                    if (!data.financial_operation_pending && !data.close_outcome_unknown) return fail(DiagnosticReason.AlreadyConfirmed, true);
                    if (records.Count != 1) return fail(DiagnosticReason.MultipleRecords);
                    var record = records[0];
                    if (record.Kind != OperationKind.Close && record.Kind != OperationKind.Cancel)
                        return fail(DiagnosticReason.UnsupportedOperation);
                    // The route is read again and compared field by field with the one used for
                    // the status check.
                    var currentRoute = dependencies.Gateway.Route(data.pos);
                    if (!ReferenceEquals(dependencies.Orders.Get(data.orderId), data) || !Matches(data, record.OrderId) || data.remote_replica
                        || data.loyalty_outcome_unknown
                        || currentRoute.Merchant != route.Merchant || currentRoute.Store != route.Store
                        || currentRoute.Cash != route.Cash)
                        return fail(DiagnosticReason.OrderChanged);
                    // Set before Apply so a save exception is reported as a local save failure.
                    outcome(DiagnosticReason.LocalSaveFailed);
                    FinancialRecovery.Apply(data, record, () => dependencies.Orders.Save());
                    // Logging failures are swallowed so they cannot undo a completed save.
                    try { dependencies.Info.Invoke("SELNOREN-RECOVERY stage=local-ack key=" + record.Key); } catch { }
                }

                return fail(DiagnosticReason.Confirmed, true);
                }
            }
        }

        private static bool Matches(SelnorenData data, string id)
        {
            // Either the order id or the manual response id is enough for a match.
            return data.order?.Id == id || data.manual_response?.id == id;
        }
        private static bool Uncertain(OperationState state)
        {
            // These are the states whose outcome is not yet known.
            return state == OperationState.Dispatching || state == OperationState.ReconcileRequired;
        }
    }
}
