/*
 * Groups the services a finance module relies on into one holder that cannot be reassigned, and
 * defines a settable record describing a prepaid order chosen for cancellation. A null store,
 * gateway, journal, key discovery function or running check is rejected at construction.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    sealed class FinancialDependencies
    {
        internal readonly IFinancialOrderStore Orders;
        internal readonly IFinancialGateway Gateway;
        internal readonly IOperationJournal Journal;
        internal readonly Func<IEnumerable<string>> DiscoverKeys;
        internal readonly Action EnsureRunning;
        internal readonly Action<string> Info;
        internal readonly Action<Exception> Error;

        internal FinancialDependencies(IFinancialOrderStore orders, IFinancialGateway gateway, IOperationJournal journal, Func<IEnumerable<string>> discoverKeys, Action ensureRunning, Action<string> info, Action<Exception> error)
        {
            Orders = orders ?? throw new ArgumentNullException("orders");
            Gateway = gateway ?? throw new ArgumentNullException("gateway");
            Journal = journal ?? throw new ArgumentNullException("journal");
            DiscoverKeys = discoverKeys ?? throw new ArgumentNullException("discoverKeys");
            EnsureRunning = ensureRunning ?? throw new ArgumentNullException("ensureRunning");
            // Info and Error are stored without a null check, so any code that invokes them must
            // allow for a missing logger.
            Info = info;
            Error = error;
        }
    }

    /// <summary>
    /// Carries the identifiers, scope, close-block flag and original order data for one
    /// cancellation. It has no validation, so unset members keep their defaults of null, false and
    /// an empty Guid.
    /// </summary>
    sealed class PrepaidCancelTarget
    {
        public Guid NativeId { get; set; }
        public string ServerId { get; set; }
        public string Pos { get; set; }
        public string Scope { get; set; }
        public bool BlockedByClose { get; set; }
        public SelnorenData Original { get; set; }
    }
}
