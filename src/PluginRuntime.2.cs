/*
 * Wraps the plugin's single BackgroundLifetime, whose reported exceptions are logged through
 * SafeLog.Error. Run and Enqueue hand work to that lifetime. Stop asks it to stop within 15
 * seconds and returns its result. EnsureRunning and Timer check the shared token so that nothing
 * new starts once cancellation is requested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor {
    /// <summary>Единственный жизненный цикл фоновой работы плагина.</summary>
    internal static class PluginRuntime {
        static readonly BackgroundLifetime lifetime = new BackgroundLifetime(
            ex => { SafeLog.Error(ex); });
        internal static CancellationToken Token { get { return lifetime.Token; } }
        internal static int PendingCount { get { return lifetime.PendingCount; } }
        internal static Task Run(Action<CancellationToken> work, string name = null) {
            return lifetime.Run(work, name);
        }
        internal static Task Enqueue(Action<CancellationToken> work, Action canceled = null) {
            return lifetime.Enqueue(work, canceled);
        }
        internal static bool Stop() { return lifetime.Stop(TimeSpan.FromSeconds(15)); }
        internal static void EnsureRunning() {
            if (Token.IsCancellationRequested) throw new InvalidOperationException("SWiP: плагин останавливается. Новые операции недоступны.");
        }
        /// <summary>
        /// The Task from Run is not awaited, so these handlers catch only exceptions Run throws
        /// while starting. Cancellation is ignored, and even a failing log call cannot escape.
        /// </summary>
        internal static void Timer(System.Action<object> callback, object state, string name) {
            if (Token.IsCancellationRequested) return;
            try {
                Run(_ => callback(state), name);
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                try { SafeLog.Error(ex); } catch { }
            }
        }
    }
}
