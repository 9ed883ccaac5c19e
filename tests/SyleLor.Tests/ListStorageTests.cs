/*
 * Exercises ListStorage<SwipData> over data.json in a temporary data directory. The tests cover
 * persistence across reopening, the cashier-exit mark, merging of replicas from other terminals,
 * and the snapshot that SaveAndSync hands to the other terminals. Every test instance points the
 * static InMemoryHost.Current at its own directory. Opening a new store on the same file stops the
 * older instance.
 */
using System;
using System.IO;
using System.Threading;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Newtonsoft.Json;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>The store opens data.json in the data directory of InMemoryHost.Current.</summary>
    public class ListStorageTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps each test's data.json apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sylelor-tests-" + Guid.NewGuid().ToString("N"));

        public ListStorageTests() { InMemoryHost.Current = new InMemoryHost(dir); }

        /// <summary>
        /// Cleanup errors are swallowed, so a file still held open cannot fail the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Fact]
        public void Store_KeepsRowsAndCashierExitAcrossReopen_OlderInstanceStops()
        {
            var kept = Guid.NewGuid(); var exited = Guid.NewGuid();
            var store = new ListStorage<SwipData>("data.json");
            store.AddData(new SwipData { orderId = kept, phone = "79000000001" }, true);
            store.AddData(new SwipData { orderId = exited, phone = "79000000002" });
            store.SaveAndSync(null);
            // After the mark, GetData no longer returns the row. The row itself stays readable
            // through GetFinancialData.
            store.MarkCashierExit(exited);

            // Reopening replaces the first instance; the assert at the end shows that instance
            // throws InvalidOperationException from then on.
            store = new ListStorage<SwipData>("data.json");
            store.GetData(kept).status = OrderStatusEnum.PAID;
            store.SaveAndSync(kept);

            var reopened = new ListStorage<SwipData>("data.json");
            Assert.Equal("79000000001", reopened.GetData(kept).phone);
            Assert.Equal(OrderStatusEnum.PAID, reopened.GetData(kept).status);
            Assert.Null(reopened.GetData(exited));
            Assert.True(reopened.HasCashierExit(exited));
            Assert.Equal("79000000002", reopened.GetFinancialData(exited).phone);
            Assert.Throws<InvalidOperationException>(() => store.GetData(kept));
        }

        [Fact]
        public void AcceptReplica_NeverOverwritesOwnRow_ReplacesEarlierReplica()
        {
            var own = Guid.NewGuid(); var remote = Guid.NewGuid();
            var store = new ListStorage<SwipData>("data.json");
            store.AddData(new SwipData { orderId = own, phone = "local" }, true);
            // The order already has a local row, so this replica is ignored.
            store.AcceptReplica(new SwipData { orderId = own, phone = "remote" });
            store.AcceptReplica(new SwipData { orderId = remote, phone = "first" });
            // A second replica for the same order replaces the first one and keeps the
            // remote_replica flag set.
            store.AcceptReplica(new SwipData { orderId = remote, phone = "second" });

            var reopened = new ListStorage<SwipData>("data.json");
            Assert.Equal("local", reopened.GetData(own).phone);
            Assert.False(reopened.GetData(own).remote_replica);
            Assert.Equal("second", reopened.GetData(remote).phone);
            Assert.True(reopened.GetData(remote).remote_replica);
        }

        [Fact]
        public void SaveAndSync_HandsTheOrderSnapshotToTheOtherTerminals()
        {
            string sent = null;
            using (var delivered = new ManualResetEventSlim())
            {
                InMemoryHost.Current.Terminals.Add(new Terminal { Name = "Касса 2" });
                // Captures the argument of the "Sync" external operation and signals the waiting
                // test.
                InMemoryHost.Current.ExternalOperations = (plugin, operation, argument, terminal) =>
                {
                    if (operation == "Sync") { sent = (string)argument; delivered.Set(); }
                    return "";
                };
                var store = new ListStorage<SwipData>("data.json");
                var id = Guid.NewGuid();
                store.AddData(new SwipData { orderId = id, phone = "79000000003" });
                store.SaveAndSync(id);

                // The snapshot is delivered off the calling thread, so the test waits up to ten
                // seconds for it.
                Assert.True(delivered.Wait(TimeSpan.FromSeconds(10)));
                var snapshot = JsonConvert.DeserializeObject<SwipData>(sent);
                Assert.Equal(id, snapshot.orderId);
                Assert.Equal("79000000003", snapshot.phone);
                // The outgoing snapshot is the local row, so it is not marked as a replica.
                Assert.False(snapshot.remote_replica);
            }
        }
    }
}
