using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Reliability;
using System;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.SyleLor.Logger
{
    /// <summary>
    /// Writes signed lines to the plugin log: "{name}.{method} order={hash}: {message}", where the
    /// order is named by the first 12 characters of the hash of its id, never the id. The message
    /// passes through SafeDiagnostics.Message on its own, so a known structured line (for example
    /// SafeDiagnostics.SplitPrepayment) still reaches the log unchanged after the signature, and an
    /// exception is appended as SafeDiagnostics.Exception gives it. The method defaults to the
    /// caller's name.
    /// </summary>
    internal sealed class PluginLogger
    {
        private readonly string name;

        internal PluginLogger(string name)
        {
            this.name = name;
        }

        internal void SignedInfo(string message, [CallerMemberName] string method = null) =>
            PluginContext.Log.Info(Signed(message, null, null, method));

        internal void SignedInfo(string message, IOrder order, [CallerMemberName] string method = null) =>
            PluginContext.Log.Info(Signed(message, order, null, method));

        // The signature alone: an entry trace of the caller, with the order if given.
        internal void SignedInfoCallerOnly([CallerMemberName] string method = null) =>
            PluginContext.Log.Info(Signature(null, method));

        internal void SignedInfoCallerOnly(IOrder order, [CallerMemberName] string method = null) =>
            PluginContext.Log.Info(Signature(order, method));

        internal void SignedWarn(string message, [CallerMemberName] string method = null) =>
            PluginContext.Log.Warn(Signed(message, null, null, method));

        internal void SignedWarn(string message, Exception exception, [CallerMemberName] string method = null) =>
            PluginContext.Log.Warn(Signed(message, null, exception, method));

        // The order is typed object so that SignedWarn("…", null, "Method") binds to the
        // Exception overload instead of being ambiguous.
        internal void SignedWarn(string message, object order, string method) =>
            PluginContext.Log.Warn(Signed(message, order as IOrder, null, method));

        internal void SignedError(string message, Exception exception, [CallerMemberName] string method = null) =>
            PluginContext.Log.Error(Signed(message, null, exception, method));

        internal void SignedError(string message, IOrder order, [CallerMemberName] string method = null) =>
            PluginContext.Log.Error(Signed(message, order, null, method));

        internal void SignedError(string message, IOrder order, Exception exception, [CallerMemberName] string method = null) =>
            PluginContext.Log.Error(Signed(message, order, exception, method));

        private string Signature(IOrder order, string method) =>
            name + "." + method + (order == null ? "" : " order=" + AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12));

        private string Signed(string message, IOrder order, Exception exception, string method) =>
            Signature(order, method) + ": " + SafeDiagnostics.Message(message)
            + (exception == null ? "" : " | " + SafeDiagnostics.Exception(exception));
    }
}
