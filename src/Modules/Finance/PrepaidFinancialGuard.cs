/*
 * Declares the seams that prepaid financial code depends on. A gateway resolves a prebill route
 * from a POS name, builds final-operation protocols from a client or from a route, and reads
 * remote orders. Projections report whether an order is detached and publish it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    internal interface IFinancialGateway
    {
        PrebillRoute Route(string pos);
        IFinalOperationProtocol Protocol(SwipClient client);
        /// <summary>
        /// The token and the reader are optional, defaulting to an empty token and null.
        /// </summary>
        IFinalOperationProtocol Protocol(PrebillRoute route, CancellationToken token = default(CancellationToken), Func<Uri, IDictionary<string, string>, TransportReply> reader = null);
        Order ReadOrder(SwipClient client, string id);
    }

    internal interface ICashierExitProjection
    {
        bool IsDetachedServer(string id);
    }

    internal interface IPrepaidFinancialProjection
    {
        bool IsDetached(Guid id);
        IDisposable Publish(Guid id);
    }
}
