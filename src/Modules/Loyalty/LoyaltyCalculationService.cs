/*
 * Recalculates a loyalty point write-off for one order through a host-resolved session, and
 * recovers its result after a crash or lost reply without sending the request twice. Recalculate
 * wraps RecalculateCore with begin, success and failure diagnostics. RecalculateCore reports each
 * stage it reaches through callbacks, so a failure is logged with the last stage set. Under an
 * order lock it first persists an intent: request id, payload hash, context hash and points, with
 * loyalty_outcome_unknown set to true. It then sends the request, saves a LoyaltyReceipt for a 200
 * reply, re-verifies the order, and Apply publishes the result and clears the unknown flag. A
 * later call that finds the flag still set rebuilds the result from the saved receipt, and a call
 * with an unchanged payload hash returns the cached manual_response.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Loyalty
{
    /// <summary>
    /// Every refusal in the recalculation flow throws, and most refusals use the shared Unknown
    /// message.
    /// </summary>
    internal sealed class LoyaltyCalculationService
    {
        /// <summary>
        /// Resolves sessions, reads orders, saves order data and receipts, and writes log lines;
        /// optional interfaces are detected by casting this object.
        /// </summary>
        private readonly ILoyaltyHost host;

        /// <summary>
        /// Thrown whenever the result cannot be confirmed; the message tells the operator not to
        /// repeat the write-off.
        /// </summary>
        internal const string Unknown = "SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.";

        internal LoyaltyCalculationService(ILoyaltyHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// allowDispatch set to false, or a non-null bankReplayPaymentId, limits the call to the
        /// restore and cached paths, because the send step refuses to run in either case.
        /// </summary>
        internal ServerLoyaltyCalculation Recalculate(string id, int points, string pos, bool allowDispatch = true, bool bankExternalDiscount = false, Guid? bankReplayPaymentId = null)
        {
            // A fresh id per call that pairs the begin line with its success or failure line; it
            // is separate from the loyalty request id.
            string attemptShown = Guid.NewGuid().ToString("N");
            // The diagnostics carry this hash instead of the raw id; a null id is hashed as an
            // empty string.
            string hash = AtomicJsonFile.Hash(id ?? "");
            Stopwatch checkStopwatch = Stopwatch.StartNew();
            // Starts as Unknown and is overwritten by the callbacks, so a failure before the first
            // stage is still labelled.
            DiagnosticReason outcome = DiagnosticReason.Unknown;
            string attempt = null;
            int? status = null;
            DealerDiagnostics.Write(host.Info, DiagnosticArea.Loyalty, DiagnosticStage.Begin, DiagnosticReason.Started, hash, attemptShown);
            try
            {
                // The lambdas assign the captured locals, so the catch block below sees the last
                // stage, request id and HTTP status that the core reached.
                ServerLoyaltyCalculation result = RecalculateCore(id, points, pos, reason => outcome = reason, value => attempt = value, value => status = value, allowDispatch, bankExternalDiscount, bankReplayPaymentId);
                DealerDiagnostics.Write(host.Info, DiagnosticArea.Loyalty, DiagnosticStage.Succeeded, outcome, hash, attemptShown, attempt, status, checkStopwatch.ElapsedMilliseconds);
                return result;
            }
            catch (Exception fail)
            {
                LoyaltyValidationException validation = fail as LoyaltyValidationException;
                if (validation != null) TraceValidation(validation.Code);
                // A busy order lock takes priority over whatever stage had been recorded.
                if (DealerDiagnostics.Cause(fail) == DiagnosticReason.OrderBusy) outcome = DiagnosticReason.OrderBusy;
                DealerDiagnostics.Write(host.Info, DiagnosticArea.Loyalty, DiagnosticStage.Failed, outcome, hash, attemptShown, attempt, status, checkStopwatch.ElapsedMilliseconds);
                throw;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and outcome is set just before each step so a throw is
        /// labelled with that step. Any mismatch against the persisted request state throws instead
        /// of resending.
        /// </summary>
        private ServerLoyaltyCalculation RecalculateCore(string id, int points, string pos, Action<DiagnosticReason> outcome, Action<string> attempt, Action<int?> status, bool allowDispatch, bool bankExternalDiscount, Guid? bankReplayPaymentId)
        {
            host.EnsureRunning();
            LoyaltySession session = host.Resolve(pos, id);
            SwipData data = session.Data;
            ILoyaltyAttemptLifecycle lifecycle = host as ILoyaltyAttemptLifecycle;
            if (lifecycle != null) lifecycle.EnsureActive(data);
            // Serializes recalculations for the same orderId, so only one caller at a time can
            // write the intent and result fields.
            using (OrderLocks.Enter(data.orderId))
            {
                // The session is resolved again after the lock is taken; if the host has replaced
                // the data object in the meantime, work stops.
                if (!ReferenceEquals(host.Resolve(pos, id).Data, data))
                {
                    throw new InvalidOperationException(Unknown);
                }
                outcome(DiagnosticReason.PendingBarrier);
                if (data.financial_operation_pending || data.close_outcome_unknown)
                {
                    throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                }
                outcome(DiagnosticReason.InvalidSchema);
                // Zero points are accepted; only negative values are rejected here, together with
                // a missing order or a paid or canceled status.
                if (points < 0 || data.order == null || data.status == OrderStatusEnum.PAID || data.status == OrderStatusEnum.CANCELED)
                {
                    throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                }
                outcome(DiagnosticReason.UnsupportedOperation);
                if (data.prebill_root != null)
                {
                    throw new InvalidOperationException("SWiP: групповой расчёт лояльности после пречека нельзя менять отдельно для одного чека.");
                }
                // The recovery scope covers the whole request; it is disposed when the block
                // exits, whether by return or by throw.
                using (CheckinExternalNet.OpenAcknowledgedRecovery(data, points, allowDispatch, Context(session), host.ReadReceipt))
                {
                    outcome(DiagnosticReason.OrderChanged);
                    // The bank path is used only when it is requested, the order is identified by
                    // wallet or phone, the order is not scoped, and the host implements
                    // IBankExternalDiscountHost; otherwise bankHost is null and the plain order
                    // path runs.
                    IBankExternalDiscountHost bankHost = bankExternalDiscount && BankExternalDiscount.IsWalletOrPhone(data) && !CheckinExternalNet.IsScoped(data.orderId) ? host as IBankExternalDiscountHost : null;
                    // An existing projection is read only when a bank payment is being replayed.
                    decimal? existingProjection = bankHost != null && bankReplayPaymentId != null ? BankExternalDiscount.ExistingProjection(data) : null;
                    Order merchant = bankHost == null ? host.CurrentOrder(data.orderId) : bankHost.CurrentBankOrder(data.orderId, existingProjection, bankReplayPaymentId);
                    decimal merchantDiscount = 0;
                    // merchantDiscount stays 0 off the bank path, and the same value is passed to
                    // every Verify call below.
                    if (bankHost != null) merchantDiscount = BankExternalDiscount.VerifyBasis(merchant, data.order);
                    else
                    {
                        // A full request check runs only when the lighter TryVerifyRequest fails,
                        // first for the host order and then for the stored order.
                        if (!CheckinExternalNet.TryVerifyRequest(merchant, data)) LoyaltyCalculationValidation.VerifyRequest(merchant, 0);
                        if (!CheckinExternalNet.TryVerifyRequest(data.order, data)) LoyaltyCalculationValidation.VerifyRequest(data.order, 0);
                    }
                    if (!LoyaltyCalculationValidation.SameOrder(merchant, data.order)) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                    // For example, points = 150 serializes to {"points":150}, and its hash
                    // identifies the request when cached results and receipts are compared.
                    string message = Newtonsoft.Json.JsonConvert.SerializeObject(new { points });
                    string payloadHash = AtomicJsonFile.Hash(message);
                    string contextHash = Context(session);
                    string bankAttempt = data.bank_external_discount_attempt_id;
                    Guid? bankExitEpoch = null;
                    // Used by VerifyCurrent on the bank path. It checks that the attempt id,
                    // hashes and points are unchanged, then re-reads the bank order and requires
                    // the same discount basis. It captures bankAttempt as a variable, so the
                    // reassignment further down is seen here.
                    Func<SwipData, Order> verifyBankOrder = bankHost == null ? null : active =>
                    {
                        if (!BankExternalDiscount.OwnsAttempt(active) || active.bank_external_discount_attempt_id != bankAttempt || active.loyalty_request_hash != payloadHash || active.loyalty_context_hash != contextHash || active.loyalty_requested_points != points) throw new InvalidOperationException(Unknown);
                        // The exit epoch is read on the first call and reused afterwards; Apply
                        // gets it only after a VerifyCurrent has run this closure.
                        Guid exitEpoch = bankExitEpoch ?? (bankExitEpoch = BankExternalDiscount.ExitEpoch(active)).Value;
                        Order current = bankHost.CurrentBankOrder(active.orderId, existingProjection, bankReplayPaymentId);
                        if (BankExternalDiscount.VerifyBasis(current, active.order) != merchantDiscount) throw new InvalidOperationException(Unknown);
                        return current;
                    };
                    // A previous attempt saved its intent but never published a result, so the
                    // result is rebuilt from its receipt instead of sending again.
                    if (data.loyalty_outcome_unknown)
                    {
                        outcome(DiagnosticReason.LoyaltyUnknown);
                        attempt(data.loyalty_request_id);
                        if (data.loyalty_request_hash != payloadHash || data.loyalty_context_hash != contextHash || (bankHost != null && (!BankExternalDiscount.OwnsAttempt(data) || data.loyalty_requested_points != points))) throw new InvalidOperationException(Unknown);
                        LoyaltyReceipt pending = host.ReadReceipt(data.loyalty_request_id);
                        if (pending == null)
                        {
                            Trace(data.loyalty_request_id, "receipt-missing", null, 0, null);
                            throw new InvalidOperationException(Unknown);
                        }
                        // A receipt is accepted only if it matches the request id and both hashes,
                        // has status 200, and has a received time that is set and no more than one
                        // minute ahead of now.
                        if (pending.Attempt != data.loyalty_request_id
                            || pending.ContextHash != contextHash
                            || pending.RequestHash != payloadHash
                            || pending.HttpStatus != 200
                            || pending.ReceivedUtc == DateTime.MinValue
                            || pending.ReceivedUtc > DateTime.UtcNow.AddMinutes(1))
                            throw new InvalidOperationException(Unknown);
                        LoyaltyCalculationValidation.Verify(id, data.order.TotalOriginal, data.order.Purchases, pending.Result, merchantDiscount);
                        VerifyCurrent(session, id, pos, contextHash, verifyBankOrder);
                        outcome(DiagnosticReason.LocalSaveFailed);
                        Apply(data, pending.Result, points, bankExitEpoch);
                        Trace(data.loyalty_request_id, "restored-local", 200, 0, null);
                        outcome(DiagnosticReason.AlreadyConfirmed);
                        return pending.Result;
                    }
                    // When the payload is the same, the result already published is reused; a
                    // stored context hash of null is tolerated only off the bank path.
                    if (data.loyalty_request_hash == payloadHash)
                    {
                        ServerLoyaltyCalculation cached = data.manual_response as ServerLoyaltyCalculation;
                        if (cached != null)
                        {
                            if (data.loyalty_context_hash != null && data.loyalty_context_hash != contextHash) throw new InvalidOperationException(Unknown);
                            if (bankHost != null && (!BankExternalDiscount.OwnsAttempt(data) || data.loyalty_context_hash != contextHash || data.loyalty_requested_points != points)) throw new InvalidOperationException(Unknown);
                            LoyaltyCalculationValidation.Verify(id, data.order.TotalOriginal, data.order.Purchases, cached, merchantDiscount);
                            outcome(DiagnosticReason.AlreadyConfirmed);
                            attempt(data.loyalty_request_id);
                            return cached;
                        }
                    }
                    // Past this point a new request is sent, which neither a non-dispatch call nor
                    // a bank replay may do.
                    if (!allowDispatch || bankReplayPaymentId != null) throw new InvalidOperationException(Unknown);
                    using (lifecycle != null ? lifecycle.Publish(data) : null)
                    {
                        // The intent is saved with the outcome flagged unknown before sending, so
                        // a crash or lost reply after this point leads the next call into the
                        // restore path.
                        data.loyalty_request_id = Guid.NewGuid().ToString("N");
                        // On the bank path the attempt id is the new request id, and the closure
                        // above then compares against it.
                        bankAttempt = bankHost != null ? data.loyalty_request_id : null;
                        data.bank_external_discount_attempt_id = bankAttempt;
                        attempt(data.loyalty_request_id);
                        data.loyalty_request_hash = payloadHash;
                        data.loyalty_context_hash = contextHash;
                        data.loyalty_requested_points = points;
                        data.loyalty_outcome_unknown = true;
                        outcome(DiagnosticReason.LocalSaveFailed);
                        host.Save(data.orderId);
                    }
                    FaultPoints.Hit("loyalty.intent-saved");
                    outcome(DiagnosticReason.OrderChanged);
                    // The order, context and session are confirmed again after the intent is saved
                    // and before anything leaves the process.
                    VerifyCurrent(session, id, pos, contextHash, verifyBankOrder);
                    Trace(data.loyalty_request_id, "dispatch", null, 0, null);
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    TransportReply reply;
                    try
                    {
                        reply = session.SendPoints(message, data.loyalty_request_id);
                    }
                    catch (Exception fail)
                    {
                        outcome(DealerDiagnostics.Cause(fail));
                        status((fail as TransportFailureException)?.HttpStatus);
                        Trace(data.loyalty_request_id, "unknown", null, stopwatch.ElapsedMilliseconds, SafeDiagnostics.FailureOf(fail));
                        // Any transport failure leaves loyalty_outcome_unknown set in the data, so
                        // the request is not sent again blindly.
                        throw new InvalidOperationException(Unknown, fail);
                    }
                    Trace(data.loyalty_request_id, "response", reply == null ? (int?)null : reply.Status, stopwatch.ElapsedMilliseconds, null);
                    FaultPoints.Hit("loyalty.response-received");
                    status(reply == null ? (int?)null : reply.Status);
                    outcome(DealerDiagnostics.Http(reply == null ? (int?)null : reply.Status));
                    // A missing reply or any status other than 200 is treated as unconfirmed, not
                    // as a refusal.
                    if (reply == null) throw new InvalidOperationException(Unknown);
                    if (reply.Status != 200) throw new InvalidOperationException(Unknown);
                    outcome(string.IsNullOrWhiteSpace(reply.Body) ? DiagnosticReason.EmptyBody : DiagnosticReason.JsonParsing);
                    Newtonsoft.Json.Linq.JObject body;
                    // Numbers are parsed as decimal so monetary amounts are not rounded through
                    // double.
                    using (Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(reply.Body)) { FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal })
                    {
                        body = Newtonsoft.Json.Linq.JObject.Load(reader);
                    }
                    outcome(DiagnosticReason.InvalidSchema);
                    ServerLoyaltyCalculation calculated = ServerGroupCalculationClient.ParseOne(body);
                    LoyaltyCalculationValidation.Verify(id, data.order.TotalOriginal, data.order.Purchases, calculated, merchantDiscount);
                    // Attempt equals loyalty_request_id on both paths, because bankAttempt was set
                    // to it above, so the restore path finds this receipt under that id.
                    LoyaltyReceipt newReceipt = new LoyaltyReceipt { Attempt = bankAttempt ?? data.loyalty_request_id, ContextHash = contextHash, RequestHash = payloadHash, HttpStatus = reply.Status, ReceivedUtc = DateTime.UtcNow, Result = calculated };
                    // When the lifecycle asks for it, the receipt is saved before the order is
                    // re-validated; otherwise it is saved after the first check. Either way the
                    // receipt exists before Apply.
                    bool alreadyConfirmed = lifecycle != null && lifecycle.RetainReplyBeforeCurrentValidation(data);
                    if (alreadyConfirmed) host.SaveReceipt(newReceipt.Attempt, newReceipt);
                    if (lifecycle != null) lifecycle.EnsureActive(data);
                    outcome(DiagnosticReason.OrderChanged);
                    VerifyCurrent(session, id, pos, contextHash, verifyBankOrder);
                    outcome(DiagnosticReason.LocalSaveFailed);
                    if (!alreadyConfirmed) host.SaveReceipt(newReceipt.Attempt, newReceipt);
                    FaultPoints.Hit("loyalty.receipt-saved");
                    outcome(DiagnosticReason.OrderChanged);
                    // The second check covers any changes made while the receipt was being saved.
                    VerifyCurrent(session, id, pos, contextHash, verifyBankOrder);
                    outcome(DiagnosticReason.LocalSaveFailed);
                    Apply(data, calculated, points, bankExitEpoch);
                    outcome(DiagnosticReason.Confirmed);
                    return calculated;
                }
            }
        }

        /// <summary>
        /// Sets the result, the points and the cleared unknown flag together, then saves them. If
        /// the save throws, the previous values are restored and the flag is set back to true, so
        /// the next call restores from the receipt.
        /// </summary>
        private void Apply(SwipData data, ServerLoyaltyCalculation result, int points, Guid? bankExitEpoch)
        {
            void PublishResult()
            {
                data.manual_response = result;
                data.write = points;
                data.loyalty_outcome_unknown = false;
            }
            using (((object)host as ILoyaltyAttemptLifecycle)?.Publish(data))
            {
                SetWriteoffResponse oldResponse = data.manual_response;
                decimal oldWrite = data.write;
                // On the bank path, publishing happens under a lock on data. If the cashier has
                // selected a bank exit during this epoch, the result is not published.
                if (bankExitEpoch != null)
                    lock (data)
                    {
                        if (CashierFreedom.HasSelectedBankExitInSession(data.orderId, bankExitEpoch.Value))
                            throw new OperationCanceledException("Чек отвязан от SWiP. Можно продолжить оплату. Результат операции SWiP требует сверки.");
                        PublishResult();
                    }
                else PublishResult();
                try
                {
                    host.Save(data.orderId);
                    FaultPoints.Hit("loyalty.result-applied");
                }
                catch
                {
                    data.manual_response = oldResponse;
                    data.write = oldWrite;
                    data.loyalty_outcome_unknown = true;
                    throw;
                }
            }
        }

        /// <summary>
        /// Throws Unknown unless the host is running, the same data object is still resolved, and
        /// the context hash is unchanged. The order must also have no pending or unknown operation,
        /// must not be paid or canceled, and its current order must match the stored one.
        /// </summary>
        private void VerifyCurrent(LoyaltySession session, string id, string pos, string context, Func<SwipData, Order> verifyBankOrder)
        {
            host.EnsureRunning();
            ILoyaltyAttemptLifecycle lifecycle = host as ILoyaltyAttemptLifecycle;
            if (lifecycle != null) lifecycle.EnsureActive(session.Data);
            LoyaltySession current = host.Resolve(pos, id);
            if (!ReferenceEquals(current.Data, session.Data) || Context(current) != context
                || current.Data.financial_operation_pending || current.Data.close_outcome_unknown
                || current.Data.status == OrderStatusEnum.PAID || current.Data.status == OrderStatusEnum.CANCELED
                || !LoyaltyCalculationValidation.SameOrder(verifyBankOrder == null ? host.CurrentOrder(current.Data.orderId) : verifyBankOrder(current.Data), current.Data.order))
                throw new InvalidOperationException(Unknown);
        }

        /// <summary>
        /// Hashes the session scope, order identity, client, wallet, phone and purchase rows. Any
        /// change to these between steps alters the result, and the callers treat that as a changed
        /// order.
        /// </summary>
        internal static string Context(LoyaltySession session)
        {
            SwipData data = session.Data;
            string scoped = session.Scope; Guid id = data.orderId; string pos = data.pos; bool manual = data.manual; bool posOrder = data.posOrder; Guid? root = data.prebill_root; Guid client = data.client;
            string wallet = data.wallet_id; string phone = data.phone; Guid? parent = data.parentOrderId; string order = data.order?.Id; string merchant = data.order?.MerchantOrderId; decimal? total = data.order?.TotalOriginal;
            // Rows are sorted by Id with ordinal comparison, so their stored order does not change
            // the hash; a null parentId is written as an empty string.
            var purchases = data.order?.Purchases?.OrderBy(x => x.Id, StringComparer.Ordinal)
                .Select(x => new { x.Id, x.ProductId, x.Amount, x.Quantity, x.Price, parent = x.parentId ?? "" });
            return AtomicJsonFile.Hash(Newtonsoft.Json.JsonConvert.SerializeObject(new { Scope = scoped, orderId = id, pos, manual, posOrder, prebill_root = root, client, wallet_id = wallet, phone, parentOrderId = parent, swipOrderId = order, merchantOrderId = merchant, TotalOriginal = total, rows = purchases }));
        }

        /// <summary>
        /// Logging failures are swallowed so they never replace the real outcome; a null http value
        /// prints as empty.
        /// </summary>
        private void Trace(string attempt, string stage, int? http, long elapsed, string failure)
        {
            try { host.Info("SWIP-LOYALTY stage=" + stage + " attempt=" + attempt + " http=" + http + " elapsedMs=" + elapsed + " failure=" + SafeDiagnostics.Failure(failure)); } catch { }
        }

        private void TraceValidation(LoyaltyValidationCode code)
        {
            // Only codes defined in the enum are logged.
            try { if (Enum.IsDefined(typeof(LoyaltyValidationCode), code)) host.Info("SWIP-LOYALTY-VALIDATION v=1 code=" + code.ToString()); } catch { }
        }
    }
    /// <summary>
    /// The persisted record of a 200 reply, looked up by request id; the restore path compares
    /// every one of its fields before using Result.
    /// </summary>
    internal sealed class LoyaltyReceipt
    {
        public string Attempt { get; set; }
        public string ContextHash { get; set; }
        public string RequestHash { get; set; }
        public int HttpStatus { get; set; }
        public DateTime ReceivedUtc { get; set; }
        public ServerLoyaltyCalculation Result { get; set; }
    }
}
