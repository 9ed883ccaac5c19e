/*
 * Runs money operations through a per-order journal so that a request whose outcome is unknown is
 * not sent again. Execute opens the session for the intent's OrderKey and refuses while any record
 * of that order is Dispatching or ReconcileRequired. It then checks replay, finality and refund
 * limits, saves the record as Dispatching, calls send, and saves Confirmed, Rejected or
 * ReconcileRequired. Reconcile later settles the single pending record of an order with a
 * read-only status call, and ImportFinalAcknowledgement seeds an empty journal with a confirmed
 * Close or Cancel. A reason variable tracks the current step, so a failure is logged under the
 * step where it happened.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>
    /// Execute throws this only for refusals made before send is called, so callers know the
    /// request did not go out.
    /// </summary>
    internal sealed class OperationNotDispatchedException:InvalidOperationException
    {
        internal OperationNotDispatchedException(string message):base(message){}
    }
    internal sealed class OperationEngine
    {
        /// <summary>
        /// Used whenever the outcome of a dispatch is not proven, and also when an earlier
        /// unresolved attempt blocks a new one.
        /// </summary>
        internal const string Unknown="SelnoRen: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.";
        private readonly IOperationJournal journal;private readonly Action<string> diagnostic;
        internal OperationEngine(IOperationJournal journal,Action<string> diagnostic){this.journal=journal;this.diagnostic=diagnostic;}
        internal void ImportFinalAcknowledgement(OperationIntent intent,DateTime acknowledgedUtc)
        {
            // Accepted only for Close or Cancel, with a set acknowledgement time no more than five
            // minutes ahead of the current UTC clock.
            if((intent.Kind!=OperationKind.Close&&intent.Kind!=OperationKind.Cancel)||acknowledgedUtc==default(DateTime)||
            acknowledgedUtc>DateTime.UtcNow.AddMinutes(5))throw new InvalidOperationException("SelnoRen: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            using(var session=journal.Open(intent.OrderKey))
            {
                // Any existing record for the order, of any kind or state, makes the import a
                // no-op.
                if(session.Read().Count!=0)return;
                session.Save(new OperationRecord{Scope=intent.Scope,OrderId=intent.OrderId,BusinessId=intent.BusinessId,
                MerchantOrderId=intent.MerchantOrderId,Payload=intent.Payload,Key=intent.Key,OrderKey=intent.OrderKey,
                PayloadHash=intent.PayloadHash,Kind=intent.Kind,Api=intent.Api,Amount=intent.Amount,State=OperationState.Confirmed,
                UpdatedUtc=acknowledgedUtc,Evidence="migrated-local-final-ack"});
            }
        }
        internal OperationRecord Execute(OperationIntent intent,Func<OperationIntent,string,OperationReply> send,decimal? refundCeiling=null)
        {
            var run=Guid.NewGuid().ToString("N");var elapsed=Stopwatch.StartNew();
            var reason=DiagnosticReason.JournalUnavailable;OperationRecord current=null;var reported=false;
            // Any stage other than Begin sets reported, which keeps the outer catch from logging
            // the same failure again.
            Action<DiagnosticStage,DiagnosticReason,TransportPhase?> log=(stage,value,phase)=>
            {
                DealerDiagnostics.Write(diagnostic,DiagnosticArea.Dispatch,stage,value,intent.OrderKey,run,current?.AttemptId,current?.HttpStatus,elapsed.ElapsedMilliseconds,0,phase);
                if(stage!=DiagnosticStage.Begin)reported=true;
            };
            log(DiagnosticStage.Begin,DiagnosticReason.Started,null);
            try{using(var journalSession=journal.Open(intent.OrderKey)){
            var all=journalSession.Read();var existing=all.SingleOrDefault(x=>x.Key==intent.Key);current=existing;
            reason=DiagnosticReason.PendingBarrier;
            // This blocks every kind of operation for the order, not only this Key, since the
            // earlier request may have moved money.
            if(all.Any(x=>x.State==OperationState.Dispatching||x.State==OperationState.ReconcileRequired))throw new InvalidOperationException(Unknown);
            reason=DiagnosticReason.AmountMismatch;
            // Key already fixes api, kind and business id, so this catches a replay with the same
            // business id but a different amount or payload.
            if(existing!=null&&(existing.PayloadHash!=intent.PayloadHash||existing.Amount!=intent.Amount||existing.Kind!=intent.Kind||existing.Api!=intent.Api))throw new OperationNotDispatchedException("SelnoRen: параметры повторной операции изменились. Требуется сверка поддержки.");
            // A Key that is already confirmed returns the stored record without calling send
            // again.
            if(existing?.State==OperationState.Confirmed){log(DiagnosticStage.Succeeded,DiagnosticReason.AlreadyConfirmed,null);Trace("replay",existing,0);return existing;}
            reason=DiagnosticReason.StatusMismatch;
            if(existing?.State==OperationState.Rejected)throw new OperationNotDispatchedException("SelnoRen: операция отклонена сервером. Обратитесь в поддержку.");
            // Close and Cancel both end the order: once either is confirmed under another Key, no
            // further Close or Cancel is sent.
            if(all.Any(x=>x.State==OperationState.Confirmed&&(intent.Kind==OperationKind.Close||intent.Kind==OperationKind.Cancel)&&(x.Kind==OperationKind.Close||x.Kind==OperationKind.Cancel)))throw new OperationNotDispatchedException("SelnoRen: заказ уже завершён другой операцией. Требуется сверка поддержки.");
            if(intent.Kind==OperationKind.Refund)
            {
                reason=DiagnosticReason.AmountMismatch;
                // A confirmed Close amount takes precedence over refundCeiling. Example: with a
                // Close of 100 and refunds of 30 and 50 confirmed, a refund of 20 passes because
                // 100 equals the ceiling, but 25 fails because 105 exceeds it. Any confirmed
                // Cancel or Reverse refuses every refund.
                var approved=all.SingleOrDefault(x=>x.State==OperationState.Confirmed&&x.Kind==OperationKind.Close);
                var ceiling=approved==null?refundCeiling:(decimal?)approved.Amount;
                if(!ceiling.HasValue||ceiling.Value<=0||all.Any(x=>x.State==OperationState.Confirmed&&(x.Kind==OperationKind.Cancel||x.Kind==OperationKind.Reverse))||
                all.Where(x=>x.State==OperationState.Confirmed&&x.Kind==OperationKind.Refund).Sum(x=>x.Amount)+intent.Amount>ceiling.Value)throw new OperationNotDispatchedException("SelnoRen: возврат превышает подтверждённую оплату или оплата не подтверждена. Требуется сверка поддержки.");
            }
            // A record already on file under this Key is reused, so AttemptNumber keeps counting
            // across calls.
            var record=current=existing??new OperationRecord{Scope=intent.Scope,OrderId=intent.OrderId,BusinessId=intent.BusinessId,
            MerchantOrderId=intent.MerchantOrderId,Payload=intent.Payload,Key=intent.Key,OrderKey=intent.OrderKey,
            PayloadHash=intent.PayloadHash,Kind=intent.Kind,Api=intent.Api,Amount=intent.Amount,
            State=OperationState.Prepared,UpdatedUtc=DateTime.UtcNow};
            reason=DiagnosticReason.JournalSaveFailed;
            // A new record is first saved as Prepared and then saved again as Dispatching below.
            if(existing==null)journalSession.Save(record);
            record.AttemptNumber++;record.AttemptId=Guid.NewGuid().ToString("N");record.State=OperationState.Dispatching;
            record.HttpStatus=null;record.FailureType=null;record.UpdatedUtc=DateTime.UtcNow;
            // Dispatching is saved before send. If the process stops during send, the record stays
            // pending and the check above blocks later calls until Reconcile runs.
            journalSession.Save(record);FaultPoints.Hit("money.dispatch-barrier");Trace("dispatch",record,0);
            var clock=Stopwatch.StartNew();
            OperationReply reply;
            try{reply=send(intent,record.AttemptId);FaultPoints.Hit("money.response-received");}
            catch(Exception ex)
            {
                // An exception from send is treated as an unknown outcome, not a failure, since
                // the request may already have reached the server.
                record.FailureType=SafeDiagnostics.FailureOf(ex);record.State=OperationState.ReconcileRequired;
                record.HttpStatus=(ex as TransportFailureException)?.HttpStatus;record.UpdatedUtc=DateTime.UtcNow;
                // reported is reset after the cause is logged, so if the save below fails, the
                // outer catch also logs JournalSaveFailed.
                reason=DealerDiagnostics.Cause(ex);log(DiagnosticStage.Failed,reason,(ex as TransportFailureException)?.Phase);reported=false;
                reason=DiagnosticReason.JournalSaveFailed;journalSession.Save(record);reported=true;
                Trace("unknown",record,clock.ElapsedMilliseconds);throw new InvalidOperationException(Unknown,ex);
            }
            // Errors from the diagnostic callback are swallowed so they cannot change the recorded
            // outcome.
            try{if(!string.IsNullOrWhiteSpace(reply?.SafeDiagnostic))diagnostic?.Invoke(reply.SafeDiagnostic);}catch{}
            record.HttpStatus=reply?.HttpStatus;
            // Confirmed wins over DefinitiveRejection; a null reply, or one with neither flag set,
            // becomes ReconcileRequired.
            record.State=reply!=null&&reply.Confirmed?OperationState.Confirmed:reply!=null&&reply.DefinitiveRejection?OperationState.Rejected:OperationState.ReconcileRequired;
            record.Evidence=reply!=null&&reply.Confirmed?reply.Evidence:null;record.FailureType=reply!=null&&reply.Confirmed?null:"UnprovenStatus";
            record.UpdatedUtc=DateTime.UtcNow;
            journalSession.Save(record);FaultPoints.Hit("money.result-persisted");log(record.State==OperationState.Confirmed?DiagnosticStage.Succeeded:DiagnosticStage.Failed,record.State==OperationState.Confirmed?DiagnosticReason.Confirmed:reply!=null?reply.Reason:DiagnosticReason.UnprovenStatus,null);Trace(record.State.ToString(),record,clock.ElapsedMilliseconds);
            // A Rejected result also throws Unknown here; the next Execute for this Key then
            // throws the rejection message instead.
            if(record.State!=OperationState.Confirmed)throw new InvalidOperationException(Unknown);return record;}}
            catch(Exception ex){
            // OrderBusy always replaces the step reason. Disk or Access replace it only while
            // reason is still JournalUnavailable, that is, during Open or Read.
            if(!reported){var outerReason=DealerDiagnostics.Cause(ex);if(outerReason==DiagnosticReason.OrderBusy||(reason==DiagnosticReason.JournalUnavailable&&(outerReason==DiagnosticReason.Disk||outerReason==DiagnosticReason.Access)))reason=outerReason;
            log(DiagnosticStage.Failed,reason,null);try{diagnostic?.Invoke(SafeDiagnostics.Exception(ex));}catch{}}
            throw;}
        }
        /// <summary>
        /// Returns true when the order has no pending record, or when its one pending record is
        /// confirmed by a status read. Returns false when that record stays pending, and throws
        /// when the journal fails or holds more than one pending record. A false result saves
        /// nothing, so the record keeps its Dispatching or ReconcileRequired state.
        /// </summary>
        internal bool Reconcile(string orderKey,Func<OperationIntent,OperationReply> readStatus)
        {
            var run=Guid.NewGuid().ToString("N");var totalClock=Stopwatch.StartNew();
            var reason=DiagnosticReason.JournalUnavailable;OperationRecord current=null;
            Action<DiagnosticStage,DiagnosticReason,int?,TransportPhase?> log=(stage,value,http,phase)=>
            DealerDiagnostics.Write(diagnostic,DiagnosticArea.Reconcile,stage,value,orderKey,run,current?.AttemptId,http,totalClock.ElapsedMilliseconds,0,phase);
            log(DiagnosticStage.Begin,DiagnosticReason.Started,null,null);
            try{using(var journalSession=journal.Open(orderKey)){
            var records=journalSession.Read().Where(x=>x.State==OperationState.Dispatching||x.State==OperationState.ReconcileRequired).ToArray();
            if(records.Length==0){log(DiagnosticStage.Succeeded,DiagnosticReason.NoPending,null,null);return true;}
            if(records.Length!=1){reason=DiagnosticReason.MultiplePending;throw new InvalidOperationException("SelnoRen: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");}
            var record=current=records[0];
            // SelnorenWallet refunds and reverses are never resolved by status reads and stay
            // blocked.
            if(record.Api==ApiFamily.SwipWallet&&record.Kind!=OperationKind.Close&&record.Kind!=OperationKind.Cancel){log(DiagnosticStage.Blocked,DiagnosticReason.UnsupportedOperation,null,null);return false;}
            OperationReply reply;var clock=Stopwatch.StartNew();
            // RestoreIntent throws if the stored fields no longer reproduce the stored hashes, and
            // that exception ends in the outer catch.
            try{reply=readStatus(record.RestoreIntent());}
            catch(Exception ex){record.FailureType=SafeDiagnostics.FailureOf(ex);record.HttpStatus=null;log(DiagnosticStage.Failed,DealerDiagnostics.Cause(ex),(ex as TransportFailureException)?.HttpStatus,(ex as TransportFailureException)?.Phase);Trace("unknown",record,clock.ElapsedMilliseconds);return false;}
            try{if(!string.IsNullOrWhiteSpace(reply?.SafeDiagnostic))diagnostic?.Invoke(reply.SafeDiagnostic);}catch{}
            // A Wallets record is never confirmed here, even by a confirmed reply; that case is
            // logged as SelnorenWalletStatusUnsupported.
            if(record.Api==ApiFamily.Wallets||reply?.Confirmed!=true){record.HttpStatus=reply?.HttpStatus;record.FailureType="UnprovenStatus";log(DiagnosticStage.Failed,record.Api==ApiFamily.Wallets&&reply?.Confirmed==true?DiagnosticReason.SelnorenWalletStatusUnsupported:(DiagnosticReason)(reply?.Reason??DiagnosticReason.UnprovenStatus),reply?.HttpStatus,null);Trace("unknown",record,clock.ElapsedMilliseconds);return false;}
            // The read-only: prefix marks evidence that came from a status read rather than from
            // the dispatch reply.
            record.State=OperationState.Confirmed;record.HttpStatus=reply.HttpStatus;record.Evidence="read-only:"+reply.Evidence;
            record.UpdatedUtc=DateTime.UtcNow;record.FailureType=null;
            reason=DiagnosticReason.JournalSaveFailed;journalSession.Save(record);log(DiagnosticStage.Succeeded,DiagnosticReason.Confirmed,reply.HttpStatus,null);Trace("reconciled",record,clock.ElapsedMilliseconds);return true;}}
            catch(Exception ex){var outerReason=DealerDiagnostics.Cause(ex);if(outerReason==DiagnosticReason.OrderBusy||(reason==DiagnosticReason.JournalUnavailable&&(outerReason==DiagnosticReason.Disk||outerReason==DiagnosticReason.Access)))reason=outerReason;
            log(DiagnosticStage.Failed,reason,null,null);try{diagnostic?.Invoke(SafeDiagnostics.Exception(ex));}catch{}throw;}
        }
        /// <summary>
        /// Writes one line of key=value pairs; any exception from building or sending it is
        /// swallowed.
        /// </summary>
        private void Trace(string stage,OperationRecord record,long elapsed)
        {
            try{diagnostic?.Invoke("SELNOREN-OP stage="+stage+" api="+record.Api+" kind="+record.Kind+
            " key="+record.Key+" attempt="+record.AttemptId+" number="+record.AttemptNumber+
            " state="+record.State+" http="+record.HttpStatus+" elapsedMs="+elapsed+
            " failure="+SafeDiagnostics.Failure(record.FailureType));}
            catch{}
        }
    }
}
