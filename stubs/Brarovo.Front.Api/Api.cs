// Stand-in for the point-of-sale host's API (Brarovo.Front.Api): the root namespace, as the plug-in calls it.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.OperationContexts;
using Brarovo.Front.Api.StandIn;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface IChequeTaskProcessor { }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    public interface IPaymentDataContext
    {
        T GetRollbackData<T>();
        void SetRollbackData<T>(T data);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IOrderGuestItem { }

    public interface IOrderSplitCheckResult
    {
        CheckSplitRequiredResult CheckSplitRequiredResult { get; }
        IPointOfSale PointOfSale { get; }
    }

    public interface ISubmittedEntities
    {
        int? GetRevision<T>(Guid entityId);
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IChequePrintingNotification<TResult>
    {
        IDisposable Subscribe(Func<Guid, TResult> handler);
    }

    public interface INotificationService
    {
        IObservable<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }
        IObservable<EntityChangedEventArgs<ICafeSession>> CafeSessionChanged { get; }
        IObservable<ICafeSession> CafeSessionClosing { get; }
        IObservable<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters { get; }
        IObservable<IReadOnlyList<IUser>> UserSessionChanged { get; }
        IObservable<(IPaymentItem, IOrder, IViewManager)> BeforePaymentAdded { get; }
        IChequePrintingNotification<ChequeExtensions> BillChequePrinting { get; }
        IChequePrintingNotification<CashCheque> CashChequePrinting { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder, Guid, IUser)> OrderStorned { get; }
        IObservable<(IOrder, IUser)> OrderBillCancelled { get; }
        IObservable<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<(IOrder, IViewManager, IOperationService)> BeforeProceedOrderPayment { get; }
        IObservable<(IOrder, IReadOnlyCollection<IPaymentItem>)> BeforeDoCheque { get; }
    }

    public interface IEditSession
    {
        bool HasChanges { get; }
        IPaymentItem AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, object extra1 = null, object extra2 = null);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order);
        void ChangeSelectiveDiscount(IEnumerable<(Guid, decimal)> items, IOrder order, IDiscountType discountType);
        void DeleteDiscount(IDiscountItem discount, IOrder order);
    }

    public interface IOperationService
    {
        // Registration: the plug-in's licence module is checked here.
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsAsync = false);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable RegisterExternalOperation(string pluginName, string operationName, Func<(string, object, object, Guid), string> handler);
        IDisposable RegisterExternalOperation<TIn, TOut>(string pluginName, string operationName, Func<(TIn, object, object, Guid), TOut> handler);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder, IOperationService, IViewManager)> callback);
        (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool flag1, bool flag2, Action<(IOrder, IOperationService, IViewManager)> callback);
        IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IViewManager, IOrder)> callback);
        IDisposable AddButtonToProductsReturnScreen(string caption, Action<(IViewManager, Guid)> callback);
        TOut CallExternalOperation<TIn, TOut>(int moduleId, string pluginName, string operationName, TIn arg, ITerminal terminal);

        // Orders.
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeClosed = false);
        IOrderSplitCheckResult NeedToSplitOrderBeforePayment(IOrder order);
        void PayOrder(IOrder order, bool flag, ICredentials credentials, object extra = null);
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool flag, ICredentials credentials, object extra = null);
        void CancelBill(IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IOrderGuestItem AddOrderGuest(string name, IOrder order, ICredentials credentials);
        void DeleteOrderGuest(IOrder order, IOrderGuestItem guest, ICredentials credentials);

        // Payments and discounts.
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        void AddPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials, object extra1 = null, object extra2 = null);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void ChangeSelectiveDiscount(IEnumerable<(Guid, decimal)> items, IOrder order, IDiscountType discountType, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials);

        // Terminals, points of sale, users.
        ITerminal GetHostTerminal();
        ITerminalSettings GetHostTerminalSettings();
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminal GetTerminalById(Guid terminalId);
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        IPointOfSale TryGetPointOfSaleByCookingPlaceType(ICookingPlaceType cookingPlaceType);
        IUser TryGetUserById(Guid userId);
        bool IsAllCafeSessionsClosed();
        ICredentials GetDefaultCredentials();
        ICredentials AuthenticateByPin(string pin);
        ICredentials AuthenticateByUser(IUser user, Guid clientId);

        // Clients.
        IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType = 0, ClientFields clientFields = 0);
        IClient TryGetClientById(Guid clientId);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IClient TryGetClientByCardNumber(string cardNumber, ICredentials credentials);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);

        // Messages shown by the host.
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source, object extra = null);
        void AddErrorMessage(string message, string source, object extra = null);
    }

    /// <summary>The plug-in's entry to the host. Backed by <see cref="InMemoryHost.Current"/>.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations => InMemoryHost.Current;
        public static INotificationService Notifications => InMemoryHost.Current.Notifications;
        public static ILog Log => InMemoryHost.Current.Log;
        public static IIntegrationService Integration => InMemoryHost.Current;
        public static void Shutdown(string reason) => InMemoryHost.Current.Shutdown(reason);
    }
}
