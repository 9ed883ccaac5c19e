/*
 * Groups the finance module's collaborators into one object and defines a plain record for a
 * prepaid cancellation target. The constructor throws for a null Orders, Gateway, Journal,
 * DiscoverKeys or EnsureRunning, but accepts null for Info and Error, so callers must check those
 * two before invoking them. Two fields stay writable after construction so they can be wired
 * later.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    internal sealed class FinancialDependencies
    {
        internal readonly IFinancialOrderStore Orders;
        internal readonly IFinancialGateway Gateway;
        internal readonly IOperationJournal Journal;
        internal readonly Func<IEnumerable<string>> DiscoverKeys;
        internal readonly Action EnsureRunning;
        internal readonly Action<string> Info;
        internal readonly Action<Exception> Error;
        /// <summary>
        /// The constructor does not set this, so it stays null until something assigns it.
        /// </summary>
        internal Action<Guid> BackgroundDataChanged;
        /// <summary>
        /// Defaults to the current UTC time; assigning another delegate changes the time that
        /// readers of this field see.
        /// </summary>
        internal Func<DateTime> BackgroundClock = () => DateTime.UtcNow;

        internal FinancialDependencies(IFinancialOrderStore orders, IFinancialGateway gateway, IOperationJournal journal, Func<IEnumerable<string>> discoverKeys, Action ensureRunning, Action<string> info, Action<Exception> error)
        {
            Orders = orders ?? throw new ArgumentNullException(nameof(orders));
            Gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            Journal = journal ?? throw new ArgumentNullException(nameof(journal));
            DiscoverKeys = discoverKeys ?? throw new ArgumentNullException(nameof(discoverKeys));
            EnsureRunning = ensureRunning ?? throw new ArgumentNullException(nameof(ensureRunning));
            Info = info;
            Error = error;
        }
    }

    /// <summary>
    /// Mutable property bag; nothing here validates its values or keeps them consistent with one
    /// another.
    /// </summary>
    internal sealed class PrepaidCancelTarget
    {
        public Guid NativeId { get; set; }
        public string ServerId { get; set; }
        public string Pos { get; set; }
        public string Scope { get; set; }
        public bool BlockedByClose { get; set; }
        public SwipData Original { get; set; }
    }
}
