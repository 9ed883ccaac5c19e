/*
 * Lists the financial phases of an order and declares a host that resolves and saves
 * create-mapping snapshots by order id.
 */
using System;

namespace Brarovo.Front.Api.SyleLor.Modules.Orders
{
    internal enum OrderFinancialPhase
    {
        Ready,
        FinancialPending,
        LoyaltyPending,
        Replica,
        FinalAcknowledged
    }

    internal interface ICreateMappingHost
    {
        CreateMappingSnapshot Resolve(Guid id);
        bool Save(Guid id, CreateMappingSnapshot snapshot, SwipData data);
    }
}
