/*
 * Guards entry to payment for orders that belong to an ordinary split, and carries out the steps
 * of rebinding a customer across one or more native orders and, when present, a prebill group. The
 * payment guards compare the order's ResultSum before and after a user choice or recovery, and
 * cancel with OperationCanceledException whenever the stored order no longer shows the sum the
 * cashier saw. The rebind helpers share Storage, PrebillStore and the split link dictionaries, and
 * they depend on call order. RebindValidateVectors fills intent.Successor, which both
 * RebindApplyPart and RebindPublishPrebill read when an old prebill exists, so it must run before
 * them. Prebill reads and writes happen inside an EnterPrebillForRebind scope so that a check and
 * the write it allows happen in the same scope.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Cooking;
using Brarovo.Front.Api.Data.Cooking.Selling;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Displays;
using Brarovo.Front.Api.Data.Loyalty;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Scales;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Terminal;
using Brarovo.Front.Api.Data.Views;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Terminal.Payment;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Html;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.SyleLor.Reliability;
using System.Windows;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Controls;
using Newtonsoft.Json.Converters;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.SelfService;
using Brarovo.Front.Api.Data.Users;
// ReSharper disable PossibleInvalidOperationException

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor
    {
        /// <summary>
        /// Turns the user's exit choice into control flow: Selected lets the caller continue with
        /// true, and any other result throws OrdinarySplitReturnRequestedException instead of
        /// returning false.
        /// </summary>
        private static bool FinishOrdinarySplitNavigationExit(OrdinarySplitExitResult result)
        {
            if (result == OrdinarySplitExitResult.Selected) return true;
            throw new OrdinarySplitReturnRequestedException();
        }

        /// <summary>
        /// Returns false when the order is not part of an identified split, when no exit could be
        /// captured, or when split preparation is already ready. It returns true only after the
        /// user selects the exit and the re-read order still has the same ResultSum. Every other
        /// outcome throws OperationCanceledException, and continuingKnownLocalExit is set before
        /// that happens.
        /// </summary>
        private static bool EnsureSplitAtPayment(IOrder order, IOperationService operations,
            IViewManager view,
            ref bool continuingKnownLocalExit)
        {
            if (!OrdinarySplitExitIdentity(Storage, order.Id, Host.CashierFreedom.SplitParent(order, operations), out Guid parent)) return false;
            // Re-entry for this order id is observed for the whole check and dialog, and the
            // observation is released when the using block ends, even if an exception is thrown.
            using (Host.OrdinaryCheckinReentry.Observe(order.Id))
            {
                var exit = CaptureOrdinarySplitExit(order);
                if (exit == null) return false;
                try
                {
                    // Readiness is signalled by the absence of OrdinarySplitNotReadyException: a
                    // normal return means the split needs no exit, so the method reports false.
                    EnsureSplitPreparationReady(order.Id, exit != null);
                    return false;
                }
                catch (OrdinarySplitNotReadyException) when (exit != null)
                {
                    // The sum is captured before the dialog so that any change made while the user
                    // decided can be detected afterwards.
                    var localSum = order.ResultSum;
                    var cancelled = ChooseOrdinarySplitExit(exit, operations, view, true);
                    continuingKnownLocalExit = true;
                    if (cancelled == OrdinarySplitExitResult.Selected)
                    {
                        IOrder remeasured = null;
                        // A failed lookup counts as a missing order here, and a missing order is
                        // treated like a changed sum, so payment is cancelled.
                        try { remeasured = operations.TryGetOrderById(order.Id); } catch { }
                        if (remeasured != null && remeasured.ResultSum == localSum) return true;
                        throw new OperationCanceledException(
                            "Сумма заказа обновлена. Подтвердите оплату по актуальной сумме.");
                    }
                    throw new OperationCanceledException("Переход к оплате отменён. Можно продолжить работу с заказом.");
                }
            }
        }

        /// <summary>
        /// Unlike EnsureSplitAtPayment, this path does not ask the user. It returns true whenever
        /// the split identity holds, but it throws once the stored sum differs from the observed
        /// one. For example, an observed sum of 500 and a stored sum of 480 cancel payment, while
        /// 500 and 500 go on to recovery.
        /// </summary>
        private static bool RecoverOrdinarySplitExitAtPayment(IOrder observedOrder,
            IOperationService operations, IViewManager view, ref bool continuingKnownLocalExit)
        {
            if (!OrdinarySplitExitIdentity(Storage, observedOrder.Id,
                Host.CashierFreedom.SplitParent(observedOrder, operations), out Guid parent)) return false;
            continuingKnownLocalExit = true;
            var sum = observedOrder.ResultSum;
            IOrder current = null;
            try { current = operations.TryGetOrderById(observedOrder.Id); } catch { }
            // When the order cannot be read, only a warning is raised and payment goes ahead,
            // because there is no stored sum to compare against.
            if (current == null) { OrdinarySplitExitWarning(operations); return true; }
            if (current.ResultSum != sum) throw new OperationCanceledException(
                "Сумма заказа обновлена. Подтвердите оплату по актуальной сумме.");
            // With no split projection there is nothing to recover, so the sum check above is
            // enough.
            if (Host.CashierFreedom.OrdinarySplitProjectionAbsent(current)) return true;
            // A failed Recover only raises a warning. The sum re-check that follows still decides
            // whether payment may continue.
            if (!Host.CashierFreedom.Recover(observedOrder.Id, operations, false, false))
                OrdinarySplitExitWarning(operations);
            IOrder after = null;
            try { after = operations.TryGetOrderById(observedOrder.Id); } catch { }
            if (after == null || after.ResultSum != sum) throw new OperationCanceledException(
                "Сумма заказа обновлена. Подтвердите оплату по актуальной сумме.");
            return true;
        }

        /// <summary>
        /// Returns null when the intent has no recovered cashier, so callers can put the result in
        /// a using statement without checking it first.
        /// </summary>
        internal static IDisposable OpenRecoveredRebindNativeEffect(
            CheckinRebindIntent intent, Guid id, IOperationService operations)
        {
            if (!intent.RecoveredCashierId.HasValue) return null;
            return new RecoveredRebindEffect(intent, id, operations);
        }

        private static bool CaptureRecoveredNativeRevision(Guid id)
        {
            // Is false when no recovered rebind effect is active, as well as when the effect does
            // not observe an accepted revision for this id.
            return recoveredRebindEffect?.ObservesAcceptedRevision(id) == true;
        }

        /// <summary>
        /// Checks both effects in turn: the recovered rebind effect sees every id, while the split
        /// effect is only required for ids it applies to. The field is copied to a local so that
        /// Applies and Require act on the same instance.
        /// </summary>
        private static void RequireOrdinarySplitNativeEffect(Guid id, int? acceptedRevision = null)
        {
            recoveredRebindEffect?.Require(id, acceptedRevision);
            var effect = ordinarySplitEffect;
            if (effect?.Applies(id) == true) effect.Require();
        }

        /// <summary>
        /// Reads the group under the rebind scope, keyed by the stored prebill root or, when none
        /// is stored, by the order id itself. A recorded root with no group behind it means the
        /// group's state is unknown, so the method throws rather than let loyalty be repeated.
        /// </summary>
        internal static PrebillGroup RebindReadPrebill(Guid id)
        {
            using (EnterPrebillForRebind(id))
            {
                var root = Storage.GetData(id)?.prebill_root;
                var group = PrebillStore.Read(root ?? id);
                if (root.HasValue && group == null) throw new InvalidOperationException(
                    "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                // Callers receive a copy, so changes they make do not reach the stored group.
                return CheckinRebindJournal.Copy(group);
            }
        }

        /// <summary>
        /// Without an old prebill the journal starts at once. With one, the stored group must still
        /// match the intent exactly before the journal starts.
        /// </summary>
        internal static void RebindBegin(CheckinRebindIntent intent, CheckinRebindJournal journal)
        {
            if (intent.OldPrebill == null) { journal.Begin(intent); return; }
            using (EnterPrebillForRebind(intent.RootId))
            {
                var current = PrebillStore.Read(intent.RootId);
                // The group must be the same group at the same revision, not cancelled, with no
                // pending operation, and with no part paid or cancelled. Any drift since the
                // intent was built stops the rebind.
                if (current == null || current.GroupId != intent.OldPrebill.GroupId ||
                    current.Revision != intent.OldPrebill.Revision || current.Canceled ||
                    !string.IsNullOrEmpty(current.PendingOperation) ||
                    current.Parts.Any(x => x.Paid || x.Canceled)) throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                journal.Begin(intent);
            }
        }

        internal static void RebindValidatePrebillPart(PrebillGroup group, Guid id)
        {
            PrebillRules.Discounts(group);
            // Single throws unless exactly one part belongs to this native order.
            var part = group.Parts.Single(x => x.NativeOrderId == id);
            var order = PluginContext.Operations.GetOrderById(id);
            var receipt = PrebillReceiptFor(order, null, null);
            var route = PrebillApi.Route(part.Pos);
            // The part's point of sale, its prepayment (which must be zero) and its merchant,
            // store and cash route must all still match what the order and storage report now.
            if (Storage.GetData(id)?.pos != part.Pos || receipt.PointOfSaleId != part.PointOfSaleId ||
                receipt.Prepayment != 0 || route.Merchant != part.MerchantId ||
                route.Store != part.StoreId || route.Cash != part.CashId)
            {
                // Logs only the first 12 characters of a hash of the order id, and records that no
                // request was sent before the rebind stopped.
                SafeLog.Info("SWIP-REBIND stage=capture-prebill decision=stop reason=PARTICIPANT_ROUTE_CHANGED requestSent=false operation=" +
                    AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12));
                throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
        }

        internal static bool RebindSplitBusy(Guid root, Guid[] ids)
        {
            // A split is busy when a worker is running for the root or when any of the given
            // orders still has a pending split.
            return SplitWorkers.ContainsKey(root) || ids.Any(id => PendingSplitOrders.ContainsKey(id));
        }

        internal static void RebindRestoreNativeLinks(CheckinRebindIntent intent)
        {
            // With a single part there is no split to link, so the dictionaries are left as they
            // are.
            if (intent.Parts.Count < 2) return;
            // Repeated native ids collapse into one child. Each child is then mapped back to the
            // root, restoring the links in both directions.
            var children = new HashSet<Guid>(intent.Parts.Select(x => x.NativeId));
            SplittedOrders[intent.RootId] = children;
            foreach (var child in children) SplittedChildOrders[child] = intent.RootId;
        }

        internal static void RebindValidateVectors(CheckinRebindIntent intent)
        {
            // With an old prebill, the vectors are checked by building the successor group rather
            // than one order at a time.
            if (intent.OldPrebill != null)
            {
                var successor = CheckinRebindJournal.Copy(intent.OldPrebill);
                // The successor keeps the old group's parts but takes the server group reference
                // and a clean state: not applied, not cancelled, no pending operation, no
                // prepayment, and points defaulting to 0.
                successor.GroupId = intent.ServerGroupRef.Value;
                successor.PendingOperation = null;
                successor.Bound = intent.Bound;
                successor.Calculated = intent.Calculated;
                successor.Applied = false;
                successor.Canceled = false;
                successor.Points = intent.Points ?? 0;
                successor.ExpectedPrepayment = 0;
                foreach (var part in successor.Parts)
                {
                    var replacement = intent.Parts.Single(x => x.NativeId == part.NativeOrderId);
                    part.Request = CheckinRebindJournal.Copy(replacement.Request);
                    part.ServerOrderId = replacement.Next.order.Id;
                    // The as cast leaves Calculation null when the manual response is not a
                    // ServerLoyaltyCalculation.
                    part.Calculation = replacement.Next.manual_response as ServerLoyaltyCalculation;
                    part.Paid = false; part.Canceled = false;
                }
                // Computing the successor's discounts before storing it means an intent is not
                // given a successor whose discounts cannot be computed.
                PrebillRules.Discounts(successor);
                intent.Successor = successor;
                return;
            }
            foreach (var part in intent.Parts)
            {
                var order = PluginContext.Operations.GetOrderById(part.NativeId);
                var replacement = part.Next;
                // The first matching strategy validates each part. The plain check requires the
                // response to belong to the server order, to be based on the order's loyalty base,
                // and to stay between 0 and that base. For example, a base of 1000 allows totals
                // from 0 to 1000, so 850 passes and 1100 fails.
                if (UsesSingleCheckinPositional(replacement)) SingleCheckinDiscountVector(order, replacement);
                else if (UsesCheckinMultiCheckDiscount(order, replacement)) MultiCheckDiscountVector(order, replacement);
                else if (replacement.manual_response == null || replacement.manual_response.id != replacement.order.Id ||
                    replacement.manual_response.totalOriginal != LoyaltyCalculationBase(order) ||
                    replacement.manual_response.total < 0 ||
                    replacement.manual_response.total > replacement.manual_response.totalOriginal)
                    throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
        }

        /// <summary>
        /// Applies one part's discount and checks the order's realized total against the server's
        /// total. Only after that check passes does it record FullSum and save. With an old prebill
        /// it reads intent.Successor, so RebindValidateVectors must already have run.
        /// </summary>
        internal static void RebindApplyPart(CheckinRebindIntent intent, CheckinRebindPart part,
            IOperationService operations)
        {
            var order = operations.GetOrderById(part.NativeId);
            var replacement = Storage.GetData(part.NativeId);
            // The stored loyalty data must still describe the same server order that the intent
            // chose for this part.
            if (replacement?.order?.Id != part.Next?.order?.Id || replacement.manual_response == null)
                throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            if (intent.OldPrebill != null)
            {
                var current = intent.Successor.Parts.Single(x => x.NativeOrderId == part.NativeId);
                // Only the successor discounts for items that appear in this part's line discounts
                // are written to this order.
                var expected = PrebillRules.Discounts(intent.Successor)
                    .Where(x => current.Calculation.lineDiscounts.Any(y => y.ItemId == x.Item1)).ToArray();
                var receipt = PrebillReceiptFor(order, null, null);
                if (!PrebillRules.Matches(current, receipt))
                {
                    // The discounts are edited only while the order is New. Otherwise a mismatch
                    // stops the rebind.
                    if (order.Status != OrderStatus.New) throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                    var writer = operations.CreateEditSession();
                    WritePrebillDiscounts(writer, order, expected);
                    operations.SubmitChanges(writer, operations.GetDefaultCredentials());
                }
                // The order is read again after any edit and must now match the successor part
                // exactly.
                var fresh = PrebillReceiptFor(operations.GetOrderById(part.NativeId), null, null);
                if (!PrebillRules.Matches(current, fresh))
                    throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            else if (UsesSingleCheckinPositional(replacement))
                ApplySingleCheckinDiscount(order, operations, replacement);
            else if (UsesCheckinMultiCheckDiscount(order, replacement))
                ApplyMultiCheckDiscount(order, operations, replacement);
            else
            {
                // Remove the losing vector first, then apply the winner; final total decides.
                var discount = replacement.manual_response.totalOriginal - replacement.manual_response.total;
                ClearDiscount(operations, order);
                // The order is fetched again because clearing changed it. When the discount is 0,
                // for example a total equal to the original of 1000, the order is simply left
                // cleared.
                if (discount > 0 && !SetDiscount(discount, operations.GetOrderById(part.NativeId), operations))
                    throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            }
            // Every branch must end with the server's total. For example, an original of 1000 and
            // a total of 850 must leave a realized total of 850.
            if (RealizedTotal(operations.GetOrderById(part.NativeId)) != replacement.manual_response.total)
                throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            replacement.full_sum = operations.GetOrderById(part.NativeId).FullSum;
            Storage.SaveAndSync(part.NativeId);
        }

        /// <summary>
        /// Publishes the successor over the stored group. The call can be repeated: if the
        /// successor is already stored, it only verifies that the stored group is complete and
        /// returns without saving again.
        /// </summary>
        internal static void RebindPublishPrebill(CheckinRebindIntent intent)
        {
            if (intent.OldPrebill == null) return;
            using (EnterPrebillForRebind(intent.RootId))
            {
                var journal = PrebillStore;
                var current = journal.Read(intent.RootId) ?? throw new InvalidOperationException(
                    "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                var successor = intent.Successor ?? throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                if (current.GroupId == successor.GroupId)
                {
                    if (!current.Applied || !current.Calculated || !current.Bound || current.Canceled ||
                        !current.Parts.Select(x => x.ServerOrderId).OrderBy(x => x).SequenceEqual(
                            successor.Parts.Select(x => x.ServerOrderId).OrderBy(x => x))) throw new InvalidOperationException(
                        "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                    return;
                }
                // Publishing a new group requires the old group at the old revision, untouched by
                // payments, cancellations or pending operations, and requires every intent part to
                // be cancelled with a cancel receipt and applied.
                if (current.GroupId != intent.OldPrebill.GroupId || current.Revision != intent.OldPrebill.Revision ||
                    current.Parts.Any(x => x.Paid || x.Canceled) || !string.IsNullOrEmpty(current.PendingOperation) ||
                    intent.Parts.Any(x => !x.Canceled || x.CancelReceipt == null || !x.Applied)) throw new InvalidOperationException(
                    "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                // The successor takes the stored revision and is marked applied before it replaces
                // the group.
                successor.Revision = current.Revision; successor.Applied = true;
                journal.Save(successor);
            }
        }
    }
}
