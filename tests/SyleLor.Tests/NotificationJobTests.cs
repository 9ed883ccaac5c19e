/*
 * Calls the plug-in's host-notification handlers on a TestHost against the shared SWiP test
 * server. The handlers covered are bill-cheque printing, storno, bill before printing, cheque
 * validation and order split. The helpers build a pre-bill SWiP order through the plug-in's own
 * client and, where needed, mark it paid in the app and close it. Faults queued on the server
 * simulate refusals, and the local store is read back to check what each handler persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>The plug-in's handlers of host notifications.</summary>
    [Collection("SwipServer")]
    public class NotificationJobTests
    {
        private readonly SwipServerFixture server;

        public NotificationJobTests(SwipServerFixture server) { this.server = server; }

        /// <summary>The pre-bill SWiP order, created by the plug-in's own call, as the bill cheque does it.</summary>
        private static string Precheck(TestHost host, Order order)
        {
            // Throws with the client's error text when no stored row or SWiP order id came back.
            SmartWalletClient.CreateOrder(order.Id, order.Cashier, out var error, out _, out _, "", true, false);
            return host.Storage.GetData(order.Id)?.order?.Id ?? throw new InvalidOperationException(error);
        }

        /// <summary>
        /// Sends the storno notification as a tuple of the order, a fresh operation id and the
        /// cashier.
        /// </summary>
        private static void Storno(TestHost host, Order order) =>
            host.Call("OrderStorned", ((IOrder)order, Guid.NewGuid(), (Brarovo.Front.Api.Data.Security.IUser)host.Cashier));

        [Fact]
        public void BillChequePrinting_AddsThePayByAppQrOfTheNewSwipOrder()
        {
            using (var host = new TestHost(server))
            {
                Settings.Default["SwipPayText"] = "Оплатите в приложении";
                var order = host.NewOrder();
                // The handler returns the cheque extensions; the pay-by-app text and QR sit after
                // the footer.
                var footer = ((ChequeExtensions)host.Call("PrintBillCheque", order.Id)).AfterFooter;
                var stored = host.Storage.GetData(order.Id);
                var swip = server.Order(stored.order.Id);
                Assert.Equal(300m, (decimal)swip["totalOriginal"]);
                Assert.StartsWith("Оплатите в приложении", footer.Value);
                // The printed QR carries the SWiP order's session code.
                Assert.Equal((string)swip["sessionCode"], footer.Descendants("qrcode").Single().Value);
            }
        }

        [Fact]
        public void BillChequePrinting_WithoutQrWhenSwipFailsOrAnotherDiscountBlocks()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                // One 500 makes the order creation fail, so no QR is added and no row is stored.
                server.Call("POST", "/test/faults", new { status = 500, count = 1 });
                Assert.Null(host.Call("PrintBillCheque", order.Id));
                Assert.Null(host.Storage.GetData(order.Id));

                Settings.Default["block_external_discount"] = true;
                // A foreign discount with blocking on stops the SWiP order from being created at
                // all.
                order.AppliedDiscounts.Add(new AppliedDiscountItem { Discount = new DiscountItem { DiscountType = new DiscountType { Name = "Гость" } }, DiscountSum = 30m });
                Assert.Null(host.Call("PrintBillCheque", order.Id));
                Assert.Null(host.Storage.GetData(order.Id));
            }
        }

        /// <summary>The guest paid in the app, the till closed the order, and the plug-in closed the SWiP order with its amount.</summary>
        private string PaidAndClosed(TestHost host, Order order)
        {
            var swipId = Precheck(host, order);
            // The test server marks the SWiP order as paid through the app.
            server.Call("POST", $"/test/orders/{swipId}/pay", new { method = "app" });
            order.Payments.Add(new PaymentItem { Sum = 300m, Type = TestHost.Bonus, Status = PaymentStatus.Processed });
            order.Status = OrderStatus.Closed;
            // Closes the SWiP order at 300, the amount the host order was paid in full.
            FinalOperations.Close(SmartWalletClient.Instance, swipId, 300m);
            return swipId;
        }

        [Fact]
        public void OrderStorned_RefundsThePaidSwipOrderAndMarksItCanceled()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                var swipId = PaidAndClosed(host, order);
                Storno(host, order);
                Assert.Equal(300m, (decimal)server.Order(swipId)["refunded"]);
                // A fresh store reads the persisted status. It is opened last, because opening it
                // stops the host's own store instance.
                Assert.Equal(OrderStatusEnum.CANCELED, new ListStorage<SwipData>("data.json").GetData(order.Id).status);
            }
        }

        [Fact]
        public void OrderStorned_UnpaidSwipOrderIsClosedWithNothing()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                var swipId = Precheck(host, order);
                // The order was paid in cash, so the SWiP order holds no payment to refund.
                order.Payments.Add(new PaymentItem { Sum = 300m, Type = TestHost.CashType, Status = PaymentStatus.Processed });
                order.Status = OrderStatus.Closed;
                Storno(host, order);
                Assert.Equal("CLOSED", (string)server.Order(swipId)["orderStatus"]);
                // An unpaid SWiP order is closed at 0 instead of being refunded.
                Assert.Equal(0m, (decimal)server.Order(swipId)["closeAmount"]);
                Assert.Equal(OrderStatusEnum.CANCELED, host.Storage.GetData(order.Id).status);
            }
        }

        [Fact]
        public void OrderStorned_RefusedRefundStaysOpenForTheRetry()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                var swipId = PaidAndClosed(host, order);
                // One 503 refuses the refund: nothing is refunded and the row is not marked
                // canceled.
                server.Call("POST", "/test/faults", new { status = 503, count = 1 });
                Storno(host, order);
                Assert.Equal(0m, (decimal)server.Order(swipId)["refunded"]);
                Assert.NotEqual(OrderStatusEnum.CANCELED, host.Storage.GetData(order.Id).status);

                // A second storno retries and now refunds the full 300.
                Storno(host, order);
                Assert.Equal(300m, (decimal)server.Order(swipId)["refunded"]);
                Assert.Equal(OrderStatusEnum.CANCELED, host.Storage.GetData(order.Id).status);
            }
        }

        /// <summary>An order whose items go to two points of sale bills, with its prebill group: one SWiP order per point, the guest's discount on the host order.</summary>
        [Fact]
        public void BeforeOrderBill_TwoPointOrderBillsWithItsPrebillGroup()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                var bar = new PointOfSale { Name = "Бар" };
                host.Host.PointsOfSale.Add(bar);
                // A 200 item joins the default one, so the order has one item for each of the two
                // points.
                order.Items.Add(new OrderProductItem { Product = new Product { Name = "Сок", Number = "B1", MeasuringUnit = new MeasuringUnit { Name = "шт" } }, Price = 200m, Amount = 1m });
                // Pairs each item with a point of sale and gives it a cooking place type that only
                // that point serves, so the bill splits by point.
                foreach (var (item, pos) in order.Items.Cast<OrderProductItem>().Zip(new[] { host.Pos, bar }, (item, pos) => (item, pos)))
                {
                    var kitchen = new CookingPlaceType();
                    pos.CookingPlaceTypeIds.Add(kitchen.Id);
                    ((Product)item.Product).CookingPlaceType = kitchen;
                }
                var phone = JobSetup.Customer(server);
                JobSetup.CheckedIn(host, order, phone);
                Settings.Default["use_multimerchants"] = true;
                // Per-point settings are entries of the form "name|value". Both points here get
                // the same merchant, store, cash and token.
                foreach (var (name, value) in new[] { ("merchant_ids", SwipServerFixture.Merchant), ("merchant_stores", SwipServerFixture.Store), ("merchant_cashes", SwipServerFixture.Cash), ("access_tokens", SwipServerFixture.Token) })
                    Settings.Default[name] = new System.Collections.Specialized.StringCollection { host.Pos.Name + "|" + value, bar.Name + "|" + value };

                host.Call("BeforeOrderBill", ((IOrder)order, (Brarovo.Front.Api.Data.Security.IUser)host.Cashier, (IOperationService)host.Host, (IViewManager)new ViewManager()));
                // The parts are the server orders that carry a parent reference and this guest's
                // phone.
                var parts = server.Call("GET", "/test/state")["orders"].Where(x => (string)x["parentOrderRef"] != null && (string)x["phone"] == phone).ToList();
                // Each part's original total matches one item's cost.
                Assert.Equal(order.Items.Select(x => ((OrderProductItem)x).Cost).OrderBy(x => x), parts.Select(x => (decimal)x["totalOriginal"]).OrderBy(x => x));
                // The SWiP discounts of the parts add up to the single discount applied to the
                // host order.
                Assert.Equal(parts.Sum(x => (decimal)x["swipDiscount"]), order.AppliedDiscounts.Single().DiscountSum);
            }
        }

        /// <summary>A waiter order sells once its planned payments cover the loyalty calculation; a short one is refused.</summary>
        [Fact]
        public void BeforeDoCheque_SellsAWaiterOrderOnlyWhenItsPaymentsCoverTheCalculation()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                // A waiter order whose stored calculation totals 300.
                host.Storage.AddData(new SwipData { orderId = order.Id, braratro_waiter = true, manual_response = new SmartWallet.SetWriteoffResponse { id = "w1", total = 300m } }, true);
                var payment = new PaymentItem { Sum = 300m, Type = TestHost.CashType, IsProcessedAsDiscount = true };
                order.Payments.Add(payment);
                // A 300 payment covers the 300 calculation, so validation passes without throwing.
                host.Call("ValidateBeforeDoCheque", order, (IReadOnlyCollection<IPaymentItem>)order.Payments.ToList());

                // At 200 the payment falls short, so the cheque is refused with an outdated-sum
                // message.
                payment.Sum = 200m;
                var refused = Assert.Throws<OperationCanceledException>(() => host.Call("ValidateBeforeDoCheque", order, (IReadOnlyCollection<IPaymentItem>)order.Payments.ToList()));
                Assert.Contains("сумма оплаты устарела", refused.Message);
            }
        }

        /// <summary>A checked-in order split on the edit screen: each child keeps the guest's order as its parent, in the store.</summary>
        [Fact]
        public void OrderSplittedByCashRegisters_KeepsEachChildUnderTheCheckedInParent()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder();
                // The flag is set on the stored row that the check-in returned.
                JobSetup.CheckedIn(host, order, JobSetup.Customer(server)).is_order_edit_screen = true;
                var children = new[] { host.NewOrder(), host.NewOrder() };
                foreach (var child in children) child.ParentOrderId = order.Id;
                host.Call("OrderSplittedByCashRegisters", ((IOrder)order, children.Select(x => x.Id).ToArray(), (Brarovo.Front.Api.Data.Security.IUser)host.Cashier));
                // A fresh store shows the parent links were persisted, not only held in memory.
                var stored = new ListStorage<SwipData>("data.json");
                foreach (var child in children)
                    Assert.Equal(order.Id, stored.GetData(child.Id).parentOrderId);
            }
        }
    }
}
