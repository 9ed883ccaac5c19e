/*
 * Decides whether an order's confirmed prepayments may take part in a SWiP loyalty operation, and
 * checks that each later step still agrees with them. Capture copies the prepayments into a
 * snapshot. Later calls load that snapshot through CheckinPrepaymentDetach for a qualified attempt
 * and compare it field by field with the live order. AllowsEntry gates entry, SettlementPayments
 * builds the settled payment list, and EnsureCalculation, CapRedemption and VerifyRedemption check
 * the server's sale figures. On a mismatch these methods return false or zero, or throw, instead
 * of applying a discount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>Serializable snapshot of an order's confirmed prepayments. Values are copied exclusively at capture.</summary>
    public sealed class CheckinPrepaymentSnapshot { public int Schema { get; set; } = 1; public Guid NativeId { get; set; } public CheckinPrepaymentItem[] Payments { get; set; } public decimal Total { get; set; } }
    /// <summary>Copied native prepayment primitives. Native objects are never retained.</summary>
    public sealed class CheckinPrepaymentItem { public Guid PaymentId { get; set; } public Guid TypeId { get; set; } public PaymentTypeKind Kind { get; set; } public PaymentStatus Status { get; set; } public decimal Sum { get; set; } public bool IsProcessedAsDiscount { get; set; } public bool TypeProcessAsDiscount { get; set; } }
    /// <summary>Fail-closed error used to prevent unverified discounts or cashback.</summary>
    internal sealed class CheckinPrepaymentCalculationException : InvalidOperationException { internal CheckinPrepaymentCalculationException(string reason) : base("SWiP: скидка превышает неоплаченный остаток. Расчёт SWiP не применён; предоплата сохранена. Продолжите оплату без SWiP.") { Reason = reason; } internal string Reason { get; } }
    /// <summary>All deterministic checkin-prepayment rules, comparisons, and calculation/coverage guards.</summary>
    internal static class CheckinPrepaymentRules
    {
        /// <summary>
        /// Keyed weakly by client, so a remembered host and port go away together with their
        /// client.
        /// </summary>
        private static readonly ConditionalWeakTable<SwipClient, ClientEndpoint> ClientEndpoints = new ConditionalWeakTable<SwipClient, ClientEndpoint>();
        private sealed class ClientEndpoint { internal readonly string Host; internal readonly int Port; internal ClientEndpoint(string host, int port) { Host = host; Port = port; } }
        /// <summary>
        /// ConditionalWeakTable.Add throws if the same client is registered twice, so each client
        /// must be remembered only once.
        /// </summary>
        internal static void RememberClientEndpoint(SwipClient client, string host, int port) => ClientEndpoints.Add(client, new ClientEndpoint(host, port));
        internal static string CreationScope(SwipClient client)
        {
            // Yields null both for a null client and for a client whose endpoint was never
            // remembered.
            if (client == null || !ClientEndpoints.TryGetValue(client, out var endpoint)) return null;
            return new FinalOperationProtocol(endpoint.Host, endpoint.Port, client.auth_token, client.merchant_id, client.merchant_store, client.merchant_cash, null, null).Scope;
        }
        /// <summary>Captures native prepayment facts. No request, mutation, or persistence.</summary>
        internal static CheckinPrepaymentSnapshot Capture(IOrder order)
        {
            // Only New or Bill orders that were not fiscalized before payment are captured; any
            // other order logs a reason and yields no snapshot.
            if (order == null || order.Id == Guid.Empty || order.Payments == null || (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill) || order.IsFiscalizedBeforePayment) { LogCapture(order, "order-not-eligible"); return null; }
            // Keeps null entries, non-zero payments and prepayments, so a null or non-zero
            // ordinary payment is also tested in the next step and blocks capture.
            var declared = order.Payments.Where(x => x == null || x.Sum != 0M || x.IsPrepay).ToArray();
            // A null entry fails ConfirmedPrepayment, so Any returns before Select can read the Id
            // of a null entry.
            if (declared.Any(x => !ConfirmedPrepayment(x)) || declared.Select(x => x.Id).Distinct().Count() != declared.Length) { LogCapture(order, "payments-not-confirmed-unique-own-advance"); return null; }
            LogCapture(order, "confirmed-own-advance-snapshot");
            // An order with no payments to keep gives an empty snapshot whose Total is 0, and
            // Valid accepts it.
            return new CheckinPrepaymentSnapshot { NativeId = order.Id, Payments = declared.Select(x => new CheckinPrepaymentItem { PaymentId = x.Id, TypeId = x.Type.Id, Kind = x.Type.Kind, Status = x.Status, Sum = x.Sum, IsProcessedAsDiscount = x.IsProcessedAsDiscount, TypeProcessAsDiscount = x.Type.ProcessAsDiscount }).ToArray(), Total = declared.Sum(x => x.Sum) };
        }
        /// <summary>Diagnostics contain only a hashed reference, stage, reason, counts, state, and requestSent=false.</summary>
        internal static void LogCapture(IOrder order, string reason) { try { var payments = order?.Payments; SafeLog.Info("SWIP-PREPAYMENT operation=" + AtomicJsonFile.Hash((order?.Id ?? Guid.Empty).ToString("N")).Substring(0,12) + " stage=capture reason=" + reason + " orderState=" + (order == null ? "absent" : order.Status.ToString()) + " fiscalizedBeforePayment=" + (order?.IsFiscalizedBeforePayment ?? false).ToString() + " fiscalChequeCount=" + (order?.FiscalChequeNumbers?.Count ?? 0).ToString() + " payments=" + (payments == null ? 0 : payments.Count).ToString() + " prepayments=" + (payments == null ? 0 : payments.Count(p => p != null && p.IsPrepay)).ToString() + " confirmedPrepayments=" + (payments == null ? 0 : payments.Count(ConfirmedPrepayment)).ToString() + " requestSent=false"); } catch { } }
        /// <summary>
        /// Re-checks a snapshot after it may have been serialized: schema 1, same order id, unique
        /// confirmed positive items, no Discount or Bonus type, and Total equal to the sum of the
        /// items.
        /// </summary>
        internal static bool Valid(CheckinPrepaymentSnapshot snapshot, Guid nativeId) => snapshot != null && snapshot.Schema == 1 && snapshot.NativeId == nativeId && snapshot.Payments != null && snapshot.Total >= 0 && snapshot.Payments.All(x => x != null && x.PaymentId != Guid.Empty && x.TypeId != Guid.Empty && x.Status == PaymentStatus.Confirmed && x.Sum > 0 && x.TypeId != SyleLor.Discount.Id && x.TypeId != SyleLor.Bonus.Id && !x.TypeProcessAsDiscount) && snapshot.Payments.Select(x => x.PaymentId).Distinct().Count() == snapshot.Payments.Length && snapshot.Payments.Sum(x => x.Sum) == snapshot.Total;
        /// <summary>
        /// A prepayment qualifies only if it is confirmed, positive, not a discount or bonus type,
        /// not processed as a discount by type, and not a donation.
        /// </summary>
        private static bool ConfirmedPrepayment(IPaymentItem payment) => payment != null && payment.Id != Guid.Empty && payment.Sum > 0 && payment.IsPrepay && payment.Status == PaymentStatus.Confirmed && payment.Type != null && payment.Type.Id != Guid.Empty && payment.Type.Id != SyleLor.Discount.Id && payment.Type.Id != SyleLor.Bonus.Id && !payment.Type.ProcessAsDiscount && payment.DonationType == null;
        /// <summary>
        /// Every copied field must still equal the live payment, so a changed sum or status breaks
        /// the match.
        /// </summary>
        private static bool Matches(CheckinPrepaymentItem captured, IPaymentItem payment) => captured != null && ConfirmedPrepayment(payment) && captured.PaymentId == payment.Id && captured.TypeId == payment.Type.Id && captured.Kind == payment.Type.Kind && captured.Sum == payment.Sum && captured.Status == payment.Status && captured.IsProcessedAsDiscount == payment.IsProcessedAsDiscount && captured.TypeProcessAsDiscount == payment.Type.ProcessAsDiscount;
        /// <summary>Final order still contains exactly the same confirmed own prepayment identities.</summary>
        internal static bool SameCurrentPrepayments(CheckinPrepaymentSnapshot snapshot, IOrder order)
        {
            if (order == null || !Valid(snapshot, order.Id) || order.Payments == null) return false;
            // Null entries count here, so a null payment makes the counts differ from the
            // snapshot.
            var current = order.Payments.Where(x => x == null || x.IsPrepay).ToArray();
            // Each captured item must match exactly one current prepayment, and there must be no
            // extra prepayments and no duplicate ids.
            return current.Length == snapshot.Payments.Length && current.Select(x => x?.Id).Distinct().Count() == current.Length && snapshot.Payments.All(x => current.Count(p => Matches(x, p)) == 1);
        }
        /// <summary>Returns true only for an existing checkin with the same captured advance and positive exact sale coverage.</summary>
        internal static bool AllowsEntry(IOrder order)
        {
            if (!CheckinPrepaymentDetach.IsQualifiedAttempt(order.Id)) return false;
            var snapshot = CheckinPrepaymentDetach.Snapshot(order.Id);
            // Any non-prepay payment with a non-zero sum blocks entry.
            if (!SameCurrentPrepayments(snapshot, order) || order.Payments.Any(x => !x.IsPrepay && x.Sum != 0M)) return false;
            var sale = SyleLor.RealizedTotal(order);
            // Example: captured advance 300 and realized sale 1000 gives true; a sale of 250 gives
            // false.
            return sale > 0 && snapshot.Total <= sale;
        }
        /// <summary>Exactly native operation payments plus verified prepayments, each identity once.</summary>
        internal static IReadOnlyCollection<IPaymentItem> SettlementPayments(IOrder order, IReadOnlyCollection<IPaymentItem> operationPayments)
        {
            // Orders without a qualified attempt keep the operation's payments unchanged.
            if (!CheckinPrepaymentDetach.IsQualifiedAttempt(order.Id)) return operationPayments;
            var snapshot = CheckinPrepaymentDetach.Snapshot(order.Id);
            // Null or duplicate payments in either list make the settlement stale, which is
            // reported as a cancellation.
            if (!Valid(snapshot, order.Id) || operationPayments == null || order.Payments == null || operationPayments.Any(x => x == null || x.Id == Guid.Empty || x.Type == null) || operationPayments.Select(x => x.Id).Distinct().Count() != operationPayments.Count || order.Payments.Any(x => x == null) || order.Payments.Select(x => x.Id).Distinct().Count() != order.Payments.Count) throw new OperationCanceledException("SWiP: сумма оплаты устарела или недостаточна. Обновите экран оплаты и проверьте доплату; заказ не заблокирован.");
            var result = operationPayments.ToList();
            // Each prepayment the operation already carries must be a captured one and must still
            // exist unchanged on the order.
            foreach (var payment in operationPayments.Where(x => x.IsPrepay)) { var captured = snapshot.Payments.SingleOrDefault(x => x.PaymentId == payment.Id); if (!Matches(captured, payment) || !order.Payments.Any(x => Matches(captured, x))) throw new OperationCanceledException("SWiP: сумма оплаты устарела или недостаточна. Обновите экран оплаты и проверьте доплату; заказ не заблокирован."); }
            // Captured prepayments missing from the operation are appended from the order.
            // Example: operation [cash 700] plus captured prepay 300 gives [cash 700, prepay 300].
            // SingleOrDefault throws if two order payments match. A captured item with no current
            // match is left out without an error.
            foreach (var captured in snapshot.Payments) { var operation = operationPayments.SingleOrDefault(x => x.Id == captured.PaymentId); if (operation != null) { if (!Matches(captured, operation)) throw new OperationCanceledException("SWiP: сумма оплаты устарела или недостаточна. Обновите экран оплаты и проверьте доплату; заказ не заблокирован."); } else { var current = order.Payments.SingleOrDefault(x => Matches(captured, x)); if (current != null) result.Add(current); } }
            // Logs the captured total next to the prepay sum actually in the result, so a gap
            // between them shows in the log.
            Log(order.Id, "coverage", "verified-own-prepayment-once", snapshot.Total, result.Where(x => x.IsPrepay).Sum(x => x.Sum)); return result;
        }
        /// <summary>Validates the server sale against the loyalty base and the captured advance.</summary>
        internal static void EnsureCalculation(IOrder order, SwipData data)
        {
            if (!CheckinPrepaymentDetach.IsQualifiedAttempt(order.Id)) return;
            // Called before the snapshot is read. What EnsureActive checks is decided inside
            // CheckinPrepaymentDetach.
            CheckinPrepaymentDetach.EnsureActive(data);
            var snapshot = CheckinPrepaymentDetach.Snapshot(order.Id);
            var sale = data?.manual_response;
            // The server sale must refer to this order, start from the same loyalty base, and have
            // a total above zero that does not exceed that base.
            if (!SameCurrentPrepayments(snapshot, order) || sale == null || data.order == null || data.orderId != order.Id || sale.id != data.order.Id || sale.totalOriginal != SyleLor.LoyaltyCalculationBase(order) || sale.total <= 0M || sale.total > sale.totalOriginal) throw new CheckinPrepaymentCalculationException("unverified-calculation");
            // Example: base 1000 and server total 900 pass only while the captured advance is at
            // most 900; an advance of 950 throws.
            if (snapshot.Total > sale.total) { Log(order.Id, "calculation", "advance-exceeds-sale", snapshot.Total, sale.total); throw new CheckinPrepaymentCalculationException("advance-exceeds-sale"); }
            Log(order.Id, "calculation", "sale-covers-advance", snapshot.Total, sale.total);
        }
        /// <summary>Caps redemption so the sale still covers the advance; grouped orders get none.</summary>
        internal static int CapRedemption(IOrder order, SwipData data, int available, bool grouped)
        {
            if (!CheckinPrepaymentDetach.IsQualifiedAttempt(order.Id)) return available;
            // Re-validates the sale first, so any failure there throws before a quota is computed.
            EnsureCalculation(order, data);
            if (available <= 0) return 0;
            var sale = data.manual_response;
            var snapshot = CheckinPrepaymentDetach.Snapshot(order.Id);
            // Grouped orders, a missing or non-positive rate, or a sale that already shows a point
            // discount all give zero redemption.
            if (grouped || !DecimalValue(sale.pointCalcResult?.pointRate, out var rate) || rate <= 0 || !DecimalValue(sale.pointCalcResult?.pointsAsDiscount, out var displayedPointsValue) || displayedPointsValue != 0M) { Log(order.Id, "redemption", grouped ? "no-server-child-quota" : "unverified-point-rate", snapshot.Total, sale.total); return 0; }
            // Points may lower the sale only down to the advance. Example: total 1000, advance
            // 300, rate 0.5 gives floor(700 / 0.5) = 1400 points.
            var legacy = decimal.Floor((sale.total - snapshot.Total) / rate);
            // The result never exceeds available, so the int cast cannot overflow; 1400 against
            // 500 available gives 500.
            var capped = (int)Math.Min(Math.Max(0M, legacy), available);
            Log(order.Id, "redemption", "bounded-by-unpaid-sale", snapshot.Total, sale.total);
            return capped;
        }
        /// <summary>Confirms a capped Sale is arithmetically identical to the original values plus one verified redemption.</summary>
        internal static void VerifyRedemption(IOrder order, SwipData data, SetWriteoffResponse previous, int requested)
        {
            if (!CheckinPrepaymentDetach.IsQualifiedAttempt(order.Id)) return;
            EnsureCalculation(order, data);
            var sale = data.manual_response;
            // The new sale must keep the previous rate and base and drop by exactly requested ×
            // rate. Example: previous total 1000, rate 0.5, 200 points requires a point value of
            // 100 and a total of 900.
            if (previous == null || requested < 0 || !DecimalValue(previous.pointCalcResult?.pointRate, out var rate) || rate <= 0 || !DecimalValue(sale.pointCalcResult?.pointRate, out var revalidatedRate) || revalidatedRate != rate || !DecimalValue(sale.pointCalcResult?.pointsAsDiscount, out var recomputedPointsValue) || recomputedPointsValue != (decimal)requested * rate || sale.totalOriginal != previous.totalOriginal || previous.total - sale.total != recomputedPointsValue) throw new CheckinPrepaymentCalculationException("redemption-confirmation-mismatch");
        }
        /// <summary>
        /// Converts through the round-trip string, so NaN, infinities and values outside decimal
        /// range return false instead of throwing.
        /// </summary>
        private static bool DecimalValue(double? number, out decimal value) { value = 0M; return number.HasValue && !double.IsNaN(number.Value) && !double.IsInfinity(number.Value) && decimal.TryParse(number.Value.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value); }
        /// <summary>
        /// Unlike LogCapture, this does not catch exceptions, so a logging failure reaches the
        /// caller.
        /// </summary>
        private static void Log(Guid id, string stage, string reason, decimal prepayment, decimal sale) => SafeLog.Info("SWIP-PREPAYMENT operation=" + AtomicJsonFile.Hash(id.ToString("N")).Substring(0,12) + " stage=" + stage + " reason=" + reason + " prepayment=" + prepayment.ToString(CultureInfo.InvariantCulture) + " sale=" + sale.ToString(CultureInfo.InvariantCulture) + " requestSent=false");
    }
}
