/*
 * Describes one money operation and checks its fields once, in the constructor; after that no
 * property can change. From the fields it builds the payload text and three hashes: OrderKey names
 * the journal for an order, Key names one operation within it, and PayloadHash names the exact
 * body.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class OperationIntent
    {
        public ApiFamily Api{get;private set;} public OperationKind Kind{get;private set;}
        public string Scope{get;private set;} public string OrderId{get;private set;}
        public string BusinessId{get;private set;} public string MerchantOrderId{get;private set;} public decimal Amount{get;private set;}
        public string Payload{get;private set;} public string PayloadHash{get;private set;}
        public string Key{get;private set;} public string OrderKey{get;private set;}
        internal OperationIntent(ApiFamily api,OperationKind kind,string scope,string orderId,string businessId,decimal amount,string merchantOrderId=null)
        {
            // Because && binds tighter than ||, Cancel must have amount 0, Close and Refund must
            // be positive, and Reverse may be zero or more.
            if(!Enum.IsDefined(typeof(ApiFamily),api)||!Enum.IsDefined(typeof(OperationKind),kind)||
            string.IsNullOrWhiteSpace(scope)||string.IsNullOrWhiteSpace(orderId)||
            string.IsNullOrWhiteSpace(businessId)||amount<0||kind==OperationKind.Cancel&&amount!=0||
            (kind==OperationKind.Close||kind==OperationKind.Refund)&&amount<=0)throw new InvalidOperationException("SelnoRen: некорректные параметры денежной операции. Обратитесь в поддержку.");
            Api=api;Kind=kind;Scope=scope;OrderId=orderId;BusinessId=businessId;Amount=amount;MerchantOrderId=merchantOrderId;
            // SelnorenWallet refunds and reverses must name the original merchant order, which
            // goes into their payload.
            var requiresOriginalOrder=api==ApiFamily.SwipWallet&&(kind==OperationKind.Refund||kind==OperationKind.Reverse);
            if(requiresOriginalOrder&&string.IsNullOrWhiteSpace(merchantOrderId))throw new InvalidOperationException("SelnoRen: отсутствует исходный идентификатор заказа продавца. Возврат остановлен; обратитесь в поддержку.");
            // The plain payload drops trailing zeros and uses invariant digits, so 12.50 becomes
            // {"amount":12.5} and 100.00 becomes {"amount":100}, giving one hash per value.
            Payload=requiresOriginalOrder?JsonConvert.SerializeObject(new{amount,externalOrderId=merchantOrderId}):
            "{\"amount\":"+amount.ToString("0.############################",CultureInfo.InvariantCulture)+"}";
            PayloadHash=AtomicJsonFile.Hash(Payload);
            // OrderKey leaves out kind and business id, so a Close and its Refunds share one
            // journal. Key adds them, so two Refunds with different business ids are separate
            // operations.
            OrderKey=AtomicJsonFile.Hash(JsonConvert.SerializeObject(new object[]{api,scope,orderId}));
            Key=AtomicJsonFile.Hash(JsonConvert.SerializeObject(new object[]{api,scope,orderId,kind,businessId}));
        }
    }
}
