/*
 * Guards the explicit re-entry of SWiP customer rebinding on an ordinary check-in by giving each
 * native order id an epoch GUID, held in memory per storage instance and persisted in a per-order
 * JSON receipt. Observe records the epoch a flow started with, and Stale, Permits and
 * EnsureCurrent reject work once that epoch has moved or no thread-local permit covers the id.
 * TryExecute builds that permit for the order group, runs CheckinCustomerRebind under it and, once
 * the rebind journal shows completion, publishes the receipts with their new server ids.
 * IntentStarted rotates epochs as a rebind intent begins, and Revoke rotates one outside any
 * permit while recording server ids that are revoked; receipt writes in all three happen under
 * CheckinPrepaymentDetach.PublicationGate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using SmartWallet;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
namespace Brarovo.Front.Api.SyleLor.Host
{
    internal static class OrdinaryCheckinReentry
    {
        /// <summary>
        /// State is keyed weakly by the storage instance, so a replaced SyleLor.Storage starts
        /// with an empty epoch map and the old map can be collected with it.
        /// </summary>
        private static readonly ConditionalWeakTable<ListStorage<SwipData>, State> States
            = new ConditionalWeakTable<ListStorage<SwipData>, State>();
        /// <summary>
        /// In-memory epochs for the current SyleLor.Storage; GetOrCreateValue builds an empty State
        /// on first use for each storage instance.
        /// </summary>
        private static State Session
        {
            get { return States.GetOrCreateValue(SyleLor.Storage); }
        }
        /// <summary>
        /// Maps native order id to its current epoch; entries here take precedence over the
        /// persisted receipt in Epoch.
        /// </summary>
        private sealed class State { internal readonly ConcurrentDictionary<Guid, Guid> Epochs = new ConcurrentDictionary<Guid, Guid>(); }
        private static string DirectoryPath
        {
            // Receipts live in a versioned subfolder of the plugin data directory, one file per
            // native order id.
            get { return System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ordinary-checkin-reentry-v1"); }
        }
        private static string PathFor(Guid id)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each id maps to exactly one
            // file name.
            return System.IO.Path.Combine(DirectoryPath, id.ToString("N") + ".json");
        }
        /// <summary>
        /// Persisted per-order record: the epoch, the rebind generation and root it was last
        /// published for, the server order id it points to, and server ids revoked for it.
        /// </summary>
        private sealed class Receipt
        {
            public int Schema { get; set; } = 1;
            public Guid NativeId { get; set; }
            public Guid Epoch { get; set; }
            public Guid Generation { get; set; }
            public Guid RootId { get; set; }
            public bool Published { get; set; }
            public string ServerId { get; set; }
            public string[] RevokedServers { get; set; } = Array.Empty<string>();
        }
        /// <summary>
        /// A null result from the file reader is passed through and callers treat it as "no
        /// receipt"; a receipt with another schema, a NativeId that does not match its file's id,
        /// an empty epoch or a null revoked list is treated as corrupt and throws.
        /// </summary>
        private static Receipt Read(Guid id)
        {
            var value = AtomicJsonFile.Read<Receipt>(PathFor(id), false);
            if (value != null && (value.Schema != 1 || value.NativeId != id
                || value.Epoch == Guid.Empty || value.RevokedServers == null))
            {
                throw new InvalidOperationException(
                    "SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            }
            return value;
        }
        /// <summary>
        /// Session value first, then the receipt's epoch, else Guid.Empty. Read can throw on a
        /// corrupt receipt, so callers wrap this in try/catch.
        /// </summary>
        private static Guid Epoch(Guid id)
        {
            Guid value;
            return Session.Epochs.TryGetValue(id, out value) ? value : Read(id)?.Epoch ?? Guid.Empty;
        }
        /// <summary>
        /// Pushes a Flow that remembers the epoch seen now; disposing it pops back to the previous
        /// flow. A corrupt receipt yields an empty epoch, which any later real epoch will not
        /// match, so the flow reads as stale.
        /// </summary>
        internal static IDisposable Observe(Guid id)
        {
            Guid epoch;
            try { epoch = Epoch(id); }
            catch { epoch = Guid.Empty; }
            var previous = Context.Value;
            // A flow observed while a permit is active on this thread is marked foreign, and Stale
            // reports it as stale for its whole lifetime.
            var flow = new Flow { Id = id, Epoch = epoch, Previous = previous, ForeignCallback = Explicit.Value != null };
            Context.Value = flow;
            return flow;
        }
        /// <summary>
        /// Walks the whole nested flow chain, so an outer flow for the same id with an old epoch
        /// also counts. Example: Observe captured E1, then Revoke sets the session epoch to E2;
        /// Epoch returns E2 != E1, so this returns true. Any failure reads as stale.
        /// </summary>
        internal static bool Stale(Guid id)
        {
            try
            {
                for (var flow = Context.Value; flow != null; flow = flow.Previous)
                {
                    if (flow.Id == id && (flow.ForeignCallback || flow.Epoch != Epoch(id))) return true;
                }
                return false;
            }
            catch { return true; }
        }
        /// <summary>
        /// True only if this thread's permit is still active, covers the id, its expected epoch
        /// equals the current one and no flow for the id is stale; failures deny.
        /// </summary>
        internal static bool Permits(Guid id)
        {
            try { var permit = Explicit.Value; Guid expected; return permit != null && permit.Active
                && permit.Epochs.TryGetValue(id, out expected) && expected == Epoch(id) && !Stale(id); }
            catch { return false; }
        }
        /// <summary>
        /// Also requires the record's server order id to be in the permit's allowed set; a null
        /// server id is looked up as "", which matches the "" entry TryExecute adds when the stored
        /// order has no id.
        /// </summary>
        internal static bool Permits(SwipData data)
        {
            HashSet<string> expected;
            return data != null && Permits(data.orderId) && Explicit.Value.Servers.TryGetValue(
                data.orderId, out expected) && expected.Contains(data.order?.Id ?? "");
        }
        /// <summary>
        /// No permit means nothing to check; otherwise every id the permit covers must still pass
        /// Permits, or the whole attempt is cancelled.
        /// </summary>
        internal static void EnsureCurrent()
        {
            var permit = Explicit.Value;
            if (permit != null && permit.Epochs.Keys.Any(id => !Permits(id)))
            {
                throw new OperationCanceledException(
                    "Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
            }
        }
        /// <summary>
        /// Without a permit this is a no-op. A part whose id is not in the permit makes the indexer
        /// throw.
        /// </summary>
        internal static void IntentStarted(CheckinRebindIntent intent)
        {
            var permit = Explicit.Value;
            if (permit == null) return;
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                EnsureCurrent();
                foreach (var part in intent.Parts)
                {
                    var id = part.NativeId;
                    // A receipt must already exist; TryExecute creates one through Revoke for each
                    // id before the permit is built.
                    var previous = Read(id) ?? throw new InvalidOperationException(
                        "SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                    var expected = permit.Epochs[id];
                    var next = Guid.NewGuid();
                    // Compare-and-swap from the epoch the permit expects to a fresh one; if the
                    // session holds a different epoch (another rotation or a Revoke), the attempt
                    // is cancelled instead of overwriting it.
                    if (Session.Epochs.GetOrAdd(id, expected) != expected || !Session.Epochs.TryUpdate(id, next, expected))
                    {
                        throw new OperationCanceledException(
                            "Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
                    }
                    // The permit and the innermost flow for this id are moved to the new epoch, so
                    // this attempt keeps passing Permits and Stale while any other holder of the
                    // old epoch now fails.
                    permit.Epochs[id] = next;
                    var flow = Context.Value;
                    if (flow != null && flow.Id == id)
                    {
                        // A new Flow with the same Previous replaces the current one, so disposing
                        // the original Flow object still restores the right outer flow.
                        Context.Value = new Flow { Id = id, Epoch = next, Previous = flow.Previous, ForeignCallback = flow.ForeignCallback };
                    }
                    EnsureCurrent();
                    // The receipt is rewritten unpublished with the new epoch and this intent's
                    // generation and root; IsPublished stays false until TryExecute republishes
                    // it.
                    previous.Epoch = next;
                    previous.Generation = intent.Generation;
                    previous.RootId = intent.RootId;
                    previous.Published = false;
                    AtomicJsonFile.Write(PathFor(id), previous);
                }
                EnsureCurrent();
            }
        }
        /// <summary>
        /// Runs only under a permit. The stored server order id must be the part's old or next id
        /// in the current journal intent; it is then added to the allowed set so Permits(SwipData)
        /// accepts it afterwards.
        /// </summary>
        internal static void BeforeStore(SwipData data)
        {
            if (Explicit.Value == null) return;
            EnsureCurrent();
            if (!Permits(data.orderId))
            {
                throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            var match = CheckinRebindJournal.Current.Find(data.orderId)?.Parts
                .SingleOrDefault(x => x.NativeId == data.orderId);
            if (match == null
                || data.order?.Id == null || (data.order.Id != match.Old.order.Id && data.order.Id != match.Next?.order?.Id))
            {
                throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            // The Servers entry exists because TryExecute fills Servers for the same ids as
            // Epochs, and Permits above required the id to be in Epochs.
            Explicit.Value.Servers[data.orderId].Add(data.order.Id);
        }
        /// <summary>
        /// Published means this receipt and every part of its completed intent agree: same
        /// generation, current epochs, published flags, stored order not detached, and the stored,
        /// receipt and next server ids all equal. Any mismatch or exception gives false.
        /// </summary>
        internal static bool IsPublished(Guid id)
        {
            try
            {
                var value = Read(id);
                if (value?.Published != true || value.Epoch != Epoch(id)
                    || string.IsNullOrEmpty(value.ServerId)) return false;
                var intent = CheckinRebindJournal.Current.Read(value.RootId);
                if (intent?.Completed != true || intent.Generation != value.Generation) return false;
                foreach (var part in intent.Parts)
                {
                    var receipt = Read(part.NativeId);
                    var data = SyleLor.Storage.GetFinancialData(part.NativeId);
                    if (receipt?.Published != true || receipt.Generation != value.Generation
                        || receipt.Epoch != Epoch(part.NativeId) || data == null || data.cashier_detached
                        || data.order?.Id != receipt.ServerId
                        || receipt.ServerId != part.Next?.order?.Id) return false;
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Scans every receipt file, so the check covers all orders; a blank server id or a missing
        /// directory gives false, an unreadable receipt throws.
        /// </summary>
        internal static bool Revoked(string server)
        {
            if (string.IsNullOrWhiteSpace(server)) return false;
            if (!System.IO.Directory.Exists(DirectoryPath)) return false;
            foreach (var file in System.IO.Directory.EnumerateFiles(DirectoryPath, "*.json"))
            {
                var value = AtomicJsonFile.Read<Receipt>(file, false);
                if (value == null || value.Schema != 1 || value.RevokedServers == null)
                {
                    throw new InvalidOperationException(
                        "SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                }
                if (value.RevokedServers.Contains(server)) return true;
            }
            return false;
        }
        /// <summary>
        /// Checks only the receipt of one order; no receipt means not revoked.
        /// </summary>
        internal static bool Revoked(Guid nativeId, string server)
        {
            if (string.IsNullOrWhiteSpace(server)) return false;
            var value = Read(nativeId);
            return value != null && value.RevokedServers.Contains(server);
        }
        internal static bool Revoke(Guid id)
        {
            // The session epoch moves before the write and outside the try, so permits and flows
            // for this id become stale even when saving the receipt fails.
            var next = Guid.NewGuid();
            Session.Epochs[id] = next;
            try
            {
                lock (CheckinPrepaymentDetach.PublicationGate)
                {
                var value = Read(id);
                var data = SyleLor.Storage.GetFinancialData(id);
                // Old revoked ids plus the receipt's server id and the stored order's id, blanks
                // dropped and duplicates removed. Example: revoked [a], ServerId b, stored id c
                // gives [a, b, c].
                var revoked = (value?.RevokedServers ?? Array.Empty<string>()).Concat(new[] { value?.ServerId, data?.order?.Id })
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
                // The new receipt is unpublished, with empty generation and root and no server id,
                // so IsPublished returns false until a later publication.
                AtomicJsonFile.Write(PathFor(id), new Receipt
                {
                    NativeId = id, Epoch = next, RevokedServers = revoked
                });
                }
                return true;
            }
            catch { Trace(id, "exit", "generation-save-unavailable"); return false; }
        }
        /// <summary>
        /// True only for an origin check-in with no prepayment attempt, a native order with no
        /// prepay or nonzero payments, no pending or unknown outcome flags, no close
        /// acknowledgement, opened and unpaid; any exception means false.
        /// </summary>
        internal static bool KnownOrdinary(Guid id)
        {
            try
            {
            var prepared = SyleLor.Storage.GetFinancialData(id);
            var native = PluginContext.Operations.TryGetOrderById(id);
            return CheckinRebindGroups.Origin(prepared)
                && prepared.checkin_prepayment_attempt_id == null
                && native != null
                        && !native.Payments.Any(x => x.IsPrepay || x.Sum != 0)
                        && !prepared.financial_operation_pending
                        && !prepared.loyalty_outcome_unknown
                        && !prepared.close_outcome_unknown
                        && !prepared.identity_binding_pending
                && prepared.close_ack_utc == null
                && prepared.order?.OrderStatus == OrderStatus.Opened
                && prepared.order?.paid == 0;
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns false only when the order is neither detached nor published, leaving the
        /// check-in untouched; every other path returns true, with failures reported through a
        /// popup.
        /// </summary>
        internal static bool TryExecute(SyleLor plugin, Brarovo.Front.Api.Data.Orders.IOrder order,
            IOperationService operations, IViewManager view)
        {
            var detached = CashierFreedom.IsDetached(order.Id);
            if (!detached && !IsPublished(order.Id)) return false;
            try
            {
            if (detached && !CashierFreedom.Recover(order.Id, operations, false, false))
            {
                throw new InvalidOperationException(
                    "Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
            }
            var intent = CheckinRebindJournal.Current.Find(order.Id);
            // An intent that is not completed, or whose completion was not observed, is resumed:
            // its parts define the group and its Old snapshot is the state checked.
            var otherPending = intent != null && (!intent.Completed || !intent.CompletionObserved);
            var data = SyleLor.Storage.GetFinancialData(order.Id);
            var current = otherPending ? intent.Parts.SingleOrDefault(x => x.NativeId == order.Id)?.Old : data;
            if (!CheckinRebindGroups.Origin(current) || current.checkin_prepayment_attempt_id != null)
            {
                throw new InvalidOperationException("Повторное применение SWiP пока недоступно: предыдущая операция или состояние чека требуют проверки.");
            }
            // Without a pending intent, the group is this order alone or every stored record
            // sharing its parentOrderId.
            var ids = otherPending ? intent.Parts.Select(x => x.NativeId).ToArray()
                : data.parentOrderId == null ? new[] { order.Id }
                : SyleLor.Storage.GetFinancialSnapshot().Where(x => x.parentOrderId == data.parentOrderId)
                    .Select(x => x.orderId).ToArray();
            if (ids.Length == 0 || !ids.Contains(order.Id))
            {
                throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            foreach (var id in ids)
            {
                CheckinRebindGroups.ValidateNative(operations.GetOrderById(id));
            }
            lock (CheckinPrepaymentDetach.PublicationGate)
            {
                foreach (var id in ids)
                {
                    // Orders without a receipt get one through Revoke so each has a persisted
                    // baseline epoch; the lock is reentrant, so Revoke's own lock on the same gate
                    // does not block.
                    if (Read(id) == null)
                    {
                        if (!Revoke(id))
                        {
                            throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                        }
                        // The active flow is updated in place so the rotation just done does not
                        // make this attempt's own flow stale.
                        if (Context.Value?.Id == id) Context.Value.Epoch = Epoch(id);
                    }
                }
            }
            // Snapshots the current epoch of each id; any rotation not made through this permit
            // afterwards fails EnsureCurrent.
            var permit = new Permit { Epochs = ids.ToDictionary(x => x, Epoch), Previous = Explicit.Value };
            foreach (var id in ids)
            {
                var item = SyleLor.Storage.GetFinancialData(id);
                // Allowed server ids start with the stored one and, when resuming, include the
                // intent's old and next ids so records of either side can be stored.
                permit.Servers[id] = new HashSet<string> { item?.order?.Id ?? "" };
                if (otherPending)
                {
                    var old = intent.Parts.Single(x => x.NativeId == id);
                    permit.Servers[id].Add(old.Old.order.Id);
                    if (old.Next?.order?.Id != null) permit.Servers[id].Add(old.Next.order.Id);
                }
            }
            // Dispose deactivates the permit and restores the previous one even when the rebind
            // throws.
            using (permit)
            {
                Explicit.Value = permit;
                if (!CheckinCustomerRebind.TryExecute(plugin, order, operations, view))
                {
                    throw new InvalidOperationException("Повторное применение SWiP пока недоступно: предыдущая операция или состояние чека требуют проверки.");
                }
                EnsureCurrent();
                var completed = CheckinRebindJournal.Current.Find(order.Id);
                // Publishes only after an observed completion that is either the resumed intent or
                // a new generation; a completed intent seen before the call with the same
                // generation leaves the receipts unchanged.
                if (completed?.Completed == true && completed.CompletionObserved
                    && (otherPending || completed.Generation != intent?.Generation))
                {
                    lock (CheckinPrepaymentDetach.PublicationGate)
                    {
                        EnsureCurrent();
                        foreach (var part in completed.Parts)
                        {
                            var receipt = Read(part.NativeId) ?? throw new InvalidOperationException(
                                "SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                            var latest = SyleLor.Storage.GetFinancialData(part.NativeId);
                            // The receipt epoch must still be the one IntentStarted placed in the
                            // permit, the stored order must already point at the next server id
                            // and not be detached, and the old order's cancellation must be
                            // confirmed.
                            if (receipt.Epoch != permit.Epochs[part.NativeId]
                                || latest?.order?.Id != part.Next?.order?.Id
                                || latest.cashier_detached
                                || part.CancelReceipt?.State != OperationState.Confirmed)
                            {
                                throw new InvalidOperationException("Повторное применение SWiP пока недоступно: предыдущая операция или состояние чека требуют проверки.");
                            }
                            receipt.Generation = completed.Generation;
                            receipt.RootId = completed.RootId;
                            // The old server id joins the revoked list and the new one becomes the
                            // published target.
                            receipt.RevokedServers = receipt.RevokedServers.Concat(new[] { part.Old.order.Id }).Distinct().ToArray();
                            receipt.ServerId = latest.order.Id;
                            receipt.Published = true;
                            AtomicJsonFile.Write(PathFor(part.NativeId), receipt);
                        }
                    }
                    Trace(order.Id, "explicit-reentry", "successor-published");
                }
            }
            }
            catch (Exception ex)
            {
                // Recovery is attempted on every failure and its own errors are ignored so the
                // original failure is still traced and shown.
                try { CashierFreedom.Recover(order.Id, operations, false, false); } catch { }
                Trace(order.Id, "explicit-reentry", ex.GetType().Name);
                // A payment action cancellation ends silently with no popup.
                if (ex is PaymentActionCancelledException) return true;
                if (view != null)
                {
                    view.ShowErrorPopup((ex is OperationCanceledException
                        ? "Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP."
                        : UiErrors.ToRussian(ex.Message) + " Можно продолжить работу с чеком без SWiP."), null);
                }
            }
            return true;
        }
        /// <summary>
        /// Only works under a permit, after EnsureCurrent passes; the proof lets the cancellation
        /// re-check the same conditions through Validate.
        /// </summary>
        internal static bool CancelOld(CheckinRebindIntent intent, CheckinRebindPart part)
        {
            if (Explicit.Value == null) return false;
            EnsureCurrent();
            new FinancialOperationsService(BraratroFinancialModule.Create())
                .CancelDetachedCheckin(new CancellationProof(intent, part));
            return true;
        }
        private sealed class Permit : IDisposable
        {
            /// <summary>
            /// Volatile so a cleared flag is seen by any thread still holding a reference to this
            /// permit.
            /// </summary>
            internal volatile bool Active = true;
            internal Dictionary<Guid, Guid> Epochs;
            internal readonly Dictionary<Guid, HashSet<string>> Servers = new Dictionary<Guid, HashSet<string>>();
            /// <summary>
            /// Permits nest: Dispose restores the one active before this permit was set.
            /// </summary>
            internal Permit Previous;
            public void Dispose()
            {
                Active = false;
                Explicit.Value = Previous;
            }
        }
        /// <summary>
        /// AsyncLocal carries the flow chain across awaits, while Explicit below is visible only on
        /// the thread that set it.
        /// </summary>
        private static readonly AsyncLocal<Flow> Context = new AsyncLocal<Flow>();
        private sealed class Flow : IDisposable
        {
            internal Guid Id;
            internal Guid Epoch;
            internal bool ForeignCallback;
            internal Flow Previous;
            public void Dispose() { Context.Value = Previous; }
        }
        private static readonly ThreadLocal<Permit> Explicit = new ThreadLocal<Permit>();
        private sealed class CancellationProof : IOrdinaryCheckinCancellationProof
        {
            private readonly CheckinRebindIntent intent;
            private readonly CheckinRebindPart part;
            internal CancellationProof(CheckinRebindIntent intent, CheckinRebindPart part)
            {
                this.intent = intent; this.part = part;
            }
            /// <summary>
            /// Refuses unless the permit still holds, the journal intent keeps the same generation,
            /// the part's cancellation started but is not done, and its old server id and route
            /// hash still match; the target is then built from the old snapshot.
            /// </summary>
            public PrepaidCancelTarget Validate()
            {
                EnsureCurrent();
                var current = CheckinRebindJournal.Current.Find(part.NativeId);
                var cancellation = current?.Parts.SingleOrDefault(x => x.NativeId == part.NativeId);
                if (!Permits(part.NativeId)
                    || current?.Generation != intent.Generation
                    || cancellation?.CancelStarted != true
                    || cancellation.Canceled
                    || cancellation.Old?.order?.Id != part.Old.order.Id
                    || cancellation.RouteHash != CheckinRebindGroups.RouteHash(part.Old.pos))
                {
                    throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                }
                CheckinRebindGroups.ValidateCurrent(current);
                var prebill = BraratroFinancialModule.Create().Gateway.Route(part.Old.pos);
                return new PrepaidCancelTarget
                {
                    NativeId = part.NativeId,
                    ServerId = part.Old.order.Id,
                    Pos = part.Old.pos,
                    Original = part.Old,
                    Scope = BraratroFinancialModule.Create().Gateway.Protocol(prebill).Scope
                };
            }
        }
        /// <summary>
        /// Logs a 12-character prefix of the id's hash rather than the id itself; logging failures
        /// are swallowed so tracing never changes the outcome.
        /// </summary>
        private static void Trace(Guid id, string stage, string reason)
        {
            try { SafeLog.Info("SWIP-REBIND operation=" + AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12)
                + " stage=" + stage + " decision=" + reason + " requestSent=false"); } catch { }
        }
    }
}
