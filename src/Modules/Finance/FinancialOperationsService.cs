/*
 * Runs SWiP money operations (close, cancel, refund, void and reverse) for orders in the order
 * store, through a journaled operation engine and a gateway protocol. Most entry points first find
 * exactly one order for the id, check that its route matches the calling cash register, and hold a
 * per-order lease. They then call Run, which builds an OperationIntent, reconciles the journal
 * against the remote final status and executes the send. The API family is Wallets when the order
 * is manual or posOrder, otherwise SwipWallet. Detached cancellations execute straight on the
 * engine from a validated proof, and two read-only checks inspect the journal without sending
 * anything.
 */
using System;
using System.Linq;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Modules.Orders;
namespace Brarovo.Front.Api.SyleLor.Modules.Finance
{
    internal sealed class FinancialOperationsService
    {
        /// <summary>
        /// Shared by every operation; the constructor rejects null, so members below never check
        /// it.
        /// </summary>
        private readonly FinancialDependencies dependencies;
        internal FinancialOperationsService(FinancialDependencies dependencies) { this.dependencies = dependencies ?? throw new ArgumentNullException("dependencies"); }
        /// <summary>
        /// Builds a new engine on each access; Run keeps one instance so its import and execute
        /// calls share it.
        /// </summary>
        private OperationEngine Engine { get { return new OperationEngine(dependencies.Journal, dependencies.Info); } }
        private IFinalOperationProtocol Protocol(SwipClient client) { return dependencies.Gateway.Protocol(client); }
        /// <summary>
        /// Finds the single order whose order.Id or manual_response.id equals id, and refuses it
        /// when the loyalty result is unknown, when it is a remote replica, or when its route
        /// belongs to another merchant, store or cash register than the client.
        /// </summary>
        internal SwipData Resolve(SwipClient client, string id)
        {
            SwipData[] matches = dependencies.Orders.Snapshot().Where(x => x.order?.Id == id || x.manual_response?.id == id).ToArray();
            // Zero matches and duplicate matches both fail, so an id seen on two orders is never
            // guessed.
            if (matches.Length != 1) throw new InvalidOperationException("SWiP: не удалось однозначно определить заказ и тип API. Требуется сверка поддержки.");
            var data = matches[0];
            if (data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
            if (data.remote_replica) throw new InvalidOperationException("SWiP: денежная операция доступна на кассе-владельце заказа. Обратитесь к администратору.");
            var route = dependencies.Gateway.Route(data.pos);
            // The route comes from the order's own pos, so a client on a different register is
            // stopped even with a valid id.
            if (route.Merchant != client.merchant_id || route.Store != client.merchant_store || route.Cash != client.merchant_cash) throw new InvalidOperationException("SWiP: касса или юридическое лицо операции не совпадает с заказом. Требуется сверка поддержки.");
            return data;
        }
        /// <summary>
        /// Returns true on every path that does not throw; a failure is reported only by exception.
        /// </summary>
        internal bool Close(SwipClient client, string id, decimal amount)
        {
            var data = Resolve(client, id);
            using (Lease(data))
            {
                // Only a positive amount on a Wallets order passes through FinalAmount with the
                // order's manual total. Zero keeps its Cancel meaning, and application orders keep
                // the amount given.
                if (amount > 0 && (data.manual || data.posOrder))
                    amount = RecoveryPaymentRules.FinalAmount(amount, 0, data.manual_response?.total);
                // An amount of zero turns the call into a Cancel instead of a Close. Both are
                // journaled under business id "final", so a later replay finds the same key.
                var record = Run(Protocol(client), data.manual || data.posOrder ? ApiFamily.Wallets : ApiFamily.SwipWallet,
                    amount == 0 ? OperationKind.Cancel : OperationKind.Close, id, "final", amount);
                // The engine's record is written back to the order under the lease, so the order
                // and the journal agree before the lock is released.
                SaveAcknowledgement(data, record);
                return true;
            }
        }
        /// <summary>
        /// Closes a Wallets operation addressed by pos instead of by client. It takes no lease and
        /// saves no acknowledgement, and it discards the record Run returns.
        /// </summary>
        internal void CloseWallets(string pos, string id, decimal amount)
        {
            // A detached check is stopped here with OperationCanceledException, before any journal
            // work.
            if (dependencies.Orders is ICashierExitProjection detached && detached.IsDetachedServer(id))
                throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
            var route = dependencies.Gateway.Route(pos);
            var matches = dependencies.Orders.Snapshot().Where(x => x.order?.Id == id || x.manual_response?.id == id).ToArray();
            if (matches.Length > 1) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            // With no matching order the call still proceeds, routed only by pos; with one match
            // the order's own route must equal that of pos.
            if (matches.Length == 1)
            {
                var data = matches[0];
                if (data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                if (data.remote_replica) throw new InvalidOperationException("SWiP: денежная операция доступна на кассе-владельце заказа. Обратитесь к администратору.");
                var original = dependencies.Gateway.Route(data.pos);
                if (route.Merchant != original.Merchant || route.Store != original.Store || route.Cash != original.Cash)
                    throw new InvalidOperationException("SWiP: касса или юридическое лицо операции не совпадает с заказом. Требуется сверка поддержки.");
            }
            Run(dependencies.Gateway.Protocol(route), ApiFamily.Wallets,
                amount == 0 ? OperationKind.Cancel : OperationKind.Close, id, "final", amount);
        }
        /// <summary>
        /// Cancels a prepaid check-in whose check was detached, using a proof instead of a client
        /// lookup.
        /// </summary>
        internal void CancelPrepaidDetached(IPrepaidCancellationProof proof)
        {
            if (proof == null) throw new ArgumentNullException("proof");
            dependencies.EnsureRunning();
            var target = proof.Validate();
            var data = target.Original;
            // The proof must point at a live posOrder prepayment attempt with the same native id,
            // server id and pos. It must not be paid, closed, acknowledged, blocked by close,
            // anonymous or a replica. If a manual response exists, its id must match the server
            // id.
            if (target.NativeId == Guid.Empty || data == null || data.orderId != target.NativeId || data.order?.Id != target.ServerId || data.pos != target.Pos || data.checkin_prepayment_attempt_id == null || data.checkin_prepayment_attempt_id == Guid.Empty
                || !data.posOrder || data.remote_replica || data.anonimous || (data.manual_response != null && data.manual_response.id != target.ServerId)
                || target.BlockedByClose || data.close_outcome_unknown || data.close_ack_utc != null || data.status == OrderStatusEnum.PAID)
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var route = dependencies.Gateway.Route(target.Pos);
            var protocol = dependencies.Gateway.Protocol(route);
            // A blank scope, or one different from the current protocol's, stops the cancel, so a
            // proof taken under another scope cannot be replayed here.
            if (string.IsNullOrWhiteSpace(target.Scope) || protocol.Scope != target.Scope)
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var intent = new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel, target.Scope, target.ServerId, "final", 0);
            // Goes straight to Engine.Execute and bypasses Run, so there is no detached-server
            // check, reconciliation, order lock or acknowledgement save.
            Engine.Execute(intent, protocol.Send);
        }
        /// <summary>
        /// Same flow as the prepaid cancel, for an ordinary manual check-in opened on the edit
        /// screen.
        /// </summary>
        internal void CancelDetachedCheckin(IOrdinaryCheckinCancellationProof proof)
        {
            if (proof == null) throw new ArgumentNullException("proof");
            dependencies.EnsureRunning();
            var target = proof.Validate();
            var data = target.Original;
            // The order must be unpaid, still PENDING_PAYMENT, with no prepayment attempt and no
            // pending, unknown or unbound state on the order.
            if (target.NativeId == Guid.Empty || data == null || data.orderId != target.NativeId || data.order?.Id != target.ServerId || data.pos != target.Pos || !data.manual || !data.posOrder || !data.is_order_edit_screen || data.checkin_prepayment_attempt_id != null
                || data.remote_replica || data.anonimous || data.order.OrderStatus != OrderStatus.PENDING_PAYMENT || data.order.paid != 0 || data.status != OrderStatusEnum.NOT_PAID
                || data.manual_response?.id != target.ServerId || data.financial_operation_pending || data.loyalty_outcome_unknown || data.identity_binding_pending || data.close_outcome_unknown || data.close_ack_utc != null)
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var protocol = dependencies.Gateway.Protocol(dependencies.Gateway.Route(target.Pos));
            if (string.IsNullOrWhiteSpace(target.Scope) || protocol.Scope != target.Scope)
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            Engine.Execute(new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel, target.Scope, target.ServerId, "final", 0), protocol.Send);
        }
        /// <summary>
        /// Cancels an application (SwipWallet) order through its proof.
        /// </summary>
        internal void CancelDetachedApplication(IApplicationCancellationProof proof)
        {
            if (proof == null) throw new ArgumentNullException("proof");
            dependencies.EnsureRunning();
            var target = proof.Validate();
            var data = target.Original;
            // A close acknowledgement is accepted only when its confirmed amount is zero, such as
            // an earlier cancel. A non-zero confirmed close stops the cancel.
            if (!ApplicationOrder(data) || target.NativeId != data.orderId || target.ServerId != data.order.Id || target.Pos != data.pos || target.BlockedByClose || data.order.paid != 0
                || data.order.cash || data.status == OrderStatusEnum.PAID || data.close_outcome_unknown || (data.close_ack_utc.HasValue && data.close_confirmed_amount != 0) || data.loyalty_outcome_unknown || data.financial_operation_pending)
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var protocol = dependencies.Gateway.Protocol(dependencies.Gateway.Route(target.Pos));
            if (string.IsNullOrWhiteSpace(target.Scope) || target.Scope != protocol.Scope) throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            Engine.Execute(new OperationIntent(ApiFamily.SwipWallet, OperationKind.Cancel, target.Scope, target.ServerId, "final", 0), protocol.Send);
        }
        /// <summary>
        /// True only for a plain application order: it has an id and a server id, and none of the
        /// Wallets, replica, anonymous, child, prebill, prepayment or multi-merchant markers.
        /// </summary>
        private static bool ApplicationOrder(SwipData data)
        {
            return data != null && data.orderId != Guid.Empty && !string.IsNullOrWhiteSpace(data.order?.Id) && !data.manual && !data.posOrder && !data.remote_replica
                && !data.anonimous && data.manual_response == null && data.parentOrderId == null && data.prebill_root == null
                && data.checkin_prepayment_attempt_id == null && !data.multi_merchant_pre_created;
        }
        /// <summary>
        /// Reads the journal, sends nothing, and answers whether the application order's cancel is
        /// already confirmed.
        /// </summary>
        internal bool ApplicationCancelConfirmed(SwipData data, string expectedScope = null)
        {
            if (!ApplicationOrder(data) || data.order.paid != 0 || data.order.cash || data.status == OrderStatusEnum.PAID
                || data.loyalty_outcome_unknown || data.close_outcome_unknown || data.financial_operation_pending) return false;
            var protocol = dependencies.Gateway.Protocol(dependencies.Gateway.Route(data.pos));
            // A null expectedScope skips this check and the protocol's current scope is used.
            if (expectedScope != null && protocol.Scope != expectedScope) return false;
            var intent = new OperationIntent(ApiFamily.SwipWallet, OperationKind.Cancel, protocol.Scope, data.order.Id, "final", 0);
            // True only when the order's journal holds exactly one record, a confirmed Cancel
            // whose key and payload hash equal this zero-amount intent. Any second record, such as
            // a refund, makes it false.
            using (var journal = dependencies.Journal.Open(intent.OrderKey))
            { var records = journal.Read(); return records.Count == 1 && records[0].State == OperationState.Confirmed && records[0].RestoreIntent().Key == intent.Key && records[0].PayloadHash == intent.PayloadHash; }
        }
        internal void MarkClosed(SwipClient client, decimal amount, string id, out string message)
        {
            // The message is always left null.
            message = null; var data = Resolve(client, id);
            using (Lease(data))
            {
                // Unlike Close, this accepts only Wallets orders, always uses the Close kind, and
                // always passes the amount through FinalAmount.
                if (!data.manual && !data.posOrder) throw new InvalidOperationException("SWiP: тип API заказа не соответствует операции.");
                var final = RecoveryPaymentRules.FinalAmount(amount, 0, data.manual_response?.total);
                var record = Run(Protocol(client), ApiFamily.Wallets, OperationKind.Close, id, "final", final);
                SaveAcknowledgement(data, record);
            }
        }
        /// <summary>
        /// Returns null when the journal proves one confirmed Wallets close of exactly this amount,
        /// otherwise a short reason code; it never throws for a mismatch.
        /// </summary>
        internal string ValidateWalletsCloseEvidence(string pos, string id, decimal amount)
        {
            if (amount <= 0 || string.IsNullOrWhiteSpace(id)) return "close-evidence-invalid";
            var matches = dependencies.Orders.Snapshot().Where(x => x.order?.Id == id || x.manual_response?.id == id).ToArray();
            // Stricter than the lookup filter: both order.Id and manual_response.id must equal id,
            // and pos, manual and posOrder must match.
            if (matches.Length != 1 || matches[0].order?.Id != id || matches[0].manual_response?.id != id || matches[0].pos != pos || !matches[0].manual || !matches[0].posOrder) return "close-order-mismatch";
            var route = dependencies.Gateway.Route(pos);
            var intent = new OperationIntent(ApiFamily.Wallets, OperationKind.Close, dependencies.Gateway.Protocol(route).Scope, id, "final", amount);
            using (var journal = dependencies.Journal.Open(intent.OrderKey))
            {
                var records = journal.Read();
                // Any unsettled record blocks the evidence before the kinds are checked.
                if (records.Any(x => x.State == OperationState.Prepared || x.State == OperationState.Dispatching || x.State == OperationState.ReconcileRequired)) return "operation-unresolved";
                // Any refund, cancel or reverse in the journal makes the close no longer sole
                // evidence.
                if (records.Any(x => x.Kind != OperationKind.Close)) return "return-or-cancel-recorded";
                var close = records.Where(x => x.Kind == OperationKind.Close && x.State == OperationState.Confirmed).ToArray();
                if (close.Length != 1) return "close-evidence-missing";
                var record = close[0];
                // Every field must match the rebuilt intent; for example, an amount of 100 against
                // a journaled close of 99.99 returns close-evidence-mismatch.
                if (record.Api != intent.Api || record.Scope != intent.Scope || record.OrderId != intent.OrderId || record.BusinessId != intent.BusinessId || record.Amount != intent.Amount || record.Key != intent.Key || record.PayloadHash != intent.PayloadHash) return "close-evidence-mismatch";
                return null;
            }
        }
        /// <summary>
        /// Refunds under the caller's business id and reports SUCCESS only when Run does not throw.
        /// </summary>
        internal RefunResponse Refund(SwipClient client, string id, decimal amount, string businessId)
        {
            var data = Resolve(client, id); using var lease = Lease(data);
            var api = data.manual || data.posOrder ? ApiFamily.Wallets : ApiFamily.SwipWallet;
            // Wallets allows only a full refund: with a total of 300, a request for 100 throws.
            if (api == ApiFamily.Wallets && (data.manual_response == null || amount != data.manual_response.total))
                throw new InvalidOperationException("SWiP: частичный возврат Wallets не подтверждён контрактом API. Обратитесь в поддержку.");
            // For Wallets the refund ceiling is the order's acknowledged amount, or null if the
            // close was never acknowledged.
            decimal? remote = data.close_ack_utc == null ? null : data.close_confirmed_amount;
            if (api == ApiFamily.SwipWallet)
            {
                // For SwipWallet the remote order must be COMPLETED with the same merchant order
                // id. Its cash closeAmount, or otherwise paid, replaces the ceiling.
                var order = dependencies.Gateway.ReadOrder(client, id);
                if (order == null || order.Id != id || order.OrderStatus != OrderStatus.COMPLETED || order.MerchantOrderId != data.order.MerchantOrderId)
                    throw new InvalidOperationException("SWiP: исходная оплата возврата не подтверждена. Требуется сверка поддержки.");
                remote = order.cash ? order.closeAmount : order.paid;
            }
            Run(Protocol(client), api, OperationKind.Refund, id, businessId, amount, data.order?.MerchantOrderId, remote);
            return new RefunResponse { status = "SUCCESS", description = "" };
        }
        /// <summary>
        /// Voids the order by refunding what is still due after a confirmed payment, or by a zero
        /// Close that becomes a Cancel when nothing was paid.
        /// </summary>
        internal void Void(SwipClient client, string id, decimal total, string businessId)
        {
            var data = Resolve(client, id); using var lease = Lease(data);
            var api = data.manual || data.posOrder ? ApiFamily.Wallets : ApiFamily.SwipWallet; var protocol = Protocol(client);
            // Only intent.OrderKey is used below. Math.Max keeps the amount at 0.01 or more, so a
            // total of zero or below still builds this Close intent.
            var intent = new OperationIntent(api, OperationKind.Close, protocol.Scope, id, "final", Math.Max(total, 0.01m));
            var journal = dependencies.Journal;
            // Reconciles first so unsettled records are resolved from the remote final status
            // before they are counted.
            new OperationEngine(journal, dependencies.Info).Reconcile(intent.OrderKey, protocol.ReadFinalStatus);
            decimal? paid; decimal refunded; OperationRecord prior;
            using (var session = journal.Open(intent.OrderKey))
            {
                var records = session.Read();
                // Records still unresolved after reconciliation stop the void instead of risking a
                // second payment movement.
                if (records.Any(x => x.State == OperationState.Dispatching || x.State == OperationState.ReconcileRequired))
                    throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
                // SingleOrDefault throws if more than one confirmed Close exists.
                paid = records.SingleOrDefault(x => x.Kind == OperationKind.Close && x.State == OperationState.Confirmed)?.Amount;
                refunded = records.Where(x => x.Kind == OperationKind.Refund && x.State == OperationState.Confirmed).Sum(x => x.Amount);
                // Matches a refund under this business id in any remaining state; duplicates
                // throw.
                prior = records.SingleOrDefault(x => x.Kind == OperationKind.Refund && x.BusinessId == businessId);
            }
            // A repeated void resends the stored refund amount under the same business id instead
            // of recomputing what is due.
            if (prior != null) { Refund(client, id, prior.Amount, businessId); return; }
            // Falls back to the order's acknowledged amount when the journal has no confirmed
            // Close.
            if (!paid.HasValue && data.close_ack_utc != null) paid = data.close_confirmed_amount;
            if (!data.manual && !data.posOrder)
            {
                var remote = dependencies.Gateway.ReadOrder(client, id);
                if (remote == null || remote.Id != id) throw new InvalidOperationException("SWiP: исходная оплата возврата не подтверждена. Требуется сверка поддержки.");
                // For application orders a COMPLETED remote order overrides paid; any other remote
                // status keeps the local figure.
                if (remote.OrderStatus == OrderStatus.COMPLETED) paid = remote.cash ? remote.closeAmount : remote.paid;
            }
            // A null paid fails the test. Example: paid 500, refunded 200 and total 500 give a
            // refund of 300; total 450 throws; refunded 600 throws.
            if (paid > 0)
            { if (total != paid.Value) throw new InvalidOperationException("SWiP: сумма отменяемого заказа отличается от подтверждённой оплаты. Требуется сверка поддержки."); var due = paid.Value - refunded; if (due > 0) Refund(client, id, due, businessId); else if (due < 0) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку."); return; }
            // With no confirmed payment, a Wallets order still marked PAID is refused. Otherwise
            // the order is voided through a zero Close, which becomes a Cancel.
            if ((data.manual || data.posOrder) && data.status == OrderStatusEnum.PAID) throw new InvalidOperationException("SWiP: исходная оплата возврата не подтверждена. Требуется сверка поддержки.");
            Close(client, id, 0);
        }
        /// <summary>
        /// Bank-side reversal exists only for application orders and uses business id "reverse"
        /// with amount 0.
        /// </summary>
        internal bool Reverse(SwipClient client, string id)
        {
            var data = Resolve(client, id);
            using (Lease(data))
            {
                if (data.manual || data.posOrder) throw new InvalidOperationException("SWiP: банковская отмена недоступна для Wallets. Требуется сверка поддержки.");
                Run(Protocol(client), ApiFamily.SwipWallet, OperationKind.Reverse, id, "reverse", 0, data.order?.MerchantOrderId); return true;
            }
        }
        /// <summary>
        /// Takes the per-order lock and returns it for the caller to dispose; the lock is released
        /// at once if the checks fail.
        /// </summary>
        private IDisposable Lease(SwipData data)
        {
            var gate = OrderLocks.Enter(data.orderId);
            // The caller's order object must still be the same instance the store holds; a
            // replaced object means the data is stale and the operation is refused.
            try { if (!object.ReferenceEquals(dependencies.Orders.Get(data.orderId), data) || data.remote_replica || data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку."); return gate; }
            catch { gate.Dispose(); throw; }
        }
        /// <summary>
        /// The using is skipped when the store is not a prepaid projection, so Publish wraps the
        /// acknowledgement only when it is available.
        /// </summary>
        private void SaveAcknowledgement(SwipData data, OperationRecord record)
        { using ((dependencies.Orders as IPrepaidFinancialProjection)?.Publish(data.orderId)) { OrderLifecycle.Acknowledge(data, record, () => dependencies.Orders.Save(data.orderId)); } }
        /// <summary>
        /// Builds the intent, reconciles and executes it. When the order is known, this runs under
        /// its lock and after importing any acknowledged close into the journal.
        /// </summary>
        private OperationRecord Run(IFinalOperationProtocol protocol, ApiFamily api, OperationKind kind, string id, string businessId, decimal amount, string merchantOrderId = null, decimal? refundCeiling = null)
        {
            dependencies.EnsureRunning();
            // Refunds may proceed on a detached check; every other kind stops here.
            if (kind != OperationKind.Refund && dependencies.Orders is ICashierExitProjection detached && detached.IsDetachedServer(id))
                throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
            var intent = new OperationIntent(api, kind, protocol.Scope, id, businessId, amount, merchantOrderId);
            var engine = Engine;
            // Duplicate orders for id stop the operation; none runs it unlocked.
            var data = dependencies.Orders.Snapshot().Where(x => x.order?.Id == id || x.manual_response?.id == id).ToArray();
            if (data.Length > 1) throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            // The detached check repeats after reconciliation, so a check detached in the meantime
            // still stops the send; refundCeiling is handed to Execute.
            Func<OperationRecord> settle = () =>
            { engine.Reconcile(intent.OrderKey, protocol.ReadFinalStatus); if (kind != OperationKind.Refund && dependencies.Orders is ICashierExitProjection detached && detached.IsDetachedServer(id)) throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки."); return engine.Execute(intent, protocol.Send, refundCeiling); };
            if (data.Length == 0) return settle();
            // The lock is held until Run returns, covering the import and
            // FinancialCommand.Execute.
            var secured = data[0]; using var _ = OrderLocks.Enter(secured.orderId);
            // A close confirmed on the order but not pending or unknown is imported into the
            // journal first, a zero amount as a Cancel. The engine then sees the earlier final
            // operation and does not repeat it.
            if (!secured.financial_operation_pending && !secured.close_outcome_unknown && secured.close_ack_utc.HasValue && secured.close_confirmed_amount.HasValue)
            {
                var amountConfirmed = secured.close_confirmed_amount.Value;
                // A confirmed amount of 0 is imported as a Cancel, matching how Close treats zero.
                var importedIntent = new OperationIntent(api, amountConfirmed == 0 ? OperationKind.Cancel : OperationKind.Close, protocol.Scope, id, "final", amountConfirmed);
                engine.ImportFinalAcknowledgement(importedIntent, secured.close_ack_utc.Value);
            }
            // FinancialCommand.Execute receives the order, a save callback and settle, so settle
            // does the journal work that sends the operation.
            return FinancialCommand.Execute(secured, () => dependencies.Orders.Save(null), settle);
        }
    }
}
