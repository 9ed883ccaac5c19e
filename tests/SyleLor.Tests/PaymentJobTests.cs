/*
 * Builds checked-in orders through the plug-in's own SWiP client and drives the discount payment
 * processor and the client calls against the shared test server. The test server's state and
 * request log are read back to check the amounts and the requests actually sent. The covered paths
 * are create recovery, binding, write-off, close, refund and split groups. Queued server faults
 * simulate 5xx answers, after which the stored flags must block a repeat of an operation whose
 * outcome is unknown.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>What the check-in leaves behind, made through the plug-in's own transport (the check-in itself runs in SelnorenPaymentProcessor, which needs WPF).</summary>
    internal static class JobSetup
    {
        internal static string Customer(SwipServerFixture server, int points = 100)
        {
            // Derives nine digits from the GUID bytes (each byte mod 10), so every test gets its
            // own phone. For example, byte 171 gives '1'.
            var phone = "79" + string.Concat(Guid.NewGuid().ToByteArray().Take(9).Select(b => (char)('0' + b % 10)));
            server.Call("POST", "/test/customers", new { phone, name = "Гость", points });
            return phone;
        }

        /// <summary>A POS order on the service bound to the guest, kept as CheckinClient keeps it.</summary>
        internal static SwipData CheckedIn(TestHost host, Order order, string phone, bool waiter = false)
        {
            SmartWalletClient.CreateOrder(order.Id, host.Cashier, out _, out _, out _, "", false, true);
            var data = host.Storage.GetData(order.Id);
            // The binding answer is kept as manual_response, as a check-in keeps its calculation.
            data.manual_response = SmartWalletClient.BindCustomer(data.order.Id, null, phone, null, null, out _);
            data.manual = true; data.braratro_waiter = waiter; data.phone = phone; data.full_sum = order.FullSum;
            // Saves the flags set on the row, so later reads and fresh stores see them.
            host.Storage.Save();
            return data;
        }
    }

    [Collection("SwipServer")]
    public class PaymentJobTests
    {
        private readonly SwipServerFixture server;
        /// <summary>
        /// One processor instance serves every call in a test.
        /// </summary>
        private readonly SelnorenDiscountPaymentProcessor discount = new SelnorenDiscountPaymentProcessor();
        public PaymentJobTests(SwipServerFixture server) { this.server = server; }

        private decimal Points(string phone) => (decimal)server.Call("GET", "/test/state")["customers"].Single(x => (string)x["phone"] == phone)["points"];
        /// <summary>
        /// Counts the requests in the server's log whose path starts with the prefix.
        /// </summary>
        private int Requests(string path) => server.Call("GET", "/test/requests").Count(x => ((string)x["path"]).StartsWith(path));
        private PaymentItem DiscountPayment(TestHost host, Order order, decimal sum, PaymentType type = null)
        {
            // Adds the payment through the host and returns it as the order's last payment.
            host.Host.AddPaymentItem(sum, null, type ?? TestHost.Discount, order, host.Host.GetDefaultCredentials());
            return (PaymentItem)order.Payments.Last();
        }
        private void Pay(TestHost host, Order order, PaymentItem payment) =>
            discount.Pay(payment.Sum, order, payment, Guid.NewGuid(), host.Pos, host.Cashier, host.Host, new ReceiptPrinter(), new ViewManager(), new PaymentDataContext());

        /// <summary>A positional single check-in whose row was lost after the service answered is restored from the create journal.</summary>
        [Fact]
        public void CreateRecoveryRestoresTheLostRowOfAPositionalCheckin()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                SmartWalletClient.CreateOrder(order.Id, host.Cashier, out var error, out _, out _, "", false, true, null, true);
                Assert.True(host.Storage.GetData(order.Id).single_checkin_positional, error);
                // The attempt as a crash before the local save leaves it: answered, not completed, no row.
                host.Storage.RemoveData(order.Id);
                // Opens the create-attempt journal in the same directory the plug-in writes to.
                var journal = new Brarovo.Front.Api.SyleLor.Reliability.CreateAttemptJournal(System.IO.Path.Combine(host.DataDir, "create-attempts-v1"));
                var key = Brarovo.Front.Api.SyleLor.Reliability.CreateAttemptJournal.Key(CreateRecovery.SingleScope(order.Id));
                var attempt = journal.Read(key);
                // Marks the attempt as answered by the server but not completed.
                attempt.Completed = false;
                journal.Save(attempt);

                // Recovery finds the unfinished attempt and rebuilds the row with the server's
                // order id and the positional flag.
                Assert.True(CreateRecovery.Check(key, System.Threading.CancellationToken.None));
                Assert.Equal(attempt.ServerId, host.Storage.GetData(order.Id)?.order?.Id);
                Assert.True(host.Storage.GetData(order.Id).single_checkin_positional);
            }
        }

        /// <summary>The wallet job: POS order created, bound, points recalculated, closed, refunded.</summary>
        [Fact]
        public void WalletJobThroughPluginTransport()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                var phone = JobSetup.Customer(server);
                SmartWalletClient.CreateOrder(order.Id, host.Cashier, out _, out _, out _, "", false, true);
                var id = host.Storage.GetData(order.Id).order.Id;
                Assert.Equal(300m, (decimal)server.Order(id)["totalOriginal"]);

                Assert.NotNull(SmartWalletClient.BindCustomer(id, null, phone, null, null, out var message));
                Assert.Equal(phone, (string)server.Order(id)["customerId"]);
                var calculation = SmartWalletClient.SetWriteOiffAmount(id, 20, null, out message);
                Assert.Equal(250m, (decimal)server.Order(id)["total"]);   // 10 % off 300, then 20 points

                FinalOperations.MarkClosed(SmartWalletClient.Instance, calculation.total, id, out message);
                Assert.Equal("CLOSED", (string)server.Order(id)["orderStatus"]);
                Assert.Equal(250m, (decimal)server.Order(id)["closeAmount"]);
                Assert.Equal(250m, host.Storage.GetData(order.Id).close_confirmed_amount);
                // The guest started with 100, had 20 written off, and the server credited 12 on
                // the close.
                Assert.Equal(100m - 20m + 12m, Points(phone));

                RefundWorkflow.Return(250m, order.Id, Guid.NewGuid());
                Assert.Equal(250m, (decimal)server.Order(id)["refunded"]);
                // The refund of 250 brings the balance back to the original 100.
                Assert.Equal(100m, Points(phone));
            }
        }

        /// <summary>Discount payment: manual adding refused; a waiter's points paid silently are written off and the order closed once.</summary>
        [Fact]
        public void DiscountPaymentTypeWritesOffPointsAndClosesWaiterOrder()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                var phone = JobSetup.Customer(server);
                var data = JobSetup.CheckedIn(host, order, phone, waiter: true);
                // The order now carries a 30 discount and a 20 discount payment.
                host.Host.AddFlexibleSumDiscount(30m, TestHost.DiscountType, order, host.Host.GetDefaultCredentials());
                var payment = DiscountPayment(host, order, 20m);

                // Adding the discount payment by hand is refused. Paying it silently is allowed.
                var refused = Assert.Throws<PaymentActionFailedException>(() => discount.CollectData(order.Id, TestHost.Discount.Id, host.Cashier, null, new ViewManager(), new PaymentDataContext()));
                Assert.Contains("нельзя добавлять вручную", refused.Message);
                Assert.True(discount.CanPaySilently(20m, order.Id, TestHost.Discount.Id, new PaymentDataContext()));

                discount.PaySilently(20m, order, payment, Guid.NewGuid(), host.Pos, host.Cashier, new ReceiptPrinter(), new PaymentDataContext());
                var remote = server.Order(data.order.Id);
                Assert.Equal(20m, (decimal)remote["pointsUsed"]);
                Assert.Equal("CLOSED", (string)remote["orderStatus"]);
                // 300 less the 30 discount and the 20 points gives 250.
                Assert.Equal(250m, (decimal)remote["closeAmount"]);
                Assert.Equal(OrderStatusEnum.PAID, host.Storage.GetData(order.Id).status);
                // 100 less 20 written off, plus 12 credited on the close.
                Assert.Equal(92m, Points(phone));

                // A second silent payment is refused, because the order was already closed once.
                Assert.Throws<PaymentActionFailedException>(() => discount.PaySilently(20m, order, payment, Guid.NewGuid(), host.Pos, host.Cashier, new ReceiptPrinter(), new PaymentDataContext()));
                var before = Requests("/pos-orders/" + data.order.Id);
                discount.ReturnPayment(20m, order.Id, TestHost.Discount.Id, Guid.NewGuid(), host.Pos, host.Cashier, null, new ViewManager(), new PaymentDataContext());
                discount.OnPaymentDeleting(order, payment, host.Cashier, host.Host, null, new ViewManager(), new PaymentDataContext());
                // The return and the payment deletion sent no request for this SWiP order, and
                // nothing was refunded.
                Assert.Equal(before, Requests("/pos-orders/" + data.order.Id));
                Assert.Equal(0m, (decimal)server.Order(data.order.Id)["refunded"]);
            }
        }

        /// <summary>Pay: a manual order is closed at what remains after the discount payment, never at a changed total.</summary>
        [Fact]
        public void DiscountPayClosesManualOrderOnlyAtTheCalculatedTotal()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                var data = JobSetup.CheckedIn(host, order, JobSetup.Customer(server));
                // The write-off of 20 is stored as the calculation. The 50 payment equals the 30
                // discount plus those 20 points.
                data.manual_response = SmartWalletClient.SetWriteOiffAmount(data.order.Id, 20, null, out _);
                var payment = DiscountPayment(host, order, 50m);

                // An extra 100 item changes the order total, so the payment no longer matches the
                // calculation.
                order.Items.Add(new OrderProductItem { Product = order.Items.OfType<OrderProductItem>().First().Product, Price = 100m, Amount = 1m });
                Assert.ThrowsAny<Exception>(() => Pay(host, order, payment));
                // The failed payment left the SWiP order open and the row unpaid.
                Assert.Equal("NEW", (string)server.Order(data.order.Id)["orderStatus"]);
                Assert.NotEqual(OrderStatusEnum.PAID, host.Storage.GetData(order.Id).status);

                // With the item removed the totals match again, and the order closes at 250.
                order.Items.RemoveAt(1);
                Pay(host, order, payment);
                Assert.Equal(250m, (decimal)server.Order(data.order.Id)["closeAmount"]);
                Assert.Equal(OrderStatusEnum.PAID, host.Storage.GetData(order.Id).status);
            }
        }

        /// <summary>A split group's children share the guest's balance: the points they offer together are written off in full.</summary>
        [Fact]
        public void SplitGroupWritesOffThePointsItsChildrenOfferInFull()
        {
            using (var host = new TestHost(server))
            {
                var parent = Guid.NewGuid();
                var phone = JobSetup.Customer(server, points: 50);
                var children = new[] { host.NewOrder(300m), host.NewOrder(200m) };
                foreach (var child in children)
                    SmartWalletClient.CreateOrder(child.Id, host.Cashier, out _, out _, out _, "", false, true, parent);

                var bound = SmartWalletClient.GetCustomerMultiBindings(null, phone, null, parent, out var message);
                // The check-in offers the sum of the children's available points.
                var offered = bound.orders.Sum(x => x.pointCalcResult.availablePoints);
                Assert.Equal(50, offered);
                Assert.NotNull(SmartWalletClient.LoyaltyMultiCalculations(parent.ToString(), offered, null, out message));
                // The 50 written off is spread over the children and adds up to the guest's whole
                // balance.
                Assert.Equal(50m, children.Sum(x => (decimal)server.Order(host.Storage.GetData(x.Id).order.Id)["pointsUsed"]));
            }
        }

        /// <summary>Pay: the SWiP discount payment is refused once no SWiP (or SBP) payment backs it.</summary>
        [Fact]
        public void DiscountPayRefusedWhenNoWalletPaymentBacksIt()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                SmartWalletClient.CreateOrder(order.Id, host.Cashier, out _, out _, out _, "", false, false);
                // This creation leaves the SWiP order with no SWiP discount.
                Assert.Equal(0m, host.Storage.GetData(order.Id).order.swipDiscount);
                var payment = DiscountPayment(host, order, 30m);
                Assert.Contains("будет удалена", Assert.Throws<PaymentActionFailedException>(() => Pay(host, order, payment)).Message);
                // A 270 payment of TestHost.Bonus type backs the discount, so the same Pay now
                // succeeds.
                DiscountPayment(host, order, 270m, TestHost.Bonus);
                Pay(host, order, payment);
            }
        }

        /// <summary>Pay: an order with no stored wallet record gets the same refusal when no SWiP (or SBP) payment backs the discount.</summary>
        [Fact]
        public void DiscountPayRefusedForAnOrderWithoutWalletRecord()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                var payment = DiscountPayment(host, order, 30m);
                Assert.Null(host.Storage.GetData(order.Id));
                Assert.Contains("будет удалена", Assert.Throws<PaymentActionFailedException>(() => Pay(host, order, payment)).Message);
            }
        }

        /// <summary>An unknown guest is refused for good (the order stays open for another guest); a 5xx leaves the binding unknown and blocks a new one.</summary>
        [Fact]
        public void BindingRefusedForUnknownCustomerButBlockedAfterServerError()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                SmartWalletClient.CreateOrder(order.Id, host.Cashier, out _, out _, out _, "", false, true);
                var data = host.Storage.GetData(order.Id);
                // The phone is unknown to the server, so the binding is refused and the row is
                // marked rejected.
                Assert.Null(SmartWalletClient.BindCustomer(data.order.Id, null, "79990000001", null, null, out var message));
                Assert.Contains("не зарегистрирован", message);
                Assert.True(data.identity_binding_rejected);
                var phone = JobSetup.Customer(server);
                // After a refusal the same order can still be bound to a known guest.
                Assert.NotNull(SmartWalletClient.BindCustomer(data.order.Id, null, phone, null, null, out message));
                Assert.Equal(phone, (string)server.Order(data.order.Id)["customerId"]);

                var other = host.NewOrder(200m);
                SmartWalletClient.CreateOrder(other.Id, host.Cashier, out _, out _, out _, "", false, true);
                var id = host.Storage.GetData(other.Id).order.Id;
                // One 502 leaves the binding's outcome unknown, so the row is marked pending.
                server.Call("POST", "/test/faults", new { status = 502, count = 1 });
                Assert.Null(SmartWalletClient.BindCustomer(id, null, phone, null, null, out message));
                Assert.True(host.Storage.GetData(other.Id).identity_binding_pending);
                var sent = Requests("/pos-orders/" + id + "/customer-bindings");
                // While the binding is pending a new attempt throws before any request is sent;
                // the request count stays the same.
                Assert.Throws<InvalidOperationException>(() => SmartWalletClient.BindCustomer(id, null, phone, null, null, out message));
                Assert.Equal(sent, Requests("/pos-orders/" + id + "/customer-bindings"));
            }
        }

        /// <summary>A 5xx on the close leaves the order unpaid and its outcome unknown: no second close is sent.</summary>
        [Fact]
        public void ServerErrorOnCloseKeepsOrderUnpaidAndBlocksRepeat()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                var data = JobSetup.CheckedIn(host, order, JobSetup.Customer(server));
                var payment = DiscountPayment(host, order, 30m);
                var close = "/pos-orders/" + data.order.Id + "/actions/mark-as-closed";
                // One 500 on the close makes Pay throw. The order stays NEW and unpaid, with the
                // financial operation marked pending.
                server.Call("POST", "/test/faults", new { status = 500, count = 1 });
                Assert.ThrowsAny<Exception>(() => Pay(host, order, payment));
                Assert.Equal("NEW", (string)server.Order(data.order.Id)["orderStatus"]);
                Assert.NotEqual(OrderStatusEnum.PAID, host.Storage.GetData(order.Id).status);
                Assert.True(host.Storage.GetData(order.Id).financial_operation_pending);

                Assert.ThrowsAny<Exception>(() => Pay(host, order, payment));
                // The second Pay also throws, and only the first close request ever reached the
                // server.
                Assert.Equal(1, Requests(close));
                Assert.Equal("NEW", (string)server.Order(data.order.Id)["orderStatus"]);
            }
        }
    }
}
