/*
 * Three enums tag diagnostic records: the area doing the work, the reason for the outcome, and the
 * stage reached.
 */
namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>
    /// Areas cover dispatch, reconcile, recovery, queue, loyalty, coordination and sync work, plus
    /// the three prebill steps create, bind and calculate.
    /// </summary>
    internal enum DiagnosticArea
    {
        Dispatch,
        Reconcile,
        Recovery,
        Queue,
        Loyalty,
        Coordination,
        Sync,
        PrebillCreate,
        PrebillBind,
        PrebillCalculate
    }

    /// <summary>
    /// Reasons cover network and transport failures, HTTP outcomes, body and schema parsing,
    /// mismatches against the order, journal and local save failures, and replica scheduling.
    /// </summary>
    internal enum DiagnosticReason
    {
        Started,
        Confirmed,
        AlreadyConfirmed,
        NoPending,
        RetryRead,
        Unknown,
        ResponseReceived,
        Dns,
        ProxyDns,
        Connect,
        ConnectionLost,
        Timeout,
        Deadline,
        Stopping,
        Canceled,
        Tls,
        Send,
        Receive,
        Disk,
        Access,
        InvalidData,
        NoResponse,
        HttpUnexpected,
        Unauthorized,
        Forbidden,
        NotFound,
        RateLimited,
        ServerError,
        EmptyBody,
        InvalidJson,
        OrderMismatch,
        StatusMismatch,
        AmountMismatch,
        PaymentMismatch,
        InvalidSchema,
        UnprovenStatus,
        WalletsProofUnavailable,
        UnsupportedOperation,
        JournalUnavailable,
        MultiplePending,
        MappingMissing,
        MappingAmbiguous,
        RemoteOwner,
        OrderChanged,
        LoyaltyUnknown,
        ApiMismatch,
        RouteMismatch,
        OrderBusy,
        LocalSaveFailed,
        JournalSaveFailed,
        MultipleRecords,
        PendingBarrier,
        QueueDiscoveryFailed,
        ReplicaSent,
        ReplicaFailed,
        ReplicaScheduleFailed,
        AmbiguousContext,
        DurableStateNotificationPending,
        JsonParsing,
        NoOrderContext,
        RequestUnavailable,
        ResponseUnavailable,
        SelnorenWalletStatusUnsupported,
        UnsupportedApi
    }

    /// <summary>
    /// Stopping exists both as a reason and as a stage. These are distinct enum types, so their
    /// values cannot be compared with each other directly.
    /// </summary>
    internal enum DiagnosticStage
    {
        Begin,
        Succeeded,
        Blocked,
        Failed,
        RetryScheduled,
        Stopped,
        Attempted,
        Deferred,
        Terminal,
        Stopping
    }
}
