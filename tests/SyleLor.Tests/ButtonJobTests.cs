/*
 * Drives the order-edit detach button against the shared SWiP test server. A checked-in order
 * carrying a 30 discount is detached by the recovered-cashier exit when one is pending, otherwise
 * by CheckinPrepaymentDetach.Exit. The test then checks that the discount, the stored row and the
 * SWiP binding are gone, and that the cashier-freedom record and the screen message are left
 * behind.
 */
using System.IO;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor.Host;
using Xunit;

namespace SyleLor.Tests
{
    [Collection("SwipServer")]
    public class ButtonJobTests
    {
        private readonly SwipServerFixture server;
        public ButtonJobTests(SwipServerFixture server) { this.server = server; }

        /// <summary>"Удалить расчёт SWiP" on the order edit screen, as CashierFreedom.RegisterButtons wires it.</summary>
        [Fact]
        public void DetachButtonRemovesTheSwipCalculationFromTheOrder()
        {
            using (var host = new TestHost(server))
            {
                var order = host.NewOrder(300m);
                JobSetup.CheckedIn(host, order, JobSetup.Customer(server));
                host.Host.AddFlexibleSumDiscount(30m, TestHost.DiscountType, order, host.Host.GetDefaultCredentials());
                var view = new ViewManager();

                // A false result means no pending recovered exit was taken, so the ordinary detach
                // runs; the asserts below hold whichever path ran.
                if (!Brarovo.Front.Api.SyleLor.SyleLor.TryExitPendingRecoveredCashier(order.Id, host.Host, view, order))
                    CheckinPrepaymentDetach.Exit(order.Id, host.Host, view, true);

                Assert.Empty(order.AppliedDiscounts);
                // 300 again shows that removing the 30 discount restored the full sum.
                Assert.Equal(300m, order.ResultSum);
                Assert.Null(host.Storage.GetData(order.Id));
                Assert.True(CheckinPrepaymentDetach.IsDetached(order.Id));
                Assert.True(File.Exists(Path.Combine(host.DataDir, "cashier-freedom-v1", order.Id.ToString("N") + ".json")));
                Assert.Contains(view.Shown, x => x.StartsWith("ok: SWiP: Чек отвязан от SWiP"));
            }
        }
    }
}
