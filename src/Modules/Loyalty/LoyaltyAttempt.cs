/*
 * Declares the loyalty contracts: an attempt lifecycle that checks, activates and publishes the
 * loyalty state of stored data. A host resolves sessions by POS and id, reads current orders,
 * saves, logs, and reads and stores receipts keyed by an attempt string. A further host projects a
 * bank-card external discount.
 */
using System;
using Brarovo.Front.Api.SyleLor.Host;

namespace Brarovo.Front.Api.SyleLor.Modules.Loyalty
{
    internal interface ILoyaltyAttemptLifecycle
    {
        bool RetainReplyBeforeCurrentValidation(SwipData data);
        void EnsureActive(SwipData data);
        IDisposable Publish(SwipData data);
    }

    internal interface ILoyaltyHost
    {
        void EnsureRunning();
        LoyaltySession Resolve(string pos, string id);
        SmartWallet.Order CurrentOrder(Guid id);
        void Save(Guid id);
        void Info(string message);
        LoyaltyReceipt ReadReceipt(string attempt);
        void SaveReceipt(string attempt, LoyaltyReceipt receipt);
    }

    /// <summary>
    /// A host that can project a bank-card external discount onto the current order.
    /// </summary>
    internal interface IBankExternalDiscountHost
    {
        /// <summary>
        /// Both the existing projection and the replay payment id are nullable.
        /// </summary>
        SmartWallet.Order CurrentBankOrder(Guid id, decimal? existingProjection, Guid? replayPaymentId);
    }
}
