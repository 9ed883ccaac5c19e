/*
 * Sends to each target in turn and logs success or failure under one fresh id per call, together
 * with the first 32 characters of the target's hash. One failure does not stop the remaining
 * targets. It makes the result false and is passed to the error callback, whose own exceptions are
 * swallowed. An empty target list returns true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Modules.Replication {
 internal static class ReplicaDelivery {
  internal static bool Deliver(IEnumerable<string> targets, Action<string> send, CancellationToken token, Action<string> log, Action<Exception> error, string key) {
   string id = Guid.NewGuid().ToString("N"); bool delivered = true;
   foreach (string target in targets) {
    token.ThrowIfCancellationRequested();
    try { send(target); DealerDiagnostics.Write(log, DiagnosticArea.Sync, DiagnosticStage.Succeeded, DiagnosticReason.ReplicaSent, key, id, AtomicJsonFile.Hash(target).Substring(0, 32)); }
    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
    catch (Exception raised) { delivered = false; DealerDiagnostics.Write(log, DiagnosticArea.Sync, DiagnosticStage.Failed, DiagnosticReason.ReplicaFailed, key, id, AtomicJsonFile.Hash(target).Substring(0, 32)); try { if (error != null) error(raised); } catch { } }
   }
   return delivered;
  }
 }
}
