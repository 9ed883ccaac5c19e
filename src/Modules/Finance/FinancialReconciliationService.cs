/*
 * Drives background recovery of journaled payment operations for orders. It picks journal keys
 * that need work, proves the remote final status of a single uncertain close or cancel, and
 * applies the confirmed outcome to the matching local order. Reconcile is the entry point: it
 * wraps ReconcileBackground in begin and end diagnostics. ReconcileBackground takes one of two
 * paths, a local-only path when all records are confirmed and a network path when one record is
 * uncertain, and both end in ReconcileCore under an order lock. Work items in an
 * AutomaticWorkStore gate and pace attempts, and the recovery catalog is updated whenever an item
 * is finished, parked or stopped. The network path makes its remote read once, then replays that
 * captured reply into ReconcileCore, with the journal pinned by fingerprint, so the saved decision
 * rests on exactly the data already fetched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    /// <summary>
    /// Holds only the dependencies bundle; the work store and catalog are located from the
    /// DirectoryPath of the journal, which must then be an OperationJournal.
    /// </summary>
    internal sealed class FinancialReconciliationService
    {
        /// <summary>
        /// Message of every fail-closed InvalidOperationException here: the no-network transport of
        /// the local path, the one-shot replay transport, and ExactSession reads.
        /// </summary>
        private const string FailClosedMessage = "SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.";

        private readonly FinancialDependencies dependencies;
        /// <summary>
        /// Builds a new store on every access, rooted at the parent of the journal directory; the
        /// cast throws InvalidCastException when the journal is not an OperationJournal.
        /// </summary>
        private AutomaticWorkStore Work =>
            new AutomaticWorkStore(System.IO.Path.GetDirectoryName(((OperationJournal)dependencies.Journal).DirectoryPath));
        /// <summary>
        /// Catalog for the journal directory itself, with the same cast requirement as Work.
        /// </summary>
        private RecoveryCatalog Catalog =>
            RecoveryCatalog.For(((OperationJournal)dependencies.Journal).DirectoryPath);

        /// <summary>
        /// Network work items are per attempt: key "A" with AttemptId "7" gives "finance:A:7", so
        /// each attempt of a key has its own work item.
        /// </summary>
        private static string WorkKey(OperationRecord record) => "finance:" + record.Key + ":" + record.AttemptId;
        /// <summary>
        /// Hash of the JSON form of the whole record list, so a changed or reordered record list
        /// gives a different local work id and fails the pre-save checks.
        /// </summary>
        private static string Fingerprint(IReadOnlyList<OperationRecord> records) =>
            AtomicJsonFile.Hash(JsonConvert.SerializeObject(records));

        /// <summary>
        /// Errs toward active: any failure, including an OrderBusyException rethrown by
        /// BackgroundEligible, reports the key as active.
        /// </summary>
        internal bool IsActive(string key)
        {
            try { return BackgroundEligible(key); }
            catch { return true; }
        }
        /// <summary>
        /// Picks the work id the same way ReconcileBackground does, either the first uncertain
        /// record's attempt key or the fingerprinted local id; returns null when no item exists or
        /// anything fails.
        /// </summary>
        internal DateTime? NextDue(string key)
        {
            try
            {
                using (var session = dependencies.Journal.Open(key))
                {
                    var records = session.Read();
                    var record = records.FirstOrDefault(x => Uncertain(x.State));
                    var id = record == null ? "finance-local:" + key + ":" + Fingerprint(records) : WorkKey(record);
                    return Work.Read(id)?.NextUtc;
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Eligible when exactly one record is uncertain and its item is not stopped, or when all
        /// records are Confirmed, a local non-replica order matching one of them is still pending
        /// or has an unknown close outcome, and the local item is not stopped. Empty journals and
        /// two or more uncertain records are never eligible.
        /// </summary>
        private bool BackgroundEligible(string key)
        {
            try
            {
                IReadOnlyList<OperationRecord> records;
                using (var session = dependencies.Journal.Open(key))
                {
                    records = session.Read();
                    if (records.Count == 0) return false;
                    var open = records.Where(x => Uncertain(x.State)).ToArray();
                    // A missing work item counts as not stopped, so a key with no item yet is
                    // eligible.
                    if (open.Length == 1) return Work.Read(WorkKey(open[0]))?.Stopped != true;
                    if (open.Length > 1) return false;
                    return records.All(x => x.State == OperationState.Confirmed)
                        && dependencies.Orders.Snapshot().Any(x => !x.remote_replica
                            && (x.financial_operation_pending || x.close_outcome_unknown)
                            && records.Any(r => Matches(x, r.OrderId)))
                        && Work.Read("finance-local:" + key + ":" + Fingerprint(records))?.Stopped != true;
                }
            }
            catch (OrderBusyException) { throw; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when the key needs no further work: an empty journal or a
        /// ReconcileCore success. Every other exit returns false, often after parking the work item
        /// with a reason code and updating the catalog.
        /// </summary>
        private bool ReconcileBackground(
            string key, CancellationToken token,
            Func<Uri, IDictionary<string, string>, TransportReply> reader,
            Action<DiagnosticReason> outcome)
        {
            token.ThrowIfCancellationRequested();
            // Work and Catalog cast the journal, so non-durable journals are refused here before
            // either is touched.
            if (!(dependencies.Journal is OperationJournal)) return false;
            var now = dependencies.BackgroundClock();
            IReadOnlyList<OperationRecord> records;
            using (var session = dependencies.Journal.Open(key)) records = session.Read();
            if (records.Count == 0)
            {
                Catalog.Update(key, false);
                return true;
            }
            var open = records.Where(x => Uncertain(x.State)).ToArray();
            // With two or more uncertain records no single attempt can be chosen, so the key is
            // reported false without creating any work item.
            if (open.Length > 1)
            {
                Catalog.Update(key, false);
                return false;
            }
            if (open.Length == 0)
            {
                // Local path: all records are settled, so only the local order may need updating;
                // because the id includes the fingerprint, any journal change creates a new work
                // item.
                var id = "finance-local:" + key + ":" + Fingerprint(records);
                // Registers the local item with a 30-second span and a count of 3; the network
                // item below uses six minutes and 6.
                Work.Register(id, now, TimeSpan.FromSeconds(30), 3, "Local", false);
                // When the reservation is refused, the catalog is updated only if the item has
                // stopped.
                if (!Work.TryReserve(id, dependencies.BackgroundClock, out var reservation))
                {
                    if (Work.IsStopped(id)) Catalog.Update(key, false);
                    return false;
                }
                using (reservation)
                {
                    try
                    {
                        var completed = ReconcileCore(key, token,
                            // Explicit empty transport: a local-ack retry cannot silently become a remote call.
                            (uri, headers) => { throw new InvalidOperationException(FailClosedMessage); },
                            outcome);
                        if (completed)
                        {
                            Work.Park(id, "CompleteLocal");
                            Catalog.Update(key, false);
                            // Notifies every order matching any record; listener failures are
                            // swallowed so they cannot turn a completed reconciliation into an
                            // exception.
                            foreach (var changed in dependencies.Orders.Snapshot().Where(x =>
                                records.Any(r => Matches(x, r.OrderId))))
                            {
                                try { dependencies.BackgroundDataChanged?.Invoke(changed.orderId); } catch { }
                            }
                        }
                        return completed;
                    }
                    finally
                    {
                        // Runs whether the attempt completed, failed or threw, so the attempt is
                        // always ended and a stop reached by it shows in the catalog.
                        Work.EndAttempt(id, dependencies.BackgroundClock);
                        if (Work.IsStopped(id)) Catalog.Update(key, false);
                    }
                }
            }
            var record = open[0];
            var workKey = WorkKey(record);
            Work.Register(workKey, now, TimeSpan.FromMinutes(6), 6, "Network", true);
            // Only SwipWallet close or cancel operations are proven remotely here; anything else
            // is parked with a reason and reported through outcome.
            if (record.Api == ApiFamily.Wallets || (record.Kind != OperationKind.Close && record.Kind != OperationKind.Cancel))
            {
                Work.Park(workKey, record.Api == ApiFamily.Wallets ? "WalletsProofUnavailable" : "UnsupportedOperation");
                Catalog.Update(key, false);
                outcome(record.Api == ApiFamily.Wallets ? DiagnosticReason.UnsupportedApi : DiagnosticReason.UnsupportedOperation);
                return false;
            }
            var matches = dependencies.Orders.Snapshot().Where(x => Matches(x, record.OrderId)).ToArray();
            // The order context must be unique, locally owned, free of an unknown loyalty outcome
            // and not detached; otherwise the item parks as AwaitContext.
            if (matches.Length != 1 || matches[0].remote_replica || matches[0].loyalty_outcome_unknown
                || (dependencies.Orders as IPrepaidFinancialProjection)?.IsDetached(matches[0].orderId) == true)
            {
                Work.Park(workKey, "AwaitContext");
                Catalog.Update(key, false);
                return false;
            }
            var data = matches[0];
            // Same API rule as ReconcileCore: a manual or POS order maps to Wallets, any other to
            // SwipWallet. Since Wallets records were parked above, only a non-manual, non-POS
            // order passes.
            if (((data.manual || data.posOrder) ? ApiFamily.Wallets : ApiFamily.SwipWallet) != record.Api)
            {
                Work.Park(workKey, "ApiMismatch");
                Catalog.Update(key, false);
                return false;
            }
            var route = dependencies.Gateway.Route(data.pos);
            Uri fetchedUri = null;
            TransportReply fetched = null;
            // Captured by the lambda below and reassigned once the attempt starts, so reads made
            // then use the linked token that carries the attempt timeout.
            var readToken = token;
            // Records the URI and reply of the remote read so the same reply can be replayed into
            // ReconcileCore; if several reads occur, the last one is kept.
            Func<Uri, IDictionary<string, string>, TransportReply> capture = (uri, headers) =>
            {
                fetchedUri = uri;
                return fetched = reader != null
                    ? reader(uri, headers)
                    : BackgroundHttpTransport.Read(uri, headers, readToken);
            };
            var protocol = dependencies.Gateway.Protocol(route, token, capture);
            // The gateway's current scope must equal the scope stored with the record; otherwise
            // the item parks as RouteMismatch before any reservation is taken.
            if (protocol.Scope != record.Scope)
            {
                Work.Park(workKey, "RouteMismatch");
                Catalog.Update(key, false);
                return false;
            }
            if (!Work.TryReserve(workKey, dependencies.BackgroundClock, out var attempt))
            {
                if (Work.IsStopped(workKey)) Catalog.Update(key, false);
                return false;
            }
            using (attempt)
            {
                try
                {
                    var fingerprint = Fingerprint(records);
                    // Time left before the work item's deadline; .Value throws when the item has
                    // no deadline.
                    var deadline = Work.Read(workKey).DeadlineUtc.Value - dependencies.BackgroundClock();
                    if (deadline <= TimeSpan.Zero) return false;
                    // Each attempt is capped at the shorter of 10 seconds and the remaining
                    // deadline: 4 seconds left gives a 4-second timeout, 25 seconds left gives 10.
                    using (var attemptTimeout = new CancellationTokenSource(
                        deadline < TimeSpan.FromSeconds(10) ? deadline : TimeSpan.FromSeconds(10)))
                    using (var workToken = CancellationTokenSource.CreateLinkedTokenSource(
                        token, attemptTimeout.Token))
                    {
                        readToken = workToken.Token;
                        // Performs the one remote read through capture; any failure, including the
                        // attempt timeout or cancellation of token, ends the attempt as not
                        // completed instead of throwing.
                        try { protocol.ReadFinalStatus(record.RestoreIntent()); }
                        catch { return false; }
                        // A retry-after hint is applied before validation, so it holds even if the
                        // checks below end the attempt.
                        var retryAfter = fetched?.RetryAfterUtc;
                        if (retryAfter.HasValue) Work.Defer(workKey, retryAfter.Value);
                        token.ThrowIfCancellationRequested();
                        // Validate-before-save: prove the remote outcome against an unchanged projection, then save once.
                        if (dependencies.Orders.Get(data.orderId) != data) return false;
                        using (var session = dependencies.Journal.Open(key))
                        {
                            // The journal must be unchanged since the records were read before the
                            // network call, or the fetched status could belong to different
                            // records.
                            if (fingerprint != Fingerprint(session.Read()))
                                return false;
                        }
                        // The replay transport answers once, only for the fetched URI, and fails
                        // closed otherwise, so ReconcileCore cannot trigger a second network
                        // request.
                        bool used = false;
                        // ExactReadJournal makes the engine's reads fail unless the journal still
                        // matches the fingerprint just checked.
                        var completed = ReconcileCore(key, token, (uri, headers) =>
                        {
                            if (used || fetched == null || uri != fetchedUri) throw new InvalidOperationException(FailClosedMessage);
                            used = true;
                            return fetched;
                        }, outcome, new ExactReadJournal(dependencies.Journal, fingerprint));
                        if (completed)
                        {
                            Work.Park(workKey, "Confirmed");
                            Catalog.Update(key, false);
                            try { dependencies.BackgroundDataChanged?.Invoke(data.orderId); } catch { }
                        }
                        return completed;
                    }
                }
                finally
                {
                    Work.EndAttempt(workKey, dependencies.BackgroundClock);
                    if (Work.IsStopped(workKey)) Catalog.Update(key, false);
                }
            }
        }

        /// <summary>
        /// Null dependencies are rejected at construction; any IOperationJournal is accepted, but
        /// only an OperationJournal enables discovery and background work.
        /// </summary>
        internal FinancialReconciliationService(FinancialDependencies dependencies)
        {
            this.dependencies = dependencies ?? throw new ArgumentNullException(nameof(dependencies));
        }

        /// <summary>
        /// Non-durable journals yield no keys; otherwise the catalog's keys are filtered through
        /// BackgroundEligible.
        /// </summary>
        internal IEnumerable<string> Discover()
        {
            var durable = dependencies.Journal as OperationJournal;
            return durable == null ? Array.Empty<string>()
                : RecoveryCatalog.For(durable.DirectoryPath).Keys(BackgroundEligible);
        }

        /// <summary>
        /// Checks every key from DiscoverKeys against one order snapshot: a key qualifies when a
        /// non-parked record is uncertain or matches a local non-replica order still pending or
        /// with an unknown close outcome, and a read failure also adds the key.
        /// </summary>
        private IEnumerable<string> LegacyDiscover()
        {
            var journal = dependencies.Journal;
            var orders = dependencies.Orders.Snapshot();
            var keys = new List<string>();
            foreach (var key in dependencies.DiscoverKeys())
            {
                try
                {
                    using (var session = journal.Open(key))
                    {
                        var records = session.Read();
                        if (records.Any(x => !x.IsAutomaticReconciliationParked && Uncertain(x.State)) || records.Any(x =>
                            !x.IsAutomaticReconciliationParked && orders.Any(data =>
                            !data.remote_replica
                            && (data.financial_operation_pending || data.close_outcome_unknown)
                            && Matches(data, x.OrderId))))
                        {
                            keys.Add(key);
                        }
                    }
                }
                catch { keys.Add(key); }
            }
            return keys;
        }

        /// <summary>
        /// Each call gets a fresh correlation id shared by all of its diagnostics, and the last
        /// reason reported by the callees becomes the logged reason.
        /// </summary>
        internal bool Reconcile(
            string key,
            CancellationToken token,
            Func<Uri, IDictionary<string, string>, TransportReply> reader = null)
        {
            var diagnosticOffice = Guid.NewGuid().ToString("N");
            var attemptStopwatch = Stopwatch.StartNew();
            // Default reason, kept when the callees throw before reporting anything.
            var reason = DiagnosticReason.JournalUnavailable;
            DealerDiagnostics.Write(dependencies.Info, DiagnosticArea.Recovery,
                DiagnosticStage.Begin, DiagnosticReason.Started, key, diagnosticOffice);
            try
            {
                var completed = ReconcileBackground(key, token, reader, value => reason = value);
                DealerDiagnostics.Write(dependencies.Info, DiagnosticArea.Recovery,
                    completed ? DiagnosticStage.Terminal : DiagnosticStage.Deferred, reason,
                    key, diagnosticOffice, elapsed: attemptStopwatch.ElapsedMilliseconds);
                return completed;
            }
            catch (Exception exception)
            {
                // Cancellation takes precedence over an order-busy cause; otherwise the last
                // reported reason is kept, for example RouteMismatch when the gateway threw.
                if (token.IsCancellationRequested) reason = DiagnosticReason.Stopping;
                else if (DealerDiagnostics.Cause(exception) == DiagnosticReason.OrderBusy)
                    reason = DiagnosticReason.OrderBusy;
                DealerDiagnostics.Write(dependencies.Info, DiagnosticArea.Recovery,
                    token.IsCancellationRequested ? DiagnosticStage.Stopping : DiagnosticStage.Failed,
                    reason,
                    key, diagnosticOffice, elapsed: attemptStopwatch.ElapsedMilliseconds);
                try { dependencies.Error?.Invoke(exception); } catch { }
                // The exception still propagates after being logged and passed to Error.
                throw;
            }
        }

        /// <summary>
        /// Settles the key's first record against the single matching order under that order's
        /// lock, then applies the confirmed outcome locally. Results go through Fail, which reports
        /// a reason and returns false unless success is given; NoPending, AlreadyConfirmed and
        /// Confirmed are the successful outcomes.
        /// </summary>
        private bool ReconcileCore(
            string key,
            CancellationToken token,
            Func<Uri, IDictionary<string, string>, TransportReply> reader,
            Action<DiagnosticReason> outcome,
            IOperationJournal guarded = null)
        {
            token.ThrowIfCancellationRequested();
            var journal = dependencies.Journal;
            OperationRecord first;
            using (var session = journal.Open(key)) first = session.Read().FirstOrDefault();
            bool Fail(DiagnosticReason reason, bool success = false)
            { outcome(reason); return success; }
            // An empty journal counts as done.
            if (first == null) return Fail(DiagnosticReason.NoPending, true);
            SwipData[] matches;
            // No order lock is held while selecting the candidate.
            matches = dependencies.Orders.Snapshot().Where(x => Matches(x, first.OrderId)).ToArray();
            if (matches.Length != 1)
                return Fail(matches.Length == 0 ? DiagnosticReason.NoOrderContext : DiagnosticReason.AmbiguousContext);
            if (matches[0].remote_replica) return Fail(DiagnosticReason.RemoteOwner);
            else
            {
                var data = matches[0];
                IPrepaidFinancialProjection prepaid = dependencies.Orders as IPrepaidFinancialProjection;
                if (prepaid != null && prepaid.IsDetached(data.orderId))
                    return Fail(DiagnosticReason.OrderChanged);
                using (OrderLocks.Enter(data.orderId))
                {
                    // The projection is read again under the lock; a result not equal to the
                    // unlocked snapshot means the order changed after it was selected.
                    if (dependencies.Orders.Get(data.orderId) != data)
                        return Fail(DiagnosticReason.OrderChanged);
                    if (data.loyalty_outcome_unknown) return Fail(DiagnosticReason.LoyaltyUnknown);
                    var api = (data.manual || data.posOrder) ? ApiFamily.Wallets : ApiFamily.SwipWallet;
                    if (first.Api != api) return Fail(DiagnosticReason.ApiMismatch);

                    // Reasons are reported ahead of steps that can throw, so if the gateway, the
                    // engine or the save throws, Reconcile logs the stage that was running.
                    outcome(DiagnosticReason.RouteMismatch);
                    var route = dependencies.Gateway.Route(data.pos);
                    var protocol = dependencies.Gateway.Protocol(route, token, reader);
                    if (first.Scope != protocol.Scope) return Fail(DiagnosticReason.RouteMismatch);
                    // The engine reads through guarded when one is given, so on the network path
                    // its reads are pinned to the fingerprinted journal; the later reads here use
                    // the plain journal.
                    var engine = new OperationEngine(
                        guarded ?? journal,
                        message => dependencies.Info(message));
                    outcome(DiagnosticReason.JournalUnavailable);
                    // ReadFinalStatus goes through the supplied transport, so on the local path
                    // any remote request throws and on the network path it receives the replayed
                    // reply.
                    if (!engine.Reconcile(key, protocol.ReadFinalStatus))
                        return Fail(DiagnosticReason.UnprovenStatus);
                    token.ThrowIfCancellationRequested();
                    // The publication from the prepaid projection, when there is one, stays open
                    // through the final checks and the save and is disposed in every case.
                    var publication = prepaid?.Publish(data.orderId);
                    try
                    {
                        using (var session = journal.Open(key))
                        {
                            var after = session.Read();
                            // Every record must now be Confirmed; any other state leaves the order
                            // untouched.
                            if (after.Any(x => Uncertain(x.State) || x.State != OperationState.Confirmed))
                                return Fail(DiagnosticReason.PendingBarrier);
                            // An order that is neither pending nor has an unknown close outcome
                            // needs no change, which counts as success.
                            if (!data.financial_operation_pending && !data.close_outcome_unknown)
                                return Fail(DiagnosticReason.AlreadyConfirmed, true);
                            if (after.Count != 1) return Fail(DiagnosticReason.MultipleRecords);
                            var record = after[0];
                            if (record.Kind != OperationKind.Close && record.Kind != OperationKind.Cancel)
                                return Fail(DiagnosticReason.UnsupportedOperation);
                            var currentRoute = dependencies.Gateway.Route(data.pos);
                            // Checks the projection, its ownership, its loyalty state and the
                            // route's merchant, store and cash again just before saving, since any
                            // of them could have changed during the engine call.
                            if (dependencies.Orders.Get(data.orderId) != data
                                || !Matches(data, record.OrderId) || data.remote_replica
                                || data.loyalty_outcome_unknown
                                || currentRoute.Merchant != route.Merchant
                                || currentRoute.Store != route.Store
                                || currentRoute.Cash != route.Cash)
                            {
                                return Fail(DiagnosticReason.OrderChanged);
                            }
                            outcome(DiagnosticReason.LocalSaveFailed);
                            // Applies the record to the order and persists it through Orders.Save;
                            // the log line after it cannot fail the call.
                            FinancialRecovery.Apply(data, record, () => dependencies.Orders.Save());
                            try { dependencies.Info("SWIP-RECOVERY stage=local-ack key=" + record.Key); } catch { }
                        }
                        return Fail(DiagnosticReason.Confirmed, true);
                    }
                    finally { publication?.Dispose(); }
                }
            }
        }

        /// <summary>
        /// An id matches either the order id or the manual response id.
        /// </summary>
        private static bool Matches(SwipData data, string id)
            => data.order?.Id == id || data.manual_response?.id == id;
        /// <summary>
        /// Dispatching and ReconcileRequired are the states whose remote outcome is still open.
        /// </summary>
        private static bool Uncertain(OperationState state)
            => state == OperationState.Dispatching || state == OperationState.ReconcileRequired;

        /// <summary>Journal wrapper whose reads fail closed unless the records match the expected fingerprint.</summary>
        private sealed class ExactReadJournal : IOperationJournal
        {
            private readonly IOperationJournal inner;
            private readonly string fingerprint;
            internal ExactReadJournal(IOperationJournal inner, string fingerprint) { this.inner = inner; this.fingerprint = fingerprint; }
            public IOperationSession Open(string key) => new ExactSession(inner.Open(key), fingerprint);
            private sealed class ExactSession : IOperationSession
            {
                private readonly IOperationSession inner; private readonly string fingerprint;
                internal ExactSession(IOperationSession inner, string fingerprint) { this.inner = inner; this.fingerprint = fingerprint; }
                /// <summary>
                /// Every read checks the fingerprint, and a mismatch throws the fail-closed message
                /// instead of returning different records.
                /// </summary>
                public IReadOnlyList<OperationRecord> Read()
                {
                    var records = inner.Read();
                    if (FinancialReconciliationService.Fingerprint(records) != fingerprint)
                        throw new InvalidOperationException(FailClosedMessage);
                    return records;
                }
                /// <summary>
                /// Saves pass through unchecked; only reads are pinned.
                /// </summary>
                public void Save(OperationRecord record) => inner.Save(record);
                public void Dispose() => inner.Dispose();
            }
        }
    }
}
