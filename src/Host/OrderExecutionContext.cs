/*
 * Holds an order's lock lease for one operation, along with the order's data as read at opening
 * and a cancellation token, and disposing it releases the lease.
 */
using Brarovo.Front.Api.SyleLor.Reliability;
using System;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Host;

internal sealed class OrderExecutionContext : IDisposable
{
    private readonly IDisposable lease;
    internal Guid OrderId { get; }
    internal SwipData Data { get; }
    internal CancellationToken Cancellation { get; }
    internal string DiagnosticKey => AtomicJsonFile.Hash(OrderId.ToString("N"));
    private OrderExecutionContext(Guid id, IDisposable lease, CancellationToken token)
    {
        OrderId = id; this.lease = lease; Cancellation = token;
        Data = SyleLor.Storage.GetData(id);
    }
    internal static OrderExecutionContext Open(Guid id, bool wait, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // With wait set, the call blocks for the lock and honours the token; otherwise it tries
        // once and returns null if the lock is taken.
        var lease = wait ? OrderLocks.Wait(id, token) : OrderLocks.TryEnter(id);
        if (lease == null) return null;
        try { return new(id, lease, token); }
        catch { lease.Dispose(); throw; }
    }
    /// <summary>
    /// Legacy code may run only when no check-in rebind is pending and the stored data is still
    /// equal, by ==, to the data read at opening.
    /// </summary>
    internal bool CanRunLegacy => !CheckinRebindGuard.IsPending(OrderId) && SyleLor.Storage.GetData(OrderId) == Data && Modules.Orders.OrderLifecycle.CanRunLegacy(Data);
    public void Dispose() => lease.Dispose();
}
