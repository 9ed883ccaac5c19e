/*
 * Links host orders (IOrder) to remote orders reached through SW.SwipClient, keeping one SwipData
 * entry per host order in the static Storage. The constructor wires host notifications, payment
 * processors, menu buttons, an optional HTTP listener and, on the main terminal only, three
 * timers. Payment-screen, bill and check-in hooks create, check or discard remote orders. The
 * timer callbacks poll remote state, mirror it into host payment items through SetType, and then
 * pay or fiscalize the host order. Stored entries move between NEW, CASH, PAID, PAID_NOT_CLOSED
 * and CANCELED along these paths, and failed automatic payments are handed to a background loop
 * through blockingOrders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reactive.Linq;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;

using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Data.View.Selectors;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.SyleLor.Logger;

using SW = SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    [PluginLicenseModuleId(21019218)]
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
        /// <summary>
        /// Static so that the static helpers (SetType, CloseOrDeleteSwipOrderInternal,
        /// HandleException and others) log through the same instance as the instance handlers.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("SyleLor");        

        public static readonly ConcurrentDictionary<Guid, bool> autoPayOrders = new ConcurrentDictionary<Guid, bool>();
        public static readonly ConcurrentDictionary<Guid, bool> autoFiscalOrders = new ConcurrentDictionary<Guid, bool>();
        /// <summary>
        /// Orders watched by TimeoutCallback, keyed by host order id. Item1 is the UTC time the
        /// entry was stored, Item2 the remote status seen at that time, and Item3 whether the host
        /// order was already fiscalized. PrintBillCheque and HandleException add entries.
        /// TimeoutCallback removes finished ones, and ClearOrders empties the dictionary when the
        /// cafe session closes.
        /// </summary>
        public static readonly ConcurrentDictionary<Guid, (DateTime, SmartWallet.OrderStatus, bool)> _orders = new ConcurrentDictionary<Guid, (DateTime, SmartWallet.OrderStatus, bool)>();
        /// <summary>
        /// The constructor pushes every subscription and registration here, and Dispose pops them,
        /// so they are released in reverse order of creation.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Queue of host order ids whose automatic payment failed in StateCallback. The loop
        /// started by HandleBlockingOrders consumes the ids one at a time, and StateCallback skips
        /// any id that is still queued.
        /// </summary>
        private BlockingCollection<Guid> blockingOrders = new BlockingCollection<Guid>();
        private readonly BlockingCollection<Guid> _closedOrders = new BlockingCollection<Guid>();
        private readonly BlockingCollection<Guid> _deletedOrders = new BlockingCollection<Guid>();
        /// <summary>
        /// Replaced with a fresh empty bag, rather than emptied, when the cafe session closes.
        /// </summary>
        private ConcurrentBag<Guid> _handledDeletedOrders = new ConcurrentBag<Guid>();
        private readonly BlockingCollection<Guid> _canceledOrders = new BlockingCollection<Guid>();
        /// <summary>
        /// Period of TimeoutCallback. The timer first fires immediately and then once per hour.
        /// </summary>
        private readonly TimeSpan _checkInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Age after which an unchanged _orders entry counts as stuck. An entry stored at time T
        /// with status Open that is still Open at T plus 10 hours or later is reset by
        /// TimeoutCallback.
        /// </summary>
        private readonly TimeSpan _problemThreshold = TimeSpan.FromHours(10);

        private static IPaymentType _bonus;
        /// <summary>
        /// Lazily cached lookup by payment type name. While no active type has that name,
        /// FirstOrDefault yields null, nothing is cached and every access queries the host again.
        /// SetType returns early on a null type.
        /// </summary>
        public static IPaymentType Bonus => _bonus ?? (_bonus = PluginContext.Operations.GetActivePaymentTypes("Swip").FirstOrDefault());

        private static IPaymentType _sbp;
        /// <summary>
        /// Same lazy lookup as Bonus, for the SBP payment type name. Only used for SBP payments
        /// when use_sbp_payment_type is set.
        /// </summary>
        public static IPaymentType SBP => _sbp ?? (_sbp = PluginContext.Operations.GetActivePaymentTypes("SwipSBP").FirstOrDefault());

        private static IPaymentType _discount;
        /// <summary>
        /// Same lazy lookup as Bonus, for the discount payment type name. NavigateToPaymentScreen
        /// stops early when this is null.
        /// </summary>
        public static IPaymentType Discount => _discount ?? (_discount = PluginContext.Operations.GetActivePaymentTypes("SwipDiscount").FirstOrDefault());

        /// <summary>
        /// The constructor fills this with the main, discount and SBP processors, in that order. It
        /// is static, so each construction replaces the whole list.
        /// </summary>
        public static List<IPaymentProcessor> Processors;

        /// <summary>
        /// Split bookkeeping filled by OrderSplittedByCashRegisters. SplittedOrders maps a parent
        /// order id to its child ids, and SplittedChildOrders maps each child back to its parent.
        /// NavigateToPaymentScreen needs both before it applies a manual discount. All four split
        /// collections are emptied when the cafe session closes.
        /// </summary>
        public static ConcurrentDictionary<Guid, HashSet<Guid>> SplittedOrders = new ConcurrentDictionary<Guid, HashSet<Guid>>();
        public static HashSet<Guid> MultiBindedOrders = new HashSet<Guid>();
        public static HashSet<Guid> SplitHandledOrders = new HashSet<Guid>();
        public static ConcurrentDictionary<Guid, Guid> SplittedChildOrders = new ConcurrentDictionary<Guid, Guid>();

        public static object lockobj = new object();

        /// <summary>
        /// Host order id checked by the pollers. When it equals the order they are about to pay and
        /// the payment screen is shown, they throw AlreadyInUseCustomException instead of calling
        /// PayOrder.
        /// </summary>
        private Guid? editingOrderId = null;

        /// <summary>
        /// Taken by TimeoutCallback so that overlapping timer ticks run one after another over
        /// _orders.
        /// </summary>
        private object timeoutCallbackSync = new object();

        public SwipPaymentProcessor swipPaymentSystem;
        /// <summary>
        /// Shared store of SwipData entries keyed by host order id, read and written by every
        /// handler and timer. Each constructor call recreates it over the "data.json" file.
        /// </summary>
        public static ListStorage<SwipData> Storage { get; set; }
        /// <summary>
        /// The timers are created only on the main terminal, so these fields stay null elsewhere;
        /// Dispose uses ?. on them for that reason.
        /// </summary>
        private Timer stateTimer;
        private Timer timeoutTimer;
        private Timer fastfoodTimer;

        /// <summary>
        /// Guards StateCallback against overlapping ticks. CheckClosedOrder also takes it,
        /// blocking, so an order-close check waits for a running state pass to finish.
        /// </summary>
        private object monitor_lock_object = new object();
        /// <summary>
        /// Same overlap guard, used only by FastfoodTimerCallback.
        /// </summary>
        private object fastfood_lock_object = new object();

        /// <summary>
        /// Ids of the three plugin payment types, evaluated once when the type is initialized. A
        /// type missing at that moment is recorded as Guid.Empty and is not picked up later.
        /// TimeoutCallback uses this list to find the payment items it deletes.
        /// </summary>
        private static readonly List<Guid> _swipTypeGuids = new List<Guid>() { Bonus?.Id ?? Guid.Empty, SBP?.Id ?? Guid.Empty, Discount?.Id ?? Guid.Empty };

        /// <summary>
        /// Static, and replaced by every constructor call.
        /// </summary>
        public static Clicker clicker = null;

        /// <summary>
        /// Created only when payment-system registration is enabled and server_port is positive;
        /// otherwise it stays null.
        /// </summary>
        private HttpServer server;

        /// <summary>
        /// Builds shared state first (Clicker, Storage, processors), so handlers subscribed later
        /// find it in place, then wires host notifications. Payment systems, cheque hooks, the HTTP
        /// server, menu buttons and BeforeOrderBill are registered only with RegisterPaymentSystem
        /// set. The order-change and payment hooks, the Sync operation, the blocking-order loop and
        /// the main-terminal timers are set up either way. A LicenseRestrictionException or
        /// PaymentSystemRegistrationException shuts the plugin down; subscriptions pushed before
        /// the failure stay on the stack for Dispose.
        /// </summary>
        public SyleLor()
        {
            clicker = new Clicker();
            subscriptions = new Stack<IDisposable>();

            // Must exist before any handler below can fire, since nearly every handler reads or
            // writes Storage.
            Storage = new ListStorage<SwipData>("data.json");
            swipPaymentSystem = new SwipPaymentProcessor();
            Processors = new List<IPaymentProcessor>();

            subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));

            HandleCanceledOrder();
            HandleDeletedOrder();
            HandleClosedOrders();

            var dt = new SwipDiscountPaymentProcessor();
            var sp = new SwipSbpPaymentProcessor();

            // The same processor instances are added here and registered with the host further
            // down, so both share any state the processors hold.
            Processors.Add(swipPaymentSystem);
            Processors.Add(dt);
            Processors.Add(sp);

            _logger.SignedInfo("SyleLor Payment Type Initialization started.");
            // Shown by the version menu button.
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The assignment replaces the whole process-wide protocol set with TLS 1.2 alone. It
            // therefore affects every ServicePointManager-based connection in the host process,
            // not only this plugin's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Saves the session's responsible manager as user_id. A session without a manager is
            // logged and leaves the previously saved id in place.
            subscriptions.Push(PluginContext.Notifications.CafeSessionChanged.Subscribe(a =>
            {
                var user = a.Entity.ResponsibleManager;
                _logger.SignedInfo($"User {user?.Name} (id:{user?.Id})", "CafeSessionChanged");
                if (user is null) return;
                Properties.Settings.Default.user_id = user.Id;
                Properties.Settings.Default.Save();
            }));

            subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters));

            // Each opened session whose user has a role named like the cashier_role setting
            // (compared in lower case) overwrites user_id and saves. If one batch holds several
            // such users, the last one wins. Closed sessions change nothing.
            subscriptions.Push(PluginContext.Notifications.UserSessionChanged.Subscribe(ctx =>
            {
                foreach (var user in ctx)
                {
                    _logger.SignedInfo($"User {user.Name} session is open: {user.IsSessionOpen}", "UserSessionChanged");
                    if (user.IsSessionOpen)
                    {
                        if (user.GetUserRoles().Any(x => x.Name.ToLower() == Properties.Settings.Default.cashier_role.ToLower()))
                        {
                            _logger.SignedInfo("Current user (" + user.Name + ") is cashier", "UserSessionChanged");
                            Properties.Settings.Default.user_id = user.Id;
                            Properties.Settings.Default.Save();
                        }
                    }
                }
            }));

            try
            {
                // Must run before anything that shows WaitWindow or CardWindow through
                // Application.Current.Dispatcher, because it starts a dispatcher thread when the
                // host has none.
                InitializeUiDispatcher();
                subscriptions.Push(PluginContext.Notifications.BeforePaymentAdded.Subscribe(BeforePaymentAdded));

                // Everything in this block runs only with RegisterPaymentSystem enabled.
                if (Properties.Settings.Default.RegisterPaymentSystem)
                {
                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(swipPaymentSystem));
                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(dt));
                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(sp));
                    subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(PrintBillCheque));
                    subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashCheque));
                    subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
                    // ClearOrders must run before Storage.RemoveAllData. It reads each entry's pos
                    // and remote order id to close the remote orders, and that data is gone after
                    // RemoveAllData.
                    subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe((ctx) =>
                    {
                        ClearOrders();

                        _logger.SignedInfo("Remove all data", "CafeSessionClosing");
                        Storage.RemoveAllData();
                        _handledDeletedOrders = new ConcurrentBag<Guid>();
                        MultiBindedOrders.Clear();
                        SplitHandledOrders.Clear();
                        SplittedOrders.Clear();
                        SplittedChildOrders.Clear();
                    }));

                    // The listener starts only for a positive port; zero or a negative value
                    // leaves server null. Requests are dispatched to Server_ProcessRequest.
                    if (Properties.Settings.Default.server_port > 0)
                    {
                        server = new HttpServer(20);
                        server.ProcessRequest += Server_ProcessRequest;
                        server.Start(Properties.Settings.Default.server_port);
                        if (Bonus != null)
                        {
                            PluginContext.Log.Info(Bonus.Name + " (" + Bonus.Id.ToString() + ")");
                        }
                    }

                    // This instance receives screen changes through its IObserver<IScreen>
                    // implementation. The pollers read the screen property to tell whether the
                    // payment screen is open.
                    subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                    subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(OrderStorned));
                    // Delivered through this instance's IObserver<(IOrder, IUser)> implementation.
                    subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(this));

                    // Each menu callback receives a tuple with the view manager as its first item
                    // and the receipt printer as its second. These are passed on to PrintCashQr,
                    // ReadQr, ReadNumberQr and AddClient. Captions embed the merchant_name setting
                    // as read at construction.
                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Распечатать " + Properties.Settings.Default.merchant_name + " QR код для кассы", ctx =>
                    {
                        PrintCashQr(ctx.Item1, ctx.Item2);
                    }));

                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Считать " + Properties.Settings.Default.merchant_name + " QR код сканером", ctx =>
                    {
                        ReadQr(ctx.Item1, ctx.Item2);
                    }));

                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Считать " + Properties.Settings.Default.merchant_name + " QR код вручную", ctx =>
                    {
                        ReadNumberQr(ctx.Item1, ctx.Item2);
                    }));

                    // In multi-merchant mode the cashier picks a point of sale, and cancelling the
                    // chooser shows nothing. In single mode the QR stored under the null key is
                    // shown.
                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Показать " + Properties.Settings.Default.merchant_name + " QR код", ctx =>
                    {
                        if (Properties.Settings.Default.use_multimerchants)
                        {
                            var posses = PluginContext.Operations.GetHostTerminalPointsOfSale();
                            var pos = ctx.Item1.ShowChooserPopup("Выберите точку продажи", posses.ToList(), a => a.Name);
                            if (pos != null)
                            {
                                PluginContext.Operations.AddNotificationMessage("QR Code: " + SmartWalletClient.GetQrForPos(pos.Name), Properties.Settings.Default.merchant_name);
                                return;
                            }
                        }
                        else
                        {
                            PluginContext.Operations.AddNotificationMessage("QR Code: " + SmartWalletClient.GetQrForPos(null), Properties.Settings.Default.merchant_name);
                        }
                    }));

                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(Properties.Settings.Default.merchant_name + ": показать версию", ctx =>
                    {
                        PluginContext.Operations.AddNotificationMessage(Properties.Settings.Default.merchant_name + ": " + Version, $"{Properties.Settings.Default.merchant_name}");
                    }));

                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu(Properties.Settings.Default.merchant_name + ": привязать клиента", ctx =>
                    {
                        AddClient(ctx.Item1, ctx.Item2);
                    }));

                    // Lets BeforeOrderBill split an order between cash registers before its bill
                    // is produced.
                    subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill));
                }

                // Started whatever the RegisterPaymentSystem setting is, so ids queued by
                // StateCallback are always consumed.
                HandleBlockingOrders();

                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.BeforeProceedOrderPayment.Subscribe(BeforeProceedOrderPayment));

                // External Sync operation for other terminals. Item1 is a SwipData JSON payload
                // and Item4 the sending terminal's id. The entry for the payload's orderId is
                // removed and re-added, so the store keeps one entry per order. The caller always
                // receives an empty string.
                subscriptions.Push(
                    PluginContext.Operations.RegisterExternalOperation<string, string>("Brarovo.Front.Api.SyleLor", "Sync", a =>
                    {
                        var terminal = PluginContext.Operations.GetTerminalById(a.Item4);
                        _logger.SignedInfo("Got data from " + terminal.Name + ": " + a.Item1, "Sync");
                        var data = JsonConvert.DeserializeObject<SwipData>(a.Item1);
                        Storage.RemoveData(data.orderId);
                        Storage.AddData(data, false);

                        return "";
                    }));

                // Only the main terminal polls remote orders, so payment and closing happen from
                // one terminal. The state and fast-food timers first fire after one interval; the
                // timeout timer fires at once.
                if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    _logger.SignedInfo("Start callback");
                    stateTimer = new Timer(StateCallback, null, Properties.Settings.Default.interval, Properties.Settings.Default.interval);
                    timeoutTimer = new Timer(TimeoutCallback, null, TimeSpan.Zero, _checkInterval);
                    fastfoodTimer = new Timer(FastfoodTimerCallback, null, Properties.Settings.Default.interval, Properties.Settings.Default.interval);
                }

                // Every point of sale of this terminal must have a client. The first one without
                // settings shuts the plugin down, and the return skips CheckQr.
                if (Properties.Settings.Default.use_multimerchants)
                {
                    foreach (var pos in PluginContext.Operations.GetHostTerminalPointsOfSale())
                    {
                        SmartWallet.SwipClient client = GetSwipClientByPos(pos.Name);

                        if (client == null)
                        {
                            PluginContext.Shutdown("Нет настроек для точки оплаты: " + pos.Name);
                            return;
                        }
                    }
                }
                //set QRs
                CheckQr();
            }
            catch (LicenseRestrictionException ex)
            {
                _logger.SignedWarn("LicenseRestrictionException", ex);
                PluginContext.Shutdown("Not inited");
            }
            catch (PaymentSystemRegistrationException ex)
            {
                _logger.SignedWarn("Payment system '" + swipPaymentSystem.PaymentSystemKey + "': '" + swipPaymentSystem.PaymentSystemName + "' wasn't registered. Reason: " + ex.Message);
                PluginContext.Shutdown("Not inited");
            }
        }

        public static string Version { get; set; }

        /// <summary>
        /// Applies a flexible-sum discount of the configured DiscountType to the order. It returns
        /// true at once when the first applied discount already has that type and sum. A billed
        /// order has its bill cancelled first, because ClearDiscount does nothing for billed
        /// orders. The old plugin discount is then removed before the new one is added. Returns
        /// false only on EntityUsingException; any other error is logged and still returns true.
        /// </summary>
        public static bool SetDiscount(decimal discount_sum, IOrder order, IOperationService os, List<(Guid, decimal)> itemsIdWithSum)
        {
            PluginContext.Log.Info("Discounts: " + JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

            var appliedItem = order.AppliedDiscounts.FirstOrDefault();
            if (appliedItem != null)
            {                
                // Only the first applied discount is compared. A matching discount further down
                // the list does not short-circuit, so the discount is cleared and added again.
                if(appliedItem.Discount.DiscountType.Id == DiscountType.Id && appliedItem.DiscountSum == discount_sum)
                {
                    PluginContext.Log.Info("Скидка уже присутствует");
                    return true;
                }
            }

            // After cancelling the bill the order is read again, because its status and discounts
            // have changed.
            if (order.Status == OrderStatus.Bill)
            {
                PluginContext.Log.Info("Order status is bill");
                PluginContext.Operations.CancelBill(order, os.AuthenticateByPin("<PIN>"));
                order = PluginContext.Operations.GetOrderById(order.Id);
            }

            // Each host call below gets a freshly read order, since every earlier operation
            // changed it.
            ClearDiscount(os, PluginContext.Operations.GetOrderById(order.Id));

            PluginContext.Log.Info("SetDiscount sum: " + discount_sum.ToString());

            PluginContext.Log.Info("DiscountType: " + DiscountType?.Name);
            try
            {
                // A zero or negative sum leaves the order with no plugin discount, because
                // ClearDiscount has already removed it.
                if (discount_sum > 0)
                {
                    os.AddFlexibleSumDiscount(discount_sum, DiscountType, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("<PIN>"));
                    // With per-item sums, only items with a positive sum are passed on. For
                    // [(a,100),(b,50),(c,0)] and a sum of 150, the flexible discount is 150 and
                    // the selective discount covers a and b only.
                    if (itemsIdWithSum != null)
                    {
                        os.ChangeSelectiveDiscount(itemsIdWithSum.Where(x => x.Item2 > 0).ToList(), PluginContext.Operations.GetOrderById(order.Id),
                           DiscountType, os.AuthenticateByPin("<PIN>"));
                    }
                }
            }
            catch (EntityUsingException ex)
            {
                PluginContext.Log.Error(ex.Message);
                return false;
            }

            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
            return true;
        }

        /// <summary>
        /// Looked up by the discount_type setting on every access, with no caching. Null when no
        /// discount type has that name.
        /// </summary>
        public static IDiscountType DiscountType
        {
            get
            {
                return PluginContext.Operations.GetDiscountTypes().FirstOrDefault(x => x.Name == Properties.Settings.Default.discount_type);
            }
        }

        /// <summary>
        /// Removes the first applied discount of DiscountType from an order that is neither billed
        /// nor closed, re-reading the order first. Errors are logged and swallowed, so callers
        /// carry on whether or not the removal happened.
        /// </summary>
        internal static void ClearDiscount(IOperationService os, IOrder order)
        {
            try
            {
                order = PluginContext.Operations.GetOrderById(order.Id);
                if (order.Status == OrderStatus.Bill || order.Status == OrderStatus.Closed)
                {
                    return;
                }
                PluginContext.Log.Info("ClearDiscount");
                if (order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == DiscountType.Id)?.Discount != null)
                {
                    os.DeleteDiscount(order.AppliedDiscounts.FirstOrDefault(a => a.Discount.DiscountType.Id == DiscountType.Id)?.Discount, PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("<PIN>"));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Last screen known to this instance. It is compared with IOrderPayScreen to decide
        /// whether the cashier is on the payment screen.
        /// </summary>
        public IScreen screen { get; set; } = null;

        /// <summary>
        /// Only logs the payment item being added; it never blocks or changes the addition.
        /// </summary>
        void BeforePaymentAdded((IPaymentItem, IOrder, IViewManager) tuple)
        {
            _logger.SignedInfo($"PaymentItem. TypeId: {tuple.Item1.Type.Id}, TypeName: {tuple.Item1.Type.Name}, Sum: {tuple.Item1.Sum}, Status: {tuple.Item1.Status}", tuple.Item2, "BeforePaymentAdded");
        }

        /// <summary>
        /// Runs as the cashier opens the payment screen. If a locally fiscalized bonus payment
        /// exists and the remote order switched to card or cash, the bonus item is removed.
        /// Anonymous entries are dropped so their discount is recalculated. With no stored remote
        /// order, an anonymous discount may be requested. Otherwise the purchases are compared with
        /// the remote order, and either a changed remote order is discarded or a discount payment
        /// item is added. All errors are logged and swallowed.
        /// </summary>
        private void NavigateToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) ctx)
        {
            var order = ctx.Item1;

            _logger.SignedInfoCallerOnly(order, "NavigateToPaymentScreen");
            try
            {
                IPaymentType bonusPayment = Bonus;
                var storageData = Storage.GetData(order.Id);
                _logger.SignedInfo("Storage data: " + JsonConvert.SerializeObject(storageData), order, "NavigateToPaymentScreen");
                // In the tuple, Item2 is the point of sale, Item3 the operation service and Item4
                // the view manager.
                if (order.Payments.Any(p => p.Type.Id == bonusPayment.Id && p.IsFiscalizedLocally))
                {
                    if (NeedFiscalCheckBeforePayment(order))
                    {
                        _logger.SignedInfo($"Order has '{bonusPayment.Name}' payment and need fiscal before payment", order, "NavigateToPaymentScreen");
                        if (storageData != null)
                        {
                            SmartWallet.Order swipOrder = GetSwipClientByPos(storageData.pos).GetOrder(storageData.order.Id, true);
                            // An ALTERNATIVE provider with the cash flag and a positive paid
                            // amount means the guest chose card or cash. The cashier is told, and
                            // the bonus payment item is deleted so the order can be paid another
                            // way.
                            if (swipOrder.paymentProvider == "ALTERNATIVE" && swipOrder.cash && swipOrder.paid > 0)
                            {
                                ctx.Item4.ShowOkPopup(Properties.Settings.Default.merchant_name ?? "",
                                    $"Бонусы в {Properties.Settings.Default.merchant_name} для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");
                                var existPaymentItemWithBonusType = PluginContext.Operations.GetOrderById(order.Id).Payments.FirstOrDefault(p => p.Type.Id == Bonus.Id);
                                if (existPaymentItemWithBonusType != null)
                                {
                                    _logger.SignedInfo($"Payment {existPaymentItemWithBonusType.Id} deleted", order, "NavigateToPaymentScreen");
                                    ctx.Item3.DeletePaymentItem(existPaymentItemWithBonusType, PluginContext.Operations.GetOrderById(order.Id), ctx.Item3.AuthenticateByPin("<PIN>"));
                                }
                            }
                        }
                    }
                }
                // Anonymous entries are dropped on every visit, so the discount below is
                // recalculated against the current order contents.
                if (storageData?.anonimous == true)
                {
                    Storage.RemoveData(order.Id);
                    storageData = null;
                }
                SW.Order swipOrder0 = storageData?.order;
                // Model of the order as it is now. It is used both for the anonymous discount
                // request and for comparing purchases with the remote order.
                SW.Order nextSwipState = SmartWalletClient.CreateSwipOrderModel(order.Id, order.Cashier);

                SW.AnonOrderResult res_anon;

                if (swipOrder0 == null)
                {
                    _logger.SignedInfo("Storage swip order for merchant '" + Properties.Settings.Default.merchant_name + "' is null", order, "NavigateToPaymentScreen");
                    if (Properties.Settings.Default.use_anonimous_discounts)
                    {
                        _logger.SignedInfo("Calculate anonymous discounts for merchant '" + Properties.Settings.Default.merchant_name + "'", order, "NavigateToPaymentScreen");
                        res_anon = SmartWalletClient.AnonymousOrder(nextSwipState, ctx.Item2?.Name);
                        // Only a positive anonymous discount adds a discount payment item and a
                        // NEW anonymous entry; otherwise nothing is stored. The method returns
                        // either way.
                        if (res_anon != null && res_anon.discountCalcResult?.discount > 0)
                        {
                            SwipPaymentProcessor.SetType(SyleLor.Discount, order.Id, res_anon.discountCalcResult?.discount ?? 0, res_anon.discountCalcResult?.discount ?? 0, res_anon.discountCalcResult?.discount ?? 0, ctx.Item3);
                            Storage.AddData(new SwipData { orderId = order.Id, order = nextSwipState, fastfood = order.IsFastFoodOrder, anonimous = true, status = OrderStatusEnum.NEW, pos = ctx.Item2?.Name, multi_merchant_pre_created = false, posOrder = false }, true);
                        }
                    }
                    return;
                }

                _logger.SignedInfo("Swip order for merchant '" + Properties.Settings.Default.merchant_name + "' exists in storage. Request order from swip for " + ctx.Item2?.Name + " pos", order, "NavigateToPaymentScreen");
                SW.SwipClient client = GetSwipClientByPos(ctx.Item2?.Name);
                SW.Order response_order = client.GetOrder(swipOrder0.Id, true);
                if (Properties.Settings.Default.use_multimerchants)
                {
                    var braratro_order = PluginContext.Operations.GetOrderById(order.Id);
                    var fst = PluginContext.Operations.NeedToSplitOrderBeforePayment(braratro_order);
                    var pos_name = fst.PointOfSale?.Name;
                }
                // Purchases on both sides are serialized with their amounts formatted to two
                // decimals, so 100 and 100.00 compare equal. The comparison is order-sensitive:
                // the same lines in a different order count as a change.
                var actual_purchases = JsonConvert.SerializeObject(nextSwipState.Purchases.Select(a => new { a.Id, Price = a.Price.ToString("0.00"), Amount = a.Amount.ToString("0.00"), a.Name, a.ProductId, Quantity = a.Quantity.ToString("0.00") }));
                var stored_purchases = JsonConvert.SerializeObject(response_order.Purchases.Select(a => new { a.Id, Price = a.Price.ToString("0.00"), Amount = a.Amount.ToString("0.00"), a.Name, a.ProductId, Quantity = a.Quantity.ToString("0.00") }));
                // On any change the remote order is closed with zero paid and the entry is
                // removed, leaving the order with no stored remote order.
                if (actual_purchases != stored_purchases)
                {
                    _logger.SignedInfo("Swip order purchase changed. Clear data about order" + "\r\nOld: " + stored_purchases + "\r\nNew: " + actual_purchases, order, "NavigateToPaymentScreen");
                    client.CloseOrder(response_order.Id, 0);
                    Storage.RemoveData(order.Id);
                    return;
                }

                var bonusPayment2 = Bonus;
                var discountPayment2 = Discount;

                // Without the discount payment type, none of the branches below can add anything.
                if (discountPayment2 == null) return;

                // An Open remote order paid in cash gets a discount payment item whose sum, min
                // and max are all swipDiscount.
                if (response_order != null && response_order.OrderStatus == SmartWallet.OrderStatus.Open && response_order.paid > 0 && response_order.cash)
                {
                    _logger.SignedInfo($"SwipOrder {response_order.Id}. Add payment type '{discountPayment2.Name}' with sum {response_order.swipDiscount}", order, "NavigateToPaymentScreen");
                    SwipPaymentProcessor.SetType(SyleLor.Discount, order.Id, response_order.swipDiscount, response_order.swipDiscount, response_order.swipDiscount, ctx.Item3);
                }
                else if (response_order != null && response_order.OrderStatus == SmartWallet.OrderStatus.Open && storageData?.manual == true)
                {
                    if (!SplittedChildOrders.TryGetValue(order.Id, out Guid parent_id)) return;
                    if (!SplittedOrders.TryGetValue(parent_id, out HashSet<Guid> lst)) return;
                    var Total1 = storageData.manual_response?.totalOriginal;
                    var Total2 = storageData.manual_response?.total;
                    var RawDiscount = Total1 - Total2;
                    if (RawDiscount > 0)
                    {
                        int discount = ((int)RawDiscount);
                        _logger.SignedInfo($"SwipOrder {response_order.Id}. Add payment type '{discountPayment2.Name}' with sum {discount}", order, "NavigateToPaymentScreen");
                        SwipPaymentProcessor.SetType(SyleLor.Discount, order.Id, discount, discount, discount, ctx.Item3);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
        }

        /// <summary>
        /// Starts one pool task that blocks on blockingOrders and handles the queued ids one at a
        /// time, in the order they were added. Closed or deleted orders, orders without an entry,
        /// and entries already PAID are skipped. A remote order paid without cash pays the host
        /// order. Errors for one id are logged, and the loop goes on to the next.
        /// </summary>
        private void HandleBlockingOrders()
        {
            int number = 0;

            Task.Run(() =>
            {
                foreach (var id in blockingOrders.GetConsumingEnumerable())
                {
                    try
                    {
                        var braratro_order = PluginContext.Operations.GetOrderById(id);
                        if (braratro_order.Status == OrderStatus.Closed || braratro_order.Status == OrderStatus.Deleted)
                        {
                            continue;
                        }
                        // Outer variable so the catch can name the order in its warning. It keeps
                        // the previous order's number if reading the next order fails.
                        number = braratro_order.Number;

                        var storageData = Storage.GetData(id);
                        if (storageData == null)
                        {
                            _logger.SignedInfo("Swip order not found", braratro_order, "HandleBlockingOrders");
                            continue;
                        }

                        _logger.SignedInfo("Check swip order: " + JsonConvert.SerializeObject(storageData), braratro_order, "HandleBlockingOrders");

                        // Already-paid entries are skipped, so an id queued twice is paid only
                        // once.
                        if (storageData.status == OrderStatusEnum.PAID)
                        {
                            continue;
                        }

                        var client = GetSwipClientByPos(storageData.pos);
                        var swipOrder = client.GetOrder(storageData.order.Id, true);

                        // A non-cash payment of any positive amount pays the host order. The entry
                        // is saved as PAID before PayOrder. If the order is then found open on the
                        // payment screen, the entry stays PAID, later passes skip it, and the
                        // warning asks the cashier to close the order by hand.
                        if (swipOrder.paid > 0 && !swipOrder.cash)
                        {
                            storageData.status = OrderStatusEnum.PAID;
                            storageData.order = swipOrder;
                            Storage.Save(null);

                            if (editingOrderId == braratro_order.Id && screen is IOrderPayScreen)
                                throw new AlreadyInUseCustomException();

                            _logger.SignedInfo("Pay blocking order", braratro_order, "HandleBlockingOrders");
                            PluginContext.Operations.PayOrder(braratro_order, true, PluginContext.Operations.AuthenticateByUser());
                            PluginContext.Operations.AddNotificationMessage("Заказ " + braratro_order.Number.ToString() + ": оплачен", Properties.Settings.Default.merchant_name);
                            // A failed remote close leaves the entry PAID_NOT_CLOSED, which
                            // StateCallback retries on later passes.
                            if (!client.CloseOrder(storageData.order.Id, swipOrder.paid))
                            {
                                _logger.SignedInfo("Can't close order, set state PAID_NOT_CLOSED", braratro_order, "HandleBlockingOrders");
                                storageData.status = OrderStatusEnum.PAID_NOT_CLOSED;
                                Storage.Save(null);
                            }
                        }
                    }
                    catch (AlreadyInUseCustomException)
                    {
                        PluginContext.Operations.AddWarningMessage($"Автоматическое закрытия заказа {number} невозможно из-за режима редактирования заказа, закройте заказ самостоятельно", Properties.Settings.Default.merchant_name ?? "");
                    }
                    catch (Exception ex)
                    {
                        _logger.SignedError("Error", ex);
                    }
                }
            });
        }

        /// <summary>
        /// Acts only when the order's section needs a fiscal cheque before payment, the order is
        /// already fiscalized and the payment screen is open. Entries that are missing or manual
        /// are left alone. If a bonus payment item exists, it waits for the remote payment and
        /// cancels the host operation with OperationCanceledException while the order is unpaid.
        /// When the guest switched to card or cash, the payment items are replaced by one discount
        /// item before cancelling.
        /// </summary>
        private void BeforeProceedOrderPayment((IOrder, IViewManager, IOperationService) tuple)
        {
            if (NeedFiscalCheckBeforePayment(tuple.Item1) && tuple.Item1.IsFiscalizedBeforePayment && screen is IOrderPayScreen)
            {
                _logger.SignedInfoCallerOnly(tuple.Item1);
                bool paymentSuccessful = false;
                decimal svc_discount = 0;
                var storageData = Storage.GetData(tuple.Item1.Id);
                if (storageData == null)
                {
                    _logger.SignedInfo("Storage order not found", tuple.Item1, "BeforeProceedOrderPayment");
                    return;
                }
                if (storageData.manual)
                {
                    return;
                }
                var swipClient = GetSwipClientByPos(storageData.pos);
                WaitWindow wait_window = null;

                // Sum is a decimal lifted to nullable here, so the test is true exactly when a
                // bonus payment item exists.
                if (tuple.Item1.Payments.FirstOrDefault(x => x.Type.Id == Bonus.Id)?.Sum != null)
                {
                    try
                    {
                        // The out parameters alias these locals, so svc_discount holds the remote
                        // discount even when the call ends with ChangeSwipException.
                        CheckPaymentBeforeProceedOrderPayment(wait_window, storageData, swipClient, out paymentSuccessful, out svc_discount);
                        if (!paymentSuccessful)
                        {
                            throw new OperationCanceledException("Заказ еще не оплачен");
                        }
                        return;
                    }
                    catch (ChangeSwipException ex)
                    {
                        _logger.SignedWarn("Bonuses for merchant: " + Properties.Settings.Default.merchant_name + " was calculated. " + ex.Message);
                        tuple.Item2.ShowOkPopup(Properties.Settings.Default.merchant_name ?? "", "Бонусы в " + Properties.Settings.Default.merchant_name + " для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");
                        // All payment items are deleted, then a single discount item is added.
                        // After the deletions it is the first payment, which is why FirstOrDefault
                        // finds it to set its sum and bounds.
                        foreach (var el in tuple.Item1.Payments)
                        {
                            tuple.Item3.DeletePaymentItem(el, PluginContext.Operations.GetOrderById(tuple.Item1.Id), tuple.Item3.AuthenticateByPin("<PIN>"));
                        }
                        if (svc_discount > 0)
                        {
                            tuple.Item3.AddPaymentItem(svc_discount, null, Discount, PluginContext.Operations.GetOrderById(tuple.Item1.Id), tuple.Item3.AuthenticateByPin("<PIN>"));
                            var o = PluginContext.Operations.GetOrderById(tuple.Item1.Id);
                            tuple.Item3.ChangePaymentItemSum(svc_discount, svc_discount, svc_discount, o.Payments.FirstOrDefault(), o, tuple.Item3.AuthenticateByPin("<PIN>"));
                        }

                        throw new OperationCanceledException(ex.Message);
                    }
                    finally
                    {
                        // Runs on the dispatcher thread because WPF windows can only be closed
                        // from the thread that owns them.
                        Application.Current.Dispatcher.Invoke(() => { wait_window?.Close(); });
                    }
                }
            }
        }

        /// <summary>
        /// Polls about once a second until the Timeout setting (in seconds) elapses, the cashier
        /// closes the wait window, or payment is confirmed and the remote order closed. A stored
        /// PAID status only needs the remote close. Otherwise a Closed remote order stops the wait,
        /// a fully paid WaitingPay order from any provider other than ALTERNATIVE is marked PAID,
        /// saved and closed, and an ALTERNATIVE provider sets discount and throws
        /// ChangeSwipException. With a Timeout of 60 this makes about 60 checks.
        /// </summary>
        void CheckPaymentBeforeProceedOrderPayment(WaitWindow waitWindow, SwipData order, SmartWallet.SwipClient swipClient, out bool paymentSuccessful, out decimal discount)
        {

            _logger.SignedInfoCallerOnly();
            paymentSuccessful = false;
            discount = 0;
            try
            {
                bool cancel = false;
                // The window is created through the dispatcher because this method runs off the UI
                // thread. Invoke waits until the window is shown.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (waitWindow != null)
                    {
                        waitWindow.Close();
                    }
                    waitWindow = new WaitWindow("Ожидание оплаты");
                    // Closing the window from the UI sets cancel, which the polling loop on this
                    // thread reads at its next check.
                    waitWindow.Closing += delegate (object o, CancelEventArgs e) { cancel = true; };
                    waitWindow.Show();
                    waitWindow.Activate();
                });

                var now = DateTime.Now;
                while ((DateTime.Now.Subtract(now) < TimeSpan.FromSeconds(Properties.Settings.Default.Timeout)) && !cancel && !paymentSuccessful)
                {
                    _logger.SignedInfo("WaitForPay swip orderId: " + order.order.Id);

                    if (order.status == OrderStatusEnum.PAID)
                    {
                        if (swipClient.CloseOrder(order.order.Id, order.order.paid))
                        {
                            paymentSuccessful = true;
                            break;
                        }
                        else
                        {
                            _logger.SignedInfo("Failed to close swip order: " + order.order.Id + ". PaymentProvider: " + order.order.paymentProvider + ". Paid: " + order.order.paid);
                        }
                    }
                    else
                    {
                        var result = swipClient.GetOrder(order.order.Id, true);
                        _logger.SignedInfo("SwipOrder: " + order.order.Id + ". State: " + JsonConvert.SerializeObject(result, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                        if (result.OrderStatus == SW.OrderStatus.Closed)
                        {
                            break;
                        }
                        if (result.OrderStatus == SW.OrderStatus.WaitingPay)
                        {
                            _logger.SignedInfo("PaymentProvider: " + result.paymentProvider + ". Paid: " + result.paid);
                            // Requires paid to equal Total exactly, so 500 paid of 900 keeps
                            // waiting.
                            if (result.paymentProvider != "ALTERNATIVE" && result.paid == result.Total)
                            {
                                order.status = OrderStatusEnum.PAID;
                                order.order = result;
                                // Saved before the remote close, so PAID survives even if the
                                // close fails and the loop tries again.
                                Storage.Save(null);

                                if (swipClient.CloseOrder(order.order.Id, result.paid))
                                {
                                    paymentSuccessful = true;
                                    break;
                                }
                                _logger.SignedInfo("SwipOrder: " + order.order.Id + ". Close failed: " + result.paymentProvider + ". Paid: " + result.paid);
                            }
                            if (result.paymentProvider == "ALTERNATIVE")
                            {
                                discount = result.swipDiscount;
                                throw new ChangeSwipException("Необходимо сменить тип оплаты");
                            }
                        }

                        Thread.Sleep(1000);
                    }
                }
                _logger.SignedInfo("Cancel: " + cancel);
                // A cancelled wait closes the remote order with zero paid and marks the stored
                // copy Closed. It does not throw here; the caller throws because payment was not
                // confirmed.
                if (cancel)
                {
                    swipClient.CloseOrder(order.order.Id, 0);
                    order.order.OrderStatus = SW.OrderStatus.Closed;
                }

                // Only an elapsed time beyond Timeout throws here. A break on a Closed remote
                // order returns normally with paymentSuccessful false.
                var timeout = DateTime.Now.Subtract(now) > TimeSpan.FromSeconds(Properties.Settings.Default.Timeout);
                _logger.SignedInfo("Timeout: " + timeout);
                if (timeout)
                {
                    throw new OperationCanceledException("Заказ еще не оплачен");
                }
            }
            catch (ChangeSwipException ex)
            {
                _logger.SignedError("ChangeSwipException", ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
                throw;
            }
            finally
            {
                // Errors while closing the window are only logged, so they do not replace the
                // exception already propagating.
                try
                {
                    Application.Current.Dispatcher.Invoke(() => { waitWindow?.Close(); });
                }
                catch (Exception ex)
                {
                    _logger.SignedError("Error on close window", ex);
                }
            }
        }

        /// <summary>
        /// Adds nothing to the cash cheque. It returns null when an entry exists and throws
        /// PaymentActionFailedException when the order has no stored entry.
        /// </summary>
        ShortenedChequeExtensions CashCheque(Guid orderId)
        {
            var swipData = Storage.GetData(orderId);
            if (swipData == null)
            {
                throw new PaymentActionFailedException("Data not found", false);
            }

            return null;
        }

        /// <summary>
        /// When the host reports that the order mixes cooking place types belonging to different
        /// cash registers, the order is split before the bill. Errors are logged and swallowed, so
        /// the bill goes ahead either way.
        /// </summary>
        void BeforeOrderBill((IOrder, IUser, IOperationService, IViewManager) ctx)
        {
            try
            {
                _logger.SignedInfoCallerOnly(ctx.Item1);
                if (PluginContext.Operations.NeedToSplitOrderBeforePayment(ctx.Item1).CheckSplitRequiredResult == CheckSplitRequiredResult.ConflictingCookingPlaceTypes)
                {
                    _logger.SignedInfo("SplitOrderBetweenCashRegisters", ctx.Item1, "BeforeOrderBill");
                    ctx.Item3.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(ctx.Item1.Id), PluginContext.Operations.AuthenticateByPin("<PIN>"));
                    PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType((ctx.Item1.Items[0] as IOrderProductItem).Product.CookingPlaceType);
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
        }

        /// <summary>
        /// Records the split in both directions; TryAdd keeps the first mapping if an id repeats.
        /// If the parent had an entry, a background task waits 100 ms and then checks in each child
        /// with the parent's phone and wallet id, making up to 5 attempts. Any exception restarts
        /// the loop from the first child: a failure on the second child in attempt 0 re-applies the
        /// first child in attempt 1. The first fully successful pass returns.
        /// </summary>
        void OrderSplittedByCashRegisters((IOrder, Guid[], IUser) ctx)
        {
            SplittedOrders.TryAdd(ctx.Item1.Id, new HashSet<Guid>(ctx.Item2));
            foreach (var o in ctx.Item2)
            {
                _logger.SignedInfo($"New order: {o} splitted from: {ctx.Item1.Id}", ctx.Item1, "OrderSplittedByCashRegisters");
                SplittedChildOrders.TryAdd(o, ctx.Item1.Id);
            }

            var swipData = Storage.GetData(ctx.Item1.Id);
            if (swipData == null)
            {
                return;
            }

            var phone = swipData?.phone;
            var wallet_id = swipData?.wallet_id;
            Task.Run(() =>
            {
                Thread.Sleep(100);
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        foreach (var id in ctx.Item2)
                        {
                            var braratro_order = PluginContext.Operations.GetOrderById(id);
                            PluginContext.Log.Info("OrderSplittedByCashRegisters SETDISCOUNT " + i.ToString());
                            CheckinAndApplyDiscount(null, id, phone, wallet_id, true);
                        }
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Log.Error(ex.ToString());
                        continue;
                    }

                    return;
                }
            });
        }

        /// <summary>
        /// Handles a storno of the host order for entries not yet CANCELED. A remote order that is
        /// closed or paid in cash is refunded and added to OrderWatcher.RefundOrders; an open one
        /// is just closed with zero. The entry is then marked CANCELED in memory. Errors are logged
        /// with the order.
        /// </summary>
        private void OrderStorned((IOrder, Guid, IUser) ctx)
        {
            try
            {
                _logger.SignedInfoCallerOnly(ctx.Item1);
                var storageData = Storage.GetData(ctx.Item1.Id);
                if (storageData == null)
                {
                    return;
                }

                if (storageData.status == OrderStatusEnum.CANCELED)
                {
                    // Все обработали в OrderChanged
                    return;
                }

                var swipOrder = storageData.order;

                var client = GetSwipClientByPos(storageData.pos);

                if (swipOrder != null)
                {
                    swipOrder = client.GetOrder(swipOrder.Id, true);
                    _logger.SignedInfo("Swip order found, state: " + swipOrder.OrderStatus, ctx.Item1);

                    if (swipOrder.OrderStatus == SW.OrderStatus.Closed || swipOrder.cash)
                    {
                        OrderWatcher.RefundOrders.Add(ctx.Item1.Id);
                        // The refund amount is the host total minus the discount-type payments: a
                        // ResultSum of 1000 with 200 in discount payments refunds 800.
                        client.Refund(storageData.order.Id, ctx.Item1.ResultSum - ctx.Item1.Payments.Where(a => a.Type.Id == Discount.Id).Sum(a => a.Sum));
                    }
                    else
                    {
                        client.CloseOrder(storageData.order.Id, 0);
                    }
                    storageData.status = OrderStatusEnum.CANCELED;
                }
                else
                {
                    client.Refund(storageData.order.Id, ctx.Item1.ResultSum - ctx.Item1.Payments.Where(a => a.Type.Id == Discount.Id).Sum(a => a.Sum));
                    storageData.status = OrderStatusEnum.CANCELED;
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ctx.Item1, ex, "OrderStorned");
            }
        }

        /// <summary>
        /// Returns the stored entry unchanged when it is missing, has no remote order or has an
        /// empty remote id. Otherwise it fetches the current remote order and hands it to
        /// CloseOrDeleteSwipOrderInternal, returning that method's result.
        /// </summary>
        public static SwipData CloseOrDeleteSwipOrder(SmartWallet.SwipClient swipClient, IOrder braratroOrder)
        {
            var data = Storage.GetData(braratroOrder.Id);
            if (data == null)
            {
                _logger.SignedInfo("Data not found in storage", braratroOrder, "CloseOrDeleteSwipOrder");
                return data;
            }
            var swipOrder = data.order;
            if (swipOrder == null)
            {
                _logger.SignedInfo("Swip order not found in storage", braratroOrder, "CloseOrDeleteSwipOrder");
                return data;
            }

            if (string.IsNullOrEmpty(swipOrder.Id))
            {
                _logger.SignedInfo("Swip order in storage without id", braratroOrder, "CloseOrDeleteSwipOrder");
                return data;
            }

            var order = swipClient.GetOrder(swipOrder.Id, true);

            data = CloseOrDeleteSwipOrderInternal(swipClient, order, braratroOrder);

            return data;
        }

        /// <summary>
        /// An Open remote order with nothing paid is closed with zero; any other state is deleted
        /// remotely. The finally removes the stored entry even when the remote call fails. The
        /// return value is whatever Storage holds for the order afterwards, which is null unless
        /// another thread has added it again. A null remote order returns null without touching
        /// Storage.
        /// </summary>
        private static SwipData CloseOrDeleteSwipOrderInternal(SmartWallet.SwipClient swipClient, SW.Order swipOrder, IOrder braratroOrder)
        {
            if (swipOrder == null)
            {
                _logger.SignedInfo("Swip order not defined", braratroOrder, "CloseOrDeleteSwipOrderInternal");
                return null;
            }

            try
            {
                if (swipOrder.OrderStatus == SW.OrderStatus.Open && swipOrder.paid == 0)
                {
                    _logger.SignedInfo("Close swip order '" + swipOrder.Id + "'", braratroOrder, "CloseOrDeleteSwipOrderInternal");
                    swipClient.CloseOrder(swipOrder.Id, 0);
                }
                else
                {
                    _logger.SignedInfo("Delete swip order '" + swipOrder.Id + "'", braratroOrder, "CloseOrDeleteSwipOrderInternal");
                    swipClient.DeleteOrder(swipOrder.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", braratroOrder, ex);
            }
            finally
            {
                Storage.RemoveData(braratroOrder.Id);
            }

            return Storage.GetData(braratroOrder.Id);
        }

        /// <summary>
        /// Every remote call in this class goes through here or GetSwipClientForOrder.
        /// Single-merchant callers pass a null point of sale.
        /// </summary>
        public static SW.SwipClient GetSwipClientByPos(string pos)
        {
            return SmartWalletClient.InstancePos(pos);
        }

        /// <summary>
        /// In single-merchant mode, returns the shared client. In multi-merchant mode, returns the
        /// client of the point of sale chosen by the host's split check; a missing point of sale is
        /// passed on as null.
        /// </summary>
        public static SW.SwipClient GetSwipClientForOrder(IOrder order)
        {
            if (!Properties.Settings.Default.use_multimerchants)
            {
                return SmartWalletClient.Instance;
            }
            else
            {
                return SmartWalletClient.InstancePos(PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale?.Name);
            }
        }

        /// <summary>
        /// Main polling pass over entries that are NEW or PAID_NOT_CLOSED and not fast-food,
        /// anonymous, blocked or manual. PAID_NOT_CLOSED entries only retry their remote close.
        /// Entries whose host order vanished are CANCELED. The rest have their remote state
        /// mirrored into payment items; the host order is paid for non-cash payments, and a cash
        /// choice is recorded. Storage is saved after every entry.
        /// </summary>
        private void StateCallback(object q)
        {
            // TryEnter returns false while another tick holds the lock, so that tick is skipped.
            // The lock statement then re-enters on this thread, since Monitor is reentrant, and
            // the Monitor.Exit in the finally balances the TryEnter.
            if (!Monitor.TryEnter(monitor_lock_object)) return;
            lock (monitor_lock_object)
            {
                try
                {
                    // Pushes the next tick an hour away while this pass runs, and the finally
                    // restores the interval, so a slow pass does not queue further ticks.
                    stateTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

                    // ToList takes a snapshot, so entries removed from Storage during the loop do
                    // not disturb the enumeration.
                    var current_orders = Storage.GetAllData().Where(
                        a => (
                            a.status == OrderStatusEnum.NEW ||
                            a.status == OrderStatusEnum.PAID_NOT_CLOSED
                        ) && !a.fastfood && !a.anonimous && !a.isBlocked && !a.manual
                        ).ToList();

                    foreach (var swipData in current_orders)
                    {
                        // Ids still queued for HandleBlockingOrders belong to that loop, so they
                        // are not paid here a second time.
                        if (blockingOrders.Contains(swipData.orderId))
                        {
                            _logger.SignedInfo($"Order {swipData.order?.MerchantOrderId} is blocked, skip");
                            continue;
                        }
                        _logger.SignedInfo($"SwipOrder from storage {swipData.order?.Id}. State: {swipData.order?.OrderStatus}, cash: {swipData.order?.cash}, paid: {swipData.order?.paid}");
                        var swipClient = GetSwipClientByPos(swipData.pos);

                        // Retries only the remote close; a success turns the entry PAID, and the
                        // entry is not polled further in this pass.
                        if (swipData.status == OrderStatusEnum.PAID_NOT_CLOSED)
                        {
                            if (!swipClient.CloseOrder(swipData.order.Id, swipData.order.paid))
                            {
                                swipData.status = OrderStatusEnum.PAID_NOT_CLOSED;
                            }
                            else
                            {
                                swipData.status = OrderStatusEnum.PAID;
                            }
                            continue;
                        }

                        var braratroOrder = PluginContext.Operations.TryGetOrderById(swipData.orderId);

                        if (braratroOrder == null || braratroOrder.Status == OrderStatus.Closed || braratroOrder.Status == OrderStatus.Deleted)
                        {
                            _logger.SignedInfo($"Order (id: {swipData.orderId}) was closed or deleted!", braratroOrder);
                            swipData.status = OrderStatusEnum.CANCELED;
                            continue;
                        }
                        _logger.SignedInfo($"Braratro order state is {braratroOrder.Status}", braratroOrder);

                        try
                        {
                            SW.Order state = swipClient.GetOrder(swipData.order.Id, false);

                            // A remote order that cannot be read is flagged manual, which removes
                            // it from this filter on later passes.
                            if (state == null)
                            {
                                swipData.manual = true;
                                continue;
                            }
                            _logger.SignedInfo($"Swip orderId {swipData.order.Id} status is {state.OrderStatus} cash: {state.cash}, paid: {state.paid}", braratroOrder, "StateCallback");

                            if (state != null)
                            {
                                // When the payment screen is not open and the provider has newly
                                // become ALTERNATIVE with the order fully paid, all host payment
                                // items are replaced by one discount item.
                                if (!(screen is IOrderPayScreen) && swipData.order.paymentProvider != state.paymentProvider && state.paymentProvider == "ALTERNATIVE" && state.paid == state.Total)
                                {
                                    ClearPaymentItemsFromOrder(braratroOrder.Id);
                                    SetType(SyleLor.Discount, swipData.orderId, state.swipDiscount, state.swipDiscount, state.swipDiscount, PluginContext.Operations);
                                }

                                // WaitingPay with nothing paid yet. For non-cash orders the full
                                // Total goes on the SBP type when the provider is SBP and
                                // use_sbp_payment_type is set, and on the bonus type otherwise.
                                // The other type is zeroed, which deletes its item. For a Total of
                                // 900 via SBP this gives an SBP item of 900 and no bonus item. The
                                // discount item is always set, and a fiscal cheque is printed if
                                // the section needs one.
                                if (state != null && state.OrderStatus == SW.OrderStatus.WaitingPay && state?.paid == 0)
                                {
                                    try
                                    {
                                        _logger.SignedInfo("Not paid yet", braratroOrder);
                                        if (state.cash == false)
                                        {
                                            if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen)
                                                throw new AlreadyInUseCustomException();

                                            if (state.paymentProvider == "SBP" && Properties.Settings.Default.use_sbp_payment_type)
                                            {
                                                SetType(SBP, swipData.orderId, state.Total, state.Total, state.Total, PluginContext.Operations);
                                                SetType(Bonus, swipData.orderId, 0, 0, 0, PluginContext.Operations);
                                            }
                                            else
                                            {
                                                SetType(Bonus, swipData.orderId, state.Total, state.Total, state.Total, PluginContext.Operations);
                                                SetType(SBP, swipData.orderId, 0, 0, 0, PluginContext.Operations);
                                            }
                                        }
                                        SetType(SyleLor.Discount, swipData.orderId, state.swipDiscount, state.swipDiscount, state.swipDiscount, PluginContext.Operations);

                                        var order = PluginContext.Operations.GetOrderById(swipData.orderId);

                                        if (NeedFiscalCheckBeforePayment(order))
                                        {
                                            PrintFiscalChequeBeforePaymentOrder(order, PluginContext.Operations);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure queues the order for HandleBlockingOrders.
                                        // An editing conflict also blocks the entry, and a host
                                        // lock only warns. Other errors are rethrown to the
                                        // per-entry catch, which marks the entry CANCELED.
                                        blockingOrders.Add(braratroOrder.Id);
                                        if (ex is AlreadyInUseCustomException)
                                            HandleException(braratroOrder, state, swipData, true);
                                        else if (ex is EntityAlreadyInUseException)
                                            HandleException(braratroOrder, state, swipData);
                                        else
                                        {
                                            _logger.SignedError("Error", braratroOrder, ex);
                                            throw;
                                        }
                                    }
                                }

                                // A remote order that is already Closed ends tracking: the entry
                                // is removed and the store saved.
                                if (state != null && (state.OrderStatus == SW.OrderStatus.Closed))
                                {
                                    Storage.RemoveData(swipData.orderId);
                                    Storage.Save();
                                    continue;
                                }

                                // Something was paid. Without fiscal-before-payment, the paid
                                // amount is mirrored into payment items the same way as above; the
                                // fiscal path already set them while the order was WaitingPay.
                                if (state.paid > 0)
                                {
                                    try
                                    {
                                        if (!NeedFiscalCheckBeforePayment(braratroOrder))
                                        {
                                            if (state.cash == false)
                                            {
                                                if (state.paymentProvider == "SBP" && Properties.Settings.Default.use_sbp_payment_type)
                                                {
                                                    SetType(SBP, swipData.orderId, state.paid, state.paid, state.paid, PluginContext.Operations);
                                                    SetType(Bonus, swipData.orderId, 0, 0, 0, PluginContext.Operations);
                                                }
                                                else
                                                {
                                                    SetType(Bonus, swipData.orderId, state.paid, state.paid, state.paid, PluginContext.Operations);
                                                    SetType(SBP, swipData.orderId, 0, 0, 0, PluginContext.Operations);
                                                }
                                            }
                                            SetType(SyleLor.Discount, swipData.orderId, state.swipDiscount, state.swipDiscount, state.swipDiscount, PluginContext.Operations);
                                        }

                                        // For non-cash payments the entry is saved PAID with the
                                        // fresh state before PayOrder, then the remote order is
                                        // closed. A failed close leaves PAID_NOT_CLOSED for the
                                        // retry branch.
                                        if (state.cash == false)
                                        {
                                            braratroOrder = PluginContext.Operations.GetOrderById(swipData.orderId);

                                            swipData.status = OrderStatusEnum.PAID;
                                            swipData.order = state;
                                            Storage.Save();

                                            if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen)
                                                throw new AlreadyInUseCustomException();

                                            PluginContext.Operations.PayOrder(braratroOrder, true, PluginContext.Operations.AuthenticateByUser());
                                            PluginContext.Operations.AddNotificationMessage("Заказ " + braratroOrder.Number.ToString() + ": оплачен", Properties.Settings.Default.merchant_name);
                                            if (!swipClient.CloseOrder(swipData.order.Id, state.paid))
                                            {
                                                _logger.SignedInfo("Can't close order, set state PAID_NOT_CLOSED", braratroOrder);
                                                swipData.status = OrderStatusEnum.PAID_NOT_CLOSED;
                                                Storage.Save();
                                            }
                                        }
                                        else
                                        {
                                            // A card or cash choice is stored as CASH. That status
                                            // is outside this pass's filter, so polling stops for
                                            // the entry.
                                            swipData.status = OrderStatusEnum.CASH;
                                            swipData.order = state;
                                            Storage.Save();
                                            PluginContext.Operations.AddNotificationMessage("Заказ " + braratroOrder.Number.ToString() + ": гость выбрал оплату пластиковой картой/наличными", Properties.Settings.Default.merchant_name);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Same handling as the unpaid branch, except that other
                                        // errors are only logged and the entry keeps its status.
                                        blockingOrders.Add(braratroOrder.Id);
                                        if (ex is AlreadyInUseCustomException)
                                            HandleException(braratroOrder, state, swipData, true);
                                        else if (ex is EntityAlreadyInUseException)
                                            HandleException(braratroOrder, state, swipData);
                                        else
                                        {
                                            _logger.SignedError("Error", braratroOrder, ex);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                swipData.status = OrderStatusEnum.CANCELED;
                                continue;
                            }
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Any error escaping the per-entry work marks the entry CANCELED; the
                            // finally saves the store after every entry, whatever happened.
                            _logger.SignedError("Error. Set CANCELED status to SwipOrder", ex);
                            swipData.status = OrderStatusEnum.CANCELED;
                        }
                        finally
                        {
                            Storage.Save();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.SignedError("Error", ex);
                }
                finally
                {
                    // Releases the TryEnter acquisition and restores the normal interval, which
                    // undoes the one-hour delay set at the start.
                    Monitor.Exit(monitor_lock_object);
                    stateTimer.Change(Properties.Settings.Default.interval, Properties.Settings.Default.interval);
                }
            }
        }

        /// <summary>
        /// For non-cash orders that need fiscal-before-payment, the entry can be blocked; isBlocked
        /// removes it from StateCallback's filter. When the id has no _orders entry yet, one is
        /// stored stamped with the current UTC time, for TimeoutCallback. The cashier is then
        /// warned to leave the order. Other orders get a generic warning to leave the order so the
        /// plugin's payment can be added.
        /// </summary>
        private static void HandleException(IOrder braratroOrder, SW.Order state, SwipData swipData, bool needBlock = false)
        {
            if (NeedFiscalCheckBeforePayment(braratroOrder) && state.cash == false)
            {
                if (needBlock) swipData.isBlocked = true;
                if (_orders.TryGetValue(braratroOrder.Id, out var ord))
                {
                    ord.Item1 = DateTime.UtcNow;
                    ord.Item2 = state.OrderStatus;
                    ord.Item3 = braratroOrder.IsFiscalizedBeforePayment;
                }
                else
                {
                    _orders[braratroOrder.Id] = new ValueTuple<DateTime, SmartWallet.OrderStatus, bool>(DateTime.UtcNow, state.OrderStatus, braratroOrder.IsFiscalizedBeforePayment);
                }
                // An order already fiscalized before payment is waiting to be closed; otherwise it
                // is waiting for fiscalization. The message wording follows that.
                string fiscal_or_close_state = "закрытия";
                if (!braratroOrder.IsFiscalizedBeforePayment)
                {
                    fiscal_or_close_state = "фискализации";
                }
                PluginContext.Operations.AddWarningMessage(string.Format("Заказ {0} заблокирован, для {1} необходимо выйти из режима заказа", braratroOrder.Number, fiscal_or_close_state), Properties.Settings.Default.merchant_name);
            }
            else
            {
                PluginContext.Operations.AddWarningMessage(string.Format("Заказ {0} заблокирован, для добавления оплаты {1} необходимо выйти из режима заказа", braratroOrder.Number, Properties.Settings.Default.merchant_name), Properties.Settings.Default.merchant_name);
            }
        }

        /// <summary>
        /// Fast-food counterpart of StateCallback, using the same TryEnter and one-hour delay
        /// pattern, over NEW fast-food entries. A missing host order removes the entry, while
        /// closed or deleted orders are skipped. Anonymous entries use their stored copy without
        /// asking the remote side. A positive non-cash payment marks the entry PAID and saves it
        /// before PayOrder, so if the order is open on the payment screen it stays PAID and later
        /// passes skip it.
        /// </summary>
        private void FastfoodTimerCallback(object q)
        {
            if (!Monitor.TryEnter(fastfood_lock_object)) return;
            lock (fastfood_lock_object)
            {
                try
                {
                    fastfoodTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

                    var fastfood_orders = Storage.GetAllData().Where(a => a.status == OrderStatusEnum.NEW && a.fastfood).ToList();
                    foreach (var storageOrder in fastfood_orders)
                    {
                        try
                        {
                            var braratroOrder = PluginContext.Operations.TryGetOrderById(storageOrder.orderId);

                            if (braratroOrder == null)
                            {
                                Storage.RemoveData(storageOrder.orderId);
                                continue;
                            }

                            if (braratroOrder.Status == OrderStatus.Deleted)
                            {
                                continue;
                            }
                            if (braratroOrder.Status == OrderStatus.Closed)
                            {
                                continue;
                            }

                            var number = braratroOrder.Number;

                            SW.Order swipOrder = null;
                            if (storageOrder.anonimous)
                            {
                                swipOrder = storageOrder.order;
                                _logger.SignedInfo($"Storage swip order {swipOrder.Id}. Paid: {swipOrder.paid}. Cash: {swipOrder.cash}. ANONYMOUS");
                            }
                            else
                            {
                                swipOrder = GetSwipClientByPos(storageOrder.pos).GetOrder(storageOrder.order.Id, true);
                                _logger.SignedInfo($"Swip order {swipOrder.Id}. Paid: {swipOrder.paid}. Cash: {swipOrder.cash}");
                            }
                            if (swipOrder.paid > 0 && !swipOrder.cash)
                            {
                                storageOrder.status = OrderStatusEnum.PAID;
                                storageOrder.order = swipOrder;
                                Storage.Save();

                                if (editingOrderId == braratroOrder.Id && screen is IOrderPayScreen)
                                    throw new AlreadyInUseCustomException();

                                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(storageOrder.orderId), true, PluginContext.Operations.AuthenticateByUser());
                                PluginContext.Operations.AddNotificationMessage("Заказ " + braratroOrder.Number.ToString() + ": оплачен", Properties.Settings.Default.merchant_name);
                            }
                        }
                        catch (AlreadyInUseCustomException ex)
                        {
                            _logger.SignedError("AlreadyInUseCustomException", ex);
                        }
                        catch (Exception ex)
                        {
                            _logger.SignedError("Error", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.SignedError("Error", ex);
                }
                finally
                {
                    Monitor.Exit(fastfood_lock_object);
                    fastfoodTimer.Change(Properties.Settings.Default.interval, Properties.Settings.Default.interval);
                }
            }
        }

        /// <summary>
        /// Runs hourly from start-up, but not while all cafe sessions are closed. Host orders that
        /// are closed, deleted or missing mark their entry CANCELED and stop being watched. Entries
        /// without stored data also stop. An entry whose remote status is unchanged past
        /// _problemThreshold is reset, and one whose remote order is Closed stops being watched.
        /// Finished ids are removed after the loop.
        /// </summary>
        private void TimeoutCallback(object q)
        {
            _logger.SignedInfo("Check timeout status");

            if (PluginContext.Operations.IsAllCafeSessionsClosed())
            {
                return;
            }

            var orderIdsFinished = new List<Guid>();

            lock (timeoutCallbackSync)
            {
                foreach (var kv in _orders)
                {
                    try
                    {
                        _logger.SignedInfo($"Check statuses for order: {kv.Key}");
                        var order = PluginContext.Operations.TryGetOrderById(kv.Key);
                        var data = Storage.GetData(kv.Key);
                        if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                        {
                            _logger.SignedInfo($"Order was closed or deleted!", order);
                            if (data != null)
                            {
                                data.status = OrderStatusEnum.CANCELED;
                                Storage.Save();
                            }
                            orderIdsFinished.Add(kv.Key);
                            continue;
                        }
                        _logger.SignedInfo($"Swip order: " + JsonConvert.SerializeObject(data), order);
                        if (data == null)
                        {
                            orderIdsFinished.Add(kv.Key);
                            continue;
                        }
                        var swipData = Storage.GetData(order.Id);
                        var swipClient = GetSwipClientByPos(swipData.pos);
                        var swipState = swipClient.GetOrder(swipData.order.Id, true);

                        _logger.SignedInfo($"Swip order state changed: {kv.Value.Item2} -> {swipState.OrderStatus}", order, "TimeoutCallback");

                        // Item1 is the time the entry was stored, so the age counts from then. An
                        // entry stored as Open and still Open 10 or more hours later is reset.
                        if (kv.Value.Item2 == swipState.OrderStatus && DateTime.UtcNow - kv.Value.Item1 >= _problemThreshold)
                        {
                            _logger.SignedInfo($"ProblemThreshold reached: {DateTime.UtcNow - kv.Value.Item1 >= _problemThreshold}", order, "TimeoutCallback");
                            _logger.SignedInfo($"Order is fiscalized: {kv.Value.Item3}", order, "TimeoutCallback");
                            // If the order was already fiscalized, the plugin payment items are
                            // deleted in one edit session and the cashier is asked to take payment
                            // again. Otherwise the remote order is closed with zero and the stored
                            // entry removed.
                            if (kv.Value.Item3)
                            {
                                var session = PluginContext.Operations.CreateEditSession();
                                foreach (var payItem in order.Payments)
                                {
                                    if (_swipTypeGuids.Contains(payItem.Type.Id))
                                    {
                                        session.DeletePaymentItem(payItem, order);
                                        _logger.SignedInfo("Payment item " + payItem.Type.Name + " deleted", order, "TimeoutCallback");
                                    }
                                }

                                // Changes are submitted only if at least one item was deleted.
                                if (session.HasChanges)
                                {
                                    PluginContext.Operations.SubmitChanges(session, PluginContext.Operations.AuthenticateByPin("<PIN>"));
                                }

                                PluginContext.Operations.AddErrorMessage("Необходимо повторно оформить оплату", Properties.Settings.Default.merchant_name);
                                _logger.SignedError("Repeat payment. Fiscalization timeout expired", order, "TimeoutCallback");
                            }
                            else
                            {
                                _logger.SignedInfo($"Timeout before fiscalization", order, "TimeoutCallback");
                                swipClient.CloseOrder(swipData.order.Id, 0);
                                Storage.RemoveData(order.Id);
                                Storage.Save();
                            }
                            orderIdsFinished.Add(kv.Key);

                            continue;
                        }
                        else if (swipState.OrderStatus == SW.OrderStatus.Closed)
                        {
                            orderIdsFinished.Add(kv.Key);
                        }
                    }
                    catch (EntityAlreadyInUseException)
                    {
                        // A locked host order keeps its _orders entry, so the next hourly tick
                        // tries again.
                        PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты " + Properties.Settings.Default.merchant_name + " необходимо выйти из режима заказа", Properties.Settings.Default.merchant_name);
                    }
                    catch (Exception ex)
                    {
                        _logger.SignedError("Error", ex);
                    }
                }

                foreach (var id in orderIdsFinished)
                {
                    _logger.SignedInfo($"Excluding closed order {id} from polling");
                    _orders.TryRemove(id, out var d);
                }
            }
        }

        /// <summary>
        /// Shuts the UI dispatcher first and joins its thread, then releases subscriptions in
        /// reverse order. It disposes the remote clients for the active merchant mode and finally
        /// the timers, which exist only on the main terminal.
        /// </summary>
        public void Dispose()
        {
            ShutdownUiDispatcher();

            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();

            if (Properties.Settings.Default.use_multimerchants)
            {
                foreach (var client in SmartWalletClient.InstancesPos())
                {
                    client?.Dispose();
                }
            }
            else
            {
                SmartWalletClient.Instance?.Dispose();
            }
            stateTimer?.Dispose();
            timeoutTimer?.Dispose();
            fastfoodTimer?.Dispose();
        }

        /// <summary>
        /// For each watched order, closes the non-anonymous remote order with zero and removes the
        /// stored entry, then saves once and empties _orders. Storage entries for orders outside
        /// _orders are left for the Storage.RemoveAllData call that follows in the session-closing
        /// handler.
        /// </summary>
        private void ClearOrders()
        {
            if (!_orders.Any())
                return;

            var orderIdsFinished = new List<Guid>();
            foreach (var kv in _orders)
            {
                var braratroOrder = PluginContext.Operations.TryGetOrderById(kv.Key);
                var data = Storage.GetData(kv.Key);

                _logger.SignedInfo($"Order is fiscalized: {kv.Value.Item3}", braratroOrder, "ClearOrders");

                if (data != null && !data.anonimous)
                {
                    GetSwipClientByPos(data.pos).CloseOrder(data.order.Id, 0);
                }
                Storage.RemoveData(kv.Key);
                orderIdsFinished.Add(kv.Key);
            }

            Storage.Save();

            _orders.Clear();
        }

        /// <summary>
        /// Reconciles the first payment item of the given type with sum. A null type does nothing.
        /// An existing item is deleted for sum 0 and otherwise gets the new sum, min and max. A
        /// missing item is added when sum is non-zero and left absent when sum is 0. Each change
        /// goes through one edit session submitted with PIN authentication. Example: an existing
        /// bonus item of 500 with sum 0 is deleted, and a missing SBP item with sum 900 is added.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo($"Type: {type?.Name ?? "<NULL>"} with sum: {sum}", order, "SetType");
            if (type == null) return;

            var session = operations.CreateEditSession();

            var existPaymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            _logger.SignedInfo("ExistPaymentItem: " + existPaymentItem?.Type.Name, order, "SetType");
            if (existPaymentItem != null)
            {
                if (sum == 0)
                {
                    _logger.SignedInfo("Delete PaymentType " + existPaymentItem.Type.Name, order, "SetType");
                    session.DeletePaymentItem(existPaymentItem, order);
                }
                else
                {
                    _logger.SignedInfo($"Change PaymentType {existPaymentItem.Type.Name} sum to {sum}", order, "SetType");
                    session.ChangePaymentItemSum(sum, min, max, existPaymentItem, order);
                }
                operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
            }
            else if (sum != 0)
            {
                _logger.SignedInfo($"Add PaymentType {type.Name} with sum {sum}", order, "SetType");
                var newPayment = session.AddPaymentItem(sum, null, type, order);
                session.ChangePaymentItemSum(sum, min, max, newPayment, order);
                operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
            }
        }

        /// <summary>
        /// Refreshes the QR for each point of sale, or for the single merchant. A QR returned by
        /// the remote side is cached in SmartWalletClient and copied to settings. Otherwise the QR
        /// saved in settings is loaded. An empty result warns that the QR must be bound again. In
        /// multi-merchant mode a point of sale without a client shuts the plugin down.
        /// </summary>
        public static void CheckQr()
        {
            if (Properties.Settings.Default.use_multimerchants)
            {
                foreach (var pos in PluginContext.Operations.GetHostTerminalPointsOfSale())
                {
                    SmartWallet.SwipClient client = GetSwipClientByPos(pos.Name);
                    if (client is null)
                    {
                        PluginContext.Shutdown("Нет настроек для точки оплаты: " + pos.Name);
                        return;
                    }

                    // Null means the remote side returned no QR, so the fallback below is used.
                    string qr = client.GetQr();
                    if (qr != null)
                    {
                        SmartWalletClient.SetQR(qr, pos.Name);
                        SetQrToSettings(qr, pos.Name);
                        _logger.SignedInfo("Get qr: " + qr);
                    }
                    else
                    {
                        _logger.SignedInfo("Qr not found");
                        qr = GetQrFromSettings(pos.Name);

                        SmartWalletClient.SetQR(qr, pos.Name);
                    }
                    if (string.IsNullOrEmpty(SmartWalletClient.GetQrForPos(pos.Name)))
                    {
                        _logger.SignedWarn("QR binding required for merchant: " + client.merchant_store);

                        PluginContext.Operations.AddWarningMessage(Properties.Settings.Default.merchant_name + ": Необходимо выполнить перепривязку QR кода", Properties.Settings.Default.merchant_name);
                    }

                }
            }
            else
            {
                var qr = SmartWalletClient.Instance.GetQr();
                if (qr != null)
                {
                    SmartWalletClient.SetQR(qr, null);
                    Properties.Settings.Default.qr = qr;
                    Properties.Settings.Default.Save();
                    _logger.SignedInfo("Get qr: " + qr);
                }
                else
                {
                    SmartWalletClient.SetQR(Properties.Settings.Default.qr, null);
                }
                if (string.IsNullOrEmpty(SmartWalletClient.GetQrForPos(null)))
                {
                    PluginContext.Operations.AddWarningMessage(Properties.Settings.Default.merchant_name + ": Необходимо выполнить перепривязку QR кода", Properties.Settings.Default.merchant_name);
                }
            }
        }

        /// <summary>
        /// Settings hold QRs as comma-separated "name|qr" pairs. For "A|q1,B|q2" and name "B" this
        /// returns "q2". No match returns null.
        /// </summary>
        private static string GetQrFromSettings(string name)
        {
            _logger.SignedInfo("Try load qr from config, qrs parameter: " + Properties.Settings.Default.qrs);
            var qrs = Properties.Settings.Default.qrs.Split(',').ToList();
            for (int i = 0; i < qrs.Count; i++)
            {
                var it = qrs[i];
                if (it.Split('|')[0] == name)
                {
                    return it.Split('|')[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the pair for name in the same "name|qr" list, or appends one, and rejoins with
        /// commas. With "A|q1" and name "B" the setting becomes "A|q1,B|q2". Settings are not saved
        /// here.
        /// </summary>
        private static void SetQrToSettings(string qr, string name)
        {
            var qrs = Properties.Settings.Default.qrs.Split(',').ToList();
            for (int i = 0; i < qrs.Count; i++)
            {
                var it = qrs[i];
                if (it.Split('|')[0] == name)
                {
                    qrs[i] = name + "|" + qr;
                    Properties.Settings.Default.qrs = qrs.Aggregate((a, b) => a + "," + b);
                    return;
                }
            }
            qrs.Add(name + "|" + qr);
            Properties.Settings.Default.qrs = qrs.Aggregate((a, b) => a + "," + b);
        }

        /// <summary>
        /// Lets the cashier pick any client, then a New order, then enter a PIN. The client is
        /// added to that order under the entered PIN's authentication. Cancelling either chooser
        /// returns a negative index and ends the method. Errors are logged.
        /// </summary>
        void AddClient(IViewManager v, IReceiptPrinter rp)
        {
            try
            {
                var clients = PluginContext.Operations.SearchClients("", PluginContext.Operations.AuthenticateByPin("<PIN>"), SearchType.Contains, ClientFields.Any);
                var client_number = v.ShowChooserPopup("Выберите клиента", clients.Select(a => a.Name).ToList());
                if (client_number < 0) return;
                var client = clients[client_number];
                var orders = PluginContext.Operations.GetOrders(false, false).Where(a => a.Status == OrderStatus.New).ToList();
                var order_number = v.ShowChooserPopup("Выберите заказ", orders.Select(a => a.Number.ToString()).ToList());
                if (order_number < 0) return;
                var order = orders[order_number];
                var pin = v.ShowExtendedInputDialog("Введите ПИН", "Пин", new ExtendedInputDialogSettings { NumericInputMode = NumericInputMode.WholeNumber }) as StringInputDialogResult;
                PluginContext.Operations.AddClientToOrder(order, client, PluginContext.Operations.AuthenticateByPin(pin.Result));
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }

        }

        void Owatcher_OnPaymentTypeDeleted(object sender, EventArgs<IOrder> o)
        {
        }

        /// <summary>
        /// Settles the remote order after the host order closes. Monitor.Enter blocks until a
        /// running StateCallback pass ends, and the finally releases that entry and saves this
        /// order's entry. Anonymous entries become PAID. PAID and CANCELED entries are final.
        /// Manual ones are marked closed remotely. Regular ones are closed, deleted or cancelled by
        /// payment kind. Without a stored entry the method only logs, and with SendAllPayments it
        /// builds an order model carrying a payment method.
        /// </summary>
        void CheckClosedOrder(Guid orderId)
        {
            Monitor.Enter(monitor_lock_object);
            lock (monitor_lock_object)
            {
                _logger.SignedInfo($"CheckOrder {orderId}");
                try
                {
                    if (Properties.Settings.Default.RegisterPaymentSystem)
                    {
                        var data = Storage.GetData(orderId);
                        if (data != null)
                        {
                            _logger.SignedInfo("Storage data found. New branch");
                            var braratro_order = PluginContext.Operations.GetOrderById(orderId);
                            SmartWallet.SwipClient client = GetSwipClientByPos(data.pos);
                            _logger.SignedInfo("Storage data order status: " + data.status);

                            // Anonymous entries have no remote order to close, so they are only
                            // marked PAID.
                            if (data.anonimous)
                            {
                                _logger.SignedInfo("Set PAID status for anonymous swip order", braratro_order);
                                data.status = OrderStatusEnum.PAID;
                                return;
                            }

                            // PAID and CANCELED are final states. A PAID entry without
                            // fiscal-before-payment and not manual gets one more remote close with
                            // the paid amount.
                            if (data.status == OrderStatusEnum.PAID || data.status == OrderStatusEnum.CANCELED)
                            {
                                if (data.status == OrderStatusEnum.PAID)
                                {
                                    if (!NeedFiscalCheckBeforePayment(braratro_order) && !data.manual)
                                    {
                                        var result1 = client.GetOrder(data.order.Id, true);
                                        if (client.CloseOrder(data.order.Id, result1.paid))
                                        {
                                            data.status = OrderStatusEnum.PAID;
                                        }
                                    }
                                }
                                return;
                            }

                            // Manual entries are closed remotely through MarkClosed with the
                            // stored total; an empty response counts as success and sets PAID.
                            if (data.manual)
                            {
                                string response;
                                client.MarkClosed(data.order.Total, data.order.Id, out response);
                                if (string.IsNullOrEmpty(response))
                                {
                                    data.status = OrderStatusEnum.PAID;
                                }
                                return;
                            }

                            var result = client.GetOrder(data.order.Id, true);
                            _logger.SignedInfo("Get order:" + JsonConvert.SerializeObject(result));

                            // Non-cash remote order. With a bonus or SBP payment item, the order
                            // was paid through the plugin and the remote order is closed. Without
                            // one, the host order was paid another way: an Open remote order is
                            // closed and CANCELED, a WaitingPay one is closed only if fully paid,
                            // and any other state is deleted and CANCELED.
                            if (!result.cash && data.manual == false)
                            {
                                var pp = braratro_order.Payments.Select(x => x.Type.Name).ToArray();
                                _logger.SignedInfo("Payments: " + String.Join(", ", pp), braratro_order);
                                if (braratro_order.Payments.FirstOrDefault(a => a.Type.Id == Bonus.Id) != null || (braratro_order.Payments.FirstOrDefault(a => a.Type.Id == SBP?.Id) != null))
                                {
                                    if (NeedFiscalCheckBeforePayment(braratro_order))
                                    {
                                        if (result.OrderStatus == SW.OrderStatus.WaitingPay)
                                        {
                                            SetPaidStatusToStorageIfOrderWasPaid(orderId, data, client, result);
                                        }
                                    }
                                    else
                                    {
                                        if (data.manual)
                                        {
                                            _logger.SignedInfo("Close manual order in swip", braratro_order);
                                            string response;
                                            client.MarkClosed(result.Total, data.order.Id, out response);
                                            if (string.IsNullOrEmpty(response))
                                            {
                                                data.status = OrderStatusEnum.PAID;
                                            }
                                        }
                                        else
                                        {
                                            if (client.CloseOrder(data.order.Id, result.paid))
                                            {
                                                data.status = OrderStatusEnum.PAID;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (result.OrderStatus == SW.OrderStatus.Open)
                                    {
                                        if (client.CloseOrder(data.order.Id, result.paid))
                                        {
                                            data.status = OrderStatusEnum.CANCELED;
                                        }
                                    }
                                    else if (result.OrderStatus == SW.OrderStatus.WaitingPay)
                                    {
                                        SetPaidStatusToStorageIfOrderWasPaid(orderId, data, client, result);
                                    }
                                    else if (client.DeleteOrder(data.order.Id))
                                    {
                                        data.status = OrderStatusEnum.CANCELED;
                                    }
                                }
                            }
                            else
                            {
                                _logger.SignedInfo($"Closing cash order. SwipDiscount: {result.swipDiscount}, Total: {result.Total}, TotalOriginal: {result.TotalOriginal}, Paid: {result.paid}", braratro_order);
                                // Cash remote order with a discount that the host order never
                                // received as a payment item: the remote order is closed with zero
                                // and the entry CANCELED.
                                if (result.swipDiscount > 0)
                                {
                                    if (braratro_order.Payments.FirstOrDefault(a => a.Type.Id == Discount.Id) == null)
                                    {
                                        _logger.SignedInfo("CANCELED cash order", braratro_order);
                                        client.CloseOrder(data.order.Id.ToString(), 0);
                                        data.status = OrderStatusEnum.CANCELED;
                                        return;
                                    }
                                }

                                _logger.SignedInfo("CLOSE cash order", braratro_order);
                                if (data.manual)
                                {
                                    string response;
                                    client.MarkClosed(result.Total, data.order.Id, out response);
                                    if (string.IsNullOrEmpty(response))
                                    {
                                        data.status = OrderStatusEnum.PAID;
                                    }
                                }
                                else
                                {
                                    if (client.CloseOrder(data.order.Id, result.paid))
                                    {
                                        data.status = OrderStatusEnum.CANCELED;
                                    }
                                }

                                // Whatever the close result above, the cash branch ends with
                                // status PAID.
                                data.status = OrderStatusEnum.PAID;
                            }
                            return;
                        }
                        else
                        {
                            _logger.SignedInfo("Storage data not found. Old branch");
                            _logger.SignedInfo("Storage data count: " + Storage.GetAllData().Count);
                        }
                    }

                    if (Properties.Settings.Default.SendAllPayments)
                    {
                        SW.Order order = SmartWalletClient.CreateSwipOrderModel(orderId, PluginContext.Operations.GetOrderById(orderId)?.Cashier);


                        // Card when any payment type is of card kind; otherwise Nal.
                        if (PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(a => a.Type.Kind == PaymentTypeKind.Card) != null)
                        {
                            order.PaymentMethod = SW.PaymentMethod.Card;
                        }
                        else
                        {
                            order.PaymentMethod = SW.PaymentMethod.Nal;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.SignedError("Error", ex);
                }
                finally
                {
                    // Runs even after an early return, so the lock is released and this order's
                    // entry saved on every path.
                    _logger.SignedInfo($"Order (id: {orderId}) END");
                    Monitor.Exit(monitor_lock_object);
                    Storage.Save(orderId);
                }
            }
        }

        /// <summary>
        /// Deletes every payment item, re-reading the order for each deletion because each one
        /// changes it.
        /// </summary>
        private void ClearPaymentItemsFromOrder(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo($"Order (id:{orderId}). Clear all payment items");
            foreach (var item in order.Payments)
            {
                PluginContext.Operations.DeletePaymentItem(item, PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.AuthenticateByPin("<PIN>"));
            }
        }

        /// <summary>
        /// Acts only when paid equals Total exactly: 500 paid of 900 leaves the status unchanged. A
        /// successful remote close marks the entry PAID; a failed one leaves it as it was.
        /// </summary>
        private static void SetPaidStatusToStorageIfOrderWasPaid(Guid orderId, SwipData storage_data, SmartWallet.SwipClient swipClient, SmartWallet.Order data)
        {
            if (data.paid == data.Total)
            {
                if (swipClient.CloseOrder(storage_data.order.Id, data.paid))
                {
                    storage_data.status = OrderStatusEnum.PAID;
                }
            }
        }

        /// <summary>
        /// Prints a slip with a heading and the QR of the chosen point of sale, or of the single
        /// merchant when pos_name stays null. Size and correction come from settings. Cancelling
        /// the point-of-sale chooser prints nothing.
        /// </summary>
        public void PrintCashQr(IViewManager view, IReceiptPrinter printer)
        {
            try
            {
                string pos_name = null;

	            if (Properties.Settings.Default.use_multimerchants)
                {
                    var posses = PluginContext.Operations.GetHostTerminalPointsOfSale();
                    var pos = view.ShowChooserPopup("Выберите точку продажи", posses.ToList(), a => a.Name);

                    if (pos is null)
                    {
                        return;
                    }
                    pos_name = pos.Name;
                }

                string qrOrder = SmartWalletClient.GetQrForPos(pos_name);
                _logger.SignedInfo("Printing qr: " + qrOrder);

                var tsk = new ReceiptSlip();
                tsk.Doc = new XElement("doc",
                                    new XElement("center", "Считайте данный QR код для получения заказа"),
                                    new XElement("qrcode", qrOrder, new XAttribute("size", Properties.Settings.Default.qrSize), new XAttribute("correction", Properties.Settings.Default.qrCorrection)));
                printer.Print(tsk);
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }            
        }

        /// <summary>
        /// Reads a QR with the card reader window on the UI thread. Invoke waits for the modal
        /// dialog, so answer is set before it is used. An empty track keeps the current QR. The
        /// result is cached, settings saved, the QR pushed to the remote side with UpdateQr, and
        /// the cashier notified.
        /// </summary>
        public void ReadQr(IViewManager view, IReceiptPrinter printer)
        {
            try
            {                
                string pos_name = null;
                if (Properties.Settings.Default.use_multimerchants)
                {
                    var posses = PluginContext.Operations.GetHostTerminalPointsOfSale();
                    var pos = view.ShowChooserPopup("Выберите точку продажи", posses.ToList(), a => a.Name);

                    if (pos is null)
                    {
                        return;
                    }
                    pos_name = pos.Name;
                }

                _logger.SignedInfo($"Qrs for pos " + pos_name + " before: " + SmartWalletClient.GetQrForPos(pos_name));

                view.ChangeProgressBarMessage("Пожалуйста, подождите");
                string answer = SmartWalletClient.GetQrForPos(pos_name);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        CardWindow card = new CardWindow();
                        card.ShowDialog();

                        answer = String.IsNullOrEmpty(card.Track) ? SmartWalletClient.GetQrForPos(pos_name) : card.Track;

                    }
                    catch (Exception ex)
                    {
                        _logger.SignedError("Error", ex);
                    }
                });
                _logger.SignedInfo("Answer is '" + answer + "'");

                view.ChangeProgressBarMessage("QR код прочитан");
                if (answer != null)
                    SmartWalletClient.SetQR(answer, pos_name);

                Properties.Settings.Default.Save();
                _logger.SignedInfo($"Qrs for pos " + pos_name + ": " + SmartWalletClient.GetQrForPos(pos_name));
                GetSwipClientByPos(pos_name).UpdateQr(SmartWalletClient.GetQrForPos(pos_name));
                PluginContext.Operations.AddNotificationMessage("QR " + SmartWalletClient.GetQrForPos(pos_name) + " успешно зарегистрирован.", Properties.Settings.Default.merchant_name);
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
        }

        /// <summary>
        /// Manual alternative to ReadQr. The QR becomes QRCodePrefix followed by the entered
        /// number, so prefix X with number 123 gives "X123". It is then cached, saved, pushed to
        /// the remote side and announced. A cancelled dialog throws and is logged, changing
        /// nothing.
        /// </summary>
        public void ReadNumberQr(IViewManager view, IReceiptPrinter printer)
        {
            try
            {                
                string pos_name = null;
                if (Properties.Settings.Default.use_multimerchants)
                {
                    var posses = PluginContext.Operations.GetHostTerminalPointsOfSale();
                    var pos = view.ShowChooserPopup("Выберите точку продажи", posses.ToList(), a => a.Name);

                    if (pos is null)
                    {
                        return;
                    }
                    pos_name = pos.Name;
                }

                _logger.SignedInfo($"Qrs for pos " + pos_name + " before: " + SmartWalletClient.GetQrForPos(pos_name));

                NumberInputDialogResult result = view.ShowInputDialog("Введите числовой код", InputDialogTypes.NumberInput) as NumberInputDialogResult;
                if (result is null)
                {
                    throw new Exception("Не введен код");
                }

                _logger.SignedInfo($"Code is '{result.Number}'");
                _logger.SignedInfo("Qr is " + Properties.Settings.Default.QRCodePrefix + result.Number.ToString());

                view.ChangeProgressBarMessage("QR код прочитан");
                if (result != null)
                    SmartWalletClient.SetQR(Properties.Settings.Default.QRCodePrefix + result.Number.ToString(), pos_name);
                Properties.Settings.Default.Save();
                _logger.SignedInfo($"Qrs for pos " + pos_name + ": " + SmartWalletClient.GetQrForPos(pos_name));
                GetSwipClientByPos(pos_name).UpdateQr(SmartWalletClient.GetQrForPos(pos_name));
                PluginContext.Operations.AddNotificationMessage("QR " + SmartWalletClient.GetQrForPos(pos_name) + " успешно зарегистрирован.", Properties.Settings.Default.merchant_name);
            }
            catch (System.Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
        }

        /// <summary>
        /// Reads the fiscal-cheque-before-payment flag from the section of the order's first table.
        /// First throws InvalidOperationException for an order without tables, so callers need
        /// orders that have a table.
        /// </summary>
        public static bool NeedFiscalCheckBeforePayment(IOrder order)
        {
            return order.Tables.First().RestaurantSection.FiscalChequeBeforePaymentEnabled;
        }

        /// <summary>
        /// Does nothing for an order already fiscalized. Otherwise it prints the fiscal cheque and
        /// then requires a stored entry. The cheque is printed before that check, so a missing
        /// entry throws after printing. Every error is shown to the cashier and rethrown.
        /// </summary>
        public static void PrintFiscalChequeBeforePaymentOrder(IOrder order, IOperationService operationService)
        {
            _logger.SignedInfo($"IsFiscalized: {order.IsFiscalizedBeforePayment}", order);
            if (order.IsFiscalizedBeforePayment) return;
            try
            {                
                operationService.PrintFiscalChequeBeforePaymentOrder(order, false, operationService.AuthenticateByPin("<PIN>"));
                var client = Storage.GetData(order.Id);
                if (client == null)
                {
                    throw new PaymentActionFailedException("Data not found", false);
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
                PluginContext.Operations.AddErrorMessage(ex.Message, Properties.Settings.Default.merchant_name + " Plugin");

                throw;
            }
        }

        /// <summary>
        /// Runs when the precheck (bill) cheque is printed. It is skipped when PrintPrecheck is off
        /// or the order is a delivery. Otherwise it creates the remote order and, for non-fast-food
        /// orders, starts TimeoutCallback's watch with status Open. The returned footer carries the
        /// pay text with a QR of the returned uri when unpaid, the paid text when already paid, and
        /// null when no uri came back. Errors are logged, and the result is null.
        /// </summary>
        ChequeExtensions PrintBillCheque(Guid orderId)
        {
            try
            {
                if(!Properties.Settings.Default.PrintPrecheck)
                {
                    _logger.SignedInfo($"Skip print precheck by setting {nameof(Properties.Settings.Default.PrintPrecheck)} = {Properties.Settings.Default.PrintPrecheck}");
                    return null;
                }
                _logger.SignedInfo($"Print precheck for order {orderId}");
                string errorMessage;
                string walletId;
                bool paymentSuccessful;
                var order = PluginContext.Operations.GetOrderById(orderId);
                if(order is IDeliveryOrder)
                {
                    _logger.SignedInfo("Skip print precheque. It's delivery order", order);
                    return null;
                }
                var uri = SmartWalletClient.CreateOrder(orderId, order.Cashier, out errorMessage, out paymentSuccessful, out walletId, "", true, false, null);

                _logger.SignedInfo("Qr: " + uri + ", paid: " + paymentSuccessful, order);
                if (!order.IsFastFoodOrder)
                {
                    var swipData = Storage.GetData(order.Id);
                    _logger.SignedInfo($"Swip data. OrderId: {swipData.orderId}", order);
                    // Overwrites any earlier watch for this order, restarting its threshold clock
                    // from now.
                    _orders[swipData.orderId] = new ValueTuple<DateTime, SW.OrderStatus, bool>(DateTime.UtcNow, SW.OrderStatus.Open, false);
                }

                if (uri != null && !paymentSuccessful)
                {
                    var resultCheque = new ChequeExtensions
                    {
                        AfterFooter = new XElement("center", Properties.Settings.Default.SwipPayText,
                            new XElement("center", new XElement("qrcode", uri, new XAttribute("size", Properties.Settings.Default.qrSize), new XAttribute("correction", Properties.Settings.Default.qrCorrection))))
                    };

                    _logger.SignedInfo("Printing: " + JsonConvert.SerializeObject(resultCheque), order);
                    return resultCheque;
                }
                else if (paymentSuccessful)
                {
                    return new ChequeExtensions
                    {
                        AfterFooter = new XElement("center", Properties.Settings.Default.SwipPaidText)
                    };
                }
                else
                {
                    _logger.SignedInfo("Error: " + errorMessage, order);
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
            return null;
        }

        /// <summary>
        /// Reuses an existing WPF Application. Otherwise it starts an STA thread running a new
        /// Application with explicit shutdown, so closing windows never ends it. The method blocks
        /// until Startup fires, which guarantees Application.Current exists on return. The startup
        /// handler detaches itself after signalling.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    startupHandler = new StartupEventHandler((s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    });
                    app.Startup += startupHandler;

                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Stops the dispatcher loop of Application.Current and waits for its thread to end.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }

        /// <summary>
        /// Handles a check-in request for one order. POST binds a customer by phone or wallet id
        /// and marks the entry manual. Any other method unbinds: the entry is removed, and its
        /// client removed from the host order. With send_answer false the same work runs without
        /// writing an HTTP reply.
        /// </summary>
        private void CheckinClient(string method, HttpListenerResponse response, string body, Guid orderId, bool send_answer = true)
        {
            if (method == "POST")
            {
                var value = JsonConvert.DeserializeObject<CheckinRequest>(body).Value?.TrimStart('+');
                var storageData = Storage.GetData(orderId);
                var order = PluginContext.Operations.GetOrderById(orderId);
                string walletId = null;
                string phone = null;
                string errorMessage = null;
                string uri = null;
                bool paymentSuccessful = false;
                // Only the prefix and length are checked: "+7" followed by ten more characters
                // becomes an 11-character phone. Anything else is taken as a wallet id.
                if ((value.StartsWith("7") || value.StartsWith("8")) && value.Length == 11)
                {
                    phone = value;
                }
                else
                {
                    walletId = value;
                }
                // Without a pre-created multi-merchant entry, the remote orders are created first,
                // taking splits into account, and the child entries filled in. Each failure is
                // answered with status 200 and an error body.
                if (storageData == null || !storageData.multi_merchant_pre_created)
                {
                    if (!SwipPaymentProcessor.CheckForSplittedOrderAndCreate(orderId, order.Cashier, ref errorMessage, ref uri, ref paymentSuccessful, walletId, phone))
                    {
                        if (send_answer)
                        {
                            SendAnswer(response, 200, new { error = errorMessage });
                        }
                        return;
                    }
                    storageData = SwipPaymentProcessor.FillChildOrdersData(orderId, order, null, ref errorMessage, walletId, phone);
                    if (storageData == null)
                    {
                        if (send_answer)
                        {
                            SendAnswer(response, 200, new { error = errorMessage });
                        }
                        return;
                    }
                }
                // A customer is bound only once per entry; later check-ins reuse the stored
                // manual_response.
                if (storageData.manual_response == null)
                {
                    var bindResponse = SmartWalletClient.BindCustomer(storageData.order.Id, walletId, phone, null, storageData.parentOrderId, out errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        if (send_answer)
                        {
                            SendAnswer(response, 200, new { error = errorMessage });
                        }
                        return;
                    }
                    storageData.manual = true;
                    storageData.manual_response = bindResponse;
                    storageData.wallet_id = walletId;
                    storageData.phone = phone;
                }
                // Runs for both new and repeated check-ins, so the host order is updated from the
                // stored bind response each time before the entry is saved.
                Helper.AddOrReplaceStorageData(orderId, storageData.manual_response, walletId, phone, PluginContext.Operations);
                Storage.Save(orderId);
                if (send_answer)
                {
                    SendAnswer(response, 204, null);
                }
                return;
            }

            // The entry is removed before the client is, so an unbind clears the entry even if
            // removing the client fails.
            var data = Storage.GetData(orderId);
            Storage.RemoveData(orderId);
            if (data != null)
            {
                PluginContext.Operations.RemoveOrderClient(PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.GetClientById(data.client), PluginContext.Operations.AuthenticateByPin("<PIN>"));
            }
            if (send_answer)
            {
                SendAnswer(response, 204, null);
            }
        }

        /// <summary>
        /// Writes an HTTP reply. Nothing is written when response is null. Otherwise the status
        /// code is set, a UTF-8 JSON body with Content-Type is written when resp is not null, and
        /// the output stream is closed to finish the response. Errors are only logged.
        /// </summary>
        private void SendAnswer(HttpListenerResponse response, int code, object resp)
        {
            try
            {
                if (response == null)
                {
                    return;
                }
                PluginContext.Log.Info("HTTP CODE: " + code.ToString() + ", BODY: " + (resp == null ? "null" : JsonConvert.SerializeObject(resp)));
                response.StatusCode = code;
                if (resp != null)
                {
                    response.Headers.Add("Content-Type", "application/json");
                    using (var writer = new StreamWriter(response.OutputStream, Encoding.UTF8))
                    {
                        writer.WriteLine(JsonConvert.SerializeObject(resp));
                    }
                }
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
