/*
 * Holds the journal form of an operation: the intent's fields plus attempt number, attempt id,
 * state, HTTP status, evidence and failure type, all with public setters. OperationReply carries
 * what a send or status read returned.
 */
using System;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class OperationRecord
    {
        public string Scope{get;set;} public string OrderId{get;set;} public string BusinessId{get;set;}
        public string MerchantOrderId{get;set;} public string Payload{get;set;}
        /// <summary>
        /// Runs the intent constructor again on the stored fields and compares every derived value.
        /// A record whose fields no longer match its stored keys, payload or hash is refused before
        /// any status read.
        /// </summary>
        public OperationIntent RestoreIntent()
        {
            var restored=new OperationIntent(Api,Kind,Scope,OrderId,BusinessId,Amount,MerchantOrderId);
            if(restored.Key!=Key||restored.OrderKey!=OrderKey||restored.Payload!=Payload||restored.PayloadHash!=PayloadHash)
                throw new InvalidOperationException("SelnoRen: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return restored;
        }
        public string Key{get;set;} public string OrderKey{get;set;} public string PayloadHash{get;set;}
        public OperationKind Kind{get;set;} public ApiFamily Api{get;set;} public decimal Amount{get;set;}
        public OperationState State{get;set;} public DateTime UpdatedUtc{get;set;}
        public string AttemptId{get;set;} public int AttemptNumber{get;set;} public int? HttpStatus{get;set;}
        public string Evidence{get;set;} public string FailureType{get;set;}
        /// <summary>
        /// Wallets records and kinds other than Close or Cancel are parked before any network read,
        /// so automatic reconciliation never takes them up.
        /// </summary>
        internal bool IsAutomaticReconciliationParked=>Api==ApiFamily.Wallets||(Kind!=OperationKind.Close&&Kind!=OperationKind.Cancel);
    }
    /// <summary>
    /// Reason starts as UnprovenStatus, and Execute keeps Evidence only when Confirmed is set.
    /// </summary>
    internal sealed class OperationReply{internal int HttpStatus;internal bool Confirmed;internal bool DefinitiveRejection;internal string Evidence;
    internal DiagnosticReason Reason=DiagnosticReason.UnprovenStatus;internal string SafeDiagnostic;}
}
