using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;

namespace Brarovo.Front.Api.SyleLor {
    internal static class CheckinRebindGroups {
        /// <summary>
        /// Exception text for every structural mismatch found by Capture, ValidateCurrent and
        /// RequireRecoveredRoute.
        /// </summary>
        private const string RebindUnavailableMessage = "SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.";
        /// <summary>
        /// Exception text used when the outcome is uncertain rather than refused: a split or rebind
        /// for the root is busy, or group members do not match the journalled intent.
        /// </summary>
        private const string RebindUnknown = "SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.";
        /// <summary>
        /// Exception text used by ValidateOld and ValidateNative when the old record or native
        /// order already carries payments, fiscal data, loyalty state or a pending operation.
        /// </summary>
        private const string CheckinBlockedMessage = "SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.";

        /// <summary>
        /// Fingerprint of where a part's requests go: host and port from settings plus the
        /// merchant, store and cash of the route for the POS name. It is stored at capture and
        /// compared again in ValidateCurrent, so changing any of these between the two calls stops
        /// the rebind with ROUTE_CHANGED.
        /// </summary>
        internal static string RouteHash(string pos) {
            PrebillRoute expected = PrebillApi.Route(pos);
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new {
                Host = Properties.Settings.Default.Host,
                Port = Properties.Settings.Default.Port,
                expected.Merchant,
                expected.Store,
                expected.Cash
            }));
        }
        /// <summary>
        /// Hashes TotalOriginal and the listed purchase fields, with rows sorted by Id so row order
        /// in the model does not change the hash. MerchantOrderId, parentOrderRef and discounts are
        /// not part of it, so the hash taken at capture after those fields are set still describes
        /// only the basket.
        /// </summary>
        internal static string BasketHash(Order order) {
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new {
                order.TotalOriginal,
                purchases = order.Purchases.OrderBy(x => x.Id).Select(x => new {
                    x.Id, x.ProductId, x.parentId, x.Quantity, x.Amount, x.Price, x.unit
                })
            }));
        }
        /// <summary>
        /// True only for a manual check-in made on a POS order from the order edit screen that is
        /// not anonymous, did not come from the waiter positional flow, has no wallet QR prebill
        /// link or pending SDK step, and that SyleLor.HasCheckinOrigin also accepts. A null record
        /// gives false through the `?.manual == true` test.
        /// </summary>
        internal static bool Origin(SwipData data) {
            return data?.manual == true && data.posOrder && data.is_order_edit_screen &&
                   !data.anonimous && !data.waiter_positional_origin && !data.waiter_positional_created &&
                   string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) &&
                   !data.wallet_qr_sdk_pending && SyleLor.HasCheckinOrigin(data);
        }
        /// <summary>
        /// Delegates to Origin, so both names apply the same rule set.
        /// </summary>
        internal static bool HasCheckinOrigin(SwipData data) {
            return Origin(data);
        }
        /// <summary>
        /// Returns null when the order has no manual POS check-in to rebind, throws when it has one
        /// in a state that cannot be rebound, and otherwise returns a "Prepared" intent. When
        /// recovery is given, its evidence replaces storage as the source of the child records.
        /// </summary>
        internal static CheckinRebindIntent Capture(Guid id, RecoveredSplitRebind recovery = null) {
            SwipData[] evidence = recovery?.Require();
            // In recovery mode only the order the recovery selected may be captured.
            if (evidence != null && id != recovery.Selected) throw new InvalidOperationException(RebindUnavailableMessage);
            // Single throws unless the recovery evidence holds exactly one record for this id.
            SwipData data = evidence?.Single(x => x.orderId == id) ?? SyleLor.Storage.GetData(id);
            // A record without a manual response, or one that is not a manual POS order, means
            // there is nothing to rebind, so null is returned rather than an error.
            if (data?.manual_response == null || !data.manual || !data.posOrder) return null;
            PrebillGroup prebill = SyleLor.RebindReadPrebill(id);
            // Recovery rebuilds a plain split, so a prebill group on either the selected order or
            // its root makes that path unavailable.
            if (evidence != null && (prebill != null || SyleLor.RebindReadPrebill(recovery.Root) != null)) throw new InvalidOperationException(RebindUnavailableMessage);
            // The origin may be proven by the record itself or, for a prebill child, by the
            // prebill's parent record.
            if (!Origin(data) &&
                (prebill == null || !Origin(prebill.Parent))) return null;
            // Root precedence is the prebill group's order, then the record's parent, then the
            // order itself; a child of split parent P therefore gets root P.
            Guid root = prebill?.OrderId ?? data.parentOrderId ?? id;
            SwipData[] children;
            // A prebill group qualifies only when it is applied, bound and calculated, its parent
            // is canceled, it has exactly two distinct native children that are exactly the native
            // ids of its two unpaid, uncanceled parts, it expects no prepayment, and this terminal
            // owns it.
            if (prebill != null) {
                PrebillRules.Known(prebill);
                if (prebill.Canceled || !prebill.Applied || !prebill.Bound || !prebill.Calculated ||
                    !prebill.ParentCanceled || prebill.NativeChildren.Count != 2 ||
                    prebill.Parts.Count != 2 || prebill.Parts.Any(x => !x.NativeOrderId.HasValue ||
                        x.Paid || x.Canceled) || prebill.NativeChildren.Distinct().Count() != 2 ||
                    !prebill.NativeChildren.OrderBy(x => x).SequenceEqual(prebill.Parts.Select(x =>
                        x.NativeOrderId.Value).OrderBy(x => x)) ||
                    prebill.ExpectedPrepayment != decimal.Zero ||
                    prebill.OwnerTerminalId != PluginContext.Operations.GetHostTerminal().Id) {
                    throw new InvalidOperationException(RebindUnavailableMessage);
                }
                // Stored records of the children are loaded; any missing one is a null and fails
                // the next check.
                children = prebill.NativeChildren.Select(x =>
                    SyleLor.Storage.GetData(x)).ToArray();
                // Each child must point to the root both as prebill_root and as parent, and must
                // match a prebill part on both native id and server order id.
                if (children.Any(x => x == null || x.prebill_root != root || x.parentOrderId != root ||
                    !prebill.Parts.Any(p => p.NativeOrderId == x.orderId && p.ServerOrderId == x.order?.Id))) {
                    throw new InvalidOperationException(RebindUnavailableMessage);
                }
            } else if (data.parentOrderId.HasValue) {
                children = evidence ?? SyleLor.Storage.GetMatchingData(x => x.parentOrderId == root)
                    .Where(x => x.parentOrderId == root)
                    .ToArray();
                // A plain split needs exactly two children, each a check-in origin that carries a
                // canceled snapshot of the root parent with a known close outcome, a finished
                // split calculation and no prebill link.
                if (children.Length != 2 || children.Any(x => !Origin(x) ||
                    x.split_parent_snapshot == null || x.split_parent_snapshot.orderId != root ||
                    x.split_parent_snapshot.status != OrderStatusEnum.CANCELED ||
                    x.split_parent_snapshot.close_outcome_unknown || !x.split_calculation_ready ||
                    x.prebill_root.HasValue)) {
                    throw new InvalidOperationException(RebindUnavailableMessage);
                }
            } else children = new[] { data };
            // Across all children, native ids and server order ids must be unique, and each
            // record's manual response must belong to its current server order.
            if (children.Select(x => x.orderId).Distinct().Count() != children.Length ||
                children.Any(x => x.order == null || x.manual_response?.id != x.order.Id) ||
                children.Select(x => x.order.Id).Distinct().Count() != children.Length)
                throw new InvalidOperationException(RebindUnavailableMessage);
            // Another split or rebind for the root or its children is in progress, so the outcome
            // is reported as unknown rather than refused.
            if (SyleLor.RebindSplitBusy(root, children.Select(x => x.orderId).ToArray())) {
                throw new InvalidOperationException(RebindUnknown);
            }
            // Generation is new on every capture. ServerGroupRef exists only for two-part groups
            // and becomes the shared parentOrderRef of their new requests. OldPrebill keeps a copy
            // of the group as it was captured.
            CheckinRebindIntent intent = new CheckinRebindIntent {
                RootId = root,
                Generation = Guid.NewGuid(),
                Owner = PluginContext.Operations.GetHostTerminal().Id,
                Stage = "Prepared",
                ServerGroupRef = children.Length > 1 ? (Guid?)Guid.NewGuid() : null,
                OldPrebill = CheckinRebindJournal.Copy(prebill)
            };
            // Parts are processed and added in native id order. Any validation failure throws
            // before the intent is returned, so a partial intent never reaches the caller.
            foreach (SwipData old in children.OrderBy(x => x.orderId)) {
                ValidateOld(old, recovery);
                IOrder native = PluginContext.Operations.GetOrderById(old.orderId);
                ValidateNative(native);
                // Model creation for each part runs inside the scope opened by OpenRebindCapture
                // and closed when the using block ends.
                using (CheckinExternalNet.OpenRebindCapture(intent, old)) {
                    Order model = SmartWalletClient.CreateSwipOrderModel(
                        old.orderId, native.Cashier, true,
                        old.parentOrderId, old.checkin_modifier_quantity,
                        false);
                    // Only recovery records the point-of-sale id from the host's split check;
                    // ValidateCurrent later requires the same id again.
                    Guid? recoveredRoute = recovery == null ? null : (Guid?)RequireRecoveredRoute(native, old, model);
                    if (prebill != null) SyleLor.RebindValidatePrebillPart(prebill, old.orderId);
                    // Every new request gets a new MerchantOrderId. parentOrderRef is set from
                    // ServerGroupRef for group parts and left null for a single order.
                    model.MerchantOrderId = Guid.NewGuid().ToString();
                    model.parentOrderRef = intent.ServerGroupRef?.ToString();
                    // Positional is set for prebill parts and for single check-ins already marked
                    // positional; Old is a copy of the record taken at this moment, which later
                    // checks compare against.
                    intent.Parts.Add(new CheckinRebindPart {
                        NativeId = old.orderId,
                        Old = CheckinRebindJournal.Copy(old),
                        Request = model,
                        BasketHash = BasketHash(model),
                        RouteHash = RouteHash(old.pos),
                        RecoveredPointOfSaleId = recoveredRoute,
                        Positional = prebill != null || old.single_checkin_positional
                    });
                }
            }
            // The points-only scope certificate is taken only for single-part intents; it stays
            // null when the order is not eligible, which disables that allowance in
            // ValidateCurrent.
            if (intent.Parts.Count == 1) intent.Parts[0].PointsOnlyTwoPosScopeHash = CapturePointsOnlyTwoPosScope(intent);
            // The numeric scope hash is computed once from the live native orders and stored on
            // every part. If NumericTwoPosNativeScope returns null, the empty hash later disables
            // the numeric allowance.
            if (IsTwoPosNumericScope(intent, intent.Parts[0])) {
                string numericScope = NumericTwoPosNativeScope(intent);
                foreach (var part in intent.Parts) part.NumericTwoPosNativeScopeHash = numericScope;
            }
            CheckinCustomerRebind.Trace(intent, "capture", "current-basket", false);
            return intent;
        }
        /// <summary>
        /// Throws CheckinBlockedMessage for any record that is closed, paid, replicated from
        /// elsewhere, or carries a pending, unknown, rejected or invalid loyalty, identity,
        /// discount or split flag. It also requires the response total to lie between 0 and
        /// totalOriginal. A pending split preparation is tolerated only when the recovery says it
        /// allows that record.
        /// </summary>
        internal static void ValidateOld(SwipData data, RecoveredSplitRebind recovery = null) {
            if (data == null || !data.manual || !data.posOrder ||
                data.remote_replica || data.status != 0 || data.close_ack_utc.HasValue ||
                data.close_outcome_unknown || data.financial_operation_pending ||
                data.loyalty_outcome_unknown || data.identity_binding_pending ||
                data.identity_binding_rejected || data.single_checkin_binding_invalid ||
                data.single_checkin_discount_pending || data.waiter_binding_invalid ||
                data.waiter_discount_pending || (data.split_preparation_pending &&
                    recovery?.AllowsPending(data) != true) ||
                SyleLor.IsSplitPreparationPending(data.orderId) || data.order == null ||
                data.order.paid != decimal.Zero || data.manual_response == null ||
                data.manual_response.id != data.order.Id ||
                data.manual_response.total < 0 || data.manual_response.total > data.manual_response.totalOriginal)
                throw new InvalidOperationException(CheckinBlockedMessage);
            // Creation recovery for the order must be finished; AssertReady is expected to throw
            // otherwise.
            CreateRecovery.AssertReady(data.orderId);
            // Builds the journal key that a final wallet cancel with amount 0 for this server
            // order would use, on the protocol scope of the record's route. Any entry already
            // journalled under that key means a financial operation exists for the order, so the
            // check-in is treated as blocked.
            FinancialDependencies dependencies = BraratroFinancialModule.Create();
            PrebillRoute route = dependencies.Gateway.Route(data.pos);
            OperationIntent probe = new OperationIntent(ApiFamily.Wallets,
                OperationKind.Cancel,
                dependencies.Gateway.Protocol(route).Scope,
                data.order.Id, "final", 0m);
            // The session is only read and then disposed by the using block; nothing is written to
            // it.
            using (IOperationSession session = dependencies.Journal.Open(probe.OrderKey)) {
                if (session.Read().Count != 0) throw new InvalidOperationException(CheckinBlockedMessage);
            }
        }
        /// <summary>
        /// A native order qualifies only in status New or Bill, unfiscalized, without fiscal
        /// cheques or payment discounts. Payments are tolerated only when they are not prepayments
        /// and their sum is exactly zero.
        /// </summary>
        internal static void ValidateNative(IOrder order) {
            if ((order.Status != OrderStatus.New && order.Status != OrderStatus.Bill) ||
                order.IsFiscalizedBeforePayment || order.FiscalChequeNumbers.Any() ||
                order.Payments.Any(x => x.Sum != decimal.Zero || x.IsPrepay) ||
                order.PaymentDiscounts.Any())
                throw new InvalidOperationException(CheckinBlockedMessage);
        }
        /// <summary>
        /// Rechecks a captured intent against the live host state and throws instead of returning a
        /// result. The optional evidence object is consulted only after both built-in basket
        /// allowances have failed.
        /// </summary>
        internal static void ValidateCurrent(CheckinRebindIntent intent, CheckinRebindBasketEvidence evidence = null) {
            // Both guards run before any per-part work and may throw on their own.
            RecoveredSplitRebind.RequireCurrent(intent);
            OrdinaryCheckinReentry.EnsureCurrent();
            // Conflict is set by HandleSplitNotification. An owner mismatch means the intent was
            // captured on another terminal, so this terminal must not continue it.
            if (intent.Conflict ||
                intent.Owner != PluginContext.Operations.GetHostTerminal().Id) {
                CheckinCustomerRebind.Trace(intent, "validate-current",
                    intent.Conflict ? "stop reason=NATIVE_CONFLICT" : "stop reason=OWNER_CHANGED", false);
                throw new InvalidOperationException(RebindUnavailableMessage);
            }
            // For each part the request model is rebuilt from the live native order exactly as
            // Capture built it, so hash differences reflect changes to the order rather than to
            // the construction.
            foreach (CheckinRebindPart part in intent.Parts) {
                IOrder native = PluginContext.Operations.GetOrderById(part.NativeId);
                ValidateNative(native);
                using (CheckinExternalNet.OpenRebindCurrent(intent, part)) {
                    Order model = SmartWalletClient.CreateSwipOrderModel(
                        part.NativeId, native.Cashier, true,
                        part.Old.parentOrderId,
                        part.Old.checkin_modifier_quantity, false);
                    // A recovered part must still resolve to the same point-of-sale id it had at
                    // capture.
                    if (part.RecoveredPointOfSaleId.HasValue && RequireRecoveredRoute(native, part.Old, model) != part.RecoveredPointOfSaleId.Value)
                        throw new InvalidOperationException(RebindUnavailableMessage);
                    // On a basket change the allowances are tried in order: points-only first,
                    // numeric only if points-only failed, and caller evidence only if both failed.
                    // A stop trace carries the name of the step at which the points-only allowance
                    // failed.
                    if (BasketHash(model) != part.BasketHash) {
                        bool pointsOnly = AllowsPointsOnlyTwoPosEquivalent(intent, part, native, model, out string pointsOnlyStopReason);
                        bool numeric = !pointsOnly && AllowsTwoPosNumericEquivalent(intent, part, model);
                        if (!pointsOnly && !numeric) {
                            if (evidence == null || !evidence.TryAllow(intent, part, native, model, out _)) {
                                CheckinCustomerRebind.Trace(intent, "validate-current",
                                    "stop reason=BASKET_CHANGED qualifier=" + pointsOnlyStopReason, false);
                                throw new InvalidOperationException(RebindUnavailableMessage);
                            }
                            CheckinCustomerRebind.Trace(intent, "validate-current",
                                "allow reason=CURRENT_PUBLISHED_OWNED_B_VERIFIED", false);
                        } else {
                            CheckinCustomerRebind.Trace(intent, "validate-current",
                                numeric ?
                                "allow reason=TWO_POS_NUMERIC_EQUIVALENT" :
                                "allow reason=POINTS_ONLY_TWO_POS_NUMERIC_EQUIVALENT", false);
                        }
                    }
                    // The route is checked even when a basket allowance passed, so a configuration
                    // change still stops the rebind.
                    if (RouteHash(part.Old.pos) != part.RouteHash) {
                        CheckinCustomerRebind.Trace(intent, "validate-current", "stop reason=ROUTE_CHANGED", false);
                        throw new InvalidOperationException(RebindUnavailableMessage);
                    }
                }
            }
            // For a group, the stored children of the root must be exactly the captured part ids;
            // one extra or one missing child stops the rebind with NATIVE_MEMBERS_CHANGED.
            if (intent.Parts.Count > 1) {
                Guid[] storedMembers = SyleLor.Storage.GetMatchingData(x =>
                        x.parentOrderId == intent.RootId)
                    .Where(x => x.parentOrderId == intent.RootId)
                    .Select(x => x.orderId)
                    .OrderBy(x => x)
                    .ToArray();
                Guid[] intendedMembers = intent.Parts.Select(x => x.NativeId).OrderBy(x => x).ToArray();
                if (!storedMembers.SequenceEqual(intendedMembers)) {
                    CheckinCustomerRebind.Trace(intent, "validate-current", "stop reason=NATIVE_MEMBERS_CHANGED", false);
                    throw new InvalidOperationException(RebindUnavailableMessage);
                }
            }
        }
        /// <summary>
        /// Asks the host which point of sale the order would be split to before payment and
        /// requires a non-empty id whose name equals the record's POS name with case-sensitive
        /// comparison. The rebuilt model's merchant, store and cash must also equal the route for
        /// that POS name. Returns the point-of-sale id.
        /// </summary>
        private static Guid RequireRecoveredRoute(IOrder order, SwipData source, Order model) {
            IPointOfSale point = PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale;
            PrebillRoute route = PrebillApi.Route(source.pos);
            if (point == null || point.Id == Guid.Empty ||
                !string.Equals(point.Name, source.pos, StringComparison.Ordinal) ||
                model.MerchantId != route.Merchant || model.MerchantStore != route.Store ||
                model.MerchantCash != route.Cash) {
                throw new InvalidOperationException(RebindUnavailableMessage);
            }
            return point.Id;
        }

        /// <summary>
        /// Exact field-by-field equality of two purchase rows; a null on either side is never
        /// equal.
        /// </summary>
        private static bool SamePurchase(Purchase left, Purchase right) {
            return left != null && right != null && left.Id == right.Id &&
                left.ProductId == right.ProductId && left.parentId == right.parentId &&
                left.unit == right.unit && left.Quantity == right.Quantity &&
                left.Amount == right.Amount && left.Price == right.Price;
        }

        /// <summary>
        /// Matches a single-unit row that became two units at the same price. Example: old quantity
        /// 1, price 150, amount 150; captured quantity 2, price 150, amount 300 gives 300 − 150 =
        /// 150 = old amount, so true. A captured amount of 290 gives 140 and fails.
        /// </summary>
        private static bool SameBWithOneAddedUnit(Purchase old, Purchase captured) {
            return old != null && captured != null && old.Id == captured.Id &&
                old.ProductId == captured.ProductId && old.parentId == captured.parentId &&
                old.unit == captured.unit && old.Price == captured.Price &&
                old.Quantity == 1 && old.Amount == old.Price &&
                captured.Quantity == 2 && captured.Amount > captured.Price &&
                captured.Amount - captured.Price == old.Amount;
        }

        /// <summary>
        /// Both baskets need the same TotalOriginal, the same non-zero row count and non-null,
        /// non-empty, unique ids. Rows are then paired after an ordinal sort by id and compared
        /// with SamePurchase. Decimal equality ignores scale, so 150.0 matches 150.00 here even
        /// though their serialized text, and hence BasketHash, differ.
        /// </summary>
        private static bool NumericBasketMatches(Order saved, Order current) {
            if (saved?.Purchases == null || current?.Purchases == null ||
                saved.TotalOriginal != current.TotalOriginal ||
                saved.Purchases.Count != current.Purchases.Count ||
                saved.Purchases.Count == 0 || saved.Purchases.Any(x => x == null || string.IsNullOrEmpty(x.Id)) ||
                current.Purchases.Any(x => x == null || string.IsNullOrEmpty(x.Id)) ||
                saved.Purchases.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != saved.Purchases.Count ||
                current.Purchases.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != current.Purchases.Count)
                return false;
            // Counts are equal and ids unique, so Zip pairs every row; if the id sets differ, a
            // pair with different ids fails SamePurchase.
            return saved.Purchases.OrderBy(x => x.Id, StringComparer.Ordinal)
                .Zip(current.Purchases.OrderBy(x => x.Id, StringComparer.Ordinal), SamePurchase)
                .All(x => x);
        }

        /// <summary>
        /// Accepts a changed basket hash only if the captured request still hashes to the stored
        /// BasketHash, matches the current model numerically, and all involved calculation results
        /// are well formed. Once the intent is bound, this also covers the new record and the
        /// stored record. The native scope must still qualify and must hash to the value stored at
        /// capture.
        /// </summary>
        private static bool AllowsTwoPosNumericEquivalent(CheckinRebindIntent intent,
                CheckinRebindPart part, Order current) {
            if (intent == null || part?.Request == null || string.IsNullOrEmpty(part.NumericTwoPosNativeScopeHash) ||
                    BasketHash(part.Request) != part.BasketHash ||
                    !NumericBasketMatches(part.Request, current) ||
                    !NumericCalculationEvidence(part.Old) ||
                    intent.Bound && (!NumericCalculationEvidence(part.Next) ||
                        !NumericCalculationEvidence(SyleLor.Storage.GetData(part.NativeId))) ||
                    !IsTwoPosNumericScope(intent, part))
                return false;
            return part.NumericTwoPosNativeScopeHash == NumericTwoPosNativeScope(intent);
        }

        /// <summary>
        /// Requires a response for the record's own server order with calculation stats and a point
        /// result whose four values are finite and not negative. write must be a whole number from
        /// 0 to int.MaxValue; 12.5 fails because Truncate gives 12.
        /// </summary>
        private static bool NumericCalculationEvidence(SwipData data) {
            // NaN and infinities are rejected explicitly because they would otherwise pass or fail
            // comparisons unpredictably.
            bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }
            SetWriteoffResponse r = data?.manual_response;
            LoyaltyCalcStats stats = r?.loyaltyCalcStats;
            PointCalcResult points = r?.pointCalcResult;
            return data?.order != null && r != null && r.id == data.order.Id && stats != null && points != null &&
                Finite(stats.discount) && Finite(stats.favoriteDiscount) &&
                Finite(points.pointsAsDiscount) && Finite(points.pointRate) &&
                data.write >= decimal.Zero && data.write <= int.MaxValue &&
                decimal.Truncate(data.write) == data.write;
        }

        /// <summary>
        /// Qualifies an intent for the numeric allowance only when multimerchant mode is on and the
        /// native orders span exactly two points of sale with different names. A single part must
        /// be an unsplit, non-positional check-in whose host split check returns Unreachable. Two
        /// parts must form the captured group and each must route entirely to its own recorded POS.
        /// </summary>
        private static bool IsTwoPosNumericScope(CheckinRebindIntent intent, CheckinRebindPart part) {
            if (!Properties.Settings.Default.use_multimerchants || part?.Request == null ||
                    intent?.Parts == null || !intent.Parts.Contains(part))
                return false;
            if (intent.Parts.Count == 1) {
                if (!Origin(part.Old) || part.NativeId != intent.RootId || part.Old.orderId != part.NativeId ||
                        part.Old.parentOrderId != null || part.Old.prebill_root != null ||
                        intent.OldPrebill != null || intent.ServerGroupRef != null ||
                        part.Positional || part.Old.single_checkin_positional) return false;
                // Only the Unreachable result from the host split check qualifies; a null result
                // or any other value rejects.
                IOrder order = PluginContext.Operations.GetOrderById(part.NativeId);
                if (order.ParentOrderId != null) return false;
                var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                if (split == null || split.CheckSplitRequiredResult != CheckSplitRequiredResult.Unreachable) return false;
            } else if (intent.Parts.Count == 2) {
                // Только подтверждённые ранее объединённые или расщеплённые части.
                if (intent.ServerGroupRef == null ||
                        intent.Parts.Select(x => x.NativeId).Distinct().Count() != 2 ||
                        intent.Parts.Any(x => x.Old?.orderId != x.NativeId || x.Old.parentOrderId != intent.RootId))
                    return false;
                // With a prebill group, the copy taken at capture must still describe an applied,
                // bound, calculated group whose canceled parent is a check-in origin and whose two
                // children are exactly the parts.
                if (intent.OldPrebill != null) {
                    PrebillGroup prebill = intent.OldPrebill;
                    if (prebill.OrderId != intent.RootId || !Origin(prebill.Parent) ||
                            prebill.Canceled || !prebill.Applied || !prebill.Bound || !prebill.Calculated ||
                            !prebill.ParentCanceled || prebill.NativeChildren.Count != 2 ||
                            !prebill.NativeChildren.OrderBy(x => x).SequenceEqual(
                                intent.Parts.Select(x => x.NativeId).OrderBy(x => x)))
                        return false;
                } else if (intent.Parts.Any(x => !Origin(x.Old) || x.Old.prebill_root != null ||
                        x.Old.split_parent_snapshot?.orderId != intent.RootId ||
                        x.Old.split_parent_snapshot.status != OrderStatusEnum.CANCELED ||
                        x.Old.split_parent_snapshot.close_outcome_unknown ||
                        !x.Old.split_calculation_ready)) return false;
            } else {
                return false;
            }
            // Maps each point-of-sale id to its name across all parts, so the same id under two
            // names rejects and the final count measures distinct points of sale.
            var points = new Dictionary<Guid, string>();
            foreach (var member in intent.Parts) {
                IOrderRootItem[] rows = PluginContext.Operations.GetOrderById(member.NativeId).Items
                    .Where(x => !x.Deleted).ToArray();
                var flatProducts = rows.OfType<IOrderProductItem>().ToArray();
                var compounds = rows.OfType<IOrderCompoundItem>().ToArray();
                // Every live row must be a product or a compound with a primary component; any
                // other row kind, or an empty order, rejects.
                if (rows.Length == 0 || flatProducts.Length + compounds.Length != rows.Length ||
                        compounds.Any(x => x.PrimaryComponent == null)) return false;
                // Product cooking types are collected as they are, including nulls, which the
                // later loop rejects.
                var pointsOfSale = flatProducts.Select(x => x.Product?.CookingPlaceType).ToList();
                foreach (var product in flatProducts) {
                    // Modifiers with zero amount and zero cost are ignored. A priced modifier
                    // without its own cooking type inherits the parent product's type unless it is
                    // separate, in which case it yields null and rejects.
                    pointsOfSale.AddRange(product.AssignedModifiers.Where(x => !x.Deleted && (x.Amount != decimal.Zero || x.Cost != decimal.Zero))
                        .Select(x => x.Product?.CookingPlaceType ?? (x.IsSeparate ? null : product.Product?.CookingPlaceType)));
                }
                foreach (var compound in compounds) {
                    foreach (var component in new[] { compound.PrimaryComponent, compound.SecondaryComponent }.Where(x => x != null)) {
                        pointsOfSale.Add(component.Product?.CookingPlaceType);
                        var links = component.Modifiers.Where(x => !x.Deleted);
                        // Common modifiers are attached to the primary component only, so each is
                        // counted once.
                        if (component == compound.PrimaryComponent) links = links.Concat(compound.CommonModifiers.Where(x => !x.Deleted));
                        pointsOfSale.AddRange(links.Where(x => x.Amount != decimal.Zero || x.Cost != decimal.Zero)
                            .Select(x => x.Product?.CookingPlaceType ?? (x.IsSeparate ? null : component.Product?.CookingPlaceType)));
                    }
                }
                var routes = new HashSet<Guid>();
                foreach (var cooking in pointsOfSale) {
                if (cooking == null) return false;
                IPointOfSale point = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(cooking);
                if (point == null || point.Id == Guid.Empty || string.IsNullOrWhiteSpace(point.Name) ||
                        PointsOnlyRouteHash(point.Name) == null ||
                        points.TryGetValue(point.Id, out string known) && known != point.Name ||
                        intent.Parts.Count == 2 && member.Old.pos != point.Name) return false;
                points[point.Id] = point.Name;
                routes.Add(point.Id);
                }
                // Each group member must sit on exactly one point of sale, so the two members
                // together give the two required.
                if (intent.Parts.Count == 2 && routes.Count != 1) return false;
            }
            // Example: a single order with one kitchen item and one bar item on two differently
            // named points of sale passes; if all items route to one POS, the count is 1 and it
            // fails.
            return points.Count == 2 && points.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 2;
        }

        /// <summary>
        /// Builds a canonical fingerprint of the native orders: one JSON row per order and per live
        /// product, compound, component and priced modifier, and one per discount of any type other
        /// than SyleLor.DiscountType. Rows are sorted ordinally before hashing, so enumeration
        /// order does not matter. Returns null as soon as any row lacks the metadata needed to
        /// describe it.
        /// </summary>
        private static string NumericTwoPosNativeScope(CheckinRebindIntent intent) {
            var rows = new List<string>();
            // Keeps each product Number bound to one product id and unit id across all parts; a
            // second binding for the same Number makes the scope null.
            var productIdentities = new Dictionary<string, Tuple<Guid, Guid>>(StringComparer.Ordinal);
            foreach (var part in intent.Parts) {
                IOrder order = PluginContext.Operations.GetOrderById(part.NativeId);
                rows.Add(JsonConvert.SerializeObject(new { nativeId = order.Id, order.ParentOrderId }));
                foreach (var item in order.Items.Where(x => !x.Deleted)) {
                    if (item is IOrderProductItem product) {
                        object productIdentity = PointsOnlyProductIdentity(product.Product);
                        // A size with an empty id rejects, while a missing size is allowed and
                        // serialized as null.
                        if (productIdentity == null || product.Size?.Id == Guid.Empty ||
                                !PointsOnlyLinks(order.Id, item.Id, item.Id, product.Product,
                                    product.AssignedModifiers)) return null;
                        rows.Add(JsonConvert.SerializeObject(new { nativeId = order.Id, item.Id,
                            kind = "product", metadata = productIdentity, Size = product.Size?.Id,
                            OpenPrice = product.OpenPrice is decimal open ? NumberText(open) : null,
                            Amount = NumberText(product.Amount), Price = NumberText(product.Price) }));
                    } else if (item is IOrderCompoundItem compound && compound.PrimaryComponent != null) {
                        rows.Add(JsonConvert.SerializeObject(new { nativeId = order.Id, item.Id,
                            kind = "compound", Template = compound.Template?.Id, Size = compound.Size?.Id,
                            Primary = compound.PrimaryComponent.Id, Secondary = compound.SecondaryComponent?.Id,
                            Amount = NumberText(compound.Amount) }));
                        foreach (var component in new[] { compound.PrimaryComponent, compound.SecondaryComponent }.Where(x => x != null)) {
                            object productIdentity = PointsOnlyProductIdentity(component.Product);
                            var links = component.Modifiers.Where(x => !x.Deleted);
                            if (component == compound.PrimaryComponent) links = links.Concat(compound.CommonModifiers.Where(x => !x.Deleted));
                            if (productIdentity == null || !PointsOnlyLinks(order.Id, item.Id, component.Id,
                                    component.Product, links)) return null;
                            rows.Add(JsonConvert.SerializeObject(new { nativeId = order.Id, root = item.Id,
                                component.Id, kind = "component", metadata = productIdentity, Price = NumberText(component.Price) }));
                        }
                    } else return null;
                }
                // Any discount without a type or a per-item map makes the scope null, including
                // one of SyleLor.DiscountType. Only discounts of other types are added as rows.
                foreach (var applied in order.AppliedDiscounts) {
                    var discountType = applied.Discount?.DiscountType;
                    if (discountType == null || applied.DiscountSumByOrderItemId == null) return null;
                    if (discountType.Id != SyleLor.DiscountType?.Id) {
                        rows.Add(JsonConvert.SerializeObject(new { nativeId = order.Id,
                            kind = "foreign-discount", discountType.Id,
                            applied.Discount.IsSelectivelyApplied,
                            applied.IsRounding, discountType.CanApplySelectively,
                            discountType.DiscountByFlexibleSum,
                            PaymentId = applied.Discount.DiscountPaymentItem?.Id,
                            Sum = NumberText(applied.DiscountSum),
                            map = applied.DiscountSumByOrderItemId.OrderBy(x => x.Key)
                                .Select(x => new { x.Key, Value = NumberText(x.Value) }) }));
                    }
                }
            }
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(rows.OrderBy(x => x, StringComparer.Ordinal)));

            // Describes a product by its id, number, unit, cooking type, point of sale and route
            // hash, using fallback as cooking type when the product has none. Returns null when
            // any of these is missing, when scale or template has an empty id, or when the Number
            // is already bound to another product or unit.
            object PointsOnlyProductIdentity(IProduct product, ICookingPlaceType fallback = null) {
                ICookingPlaceType cooking = product?.CookingPlaceType ?? fallback;
                IMeasuringUnit unit = product?.MeasuringUnit;
                IPointOfSale point = cooking == null ? null : PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(cooking);
                string route = point == null ? null : PointsOnlyRouteHash(point.Name);
                if (product == null || product.Id == Guid.Empty || string.IsNullOrWhiteSpace(product.Number) ||
                        unit == null || unit.Id == Guid.Empty || cooking == null || cooking.Id == Guid.Empty ||
                        point == null || point.Id == Guid.Empty || route == null ||
                        product.Scale?.Id == Guid.Empty ||
                        product.Template?.Id == Guid.Empty) {
                    return null;
                }
                var identity = Tuple.Create(product.Id, unit.Id);
                if (productIdentities.TryGetValue(product.Number, out var prior) && !prior.Equals(identity)) return null;
                productIdentities[product.Number] = identity;
                return new { Id = product.Id, product.Number, Unit = unit.Id, unit.Name,
                    Cooking = cooking.Id, DeclaredCooking = product.CookingPlaceType?.Id, Pos = point.Id,
                    PosName = point.Name, route, Scale = product.Scale?.Id, Template = product.Template?.Id,
                    product.CanSetOpenPrice };
            }

            // Adds one row per live priced modifier under its root item and parent component,
            // using the parent's cooking type for non-separate modifiers; returns false at the
            // first modifier without an identity or id.
            bool PointsOnlyLinks(Guid nativeId, Guid root, Guid parent, IProduct product,
                    IEnumerable<IOrderModifierItem> modifiers) {
                foreach (var modifier in modifiers.Where(x => !x.Deleted && (x.Amount != decimal.Zero || x.Cost != decimal.Zero))) {
                    object identity = PointsOnlyProductIdentity(modifier.Product,
                        modifier.IsSeparate ? null : product.CookingPlaceType);
                    if (identity == null || modifier.Id == Guid.Empty) return false;
                    rows.Add(JsonConvert.SerializeObject(new { nativeId, root, parent, modifier.Id,
                        kind = "modifier", metadata = identity, modifier.IsSeparate, modifier.AmountIndependentOfParentAmount,
                        Payable = NumberText(modifier.PayableAmount), Amount = NumberText(modifier.Amount),
                        Price = NumberText(modifier.Price), Cost = NumberText(modifier.Cost) }));
                }
                return true;
            }
        }

        /// <summary>
        /// G29 drops trailing zeros from a decimal and uses invariant formatting, so 150.00 and 150
        /// both become "150" and 1.500 becomes "1.5".
        /// </summary>
        internal static string NumberText(decimal value) {
            return value.ToString("G29", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Proves that a check-in result consists only of spent points: the order is unpaid, there
        /// is no merchant or loyalty discount, totalOriginal equals gross, and total lies in (0,
        /// gross]. The points value, converted to decimal, must equal gross − total exactly.
        /// Example: gross 500, total 420, pointsAsDiscount 80 gives reduction 80 and passes; 79.99
        /// fails.
        /// </summary>
        private static bool PointsOnlyResult(SwipData data, decimal gross, out decimal reduction) {
            reduction = 0;
            var response = data?.manual_response;
            if (data?.order == null || string.IsNullOrEmpty(data.order.Id) || response == null || response.id != data.order.Id ||
                data.order.paid != decimal.Zero || data.order.merchantDiscount != decimal.Zero || data.write < decimal.Zero ||
                data.write > int.MaxValue ||
                decimal.Truncate(data.write) != data.write ||
                gross <= decimal.Zero || response.totalOriginal != gross || response.total <= decimal.Zero || response.total > gross ||
                response.pointCalcResult == null || response.loyaltyCalcStats == null ||
                response.loyaltyCalcStats.discount != 0d || response.loyaltyCalcStats.favoriteDiscount != 0d) return false;
            double exact = response.pointCalcResult.pointsAsDiscount;
            // The round-trip "R" text is parsed so the decimal matches the double's shortest exact
            // representation. write of zero requires a zero reduction, and a positive write
            // requires a positive one; write itself is not compared with the reduction.
            if (double.IsNaN(exact) || double.IsInfinity(exact) || exact < 0d ||
                !decimal.TryParse(exact.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out reduction) ||
                gross - response.total != reduction || (data.write == decimal.Zero ? reduction != decimal.Zero : reduction <= decimal.Zero)) return false;
            return true;
        }

        /// <summary>
        /// True only for an open, unpaid, unsplit and non-positional check-in origin with no
        /// external net state and none of the pending, unknown, rejected, invalid or close flags
        /// set.
        /// </summary>
        private static bool PointsOnlyMapping(SwipData data) {
            return Origin(data) && data.status == 0 && !data.remote_replica && !data.anonimous &&
                   data.order?.paid == decimal.Zero && !data.parentOrderId.HasValue &&
                   !data.prebill_root.HasValue && data.split_parent_snapshot == null &&
                   data.checkin_external_net == null && !data.single_checkin_positional &&
                   !data.single_checkin_binding_invalid && !data.single_checkin_discount_pending &&
                   !data.split_preparation_pending && !data.identity_binding_pending &&
                   !data.identity_binding_rejected && !data.financial_operation_pending &&
                   !data.loyalty_outcome_unknown && !data.close_outcome_unknown &&
                   !data.close_ack_utc.HasValue && !data.close_confirmed_amount.HasValue;
        }

        /// <summary>
        /// Returns null when the route for the POS name cannot be prepared, whether one of the
        /// three caught exceptions occurs or merchant, store, cash or token is blank. Otherwise it
        /// hashes the same fields as RouteHash; the token is required but not hashed.
        /// </summary>
        private static string PointsOnlyRouteHash(string pos) {
            PrebillRoute route;
            try { route = SmartWalletClient.PrepareRoute(pos); }
            catch (IndexOutOfRangeException) { return null; }
            catch (InvalidOperationException) { return null; }
            catch (NullReferenceException) { return null; }
            return route == null || new[] { route.Merchant, route.Store, route.Cash, route.Token }.Any(string.IsNullOrWhiteSpace)
                ? null : AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { Host = Properties.Settings.Default.Host,
                    Port = Properties.Settings.Default.Port, route.Merchant, route.Store, route.Cash }));
        }

        /// <summary>
        /// Tries the strict two-row scope first. Only failures in its purchase-shape steps fall
        /// back to the broader added-item scope, whose success is marked "eligible-added" for the
        /// capture trace. Any other V1 failure reason is returned unchanged.
        /// </summary>
        private static string PointsOnlyTwoPosScope(CheckinRebindIntent intent, CheckinRebindPart part,
                IOrder order, out string reason) {
            string version1 = PointsOnlyTwoPosScopeV1(intent, part, order, out reason);
            if (version1 != null || (reason != "purchase-baseline" && reason != "purchase-shape" &&
                    reason != "added-b-shape")) return version1;
            string added = PointsOnlyAddedItemScope(intent, part, order, out reason);
            if (added != null) reason = "eligible-added";
            return added;
        }

        /// <summary>
        /// A top-level row with a non-empty guid id, product, unit and positive quantity, price and
        /// amount, where quantity × price equals amount exactly; 3 × 120 = 360 passes. An
        /// overflowing product returns false instead of throwing.
        /// </summary>
        private static bool AddedItemPurchase(Purchase purchase) {
            Guid itemId;
            if (purchase == null || !Guid.TryParse(purchase.Id, out itemId) || itemId == Guid.Empty ||
                string.IsNullOrWhiteSpace(purchase.ProductId) || !string.IsNullOrEmpty(purchase.parentId) ||
                string.IsNullOrWhiteSpace(purchase.unit) || purchase.Quantity <= 0m ||
                purchase.Price <= 0m || purchase.Amount <= 0m) return false;
            try { return purchase.Quantity * purchase.Price == purchase.Amount; }
            catch (OverflowException) { return false; }
        }

        /// <summary>
        /// Sums amounts and reports failure instead of throwing when the decimal sum overflows.
        /// </summary>
        private static bool AddedItemTotal(IEnumerable<Purchase> purchases, out decimal total) {
            total = 0;
            try { total = purchases.Sum(x => x.Amount); return true; }
            catch (OverflowException) { return false; }
        }

        /// <summary>
        /// The same well-formed row at the same price with a higher quantity; since
        /// AddedItemPurchase ties amount to quantity × price, the amount rises with it.
        /// </summary>
        private static bool AddedItemQuantity(Purchase old, Purchase current) {
            return AddedItemPurchase(old) && AddedItemPurchase(current) &&
                old.Id == current.Id && old.ProductId == current.ProductId &&
                old.parentId == current.parentId && old.unit == current.unit &&
                old.Price == current.Price && current.Quantity > old.Quantity;
        }

        /// <summary>
        /// Broader form of the points-only scope for a single unsplit order with at least two rows.
        /// The basket may grow only by raising the quantity of one existing row (MERGED) or by
        /// appending one new row (APPENDED). The original rows must span exactly two differently
        /// named points of sale, and every row must stay on one of them. reason is updated before
        /// each step, so a null result carries the name of the failing step.
        /// </summary>
        private static string PointsOnlyAddedItemScope(CheckinRebindIntent intent, CheckinRebindPart part,
                IOrder order, out string reason) {
            reason = "added-scope-origin";
            SwipData old = part?.Old;
            var original = old?.order?.Purchases;
            var captured = part?.Request?.Purchases;
            if (!Properties.Settings.Default.use_multimerchants || intent == null || part == null ||
                    order == null || intent.Parts.Count != 1 || intent.Parts[0] != part ||
                    part.NativeId != intent.RootId || order.Id != part.NativeId ||
                    old?.orderId != part.NativeId || !PointsOnlyMapping(old) ||
                    intent.OldPrebill != null || intent.ServerGroupRef != null || intent.Conflict ||
                    part.Positional) return null;
            reason = "added-native-state-and-payments";
            if (order.ParentOrderId != null || order.Status != OrderStatus.New ||
                    order.IsFiscalizedBeforePayment || order.FiscalChequeNumbers.Any() ||
                    order.Payments.Any(x => x.Sum != decimal.Zero || x.IsPrepay) ||
                    order.PaymentDiscounts.Any()) return null;
            reason = "added-purchase-baseline";
            // Both baskets must consist of well-formed rows with unique ids, with the captured
            // basket equal in size to the original or one row larger.
            if (part.Request.merchantDiscount != decimal.Zero ||
                    original == null || original.Count < 2 || captured == null ||
                    captured.Count < original.Count || captured.Count > original.Count + 1 ||
                    original.Any(x => !AddedItemPurchase(x)) ||
                    captured.Any(x => !AddedItemPurchase(x)) ||
                    original.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != original.Count ||
                    captured.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != captured.Count) return null;
            reason = "added-native-gross";
            // Native FullSum, the request's TotalOriginal and the captured row sum must agree, and
            // the original rows must sum to the old TotalOriginal.
            if (order.FullSum <= decimal.Zero || order.FullSum != part.Request.TotalOriginal ||
                    !AddedItemTotal(captured, out decimal capturedSum) ||
                    capturedSum != part.Request.TotalOriginal ||
                    !AddedItemTotal(original, out decimal originalSum) ||
                    originalSum != old.order.TotalOriginal) return null;
            reason = "added-purchase-delta";
            // changed holds original rows with no identical captured row; ids are unique on both
            // sides, so SingleOrDefault cannot see duplicates here.
            Purchase[] changed = original.Where(x => !SamePurchase(x, captured.SingleOrDefault(y => y.Id == x.Id))).ToArray();
            Purchase[] added = captured.Where(x => !original.Any(y => y.Id == x.Id)).ToArray();
            // Example: original A 1×200 and B 1×150, captured A unchanged and B 2×150 = 300 gives
            // changed = {B} and no added row, so MERGED. Appending a row C instead gives added =
            // {C} and no changed row, so APPENDED.
            bool mergedB = captured.Count == original.Count && added.Length == 0 && changed.Length == 1 &&
                AddedItemQuantity(changed[0], captured.SingleOrDefault(x => x.Id == changed[0].Id));
            bool addedRow = captured.Count == original.Count + 1 && added.Length == 1 && changed.Length == 0;
            if (!mergedB && !addedRow) return null;
            // Every row already passed AddedItemPurchase, so the id parses.
            Guid itemId = Guid.Parse(mergedB ? changed[0].Id : added[0].Id);
            reason = "added-existing-split-storage";
            // Any other stored record tied to the root as child, prebill member or split snapshot
            // means a split exists, so the scope is refused.
            if (SyleLor.Storage.GetMatchingData(x => x != null && x.orderId != intent.RootId && (x.parentOrderId == intent.RootId ||
                    x.prebill_root == intent.RootId || x.split_parent_snapshot?.orderId == intent.RootId))
                    .Any(x => x != null && x.orderId != intent.RootId && (x.parentOrderId == intent.RootId ||
                        x.prebill_root == intent.RootId || x.split_parent_snapshot?.orderId == intent.RootId)))
                return null;
            reason = "added-native-items-or-required-split";
            var items = order.Items.Where(x => !x.Deleted).ToArray();
            // The native order must hold exactly the captured rows, all plain products with
            // distinct ids, and the host split check must report Unreachable.
            if (items.Length != captured.Count || items.Any(x => !(x is IOrderProductItem)) ||
                    items.Select(x => x.Id).Distinct().Count() != items.Length)
                return null;
            var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
            if (split == null || split.CheckSplitRequiredResult != CheckSplitRequiredResult.Unreachable) return null;
            var rows = new List<PointsOnlyNativeRow>();
            foreach (var item in items.Cast<IOrderProductItem>()) {
                reason = "added-native-row-metadata";
                Purchase source = captured.SingleOrDefault(x => Guid.Parse(x.Id) == item.Id);
                var product = item.Product;
                ICookingPlaceType cooking = product?.CookingPlaceType;
                IMeasuringUnit unit = product?.MeasuringUnit;
                // Each native row must match its captured row in unit name, product number,
                // quantity and price, and must have no size, open price, scale, template or live
                // modifiers.
                if (source == null || product == null || product.Id == Guid.Empty || cooking == null ||
                        cooking.Id == Guid.Empty || unit == null || unit.Id == Guid.Empty ||
                        unit.Name != source.unit || product.Number != source.ProductId ||
                        item.Amount != source.Quantity || item.Price != source.Price ||
                        item.Size != null || item.OpenPrice != null || product.Scale != null ||
                        product.Template != null || product.CanSetOpenPrice ||
                        item.AssignedModifiers == null || item.AssignedModifiers.Any(x => !x.Deleted)) {
                    return null;
                }
                reason = "added-native-point-of-sale";
                IPointOfSale point = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(cooking);
                if (point == null || point.Id == Guid.Empty || string.IsNullOrWhiteSpace(point.Name)) return null;
                reason = "added-route-configuration";
                string route = PointsOnlyRouteHash(point.Name);
                if (route == null) return null;
                rows.Add(new PointsOnlyNativeRow { ItemId = item.Id, ProductId = product.Id,
                    CookingPlaceId = cooking.Id, UnitId = unit.Id, Sku = product.Number,
                    PointOfSaleId = point.Id, PointOfSaleName = point.Name, RouteHash = route });
            }
            reason = "added-two-existing-pos";
            // Rows of the original items must cover every original row and fall on exactly two
            // points of sale whose names differ ignoring case.
            var capturedRows = rows.Where(x => original.Any(y => Guid.Parse(y.Id) == x.ItemId)).ToArray();
            var originalPos = capturedRows.GroupBy(x => x.PointOfSaleId).ToArray();
            if (capturedRows.Length != original.Count || originalPos.Length != 2 ||
                    originalPos.Select(x => x.First().PointOfSaleName)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 ||
                    rows.Any(x => !originalPos.Any(p => p.Key == x.PointOfSaleId))) return null;
            reason = "added-sku-metadata";
            // All rows sharing a product number must agree on product, unit, cooking place, point
            // of sale and route.
            if (rows.GroupBy(x => x.Sku, StringComparer.Ordinal).Any(group => {
                    var first = group.First();
                    return group.Any(x => x.ProductId != first.ProductId || x.UnitId != first.UnitId ||
                        x.CookingPlaceId != first.CookingPlaceId || x.PointOfSaleId != first.PointOfSaleId ||
                        x.RouteHash != first.RouteHash || x.PointOfSaleName != first.PointOfSaleName);
                })) return null;
            reason = null;
            // The scope tag and shape are hashed together with the rows, so this certificate never
            // equals a V1 one or one of the other shape.
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { scope = "checkin-mode-added-v2",
                intent.RootId, part.NativeId, AddedItemId = itemId,
                shape = mergedB ? "MERGED" : "APPENDED", rows = rows.OrderBy(x => x.ItemId) }));
        }

        /// <summary>
        /// Strict form: the original basket is exactly two single-unit rows A and B of different
        /// products. The captured basket may be unchanged, may have B grown to two units (two
        /// rows), or may have one appended row identical in shape to B (three rows). A and B must
        /// route to two differently named points of sale, and any added row must share B's point of
        /// sale, product, unit and cooking place.
        /// </summary>
        private static string PointsOnlyTwoPosScopeV1(CheckinRebindIntent intent, CheckinRebindPart part,
                IOrder order, out string reason) {
            reason = "scope-origin";
            SwipData old = part?.Old;
            var original = old?.order?.Purchases;
            var captured = part?.Request?.Purchases;
            if (!Properties.Settings.Default.use_multimerchants || intent == null || part == null ||
                    order == null || intent.Parts.Count != 1 || intent.Parts[0] != part ||
                    part.NativeId != intent.RootId || order.Id != part.NativeId ||
                    old?.orderId != part.NativeId || !PointsOnlyMapping(old) ||
                    intent.OldPrebill != null || intent.ServerGroupRef != null || intent.Conflict ||
                    part.Positional) return null;
            reason = "native-state-and-payments";
            if (order.ParentOrderId != null || order.Status != OrderStatus.New ||
                    order.IsFiscalizedBeforePayment || order.FiscalChequeNumbers.Any() ||
                    order.Payments.Any(x => x.Sum != decimal.Zero || x.IsPrepay) ||
                    order.PaymentDiscounts.Any()) return null;
            reason = "purchase-baseline";
            if (part.Request.merchantDiscount != decimal.Zero ||
                    original == null || original.Count != 2 || captured == null || captured.Count < 2 || captured.Count > 3 ||
                    original.Any(x => x == null || !Guid.TryParse(x.Id, out Guid originalId) || originalId == Guid.Empty ||
                        string.IsNullOrWhiteSpace(x.ProductId) || !string.IsNullOrEmpty(x.parentId) ||
                        x.Quantity != 1m || x.Price <= decimal.Zero || x.Amount != x.Price ||
                        string.IsNullOrWhiteSpace(x.unit)) ||
                    original.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != 2 ||
                    original[0].ProductId == original[1].ProductId ||
                    captured.Any(x => x == null || !Guid.TryParse(x.Id, out Guid capturedId) || capturedId == Guid.Empty ||
                        x.Price <= decimal.Zero || !string.IsNullOrEmpty(x.parentId)) ||
                    captured.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count() != captured.Count) return null;
            reason = "native-gross";
            if (order.FullSum <= decimal.Zero || order.FullSum != part.Request.TotalOriginal ||
                    captured.Sum(x => x.Amount) != part.Request.TotalOriginal) return null;
            reason = "purchase-shape";
            Purchase capturedB = captured.SingleOrDefault(x => x.Id == original[1].Id);
            bool mergedB = captured.Count == 2 && SameBWithOneAddedUnit(original[1], capturedB);
            // Every captured row except a merged B must be a single unit priced at its amount, and
            // every original row must reappear unchanged except B when merged.
            if (captured.Any(x => (!mergedB || x.Id != original[1].Id) &&
                    (x.Quantity != decimal.One || x.Amount != x.Price)) ||
                original.Any(x => !SamePurchase(x, captured.SingleOrDefault(y => y.Id == x.Id)) &&
                    (!mergedB || x.Id != original[1].Id || !SameBWithOneAddedUnit(x, capturedB)))) return null;
            reason = "added-b-shape";
            Purchase[] added = captured.Where(x => !original.Any(y => y.Id == x.Id)).ToArray();
            // With both original rows present and ids unique, three captured rows means exactly
            // one added row, which must copy B's product, unit, quantity, price and amount.
            if (added.Length > 1 || added.Any(x => x.ProductId != original[1].ProductId ||
                x.parentId != original[1].parentId || x.unit != original[1].unit ||
                x.Quantity != original[1].Quantity || x.Price != original[1].Price ||
                x.Amount != original[1].Amount)) return null;
            // Any other stored record tied to the root as child, prebill member or split snapshot
            // refuses the scope.
            reason = "existing-split-storage";
            if (SyleLor.Storage.GetMatchingData(x => x != null && x.orderId != intent.RootId && (x.parentOrderId == intent.RootId ||
                    x.prebill_root == intent.RootId || x.split_parent_snapshot?.orderId == intent.RootId))
                    .Any(x => x != null && x.orderId != intent.RootId && (x.parentOrderId == intent.RootId ||
                        x.prebill_root == intent.RootId || x.split_parent_snapshot?.orderId == intent.RootId)))
                return null;
            reason = "native-items-or-required-split";
            var items = order.Items.Where(x => !x.Deleted).ToArray();
            if (items.Length != captured.Count || items.Any(x => !(x is IOrderProductItem)) ||
                    items.Select(x => x.Id).Distinct().Count() != items.Length)
                return null;
            var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
            if (split == null || split.CheckSplitRequiredResult != CheckSplitRequiredResult.Unreachable) return null;
            var rows = new List<PointsOnlyNativeRow>();
            foreach (var item in items.Cast<IOrderProductItem>()) {
                reason = "native-row-metadata";
                // TryParse keeps a malformed captured id from throwing; such a row finds no match
                // and rejects.
                Purchase source = captured.SingleOrDefault(x => Guid.TryParse(x.Id, out Guid parsed) && parsed == item.Id);
                var product = item.Product;
                ICookingPlaceType cooking = product?.CookingPlaceType;
                IMeasuringUnit unit = product?.MeasuringUnit;
                if (source == null || product == null || product.Id == Guid.Empty || cooking == null ||
                        cooking.Id == Guid.Empty || unit == null || unit.Id == Guid.Empty ||
                        unit.Name != source.unit || product.Number != source.ProductId ||
                        item.Amount != source.Quantity || item.Price != source.Price ||
                        item.Size != null || item.OpenPrice != null || product.Scale != null ||
                        product.Template != null || product.CanSetOpenPrice ||
                        item.AssignedModifiers == null || item.AssignedModifiers.Any(x => !x.Deleted)) {
                    return null;
                }
                reason = "native-point-of-sale";
                IPointOfSale point = PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(cooking);
                if (point == null || point.Id == Guid.Empty || string.IsNullOrWhiteSpace(point.Name)) return null;
                reason = "route-configuration";
                string route = PointsOnlyRouteHash(point.Name);
                if (route == null) return null;
                rows.Add(new PointsOnlyNativeRow { ItemId = item.Id, ProductId = product.Id,
                    CookingPlaceId = cooking.Id, UnitId = unit.Id, Sku = product.Number,
                    PointOfSaleId = point.Id, PointOfSaleName = point.Name, RouteHash = route });
            }
            reason = "two-pos-or-added-b-identity";
            // Single cannot fail here because every captured id was matched to a native row above.
            var first = rows.Single(x => x.ItemId == Guid.Parse(original[0].Id));
            var second = rows.Single(x => x.ItemId == Guid.Parse(original[1].Id));
            if (first.PointOfSaleId == second.PointOfSaleId ||
                    rows.Select(x => x.PointOfSaleId).Distinct().Count() != 2 ||
                    string.Equals(first.PointOfSaleName, second.PointOfSaleName,
                        StringComparison.OrdinalIgnoreCase) ||
                    added.Any(x => { var row = rows.Single(y => y.ItemId == Guid.Parse(x.Id));
                        return row.PointOfSaleId != second.PointOfSaleId || row.ProductId != second.ProductId ||
                            row.UnitId != second.UnitId || row.CookingPlaceId != second.CookingPlaceId; })) return null;
            reason = null;
            // Both item ids and all rows are hashed, so any change of native metadata, point of
            // sale or route between capture and validation changes the certificate.
            return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { scope = "checkin-mode-8-v1", intent.RootId,
                part.NativeId, first.ItemId, SecondItemId = second.ItemId, rows = rows.OrderBy(x => x.ItemId) }));
        }

        /// <summary>
        /// The native order may carry at most one applied discount, only of SyleLor.DiscountType,
        /// with non-negative sums mapped only to live items. The discount sums must equal
        /// reduction, exactly one discount is required when reduction is positive, and the host's
        /// realized total must equal total. With a zero reduction, no discount or one zero-sum
        /// discount both pass.
        /// </summary>
        private static bool PointsOnlyNativeResult(IOrder order, decimal reduction, decimal total) {
            var type = SyleLor.DiscountType;
            if (type == null || order.AppliedDiscounts == null || order.AppliedDiscounts.Count > 1 ||
                    order.AppliedDiscounts.Any(x => x?.Discount?.DiscountType == null || x.Discount.DiscountType.Id != type.Id ||
                        x.DiscountSum < decimal.Zero || x.DiscountSumByOrderItemId?.Any(v => v.Value < decimal.Zero ||
                            !order.Items.Any(item => !item.Deleted && item.Id == v.Key)) == true) ||
                    order.AppliedDiscounts.Sum(x => x.DiscountSum) != reduction ||
                    (reduction > decimal.Zero && order.AppliedDiscounts.Count != 1)) return false;
            return SyleLor.RealizedTotal(order) == total;
        }

        /// <summary>
        /// At capture, the scope hash is kept only if the old record proves a points-only result
        /// and the native order shows that result. The old reduction is measured against the sum of
        /// the old purchase amounts, and the expected native total is request TotalOriginal −
        /// reduction; for 500 and 80 that is 420.
        /// </summary>
        private static string CapturePointsOnlyTwoPosScope(CheckinRebindIntent intent) {
            if (intent.Parts.Count != 1) return null;
            CheckinRebindPart part = intent.Parts[0];
            IOrder order = PluginContext.Operations.GetOrderById(part.NativeId);
            string scope = PointsOnlyTwoPosScope(intent, part, order, out string reason);
            if (scope != null) {
                // Purchases is non-null here because a non-null scope required the original rows.
                if (!PointsOnlyResult(part.Old, part.Old.order.Purchases.Sum(x => x.Amount), out decimal reduction)) {
                    scope = null;
                    reason = "old-points-proof";
                } else if (!PointsOnlyNativeResult(order, reduction, part.Request.TotalOriginal - reduction)) {
                    scope = null;
                    reason = "old-native-result";
                }
            }
            CheckinCustomerRebind.Trace(intent, "capture", "scope-certificate=" + (scope == null ? "missing" : "ready") +
                " reason=" + (reason ?? "eligible") +
                " fiscalPolicy=" + (part.Request.FiscalCheckBeforePayment ? "enabled" : "disabled"), false);
            if (scope == null) return null;
            // The shape trace distinguishes the added-item certificate from a V1 one in which B
            // reached quantity 2.
            if (reason == "eligible-added") {
                CheckinCustomerRebind.Trace(intent, "capture", "scope-ready shape=ADDED_ITEM_V2", false);
            } else if (part.Request.Purchases.Any(x => x.Quantity == 2m)) {
                CheckinCustomerRebind.Trace(intent, "capture", "scope-ready shape=B_QUANTITY_2", false);
            }
            return scope;
        }

        /// <summary>
        /// Accepts a changed basket for a single points-only part only after the new check-in
        /// exists and the old one is canceled with a receipt, in stage NativeApplyPending or
        /// PublishPending. The stored, new and old records must all prove points-only results that
        /// agree. The native scope must rehash to the captured certificate, the basket must match
        /// numerically, the native result must fit the accepted reduction, and cancel evidence must
        /// exist.
        /// </summary>
        private static bool AllowsPointsOnlyTwoPosEquivalent(CheckinRebindIntent intent, CheckinRebindPart part,
                IOrder order, Order current, out string reason) {
            reason = "scope-evidence";
            if (part.Old?.order?.Purchases == null || part.Request?.Purchases == null ||
                    string.IsNullOrEmpty(part.PointsOnlyTwoPosScopeHash) ||
                    (intent.Stage != "NativeApplyPending" && intent.Stage != "PublishPending") ||
                    !intent.Bound || !intent.Calculated || intent.Points == null || intent.Points.Value < 0 ||
                    !part.Created || !part.Canceled || !part.CancelStarted || part.CancelReceipt == null ||
                    !PointsOnlyMapping(part.Next) || part.Next.orderId != part.NativeId ||
                    part.Next.order.Id == part.Old.order.Id ||
                    part.Next.write != intent.Points.Value ||
                    part.Next.wallet_id != intent.Wallet || part.Next.phone != intent.Phone ||
                    (part.Old.write == decimal.Zero ? intent.Points.Value == 0 : part.Old.write > decimal.Zero && intent.Points.Value > 0))
                return false;
            // The stored record must be the accepted new one: same server order, write, wallet and
            // phone, the same reduction and the same response total.
            SwipData stored = SyleLor.Storage.GetData(part.NativeId);
            if (!PointsOnlyMapping(stored) || stored.orderId != part.NativeId ||
                    stored.order.Id != part.Next.order.Id || stored.write != part.Next.write ||
                    stored.wallet_id != part.Next.wallet_id || stored.phone != part.Next.phone ||
                    !PointsOnlyResult(part.Old, part.Old.order.Purchases.Sum(x => x.Amount), out decimal oldReduction) ||
                    !PointsOnlyResult(part.Next, part.Request.TotalOriginal, out decimal acceptedReduction) ||
                    !PointsOnlyResult(stored, part.Request.TotalOriginal, out decimal currentReduction) ||
                    currentReduction != acceptedReduction || stored.manual_response.total != part.Next.manual_response.total)
                return false;
            reason = "native-route-scope";
            // Recomputing the scope from the current native order and comparing it with the
            // captured hash detects any change in items, routes or metadata since capture.
            if (PointsOnlyTwoPosScope(intent, part, order, out _) != part.PointsOnlyTwoPosScopeHash) return false;
            reason = "numeric-or-structural-basket";
            if (BasketHash(part.Request) != part.BasketHash || !NumericBasketMatches(part.Request, current)) return false;
            reason = "new-native-result";
            if (!PointsOnlyNativeResult(order, acceptedReduction, part.Next.manual_response.total)) return false;
            reason = "cancel-evidence";
            if (CheckinCustomerRebind.CancelEvidence(part) == null) return false;
            reason = null;
            return true;
        }

        /// <summary>
        /// Returns the root itself when no intent or no group reference exists. Otherwise it
        /// returns the group reference only when the intent has no conflict, every part is created,
        /// and the accepted members correspond one-to-one with the parts by native id and new
        /// server order id; anything else is reported as unknown.
        /// </summary>
        internal static Guid ResolveServerGroupRef(Guid root, IEnumerable<SwipData> current) {
            CheckinRebindIntent intent = CheckinRebindJournal.Current.Find(root);
            if (intent?.ServerGroupRef == null) return root;
            SwipData[] acceptedMembers = current.ToArray();
            if (intent.Conflict || acceptedMembers.Length != intent.Parts.Count ||
                    acceptedMembers.Any(x => !intent.Parts.Any(p => p.NativeId == x.orderId && p.Next?.order?.Id == x.order?.Id)) ||
                    intent.Parts.Any(x => !x.Created))
                throw new InvalidOperationException(RebindUnknown);
            return intent.ServerGroupRef.Value;
        }

        /// <summary>
        /// Returns false only when no active intent exists for the root, leaving the notification
        /// to other handlers; every other path counts it as handled. A reset that ends in Protected
        /// or AlreadyRetired needs nothing more.
        /// </summary>
        internal static bool HandleSplitNotification(Guid root, Guid[] children) {
            CheckinRebindJournal journal = CheckinRebindJournal.Current;
            CheckinRebindIntent intent = journal.Find(root);
            if (intent == null || intent.Completed) return false;
            var reset = UnifiedPrepaymentReset.ResetInterruptedRebind(root,
                PluginContext.Operations, "native-split-notification");
            if (reset == UnifiedPrepaymentReset.RebindResetResult.Protected ||
                    reset == UnifiedPrepaymentReset.RebindResetResult.AlreadyRetired) {
                return true;
            }
            // Children that are exactly the captured parts leave the intent untouched; a null list
            // counts as changed membership.
            if (children != null && children.OrderBy(x => x).SequenceEqual(
                    intent.Parts.Select(x => x.NativeId).OrderBy(x => x)))
                return true;
            // The conflict is journalled and the notified children are merged into AffectedIds, so
            // ValidateCurrent later stops with NATIVE_CONFLICT instead of continuing the rebind.
            intent.Conflict = true;
            intent.Stage = "NativeMembershipChanged";
            intent.AffectedIds = intent.AffectedIds.Concat(children ?? Array.Empty<Guid>()).Distinct().ToList();
            journal.Save(intent);
            journal.EnsureMembers(intent);
            CheckinCustomerRebind.Trace(intent, "native-split", "conflict-retained reason=NATIVE_MEMBERS_CHANGED", false);
            return true;
        }

        /// <summary>
        /// One native product row as resolved by the points-only scopes, grouped by point of sale
        /// and product number for the checks and serialized into the scope hash.
        /// </summary>
        private sealed class PointsOnlyNativeRow {
            public Guid ItemId;
            public Guid ProductId;
            public Guid CookingPlaceId;
            public Guid PointOfSaleId;
            public Guid UnitId;
            public string Sku;
            public string PointOfSaleName;
            public string RouteHash;
        }
    }
}
