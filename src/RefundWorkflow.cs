/*
 * Carries out a refund for a SWiP order and saves the result, reporting any failure to the till as
 * a payment action error.
 */
using System;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class RefundWorkflow
    {
        private static readonly PluginLogger Log=new PluginLogger("RefundWorkflow");

        internal static void Return(decimal sum, Guid? orderId, Guid transactionId)
        {
            try
            {
                if(orderId==null || orderId==Guid.Empty || transactionId==Guid.Empty)
                    throw new InvalidOperationException(
                        "SWiP: отсутствует идентификатор заказа или возврата. Обратитесь в поддержку.");
                // The object from OrderLocks.Enter is held across loading, refunding and saving,
                // and is disposed when the block ends, even if the refund throws.
                using(OrderLocks.Enter(orderId.Value))
                {
                    SwipData data=SyleLor.Storage.GetFinancialData(orderId.Value);
                    if(data?.order==null)
                        throw new InvalidOperationException(
                            "Данные заказа SWiP не найдены. Обратитесь в поддержку.");
                    FinalOperations.Refund(SyleLor.GetSwipClientByPos(data.pos),
                        data.order.Id,sum,"payment:"+transactionId.ToString("N"));
                    SyleLor.Storage.SaveAndSync(orderId.Value);
                }
            }
            catch(Exception ex)
            {
                // Every failure, including the id checks above, is logged and rethrown as
                // PaymentActionFailedException with a Russian message.
                Log.SignedError("Refund was not confirmed", ex, "Return");
                throw new PaymentActionFailedException(
                    UiErrors.ToRussian(ex.Message),false);
            }
        }
    }
}
