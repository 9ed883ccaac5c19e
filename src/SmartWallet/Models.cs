using System;
using System.Collections.Generic;

// The wallet service's data as the plug-in reads and writes it. These objects are stored inside
// the plug-in's order records, so they stay plain: settable properties, List<T> for lists, no
// converters or conditional serialization (see Reliability/StoredGroupClosure.cs). Stored JSON
// keeps enum values as numbers.
namespace SmartWallet
{
    /// <summary>
    /// Order state in the wallet service. The plug-in's files name one state in several ways;
    /// names that stand for one state share one value, so a value stored under one name compares
    /// equal under the others. Names that a method tells apart, or that stand for another event,
    /// have their own value. The service may send any of these names.
    /// </summary>
    public enum OrderStatus
    {
        // Created, not paid yet.
        NEW = 0, New = 0, OPEN = 0, Created = 0, created = 0, OrderCreate = 0,
        NotPrinted = 0, PENDING_PAYMENT = 0, TEMPORARY = 0,
        // The state the pre-bill records for its fresh order; the problem timer compares each read with it.
        Rejected = 0,
        // The guest pays in the app, the till has not closed it yet: paid 0 while the fiscal
        // check before payment is awaited, paid = total once paid.
        PAID = 1, Paid = 1, WAITING = 1, waitFiscalisation = 1, pending = 1,
        ISSUED = 1, ISSUEDBYCOURIER = 1,
        // Closed by the till (paid in full, or with nothing paid when it was called off), or by the service when
        // the guest pays an order fiscalised before payment in full.
        CLOSED = 2, Closed = 2, COMPLETED = 2,
        // Cancelled by the service or by the guest.
        CANCELED = 3, Canceled = 3, cancelled = 3, CANCEL = 3,
        // A bank hold is authorized, nothing charged yet.
        AUTHORIZE = 4,
        // Called off at the till while the app payment was awaited (the wait sets it on its own copy).
        OPENED = 5,
        // Read and set only by the SBP processor's guest branch.
        approved = 6,
        // The discount is calculated and the guest pays it at the till (cash, with paid the sum due).
        CACULATED = 7
    }

    public enum PaymentMethod { Card = 0, Cash = 1 }

    public class Order
    {
        public string Id { get; set; }
        public string orderId { get; set; }
        public string MerchantOrderId { get; set; }
        public string MerchantOrderNumber { get; set; }
        public string MerchantId { get; set; }
        public string MerchantStore { get; set; }
        public string MerchantCash { get; set; }
        public string MerchantCashierId { get; set; }
        public string MerchantCashier { get; set; }
        public string MerchantWaiterId { get; set; }
        public string MerchantWaiter { get; set; }
        public int? TableNumber { get; set; }
        /// <summary>Milliseconds since the Unix epoch (UTC).</summary>
        public long SaleDate { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public List<Purchase> Purchases { get; set; } = new List<Purchase>();
        public decimal Total { get; set; }
        public decimal TotalOriginal { get; set; }
        public string parentOrderRef { get; set; }
        public bool FiscalCheckBeforePayment { get; set; }
        public string SessionCode { get; set; }
        public string otp { get; set; }
        public string shortCode { get; set; }
        public decimal paid { get; set; }
        public bool cash { get; set; }
        public decimal closeAmount { get; set; }
        public decimal merchantDiscount { get; set; }
        public decimal merchantPoints { get; set; }
        public decimal swipDiscount { get; set; }
        public double CashBack { get; set; }
        public string CustomerId { get; set; }
        public string discountCard { get; set; }
        public LoyaltyAction loyaltyAction { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public string paymentProvider { get; set; }
    }

    public class Purchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string parentId { get; set; }
        public string unit { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>A question the service asks the cashier while an order is paid.</summary>
    public class LoyaltyAction
    {
        public Form form { get; set; }
    }

    public class Form
    {
        public string title { get; set; }
        public string button1 { get; set; }
        public string button2 { get; set; }
    }

    /// <summary>The loyalty calculation of one order after a customer binding.</summary>
    public class SetWriteoffResponse
    {
        public string id { get; set; }
        public decimal totalOriginal { get; set; }
        public decimal total { get; set; }
        public PointCalcResult pointCalcResult { get; set; }
        public LoyaltyCalcStats loyaltyCalcStats { get; set; }
    }

    public class PointCalcResult
    {
        /// <summary>Points earned by the order.</summary>
        public int total { get; set; }
        public int availablePoints { get; set; }
        public double pointsAsDiscount { get; set; }
        public double pointRate { get; set; }
    }

    public class LoyaltyCalcStats
    {
        public double collectedTotal { get; set; }
        public double awardsTotal { get; set; }
        public double favoriteDiscount { get; set; }
        public double discount { get; set; }
    }

    public class GetCustomerInfoResponse
    {
        public string name { get; set; }
        public string phone { get; set; }
        public decimal balance { get; set; }
    }

    public class RefunResponse
    {
        /// <summary>"SUCCESS" or "FAIL".</summary>
        public string status { get; set; }
        public string description { get; set; }
    }

    /// <summary>The discount the service offers an order with no customer bound.</summary>
    public class AnonOrderResult
    {
        public DiscountCalcResult discountCalcResult { get; set; }
    }

    public class DiscountCalcResult
    {
        public decimal discount { get; set; }
    }

    /// <summary>
    /// A POS order create that provably never left this machine: the service's host name could
    /// not be resolved.
    /// </summary>
    public class PosCreateDnsNotSentException : Exception
    {
        public PosCreateDnsNotSentException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Imported by the plug-in with "using static"; it holds nothing the plug-in uses.</summary>
    public static class WalletService { }
}

// Imported by the plug-in; nothing in them is used.
namespace SmartWallet.Models { }
namespace SmartWallet.Model { }
namespace SmartWallet.Utilities { }
namespace SmartWallet.Utilities.Manager { }
namespace SmartWallet.swipModel { }
