/*
 * Data holders for a pre-bill group. PrebillGroup tracks one order split into parts, with a
 * revision, progress flags, a pending operation, points to spend and the parent SwipData. Each
 * PrebillPart holds its routing ids, the order request, its server order id and its calculation.
 * PrebillApi reads Parts, GroupId, Points and Parent, plus each part's ServerOrderId and route
 * ids.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor {
    public sealed class PrebillGroup {
        public long Revision { get; set; }
        public Guid OrderId { get; set; }
        public Guid GroupId { get; set; }
        public Guid OwnerTerminalId { get; set; }
        public string Fingerprint { get; set; }
        public string PendingOperation { get; set; }
        public bool Bound { get; set; }
        public bool Calculated { get; set; }
        public bool Applied { get; set; }
        public bool Canceled { get; set; }
        public bool ParentCanceled { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is non-null unless explicitly set to null.
        /// </summary>
        public List<PrebillPart> Parts { get; set; } = new List<PrebillPart>();
        public int Points { get; set; }
        public decimal? ExpectedPrepayment { get; set; }
        public List<Guid> NativeChildren { get; set; } = new List<Guid>();
        public SwipData Parent { get; set; }
    }
    public sealed class PrebillPart {
        public Guid PointOfSaleId { get; set; }
        public string Pos { get; set; }
        public string MerchantId { get; set; }
        public string StoreId { get; set; }
        public string CashId { get; set; }
        public SmartWallet.Order Request { get; set; }
        public string ServerOrderId { get; set; }
        public Guid? NativeOrderId { get; set; }
        public bool Canceled { get; set; }
        public bool Paid { get; set; }
        public ServerLoyaltyCalculation Calculation { get; set; }
    }
}
