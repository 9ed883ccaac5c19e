/*
 * Gives in-process, non-blocking exclusion per order Guid. Enter fails at once with
 * OrderBusyException if another thread holds the id, TryEnter returns null instead, and Wait polls
 * until the id is free or the token is cancelled. Entries are reference-counted under the registry
 * lock and removed when their last user leaves.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal static class OrderLocks
    {
        internal const string Busy = "SWiP: по заказу выполняется другая операция. Дождитесь её результата.";

        sealed class Entry
        {
            internal int Users;
            internal readonly object Gate = new object();
        }

        static readonly object registry = new object();
        static readonly Dictionary<Guid, Entry> entries = new Dictionary<Guid, Entry>();

        internal static IDisposable Enter(Guid id)
        {
            Entry entry;
            lock (registry)
            {
                if (!entries.TryGetValue(id, out entry)) entries.Add(id, entry = new Entry());
                // Counting before TryEnter keeps the entry registered while this caller competes
                // for it. Otherwise a concurrent release could remove it, and a later caller would
                // create a second Gate for the same id.
                entry.Users++;
            }
            // Monitor is reentrant, so a thread that already holds this id gets another lease,
            // which must also be disposed.
            if (!Monitor.TryEnter(entry.Gate))
            {
                ReleaseReference(id, entry);
                throw new OrderBusyException(Busy, null);
            }
            return new Lease(id, entry);
        }

        internal static IDisposable TryEnter(Guid id)
        {
            try { return Enter(id); } catch (OrderBusyException) { return null; }
        }

        internal static IDisposable Wait(Guid id, CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var entry = TryEnter(id);
                if (entry != null) return entry;
                // Polls every 100 ms; if the token is signalled during the wait, it throws.
                if (token.WaitHandle.WaitOne(100)) token.ThrowIfCancellationRequested();
            }
        }

        static void ReleaseReference(Guid id, Entry entry)
        {
            lock (registry) { if (--entry.Users == 0) entries.Remove(id); }
        }

        sealed class Lease : IDisposable
        {
            readonly Guid id;
            Entry entry;
            internal Lease(Guid id, Entry entry) { this.id = id; this.entry = entry; }
            /// <summary>
            /// Must run on the thread that acquired the lease, because Monitor.Exit requires the
            /// owner; a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                var current = entry;
                if (current == null) return;
                entry = null;
                Monitor.Exit(current.Gate);
                ReleaseReference(id, current);
            }
        }
    }
}
