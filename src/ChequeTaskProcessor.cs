using System;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// The plug-in's cheque task processor, handed to the host. Cheque decisions are taken in the
    /// BeforeDoCheque, BillChequePrinting and CashChequePrinting handlers, so it adds no task.
    /// </summary>
    public sealed class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting proxy alive as long as the host holds it.
            return null;
        }
    }
}
