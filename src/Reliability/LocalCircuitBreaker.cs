/*
 * Tracks failures per key and blocks calls for a key for 30 seconds after 3 recorded failures.
 * Enter returns a ticket that must be disposed when the call ends, and Result records the outcome.
 * Once the wait expires, exactly one probe call is let through, and only when no other call on
 * that key is active. A success resets the key.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class CircuitOpenException : InvalidOperationException { internal CircuitOpenException() : base("SWiP: соединение временно недоступно. Дождитесь восстановления связи; не повторяйте оплату.") { } }
    internal sealed class LocalCircuitBreaker
    {
        /// <summary>
        /// Until is the end of the blocking period. Probe marks an outstanding trial call, and
        /// Active counts tickets not yet disposed.
        /// </summary>
        private sealed class Entry { internal int Failures; internal DateTime Until; internal bool Probe; internal int Active; }
        private sealed class Ticket : IDisposable
        {
            private readonly LocalCircuitBreaker owner;
            private readonly string key;
            private readonly bool probe;
            private bool disposed;
            internal Ticket(LocalCircuitBreaker owner, string key, bool probe) { this.owner = owner; this.key = key; this.probe = probe; }
            public void Dispose()
            {
                // The disposed flag makes repeated Dispose calls harmless, so Active is
                // decremented only once.
                lock (owner.gate)
                {
                    if (disposed) return;
                    disposed = true;
                    owner.entries[key].Active--;
                    if (probe) owner.entries[key].Probe = false;
                }
            }
        }
        private readonly Func<DateTime> now;
        private readonly object gate = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        internal LocalCircuitBreaker(Func<DateTime> now = null) { this.now = now ?? (() => DateTime.UtcNow); }
        internal IDisposable Enter(string key)
        {
            lock (gate)
            {
                Entry entry;
                if (!entries.TryGetValue(key, out entry))
                {
                    // At most 128 keys are kept. A new key beyond that limit is refused as if its
                    // circuit were open, and entries are never removed.
                    if (entries.Count >= 128) throw new CircuitOpenException();
                    entries.Add(key, entry = new Entry());
                }
                bool probe = false;
                if (entry.Failures >= 3)
                {
                    // An open key rejects calls while the wait runs, while a probe is out, or
                    // while any earlier call is still active.
                    if (now() < entry.Until || entry.Probe || entry.Active > 0) throw new CircuitOpenException();
                    entry.Probe = true;
                    probe = true;
                }
                entry.Active++;
                return new Ticket(this, key, probe);
            }
        }
        internal void Result(string key, bool failed)
        {
            lock (gate)
            {
                Entry entry = entries[key];
                if (!failed) { entry.Failures = 0; entry.Until = DateTime.MinValue; return; }
                // Failures stops at 3. Each further failure while the key is open restarts the
                // 30-second wait.
                entry.Failures = Math.Min(3, entry.Failures + 1);
                if (entry.Failures >= 3) entry.Until = now().AddSeconds(30);
            }
        }
        internal int OpenCount { get { lock (gate) { int value = 0; foreach (Entry entry in entries.Values) if (entry.Failures >= 3) value++; return value; } } }
    }
}
