/*
 * Handles the host's order events around the wallet payment: checks before a bill is printed,
 * follows a native split of an order by cash registers, reverses the wallet order on storno, and
 * closes or deletes the remote wallet order. Each handler checks recovery and detach state first,
 * then does its work under OrderLocks for that order id. The stored SwipData, keyed by host order
 * id, is shared by all of them. The static split maps (SplittedOrders, SplittedChildOrders,
 * SplitWorkers and others) are shared too. ReleaseFailedCheckinSplit needs two calls in order: one
 * with reserve set to claim and validate, then one without it to release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Host;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Плагин оплаты через SWIP
    /// </summary>
    public partial class SyleLor : IFrontPlugin
    {
        // ВАЛИДАЦИЯ-ПРЕДОПЛАТА: проверка перед печатью привязанного к покупателю чека.
        private void BeforeOrderBill(ValueTuple<IOrder, IUser, IOperationService, IViewManager> ctx)
        {
            // The using statement's body is the whole try with its outer catch blocks, so the
            // reentry scope stays open until those handlers have finished.
            using (Host.OrdinaryCheckinReentry.Observe(ctx.Item1.Id))
            try
            {
                // A true result means the rebind state was just reconciled, and the EnsureReady
                // call under the lock is then skipped.
                var newlyReconciled = CheckinRebindGuard.BeforeNativeEntry(ctx.Item1.Id, "before-bill");
                // The recovered split state can end the check early: NativeOnly returns so the
                // host bills natively, Protected cancels billing, and NeedsSelectedExit first
                // offers a pending exit.
                var recoveredSplit = ObserveRecoveredSplitPayment(ctx.Item1.Id, ctx.Item3, null, ctx.Item1, false, false, false);
                if (recoveredSplit == RecoveredSplitPayment.NativeOnly) return;
                if (recoveredSplit == RecoveredSplitPayment.Protected) throw new OperationCanceledException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                if (recoveredSplit == RecoveredSplitPayment.NeedsSelectedExit) {
                    // Billing continues only if the exit offer succeeds; otherwise billing is
                    // cancelled with the same message as the Protected case.
                    if (OfferRecoveredPendingExit(ctx.Item1, ctx.Item3, ctx.Item4, null, true)) return;
                    throw new OperationCanceledException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                }
                // This first capture is passed false, while the detached branch below captures
                // again with true. The value is kept for the catch blocks, which use it to pick
                // the exit path.
                var twoPosCheckin = CaptureTwoPosCheckinPrebill(ctx.Item1, false);
                bool detached = CheckinPrepaymentDetach.IsDetached(ctx.Item1.Id);
                if (!detached && twoPosCheckin != null) {
                    // If the check-in basket is missing or its ServerId differs from the captured
                    // order id, the order is treated as detached when the target's local exit can
                    // be restored.
                    if (twoPosCheckin.checkin_split_basket?.ServerId != twoPosCheckin.order.Id)
                        detached = CashierFreedom.RestoreTargetLocalExit(ctx.Item1, twoPosCheckin.order.Id, ctx.Item3);
                }
                if (detached)
                {
                    // A known local calculation exit is recovered directly. Otherwise, if the
                    // second capture finds nothing, only the detached split part is cleaned up.
                    if (CashierFreedom.IsKnownLocalCalculationExit(ctx.Item1.Id))
                    {
                        RecoverTwoPosCheckinExitAtEntry(ctx.Item1, ctx.Item3, ctx.Item4, false);
                        return;
                    }
                    if (CaptureTwoPosCheckinPrebill(ctx.Item1, true) == null)
                    {
                        CashierFreedom.CleanupDetachedSplitPart(ctx.Item1.Id, ctx.Item3, true, false);
                        return;
                    }
                    RecoverTwoPosCheckinExitAtEntry(ctx.Item1, ctx.Item3, ctx.Item4, false);
                    return;
                }
                try
                {
                    // The order lock covers the readiness check, the split guard and prebill
                    // preparation, so other handlers that lock the same id wait for them.
                    using (OrderLocks.Enter(ctx.Item1.Id))
                    {
                        if (!newlyReconciled) CheckinRebindGuard.EnsureReady(ctx.Item1.Id, "before-bill");
                        // A verified sibling of a recovered split only has its payment validated
                        // and skips the split checks.
                        if (recoveredSplit == RecoveredSplitPayment.VerifiedSibling) { ValidatePrebillPayment(ctx.Item1); return; }
                        EnsureSplitPreparationReady(ctx.Item1.Id, false);
                        // The delegate maps the host's split result to a guard requirement. It
                        // rereads the order so that the decision uses current data, and any other
                        // result throws.
                        PrecheckSplitGuard.EnsureReady(() =>
                        {
                            var currentOperations = PluginContext.Operations;
                            var currentOrder = currentOperations.GetOrderById(ctx.Item1.Id);
                            var splitResult = currentOperations.NeedToSplitOrderBeforePayment(currentOrder).CheckSplitRequiredResult;
                            var storedCurrent = Storage.GetData(currentOrder.Id);
                            // When braratro needs a split because of multiple bindings, an order bound
                            // through the app is rejected before the switch. Manual, POS and
                            // anonymous orders are not rejected here.
                            if (splitResult == CheckSplitRequiredResult.SplitDueToMultipleBindings &&
                                storedCurrent?.order != null && !storedCurrent.manual && !storedCurrent.posOrder && !storedCurrent.anonimous)
                                throw new InvalidOperationException("SWiP Wallet: несколько чеков для приложения пока не поддерживаются. Обратитесь к администратору.");
                            switch (splitResult)
                            {
                                case CheckSplitRequiredResult.SplitNotNeeded: return PrecheckSplitGuard.Requirement.Disabled;
                                case CheckSplitRequiredResult.CanSplit: return PrecheckSplitGuard.Requirement.Allowed;
                                case CheckSplitRequiredResult.SplitDueToMultipleBindings: return PrecheckSplitGuard.Requirement.Required;
                                default: throw new InvalidOperationException("Не удалось определить необходимость разделения заказа в braratro.");
                            }
                        });
                        // The callback replaces twoPosCheckin, so the catch blocks below see the
                        // data produced during preparation.
                        PreparePrebill(PluginContext.Operations.GetOrderById(ctx.Item1.Id), ctx.Item3, data => twoPosCheckin = data);
                    }
                }
                catch (CheckinRebindGuard.EntryException) { throw; }
                catch (OperationCanceledException ex)
                {
                    // A successful unified reset turns any cancellation into a reset
                    // EntryException, so the outer handler shows one consistent message.
                    if (Host.UnifiedPrepaymentReset.Reset(ctx.Item1.Id, ctx.Item3, "before-bill")) throw new CheckinRebindGuard.EntryException(true, null);
                    try {
                        // Logging is wrapped in an empty catch so a logging failure cannot replace
                        // the cancellation being handled.
                        _logger.SignedWarn("SWIP-SPLIT-GUARD: billing cancelled before printing", null, "BeforeOrderBill");
                    } catch { }
                    // If the two-POS check-in exit succeeds, the method returns normally and
                    // billing goes on. If it fails, billing is cancelled with the translated
                    // message.
                    if (twoPosCheckin != null)
                    {
                        if (ExitTwoPosCheckinPrebill(twoPosCheckin, ctx.Item1, ctx.Item3, ctx.Item4)) return;
                        throw new OperationCanceledException(UiErrors.ToRussian(ex.Message));
                    }
                    if (CaptureTwoPosPrebillChildExit(ctx.Item1) != null)
                    {
                        if (ExitTwoPosPrebillChild(ctx.Item1, ctx.Item3, ctx.Item4)) return;
                        throw new OperationCanceledException(UiErrors.ToRussian(ex.Message));
                    }
                    // With no two-POS state to exit, the original cancellation is rethrown
                    // unchanged.
                    throw;
                }
                catch (Exception ex)
                {
                    if (Host.UnifiedPrepaymentReset.Reset(ctx.Item1.Id, ctx.Item3, "before-bill")) throw new CheckinRebindGuard.EntryException(true, null);
                    var message = UiErrors.ToRussian(ex.Message);
                    try
                    {
                        // Each exception in the inner chain is logged with its type, its
                        // validation diagnostic when present, and its stack trace.
                        for (Exception current = ex; current != null; current = current.InnerException)
                            SafeLog.Warn("SWIP-PREBILL-FAIL: type=" + current.GetType().FullName
                                + "; validation=" + (current is PrebillValidationException validation ? validation.Diagnostic : "none")
                                + "; stack=" + new StackTrace(current, false));
                    }
                    catch { }
                    if (twoPosCheckin != null)
                    {
                        if (ExitTwoPosCheckinPrebill(twoPosCheckin, ctx.Item1, ctx.Item3, ctx.Item4)) return;
                        throw new OperationCanceledException(message);
                    }
                    if (CaptureTwoPosPrebillChildExit(ctx.Item1) != null)
                    {
                        if (ExitTwoPosPrebillChild(ctx.Item1, ctx.Item3, ctx.Item4)) return;
                        throw new OperationCanceledException(message);
                    }
                    // The exception thrown in finally replaces any exception from the popup, so
                    // the caller always gets a cancellation that wraps the original error.
                    try { ctx.Item4.ShowErrorPopup(UiErrors.ToRussian(message)); }
                    finally { throw new OperationCanceledException(message, ex); }
                }
            }
            catch (CheckinRebindGuard.NativeOnlyExit nativeExit)
            {
                // A native-only exit ends the handler normally after the native quote is
                // validated, so billing is not cancelled.
                ValidateNativeExitQuote(ctx.Item1, nativeExit.Current, null);
            }
            catch (CheckinRebindGuard.EntryException entryFailure)
            {
                // The view manager may be null, and then only the cancellation carries the
                // message.
                ctx.Item4?.ShowErrorPopup(entryFailure.Message);
                throw new OperationCanceledException(entryFailure.Message);
            }
            catch
            {
                // Cancellations rethrown by the inner handlers also land here, so the reset is
                // tried again. A successful reset replaces the error with its notice and a generic
                // retry message.
                if (Host.UnifiedPrepaymentReset.Reset(ctx.Item1.Id, ctx.Item3, "before-bill"))
                {
                    ctx.Item4?.ShowErrorPopup(Host.UnifiedPrepaymentReset.Notice(ctx.Item1.Id));
                    throw new OperationCanceledException("Не удалось рассчитать SWiP. Нажмите Check-in ещё раз или продолжите без SWiP");
                }
                throw;
            }
        }

        /// <summary>
        /// The root id is taken from admission when both arguments are given, and from proof
        /// otherwise. Passing neither throws.
        /// </summary>
        internal static void ReleaseFailedCheckinSplit(
            FailedCheckinAttempt.FailedCheckinDetachProof proof = null, bool reserve = false, bool detached = false,
            FailedCheckinAttempt.FailedCheckinAdmissionProof admission = null)
        {
            Guid rootId;
            if (admission != null)
                rootId = admission.RootId;
            else if (proof != null)
                rootId = proof.RootId;
            else
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");

            if (reserve)
            {
                // SplitWorkers acts as a per-root claim: a second reservation for the same root
                // fails with OrderBusyException until the first is released.
                if (!SplitWorkers.TryAdd(rootId, 0))
                    throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.", null);
                if (admission != null) admission.WorkerReserved = true;
                else proof.WorkerReserved = true;
                try
                {
                    // The receipt is validated against all stored data, giving the root, child and
                    // native ids used by the checks below.
                    FailedCheckinReceipt receipt = admission != null
                        ? admission.Validate(Storage.GetAllData())
                        : proof.Validate(Storage.GetAllData());
                    HashSet<Guid> knownChildren;
                    // A non-empty receipt must match the children already known for the root
                    // exactly. For example, known {A, B} and receipt {A} throws.
                    if (SplittedOrders.TryGetValue(receipt.RootId, out knownChildren) && receipt.ChildIds.Count != 0 &&
                        !knownChildren.SetEquals(receipt.ChildIds))
                        throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                    foreach (Guid childId in receipt.ChildIds)
                    {
                        Guid ownerId;
                        // A child already recorded under a different root also stops the
                        // reservation.
                        if (SplittedChildOrders.TryGetValue(childId, out ownerId) && ownerId != receipt.RootId)
                            throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                    }
                }
                catch
                {
                    // Any validation failure gives the claim back and clears the flag, so a later
                    // attempt can reserve again.
                    SplitWorkers.TryRemove(rootId, out _);
                    if (admission != null) admission.WorkerReserved = false;
                    else proof.WorkerReserved = false;
                    throw;
                }
                return;
            }

            // The release call is accepted only if the reservation flag was set by an earlier
            // reserve call.
            if (!(admission != null ? admission.WorkerReserved : proof.WorkerReserved))
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            try
            {
                // When not detached, the only effect is releasing the claim in the finally block.
                if (!detached) return;
                FailedCheckinReceipt receipt = proof.Validate(Storage.GetAllData());
                if (receipt.RootId != rootId)
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                // Pending native ids are dropped, but children are removed only when owned by this
                // root. The root's child set is removed only when it matches the receipt exactly.
                foreach (Guid nativeId in receipt.NativeIds)
                    PendingSplitOrders.TryRemove(nativeId, out _);
                foreach (Guid childId in receipt.ChildIds)
                {
                    Guid ownerId;
                    if (SplittedChildOrders.TryGetValue(childId, out ownerId) && ownerId == receipt.RootId)
                        SplittedChildOrders.TryRemove(childId, out _);
                }
                HashSet<Guid> knownChildren;
                if (receipt.ChildIds.Count != 0 && SplittedOrders.TryGetValue(receipt.RootId, out knownChildren) &&
                    knownChildren.SetEquals(receipt.ChildIds))
                    SplittedOrders.TryRemove(receipt.RootId, out _);
                MultiBindedOrders.Remove(receipt.RootId);
                SplitHandledOrders.Remove(receipt.RootId);
                SplitCheckinOwners.TryRemove(receipt.RootId, out _);
            }
            finally
            {
                // The claim is freed on every exit, including when validation throws.
                SplitWorkers.TryRemove(rootId, out _);
                if (admission != null) admission.WorkerReserved = false;
                else proof.WorkerReserved = false;
            }
        }

        // ПУТЬ С «РАЗДЕЛИТЬ ПО КАССАМ»
        private void OrderSplittedByCashRegisters(ValueTuple<IOrder, Guid[], IUser> ctx)
        {
            // rootId starts empty so the recovery loop can filter it out if reading the order id
            // fails.
            Guid rootId = Guid.Empty;
            TwoPosPrebillSplitExitScope twoPosExit = null;
            try
            {
                rootId = ctx.Item1.Id;
                CashierFreedom.TraceNativeSplitParents(ctx.Item1.Id, ctx.Item2, PluginContext.Operations);
                // The two-POS exit scope is captured before any registration, and the catch block
                // uses it to choose between journal-based exit and per-id cleanup.
                twoPosExit = CaptureTwoPosPrebillSplitExit(ctx.Item1, ctx.Item2);
                // The accepted total is read before RegisterNativeSplit, and it is used later as
                // the expected prepayment.
                var splitAccepted = CheckinPrepaymentDetach.Snapshot(ctx.Item1.Id)?.Total;
                CheckinPrepaymentDetach.RegisterNativeSplit(ctx.Item1.Id, ctx.Item2, ctx.Item1, PluginContext.Operations);
                if (CheckinPrepaymentDetach.IsDetached(ctx.Item1.Id)) return;
                if (CheckinRebindGroups.HandleSplitNotification(ctx.Item1.Id, ctx.Item2)) return;
                // TryAdd keeps an existing child set for the root instead of overwriting it.
                SplittedOrders.TryAdd(ctx.Item1.Id, new HashSet<Guid>(ctx.Item2));
                for (int forgetIndex = 0; forgetIndex < ctx.Item2.Length; forgetIndex++) SplittedChildOrders.TryAdd(ctx.Item2[forgetIndex], ctx.Item1.Id);
                CashierFreedom.ForgetParentCopies(ctx.Item1.Id, ctx.Item2, PluginContext.Operations);

                if (AttachPrebillSplit(ctx.Item1.Id, ctx.Item2))
                    return;

                // All() is true for an empty child array, so a split with no children also stops
                // here.
                if (ctx.Item2.All(id => Storage.GetData(id)?.split_parent_snapshot != null))
                    return;
                SwipData data = Storage.GetData(ctx.Item1.Id);
                if (data == null || IsPlainPrecheck(data, ctx.Item1)) return;
                // If no detach snapshot existed, the expected prepayment is recomputed from the
                // order.
                data.split_expected_prepayment = splitAccepted ?? PrepaymentSum(ctx.Item1);

                // Addition splits, and orders not opened from the edit screen, get loyalty
                // scheduled for the split. Edit-screen orders only persist the native split.
                if (PrepareAdditionSplit(data, ctx.Item2))
                    ScheduleSplitLoyalty(ctx.Item1.Id, ctx.Item2, ctx.Item3, data);
                else if (data.is_order_edit_screen)
                    PersistNativeSplit(ctx.Item1.Id, ctx.Item2, data);
                else
                    ScheduleSplitLoyalty(ctx.Item1.Id, ctx.Item2, ctx.Item3, data);
            }
            catch (CheckinRebindGuard.EntryException recovered) when (recovered.Reset)
            {
                // A split stopped by a reset has already been handled, so it is only logged.
                SafeLog.Info("SWIP-REBIND stage=native-split decision=stopped-after-reset requestSent=false");
            }
            catch (Exception ex)
            {
                if (twoPosExit != null)
                {
                    // The failed local split is kept in the prebill-groups journal before exiting;
                    // a journal failure does not block the exit.
                    try { PrebillJournal.RetainFailedLocalSplit(Path.Combine(Storage.DataDirectory, "prebill-groups"), twoPosExit.RootId, twoPosExit.GroupId, twoPosExit.NativeIds); }
                    catch { }
                    ExitTwoPosPrebillSplit(twoPosExit, PluginContext.Operations);
                }
                else
                {
                    // The root and each distinct non-empty child are exited separately, so one
                    // failing exit does not stop the others.
                    foreach (Guid id in (new[] { rootId }).Concat(ctx.Item2 ?? new Guid[0]).Where(id => id != Guid.Empty).Distinct()) {
                        try { CashierFreedom.Exit(id, PluginContext.Operations, false); }
                        catch {
                            try { SafeLog.Info("SWIP-SPLIT stage=local-recovery reason=cleanup-retry-required requestSent=false"); } catch { }
                        }
                    }
                    foreach (Guid id in (ctx.Item2 ?? new Guid[0]).Where(id => id != Guid.Empty).Distinct())
                        CashierFreedom.CleanupDetachedSplitPart(id, PluginContext.Operations, false, false);
                }
                try {
                    // Only the first 12 characters of the root id's hash are logged, never the raw
                    // id.
                    SafeLog.Info("SWIP-SPLIT operation=" + AtomicJsonFile.Hash(rootId.ToString("N")).Substring(0, 12) + " stage=local-recovery reason=callback-" + ex.GetType().Name + " outcome=local-exit-requested requestSent=false");
                } catch { }
            }
        }
        private void OrderStorned(ValueTuple<IOrder, Guid, IUser> ctx)
        {
            // Detached orders and deleted prebill orders return before any lock is taken.
            if (CheckinPrepaymentDetach.IsDetached(ctx.Item1.Id)) return;
            if (CleanupDeletedPrebillOrder(ctx.Item1.Id, false)) return;
            try
            {
            using (OrderLocks.Enter(ctx.Item1.Id))
            {
            CheckinRebindGuard.EnsureReady(ctx.Item1.Id, "order-storned");
            SwipData swipData = Storage.GetData(ctx.Item1.Id);
            // A canceled status makes a repeated storno a no-op.
            if (swipData == null || swipData.status == OrderStatusEnum.CANCELED) return;
            if (swipData.order == null)
                throw new InvalidOperationException("Данные заказа SWiP не найдены. Обратитесь в поддержку.");
            SmartWallet.SwipClient swipClient = GetSwipClientByPos(swipData.pos);
            ValidateAdditionChild(ctx.Item1, swipData);

            // The void amount excludes discount payments. For example, ResultSum 1000 with 150 in
            // discount payments voids 850.
            decimal totalDiscountPayment = ctx.Item1.ResultSum - ctx.Item1.Payments.
                Where(p => p.Type.Id == Discount.Id).Sum(p => p.Sum);

            // The void key is built from the host order id, so each storno of the same order sends
            // the same key.
            FinalOperations.Void(swipClient, swipData.order.Id, totalDiscountPayment,
                "void:" + ctx.Item1.Id.ToString("N"));
            // The status is saved only after Void returns, so a failed void leaves the order
            // uncanceled in storage.
            swipData.status = OrderStatusEnum.CANCELED;
            Storage.SaveAndSync(ctx.Item1.Id);
            }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the host storno is not blocked.
                _logger.SignedError("Void remains unresolved", ctx.Item1, ex, nameof(OrderStorned));
            }
        }
        public static SwipData CloseOrDeleteSwipOrder(
            SmartWallet.SwipClient swipClient, IOrder braratroOrder)
        {
            // Detached orders return null without touching the remote order.
            if (CheckinPrepaymentDetach.IsDetached(braratroOrder.Id)) return null;
            using (OrderLocks.Enter(braratroOrder.Id)) {
            CheckinRebindGuard.EnsureReady(braratroOrder.Id, "close-or-delete");
            SwipData data = Storage.GetData(braratroOrder.Id);
            // Missing data, a missing order or an empty order id leaves storage unchanged and
            // returns the data as found.
            if (data == null)
            {
                _logger.SignedInfo("Data not found in storage", braratroOrder, nameof(CloseOrDeleteSwipOrder));
                return data;
            }
            var swipOrder = data.order;
            if (swipOrder == null)
            {
                _logger.SignedInfo("Swip order not found in storage", braratroOrder, nameof(CloseOrDeleteSwipOrder));
                return data;
            }
            if (string.IsNullOrEmpty(swipOrder.Id))
            {
                _logger.SignedInfo("Swip order in storage without id", braratroOrder, nameof(CloseOrDeleteSwipOrder));
                return data;
            }
            if (data.manual || data.posOrder)
            {
                // Manual and POS orders cancel their wallets through callbacks, one that closes
                // the remote order at zero and one that removes local data. The result is whatever
                // storage holds afterwards.
                CustomerReplacement.CancelWallets(data, () => FinalOperations.Close(swipClient, swipOrder.Id, decimal.Zero), () => Storage.RemoveData(braratroOrder.Id));
                return Storage.GetData(braratroOrder.Id);
            }
            // The remote order is fetched fresh, and its status and paid amount decide between
            // close and reverse.
            SmartWallet.Order order = swipClient.GetOrder(swipOrder.Id, true);
            return CloseOrDeleteSwipOrderInternal(swipClient, order, braratroOrder); }
        }
        private static SwipData CloseOrDeleteSwipOrderInternal(
            SmartWallet.SwipClient swipClient, SmartWallet.Order swipOrder, IOrder braratroOrder)
        {
            if (swipOrder == null)
            {
                _logger.SignedInfo("Swip order not defined", braratroOrder, nameof(CloseOrDeleteSwipOrderInternal));
                return null;
            }

            try
            {
                SwipData stored = Storage.GetData(braratroOrder.Id);
                // Remote action is skipped only when the stored order is this one and its
                // application cancel is already confirmed.
                if (!(stored?.order?.Id == swipOrder.Id) || !FinalOperations.ApplicationCancelConfirmed(stored, null))
                {
                    // An unpaid TEMPORARY order is closed at zero. Any other status, or any paid
                    // amount, is reversed.
                    if (swipOrder.OrderStatus == SmartWallet.OrderStatus.TEMPORARY && swipOrder.paid == decimal.Zero)
                    {
                        _logger.SignedInfo("Close swip order '" + swipOrder.Id + "'", braratroOrder, nameof(CloseOrDeleteSwipOrderInternal));
                        FinalOperations.Close(swipClient, swipOrder.Id, decimal.Zero);
                    }
                    else
                    {
                        _logger.SignedInfo("Delete swip order '" + swipOrder.Id + "'", braratroOrder, nameof(CloseOrDeleteSwipOrderInternal));
                        FinalOperations.Reverse(swipClient, swipOrder.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", braratroOrder, ex, nameof(CloseOrDeleteSwipOrderInternal));
                // Rethrowing skips RemoveData, so local data stays when the remote action fails.
                throw;
            }

            Storage.RemoveData(braratroOrder.Id);
            // The result is read again after removal and reflects whatever storage holds at that
            // point.
            return Storage.GetData(braratroOrder.Id);
        }

        public static SmartWallet.SwipClient GetSwipClientByPos(string pos)
        {
            return SmartWalletClient.InstancePos(pos);
        }

        public static SmartWallet.SwipClient GetSwipClientForOrder(IOrder order)
        {
            if (!Settings.Default.use_multimerchants)
                return SmartWalletClient.Instance;
            // With multiple merchants enabled, the client is chosen by the point-of-sale name from
            // the split check, and that name may be null.
            var pointOfSale = PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale;
            return SmartWalletClient.InstancePos(pointOfSale?.Name);
        }
    }
}
