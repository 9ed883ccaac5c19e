/*
 * Keeps the record of which orders have been detached from SWiP so the cashier can finish them
 * natively. Detachment is cached in memory per storage instance and persisted to three places: the
 * storage mapping, a JSON marker file and the order's native external data. IsDetached accepts a
 * hit in any of them. Exit widens the selected order to its editable parent/child family, persists
 * each member, then Recover strips the plug-in's own discounts and non-fiscal payments. Persisting
 * and cleanup hold PublicationGate, the same monitor Publish holds while it checks detachment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
namespace Brarovo.Front.Api.SyleLor.Host
{
    internal static class CashierFreedom
    {
        /// <summary>
        /// Label shared by all four buttons that RegisterButtons adds.
        /// </summary>
        internal const string Button = "Удалить расчёт SWiP";
        private const string NativeKey = "SWiP.CashierExit.v1";
        /// <summary>
        /// The generation's "N" form is appended to the net-local key, so each generation gets its
        /// own external-data key. Exits is used as a set and its byte value is ignored. Servers
        /// maps server order ids to native ids.
        /// </summary>
        private const string NetLocalKey = "SWiP.CashierExit.NetLocal.v1."; private sealed class State { internal readonly ConcurrentDictionary<Guid,byte> Exits=new ConcurrentDictionary<Guid,byte>(); internal readonly ConcurrentDictionary<string,Guid> Servers=new ConcurrentDictionary<string,Guid>(); internal readonly ConcurrentDictionary<Guid,Guid> NetLocalGenerations=new ConcurrentDictionary<Guid,Guid>(); }
        /// <summary>
        /// ConditionalWeakTable ties State to the current SyleLor.Storage instance, so a replaced
        /// storage starts with empty caches. Marker's ExitRequested defaults to true, which
        /// IsDetachedServer requires.
        /// </summary>
        private static readonly ConditionalWeakTable<ListStorage<SwipData>,State> States=new ConditionalWeakTable<ListStorage<SwipData>,State>(); private static State Session{get{return States.GetOrCreateValue(SyleLor.Storage);}} private sealed class Marker { public int Schema {get;set;}=1; public Guid NativeId {get;set;} public bool ExitRequested {get;set;}=true; public string[] ServerIds {get;set;}=Array.Empty<string>(); }
        /// <summary>
        /// Yields &lt;data dir&gt;/cashier-freedom-v1/&lt;32 hex digits&gt;.json.
        /// </summary>
        private static string PathFor(Guid id){return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"cashier-freedom-v1",id.ToString("N")+".json");}
        /// <summary>
        /// Net-local markers sit in a net-local subfolder and are named
        /// &lt;id&gt;-&lt;generation&gt;.json.
        /// </summary>
        private static string NetLocalPath(Guid id,Guid generation){return Path.Combine(Path.GetDirectoryName(PathFor(id)),"net-local",id.ToString("N")+"-"+generation.ToString("N")+".json");}
        internal static bool ExitNetCalculation(Guid id,Guid generation,IOperationService operations){return Exit(id,operations,generation);}
        private static bool NetLocalOnly(Guid id,IOperationService operations)
        {
            // Net-local applies only when the financial data carries an external-net checkin with
            // a checkin origin. If that data can't be read, only the in-memory cache decides.
            Guid generation; try{var data=SyleLor.Storage.GetFinancialData(id); if(data?.checkin_external_net==null||!SyleLor.HasCheckinOrigin(data)) return false; generation=data.checkin_external_net.Generation;}catch{return Session.NetLocalGenerations.ContainsKey(id);}
            // A cached generation counts only when it equals the current one, so a new generation
            // forces the file and native checks again.
            if(Session.NetLocalGenerations.TryGetValue(id,out var cached)&&cached==generation) return true; try{if(File.Exists(NetLocalPath(id,generation))){Session.NetLocalGenerations[id]=generation;return true;}}catch{Trace(id,"net-local","mode-marker-read-unavailable");}
            try{var order=operations.TryGetOrderById(id); if(order!=null&&operations.TryGetOrderExternalDataByKey(order,NetLocalKey+generation.ToString("N"))!=null){Session.NetLocalGenerations[id]=generation;return true;}}catch{Trace(id,"net-local","native-mode-read-unavailable");}
            return false;
        }
        private static bool PersistNetLocal(Guid id,IOperationService operations)
        {
            // Precondition: NetLocalGenerations must already hold id, or the indexer throws
            // outside the try. Exit sets it, and NetLocalOnly returns true only when the entry
            // exists. The file is written only if absent.
            var ok=true; var generation=Session.NetLocalGenerations[id]; try{var path=NetLocalPath(id,generation); if(!File.Exists(path)) AtomicJsonFile.Write(path,new{swipOrderId=id,generation});}catch{ok=false;Trace(id,"net-local","mode-marker-write-unavailable");}
            // The native key is added only while the order is New or Bill. A failure clears ok,
            // but the file attempt above still counts.
            try{var order=operations.TryGetOrderById(id); var key=NetLocalKey+generation.ToString("N"); if(Editable(order)&&operations.TryGetOrderExternalDataByKey(order,key)==null) operations.AddOrderExternalData(key,new ExternalDataItem("1",false),order,operations.GetDefaultCredentials());}catch{ok=false;Trace(id,"net-local","native-mode-write-unavailable");}
            return ok;
        }
        internal static void RegisterButtons(Stack<IDisposable> registrations,IOperationService operations)
        {
            // Each registration is pushed so the caller can dispose them later.
            registrations.Push(operations.AddButtonToOrderEditScreen(Button,c=>CheckinPrepaymentDetach.Exit(c.Item1.Id,c.Item2,c.Item3)));
            // This call returns a pair whose Item2 is the disposable registration.
            registrations.Push(operations.AddButtonToPaymentScreen(Button,false,true,c=>CheckinPrepaymentDetach.Exit(c.Item1.Id,c.Item2,c.Item3)).Item2);
            registrations.Push(operations.AddButtonToClosedOrderScreen(Button,c=>CheckinPrepaymentDetach.Exit(c.Item2.Id,operations,c.Item1)));
            registrations.Push(operations.AddButtonToProductsReturnScreen(Button,c=>CheckinPrepaymentDetach.Exit(c.Item2,operations,c.Item1)));
        }
        internal static bool IsDetached(Guid id)
        {
            // Check order matters: recovery detachment and stale reentry win, and a permitted or
            // published reentry then overrides every persisted marker.
            if(AppPaymentRecovery.IsDetached(id)) return true;
            if(OrdinaryCheckinReentry.Stale(id)) return true;
            if(OrdinaryCheckinReentry.Permits(id)||OrdinaryCheckinReentry.IsPublished(id)) return false;
            // File and native hits are cached in Exits, but a storage-mapping hit is not. A failed
            // native read yields false.
            if(Session.Exits.ContainsKey(id)) return true; try{if(SyleLor.Storage.HasCashierExit(id)) return true;}catch{Trace(id,"lookup","mapping-read-unavailable");} try{if(File.Exists(PathFor(id))){Session.Exits[id]=0;return true;}}catch{Trace(id,"lookup","local-marker-unavailable");} try{var order=PluginContext.Operations.TryGetOrderById(id);if(order!=null&&PluginContext.Operations.TryGetOrderExternalDataByKey(order,NativeKey)!=null){Session.Exits[id]=0;return true;}}catch{}return false;
        }
        internal static void EnsureActive(Guid id){if(IsDetached(id)) throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");}
        internal static void RememberIdentities(){try{foreach(var pair in SyleLor.Storage.CashierIdentities())Session.Servers[pair.Key]=pair.Value;}catch{}}
        internal static void ObserveLate(SwipData data)
        {
            // The history file name includes a fresh Guid, so each late reply adds a new file
            // rather than overwriting.
            if(data==null||!IsDetached(data.orderId)||string.IsNullOrWhiteSpace(data.order?.Id))return; Session.Servers[data.order.Id]=data.orderId; try{PersistMarker(data.orderId);AtomicJsonFile.Write(Path.Combine(Path.GetDirectoryName(PathFor(data.orderId)),"history",data.orderId.ToString("N")+"-"+Guid.NewGuid().ToString("N")+".json"),new{nativeOperation=data.orderId,serverOrder=data.order.Id,pos=data.pos,remote_replica=data.remote_replica,financial_operation_pending=data.financial_operation_pending,loyalty_outcome_unknown=data.loyalty_outcome_unknown,close_outcome_unknown=data.close_outcome_unknown,loyalty=data.loyalty_request_id,close=data.close_request_id,amount=data.close_confirmed_amount});}catch{Trace(data.orderId,"late-reply","identity-history-write-unavailable");}
        }
        internal static bool IsDetachedServer(string serverId)
        {
            // A known server id defers to its native order's detachment or revocation.
            if(string.IsNullOrWhiteSpace(serverId))return false; if(AppPaymentRecovery.Revoked(serverId))return true; RememberIdentities(); if(Session.Servers.TryGetValue(serverId,out var id)) return OrdinaryCheckinReentry.Revoked(id,serverId)||IsDetached(id);
            if(OrdinaryCheckinReentry.Revoked(serverId))return true;
            // Fallback scans every marker file; PathFor(Guid.Empty) is used only for its
            // directory. If the directory is missing, nothing was persisted, so the result is
            // false. Any read error throws instead, so an unconfirmed server id is never treated
            // as active.
            try{var directory=Path.GetDirectoryName(PathFor(Guid.Empty));if(!Directory.Exists(directory))return false;foreach(var path in Directory.EnumerateFiles(directory,"*.json")){var marker=AtomicJsonFile.Read<Marker>(path, false);if(marker?.ExitRequested==true&&marker.ServerIds?.Contains(serverId)==true)return true;}}
            catch{throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");}return false;
        }
        /// <summary>
        /// The lock is taken before the check, so no exit can persist while the caller holds the
        /// lease. Because Monitor is thread-affine, the lease must be disposed on the acquiring
        /// thread. On a failed check the lease is released and the exception rethrown.
        /// </summary>
        internal static IDisposable Publish(Guid id){var lease=new Lease(CheckinPrepaymentDetach.PublicationGate);try{EnsureActive(id);return lease;}catch{lease.Dispose();throw;}}
        private static bool Editable(IOrder order)=>order!=null&&(order.Status==OrderStatus.New||order.Status==OrderStatus.Bill);
        internal static bool Exit(Guid id,IOperationService operations){return Exit(id,operations,default(Guid?));}
        private static bool Exit(Guid id,IOperationService operations,Guid? netLocalGeneration)
        {
            // A stale reentry counts as success with nothing marked.
            if(OrdinaryCheckinReentry.Stale(id))return true; RememberIdentities();
            var ids=new HashSet<Guid>{id};
            // Example: a selected child with ParentOrderId P yields the child, P if editable, and
            // every editable order whose ParentOrderId is P. A selected order that is closed keeps
            // only itself.
            try{var selected=operations.TryGetOrderById(id);if(selected==null||Editable(selected)){var parent=selected?.ParentOrderId??SyleLor.Storage.CashierParent(id)??id;if(Editable(operations.TryGetOrderById(parent)))ids.Add(parent);
                foreach(var order in operations.GetOrders(true,false))if(Editable(order)&&(order.Id==parent||order.ParentOrderId==parent))ids.Add(order.Id);}}
            catch{Trace(id,"exit","family-read-unavailable-selected-retained");}
            // Memory is marked first, so IsDetached reports true even if later persistence fails.
            foreach(var value in ids)Session.Exits[value]=0;
            var ok=true;
            // &= rather than && keeps revoking every id after a failure.
            foreach(var value in ids)ok&=OrdinaryCheckinReentry.Revoke(value);
            // The generation read from storage takes precedence over the one passed in. The passed
            // value is kept if that read fails.
            lock(CheckinPrepaymentDetach.PublicationGate)foreach(var value in ids){if(netLocalGeneration.HasValue){var generation=netLocalGeneration.Value;try{var data=SyleLor.Storage.GetFinancialData(value);if(data?.checkin_external_net!=null)generation=data.checkin_external_net.Generation;}catch{Trace(value,"net-local","generation-read-unavailable-intent-retained");}Session.NetLocalGenerations[value]=generation;}ok&=Persist(value,operations,netLocalGeneration.HasValue);ok&=Recover(value,operations,exitCleanup:true,netLocalExit:netLocalGeneration.HasValue);}
            Trace(id,"exit","native-work-enabled");
            return ok;
        }
        /// <summary>
        /// Server ids from memory are merged with the previous marker's, deduplicated ordinally. A
        /// read or write failure propagates to Persist's catch.
        /// </summary>
        private static void PersistMarker(Guid id){var previous=File.Exists(PathFor(id))?AtomicJsonFile.Read<Marker>(PathFor(id), false):null;AtomicJsonFile.Write(PathFor(id),new Marker{NativeId=id,ServerIds=Session.Servers.Where(x=>x.Value==id).Select(x=>x.Key).Concat(previous?.ServerIds??Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray()});}
        /// <summary>
        /// Net-local orders get generation-specific markers instead of the storage mapping. The
        /// local and native markers are written in both cases.
        /// </summary>
        private static bool Persist(Guid id,IOperationService operations,bool netLocalExit=false){Session.Exits[id]=0;var ok=true;if(netLocalExit||NetLocalOnly(id,operations))ok&=PersistNetLocal(id,operations);else try{SyleLor.Storage.MarkCashierExit(id);}catch{ok=false;Trace(id,"persist","mapping-write-unavailable-memory-retained");}try{PersistMarker(id);}catch{ok=false;Trace(id,"persist","local-marker-write-unavailable");}try{var order=operations.TryGetOrderById(id);if(Editable(order)&&operations.TryGetOrderExternalDataByKey(order,NativeKey)==null)operations.AddOrderExternalData(NativeKey,new ExternalDataItem("1",false),order,operations.GetDefaultCredentials());}catch{ok=false;Trace(id,"persist","native-marker-write-unavailable");}return ok;}
        /// <summary>
        /// Returns true when there is nothing to clean. Non-editable orders stop after the mapping
        /// step. The order is re-fetched before each deletion because each one changes it.
        /// </summary>
        internal static bool Recover(Guid id,IOperationService operations,bool exitCleanup=false,bool netLocalExit=false){if(!exitCleanup&&OrdinaryCheckinReentry.Stale(id))return true;if(!IsDetached(id))return true;var ok=true;lock(CheckinPrepaymentDetach.PublicationGate){if(!netLocalExit&&!AppPaymentRecovery.Owns(id)&&!NetLocalOnly(id,operations))try{SyleLor.Storage.MarkCashierExit(id);}catch{ok=false;Trace(id,"cleanup","mapping-write-unavailable");}try{var order=operations.TryGetOrderById(id);if(!Editable(order))return ok;foreach(var item in order.AppliedDiscounts.Where(x=>SyleLor.DiscountType!=null&&x.Discount?.DiscountType?.Id==SyleLor.DiscountType.Id).ToArray())try{operations.DeleteDiscount(item.Discount,operations.GetOrderById(id),operations.GetDefaultCredentials());}catch{ok=false;Trace(id,"cleanup","own-discount-retry-required");}
            // A final re-read makes ok false while any own discount or non-fiscal payment remains,
            // so the caller can retry.
            order=operations.GetOrderById(id);foreach(var item in order.Payments.Where(x=>!x.IsPrepay&&SyleLor.Discount!=null&&x.Type?.Id==SyleLor.Discount.Id&&!x.Type.PrintCheque).ToArray())try{operations.DeletePaymentItem(item,operations.GetOrderById(id),operations.GetDefaultCredentials());}catch{ok=false;Trace(id,"cleanup","own-nonfiscal-payment-retry-required");}order=operations.GetOrderById(id);ok&=!order.AppliedDiscounts.Any(x=>SyleLor.DiscountType!=null&&x.Discount?.DiscountType?.Id==SyleLor.DiscountType.Id)&&!order.Payments.Any(x=>!x.IsPrepay&&SyleLor.Discount!=null&&x.Type?.Id==SyleLor.Discount.Id&&!x.Type.PrintCheque);}catch{ok=false;Trace(id,"cleanup","native-read-retry-required");}}return ok;}
        /// <summary>
        /// Children of a detached parent inherit the detachment; their persist and cleanup results
        /// are ignored.
        /// </summary>
        internal static void InheritSplit(Guid parent,IEnumerable<Guid> children,IOperationService operations){if(!IsDetached(parent)||children==null)return;foreach(var child in children.Where(x=>x!=Guid.Empty)){Session.Exits[child]=0;Persist(child,operations,false);Recover(child,operations,false,false);}}
        /// <summary>
        /// Only a 12-character hash prefix of the id is logged, and logging failures are swallowed.
        /// </summary>
        private static void Trace(Guid id,string stage,string reason){try{SafeLog.Info("SWIP-CASHIER-EXIT operation="+AtomicJsonFile.Hash(id.ToString("N")).Substring(0,12)+" stage="+stage+" reason="+reason+" outcome=Detached requestSent=false");}catch{}}
        /// <summary>
        /// Interlocked.Exchange makes Dispose idempotent, so the monitor is exited at most once.
        /// </summary>
        private sealed class Lease:IDisposable{private object gate;internal Lease(object value){gate=value;Monitor.Enter(value);}public void Dispose(){var value=Interlocked.Exchange(ref gate,null);if(value!=null)Monitor.Exit(value);}}
    }
}
