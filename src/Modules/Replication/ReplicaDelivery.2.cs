/*
 * Sends one replica package to each target in turn and returns whether every send succeeded,
 * logging a success or failure diagnostic per target along the way.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Modules.Replication
{
    internal static class ReplicaDelivery
    {
        /// <summary>Delivers one replica package to every target. Any failure makes the delivery
        /// incomplete; cancellation is rethrown.</summary>
        internal static bool Deliver(IEnumerable<string> targets, Action<string> send, CancellationToken token, Action<string> log, Action<Exception> error, string key)
        {
            // One random id per call ties together all per-target diagnostics of this delivery;
            // targets are logged only as the first 32 characters of their hash.
            var stableDiagnostic = Guid.NewGuid().ToString("N");
            // Stays true for an empty target list.
            bool complete = true;
            foreach (var target in targets)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    send(target);
                    Reliability.DealerDiagnostics.Write(log, Reliability.DiagnosticArea.Sync, Reliability.DiagnosticStage.Succeeded, Reliability.DiagnosticReason.ReplicaSent, key, stableDiagnostic, Reliability.AtomicJsonFile.Hash(target).Substring(0, 32));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    complete = false;
                    Reliability.DealerDiagnostics.Write(log, Reliability.DiagnosticArea.Sync, Reliability.DiagnosticStage.Failed, Reliability.DiagnosticReason.ReplicaFailed, key, stableDiagnostic, Reliability.AtomicJsonFile.Hash(target).Substring(0, 32));
                    // Exceptions from the error callback are swallowed so the remaining targets
                    // are still attempted.
                    try { if (error != null) error(ex); } catch { }
                }
            }
            return complete;
        }
    }
} // namespace Brarovo.Front.Api.SyleLor.Modules.Replication
