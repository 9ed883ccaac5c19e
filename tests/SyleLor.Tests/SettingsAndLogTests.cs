/*
 * Checks how wallet credentials are chosen per point of sale from settings, and that log output
 * keeps order ids and customer data out. Both tests run inside a TestHost, whose Host.Log.Lines
 * collects the lines the plugin logger writes.
 */
using System.Collections.Specialized;
using System.Linq;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using Xunit;

namespace SyleLor.Tests
{
    public class SettingsAndLogTests
    {
        [Fact]
        public void MultiMerchantRouteTakesThePointOfSalesCredentials()
        {
            using (new TestHost())
            {
                var settings = Settings.Default;
                // With multi-merchant mode on, PrepareRoute looks credentials up by point-of-sale
                // name.
                settings["use_multimerchants"] = true;
                // Each setting holds "name|value" entries: the first entry gets the value with 2
                // turned into 1 (m1, s1, c1, t1), the second gets the value itself under a name
                // with extra spaces and different letter case.
                foreach (var (name, value) in new[] { ("merchant_ids", "m2"), ("merchant_stores", "s2"), ("merchant_cashes", "c2"), ("access_tokens", "t2") })
                    settings[name] = new StringCollection { "Касса 1|" + value.Replace('2', '1'), " касса 2 |" + value };
                // Matching "Касса 2" to " касса 2 " shows that the lookup ignores surrounding
                // spaces and letter case.
                var route = SmartWalletClient.PrepareRoute("Касса 2");
                Assert.Equal(new[] { "m2", "s2", "c2", "t2" }, new[] { route.Merchant, route.Store, route.Cash, route.Token });
                // An unlisted name gives a route with a null Merchant rather than an exception.
                Assert.Null(SmartWalletClient.PrepareRoute("Бар").Merchant);
                settings["use_multimerchants"] = false;
                // With the mode off, the name is ignored and the route carries
                // SwipServerFixture.Merchant.
                Assert.Equal(SwipServerFixture.Merchant, SmartWalletClient.PrepareRoute("Касса 2").Merchant);
            }
        }

        [Fact]
        public void LogKeepsOrderIdsAndCustomerDataOut()
        {
            using (var host = new TestHost())
            {
                var order = host.NewOrder();
                var logger = new Brarovo.Front.Api.SyleLor.Logger.PluginLogger("SyleLor");
                logger.SignedInfo("Order closed", order, "Test");
                logger.SignedWarn("Bind customer phone 79161234567 failed", "Test");
                var lines = string.Join("\n", host.Host.Log.Lines);
                // Neither the dashed nor the compact N form of the id may appear, and neither may
                // the phone digits.
                Assert.DoesNotContain(order.Id.ToString(), lines);
                Assert.DoesNotContain(order.Id.ToString("N"), lines);
                Assert.DoesNotContain("79161234567", lines);
                // The order is still marked by an "order=" field after the "SyleLor.Test" source
                // prefix.
                Assert.Contains("SyleLor.Test order=", lines);
            }
        }
    }
}
