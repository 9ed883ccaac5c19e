/*
 * Drives the plug-in's background jobs against the shared fake service fixture and checks four
 * things afterwards: the service's order record, the host order, the data.json store and the
 * host's messages. Each test builds a fresh TestHost through NewHost, which first seeds plug-in
 * fields by reflection. It then creates an order and usually registers it with the service through
 * Precheck. Jobs are started by pushing host events through OnNext after starting a worker with
 * host.Call, or by calling a timer callback directly. Asynchronous results are awaited with Until.
 * Tests in the "SwipServer" collection run one at a time against one server, and they share static
 * plug-in state such as SyleLor._orders and Settings.Default.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>The plug-in's background jobs: order-changed workers, timers, reconciliation.</summary>
    [Collection("SwipServer")]
    public class BackgroundJobTests
    {
        /// <summary>
        /// Collection fixture shared by every test in the collection; its Order and Call methods
        /// read and steer the fake service, so state left on it outlives a single test.
        /// </summary>
        private readonly SwipServerFixture server;
        public BackgroundJobTests(SwipServerFixture server) { this.server = server; }

        /// <summary>A TestHost whose plug-in also has the fields its class initializes.</summary>
        private TestHost NewHost(Action<string> beforeStart = null)
        {
            // Every test gets its own host; NewHost only adds plug-in fields and settings on top
            // of it.
            var host = new TestHost(server);
            // Runs with the data directory before any plug-in field is seeded, so a test can plant
            // files there first, as HealthReport does.
            beforeStart?.Invoke(host.DataDir);
            var plugin = host.Plugin;
            // Plain new objects are enough for fields the jobs only use as monitors.
            foreach (var name in new[] { "timeoutCallbackSync", "monitor_lock_object", "fastfood_lock_object" }) Field(name).SetValue(plugin, new object());
            Field("_handledDeletedOrders").SetValue(plugin, new ConcurrentBag<Guid>());
            // Ten hours is the problem threshold; the TimeoutCallback tests back-date their orders
            // by 10 h 1 min so they fall one minute past it.
            Field("_problemThreshold").SetValue(plugin, TimeSpan.FromHours(10));
            // The cashier the background payments act as (remembered at the session change).
            Brarovo.Front.Api.SyleLor.Properties.Settings.Default.user_id = host.Cashier.Id;
            // A timer with Timeout.Infinite as due time and period never fires on its own, so
            // tests run StateCallback, TimeoutCallback and FastfoodTimerCallback themselves, one
            // deterministic pass at a time.
            foreach (var name in new[] { "stateTimer", "fastfoodTimer" }) Field(name).SetValue(plugin, new Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite));
            return host;
        }

        /// <summary>
        /// Looks up a non-public instance field of SyleLor by name; GetField returns null for an
        /// unknown name, so the SetValue or GetValue that follows would throw
        /// NullReferenceException.
        /// </summary>
        private static FieldInfo Field(string name) => typeof(Brarovo.Front.Api.SyleLor.SyleLor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The guest's application order, created as the pre-bill does (SmartWalletClient.CreateOrder, precheck).</summary>
        private static SwipData Precheck(TestHost host, Order order)
        {
            // Registers the host order with the service the way the pre-bill does; the out values
            // are discarded, and a null result fails the test before any job runs.
            Assert.NotNull(SmartWalletClient.CreateOrder(order.Id, order.Cashier, out _, out _, out _, "", true, false));
            return host.Storage.GetData(order.Id);
        }

        /// <summary>
        /// Polls done every 100 ms until it returns true or ms elapses; the default of 10000 ms
        /// gives about 100 polls.
        /// </summary>
        private static bool Until(Func<bool> done, int ms = 10000)
        {
            // Exceptions from done are swallowed inside the loop and count as "not yet", which
            // lets a predicate read a record that is still missing.
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(100))
                try { if (done()) return true; } catch { }
            // The last check runs once more after the deadline, unguarded, so an exception thrown
            // here reaches the test.
            return done();
        }

        /// <summary>
        /// Reads orderStatus from the service's current record; this throws if the record is gone,
        /// and inside Until that counts as not done.
        /// </summary>
        private string Status(SwipData data) => (string)server.Order(data.order.Id)["orderStatus"];

        /// <summary>
        /// Adds a payment already in Processed state, unlike the bare PaymentItems some tests add
        /// directly.
        /// </summary>
        private static void Pay(Order order, IPaymentType type, decimal sum) =>
            order.Payments.Add(new PaymentItem { Sum = sum, Type = type, Status = PaymentStatus.Processed });

        [Fact]
        public void ClosedOrder_SettlesTheGuestsPaidOrderThroughTheClosedQueue()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                // Fixture endpoint that marks the service order as paid by the guest in the app.
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app" });
                // The 300 bonus payment is the sum expected as closeAmount once the service order
                // is closed.
                Pay(order, TestHost.Bonus, 300m);
                order.Status = OrderStatus.Closed;

                // The closed-order worker must be running before the event is published; it
                // handles the event asynchronously, which is why the asserts poll.
                host.Call("HandleClosedOrders");
                host.Plugin.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Changed));

                Assert.True(Until(() => Status(data) == "CLOSED"));
                Assert.Equal(300m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.True(Until(() => host.Storage.GetData(order.Id).close_ack_utc.HasValue));
                // A new ListStorage over data.json sees what was persisted, not only what
                // host.Storage holds in memory.
                Assert.Equal(OrderStatusEnum.PAID, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
            }
        }

        [Fact]
        public void DeletedOrder_DeletesTheUnpaidSwipOrderAndMarksItCanceled()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                order.Status = OrderStatus.Deleted;

                host.Call("HandleDeletedOrder");
                host.Plugin.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Changed));

                // Order returns null once the service order is deleted, and that is the signal
                // awaited here.
                Assert.True(Until(() => server.Order(data.order.Id) == null));
                Assert.True(Until(() => new ListStorage<SwipData>("data.json").GetData(order.Id).status == OrderStatusEnum.CANCELED));
            }
        }

        [Fact]
        public void BillCancelled_WarnsAndClosesTheOldSwipOrderWithZero()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);

                // The canceled-bill worker is fed a tuple of the order and the acting user, not an
                // EntityChangedEventArgs.
                host.Call("HandleCanceledOrder");
                host.Plugin.OnNext(((IOrder)order, (Brarovo.Front.Api.Data.Security.IUser)host.Cashier));

                Assert.True(Until(() => Status(data) == "CLOSED"));
                Assert.Equal(0m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                // The local record is removed, unlike a deleted order, whose record stays with
                // status CANCELED.
                Assert.True(Until(() => host.Storage.GetData(order.Id) == null));
                // Only the warning kind and its message prefix are checked.
                Assert.Contains(host.Host.Messages, x => x.Kind == "warning" && x.Message.StartsWith("Печать нового пречека"));
            }
        }

        [Fact]
        public void SessionClosing_ClearOrdersClosesWatchedSwipOrdersWithZero()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                // Watched as the pre-bill leaves it (PrintBillCheque).
                Brarovo.Front.Api.SyleLor.SyleLor._orders[order.Id] = (DateTime.UtcNow, SmartWallet.OrderStatus.Rejected, false);

                // ClearOrders runs synchronously, so the asserts that follow need no Until.
                host.Call("ClearOrders");

                Assert.Equal("CLOSED", Status(data));
                Assert.Equal(0m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Null(new ListStorage<SwipData>("data.json").GetData(order.Id));
                // Closing with zero also takes the order out of the static watch table.
                Assert.False(Brarovo.Front.Api.SyleLor.SyleLor._orders.ContainsKey(order.Id));
            }
        }

        [Fact]
        public void TimeoutCallback_ClosesAnUnpaidPrecheckOrderAfterTheProblemThreshold()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                // Ten hours and one minute ago, one minute past the threshold set in NewHost.
                Brarovo.Front.Api.SyleLor.SyleLor._orders[order.Id] = (DateTime.UtcNow.AddHours(-10).AddMinutes(-1), SmartWallet.OrderStatus.Rejected, false);
                Brarovo.Front.Api.SyleLor.Host.BackgroundWaiting.RememberProblem(order.Id);

                // The timer ticks every 5 s.
                Assert.True(Until(() => { host.Call("TimeoutCallback", (object)null); return Status(data) == "CLOSED"; }));
                Assert.Equal(0m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Null(new ListStorage<SwipData>("data.json").GetData(order.Id));
            }
        }

        [Fact]
        public void TimeoutCallback_DeletesOnlyTheSwipPaymentsOfAFiscalisedOrderAfterTheProblemThreshold()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                // Fiscalised before payment: here the job removes payments instead of closing the
                // service order.
                order.IsFiscalizedBeforePayment = true;
                Precheck(host, order);
                // The job removes the 200 bonus line and keeps the 100 cash line, which is why the
                // count drops to 1.
                order.Payments.Add(new PaymentItem { Sum = 200m, Type = TestHost.Bonus });
                order.Payments.Add(new PaymentItem { Sum = 100m, Type = TestHost.CashType });
                // The third tuple item is true here, against false in the unfiscalised timeout
                // test.
                Brarovo.Front.Api.SyleLor.SyleLor._orders[order.Id] = (DateTime.UtcNow.AddHours(-10).AddMinutes(-1), SmartWallet.OrderStatus.Rejected, true);
                Brarovo.Front.Api.SyleLor.Host.BackgroundWaiting.RememberProblem(order.Id);

                Assert.True(Until(() => { host.Call("TimeoutCallback", (object)null); return order.Payments.Count == 1; }));
                Assert.Equal(TestHost.CashType.Id, order.Payments.Single().Type.Id);
                Assert.Contains(host.Host.Messages, x => x.Message == "Необходимо повторно оформить оплату");
            }
        }

        [Fact]
        public void StateCallback_PaysAndClosesATableOrderPaidInTheApp()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app" });

                // One synchronous pass over the watched orders; the pass both pays the host order
                // and closes the service one.
                host.Call("StateCallback", (object)null);

                Assert.Equal(OrderStatus.Closed, order.Status);
                // The app payment appears on the host order as bonus payments totalling 300.
                Assert.Equal(300m, order.Payments.Where(x => x.Type.Id == TestHost.Bonus.Id).Sum(x => x.Sum));
                Assert.Equal("CLOSED", Status(data));
                Assert.Equal(300m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Equal(OrderStatusEnum.PAID, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
                Assert.Contains(host.Host.Messages, x => x.Message == $"Заказ {order.Number}: оплачен");
            }
        }

        [Fact]
        public void StateCallback_DropsAnOrderTheGuestCancelled()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                // Fixture endpoint for a cancel by the guest; one state pass then deletes the
                // local record.
                server.Call("POST", $"/test/orders/{data.order.Id}/cancel");

                host.Call("StateCallback", (object)null);

                Assert.Null(new ListStorage<SwipData>("data.json").GetData(order.Id));
            }
        }

        [Fact]
        public void StateCallback_TellsTheStaffTheGuestPaysAtTheTill()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                // A "cash" choice leaves the host order open and records the CASH status locally.
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "cash" });

                host.Call("StateCallback", (object)null);

                Assert.NotEqual(OrderStatus.Closed, order.Status);
                Assert.Equal(OrderStatusEnum.CASH, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
                Assert.Contains(host.Host.Messages, x => x.Message == $"Заказ {order.Number}: гость выбрал оплату пластиковой картой/наличными");
            }
        }

        [Fact]
        public void StateCallback_SettlesAnSbpPaidPrebillOrder()
        {
            using (var host = NewHost())
            {
                // This order starts in Bill status and is registered through PrintBillCheque, not
                // Precheck.
                var order = host.NewOrder(status: OrderStatus.Bill);
                Assert.NotNull(host.Call("PrintBillCheque", order.Id));
                var data = host.Storage.GetData(order.Id);
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "sbp" });

                host.Call("StateCallback", (object)null);

                Assert.Equal(OrderStatus.Closed, order.Status);
                Assert.Equal(300m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Equal(OrderStatusEnum.PAID, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
            }
        }

        [Fact]
        public void StateCallback_GuestWhoseLinesWereBookedChoosesTheTill_CashWithoutSwipLines()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                // The guest chose the app: the state timer booked the order's SWiP line (its waiting step).
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app", amount = 0 });
                Brarovo.Front.Api.SyleLor.SyleLor.SetType(TestHost.Bonus, order.Id, 300m, 300m, 300m, host.Host);
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "cash" });

                host.Call("StateCallback", (object)null);

                Assert.Equal(OrderStatusEnum.CASH, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
                // Switching to cash takes the booked bonus line off again, leaving no payments.
                Assert.Empty(order.Payments);
                Assert.Contains(host.Host.Messages, x => x.Message == $"Заказ {order.Number}: гость выбрал оплату пластиковой картой/наличными");
            }
        }

        [Fact]
        public void StateCallback_PaysAnOrderFiscalisedFirstThatTheServiceClosedOnPayment()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                ((RestaurantSection)order.Tables[0].RestaurantSection).FiscalChequeBeforePaymentEnabled = true;
                var data = Precheck(host, order);
                // The waiting step booked the SWiP line and printed the fiscal cheque; then the guest paid in full.
                Brarovo.Front.Api.SyleLor.SyleLor.SetType(TestHost.Bonus, order.Id, 300m, 300m, 300m, host.Host);
                // The cheque is printed after the line is booked, as in the waiting step described
                // above.
                Brarovo.Front.Api.SyleLor.SyleLor.PrintFiscalChequeBeforePaymentOrder(order, host.Host);
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app" });

                host.Call("StateCallback", (object)null);

                Assert.Equal(OrderStatus.Closed, order.Status);
                Assert.Equal(300m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Equal(OrderStatusEnum.PAID, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
            }
        }

        /// <summary>
        /// Empty screen markers: passing them to OnNext tells the plug-in which screen is currently
        /// open.
        /// </summary>
        private sealed class PayScreen : Brarovo.Front.Api.Data.Screens.IOrderPayScreen { }
        private sealed class OtherScreen : Brarovo.Front.Api.Data.Screens.IScreen { }

        [Fact]
        public void StateCallback_LeavesAnOrderOpenOnThePayScreen_BlockingWorkerClosesItLater()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app" });
                // Marks this order as the one being edited; together with the pay screen this
                // keeps the state pass from closing it.
                Field("editingOrderId").SetValue(host.Plugin, (Guid?)order.Id);
                host.Plugin.OnNext(new PayScreen());

                host.Call("StateCallback", (object)null);

                Assert.NotEqual(OrderStatus.Closed, order.Status);
                // The service order stays PAID until the host order can be closed.
                Assert.Equal("PAID", Status(data));
                Assert.Contains(host.Host.Messages, x => x.Kind == "warning" && x.Message.StartsWith($"Заказ {order.Number} заблокирован"));

                // Leaving the pay screen releases the order, and the blocking-order worker closes
                // both sides asynchronously.
                host.Plugin.OnNext(new OtherScreen());
                host.Call("HandleBlockingOrders");

                Assert.True(Until(() => order.Status == OrderStatus.Closed && Status(data) == "CLOSED"));
                Assert.Equal(300m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.True(Until(() => new ListStorage<SwipData>("data.json").GetData(order.Id).status == OrderStatusEnum.PAID));
            }
        }

        [Fact]
        public void FastfoodTimer_PaysAndClosesAFastfoodOrderPaidInTheApp()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                // The fast-food flag routes this order through FastfoodTimerCallback.
                order.IsFastFoodOrder = true;
                var data = Precheck(host, order);
                // The cashier put the SWiP payment on the order; the guest pays it in the app.
                order.Payments.Add(new PaymentItem { Sum = 300m, Type = TestHost.Bonus });
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app" });
                // Open on the pay screen, the order is left for a later pass.
                Field("editingOrderId").SetValue(host.Plugin, (Guid?)order.Id);
                host.Plugin.OnNext(new PayScreen());
                // The first pass, made while the pay screen is open, leaves the order unclosed.
                host.Call("FastfoodTimerCallback", (object)null);
                Assert.NotEqual(OrderStatus.Closed, order.Status);
                host.Plugin.OnNext(new OtherScreen());

                // Same call after the screen change; this pass pays and closes.
                host.Call("FastfoodTimerCallback", (object)null);

                Assert.Equal(OrderStatus.Closed, order.Status);
                Assert.Equal("CLOSED", Status(data));
                Assert.Equal(300m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Equal(OrderStatusEnum.PAID, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
                Assert.Contains(host.Host.Messages, x => x.Message == $"Заказ {order.Number}: оплачен");
            }
        }

        [Fact]
        public void CloseAnswered5xx_StaysUnknownAndIsNotResent_ReconciliationSettlesItOnceTheServiceShowsItClosed()
        {
            using (var host = NewHost())
            {
                var order = host.NewOrder();
                var data = Precheck(host, order);
                server.Call("POST", $"/test/orders/{data.order.Id}/pay", new { method = "app" });
                var client = SmartWalletClient.Instance;
                // Fault injection: the next single request gets a 502 from the fixture.
                server.Call("POST", "/test/faults", new { status = 502, count = 1 });

                // FinalClose throws on the 502 and leaves the local record marked
                // financial_operation_pending.
                Assert.ThrowsAny<Exception>(() => FinalClose(client, data.order.Id, 300m));
                Assert.True(host.Storage.GetData(order.Id).financial_operation_pending);
                // The repeat call throws as well, yet the request log still holds one close
                // request, so the pending close was not sent again.
                Assert.ThrowsAny<Exception>(() => FinalClose(client, data.order.Id, 300m));
                Assert.Equal(1, server.Call("GET", "/test/requests").Count(x => ((string)x["path"]).EndsWith(data.order.Id + "/actions/close")));

                // The 502 came from a gateway after the service had applied the close.
                Assert.True(client.CloseOrder(data.order.Id, 300m));
                // Every key Discover returns is reconciled; ToList gathers the keys before the
                // first Reconcile call runs.
                foreach (var key in BackgroundFinalReconciliation.Discover().ToList())
                    BackgroundFinalReconciliation.Reconcile(key, CancellationToken.None);

                var stored = new ListStorage<SwipData>("data.json").GetData(order.Id);
                Assert.False(stored.financial_operation_pending);
                Assert.Equal(300m, stored.close_confirmed_amount);
                Assert.NotNull(stored.close_ack_utc);
            }
        }

        /// <summary>
        /// Calls the static non-public FinalOperations.Close by reflection; exceptions come back
        /// wrapped in TargetInvocationException, and ThrowsAny accepts those because it matches any
        /// exception type.
        /// </summary>
        private static bool FinalClose(SmartWallet.SwipClient client, string id, decimal amount) =>
            (bool)typeof(SmartWalletClient).Assembly.GetType("Brarovo.Front.Api.SyleLor.FinalOperations")
                .GetMethod("Close", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { client, id, amount });

        [Fact]
        public void HealthReport_CountsDamagedFilesAndQueuedEvents()
        {
            // The order store's own data.json is no damage.
            using (var host = NewHost()) Assert.Equal(0, (int)Report(host)["damagedCount"]);
            // Plants an operations file holding only "{", which cannot be parsed as JSON, before
            // the plug-in is seeded.
            using (var host = NewHost(dir => { Directory.CreateDirectory(Path.Combine(dir, "operations-v1")); File.WriteAllText(Path.Combine(dir, "operations-v1", "damaged.json"), "{"); }))
            {
                var order = host.NewOrder();
                order.Status = OrderStatus.Closed;
                // No closed-order worker is started, so this event stays queued: one pending in
                // "closed", none in "deleted".
                host.Plugin.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Changed));

                var report = Report(host);
                Assert.Equal(1, (int)report["damagedCount"]);
                Assert.Equal(1, (int)report["queues"].Single(x => (string)x["queue"] == "closed")["pending"]);
                Assert.Equal(0, (int)report["queues"].Single(x => (string)x["queue"] == "deleted")["pending"]);
            }
        }

        private static JObject Report(TestHost host)
        {
            ((Brarovo.Front.Api.SyleLor.Host.LocalRecoveryCoordinator)Field("localRecovery").GetValue(host.Plugin)).Report();
            // The file's Payload property holds the report as a JSON string, so it is parsed
            // twice.
            return JObject.Parse((string)JObject.Parse(File.ReadAllText(Path.Combine(host.DataDir, "health-report.json")))["Payload"]);
        }

        [Fact]
        public void DegradedStartButton_DetachesASplitChildFromItsSwipDiscount()
        {
            using (var host = NewHost())
            {
                // Settings.Default is process-wide, so this value stays set for any later test in
                // the run.
                Brarovo.Front.Api.SyleLor.Properties.Settings.Default["use_multimerchants"] = true;
                var parent = host.NewOrder();
                var child = host.NewOrder();
                // The child becomes a split order of the parent and carries a 30 flexible
                // discount.
                child.ParentOrderId = parent.Id;
                host.Host.AddFlexibleSumDiscount(30m, TestHost.DiscountType, child, host.Host.GetDefaultCredentials());

                // For the child, the discount is removed and a notification is posted.
                Brarovo.Front.Api.SyleLor.Host.CashierFreedom.ExitUnavailableSplitOrder(child, host.Host);

                Assert.Empty(child.AppliedDiscounts);
                Assert.Contains(host.Host.Messages, x => x.Kind == "notification" && x.Message.StartsWith("Чек отвязан от SWiP"));

                // The parent has no ParentOrderId and gets a warning instead.
                Brarovo.Front.Api.SyleLor.Host.CashierFreedom.ExitUnavailableSplitOrder(parent, host.Host);
                Assert.Contains(host.Host.Messages, x => x.Kind == "warning" && x.Message.StartsWith("Хранилище SWiP недоступно"));
            }
        }
    }
}
