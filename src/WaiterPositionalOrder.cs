/*
 * Adds a settable positionalDiscount flag to the wallet library's Order; the alias makes that
 * Order the base class.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using SmartWallet;
using Order = SmartWallet.Order;

namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class WaiterPositionalOrder : Order
    {
        public bool positionalDiscount
        {
            get; set;
        }
    }
}
