// Stand-in for the point-of-sale host's API (Brarovo.Front.Api): the data types (Data.* namespaces), as the plug-in reads them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public enum EntityEventType { Changed }

    public class EntityChangedEventArgs<T> : System.EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic) { Value = value; }

        public string Value { get; }
    }

    public interface ICafeSession
    {
        IUser ResponsibleManager { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface ICredentials { }

    public interface IRole
    {
        string Name { get; }
    }

    public interface IUser : IEntity
    {
        string Name { get; }
        bool IsSessionOpen { get; }
        IEnumerable<IRole> GetUserRoles();
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ICookingPlaceType
    {
        Guid Id { get; }
    }

    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IRestaurantSection
    {
        bool FiscalChequeBeforePaymentEnabled { get; }
    }

    public interface ITable
    {
        int Number { get; }
        IRestaurantSection RestaurantSection { get; }
    }
}

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IMeasuringUnit
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IProductScale
    {
        Guid Id { get; }
    }

    public interface IProductSize
    {
        Guid Id { get; }
    }

    public interface IProductTemplate
    {
        Guid Id { get; }
    }

    public interface ICompoundItemTemplate
    {
        Guid Id { get; }
    }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        bool CanSetOpenPrice { get; }
        ICookingPlaceType CookingPlaceType { get; }
        IMeasuringUnit MeasuringUnit { get; }
        IProductScale Scale { get; }
        IProductTemplate Template { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Cashless, Credit }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        string Code { get; }
        PaymentTypeKind Kind { get; }
        bool AcceptsLoyaltyDiscount { get; }
        bool PrintCheque { get; }
        bool ProcessAsDiscount { get; }
    }

    public interface IPaymentItemAdditionalData { }

    public interface IPaymentItem : IEntity
    {
        decimal Sum { get; }
        IPaymentType Type { get; }
        PaymentStatus Status { get; }
        IPointOfSale PointOfSale { get; }
        bool IsPrepay { get; }
        bool IsPreliminary { get; }
        bool IsExternal { get; }
        bool IsProcessedAsDiscount { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedExternally { get; }
        bool IsFiscalizedLocally { get; }
        object DonationType { get; }
        string ReceiptId { get; }
        DateTime? DiscardedDate { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum PaymentStatus { New, Added, Proposed, WaitingForPrint, Processed, Confirmed, LinkedToOrderPaymentsPrepayment, Storned, Deleted }

    public enum CheckSplitRequiredResult
    {
        // The plug-in names each of the host's answers under several names: the names of one answer share its value.
        // No split needed (the items go to one point of sale).
        NotRequired, SplitNotNeeded = NotRequired, NoNeed = NotRequired, NotNeeded = NotRequired, SplitCalcSuppressed = NotRequired,
        IsSplittedByPos = NotRequired, OrdersWithPosInGUID = NotRequired, Unreachable = NotRequired,
        // The order can and should be split between the points of sale of its items.
        SplitRequired, CanSplit = SplitRequired, ShouldBeSplit = SplitRequired, Required = SplitRequired, NeedToSplit = SplitRequired,
        CheckForSplit = SplitRequired, CheckSplitDefault = SplitRequired, NeedSplitToOtherPosNode = SplitRequired,
        // A split required because the order has several bindings.
        SplitDueToMultipleBindings
    }

    public interface IDiscountType : IEntity
    {
        string Name { get; }
        string FullName { get; }
        bool CanApplySelectively { get; }
        bool DiscountByFlexibleSum { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
        IPaymentItem DiscountPaymentItem { get; }
        bool IsSelectivelyApplied { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        IDiscountType DiscountType { get; }
        Guid DiscountTypeId { get; }
        IPaymentType PaymentType { get; }
        decimal DiscountSum { get; }
        decimal Sum { get; }
        decimal Percent { get; }
        bool Automatic { get; }
        bool IsRounding { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
        bool CanBeAppliedManually();
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal PayableAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
        bool IsSeparate { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        IProductSize Size { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal? OpenPrice { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IProductSize Size { get; }
        ICompoundItemTemplate Template { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        int Revision { get; }
        OrderStatus Status { get; }
        IUser Cashier { get; }
        IUser Waiter { get; }
        Guid? ParentOrderId { get; }
        bool IsFastFoodOrder { get; }
        bool IsFiscalizedBeforePayment { get; }
        bool WasPrepaid { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IAppliedDiscountItem> PaymentDiscounts { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface IDeliveryOrder : IOrder { }
}

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }
        string Name { get; }
        string CardNumber { get; }
    }

    public class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    public class CashCheque { }

    public class ChequeExtensions
    {
        public XElement AfterFooter { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Search
{
    public enum SearchType
    {
        Exact, Equals = Exact, ExactMatch = Exact, Full = Exact,
        ByAnyOccurenceAndSearchNoEmailAndNNMode,
        ByCard, BY_CARD_TRACK = ByCard
    }

    [Flags]
    public enum ClientFields
    {
        Id = 1, Name = 2, Card = 4, Cards = Card, CARD_NUMBER = Card, MagneticCardString = 8,
        All = Id | Name | Card | MagneticCardString, AllSearchClientFields = All
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IOrderPayScreen : IScreen { }
}
