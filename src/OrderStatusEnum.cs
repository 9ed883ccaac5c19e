namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Local state of a SWiP order. Stored as a number in data.json, so the values stay fixed;
    /// the other names the code uses for a state share its value.
    /// </summary>
    public enum OrderStatusEnum
    {
        /// <summary>Created and not paid yet: waiting for the guest or the cashier.</summary>
        NEW = 0,
        New = NEW,
        NONE = NEW,
        ORDER_CREATED = NEW,
        WAIT_FOR_CONFIRMATION = NEW,
        WAITING = NEW,
        NEED_TO_PAY = NEW,
        NOT_PAID = NEW,
        NOT_PAYED = NEW,
        PENDING = NEW,
        PAID = 1,
        Paid = PAID,
        PAIDTHROUGHORDER = PAID,
        /// <summary>Paid in SWiP, the POS order not yet closed.</summary>
        PAID_NOT_CLOSED = 2,
        CANCELED = 3,
        CASH = 4
    }
}
