/*
 * Connects the loyalty, financial and create-recovery modules to the platform's order operations,
 * plugin storage and SWiP HTTP transport. BraratroLoyaltyHost resolves exactly one stored record
 * for a POS order and checks its route against the client's merchant, store and cash. It then
 * returns a session whose sender posts to the points-recalculate endpoint. The record it resolved
 * decides whether later order models are built with the bank modifier mapping.
 * BraratroFinancialModule assembles financial dependencies over shared or split-group storage,
 * LocalHistoryMaintenance prunes old history and receipts, and BraratroCreateRecovery restores
 * interrupted create attempts inside an order execution context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Modules.Loyalty;
using Brarovo.Front.Api.SyleLor.Modules.Orders;
using Brarovo.Front.Api.SyleLor.Modules.Replication;
using Brarovo.Front.Api.SyleLor.Modules.Finance;

namespace Brarovo.Front.Api.SyleLor.Host
{
        /// <summary>
        /// Loyalty host for one checkout flow; the mapping state kept between Resolve and the
        /// order-model calls makes an instance stateful, so Resolve must run before CurrentOrder or
        /// CurrentBankOrder can apply a mapping.
        /// </summary>
        internal sealed class BraratroLoyaltyHost : ILoyaltyHost,
            ILoyaltyAttemptLifecycle,
            Modules.Loyalty.IBankExternalDiscountHost
    {
        /// <summary>
        /// Transport taking the URI, body, headers and HTTP method; when none is injected it falls
        /// back to SwipHttpTransport.Send.
        /// </summary>
        private readonly Func<Uri, string, IDictionary<string, string>, string, Reliability.TransportReply> send;
        private readonly bool checkinModifierQuantity;
        /// <summary>
        /// Set only at the end of a successful Resolve and cleared at its start, so a Resolve that
        /// throws leaves no mapping from an earlier order.
        /// </summary>
        private SwipData resolvedMapping;
        internal BraratroLoyaltyHost(Func<Uri,string,IDictionary<string,string>,string,Reliability.TransportReply> send=null,bool checkinModifierQuantity=false)
        { this.send=send??Brarovo.Front.Api.SyleLor.Reliability.SwipHttpTransport.Send; this.checkinModifierQuantity=checkinModifierQuantity; }
        public void EnsureRunning(){PluginRuntime.EnsureRunning();}
        public void Info(string message){SafeLog.Info(message);}
        /// <summary>
        /// A reply is retained when the order's attempt is qualified or the order is already
        /// detached.
        /// </summary>
        public bool RetainReplyBeforeCurrentValidation(SwipData data)
        { return CheckinPrepaymentDetach.IsQualifiedAttempt(data.orderId)||CheckinPrepaymentDetach.IsDetached(data.orderId); }
        public void EnsureActive(SwipData data)
        { CheckinPrepaymentDetach.EnsureActive(data); }
        public IDisposable Publish(SwipData data)
        { return CheckinPrepaymentDetach.Publish(data.orderId); }
        public void Save(Guid id)
        { SyleLor.Storage.SaveAndSync(id);
          // The background notification runs after the save, and its exceptions are swallowed so a
          // failed notification does not turn a completed save into a failure.
          try { BackgroundWaiting.DataChanged(id); } catch { } }
        private static string ReceiptPath(string attempt)
        {
            Guid value;
            // The attempt must parse as a non-empty GUID in the 32-digit "N" form; a hyphenated
            // GUID or any other text throws. The file name is rebuilt from the parsed value, so it
            // always stays inside the receipts folder.
            if(!Guid.TryParseExact(attempt,"N",out value)||value==Guid.Empty)
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"loyalty-receipts-v1",value.ToString("N")+".json");
        }
        public LoyaltyReceipt ReadReceipt(string attempt)
        { return AtomicJsonFile.Read<LoyaltyReceipt>(ReceiptPath(attempt)); }
        /// <summary>
        /// The receipt file is written before local recovery is told about the attempt, so recovery
        /// never hears of a receipt that is not yet on disk.
        /// </summary>
        public void SaveReceipt(string attempt,LoyaltyReceipt receipt)
        { AtomicJsonFile.Write(ReceiptPath(attempt),receipt); BackgroundLocalRecovery.NotifyReceipt(attempt); }
        public Order CurrentOrder(Guid id)
        {
            var operation=PluginContext.Operations.GetOrderById(id);
            if(checkinModifierQuantity)
            {
                // The order id is logged only as a hash, and a logging failure is ignored.
                try{SafeLog.Info("SWIP-LOYALTY-CONTEXT stage=CurrentOrder reason=ExplicitCheckin outcome=Mapping order="+AtomicJsonFile.Hash(id.ToString("N"))+" mapperRequestSent=False");}catch{}
            }
            // The mapping applies only when the resolved record is for this same order, has
            // bank_modifier_quantity set and is not a remote replica; otherwise the model is built
            // without a parent order.
            var mapping=(resolvedMapping!=null && resolvedMapping.orderId==id && resolvedMapping.bank_modifier_quantity && !resolvedMapping.remote_replica);
            return SmartWalletClient.CreateSwipOrderModel(id,operation.Cashier,true,mapping?resolvedMapping.parentOrderId:null,checkinModifierQuantity,mapping);
        }
        public Order CurrentBankOrder(Guid id,decimal? existingProjection,Guid? replayPaymentId)
        {
            var operation=PluginContext.Operations.GetOrderById(id);
            // Uses the same mapping test as CurrentOrder, but this model takes no parent order id.
            var mapping=resolvedMapping!=null && resolvedMapping.orderId==id && resolvedMapping.bank_modifier_quantity && !resolvedMapping.remote_replica;
            return SmartWalletClient.CreateBankSwipOrderModel(id,operation.Cashier,existingProjection,replayPaymentId,mapping);
        }
        public LoyaltySession Resolve(string pos,string id)
        {
            // Cleared first so that any exception below leaves no stale mapping.
            resolvedMapping=null;
            var c=SyleLor.GetSwipClientByPos(pos);
            // Records whose order id matches are fetched and filtered again locally. Zero matches
            // or duplicates both throw, so recalculation never picks among several records.
            var matches=SyleLor.Storage.GetMatchingData(x=>x.order?.Id==id).Where(x=>x.order?.Id==id).ToArray();
            if(matches.Length!=1) throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
            var data=matches[0];
            CheckinPrepaymentDetach.EnsureActive(data);
            var route=SmartWalletClient.PrepareRoute(data.pos);
            // A remote replica, or a stored route whose merchant, store or cash differs from the
            // POS client, stops the operation before any request is built.
            if(data.remote_replica || route.Merchant!=c.merchant_id || route.Store!=c.merchant_store || route.Cash!=c.merchant_cash)
                throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
            // The order id is escaped into the path, e.g. an id with a slash becomes %2F and
            // cannot add a path segment.
            var endpoint=new UriBuilder("https",Settings.Default.Host,Settings.Default.Port,"/pos-orders/"+Uri.EscapeDataString(id)+"/actions/points-recalculate").Uri;
            var merchant=c.merchant_id;var store=c.merchant_store;var cash=c.merchant_cash;var token=c.auth_token;
            // The pin is a hash of the endpoint plus the merchant, store and cash ids, and it is
            // handed to the session with the sender.
            var pin=AtomicJsonFile.Hash(Newtonsoft.Json.JsonConvert.SerializeObject(new {endpoint=endpoint.AbsoluteUri,merchant_id=merchant,merchant_store=store,merchant_cash=cash}));
            // The sender captures the token and merchant ids as they were at Resolve time. Each
            // call re-checks that the record is still active before sending, and the caller's
            // attempt string becomes X-Request-ID.
            var session=new LoyaltySession(data,(payload,attempt)=>{
                CheckinPrepaymentDetach.EnsureActive(data);
                var headers=new Dictionary<string,string>{["Authorization"]="Bearer "+token,["X-Merchant-ID"]=merchant,["X-Store-ID"]=store,["X-Cash-ID"]=cash,["Api-Version"]="2",["X-Request-ID"]=attempt};
                return send(endpoint,payload,headers,"POST");
            },pin);
            // Recorded only after every check has passed and the session exists.
            resolvedMapping=data;
            return session;
        }
    }

    internal static class BraratroFinancialModule
    {
        /// <summary>
        /// Builds the financial dependencies. When a split-group persistence is given, it must be
        /// current at creation and is used for order storage.
        /// </summary>
        internal static FinancialDependencies Create(SplitGroupPersistence persistence=null)
        {
            if(persistence!=null) persistence.RequireCurrent();
            // One operation journal object serves as both the journal and the source of order
            // keys.
            var operations=new OperationJournal(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"operations-v1"));
            return new FinancialDependencies(new OrderStore(persistence),new Gateway(),operations,operations.OrderKeys,
                PluginRuntime.EnsureRunning,SafeLog.Info,ex=>{SafeLog.Error(ex);})
            {BackgroundDataChanged=BackgroundWaiting.DataChanged};
        }
        private sealed class OrderStore:IFinancialOrderStore,IFinancialTransitionStore,IPrepaidFinancialProjection,ICashierExitProjection
        {
            private readonly SplitGroupPersistence persistence;
            /// <summary>
            /// Reads go to the split-group store when persistence exists, otherwise to the shared
            /// plugin storage.
            /// </summary>
            private ListStorage<SwipData>Store{get{return persistence?.Store??SyleLor.Storage;}}
            internal OrderStore(SplitGroupPersistence persistence){this.persistence=persistence;}
            public bool IsDetachedServer(string id)
            {
                // Each detach and publish check first requires the split-group persistence to be
                // current.
                if(persistence!=null)persistence.RequireCurrent();
                return CashierFreedom.IsDetachedServer(id);
            }
            public bool IsDetached(Guid id)
            {
                if(persistence!=null)persistence.RequireCurrent();
                return CheckinPrepaymentDetach.IsDetached(id);
            }
            public IDisposable Publish(Guid id)
            {
                if(persistence!=null)persistence.RequireCurrent();
                return CheckinPrepaymentDetach.Publish(id);
            }
            public SwipData[] Snapshot(){return Store.GetFinancialSnapshot();}
            public SwipData Get(Guid id){return Store.GetFinancialData(id);}
            public void Save(Guid? id=null){SplitGroupPersistence.SaveAndSync(persistence,id);}
            /// <summary>
            /// Without split-group persistence, a transition falls back to a full save with no
            /// order id.
            /// </summary>
            public void SaveTransition(SwipData changed){if(persistence==null)Save();else persistence.SaveTransition(changed);}
        }
        private sealed class Gateway:IFinancialGateway
        {
            public PrebillRoute Route(string pos){return SmartWalletClient.PrepareRoute(pos);}
            public IFinalOperationProtocol Protocol(SwipClient client)
            {
                return new FinalOperationProtocol(Settings.Default.Host,Settings.Default.Port,
                    client.auth_token,client.merchant_id,client.merchant_store,client.merchant_cash,null);
            }
            /// <summary>
            /// Without a supplied reader, reads are GET requests through the SWiP transport,
            /// honouring the cancellation token.
            /// </summary>
            public IFinalOperationProtocol Protocol(PrebillRoute route,CancellationToken token=default(CancellationToken),
                Func<Uri,IDictionary<string,string>,Reliability.TransportReply>reader=null)
            {
                return new FinalOperationProtocol(Settings.Default.Host,Settings.Default.Port,
                    route.Token,route.Merchant,route.Store,route.Cash,null,
                    reader??((uri,headers)=>Reliability.SwipHttpTransport.Send(uri,null,headers,"GET",token)));
            }
            public Order ReadOrder(SwipClient client,string id){return client.GetOrder(id,true);}
        }
    }

    internal static class LocalHistoryMaintenance
    {
            /// <summary>
            /// Returns the combined count from history and receipt pruning, or 0 when nothing was
            /// pruned.
            /// </summary>
            internal static int Run()
            {
                var root=PluginContext.Integration.GetDataStorageDirectoryPath(); var store=SyleLor.Storage;
                // Request ids of records whose loyalty outcome is still unknown, compared
                // ordinally, are passed to receipt pruning.
                var referenced=new HashSet<string>(store.GetAllData().Where(x=>x.loyalty_outcome_unknown && x.loyalty_request_id!=null)
                    .Select(x=>x.loyalty_request_id),StringComparer.Ordinal);
                // Pruning runs only if the shared data file validates and plugin storage is still
                // the same instance read above.
                bool current=IncrementalGroupStore.ValidateSharedStore(Path.Combine(root,"data.json")) && ReferenceEquals(store,SyleLor.Storage);
                // Receipt limits: 30 days of age, 4096 files and 32L*1024*1024 = 33,554,432 bytes.
                return current ? CreateRecovery.PruneHistory()+ReceiptHistory.Prune(Path.Combine(root,"loyalty-receipts-v1"),referenced,DateTime.UtcNow,
                    TimeSpan.FromDays(30),4096,32L*1024*1024) : 0;
            }
    }

    internal enum BackgroundRestoreOutcome { Restored, AwaitData, RetryLocal, Invalid }

    internal sealed class BraratroCreateRecovery:ICreateMappingHost
    {
        private readonly bool positionalCheckin;
        private BraratroCreateRecovery(bool positionalCheckin){this.positionalCheckin=positionalCheckin;}
        /// <summary>
        /// Collapses the outcome to a bool; AwaitData, RetryLocal and Invalid all give false.
        /// </summary>
        internal static bool Restore(CreateAttempt attempt)=>RestoreBackground(attempt)==BackgroundRestoreOutcome.Restored;
        internal static BackgroundRestoreOutcome RestoreBackground(CreateAttempt attempt)
        {
            // An attempt that is missing or has no local order yet waits for data.
            if(attempt==null || !attempt.LocalOrderId.HasValue)return BackgroundRestoreOutcome.AwaitData;
            Order order;bool positional;
            // A payload that cannot be restored into a request is final: Invalid.
            if(!WaiterPositionalCalculationClient.TryRestoreRequest(attempt.ResponsePayload,out order,out positional))
                return BackgroundRestoreOutcome.Invalid;
            // Positional requests go to the waiter recovery, and a failure there waits for data.
            if(positional)
                return WaiterCreateRecovery.Restore(attempt,order)?BackgroundRestoreOutcome.Restored:BackgroundRestoreOutcome.AwaitData;
            bool marker;
            if(!CreateMappingRecoveryService.TryReadPositionalMarker(attempt.ResponsePayload,out marker))
            {Trace(attempt.LocalOrderId.Value,false,"invalid-marker",false);return BackgroundRestoreOutcome.Invalid;}
            var context=OrderExecutionContext.Open(attempt.LocalOrderId.Value,false);
            // A busy or unavailable context is retried locally; it is traced only for marked
            // attempts.
            if(context==null){if(marker)Trace(attempt.LocalOrderId.Value,true,"evidence-mismatch-or-busy",false);return BackgroundRestoreOutcome.RetryLocal;}
            try
            {
                IDisposable origin;
                // Restoration needs the create-recovery origin; if it cannot open, the attempt is
                // Invalid.
                if(!CheckinExternalNet.TryOpenCreateRecovery(attempt,out origin))
                {
                    Trace(attempt.LocalOrderId.Value,marker,"invalid-net-origin",false);return BackgroundRestoreOutcome.Invalid;}
                using(origin)
                {
                    // The marker becomes the host's positional flag, so Resolve builds order
                    // models in the same mode.
                    var restored=new CreateMappingRecoveryService(new BraratroCreateRecovery(marker)).Restore(attempt);
                    if(marker)Trace(attempt.LocalOrderId.Value,true,restored?"restored":"evidence-mismatch-or-busy",restored);
                    return restored?BackgroundRestoreOutcome.Restored:BackgroundRestoreOutcome.RetryLocal;
                }
            }
            finally{context.Dispose();}
        }
        /// <summary>
        /// Returns null when the order no longer exists; otherwise it pairs the current model with
        /// the stored record.
        /// </summary>
        public CreateMappingSnapshot Resolve(Guid id)
        {
            var order=PluginContext.Operations.GetOrderById(id);
            return order==null?null:new CreateMappingSnapshot{
                Current=SmartWalletClient.CreateSwipOrderModel(id,order.Cashier,true,CheckinExternalNet.RecoveryParent(id),positionalCheckin),
                Existing=SyleLor.Storage.GetData(id),
                FastFood=order.IsFastFoodOrder};
        }
        public bool Save(Guid id,CreateMappingSnapshot snapshot,SwipData data)
        {
            // Saves only if the stored record is still the same object captured in the snapshot. A
            // record that was replaced or added meanwhile returns false, and nothing is written.
            if(!ReferenceEquals(SyleLor.Storage.GetData(id),snapshot.Existing))return false;
            // The data is added only when no record existed; an existing record is saved by id.
            if(snapshot.Existing==null)SyleLor.Storage.AddData(data,true);
            SyleLor.Storage.SaveAndSync(id);
            return true;
        }
        private static void Trace(Guid id,bool positional,string reason,bool restored)
        {
            // The order id is logged as the first 12 characters of its hash, and logging errors
            // are ignored.
            try{SafeLog.Info("SWIP-SINGLE-CHECKIN operation="+AtomicJsonFile.Hash(id.ToString("N")).Substring(0,12)
                +" stage=create-recovery positional="+positional+" reason="+reason+" restored="+restored+" httpSent=false");}
            catch{}
        }
    }

}
