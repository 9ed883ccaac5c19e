using System;
using Brarovo.Front.Api.Data.Screens;
using Xunit;

namespace SyleLor.Tests
{
    public class ScreenTests
    {
        private sealed class PayScreen : IOrderPayScreen { }
        private sealed class OtherScreen : IScreen { }

        [Fact]
        public void ScreenChangedTracksTheOrderOnThePayScreen()
        {
            using (var host = new TestHost())
            {
                var order = host.NewOrder();
                var plugin = host.Plugin;
                typeof(Brarovo.Front.Api.SyleLor.SyleLor).GetField("editingOrderId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(plugin, (Guid?)order.Id);
                plugin.OnNext(new PayScreen());
                Assert.IsType<PayScreen>(plugin.screen);
                Assert.Equal(order.Id, Editing(plugin));
                plugin.OnNext(new OtherScreen());
                Assert.Null(Editing(plugin));
            }
        }

        private static Guid? Editing(object plugin) => (Guid?)typeof(Brarovo.Front.Api.SyleLor.SyleLor)
            .GetField("editingOrderId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(plugin);
    }
}
