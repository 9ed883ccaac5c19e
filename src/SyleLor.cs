/*
 * Lets cashiers pull a check out of the plugin's loyalty handling so it can still be paid with
 * ordinary tenders. It covers two flows: orders whose bank loyalty outcome is unknown, and child
 * orders of an ordinary split. Each flow tests eligibility, asks the cashier with a chooser popup,
 * rereads the order through the operation service to catch changes, and then records the exit in
 * Host.CashierFreedom against an epoch captured at the start. Shared state lives in the static
 * Storage owner, compared by reference so that a replaced store aborts an exit already under way.
 * Refusals surface as OperationCanceledException or InvalidOperationException carrying
 * cashier-facing text, while errors from logging, popups and warnings are swallowed.
 */
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.UI;
using SmartWallet.Models;
using SmartWallet.Utilities;
using SmartWallet.Utilities.Manager;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    ///     Точка входа REST Front API плагина.
    /// </summary>
    [PluginLicenseModuleId(21019218)]
    public partial class SyleLor : IFrontPlugin, IDisposable,
                              IObserver<IScreen>,
                              IObserver<EntityChangedEventArgs<IOrder>>,
                              IObserver<(IOrder, IUser)>

    {
        /// <summary>
        /// ThreadStatic gives each thread its own slot, which starts as null on every thread; an
        /// initializer here would run on only one thread.
        /// </summary>
        [ThreadStatic]
        private static OrdinarySplitNativeEffect ordinarySplitEffect;
        [ThreadStatic]
        private static RecoveredRebindEffect recoveredRebindEffect;
        private const string AdditionInvalid = "SWiP: состав заказа изменился. Можно продолжить без расчёта SWiP.";
        private const string PrebillOwnerKey = "swip.prebill.owner.v1";
        [ThreadStatic]
        private static PrebillAdmission currentPrebillAdmission;
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        private static IPaymentType _bonus;
        private static IPaymentType _discount;
        /// <summary>
        /// A public static mutable list, so every plugin instance and thread shares the same
        /// processors.
        /// </summary>
        public static List<IPaymentProcessor> Processors = new List<IPaymentProcessor>();
        private readonly Reliability.LocalEventQueue blockingOrders;
        private readonly Host.LocalRecoveryCoordinator localRecovery;
        private readonly bool orderStoreUnavailableAtStartup;
        private System.Threading.Timer healthTimer;
        private Guid? editingOrderId;
        private readonly Reliability.LocalEventQueue _closedOrders;
        private readonly Reliability.LocalEventQueue _deletedOrders;
        private readonly Reliability.LocalEventQueue _canceledOrders;
        public SelnorenPaymentProcessor swipPaymentSystem;
        private System.Threading.Timer stateTimer;
        private System.Threading.Timer timeoutTimer;
        private System.Threading.Timer fastfoodTimer;
        public static Clicker clicker;
        private HttpServer server;
        private static IPaymentType _sbp;

        /// <summary>
        /// Accepts only a top-level order in New or Bill status whose applied and payment discounts
        /// all use the plugin's discount type and whose payments (including a payment discount's
        /// payment item) never use the Discount, Bonus or SBP types. A null order yields false, and
        /// empty collections pass because All is true on an empty sequence.
        /// </summary>
        private static bool CanPayBankExitOrder(IOrder order)
        {
            return order != null &&
                !order.ParentOrderId.HasValue &&
                (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) &&
                order.AppliedDiscounts.All(delegate (IAppliedDiscountItem x) { return SyleLor.DiscountType.Name == ((x != null && x.Discount != null) ? x.Discount.DiscountType?.Name : null); }) &&
                order.Payments.All(delegate (IPaymentItem x) { return SyleLor.Discount != ((x != null) ? x.Type : null) && SyleLor.Bonus != ((x != null) ? x.Type : null) && SyleLor.SBP != ((x != null) ? x.Type : null); }) &&
                order.PaymentDiscounts.All(delegate (IAppliedDiscountItem x) { return SyleLor.DiscountType.Name == ((x != null && x.Discount != null) ? x.Discount.DiscountType?.Name : null) && (x.Discount.DiscountPaymentItem == null || (SyleLor.Discount != x.Discount.DiscountPaymentItem.Type && SyleLor.Bonus != x.Discount.DiscountPaymentItem.Type && SyleLor.SBP != x.Discount.DiscountPaymentItem.Type)); });
        }

        /// <summary>
        /// The log carries only the first 12 characters of a hash of the order id, not the id
        /// itself. Any logging failure is ignored so tracing cannot break payment.
        /// </summary>
        private static void TraceBankUnknownExit(Guid id, string decision)
        {
            try { SafeLog.Info("SWIP-BANK-UNKNOWN-EXIT operation=" + Reliability.AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) + " decision=" + decision + " requestSent=false"); } catch { }
        }

        /// <summary>
        /// If the fresh read throws, the exit is traced and the observed snapshot is returned
        /// instead, so callers then compare against stale data. A null from TryGetOrderById is
        /// passed through.
        /// </summary>
        private static IOrder ReadBankExitOrder(IOrder observed, IOperationService operations)
        {
            try { return operations.TryGetOrderById(observed.Id); } catch { TraceBankUnknownExit(observed.Id, "native-read-unavailable"); return observed; }
        }

        /// <summary>
        /// Returns quietly only when the reread order has the same id, revision and ResultSum and
        /// still passes CanPayBankExitOrder. Example: a quote taken at revision 7 with sum 1500,
        /// read again at revision 8 after an item was added, shows the popup and throws. Popup
        /// failures are ignored, but the throw always happens.
        /// </summary>
        private static void ConfirmBankExitQuote(IOrder order, int revision, decimal sum, IOperationService operations, IViewManager view)
        {
            var current = ReadBankExitOrder(order, operations);
            if (current != null && current.Id == order.Id && current.Revision == revision && current.ResultSum == sum && CanPayBankExitOrder(current)) return;
            try { if (view != null) view.ShowOkPopup("SWiP", "Чек изменился. Проверьте его и подтвердите актуальную оплату в braratro.", null); } catch { }
            throw new OperationCanceledException("Чек изменился. Проверьте его и подтвердите актуальную оплату в braratro.");
        }

        /// <summary>
        /// Returns false when the recovery mapping shows no unknown-exit origin, or when the order
        /// cannot be paid and no exit was selected. Returns true once an exit is confirmed and
        /// throws in every other case. scopedExit is set to true before any throw on the committed
        /// paths, so the caller can tell this flow was entered even when an exception follows.
        /// </summary>
        private static bool TryHandleBankUnknownExit(IOrder order, IOperationService operations, IViewManager view, ref bool scopedExit)
        {
            var id = order.Id;
            var owner = Storage;
            var data = owner?.GetRecoveryMapping(id);
            if (!BankExternalDiscount.HasUnknownExitOrigin(data, id)) return false;
            // These values identify the loyalty request as it stood on entry; request_current
            // compares against them later.
            var server = data.order.Id;
            var attempt = data.loyalty_request_id;
            var request = data.loyalty_request_hash;
            var context = data.loyalty_context_hash;
            var points = data.loyalty_requested_points;
            // Checks again that Storage is still the same owner object and that its mapping still
            // holds the same server order, request id, hashes and requested points. Any change
            // means another attempt has replaced this one.
            Func<bool> request_current = () => ReferenceEquals(owner, Storage) && owner.GetRecoveryMapping(id) is var d && d?.order?.Id == server && d.loyalty_request_id == attempt && d.loyalty_request_hash == request && d.loyalty_context_hash == context && d.loyalty_requested_points == points;
            var epoch = BankExternalDiscount.ExitEpoch(data);
            var selected = Host.CashierFreedom.SelectedExitEpoch(id);
            // The selected epoch is read again after the detached check. Only if it is still
            // missing is the order treated as detached with no recorded choice, which is refused.
            if (!selected.HasValue && Host.CashierFreedom.IsDetached(id))
            {
                selected = Host.CashierFreedom.SelectedExitEpoch(id);
                if (!selected.HasValue)
                {
                    scopedExit = true;
                    throw new OperationCanceledException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                }
            }
            // A choice made earlier is honoured only when it matches the mapping's exit epoch and
            // no ordinary check-in reentry has been published. The quote is then checked against
            // the order's own revision and sum, and the request identity and current selection are
            // checked again.
            if (selected.HasValue)
            {
                scopedExit = true;
                if (selected.Value != epoch || Host.OrdinaryCheckinReentry.IsPublished(id))
                    throw new OperationCanceledException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                Host.OrdinaryCheckinReentry.RestoreSelectedExitEpoch(owner, id, selected.Value);
                ConfirmBankExitQuote(order, order.Revision, order.ResultSum, operations, view);
                if (!request_current() || !Host.CashierFreedom.SelectedExitCurrent(owner, id, selected.Value)) throw new OperationCanceledException("Чек изменился. Проверьте его и подтвердите актуальную оплату в braratro.");
                return true;
            }
            // The eligibility check comes before anything is captured, so an unpayable order
            // leaves scopedExit false.
            if (!CanPayBankExitOrder(order)) return false;
            // The Observe scope stays open over the capture, the popup and the exit, and is
            // disposed on every return or throw.
            using (Host.OrdinaryCheckinReentry.Observe(id))
            {
                var captured = Host.OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, id, true);
                // Without a captured epoch the exit cannot be recorded, so this returns false
                // before committing.
                if (captured == null) return false;
                scopedExit = true;
                var revision = order.Revision;
                var sum = order.ResultSum;
                var answer = default(int?);
                // -1 is passed as the popup's last argument. Index 1 is "continue without", so any
                // other answer cancels. A null view also cancels, because the answer stays null,
                // and a popup that throws becomes a cancellation.
                try { answer = view?.ShowChooserPopup(
                    "Результат списания SWiP не подтверждён. Продолжить оплату этого чека без SWiP?",
                    new[] { "Вернуться к заказу", "Продолжить без SWiP" },
                    -1); }
                catch { throw new OperationCanceledException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку."); }
                if (answer != 1) throw new OperationCanceledException("Результат списания SWiP не подтверждён. Продолжить оплату этого чека без SWiP?");
                // The order is read again after the cashier's answer, so edits made before the
                // exit is recorded are caught here.
                var current = ReadBankExitOrder(order, operations);
                if (current == null || current.Id != id || !CanPayBankExitOrder(current)) throw new OperationCanceledException("Чек изменился. Проверьте его и подтвердите актуальную оплату в braratro.");
                // The mapping must be the very object captured on entry; a replacement aborts the
                // exit even if its content is equal.
                if (!owner.TryGetCurrentRecoveryMapping(id, out var latest)) latest = owner.GetRecoveryMapping(id);
                if (!ReferenceEquals(latest, data) || !Host.CashierFreedom.ExitSelectedBankUnknown(captured, server, operations, data, epoch, request_current))
                    throw new OperationCanceledException("Чек изменился. Проверьте его и подтвердите актуальную оплату в braratro.");
                TraceBankUnknownExit(id, "local-exit");
                // Revision and sum were saved before the popup, so any change made while it was
                // open aborts the exit after the local exit has been recorded.
                ConfirmBankExitQuote(order, revision, sum, operations, view);
                if (!request_current() || !Host.CashierFreedom.SelectedExitCurrent(owner, id, epoch)) throw new OperationCanceledException("Чек изменился. Проверьте его и подтвердите актуальную оплату в braratro.");
                return true;
            }
        }

        /// <summary>
        /// Checks that the order looks exactly as the loyalty calculation expects, then returns the
        /// total of its applied discounts. It throws InvalidOperationException when the settings
        /// block external discounts, when the order is a child, fiscalized, prepaid, not New or
        /// Bill, or already has payment discounts.
        /// </summary>
        internal static decimal VerifyBankExternalDiscountNative(IOrder order, decimal? existingProjection, Guid? replayPaymentId)
        {
            if (Settings.Default.block_external_discount || order == null || order.ParentOrderId.HasValue || order.IsFiscalizedBeforePayment || order.WasPrepaid || order.Status != OrderStatus.New && order.Status != OrderStatus.Bill || order.PaymentDiscounts.Count != 0) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            var ownManual = false;
            var ownNet = false;
            // Each payment must be a new, non-prepay, non-negative item with a type and a
            // non-empty id. A null or empty payment list passes this loop untouched.
            foreach (var item in order.Payments)
            {
                if (item == null || item.Type == null || item.Id == Guid.Empty || item.IsPrepay || item.Sum < 0 || item.Status != PaymentStatus.New)
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                if (_discount?.Id == item.Type.Id)
                {
                    // At most one Discount payment is allowed, and only on replay with a sum equal
                    // to existingProjection. A null projection never equals the sum, so it throws.
                    if (ownNet || !replayPaymentId.HasValue || existingProjection != item.Sum) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                    ownNet = true;
                }
                else if (_bonus?.Id == item.Type.Id)
                {
                    // At most one Bonus payment is allowed, and it must be the replay payment with
                    // a zero sum.
                    if (!ownManual && replayPaymentId.HasValue && item.Id == replayPaymentId.Value && item.Sum == 0) ownManual = true;
                    else throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                }
                else if (_swipTypeGuids.Contains(item.Type.Id) || (item.Type.Kind != PaymentTypeKind.Card && item.Type.Kind != PaymentTypeKind.Credit))
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            }
            // On replay the zero-sum bonus payment is required, not just allowed.
            if (replayPaymentId.HasValue && !ownManual) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            decimal markupPart = 0;
            foreach (var item in order.AppliedDiscounts)
            {
                // DiscountType is read only for non-zero sums. A non-zero discount of the
                // configured type is refused because that amount must not yet be on the order.
                if (item.DiscountSum < 0 || (item.DiscountSum != 0 && item.Discount.DiscountType.Name == Settings.Default.discount_type))
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                markupPart += item.DiscountSum;
            }
            // Example: FullSum 1000, ResultSum 900, discounts 60 and 40 give 100, which is
            // returned. With ResultSum 950 the sums disagree and it throws. A zero total also
            // throws.
            if (markupPart <= 0 || order.FullSum - order.ResultSum != markupPart)
                throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
            return markupPart;
        }

        /// <summary>
        /// A parent qualifies as a plain split origin only if CheckinRebindGroups.Origin accepts it
        /// and it carries none of the markers for replica, prebill root, parent order, external
        /// net, prepayment attempt, waiter positional origin or creation, or split basket parts.
        /// </summary>
        private static bool OrdinarySplitOrigin(SwipData parent)
        {
            return CheckinRebindGroups.Origin(parent) && !parent.remote_replica && !parent.prebill_root.HasValue &&
                !parent.parentOrderId.HasValue && parent.checkin_external_net == null &&
                !parent.checkin_prepayment_attempt_id.HasValue && !parent.waiter_positional_origin &&
                !parent.waiter_positional_created && parent.checkin_split_basket?.Parts == null;
        }

        /// <summary>
        /// Used when no parent record is found. A null child yields false through the posOrder ==
        /// true test. The child must be a POS order on the edit screen with a parent id, a check-in
        /// origin, no anonymity, no pending wallet QR prebill, and none of the parent's excluded
        /// markers.
        /// </summary>
        private static bool OrdinarySplitChildOrigin(SwipData child)
        {
            return child?.posOrder == true && child.is_order_edit_screen && !child.anonimous &&
                HasCheckinOrigin(child) && !child.waiter_positional_origin &&
                !child.waiter_positional_created && string.IsNullOrEmpty(child.wallet_qr_prebill_order_id) &&
                !child.wallet_qr_sdk_pending && child.parentOrderId.HasValue && !child.remote_replica &&
                !child.prebill_root.HasValue && child.checkin_external_net == null &&
                !child.checkin_prepayment_attempt_id.HasValue && child.checkin_split_basket?.Parts == null;
        }

        /// <summary>
        /// The parent is looked up first on the child's own snapshot, then in local exit evidence
        /// for the root, then in the first local exit snapshot entry under that root. The result
        /// may be null.
        /// </summary>
        private static SwipData OrdinarySplitParent(ListStorage<SwipData> owner, SwipData child, Guid root)
        {
            return child?.split_parent_snapshot ??
                owner.GetLocalExitEvidence(root) ??
                owner.GetLocalExitSnapshot().FirstOrDefault(x => x.parentOrderId == root)?.split_parent_snapshot;
        }

        internal static bool IsOrdinaryNativeTender(IPaymentType type)
        {
            // If Discount, Bonus or SBP is unset, its Id comparison is with null and never
            // excludes a type.
            return type != null && !_swipTypeGuids.Contains(type.Id) && type.Id != Discount?.Id && type.Id != Bonus?.Id && type.Id != SBP?.Id;
        }

        /// <summary>
        /// Takes the parent id from local evidence and falls back to the native parent. If both are
        /// present they must agree. The check passes either through a qualifying parent whose
        /// orderId is the root, or through a qualifying child when no parent record exists. root
        /// stays Guid.Empty whenever false is returned.
        /// </summary>
        internal static bool OrdinarySplitExitIdentity(ListStorage<SwipData> owner, Guid id, Guid? nativeParent, out Guid root)
        {
            root = Guid.Empty;
            var child = owner.GetLocalExitEvidence(id);
            var observed = child?.parentOrderId ?? nativeParent;
            if (!observed.HasValue || (nativeParent.HasValue && nativeParent != observed)) return false;
            var parent = OrdinarySplitParent(owner, child, observed.Value);
            if (!((OrdinarySplitOrigin(parent) && parent.orderId == observed.Value) ||
                (parent == null && OrdinarySplitChildOrigin(child))) ||
                child?.remote_replica == true || child?.prebill_root.HasValue == true ||
                child?.checkin_external_net != null || child?.checkin_prepayment_attempt_id.HasValue == true ||
                child?.waiter_positional_origin == true || child?.waiter_positional_created == true ||
                child?.checkin_split_basket?.Parts != null)
                return false;
            root = observed.Value;
            return true;
        }

        /// <summary>
        /// Applies only with multimerchants on and to New or Bill orders. A child already detached,
        /// or one that has finished preparation (not pending, calculation ready and not in
        /// PendingSplitOrders), gets no scope.
        /// </summary>
        private static OrdinarySplitExitScope CaptureOrdinarySplitExit(IOrder order)
        {
            if (!Settings.Default.use_multimerchants || order == null ||
                order.Status != OrderStatus.New && order.Status != OrderStatus.Bill) return null;
            var owner = Storage;
            var child = owner.GetLocalExitEvidence(order.Id);
            if (!OrdinarySplitExitIdentity(owner, order.Id,
                    Host.CashierFreedom.SplitParent(order, PluginContext.Operations), out var root) ||
                child?.cashier_detached == true || (child != null && !child.split_preparation_pending &&
                child.split_calculation_ready && !PendingSplitOrders.ContainsKey(order.Id))) return null;
            var epoch = Host.OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, order.Id, true);
            // A null scope is returned when no epoch can be captured or when this epoch has
            // already been selected, so the same exit is not offered twice.
            if (epoch == null || Host.CashierFreedom.SelectedExitEpoch(order.Id) == epoch.Value) return null;
            return new OrdinarySplitExitScope
            {
                Id = order.Id,
                Root = root,
                Owner = owner,
                Parent = OrdinarySplitParent(owner, child, root),
                Server = child?.order?.Id,
                Epoch = epoch
            };
        }

        private static bool OfferOrdinarySplitExit(IOrder order, IOperationService operations, IViewManager view)
        {
            // True whenever a scope existed and the cashier was asked, whatever the outcome:
            // Returned, Interrupted or Selected.
            return ChooseOrdinarySplitExit(CaptureOrdinarySplitExit(order), operations, view) != OrdinarySplitExitResult.NotApplicable;
        }

        /// <summary>
        /// Reads the order before and after the popup, and read failures are ignored as null. If
        /// the id changes, the parent differs from the root, or the parent or revision changes
        /// between the two reads, the result is Interrupted. paymentEntry suppresses popups, and an
        /// unconfirmed removal then produces an operation warning instead.
        /// </summary>
        private static OrdinarySplitExitResult ChooseOrdinarySplitExit(OrdinarySplitExitScope scope, IOperationService operations, IViewManager view, bool paymentEntry = false)
        {
            if (scope == null) return OrdinarySplitExitResult.NotApplicable;
            IOrder removalObserved = null;
            try { removalObserved = operations.TryGetOrderById(scope.Id); } catch { }
            var observedRevision = removalObserved?.Revision;
            var observedParent = removalObserved?.ParentOrderId;
            var choice = view.ShowChooserPopup(
                "SWiP — Отменить применение SWiP",
                new[]
                {
                    "Вернуться к заказу",
                    "Продолжить без SWiP"
                });
            if (choice != 1) return OrdinarySplitExitResult.Returned;
            var owner = scope.Owner;
            var latest = default(IOrder);
            try { latest = operations.TryGetOrderById(scope.Id); } catch { }
            // The cross-read comparison runs only when both reads returned an order, so a missing
            // read skips that test.
            if ((removalObserved != null && (removalObserved.Id != scope.Id || (observedParent.HasValue && observedParent.Value != scope.Root))) ||
                (latest != null && (latest.Id != scope.Id || (latest.ParentOrderId.HasValue && latest.ParentOrderId.Value != scope.Root))) ||
                (removalObserved != null && latest != null && (latest.ParentOrderId != observedParent || latest.Revision != observedRevision)))
            {
                if (!paymentEntry) OrdinarySplitExitNotice(view, "Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
                return OrdinarySplitExitResult.Interrupted;
            }
            var evidence = owner.GetLocalExitEvidence(scope.Id);
            var parent = OrdinarySplitParent(owner, evidence, scope.Root) ?? scope.Parent;
            // Aborts if Storage was replaced, if the evidence now carries an excluded marker or
            // another parent, or if neither the parent nor the lone child qualifies. Only then
            // does it call ExitSelectedOrdinary. That call gets the server id from the evidence or
            // the scope, a flag telling whether both reads succeeded, and the revision seen before
            // the popup.
            if (!ReferenceEquals(Storage, owner) ||
                (evidence != null && (evidence.parentOrderId != scope.Root || evidence.remote_replica || evidence.prebill_root.HasValue ||
                    evidence.checkin_external_net != null || evidence.checkin_prepayment_attempt_id.HasValue ||
                    evidence.waiter_positional_origin || evidence.waiter_positional_created ||
                    evidence.checkin_split_basket?.Parts != null)) ||
                ((!OrdinarySplitOrigin(parent) || parent.orderId != scope.Root) &&
                    (parent != null || !OrdinarySplitChildOrigin(evidence))) ||
                !Host.CashierFreedom.ExitSelectedOrdinary(scope.Epoch, evidence?.order?.Id ?? scope.Server, operations, out var confirmed, removalObserved != null && latest != null, observedRevision))
            {
                if (!paymentEntry) OrdinarySplitExitNotice(view, "Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
                return OrdinarySplitExitResult.Interrupted;
            }
            if (paymentEntry)
            {
                if (!confirmed) OrdinarySplitExitWarning(operations);
            }
            else OrdinarySplitExitNotice(view, confirmed
                ? "Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки."
                : "Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
            return OrdinarySplitExitResult.Selected;
        }

        /// <summary>
        /// Popup failures are swallowed so a notice can never undo an exit that has already been
        /// recorded.
        /// </summary>
        private static void OrdinarySplitExitNotice(IViewManager view, string message)
        {
            try { view.ShowOkPopup("SWiP", message); } catch { }
        }

        private static void OrdinarySplitExitWarning(IOperationService operations)
        {
            try { operations.AddWarningMessage("SWiP отключён для этого чека. Снятие скидки не подтверждено; проверьте итоговую сумму перед оплатой.", "SWiP"); } catch { }
        }

        /// <summary>
        /// True when another order under the same root has left, either by its local flag or
        /// through CashierFreedom.
        /// </summary>
        private static bool OrdinarySplitSiblingExited(OrdinarySplitExitScope scope)
        {
            return scope.Owner.GetLocalExitSnapshot().Any(x => x.orderId != scope.Id && x.parentOrderId == scope.Root &&
                (x.cashier_detached || Host.CashierFreedom.IsDetached(x.orderId)));
        }

        private static bool OrdinarySplitOutcomeUnknown(OrdinarySplitExitScope scope)
        {
            // Unknown loyalty or close outcomes, or a pending financial operation, on either the
            // parent or the child evidence count.
            bool Unknown(SwipData data) => data != null && (data.loyalty_outcome_unknown || data.close_outcome_unknown || data.financial_operation_pending);
            return Unknown(scope.Parent) || Unknown(scope.Owner.GetLocalExitEvidence(scope.Id));
        }

        /// <summary>
        /// When a sibling has already left or an outcome is unknown, the exit is offered at once
        /// instead of preparing the split. Otherwise the split is prepared and false is returned.
        /// Only split-correction or not-ready failures turn into an exit offer, and only when a
        /// scope exists; any other exception propagates.
        /// </summary>
        private bool PrepareSplitAtNavigation(IOrder order, IOperationService operations, IViewManager view)
        {
            var exitScope = CaptureOrdinarySplitExit(order);
            if (exitScope != null && (OrdinarySplitSiblingExited(exitScope) || OrdinarySplitOutcomeUnknown(exitScope)))
                return FinishOrdinarySplitNavigationExit(ChooseOrdinarySplitExit(exitScope, operations, view, true));
            try
            {
                PrepareNativeSplitForPayment(order.Id, operations, false, exitScope != null);
                EnsureSplitPreparationReady(order.Id, exitScope != null);
                return false;
            }
            catch (Exception x) when (exitScope != null && (x is SplitBillCorrectionRequiredException || x is OrdinarySplitNotReadyException))
            {
                try { SafeLog.Info("SWIP-ORDINARY-SPLIT stage=exit-offer reason=preparation-failed requestSent=false"); } catch { }
                return FinishOrdinarySplitNavigationExit(ChooseOrdinarySplitExit(exitScope, operations, view, true));
            }
        }

    }
}
