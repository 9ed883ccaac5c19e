/*
 * Static facade that forwards close, refund, void, reverse, wallet-close and cancel-confirmation
 * calls to a FinancialOperationsService. It also holds two thin wrappers that route financial
 * commands and recovery acknowledgements into the order lifecycle. Callers pass all context as
 * arguments, and results come back from the service unchanged.
 */
using System;
using System.Linq;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor {
    internal static class FinalOperations {
        /// <summary>
        /// Each read builds a new service over a newly created financial module, so two consecutive
        /// calls through this class never share a service instance.
        /// </summary>
        static FinancialOperationsService Service { get { return new FinancialOperationsService(BraratroFinancialModule.Create()); } }
        internal static SwipData Resolve(SwipClient client, string id) { return Service.Resolve(client, id); }
        internal static bool Close(SwipClient client, string id, decimal amount) { return Service.Close(client, id, amount); }
        internal static void CloseWallets(string pos, string id, decimal amount) { Service.CloseWallets(pos, id, amount); }
        internal static string ValidateWalletsCloseEvidence(string pos, string id, decimal amount) {
            return Service.ValidateWalletsCloseEvidence(pos, id, amount);
        }
        internal static void MarkClosed(SwipClient client, decimal amount, string id, out string message) {
            Service.MarkClosed(client, amount, id, out message);
        }
        internal static RefunResponse Refund(SwipClient client, string id, decimal amount, string businessId) {
            return Service.Refund(client, id, amount, businessId);
        }
        internal static void Void(SwipClient client, string id, decimal total, string businessId) {
            Service.Void(client, id, total, businessId);
        }
        /// <summary>
        /// A null scope is passed through to the service as is; this class gives it no meaning of
        /// its own.
        /// </summary>
        internal static bool ApplicationCancelConfirmed(SwipData data, string scope = null) {
            return Service.ApplicationCancelConfirmed(data, scope);
        }
        internal static bool Reverse(SwipClient client, string id) { return Service.Reverse(client, id); }
    }

    internal static class FinancialCommand {
        /// <summary>
        /// Forwards the order data, the save callback and the confirmed operation unchanged, and
        /// returns whatever result the lifecycle yields for T.
        /// </summary>
        internal static T Execute<T>(SwipData data, Action save, Func<T> confirmedOperation) {
            return Modules.Orders.OrderLifecycle.Financial(data, save, confirmedOperation);
        }
    }
    internal static class FinancialRecovery {
        /// <summary>
        /// Forwards the record and save callback to the lifecycle's acknowledgement step without
        /// inspecting them.
        /// </summary>
        internal static void Apply(SwipData data, OperationRecord record, Action save) {
            Modules.Orders.OrderLifecycle.Acknowledge(data, record, save);
        }
    }
}
