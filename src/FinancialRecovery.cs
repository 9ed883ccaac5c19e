/*
 * Applies a recorded operation's outcome to order data by passing it, with the save callback, to
 * OrderLifecycle.Acknowledge.
 */
using System;
using Brarovo.Front.Api.SyleLor.Modules.Orders;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class FinancialRecovery
    {
        internal static void Apply(SwipData data, OperationRecord record,
            Action save) =>
            OrderLifecycle.Acknowledge(data, record, save);
    }
}
