/*
 * Enums for the operation model: the kind of final operation, the state of a local event, the
 * state of an operation, and the transport phase reached.
 */
namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>
    /// OperationKind and OperationState start at 1, so their default of 0 names no member.
    /// LocalEventState and TransportPhase start at 0.
    /// </summary>
    internal enum OperationKind
    {
        Close = 1,
        Cancel = 2,
        Refund = 3,
        Reverse = 4
    }

    internal enum LocalEventState
    {
        Queued = 0,
        Processing = 1,
        RecoveryRequired = 2,
        Blocked = 3
    }

    internal enum OperationState
    {
        Prepared = 1,
        Dispatching = 2,
        Confirmed = 3,
        Rejected = 4,
        ReconcileRequired = 5
    }

    internal enum TransportPhase
    {
        Setup = 0,
        WriteRequest = 1,
        AwaitResponse = 2,
        ReadResponse = 3
    }
}
