/*
 * Runs the SmartWallet SwipClient against the SwipServer replacement shared through the
 * "SwipServer" collection fixture. Tests send requests through the client, then check the server's
 * own view through its /test/ endpoints: the request log, the stored orders, a forced payment and
 * injected faults. All tests share one server process, so every order uses fresh GUIDs to keep the
 * tests independent of each other.
 */
using System;
using System.Linq;
using SmartWallet;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>The wallet client against the wallet service replacement.</summary>
    [Collection("SwipServer")]
    public class SwipClientTests
    {
        private readonly SwipServerFixture server;
        private readonly SwipClient client;

        public SwipClientTests(SwipServerFixture server)
        {
            this.server = server;
            // Points the client at localhost on the fixture's port with the fixture's fixed token,
            // merchant, store and cash.
            client = new SwipClient("localhost", server.Port, null, SwipServerFixture.Token, SwipServerFixture.Merchant,
                SwipServerFixture.Store, SwipServerFixture.Cash, 0, "test");
        }

        /// <summary>
        /// The totals agree with the single purchase line: 150 × 2 = 300.
        /// </summary>
        private static Order NewOrder() => new Order
        {
            MerchantOrderId = Guid.NewGuid().ToString(), Total = 300m, TotalOriginal = 300m,
            Purchases = { new Purchase { Id = Guid.NewGuid().ToString(), ProductId = "A", Name = "Кофе", Price = 150m, Quantity = 2m, Amount = 300m } }
        };

        [Fact]
        public void CreateSendsTheOrderAndRefundReachesThePaidOrder()
        {
            var created = client.CreateOrder(NewOrder(), TimeSpan.FromSeconds(10), false);
            // Takes the last logged request to /orders, which is the one just sent.
            var sent = server.Call("GET", "/test/requests").Last(x => (string)x["path"] == "/orders");
            Assert.Equal("Кофе", (string)Newtonsoft.Json.Linq.JToken.Parse((string)sent["body"])["purchases"][0]["name"]);
            Assert.Equal(300m, (decimal)server.Order(created.Id)["totalOriginal"]);

            // A refund of an unpaid order returns FAIL; after the test endpoint marks the order
            // paid, the same refund succeeds and the server records 300 as refunded.
            Assert.Equal("FAIL", client.Refund(created.Id, 300m).status);
            server.Call("POST", $"/test/orders/{created.Id}/pay", new { method = "app" });
            Assert.Equal("SUCCESS", client.Refund(created.Id, 300m).status);
            Assert.Equal(300m, (decimal)server.Order(created.Id)["refunded"]);
        }

        [Fact]
        public void UnknownCustomerAndOrderReadAsNothing()
        {
            // An unknown customer yields null with a "not found" message, and an unknown order id
            // yields null rather than an exception.
            Assert.Null(client.GetCustomerInfo(null, "79990000000", out var message));
            Assert.Contains("not found", message);
            Assert.Null(client.GetOrder("no-such-order"));
        }

        [Fact]
        public void ServerErrorIsRefusedWithItsDescription()
        {
            // Makes the server answer exactly one following call with status 503.
            server.Call("POST", "/test/faults", new { status = 503, count = 1 });
            // The 503 reaches the caller as InvalidOperationException; the next call succeeds
            // because the fault count was used up, and the order is stored as New.
            Assert.Throws<InvalidOperationException>(() => client.CreateOrder(NewOrder(), TimeSpan.FromSeconds(10), true));
            var created = client.CreateOrder(NewOrder(), TimeSpan.FromSeconds(10), true);
            Assert.Equal(OrderStatus.New, created.OrderStatus);
            Assert.NotNull(server.Order(created.Id));
        }
    }
}
