/*
 * Runs one reconciliation attempt per Tick, at most one Tick at a time. Every scan interval it
 * rediscovers candidate keys and keeps pending retry state for a window of at most 2048 of them.
 * It then picks one due key and reconciles it. Success, or a key that is not automatically
 * eligible, drops the key. Other failures back off exponentially, or to a due time from nextDue.
 * scanCursor remembers the last attempted key, so large backlogs rotate through every key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class ReconciliationQueue
    {
        private readonly Func<IEnumerable<string>> discover;
        private readonly Func<string, CancellationToken, bool> reconcile;
        private readonly Action<Exception> report;
        private readonly Action<string> diagnostic;
        private readonly Func<string, DateTime?> nextDue;
        private readonly Func<string, bool> automaticEligible;
        private readonly int scanSeconds;
        private DateTime nextScan;
        private bool largeBacklog;
        /// <summary>
        /// Reentrancy guard: 1 while a Tick runs, reset to 0 in the finally block.
        /// </summary>
        private int active;
        private readonly Dictionary<string, Retry> pending = new Dictionary<string, Retry>();
        private string scanCursor = "";

        internal ReconciliationQueue(Func<IEnumerable<string>> discover, Func<string, CancellationToken, bool> reconcile, Action<Exception> report,
            Action<string> diagnostic = null, Func<string, DateTime?> nextDue = null, Func<string, bool> automaticEligible = null, int scanSeconds = 30)
        {
            this.discover = discover;
            this.reconcile = reconcile;
            this.report = report;
            this.diagnostic = diagnostic;
            this.nextDue = nextDue;
            this.automaticEligible = automaticEligible;
            // Scan interval floor, for example 1 becomes 5 seconds.
            this.scanSeconds = Math.Max(5, scanSeconds);
        }

        internal void Tick(DateTime now, CancellationToken token)
        {
            // An overlapping Tick returns at once rather than waiting for the running one.
            if (token.IsCancellationRequested || Interlocked.Exchange(ref active, 1) != 0) return;
            try
            {
                if (now >= nextScan)
                {
                    // Set before discover runs, so a throwing discover is retried only after a
                    // full interval.
                    nextScan = now.AddSeconds(scanSeconds);
                    var candidates = discover().Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
                    largeBacklog = candidates.Length > 2048;
                    // Walk the candidates circularly from the cursor so that no
                    // bounded window can starve any of them. Pending state is
                    // kept only for the current discovery window.
                    var window = candidates.Where(x => string.CompareOrdinal(x, scanCursor) > 0)
                        .Concat(candidates.Where(x => string.CompareOrdinal(x, scanCursor) <= 0)).Take(2048).ToArray();
                    var selected = new HashSet<string>(window);
                    // The keys are copied with ToArray before removal because the dictionary
                    // cannot change while it is enumerated; dropped keys lose their failure
                    // counts.
                    foreach (string stale in pending.Keys.Where(x => !selected.Contains(x)).ToArray()) pending.Remove(stale);
                    // New keys are due immediately, while keys already pending keep their backoff.
                    foreach (string candidate in window) if (!pending.ContainsKey(candidate)) pending.Add(candidate, new Retry { Due = now });
                }
                token.ThrowIfCancellationRequested();
                var due = pending.Where(x => x.Value.Due <= now);
                // For large backlogs, keys after the cursor sort first (0) and wrapped keys after
                // them, giving round-robin order; otherwise the earliest due key wins, with ties
                // broken by key.
                var next = largeBacklog
                    ? due.OrderBy(x => string.CompareOrdinal(x.Key, scanCursor) <= 0 ? 1 : 0).ThenBy(x => x.Key, StringComparer.Ordinal).FirstOrDefault()
                    : due.OrderBy(x => x.Value.Due).ThenBy(x => x.Key).FirstOrDefault();
                // When nothing is due, FirstOrDefault yields a default pair whose Key is null.
                if (next.Key == null) return;
                scanCursor = next.Key;
                bool success = false;
                // A thrown exception is reported and counted as a failure.
                try { success = reconcile(next.Key, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                { DealerDiagnostics.Write(diagnostic, DiagnosticArea.Queue, DiagnosticStage.Stopped, DiagnosticReason.Stopping, next.Key); return; }
                catch (Exception ex) { Report(ex); }
                // Ineligible keys are dropped even on failure; if discovered again, they return as
                // due immediately.
                if (success || (automaticEligible != null && !automaticEligible(next.Key))) pending.Remove(next.Key);
                else
                {
                    next.Value.Failures = Math.Min(next.Value.Failures + 1, 6);
                    // Delays are 10, 20, 40, 80 and 160 seconds, then 300 because 320 is capped.
                    next.Value.Due = now.AddSeconds(Math.Min(300, 10 * Math.Pow(2, next.Value.Failures - 1)));
                    DateTime? durableDue = nextDue == null ? null : nextDue(next.Key);
                    // A durable due time replaces the backoff, even if it is earlier.
                    if (durableDue != null) next.Value.Due = durableDue.Value;
                    DealerDiagnostics.Write(diagnostic, DiagnosticArea.Queue, DiagnosticStage.Failed,
                        DiagnosticReason.DurableStateNotificationPending, next.Key, null, null, null, 0L,
                        (int)(next.Value.Due - now).TotalSeconds);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                DealerDiagnostics.Write(diagnostic, DiagnosticArea.Queue, DiagnosticStage.Failed,
                    DiagnosticReason.QueueDiscoveryFailed);
                Report(ex);
            }
            finally { Volatile.Write(ref active, 0); }
        }

        private void Report(Exception ex)
        {
            // Exceptions from the report callback are swallowed so reporting cannot break the
            // tick.
            try { report?.Invoke(ex); } catch { }
        }

        /// <summary>
        /// Retry is a class, so changes made through next.Value persist in the dictionary.
        /// </summary>
        private sealed class Retry { internal DateTime Due; internal int Failures; }
    }
}
