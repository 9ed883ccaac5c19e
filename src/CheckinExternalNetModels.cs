/*
 * Public get/set data classes that CheckinExternalNet builds, copies by JSON round trip, hashes
 * and persists inside acknowledgement files.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Certified picture of one native order as sent for loyalty calculation; Schema accepts only
    /// Version 1.
    /// </summary>
    public sealed class CheckinExternalNetSnapshot
    {
        public int Version { get; set; } = 1;
        public Guid LocalOrderId { get; set; }
        public Guid Generation { get; set; }
        public Guid? ParentOrderId { get; set; }
        public string ParentOrderRef { get; set; }
        public decimal Gross { get; set; }
        /// <summary>
        /// Sum of row net amounts; Schema requires it to be positive, at most Gross, and Gross
        /// minus Basis to equal the foreign discount total.
        /// </summary>
        public decimal Basis { get; set; }
        public string Pos { get; set; }
        public string RouteHash { get; set; }
        public string MerchantOrderId { get; set; }
        public string ServerId { get; set; }
        public List<CheckinExternalNetRow> Rows { get; set; } = new List<CheckinExternalNetRow>();
        public List<CheckinExternalNetForeign> Foreign { get; set; } = new List<CheckinExternalNetForeign>();
    }
    public sealed class CheckinExternalNetRow
    {
        public Guid RootItemId { get; set; }
        public Guid ItemId { get; set; }
        public string Kind { get; set; }
        public string ProductId { get; set; }
        public string ParentProductId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public decimal RawQuantity { get; set; }
        public decimal Quantity { get; set; }
        public decimal GrossPrice { get; set; }
        public decimal GrossAmount { get; set; }
        /// <summary>
        /// ResultSum plus the own-type discount on the item, so only foreign discounts reduce it;
        /// Price is this divided by Quantity.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal Price { get; set; }
        public decimal? ParentQuantity { get; set; }
        public bool? Independent { get; set; }
    }
    public sealed class CheckinExternalNetForeign
    {
        public Guid TypeId { get; set; }
        public bool IsSelectivelyApplied { get; set; }
        public bool IsRounding { get; set; }
        public bool CanApplySelectively { get; set; }
        public bool DiscountByFlexibleSum { get; set; }
        public decimal DiscountSum { get; set; }
        /// <summary>
        /// Keys are native item ids, root, component or modifier, and the values must sum to
        /// DiscountSum.
        /// </summary>
        public Dictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }
}
