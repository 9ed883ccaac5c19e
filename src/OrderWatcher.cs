using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Orders whose SWiP payment was refunded; their later deletion needs no SWiP cancel.
    /// </summary>
    internal static class OrderWatcher
    {
        internal static readonly OrderIdSet RefundOrders = new OrderIdSet();
    }
}
