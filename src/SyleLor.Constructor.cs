/*
 * Sets up the plugin when the host loads it. It opens local order storage and the recovery queues,
 * creates three payment processors and subscribes to host notifications. It also adds screen and
 * menu buttons, can start an HTTP server, and starts timers on the main terminal. Every
 * registration is pushed onto the shared subscriptions stack. If storage cannot open, it registers
 * only a fallback button and returns early. Recovery failures report, dispose the coordinator and
 * rethrow, while license or registration errors, or a point of sale with no settings, call
 * PluginContext.Shutdown.
 */
namespace Brarovo.Front.Api.SyleLor
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Reactive;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Newtonsoft.Json;
    using Brarovo.Front.Api.Attributes;
    using Brarovo.Front.Api.Attributes.JetBrains;
    using Brarovo.Front.Api.Data.Cheques;
    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Payments;
    using Brarovo.Front.Api.Data.Security;
    using Brarovo.Front.Api.Data.Settings;
    using Brarovo.Front.Api.Data.View;
    using Brarovo.Front.Api.Devices;
    using Brarovo.Front.Api.Exceptions;
    using Brarovo.Front.Api.Extensions;
    using Brarovo.Front.Api.UI;
    using Brarovo.Front.Api.SyleLor.Logger;
    using Brarovo.Front.Api.SyleLor.Reliability;
    using Path = System.IO.Path;

    public partial class SyleLor : IFrontPlugin
    {
        /// <summary>
        /// The order of steps matters: the subscriptions stack must exist before anything is
        /// pushed, and localRecovery must exist before the try so the catch at the end of the
        /// storage block can report and dispose it.
        /// </summary>
        public SyleLor()
        {
            clicker = new Clicker();

            // Holds the disposable returned by each subscription and button registration,
            // including the single fallback button added when storage fails to open.
            subscriptions = new Stack<IDisposable>();

            // The recovery coordinator is rooted at the host's data storage directory.
            localRecovery = new Host.LocalRecoveryCoordinator(PluginContext.Integration.GetDataStorageDirectoryPath());
            try
            {
                try
                {
                    // Opening storage can throw OrderStoreOpenException. That case is handled on
                    // its own so the plugin stays loaded in a reduced mode instead of failing
                    // construction.
                    Storage = new ListStorage<SwipData>("data.json");
                }
                catch (OrderStoreOpenException)
                {
                    // The flag records the reduced start. The return below skips everything after
                    // it: no queues, health timer, processors, notification subscriptions or
                    // timers are set up.
                    orderStoreUnavailableAtStartup = true;
                    // The log call is wrapped in an empty catch so a logging failure cannot turn
                    // the reduced start into a constructor failure.
                    try { SafeLog.Warn("SWIP-STORE stage=startup outcome=local-exit-only"); } catch { }
                    try
                    {
                        // In the reduced mode this button on the order edit screen is the only UI
                        // the plugin adds. Its handler passes both items of the context tuple to
                        // ExitUnavailableSplitOrder.
                        subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen(
                            "Продолжить без SWiP",
                            context =>
                            {
                                Host.CashierFreedom.ExitUnavailableSplitOrder(context.Item1, context.Item2);
                            }));
                    }
                    catch (Exception e)
                    {
                        // A failure to add the button is logged and swallowed, so the constructor
                        // still returns normally.
                        try { SafeLog.Error(e); } catch { }
                    }
                    // This is a normal return, not an exception, so the outer catch does not run
                    // and localRecovery is neither reported nor disposed.
                    return;
                }
                try
                {
                    // The prebill index is recovered only in multi-merchant mode. A false result
                    // and a thrown exception both lead to the same legacy-fallback warning, and
                    // startup continues either way.
                    if (Properties.Settings.Default.use_multimerchants &&
                        !PrebillJournal.RecoverIndex(System.IO.Path.Combine(Storage.DataDirectory, "prebill-groups")))
                        SafeLog.Warn("SWIP-PREBILL-INDEX stage=startup outcome=legacy-fallback");
                }
                catch
                {
                    try { SafeLog.Warn("SWIP-PREBILL-INDEX stage=startup outcome=legacy-fallback"); } catch { }
                }
                // Four queues are opened by name inside the try, so a failure here or in
                // RecoverNotifications reaches the outer catch.
                blockingOrders = localRecovery.Queue("blocking");
                _closedOrders = localRecovery.Queue("closed");
                _deletedOrders = localRecovery.Queue("deleted");
                _canceledOrders = localRecovery.Queue("canceled");
                localRecovery.RecoverNotifications();
            }
            catch
            {
                // For any failure after storage opened, this reports the recovery state, disposes
                // the coordinator and rethrows the original exception, so the plugin is not
                // constructed.
                localRecovery.Report();
                localRecovery.Dispose();
                throw;
            }
            // Runs only once recovery setup has succeeded. The first health report comes one
            // minute after construction and then every minute, routed through PluginRuntime.Timer
            // under the name "HealthReport".
            healthTimer = new Timer(_ => PluginRuntime.Timer(__ => { localRecovery.Report(); }, null, "HealthReport"), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            swipPaymentSystem = new SelnorenPaymentProcessor();
            // Starts empty and gets the three processors added below in the order SWiP, discount,
            // SBP. That happens after the payment-screen subscription and the three order handlers
            // have already run.
            Processors = new List<IPaymentProcessor> { };
            // This subscription is made whatever the RegisterPaymentSystem setting is.
            subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigateToPaymentScreen));
            HandleCanceledOrder();
            HandleDeletedOrder();
            HandleClosedOrders();
            var discountPaymentSystem = new SelnorenDiscountPaymentProcessor();
            var sbpPaymentSystem = new SwipSbpPaymentProcessor();
            Processors.Add(swipPaymentSystem);
            Processors.Add(discountPaymentSystem);
            Processors.Add(sbpPaymentSystem);
            _logger.SignedInfo("SyleLor Payment Type Initialization started.");
            // Uses the assembly's informational version string when that attribute is present, and
            // otherwise the numeric assembly version.
            Version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Sets TLS 1.2 for ServicePointManager-based connections across the whole process,
            // before the HTTP server or any client work below.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            subscriptions.Push(
                PluginContext.Notifications.CafeSessionChanged.Subscribe(
                    a =>
                    {
                        // ResponsibleManager may be null. Logging tolerates that through
                        // null-conditionals, but only a non-null manager overwrites and saves
                        // user_id.
                        var user = a.Entity.ResponsibleManager;
                        _logger.SignedInfo($"User {user?.Name} (id:{user?.Id})", nameof(PluginContext.Notifications.CafeSessionChanged));
                        if (user != null)
                        {
                            Properties.Settings.Default.user_id = user.Id;
                            Properties.Settings.Default.Save();
                        }
                    }
                )
            );

            subscriptions.Push(
                PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters)
            );

            subscriptions.Push(
                PluginContext.Notifications.UserSessionChanged.Subscribe(
                    ctx =>
                    {
                        // Each user with an open session whose role matches cashier_role, ignoring
                        // case on both sides, overwrites and saves user_id. If several match, the
                        // last one in the sequence is the one kept.
                        foreach (var user in ctx)
                        {
                            _logger.SignedInfo($"User {user.Name} session is open: {user.IsSessionOpen}", nameof(PluginContext.Notifications.UserSessionChanged));
                            if (user.IsSessionOpen)
                            {
                                if (user.GetUserRoles().Any(x => x.Name.ToLower() == Properties.Settings.Default.cashier_role.ToLower()))
                                {
                                    _logger.SignedInfo("Current user (" + user.Name + ") is cashier", nameof(PluginContext.Notifications.UserSessionChanged));
                                    Properties.Settings.Default.user_id = user.Id;
                                    Properties.Settings.Default.Save();
                                }
                            }
                        }
                    }
                )
            );

            // Only LicenseRestrictionException and PaymentSystemRegistrationException are caught
            // here. Any other exception leaves the constructor.
            try
            {
                InitializeUiDispatcher();
                subscriptions.Push(
                    PluginContext.Notifications.BeforePaymentAdded.Subscribe(
                        BeforePaymentAdded
                    )
                );

                // When this setting is false, none of the following are set up: payment systems,
                // cheque hooks, buttons, the HTTP server or session-close cleanup. The
                // blocking-order handling, OrderChanged, payment and cheque validation, and the
                // Sync operation are still registered.
                if (Properties.Settings.Default.RegisterPaymentSystem)
                {
                    // A registration that throws PaymentSystemRegistrationException jumps to the
                    // catch below, which shuts the plugin down. Subscriptions pushed before that
                    // point stay on the stack.
                    subscriptions.Push(
                        PluginContext.Operations.RegisterPaymentSystem(swipPaymentSystem, false)
                    );

                    subscriptions.Push(
                        PluginContext.Operations.RegisterPaymentSystem(discountPaymentSystem, false)
                    );

                    subscriptions.Push(
                        PluginContext.Operations.RegisterPaymentSystem(sbpPaymentSystem, false)
                    );

                    subscriptions.Push(
                        PluginContext.Notifications.BillChequePrinting.Subscribe(PrintBillCheque)
                    );

                    subscriptions.Push(
                        PluginContext.Notifications.CashChequePrinting.Subscribe(CashCheque)
                    );

                    subscriptions.Push(
                        PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor())
                    );

                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToOrderEditScreen("Swip Check-in", SwipCheckinButton)
                    );

                    Host.CashierFreedom.RegisterButtons(subscriptions, PluginContext.Operations);

                    subscriptions.Push(
                        PluginContext.Notifications.CafeSessionClosing.Subscribe(
                            a =>
                            {
                                // On session close the in-memory order tracking is cleared, while
                                // the log records that persistent order evidence is kept. The
                                // handled-deleted set is replaced with a new empty bag rather than
                                // cleared in place.
                                ClearOrders();
                                _logger.SignedInfo("Session ended; persistent order evidence retained for reconciliation and returns", nameof(PluginContext.Notifications.CafeSessionClosing));
                                _handledDeletedOrders = new ConcurrentBag<Guid>();
                                MultiBindedOrders.Clear();
                                SplitHandledOrders.Clear();
                                SplittedOrders.Clear();
                                SplittedChildOrders.Clear();
                            }
                        )
                    );

                    // The HTTP server starts only for a positive port. The request handler is
                    // attached before Start, so requests are never served without it.
                    if (Properties.Settings.Default.server_port > 0)
                    {
                        server = new HttpServer(20);
                        server.ProcessRequest += Server_ProcessRequest;
                        server.Start(Properties.Settings.Default.server_port);
                        // Logs the discount name and id when Discount is set. Nothing else here
                        // depends on it.
                        if (Discount != null)
                        {
                            SafeLog.Info(Discount.Name + " (" + Discount.Id.ToString() + ")");
                        }
                    }

                    subscriptions.Push(
                        PluginContext.Notifications.ScreenChanged.Subscribe(this)
                    );

                    subscriptions.Push(
                        PluginContext.Notifications.OrderStorned.Subscribe(OrderStorned)
                    );

                    subscriptions.Push(
                        PluginContext.Notifications.OrderBillCancelled.Subscribe(this)
                    );

                    // All plugin-menu button labels are built from merchant_name when they are
                    // registered, so a later change to that setting does not rename them.
                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToPluginsMenu("Распечатать " + Properties.Settings.Default.merchant_name + " QR код для кассы", ctx =>
                        {
                            PrintCashQr(ctx.Item1, ctx.Item2);
                        })
                    );

                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToPluginsMenu("Считать " + Properties.Settings.Default.merchant_name + " QR код сканером", ctx =>
                        {
                            ReadQr(ctx.Item1, ctx.Item2);
                        })
                    );

                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToPluginsMenu("Считать " + Properties.Settings.Default.merchant_name + " QR код вручную", ctx =>
                        {
                            ReadNumberQr(ctx.Item1, ctx.Item2);
                        })
                    );

                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToPluginsMenu("Показать " + Properties.Settings.Default.merchant_name + " QR код", ctx =>
                        {
                            // In multi-merchant mode the cashier picks a point of sale. If the
                            // chooser returns null, no QR message is shown; in single mode
                            // GetQrForPos gets null.
                            if (Properties.Settings.Default.use_multimerchants)
                            {
                                var points = PluginContext.Operations.GetHostTerminalPointsOfSale();

                                var point = ctx.Item1.ShowChooserPopup("Выберите точку продажи", points.ToList(), a => a.Name);

                                if (point != null)
                                {
                                    PluginContext.Operations.AddNotificationMessage("QR Code: " + SmartWalletClient.GetQrForPos(point.Name), Properties.Settings.Default.merchant_name);
                                }
                            }
                            else
                            {
                                PluginContext.Operations.AddNotificationMessage("QR Code: " + SmartWalletClient.GetQrForPos(null), Properties.Settings.Default.merchant_name);
                            }
                        })
                    );

                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToPluginsMenu(Properties.Settings.Default.merchant_name + ": показать версию", a =>
                        {
                            PluginContext.Operations.AddNotificationMessage(Properties.Settings.Default.merchant_name + ": " + Version, Properties.Settings.Default.merchant_name);
                        })
                    );

                    subscriptions.Push(
                        PluginContext.Operations.AddButtonToPluginsMenu(Properties.Settings.Default.merchant_name + ": привязать клиента", ctx =>
                        {
                            AddClient(ctx.Item1, ctx.Item2);
                        })
                    );

                    subscriptions.Push(
                        PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBill)
                    );
                }

                HandleBlockingOrders();

                subscriptions.Push(
                    PluginContext.Notifications.OrderChanged.Subscribe(this)
                );

                subscriptions.Push(
                    PluginContext.Notifications.BeforeProceedOrderPayment.Subscribe(BeforeProceedOrderPayment)
                );

                subscriptions.Push(
                    PluginContext.Notifications
                        .BeforeDoCheque.Subscribe(tuple => ValidateBeforeDoCheque(tuple.Item1, tuple.Item2))
                );

                // The external Sync operation deserializes the JSON in Item1 into SwipData and
                // hands it to Storage.AcceptReplica. Item4 identifies the sending terminal and is
                // used only for logging, and the operation always returns an empty string.
                subscriptions.Push(
                    PluginContext.Operations.RegisterExternalOperation(
                        "Brarovo.Front.Api.SyleLor",
                        "Sync",
                        (tuple) =>
                        {
                            var terminal = PluginContext.Operations.GetTerminalById(tuple.Item4);
                            _logger.SignedInfo($"Got data from {terminal.Name}: {tuple.Item1}", "Sync");
                            var swipData = JsonConvert.DeserializeObject<SwipData>(tuple.Item1);
                            Storage.AcceptReplica(swipData);
                            return "";
                        }
                    )
                );

                // These three timers exist only on the main terminal. The state and fastfood
                // timers first fire after `interval` and then every `interval`. The timeout timer
                // fires at once and then every 5 seconds.
                if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    _logger.SignedInfo("Start callback");
                    stateTimer = new Timer(
                        state =>
                        {
                            PluginRuntime.Timer(StateCallback, state, "StateCallback");
                        },
                        null,
                        Properties.Settings.Default.interval,
                        Properties.Settings.Default.interval
                    );

                    timeoutTimer = new Timer(
                        state =>
                        {
                            PluginRuntime.Timer(TimeoutCallback, state, "TimeoutCallback");
                        },
                        null,
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(5)
                    );
                    fastfoodTimer = new Timer(
                        state =>
                        {
                            PluginRuntime.Timer(FastfoodTimerCallback, state, "FastfoodTimerCallback");
                        },
                        null,
                        Properties.Settings.Default.interval,
                        Properties.Settings.Default.interval
                    );
                }
                // Every point of sale must have a SWiP client configured. The first one without it
                // shuts the plugin down and returns, which skips CheckQr and the background
                // reconciliation.
                if (Properties.Settings.Default.use_multimerchants)
                {
                    var pos = PluginContext.Operations.GetHostTerminalPointsOfSale();

                    foreach (var p in pos)
                    {
                        if (GetSwipClientByPos(p.Name) == null)
                        {
                            PluginContext.Shutdown("Нет настроек для точки оплаты: " + p.Name);
                            return;
                        }
                    }
                }
                CheckQr();
                // Read-only recovery starts last, after all handlers and timers are in place, with
                // BackgroundFinalReconciliation.Start as its entry point.
                localRecovery.StartReadOnlyRecovery(BackgroundFinalReconciliation.Start);
            }
            catch (LicenseRestrictionException e)
            {
                // A license restriction is logged as a warning, and the plugin shuts down with the
                // generic reason "Not inited".
                _logger.SignedWarn("LicenseRestrictionException", e);
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException e)
            {
                // The message names the SWiP processor's key and name along with the exception
                // message, then shuts down with the same generic reason.
                _logger.SignedWarn("Payment system '" + swipPaymentSystem.PaymentSystemKey + "': '" + swipPaymentSystem.PaymentSystemName + "' wasn't registered. Reason: " + e.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
        }

        private readonly TimeSpan _checkInterval = TimeSpan.FromHours(1);
        private readonly TimeSpan _problemThreshold = TimeSpan.FromHours(10);

        private object timeoutCallbackSync = new object();
        private object monitor_lock_object = new object();
        private object fastfood_lock_object = new object();

        /// <summary>
        /// A thread-safe set of order ids that is replaced with a new empty bag when the cafe
        /// session closes.
        /// </summary>
        private ConcurrentBag<Guid> _handledDeletedOrders = new ConcurrentBag<Guid>();

    }
}
