/*
 * Runs a named background loop that ticks the financial, loyalty and create-recovery
 * reconciliation queues every five seconds and prunes local history about hourly. Discover and
 * Reconcile expose the financial service's discovery and single-key reconciliation.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Modules.Finance;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class BackgroundFinalReconciliation
    {
        /// <summary>
        /// Each access builds a new service over a newly created financial module, so Start keeps
        /// one instance for the loop while Discover and Reconcile each get their own.
        /// </summary>
        static FinancialReconciliationService Service => new FinancialReconciliationService(Host.BraratroFinancialModule.Create());
        internal static void Start()
        {
            var service = Service;
            var creates = new ReconciliationQueue(CreateRecovery.Discover, CreateRecovery.Check, ex => SafeLog.Error(ex), SafeLog.Info);
            var queue = new ReconciliationQueue(service.Discover, (key, token) => service.Reconcile(key, token), ex => SafeLog.Error(ex), SafeLog.Info);
            // Keys are stored orders with an unknown loyalty outcome and requested points that are
            // neither remote replicas nor detached, written as "N" GUIDs and parsed back in the
            // same format.
            var loyalty = new ReconciliationQueue(() => SyleLor.Storage.GetAllData().Where(x => x.loyalty_outcome_unknown && !x.remote_replica && x.loyalty_requested_points.HasValue && !Host.CheckinPrepaymentDetach.IsDetached(x.orderId)).Select(x => x.orderId.ToString("N")).ToArray(), (key, token) => { token.ThrowIfCancellationRequested(); return SingleLoyaltyCalculation.RecoverStored(Guid.ParseExact(key, "N")); }, ex => SafeLog.Error(ex), SafeLog.Info);
            PluginRuntime.Run(token =>
            {
                // MinValue makes history maintenance run on the first pass.
                var nextHistory = DateTime.MinValue;
                while (!token.IsCancellationRequested)
                {
                    queue.Tick(DateTime.UtcNow, token);
                    loyalty.Tick(DateTime.UtcNow, token);
                    creates.Tick(DateTime.UtcNow, token);
                    if (DateTime.UtcNow >= nextHistory)
                    {
                        try { SafeLog.Info("SWIP-HISTORY removed=" + Host.LocalHistoryMaintenance.Run()); }
                        catch (Exception ex) { SafeLog.Error(ex); }
                        // The next run is scheduled an hour later even when maintenance threw.
                        nextHistory = DateTime.UtcNow.AddHours(1);
                    }
                    // WaitOne returns true once cancellation is signalled, so the loop exits
                    // without waiting out the five seconds.
                    if (token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5))) break;
                }
            }, "FinalReconciliation");
        }

        internal static System.Collections.Generic.IEnumerable<string> Discover()
        {
            return Service.Discover();
        }

        internal static bool Reconcile(string key, System.Threading.CancellationToken token, System.Func<Uri, System.Collections.Generic.IDictionary<string, string>, TransportReply> reader = null)
        {
            return Service.Reconcile(key, token, reader);
        }
    }
}
