/*
 * Holds the mutable state of one shared prebill. It covers the parent order, progress flags for
 * bind, calculate, apply and cancel, and one PrebillPart per point of sale. Each part holds its
 * route ids, request, server order id and loyalty calculation.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor {
    /// <summary>
    /// A non-empty PendingOperation makes PrebillRules.Known throw. Both lists start empty rather
    /// than null.
    /// </summary>
    public sealed class PrebillGroup { public long Revision { get; set; } public Guid OrderId { get; set; } public Guid GroupId { get; set; } public Guid OwnerTerminalId { get; set; } public string Fingerprint { get; set; } public string PendingOperation { get; set; } public bool Bound { get; set; } public bool Calculated { get; set; } public bool Applied { get; set; } public bool Canceled { get; set; } public bool ParentCanceled { get; set; } public int Points { get; set; } public decimal? ExpectedPrepayment { get; set; } public SelnorenData Parent { get; set; } public List<Guid> NativeChildren { get; set; } = new List<Guid>(); public List<PrebillPart> Parts { get; set; } = new List<PrebillPart>(); }
    public sealed class PrebillPart { public Guid PointOfSaleId { get; set; } public string Pos { get; set; } public string MerchantId { get; set; } public string StoreId { get; set; } public string CashId { get; set; } public SmartWallet.Order Request { get; set; } public string ServerOrderId { get; set; } public Guid? NativeOrderId { get; set; } public bool Canceled { get; set; } public bool Paid { get; set; } public ServerLoyaltyCalculation Calculation { get; set; } }
}
