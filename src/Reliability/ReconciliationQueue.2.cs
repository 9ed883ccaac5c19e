/*
 * Drives periodic reconciliation of string keys. At most every 30 seconds it rediscovers keys and
 * tracks up to 2048 of them with retry times; each Tick then reconciles at most one due key. A
 * true result drops the key, while false or an exception schedules a capped exponential retry. The
 * atomic active flag lets one Tick run at a time, and that flag is what guards the unsynchronised
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class ReconciliationQueue
    {
        sealed class Retry { internal DateTime Due; internal int Failures; }
        readonly Func<IEnumerable<string>> discover;
        readonly Func<string, CancellationToken, bool> reconcile;
        readonly Action<Exception> report;
        readonly Action<string> diagnostic;
        readonly Dictionary<string, Retry> pending = new Dictionary<string, Retry>();
        string scanCursor = "";
        DateTime nextScan;
        bool largeBacklog;
        int active;

        internal ReconciliationQueue(Func<IEnumerable<string>> discover, Func<string, CancellationToken, bool> reconcile, Action<Exception> report, Action<string> diagnostic = null)
        {
            this.discover = discover; this.reconcile = reconcile; this.report = report; this.diagnostic = diagnostic;
        }

        internal void Tick(DateTime now, CancellationToken token)
        {
            if (token.IsCancellationRequested || Interlocked.Exchange(ref active, 1) != 0) return;
            try
            {
                if (now >= nextScan)
                {
                    nextScan = now.AddSeconds(30);
                    // The first Tick always scans, because nextScan starts at default(DateTime).
                    var keys = discover().Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
                    largeBacklog = keys.Length > 2048;
                    // Taking keys from just after scanCursor and wrapping around means a backlog
                    // above 2048 is covered in turns across scans.
                    var selected = keys.Where(x => string.CompareOrdinal(x, scanCursor) > 0)
                        .Concat(keys.Where(x => string.CompareOrdinal(x, scanCursor) <= 0)).Take(2048).ToArray();
                    var stale = new HashSet<string>(selected);
                    // Keys outside this window lose their retry state; keys still in it keep their
                    // backoff.
                    foreach (var key in pending.Keys.Where(x => !stale.Contains(x)).ToArray()) pending.Remove(key);
                    foreach (var key in selected) if (!pending.ContainsKey(key)) pending.Add(key, new Retry { Due = now });
                }
                token.ThrowIfCancellationRequested();
                var ready = pending.Where(x => x.Value.Due <= now);
                // With a large backlog, the next ready key after the cursor in ordinal order wins;
                // otherwise the earliest Due wins, and an empty ready set yields a default pair
                // with a null Key.
                var next = largeBacklog
                    ? ready.OrderBy(x => string.CompareOrdinal(x.Key, scanCursor) > 0 ? 0 : 1).ThenBy(x => x.Key, StringComparer.Ordinal).FirstOrDefault()
                    : ready.OrderBy(x => x.Value.Due).ThenBy(x => x.Key).FirstOrDefault();
                if (next.Key == null) return;
                scanCursor = next.Key;
                var completed = false;
                // Cancellation inside reconcile returns without backoff, leaving the key pending.
                try { completed = reconcile(next.Key, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { DealerDiagnostics.Write(diagnostic, DiagnosticArea.Queue, DiagnosticStage.Stopped, DiagnosticReason.Stopping, next.Key); return; }
                catch (Exception ex) { Report(ex); }
                if (completed) { pending.Remove(next.Key); return; }
                // Retry is a class, so this updates the pending entry. The delay is
                // 10·2^(failures−1) seconds capped at 300: 10, 20, 40, 80, 160, then 300 from the
                // sixth failure on.
                next.Value.Failures = Math.Min(next.Value.Failures + 1, 6);
                next.Value.Due = now.AddSeconds(Math.Min(300, 10 * Math.Pow(2, next.Value.Failures - 1)));
                DealerDiagnostics.Write(diagnostic, DiagnosticArea.Queue, DiagnosticStage.Failed, DiagnosticReason.ReconciliationFailed, next.Key,
                    delaySeconds: (int)(next.Value.Due - now).TotalSeconds);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { DealerDiagnostics.Write(diagnostic, DiagnosticArea.Queue, DiagnosticStage.Failed, DiagnosticReason.QueueDiscoveryFailed); Report(ex); }
            finally { Volatile.Write(ref active, 0); }
        }

        /// <summary>
        /// Exceptions thrown by the report callback are swallowed so reporting cannot end the Tick.
        /// </summary>
        void Report(Exception ex) { try { report?.Invoke(ex); } catch { } }
    }
}
