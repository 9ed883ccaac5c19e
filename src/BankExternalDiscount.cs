/*
 * Gates and helpers for orders that carry a bank wallet or phone external discount. Each gate
 * builds on the one before it: IsWalletOrPhone checks order state, OwnsAttempt adds the loyalty
 * attempt fields, and HasUnknownExitOrigin adds the unknown-outcome state. ExitEpoch derives a
 * deterministic Guid from those fields, ExistingProjection reads back a verified server discount,
 * and VerifyBasis checks that saved and current orders agree before returning the discount.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
   static class BankExternalDiscount
   {
      /// <summary>
      /// The final clause requires exactly one of wallet id and phone to be set. When both are set,
      /// or both are empty, the result is false.
      /// </summary>
      internal static bool IsWalletOrPhone(SwipData data)
         => data != null && data.orderId != Guid.Empty && data.order != null &&
            !string.IsNullOrWhiteSpace(data.order.Id) && data.order.paid == 0 && !data.order.cash &&
            !data.close_ack_utc.HasValue && data.manual && data.posOrder && !data.anonimous &&
            !data.remote_replica && !data.braratro_waiter && !data.is_order_edit_screen &&
            !data.checkin_modifier_quantity && !data.single_checkin_positional && data.checkin_external_net == null &&
            !data.waiter_positional_origin && !data.waiter_positional_created &&
            !data.identity_binding_pending && !data.identity_binding_rejected &&
            !data.prebill_root.HasValue && !data.parentOrderId.HasValue &&
            !data.multi_merchant_pre_created && data.split_parent_snapshot == null &&
            !data.split_preparation_pending && !data.split_transfer_attempted &&
            !data.split_calculation_ready && !data.split_server_discount.HasValue &&
            !data.checkin_prepayment_attempt_id.HasValue && !data.wallet_qr_sdk_pending &&
            string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) &&
            string.IsNullOrWhiteSpace(data.wallet_id) != string.IsNullOrWhiteSpace(data.phone);

      /// <summary>
      /// The loyalty attempt id must be a non-empty N-format Guid equal to the bank attempt id,
      /// with both hashes and the requested points present.
      /// </summary>
      internal static bool OwnsAttempt(SwipData data)
         => IsWalletOrPhone(data) &&
            Guid.TryParseExact(data.loyalty_request_id, "N", out var attempt) && attempt != Guid.Empty &&
            data.bank_external_discount_attempt_id == data.loyalty_request_id &&
            !string.IsNullOrWhiteSpace(data.loyalty_request_hash) &&
            !string.IsNullOrWhiteSpace(data.loyalty_context_hash) &&
            data.loyalty_requested_points.HasValue;

      internal static bool HasUnknownExitOrigin(SwipData data, Guid id)
         => data?.loyalty_outcome_unknown == true && data.orderId == id && OwnsAttempt(data) &&
            data.order.merchantDiscount > 0 && string.IsNullOrEmpty(data.order.parentOrderRef) &&
            !data.financial_operation_pending && !data.close_outcome_unknown &&
            data.status == OrderStatusEnum.NEW && data.order.OrderStatus == OrderStatus.OPEN;

      internal static Guid ExitEpoch(SwipData data)
      {
         string request = data.loyalty_request_hash;
         string context = data.loyalty_context_hash;
         // The length prefixes keep field boundaries unambiguous, and invariant formatting keeps
         // points culture-independent. Both hashes must be non-null, which OwnsAttempt ensures.
         string material = FormattableString.Invariant(
            $"bank-unknown-exit-v1|{data.orderId:N}|{data.loyalty_request_id}|{data.loyalty_requested_points}|{request.Length}:{request}|{context.Length}:{context}|{data.order.Id}");
         string hash = Reliability.AtomicJsonFile.Hash(material);
         // The first 32 characters of the hash become the Guid. An all-zero result falls back to
         // the next 32, which needs a hex hash of at least 64 characters.
         Guid id = Guid.ParseExact(hash.Substring(0, 32), "N");
         return id == Guid.Empty ? Guid.ParseExact(hash.Substring(32, 32), "N") : id;
      }

      internal static decimal? ExistingProjection(SwipData data)
      {
         // Returns null unless the stored response is a ServerLoyaltyCalculation for the same
         // order id.
         if (!OwnsAttempt(data) || !(data.manual_response is ServerLoyaltyCalculation result) ||
            result.id != data.order.Id)
            return null;
         return result.VerifiedDiscount();
      }

      internal static bool HasNativeExternalDiscount(Brarovo.Front.Api.Data.Orders.IOrder order)
         => order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Name !=
            Properties.Settings.Default.discount_type && x.DiscountSum > 1);

      internal static decimal VerifyBasis(Order current, Order saved)
      {
         decimal value = saved.merchantDiscount;
         // The saved discount must be positive and equal to the current one, and neither order may
         // differ between Total and TotalOriginal. For example, saved 150 and current 150 return
         // 150, while current 140 throws.
         if (value <= 0 || current == null || current.merchantDiscount != value ||
            current.Total != current.TotalOriginal || saved.Total != saved.TotalOriginal)
            throw new InvalidOperationException(
               "SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
         LoyaltyCalculationValidation.VerifyRequest(current, value);
         LoyaltyCalculationValidation.VerifyRequest(saved, value);
         return value;
      }
   }
}
