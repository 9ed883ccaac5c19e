/*
 * Captures and later re-checks, read-only, the evidence that a single-part checkin rebind has been
 * fully published for one native order. CaptureFreshPublished copies the live and financial
 * SwipData once, when the intent first reports every publication flag. TryAllow then runs
 * VerifyPublishedOwnedB, which tests the entry snapshots, current live data, the owned Next
 * projection, the create-attempt receipt, the native order's route and money, and any points
 * receipt against each other. The snapshots, their evidence kind and the last rejection reason are
 * instance state, so capture must precede TryAllow on the same instance. Without a snapshot,
 * verification rejects at the entry-evidence step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Modules.Loyalty;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using static Brarovo.Front.Api.SyleLor.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class CheckinRebindBasketEvidence
    {
        /// <summary>
        /// True only for an intent with exactly one part that carries neither 2POS scope hash; when
        /// false, Matches rejects every later call.
        /// </summary>
        private readonly bool singleOrder;
        /// <summary>
        /// Assigned only when singleOrder holds; together with nativeId it pins this instance to
        /// one intent generation and native order.
        /// </summary>
        private readonly Guid generation;
        private readonly Guid nativeId;
        /// <summary>
        /// Makes capture one-shot per instance, even when the capture itself failed.
        /// </summary>
        private bool freshPublicationAttempted;
        /// <summary>
        /// Deep copy of the live SwipData at capture time; null if capture never ran or threw.
        /// </summary>
        private SwipData activeAtEntry;
        private SwipData financialAtEntry;
        /// <summary>
        /// Names the capture path and is appended to the success reason.
        /// </summary>
        private string evidenceKind;
        /// <summary>
        /// Written by No and by the success path; TryAllow hands it back as the out reason.
        /// </summary>
        private string lastReason;

        internal CheckinRebindBasketEvidence(CheckinRebindIntent intent)
        {
            // A null intent or null Parts makes the comparison false, so singleOrder is false
            // instead of throwing.
            singleOrder = intent?.Parts?.Count == 1 &&
                intent.Parts[0].PointsOnlyTwoPosScopeHash == null &&
                intent.Parts[0].NumericTwoPosNativeScopeHash == null;
            // Leaves generation and nativeId at their defaults; they are never read because
            // Matches checks singleOrder first.
            if (!singleOrder) return;
            generation = intent.Generation;
            nativeId = intent.Parts[0].NativeId;
        }

        private bool Matches(CheckinRebindIntent intent)
        {
            return singleOrder && intent?.Generation == generation &&
                intent.Parts?.Count == 1 && intent.Parts[0].NativeId == nativeId;
        }

        private void Capture(CheckinRebindIntent intent, string kind)
        {
            if (!Matches(intent)) return;
            // Both snapshots come from storage at the same moment so active and financial evidence
            // describe one point in time.
            try
            {
                activeAtEntry = CheckinRebindJournal.Copy(Storage.GetData(nativeId));
                financialAtEntry = CheckinRebindJournal.Copy(Storage.GetFinancialData(nativeId));
                evidenceKind = kind;
            }
            catch
            {
                // Clears all three fields together so a half-taken snapshot (active copied,
                // financial failed) is never kept.
                activeAtEntry = null;
                financialAtEntry = null;
                evidenceKind = null;
            }
        }

        internal void CaptureFreshPublished(CheckinRebindIntent intent)
        {
            // Capture only once the intent is published, native-verified, bound and calculated,
            // and every part is both created and applied.
            if (!Matches(intent) || freshPublicationAttempted || !intent.Published ||
                !intent.NativeVerified || !intent.Bound || !intent.Calculated ||
                intent.Parts.Any(p => !p.Created || !p.Applied)) return;
            // Set before capturing, so a capture that throws still uses up the single attempt and
            // a later call does nothing.
            freshPublicationAttempted = true;
            Capture(intent, "THIS_CONTINUE_FRESH_PUBLISHED");
        }

        private static bool SameTransaction(SwipData data, SwipData saved)
        {
            // Null data or a null order yields false. Beyond the identity fields, the whole order
            // is compared as JSON, so any change to totals or purchases breaks the match.
            return data?.order != null && saved?.order != null && data.orderId == saved.orderId &&
                data.order.Id == saved.order.Id && data.phone == saved.phone &&
                data.wallet_id == saved.wallet_id && data.manual == saved.manual &&
                data.posOrder == saved.posOrder && data.anonimous == saved.anonimous &&
                data.client == saved.client && data.pos == saved.pos &&
                data.single_checkin_positional == saved.single_checkin_positional &&
                data.checkin_modifier_quantity == saved.checkin_modifier_quantity &&
                data.parentOrderId == saved.parentOrderId &&
                data.prebill_root == saved.prebill_root &&
                JToken.DeepEquals(Json(data.order), Json(saved.order));
        }

        private static bool SameAcknowledgedContext(SwipData data, SwipData saved)
        {
            // Adds the acknowledged loyalty layer on top of SameTransaction: both sides need a
            // manual response, and the points written, request id, both hashes and requested
            // points must match, plus a deep-equal response.
            return SameTransaction(data, saved) && data.manual_response != null &&
                saved.manual_response != null && data.write == saved.write &&
                data.loyalty_request_id == saved.loyalty_request_id &&
                data.loyalty_request_hash == saved.loyalty_request_hash &&
                data.loyalty_context_hash == saved.loyalty_context_hash &&
                data.loyalty_requested_points == saved.loyalty_requested_points &&
                JToken.DeepEquals(Json(data.manual_response), Json(saved.manual_response));
        }

        private static LoyaltyReceipt OwnedPointReceipt(SwipData data)
        {
            // Only a snapshot whose written points equal its requested points and that has a
            // request id can own a points receipt.
            if (data?.order == null || string.IsNullOrEmpty(data.loyalty_request_id) ||
                data.loyalty_requested_points == null ||
                data.write != data.loyalty_requested_points.Value) return null;
            try
            {
                // Recomputes the context hash from the resolved send-points and scope, and the
                // request hash from the points. For example, 50 requested points hash the JSON of
                // an object whose points is 50; both stored hashes must equal these.
                var host = new BraratroLoyaltyHost(null, data.checkin_modifier_quantity);
                var receipt = host.ReadReceipt(data.loyalty_request_id);
                var actual = host.Resolve(data.pos, data.order.Id);
                var context = LoyaltyCalculationService.Context(
                    new LoyaltySession(data, actual.SendPoints, actual.Scope));
                var request = AtomicJsonFile.Hash(JsonConvert.SerializeObject(new
                {
                    points = data.loyalty_requested_points.Value
                }));
                // The receipt must be the same attempt, HTTP 200, for this order, carry both
                // recomputed hashes, have a real receipt time at most one minute ahead of now, and
                // hold a result deep-equal to the stored manual response.
                if (receipt == null || receipt.Attempt != data.loyalty_request_id ||
                    receipt.HttpStatus != 200 || receipt.Result?.id != data.order.Id ||
                    receipt.ContextHash != context || data.loyalty_context_hash != context ||
                    receipt.RequestHash != request || data.loyalty_request_hash != request ||
                    receipt.ReceivedUtc == DateTime.MinValue ||
                    receipt.ReceivedUtc > DateTime.UtcNow.AddMinutes(1) ||
                    !JToken.DeepEquals(Json(receipt.Result), Json(data.manual_response)))
                    return null;
                // Any exception from this validation, or from reading or resolving above, is
                // caught and turns into null rather than propagating.
                LoyaltyCalculationValidation.Verify(data.order.Id, data.order.TotalOriginal,
                    data.order.Purchases, receipt.Result, 0m);
                return receipt;
            }
            catch
            {
                return null;
            }
        }

        private static bool ProvenOlderProjection(SwipData data, SwipData next)
        {
            // The older snapshot's response id must name Next's order, and the two must be the
            // same transaction.
            if (!SameTransaction(data, next) || data.manual_response?.id != next.order?.Id)
                return false;
            // Next must be one exact current-context owned projection. If Restore already has
            // that same commit, no older entry context may authorize replaying it.
            if (OwnedPointReceipt(next) == null || OwnedPointReceipt(data) != null)
                return false;
            // The predecessor must have authored nothing: zero points written, a point calculation
            // with zero points as discount, and no unknown-outcome or pending or rejected identity
            // binding.
            if (data.write != 0m || data.manual_response.pointCalcResult == null ||
                data.manual_response.pointCalcResult.pointsAsDiscount != 0d ||
                data.loyalty_outcome_unknown || data.identity_binding_pending ||
                data.identity_binding_rejected)
                return false;
            // With no request id, every other loyalty request field must also be empty for the
            // snapshot to count as a clean predecessor.
            if (string.IsNullOrEmpty(data.loyalty_request_id))
                return string.IsNullOrEmpty(data.loyalty_request_hash) &&
                    string.IsNullOrEmpty(data.loyalty_context_hash) &&
                    data.loyalty_requested_points == null;

            // Unlike OwnedPointReceipt, this read is not wrapped in a try; its exceptions reach
            // TryAllow.
            var host = new BraratroLoyaltyHost(null, data.checkin_modifier_quantity);
            var receipt = host.ReadReceipt(data.loyalty_request_id);
            // A receipt for Next proves Next-time state, not an older predecessor.
            return receipt != null && receipt.Result?.id != null &&
                receipt.Result.id != data.order.Id;
        }

        private static bool EntryMayPrecedeOrEqualNext(SwipData data, SwipData next)
        {
            // Accepts an entry snapshot that either is Next's acknowledged context exactly or is
            // provably older than it.
            return SameAcknowledgedContext(data, next) ||
                ProvenOlderProjection(data, next);
        }

        private static void ValidateEntryMoney(SwipData data)
        {
            // A plugin-owned plain old projection is statically Program.Data-eligible.
            // An older live-entry owned projection may have production-applicable restore
            // state; prove current native money without mutating it.
            var copy = CheckinRebindJournal.Copy(data);
            // Runs on a copy with the three pending flags cleared, so the stored snapshot stays
            // untouched. Only an exception from ValidateOld stops verification; TryAllow reports
            // it as a validation-exception reason.
            copy.single_checkin_discount_pending = false;
            copy.waiter_discount_pending = false;
            copy.split_preparation_pending = false;
            CheckinRebindGroups.ValidateOld(copy, null);
        }

        private bool No(string reason)
        {
            // Lets every check both reject and explain in a single return statement.
            lastReason = reason;
            return false;
        }

        private static JObject Json(object value)
        {
            return JObject.FromObject(value);
        }

        private static void SortRows(JObject value)
        {
            // Orders purchase rows by Id with ordinal comparison, so row order alone never makes
            // two orders compare unequal; a missing or non-array Purchases is left as is.
            if (!(value["Purchases"] is JArray purchases)) return;
            value["Purchases"] = new JArray(purchases.OrderBy(
                x => (string)x["Id"], StringComparer.Ordinal));
        }

        private static bool SameOwnedPayload(
            SmartWallet.Order request, SmartWallet.Order owned, string id)
        {
            // The owned order must carry the expected server id before anything else is compared.
            if (owned?.Id != id) return false;
            var expected = Json(request);
            var actual = Json(owned);
            // This lone value is the current receipt's own MO identity; its body identity
            // is the unique just-cleared server identity checked by the caller.
            actual["Id"] = expected["Id"]?.DeepClone();
            SortRows(expected);
            SortRows(actual);
            return JToken.DeepEquals(expected, actual);
        }

        private static bool SameEffectiveWire(
            CheckinRebindIntent intent, CheckinRebindPart part, SmartWallet.Order current)
        {
            var expected = Json(SingleCheckinCalculationClient.Request(
                part.Request, part.Positional));
            // On first use of the capture-ready v6 plugin, the journal may not have its
            // canonical Next dates yet. Same aggregate totals prove these are Calculate's
            // generated sale eligibility/time, not changed money or membership payload.
            var dated = CheckinRebindJournal.Copy(current);
            // Only these three request-side fields are copied from the saved request; any other
            // difference between current and saved, such as money or rows, still fails the
            // comparison.
            dated.MerchantOrderId = part.Request.MerchantOrderId;
            dated.SaleDate = part.Request.SaleDate;
            dated.parentOrderRef = part.Request.parentOrderRef;
            var actual = Json(SingleCheckinCalculationClient.Request(
                dated, part.Positional));
            SortRows(expected);
            SortRows(actual);
            return JToken.DeepEquals(expected, actual);
        }

        private static bool SameIdentity(SwipData data, CheckinRebindIntent intent, CheckinRebindPart part)
        {
            // A null intent.Points is compared as zero written points. The snapshot must be a
            // manual, POS-bound, non-anonymous, unpaid NEW order with no detach, replica, pending,
            // unknown-outcome or close state.
            return data?.orderId == part.NativeId && data.order?.Id == part.Next?.order?.Id &&
                data.phone == intent.Phone && data.wallet_id == intent.Wallet &&
                data.write == intent.Points.GetValueOrDefault() &&
                !data.cashier_detached && data.manual && data.posOrder && !data.anonimous &&
                data.order.paid == 0m &&
                data.single_checkin_positional == part.Next.single_checkin_positional &&
                data.checkin_modifier_quantity == part.Next.checkin_modifier_quantity &&
                data.parentOrderId == part.Next.parentOrderId &&
                data.prebill_root == part.Next.prebill_root && !data.remote_replica &&
                data.status == OrderStatusEnum.NEW && !data.financial_operation_pending &&
                !data.loyalty_outcome_unknown && !data.identity_binding_pending &&
                !data.identity_binding_rejected && !data.single_checkin_binding_invalid &&
                !data.single_checkin_discount_pending && !data.close_outcome_unknown &&
                !data.close_ack_utc.HasValue;
        }

        private static bool MissingOldOptionalGuard(CheckinRebindPart part)
        {
            // Rebind affects checkin calculation only. Do not apply a new receipt-count or
            // scope-hash prerequisite to native orders whose existing checkin originated
            // before that optional 2POS metadata existed.
            return part.PointsOnlyTwoPosScopeHash == null &&
                part.NumericTwoPosNativeScopeHash == null;
        }

        private bool CurrentRouteCoherent(IOrder native, SmartWallet.Order current, SwipData live)
        {
            // The route prepared for the live POS must name the same merchant, store and cash desk
            // as the current body.
            var prepared = SmartWalletClient.PrepareRoute(live.pos);
            if (prepared.Merchant != current.MerchantId ||
                prepared.Store != current.MerchantStore ||
                prepared.Cash != current.MerchantCash)
                return No("current-effective-body-vs-B-header-route");

            var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(native);
            // A null split answer is treated as a rejection, not as "no split needed".
            if (split == null || split.CheckSplitRequiredResult == CheckSplitRequiredResult.NeedToSplit)
                return No("current-native-order-requires-split");

            // With multi-merchant routing off, the cooking-place checks below are skipped.
            if (!Settings.Default.use_multimerchants) return true;
            var types = new List<ICookingPlaceType>();
            void Add(IProduct product, IEnumerable<IOrderModifierItem> modifiers)
            {
                // A modifier without its own cooking-place type inherits the row product's type
                // unless it is separate. A separate one contributes null and fails the resolution
                // check below. Deleted modifiers and those with zero amount and zero cost are
                // skipped.
                types.Add(product?.CookingPlaceType);
                foreach (var modifier in modifiers.Where(
                    x => !x.Deleted && (x.Amount != 0m || x.Cost != 0m)))
                    types.Add(modifier.Product?.CookingPlaceType ??
                        (modifier.IsSeparate ? null : product?.CookingPlaceType));
            }
            foreach (var row in native.Items.Where(x => !x.Deleted))
            {
                if (row is IOrderProductItem product) Add(product.Product, product.AssignedModifiers);
                else if (row is IOrderCompoundItem compound && compound.PrimaryComponent != null)
                {
                    // The primary component also takes the compound's common modifiers; the
                    // secondary takes only its own.
                    foreach (var component in new[]
                    {
                        compound.PrimaryComponent, compound.SecondaryComponent
                    }.Where(x => x != null))
                        Add(component.Product, component == compound.PrimaryComponent
                            ? component.Modifiers.Concat(compound.CommonModifiers)
                            : component.Modifiers);
                }
                else return No("unsupported-current-native-row");
            }
            // An order with no collected types is rejected, as is any unresolved type.
            if (types.Count == 0 || types.Any(x => x == null))
                return No("current-cooking-unresolved");
            var organizations = types.Select(x => PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(x)).ToArray();
            if (organizations.Any(x => x == null)) return No("current-pos-unresolved");
            // Every type must map to one point of sale. Two cooking places on different points of
            // sale give two distinct ids and reject.
            if (organizations.Select(x => x.Id).Distinct().Count() != 1)
                return No("current-native-order-has-multiple-pos");
            // When the split answer names a point of sale, each resolved one must match it by both
            // id and name.
            if (split.PointOfSale != null && organizations.Any(x =>
                x.Id != split.PointOfSale.Id || x.Name != split.PointOfSale.Name))
                return No("current-SDK-POS-vs-cooking-inconsistent");
            return true;
        }

        private bool VerifyPublishedOwnedB(
            CheckinRebindIntent intent, CheckinRebindPart part,
            IOrder native, SmartWallet.Order current)
        {
            // Cleared so a reason from an earlier call is never reported for this one.
            lastReason = null;
            if (!Matches(intent) || part?.NativeId != nativeId || part.Next?.order?.Id == null)
                return No("not-ready-current-B-context");
            var server = part.Next.order.Id;
            // Only the terminal that owns the intent may pass, and only once every publication
            // flag of the intent and part is set.
            if (intent.Conflict ||
                intent.Owner != PluginContext.Operations.GetHostTerminal().Id ||
                !intent.Published || !intent.NativeVerified || !intent.Bound ||
                !intent.Calculated || !part.Created || !part.Applied)
                return No("not-ready-published-B");

            // Entry evidence legitimately lags. An ordinary Finish after projection restore
            // can leave an older owned live/financial context because the current callback
            // returns before recheckin; the B body and its fresh point receipt are captured
            // later and are verified below. Never author from that entry context.
            var activeEntry = activeAtEntry;
            var financialEntry = financialAtEntry;
            // A null snapshot fails both alternatives, so verification without a prior capture
            // stops here.
            if (!EntryMayPrecedeOrEqualNext(activeEntry, part.Next) ||
                !EntryMayPrecedeOrEqualNext(financialEntry, part.Next))
                return No("current-entry-B-not-owned-ready-or-proven-predecessor");
            ValidateEntryMoney(activeEntry);
            ValidateEntryMoney(financialEntry);

            // Detached, stale or revoked native orders are rejected before any live data is read.
            if (CashierFreedom.IsDetached(part.NativeId) ||
                OrdinaryCheckinReentry.Stale(part.NativeId) ||
                OrdinaryCheckinReentry.Revoked(part.NativeId, server))
                return No("detached-revoked-stale");

            // Live data is read fresh from storage; the snapshots taken at entry are not reused
            // for it.
            var live = Storage.GetData(part.NativeId);
            if (!SameIdentity(live, intent, part) ||
                !SameIdentity(part.Next, intent, part))
                return No("live-or-next-not-current-B");
            if (!SameAcknowledgedContext(live, part.Next))
                return No("live-acknowledged-context-differs-from-owned-Next");
            CheckinRebindGroups.ValidateNative(native);
            CheckinRebindGroups.ValidateOld(live, null);
            // The saved request must still hash to the basket hash recorded for the part.
            if (CheckinRebindGroups.BasketHash(part.Request) != part.BasketHash)
                return No("saved-request-hash");
            // The route hash of the old POS must match, and the live, Next and Old snapshots must
            // all use the same POS.
            if (CheckinRebindGroups.RouteHash(part.Old.pos) != part.RouteHash ||
                live.pos != part.Next.pos || part.Next.pos != part.Old.pos)
                return No("owned-B-route-context");
            if (!MissingOldOptionalGuard(part))
                return No("existing-native-proof-guard");
            // Old and Next must belong to this native order, and the intent must contain a part
            // that maps it to the same server id.
            if (part.Old.orderId != part.NativeId || part.Next.orderId != part.NativeId ||
                !intent.Parts.Any(p => p.NativeId == part.NativeId && p.Next?.order?.Id == server))
                return No("current-part-membership");
            if (part.Request.parentOrderRef != current.parentOrderRef)
                return No("current-group-reference");
            // CurrentRouteCoherent sets its own reason through No, so this returns false without
            // one.
            if (!CurrentRouteCoherent(native, current, live))
                return false;
            if (!SameEffectiveWire(intent, part, current))
                return No("current-effective-wire-body-differs");

            // Native full sum, current original total, saved total and merchant discount must all
            // agree with live data.
            if (native.FullSum != live.full_sum || live.order.TotalOriginal != current.TotalOriginal ||
                live.order.Total != part.Request.Total || live.order.merchantDiscount != part.Request.merchantDiscount)
                return No("current-native-or-B-money");

            var attempts = new CreateAttemptJournal(Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(), "create-attempts-v1"), 2048);
            // The key joins the generation and native id in 32-digit hex without hyphens, so each
            // generation and order pair reads its own create attempt.
            var namespaceId = "rebind:" + intent.Generation.ToString("N") + ":" +
                part.NativeId.ToString("N");
            var receipt = attempts.Read(CreateAttemptJournal.Key(namespaceId));
            // Rebuilds the request that was sent from a copy of the saved one, so its fingerprint
            // hash can be compared with the hash recorded in the attempt.
            var sent = SingleCheckinCalculationClient.Request(
                CheckinRebindJournal.Copy(part.Request), part.Positional);
            // The attempt must have completed with a received response, for this server id,
            // merchant order id, POS and route, and must hold a non-empty payload.
            if (receipt == null || !receipt.Completed || receipt.Observation != "ResponseReceived" ||
                receipt.ServerId != server || receipt.MerchantOrderId != part.Request.MerchantOrderId ||
                receipt.Pos != live.pos || receipt.RouteHash != part.RouteHash ||
                receipt.RequestHash != AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(sent)) ||
                string.IsNullOrEmpty(receipt.ResponsePayload))
                return No("owned-create-receipt");
            if (!SameOwnedPayload(part.Request,
                JsonConvert.DeserializeObject<SmartWallet.Order>(receipt.ResponsePayload), server))
                return No("owned-create-full-payload");

            // The validated native context remains Program.Data-eligible until final Restore.
            if (!EntryMayPrecedeOrEqualNext(activeEntry, part.Next) ||
                !EntryMayPrecedeOrEqualNext(financialEntry, part.Next))
                return No("newer-or-unordered-loyalty-context-before-Restore");
            // The live response must be a server loyalty calculation for this server id with the
            // current original total.
            if (!(live.manual_response is ServerLoyaltyCalculation calculation) ||
                calculation.id != server || calculation.totalOriginal != current.TotalOriginal)
                return No("current-B-calculation");
            LoyaltyCalculationValidation.Verify(server, current.TotalOriginal, current.Purchases, calculation, 0m);
            // A null or non-positive Points skips the points receipt check entirely.
            if (intent.Points > 0)
            {
                // Same hash recomputation as OwnedPointReceipt, but against the live snapshot and
                // the intent's points rather than a stored snapshot.
                var host = new BraratroLoyaltyHost(null, live.checkin_modifier_quantity);
                var context = LoyaltyCalculationService.Context(host.Resolve(live.pos, server));
                var request = AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { points = intent.Points.Value }));
                var points = host.ReadReceipt(live.loyalty_request_id);
                // A fresh receipt is the current Next snapshot; a proven retained owned receipt
                // is instead tied to its predecessor context after Restore intentionally did not
                // replay the points authoring guard.
                if (points == null || points.Attempt != live.loyalty_request_id ||
                    points.HttpStatus != 200 || points.ContextHash != context ||
                    live.loyalty_context_hash != context || points.RequestHash != request ||
                    live.loyalty_request_hash != request ||
                    live.loyalty_requested_points != intent.Points ||
                    points.ReceivedUtc == DateTime.MinValue ||
                    points.ReceivedUtc > DateTime.UtcNow.AddMinutes(1) ||
                    !JToken.DeepEquals(Json(points.Result), Json(calculation)))
                    return No("current-points-receipt");
            }
            // The success reason carries the evidence kind, for example it ends in
            // THIS_CONTINUE_FRESH_PUBLISHED after a fresh capture.
            lastReason = "CURRENT_PUBLISHED_OWNED_B_VERIFIED_READ_ONLY:" + evidenceKind;
            return true;
        }

        internal bool TryAllow(
            CheckinRebindIntent intent, CheckinRebindPart part,
            IOrder native, SmartWallet.Order current, out string reason)
        {
            bool allowed;
            // Any exception in verification becomes a rejection whose reason names the exception
            // type, such as validation-exception:InvalidOperationException.
            try { allowed = VerifyPublishedOwnedB(intent, part, native, current); }
            catch (Exception error)
            {
                lastReason = "validation-exception:" + error.GetType().Name;
                allowed = false;
            }
            // Whichever path ran, the reason returned is the one last recorded in lastReason.
            reason = lastReason;
            return allowed;
        }
    }
}
