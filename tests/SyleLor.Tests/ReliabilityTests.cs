/*
 * Exercises the persistent local order queue and the atomic JSON file helper against files in a
 * temporary directory. xUnit builds a new instance for every test, so each test gets its own
 * directory, and Dispose removes it afterwards. Each test opens a queue over a path in that
 * directory, drives it with Add, Take, Complete and Snapshot, and checks the recorded entry states
 * or the exceptions thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.SyleLor.Reliability;
using Xunit;

namespace SyleLor.Tests
{
    public class ReliabilityTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the name keeps this directory apart from other test instances and from
        /// earlier runs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sylelor-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Cleanup errors are swallowed, so a missing or locked directory never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void LocalEventQueue_KeepsEnqueuedOrdersAcrossReopen_ParkedForRecovery()
        {
            var path = Path.Combine(dir, "closed.json");
            var id = Guid.NewGuid();
            // The first queue is disposed before reopening, so the second instance sees only what
            // the first persisted.
            using (var queue = new LocalEventQueue(path)) queue.Add(id);
            using (var reopened = new LocalEventQueue(path))
            {
                // An order left by a closed queue comes back parked as RecoveryRequired instead of
                // Queued.
                var entry = Assert.Single(reopened.Snapshot());
                Assert.Equal(id, entry.OrderId);
                Assert.Equal(LocalEventState.RecoveryRequired, entry.State);
                reopened.Add(Guid.NewGuid());
                // Take must return the newly added order and not the parked one; the 5-second
                // token keeps the test from hanging if nothing is handed out.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    Assert.NotEqual(id, reopened.Take(cts.Token));
            }
        }

        [Fact]
        public void LocalEventQueue_RepeatAddWhileProcessingRequeuesOnce_FailureBlocks()
        {
            using (var queue = new LocalEventQueue(Path.Combine(dir, "q.json")))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                var id = Guid.NewGuid();
                queue.Add(id);
                Assert.Equal(id, queue.Take(cts.Token));
                // Adding an id while it is still being processed must not create a second entry.
                queue.Add(id);
                // Completing it then puts the single entry back to Queued, so it is taken once
                // more.
                queue.Complete(id);
                Assert.Equal(LocalEventState.Queued, queue.Snapshot().Single().State);
                Assert.Equal(id, queue.Take(cts.Token));
                // A failed completion leaves the entry Blocked instead of removing it.
                queue.Complete(id, false);
                Assert.Equal(LocalEventState.Blocked, queue.Snapshot().Single().State);
            }
        }

        [Fact]
        public void LocalEventQueue_DamagedFileMakesQueueUnavailable()
        {
            var path = Path.Combine(dir, "blocking.json");
            Directory.CreateDirectory(dir);
            // Writes text that cannot be parsed as JSON, so opening the queue finds a damaged
            // file.
            File.WriteAllText(path, "{not json");
            using (var queue = new LocalEventQueue(path))
            {
                Assert.False(queue.Available);
                // While unavailable, Add refuses with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => queue.Add(Guid.NewGuid()));
            }
            // The damaged file is moved into a quarantine subdirectory.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "quarantine")));
        }

        [Fact]
        public void AtomicJsonFile_RefusesTamperedOrInterruptedFiles()
        {
            var path = Path.Combine(dir, "data.json");
            AtomicJsonFile.Write(path, new[] { 1, 2, 3 });
            Assert.Equal(new[] { 1, 2, 3 }, AtomicJsonFile.Read<int[]>(path));

            // Content changed outside Write must make Read throw, even though the result is still
            // valid JSON.
            File.WriteAllText(path, File.ReadAllText(path).Replace("[1,2,3]", "[1,2,4]"));
            Assert.ThrowsAny<Exception>(() => AtomicJsonFile.Read<int[]>(path));

            AtomicJsonFile.Write(Path.Combine(dir, "other.json"), new[] { 5 });
            // A leftover .pending file next to an intact target makes Read refuse it with
            // InvalidOperationException.
            File.WriteAllText(Path.Combine(dir, "other.json.pending"), "");
            Assert.Throws<InvalidOperationException>(() => AtomicJsonFile.Read<int[]>(Path.Combine(dir, "other.json")));
        }
    }
}
