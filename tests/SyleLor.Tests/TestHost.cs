using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleLor.Tests
{
    /// <summary>
    /// Does what the plug-in's constructor does before a job, behind the licence gate: an in-memory
    /// host with its data directory, the settings pointed at the wallet service replacement, the
    /// order store, and a plug-in instance with the fields the constructor sets.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        // The plug-in caches its payment types in static fields, so every host gets the same ones.
        internal static readonly PaymentType Bonus = new PaymentType { Name = "SWiP", PaymentSystemKey = "Swip", Kind = PaymentTypeKind.Cashless };
        internal static readonly PaymentType Sbp = new PaymentType { Name = "SWiP СБП", PaymentSystemKey = "SwipSBP", Kind = PaymentTypeKind.Cashless };
        internal static readonly PaymentType Discount = new PaymentType { Name = "SWiP скидка", PaymentSystemKey = "SwipDiscount", Kind = PaymentTypeKind.Cashless };
        internal static readonly PaymentType CashType = new PaymentType { Name = "Наличные", Code = "CASH", Kind = PaymentTypeKind.Cash };
        internal static readonly DiscountType DiscountType = new DiscountType { Name = "SWiP", FullName = "SWiP", CanApplySelectively = true, DiscountByFlexibleSum = true };

        internal readonly string DataDir = Path.Combine(Path.GetTempPath(), "sylelor-tests-" + Guid.NewGuid().ToString("N"));
        internal readonly InMemoryHost Host;
        internal readonly User Cashier = new User { Name = "Кассир", Pin = "1111" };
        internal readonly PointOfSale Pos = new PointOfSale { Name = "Касса 1" };
        private Brarovo.Front.Api.SyleLor.SyleLor plugin;

        internal TestHost(SwipServerFixture server = null)
        {
            Host = new InMemoryHost(DataDir);
            Host.PaymentTypes.AddRange(new[] { Bonus, Sbp, Discount, CashType });
            Host.DiscountTypes.Add(DiscountType);
            Host.Users.Add(Cashier);
            Host.DefaultUser = Cashier;
            Host.PointsOfSale.Add(Pos);
            InMemoryHost.Current = Host;
            var settings = Settings.Default;
            settings.Reset();
            settings["Host"] = "localhost";
            settings["Port"] = server?.Port ?? 1;
            settings["AccessToken"] = SwipServerFixture.Token;
            settings["MerchantId"] = SwipServerFixture.Merchant;
            settings["MerchantStore"] = SwipServerFixture.Store;
            settings["MerchantCash"] = SwipServerFixture.Cash;
            settings["discount_type"] = DiscountType.Name;
            settings["merchant_name"] = "SWiP";
            foreach (var list in new[] { "access_tokens", "merchant_ids", "merchant_stores", "merchant_cashes" }) settings[list] = new System.Collections.Specialized.StringCollection();
            Brarovo.Front.Api.SyleLor.SyleLor.Storage = new ListStorage<SwipData>("data.json");
            // The class makes its list of SWiP payment type ids once, on first use; make it as under a host with these types.
            var swipTypes = (System.Collections.Generic.List<Guid>)typeof(Brarovo.Front.Api.SyleLor.SyleLor).GetField("_swipTypeGuids", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            swipTypes.Clear();
            swipTypes.AddRange(new[] { Bonus.Id, Sbp.Id, Discount.Id });
            // The wallet clients and till QR codes are process-wide caches: start each host without them.
            foreach (var name in new[] { "_service", "_services", "_qr", "_qrs" })
            {
                var field = typeof(SmartWalletClient).GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field.GetValue(null) is System.Collections.IDictionary cache) cache.Clear(); else field.SetValue(null, null);
            }
        }

        internal ListStorage<SwipData> Storage => Brarovo.Front.Api.SyleLor.SyleLor.Storage;

        /// <summary>The plug-in made without its constructor, with the fields the constructor sets.</summary>
        internal Brarovo.Front.Api.SyleLor.SyleLor Plugin
        {
            get
            {
                if (plugin != null) return plugin;
                plugin = (Brarovo.Front.Api.SyleLor.SyleLor)FormatterServices.GetUninitializedObject(typeof(Brarovo.Front.Api.SyleLor.SyleLor));
                var recovery = new Brarovo.Front.Api.SyleLor.Host.LocalRecoveryCoordinator(DataDir);
                Set("subscriptions", new System.Collections.Generic.Stack<IDisposable>());
                Set("localRecovery", recovery);
                foreach (var name in new[] { "blocking", "closed", "deleted", "canceled" })
                    Set(name == "blocking" ? "blockingOrders" : "_" + name + "Orders", recovery.Queue(name));
                return plugin;
            }
        }

        private void Set(string field, object value) =>
            typeof(Brarovo.Front.Api.SyleLor.SyleLor).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(plugin, value);

        /// <summary>Calls a member of the plug-in as the host's subscription would.</summary>
        internal object Call(string method, params object[] args)
        {
            var target = typeof(Brarovo.Front.Api.SyleLor.SyleLor).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            try { return target.Invoke(target.IsStatic ? null : Plugin, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>A host order at a table with one product line, as the plug-in's order model needs.</summary>
        internal Order NewOrder(decimal price = 300m, decimal amount = 1m, OrderStatus status = OrderStatus.New)
        {
            var order = new Order { Number = Host.Orders.Count + 1, Status = status, Cashier = Cashier, Waiter = Cashier };
            order.Tables.Add(new Table { Number = 1, RestaurantSection = new RestaurantSection() });
            order.Items.Add(new OrderProductItem { Product = new Product { Name = "Кофе", Number = "A1", MeasuringUnit = new MeasuringUnit { Name = "шт" } }, Price = price, Amount = amount });
            Host.Orders.Add(order);
            return order;
        }

        public void Dispose()
        {
            if (plugin != null) ((IDisposable)typeof(Brarovo.Front.Api.SyleLor.SyleLor).GetField("localRecovery", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin)).Dispose();
            InMemoryHost.Current = new InMemoryHost(Path.Combine(Path.GetTempPath(), "Brarovo.Front.Api.StandIn"));
            try { Directory.Delete(DataDir, true); } catch { }
        }
    }
}
