// Stand-in for the point-of-sale host's API (Brarovo.Front.Api): the in-memory host's own data objects, which a host
// program or a test creates and puts into InMemoryHost. The plug-in sees them only through the host interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.StandIn
{
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public int Revision { get; internal set; }
        public OrderStatus Status { get; set; }
        public IUser Cashier { get; set; }
        public IUser Waiter { get; set; }
        public Guid? ParentOrderId { get; set; }
        public bool IsFastFoodOrder { get; set; }
        public bool IsFiscalizedBeforePayment { get; set; }
        public bool WasPrepaid { get; set; }
        public List<IOrderRootItem> Items { get; } = new List<IOrderRootItem>();
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();
        public List<IAppliedDiscountItem> AppliedDiscounts { get; } = new List<IAppliedDiscountItem>();
        public List<IAppliedDiscountItem> PaymentDiscounts { get; } = new List<IAppliedDiscountItem>();
        public List<Guid> CustomerIds { get; } = new List<Guid>();
        public List<int> FiscalChequeNumbers { get; } = new List<int>();
        public List<ITable> Tables { get; } = new List<ITable>();
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
        public List<OrderGuest> Guests { get; } = new List<OrderGuest>();

        /// <summary>Sum of the items that are not deleted.</summary>
        public decimal FullSum => Items.Where(x => !x.Deleted).Sum(x => x is OrderProductItem p ? p.Cost : x is OrderCompoundItem c ? c.Cost : 0m);
        /// <summary>FullSum less the applied discounts.</summary>
        public decimal ResultSum => FullSum - AppliedDiscounts.Sum(x => x.DiscountSum);

        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        // Handed out as they are at the call: the host's later changes do not reach a list the plug-in holds.
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments.ToList();
        IReadOnlyList<IAppliedDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
        IReadOnlyList<IAppliedDiscountItem> IOrder.PaymentDiscounts => PaymentDiscounts;
        IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
        IReadOnlyList<int> IOrder.FiscalChequeNumbers => FiscalChequeNumbers;
        IReadOnlyList<ITable> IOrder.Tables => Tables;
    }

    public class DeliveryOrder : Order, IDeliveryOrder { }

    public class OrderGuest : IOrderGuestItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public decimal PayableAmount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool IsSeparate { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price * PayableAmount;
        public decimal ResultSum => Cost;
    }

    public class OrderProductItem : IOrderProductItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IProduct Product { get; set; }
        public IProductSize Size { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public decimal? OpenPrice { get; set; }
        public List<IOrderModifierItem> AssignedModifiers { get; } = new List<IOrderModifierItem>();
        public decimal Cost => Price * Amount + AssignedModifiers.Where(x => !x.Deleted).Sum(x => x.Cost);
        public decimal ResultSum => Cost;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => AssignedModifiers;
    }

    public class OrderCompoundItemComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public List<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        public decimal Cost => Price + Modifiers.Where(x => !x.Deleted).Sum(x => x.Cost);
        public decimal ResultSum => Cost;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Modifiers;
    }

    public class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public IProductSize Size { get; set; }
        public ICompoundItemTemplate Template { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public List<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
        public decimal Cost => Amount * ((PrimaryComponent?.Cost ?? 0m) + (SecondaryComponent?.Cost ?? 0m)) + CommonModifiers.Where(x => !x.Deleted).Sum(x => x.Cost);
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => CommonModifiers;
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Number { get; set; }
        public bool CanSetOpenPrice { get; set; }
        public ICookingPlaceType CookingPlaceType { get; set; }
        public IMeasuringUnit MeasuringUnit { get; set; }
        public IProductScale Scale { get; set; }
        public IProductTemplate Template { get; set; }
    }

    public class CookingPlaceType : ICookingPlaceType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public class MeasuringUnit : IMeasuringUnit
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Code { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool AcceptsLoyaltyDiscount { get; set; }
        public bool PrintCheque { get; set; }
        public bool ProcessAsDiscount { get; set; }
        /// <summary>Key of the payment system this type belongs to (GetActivePaymentTypes).</summary>
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
        public PaymentStatus Status { get; set; }
        public IPointOfSale PointOfSale { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsPreliminary { get; set; }
        public bool IsExternal { get; set; }
        public bool IsProcessedAsDiscount { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedExternally { get; set; }
        public bool IsFiscalizedLocally { get; set; }
        public object DonationType { get; set; }
        public string ReceiptId { get; set; }
        public DateTime? DiscardedDate { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string FullName { get; set; }
        public bool CanApplySelectively { get; set; }
        public bool DiscountByFlexibleSum { get; set; }
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public IPaymentItem DiscountPaymentItem { get; set; }
        public bool IsSelectivelyApplied { get; set; }
    }

    public class AppliedDiscountItem : IAppliedDiscountItem
    {
        public IDiscountItem Discount { get; set; }
        public IDiscountType DiscountType => Discount?.DiscountType;
        public Guid DiscountTypeId => DiscountType?.Id ?? Guid.Empty;
        public IPaymentType PaymentType => Discount?.DiscountPaymentItem?.Type;
        public decimal DiscountSum { get; set; }
        public decimal Sum => DiscountSum;
        public decimal Percent { get; set; }
        public bool Automatic { get; set; }
        public bool IsRounding { get; set; }
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; } = new Dictionary<Guid, decimal>();
        public bool CanBeAppliedManually() => !Automatic;
        IReadOnlyDictionary<Guid, decimal> IAppliedDiscountItem.DiscountSumByOrderItemId => DiscountSumByOrderItemId;
    }

    public class Role : IRole
    {
        public string Name { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>Pin code for AuthenticateByPin.</summary>
        public string Pin { get; set; }
        public bool IsSessionOpen { get; set; }
        public List<IRole> Roles { get; } = new List<IRole>();
        public IEnumerable<IRole> GetUserRoles() => Roles;
    }

    public class Credentials : ICredentials
    {
        public Credentials(IUser user) { User = user; }
        public IUser User { get; }
    }

    public class CafeSession : ICafeSession
    {
        public IUser ResponsibleManager { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        /// <summary>Cooking place types whose products this point of sale sells.</summary>
        public List<Guid> CookingPlaceTypeIds { get; } = new List<Guid>();
    }

    public class RestaurantSection : IRestaurantSection
    {
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
    }

    public class Table : ITable
    {
        public int Number { get; set; }
        public IRestaurantSection RestaurantSection { get; set; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Client : IClient
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public List<PhoneDto> Phones { get; } = new List<PhoneDto>();
    }
}
