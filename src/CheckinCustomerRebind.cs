/*
 * Rebinds a loyalty customer across a group of linked orders. The work runs as a journaled
 * sequence that can be resumed: it cancels bills, cancels the old remote orders, creates new
 * orders, binds the customer, calculates points, applies the discounts natively and then
 * publishes. Execute takes a lease keyed by the group root and per-order locks. It then resumes
 * the unfinished intent or captures a new one, and hands it to Continue. Continue saves the intent
 * before and after each external call, so a restart either skips finished stages or refuses to
 * repeat a dispatch whose outcome was never recorded. Registered Execution objects, one table per
 * storage instance plus one per async flow, let Classify tell a live attempt from an interrupted
 * one. They also let RequireExecutor abort when the storage, the generation or a captured epoch
 * changes. Store and RestoreMappings write the order mappings back into storage under the same
 * checks.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Every failure path throws with one of a few fixed user-facing messages. Callers recognise a
    /// cancelled attempt by the OperationCanceledException type.
    /// </summary>
    internal static class CheckinCustomerRebind
    {
        /// <summary>
        /// Results of Classify. Live and Interrupted are only returned for intents owned by this
        /// terminal.
        /// </summary>
        internal enum AttemptState { None, Completed, Unknown, Foreign, Live, Interrupted }
        /// <summary>
        /// Maps each storage instance to its running executions, keyed by intent generation.
        /// Classify and Track look up the table for the current SyleLor.Storage, so executions
        /// registered against a replaced storage instance are not found.
        /// </summary>
        private static readonly ConditionalWeakTable<ListStorage<SwipData>, ConcurrentDictionary<Guid, Execution>> Executors =
            new ConditionalWeakTable<ListStorage<SwipData>, ConcurrentDictionary<Guid, Execution>>();
        /// <summary>
        /// The execution running in the current async flow. Nested executions chain through
        /// Previous, and Dispose restores the outer one.
        /// </summary>
        private static readonly AsyncLocal<Execution> Executing = new AsyncLocal<Execution>();
        /// <summary>
        /// Created only by Track and disposed in Execute's finally block. While registered and
        /// Active, Classify reports its generation as Live.
        /// </summary>
        private sealed class Execution : IDisposable
        {
            /// <summary>
            /// The storage instance current at construction. RequireExecutor and
            /// AdvanceExecutorEpoch compare it by reference with SyleLor.Storage and abort if the
            /// storage was swapped.
            /// </summary>
            internal readonly ListStorage<SwipData> Owner;
            internal readonly CheckinRebindIntent Intent;
            internal readonly Execution Previous;
            /// <summary>
            /// One captured epoch per distinct native order id of the intent. RequireExecutor
            /// requires every epoch to still be Current, and AdvanceExecutorEpoch replaces an entry
            /// after the execution itself has moved it forward.
            /// </summary>
            internal readonly ConcurrentDictionary<Guid, OrdinaryCheckinReentry.CapturedEpoch> Epochs;
            /// <summary>
            /// Cleared by Dispose with Volatile.Write. Other threads read it through Volatile.Read
            /// in Classify, RequireExecutor and AdvanceExecutorEpoch.
            /// </summary>
            internal bool Active = true;
            internal Execution(CheckinRebindIntent intent)
            {
                Owner = SyleLor.Storage;
                Intent = intent;
                Previous = Executing.Value;
                // Distinct is required because ToDictionary throws on a duplicate key when two
                // parts share a native id.
                Epochs = new ConcurrentDictionary<Guid, OrdinaryCheckinReentry.CapturedEpoch>(
                    intent.Parts.Select(x => x.NativeId).Distinct().ToDictionary(x => x, x => OrdinaryCheckinReentry.CapturedEpoch.CaptureExecutor(Owner, x)));
                // If any epoch could not be captured, construction fails, so Track never registers
                // the execution or changes Executing.
                if (Epochs.Values.Any(x => x == null))
                    throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            }
            /// <summary>
            /// Marks the execution inactive first, so concurrent checks fail even before it is
            /// unregistered. Removing through ICollection of KeyValuePair removes the entry only
            /// when the value is this instance, so another execution registered under the same
            /// generation stays in place.
            /// </summary>
            public void Dispose()
            {
                Volatile.Write(ref Active, false);
                ((System.Collections.Generic.ICollection<System.Collections.Generic.KeyValuePair<Guid, Execution>>)Executors.GetOrCreateValue(Owner))
                    .Remove(new System.Collections.Generic.KeyValuePair<Guid, Execution>(Intent.Generation, this));
                Executing.Value = Previous;
            }
        }
        /// <summary>
        /// The checks run in a fixed order: a missing intent gives None, then a completed one gives
        /// Completed, then an empty owner or terminal id gives Unknown, then a different owner
        /// gives Foreign. For a local intent, the result is Live only if its generation is
        /// registered for the current storage and still Active. An execution that is registered but
        /// disposed, or not registered at all, gives Interrupted.
        /// </summary>
        internal static AttemptState Classify(CheckinRebindIntent intent, Guid localTerminal)
        {
            if (intent == null) return AttemptState.None;
            if (intent.Completed) return AttemptState.Completed;
            if (intent.Owner == Guid.Empty || localTerminal == Guid.Empty) return AttemptState.Unknown;
            if (intent.Owner != localTerminal) return AttemptState.Foreign;
            Execution execution;
            return Executors.GetOrCreateValue(SyleLor.Storage).TryGetValue(intent.Generation, out execution) && Volatile.Read(ref execution.Active)
                ? AttemptState.Live : AttemptState.Interrupted;
        }
        /// <summary>
        /// Registration fails when the same generation is already registered for this storage, for
        /// example when a second run of the same intent starts. In that case the method throws
        /// before Executing is changed.
        /// </summary>
        private static IDisposable Track(CheckinRebindIntent intent)
        {
            var execution = new Execution(intent);
            if (!Executors.GetOrCreateValue(execution.Owner).TryAdd(intent.Generation, execution))
                throw new OperationCanceledException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            Executing.Value = execution;
            return execution;
        }
        /// <summary>
        /// Does nothing outside a tracked execution. Inside one, it throws when the execution was
        /// disposed, the storage changed, a given intent has a different generation, or any
        /// captured epoch is no longer current. Continue calls it on both sides of every external
        /// effect.
        /// </summary>
        internal static void RequireExecutor(CheckinRebindIntent intent = null)
        {
            var execution = Executing.Value;
            if (execution == null) return;
            if (!Volatile.Read(ref execution.Active) || !ReferenceEquals(execution.Owner, SyleLor.Storage)
                || (intent != null && intent.Generation != execution.Intent.Generation)
                || execution.Epochs.Values.Any(x => !x.Current))
            {
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            }
        }
        /// <summary>
        /// Works like a compare-and-swap on the captured epoch. The stored epoch for id must still
        /// hold previous, and a fresh capture must read exactly next and be current. Example: if A
        /// was captured and the caller moves A to B, a recapture reading B is stored, while a
        /// recapture reading anything else throws.
        /// </summary>
        internal static void AdvanceExecutorEpoch(CheckinRebindIntent intent, Guid id, Guid previous, Guid next)
        {
            var execution = Executing.Value;
            if (execution == null) return;
            OrdinaryCheckinReentry.CapturedEpoch expected;
            if (!Volatile.Read(ref execution.Active) || !ReferenceEquals(execution.Owner, SyleLor.Storage)
                || execution.Intent.Generation != intent.Generation || !execution.Epochs.TryGetValue(id, out expected) || expected.Value != previous)
            {
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            }
            var captured = OrdinaryCheckinReentry.CapturedEpoch.Capture(execution.Owner, id, false);
            if (captured == null || captured.Value != next || !captured.Current)
                throw new OperationCanceledException("Новая попытка SelnoRen отменена. Можно продолжить работу с чеком без SelnoRen.");
            execution.Epochs[id] = captured;
        }
        /// <summary>
        /// Entry point without a recovery, which means the whole group is captured.
        /// </summary>
        internal static bool TryExecute(SyleLor plugin, global::Brarovo.Front.Api.Data.Orders.IOrder order, IOperationService operations,
            global::Brarovo.Front.Api.UI.IViewManager view, CheckinRebindIntent observed = null, bool hasObservation = false)
        {
            return Execute(plugin, order, operations, view, null, observed, hasObservation);
        }
        /// <summary>
        /// The recovery must exist and must have selected this very order. Otherwise the method
        /// throws before any journal access.
        /// </summary>
        internal static bool TryExecuteRecovered(SyleLor plugin, global::Brarovo.Front.Api.Data.Orders.IOrder order, IOperationService operations,
            global::Brarovo.Front.Api.UI.IViewManager view, RecoveredSplitRebind recovery,
            CheckinRebindIntent observed = null, bool hasObservation = false)
        {
            if (recovery == null || order == null || order.Id != recovery.Selected)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            return Execute(plugin, order, operations, view, recovery, observed, hasObservation);
        }
        /// <summary>
        /// An unfinished journal entry is resumed with the members it started with; otherwise the
        /// group is captured fresh and the cashier confirms and names the customer. False means
        /// there is nothing to rebind. A recovery captures only its selected order and runs inside
        /// its flight. With an observation, the journal must still hold the generation the caller
        /// saw at entry.
        /// </summary>
        private static bool Execute(SyleLor plugin, global::Brarovo.Front.Api.Data.Orders.IOrder order, IOperationService operations,
            global::Brarovo.Front.Api.UI.IViewManager view, RecoveredSplitRebind recovery, CheckinRebindIntent observed, bool hasObservation)
        {
            // Declared outside the try block so the first catch filter can hand the attempt to
            // DeferFailedAttempt. It stays null when the failure happens before an intent is
            // chosen.
            CheckinRebindIntent latest = null;
            try
            {
                var journal = CheckinRebindJournal.Current;
                var intent = journal.Find(order.Id);
                // The stored mapping for the order. It is only consulted when no unfinished intent
                // exists.
                var current = SyleLor.Storage.GetData(order.Id);
                // With no live intent, the order must already carry a manual, POS-side loyalty
                // calculation, and must not be waiting on a single check-in discount.
                if (intent == null || (intent.Completed && intent.CompletionObserved))
                {
                    if (current?.single_checkin_discount_pending == true) return false;
                    if (current?.manual_response == null || !current.manual || !current.posOrder) return false;
                }
                // The unfinished intent, or a fresh capture. At this point it is used only to
                // decide which orders to lock, and it is reread once the locks are held.
                var local = intent != null && (!intent.Completed || !intent.CompletionObserved)
                    ? intent : CheckinRebindGroups.Capture(order.Id, recovery);
                if (local == null) return false;
                // One run per group: the lease is keyed by the root order.
                using var globalLease = journal.Lease(local.RootId);
                var orderLocks = new System.Collections.Generic.List<IDisposable>();
                IDisposable flight = null, execution = null;
                try
                {
                    // Locks are taken in ascending id order, with the root included and duplicates
                    // removed. Concurrent runs that share orders therefore acquire them in the
                    // same order. The finally block releases them in reverse.
                    foreach (var id in local.Parts.Select(x => x.NativeId).Concat(new[] { local.RootId }).Distinct().OrderBy(x => x))
                        orderLocks.Add(OrderLocks.Enter(id));
                    // Re-read under the locks; another run may have created or advanced an intent.
                    intent = journal.Find(order.Id);
                    // The generations are compared as nullable values: if neither the caller nor
                    // the journal had an intent, the check passes. If exactly one of them had an
                    // intent, or the generations differ, the run stops.
                    if (hasObservation && intent?.Generation != observed?.Generation)
                        throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    if (intent != null && (!intent.Completed || !intent.CompletionObserved))
                    {
                        // Assigned before any check that can throw, so the catch filters see the
                        // resumed attempt.
                        latest = intent;
                        // A resumed intent must cover exactly the locked orders.
                        if (!local.Parts.Select(x => x.NativeId).OrderBy(x => x).SequenceEqual(latest.Parts.Select(x => x.NativeId).OrderBy(x => x)))
                            throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                        // Only the observation flag is missing; nothing is re-sent.
                        if (latest.Completed)
                        {
                            // The intent finished earlier but the observation flag was never
                            // saved. Saving the flag is enough, and the run reports success.
                            latest.CompletionObserved = true;
                            journal.Save(latest);
                            Trace(latest, "completed-recovery", "ready", false);
                            return true;
                        }
                        // Applied only to resumed intents, before any resume guard below.
                        journal.EnsureMembers(latest);
                        // A dispatched bind or calculation with no recorded outcome is not repeated.
                        if ((latest.BindStarted && !latest.Bound) || (latest.CalculationStarted && !latest.Calculated))
                            throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                        // The flight is opened before Track. The finally block disposes the
                        // execution, then the flight, then the locks.
                        flight = recovery?.OpenFlight(latest);
                        RestoreMappings(latest);
                        CheckinRebindGroups.ValidateCurrent(latest);
                        // Registered only after the mappings are restored and the group has been
                        // validated.
                        execution = Track(latest);
                    }
                    else
                    {
                        // Captured again under the locks, so the member set and root reflect the
                        // locked state.
                        latest = CheckinRebindGroups.Capture(order.Id, recovery)
                            ?? throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                        // A different root or member set means the group changed while the locks
                        // were being taken.
                        if (latest.RootId != local.RootId
                            || !latest.Parts.Select(x => x.NativeId).OrderBy(x => x).SequenceEqual(local.Parts.Select(x => x.NativeId).OrderBy(x => x)))
                            throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                        // Declining writes nothing and counts as handled, so the method returns
                        // true with only a trace.
                        if (!view.ShowYesNoPopup("SelnoRen",
                            "Текущий расчёт лояльности SelnoRen будет отменён во всех связанных чеках. Для выбранного покупателя будет выполнен новый расчёт. Продолжить?",
                            "Продолжить", "Отмена"))
                        {
                            Trace(latest, "consent", "declined", false);
                            return true;
                        }
                        Trace(latest, "consent", "accepted", false);
                        // Reads the customer identity through the view, after consent has been
                        // given.
                        var identity = CheckinRebindIdentity.Read(view);
                        // Validated again after the popups, which may have taken any time.
                        CheckinRebindGroups.ValidateCurrent(latest);
                        // A recovery revalidates the restored pair it was captured from.
                        var restored = recovery?.Require();
                        foreach (var part in latest.Parts)
                            CheckinRebindGroups.ValidateOld(restored?.Single(x => x.orderId == part.NativeId) ?? SyleLor.Storage.GetData(part.NativeId), recovery);
                        latest.Wallet = identity.Wallet; latest.Phone = identity.Phone;
                        if (recovery != null) { latest.RecoveredCashierId = recovery.Selected; latest.RecoveredDiscountType = recovery.DiscountType; }
                        flight = recovery?.OpenFlight(latest);
                        // RebindBegin is passed the intent and the journal, and runs before the
                        // execution is registered.
                        SyleLor.RebindBegin(latest, journal);
                        // Tracked before IntentStarted, which advances the executor epochs.
                        execution = Track(latest);
                        OrdinaryCheckinReentry.IntentStarted(latest);
                        Trace(latest, "intent", "saved", false);
                        FaultPoints.Hit("rebind.intent-saved");
                    }
                    // The basket evidence is built from the intent as it stands now. Continue
                    // compares every later validation against it.
                    Continue(latest, journal, operations, view, new CheckinRebindBasketEvidence(latest));
                    return true;
                }
                finally
                {
                    execution?.Dispose();
                    flight?.Dispose();
                    for (var i = orderLocks.Count - 1; i >= 0; i--) orderLocks[i].Dispose();
                }
            }
            // Inside an explicit re-entry the failed attempt is handed back to its permit.
            catch (Exception) when (OrdinaryCheckinReentry.DeferFailedAttempt(latest) is { } ended)
            {
                throw ended;
            }
            catch (Exception exception) when (view != null
                && !(exception is global::Brarovo.Front.Api.Exceptions.PaymentActionCancelledException)
                && !OrdinaryCheckinReentry.Stale(order.Id)
                && !CashierFreedom.IsDetached(order.Id))
            {
                // The chooser is passed -1 as its preselection argument.
                var choice = view.ShowChooserPopup(
                    "SelnoRen — Отменить применение SelnoRen",
                    new[] { "Отменить расчёт SelnoRen / продолжить без SelnoRen", "Вернуться к заказу" },
                    -1, global::Brarovo.Front.Api.UI.ButtonWidth.WIDER);
                // Any choice other than the first button rethrows the original exception.
                if (choice != 0) throw;
                // Exit reports whether the discount was fully removed. The message chosen depends
                // on that result, but both outcomes count as handled.
                var detached = CashierFreedom.Exit(order.Id, operations);
                view.ShowOkPopup("SelnoRen", detached
                    ? "Расчёт SelnoRen удалён. Можно продолжить работу с чеком или применить SelnoRen заново."
                    : "Чек отвязан от SelnoRen. Не удалось полностью убрать скидку SelnoRen: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.", null);
                return true;
            }
        }
        /// <summary>
        /// Each stage is guarded by flags saved on the intent and its parts. A resumed intent skips
        /// finished stages, while a stage marked started but not confirmed throws instead of being
        /// dispatched again.
        /// </summary>
        private static void Continue(CheckinRebindIntent intent, CheckinRebindJournal journal,
            IOperationService operations, global::Brarovo.Front.Api.UI.IViewManager view,
            CheckinRebindBasketEvidence evidence)
        {
            // A resumed run re-checks the executor and the group before doing anything.
            RequireExecutor(intent); CheckinRebindGroups.ValidateCurrent(intent, evidence);
            foreach (var part in intent.Parts)
            {
                var current = operations.GetOrderById(part.NativeId);
                // Orders still in Bill status have their bill cancelled through the SDK. The stage
                // is saved before the dispatch so a restart knows the call may have been made.
                if (current.Status == global::Brarovo.Front.Api.Data.Orders.OrderStatus.Bill)
                {
                    intent.Stage = "BillCancelPending";
                    journal.Save(intent);
                    Trace(intent, "bill-cancel", "sdk-dispatch", false);
                    using (RecoveredSplitRebind.EnterNativeEdit(intent))
                    {
                        RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                        operations.CancelBill(current, operations.GetDefaultCredentials());
                        RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                    }
                    // The cancellation counts only if the order reads back as New afterwards.
                    if (operations.GetOrderById(part.NativeId).Status != global::Brarovo.Front.Api.Data.Orders.OrderStatus.New)
                        throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    part.BillCanceled = true;
                    journal.Save(intent);
                    FaultPoints.Hit("rebind.bill-canceled");
                }
            }
            CheckinRebindGroups.ValidateCurrent(intent, evidence);
            foreach (var part in intent.Parts)
            {
                CheckinRebindGroups.ValidateCurrent(intent, evidence);
                // Returns null when the journal has no cancel record for the old order, and the
                // confirmed record when exactly one matching record exists.
                var receipt = CancelEvidence(part);
                if (receipt == null)
                {
                    // A part already marked cancelled must have its confirming record, so a
                    // missing one means the journal state is inconsistent.
                    if (part.Canceled) throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    intent.Stage = "OldCancelPending";
                    part.CancelStarted = true;
                    journal.Save(intent);
                    Trace(intent, "cancel", "dispatch", null);
                    RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                    // When the reentry path does not handle the cancellation, the old order is
                    // closed directly with a zero amount.
                    if (!OrdinaryCheckinReentry.CancelOld(intent, part))
                        SmartWalletClient.ConfirmPosClosed(part.Old.pos, part.Old.order.Id, 0m, null, false, null);
                    // Evidence must exist once the dispatch returns, otherwise the run stops
                    // without marking the part.
                    receipt = CancelEvidence(part) ?? throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                }
                if (!part.Canceled)
                {
                    part.Canceled = true; part.CancelReceipt = CheckinRebindJournal.Copy(receipt); journal.Save(intent);
                    Trace(intent, "cancel", "confirmed", false); FaultPoints.Hit("rebind.cancel-confirmed");
                }
            }
            // Creation starts only when every part is cancelled and holds a copied receipt.
            if (intent.Parts.Any(x => !x.Canceled || x.CancelReceipt == null)) throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            foreach (var part in intent.Parts)
            {
                // Already-created parts are skipped, so a resumed run creates only the missing
                // orders.
                if (part.Created) continue;
                CheckinRebindGroups.ValidateCurrent(intent, evidence);
                intent.Stage = "NewCreatePending"; part.CreateStarted = true; journal.Save(intent);
                RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                var created = SmartWalletClient.CreateRebindOrder(intent, part);
                // The new remote id must not match any old order or any order already created for
                // this intent. Without this check, two parts could map to one remote order.
                if (intent.Parts.Any(x => x.Old.order.Id == created.Id || x.Next?.order?.Id == created.Id))
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                // Next is saved in the journal before it is written to storage. A restart after
                // the save restores it through RestoreMappings.
                part.Next = NewMapping(intent, part, created); part.Created = true; journal.Save(intent);
                Store(CheckinRebindJournal.Copy(part.Next)); SmartWalletClient.CompleteRebindCreate(intent, part);
                Trace(intent, "create", "confirmed", false); FaultPoints.Hit("rebind.create-confirmed");
            }
            // Brings storage in line with every Old or Next mapping before the bind.
            RestoreMappings(intent);
            if (!intent.Bound)
            {
                // A bind that was dispatched but never confirmed cannot be classified safely, so
                // the run stops.
                if (intent.BindStarted) throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                CheckinRebindGroups.ValidateCurrent(intent, evidence);
                using (CheckinExternalNet.OpenRebindGroup(intent))
                {
                    intent.Stage = "BindStarted"; intent.BindStarted = true; journal.Save(intent);
                    Trace(intent, "bind", "dispatch", null);
                    RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                    string error;
                    // A single part binds its new order directly. A group binds through the server
                    // group reference, and Nullable.Value throws if that reference is missing. A
                    // null group result leaves responses null, and Accept then rejects it.
                    SmartWallet.SetWriteoffResponse[] responses = intent.Parts.Count == 1
                        ? new[] { SmartWalletClient.BindCustomer(intent.Parts[0].Next.order.Id, intent.Wallet, intent.Phone, intent.Parts[0].Next.pos, null, out error) }
                        : ServerGroupCalculationClient.Bind(global::Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Host, global::Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Port,
                            SyleLor.GetSwipClientByPos(intent.Parts[0].Old.pos), intent.ServerGroupRef.Value, intent.Wallet, intent.Phone, out error, null)?.orders?.ToArray();
                    // On the single path, error comes from BindCustomer. On the group path, it
                    // comes from the Bind call.
                    if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    Accept(intent, responses); intent.Bound = true; intent.Stage = "BindConfirmed"; journal.Save(intent);
                    RestoreMappings(intent); Trace(intent, "bind", "confirmed", true); FaultPoints.Hit("rebind.bind-confirmed");
                }
            }
            // The balance is saved before the points dialog, so a failure in the dialog keeps the
            // fetched balance for the next attempt.
            if (!intent.Points.HasValue)
            {
                RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                string error; intent.Balance = SmartWalletClient.GetCustomerInfo(intent.Wallet, intent.Phone, intent.Parts[0].Old.pos, out error);
                foreach (var part in intent.Parts) part.Next.balance_response = intent.Balance;
                journal.Save(intent);
                intent.Points = CheckinRebindIdentity.Points(view, intent); journal.Save(intent);
            }
            var points = intent.Points.Value;
            if (!intent.Calculated)
            {
                if (intent.CalculationStarted) throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                CheckinRebindGroups.ValidateCurrent(intent, evidence);
                using (CheckinExternalNet.OpenRebindGroup(intent))
                {
                // A single order with zero points needs no calculation request. It still gets
                // write set to 0 and is marked Calculated below.
                if (intent.Parts.Count > 1 || points > 0)
                {
                    intent.CalculationStarted = true; intent.Stage = "CalculationStarted"; journal.Save(intent);
                    Trace(intent, "points", "dispatch", null);
                    RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                    // Initialised because only the single-order path assigns it. The group path
                    // reports failure through a null result, which Accept rejects.
                    string error = null;
                    var responses = intent.Parts.Count == 1
                        ? new[] { SmartWalletClient.SetWriteOiffAmount(intent.Parts[0].Next.order.Id, points, intent.Parts[0].Next.pos,
                            out error, intent.Parts[0].Next.checkin_modifier_quantity, false, null) }
                        : ServerGroupCalculationClient.Calculate(global::Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Host, global::Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Port,
                            SyleLor.GetSwipClientByPos(intent.Parts[0].Next.pos), intent.ServerGroupRef.Value.ToString(), points, null)?.orders?.ToArray();
                    if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                    Accept(intent, responses);
                }
                foreach (var part in intent.Parts) part.Next.write = points;
                intent.Calculated = true; intent.Stage = "CalculationConfirmed"; journal.Save(intent);
                RestoreMappings(intent); Trace(intent, "points", "confirmed", intent.Parts.Count > 1 || points > 0);
                FaultPoints.Hit("rebind.points-confirmed");
                }
            }
            CheckinRebindGroups.ValidateCurrent(intent, evidence);
            using (var group = CheckinExternalNet.OpenRebindGroup(intent))
            {
            // The vectors are validated once, inside the group scope, before any native discount
            // is applied.
            SyleLor.RebindValidateVectors(intent);
            intent.Stage = "NativeApplyPending"; journal.Save(intent); RestoreMappings(intent);
            foreach (var part in intent.Parts)
            {
                CheckinRebindGroups.ValidateCurrent(intent, evidence);
                using (CheckinPrepaymentDetach.Publish(part.NativeId))
                using (RecoveredSplitRebind.EnterNativeEdit(intent))
                using (SyleLor.OpenRecoveredRebindNativeEffect(intent, part.NativeId, operations))
                {
                    RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                    Trace(intent, "discount", "sdk-apply-and-readback", false);
                    // A scoped order first tries the external apply. If the order is not scoped,
                    // or that apply returns false, RebindApplyPart applies the discount instead.
                    if (!CheckinExternalNet.IsScoped(part.NativeId)
                        || !CheckinExternalNet.TryApplyDiscount(operations.GetOrderById(part.NativeId), operations, SyleLor.Storage.GetData(part.NativeId)))
                        SyleLor.RebindApplyPart(intent, part, operations);
                    RequireExecutor(intent); RecoveredSplitRebind.RequireCurrent(intent);
                    // Scoped orders are read back and checked against the stored mapping after the
                    // apply.
                    if (CheckinExternalNet.IsScoped(part.NativeId))
                        CheckinExternalNet.ValidateApplied(operations.GetOrderById(part.NativeId), SyleLor.Storage.GetData(part.NativeId), "rebind-native-applied");
                    // Next is replaced with what storage now holds, so later stages publish the
                    // mapping as it was actually applied.
                    part.Next = CheckinRebindJournal.Copy(SyleLor.Storage.GetData(part.NativeId)); part.Applied = true;
                    journal.Save(intent); FaultPoints.Hit("rebind.native-applied");
                }
            }
            intent.NativeVerified = true; intent.Stage = "PublishPending"; journal.Save(intent);
            // ArchivePrior runs once NativeVerified has been saved, and before the prebill is
            // published.
            journal.ArchivePrior(intent); SyleLor.RebindPublishPrebill(intent);
            foreach (var part in intent.Parts)
            {
                part.Next.split_preparation_pending = false; part.Next.single_checkin_discount_pending = false;
                // When a group has no old prebill, each part is marked split-ready with its
                // verified server discount. The cast through object throws InvalidCastException if
                // manual_response holds any other type.
                if (intent.Parts.Count > 1 && intent.OldPrebill == null)
                {
                    part.Next.split_calculation_ready = true;
                    part.Next.split_server_discount = ((ServerLoyaltyCalculation)(object)part.Next.manual_response).VerifiedDiscount();
                }
                Store(CheckinRebindJournal.Copy(part.Next));
            }
            // Published is saved only after the native links have been restored.
            SyleLor.RebindRestoreNativeLinks(intent); intent.Published = true; journal.Save(intent);
            // Records the freshly published state, so the final validation below compares against
            // it.
            evidence.CaptureFreshPublished(intent);
            Trace(intent, "generation", "published", false); FaultPoints.Hit("rebind.group-published");
            CheckinRebindGroups.ValidateCurrent(intent, evidence);
            // Completed is saved before CompletionObserved. If a crash happens between the two
            // saves, Execute later finishes the attempt by setting the flag alone.
            intent.Completed = true; intent.Stage = "Completed"; journal.Save(intent);
            FaultPoints.Hit("rebind.completed");
            intent.CompletionObserved = true; journal.Save(intent);
            Trace(intent, "completed", "ready", false);
            }
        }

        /// <summary>
        /// Rebuilds the expected final cancel operation for the old order and reads that order's
        /// journal. An empty journal gives null. Anything else must be exactly one confirmed cancel
        /// record with HTTP 204, a zero amount and matching key, payload hash, API, scope and
        /// order. Otherwise the method throws, and it also throws if the part never recorded
        /// CancelStarted.
        /// </summary>
        internal static OperationRecord CancelEvidence(CheckinRebindPart part)
        {
            var context = BraratroFinancialModule.Create(null);
            var route = context.Gateway.Route(part.Old.pos);
            // The route for the old POS must hash to the value saved on the part. A changed route
            // makes the stored evidence unusable.
            if (CheckinRebindGroups.RouteHash(part.Old.pos) != part.RouteHash)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var request = new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel, context.Gateway.Protocol(route, System.Threading.CancellationToken.None).Scope,
                part.Old.order.Id, "final", 0m);
            using (var session = context.Journal.Open(request.OrderKey))
            {
                var records = session.Read();
                if (records.Count == 0) return null;
                var record = records.SingleOrDefault(x => x.Key == request.Key);
                if (!part.CancelStarted || records.Count != 1 || record == null || record.State != OperationState.Confirmed
                    || record.Kind != OperationKind.Cancel || record.HttpStatus != 204 || record.PayloadHash != request.PayloadHash
                    || record.Api != request.Api || record.Scope != request.Scope || record.OrderId != request.OrderId || record.Amount != 0m)
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                return record;
            }
        }
        /// <summary>
        /// The new mapping keeps the old mapping's order links and split state. It takes the phone
        /// and wallet from the intent, leaves client empty, and reads full_sum from the current
        /// native order. split_preparation_pending is set only for groups.
        /// </summary>
        private static SwipData NewMapping(CheckinRebindIntent intent, CheckinRebindPart part, SmartWallet.Order order) => new SwipData
        {
            orderId = part.NativeId,
            order = order,
            status = OrderStatusEnum.NEW,
            phone = intent.Phone,
            wallet_id = intent.Wallet,
            client = Guid.Empty,
            manual = true,
            posOrder = true,
            braratro_waiter = true,
            is_order_edit_screen = true,
            fastfood = part.Old.fastfood,
            pos = part.Old.pos,
            item_string = JsonConvert.SerializeObject(part.Request.Purchases),
            parentOrderId = part.Old.parentOrderId,
            prebill_root = part.Old.prebill_root,
            multi_merchant_pre_created = part.Old.multi_merchant_pre_created,
            checkin_modifier_quantity = part.Old.checkin_modifier_quantity,
            checkin_external_net = CheckinExternalNet.DeriveSuccessor(intent, part, order),
            single_checkin_positional = part.Old.single_checkin_positional,
            split_parent_snapshot = CheckinRebindJournal.Copy<SwipData>(part.Old.split_parent_snapshot),
            split_expected_prepayment = part.Old.split_expected_prepayment,
            split_transfer_attempted = part.Old.split_transfer_attempted,
            split_preparation_pending = intent.Parts.Count > 1,
            full_sum = PluginContext.Operations.GetOrderById(part.NativeId).FullSum
        };
        /// <summary>
        /// The check requires one non-null response per part, with distinct ids, each matching some
        /// part's new order. Otherwise the method throws before any part is changed.
        /// </summary>
        private static void Accept(CheckinRebindIntent intent, SmartWallet.SetWriteoffResponse[] responses)
        {
            if (responses == null || responses.Length != intent.Parts.Count || responses.Any(x => x == null)
                || responses.Select(x => x.id).Distinct().Count() != responses.Length
                || responses.Any(x => !intent.Parts.Any(p => p.Next.order.Id == x.id)))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            foreach (var part in intent.Parts)
            {
                var response = responses.Single(x => x.id == part.Next.order.Id);
                // Each response must repeat the requested original total, and its total must lie
                // between 0 and that original. Example: with an original of 1000, a total of 850
                // is accepted and 1050 is rejected.
                if (response.totalOriginal != part.Request.TotalOriginal || response.total < 0 || response.total > response.totalOriginal)
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            foreach (var part in intent.Parts)
            {
                var mapped = SyleLor.Storage.GetData(part.NativeId);
                // For a single part already stored with the new order, Next is refreshed from
                // storage before the response is attached.
                if (mapped?.order?.Id == part.Next.order.Id && intent.Parts.Count == 1) part.Next = CheckinRebindJournal.Copy(mapped);
                part.Next.manual_response = responses.Single(x => x.id == part.Next.order.Id);
            }
        }
        /// <summary>
        /// Re-checks the executor and the recovery store permission, then runs the reentry hook. It
        /// checks the permission again inside the publish scope, then replaces the mapping and
        /// syncs it.
        /// </summary>
        internal static void Store(SwipData data)
        {
            RequireExecutor();
            RecoveredSplitRebind.RequireStore(data.orderId);
            OrdinaryCheckinReentry.BeforeStore(data);
            using (CheckinPrepaymentDetach.Publish(data.orderId))
            {
                RecoveredSplitRebind.RequireStore(data.orderId);
                SyleLor.Storage.RemoveData(data.orderId);
                SyleLor.Storage.AddData(data, true);
                SyleLor.Storage.SaveAndSync(data.orderId);
            }
        }
        /// <summary>
        /// Refuses to touch any stored mapping that shows a payment, a pending or unknown outcome,
        /// a remote replica, or an order that is neither the part's old nor its new order. Created
        /// parts are rewritten from Next each time. Parts that were not created are written from
        /// Old only when storage has nothing for them.
        /// </summary>
        private static void RestoreMappings(CheckinRebindIntent intent)
        {
            foreach (var part in intent.Parts)
            {
                var stored = SyleLor.Storage.GetData(part.NativeId);
                if (stored != null && (stored.remote_replica || stored.financial_operation_pending || stored.close_outcome_unknown
                    || stored.loyalty_outcome_unknown || stored.status == OrderStatusEnum.PAID
                    || stored.status == OrderStatusEnum.PAID_NOT_CLOSED
                    || stored.close_confirmed_amount.GetValueOrDefault() > 0m || stored.order?.paid > 0m
                    || (stored.order?.Id != part.Old.order.Id && stored.order?.Id != part.Next?.order?.Id)))
                    throw new InvalidOperationException("SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                if (part.Created) { Store(CheckinRebindJournal.Copy(part.Next)); SmartWalletClient.CompleteRebindCreate(intent, part); }
                else if (stored == null) Store(CheckinRebindJournal.Copy(part.Old));
            }
            SyleLor.RebindRestoreNativeLinks(intent);
        }
        /// <summary>
        /// The generation is hashed and cut to 12 characters before logging. A null sent value is
        /// logged as unknown.
        /// </summary>
        internal static void Trace(CheckinRebindIntent intent, string stage, string decision, bool? sent)
        {
            SafeLog.Info("SELNOREN-REBIND operation=" + AtomicJsonFile.Hash(intent.Generation.ToString("N")).Substring(0, 12)
                + " stage=" + stage + " decision=" + decision + " members=" + intent.Parts.Count
                + " requestSent=" + (sent.HasValue ? (sent.Value ? "true" : "false") : "unknown"));
        }
    }
}
