/*
 * Tests the plug-in's menu jobs (till QR load, QR registration, QR slip printing, attaching a
 * client to an order) against the shared SWiP test server. Each test builds a fresh TestHost,
 * which resets the settings, clears the wallet client's cached QR codes and points the plug-in at
 * the fixture's port. Jobs run either through TestHost.Call, which finds the member by name and
 * argument count, or through the plug-in's public methods. Queued ViewManager answers play the
 * cashier's choices. Server state is read back or reset through the fixture's /test endpoints.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.Data.View;
using Xunit;

namespace SyleLor.Tests
{
    /// <summary>The plug-in's menu buttons and its till QR start-up load.</summary>
    [Collection("SwipServer")]
    public class MenuJobTests
    {
        /// <summary>
        /// The key the test server files a till's QR under, joined from the fixture's merchant,
        /// store and cash with slashes.
        /// </summary>
        private const string TillCash = SwipServerFixture.Merchant + "/" + SwipServerFixture.Store + "/" + SwipServerFixture.Cash;
        /// <summary>
        /// One server serves every test in the "SwipServer" collection, so its state outlives a
        /// test; hence the fresh GUIDs and the explicit resets below.
        /// </summary>
        private readonly SwipServerFixture server;

        public MenuJobTests(SwipServerFixture server) { this.server = server; }

        /// <summary>
        /// Returns null when the server has no QR entry whose cash matches TillCash, because of
        /// FirstOrDefault and the null-conditional index.
        /// </summary>
        private string ServerQr() => (string)server.Call("GET", "/test/state")["qrs"].FirstOrDefault(x => (string)x["cash"] == TillCash)?["qr"];

        [Fact]
        public void CheckQr_LoadsTheTillQrFromSwipAndKeepsItInTheSettings()
        {
            using (var host = new TestHost(server))
            {
                // A new random QR on each run, so a value left on the shared server cannot make
                // the assertions pass.
                var qr = "https://qr.test/" + Guid.NewGuid().ToString("N");
                SmartWalletClient.Instance.UpdateQr(qr);
                host.Call("CheckQr");
                Assert.Equal(qr, SmartWalletClient.GetQrForPos(null));
                Assert.Equal(qr, Settings.Default.qr);
                Assert.DoesNotContain(host.Host.Messages, m => m.Kind == "warning");
            }
        }

        /// <summary>With several merchants the point of sale's QR is kept in the qrs setting across a restart.</summary>
        [Fact]
        public void CheckQr_MultiMerchantKeepsThePointOfSaleQrAfterARestart()
        {
            using (var host = new TestHost(server))
            {
                // Each per-till list entry has the form "point of sale name|value", which is how
                // the till is matched to its token, merchant, store and cash.
                Settings.Default["use_multimerchants"] = true;
                foreach (var (list, value) in new[] { ("access_tokens", SwipServerFixture.Token), ("merchant_ids", SwipServerFixture.Merchant), ("merchant_stores", SwipServerFixture.Store), ("merchant_cashes", SwipServerFixture.Cash) })
                    ((System.Collections.Specialized.StringCollection)Settings.Default[list]).Add(host.Pos.Name + "|" + value);
                var qr = "https://qr.test/" + Guid.NewGuid().ToString("N");
                SmartWalletClient.InstancePos(host.Pos.Name).UpdateQr(qr);
                host.Call("CheckQr");
                // Rereads the stored settings, so the assertion checks what was saved rather than
                // what is held in memory; this stands in for a restart.
                Settings.Default.Reload();
                // The qrs setting is a comma-separated list of "name|qr" pairs.
                Assert.Contains(host.Pos.Name + "|" + qr, Settings.Default.qrs.Split(','));
            }
        }

        [Fact]
        public void CheckQr_WithoutAnyQrWarnsThatTheQrMustBeBoundAgain()
        {
            // Empties the server, so CheckQr finds no QR, and the new TestHost has cleared the
            // client's cached QR codes.
            server.Call("POST", "/test/reset");
            using (var host = new TestHost(server))
            {
                host.Call("CheckQr");
                Assert.Contains(host.Host.Messages, m => m.Kind == "warning" && m.Message == "SWiP: Необходимо выполнить перепривязку QR кода");
            }
        }

        /// <summary>A point of sale without its own SWiP settings stops the plug-in (after the client's one-minute pause).</summary>
        [Fact]
        public void CheckQr_PointOfSaleWithoutSettingsShutsThePlugInDown()
        {
            using (var host = new TestHost(server))
            {
                // TestHost leaves the per-till lists empty, so this till has no SWiP settings of
                // its own.
                Settings.Default["use_multimerchants"] = true;
                host.Call("CheckQr");
                Assert.Equal("Нет настроек для точки оплаты: Касса 1", host.Host.ShutdownReason);
            }
        }

        [Fact]
        public void ReadNumberQr_RegistersPrefixAndCodeWithSwip()
        {
            using (var host = new TestHost(server))
            {
                Settings.Default["QRCodePrefix"] = "https://qr.test/cash/";
                // Next's upper bound is exclusive, so the code is a six-digit number from 100000
                // to 999998.
                var code = new Random().Next(100000, 999999);
                var view = new ViewManager();
                // The queued answer stands in for the number the cashier types.
                view.Answers.Enqueue(new NumberInputDialogResult(code));
                host.Plugin.ReadNumberQr(view, new ReceiptPrinter());
                Assert.Equal("https://qr.test/cash/" + code, ServerQr());
                Assert.Contains(host.Host.Messages, m => m.Kind == "notification" && m.Message == $"QR https://qr.test/cash/{code} успешно зарегистрирован.");
            }
        }

        [Fact]
        public void ReadNumberQr_CancelledOrRefusedBySwip_ReportsNoRegistration()
        {
            using (var host = new TestHost(server))
            {
                var before = ServerQr();
                // No answer is queued, so this call plays a cancelled input.
                host.Plugin.ReadNumberQr(new ViewManager(), new ReceiptPrinter());
                var view = new ViewManager();
                view.Answers.Enqueue(new NumberInputDialogResult(7));
                // Makes the server answer the next request with status 500, so the registration of
                // 7 is refused.
                server.Call("POST", "/test/faults", new { status = 500, count = 1 });
                host.Plugin.ReadNumberQr(view, new ReceiptPrinter());
                Assert.Equal(before, ServerQr());
                Assert.DoesNotContain(host.Host.Messages, m => m.Kind == "notification");
            }
        }

        [Fact]
        public void PrintCashQr_PrintsTheTillQrSlip()
        {
            using (var host = new TestHost(server))
            {
                // The size is copied into the slip's qrcode element as its size attribute.
                Settings.Default["qrSize"] = "6";
                var qr = "https://qr.test/" + Guid.NewGuid().ToString("N");
                SmartWalletClient.Instance.UpdateQr(qr);
                host.Call("CheckQr");
                var printer = new ReceiptPrinter();
                host.Plugin.PrintCashQr(new ViewManager(), printer);
                // Fails unless exactly one slip was printed.
                var doc = Assert.Single(printer.Printed).Doc;
                Assert.Equal("Считайте данный QR код для получения заказа", doc.Element("center").Value);
                Assert.Equal(qr, doc.Element("qrcode").Value);
                Assert.Equal("6", (string)doc.Element("qrcode").Attribute("size"));
            }
        }

        [Fact]
        public void PrintCashQr_MultiMerchantWithoutAChosenPointOfSale_PrintsNothing()
        {
            using (var host = new TestHost(server))
            {
                Settings.Default["use_multimerchants"] = true;
                var printer = new ReceiptPrinter();
                // No answer is queued, so the chooser is shown but no point of sale is picked.
                var view = new ViewManager();
                host.Plugin.PrintCashQr(view, printer);
                Assert.Contains("chooser: Выберите точку продажи: Касса 1", view.Shown);
                Assert.Empty(printer.Printed);
            }
        }

        [Fact]
        public void AddClient_AttachesTheChosenClientToTheChosenOpenOrder()
        {
            using (var host = new TestHost(server))
            {
                host.Host.Clients.AddRange(new[] { new Client { Name = "Анна" }, new Client { Name = "Борис" } });
                host.NewOrder(status: OrderStatus.Closed);
                var open = host.NewOrder();
                var view = new ViewManager();
                // The first answer picks the client at index 1 (Борис), the second the order at
                // index 0.
                view.Answers.Enqueue(1);
                view.Answers.Enqueue(0);
                host.Call("AddClient", view, new ReceiptPrinter());
                // The order chooser lists only the open order's number; the closed order is left
                // out.
                Assert.Equal("chooser: Выберите заказ: " + open.Number, view.Shown[1]);
                Assert.Equal(new[] { host.Host.Clients[1].Id }, open.CustomerIds);
                Assert.All(host.Host.Orders.Where(x => x != open), x => Assert.Empty(x.CustomerIds));
            }
        }
    }
}
