/*
 * Prepares and verifies loyalty discounts for the child orders created when a parent order is
 * split natively, and blocks printing and payment until that work is done. ScheduleSplitLoyalty
 * records the group and starts a background worker. The worker either applies an already
 * calculated group or runs the full calculation. PrepareNativeSplitForPayment is the synchronous
 * path before payment: it rebuilds the parent-to-children maps from storage and reuses the same
 * steps. Both paths use the SplitWorkers dictionary as a per-parent in-progress marker, so only
 * one of them works on a group at a time, and EnsureSplitPreparationReady refuses printing while
 * any child of the group is still marked pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Windows.Media.Effects;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Windows.Documents;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Logger;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin
    {
        /// <summary>
        /// Called for one child of a split before payment. It returns without action when the child
        /// has no stored parent snapshot or no parent id. preparedOnly makes it refuse to start a
        /// new calculation. ordinaryExit lets SplitBillCorrectionRequiredException propagate
        /// unchanged instead of being turned into a cancellation.
        /// </summary>
        private void PrepareNativeSplitForPayment(Guid childId, IOperationService operations,
            bool preparedOnly = false, bool ordinaryExit = false)
        {
            CheckinRebindGuard.EnsureReady(childId, "prepare-native-split");
            var store = Storage;
            var data = store.GetData(childId);
            if (data?.split_parent_snapshot == null || data.parentOrderId == null) return;
            ValidateAdditionChild(operations.GetOrderById(childId), data);
            var parentId = data.parentOrderId.Value;
            // The parent lock is taken only when CheckinRebindGroups.HasCheckinOrigin is true for
            // the snapshot. Otherwise the using statement gets null, which C# accepts and disposes
            // nothing.
            using (CheckinRebindGroups.HasCheckinOrigin(data.split_parent_snapshot) ? OrderLocks.Enter(parentId) : null)
            {
            CheckinRebindGuard.EnsureReady(parentId, "prepare-native-split-root");
            // Siblings are found by scanning storage for records that point at the same parent.
            // The Where applies the same filter again to whatever GetMatchingData returns, so the
            // id list holds only records whose parentOrderId equals parentId.
            var ids = store.GetMatchingData(x => x.parentOrderId == parentId)
                .Where(x => x.parentOrderId == parentId)
                .Select(x => x.orderId)
                .ToArray();
            foreach (var child in ids) CheckinRebindGuard.EnsureReady(child, "prepare-native-split-child");
            // The in-memory group maps are rebuilt from storage here because
            // ApplyPreparedGroupDiscounts finds the group through SplittedChildOrders and
            // SplittedOrders, and returns early when either lookup fails.
            SplitGroupPersistence.CurrentStore(store);
            SplittedOrders[parentId] = new HashSet<Guid>(ids);
            foreach (var child in ids) SplittedChildOrders[child] = parentId;
            // When preparation is no longer pending, the discounts were already applied. This
            // branch only checks that the current order still matches the stored calculation, and
            // throws if manual_response is missing or its total or totalOriginal differs, e.g. a
            // realized total of 900 against a stored total of 850.
            if (!data.split_preparation_pending)
            {
                // A pending waiter positional discount is prepared first, so the comparison below
                // sees the order after that step.
                if (UsesWaiterPositional(data) && data.waiter_discount_pending)
                    PrepareWaiterPositionalPayment(operations.GetOrderById(childId), operations);
                var current = operations.GetOrderById(childId);
                using (CheckinExternalNet.OpenContinuation(data, "prepare-native-split"))
                {
                    CheckinExternalNet.ValidateApplied(current, data, "prepare-native-split");
                    if (data.manual_response == null
                        || RealizedTotal(current) != data.manual_response.total
                        || LoyaltyCalculationBase(current) != data.manual_response.totalOriginal)
                    {
                        throw new InvalidOperationException("SWiP: неполный или несогласованный расчёт дочерних заказов.");
                    }
                }
                return;
            }
            // If every child already has a ready calculation, only the apply step remains. It is
            // allowed only for a parent snapshot whose close outcome is known and whose status is
            // CANCELED.
            if (ids.All(id => store.GetData(id)?.split_calculation_ready == true))
            {
                if (data.split_parent_snapshot.close_outcome_unknown
                    || data.split_parent_snapshot.status != OrderStatusEnum.CANCELED)
                {
                    throw new InvalidOperationException("SWiP: неподдерживаемое состояние родительского заказа; нужна сверка.");
                }
                // The group check gets the expected parent total plus the children's totalOriginal
                // and total values in ids order, all before any discount is written.
                RecoveryPaymentRules.ValidateGroupCalculation(
                    SplitExpectedTotal(data.split_parent_snapshot),
                    ids.Select(id => store.GetData(id).manual_response.totalOriginal),
                    ids.Select(id => store.GetData(id).manual_response.total));
                // TryAdd fails when another path already holds the marker for this parent, such as
                // the worker started by ScheduleSplitLoyalty. Payment is then cancelled rather
                // than run alongside it.
                if (!SplitWorkers.TryAdd(parentId, 0))
                    throw new OperationCanceledException(
                        "SWiP: расчёт дочерних заказов не завершён. Печать и оплата отменены; при повторении ошибки обратитесь в поддержку.");
                // Passing allowBillCorrection false together with the store makes
                // ApplyPreparedGroupDiscounts build a navigation persistence for the group. The
                // finally releases the marker whether the apply succeeds or throws.
                try { ApplyPreparedGroupDiscounts(childId, operations, false, null, store); }
                catch (SplitBillCorrectionRequiredException) when (!ordinaryExit)
                { throw new OperationCanceledException("SWiP: скидки не были подготовлены до пречека. Нужна сверка поддержки; повторный вход не исправит этот заказ."); }
                finally { SplitWorkers.TryRemove(parentId, out _); }
                return;
            }
            // Reached only when some child lacks a ready calculation. With preparedOnly the caller
            // wants no new calculation and gets a cancellation.
            if (preparedOnly)
                throw new OperationCanceledException("SWiP: расчёт ещё не готов. Можно продолжить без SWiP.");
            if (!SplitWorkers.TryAdd(parentId, 0))
                throw new OperationCanceledException(
                    "SWiP: расчёт дочерних заказов не завершён. Печать и оплата отменены; при повторении ошибки обратитесь в поддержку.");
            try
            {
                // Runs the group calculation synchronously, under the same worker marker and the
                // same exception mapping as the prepared branch above.
                CompleteNativeSplitLoyalty(parentId, ids, null, data.split_parent_snapshot,
                    operations, allowBillCorrection: false, applyNative: true, navigationStore: store);
            }
            catch (SplitBillCorrectionRequiredException) when (!ordinaryExit)
            { throw new OperationCanceledException("SWiP: скидки не были подготовлены до пречека. Нужна сверка поддержки; повторный вход не исправит этот заказ."); }
            finally { SplitWorkers.TryRemove(parentId, out _); }
            }
        }

        /// <summary>
        /// Creates a bare SwipData record for any child that has none, then marks every child
        /// pending and saves it. EnsureSplitPreparationReady therefore blocks printing until
        /// ApplyPreparedGroupDiscounts clears the flag.
        /// </summary>
        private static void EnsureSplitPlaceholders(IEnumerable<Guid> ids)
        {
            foreach (var id in ids)
            {
                var child = Storage.GetData(id);
                if (child == null)
                {
                    child = new SwipData { orderId = id };
                    Storage.AddData(child, true);
                }
                child.split_preparation_pending = true;
                Storage.SaveAndSync(id);
            }
        }
        /// <summary>
        /// Throws if the order is in PendingSplitOrders, is itself pending, or has any sibling
        /// under the same parent still pending. ordinaryExit only chooses between
        /// OrdinarySplitNotReadyException and a cancellation. An order with no stored data and not
        /// in PendingSplitOrders passes.
        /// </summary>
        private static void EnsureSplitPreparationReady(Guid id, bool ordinaryExit = false)
        {
            var data = Storage.GetData(id);
            var groupPending = data?.parentOrderId != null && Storage.GetMatchingData(x =>
                x.parentOrderId == data.parentOrderId
                && x.split_preparation_pending).Any();
            if (PendingSplitOrders.ContainsKey(id) || data?.split_preparation_pending == true || groupPending)
                throw ordinaryExit
                    ? new OrdinarySplitNotReadyException()
                    : new OperationCanceledException(
                        "SWiP: расчёт дочерних заказов не завершён. Печать и оплата отменены; при повторении ошибки обратитесь в поддержку.");
        }
        /// <summary>
        /// Applies the stored per-child discounts for the whole group in passes: validate every
        /// calculation, mark every child pending, validate the orders, read back bill-status
        /// orders, apply and verify, read back again, tag each order SWiP.SplitReady, then clear
        /// the pending flags. Each pass covers all children before the next starts, so a failure
        /// after the marking pass leaves every child pending. When persistence is given, it must be
        /// current and supplies the store.
        /// </summary>
        private void ApplyPreparedGroupDiscounts(Guid childId, IOperationService operations,
            bool allowBillCorrection = true, SplitGroupPersistence persistence = null,
            ListStorage<SwipData> navigationStore = null)
        {
            RequireRecoveredOldDiscounts(childId, operations);
            persistence?.RequireCurrent();
            var store = persistence?.Store ?? Storage;
            using (CheckinPrepaymentDetach.Publish(childId))
            {
                // A child that is not in the group maps is treated as having nothing to apply, and
                // only its own record is saved.
                if (!SplittedChildOrders.TryGetValue(childId, out Guid parentId) ||
                    !SplittedOrders.TryGetValue(parentId, out HashSet<Guid> ids))
                {
                    persistence?.RequireChildren(null);
                    Storage.SaveAndSync(childId);
                    return;
                }
                var groupIds = ids.ToArray();
                persistence?.RequireChildren(groupIds);

                // The parent snapshot is read from the child's record. When it is present,
                // prepayments are checked before anything is written and again after all discounts
                // are applied.
                var parent = store.GetData(childId)?.split_parent_snapshot;
                if (parent != null)
                    ValidateSplitPrepayments(parent, groupIds, operations);

                foreach (var id in groupIds)
                {
                    var context = store.GetData(id);
                    // Each calculation must exist, carry the same id as the stored order, and keep
                    // 0 <= total <= totalOriginal. For example, total 1200 with totalOriginal 1000
                    // is rejected.
                    if (context?.manual_response == null || context.order == null ||
                        context.manual_response.id != context.order.Id ||
                        context.manual_response.total < 0 || context.manual_response.total > context.manual_response.totalOriginal)
                    {
                        throw new InvalidOperationException("SWiP: неполный или несогласованный расчёт дочерних заказов.");
                    }
                    // If the prepayment rules reject a child's calculation, that child is detached
                    // locally, without a prompt, before the exception is rethrown.
                    try { CheckinPrepaymentRules.EnsureCalculation(operations.GetOrderById(id), context); }
                    catch (CheckinPrepaymentCalculationException)
                    {
                        CheckinPrepaymentDetach.Exit(id, operations, null, promptAfterExit: false);
                        throw;
                    }
                }
                // The synchronous payment path passes a navigation store with bill correction
                // disabled. In that case a persistence is created here, so later saves and native
                // effects use that store.
                if (persistence == null && !allowBillCorrection && navigationStore != null)
                {
                    persistence = SplitGroupPersistence.ForNavigation(navigationStore, parent, groupIds, true);
                }
                // Every child is flagged pending and saved before any discount is touched, so an
                // interruption in the passes below leaves the group blocked for printing.
                foreach (var id in groupIds)
                {
                    var context = store.GetData(id);
                    context.manual = true;
                    context.braratro_waiter = true;
                    context.is_order_edit_screen = true;
                    context.split_preparation_pending = true;
                    SplitGroupPersistence.SaveAndSync(persistence, id);
                }
                foreach (var id in groupIds)
                {
                    ValidateAdditionChild(operations.GetOrderById(id), store.GetData(id));
                    ValidateSplitDiscountOrder(id, operations.GetOrderById(id));
                }
                foreach (var id in groupIds)
                {
                    var order = operations.GetOrderById(id);
                    var discountContext = store.GetData(id);
                    using (CheckinExternalNet.OpenContinuation(discountContext, "split-bill-readback"))
                    {
                    // Only orders already in Bill status are checked here. The expected discount
                    // is split_server_discount when set, otherwise totalOriginal minus total (1000
                    // - 850 = 150). It is compared with the sum of applied discounts of this
                    // plugin's discount type. A mismatch, or a per-check vector that does not
                    // match, raises SplitBillCorrectionRequiredException, which the payment path
                    // turns into a cancellation.
                    var expectedDiscount = discountContext.split_server_discount
                        ?? discountContext.manual_response.totalOriginal - discountContext.manual_response.total;
                    var actualDiscount = order.AppliedDiscounts
                        .Where(x => x.Discount.DiscountType.Id == DiscountType.Id)
                        .Sum(x => x.DiscountSum);
                    if (order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.Bill
                        && (actualDiscount != expectedDiscount
                            || (UsesCheckinMultiCheckDiscount(order, discountContext)
                                && !MultiCheckDiscountMatches(order,
                                    MultiCheckDiscountVector(order, discountContext)))
                            || (UsesWaiterPositional(discountContext)
                                && !MultiCheckDiscountMatches(order,
                                    WaiterPositionalVector(order, discountContext)))))
                    {
                        throw new SplitBillCorrectionRequiredException();
                    }
                    }
                }
                foreach (var id in groupIds)
                {
                    var context = store.GetData(id);
                    var order = operations.GetOrderById(id);
                    // Each child is applied inside an OrdinarySplitNativeEffect scope and an
                    // external-net continuation. Open may return null, hence the null-conditional
                    // Require below.
                    using (var nativeEffect = OrdinarySplitNativeEffect.Open(
                        context,
                        operations, persistence?.Store ?? navigationStore))
                    {
                    using (CheckinExternalNet.OpenContinuation(context, "split-native-apply"))
                    {
                    var expectedDiscount = context.split_server_discount
                        ?? context.manual_response.totalOriginal - context.manual_response.total;
                    // For a calculation marked ready, split_server_discount must be present and
                    // consistent: totalOriginal minus that discount must equal total, e.g. 1000 -
                    // 150 = 850.
                    if (context.split_calculation_ready
                        && (!context.split_server_discount.HasValue
                            || context.manual_response.totalOriginal - expectedDiscount
                                != context.manual_response.total))
                    {
                        throw new InvalidOperationException("SWiP: неполный или несогласованный расчёт дочерних заказов.");
                    }
                    // The order's loyalty base must still equal the base the calculation was made
                    // on.
                    if (LoyaltyCalculationBase(order) != context.manual_response.totalOriginal)
                        throw new InvalidOperationException("SWiP: неполный или несогласованный расчёт дочерних заказов.");
                    // The external-net apply is tried first. Only if it returns false is one
                    // fallback chosen: waiter positional, multi-check, or a single discount of
                    // expectedDiscount. A fallback that returns false throws. Whichever path ran,
                    // the order is reloaded and its realized total must equal the calculated
                    // total.
                    if (!CheckinExternalNet.TryApplyDiscount(order, operations, context)
                        && !(UsesWaiterPositional(context)
                            ? ApplyWaiterPositionalDiscount(order, operations, context)
                            : UsesCheckinMultiCheckDiscount(order, context)
                            ? ApplyMultiCheckDiscount(order, operations, context, persistence)
                            : SetDiscount(expectedDiscount, order, operations))
                        || RealizedTotal(operations.GetOrderById(id)) != context.manual_response.total)
                        throw new InvalidOperationException(
                            "SWiP: скидка дочернего заказа не совпадает с расчётом. Печать заблокирована.");
                    // The native effect is checked after the write and before full_sum and the
                    // flags are saved.
                    nativeEffect?.Require();
                    if (CheckinExternalNet.IsScoped(id))
                        CheckinExternalNet.ValidateApplied(operations.GetOrderById(id), context, "split-native-applied");
                    // full_sum comes from a fresh read of the order after the discount, not from
                    // the order loaded before it.
                    context.full_sum = operations.GetOrderById(id).FullSum;
                    context.manual = true;
                    context.is_order_edit_screen = true;
                    context.braratro_waiter = true;
                    context.split_preparation_pending = true;
                    SplitGroupPersistence.SaveAndSync(persistence, id);
                    }
                    }
                }
                // A separate pass re-reads every order after all children are written. It repeats
                // the order checks and the realized-total comparison.
                foreach (var id in groupIds)
                {
                    ValidateSplitDiscountOrder(id, operations.GetOrderById(id));
                    using (CheckinExternalNet.OpenContinuation(store.GetData(id), "split-ready-readback"))
                    {
                        if (CheckinExternalNet.IsScoped(id))
                            CheckinExternalNet.ValidateApplied(operations.GetOrderById(id),
                                store.GetData(id), "split-ready-readback");
                        if (RealizedTotal(operations.GetOrderById(id)) != store.GetData(id).manual_response.total)
                            throw new InvalidOperationException(
                                "SWiP: скидка дочернего заказа не совпадает с расчётом. Печать заблокирована.");
                    }
                }
                if (parent != null)
                    ValidateSplitPrepayments(parent, groupIds, operations);
                // The SplitReady item is attached to each order under a new random key, inside a
                // native-effect scope that is checked before and after the write. A child with no
                // stored record cancels the attempt.
                foreach (var id in groupIds)
                {
                    using (var final = OrdinarySplitNativeEffect.Open(store.GetData(id)
                        ?? throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP."),
                        operations, persistence?.Store ?? navigationStore))
                    {
                        var order = operations.GetOrderById(id);
                        final?.Require();
                        operations.AddOrderExternalData(
                        "SWiP.SplitReady",
                        new Brarovo.Front.Api.Data.Common.ExternalDataItem(Guid.NewGuid().ToString("N"), false), // ключ произволен
                        order, // сущность, к которой привязываем
                        operations.GetDefaultCredentials());
                        if (final != null) final.Require();
                    }
                }
                // Успешное завершение сохраняется отдельно от исторического snapshot,
                // чтобы будущая попытка повторно не применяла скидку.
                foreach (var id in groupIds)
                {
                    store.GetData(id).split_preparation_pending = false;
                    SplitGroupPersistence.SaveAndSync(persistence, id);
                }
                // Pending-order entries are removed only after the stored flags have been cleared
                // and saved.
                foreach (var id in groupIds)
                    PendingSplitOrders.TryRemove(id, out _);
                _logger.SignedInfo("SWIP-SPLIT-READY: child totals verified", "ApplyPreparedGroupDiscounts");
            }
        }

        /// <summary>
        /// Checks one child order against its stored calculation: its settlement, an unchanged
        /// loyalty base, and a prepayment no higher than the discounted total. For example, a
        /// prepayment of 900 against a total of 850 is rejected. The record is read from Storage,
        /// not from a persistence store.
        /// </summary>
        private static void ValidateSplitDiscountOrder(Guid id, Brarovo.Front.Api.Data.Orders.IOrder order)
        {
            var context = Storage.GetData(id);
            ValidateSplitSettlement(order);
            using (CheckinExternalNet.OpenContinuation(context, "validate-split-discount"))
            {
            if (LoyaltyCalculationBase(order) != context.manual_response.totalOriginal)
                throw new InvalidOperationException("SWiP: неполный или несогласованный расчёт дочерних заказов.");
            if (PrepaymentSum(order) > context.manual_response.total)
                throw new InvalidOperationException("SWiP: предоплата дочернего заказа превышает итог после скидки. Нужна сверка распределения аванса в braratro.");
            }
        }

        /// <summary>
        /// Starts background loyalty processing for a split group. It returns without work when the
        /// parent already has a check-in owner or an active worker. The snapshot is persisted
        /// synchronously if any child lacks one, and the marker is released if that fails.
        /// Otherwise the marker stays held until the worker's finally, so
        /// PrepareNativeSplitForPayment cancels while the worker runs.
        /// </summary>
        private void ScheduleSplitLoyalty(Guid parentId, Guid[] children,
            Brarovo.Front.Api.Data.Security.IUser user, SwipData parent)
        {
            CheckinRebindGuard.EnsureReady(parentId, "schedule-split");
            foreach (var id in children) CheckinRebindGuard.EnsureReady(id, "schedule-split-child");
            // Old-discount recovery is checked through the first child only, and is skipped for an
            // empty child list.
            if (children.Length > 0) RequireRecoveredOldDiscounts(children[0], PluginContext.Operations);
            if (SplitCheckinOwners.ContainsKey(parentId) || !SplitWorkers.TryAdd(parentId, 0)) return;
            try
            {
                if (!children.All(id => Storage.GetData(id)?.split_parent_snapshot != null))
                    PersistNativeSplit(parentId, children, parent);
            }
            catch { SplitWorkers.TryRemove(parentId, out _); throw; }
            // The worker repeats the readiness and recovery checks at run time, then marks every
            // child pending before choosing a path.
            PluginRuntime.Run(token =>
            {
                try
                {
                    CheckinRebindGuard.EnsureReady(parentId, "split-worker");
                    foreach (var id in children) CheckinRebindGuard.EnsureReady(id, "split-worker-child");
                    if (children.Length > 0) RequireRecoveredOldDiscounts(children[0], PluginContext.Operations);
                    EnsureSplitPlaceholders(children);
                    // With every calculation ready, only the apply remains. It runs here only when
                    // the parent snapshot has no check-in basket parts; otherwise the worker ends
                    // without applying.
                    if (children.All(id => Storage.GetData(id)?.split_calculation_ready == true))
                    {
                        if (parent.close_outcome_unknown
                            || parent.status != OrderStatusEnum.CANCELED)
                        {
                            throw new InvalidOperationException(
                                "SWiP: неподдерживаемое состояние родительского заказа; нужна сверка.");
                        }
                        RecoveryPaymentRules.ValidateGroupCalculation(
                            SplitExpectedTotal(parent),
                            children.Select(id => Storage.GetData(id).manual_response.totalOriginal),
                            children.Select(id => Storage.GetData(id).manual_response.total));
                        if (parent.checkin_split_basket?.Parts == null)
                            ApplyPreparedGroupDiscounts(children[0], PluginContext.Operations, true, null, null);
                    }
                    else
                    {
                        // Otherwise the full calculation runs with bill correction allowed. Native
                        // application is requested only when there are no basket parts.
                        CompleteNativeSplitLoyalty(parentId, children, user, parent,
                            PluginContext.Operations, allowBillCorrection: true, applyNative: parent.checkin_split_basket?.Parts == null, navigationStore: null);
                    }
                }
                catch (OperationCanceledException) when (CheckinPrepaymentDetach.IsDetached(parentId)
                    || children.Any(CheckinPrepaymentDetach.IsDetached))
                {
                    // A cancellation while the parent or any child is detached is only logged.
                    _logger.SignedInfo("SWIP-SPLIT stage=late-worker reason=prepaid-detached requestSent=unknown", "ScheduleSplitLoyalty");
                }
                catch (Exception ex) when (parent.checkin_split_basket?.Parts != null)
                {
                    // With basket parts present, any other failure marks the basket failed on the
                    // parent and on each child snapshot of the same parent order. This catch comes
                    // before the prepayment one, so a prepayment rejection also lands here. A
                    // child that fails to save is skipped, so the rest are still marked.
                    parent.checkin_split_basket.PreparationFailed = true;
                    foreach (var id in children)
                    {
                        try
                        {
                            var context = Storage.GetData(id);
                            if (context?.split_parent_snapshot?.order?.Id != parent.order.Id) continue;
                            context.split_parent_snapshot.checkin_split_basket.PreparationFailed = true;
                            Storage.SaveAndSync(id);
                        }
                        catch { }
                    }
                    _logger.SignedWarn("SWIP-SPLIT-ADDITION stage=worker reason=" + ex.GetType().Name
                        + " outcome=awaiting-local-exit nativeWrite=false requestSent=unknown",
                        null, "ScheduleSplitLoyalty");
                }
                catch (CheckinPrepaymentCalculationException)
                {
                    // Without basket parts, a rejected prepaid calculation detaches the parent
                    // locally without a prompt.
                    CheckinPrepaymentDetach.Exit(parentId, PluginContext.Operations, null, false);
                    _logger.SignedWarn(
                        "SWIP-SPLIT-FAILED: prepaid calculation rejected; local detach requested; cancellation outcome retained",
                        null, "ScheduleSplitLoyalty");
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged. Children already marked by
                    // EnsureSplitPlaceholders keep split_preparation_pending, so printing stays
                    // blocked for them.
                    _logger.SignedWarn(
                        "SWIP-SPLIT-FAILED: " + ex.GetType().Name
                        + "; group remains blocked; reconcile with support",
                        null, "ScheduleSplitLoyalty");
                }
                finally
                {
                    // The marker is released whatever the outcome, so a later payment attempt or
                    // schedule can proceed.
                    SplitWorkers.TryRemove(parentId, out _);
                }
            }, null);
        }
    }
}
