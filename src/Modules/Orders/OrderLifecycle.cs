/*
 * Derives an order's financial phase from its flags and guards money operations. A pending marker
 * is saved before the operation runs and is cleared only after it returns. Financial and
 * Acknowledge both change the data, call the supplied save, and put the in-memory flags back when
 * that save throws.
 */
using System;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Modules.Orders {
 internal static class OrderLifecycle {
  /// <summary>
  /// The checks run in priority order. A replica outranks an unknown loyalty outcome, which
  /// outranks any pending financial flag. With none of these set, a recorded close acknowledgement
  /// gives FinalAcknowledged.
  /// </summary>
  internal static OrderFinancialPhase Phase(SwipData data) {
   if (data.remote_replica) return OrderFinancialPhase.Replica;
   if (data.loyalty_outcome_unknown) return OrderFinancialPhase.LoyaltyPending;
   if (data.wallet_qr_sdk_pending || data.financial_operation_pending || data.close_outcome_unknown) return OrderFinancialPhase.FinancialPending;
   return data.close_ack_utc.HasValue ? OrderFinancialPhase.FinalAcknowledged : OrderFinancialPhase.Ready;
  }
  internal static bool CanRunLegacy(SwipData data) {
   return data == null || Phase(data) != OrderFinancialPhase.Replica && Phase(data) != OrderFinancialPhase.LoyaltyPending && Phase(data) != OrderFinancialPhase.FinancialPending && !data.split_preparation_pending;
  }
  internal static T Financial<T>(SwipData data, Action save, Func<T> operation) {
   if (data.wallet_qr_sdk_pending || data.remote_replica || data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
   // The flag is saved before the call, so a crash during the operation leaves the order
   // FinancialPending. Only OperationNotDispatchedException restores the previous flag; any other
   // exception leaves it set.
   bool old = data.financial_operation_pending; data.financial_operation_pending = true; save(); T result; try { result = operation(); }
   catch (OperationNotDispatchedException) { data.financial_operation_pending = old; try { save(); } catch { data.financial_operation_pending = true; throw; } throw; }
   // If clearing the flag cannot be saved, it goes back to true in memory and the operation's
   // result never reaches the caller.
   data.financial_operation_pending = false; try { save(); } catch { data.financial_operation_pending = true; throw; } return result;
  }
  internal static void Acknowledge(SwipData data, OperationRecord record, Action save) {
   if (record.State != OperationState.Confirmed || record.UpdatedUtc == default(DateTime) || record.Kind != OperationKind.Close && record.Kind != OperationKind.Cancel || data.wallet_qr_sdk_pending || data.remote_replica || data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат операции не подтверждён. Повтор запрещён до сверки; обратитесь в поддержку.");
   record.RestoreIntent();
   bool old = data.financial_operation_pending; bool oldOutcome = data.close_outcome_unknown; decimal? oldAmount = data.close_confirmed_amount; DateTime? oldAck = data.close_ack_utc;
   data.close_confirmed_amount = record.Amount; data.close_ack_utc = record.UpdatedUtc; data.close_outcome_unknown = false; data.financial_operation_pending = false;
   // A failed save rolls all four fields back to their earlier values before rethrowing.
   try { save(); } catch { data.financial_operation_pending = old; data.close_outcome_unknown = oldOutcome; data.close_confirmed_amount = oldAmount; data.close_ack_utc = oldAck; throw; }
  }
 }
}
