/*
 * Re-binds the loyalty customer of a group of linked POS orders. After the cashier consents, it
 * cancels open bills and the old loyalty orders, creates new ones, binds the chosen wallet or
 * phone, calculates the points write-off and reapplies the resulting discounts. TryExecute decides
 * whether a rebind applies and takes a lease on the group root plus per-order locks. It then
 * either resumes an unfinished intent from CheckinRebindJournal or captures a fresh group and
 * starts one, and Continue drives the stages in order. Each stage saves a started flag before its
 * external call and a confirmed flag after it, so a rerun skips finished work and refuses stages
 * whose outcome is unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{

internal static class CheckinCustomerRebind
{
    /// <summary>
    /// Used when the rebind stopped at a point whose outcome must be checked by hand; the message
    /// tells the cashier to open Check-in and not to pay the order until the result is confirmed.
    /// </summary>
    private const string RebindIncomplete =
        "SelnoRen: перепривязка покупателя не завершена. Откройте SelnoRen Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.";

    /// <summary>
    /// Used when the order or group state does not allow a rebind, such as a changed group, a
    /// changed route or a server response that fails validation; the message asks the cashier to
    /// check payments and linked checks.
    /// </summary>
    private const string RebindUnavailable =
        "SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.";

    /// <summary>
    /// Returns false when there is no rebind to run for this order. Returns true when the rebind
    /// ran, was resumed, was already complete, was declined at the consent prompt, or ended in the
    /// cashier recovery path. Other failures are rethrown when the recovery filter does not match
    /// or the cashier chooses to return to the order.
    /// </summary>
    internal static bool TryExecute(SyleLor plugin, IOrder order,
        IOperationService operations, IViewManager view)
    {
        try
        {
            var journal = CheckinRebindJournal.Current;
            var intent = journal.Find(order.Id);
            var current = SyleLor.Storage.GetData(order.Id);
            // With no open intent, a rebind is only offered for a manual POS order that already
            // has a loyalty response and no pending single check-in discount. An unfinished intent
            // skips these checks so it can still be resumed.
            if ((intent == null || (intent.Completed && intent.CompletionObserved)))
            {
                if (current?.single_checkin_discount_pending == true) return false;
                if (current?.manual_response == null || !current.manual || !current.posOrder) return false;
            }
            // An unfinished intent supplies the group to lock. Otherwise the current group is
            // captured here only to learn which orders to lock, and it is captured again once the
            // locks are held.
            var local = intent != null && (!intent.Completed || !intent.CompletionObserved)
                ? intent : CheckinRebindGroups.Capture(order.Id);
            if (local == null) return false;
            // The lease on the root id is held until the method returns, so it covers the whole
            // Continue call.
            using var globalLease = journal.Lease(local.RootId);
            // Per-order locks are taken in ascending id order, so two callers locking overlapping
            // groups acquire them in the same sequence. They are released in reverse in the
            // finally block.
            var orderLocks = new List<IDisposable>();
            try
            {
                // Lock the stable scope first, then revalidate the exact group
                // after obtaining per-order slots; a split can win that race.
                foreach (var id in local.Parts.Select(x => x.NativeId).Concat(new[] { local.RootId })
                    .Distinct().OrderBy(x => x))
                    orderLocks.Add(OrderLocks.Enter(id));
                // Re-read under the locks, because another caller may have started or finished a
                // rebind between the first read and lock acquisition.
                intent = journal.Find(order.Id);
                CheckinRebindIntent latest;
                if (intent != null && (!intent.Completed || !intent.CompletionObserved))
                {
                    latest = intent;
                    // The resumed intent must cover exactly the locked orders. Comparing sorted
                    // native ids ignores part order, so {3,7} against {7,3} passes while {3,7}
                    // against {3} fails.
                    if (!local.Parts.Select(x => x.NativeId).OrderBy(x => x)
                            .SequenceEqual(latest.Parts.Select(x => x.NativeId).OrderBy(x => x)))
                        throw new InvalidOperationException(RebindIncomplete);
                    // Completed but not observed happens when the process stopped between the last
                    // two saves in Continue; this branch only records the observation and returns.
                    if (latest.Completed)
                    {
                        latest.CompletionObserved = true;
                        journal.Save(latest);
                        Trace(latest, "completed-recovery", "ready", false);
                        return true;
                    }
                    journal.EnsureMembers(latest);
                    // A bind or calculation that was started but not confirmed may or may not have
                    // reached the server, so the flow stops for manual checking instead of sending
                    // the request twice.
                    if ((latest.BindStarted && !latest.Bound)
                        || (latest.CalculationStarted && !latest.Calculated))
                        throw new InvalidOperationException(RebindIncomplete);
                    // Storage is checked and re-pointed to each part's old or new loyalty order
                    // before the stages continue.
                    RestoreMappings(latest);
                    CheckinRebindGroups.ValidateCurrent(latest);
                }
                else
                {
                    // A fresh capture under the locks must have the same root and member ids as
                    // the capture used to pick the locks; otherwise the group changed in between
                    // and the locks do not cover it.
                    latest = CheckinRebindGroups.Capture(order.Id)
                        ?? throw new InvalidOperationException(RebindUnavailable);
                    if (latest.RootId != local.RootId
                        || !latest.Parts.Select(x => x.NativeId).OrderBy(x => x)
                            .SequenceEqual(local.Parts.Select(x => x.NativeId).OrderBy(x => x)))
                        throw new InvalidOperationException(RebindUnavailable);
                    // Declining the consent prompt returns true before any intent is started, so
                    // nothing has been cancelled.
                    if (!view.ShowYesNoPopup("SelnoRen",
                        "Текущий расчёт лояльности SelnoRen будет отменён во всех связанных чеках. Для выбранного покупателя будет выполнен новый расчёт. Продолжить?",
                        "Продолжить", "Отмена"))
                    {
                        Trace(latest, "consent", "declined", false);
                        return true;
                    }
                    Trace(latest, "consent", "accepted", false);
                    // The chosen customer is read first, then the group and each part's old
                    // loyalty data are checked. Wallet and phone are copied onto the intent only
                    // after all checks pass.
                    var identity = CheckinRebindIdentity.Read(view);
                    CheckinRebindGroups.ValidateCurrent(latest);
                    foreach (var part in latest.Parts)
                        CheckinRebindGroups.ValidateOld(SyleLor.Storage.GetData(part.NativeId));
                    latest.Wallet = identity.Item1; latest.Phone = identity.Item2;
                    SyleLor.RebindBegin(latest, journal);
                    OrdinaryCheckinReentry.IntentStarted(latest);
                    // From here the intent is recorded as started, so a later call that finds it
                    // unfinished in the journal resumes through the branch above without asking
                    // for consent again.
                    Trace(latest, "intent", "saved", false);
                    FaultPoints.Hit("rebind.intent-saved");
                }
                Continue(latest, journal, operations, view);
                return true;
            }
            finally
            {
                // Locks are disposed in reverse of acquisition, also when Continue throws.
                for (var i = orderLocks.Count - 1; i >= 0; i--) orderLocks[i].Dispose();
            }
        }
        catch (Exception exception) when (view != null
            && !(exception is PaymentActionCancelledException)
            && !OrdinaryCheckinReentry.Stale(order.Id)
            && !CashierFreedom.IsDetached(order.Id))
        {
            // The handler runs only with a view, for failures other than a cancelled payment
            // action, and only while the order is neither stale for re-entry nor already detached.
            // Choice 0 removes the loyalty calculation; any other result rethrows the original
            // exception.
            var recovery = view.ShowChooserPopup(
                "SelnoRen — Отменить применение SelnoRen",
                new[] { "Отменить расчёт SelnoRen / продолжить без SelnoRen", "Вернуться к заказу" },
                -1, ButtonWidth.WIDER);
            if (recovery != 0) throw;
            // Exit reports whether the discount was fully removed. On false the check is still
            // detached, and the message asks the cashier to verify discounts and reconcile the
            // server result.
            var detached = CashierFreedom.Exit(order.Id, operations);
            view.ShowOkPopup("SelnoRen", detached
                ? "Расчёт SelnoRen удалён. Можно продолжить работу с чеком или применить SelnoRen заново."
                : "Чек отвязан от SelnoRen. Не удалось полностью убрать скидку SelnoRen: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.", null);
            return true;
        }
    }

    /// <summary>
    /// Runs the stages in fixed order: cancel bills, cancel old loyalty orders, create new ones,
    /// bind, choose points, calculate, apply discounts natively and publish. Each stage checks its
    /// own confirmed flag, so a resumed intent skips work already done.
    /// </summary>
    private static void Continue(CheckinRebindIntent intent,
        CheckinRebindJournal journal, IOperationService operations, IViewManager view)
    {
        // ValidateCurrent is repeated before each stage and part, so a group change between steps
        // stops the flow before the next external call.
        CheckinRebindGroups.ValidateCurrent(intent);
        foreach (var part in intent.Parts)
        {
            var native = operations.GetOrderById(part.NativeId);
            // Only parts in Bill status are cancelled. The stage is saved before the SDK call so a
            // restart knows a cancel may have been sent.
            if (native.Status != OrderStatus.Bill) continue;
            intent.Stage = "BillCancelPending";
            journal.Save(intent);
            Trace(intent, "bill-cancel", "sdk-dispatch", false);
            operations.CancelBill(native, operations.GetDefaultCredentials());
            // The cancel is confirmed by reading the order back; any status other than New stops
            // the rebind.
            if (operations.GetOrderById(part.NativeId).Status != OrderStatus.New)
                throw new InvalidOperationException(RebindIncomplete);
            part.BillCanceled = true; journal.Save(intent);
            FaultPoints.Hit("rebind.bill-canceled");
        }
        CheckinRebindGroups.ValidateCurrent(intent);
        foreach (var part in intent.Parts)
        {
            CheckinRebindGroups.ValidateCurrent(intent);
            var old = CancelEvidence(part);
            // CancelEvidence returns null when nothing is journalled for the old order yet. It
            // throws if a record exists but is not a single confirmed cancel.
            if (old == null)
            {
                // A part already marked cancelled with no journal record cannot be reconciled
                // automatically.
                if (part.Canceled) throw new InvalidOperationException(RebindIncomplete);
                // CancelStarted is saved before dispatch, because CancelEvidence rejects any
                // record found while this flag is false.
                intent.Stage = "OldCancelPending"; part.CancelStarted = true; journal.Save(intent);
                Trace(intent, "cancel", "dispatch", null);
                // When the re-entry path does not cancel the old order itself, the old order is
                // confirmed closed at the POS with amount zero. Either way the journal must then
                // hold the confirmation.
                if (!OrdinaryCheckinReentry.CancelOld(intent, part))
                    SmartWalletClient.ConfirmPosClosed(part.Old.pos, part.Old.order.Id, 0m);
                old = CancelEvidence(part)
                    ?? throw new InvalidOperationException(RebindIncomplete);
            }
            // The confirming record is kept as the cancel receipt; parts already marked cancelled
            // keep their earlier receipt.
            if (!part.Canceled)
            {
                part.Canceled = true; part.CancelReceipt = CheckinRebindJournal.Copy(old); journal.Save(intent);
                Trace(intent, "cancel", "confirmed", false); FaultPoints.Hit("rebind.cancel-confirmed");
            }
        }
        // Creation starts only once every part has both the cancelled flag and a receipt.
        if (intent.Parts.Any(x => !x.Canceled || x.CancelReceipt == null))
            throw new InvalidOperationException(RebindIncomplete);
        foreach (var part in intent.Parts)
        {
            if (part.Created) continue; CheckinRebindGroups.ValidateCurrent(intent);
            intent.Stage = "NewCreatePending"; part.CreateStarted = true; journal.Save(intent);
            var created = SmartWalletClient.CreateRebindOrder(intent, part);
            // The created id must differ from every old order id and every new id already assigned
            // in the group; a reused id would make two parts share one loyalty order.
            if (intent.Parts.Any(x => x.Old.order.Id == created.Id || x.Next?.order?.Id == created.Id))
                throw new InvalidOperationException(RebindUnavailable);
            part.Next = NewMapping(intent, part, created);
            part.Created = true; journal.Save(intent);
            // Created is saved on the intent before storage is written and creation completed, so
            // RestoreMappings repeats both steps on resume.
            Store(CheckinRebindJournal.Copy(part.Next));
            SmartWalletClient.CompleteRebindCreate(intent, part);
            Trace(intent, "create", "confirmed", false); FaultPoints.Hit("rebind.create-confirmed");
        }
        // At this point RestoreMappings expects each part's storage to point at its new order, and
        // rejects paid, pending or foreign records.
        RestoreMappings(intent);
        if (!intent.Bound)
        {
            // BindStarted without Bound means the bind outcome is unknown, so repeating the
            // request is refused.
            if (intent.BindStarted) throw new InvalidOperationException(RebindIncomplete);
            CheckinRebindGroups.ValidateCurrent(intent);
            using (CheckinExternalNet.OpenRebindGroup(intent))
            {
                intent.Stage = "BindStarted"; intent.BindStarted = true; journal.Save(intent);
                Trace(intent, "bind", "dispatch", null);
                string error; SetWriteoffResponse[] responses;
                // A single part binds its new order directly. A group binds through the server
                // group reference in one call, and Accept then checks that each part got exactly
                // one response.
                if (intent.Parts.Count == 1)
                {
                    var part = intent.Parts[0];
                    responses = new[] { SmartWalletClient.BindCustomer(part.Next.order.Id,
                        intent.Wallet, intent.Phone, part.Next.pos, null, out error) };
                }
                else
                {
                    var client = SyleLor.GetSelnorenClientByPos(intent.Parts[0].Old.pos);
                    responses = ServerGroupCalculationClient.Bind(Settings.Default.Host,
                            Settings.Default.Port, client, intent.ServerGroupRef!.Value,
                            intent.Wallet, intent.Phone, out error)?.orders?.ToArray();
                }
                // A null group result becomes a null response array, which Accept rejects.
                if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(RebindIncomplete);
                // Bound is set only after Accept validated all responses. The intent is saved
                // before storage is refreshed.
                Accept(intent, responses); intent.Bound = true; intent.Stage = "BindConfirmed";
                journal.Save(intent); RestoreMappings(intent);
                Trace(intent, "bind", "confirmed", true); FaultPoints.Hit("rebind.bind-confirmed");
            }
        }
        // The balance is saved on the intent and on every part before the points prompt, and the
        // chosen amount is saved separately. A stop during the prompt leaves Points null and
        // repeats this block.
        if (intent.Points == null)
        {
            string balanceError;
            intent.Balance = SmartWalletClient.GetCustomerInfo(
                intent.Wallet, intent.Phone, intent.Parts[0].Old.pos, out balanceError);
            foreach (var part in intent.Parts) part.Next.balance_response = intent.Balance;
            journal.Save(intent);
            intent.Points = CheckinRebindIdentity.Points(view, intent);
            journal.Save(intent);
        }
        if (!intent.Calculated)
        {
            if (intent.CalculationStarted) throw new InvalidOperationException(RebindIncomplete);
            CheckinRebindGroups.ValidateCurrent(intent);
            using (CheckinExternalNet.OpenRebindGroup(intent))
            {
                var points = intent.Points!.Value;
                // A calculation is sent for any group, but for a single part only when points are
                // positive. A single part with zero points is marked calculated without a request,
                // and the trace logs it as not sent.
                if (intent.Parts.Count > 1 || points > 0)
                {
                    intent.CalculationStarted = true; intent.Stage = "CalculationStarted";
                    journal.Save(intent); Trace(intent, "points", "dispatch", null);
                    string error = null;
                    // Only the single-part call fills error. The group call has no error output,
                    // so its failures show up as a null or invalid response that Accept rejects.
                    var responses = intent.Parts.Count == 1
                        ? new[]{ SmartWalletClient.SetWriteOiffAmount(intent.Parts[0].Next.order.Id,
                            points, intent.Parts[0].Next.pos, out error,
                            intent.Parts[0].Next.checkin_modifier_quantity) }
                        : ServerGroupCalculationClient.Calculate(Settings.Default.Host,
                            Settings.Default.Port, SyleLor.GetSelnorenClientByPos(intent.Parts[0].Next.pos),
                            intent.ServerGroupRef!.Value.ToString(), points, null)?.orders?.ToArray();
                    if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(RebindIncomplete);
                    Accept(intent, responses);
                }
                // Every part records the chosen points amount as its write-off.
                foreach (var part in intent.Parts) part.Next.write = points;
                intent.Calculated = true; intent.Stage = "CalculationConfirmed";
                journal.Save(intent); RestoreMappings(intent);
                Trace(intent, "points", "confirmed", intent.Parts.Count > 1 || points > 0);
                FaultPoints.Hit("rebind.points-confirmed");
            }
        }
        CheckinRebindGroups.ValidateCurrent(intent);
        // The generation scope stays open through native apply and publish, and it is disposed in
        // the finally block even when a step throws.
        var generation = CheckinExternalNet.OpenRebindGroup(intent);
        try
        {
        SyleLor.RebindValidateVectors(intent);
        intent.Stage = "NativeApplyPending"; journal.Save(intent); RestoreMappings(intent);
        foreach (var part in intent.Parts)
        {
            CheckinRebindGroups.ValidateCurrent(intent);
            using (CheckinPrepaymentDetach.Publish(part.NativeId))
            {
                Trace(intent, "discount", "sdk-apply-and-readback", false);
                // The external-net apply is tried first. If the order is no longer scoped or that
                // apply fails, the discount is applied through RebindApplyPart instead.
                var superseded = !CheckinExternalNet.IsScoped(part.NativeId)
                    || !CheckinExternalNet.TryApplyDiscount(operations.GetOrderById(part.NativeId),
                        operations, SyleLor.Storage.GetData(part.NativeId));
                if (superseded) SyleLor.RebindApplyPart(intent, part, operations);
                // Scoped orders are read back and validated after the apply.
                if (CheckinExternalNet.IsScoped(part.NativeId))
                    CheckinExternalNet.ValidateApplied(operations.GetOrderById(part.NativeId),
                        SyleLor.Storage.GetData(part.NativeId), "rebind-native-applied");
                // part.Next is refreshed from storage so it carries what the apply wrote before
                // the part is saved as applied.
                part.Next = CheckinRebindJournal.Copy(SyleLor.Storage.GetData(part.NativeId));
                part.Applied = true; journal.Save(intent);
                FaultPoints.Hit("rebind.native-applied");
            }
        }
        // NativeVerified is saved before prior data is archived and the prebill is published.
        intent.NativeVerified = true; intent.Stage = "PublishPending"; journal.Save(intent);
        journal.ArchivePrior(intent); SyleLor.RebindPublishPrebill(intent);
        foreach (var part in intent.Parts)
        {
            // Both pending flags are cleared on every part. Split fields are set only for groups
            // that had no old prebill, using the verified discount from the server calculation
            // response.
            part.Next.split_preparation_pending = false;
            part.Next.single_checkin_discount_pending = false;
            if (intent.Parts.Count > 1 && intent.OldPrebill == null)
            {
                part.Next.split_calculation_ready = true;
                part.Next.split_server_discount =
                    ((ServerLoyaltyCalculation)part.Next.manual_response).VerifiedDiscount();
            }
            Store(CheckinRebindJournal.Copy(part.Next));
        }
        SyleLor.RebindRestoreNativeLinks(intent);
        intent.Published = true; journal.Save(intent);
        Trace(intent, "generation", "published", false); FaultPoints.Hit("rebind.group-published");
        CheckinRebindGroups.ValidateCurrent(intent);
        // Completed and CompletionObserved are saved separately. If the process stops between
        // them, the completed-recovery branch in TryExecute sets the second flag.
        intent.Completed = true; intent.Stage = "Completed"; journal.Save(intent);
        FaultPoints.Hit("rebind.completed");
        intent.CompletionObserved = true; journal.Save(intent);
        Trace(intent, "completed", "ready", false);
        }
        finally { generation?.Dispose(); }
    }

    /// <summary>
    /// Finds the wallet journal record for cancelling the old loyalty order. Returns null when the
    /// order key has no records. Otherwise exactly one record must match the expected cancel on
    /// key, state, kind, HTTP 204, payload hash, API, scope, order id and zero amount, or the call
    /// throws.
    /// </summary>
    internal static OperationRecord CancelEvidence(CheckinRebindPart part)
    {
        var financial = BraratroFinancialModule.Create();
        var route = financial.Gateway.Route(part.Old.pos);
        // A route hash different from the one stored on the part means the old order now routes
        // differently, so the rebind is refused.
        if (CheckinRebindGroups.RouteHash(part.Old.pos) != part.RouteHash)
            throw new InvalidOperationException(RebindUnavailable);
        // The expected final cancel with amount 0 is built here only to compare its Key,
        // PayloadHash and scope with the journal.
        var request = new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel,
            financial.Gateway.Protocol(route, System.Threading.CancellationToken.None).Scope,
            part.Old.order.Id, "final", 0m);
        using var session = financial.Journal.Open(request.OrderKey);
        var records = session.Read();
        // No records means no cancel has been journalled for this order.
        if (records.Count == 0) return null;
        var record = records.SingleOrDefault(x => x.Key == request.Key);
        // A record found while CancelStarted is false, or any second record, is treated as an
        // unresolved state rather than proof of cancellation.
        if (!part.CancelStarted || records.Count != 1 || record == null
            || record.State != OperationState.Confirmed
            || record.Kind != OperationKind.Cancel || record.HttpStatus != 204
            || record.PayloadHash != request.PayloadHash
            || record.Api != request.Api || record.Scope != request.Scope
            || record.OrderId != request.OrderId || record.Amount != 0m)
            throw new InvalidOperationException(RebindIncomplete);
        return record;
    }

    /// <summary>
    /// Builds the storage record for a part's new loyalty order. Identity comes from the intent and
    /// the order from the create call, while POS, parent, prebill, check-in and split fields are
    /// carried over from the old record. The client id is empty, and split preparation is marked
    /// pending only for multi-part groups; the publish step clears it.
    /// </summary>
    private static SelnorenData NewMapping(CheckinRebindIntent intent, CheckinRebindPart part, Order order)
    {
        return new SelnorenData
        {
            orderId = part.NativeId,
            order = order,
            status = OrderStatusEnum.NEW,
            phone = intent.Phone,
            wallet_id = intent.Wallet,
            client = System.Guid.Empty,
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
            split_parent_snapshot = CheckinRebindJournal.Copy(part.Old.split_parent_snapshot),
            split_expected_prepayment = part.Old.split_expected_prepayment,
            split_transfer_attempted = part.Old.split_transfer_attempted,
            split_preparation_pending = intent.Parts.Count > 1,
            full_sum = PluginContext.Operations.GetOrderById(part.NativeId).FullSum
        };
    }

    /// <summary>
    /// Validates server responses against the group before any part changes, then attaches each
    /// response to its part. The checks require a one-to-one match: count equals parts, no nulls,
    /// distinct ids, and every id is a part's new order. For new ids A and B, [A, A] fails the
    /// distinct check and [A, C] fails membership.
    /// </summary>
    private static void Accept(CheckinRebindIntent intent, SetWriteoffResponse[] responses)
    {
        if (responses == null || responses.Length != intent.Parts.Count
            || responses.Any(x => x == null)
            || responses.Select(x => x.id).Distinct().Count() != responses.Length
            || responses.Any(x => !intent.Parts.Any(p => p.Next.order.Id == x.id)))
            throw new InvalidOperationException(RebindUnavailable);
        foreach (var part in intent.Parts)
        {
            var response = responses.Single(x => x.id == part.Next.order.Id);
            // totalOriginal must equal the purchase total sent for that part, and total must lie
            // between 0 and totalOriginal; a response with totalOriginal 500 and total 520 is
            // rejected.
            if (response.totalOriginal != part.Request.TotalOriginal
                || response.total < 0m || response.total > response.totalOriginal)
                throw new InvalidOperationException(RebindUnavailable);
        }
        foreach (var part in intent.Parts)
        {
            var existing = SyleLor.Storage.GetData(part.NativeId);
            // For a single part whose storage already holds the same new order, the stored record
            // replaces part.Next, so fields written since creation are kept when the response is
            // attached.
            if (existing?.order?.Id == part.Next.order.Id && intent.Parts.Count == 1)
                part.Next = CheckinRebindJournal.Copy(existing);
            part.Next.manual_response = responses.Single(x => x.id == part.Next.order.Id);
        }
    }

    /// <summary>
    /// Writes a record by removing the stored entry for that order id, adding the new one and
    /// syncing. This runs after the re-entry hook and inside the prepayment-detach publication
    /// scope.
    /// </summary>
    internal static void Store(SelnorenData data)
    {
        OrdinaryCheckinReentry.BeforeStore(data);
        using (CheckinPrepaymentDetach.Publish(data.orderId))
        {
            SyleLor.Storage.RemoveData(data.orderId);
            SyleLor.Storage.AddData(data, true);
            SyleLor.Storage.SaveAndSync(data.orderId);
        }
    }

    /// <summary>
    /// Rechecks each part's storage and restores the state the intent expects. The rebind stops on
    /// a replica, a pending financial operation, an unknown close or loyalty outcome, a paid
    /// status, a positive close or paid amount, or a record for an order that is neither the part's
    /// old nor new loyalty order.
    /// </summary>
    private static void RestoreMappings(CheckinRebindIntent intent)
    {
        foreach (var part in intent.Parts)
        {
            var existing = SyleLor.Storage.GetData(part.NativeId);
            if (existing != null && (existing.remote_replica
                || existing.financial_operation_pending
                || existing.close_outcome_unknown || existing.loyalty_outcome_unknown
                || existing.status == OrderStatusEnum.PAID
                || existing.status == OrderStatusEnum.PAID_NOT_CLOSED
                || existing.close_confirmed_amount is > 0m
                || existing.order?.paid > 0m
                || (existing.order?.Id != part.Old.order.Id
                    && existing.order?.Id != part.Next?.order?.Id)))
                throw new InvalidOperationException(RebindIncomplete);
            // Once a part is created, its new record is rewritten and create completion repeated
            // on every call. Before creation, storage is filled with the old record only when it
            // is empty.
            if (part.Created) { Store(CheckinRebindJournal.Copy(part.Next)); SmartWalletClient.CompleteRebindCreate(intent, part); continue; }
            if (existing == null) Store(CheckinRebindJournal.Copy(part.Old));
        }
        // Native order links are restored after all parts are processed.
        SyleLor.RebindRestoreNativeLinks(intent);
    }

    /// <summary>
    /// Logs one line per step without wallet or phone. The operation field is the first 12
    /// characters of the hash of the generation id, and requestSent is unknown when the trace is
    /// written before a dispatch outcome is known.
    /// </summary>
    internal static void Trace(CheckinRebindIntent intent, string stage, string decision, bool? sent)
    {
        SafeLog.Info("SELNOREN-REBIND "
            + "operation=" + AtomicJsonFile.Hash(intent.Generation.ToString("N")).Substring(0, 12)
            + " stage=" + stage + " decision=" + decision
            + " members=" + intent.Parts.Count
            + " requestSent=" + (sent == null ? "unknown" : (sent.Value ? "true" : "false")));
    }
}
}
