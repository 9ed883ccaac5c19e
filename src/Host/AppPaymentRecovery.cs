/*
 * Tracks orders whose SWiP payment wait the cashier left, so native work on the order can go on
 * while the remote SWiP order is cancelled. BeginWait opens a wait, and RequestExit or Exit hand
 * the order back. ExitCore writes a Receipt with a fresh Generation and the revoked server order
 * ids, saves it as JSON, tags the order under NativeKey, and may start a background cancel checked
 * by Proof. Enter allows a new check-in only once that cancel is confirmed; its Entry records the
 * new server order in Complete or hands the order back again on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor.Host
{
    internal static class AppPaymentRecovery
    {
        /// <summary>
        /// Key of the order external data item that marks an order as handed back; Owns counts its
        /// presence as ownership even with no cached receipt or file.
        /// </summary>
        private const string NativeKey = "SWiP.AppPaymentExit.v1";
        private const string DetachedPaymentText = "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.";

        /// <summary>
        /// Stored as one JSON file per order id; Read rejects a file unless Schema is 1, NativeId
        /// and Original.orderId equal the id, Generation is non-empty and RevokedServers is
        /// non-null.
        /// </summary>
        internal sealed class Receipt
        {
            public Guid NativeId { get; set; }
            /// <summary>
            /// Replaced by ExitCore, RequestExit and Enter; Save, Complete and Proof.Validate
            /// compare it so a holder of an older receipt cannot write or cancel over a newer one.
            /// </summary>
            public Guid Generation { get; set; }
            /// <summary>
            /// ExitCore swaps this for a JSON round-trip copy before saving, so later changes to
            /// the live order data do not reach the receipt.
            /// </summary>
            public SwipData Original { get; set; }
            /// <summary>
            /// Server order id of a check-in that re-entered through Enter and Complete; while set,
            /// Enter returns an inert Entry and Proof refuses to cancel.
            /// </summary>
            public string ActiveServer { get; set; }
            /// <summary>
            /// True when a close had started or the wait saw an unsafe reply; such a receipt is
            /// still saved but ExitCore starts no background cancel for it.
            /// </summary>
            public bool BlockedByClose { get; set; }
            /// <summary>
            /// Taken from the wait's creation scope, or else from the previous receipt; passed on
            /// to the cancel confirmation and removal calls.
            /// </summary>
            public string Scope { get; set; }
            public int Schema { get; set; } = 1;
            /// <summary>
            /// Grows across exits, without blanks or duplicates: exiting on server order A and
            /// later on B gives [A, B]. Complete refuses an order whose current server id is
            /// listed.
            /// </summary>
            public string[] RevokedServers { get; set; } = Array.Empty<string>();
        }

        /// <summary>
        /// One instance per storage object, reached through Session.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// Read fills this from disk on a miss; RequestExit and ExitCore overwrite entries
            /// directly.
            /// </summary>
            internal readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Receipt> Receipts =
                new System.Collections.Concurrent.ConcurrentDictionary<Guid, Receipt>();
            /// <summary>
            /// Ids whose receipt in memory is not yet on disk; Save clears an id, and Enter and
            /// Proof.Validate refuse while it is present. The byte value is not read.
            /// </summary>
            internal readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> Unpersisted =
                new System.Collections.Concurrent.ConcurrentDictionary<Guid, byte>();
            /// <summary>
            /// At most one open wait per order: BeginWait adds with TryAdd, and WaitAttempt.Dispose
            /// removes only its own entry.
            /// </summary>
            internal readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, WaitAttempt> Waits =
                new System.Collections.Concurrent.ConcurrentDictionary<Guid, WaitAttempt>();
            /// <summary>
            /// One lock object per order id, shared by Save and Complete.
            /// </summary>
            internal readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, object> Writes =
                new System.Collections.Concurrent.ConcurrentDictionary<Guid, object>();
        }

        /// <summary>
        /// Handle for one open wait; Exit and RequestExit do nothing once it is no longer the
        /// instance registered in Waits.
        /// </summary>
        internal sealed class WaitAttempt : IDisposable
        {
            internal Guid Id;
            internal string ServerId;
            internal SwipData Data;
            internal string Scope;
            /// <summary>
            /// 0 or 1; set through Interlocked and never cleared, read through Volatile so every
            /// thread sees the flag.
            /// </summary>
            private int unsafeCancel;
            private readonly State state;

            internal bool UnsafeCancel
            {
                get { return Volatile.Read(ref unsafeCancel) != 0; }
            }

            /// <summary>
            /// Marks the wait unsafe to cancel when a reply is missing, is for another server
            /// order, shows any paid amount, is cash, or has a status other than OPEN or AUTHORIZE.
            /// A reply with paid 10 sets the flag, and no later reply clears it.
            /// </summary>
            internal void Observe(Order reply)
            {
                if (reply == null || reply.Id != ServerId || reply.paid != 0M || reply.cash
                    || (reply.OrderStatus != OrderStatus.OPEN && reply.OrderStatus != OrderStatus.AUTHORIZE))
                { Interlocked.Exchange(ref unsafeCancel, 1); }
            }

            internal WaitAttempt(SwipData data, State owner)
            {
                Id = data.orderId;
                ServerId = data.order.Id;
                Data = data;
                state = owner;
            }

            /// <summary>
            /// False after Dispose, or when another attempt for the same order has since been
            /// registered.
            /// </summary>
            internal bool Current
            {
                get
                {
                    WaitAttempt registered;
                    return state.Waits.TryGetValue(Id, out registered) && ReferenceEquals(registered, this);
                }
            }

            /// <summary>
            /// Removing through ICollection deletes the entry only if its value is this instance,
            /// so a later attempt for the same order stays registered.
            /// </summary>
            public void Dispose()
            {
                ((ICollection<KeyValuePair<Guid, WaitAttempt>>)state.Waits)
                    .Remove(new KeyValuePair<Guid, WaitAttempt>(Id, this));
            }
        }

        /// <summary>
        /// Validate runs when the cancel is made, so a cancel queued by ExitCore stops if the order
        /// was re-entered or its receipt replaced in the meantime.
        /// </summary>
        private sealed class Proof : IApplicationCancellationProof
        {
            private readonly Receipt receipt;

            internal Proof(Receipt r)
            {
                receipt = r;
            }

            public PrepaidCancelTarget Validate()
            {
                Receipt stored = Read(receipt.NativeId);
                // Refuses unless the stored receipt has the same generation, the order still
                // counts as detached, the receipt is on disk and no check-in holds it.
                if (stored == null || stored.Generation != receipt.Generation || !IsDetached(receipt.NativeId)
                    || Session.Unpersisted.ContainsKey(receipt.NativeId) || stored.ActiveServer != null)
                { throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа."); }
                // Built from the captured receipt; the generation check above ties it to the
                // stored one.
                return new PrepaidCancelTarget
                {
                    NativeId = receipt.NativeId,
                    Original = receipt.Original,
                    ServerId = receipt.Original.order?.Id,
                    Pos = receipt.Original.pos,
                    Scope = receipt.Scope,
                    BlockedByClose = receipt.BlockedByClose
                };
            }
        }

        /// <summary>
        /// One re-entry into check-in. The constructor pushes itself onto the thread-local Current
        /// and Dispose restores the previous value, so entries on a thread must be disposed in
        /// reverse order. An empty Generation marks an inert entry that does no receipt work.
        /// </summary>
        internal sealed class Entry : IDisposable
        {
            internal Guid Id;
            internal Guid Generation;
            private IDisposable observation;
            private Entry previous;
            private bool completed;

            internal Entry(Guid id, Guid generation)
            {
                Id = id;
                Generation = generation;
                // While this entry is current with the receipt's generation, IsDetached returns
                // false for this id on this thread.
                previous = AppPaymentRecovery.Current.Value;
                AppPaymentRecovery.Current.Value = this;
                observation = OrdinaryCheckinReentry.Observe(id);
            }

            internal void Complete()
            {
                if (Generation == Guid.Empty) { return; }
                // Save takes the same lock again on this thread, which Monitor allows.
                lock (WriteGate(Id))
                {
                    Receipt stored = Read(Id);
                    SwipData data = SyleLor.Storage.GetFinancialData(Id);
                    // Refuses if the receipt was replaced, the re-entry went stale, there is no
                    // server order, or the new server order id was already revoked.
                    if (stored == null || stored.Generation != Generation || OrdinaryCheckinReentry.Stale(Id)
                        || data?.order == null || stored.RevokedServers.Contains(data.order.Id))
                    { throw new OperationCanceledException(DetachedPaymentText); }
                    // A new object, not an edit of stored, so TryUpdate can compare against the
                    // cached reference.
                    Receipt next = new Receipt
                    {
                        Schema = stored.Schema,
                        NativeId = stored.NativeId,
                        Generation = stored.Generation,
                        Original = stored.Original,
                        RevokedServers = stored.RevokedServers,
                        ActiveServer = data.order.Id,
                        BlockedByClose = stored.BlockedByClose,
                        Scope = stored.Scope
                    };
                    try
                    {
                        Save(next);
                        // Succeeds only if the cache still holds the exact instance read above;
                        // otherwise the catch marks the id unsaved, which blocks Enter and Proof.
                        if (!Session.Receipts.TryUpdate(Id, next, stored))
                        { throw new OperationCanceledException(DetachedPaymentText); }
                        completed = true;
                    }
                    catch
                    {
                        // Any failure leaves the id marked unsaved before the exception is
                        // rethrown.
                        Session.Unpersisted[Id] = 0;
                        throw;
                    }
                }
            }

            /// <summary>
            /// An entry that never completed while its generation is still current hands the order
            /// back through ExitCore with closeStarted true, so no cancel is sent. Errors are only
            /// traced; the observation and the thread slot are restored in every case.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (Generation != Guid.Empty && !completed
                        && Read(Id)?.Generation == Generation && !OrdinaryCheckinReentry.Stale(Id))
                    {
                        SwipData data = SyleLor.Storage.GetFinancialData(Id);
                        if (data != null) { ExitCore(data, true); }
                    }
                }
                catch { Trace(Id, "reentry", "incomplete-receipt-retained"); }
                finally
                {
                    observation.Dispose();
                    AppPaymentRecovery.Current.Value = previous;
                }
            }
        }

        /// <summary>
        /// Weak keys let a storage object's state be collected with it; Session looks up
        /// SyleLor.Storage on each use, so a new storage object gets empty maps.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ListStorage<SwipData>, State>
            States = new System.Runtime.CompilerServices.ConditionalWeakTable<ListStorage<SwipData>, State>();
        private static State Session
        {
            get { return States.GetOrCreateValue(SyleLor.Storage); }
        }
        /// <summary>
        /// Innermost Entry on each thread.
        /// </summary>
        private static readonly ThreadLocal<Entry> Current = new ThreadLocal<Entry>();

        private static string DirectoryPath
        {
            get
            {
                return Path.Combine(
                    PluginContext.Integration.GetDataStorageDirectoryPath(),
                    "app-payment-exit-v1");
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens; Revoked(string) parses file names
        /// back with the same format.
        /// </summary>
        private static string PathFor(Guid id)
        {
            return Path.Combine(DirectoryPath, id.ToString("N") + ".json");
        }

        /// <summary>
        /// Cache first, file only on a miss. A missing file yields null and is not cached, so it is
        /// checked again next time; an invalid file throws instead.
        /// </summary>
        private static Receipt Read(Guid id)
        {
            Receipt cached;
            if (Session.Receipts.TryGetValue(id, out cached)) { return cached; }
            Receipt r = AtomicJsonFile.Read<Receipt>(PathFor(id));
            if (r != null && (r.Schema != 1 || r.NativeId != id || r.Generation == Guid.Empty
                || r.RevokedServers == null || r.Original == null || r.Original.orderId != id))
            { throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); }
            if (r != null) { Session.Receipts[id] = r; }
            return r;
        }

        private static object WriteGate(Guid id)
        {
            return Session.Writes.GetOrAdd(id, _ => new object());
        }

        /// <summary>
        /// Refuses when the generation seen by Read differs, so a caller must first put the receipt
        /// in the cache or match the file; ExitCore caches first, and Enter edits the cached object
        /// itself.
        /// </summary>
        private static void Save(Receipt receipt)
        {
            lock (WriteGate(receipt.NativeId))
            {
                if (Read(receipt.NativeId)?.Generation != receipt.Generation)
                { throw new OperationCanceledException(DetachedPaymentText); }
                AtomicJsonFile.Write(PathFor(receipt.NativeId), receipt);
                Session.Unpersisted.TryRemove(receipt.NativeId, out _);
            }
        }

        /// <summary>
        /// Only plain orders with a non-blank server order id qualify.
        /// </summary>
        internal static bool Eligible(SwipData data)
        {
            return data != null && !data.manual && !data.posOrder && !data.anonimous
                && !data.remote_replica && data.manual_response == null
                && !data.parentOrderId.HasValue && !data.prebill_root.HasValue
                && !data.checkin_prepayment_attempt_id.HasValue && !data.multi_merchant_pre_created
                && !string.IsNullOrWhiteSpace(data.order?.Id);
        }

        /// <summary>
        /// Checks the cache, then the receipt file, then the order's NativeKey marker; a file check
        /// error falls through and a lookup error returns false.
        /// </summary>
        internal static bool Owns(Guid id)
        {
            if (Session.Receipts.ContainsKey(id)) { return true; }
            try
            {
                if (File.Exists(PathFor(id))) { return true; }
            }
            catch { }
            try
            {
                Brarovo.Front.Api.Data.Orders.IOrder order = PluginContext.Operations.TryGetOrderById(id);
                return order != null && PluginContext.Operations.TryGetOrderExternalDataByKey(order, NativeKey) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stale re-entry, a missing receipt or any error count as detached; the order being
        /// re-entered on this thread does not. Otherwise detached unless ActiveServer is set, not
        /// revoked and still the order's current server id.
        /// </summary>
        internal static bool IsDetached(Guid id)
        {
            if (!Owns(id)) { return false; }
            try
            {
                if (OrdinaryCheckinReentry.Stale(id)) { return true; }
                Receipt r = Read(id);
                if (r == null) { return true; }
                Entry current = Current.Value;
                if (current != null && current.Id == id && current.Generation == r.Generation)
                { return false; }
                return string.IsNullOrWhiteSpace(r.ActiveServer)
                    || OrdinaryCheckinReentry.Revoked(id, r.ActiveServer)
                    || SyleLor.Storage.GetFinancialData(id)?.order?.Id != r.ActiveServer;
            }
            catch { return true; }
        }

        /// <summary>
        /// For an owned order, a missing receipt or a read error counts as revoked.
        /// </summary>
        internal static bool Revoked(Guid id, string server)
        {
            if (string.IsNullOrWhiteSpace(server) || !Owns(id)) { return false; }
            try { Receipt r = Read(id); return r == null || Array.Exists(r.RevokedServers, x => x == server); }
            catch { return true; }
        }

        /// <summary>
        /// Scans cached receipts, then every receipt file; a file that cannot be read still counts
        /// when the financial snapshot maps this server id to that file's order.
        /// </summary>
        internal static bool Revoked(string server)
        {
            if (string.IsNullOrWhiteSpace(server)) { return false; }
            if (Session.Receipts.Values.Any(r => Array.Exists(r.RevokedServers, x => x == server)))
            { return true; }
            if (!Directory.Exists(DirectoryPath)) { return false; }
            foreach (string file in Directory.EnumerateFiles(DirectoryPath, "*.json"))
            {
                Guid id;
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out id))
                { continue; }
                try { Receipt r = Read(id); if (r != null && Array.Exists(r.RevokedServers, x => x == server))
                { return true; } }
                catch
                {
                    SwipData data = SyleLor.Storage.GetFinancialSnapshot()
                        .FirstOrDefault(x => x.order?.Id == server);
                    if (data?.orderId == id) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Observing the starting order marks a wait on an already paid order unsafe from the
        /// outset; a second wait for the same order throws.
        /// </summary>
        internal static WaitAttempt BeginWait(SwipData data, SwipClient client)
        {
            WaitAttempt attempt = new WaitAttempt(data, Session);
            attempt.Observe(data.order);
            try { attempt.Scope = CheckinPrepaymentRules.CreationScope(client); }
            catch { attempt.Scope = null; }
            if (!Session.Waits.TryAdd(data.orderId, attempt))
            { throw new OperationCanceledException("Ожидание SWiP уже открыто для этого заказа."); }
            return attempt;
        }

        /// <summary>
        /// Memory only: a new receipt with a fresh generation and the current server id added to
        /// the revoked list. Marking it unsaved blocks Enter and Proof until a later Save.
        /// </summary>
        internal static void RequestExit(WaitAttempt attempt)
        {
            if (attempt == null || !attempt.Current) { return; }
            SwipData data = attempt.Data;
            Receipt owner = null;
            Session.Receipts.TryGetValue(data.orderId, out owner);
            Session.Receipts[data.orderId] = new Receipt
            {
                NativeId = data.orderId,
                Generation = Guid.NewGuid(),
                Original = data,
                RevokedServers = (owner?.RevokedServers ?? new string[0])
                    .Concat(new[] { data.order?.Id })
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray()
            };
            Session.Unpersisted[data.orderId] = 0;
            SyleLor.autoPayOrders.TryRemove(data.orderId, out _);
            SyleLor.autoFiscalOrders.TryRemove(data.orderId, out _);
        }

        /// <summary>
        /// Ignored for a stale attempt or when the order now has another server id; an unsafe reply
        /// seen during the wait counts as a started close.
        /// </summary>
        internal static void Exit(
            WaitAttempt attempt, SwipData data, bool closeStarted,
            SwipClient client, System.Threading.Tasks.Task<Order> lastRead)
        {
            if (attempt == null || !attempt.Current || attempt.ServerId != data?.order?.Id) { return; }
            ExitCore(data, closeStarted || attempt.UnsafeCancel, attempt.Scope, lastRead,
                attempt, client);
        }

        private static void ExitCore(
            SwipData data, bool closeStarted, string capturedScope = null,
            System.Threading.Tasks.Task<Order> lastRead = null,
            WaitAttempt attempt = null, SwipClient capturedClient = null)
        {
            if (data == null) { return; }
            Guid id = data.orderId;
            // A stale re-entry on an owned order is left as it is.
            if (Owns(id) && OrdinaryCheckinReentry.Stale(id)) { return; }
            SyleLor.autoPayOrders.TryRemove(id, out _);
            SyleLor.autoFiscalOrders.TryRemove(id, out _);
            Receipt previous = null;
            // A receipt that fails to read is treated as absent, so its revoked list is not
            // carried over.
            try { previous = Read(id); } catch { }
            string scope = capturedScope ?? previous?.Scope;
            Receipt receipt = new Receipt
            {
                NativeId = id,
                Generation = Guid.NewGuid(),
                Original = data,
                BlockedByClose = closeStarted,
                Scope = scope,
                RevokedServers = (previous?.RevokedServers ?? new string[0])
                    .Concat(new[] { data.order?.Id }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray()
            };
            // Cached and marked unsaved before Save, so Save's generation check matches and the id
            // stays blocked until the file exists.
            Session.Receipts[id] = receipt;
            Session.Unpersisted[id] = 0;
            OrdinaryCheckinReentry.Revoke(id);
            bool persisted = false;
            try
            {
                receipt.Original = JsonConvert.DeserializeObject<SwipData>(JsonConvert.SerializeObject(data));
                Save(receipt);
                persisted = true;
            }
            catch { Trace(id, "exit", "receipt-write-unavailable"); }
            try
            {
                Brarovo.Front.Api.Data.Orders.IOrder order = PluginContext.Operations.TryGetOrderById(id);
                // The marker is added once and keeps Owns true even without a receipt file.
                if (order != null && PluginContext.Operations.TryGetOrderExternalDataByKey(order, NativeKey) == null)
                {
                    PluginContext.Operations.AddOrderExternalData(NativeKey,
                        new ExternalDataItem("1", false), order, PluginContext.Operations.GetDefaultCredentials());
                }
            }
            catch { Trace(id, "exit", "native-marker-unavailable"); }
            // Runs whether or not the receipt was saved.
            CashierFreedom.Recover(id, PluginContext.Operations, true, true);
            Trace(id, "exit", "native-work-enabled");
            if (!persisted || closeStarted) { return; }
            try
            {
                PluginRuntime.Run(_ =>
                {
                    try
                    {
                        // Reuses the wait's last read unless it is missing or cancelled, else
                        // reads again through the client; a faulted read throws into the catch.
                        Order order = lastRead == null || lastRead.IsCanceled
                            ? capturedClient?.GetOrder(receipt.Original.order.Id, true)
                            : lastRead.GetAwaiter().GetResult();
                        attempt?.Observe(order);
                        // Repeats Observe's checks on the final reply; with no attempt the ?? true
                        // stops here, so nothing is sent.
                        if ((attempt?.UnsafeCancel ?? true) || order == null
                            || order.Id != receipt.Original.order?.Id || order.paid != 0M || order.cash
                            || (order.OrderStatus != OrderStatus.OPEN && order.OrderStatus != OrderStatus.AUTHORIZE))
                        { return; }
                        new FinancialOperationsService(BraratroFinancialModule.Create())
                            .CancelDetachedApplication(new Proof(receipt));
                    }
                    catch
                    {
                        // Only this case logs requestSent as unknown, since the cancel call may
                        // have gone out before failing.
                        Trace(id, "cancel", "not-confirmed-evidence-retained");
                    }
                }, "app-payment-cancel-" + receipt.Generation.ToString("N"));
            }
            catch { Trace(id, "cancel", "not-started"); }
        }

        /// <summary>
        /// Runs action on the plugin runtime and polls every 25 ms on the calling thread. Cancel or
        /// a passed UTC deadline throws even while action still runs; an action error is rethrown
        /// from GetResult.
        /// </summary>
        internal static T Wait<T>(Func<T> action, Func<bool> cancel, DateTime deadline)
        {
            if (cancel() || DateTime.UtcNow >= deadline) { throw new OperationCanceledException(); }
            var completion = new System.Threading.Tasks.TaskCompletionSource<T>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            PluginRuntime.Run(_ =>
            {
                try
                {
                    // Checked again on the worker, since it may start after the deadline.
                    if (cancel() || DateTime.UtcNow >= deadline) { throw new OperationCanceledException(); }
                    completion.TrySetResult(action());
                }
                catch (Exception ex) { completion.TrySetException(ex); }
            }, null);
            while (!completion.Task.IsCompleted)
            {
                // Called on every poll so the runtime that runs action keeps going.
                PluginRuntime.EnsureRunning();
                if (cancel() || DateTime.UtcNow >= deadline)
                { throw new OperationCanceledException("Ожидание оплаты SWiP отменено. Продолжите работу с заказом."); }
                Thread.Sleep(25);
            }
            // Checked once more so a result finishing after cancel or deadline is discarded.
            if (cancel() || DateTime.UtcNow >= deadline)
            { throw new OperationCanceledException("Ожидание оплаты SWiP отменено. Продолжите работу с заказом."); }
            return completion.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// For owned orders, allows re-entry only when no wait is registered, the receipt is saved,
        /// no check-in holds it and the cancel is confirmed.
        /// </summary>
        internal static Entry Enter(Guid id)
        {
            if (!Owns(id)) { return new Entry(id, Guid.Empty); }
            if (Session.Waits.ContainsKey(id))
            { throw new OperationCanceledException("Предыдущее ожидание SWiP ещё завершается. Можно продолжить обычную работу с заказом."); }
            Receipt r = Read(id);
            if (r == null || Session.Unpersisted.ContainsKey(id)) { throw new OperationCanceledException(DetachedPaymentText); }
            if (r.ActiveServer != null) { return new Entry(id, Guid.Empty); }
            if (!FinalOperations.ApplicationCancelConfirmed(r.Original, r.Scope))
            { throw new OperationCanceledException("Отмена SWiP ещё не подтверждена. Можно продолжить обычную работу с заказом."); }
            // The generation changes on the cached object itself, so Save sees a match and any
            // older Proof or Entry no longer does.
            OrdinaryCheckinReentry.Revoke(id);
            r.Generation = Guid.NewGuid();
            Save(r);
            Entry entry = new Entry(id, r.Generation);
            try
            {
                SwipData current = SyleLor.Storage.GetFinancialData(id);
                if (current != null)
                {
                    // The live order data must still carry the exited server order and a confirmed
                    // cancel before it is removed.
                    if (current.order?.Id != r.Original.order?.Id
                        || !FinalOperations.ApplicationCancelConfirmed(current, r.Scope))
                    { throw new OperationCanceledException(DetachedPaymentText); }
                    SyleLor.Storage.RemoveConfirmedApplication(current, r.Scope);
                }
                return entry;
            }
            catch { entry.Dispose(); throw; }
        }

        private static void Trace(Guid id, string stage, string reason)
        {
            // Logging errors are ignored so tracing cannot break recovery.
            try { SafeLog.Info("SWIP-APP-CANCEL order=" + id.ToString("N") + " stage=" + stage + " reason=" + reason + " requestSent=" + (stage == "cancel" && reason == "not-confirmed-evidence-retained" ? "unknown" : "false")); }
            catch { }
        }
    }
}
