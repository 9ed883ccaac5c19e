using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Server pre-bill calls; Cancel and Close address a pre-bill by point of sale and server id.
    /// </summary>
    internal interface IPrebillApi
    {
        string Create(PrebillPart part);
        void Bind(PrebillGroup group);
        IReadOnlyList<ServerLoyaltyCalculation> Calculate(PrebillGroup group);
        void Cancel(string pos, string serverId);
        void Close(string pos, string serverId, decimal amount);
    }

    /// <summary>
    /// Persists pre-bill groups keyed by local order id; All is used for enumerating the whole
    /// journal.
    /// </summary>
    internal interface IPrebillJournal
    {
        PrebillGroup Read(Guid orderId);
        void Save(PrebillGroup group);
        IEnumerable<PrebillGroup> All();
    }

    /// <summary>
    /// A journal that indexes native split children answers directly instead of a scan of All.
    /// </summary>
    internal interface IPrebillChildLookup
    {
        PrebillGroup FindNativeChild(Guid id);
    }

    /// <summary>
    /// A cancel that knows its group, so the read-back after it can depend on the group.
    /// </summary>
    internal interface IPrebillCancellationPolicy
    {
        void Cancel(PrebillGroup group, string pos, string serverId);
    }
}
