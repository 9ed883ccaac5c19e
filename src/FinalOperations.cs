/*
 * Static entry point for financial operations on orders: resolve, close, wallet close, refund,
 * void, reverse, and checking cancel confirmation. Every call goes to a
 * FinancialOperationsService. Only CloseWallets can build that service from a split-group
 * persistence object. All other calls use a service built from a module created with null.
 */
using System;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class FinalOperations
    {
        /// <summary>
        /// Expression-bodied property, so each access builds a new service and module, and no
        /// service state carries from one call to the next.
        /// </summary>
        static FinancialOperationsService Service =>
            new FinancialOperationsService(BraratroFinancialModule.Create(null));

        internal static SwipData Resolve(SwipClient client, string id) =>
            Service.Resolve(client, id);

        internal static bool Close(SwipClient client, string id, decimal amount) =>
            Service.Close(client, id, amount);

        internal static void CloseWallets(string pos, string id, decimal amount,
            bool prebillCancelReadbackEligible = false, SplitGroupPersistence persistence = null)
        {
            // The parent-cancellation requirement is checked before any wallet is closed. With no
            // persistence this check is skipped and the default service is used.
            persistence?.RequireParentCancellation(id, amount);
            (persistence == null ? Service : new FinancialOperationsService(
                BraratroFinancialModule.Create(persistence))).CloseWallets(
                pos, id, amount);
        }

        internal static string ValidateWalletsCloseEvidence(string pos, string id, decimal amount) =>
            Service.ValidateWalletsCloseEvidence(pos, id, amount);

        /// <summary>
        /// Forwards straight to the service, and the service's text comes back to the caller
        /// through the out parameter.
        /// </summary>
        internal static void MarkClosed(SwipClient client, decimal amount, string id,
            out string message)
        {
            Service.MarkClosed(client, amount, id, out message);
        }

        internal static RefunResponse Refund(SwipClient client, string id,
            decimal amount, string businessId) =>
            Service.Refund(client, id, amount, businessId);

        internal static void Void(SwipClient client, string id, decimal total,
            string businessId) =>
            Service.Void(client, id, total, businessId);

        /// <summary>
        /// A null scope is passed through unchanged, and the service decides what an unscoped check
        /// means.
        /// </summary>
        internal static bool ApplicationCancelConfirmed(SwipData data, string scope = null) =>
            Service.ApplicationCancelConfirmed(data, scope);

        internal static bool Reverse(SwipClient client, string id) =>
            Service.Reverse(client, id);
    }
}
