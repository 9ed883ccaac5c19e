/*
 * Links split child orders to a prebill group journal. It builds the receipt that a child is
 * checked against, attaches children to a root group and rebuilds each child's stored SwipData
 * from its group part. It also gates payment, close, cancel and storno of those children. Each
 * entry point first takes a prebill scope (EnterPrebill or EnterPrebillForStorno) and, except for
 * storno, checks CheckinRebindGuard readiness. It then finds the group through Storage's
 * prebill_root or the journal, and refuses by throwing when group, part and order disagree.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<Brarovo.Front.Api.Data.Screens.IScreen>, IObserver<Brarovo.Front.Api.Data.Common.EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, Brarovo.Front.Api.Data.Security.IUser)>
    {
        /// <summary>
        /// Builds the receipt that the engine compares with a group or part. All products must
        /// resolve to exactly one point of sale. Zero products give points.Length 0 and two
        /// products on two points give 2, and both throw. Discounts keep only applied discounts of
        /// DiscountType and sum them per order item id, so 10 and 5 on the same item become one
        /// entry of 15. Purchases are sorted by Id so the comparison does not depend on product
        /// order.
        /// </summary>
        private static PrebillReceipt PrebillReceiptFor(IOrder order, PrebillGroup group = null, PrebillPart part = null)
        {
            // A using over a null expression is legal and disposes nothing, so no external-net
            // part scope is opened when no group is given; part may still be null here.
            using (group == null ? null : CheckinExternalNet.OpenPrebillPart(group, part, order))
            {
            var products = PrebillProducts(order);
            var points = products.Select(x => PrebillPos(x).Id).Distinct().ToArray();
            if (points.Length != 1)
                throw new InvalidOperationException(
                    "SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            return new PrebillReceipt
            {
                Id = order.Id,
                PointOfSaleId = points[0],
                Basis = LoyaltyCalculationBase(order),
                Total = RealizedTotal(order),
                Prepayment = PrepaymentSum(order),
                Purchases = products.SelectMany(PrebillPurchases).OrderBy(x => x.Id).ToList(),
                Discounts = order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == DiscountType.Id)
                    .SelectMany(x => x.DiscountSumByOrderItemId).GroupBy(x => x.Key)
                    .ToDictionary(x => x.Key, x => x.Sum(v => v.Value))
            };
            }
        }
        /// <summary>
        /// Attaches children to an existing root group and returns false, before any child is
        /// marked, when the group is missing or canceled. The steps run in order: readiness of root
        /// and every child, pending marks, native-child marking, Attach with one receipt per child,
        /// then restore of every part. Pending marks are cleared only after all of these return.
        /// </summary>
        private static bool AttachPrebillSplit(Guid root, Guid[] children)
        {
            using (EnterPrebill(root, children))
            {
            CheckinRebindGuard.EnsureReady(root, "attach-prebill");
            foreach (var id in children) CheckinRebindGuard.EnsureReady(id, "attach-prebill-child");
            var store = PrebillStore;
            var group = store.Read(root);
            if (group == null || group.Canceled) return false;
            // PendingSplitOrders is used as a set keyed by child id, and the stored value plays no
            // part.
            foreach (var id in children) PendingSplitOrders.TryAdd(id, 0);
            PrebillEngine(store).MarkNativeChildren(
                group, children);
            // Each child's live order gets its receipt built against the group with no part, so
            // the external-net scope is opened at group level.
            PrebillEngine(store).Attach(group, children.Select(id =>
                PrebillReceiptFor(PluginContext.Operations.GetOrderById(id), group)).ToArray());
            // Restores every part of the group, including parts attached earlier, not only the
            // children passed in.
            foreach (var part in group.Parts) RestorePrebillChild(group, part);
            foreach (var id in children) PendingSplitOrders.TryRemove(id, out _);
            return true;
            }
        }
        /// <summary>
        /// Makes a child's stored SwipData agree with its group part. Two-part origin groups whose
        /// native child is a local-calculation exit are recovered instead. A successful
        /// CheckinRebindPrebill restore ends the work. A stored child that already points to this
        /// group and server order only gets its external-net value refreshed. A child whose close
        /// outcome is unknown is refused, and any other child is rebuilt from the part's request.
        /// </summary>
        private static void RestorePrebillChild(PrebillGroup group, PrebillPart part)
        {
            RememberTwoPosPrebillChildOrigin(group, part);
            // A part with no native id skips this check and goes straight to the rebind restore.
            if (part.NativeOrderId != null && group.Parts.Count == 2
                && CheckinRebindGroups.Origin(group.Parent))
            {
                var nativeId = part.NativeOrderId.Value;
                if (CashierFreedom.IsLocalCalculationExit(
                    nativeId, part.ServerOrderId, PluginContext.Operations))
                {
                    CashierFreedom.Recover(nativeId, PluginContext.Operations, false, false);
                    return;
                }
            }
            if (CheckinRebindPrebill.TryRestore(group, part))
            {
                RememberTwoPosPrebillChildOrigin(group, part);
                return;
            }
            // From here the part must carry a native id, and a null one makes .Value throw.
            var id = part.NativeOrderId.Value;
            // The live order is fetched only when the parent has a checkin_external_net value;
            // otherwise DerivePrebillChild receives null.
            var external = CheckinExternalNet.DerivePrebillChild(group, part,
                group.Parent?.checkin_external_net == null ? null
                    : PluginContext.Operations.GetOrderById(id));
            var child = Storage.GetData(id);
            // This second exit check applies only when Storage holds no child. It uses the
            // known-exit test, which does not take the operations object.
            if (child == null && group.Parts.Count == 2
                && CheckinRebindGroups.Origin(group.Parent)
                && CashierFreedom.IsKnownLocalCalculationExit(id, part.ServerOrderId))
            {
                CashierFreedom.Recover(id, PluginContext.Operations, false, false);
                return;
            }
            // A child is treated as current when its prebill_root is this group and its stored
            // server order id equals the part's. Then only a non-null external value is written
            // and synced, and nothing is rebuilt.
            if (child?.prebill_root == group.OrderId && child.order?.Id == part.ServerOrderId)
            {
                if (external != null) { child.checkin_external_net = external; Storage.SaveAndSync(id); }
                return;
            }
            // An unknown wallet answer is not proof that the child is safe to
            // regenerate. Keep its lease until support verifies the exact
            // external identity; never create a second calculation here.
            if (child?.close_outcome_unknown == true)
                throw new InvalidOperationException(
                "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            // Serializing and deserializing part.Request yields a separate Order, so setting its
            // Id below leaves the part's request unchanged.
            var order = JsonConvert.DeserializeObject<Order>(
                JsonConvert.SerializeObject(part.Request));
            order.Id = part.ServerOrderId;
            // Status is PAID when the part is paid, even if it is also canceled; CANCELED when
            // only canceled; otherwise PENDING. Identity fields are copied from the group parent.
            child = new SwipData
            {
                orderId = id, order = order, prebill_root = group.OrderId,
                parentOrderId = group.OrderId, manual = true,
                posOrder = true, braratro_waiter = true, is_order_edit_screen = true,
                manual_response = part.Calculation,
                pos = part.Pos, checkin_external_net = external,
                phone = group.Parent.phone, wallet_id = group.Parent.wallet_id,
                client = group.Parent.client, full_sum = PluginContext.Operations.GetOrderById(id).FullSum,
                status = part.Paid ? OrderStatusEnum.PAID : (part.Canceled ? OrderStatusEnum.CANCELED : OrderStatusEnum.PENDING)
            };
            // Removing before adding replaces any existing entry for this id, and SaveAndSync
            // persists the new one.
            Storage.RemoveData(id); Storage.AddData(child, true); Storage.SaveAndSync(id);
            RememberTwoPosPrebillChildOrigin(group, part);
            SplittedChildOrders[id] = group.OrderId;
            // The parent's split set is replaced with the native ids of all parts, which again
            // requires every part to carry one.
            SplittedOrders[group.OrderId] = new HashSet<Guid>(group.Parts.Select(x => x.NativeOrderId.Value));
        }
        /// <summary>
        /// Finds the group a child belongs to, or null for an ordinary order. With a stored
        /// prebill_root it reads that row directly. Otherwise it uses the journal's native-child
        /// lookup when available, or scans all groups, where SingleOrDefault throws if two groups
        /// list the same child.
        /// </summary>
        private static PrebillGroup FindPrebillChild(IPrebillJournal store, Guid id)
        {
            var root = Storage.GetData(id)?.prebill_root;
            var group = root == null
                ? (store is IPrebillChildLookup lookup ? lookup.FindNativeChild(id)
                    : store.All().SingleOrDefault(x => x.NativeChildren.Contains(id)))
                : store.Read(root.Value);
            // Non-empty lineage that cannot resolve to a journal row is not
            // an ordinary order: unfinished fiscal/wallet work may already exist.
            if (root != null && group == null)
                throw new InvalidOperationException(
                    "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            return group;
        }
        /// <summary>
        /// Decides whether a deleted-payment storno on a prebill child may proceed. It returns
        /// false when the order is not such a child, when the group row is absent or when the
        /// parent is not an eligible waiter check-in origin. Past that point a mismatch throws. The
        /// outer handlers let cancellation through and turn any other exception into a
        /// PrebillValidationException whose code is the current stage plus "-busy" or
        /// "-unavailable".
        /// </summary>
        private static bool TryValidatePrebillCheckinStorno(IOrder order,
            IReadOnlyCollection<Brarovo.Front.Api.Data.Payments.IPaymentItem> operationPayments)
        {
            var data = Storage.GetData(order.Id);
            if (data == null || data.prebill_root == null || operationPayments == null
                || !operationPayments.Any(x => x?.Status == PaymentStatus.Deleted)) return false;
            decimal? confirmedAmount = null; decimal? tender = null;
            var stage = "group-read";
            try { using (EnterPrebillForStorno(order.Id)) {
            Brarovo.Front.Api.Data.Payments.IPaymentItem[] original;
            var group = PrebillStore.Read(data.prebill_root.Value);
            if (group == null) return false;
            var parent = group.Parent ?? throw Invalid("group-origin-missing");
            // An eligible parent is a manual waiter edit-screen order that is not anonymous, is
            // not itself a child and has no wallet QR work pending. It must be identified by
            // wallet id or phone, and fastfood is allowed only with a verified generation.
            if (!parent.manual || !parent.posOrder || !parent.braratro_waiter
                || !parent.is_order_edit_screen || parent.anonimous
                || (parent.fastfood && !CheckinRebindPrebill.HasVerifiedGeneration(group, data))
                || parent.prebill_root != null || parent.parentOrderId != null
                || !(string.IsNullOrEmpty(parent.wallet_qr_prebill_order_id) && !parent.wallet_qr_sdk_pending
                && (!string.IsNullOrWhiteSpace(parent.wallet_id)
                    || !string.IsNullOrWhiteSpace(parent.phone)))) return false;
            stage = "order-lease";
            // Under the order lease the stored data must still be the same object read before the
            // lease, so any replacement in between aborts.
            using (OrderLocks.Enter(order.Id))
            {
            var snapshot = Storage.GetData(order.Id);
            if (!ReferenceEquals(snapshot, data)) throw Invalid("order-snapshot-changed");
            stage = "snapshot-validation";
            try { EnsureWaiterSnapshotReady(order.Id, false, false); }
            catch (OperationCanceledException) { throw Invalid("snapshot-not-ready"); }
            if (parent.financial_operation_pending || parent.close_outcome_unknown
                || parent.loyalty_outcome_unknown || parent.identity_binding_pending
                || parent.identity_binding_rejected || parent.split_preparation_pending)
                throw Invalid("parent-unresolved");
            if (group.OwnerTerminalId != PluginContext.Operations.GetHostTerminal().Id)
                throw Invalid("owner-mismatch");
            // A fiscal operation owns the bound order until its own result is committed.
            if (!string.IsNullOrEmpty(group.PendingOperation)) throw Invalid("group-pending");
            // The group must be bound, calculated and applied, with its parent canceled and no
            // expected prepayment.
            if (group.Canceled || !group.Bound || !group.Calculated || !group.Applied
                || !group.ParentCanceled || group.ExpectedPrepayment != decimal.Zero)
                throw Invalid("group-state-invalid");
            // Only an exact two-way split passes. It needs two parts and two distinct non-empty
            // native children that match the parts' native ids as a set, plus distinct server
            // order ids and points of sale, and a complete request and calculation on every part.
            if (group.OrderId != snapshot.prebill_root || group.OrderId != parent.orderId
                || snapshot.parentOrderId != group.OrderId || group.NativeChildren == null
                || group.Parts.Count != 2 || group.NativeChildren.Count != 2
                || group.NativeChildren.Any(x => x == Guid.Empty)
                || group.NativeChildren.Distinct().Count() != 2
                || group.Parts.Any(x => x == null || x.NativeOrderId == null || x.NativeOrderId == Guid.Empty
                    || string.IsNullOrWhiteSpace(x.ServerOrderId) || x.Request == null || x.Calculation == null)
                || group.Parts.Select(x => x.NativeOrderId.Value).Distinct().Count() != 2
                || group.Parts.Select(x => x.ServerOrderId).Distinct().Count() != 2
                || group.Parts.Select(x => x.PointOfSaleId).Distinct().Count() != 2
                || !group.NativeChildren.OrderBy(x => x).SequenceEqual(
                    group.Parts.Select(x => x.NativeOrderId.Value).OrderBy(x => x)))
                throw Invalid("group-mapping-mismatch");
            // The part for this order must be paid and not canceled, and the stored child must
            // also say PAID.
            var part = group.Parts.SingleOrDefault(x => x.NativeOrderId == order.Id);
            if (part == null || !part.Paid || part.Canceled || snapshot.status != OrderStatusEnum.PAID)
                throw Invalid("child-close-not-confirmed");
            if (snapshot.financial_operation_pending || snapshot.close_outcome_unknown
                || snapshot.loyalty_outcome_unknown || snapshot.remote_replica
                || snapshot.identity_binding_pending || snapshot.identity_binding_rejected
                || snapshot.split_preparation_pending || snapshot.single_checkin_discount_pending
                || snapshot.single_checkin_binding_invalid || snapshot.waiter_discount_pending
                || snapshot.waiter_binding_invalid) throw Invalid("child-unresolved");
            // The stored child must mirror its part: same server order id in order and
            // manual_response, same pos, the same waiter flags, not fastfood, and a request
            // referencing this group id.
            if (snapshot.orderId != order.Id || snapshot.order?.Id != part.ServerOrderId
                || snapshot.manual_response?.id != part.ServerOrderId || snapshot.pos != part.Pos
                || !snapshot.manual || !snapshot.posOrder || !snapshot.braratro_waiter
                || !snapshot.is_order_edit_screen || snapshot.anonimous || snapshot.fastfood
                || part.Calculation.id != part.ServerOrderId
                || part.Request.parentOrderRef != group.GroupId.ToString())
                throw Invalid("child-mapping-mismatch");
            stage = "route-read";
            // The route currently configured for the part's pos must still match the merchant,
            // store and cash recorded on the part and in its request.
            var route = PrebillApi.Route(part.Pos);
            if (route.Merchant != part.MerchantId || route.Store != part.StoreId
                || route.Cash != part.CashId || part.Request.MerchantId != part.MerchantId
                || part.Request.MerchantStore != part.StoreId
                || part.Request.MerchantCash != part.CashId)
                throw Invalid("route-mismatch");
            // close_confirmed_amount is written by TryClosePrebillChild. It must be positive and
            // equal both the part's calculated total and the stored response total.
            confirmedAmount = snapshot.close_confirmed_amount;
            if (!confirmedAmount.HasValue || confirmedAmount.Value <= 0m
                || confirmedAmount.Value != part.Calculation.total
                || confirmedAmount.Value != snapshot.manual_response.total)
                throw Invalid("close-amount-mismatch");
            var refunds = operationPayments.ToArray();
            original = order.Payments?.ToArray();
            // Refunds must pair one-to-one with the order's payments. Counts must be equal and
            // non-zero, every refund must be Deleted, ids must be unique and identified, and each
            // refund must match an original by id, type id, kind and sum.
            if (original == null || original.Length != refunds.Length || original.Length == 0
                || refunds.Any(x => !IsIdentifiedPayment(x)
                    || x.Status != PaymentStatus.Deleted)
                || original.Any(x => !IsIdentifiedPayment(x))
                || refunds.Select(x => x.Id).Distinct().Count() != refunds.Length
                || original.Select(x => x.Id).Distinct().Count() != original.Length
                || refunds.Any(x => !original.Any(p =>
                    p.Id == x.Id && p.Type.Id == x.Type.Id
                    && p.Type.Kind == x.Type.Kind && p.Sum == x.Sum)))
                throw Invalid("payments-mismatch");
            // The order must expose an empty, non-null payment discount collection.
            if (order.PaymentDiscounts == null || order.PaymentDiscounts.Count != 0)
                throw Invalid("payment-discount-or-advance");
            // The tender must equal the confirmed amount, except for change on a single cash
            // refund. With 850 confirmed, one cash refund of 1000 whose original first payment is
            // cash passes, while the same 1000 paid by card fails.
            tender = refunds.Sum(x => x.Sum);
            var slipTenderAllowed = tender.Value > confirmedAmount.Value
                && refunds.Length == 1 && refunds[0].Type.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash
                && original[0].Type.Kind == Brarovo.Front.Api.Data.Payments.PaymentTypeKind.Cash;
            if (tender.Value != confirmedAmount.Value && !slipTenderAllowed)
                throw Invalid("payment-amount-mismatch");
            stage = "receipt-validation";
            PrebillRules.Discounts(group);
            // The receipt is built for this exact part, so the part-level external scope is open.
            // It must carry no prepayment and satisfy PrebillRules.Matches.
            var receipt = PrebillReceiptFor(order, group, part);
            if (receipt.Prepayment != 0m || !PrebillRules.Matches(part, receipt))
                throw Invalid("receipt-mismatch");
            // Only a child that was actually closed through SWiP (never fast
            // food) may be confirmed by wallets after the native disposition.
            stage = "close-evidence";
            // A non-null answer is a problem code and becomes the exception code; null means the
            // wallet-side close is confirmed.
            var closeProblem = FinalOperations.ValidateWalletsCloseEvidence(
                part.Pos, part.ServerOrderId, confirmedAmount.Value);
            if (closeProblem != null) throw Invalid(closeProblem);
            // The logged reason tells a cash storno with change apart from one whose tender equals
            // the confirmed amount.
            LogCardPaymentEvidence(slipTenderAllowed
                ? "confirmed-full-cash-storno" : "confirmed-full-storno",
                order.Id, refunds, confirmedAmount.Value, true);
            return true;
            }
            } } catch (OperationCanceledException) {
            throw;
            } catch (OrderBusyException) {
            throw Invalid(stage + "-busy");
            } catch {
            throw Invalid(stage + "-unavailable");
            }
        }
        private static PrebillValidationException Invalid(string code) => new PrebillValidationException(code);
        /// <summary>
        /// A payment with a non-empty id and a real tender type.
        /// </summary>
        private static bool IsIdentifiedPayment(Brarovo.Front.Api.Data.Payments.IPaymentItem payment) =>
            payment != null && payment.Id != Guid.Empty && payment.Type?.Id is { } typeId && typeId != Guid.Empty;
        /// <summary>
        /// Only the first 12 characters of the hashed order id are logged. The empty catch keeps a
        /// logging failure from failing the validation.
        /// </summary>
        private static void LogCardPaymentEvidence(string reason, Guid orderId,
            Brarovo.Front.Api.Data.Payments.IPaymentItem[] payments, decimal confirmedAmount, bool confirmed)
        {
            // Amounts are formatted with the invariant culture so the decimal separator does not
            // depend on terminal settings.
            try { SafeLog.Info($"SELNOREN-PREBILL-STORNO stage=before-cheque operation={AtomicJsonFile.Hash(orderId.ToString("N")).Substring(0, 12)} payments={payments.Length} tender={payments.Sum(x => x.Sum).ToString(System.Globalization.CultureInfo.InvariantCulture)} confirmedAmount={confirmedAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)} decision={(confirmed ? "allow" : "reject")} reason={reason} requestSent=false"); } catch { }
        }
        /// <summary>
        /// Checks a payment on a prebill child against its group. An order with no group is allowed
        /// through unless it carries PrebillOwnerKey data while the journal has no row under its
        /// own id. A group owned by another terminal is refused. After the engine validates the
        /// receipt, every part is restored.
        /// </summary>
        private static void ValidatePrebillPayment(IOrder order)
        {
            using (EnterPrebill(order.Id))
            {
            CheckinRebindGuard.EnsureReady(order.Id, "validate-prebill-payment");
            var store = PrebillStore;
            var group = FindPrebillChild(store, order.Id);
            if (group == null)
            {
                // A foreign prepared origin whose journal is unreadable has no part
                // identity to validate here. Refuse rather than treating it as an ordinary order.
                if (PluginContext.Operations.TryGetOrderExternalDataByKey(order,
                        PrebillOwnerKey) != null && store.Read(order.Id) == null)
                    throw new InvalidOperationException(
                        "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                return;
            }
            if (group.OwnerTerminalId != PluginContext.Operations.GetHostTerminal().Id)
                throw new InvalidOperationException(
                    "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            PrebillEngine(store).ValidatePayment(group, PrebillReceiptFor(order, group));
            foreach (var part in group.Parts) RestorePrebillChild(group, part);
            }
        }
        /// <summary>
        /// Closes a child through the engine and returns false when the order belongs to no group.
        /// The journal close happens first, and only then is local data marked PAID with the
        /// realized total stored as the confirmed amount. That amount is what the storno check
        /// later requires to match.
        /// </summary>
        private static bool TryClosePrebillChild(IOrder order, SwipData data)
        {
            using (EnterPrebill(order.Id))
            {
            CheckinRebindGuard.EnsureReady(order.Id, "close-prebill-child");
            var store = PrebillStore;
            var group = FindPrebillChild(store, order.Id);
            if (group == null) return false;
            if (group.OwnerTerminalId != PluginContext.Operations.GetHostTerminal().Id)
                throw new InvalidOperationException(
                    "SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            PrebillEngine(store).CloseChild(group, PrebillReceiptFor(order, group));
            data.status = OrderStatusEnum.PAID;
            // The durable group journal is the close receipt. The child lease may
            // only be removed after this point; losing the response meanwhile is a
            // retryable business outcome, not a physically committed close.
            data.close_outcome_unknown = false;
            data.close_confirmed_amount = RealizedTotal(order);
            Storage.SaveAndSync(order.Id);
            return true;
            }
        }
        /// <summary>
        /// Cancels a root group before its order changes and refuses when the id is a child of some
        /// group. It returns true whenever a row exists under this id, whether it was canceled just
        /// now or earlier.
        /// </summary>
        private static bool CancelPrebillBeforeChange(Guid id)
        {
            using (EnterPrebill(id))
            {
            CheckinRebindGuard.EnsureReady(id, "cancel-prebill");
            var store = PrebillStore;
            if (FindPrebillChild(store, id) != null)
                throw new InvalidOperationException(
                    "SWiP: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.");
            var group = store.Read(id);
            if (group != null && !group.Canceled) PrebillEngine(store).Cancel(group);
            return group != null;
            }
        }
    }
}
