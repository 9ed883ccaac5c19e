/*
 * Holds the shared state and identity of a payment processor whose callbacks are spread over
 * partial class files: the processor key and display name, the guest client found during payment,
 * the wait window and the order total captured before a guest is attached.
 */
namespace Brarovo.Front.Api.SyleLor
{
    using System;
    using System.Collections.Generic;
    using Brarovo.Front.Api.Data.Brd;
    using Brarovo.Front.Api.SyleLor.Logger;
    using SmartWallet;

    public sealed partial class SelnorenPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("SelnorenPaymentProcessor");

        public static Dictionary<Guid, Order> Data = new Dictionary<Guid, Order>();
        private const string paymentSystemKey = "Swip";

        private const string paymentSystemName = "Selnoren";

        private IClient client;

        private WaitWindow waitWindow;

        private decimal total;

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoted object alive for as long as the host holds a
            // reference to it.
            return null;
        }

        public void Dispose()
        {
        }
    }
}
