/*
 * Recalculates how many loyalty points an order redeems by calling a remote service, while keeping
 * a request from being sent twice or having its result lost. Recalculate wraps RecalculateCore
 * with begin, success and failure diagnostics. Under a per-order lock, the core checks the order
 * state and then takes one of three paths: it restores an earlier result from a persisted receipt,
 * it returns a result already applied, or it sends a new request. Before sending, it saves the
 * intent with the unknown flag set. After a 200 reply, it saves a LoyaltyReceipt and only then
 * applies the result. Hashes of the points and of the order snapshot bind every stored result to
 * its exact request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor.Modules.Loyalty
{
    sealed class LoyaltyCalculationService
    {
        readonly ILoyaltyHost host;
        /// <summary>
        /// One shared message is thrown whenever state, hashes, reply or receipt fail to line up,
        /// so callers cannot tell these cases apart from the text.
        /// </summary>
        internal const string Unknown = "SelnoRen: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.";

        internal LoyaltyCalculationService(ILoyaltyHost host)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// With allowDispatch false, the call can only restore or return results that are already
        /// recorded. The order id is hashed before logging, and a null id is hashed as an empty
        /// string.
        /// </summary>
        internal ServerLoyaltyCalculation Recalculate(string id, int points, string pos, bool allowDispatch = true)
        {
            var operation = Guid.NewGuid().ToString("N");
            var order = AtomicJsonFile.Hash(id ?? "");
            var stopwatch = Stopwatch.StartNew();
            var reason = DiagnosticReason.Unknown;
            string attempt = null;
            int? http = null;
            DealerDiagnostics.Write(host.Info, DiagnosticArea.Loyalty, DiagnosticStage.Begin, DiagnosticReason.Started, order, operation);
            try
            {
                // The callbacks pass back the latest reason, attempt id and HTTP status. Each
                // stage sets its reason before its check, so a failure is logged with the stage
                // where it stopped.
                var result = RecalculateCore(id, points, pos, value => reason = value, value => attempt = value, value => http = value, allowDispatch);
                DealerDiagnostics.Write(host.Info, DiagnosticArea.Loyalty, DiagnosticStage.Succeeded, reason, order, operation, attempt, http, stopwatch.ElapsedMilliseconds);
                return result;
            }
            catch(Exception exception)
            {
                // A validation failure also logs its code, and a lock conflict replaces the stage
                // reason. The original exception is rethrown.
                var validation = exception as LoyaltyValidationException;
                if(validation != null) TraceValidation(validation.Code);
                if(DealerDiagnostics.Cause(exception) == DiagnosticReason.OrderBusy)
                    reason = DiagnosticReason.OrderBusy;
                DealerDiagnostics.Write(host.Info, DiagnosticArea.Loyalty, DiagnosticStage.Failed, reason, order, operation, attempt, http, stopwatch.ElapsedMilliseconds);
                throw;
            }
        }

        ServerLoyaltyCalculation RecalculateCore(string id, int points, string pos, Action<DiagnosticReason> outcome, Action<string> attempt, Action<int?> status, bool allowDispatch)
        {
            host.EnsureRunning();
            var session = host.Resolve(pos, id);
            var data = session.Data;
            var lifecycle = host as ILoyaltyAttemptLifecycle;
            if(lifecycle != null)
                lifecycle.EnsureActive(data);
            // The session is resolved again inside the lock, so a data object that was replaced
            // while waiting for the lock is rejected.
            using(OrderLocks.Enter(data.orderId))
            {
                if(!ReferenceEquals(host.Resolve(pos, id).Data, data))
                    throw new InvalidOperationException(Unknown);
                outcome(DiagnosticReason.PendingBarrier);
                // An open financial operation or an unknown close result means the order may
                // already be settled elsewhere, so no loyalty request is started.
                if(data.financial_operation_pending || data.close_outcome_unknown)
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                outcome(DiagnosticReason.InvalidSchema);
                // This check stops negative points, a missing server order, and an order that is
                // paid or cancelled.
                if(points < 0 || data.order == null || data.status == OrderStatusEnum.PAID || data.status == OrderStatusEnum.CANCELED)
                    throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                outcome(DiagnosticReason.UnsupportedOperation);
                if(data.prebill_root != null)
                    throw new InvalidOperationException("SelnoRen: групповой расчёт лояльности после пречека нельзя менять отдельно для одного чека.");
                // The recovery scope receives the points, dispatch flag, context hash and receipt
                // reader, and it stays open until a result is returned or an exception leaves.
                using(CheckinExternalNet.OpenAcknowledgedRecovery(data, points, allowDispatch, Context(session), host.ReadReceipt))
                {
                outcome(DiagnosticReason.OrderChanged);
                var current = host.CurrentOrder(data.orderId);
                // Both the live order and the stored snapshot must pass request verification,
                // first through CheckinExternalNet and otherwise through
                // LoyaltyCalculationValidation. The two must then still match each other.
                if(!CheckinExternalNet.TryVerifyRequest(current, data)) LoyaltyCalculationValidation.VerifyRequest(current);
                if(!CheckinExternalNet.TryVerifyRequest(data.order, data)) LoyaltyCalculationValidation.VerifyRequest(data.order);
                if(!LoyaltyCalculationValidation.SameOrder(current, data.order))
                    throw new InvalidOperationException("SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                // The request hash covers only the points: 150 points serialize to {"sum":150}.
                // The context hash covers the order, so changing either one invalidates stored
                // results.
                var requestBody = JsonConvert.SerializeObject(new { sum = points });
                var requestHash = AtomicJsonFile.Hash(requestBody);
                var context = Context(session);
                // This flag means a request may have gone out without a confirmed result. It is
                // resolved only from a receipt with the same attempt id and the same hashes.
                if(data.loyalty_outcome_unknown)
                {
                    outcome(DiagnosticReason.LoyaltyUnknown);
                    attempt(data.loyalty_request_id);
                    if(data.loyalty_request_hash != requestHash || data.loyalty_context_hash != context) throw new InvalidOperationException(Unknown);
                    var earlier = host.ReadReceipt(data.loyalty_request_id);
                    if(earlier == null)
                    {
                        Trace(data.loyalty_request_id, "receipt-missing");
                        throw new InvalidOperationException(Unknown);
                    }
                    // The receipt must record a 200 status and a set receipt time that is no more
                    // than one minute ahead of now. A time two minutes ahead is rejected.
                    if(earlier.Attempt != data.loyalty_request_id || earlier.ContextHash != context || earlier.RequestHash != requestHash ||
                        earlier.HttpStatus != 200 || earlier.ReceivedUtc == default(DateTime) || earlier.ReceivedUtc > DateTime.UtcNow.AddMinutes(1)) throw new InvalidOperationException(Unknown);
                    LoyaltyCalculationValidation.Verify(id, data.order.TotalOriginal, data.order.Purchases, earlier.Result);
                    VerifyCurrent(session, id, pos, context);
                    outcome(DiagnosticReason.LocalSaveFailed);
                    Apply(data, earlier.Result, points);
                    Trace(data.loyalty_request_id, "restored-local", 200);
                    outcome(DiagnosticReason.AlreadyConfirmed);
                    return earlier.Result;
                }
                // A result already applied for the same points hash is returned without a new
                // request. The context hash must match only when one has been stored.
                var saved = data.manual_response as ServerLoyaltyCalculation;
                if(data.loyalty_request_hash == requestHash && saved != null)
                {
                    if(data.loyalty_context_hash != null && data.loyalty_context_hash != context) throw new InvalidOperationException(Unknown);
                    LoyaltyCalculationValidation.Verify(id, data.order.TotalOriginal, data.order.Purchases, saved);
                    outcome(DiagnosticReason.AlreadyConfirmed);
                    attempt(data.loyalty_request_id);
                    return saved;
                }
                if(!allowDispatch) throw new InvalidOperationException(Unknown);
                // The attempt id, both hashes, the points and the unknown flag are saved before
                // sending. A crash or a lost reply therefore leaves a record that the restore
                // branch above can resolve. Passing null to using is allowed when there is no
                // lifecycle.
                using(lifecycle != null ? lifecycle.Publish(data) : null)
                {
                    data.loyalty_request_id = Guid.NewGuid().ToString("N");
                    attempt(data.loyalty_request_id);
                    data.loyalty_request_hash = requestHash;
                    data.loyalty_context_hash = context;
                    data.loyalty_requested_points = points;
                    data.loyalty_outcome_unknown = true;
                    outcome(DiagnosticReason.LocalSaveFailed);
                    host.Save(data.orderId);
                }
                FaultPoints.Hit("loyalty.intent-saved");
                outcome(DiagnosticReason.OrderChanged);
                // The order is checked again after the save, so a change made during the save
                // prevents the send.
                VerifyCurrent(session, id, pos, context);
                Trace(data.loyalty_request_id, "dispatch");

                TransportReply reply;
                var dispatchWatch = Stopwatch.StartNew();
                // On a transport exception, the unknown flag stays set, any HTTP status is
                // reported, and the cause is wrapped in the shared message.
                try { reply = session.SendPoints(requestBody, data.loyalty_request_id); }
                catch(Exception exception)
                {
                    outcome(DealerDiagnostics.Cause(exception));
                    status((exception as TransportFailureException)?.HttpStatus);
                    Trace(data.loyalty_request_id, "unknown", null, dispatchWatch.ElapsedMilliseconds, SafeDiagnostics.FailureOf(exception));
                    throw new InvalidOperationException(Unknown, exception);
                }
                Trace(data.loyalty_request_id, "response", reply == null ? (int?)null : reply.Status, dispatchWatch.ElapsedMilliseconds);
                FaultPoints.Hit("loyalty.response-received");
                status(reply == null ? (int?)null : reply.Status);
                outcome(DealerDiagnostics.Http(reply == null ? (int?)null : reply.Status));
                // A missing or non-200 reply is treated as unconfirmed, not as a failure.
                if(reply == null) throw new InvalidOperationException(Unknown);
                if(reply.Status != 200) throw new InvalidOperationException(Unknown);
                outcome(string.IsNullOrWhiteSpace(reply.Body) ? DiagnosticReason.MissingBody : DiagnosticReason.ValidationContinues);
                JObject response;
                // Numbers are parsed as decimal, so amounts keep their exact value rather than
                // passing through double.
                using(var reader = new JsonTextReader(new StringReader(reply.Body)) { FloatParseHandling = FloatParseHandling.Decimal })
                    response = JObject.Load(reader);
                outcome(DiagnosticReason.InvalidSchema);
                var result = ServerGroupCalculationClient.ParseOne(response);
                LoyaltyCalculationValidation.Verify(id, data.order.TotalOriginal, data.order.Purchases, result);
                var receipt = new LoyaltyReceipt
                {
                    Attempt = data.loyalty_request_id,
                    ContextHash = context,
                    RequestHash = requestHash,
                    HttpStatus = 200,
                    ReceivedUtc = DateTime.UtcNow,
                    Result = result
                };
                // Depending on the lifecycle, the receipt is saved either before or after the
                // current-state check. In both orders it is stored before Apply clears the unknown
                // flag, so a later call can still restore it.
                var retained = lifecycle != null && lifecycle.RetainReplyBeforeCurrentValidation(data);
                if(retained)
                    host.SaveReceipt(data.loyalty_request_id, receipt);
                if(lifecycle != null)
                    lifecycle.EnsureActive(data);
                outcome(DiagnosticReason.OrderChanged);
                VerifyCurrent(session, id, pos, context);
                outcome(DiagnosticReason.LocalSaveFailed);
                if(!retained)
                    host.SaveReceipt(data.loyalty_request_id, receipt);
                FaultPoints.Hit("loyalty.receipt-saved");
                outcome(DiagnosticReason.OrderChanged);
                // This check runs after the receipt save, so a change made during that save
                // prevents the result from being applied.
                VerifyCurrent(session, id, pos, context);
                outcome(DiagnosticReason.LocalSaveFailed);
                Apply(data, result, points);
                outcome(DiagnosticReason.Confirmed);
                return result;
                }
            }
        }

        /// <summary>
        /// Stores the result and points and clears the unknown flag, then saves. If the save
        /// throws, the three fields are restored so memory matches what was persisted, and the
        /// exception propagates.
        /// </summary>
        void Apply(SelnorenData data, ServerLoyaltyCalculation result, int points)
        {
            using (var lifecycle = host as ILoyaltyAttemptLifecycle != null ? ((ILoyaltyAttemptLifecycle)host).Publish(data) : null)
            {
            var previousManual = data.manual_response; var previousWrite = data.write;
            data.manual_response = result; data.write = points; data.loyalty_outcome_unknown = false;
            try { host.Save(data.orderId); FaultPoints.Hit("loyalty.result-applied"); }
            catch { data.manual_response = previousManual; data.write = previousWrite; data.loyalty_outcome_unknown = true; throw; }
            }
        }

        /// <summary>
        /// Throws the shared message if the running check or the lifecycle check fails. It also
        /// throws if the session now resolves to another data object, if the context hash changed,
        /// if a close or financial operation is open, if the order is paid or cancelled, or if the
        /// live order differs.
        /// </summary>
        void VerifyCurrent(LoyaltySession session, string id, string pos, string context)
        {
            host.EnsureRunning();
            var lifecycle = host as ILoyaltyAttemptLifecycle;
            if(lifecycle != null)
                lifecycle.EnsureActive(session.Data);
            var current = host.Resolve(pos, id);
            if(!ReferenceEquals(current.Data, session.Data) || Context(current) != context ||
                current.Data.financial_operation_pending || current.Data.close_outcome_unknown ||
                current.Data.status == OrderStatusEnum.PAID || current.Data.status == OrderStatusEnum.CANCELED ||
                !LoyaltyCalculationValidation.SameOrder(host.CurrentOrder(current.Data.orderId), current.Data.order))
                throw new InvalidOperationException(Unknown);
        }

        /// <summary>
        /// Purchases are sorted by Id using ordinal comparison, so the hash does not depend on list
        /// order. A null parentId is hashed as an empty string.
        /// </summary>
        static string Context(LoyaltySession session)
        {
            var d = session.Data;
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { scope = session.Scope, d.orderId, d.pos, d.manual, d.posOrder, d.prebill_root,
                d.client, d.wallet_id, d.phone, d.parentOrderId, serverOrderId = d.order?.Id, merchantOrderId = d.order?.MerchantOrderId, total = d.order?.TotalOriginal,
                purchases = d.order?.Purchases?.OrderBy(x => x.Id, StringComparer.Ordinal).Select(x => new { x.Id, x.ProductId, x.Amount, x.Quantity, x.Price, parent = x.parentId ?? "" }) }));
        }

        /// <summary>
        /// Exceptions from logging are swallowed, so a failed trace never replaces the real
        /// outcome. A null status prints as empty.
        /// </summary>
        void Trace(string attempt, string stage, int? http = null, long elapsed = 0, string failure = null)
        {
            try { host.Info("SELNOREN-LOYALTY stage=" + stage + " attempt=" + attempt + " http=" + http.ToString() + " elapsedMs=" + elapsed + " failure=" + SafeDiagnostics.Failure(failure)); }
            catch {}
        }

        void TraceValidation(LoyaltyValidationCode code)
        {
            // Only codes that are defined members of the enum are logged.
            try { if(Enum.IsDefined(typeof(LoyaltyValidationCode), code)) host.Info("SELNOREN-LOYALTY-VALIDATION v=1 code=" + code); }
            catch {}
        }
    }

    /// <summary>
    /// Persisted record of a confirmed reply, keyed by attempt id. Before its Result is reused, the
    /// restore branch checks every other field against the current request.
    /// </summary>
    sealed class LoyaltyReceipt
    {
        public string Attempt { get; set; }
        public string ContextHash { get; set; }
        public string RequestHash { get; set; }
        public int HttpStatus { get; set; }
        public DateTime ReceivedUtc { get; set; }
        public ServerLoyaltyCalculation Result { get; set; }
    }
}
