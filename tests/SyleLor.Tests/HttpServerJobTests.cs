/*
 * Starts the plug-in's local HTTP server on a free loopback port and routes every request to the
 * plug-in's own Server_ProcessRequest handler. Each test sends raw HTTP through Send and reads
 * back the status code and the JSON body. The checks cover the check-in route, the payment-limits
 * route and the answers to other requests. Every test instance builds its own host and server, and
 * Dispose tears both down in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>The local HTTP server for the waiter app, wired to Server_ProcessRequest as the constructor wires it.</summary>
    [Collection("SwipServer")]
    public sealed class HttpServerJobTests : IDisposable
    {
        private readonly SwipServerFixture server;
        private readonly TestHost host;
        private readonly HttpServer http = new HttpServer(20);
        private readonly int port;

        public HttpServerJobTests(SwipServerFixture server)
        {
            this.server = server;
            host = new TestHost(server);
            // Port 0 lets the OS choose a free port. The probe is stopped so HttpServer can bind
            // that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Binds the instance method by name to the ProcessRequest event. CreateDelegate throws
            // if no method with this name and an Action<HttpListenerContext> signature exists on
            // the plug-in.
            http.ProcessRequest += (Action<HttpListenerContext>)Delegate.CreateDelegate(typeof(Action<HttpListenerContext>), host.Plugin, "Server_ProcessRequest");
            http.Start(port);
        }

        public void Dispose()
        {
            // The listener stops first, so no request is handled after the host it dispatches into
            // has been disposed.
            http.Stop();
            host.Dispose();
        }

        /// <summary>
        /// HttpWebRequest throws WebException for 4xx and 5xx answers. The handler takes the
        /// response out of the exception so the status can still be read. A failure with no
        /// response at all (refused connection) propagates to the test.
        /// </summary>
        private (int Status, JToken Body) Send(string method, string path, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{port}{path}");
            request.Method = method;
            if (body != null)
            {
                var data = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                // A 204 answer has an empty body, so Body is null rather than a parse error.
                return ((int)response.StatusCode, text.Trim().Length == 0 ? null : JToken.Parse(text));
            }
        }

        /// <summary>POST: the guest's phone or card is kept for the order and the guest attached to it.</summary>
        [Fact]
        public void CheckinRouteKeepsTheGuestForTheOrder()
        {
            var order = host.NewOrder();
            var guest = new Client { Name = "Гость", CardNumber = "1234567" };
            host.Host.Clients.Add(guest);
            // The leading plus is dropped: "+79001234567" is kept as "79001234567", and a client
            // with that phone is attached to the order.
            Assert.Equal(204, Send("POST", $"/orders/{order.Id}/checkin", "{\"Value\":\"+79001234567\"}").Status);
            Assert.Equal("79001234567", host.Storage.GetData(order.Id).phone);
            var client = host.Host.Clients.Single(x => order.CustomerIds.Contains(x.Id));
            Assert.Equal("79001234567", client.Phones.Single().PhoneValue);

            // "1234567" matches the card of the one guest added above. It is kept as wallet_id,
            // the earlier phone is cleared, and that guest joins the order.
            Assert.Equal(204, Send("POST", $"/orders/{order.Id}/checkin", "{\"Value\":\"1234567\"}").Status);
            Assert.Equal("1234567", host.Storage.GetData(order.Id).wallet_id);
            Assert.Null(host.Storage.GetData(order.Id).phone);
            Assert.Contains(guest.Id, order.CustomerIds);
        }

        /// <summary>Check-in POST: a card no single guest holds leaves the guest already kept for the order.</summary>
        [Fact]
        public void CheckinRouteKeepsTheGuestWhenTheCardFindsNone()
        {
            var order = host.NewOrder();
            Assert.Equal(204, Send("POST", $"/orders/{order.Id}/checkin", "{\"Value\":\"+79001234567\"}").Status);
            var kept = host.Storage.GetData(order.Id).client;
            // Two clients share the card, so the lookup finds no single guest.
            host.Host.Clients.Add(new Client { Name = "Гость", CardNumber = "1234567" });
            host.Host.Clients.Add(new Client { Name = "Гость", CardNumber = "1234567" });

            Assert.Equal(204, Send("POST", $"/orders/{order.Id}/checkin", "{\"Value\":\"1234567\"}").Status);
            Assert.Equal("1234567", host.Storage.GetData(order.Id).wallet_id);
            Assert.Equal(kept, host.Storage.GetData(order.Id).client);
            Assert.Contains(kept, order.CustomerIds);
        }

        /// <summary>Payment limits: the limit is the stored calculation's available points, which a guest richer than the order can write off in full; nothing stored or an external discount under the block gives 204.</summary>
        [Fact]
        public void PaymentLimitsRouteAnswersTheGuestsAvailablePoints()
        {
            var order = host.NewOrder(300m);
            var data = JobSetup.CheckedIn(host, order, JobSetup.Customer(server, points: 1000));
            var reply = Send("GET", $"/orders/{order.Id}/paymentLimits");
            Assert.Equal(200, reply.Status);
            var limit = (int)reply.Body["limit"];
            // The guest's 1000 points exceed the order, so the limit equals the SWiP order's
            // total. Writing that whole limit off then succeeds.
            Assert.Equal((decimal)server.Order(data.order.Id)["total"], limit);
            Assert.NotNull(SmartWalletClient.SetWriteOiffAmount(data.order.Id, limit, null, out _));
            Assert.Equal(limit, (int)server.Order(data.order.Id)["pointsUsed"]);

            // A fresh order has no stored calculation, so the route answers 204.
            Assert.Equal(204, Send("GET", $"/orders/{host.NewOrder().Id}/paymentLimits").Status);

            // With blocking on, an external discount on the order makes the route answer 204 even
            // though a calculation is stored.
            Settings.Default["block_external_discount"] = true;
            host.Host.AddFlexibleSumDiscount(15m, new DiscountType { Name = "Акция" }, order, host.Host.GetDefaultCredentials());
            Assert.Equal(204, Send("GET", $"/orders/{order.Id}/paymentLimits").Status);
        }

        /// <summary>Unknown commands answer 400, other paths and methods 204, a failing request 500.</summary>
        [Fact]
        public void OtherRequestsAnswer400Or204AndFailures500()
        {
            var order = host.NewOrder();
            // An order path without a known command answers 400 with a message. So does the
            // unknown "balance" command.
            var bad = Send("GET", $"/orders/{order.Id}");
            Assert.Equal(400, bad.Status);
            Assert.Equal("Неизвестная команда", (string)bad.Body["message"]);
            Assert.Equal(400, Send("GET", $"/orders/{order.Id}/balance").Status);
            Assert.Equal(204, Send("GET", "/status").Status);
            Assert.Equal(204, Send("PUT", $"/orders/{order.Id}/checkin", "{}").Status);
            // The segment that is not a GUID makes the request fail, which the server answers with
            // 500.
            Assert.Equal(500, Send("GET", "/orders/not-a-guid/paymentLimits").Status);
            // None of these requests created a stored row for the order.
            Assert.Null(host.Storage.GetData(order.Id));
        }
    }
}
