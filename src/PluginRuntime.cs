/*
 * Exposes one shared BackgroundLifetime through static calls and logs background failures through
 * SafeLog. Once cancellation has begun, EnsureRunning refuses new operations and Timer skips its
 * callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class PluginRuntime
    {
        private static readonly BackgroundLifetime lifetime = new BackgroundLifetime(ex => SafeLog.Error(ex));
        internal static CancellationToken Token { get { return lifetime.Token; } }
        internal static int PendingCount { get { return lifetime.PendingCount; } }
        internal static Task Run(Action<CancellationToken> work, string name = null) { return lifetime.Run(work, name); }
        internal static Task Enqueue(Action<CancellationToken> work, Action canceled = null) { return lifetime.Enqueue(work, canceled); }
        /// <summary>
        /// Waits up to 15 seconds for pending work to end.
        /// </summary>
        internal static bool Stop() { return lifetime.Stop(TimeSpan.FromSeconds(15)); }
        internal static void EnsureRunning() { if (Token.IsCancellationRequested) throw new InvalidOperationException("SWiP: плагин останавливается. Новые операции недоступны."); }
        internal static void Timer(Action<object> callback, object state, string name)
        {
            if (Token.IsCancellationRequested) return;
            // Scheduling errors are logged and never propagate, so a timer callback cannot throw
            // from here.
            try { Run(_ => callback(state), name); } catch (OperationCanceledException) { } catch (Exception ex) { try { SafeLog.Error(ex); } catch { } }
        }
    }
}
