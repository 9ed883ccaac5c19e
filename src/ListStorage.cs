/*
 * Keeps SWiP order records in a file-backed store and guards saves that touch a split group made
 * of one parent order and its two child orders. SplitGroupPersistence.ForNavigation checks the
 * parent and both children against the current store. Only when they match does it build an object
 * that remembers that store instance and the member ids. Every later save, add or remove through
 * that object first checks that SyleLor.Storage is still the same instance. Storage<T> loads once
 * in its constructor and runs reads and writes under one lock. After a failed write it refuses any
 * further read or save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Scopes persistence to one split group. All methods throw OperationCanceledException or
    /// InvalidOperationException instead of writing when the store has been swapped or an id falls
    /// outside the group.
    /// </summary>
    internal sealed class SplitGroupPersistence
    {
        /// <summary>
        /// members is the distinct set of parent and child ids. For parent P and children A, B it
        /// is {P, A, B}. It shrinks to two entries only if the parent id repeats a child id, which
        /// ForNavigation does not check.
        /// </summary>
        private readonly ListStorage<SwipData> owner; private readonly Guid[] children; private readonly Guid[] members;
        private readonly string parentServerId;
        /// <summary>
        /// Copies the children array so later changes to the caller's array cannot alter the group.
        /// Captures the parent's server order id for RequireParentCancellation.
        /// </summary>
        private SplitGroupPersistence(ListStorage<SwipData> owner, SwipData parent, Guid[] children)
        { this.owner=owner; this.children=children.ToArray(); members=new[]{parent.orderId,children[0],children[1]}.Distinct().ToArray(); parentServerId=parent.order.Id; }
        /// <summary>
        /// A row qualifies for group persistence only if none of the detached, replica, anonymous,
        /// waiter, prebill, prepayment, external-net, wallet-QR or split-basket-parts markers is
        /// set. Fastfood rows pass only when checkinFastfood is true. A null row never qualifies.
        /// </summary>
        private static bool IsGroupPersistenceRow(SwipData data,bool checkinFastfood) => data!=null && !data.cashier_detached && !data.remote_replica && (!data.fastfood || checkinFastfood) && !data.anonimous && !data.waiter_positional_origin && !data.waiter_positional_created && !data.prebill_root.HasValue && !data.checkin_prepayment_attempt_id.HasValue && data.checkin_external_net==null && !CheckinExternalNet.IsScoped(data.orderId) && string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) && !data.wallet_qr_sdk_pending && data.checkin_split_basket?.Parts==null;
        /// <summary>
        /// A fastfood child must already carry a manual POS order with a server id. A non-fastfood
        /// child must still be in the preparation stage: no order, no manual response, no server
        /// discount and not yet calculated, and this stage is accepted only when ready is false.
        /// </summary>
        private static bool HasFastfoodChildStage(SwipData child,bool ready) => child.fastfood?child.manual && child.posOrder && !string.IsNullOrWhiteSpace(child.order?.Id):!ready && child.order==null && child.manual_response==null && !child.posOrder && child.split_preparation_pending && !child.split_calculation_ready && !child.split_server_discount.HasValue;
        /// <summary>
        /// Returns null when the parent or any child does not fit the group rules, so callers fall
        /// back to ungrouped saves. It throws only when the rows fit but none of them refers to
        /// this exact parent object.
        /// </summary>
        internal static SplitGroupPersistence ForNavigation(ListStorage<SwipData> origin,SwipData parent,Guid[] children,bool ready)
        {
            // Passing origin makes CurrentStore throw if the live store has already been replaced.
            // The parent's fastfood flag then decides which child stage is expected.
            var store=CurrentStore(origin); var fastfood=parent?.fastfood==true;
            // The parent must be a manual POS check-in root with a server order id and no split
            // snapshot of its own. Its status must be Paid when ready is true and New otherwise.
            // It needs exactly two distinct, non-empty child ids.
            bool valid=IsGroupPersistenceRow(parent,fastfood) && parent.manual && parent.posOrder && SyleLor.HasCheckinOrigin(parent) && !parent.parentOrderId.HasValue && parent.split_parent_snapshot==null && parent.orderId!=Guid.Empty && !string.IsNullOrWhiteSpace(parent.order?.Id) && !parent.close_outcome_unknown && parent.status==(ready?OrderStatusEnum.Paid:OrderStatusEnum.New) && children.Length==2 && children[0]!=Guid.Empty && children[1]!=Guid.Empty && children[0]!=children[1];
            if(!valid) return null;
            // linked becomes true only if the store holds this exact parent instance, or a child's
            // snapshot is that instance. Matching ids alone do not count, so a stale copy of the
            // parent is rejected.
            bool linked=ReferenceEquals(store.GetFinancialData(parent.orderId),parent);
            foreach(var id in children)
            {
                var row=store.GetFinancialData(id);
                // Each child must point back to the parent through both parentOrderId and its
                // snapshot's orderId. When ready is true it must also be calculated. For a
                // fastfood parent it must be at the expected stage.
                if(!IsGroupPersistenceRow(row,fastfood) || row.parentOrderId!=parent.orderId || row.split_parent_snapshot?.orderId!=parent.orderId || ready && !row.split_calculation_ready || fastfood && !HasFastfoodChildStage(row,ready)) return null;
                linked|=ReferenceEquals(row.split_parent_snapshot,parent);
            }
            // Reached when every row fits by id but the parent object passed in is detached from
            // the store. The attempt is cancelled rather than returning null.
            if(!linked) throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
            return new SplitGroupPersistence(store,parent,children);
        }
        /// <summary>
        /// Every access re-checks that the group's store is still SyleLor.Storage before handing it
        /// out.
        /// </summary>
        internal ListStorage<SwipData> Store{get{RequireCurrent();return owner;}}
        /// <summary>
        /// With no expected store it simply returns the live store. With one, any other instance
        /// cancels the operation.
        /// </summary>
        internal static ListStorage<SwipData> CurrentStore(ListStorage<SwipData> expected=null){var current=SyleLor.Storage;if(expected!=null&&!ReferenceEquals(current,expected))throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");return current;}
        internal void RequireCurrent(){CurrentStore(owner);}
        /// <summary>
        /// Passes only a zero-amount cancellation of the parent's captured server id, compared
        /// ordinally. Any other amount or id throws.
        /// </summary>
        internal void RequireParentCancellation(string serverId,decimal amount){RequireCurrent();if(amount!=0M||!string.Equals(serverId,parentServerId,StringComparison.Ordinal))throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");}
        internal void RequireMember(Guid id){RequireCurrent();if(!members.Contains(id))throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");}
        /// <summary>
        /// Requires the caller's current child set to equal the group's children exactly. The count
        /// must match and every group child must be present.
        /// </summary>
        internal void RequireChildren(ICollection<Guid> current)
        {
            RequireCurrent();
            if(current==null || current.Count!=children.Length || children.Any(id=>!current.Contains(id)))throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
        }
        /// <summary>
        /// The storage argument must be the same instance as the group's store. Removal goes
        /// through the group-aware method with the full member set.
        /// </summary>
        internal void RemoveData(ListStorage<SwipData> storage,Guid id){RequireMember(id);if(!ReferenceEquals(storage,Store))throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");storage.RemoveDataForGroup(id,members);}
        internal void AddData(SwipData data){RequireMember(data.orderId);Store.AddDataForGroup(data,members);}
        /// <summary>
        /// The changed record must be the instance held in the store, otherwise the save is
        /// cancelled. Members are saved as a group, while any other record triggers a full save and
        /// sync.
        /// </summary>
        internal void SaveTransition(SwipData changed){var owner=Store;if(!ReferenceEquals(owner.GetFinancialData(changed.orderId),changed))throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");RequireCurrent();if(members.Contains(changed.orderId))owner.SaveGroup(members);else owner.SaveAndSync();}
        /// <summary>
        /// Without a group, falls back to an ungrouped save of the whole live store.
        /// </summary>
        internal static void SaveRecord(SplitGroupPersistence group,SwipData changed){if(group==null)SyleLor.Storage.Save((Guid?)null);else group.SaveTransition(changed);}
        /// <summary>
        /// Without a group, delegates to the live store. With one, an optional id must be a group
        /// member before the group save runs.
        /// </summary>
        internal static void SaveAndSync(SplitGroupPersistence group,Guid? id=null){if(group==null)SyleLor.Storage.SaveAndSync(id);else{if(id.HasValue)group.RequireMember(id.Value);group.Store.SaveGroupAndSync(group.members,id);}}
    }
    /// <summary>
    /// Raised only while opening the incremental order store. It wraps the underlying load failure.
    /// </summary>
    internal sealed class OrderStoreOpenException : InvalidOperationException
    { internal OrderStoreOpenException(Exception inner):base("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.",inner){} }
    /// <summary>
    /// Holds one value of T loaded from a file in the plugin data directory. The only T with
    /// incremental storage is List&lt;SwipData&gt;. Every other T is written whole on each save.
    /// </summary>
    public class Storage<T> where T : class, new()
    {
        /// <summary>
        /// unavailable latches true after any failed write and is never cleared. From then on
        /// GetData, Save, SaveGroup and ReplacePersisted all throw.
        /// </summary>
        private readonly string path; private readonly string dataDirectory; internal string DataDirectory=>dataDirectory; private readonly object gate=new object(); private T data; private bool unavailable; private readonly Reliability.IncrementalGroupStore incremental;
        public Storage(string filename)
        {
            dataDirectory=PluginContext.Integration.GetDataStorageDirectoryPath(); path=System.IO.Path.Combine(dataDirectory,filename);
            // Only I/O, access, JSON and overflow errors, or an InvalidOperationException carrying
            // exactly the store-unavailable message, become OrderStoreOpenException. Other
            // exceptions propagate unchanged. The incremental path returns without an initial
            // save.
            if(typeof(T)==typeof(List<SwipData>)){incremental=new Reliability.IncrementalGroupStore(path);try{data=(T)(object)incremental.Load();}catch(Exception ex) when(ex is System.IO.IOException||ex is UnauthorizedAccessException||ex is Newtonsoft.Json.JsonException||ex is OverflowException||ex is InvalidOperationException&&ex.Message=="SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."){throw new OrderStoreOpenException(ex);}return;}
            // A null read result becomes a fresh T. The immediate Save writes the file at once, so
            // a write failure surfaces in the constructor.
            data = Reliability.AtomicJsonFile.Read<T>(path, true) ?? new T(); Save();
        }
        public void Save(){ Save(((Guid id, string kind)?)null); }
        /// <summary>
        /// Non-incremental storage ignores confirmedLocalExit and rewrites the whole file. A write
        /// failure latches unavailable before the wrapped exception is thrown.
        /// </summary>
        internal void Save((Guid id, string kind)? confirmedLocalExit){ lock(gate) { if(unavailable) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); try{ if(incremental!=null) incremental.Save((List<SwipData>)(object)data,confirmedLocalExit); else Reliability.AtomicJsonFile.Write(path,data);}catch(Exception ex){unavailable=true;throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.",ex);} } }
        /// <summary>
        /// In non-incremental mode the ids are ignored and the whole value is written.
        /// </summary>
        internal void SaveGroup(IEnumerable<Guid> ids){ lock(gate){ if(unavailable) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); try{ if(incremental!=null) incremental.SaveGroup((List<SwipData>)(object)data,ids); else Reliability.AtomicJsonFile.Write(path,data);}catch(Exception ex){unavailable=true;throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.",ex);} } }
        /// <summary>
        /// Compare-and-swap: it proceeds only when the stored value is still the expected
        /// reference. The file path re-reads the current file and requires it to exist, writes a
        /// uniquely named candidate, then swaps it in with File.Replace, keeping a .bak copy.
        /// Memory is updated only after the swap succeeds.
        /// </summary>
        internal void ReplacePersisted(T expected,T replacement){ lock(gate){ if(unavailable||!ReferenceEquals(data,expected)) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); if(incremental!=null) incremental.ReplacePersisted((List<SwipData>)(object)replacement,()=>data=replacement); else { Reliability.AtomicJsonFile.Read<T>(path,true); if(!System.IO.File.Exists(path)) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); string candidate=path+".app-projection-"+Guid.NewGuid().ToString("N"); Reliability.AtomicJsonFile.Write(candidate,replacement); Reliability.FaultPoints.Hit("app-projection:before-replace"); System.IO.File.Replace(candidate,path,path+".bak"); data=replacement;Reliability.FaultPoints.Hit("app-projection:committed");} } }
        /// <summary>
        /// Replaces the in-memory value with a fresh T before saving, under the same lock.
        /// </summary>
        public void RemoveAllData() { lock(gate) { data = new T(); Save(); } }
        /// <summary>
        /// Returns the live stored object, not a copy, so callers change it in place and then save.
        /// The incremental store is checked on each call.
        /// </summary>
        public T GetData() { lock(gate) { if(unavailable) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); incremental?.RequireCurrent(); return data; } }
    }
    public class SwipData : IStorageItem
    {
        /// <summary>Opaque evidence identity; never a valid authorized calculation marker.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Guid? calculation_epoch { get;set; }
        /// <summary>Exact observation consumed by an accepted SWiP close.</summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public Guid? calculation_exit_epoch { get;set; }
        /// <summary>Acknowledged relationship between the current epoch and the bank side.</summary>
        [JsonProperty(DefaultValueHandling=DefaultValueHandling.Ignore)]
        public bool calculation_committed { get;set; }
        /// <summary>Two-phase restore marker; null also covers older group releases.</summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public Guid? calculation_reset_epoch { get;set; }
        /// <summary>True before payment; false tombstone only in already-paid sales.</summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public bool? calculation_reset_before_payment { get;set; }
        /// <summary>Generation of a pinpad rebind retired before application recalculation.</summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public System.Nullable<Guid> calculation_retired_rebind_generation { get;set; }
        /// <summary>
        /// Immutable invoices retired by an explicit Check-in reset. Entries carry
        /// client/wallet/origin/settlement evidence and never authorize a close.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<SwipData> previous_calculations { get; set; }
        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the order, responses and snapshot objects
        /// with the source. Clearing previous_calculations keeps evidence entries from nesting
        /// earlier history inside themselves.
        /// </summary>
        internal SwipData CalculationEvidence()
        {
            var result = (SwipData)MemberwiseClone();
            result.previous_calculations = null;
            return result;
        }
        /// <summary>
        /// Indicates the intentional loss of the cashier-side filiation but keeps the
        /// guest's wallet identity, replay epoch and return-for-printout action.
        /// </summary>
        public bool cashier_detached { get; set; }
        /// <summary>Copy of the record marked as detached from the cashier.</summary>
        internal SwipData WithCashierExit() { var r=(SwipData)MemberwiseClone(); r.cashier_detached=true; return r; }
        /// <summary>Durable attempt-local view of the one external amount.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public CheckinExternalNetSnapshot checkin_external_net { get; set; }
        /// <summary>True for waiter Check-in payloads created by authenticated braratroFront scripts.</summary>
        public bool waiter_positional_origin { get; set; }
        /// <summary>True only locally for a waiter operation replayed from its saved attempt.</summary>
        public bool waiter_positional_created { get; set; }
        /// <summary>Persistent authorless waiter invalidity; never a live/interruption fallback.</summary>
        public bool waiter_binding_invalid { get; set; }
        public bool waiter_discount_pending { get; set; }
        /// <summary>True after waiter Add-N succeeded and restart finalization is pending.</summary>
        public bool waiter_points_prepared { get; set; }
        /// <summary>Durably prepared waiter discount for orders without a physical snapshot.</summary>
        public int? waiter_points_prepared_amount { get; set; }
        /// <summary>Synthetic braratroFront invoice owned by an attempt-local prebill subgraph.</summary>
        public string wallet_qr_prebill_order_id { get; set; }
        /// <summary>Durable marker for the parent draft call before braratroFront grants an Id.</summary>
        public bool wallet_qr_sdk_pending { get; set; }
        /// <summary>True only for the product bound to the single SWiP identifier.</summary>
        public bool checkin_modifier_quantity { get; set; }
        /// <summary>True only for bank-owned positional items with a durable route.</summary>
        public bool bank_modifier_quantity { get; set; }
        /// <summary>True only for the one real cashier-chosen physical line of an attempt.</summary>
        public bool single_checkin_positional { get; set; }
        public bool single_checkin_discount_pending { get; set; }
        /// <summary>True when the single selected line must never be captured again.</summary>
        public bool single_checkin_binding_invalid { get; set; }
        /// <summary>True after the authored GetInfo cannot identify a wallet.</summary>
        public bool identity_binding_rejected { get; set; }
        /// <summary>True while a successful GetInfo may authorize its wallet discount.</summary>
        public bool identity_binding_pending { get; set; }
        public bool financial_operation_pending { get; set; }
        public bool loyalty_outcome_unknown { get; set; }
        /// <summary>Identical request every retry; retired with the generation.</summary>
        public string loyalty_request_id { get; set; }
        /// <summary>Stable per-attempt idempotency id for external loyalty only.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string bank_external_discount_attempt_id { get; set; }
        /// <summary>Durable meaning of the request identifier; never the braratroServer id.</summary>
        public string loyalty_request_hash { get; set; }
        public string loyalty_context_hash { get; set; }
        public int? loyalty_requested_points { get; set; }
        /// <summary>
        /// A replica row is never accepted into split-group persistence.
        /// </summary>
        public bool remote_replica { get; set; }
        /// <summary>
        /// Any prebill root, even Guid.Empty, excludes the row from split-group persistence.
        /// </summary>
        public Guid? prebill_root { get; set; }
        /// <summary>
        /// Key used by GetFinancialData. A split parent must have a non-empty value here.
        /// </summary>
        public Guid orderId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public Guid? checkin_prepayment_attempt_id { get; set; }
        /// <summary>
        /// A split parent needs a non-blank Id here. That Id is what RequireParentCancellation
        /// later compares against.
        /// </summary>
        public SmartWallet.Order order { get; set; }
        /// <summary>
        /// For a split parent, New is required before calculation and Paid once the group is ready.
        /// </summary>
        public OrderStatusEnum status { get; set; }
        public bool fastfood { get; set; } // true, for braratroFastFood (checkout <-> delivery/takeout) //false, for waiter orders (checkout <-> table)
        public bool anonimous { get; set; }
        public string pos { get; set; }
        public string item_string { get; set; }
        public bool isBlocked { get; set; }
        /// <summary>
        /// Together with posOrder, this must be true on a split parent, and on fastfood children
        /// that already have a server order.
        /// </summary>
        public bool manual { get; set; }
        [JsonConverter(typeof(LoyaltyResponseConverter))]
        public SmartWallet.SetWriteoffResponse manual_response { get; set; }
        public bool multi_merchant_pre_created { get; set; }
        /// <summary>
        /// Empty on a split parent. Each child must carry the parent's orderId here.
        /// </summary>
        public Guid? parentOrderId { get; set; }
        public string phone { get; set; }
        public string wallet_id { get; set; }
        public Guid client { get; set; }
        public decimal full_sum { get; set; }
        public bool posOrder { get; set; } // true for order created by POS (using braratroFront user API methods), false for order cratet by braratro via braratroServer API
        public bool braratro_waiter { get; set; }
        public SmartWallet.GetCustomerInfoResponse balance_response { get; set; }
        public decimal write { get; set; }
        public bool is_order_edit_screen { get; set; }
        /// <summary>
        /// A parent whose close result is unknown cannot start a split group.
        /// </summary>
        public bool close_outcome_unknown { get; set; }
        public string close_request_id { get; set; }
        public decimal? close_confirmed_amount { get; set; }
        public DateTime? close_ack_utc { get; set; }
        /// <summary>
        /// A child's snapshot must carry the parent's orderId. The parent itself must have none.
        /// Sharing the exact parent instance is one of the ways ForNavigation proves the group is
        /// linked.
        /// </summary>
        public SwipData split_parent_snapshot { get; set; }
        /// <summary>Immutable rules-derived account for the normal fastfood3 split.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public CheckinSplitBasket checkin_split_basket { get; set; }
        public decimal? split_expected_prepayment { get; set; }
        public bool split_transfer_attempted { get; set; }
        public decimal? split_server_discount { get; set; }
        /// <summary>
        /// Required on every child when the group is navigated as ready. It must still be false for
        /// a non-fastfood child in preparation.
        /// </summary>
        public bool split_calculation_ready { get; set; }
        /// <summary>
        /// Must be true for a non-fastfood child that is still being prepared under a fastfood
        /// parent.
        /// </summary>
        public bool split_preparation_pending { get; set; }
    }
    /// <summary>
    /// Immutable basket produced exclusively by braratroFront rules. Both halves use the
    /// product's native current-state rule model; the SWiP amount never authors them.
    /// </summary>
    public sealed class CheckinSplitBasket
    {
        /// <summary>
        /// Schema starts at 1 for newly created baskets.
        /// </summary>
        public int Schema { get; set; } = 1; public Guid Root { get; set; } public string ServerId { get; set; }
        public List<CheckinSplitRow> Original { get; set; } public List<CheckinSplitRow> Current { get; set; }
        /// <summary>
        /// A non-null Parts excludes the owning row from split-group persistence.
        /// </summary>
        public Dictionary<Guid, List<CheckinSplitRow>> Parts { get; set; } public bool Addition { get; set; } public bool Valid { get; set; }
        public bool PreparationFailed { get; set; }
    }
    public sealed class CheckinSplitRow
    {
        public string Id { get; set; }
        public string Sku { get; set; }
        public string ParentSku { get; set; }
        public Guid ParentItem { get; set; }
        public Guid Product { get; set; }
        public Guid Unit { get; set; }
        public Guid Cooking { get; set; }
        public Guid PosId { get; set; }
        public string Pos { get; set; }
        public string Route { get; set; }
        public decimal Price { get; set; }
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
    }
}
