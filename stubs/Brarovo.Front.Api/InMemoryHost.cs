// Stand-in for the point-of-sale host's API (Brarovo.Front.Api): the small in-memory host behind PluginContext.
// A host program or a test sets it up (InMemoryHost.Current = new InMemoryHost(dir); host.Orders.Add(...) ...).
// It holds no licence and can be given none: every registration call throws LicenseRestrictionException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.StandIn
{
    public sealed class InMemoryHost : IOperationService, IIntegrationService, ITerminalSettings
    {
        private int lastChequeNumber;

        public InMemoryHost(string dataDirectory)
        {
            DataDirectory = dataDirectory;
        }

        /// <summary>The host behind PluginContext.</summary>
        public static InMemoryHost Current { get; set; } = new InMemoryHost(Path.Combine(Path.GetTempPath(), "Brarovo.Front.Api.StandIn"));

        public string DataDirectory { get; }
        public Notifications Notifications { get; } = new Notifications();
        public Log Log { get; } = new Log();
        public string ShutdownReason { get; private set; }

        public List<Order> Orders { get; } = new List<Order>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<User> Users { get; } = new List<User>();
        public List<Client> Clients { get; } = new List<Client>();
        public List<Terminal> Terminals { get; } = new List<Terminal>();
        public Terminal HostTerminal { get; set; } = new Terminal { Name = "Stand-in terminal" };
        public bool IsMainTerminal { get; set; } = true;
        public List<PointOfSale> PointsOfSale { get; } = new List<PointOfSale>();
        /// <summary>The user of GetDefaultCredentials.</summary>
        public User DefaultUser { get; set; }
        public bool AllCafeSessionsClosed { get; set; }
        /// <summary>Messages the plug-in asked the host to show: (kind, message, source).</summary>
        public List<(string Kind, string Message, string Source)> Messages { get; } = new List<(string, string, string)>();
        /// <summary>Answers other terminals give to CallExternalOperation: (plug-in, operation, argument, terminal) → result.</summary>
        public Func<string, string, object, ITerminal, object> ExternalOperations { get; set; }

        public void Shutdown(string reason)
        {
            ShutdownReason = reason;
            Log.Error("Shutdown: " + reason);
        }

        public string GetDataStorageDirectoryPath()
        {
            Directory.CreateDirectory(DataDirectory);
            return DataDirectory;
        }

        // ---- Registration: no licence here, ever.
        /// <summary>Registrations the plug-in asked for and the host refused.</summary>
        public List<string> Refused { get; } = new List<string>();

        private LicenseRestrictionException NoLicence(string what)
        {
            Refused.Add(what);
            return new LicenseRestrictionException(what + ": the plug-in's licence module is not licensed on this host.");
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsAsync = false) => throw NoLicence(nameof(RegisterPaymentSystem));
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => throw NoLicence(nameof(RegisterChequeTaskProcessor));
        public IDisposable RegisterExternalOperation(string pluginName, string operationName, Func<(string, object, object, Guid), string> handler) => throw NoLicence(nameof(RegisterExternalOperation));
        public IDisposable RegisterExternalOperation<TIn, TOut>(string pluginName, string operationName, Func<(TIn, object, object, Guid), TOut> handler) => throw NoLicence(nameof(RegisterExternalOperation));
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback) => throw NoLicence(nameof(AddButtonToPluginsMenu));
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback) => throw NoLicence(nameof(AddButtonToOrderEditScreen));
        public (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool flag1, bool flag2, Action<(IOrder, IOperationService, IViewManager)> callback) => throw NoLicence(nameof(AddButtonToPaymentScreen));
        public IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IViewManager, IOrder)> callback) => throw NoLicence(nameof(AddButtonToClosedOrderScreen));
        public IDisposable AddButtonToProductsReturnScreen(string caption, Action<(IViewManager, Guid)> callback) => throw NoLicence(nameof(AddButtonToProductsReturnScreen));

        public TOut CallExternalOperation<TIn, TOut>(int moduleId, string pluginName, string operationName, TIn arg, ITerminal terminal)
        {
            if (ExternalOperations == null)
                throw new InvalidOperationException($"No terminal answers {pluginName}.{operationName}.");
            return (TOut)ExternalOperations(pluginName, operationName, arg, terminal);
        }

        // ---- Orders.
        public IOrder GetOrderById(Guid orderId) => Own(orderId);
        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(x => x.Id == orderId);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false) =>
            Orders.Where(x => (includeDeleted || x.Status != OrderStatus.Deleted) && (includeClosed || x.Status != OrderStatus.Closed)).ToList();

        private Order Own(Guid orderId) => Orders.FirstOrDefault(x => x.Id == orderId) ?? throw new ArgumentException("Order not found: " + orderId);
        private Order Own(IOrder order) => Own(order.Id);

        private void Changed(Order order) => order.Revision++;

        private IPointOfSale PointOfSaleOf(IOrderRootItem item)
        {
            var product = item is IOrderProductItem p ? p.Product : (item as IOrderCompoundItem)?.PrimaryComponent?.Product;
            return product?.CookingPlaceType == null ? null : TryGetPointOfSaleByCookingPlaceType(product.CookingPlaceType);
        }

        public IOrderSplitCheckResult NeedToSplitOrderBeforePayment(IOrder order)
        {
            var points = Own(order).Items.Where(x => !x.Deleted).Select(PointOfSaleOf).Where(x => x != null).Distinct().ToList();
            return points.Count > 1
                ? new OrderSplitCheckResult(CheckSplitRequiredResult.SplitRequired, null)
                : new OrderSplitCheckResult(CheckSplitRequiredResult.NotRequired, points.FirstOrDefault() ?? PointsOfSale.FirstOrDefault());
        }

        /// <summary>Closes the order: its payments must cover ResultSum; they become Processed and a cheque is printed.</summary>
        public void PayOrder(IOrder order, bool flag, ICredentials credentials, object extra = null)
        {
            var own = Own(order);
            if (own.Status != OrderStatus.New && own.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order {own.Number} is {own.Status}.");
            if (own.Payments.Sum(x => x.Sum) < own.ResultSum)
                throw new InvalidOperationException($"Order {own.Number}: payments {own.Payments.Sum(x => x.Sum)} do not cover {own.ResultSum}.");
            foreach (var payment in own.Payments.OfType<PaymentItem>()) payment.Status = PaymentStatus.Processed;
            if (!own.IsFiscalizedBeforePayment) own.FiscalChequeNumbers.Add(++lastChequeNumber);
            own.Status = OrderStatus.Closed;
            Changed(own);
        }

        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool flag, ICredentials credentials, object extra = null)
        {
            var own = Own(order);
            own.FiscalChequeNumbers.Add(++lastChequeNumber);
            own.IsFiscalizedBeforePayment = true;
            Changed(own);
        }

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            var own = Own(order);
            if (own.Status != OrderStatus.Bill) throw new InvalidOperationException($"Order {own.Number} is not billed.");
            own.Status = OrderStatus.New;
            Changed(own);
        }

        public void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials)
        {
            var own = Own(order);
            own.ExternalData[key] = value;
            Changed(own);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            Own(order).ExternalData.TryGetValue(key, out var item) ? item?.Value : null;

        public IOrderGuestItem AddOrderGuest(string name, IOrder order, ICredentials credentials)
        {
            var own = Own(order);
            var guest = new OrderGuest { Name = name };
            own.Guests.Add(guest);
            Changed(own);
            return guest;
        }

        public void DeleteOrderGuest(IOrder order, IOrderGuestItem guest, ICredentials credentials)
        {
            var own = Own(order);
            own.Guests.Remove((OrderGuest)guest);
            Changed(own);
        }

        // ---- Payments and discounts (applied at once, or recorded by an edit session until SubmitChanges).
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            PaymentTypes.Where(x => x.PaymentSystemKey == paymentSystemKey).ToList();

        public void AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials, object extra1 = null, object extra2 = null) =>
            Apply(order, x => x.Payments.Add(NewPayment(sum, additionalData, paymentType)));

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Apply(order, ChangeSum(sum, minSum, maxSum, paymentItem));

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => Apply(order, DeletePayment(paymentItem));

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials) =>
            Apply(order, AddDiscount(sum, discountType));

        public void ChangeSelectiveDiscount(IEnumerable<(Guid, decimal)> items, IOrder order, IDiscountType discountType, ICredentials credentials) =>
            Apply(order, SelectiveDiscount(items, discountType));

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials) => Apply(order, RemoveDiscount(discount));

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var edit = (EditSession)session;
            var revisions = new Dictionary<Guid, int>();
            foreach (var (orderId, change) in edit.Changes)
            {
                var own = Own(orderId);
                change(own);
                revisions[orderId] = own.Revision + 1;
            }
            foreach (var changed in revisions) Own(changed.Key).Revision = changed.Value;
            edit.Changes.Clear();
            return new SubmittedEntities(revisions);
        }

        private void Apply(IOrder order, Action<Order> change)
        {
            var own = Own(order);
            change(own);
            Changed(own);
        }

        internal static PaymentItem NewPayment(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType) =>
            new PaymentItem { Sum = sum, Type = paymentType, Status = PaymentStatus.New, IsProcessedAsDiscount = paymentType.ProcessAsDiscount };

        internal static Action<Order> ChangeSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem) => order =>
        {
            if (sum < minSum || sum > maxSum) throw new ArgumentOutOfRangeException(nameof(sum), $"{sum} is not within [{minSum}; {maxSum}].");
            ((PaymentItem)order.Payments.First(x => x.Id == paymentItem.Id)).Sum = sum;
        };

        internal static Action<Order> DeletePayment(IPaymentItem paymentItem) => order =>
        {
            if (order.Payments.RemoveAll(x => x.Id == paymentItem.Id) == 0) throw new ArgumentException("Payment not found: " + paymentItem.Id);
        };

        internal static Action<Order> AddDiscount(decimal sum, IDiscountType discountType) => order =>
            order.AppliedDiscounts.Add(new AppliedDiscountItem { Discount = new DiscountItem { DiscountType = discountType }, DiscountSum = sum });

        /// <summary>Spreads the discount of that type over the given items (item id, sum); adds the discount when the order has none.</summary>
        internal static Action<Order> SelectiveDiscount(IEnumerable<(Guid, decimal)> items, IDiscountType discountType) => order =>
        {
            var applied = order.AppliedDiscounts.OfType<AppliedDiscountItem>().FirstOrDefault(x => x.DiscountTypeId == discountType.Id);
            if (applied == null)
            {
                applied = new AppliedDiscountItem { Discount = new DiscountItem { DiscountType = discountType } };
                order.AppliedDiscounts.Add(applied);
                applied.DiscountSum = items.Sum(x => x.Item2);
            }
            ((DiscountItem)applied.Discount).IsSelectivelyApplied = true;
            applied.DiscountSumByOrderItemId.Clear();
            foreach (var (itemId, sum) in items) applied.DiscountSumByOrderItemId[itemId] = sum;
        };

        internal static Action<Order> RemoveDiscount(IDiscountItem discount) => order =>
            order.AppliedDiscounts.RemoveAll(x => x.Discount == discount);

        // ---- Terminals, points of sale, users.
        public ITerminal GetHostTerminal() => HostTerminal;
        public ITerminalSettings GetHostTerminalSettings() => this;
        public IReadOnlyList<ITerminal> GetTerminals() => new[] { HostTerminal }.Concat(Terminals).ToList();
        public ITerminal GetTerminalById(Guid terminalId) => GetTerminals().FirstOrDefault(x => x.Id == terminalId) ?? throw new ArgumentException("Terminal not found: " + terminalId);
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => PointsOfSale;
        public IPointOfSale TryGetPointOfSaleByCookingPlaceType(ICookingPlaceType cookingPlaceType) =>
            PointsOfSale.FirstOrDefault(x => x.CookingPlaceTypeIds.Contains(cookingPlaceType.Id));
        public IUser TryGetUserById(Guid userId) => Users.FirstOrDefault(x => x.Id == userId);
        public bool IsAllCafeSessionsClosed() => AllCafeSessionsClosed;
        public ICredentials GetDefaultCredentials() => new Credentials(DefaultUser);

        public ICredentials AuthenticateByPin(string pin) =>
            new Credentials(Users.FirstOrDefault(x => x.Pin != null && x.Pin == pin) ?? throw new UnauthorizedAccessException("Wrong pin."));

        public ICredentials AuthenticateByUser(IUser user, Guid clientId) => new Credentials(user ?? throw new ArgumentNullException(nameof(user)));

        // ---- Clients.
        public IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType = 0, ClientFields clientFields = 0)
        {
            if (clientFields == 0) clientFields = ClientFields.All;
            bool Fits(string value) => value != null && searchValue != null &&
                (searchType == SearchType.ByAnyOccurenceAndSearchNoEmailAndNNMode ? value.IndexOf(searchValue, StringComparison.OrdinalIgnoreCase) >= 0 : string.Equals(value, searchValue, StringComparison.OrdinalIgnoreCase));
            return Clients.Where(x =>
                (clientFields.HasFlag(ClientFields.Id) && Fits(x.Id.ToString())) ||
                (clientFields.HasFlag(ClientFields.Name) && searchType != SearchType.ByCard && Fits(x.Name)) ||
                ((clientFields.HasFlag(ClientFields.Card) || clientFields.HasFlag(ClientFields.MagneticCardString)) && Fits(x.CardNumber))).ToList();
        }

        public IClient TryGetClientById(Guid clientId) => Clients.FirstOrDefault(x => x.Id == clientId);
        public IClient TryGetClientByPhone(string phone, ICredentials credentials) => Clients.FirstOrDefault(x => x.Phones.Any(p => p.PhoneValue?.TrimStart('+') == phone?.TrimStart('+')));
        public IClient TryGetClientByCardNumber(string cardNumber, ICredentials credentials) => Clients.FirstOrDefault(x => x.CardNumber != null && x.CardNumber == cardNumber);

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            if (TryGetClientById(id) != null) throw new ArgumentException("Client exists: " + id);
            var client = new Client { Id = id, Name = name, CardNumber = cardNumber };
            if (phones != null) client.Phones.AddRange(phones);
            Clients.Add(client);
            return client;
        }

        public bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            var own = Own(order);
            if (own.CustomerIds.Contains(client.Id)) return false;
            own.CustomerIds.Add(client.Id);
            Changed(own);
            return true;
        }

        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            var own = Own(order);
            if (own.CustomerIds.Remove(client.Id)) Changed(own);
        }

        // ---- Messages.
        public void AddNotificationMessage(string message, string source) => AddMessage("notification", message, source);
        public void AddWarningMessage(string message, string source, object extra = null) => AddMessage("warning", message, source);
        public void AddErrorMessage(string message, string source, object extra = null) => AddMessage("error", message, source);

        private void AddMessage(string kind, string message, string source)
        {
            Messages.Add((kind, message, source));
            Log.Info($"[{kind}] {source}: {message}");
        }
    }

    /// <summary>Records changes; InMemoryHost.SubmitChanges applies them in order.</summary>
    public sealed class EditSession : IEditSession
    {
        internal EditSession() { }

        internal List<(Guid OrderId, Action<Order> Change)> Changes { get; } = new List<(Guid, Action<Order>)>();

        public bool HasChanges => Changes.Count != 0;

        public IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, object extra1 = null, object extra2 = null)
        {
            var payment = InMemoryHost.NewPayment(sum, additionalData, paymentType);
            Changes.Add((order.Id, x => x.Payments.Add(payment)));
            return payment;
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order) => Changes.Add((order.Id, InMemoryHost.ChangeSum(sum, minSum, maxSum, paymentItem)));
        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Changes.Add((order.Id, InMemoryHost.DeletePayment(paymentItem)));
        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) => Changes.Add((order.Id, InMemoryHost.DeletePayment(paymentItem)));
        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) => Changes.Add((order.Id, InMemoryHost.AddDiscount(sum, discountType)));
        public void ChangeSelectiveDiscount(IEnumerable<(Guid, decimal)> items, IOrder order, IDiscountType discountType)
        {
            var list = items.ToList();
            Changes.Add((order.Id, InMemoryHost.SelectiveDiscount(list, discountType)));
        }
        public void DeleteDiscount(IDiscountItem discount, IOrder order) => Changes.Add((order.Id, InMemoryHost.RemoveDiscount(discount)));
    }

    internal sealed class SubmittedEntities : ISubmittedEntities
    {
        private readonly Dictionary<Guid, int> revisions;
        public SubmittedEntities(Dictionary<Guid, int> revisions) { this.revisions = revisions; }
        public int? GetRevision<T>(Guid entityId) => typeof(T) == typeof(IOrder) && revisions.TryGetValue(entityId, out var revision) ? revision : (int?)null;
    }

    internal sealed class OrderSplitCheckResult : IOrderSplitCheckResult
    {
        public OrderSplitCheckResult(CheckSplitRequiredResult result, IPointOfSale pointOfSale)
        {
            CheckSplitRequiredResult = result;
            PointOfSale = pointOfSale;
        }
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; }
        public IPointOfSale PointOfSale { get; }
    }

    /// <summary>The host's notifications: a host program or a test raises them with OnNext / Raise.</summary>
    public sealed class Notifications : INotificationService
    {
        public Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Subject<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; } = new Subject<EntityChangedEventArgs<ICafeSession>>();
        public Subject<ICafeSession> CafeSessionClosing { get; } = new Subject<ICafeSession>();
        public Subject<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters { get; } = new Subject<(IOrder, Guid[], IUser)>();
        public Subject<IReadOnlyList<IUser>> UserSessionChanged { get; } = new Subject<IReadOnlyList<IUser>>();
        public Subject<(IPaymentItem, IOrder, IViewManager)> BeforePaymentAdded { get; } = new Subject<(IPaymentItem, IOrder, IViewManager)>();
        public ChequePrintingNotification<ChequeExtensions> BillChequePrinting { get; } = new ChequePrintingNotification<ChequeExtensions>();
        public ChequePrintingNotification<CashCheque> CashChequePrinting { get; } = new ChequePrintingNotification<CashCheque>();
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<(IOrder, Guid, IUser)> OrderStorned { get; } = new Subject<(IOrder, Guid, IUser)>();
        public Subject<(IOrder, IUser)> OrderBillCancelled { get; } = new Subject<(IOrder, IUser)>();
        public Subject<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; } = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<(IOrder, IViewManager, IOperationService)> BeforeProceedOrderPayment { get; } = new Subject<(IOrder, IViewManager, IOperationService)>();
        public Subject<(IOrder, IReadOnlyCollection<IPaymentItem>)> BeforeDoCheque { get; } = new Subject<(IOrder, IReadOnlyCollection<IPaymentItem>)>();

        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
        IObservable<EntityChangedEventArgs<ICafeSession>> INotificationService.CafeSessionChanged => CafeSessionChanged;
        IObservable<ICafeSession> INotificationService.CafeSessionClosing => CafeSessionClosing;
        IObservable<(IOrder, Guid[], IUser)> INotificationService.OrderSplittedByCashRegisters => OrderSplittedByCashRegisters;
        IObservable<IReadOnlyList<IUser>> INotificationService.UserSessionChanged => UserSessionChanged;
        IObservable<(IPaymentItem, IOrder, IViewManager)> INotificationService.BeforePaymentAdded => BeforePaymentAdded;
        IChequePrintingNotification<ChequeExtensions> INotificationService.BillChequePrinting => BillChequePrinting;
        IChequePrintingNotification<CashCheque> INotificationService.CashChequePrinting => CashChequePrinting;
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<(IOrder, Guid, IUser)> INotificationService.OrderStorned => OrderStorned;
        IObservable<(IOrder, IUser)> INotificationService.OrderBillCancelled => OrderBillCancelled;
        IObservable<(IOrder, IUser, IOperationService, IViewManager)> INotificationService.BeforeOrderBill => BeforeOrderBill;
        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;
        IObservable<(IOrder, IViewManager, IOperationService)> INotificationService.BeforeProceedOrderPayment => BeforeProceedOrderPayment;
        IObservable<(IOrder, IReadOnlyCollection<IPaymentItem>)> INotificationService.BeforeDoCheque => BeforeDoCheque;
    }

    public sealed class ChequePrintingNotification<TResult> : IChequePrintingNotification<TResult>
    {
        private readonly List<Func<Guid, TResult>> handlers = new List<Func<Guid, TResult>>();

        public IDisposable Subscribe(Func<Guid, TResult> handler)
        {
            handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => handlers.Remove(handler));
        }

        /// <summary>The host prints a cheque of the order: asks every handler for its additions.</summary>
        public IReadOnlyList<TResult> Raise(Guid orderId) => handlers.ToList().Select(x => x(orderId)).ToList();
    }

    /// <summary>The host's log: keeps the lines and writes them to standard error.</summary>
    public sealed class Log : ILog
    {
        public List<string> Lines { get; } = new List<string>();
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
            lock (Lines) Lines.Add(line);
            Console.Error.WriteLine(line);
        }
    }

    /// <summary>What the host passes to a payment processor as its data context: keeps the rollback data.</summary>
    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public object RollbackData { get; set; }
        public T GetRollbackData<T>() => RollbackData is T data ? data : default;
        public void SetRollbackData<T>(T data) => RollbackData = data;
    }

    /// <summary>Records what it was asked to print.</summary>
    public sealed class ReceiptPrinter : IReceiptPrinter
    {
        public List<ReceiptSlip> Printed { get; } = new List<ReceiptSlip>();
        public void Print(ReceiptSlip slip) => Printed.Add(slip);
    }

    /// <summary>
    /// Records every popup and dialog it was asked to show (Shown) and answers them from Answers, which the host
    /// program fills beforehand: an int (chooser index), a bool (yes/no) or an IInputDialogResult. With no fitting
    /// answer queued it answers like a cashier who cancels: -1 / null / no.
    /// </summary>
    public sealed class ViewManager : IViewManager
    {
        public List<string> Shown { get; } = new List<string>();
        public Queue<object> Answers { get; } = new Queue<object>();

        private T Answer<T>(T cancel) => Answers.Count != 0 && Answers.Peek() is T answer ? (T)Answers.Dequeue() : cancel;

        public void ShowOkPopup(string title, string message, string buttonText = null) => Shown.Add($"ok: {title}: {message}");
        public void ShowClosePopup(string title, string message, string buttonText = null) => Shown.Add($"close: {title}: {message}");
        public void ShowErrorPopup(string message, object extra = null) => Shown.Add($"error: {message}");
        public void ChangeProgressBarMessage(string message) => Shown.Add($"progress: {message}");

        public bool ShowYesNoPopup(string title, string message, string yesText = null, string noText = null)
        {
            Shown.Add($"yes/no: {title}: {message}");
            return Answer(false);
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = 0, object extra = null)
        {
            Shown.Add($"chooser: {title}: {string.Join(" | ", items)}");
            var index = Answer(-1);
            return index >= 0 && index < items.Count ? index : -1;
        }

        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = null, ButtonWidth buttonWidth = 0) where T : class
        {
            Shown.Add($"chooser: {title}: {string.Join(" | ", items.Select(textGetter))}");
            var index = Answer(-1);
            return index >= 0 && index < items.Count ? items[index] : null;
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes types, int? initial = null)
        {
            Shown.Add($"input: {title}: {types}");
            return Answer<IInputDialogResult>(null);
        }

        public IInputDialogResult ShowExtendedInputDialog(string title, string subtitle, ExtendedInputDialogSettings settings)
        {
            Shown.Add($"extended input: {title}: {subtitle}");
            return Answer<IInputDialogResult>(null);
        }
    }
}
