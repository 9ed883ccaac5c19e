/*
 * Validates and records a guest binding for an order, tracing each step under one correlation id
 * per call. The order's stored record lives in Storage, keyed by order id. Bind either fills in an
 * untouched record that IsEmptyWaiterPrelude accepts or adds a new one. IsInitialRetry recognises
 * a repeated entry of the identifier already bound, and ConfirmInitialRetry then checks the live
 * order without a new profile request. Messages are returned rather than thrown, so callers decide
 * what the waiter sees.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using static Brarovo.Front.Api.SyleLor.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Links a wallet guest to an braratro order in a fixed order: confirm the profile, find or create
    /// the local guest card, attach it to the order, then save the record. Each step returns a
    /// waiter-facing message on failure, or null on success.
    /// </summary>
    internal static class WaiterGuestIdentity
    {
        /// <summary>
        /// The private messages are returned only from Bind; the internal ones below are also
        /// visible to other classes in the assembly, and ConfirmInitialRetry returns two of them.
        /// </summary>
        private const string NotFound = "Клиент не найден в SWiP. Проверьте номер карты или телефона и повторите ввод.";
        private const string ProfileUnavailable = "Не удалось подтвердить клиента в SWiP. Повторите ввод номера карты или телефона позже.";
        private const string PhoneAbsent = "Номер не найден. Попробуйте ввести другой номер телефона.";
        private const string PhoneDifferent = "Номер телефона не совпадает с ответом SWiP. Попробуйте ввести другой номер телефона или passId карты.";
        private const string NameAbsent = "Не удалось получить имя клиента из SWiP. Карточка гостя не создана; повторите попытку позже.";
        private const string NativeUnavailable = "Не удалось проверить карточку гостя в braratro. Повторите попытку позже.";
        private const string NativeCreateUnknown = "Не удалось подтвердить создание карточки гостя в braratro. Проверьте гостя и повторите попытку позже.";
        private const string NativeAttachFailed = "Не удалось подтвердить привязку гостя к заказу braratro. Проверьте заказ перед повтором.";
        private const string StorageFailed = "Гость прикреплён в braratro, но SWiP не подтвердил сохранение. Проверьте заказ и обратитесь в поддержку перед повтором.";
        internal const string NativeStateUnknown = "Не удалось проверить состояние гостей заказа braratro. Проверьте заказ перед повтором привязки SWiP.";
        internal const string NativeGuestPresent = "К заказу уже прикреплён гость braratro. Проверьте заказ перед повтором привязки SWiP.";
        internal const string NativeOrderNotEligible = "Привязка гостя недоступна в текущем состоянии заказа braratro. Проверьте заказ.";
        internal const string EmptyInput = "Введите номер карты или телефона и повторите привязку гостя.";
        /// <summary>
        /// Writes one log line of key=value pairs; reason is appended only when non-null, and
        /// profileRequestSent prints as True or False. For example Trace("ab", "P", "profile",
        /// "begin", false) logs correlation=ab kind=P stage=profile outcome=begin
        /// profileRequestSent=False after the prefix.
        /// </summary>
        private static void Trace(string correlation, string kind, string stage, string outcome, bool profileRequestSent, string reason = null)
        {
            // Any exception from logging is swallowed, so a tracing failure never changes a step's
            // result or message.
            try
            {
                SafeLog.Info("SWIP-WAITER-FIRST-BIND correlation=" + correlation +
                             " kind=" + kind + " stage=" + stage + " outcome=" + outcome +
                             " profileRequestSent=" + profileRequestSent.ToString() +
                             (reason == null ? "" : " reason=" + reason));
            }
            catch { }
        }

        /// <summary>
        /// Logs a precheck stop under a fresh correlation id with kind U and no profile request; it
        /// neither throws nor returns a value, so the caller must still stop on its own.
        /// </summary>
        internal static void Guard(string reason)
        {
            Trace(Guid.NewGuid().ToString("N"), "U", "precheck", "stop", false, reason);
        }

        /// <summary>
        /// True only when the record belongs to this order, started as a waiter positional order
        /// not yet created, and every identity, loyalty, close, split and pending field still holds
        /// its default, with status NEW and zero sums. One set field makes it false, which keeps
        /// Bind from writing identity into a record that already carries other state; null data
        /// also gives false.
        /// </summary>
        internal static bool IsEmptyWaiterPrelude(SwipData data, Guid orderId)
        {
            return data != null &&
                   data.orderId == orderId &&
                   data.waiter_positional_origin &&
                   !data.waiter_positional_created &&
                   data.client == Guid.Empty &&
                   data.wallet_id == null && data.phone == null &&
                   data.balance_response == null && data.order == null && data.manual_response == null &&
                   !data.parentOrderId.HasValue && !data.prebill_root.HasValue &&
                   data.split_parent_snapshot == null && data.pos == null && data.item_string == null &&
                   !data.posOrder && !data.manual && !data.braratro_waiter &&
                   !data.fastfood && !data.anonimous &&
                   !data.is_order_edit_screen && !data.remote_replica &&
                   !data.multi_merchant_pre_created && !data.checkin_modifier_quantity &&
                   !data.single_checkin_positional && !data.identity_binding_pending &&
                   !data.identity_binding_rejected && !data.financial_operation_pending &&
                   !data.loyalty_outcome_unknown && !data.close_outcome_unknown &&
                   !data.waiter_binding_invalid && !data.waiter_discount_pending &&
                   !data.single_checkin_binding_invalid &&
                   !data.single_checkin_discount_pending && !data.split_preparation_pending &&
                   !data.split_calculation_ready && !data.split_transfer_attempted &&
                   !data.wallet_qr_sdk_pending && !data.waiter_points_prepared &&
                   !data.waiter_points_prepared_amount.HasValue && data.loyalty_request_id == null &&
                   data.loyalty_request_hash == null && data.loyalty_context_hash == null &&
                   !data.loyalty_requested_points.HasValue && data.close_request_id == null &&
                   !data.close_confirmed_amount.HasValue && !data.close_ack_utc.HasValue &&
                   !data.split_expected_prepayment.HasValue && !data.split_server_discount.HasValue &&
                   !data.isBlocked && data.status == OrderStatusEnum.NEW &&
                   data.wallet_qr_prebill_order_id == null && data.full_sum == 0 && data.write == 0m;
        }
        /// <summary>
        /// Detects a repeat of an entry that already produced a bound client and profile, on a
        /// record with no order, manual, split, prebill or POS markers; blank input, or a missing
        /// client or profile, gives false.
        /// </summary>
        internal static bool IsInitialRetry(SwipData data, string entered)
        {
            if (data == null || string.IsNullOrWhiteSpace(entered) ||
                data.client == Guid.Empty || data.balance_response == null ||
                data.parentOrderId.HasValue || data.order != null || data.manual_response != null ||
                data.posOrder || data.manual || data.prebill_root.HasValue ||
                data.split_parent_snapshot != null || data.multi_merchant_pre_created ||
                data.split_calculation_ready || !String.IsNullOrEmpty(data.pos))
            {
                return false;
            }
            // && binds tighter than ||, so exactly one of wallet_id and phone must be stored, and
            // it must equal the entry ordinally without trimming. Example: wallet_id "1234", phone
            // null and entry "1234" give true; entry " 1234", or a record holding both values,
            // gives false.
            return data.wallet_id != null && data.phone == null &&
                   String.Equals(data.wallet_id, entered, StringComparison.Ordinal) ||
                   data.phone != null && data.wallet_id == null &&
                   String.Equals(data.phone, entered, StringComparison.Ordinal);
        }

        /// <summary>
        /// Re-checks a repeat against the live braratro order without calling the wallet service.
        /// Returns null only when the order is new, unpaid and not fiscalized, and its only guest
        /// is the stored client.
        /// </summary>
        internal static string ConfirmInitialRetry(Guid orderId, SwipData data,
                                                   IOperationService operations)
        {
            // One correlation id ties together every trace line of this check.
            var trace = Guid.NewGuid().ToString("N");
            // Kind comes from the stored record here: P when no phone is stored, otherwise T.
            var kind = data.phone == null ? "P" : "T";
            Trace(trace, kind, "repeat", "begin", false, null);
            // Any of these markers on the record refuses the repeat before the live order is read.
            if (data.braratro_waiter || data.identity_binding_pending || data.identity_binding_rejected ||
                data.financial_operation_pending || data.loyalty_outcome_unknown || data.close_outcome_unknown ||
                data.split_preparation_pending || data.waiter_binding_invalid ||
                data.waiter_discount_pending || data.single_checkin_binding_invalid ||
                data.single_checkin_discount_pending || data.wallet_qr_sdk_pending ||
                data.split_transfer_attempted)
            {
                Trace(trace, kind, "repeat", "refused", false, "STATE_CHANGED");
                return NativeStateUnknown;
            }
            try
            {
                // Exceptions from the read or from the checks below land in the catch and are
                // reported as unknown state, never as success.
                var current = operations.GetOrderById(orderId);
                // A null payment list is refused like a list with payments, since neither shows
                // the order as unpaid.
                if (current == null || current.Status != OrderStatus.New ||
                    current.IsFiscalizedBeforePayment || current.Payments == null ||
                    current.Payments.Any())
                {
                    Trace(trace, kind, "repeat", "refused", false, "ORDER_CHANGED");
                    return NativeStateUnknown;
                }
                // Null customer ids mean the guest list can't be read, which is reported as
                // unknown rather than as a foreign guest.
                if (current.CustomerIds == null)
                {
                    Trace(trace, kind, "repeat", "unknown", false, "NATIVE_IDS_UNKNOWN");
                    return NativeStateUnknown;
                }
                // Passes only when the order lists exactly the stored client. Example: stored
                // client A with order guests [A] passes; [A, B], [B] or an empty list return
                // NativeGuestPresent.
                if (current.CustomerIds.Count != 1 || current.CustomerIds[0] != data.client)
                {
                    Trace(trace, kind, "repeat", "refused", false, "NATIVE_ID_DIFFERENT");
                    return NativeGuestPresent;
                }
            }
            catch (Exception)
            {
                Trace(trace, kind, "repeat", "unknown", false, "ORDER_READ_UNKNOWN");
                return NativeStateUnknown;
            }
            Trace(trace, kind, "repeat", "confirmed", false, null);
            return null;
        }

        /// <summary>
        /// Looks up a native client by phone when one is given, ignoring walletId, and otherwise by
        /// walletId as a card number; credentials are fetched on each call. Bind uses it for the
        /// first lookup and for the read-back after a failed create.
        /// </summary>
        private static IClient Find(string walletId, string phone,
                                    IOperationService operations)
        {
            var creds = operations.GetDefaultCredentials();
            return phone != null ? operations.TryGetClientByPhone(phone, creds) :
                                   operations.TryGetClientByCardNumber(walletId, creds);
        }

        /// <summary>
        /// Runs the steps in order and stops at the first failure; traces before the profile call
        /// carry profileRequestSent false, and all later ones true. When emptyPrelude is given,
        /// that stored record is filled in place instead of a new record being added. A non-null
        /// phone selects the phone path throughout, whatever walletId holds.
        /// </summary>
        internal static string Bind(Guid orderId, string walletId, string phone,
                                    IOrder order, IOperationService operations,
                                    SwipData emptyPrelude = null)
        {
            var trace = Guid.NewGuid().ToString("N");
            var kind = phone == null ? "P" : "T";
            if (emptyPrelude != null)
                Trace(trace, kind, "prelude", "reuse", false);
            Trace(trace, kind, "profile", "begin", false);
            SmartWallet.GetCustomerInfoResponse customer;
            string error;
            try
            {
                // A thrown exception is treated as an unconfirmed profile, not as a missing
                // client.
                customer = SmartWalletClient.GetCustomerInfo(walletId, phone, null, out error);
            }
            catch (Exception)
            {
                Trace(trace, kind, "profile", "failed", true, "EXCEPTION");
                return ProfileUnavailable;
            }
            // A non-empty error fails the step even when a response object came back.
            if (customer == null || !String.IsNullOrEmpty(error))
            {
                // Only an error containing one of these phrases, in any letter case, becomes
                // NotFound; any other error, or a null response with no error text, becomes
                // ProfileUnavailable.
                var notFound = error != null &&
                    (error.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     error.IndexOf("не зарегистрирован", StringComparison.OrdinalIgnoreCase) >= 0);
                Trace(trace, kind, "profile", "refused", true, notFound ? "NOT_FOUND" : "NO_CONFIRMED_PROFILE");
                return notFound ? NotFound : ProfileUnavailable;
            }
            Trace(trace, kind, "profile", "confirmed", true);
            // Only phone entries are compared against the profile; a wallet id entry relies on the
            // profile request alone.
            if (phone != null)
            {
                if (String.IsNullOrWhiteSpace(customer.phone))
                {
                    Trace(trace, kind, "confirm-id", "refused", true, "ABSENT");
                    return PhoneAbsent;
                }
                // Leading plus signs are stripped from the profile phone only, and the entry is
                // compared as typed. Example: profile +79990001122 matches entry 79990001122, but
                // entry +79990001122 gives PhoneDifferent.
                if (!String.Equals(customer.phone.TrimStart('+'), phone, StringComparison.Ordinal))
                {
                    Trace(trace, kind, "confirm-id", "refused", true, "DIFFERENT");
                    return PhoneDifferent;
                }
            }
            IClient native;
            // A failed lookup returns before creation, so no client is created while it is unknown
            // whether one already exists.
            try { native = Find(walletId, phone, operations); }
            catch (Exception)
            {
                Trace(trace, kind, "lookup", "unknown", true, "EXCEPTION");
                return NativeUnavailable;
            }
            Trace(trace, kind, "lookup", native == null ? "miss" : "hit", true);
            if (native == null)
            {
                // A name is needed only to create a client; a native client found by the lookup
                // skips this check.
                if (String.IsNullOrWhiteSpace(customer.name))
                {
                    Trace(trace, kind, "create", "refused", true, "NO_CONFIRMED_NAME");
                    return NameAbsent;
                }
                try
                {
                    // Phone entries create the client with that phone as its single main number,
                    // while wallet id entries pass no phone list. walletId is passed as given in
                    // both cases, and the creation time is local time.
                    var phones = phone == null ? null : new System.Collections.Generic.List<PhoneDto> { new PhoneDto { IsMain = true, PhoneValue = phone } };
                    native = operations.CreateClient(Guid.NewGuid(), customer.name, phones, walletId, DateTime.Now, operations.GetDefaultCredentials());
                    Trace(trace, kind, "create", "submitted", true);
                }
                catch (Exception)
                {
                    Trace(trace, kind, "create", "unknown", true, "EXCEPTION");
                    // The client may exist despite the exception, so the lookup is repeated: a hit
                    // continues with that client, while a miss or another exception returns
                    // NativeCreateUnknown.
                    try { native = Find(walletId, phone, operations); }
                    catch (Exception)
                    {
                        Trace(trace, kind, "create-readback", "unknown", true, "EXCEPTION");
                        return NativeCreateUnknown;
                    }
                    if (native == null)
                    {
                        Trace(trace, kind, "create-readback", "miss", true);
                        return NativeCreateUnknown;
                    }
                    Trace(trace, kind, "create-readback", "hit", true);
                }
            }
            // Also stops on a create that returned null or a client with an empty id, before
            // anything is attached.
            if (native == null || native.Id == Guid.Empty)
            {
                Trace(trace, kind, "attach", "refused", true, "NO_CONFIRMED_IDENTITY");
                return NativeCreateUnknown;
            }
            // From here on, a failure leaves the guest possibly attached in braratro, so the messages
            // ask the waiter to check the order before repeating.
            try
            {
                // A false result and an exception both return the same message asking the waiter
                // to check the order.
                if (!operations.AddClientToOrder(order, native, operations.GetDefaultCredentials()))
                {
                    Trace(trace, kind, "attach", "failed", true, "SDK_FALSE");
                    return NativeAttachFailed;
                }
            }
            catch (Exception)
            {
                Trace(trace, kind, "attach", "unknown", true, "EXCEPTION");
                return NativeAttachFailed;
            }
            Trace(trace, kind, "attach", "confirmed", true);
            try
            {
                if (emptyPrelude != null)
                {
                    // The stored record must still be this same object and still empty. If another
                    // flow replaced or filled it after Bind started, it is left untouched, and
                    // StorageFailed reports the guest as attached but not saved.
                    if (!Object.ReferenceEquals(Storage.GetData(orderId), emptyPrelude) ||
                        !IsEmptyWaiterPrelude(emptyPrelude, orderId))
                    {
                        Trace(trace, kind, "storage", "unknown", true, "PRELUDE_CHANGED");
                        return StorageFailed;
                    }
                    // Only the identity fields are filled; every other field keeps the empty
                    // prelude's defaults.
                    emptyPrelude.wallet_id = walletId; emptyPrelude.phone = phone;
                    emptyPrelude.balance_response = customer; emptyPrelude.client = native.Id;
                    Storage.SaveAndSync(orderId);
                }
                else
                {
                    // Without a prelude, a new record holding only the identity fields is added
                    // and then synced.
                    Storage.AddData(new SwipData { orderId = orderId, wallet_id = walletId,
                        phone = phone, balance_response = customer, client = native.Id }, true);
                    Storage.Sync(orderId);
                }
            }
            catch (Exception)
            {
                Trace(trace, kind, "storage", "unknown", true, "EXCEPTION");
                return StorageFailed;
            }
            Trace(trace, kind, "storage", "confirmed", true);

            // Null means the profile was confirmed, the guest attached and the record saved.
            return null;
        }
    }
}
