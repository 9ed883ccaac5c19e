/*
 * Runs a financial operation, with its save callback, through OrderLifecycle.Financial and returns
 * that operation's result.
 */
using System;
using Brarovo.Front.Api.SyleLor.Modules.Orders;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class FinancialCommand
    {
        internal static T Execute<T>(SwipData data, Action save, Func<T> confirmedOperation) =>
            OrderLifecycle.Financial(data, save, confirmedOperation);
    }
}
