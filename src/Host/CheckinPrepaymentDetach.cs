/*
 * Keeps a durable record, one JSON file per root order, of a check-in started on an order family
 * that already carries confirmed advance payment. It uses that record to decide whether loyalty
 * data may be published for those orders, and to detach them when the cashier exits. Begin
 * captures payment snapshots and writes the record. Entry.Note and CaptureRoute then advance it,
 * and RegisterNativeSplit extends it when the POS splits an order. Mapping and Publish hold one
 * shared monitor while publication is checked, and Exit strips the plugin discount and queues
 * background cancellations that CancelProof rechecks against disk. Lookups try session memory
 * first, then the root's file, then every file; RecoverSavedExits replays saved exits after a
 * restart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor.Host
{
    // One native/cashier boundary for accepted prepayment. Scoped state survives restart.
    internal static class CheckinPrepaymentDetach
    {
        /// <summary>
        /// Per-storage session state. None of it is written to disk, so it is lost whenever the
        /// storage instance or the process changes.
        /// </summary>
        sealed class SessionState
        {
            /// <summary>
            /// Receipts whose exit could not be saved to disk, keyed by root. Find and Current read
            /// this before the file, so a failed save still leaves the order treated as exited for
            /// this session.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid,PrepaidAttempt> Exits=new ConcurrentDictionary<Guid,PrepaidAttempt>();
            /// <summary>
            /// Keys of the form "attempt:serverId" for cancellations already dispatched in this
            /// session. TryAdd on this set makes QueueCancels start each target at most once per
            /// session.
            /// </summary>
            internal readonly ConcurrentDictionary<string,byte> Queued=new ConcurrentDictionary<string,byte>();
            /// <summary>
            /// Maps each native id seen in a saved or validated receipt to its root. Find uses it
            /// to open the right file without guessing the root from order data.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid,Guid> Roots=new ConcurrentDictionary<Guid,Guid>();
        }
        /// <summary>
        /// Keyed weakly by the storage instance, so a new SyleLor.Storage starts with empty
        /// session state, and the old state can be collected along with the old storage.
        /// </summary>
        static readonly ConditionalWeakTable<ListStorage<SwipData>,SessionState> Sessions=new ConditionalWeakTable<ListStorage<SwipData>,SessionState>();
        /// <summary>
        /// Resolved against SyleLor.Storage on every access, so replacing the storage instance
        /// makes every later call see a fresh, empty state.
        /// </summary>
        static SessionState Session
        {
            get
            {
                return Sessions.GetOrCreateValue(SyleLor.Storage);
            }
        }
        static string DirectoryPath
        {
            get
            {
                // When this directory does not exist, Find and RecoverSavedExits treat it as
                // having no records at all.
                return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"checkin-prepayment-v1");
            }
        }
        static string FileFor(Guid root)
        {
            // The root is written in "N" format (32 hex digits, no hyphens). The directory scans
            // therefore parse file names with TryParseExact "N" and skip any other .json file.
            return Path.Combine(DirectoryPath,root.ToString("N")+".json");
        }
        internal static readonly object PublicationGate=new object();
        /// <summary>
        /// Ignores the root and returns PublicationGate, so every receipt operation and every
        /// publication scope serialize on a single monitor. Monitor is reentrant, so nested locks
        /// on one thread do not deadlock: ExitQualified calling RecoverLocal, or Mapping calling
        /// Find while holding a Publication.
        /// </summary>
        static object Gate(Guid root)
        {
            return PublicationGate;
        }
        static void Remember(PrepaidAttempt receipt)
        {
            // A later receipt that contains the same native id overwrites the earlier root
            // mapping.
            foreach(var id in receipt.NativeIds)Session.Roots[id]=receipt.RootId;
        }
        static void Save(PrepaidAttempt receipt)
        {
            // If the write throws, Remember is skipped and the exception propagates. SaveExit
            // relies on this to tell a durable exit from a session-only one.
            AtomicJsonFile.Write(FileFor(receipt.RootId),receipt);
            Remember(receipt);
        }
        static PrepaidAttempt Read(Guid root)
        {
            // A null result means there is no record for this root. Any record that is present
            // must pass the structural checks below.
            var receipt=AtomicJsonFile.Read<PrepaidAttempt>(FileFor(root),false);
            if(receipt!=null)
            {
                // A damaged record throws instead of being treated as absent, which stops the
                // caller's operation. For example, NativeIds of [A, A], NativeIds missing the
                // root, a retired id that is not a native id, or a snapshot that fails
                // CheckinPrepaymentRules.Valid all reject the file.
                if(receipt.Schema!=1 ||receipt.RootId!=root ||receipt.AttemptId==Guid.Empty
                    ||receipt.NativeIds==null ||receipt.Snapshots==null ||receipt.DetachIds==null
                    ||receipt.Targets==null ||receipt.Original==null
                    ||receipt.CreationScopes==null
                    ||receipt.RetiredNativeIds==null
                    ||receipt.NativeIds.Distinct().Count()!=receipt.NativeIds.Count
                    ||!receipt.NativeIds.Contains(root)
                    ||receipt.RetiredNativeIds.Distinct().Count()!=receipt.RetiredNativeIds.Count
                    ||receipt.RetiredNativeIds.Any(id=>!receipt.NativeIds.Contains(id))
                    ||receipt.Snapshots.Any(x=>x==null ||!CheckinPrepaymentRules.Valid(x,x.NativeId)))
                    throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            }
            // Only records that passed validation are indexed into Roots.
            if(receipt!=null)Remember(receipt);
            return receipt;
        }
        static PrepaidAttempt Find(Guid id)
        {
            // Session-only exit copies win over whatever is on disk.
            var memory=Session.Exits.Values.FirstOrDefault(x=>x.NativeIds.Contains(id));
            if(memory!=null)return memory;
            if(!Directory.Exists(DirectoryPath))return null;
            Guid root;
            // Root guess order: the Roots index first, then the stored mapping's parentOrderId,
            // then the POS order's ParentOrderId, then the id itself. For example, child C with
            // stored parent P and POS parent Q resolves to Q. Failures from the POS lookup are
            // ignored.
            if(!Session.Roots.TryGetValue(id,out root))
            {
                root=SyleLor.Storage.GetData(id)?.parentOrderId??id;
                try{root=PluginContext.Operations.TryGetOrderById(id)?.ParentOrderId??root;}catch{}
            }
            lock(Gate(root))
            {
                // A damaged file for the guessed root throws out of Find, because this read is not
                // guarded.
                var direct=Read(root);
                if(direct!=null &&direct.NativeIds.Contains(id))return direct;
            }
            // Fallback scan over every other record file. The first record whose NativeIds
            // contains the id is returned; unreadable unrelated files are logged and skipped.
            foreach(var path in Directory.EnumerateFiles(DirectoryPath,"*.json"))
            {
                Guid other;
                if(!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),"N",out other) ||other==root)continue;
                try
                {
                    lock(Gate(other))
                    {
                        var candidate=Read(other);
                        if(candidate!=null &&candidate.NativeIds.Contains(id))return candidate;
                    }
                }
                catch{SafeLog.Info("SWIP-PREPAYMENT stage=lookup reason=unrelated-receipt-unavailable requestSent=false");}
            }
            return null;
        }
        static PrepaidAttempt Current(PrepaidAttempt receipt)
        {
            PrepaidAttempt memory;
            // Can return null if the file was removed since the caller found the receipt.
            return Session.Exits.TryGetValue(receipt.RootId,out memory)?memory:Read(receipt.RootId);
        }
        internal static CheckinPrepaymentSnapshot Snapshot(Guid id)
        {
            var found=Find(id);
            // Excluded or exited records yield no snapshot. SingleOrDefault would throw on
            // duplicate native ids, which RegisterNativeSplit avoids by removing a snapshot before
            // adding its replacement.
            return found==null ||found.Excluded ||found.ExitRequested ?null:
                found.Snapshots.SingleOrDefault(x=>x.NativeId==id);
        }
        internal static bool IsQualifiedAttempt(Guid id)
        {
            // Qualified means an active, non-excluded record holds a snapshot for exactly this
            // native id.
            return Snapshot(id)!=null;
        }
        internal static void CaptureRoute(Guid id,string scope)
        {
            var found=Find(id);
            if(found==null ||found.Excluded)return;
            lock(Gate(found.RootId))
            {
                var receipt=Current(found);
                if(receipt.ExitRequested)throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
                string existing;
                if(receipt.CreationScopes.TryGetValue(id,out existing) && existing!=scope)
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                receipt.CreationScopes[id]=scope;
                Save(receipt);
                if(string.IsNullOrWhiteSpace(scope))Trace(receipt,"creation-route","unregistered-client-cancel-pending","false");
            }
        }
        internal static bool IsDetached(Guid id)
        {
            // Ids added to NativeIds but not to DetachIds stay attached even after the record has
            // exited.
            if(CashierFreedom.IsDetached(id))return true;
            var receipt=Find(id);
            return receipt!=null && receipt.ExitRequested && receipt.DetachIds.Contains(id);
        }
        static bool Open(Front.Api.Data.Orders.IOrder order)
        {
            // Only New or Bill orders that were not fiscalized before payment count as open; a
            // null order is closed.
            return order!=null && (order.Status==Front.Api.Data.Orders.OrderStatus.New ||order.Status==Front.Api.Data.Orders.OrderStatus.Bill)
                && !order.IsFiscalizedBeforePayment;
        }
        /// <summary>
        /// Handle bound to one root and one attempt id. Each call rereads the file and acts only
        /// while the attempt id still matches, so a handle from a replaced attempt cannot change a
        /// newer record.
        /// </summary>
        internal sealed class Entry
        {
            readonly Guid root;
            readonly Guid attempt;
            internal Entry(Guid root, Guid attempt)
            {
                this.root=root;
                this.attempt=attempt;
            }
            /// <summary>
            /// Marks the record Excluded only while no identity or phase has been recorded and no
            /// native id has stored data. Once excluded, Begin may create a new attempt for the
            /// same root, and lookups treat the orders as not qualified.
            /// </summary>
            internal void AbandonBeforeIdentity()
            {
                lock(Gate(root))
                {
                    var receipt=Read(root);
                    if(receipt==null ||receipt.AttemptId!=attempt ||receipt.ExitRequested ||receipt.Excluded
                        ||receipt.Identity!=null ||receipt.Phase!=null
                        ||receipt.NativeIds.Any(id=>SyleLor.Storage.GetData(id)!=null))return;
                    receipt.Excluded=true;
                    receipt.Phase="CanceledBeforeIdentity";
                    Save(receipt);
                    Trace(receipt,"abandoned","identity-not-selected","false");
                }
            }
            internal void Note(string phase)
            {
                lock(Gate(root))
                {
                    var receipt=Read(root);
                    // A missing, replaced or exited record cancels the caller's flow rather than
                    // silently continuing.
                    if(receipt==null ||receipt.AttemptId!=attempt ||receipt.ExitRequested)throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
                    // IdentityApplication excludes the whole record. IdentityPhone and
                    // IdentityWallet set Identity, which TryExit, Mapping and CancelProof later
                    // require; the phase is overwritten in every case.
                    if(phase=="IdentityApplication")receipt.Excluded=true;
                    if(phase=="IdentityPhone" || phase=="IdentityWallet")receipt.Identity=phase;
                    receipt.Phase=phase;
                    Save(receipt);
                }
            }
        }

        /// <summary>
        /// Starts an attempt only for an open order without stored mapping data. Each failed
        /// precondition is logged and returns null instead of throwing.
        /// </summary>
        internal static Entry Begin(Front.Api.Data.Orders.IOrder order, IOperationService operations)
        {
            if(!Open(order) || SyleLor.Storage.GetData(order.Id)!=null)
            {
                CheckinPrepaymentRules.LogCapture(order,!Open(order)?"begin-order-not-open":"begin-existing-swip-data");
                return null;
            }
            // For a child order, the family is every order sharing its ParentOrderId. For example,
            // children c1 and c2 of P give root P; an order with no parent is its own root and its
            // own family of one.
            var root=order.ParentOrderId??order.Id;
            var family=order.ParentOrderId.HasValue
                ?operations.GetOrders(true,false).Where(x=>x.ParentOrderId==root).ToArray()
                :new[]{order};
            // The family must be one or two orders, all open, and none with existing stored data.
            if(family.Length<1 ||family.Length>2 ||family.Any(x=>!Open(x) ||SyleLor.Storage.GetData(x.Id)!=null))
            {
                CheckinPrepaymentRules.LogCapture(order,"begin-family-not-eligible");
                return null;
            }
            var snapshots=family.Select(CheckinPrepaymentRules.Capture).ToArray();
            // At least one snapshot must exist for each family member, and the captured advance
            // must sum above zero. For example, totals of 0 and 0 are rejected as having no
            // confirmed advance.
            if(snapshots.Any(x=>x==null) ||snapshots.Sum(x=>x.Total)<=0)
            {
                CheckinPrepaymentRules.LogCapture(order,snapshots.Any(x=>x==null)
                    ?"begin-family-capture-unverified"
                    :"begin-no-confirmed-advance");
                return null;
            }
            lock(Gate(root))
            {
                var existing=Read(root);
                // A live record blocks a new attempt, while an excluded one is overwritten with a
                // new AttemptId.
                if(existing!=null &&!existing.Excluded)throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
                // The root is added to NativeIds even when it is not itself a family order,
                // because Read rejects any record whose NativeIds lacks its root. For example, c1
                // and c2 under P give [c1, c2, P].
                var receipt=new PrepaidAttempt{RootId=root,AttemptId=Guid.NewGuid(),CreatedUtc=DateTime.UtcNow,
                    NativeIds=family.Select(x=>x.Id).Concat(new[]{root}).Distinct().ToList(),Snapshots=snapshots.ToList()};
                Save(receipt);
                Trace(receipt,"captured","prepayment-before-checkin","false");
                return new Entry(root,receipt.AttemptId);
            }
        }

        internal static void RegisterNativeSplit(Guid parent, Guid[] children, Front.Api.Data.Orders.IOrder before, IOperationService operations)
        {
            // Orders already detached by CashierFreedom have the split handed to it, and this
            // record is not touched.
            if(CashierFreedom.IsDetached(parent))
            {
                CashierFreedom.InheritSplit(parent,children,operations);
                return;
            }
            var attempt=Find(parent);
            if(attempt==null ||attempt.Excluded)return;
            lock(Gate(attempt.RootId))
            {
                var receipt=Current(attempt);
                if(children==null
                    ||children.Length==0
                    ||children.Any(id=>id==Guid.Empty)
                    ||children.Distinct().Count()!=children.Length)
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                // After exit, children simply join NativeIds and DetachIds so they are detached
                // too; no conservation check is made.
                if(receipt.ExitRequested)
                {
                    foreach(var child in children)
                    {
                        if(!receipt.NativeIds.Contains(child))receipt.NativeIds.Add(child);
                        if(!receipt.DetachIds.Contains(child))receipt.DetachIds.Add(child);
                    }
                    SaveExit(receipt);
                    return;
                }
                // An active split must produce exactly two distinct, non-empty child ids. If both
                // already have snapshots, the call is a replay and returns without change.
                if(children.Length!=2)
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                if(children.All(id=>receipt.Snapshots.Any(x=>x.NativeId==id)))return;
                var parentSnapshot=receipt.Snapshots.SingleOrDefault(x=>x.NativeId==parent);
                var nativeOrders=children.Select(operations.GetOrderById).ToArray();
                var childSnapshots=nativeOrders.Select(CheckinPrepaymentRules.Capture).ToArray();
                // The first failing check names the traced reason. For example, a parent total of
                // 100 split into 60 and 40 passes, while 60 and 30 gives
                // native-advance-total-mismatch. A payment id appearing in both children gives
                // native-advance-id-duplicate.
                var outcome=before==null ||before.Id!=parent || !CheckinPrepaymentRules.Valid(parentSnapshot,parent)
                    ?"original-snapshot-unverified"
                    :nativeOrders.Where((order,index)=>order==null ||order.Id!=children[index]).Any()
                        ?"native-child-identity-mismatch"
                    :childSnapshots.Any(x=>x==null)?"native-child-advance-unverified"
                    :childSnapshots.Sum(x=>x.Total)!=parentSnapshot.Total
                        ?"native-advance-total-mismatch"
                    :childSnapshots.SelectMany(x=>x.Payments).Select(x=>x.PaymentId).Distinct().Count()
                        !=childSnapshots.Sum(x=>x.Payments.Length)
                        ?"native-advance-id-duplicate"
                        :null;
                // Groups compare summed amounts per tender signature. For example, a parent card
                // payment of 100 against child card payments of 60 and 40 matches, but a child
                // showing cash 40 creates a different group and fails.
                if(outcome==null)
                {
                    // Native split may move complete payment tokens but never change their type, processing flags, or value.
                    var expectedTenders=parentSnapshot.Payments.GroupBy(x=>new{x.TypeId,x.Kind,x.IsProcessedAsDiscount,x.TypeProcessAsDiscount})
                        .ToDictionary(x=>x.Key,x=>x.Sum(p=>p.Sum));
                    var actualTenders=childSnapshots.SelectMany(x=>x.Payments).GroupBy(x=>new{x.TypeId,x.Kind,x.IsProcessedAsDiscount,x.TypeProcessAsDiscount})
                        .ToDictionary(x=>x.Key,x=>x.Sum(p=>p.Sum));
                    if(expectedTenders.Count!=actualTenders.Count
                        || expectedTenders.Any(x=>!actualTenders.TryGetValue(x.Key,out var actual) || actual!=x.Value))
                        outcome="native-advance-tender-mismatch";
                }
                if(outcome!=null)
                {
                    Trace(receipt,"native-split-rejected",outcome,"false");
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                }
                // Replacing by native id keeps snapshots unique per order, so Snapshot's
                // SingleOrDefault does not throw after a repeated split.
                foreach(var snapshot in childSnapshots)
                {
                    receipt.Snapshots.RemoveAll(x=>x.NativeId==snapshot.NativeId);
                    receipt.Snapshots.Add(snapshot);
                    if(!receipt.NativeIds.Contains(snapshot.NativeId))receipt.NativeIds.Add(snapshot.NativeId);
                }
                // If a native split has no separate parent id, its original record already is the first child.
                if(!children.Contains(parent) && !receipt.RetiredNativeIds.Contains(parent))receipt.RetiredNativeIds.Add(parent);
                // A retired parent stays in NativeIds. ExitQualified still detaches retired ids
                // even though the POS no longer reports them as open.
                Save(receipt);
                Trace(receipt,"native-split","prepayment-conserved","false");
            }
        }

        /// <summary>
        /// Wraps the exited receipt itself, so a proof can only be created inside this class.
        /// Validate refuses if the record has not exited, or if any stored mapping for a detach id
        /// carries a different attempt id and is not canceled; otherwise it returns the detach ids.
        /// </summary>
        internal sealed class DetachProof
        {
            readonly PrepaidAttempt receipt;
            internal DetachProof(PrepaidAttempt receipt)
            {
                this.receipt=receipt;
            }
            internal Guid[] Validate(IEnumerable<SwipData> all)
            {
                if(!receipt.ExitRequested || receipt.AttemptId==Guid.Empty)
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                foreach(var data in all.Where(x=>receipt.DetachIds.Contains(x.orderId)))
                    if(data.checkin_prepayment_attempt_id!=receipt.AttemptId && data.status!=OrderStatusEnum.CANCELED)
                        throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                return receipt.DetachIds.ToArray();
            }
        }

        /// <summary>
        /// Holds a monitor from construction until disposal. Interlocked.Exchange makes a second
        /// Dispose a no-op, and Monitor.Exit must run on the thread that entered.
        /// </summary>
        sealed class Publication : IDisposable
        {
            object gate;
            internal Publication(object gate)
            {
                this.gate=gate;
                Monitor.Enter(gate);
            }
            public void Dispose()
            {
                var held=Interlocked.Exchange(ref gate,null);
                if(held!=null)Monitor.Exit(held);
            }
        }
        /// <summary>
        /// On success the caller owns the held gate and must dispose it after publishing. A
        /// detached order releases the gate before the exception leaves.
        /// </summary>
        internal static IDisposable Publish(Guid id)
        {
            var publication=new Publication(PublicationGate);
            try
            {
                EnsureActive(id);
                return publication;
            }
            catch
            {
                publication.Dispose();
                throw;
            }
        }
        internal static void EnsureActive(Guid id)
        {
            if(IsDetached(id))throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
        }
        /// <summary>
        /// A null mapping passes. App-payment revocation, detachment, or an ordinary re-entry
        /// revocation without a permit first records late evidence and then throws.
        /// </summary>
        internal static void EnsureActive(SwipData data)
        {
            if(data==null)return;
            if(AppPaymentRecovery.Revoked(data.orderId,data.order?.Id) || IsDetached(data.orderId) ||
                (!OrdinaryCheckinReentry.Permits(data) && OrdinaryCheckinReentry.Revoked(data.orderId,data.order?.Id)))
            {
                RecordLate(data);
                throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
            }
        }
        /// <summary>
        /// Runs the publication checks under the shared gate; on success the caller owns and must
        /// dispose the returned scope. Orders without a live record get only EnsureActive.
        /// </summary>
        internal static IDisposable Mapping(SwipData data)
        {
            var publication=new Publication(PublicationGate);
            try
            {
                CashierFreedom.ObserveLate(data);
                var found=Find(data.orderId);
                if(found==null || found.Excluded)
                {
                    EnsureActive(data);
                    return publication;
                }
                var receipt=Current(found);
                // A retained identity from an older native order in the same family is not a
                // capability to join a different native order or a later receipt.
                bool qualifiedIdentity=data.parentOrderId==receipt.RootId
                    && (receipt.Identity=="IdentityPhone" || receipt.Identity=="IdentityWallet")
                    && receipt.NativeIds.Contains(data.orderId) && receipt.CreationScopes.ContainsKey(data.orderId)
                    && receipt.Snapshots.Any(x=>CheckinPrepaymentRules.Valid(x,data.orderId));
                // The attempt id is stamped only on data that is not a remote replica and either
                // has no server order yet, or is a non-anonymous POS order with a check-in
                // modifier or a qualified identity. On an exited record, a detached id also gains
                // a cancel target, and cancellation is queued only when the exit reached disk.
                if(!data.remote_replica && (data.order==null ||(data.posOrder && !data.anonimous
                    && (data.checkin_modifier_quantity || qualifiedIdentity))))
                {
                    data.checkin_prepayment_attempt_id=receipt.AttemptId;
                    if(receipt.ExitRequested)
                    {
                        RecordLate(data);
                        if(receipt.DetachIds.Contains(data.orderId)){AddTarget(receipt,data);if(SaveExit(receipt))QueueCancels(receipt);}
                    }
                }
                // An exited record rejects the publication even after its evidence and target were
                // kept.
                if(receipt.ExitRequested)throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
                EnsureActive(data);
                return publication;
            }
            catch{publication.Dispose();throw;}
        }
        /// <summary>
        /// Keeps replies that arrive after exit. Each is stored under history/&lt;attempt&gt;/ with
        /// a random suffix, so repeated replies for one order never overwrite each other. A failed
        /// write is only traced, and nothing is recorded unless the record has exited.
        /// </summary>
        static void RecordLate(SwipData data)
        {
            var found=Find(data.orderId);
            if(found==null || !found.ExitRequested)return;
            try
            {
                var path=Path.Combine(DirectoryPath,"history",found.AttemptId.ToString("N"),
                    "late-"+data.orderId.ToString("N")+"-"+Guid.NewGuid().ToString("N")+".json");
                AtomicJsonFile.Write(path,Evidence(data));
            }
            catch{Trace(found,"late-reply","history-save-failed-original-retained","unknown");}
        }
        /// <summary>
        /// One target per server order id, and only for POS, non-replica data stamped with this
        /// attempt.
        /// </summary>
        static void AddTarget(PrepaidAttempt receipt,SwipData data)
        {
            // An unbound native response and a normal cleanup response are private
            // evidence, not cancellation targets or consumer order fields.
            if(string.IsNullOrWhiteSpace(data.order?.Id) || data.remote_replica || !data.posOrder
                || data.checkin_prepayment_attempt_id!=receipt.AttemptId
                || receipt.Targets.Any(x=>x.ServerId==data.order.Id))return;
            string scope;
            receipt.CreationScopes.TryGetValue(data.orderId,out scope);
            // A target without a scope is still recorded as evidence, but QueueCancels skips it.
            if(string.IsNullOrWhiteSpace(scope))
                Trace(receipt,"cancel-intent","creation-route-unavailable-no-dispatch","false");
            // BlockedByClose is set when the close outcome is unknown, the close was acknowledged,
            // or the status is PAID; such targets are never dispatched.
            receipt.Targets.Add(new PrepaidCancelTarget{NativeId=data.orderId,ServerId=data.order.Id,Pos=data.pos,Scope=scope,
                Original=Evidence(data),
                BlockedByClose=data.close_outcome_unknown||data.close_ack_utc.HasValue||data.status==OrderStatusEnum.PAID});
        }
        /// <summary>
        /// Returns true only when the exit is on disk, and then drops any session-only copy. On
        /// failure the receipt is kept in Exits, so this session still treats the orders as exited.
        /// </summary>
        static bool SaveExit(PrepaidAttempt receipt)
        {
            try
            {
                Save(receipt);
                PrepaidAttempt memory;
                Session.Exits.TryRemove(receipt.RootId,out memory);
                return true;
            }
            catch
            {
                Session.Exits[receipt.RootId]=receipt;
                Trace(receipt,"exit","disk-unavailable-session-only","false");
                return false;
            }
        }
        /// <summary>
        /// Returns true when this code has taken charge of the order, and false when there is no
        /// live record, an active record's order is no longer open, or no identity was chosen.
        /// Choice index 0 exits, but only if the order is still open after the prompt.
        /// </summary>
        internal static bool TryExit(Front.Api.Data.Orders.IOrder order, IOperationService operations, IViewManager view)
        {
            if(CashierFreedom.IsDetached(order.Id))
            {
                CashierFreedom.Recover(order.Id,operations,false,false);
                return true;
            }
            var found=Find(order.Id);
            if(found==null || found.Excluded)return false;
            // Terminal states can be destroyed immediately after a response.
            // A retained receipt that belongs to one does not gate unrelated traffic.
            if(!found.ExitRequested && !Open(operations.TryGetOrderById(order.Id)))return false;
            if(found.ExitRequested){RecoverLocal(found,operations);return true;}
            if(found.Identity==null)return false;
            var answer=view.ShowChooserPopup("SWiP — расчёт с предоплатой",
                new[]{"Отменить расчёт SWiP / продолжить без SWiP","Вернуться к заказу"},-1,ButtonWidth.Normal);
            if(answer==0 && Open(operations.TryGetOrderById(order.Id)))Exit(order.Id,operations,view);
            return true;
        }
        /// <summary>
        /// The CashierFreedom exit runs in finally, so it happens even when the qualified exit
        /// throws, and ok combines both results. The popup text distinguishes a known ordinary
        /// check-in, a detached prepaid one, and incomplete cleanup; there is no popup when view is
        /// null or promptAfterExit is false.
        /// </summary>
        internal static void Exit(Guid id, IOperationService operations, IViewManager view, bool promptAfterExit = true)
        {
            if(OrdinaryCheckinReentry.Stale(id))return;
            CashierFreedom.RememberIdentities();
            var ok=true;
            try{ok=ExitQualified(id,operations,null);}
            catch{ok=false;SafeLog.Info("SWIP-CASHIER-EXIT stage=qualified-exit reason=evidence-recovery-required requestSent=unknown");}
            finally{ok &= CashierFreedom.Exit(id,operations);}
            if(view!=null && promptAfterExit)view.ShowOkPopup("SWiP",ok ? (OrdinaryCheckinReentry.KnownOrdinary(id) ? "Расчёт SWiP удалён. Можно продолжить работу с чеком или применить SWiP заново." : "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.") : "Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
        }
        /// <summary>
        /// A closed order or a missing or excluded record counts as success. On the first exit,
        /// detach ids, evidence and targets are captured, the exit is saved, and cancellations are
        /// queued only once it is durable. Success needs a durable save, complete cleanup, and no
        /// leftover session-only copy.
        /// </summary>
        static bool ExitQualified(Guid id, IOperationService operations, IViewManager view)
        {
            if(!Open(operations.TryGetOrderById(id)))return true;
            var found=Find(id);
            if(found==null || found.Excluded)return true;
            bool ok;
            var saved=true;
            lock(Gate(found.RootId))
            {
                var receipt=Current(found);
                if(!receipt.ExitRequested)
                {
                    // Runs only on the first exit, guarded by ExitRequested. Ids that are open or
                    // retired become detach ids, and any stored mapping data for them supplies
                    // evidence and a cancel target.
                    foreach(var child in receipt.NativeIds)
                        if(Open(operations.TryGetOrderById(child)) || receipt.RetiredNativeIds.Contains(child))
                        {
                            receipt.DetachIds.Add(child);
                            var data=SyleLor.Storage.GetData(child);
                            if(data!=null){receipt.Original.Add(Evidence(data));AddTarget(receipt,data);}
                        }
                    receipt.ExitRequested=true;
                    saved=SaveExit(receipt);
                    if(saved)QueueCancels(receipt);
                }
                RecoverLocal(receipt,operations);
                ok=saved && Current(receipt)?.CleanupComplete==true && !Session.Exits.ContainsKey(receipt.RootId);
            }
            if(view!=null)view.ShowOkPopup("SWiP",ok
                ?"Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки."
                :"Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
            return ok;
        }
        /// <summary>
        /// Can be repeated (by Exit, Recover and RecoverSavedExits): each run removes the plugin
        /// discount type from still-open detached orders, detaches the stored mappings through the
        /// proof, and saves Detached and CleanupComplete. Closed orders are skipped and do not mark
        /// cleanup as incomplete.
        /// </summary>
        static void RecoverLocal(PrepaidAttempt found, IOperationService operations)
        {
            lock(Gate(found.RootId))
            {
            var receipt=Current(found);
            if(receipt==null || !receipt.ExitRequested)return;
            // The proof carries the private receipt itself; an unrelated publication cannot mint it.
            var detachIds=new DetachProof(receipt);
            var cleaned=true;
            foreach(var id in receipt.DetachIds)
            {
                var order=operations.TryGetOrderById(id);
                if(Open(order))
                {
                    try
                    {
                        // ToArray fixes the list before deleting, and each delete uses a freshly
                        // fetched order.
                        foreach(var discount in order.AppliedDiscounts.Where(x=>x.Discount!=null && x.Discount.DiscountType!=null
                            && x.Discount.DiscountType.Id==SyleLor.DiscountType.Id).ToArray())
                            operations.DeleteDiscount(discount.Discount,operations.GetOrderById(id),operations.GetDefaultCredentials());
                        // A fresh read confirms that no plugin discount remains. Any leftover
                        // discount or exception leaves cleaned false.
                        cleaned &= !operations.GetOrderById(id).AppliedDiscounts.Any(x=>x.Discount!=null && x.Discount.DiscountType!=null
                            && x.Discount.DiscountType.Id==SyleLor.DiscountType.Id);
                    }
                    catch{cleaned=false;Trace(receipt,"cleanup","native-discount-remains","false");}
                }
            }
            try{SyleLor.Storage.DetachPrepaidCheckin(detachIds);}catch{cleaned=false;Trace(receipt,"cleanup","mapping-save-failed","false");}
            receipt.Detached=true;receipt.CleanupComplete=cleaned;
            SaveExit(receipt);
            Trace(receipt,"detached",cleaned?"local-effects-cleared":"cleanup-incomplete","unknown");
            }
        }
        /// <summary>
        /// Carries only the root, attempt and server id. Validate rereads the file under the gate
        /// when the cancellation actually runs, so a record that was excluded, replaced or blocked
        /// since dispatch is refused. A session-only exit never passes, because the file lacks
        /// ExitRequested.
        /// </summary>
        internal sealed class CancelProof : IPrepaidCancellationProof
        {
            readonly Guid root,attempt;
            readonly string server;
            internal CancelProof(Guid root,Guid attempt,string server){this.root=root;this.attempt=attempt;this.server=server;}
            PrepaidCancelTarget IPrepaidCancellationProof.Validate()
            {
                return Validate();
            }
            internal PrepaidCancelTarget Validate()
            {
                lock(Gate(root))
                {
                    var receipt=Read(root);
                    var target=receipt!=null?receipt.Targets.SingleOrDefault(x=>x.ServerId==server):null;
                    if(receipt==null || receipt.AttemptId!=attempt || !receipt.ExitRequested || receipt.Excluded
                        || (receipt.Identity!="IdentityPhone" && receipt.Identity!="IdentityWallet")
                        || !receipt.Snapshots.Any(x=>CheckinPrepaymentRules.Valid(x,target==null?Guid.Empty:target.NativeId))
                        || target==null
                        || target.BlockedByClose || !receipt.DetachIds.Contains(target.NativeId)
                        || target.Original==null || target.Original.checkin_prepayment_attempt_id!=attempt
                        || target.NativeId!=target.Original.orderId
                        || target.Pos!=target.Original.pos
                        || target.Original.order?.Id!=server || !target.Original.posOrder || target.Original.remote_replica)
                        throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                    return target;
                }
            }
        }
        /// <summary>
        /// Copies the listed fields into a new object, reducing order to its Id and rebuilding
        /// manual_response with its nested results. Fields not listed are left at their defaults.
        /// </summary>
        static SwipData Evidence(SwipData data)
        {
            return new SwipData
            {
                orderId=data.orderId,order=data.order==null?null:new Order{Id=data.order.Id},
                parentOrderId=data.parentOrderId,pos=data.pos,posOrder=data.posOrder,
                checkin_modifier_quantity=data.checkin_modifier_quantity,
                checkin_prepayment_attempt_id=data.checkin_prepayment_attempt_id,
                single_checkin_positional=data.single_checkin_positional,
                single_checkin_discount_pending=data.single_checkin_discount_pending,
                single_checkin_binding_invalid=data.single_checkin_binding_invalid,
                split_preparation_pending=data.split_preparation_pending,
                split_calculation_ready=data.split_calculation_ready,
                split_transfer_attempted=data.split_transfer_attempted,
                split_expected_prepayment=data.split_expected_prepayment,
                split_server_discount=data.split_server_discount,
                multi_merchant_pre_created=data.multi_merchant_pre_created,
                remote_replica=data.remote_replica,status=data.status,
                identity_binding_pending=data.identity_binding_pending,
                identity_binding_rejected=data.identity_binding_rejected,
                financial_operation_pending=data.financial_operation_pending,
                loyalty_outcome_unknown=data.loyalty_outcome_unknown,
                loyalty_request_id=data.loyalty_request_id,
                loyalty_request_hash=data.loyalty_request_hash,
                loyalty_context_hash=data.loyalty_context_hash,
                loyalty_requested_points=data.loyalty_requested_points,
                close_outcome_unknown=data.close_outcome_unknown,
                close_request_id=data.close_request_id,
                close_confirmed_amount=data.close_confirmed_amount,
                close_ack_utc=data.close_ack_utc,
                full_sum=data.full_sum,write=data.write,
                manual_response=data.manual_response==null?null:new SetWriteoffResponse
                {
                    id=data.manual_response.id,
                    totalOriginal=data.manual_response.totalOriginal,
                    total=data.manual_response.total,
                    pointCalcResult=data.manual_response.pointCalcResult==null?null:new PointCalcResult
                    {
                        total=data.manual_response.pointCalcResult.total,
                        availablePoints=data.manual_response.pointCalcResult.availablePoints,
                        pointsAsDiscount=data.manual_response.pointCalcResult.pointsAsDiscount,
                        pointRate=data.manual_response.pointCalcResult.pointRate
                    },
                    loyaltyCalcStats=data.manual_response.loyaltyCalcStats==null?null:new LoyaltyCalcStats
                    {
                        collectedTotal=data.manual_response.loyaltyCalcStats.collectedTotal,
                        awardsTotal=data.manual_response.loyaltyCalcStats.awardsTotal,
                        favoriteDiscount=data.manual_response.loyaltyCalcStats.favoriteDiscount,
                        discount=data.manual_response.loyaltyCalcStats.discount
                    }
                }
            };
        }
        /// <summary>
        /// Dispatches one background cancellation per unblocked target that has a scope. The
        /// session key limits this to once per session; a new session can dispatch again, and
        /// CancelProof rechecks the record each time.
        /// </summary>
        static void QueueCancels(PrepaidAttempt receipt)
        {
            foreach(var target in receipt.Targets.Where(x=>!x.BlockedByClose && !string.IsNullOrWhiteSpace(x.Scope)))
            {
                var key=receipt.AttemptId.ToString("N")+":"+target.ServerId;
                if(Session.Queued.TryAdd(key,0))
                {
                    var proof=new CancelProof(receipt.RootId,receipt.AttemptId,target.ServerId);
                    try
                    {
                        // Cancellation retains its own bounded or durable retry owner.
                        var financial=new FinancialOperationsService(BraratroFinancialModule.Create());
                        PluginRuntime.Run(token=>
                        {
                            try{financial.CancelPrepaidDetached(proof);}
                            catch{Trace(receipt,"cancel","outcome-retained-for-reconciliation","unknown");}
                        },"PrepaidCheckinCancel-"+receipt.AttemptId.ToString("N")+"-"+AtomicJsonFile.Hash(target.ServerId).Substring(0,12));
                    }
                    catch
                    {
                        // If dispatch never started, the key is released so a later exit or
                        // recovery can try again; the target stays in the record.
                        byte ignored;Session.Queued.TryRemove(key,out ignored);
                        Trace(receipt,"cancel","dispatch-not-started-intent-retained","false");
                    }
                }
            }
        }
        internal static void Recover(Guid id, IOperationService operations)
        {
            if(CashierFreedom.IsDetached(id)){CashierFreedom.Recover(id,operations,false,false);return;}
            var receipt=Find(id);
            if(receipt!=null && receipt.ExitRequested)RecoverLocal(receipt,operations);
        }
        /// <summary>
        /// Replays every exited, non-excluded record found on disk, redoing local cleanup and
        /// queueing cancellations. A failure on one file is logged and the scan continues.
        /// </summary>
        internal static void RecoverSavedExits(IOperationService operations)
        {
            if(!Directory.Exists(DirectoryPath))return;
            foreach(var path in Directory.EnumerateFiles(DirectoryPath,"*.json"))
            {
                Guid root;
                if(!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path),"N",out root))continue;
                try
                {
                    lock(Gate(root))
                    {
                        var receipt=Read(root);
                        if(receipt==null || !receipt.ExitRequested || receipt.Excluded)continue;
                        RecoverLocal(receipt,operations);
                        QueueCancels(receipt);
                    }
                }
                catch{SafeLog.Info("SWIP-PREPAYMENT stage=recovery reason=receipt-unavailable requestSent=false");}
            }
        }
        /// <summary>
        /// Correlates log lines through 12 hash characters of the attempt id instead of the raw id.
        /// Any exception is swallowed, so tracing never interrupts the caller.
        /// </summary>
        static void Trace(PrepaidAttempt receipt,string stage,string reason,string sent)
        {
            try{
                var operation=AtomicJsonFile.Hash(receipt.AttemptId.ToString("N")).Substring(0,12);
                SafeLog.Info("SWIP-PREPAYMENT operation="+operation+" stage="+stage+" reason="+reason
                    +" outcome="+(receipt.ExitRequested?"Detached":"Active")+" requestSent="+sent);}catch{}
        }
    }
}
