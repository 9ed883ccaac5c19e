/*
 * Tracks each order creation sent to the remote server in an on-disk journal under a
 * "create-attempts-v1" directory, keyed by scope, so the creation can be followed through Prepared
 * and ResponseReceived to completion and picked up again later. Callers either hold an
 * OwnedDispatch (constructor, then Send, Complete and Dispose) or use the static Send and later
 * Complete(scope). Background work lists keys with Discover, filters them with IsActive and
 * NextDue, and runs Check. Check either restores the local order from a recorded response or
 * issues a GET lookup by merchant order id. Identity retries are bound to one completed attempt by
 * hashing its whole journal record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor
{
    internal static class CreateRecovery
    {
        /// <summary>
        /// Each access builds a new CreateAttemptJournal object over the integration data storage
        /// directory. The static methods therefore share attempts only through what that journal
        /// reads from and writes to that directory.
        /// </summary>
        private static CreateAttemptJournal Journal { get { return new CreateAttemptJournal(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"create-attempts-v1"), 2048); } }
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. Every LocalOrderId computation below
        /// relies on this: it strips the 6-character "order:" prefix and parses the rest back with
        /// TryParseExact(..., "N").
        /// </summary>
        internal static string SingleScope(Guid id) { return "order:" + id.ToString("N"); }
        /// <summary>
        /// Fails through the journal's own check for the key of this order's single scope.
        /// </summary>
        internal static void AssertReady(Guid id) { Journal.AssertReady(CreateAttemptJournal.Key(SingleScope(id))); }
        internal static bool AssertInitialCheckinReady(Guid id, Func<string> readPos = null)
        {
            // The pos and route hash are supplied lazily through a callback. When readPos is null,
            // the pos is null and the route is resolved for a null pos.
            return Journal.AssertInitialCheckinReady(CreateAttemptJournal.Key(SingleScope(id)), id,
                () => { string pos = readPos == null ? null : readPos(); return new ValueTuple<string, string>(pos, RouteHash(PrebillApi.Route(pos))); });
        }
        /// <summary>
        /// Uses the currently configured Host and Port, so a change in settings also changes the
        /// hash.
        /// </summary>
        private static string RouteHash(PrebillRoute r) { return RouteHash(r, Settings.Default.Host, Settings.Default.Port); }
        /// <summary>
        /// The route token is not hashed, so a token change alone keeps the same RouteHash. Any
        /// change of host, port, merchant, store or cash produces a different hash, which Check
        /// treats as RouteChanged.
        /// </summary>
        private static string RouteHash(PrebillRoute r, string host, int port) { return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { Host = host, Port = port, Merchant = r.Merchant, Store = r.Store, Cash = r.Cash })); }
        // Accepts only the current completed full Prepare that produced the authoritative top-level Order.Id
        // for this ORDERS row. Never rewrites local order/purchase identity or wire order bytes.
        internal static IdentityRetryOrigin PrepareIdentityRetryOrigin(IdentityRetryIntent intent, SwipData data)
        {
            // A null intent stops the Check-in with the same support message that the other
            // identity checks use.
            if (intent == null) throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            // The mapping is checked both before and after the journal read. If the ORDERS row or
            // the multi-merchant setting changes while the read waits for its lease, the call
            // throws instead of returning an origin.
            intent.RequireMapping(data);
            // The receipt is the hash of the whole completed attempt record, computed against the
            // request hash captured when the intent was built.
            string receiptHash = ReadIdentityRetryOrigin(intent.Storage,data,intent.Client,intent.RequestHash);
            intent.RequireMapping(data);
            return new IdentityRetryOrigin(intent,receiptHash);
        }
        internal static void RequireIdentityRetryOrigin(IdentityRetryOrigin origin, SwipData data, SmartWallet.Order currentModel)
        {
            // A null origin stops the Check-in with the same support message as every other failed
            // identity check.
            if (origin == null) throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            origin.RequireMapping(data);
            // Fingerprints the model that is about to be sent now, rather than the model captured
            // when the intent was built.
            string freshRequestHash = AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(currentModel));
            // The journal record must hash to exactly the receipt captured by
            // PrepareIdentityRetryOrigin. Any rewrite of the record in between fails this
            // comparison, and so does a current model whose fingerprint differs from the stored
            // one.
            if (ReadIdentityRetryOrigin(origin.Intent.Storage,data,origin.Client,freshRequestHash) != origin.ReceiptHash)
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            origin.RequireMapping(data);
        }
        private static string ReadIdentityRetryOrigin(ListStorage<SwipData> storage, SwipData data, SmartWallet.SwipClient client, string freshRequestHash)
        {
            // Stops on missing storage, data, order, order id or client. It also stops on any
            // positional, modifier or waiter flag, on external-net data or scope, and on a set pos
            // when multi-merchant mode is off.
            if (storage == null || data == null || data.order == null || data.orderId == Guid.Empty || client == null || data.single_checkin_positional ||
                data.checkin_modifier_quantity || data.waiter_positional_origin || data.waiter_positional_created || data.checkin_external_net != null ||
                CheckinExternalNet.IsScoped(data.orderId) || (!Settings.Default.use_multimerchants && data.pos != null))
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            // The creation scope is rebuilt from the current settings and route, including the
            // token that RouteHash leaves out.
            PrebillRoute route = PrebillApi.Route(data.pos);
            string scope = new FinalOperationProtocol(Settings.Default.Host,Settings.Default.Port,
                route.Token,route.Merchant,route.Store,route.Cash).Scope;
            // Route token/cash/store and URL can change while one global gate lock is released; a changed scope never
            // authorizes retrying the stored native Order.Id or changes prepayment presentation.
            if (CheckinPrepaymentRules.CreationScope(client) != scope) throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            string key = CreateAttemptJournal.Key(SingleScope(data.orderId));
            // This journal is rooted at the bound storage's DataDirectory, not at the integration
            // directory that the Journal property uses.
            CreateAttemptJournal journal = new CreateAttemptJournal(Path.Combine(storage.DataDirectory,"create-attempts-v1"),2048);
            // The lease is held only for the read, so the comparison below sees one consistent
            // record.
            using (journal.Lease(key))
            {
                CreateAttempt attempt = journal.Read(key);
                // Accepts only a completed ResponseReceived attempt whose local id, server id,
                // merchant order id, pos and route hash all match the current mapping and route.
                // Its request hash must equal both the fresh hash and the hash of the stored
                // order's fingerprint.
                if (attempt == null || !attempt.Completed || attempt.Observation!="ResponseReceived" ||
                    !attempt.LocalOrderId.HasValue || attempt.LocalOrderId.Value != data.orderId ||
                    attempt.ServerId != data.order.Id || attempt.MerchantOrderId != data.order.MerchantOrderId ||
                    attempt.Pos != data.pos || attempt.RouteHash != RouteHash(route) || attempt.RequestHash != freshRequestHash ||
                    attempt.RequestHash != AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(data.order)))
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                // Serializing the whole attempt means that any field change, such as a new
                // CompletedUtc, produces a different receipt.
                return AtomicJsonFile.Hash(JsonConvert.SerializeObject(attempt));
            }
        }
        /// <summary>
        /// Begins a normal prepared attempt, which never records DnsNotSent.
        /// </summary>
        internal static OwnedDispatch BeginOwned(string scope, string pos, string merchantOrderId, string fingerprint, ListStorage<SwipData> expectedStorage = null)
        { return new OwnedDispatch(scope,pos,merchantOrderId,fingerprint,expectedStorage,false); }
        /// <summary>
        /// The client is used only to prove the creation scope when a pos is given.
        /// </summary>
        internal static OwnedDispatch BeginInitialCheckin(Guid id, string merchantOrderId, string fingerprint, string pos = null, SmartWallet.SwipClient client = null)
        { return new OwnedDispatch(SingleScope(id),pos,merchantOrderId,fingerprint,null,true,client); }
        /// <summary>
        /// Captures the mapping's identity at construction so that RequireMapping can later detect
        /// any change. The constructor reads data.order, so it needs a non-null order.
        /// </summary>
        internal sealed class IdentityRetryIntent
        {
            internal readonly ListStorage<SwipData> Storage;
            internal readonly SwipData Mapping;
            internal readonly SmartWallet.SwipClient Client;
            internal readonly Guid NativeId;
            internal readonly string ServerId, MerchantOrderId, Pos, RawPos, Purchases, RequestHash;
            internal readonly bool MultiMerchants;
            internal IdentityRetryIntent(ListStorage<SwipData> storage, SwipData data, SmartWallet.SwipClient client, bool multiMerchants, string rawPos, SmartWallet.Order currentModel)
            {
                Storage=storage; Mapping=data; Client=client;
                NativeId=data.orderId; ServerId=data.order.Id; MerchantOrderId=data.order.MerchantOrderId; Pos=data.pos;
                MultiMerchants=multiMerchants; RawPos=rawPos;
                Purchases=JsonConvert.SerializeObject(currentModel.Purchases);
                RequestHash=AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(currentModel));
            }
            internal void RequireMapping(SwipData data)
            {
                // Requires the same global storage instance and the same SwipData object. The
                // native id, server id, merchant order id, pos and multi-merchant setting must all
                // be unchanged; a replaced but equal object still fails.
                if (!ReferenceEquals(Storage,SyleLor.Storage) || !ReferenceEquals(Mapping,data) || data==null || data.orderId!=NativeId ||
                    (data.order==null ? null : data.order.Id)!=ServerId || data.order.MerchantOrderId!=MerchantOrderId || data.pos!=Pos ||
                    Settings.Default.use_multimerchants!=MultiMerchants)
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            }
        }
        /// <summary>
        /// Pairs an intent with the attempt-record hash read at prepare time, for the later
        /// comparison in RequireIdentityRetryOrigin.
        /// </summary>
        internal sealed class IdentityRetryOrigin
        {
            internal readonly IdentityRetryIntent Intent;
            internal readonly string ReceiptHash;
            internal SmartWallet.SwipClient Client { get { return Intent.Client; } }
            internal IdentityRetryOrigin(IdentityRetryIntent intent, string receiptHash) { Intent=intent; ReceiptHash=receiptHash; }
            internal void RequireMapping(SwipData data) { Intent.RequireMapping(data); }
        }
        /// <summary>
        /// Holds the journal lease for the whole creation. Send may run once, Complete only after
        /// Send has recorded a response, and Dispose releases the lease. After Dispose,
        /// RequireCurrent fails, so Storage, Send and Complete all throw.
        /// </summary>
        internal sealed class OwnedDispatch : IDisposable
        {
            private readonly ListStorage<SwipData> storage; private readonly CreateAttemptJournal journal;
            private readonly CreateAttempt attempt; private CreateAttemptJournal.AttemptLease lease;
            /// <summary>
            /// The dnsNotSent flag makes Dispose skip DispatchEnded for an attempt that was
            /// recorded as never sent.
            /// </summary>
            private bool dispatched, responseRecorded, completed, dnsNotSent;
            internal bool CanRecordDnsNotSent { get; }
            // ORDERS.wallet remains the sole order identity; use the current root/mobile-customer storage bound to this dispatch.
            internal ListStorage<SwipData> Storage { get { RequireCurrent(); return storage; } }
            // Expected storage is carried through before/after creation work. A later observed bind is never current root identity.
            internal OwnedDispatch(string scope,string pos,string merchantOrderId,string fingerprint,ListStorage<SwipData> expectedStorage=null,bool initialCheckin=false,SmartWallet.SwipClient initialCheckinClient=null)
            {
                storage=expectedStorage ?? SyleLor.Storage ?? throw new InvalidOperationException("SelnoRen: создание заказа не подтверждено. Обратитесь в поддержку.");
                if (!ReferenceEquals(storage,SyleLor.Storage)) throw new InvalidOperationException("SelnoRen: создание заказа не подтверждено. Обратитесь в поддержку.");
                journal=new CreateAttemptJournal(Path.Combine(storage.DataDirectory,"create-attempts-v1"),2048);
                // The lease is taken before the try block, so a failed precondition still reaches
                // the catch below, which releases it.
                string key=CreateAttemptJournal.Key(scope); lease=journal.Lease(key);
                try
                {
                    RequireCurrent(); PrebillRoute route=PrebillApi.Route(pos); string host=Settings.Default.Host; int port=Settings.Default.Port;
                    // DNS ownership is proven only by the same successful strict creation scope used for prepayment suppression.
                    if (initialCheckin && pos != null)
                    {
                        string scopeProof=new FinalOperationProtocol(host,port,route.Token,route.Merchant,route.Store,route.Cash).Scope;
                        // An initial check-in with a pos keeps its initial status only if the
                        // client's creation scope equals the current route scope. Otherwise it
                        // falls back to an ordinary Begin, and CanRecordDnsNotSent stays false.
                        initialCheckin=CheckinPrepaymentRules.CreationScope(initialCheckinClient)==scopeProof;
                    }
                    attempt=new CreateAttempt
                    {
                        Key=key,Pos=pos,MerchantOrderId=merchantOrderId,
                        RouteHash=RouteHash(route,host,port),
                        RequestHash=AtomicJsonFile.Hash(fingerprint),LocalOrderId=scope.StartsWith("order:",StringComparison.Ordinal) && Guid.TryParseExact(scope.Substring(6),"N",out Guid id)?id:(Guid?)null
                    };
                    // CanRecordDnsNotSent is set only on the initial check-in path. It decides
                    // whether Send will record a DNS failure.
                    if (initialCheckin) CanRecordDnsNotSent=journal.BeginInitialCheckin(lease,attempt); else journal.Begin(attempt);
                    SafeLog.Info("SELNOREN-CREATE stage=Prepared key="+key);
                }
                catch
                {
                    // Both prepared-store and initial-row validation happen after lease acquisition; a failed precondition
                    // must release the lease and never dispatch or mutate by itself.
                    lease.Dispose(); lease=null; throw;
                }
            }
            /// <summary>
            /// Fails once the global storage has been replaced or the lease has been released, and
            /// otherwise asks the lease to confirm that it still owns the journal.
            /// </summary>
            internal void RequireCurrent()
            {
                if (!ReferenceEquals(storage,SyleLor.Storage) || lease==null) throw new InvalidOperationException("SelnoRen: создание заказа не подтверждено. Обратитесь в поддержку.");
                lease.RequireOwner(journal);
            }
            internal T Send<T>(Func<T> sender,Func<T,string> serverId,Func<T,string> recoveryPayload=null)
            {
                // The dispatched flag is set before the sender runs, so a sender that throws still
                // counts as dispatched. A second Send then throws, and Dispose reports
                // DispatchEnded.
                RequireCurrent(); if (dispatched) throw new InvalidOperationException("SelnoRen: создание заказа не подтверждено. Обратитесь в поддержку."); dispatched=true;
                T value;
                try { value=sender(); }
                catch(SmartWallet.PosCreateDnsNotSentException ex) when (CanRecordDnsNotSent)
                {
                    // The DnsNotSent observation is written under the still-held lease, and the
                    // user is told to repeat the Check-in.
                    RequireCurrent(); journal.RecordDnsNotSent(lease,attempt); dnsNotSent=true;
                    // A logging failure is swallowed so that the user-facing exception below is
                    // still raised.
                    try { SafeLog.Info("SELNOREN-CREATE stage=DnsNotSent key="+attempt.Key); } catch {}
                    throw new InvalidOperationException("SelnoRen: не удалось определить адрес сервера. Проверьте связь и повторите Check-in на этом заказе.",ex);
                }
                FaultPoints.Hit("create.sender-returned");
                // If the sender throws any other exception, no response is recorded, and Complete
                // will refuse to run.
                journal.Response(attempt,serverId(value),recoveryPayload==null ? null : recoveryPayload(value)); responseRecorded=true;
                SafeLog.Info("SELNOREN-CREATE stage=ResponseReceived key="+attempt.Key); return value;
            }
            internal void Complete()
            {
                // Complete refuses to run a second time, or before Send has recorded a response.
                RequireCurrent(); if (!responseRecorded || completed) throw new InvalidOperationException("SelnoRen: создание заказа не подтверждено. Обратитесь в поддержку.");
                journal.Complete(lease,attempt); completed=true;
            }
            public void Dispose()
            {
                // Interlocked.Exchange makes Dispose run its body once; later calls see null and
                // return.
                CreateAttemptJournal.AttemptLease owned=Interlocked.Exchange(ref lease,null);
                // DispatchEnded runs even if releasing the lease throws, and only after the lease
                // itself has been released.
                if (owned==null) return; try { owned.Dispose(); } finally { if (dispatched && !dnsNotSent) journal.DispatchEnded(attempt.Key); }
            }
        }
        /// <summary>
        /// Holds the lease only for Begin, the send and the response record, and leaves completion
        /// to a later Complete(scope). Sender exceptions propagate with no response recorded.
        /// </summary>
        internal static T Send<T>(string scope, string pos, string merchantOrderId, string fingerprint, Func<T> sender, Func<T,string> serverId, Func<T,string> recoveryPayload=null)
        {
            CreateAttemptJournal journal=Journal; string dispatchKey=CreateAttemptJournal.Key(scope);
            bool startedDispatch=false;
            try { using (journal.Lease(dispatchKey))
            {
                PrebillRoute route=PrebillApi.Route(pos);
                CreateAttempt attempt=new CreateAttempt{Key=dispatchKey,Pos=pos,MerchantOrderId=merchantOrderId,RouteHash=RouteHash(route),RequestHash=AtomicJsonFile.Hash(fingerprint),LocalOrderId=scope.StartsWith("order:",StringComparison.Ordinal)&&Guid.TryParseExact(scope.Substring(6),"N",out Guid scopedId)?scopedId:(Guid?)null};
                journal.Begin(attempt);
                SafeLog.Info("SELNOREN-CREATE stage=Prepared key="+dispatchKey);
                startedDispatch=true;
                T value=sender();
                FaultPoints.Hit("create.sender-returned");
                journal.Response(attempt,serverId(value),recoveryPayload==null?null:recoveryPayload(value));
                SafeLog.Info("SELNOREN-CREATE stage=ResponseReceived key="+dispatchKey);
                return value;
            }} finally { if (startedDispatch) journal.DispatchEnded(dispatchKey); }
        }
        /// <summary>
        /// Completes by key through a fresh journal object; no lease is taken in this method.
        /// </summary>
        internal static void Complete(string scope) { Journal.Complete(CreateAttemptJournal.Key(scope)); }
        internal static IEnumerable<string> Discover() { return Journal.PendingKeys(); }
        /// <summary>
        /// An attempt is active only while it is incomplete, its observation is Unknown, RetryLater
        /// or ResponseReceived, and its automatic-work record is missing or not stopped.
        /// ResponseReceived selects the recovery work key. Any exception reads as inactive.
        /// </summary>
        internal static bool IsActive(string key)
        {
            try { CreateAttemptJournal journal=Journal; CreateAttempt a=journal.Read(key);
                if (a==null || a.Completed || !(a.Observation=="Unknown" || a.Observation=="RetryLater" || a.Observation=="ResponseReceived")) return false;
                AutomaticWorkRecord r=journal.AutomaticWork.Read(CreateAttemptJournal.AutomaticKey(a,a.Observation=="ResponseReceived"));
                return r==null || !r.Stopped; }
            catch { return false; }
        }
        /// <summary>
        /// Returns null when there is no attempt, no work record, or an error; otherwise it returns
        /// the record's NextUtc.
        /// </summary>
        internal static DateTime? NextDue(string key) {
            try { CreateAttemptJournal journal=Journal; CreateAttempt a=journal.Read(key);
                AutomaticWorkRecord r=a==null?null:journal.AutomaticWork.Read(CreateAttemptJournal.AutomaticKey(a,a.Observation=="ResponseReceived"));
                return r==null?(DateTime?)null:r.NextUtc; } catch { return null; } }
        /// <summary>
        /// Passes the current UTC time and a 30-day age to the journal's pruning, together with the
        /// two fixed limits.
        /// </summary>
        internal static int PruneHistory() { return Journal.PruneCompleted(DateTime.UtcNow,TimeSpan.FromDays(30),4096,33554432L); }
        /// <summary>
        /// Check and the work store read time through this field, so it can be replaced.
        /// CompletedUtc below still uses DateTime.UtcNow.
        /// </summary>
        internal static Func<DateTime> BackgroundClock=()=>DateTime.UtcNow;
        internal static bool Check(string key, CancellationToken cancellation) {
            // The default reader ignores the body argument and the method argument, and reads with
            // the URL, headers and token only.
            return Check(key,cancellation,(u,b,h,m,t)=>BackgroundHttpTransport.Read(u,h,t));
        }
        internal static bool Check(string key, CancellationToken cancellation, Func<Uri,string,IDictionary<string,string>,string,CancellationToken,TransportReply> reader) {
            // A DnsNotSent attempt is left for the user to retry and counts as done, with no
            // parking or stopping.
            CreateAttemptJournal journal=Journal; CreateAttempt attempt; using (journal.Lease(key)) { attempt=journal.Read(key); if (attempt!=null && attempt.Observation=="DnsNotSent") return true; }
            if (attempt==null || attempt.Completed) {
                // A completed attempt parks both the network and the recovery work keys, because
                // either one may have been registered.
                if (attempt!=null){journal.AutomaticWork.Park(CreateAttemptJournal.AutomaticKey(attempt,false),"Completed");journal.AutomaticWork.Park(CreateAttemptJournal.AutomaticKey(attempt,true),"Completed");}
                journal.StopAutomatic(key); return true; }
            cancellation.ThrowIfCancellationRequested(); DateTime now=BackgroundClock(); bool recoveryWork=attempt.Observation=="ResponseReceived";
            AutomaticWorkStore work=journal.AutomaticWork; string workKey=CreateAttemptJournal.AutomaticKey(attempt,recoveryWork);
            // Recovery of a recorded response is registered as Local work with 30 seconds and 3.
            // Lookup is registered as Network work with 6 minutes and 6.
            work.Register(workKey,now,recoveryWork ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(6),recoveryWork ? 3 : 6,recoveryWork ? "Local" : "Network",!recoveryWork,0);
            PrebillRoute route=PrebillApi.Route(attempt.Pos); if (RouteHash(route)!=attempt.RouteHash) { work.Park(workKey,"RouteChanged"); journal.StopAutomatic(key); return true; }
            if (recoveryWork && (!attempt.LocalOrderId.HasValue || string.IsNullOrEmpty(attempt.ResponsePayload))) { work.Park(workKey,"AwaitData"); journal.StopAutomatic(key); return true; }
            if (!recoveryWork && attempt.Observation!="Unknown" && attempt.Observation!="RetryLater") { work.Park(workKey,"ObservedTerminal"); journal.StopAutomatic(key); return true; }
            // Returns false when the work cannot be reserved, so it is tried later, and stops
            // automatic work if the store already marks it stopped.
            IDisposable reservation; if (!work.TryReserve(workKey,BackgroundClock,out reservation)) { if (work.IsStopped(workKey)) journal.StopAutomatic(key); return false; }
            using (reservation)
            try {
                // This snapshot hash is compared under the lease at each later step. A concurrent
                // change to the record abandons this pass with false.
                string before=AtomicJsonFile.Hash(JsonConvert.SerializeObject(attempt));
                if (recoveryWork) {
                    using (journal.Lease(key)) {
                        CreateAttempt latest=journal.Read(key); if (before!=AtomicJsonFile.Hash(JsonConvert.SerializeObject(latest))) return false;
                        BackgroundRestoreOutcome restoreResult;
                        // A busy order or an IO failure is retried on a later pass.
                        try { restoreResult=BraratroCreateRecovery.RestoreBackground(attempt); } catch (OrderBusyException) { return false; } catch (IOException) { return false; }
                        if (restoreResult==BackgroundRestoreOutcome.RetryLocal) return false;
                        // Any outcome other than Restored or RetryLocal is final: it is parked
                        // under its enum name.
                        if (restoreResult!=BackgroundRestoreOutcome.Restored) { work.Park(workKey,restoreResult.ToString()); journal.StopAutomatic(key); return true; }
                        attempt.Completed=true; attempt.CompletedUtc=DateTime.UtcNow; journal.Save(attempt);
                        work.Park(workKey,"CompleteLocal"); journal.StopAutomatic(key); SafeLog.Info("SELNOREN-CREATE stage=RestoredLocal key="+key); return true;
                    }
                }
                // The merchant order id is rendered in default Guid format with hyphens. A
                // non-Guid id throws, and the finally block still ends the attempt.
                Uri url=new UriBuilder("https",Settings.Default.Host,Settings.Default.Port,"/pos-orders/"+Guid.Parse(attempt.MerchantOrderId).ToString()).Uri;
                // Each Lookup attempt has a fresh identifier; restart resends only its persisted payload and route.
                string id=Guid.NewGuid().ToString("N");
                SafeLog.Info("SELNOREN-CREATE stage=Lookup key="+key+" request="+id);
                DateTime? deadline=work.Read(workKey).DeadlineUtc;
                // Works from the registered deadline; a deadline already passed gives up this
                // pass.
                TimeSpan remaining=deadline.Value-BackgroundClock(); if (remaining<=TimeSpan.Zero) return false;
                // The timeout is the smaller of the remaining time and 10 seconds. With 4 seconds
                // left it waits at most 4 seconds; with 2 minutes left it waits 10 seconds.
                using (CancellationTokenSource timeout=new CancellationTokenSource(remaining < TimeSpan.FromSeconds(10) ? remaining : TimeSpan.FromSeconds(10)))
                using (CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,timeout.Token)) {
                    TransportReply reply=reader(url,null,new Dictionary<string,string>{{"Authorization","Bearer "+route.Token},{"X-Merchant-ID",route.Merchant},{"X-Store-ID",route.Store},{"X-Cash-ID",route.Cash},{"Api-Version","2"},{"X-Request-ID",id}},"GET",linked.Token);
                    // A Retry-After time from the reply defers the next attempt even when the
                    // reply is later discarded.
                    DateTime? delay=reply==null ? (DateTime?)null : reply.RetryAfterUtc; if (delay.HasValue) work.Defer(workKey,delay.GetValueOrDefault());
                    // A cancellation that arrives after the reply discards that reply without
                    // recording it.
                    cancellation.ThrowIfCancellationRequested();
                    using (CreateAttemptJournal.AttemptLease lease=journal.Lease(key)) {
                        CreateAttempt latest=journal.Read(key); if (before!=AtomicJsonFile.Hash(JsonConvert.SerializeObject(latest))) return false;
                        // Observe updates the attempt from the reply. A terminal observation parks
                        // the work and stops automatic checks.
                        bool done=journal.Observe(attempt,reply); if (done) { work.Park(workKey,"ObservedTerminal"); journal.StopAutomatic(key); }
                        SafeLog.Info("SELNOREN-CREATE stage="+attempt.Observation+" key="+key+" http="+attempt.HttpStatus); return done;
                    }
                }
            } finally { work.EndAttempt(workKey,BackgroundClock); if (work.IsStopped(workKey)) journal.StopAutomatic(key); }
        }
    }
}
