/*
 * Keeps an external loyalty calculation tied to exactly what the native order contains. Capture
 * turns the native order into a snapshot of net rows, gross and net totals and foreign discounts,
 * and Schema checks that snapshot's arithmetic. Later steps recompare the live native order
 * (Native), outgoing or returned server orders (Request), loyalty results (Calculation) and
 * applied discounts against the snapshot, and throw InvalidOperationException with the shared
 * Invalid message on any difference. Snapshots live in a per-thread stack of Frame scopes, handed
 * to callers as IDisposable and searched from the innermost frame outward. Once the server
 * acknowledges an order, SaveAck writes the snapshot to disk as a certified OriginAck, and the
 * resume, recovery, rebind, split and prebill paths reload it and compare against it.
 */
namespace Brarovo.Front.Api.SyleLor {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class CheckinExternalNet {
        /// <summary>
        /// Shared no-op scope returned whenever the data is not owned here, so callers can put
        /// every Open* result in a using block without checking for null.
        /// </summary>
        private static readonly IDisposable Empty = new EmptyScope();
        /// <summary>
        /// Top of this thread's frame stack, or null when no scope is open; ThreadStatic means a
        /// scope opened on one thread is invisible to lookups on any other thread.
        /// </summary>
        [ThreadStatic] private static Frame current;

        /// <summary>
        /// One scope level; the constructor pushes it and Dispose pops it. Owner, TryProject and
        /// the resume methods read its collections.
        /// </summary>
        private sealed class Frame : IDisposable {
            internal readonly Frame Previous;
            /// <summary>
            /// Certified snapshots this scope holds, keyed by local order id; IsScoped, SnapshotFor
            /// and BeforeCreate only see entries here.
            /// </summary>
            internal readonly Dictionary<Guid, CheckinExternalNetSnapshot> Snapshots = new Dictionary<Guid, CheckinExternalNetSnapshot>();
            /// <summary>
            /// Order ids claimed without a snapshot yet, so Owner still resolves this frame and
            /// TryProject may capture or restore one later in the same scope.
            /// </summary>
            internal readonly HashSet<Guid> Lazy = new HashSet<Guid>();
            /// <summary>
            /// Storage data seen when BeginButton opened the scope; TryProject and
            /// TryResumeCreateOnly use it, by reference, to restore a record that storage no longer
            /// returns.
            /// </summary>
            internal readonly Dictionary<Guid, SwipData> BeforeReset = new Dictionary<Guid, SwipData>();
            /// <summary>
            /// Candidates TryProject matched from BeforeReset; TryResumeCreateOnly consumes and
            /// removes them after re-verification.
            /// </summary>
            internal readonly Dictionary<Guid, SwipData> ResumeCreate = new Dictionary<Guid, SwipData>();
            /// <summary>
            /// Set only by OpenNavigation when the basket total changed; it makes TryProject
            /// capture a new snapshot instead of reusing the stored one.
            /// </summary>
            internal bool FreshBasket;
            private bool disposed;
            /// <summary>
            /// Creating a Frame pushes it immediately, so every constructed frame must be disposed
            /// or the stack keeps it for the rest of the thread's work.
            /// </summary>
            internal Frame() { Previous = current; current = this; }
            public void Dispose() {
                // A second Dispose is a no-op, so nested using blocks and explicit disposal can
                // overlap.
                if (disposed) return;
                // Only the innermost frame may be closed. With A opened and then B, disposing A
                // throws and leaves B current, so scopes must close in reverse order of opening.
                if (!ReferenceEquals(current, this))
                    throw new InvalidOperationException(Invalid);
                current = Previous;
                disposed = true;
            }
        }
        /// <summary>
        /// Shared cashier-facing text used by almost every mismatch check in this class, so callers
        /// cannot tell rule failures apart by message.
        /// </summary>
        private const string Invalid = "SelnoRen: состав заказа или суммы не совпадают с расчётом лояльности. " +
            "Оплата остановлена; обратитесь в поддержку.";

        /// <summary>
        /// Returns false when the order is outside this mechanism, already past the new and unpaid
        /// state, or still matches its snapshot. Returns true only after the cashier has seen the
        /// exit chooser, whichever choice was made. Only an InvalidOperationException from Owned or
        /// Native leads to the chooser; other exception types propagate.
        /// </summary>
        internal static bool TryOfferNativeMismatchExit(Brarovo.Front.Api.Data.Orders.IOrder native,
            IOperationService operations, Brarovo.Front.Api.UI.IViewManager view) {
            var data = SyleLor.Storage.GetFinancialData(native.Id);
            var snapshot = data?.checkin_external_net;
            // SelnoRen aliases, prebill groups and loyalty operations are intentionally out of scope here.
            if (snapshot == null || Unrelated(data) || !SyleLor.HasCheckinOrigin(data)
                || data.parentOrderId.HasValue || data.prebill_root.HasValue || snapshot.ParentOrderId.HasValue)
                return false;
            // Reloads the order through the operation service so the checks below see its current
            // state rather than the instance the caller passed.
            native = operations.GetOrderById(native.Id);
            // Only a new, unfiscalized order with no prepayment, no nonzero payment and no payment
            // discount can be offered the exit; anything further along is left untouched.
            if (native.Status != Brarovo.Front.Api.Data.Orders.OrderStatus.New
                || native.IsFiscalizedBeforePayment
                || native.FiscalChequeNumbers.Any()
                || native.Payments.Any(x => x.IsPrepay || x.Sum != 0m)
                || native.PaymentDiscounts.Any())
                return false;
            // NoNeed passes, and Required passes only when a point of sale was resolved; any other
            // split result ends with false.
            var split = operations.NeedToSplitOrderBeforePayment(native);
            if (split.CheckSplitRequiredResult != Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult.NoNeed
                && (split.CheckSplitRequiredResult != Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult.Required
                    || split.PointOfSale == null))
                return false;
            // If Owned finds nothing to certify, or Native completes without throwing, the order
            // still matches and no exit is offered.
            try {
                var owned = Owned(data);
                if (owned == null) return false;
                Native(owned, native);
                return false;
            } catch (InvalidOperationException) {
                // The mismatch is only logged here; the user-facing handling follows below.
                Trace(native.Id, "local-exit-choice", "native-proof-mismatch", "false");
            }

            // Index 0 cancels the calculation and detaches the order; any other returned value is
            // treated as going back to the order with no change.
            var choice = view.ShowChooserPopup("SelnoRen — Отменить применение SelnoRen", new[] {
                "Отменить расчёт SelnoRen / продолжить без SelnoRen", "Вернуться к заказу" });
            if (choice == 0) {
                // The snapshot's generation identifies which calculation to exit; the boolean
                // result only chooses the trace text and which of the two popup texts is shown.
                var detached = Host.CashierFreedom.ExitNetCalculation(native.Id, snapshot.Generation, operations);
                Trace(native.Id, "local-exit", detached ? "detached" : "local-recovery-required", "false");
                view.ShowOkPopup("SelnoRen", detached
                    ? "Чек отвязан от SelnoRen. Можно продолжить оплату. Результат операции SelnoRen требует сверки."
                    : "Чек отвязан от SelnoRen. Не удалось полностью убрать скидку SelnoRen: проверьте скидки перед оплатой. "
                        + "Результат операции на сервере требует сверки.");
            } else Trace(native.Id, "local-exit-choice", "cashier-returned-no-change", "false");
            // True tells the caller that the mismatch was handled through the chooser, so its own
            // payment flow should not continue as if nothing happened.
            return true;
        }

        /// <summary>
        /// Opens a scope around one cashier action. The order is claimed lazily, without a
        /// snapshot, and its current storage record is remembered, so TryProject inside the scope
        /// can either capture a snapshot or restore one for a record that disappears from storage
        /// in the meantime.
        /// </summary>
        internal static IDisposable BeginButton(Guid nativeId) {
            // Throws before any frame is pushed, so a rejected call leaves the stack unchanged.
            if (nativeId == Guid.Empty) throw new InvalidOperationException(Invalid);
            var frame = new Frame();
            frame.Lazy.Add(nativeId);
            var data = SyleLor.Storage.GetData(nativeId);
            if (data != null) frame.BeforeReset.Add(nativeId, data);
            return frame;
        }

        /// <summary>
        /// Walks from the innermost frame outward and returns the first frame that has either a
        /// snapshot or a lazy claim for the id. An inner lazy claim therefore hides a snapshot for
        /// the same id held in an outer frame.
        /// </summary>
        private static Frame Owner(Guid id) {
            for (var frame = current; frame != null; frame = frame.Previous)
                if (frame.Snapshots.ContainsKey(id) || frame.Lazy.Contains(id)) return frame;
            return null;
        }

        /// <summary>
        /// True only when the nearest owning frame actually holds a snapshot; a lazy-only claim
        /// gives false even if an outer frame has one.
        /// </summary>
        internal static bool IsScoped(Guid nativeId) {
            var owner = Owner(nativeId);
            return owner != null && owner.Snapshots.ContainsKey(nativeId);
        }

        /// <summary>
        /// Returns a deep copy, so callers such as DeriveSuccessor can set identifiers on the
        /// result without changing the scoped snapshot; returns null when nothing is scoped.
        /// </summary>
        internal static CheckinExternalNetSnapshot SnapshotFor(Guid nativeId) {
            var owner = Owner(nativeId);
            CheckinExternalNetSnapshot value;
            return owner != null && owner.Snapshots.TryGetValue(nativeId, out value)
                ? Copy(value) : null;
        }

        /// <summary>
        /// Pushes a new frame holding a copy of the value keyed by its LocalOrderId, so later
        /// changes to the caller's object do not reach the scope.
        /// </summary>
        private static Frame Open(CheckinExternalNetSnapshot value) {
            var frame = new Frame();
            frame.Snapshots.Add(value.LocalOrderId, Copy(value));
            return frame;
        }

        /// <summary>
        /// Deep copy by a JSON round trip, giving an object graph that shares nothing with the
        /// input; null gives default(T).
        /// </summary>
        private static T Copy<T>(T value) {
            return value == null ? default(T)
                : ReadDecimal<T>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// FloatParseHandling.Decimal makes number tokens read without a typed target, such as the
        /// JObject parses in Bind, come back as decimal rather than double, so an amount like 0.1
        /// keeps its exact value.
        /// </summary>
        private static T ReadDecimal<T>(string text) {
            using (var reader = new JsonTextReader(new StringReader(text)) {
                FloatParseHandling = FloatParseHandling.Decimal }) return JsonSerializer.CreateDefault().Deserialize<T>(reader);
        }

        /// <summary>
        /// One directory per local order under the plugin's data storage, named by the id in N
        /// format (32 hex digits, no hyphens).
        /// </summary>
        private static string DirectoryFor(Guid id) {
            return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "checkin-external-net-v1",
                id.ToString("N"));
        }

        /// <summary>
        /// One file per order and generation, so a later generation from a rebind or split gets its
        /// own file and earlier ones stay on disk; FindAck scans them all.
        /// </summary>
        private static string AckPath(CheckinExternalNetSnapshot value) {
            return Path.Combine(DirectoryFor(value.LocalOrderId), value.Generation.ToString("N") + ".json");
        }

        /// <summary>
        /// Persisted record of a server acknowledgement: a snapshot copy, the hash of the
        /// acknowledged order's fingerprint, the snapshot's certificate and the time it was
        /// written. Readers accept only Version 1.
        /// </summary>
        private sealed class OriginAck {
            public int Version { get; set; } = 1;
            public CheckinExternalNetSnapshot Snapshot { get; set; }
            public string RequestHash { get; set; }
            public string Certificate { get; set; }
            public DateTime ReceivedUtc { get; set; }
        }

        private static string ProofDecimal(decimal value) {
            // G29 drops trailing zeros, so 2.50m and 2.5m both give "2.5" and equal amounts hash
            // alike whatever their decimal scale.
            return value.ToString("G29", CultureInfo.InvariantCulture);
        }

        private static string ProofDecimal(decimal? value) {
            return value == null ? null : ProofDecimal(value.Value);
        }

        /// <summary>
        /// Canonical text of the foreign discounts that does not depend on input order: per-item
        /// sums are sorted by item id, and whole entries are sorted by their own serialized form
        /// using ordinal comparison. Two captures listing the same discounts in different order
        /// therefore produce identical strings.
        /// </summary>
        private static string ForeignHash(IEnumerable<CheckinExternalNetForeign> values) {
            return JsonConvert.SerializeObject(values.Select(x => new {
                x.TypeId, x.IsSelectivelyApplied, x.IsRounding, x.CanApplySelectively,
                x.DiscountByFlexibleSum, DiscountSum = ProofDecimal(x.DiscountSum),
                DiscountSumByOrderItemId = x.DiscountSumByOrderItemId.OrderBy(p => p.Key)
                    .Select(p => new { p.Key, Value = ProofDecimal(p.Value) })
            }).OrderBy(x => JsonConvert.SerializeObject(x), StringComparer.Ordinal).ToArray());
        }

        /// <summary>
        /// Canonical text of the rows, sorted by ItemId. Name is left out, so renaming a product
        /// does not change the hash, while quantities, prices and amounts are compared through
        /// ProofDecimal.
        /// </summary>
        private static string RowsHash(IEnumerable<CheckinExternalNetRow> rows) {
            return JsonConvert.SerializeObject(rows.OrderBy(x => x.ItemId).Select(x => new {
                x.RootItemId, x.ItemId, x.Kind, x.ProductId, x.ParentProductId,
                x.Unit, RawQuantity = ProofDecimal(x.RawQuantity), Quantity = ProofDecimal(x.Quantity),
                GrossPrice = ProofDecimal(x.GrossPrice), GrossAmount = ProofDecimal(x.GrossAmount),
                NetAmount = ProofDecimal(x.NetAmount), Price = ProofDecimal(x.Price),
                ParentQuantity = ProofDecimal(x.ParentQuantity), x.Independent }).ToArray());
        }

        /// <summary>
        /// Hash over identity, totals, routing, server identifiers and the canonical row and
        /// foreign texts. Because MerchantOrderId and ServerId are included, the certificate
        /// changes once BeforeCreate or OriginReceipt fill them in, and that is the value ReadAck
        /// and SaveAck compare.
        /// </summary>
        private static string Certificate(CheckinExternalNetSnapshot value) {
            return Reliability.AtomicJsonFile.Hash(JsonConvert.SerializeObject(new {
                value.Version, value.LocalOrderId, value.Generation, value.ParentOrderId, value.ParentOrderRef,
                Gross = ProofDecimal(value.Gross), Basis = ProofDecimal(value.Basis), value.Pos,
                value.RouteHash, value.MerchantOrderId, value.ServerId,
                Rows = RowsHash(value.Rows), ForeignHash = ForeignHash(value.Foreign) }));
        }

        /// <summary>
        /// Throws unless the snapshot keeps its arithmetic. For example, rows with gross 100 and 50
        /// and net 90 and 50 need Gross 150, Basis 140 and foreign discounts totalling 10. Price
        /// must equal NetAmount / Quantity exactly, ItemIds must be unique, and each row with a
        /// ParentProductId needs a row without a parent, under the same RootItemId, carrying that
        /// ProductId. With acknowledged, it also requires a non-empty Guid MerchantOrderId, a
        /// non-blank ServerId, no ParentOrderRef without a ParentOrderId, and a non-empty Guid
        /// ParentOrderRef when a ParentOrderId is set.
        /// </summary>
        private static void Schema(CheckinExternalNetSnapshot value, bool acknowledged) {
            if (value == null || value.Version != 1 || value.LocalOrderId == Guid.Empty
                || value.Generation == Guid.Empty || value.Gross <= 0m || value.Basis <= 0m
                || value.Basis > value.Gross || value.Rows == null || value.Rows.Count == 0
                || value.Foreign == null || value.Rows.Any(x => x == null || x.ItemId == Guid.Empty
                    || x.RootItemId == Guid.Empty || string.IsNullOrWhiteSpace(x.Kind)
                    || string.IsNullOrWhiteSpace(x.ProductId) || x.Quantity <= 0m || x.RawQuantity <= 0m
                    || x.GrossPrice < 0m || x.GrossAmount < 0m || x.NetAmount < 0m
                    || x.NetAmount > x.GrossAmount || x.Price != x.NetAmount / x.Quantity)
                || value.Rows.Select(x => x.ItemId).Distinct().Count() != value.Rows.Count
                || value.Rows.Sum(x => x.GrossAmount) != value.Gross
                || value.Rows.Sum(x => x.NetAmount) != value.Basis
                || value.Rows.Any(x => !string.IsNullOrEmpty(x.ParentProductId) && !value.Rows.Any(
                    p => p.RootItemId == x.RootItemId && string.IsNullOrEmpty(p.ParentProductId)
                        && p.ProductId == x.ParentProductId))
                || value.Foreign.Any(x => x == null || x.TypeId == Guid.Empty || x.DiscountSum < 0m
                    || x.DiscountSumByOrderItemId == null || x.DiscountSumByOrderItemId.Any(
                        p => p.Key == Guid.Empty || p.Value < 0m)
                    || x.DiscountSumByOrderItemId.Sum(p => p.Value) != x.DiscountSum)
                || value.Foreign.Sum(x => x.DiscountSum) != value.Gross - value.Basis
                || string.IsNullOrEmpty(value.RouteHash)
                || (acknowledged && (!Guid.TryParse(value.MerchantOrderId, out Guid merchantId)
                    || merchantId == Guid.Empty || string.IsNullOrWhiteSpace(value.ServerId)
                    || (value.ParentOrderId == null && !string.IsNullOrEmpty(value.ParentOrderRef))
                    || (value.ParentOrderId != null && (!Guid.TryParse(value.ParentOrderRef, out Guid parentId)
                        || parentId == Guid.Empty)))))
                throw new InvalidOperationException(Invalid);
        }

        /// <summary>
        /// Proves that an acknowledgement file exists for this exact snapshot. When the file is
        /// missing, read is null and the Version test fails, so the method throws. Both the stored
        /// snapshot and the in-memory value must hash to the stored certificate, and ReceivedUtc
        /// may be at most one minute ahead of the current clock.
        /// </summary>
        private static OriginAck ReadAck(CheckinExternalNetSnapshot value) {
            Schema(value, true);
            var read = Reliability.AtomicJsonFile.Read<OriginAck>(AckPath(value), false);
            if (read?.Snapshot != null) Schema(read.Snapshot, true);
            if (read?.Version != 1 || read.Snapshot == null || read.ReceivedUtc == default(DateTime)
                || read.ReceivedUtc > DateTime.UtcNow.AddMinutes(1) || string.IsNullOrEmpty(read.RequestHash)
                || read.Certificate != Certificate(read.Snapshot) || Certificate(value) != read.Certificate)
                throw new InvalidOperationException(Invalid);
            return read;
        }

        /// <summary>
        /// Finds the single acknowledgement among all generations of one order that belongs to a
        /// given server order, optionally narrowed by merchant order id. It returns null when the
        /// directory or a match is missing, and throws on any malformed file or on more than one
        /// match.
        /// </summary>
        private static CheckinExternalNet.OriginAck FindAck(Guid id, string serverId, string merchant = null) {
            var directory = DirectoryFor(id);
            if (!Directory.Exists(directory)) return null;
            OriginAck result = null;
            // Names ending in .json.bak or .json.pending are cut back to their .json base path and
            // deduplicated, so "x.json" and "x.json.bak" give one Read of "x.json".
            foreach (var path in Directory.GetFiles(directory)
                .Where(x => x.EndsWith(".json", StringComparison.Ordinal)
                    || x.EndsWith(".json.bak", StringComparison.Ordinal)
                    || x.EndsWith(".json.pending", StringComparison.Ordinal))
                .Select(x => x.Substring(0, x.IndexOf(".json", StringComparison.Ordinal) + 5)).Distinct().ToArray()) {
                var candidate = Reliability.AtomicJsonFile.Read<OriginAck>(path, false);
                if (candidate?.Snapshot != null) Schema(candidate.Snapshot, true);
                // A single malformed file makes the whole search throw rather than being skipped.
                if (candidate?.Version != 1 || candidate.Snapshot == null
                    || candidate.Certificate != Certificate(candidate.Snapshot))
                    throw new InvalidOperationException(Invalid);
                // Schema requires a non-blank ServerId, so a null serverId matches no file and the
                // search returns null.
                if (candidate.Snapshot.ServerId != serverId) continue;
                if (merchant != null && candidate.Snapshot.MerchantOrderId != merchant) continue;
                // Two acknowledgements for the same server order are ambiguous and rejected.
                if (result != null) throw new InvalidOperationException(Invalid);
                result = candidate;
            }
            return result;
        }

        /// <summary>
        /// Records for which every Owned-based entry point returns null, so those flows never come
        /// under this class's checks.
        /// </summary>
        private static bool Unrelated(SwipData data) {
            return data == null || data.remote_replica || data.anonimous || data.waiter_positional_origin
                || data.waiter_positional_created || SyleLor.UsesWaiterPositional(data)
                || !string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) || data.wallet_qr_sdk_pending;
        }

        /// <summary>
        /// Returns the stored snapshot instance itself, not a copy, after checking it against disk
        /// and storage. It returns null for unrelated data. When storage has no snapshot but an
        /// acknowledgement for the same server order is on disk, it throws instead of returning
        /// null.
        /// </summary>
        private static CheckinExternalNetSnapshot Owned(SwipData data) {
            if (Unrelated(data)) return null;
            if (data.checkin_external_net == null) {
                if (data.order != null && FindAck(data.orderId, data.order.Id, null) != null)
                    throw new InvalidOperationException(Invalid);
                return null;
            }
            var value = data.checkin_external_net;
            // The snapshot must match its acknowledgement file before its fields are compared with
            // the stored order.
            ReadAck(value);
            // RouteHash is recomputed from the stored pos, so a change in routing for that point
            // of sale invalidates an existing snapshot.
            if (value.LocalOrderId != data.orderId || !data.posOrder
                || value.ServerId != data.order?.Id || value.MerchantOrderId != data.order.MerchantOrderId
                || value.Pos != data.pos || value.RouteHash != CheckinRebindGroups.RouteHash(data.pos)
                || value.ParentOrderId != data.parentOrderId
                || (value.ParentOrderRef ?? "") != (data.order.parentOrderRef ?? ""))
                throw new InvalidOperationException(Invalid);
            // The stored server order must still carry the snapshot's rows and Basis.
            Request(value, data.order);
            return value;
        }

        /// <summary>
        /// Re-proves that a stored record describes a freshly created, unbound order with no
        /// loyalty effect whose create response was received. It chains the state checks, a native
        /// admission capture, the acknowledgement, the create-attempt journal entry and the
        /// recorded response; any mismatch throws.
        /// </summary>
        private static CheckinExternalNetSnapshot CreateOnly(SwipData data, Brarovo.Front.Api.Data.Orders.IOrder native) {
            var value = Owned(data) ?? throw new InvalidOperationException(Invalid);
            // Any customer binding, payment, cashback, points, loyalty request, close, prebill,
            // parent or split state disqualifies the record, and the specific message below is
            // thrown.
            if (!NoLoyaltyEffect(data, native) || data.status != OrderStatusEnum.NEW
                || data.identity_binding_pending || data.identity_binding_rejected || data.isBlocked
                || data.client != Guid.Empty || !string.IsNullOrEmpty(data.phone)
                || !string.IsNullOrEmpty(data.wallet_id) || data.balance_response != null
                || !string.IsNullOrEmpty(data.order.CustomerId) || !string.IsNullOrEmpty(data.order.discountCard)
                || data.order.CashBack != 0d || data.order.merchantPoints != 0m || data.order.loyaltyAction != null
                || data.order.cash || !string.IsNullOrEmpty(data.order.paymentProvider)
                || !string.IsNullOrEmpty(data.order.orderId) || data.order.Total != value.Basis
                || data.order.TotalOriginal != value.Basis || !data.checkin_modifier_quantity
                || data.single_checkin_positional || !string.IsNullOrEmpty(data.loyalty_request_id)
                || !string.IsNullOrEmpty(data.loyalty_request_hash) || !string.IsNullOrEmpty(data.loyalty_context_hash)
                || !string.IsNullOrEmpty(data.close_request_id) || data.close_confirmed_amount.HasValue
                || data.prebill_root.HasValue || data.parentOrderId.HasValue || data.multi_merchant_pre_created
                || data.split_parent_snapshot != null || data.split_expected_prepayment.HasValue
                || data.split_transfer_attempted || data.split_server_discount.HasValue
                || data.split_calculation_ready || data.split_preparation_pending || data.waiter_binding_invalid
                || data.waiter_discount_pending || data.waiter_points_prepared
                || data.waiter_points_prepared_amount.HasValue)
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. "
                    + "Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            // Its result is discarded: the capture runs in initial mode only so its status and
            // payment checks throw if the native order has moved past new and unpaid.
            Capture(native, value.Generation, value.ParentOrderId, true);
            Native(value, native);
            var ack = ReadAck(value);
            // The journal key comes from the single-order create scope, so the entry read is the
            // create attempt for this local order.
            var key = Reliability.CreateAttemptJournal.Key(CreateRecovery.SingleScope(data.orderId));
            var journal = new Reliability.CreateAttemptJournal(Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(), "create-attempts-v1"), 2048);
            var attempt = journal.Read(key);
            // The attempt must be complete with a received response timestamped no later than one
            // minute ahead. Its request hash must equal both the acknowledgement's hash and a
            // fresh hash of the stored order's fingerprint, so the stored request is unchanged
            // since it was sent.
            if (attempt?.Completed != true || attempt.Observation != "ResponseReceived"
                || !attempt.CompletedUtc.HasValue || attempt.CompletedUtc.Value > DateTime.UtcNow.AddMinutes(1)
                || attempt.LocalOrderId != data.orderId || attempt.ServerId != value.ServerId
                || attempt.MerchantOrderId != value.MerchantOrderId || attempt.RouteHash != value.RouteHash
                || attempt.Pos != value.Pos || attempt.RequestHash != ack.RequestHash
                || attempt.RequestHash != Reliability.AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(data.order)))
                throw new InvalidOperationException(Invalid);
            // A missing payload is read as the JSON literal null, so response is null and the
            // check below throws.
            var response = ReadDecimal<SmartWallet.Order>(attempt.ResponsePayload ?? "null");
            // The recorded response must be the same server order, still NEW, with nothing paid,
            // closed or discounted and with Total equal to Basis. Its fingerprint hash must also
            // match the acknowledgement.
            if (response == null || response.Id != value.ServerId || response.MerchantOrderId != value.MerchantOrderId
                || (response.parentOrderRef ?? "") != (value.ParentOrderRef ?? "")
                || response.OrderStatus != SmartWallet.OrderStatus.NEW || response.paid != 0m
                || response.closeAmount != 0m || response.swipDiscount != 0m || response.Total != value.Basis
                || !string.IsNullOrEmpty(response.CustomerId) || response.CashBack != 0d
                || response.merchantPoints != 0m || response.loyaltyAction != null
                || Reliability.AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(response)) != ack.RequestHash)
                throw new InvalidOperationException(Invalid);
            Request(value, response);
            return value;
        }

        /// <summary>
        /// Puts a record back into storage after it went missing within a BeginButton scope, but
        /// only after TryProject has queued it in ResumeCreate. The record must still be the exact
        /// object captured at scope start, storage must be empty for the id, and CreateOnly must
        /// certify the same snapshot that the scope holds. Storage is written only after every
        /// check passes.
        /// </summary>
        internal static bool TryResumeCreateOnly(Guid nativeId, SmartWallet.Order currentModel, out SwipData data) {
            data = null;
            var owner = Owner(nativeId);
            SwipData candidate;
            if (owner == null || !owner.ResumeCreate.TryGetValue(nativeId, out candidate)) return false;
            SwipData beforeReset;
            // Present storage data or a different object than BeforeReset throws, so the restore
            // never overwrites or replaces a record.
            if (SyleLor.Storage.GetData(nativeId) != null
                || !owner.BeforeReset.TryGetValue(nativeId, out beforeReset) || !ReferenceEquals(beforeReset, candidate))
                throw new InvalidOperationException(Invalid);

            var restored = CreateOnly(candidate, PluginContext.Operations.GetOrderById(nativeId));
            var certified = SnapshotFor(nativeId);
            // The rebuilt snapshot and the scoped one must have equal certificates, so both
            // describe the same rows, totals and server identity.
            if (Certificate(restored) != Certificate(certified)
                || (currentModel?.parentOrderRef ?? "") != (restored.ParentOrderRef ?? ""))
                throw new InvalidOperationException(Invalid);
            Request(restored, currentModel);
            SyleLor.Storage.AddData(candidate, true);
            SyleLor.Storage.SaveAndSync(nativeId);
            // Removing the candidate makes a second call in the same scope return false.
            owner.ResumeCreate.Remove(nativeId);
            data = candidate;
            Trace(nativeId, "create-resume", "same-acknowledged-unbound-mapping", "false");
            return true;
        }

        /// <summary>
        /// Supplies the certified purchases for one root item from the innermost frame whose
        /// snapshots contain that root. Two snapshots in the same frame containing it throw as
        /// ambiguous, and outer frames are searched only when inner ones have none.
        /// </summary>
        internal static bool TryRowsForRoot(Brarovo.Front.Api.Data.Orders.IOrderRootItem root,
            out List<SmartWallet.Purchase> rows) {
            rows = null;
            for (var frame = current; frame != null; frame = frame.Previous) {
                var owners = frame.Snapshots.Values.Where(x => x.Rows.Any(r => r.RootItemId == root.Id)).ToArray();
                if (owners.Length == 0) continue;
                if (owners.Length != 1) throw new InvalidOperationException(Invalid);
                rows = owners[0].Rows.Where(x => x.RootItemId == root.Id).Select(Purchase).ToList();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when the order has no scoped snapshot; null data maps to Guid.Empty, which
        /// BeginButton and Schema never admit. The stored snapshot is preferred and the scoped copy
        /// is used only when the data is not owned. Both the native order and the request must
        /// match the chosen snapshot.
        /// </summary>
        internal static bool TryVerifyRequest(SmartWallet.Order model, SwipData data) {
            if (!IsScoped(data?.orderId ?? Guid.Empty)) return false;
            var value = Owned(data) ?? SnapshotFor(data.orderId) ?? throw new InvalidOperationException(Invalid);
            Native(value, PluginContext.Operations.GetOrderById(data.orderId));
            Request(value, model);
            return true;
        }

        /// <summary>
        /// Does nothing unless the nearest owning frame holds a snapshot. Otherwise it checks the
        /// create request and writes MerchantOrderId and a fresh RouteHash into that scoped
        /// snapshot itself, not a copy, which OriginReceipt and SaveAck need before they can pass
        /// the acknowledged Schema.
        /// </summary>
        internal static void BeforeCreate(Guid nativeId, SmartWallet.Order request) {
            var owner = Owner(nativeId);
            CheckinExternalNetSnapshot value;
            if (owner == null || !owner.Snapshots.TryGetValue(nativeId, out value)) return;
            Request(value, request);
            Guid requested;
            if (!Guid.TryParse(request.MerchantOrderId, out requested) || requested == Guid.Empty
                || (request.parentOrderRef ?? "") != (value.ParentOrderRef ?? ""))
                throw new InvalidOperationException(Invalid);
            value.MerchantOrderId = request.MerchantOrderId;
            value.RouteHash = CheckinRebindGroups.RouteHash(value.Pos);
        }

        /// <summary>
        /// The receipt string is produced before any check and is returned unchanged whenever
        /// nothing is scoped. When a snapshot is scoped, the acknowledgement must keep the
        /// requested merchant id and an unpaid, undiscounted NEW state with Total equal to Basis.
        /// Its server id is then stored and the acknowledgement is persisted; any mismatch throws
        /// and no receipt is returned.
        /// </summary>
        internal static string OriginReceipt(Guid nativeId, SmartWallet.Order acknowledged) {
            var receipt = JsonConvert.SerializeObject(acknowledged);
            var owner = Owner(nativeId);
            CheckinExternalNetSnapshot value;
            if (owner == null || !owner.Snapshots.TryGetValue(nativeId, out value)) return receipt;
            Request(value, acknowledged);
            if (acknowledged.MerchantOrderId != value.MerchantOrderId || string.IsNullOrWhiteSpace(acknowledged.Id)
                || (acknowledged.parentOrderRef ?? "") != (value.ParentOrderRef ?? "")
                || acknowledged.OrderStatus != SmartWallet.OrderStatus.NEW || acknowledged.paid != 0m
                || acknowledged.swipDiscount != 0m || acknowledged.closeAmount != 0m
                || acknowledged.Total != value.Basis)
                throw new InvalidOperationException(Invalid);
            value.ServerId = acknowledged.Id;
            SaveAck(value, Reliability.AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(acknowledged)));
            return receipt;
        }

        /// <summary>
        /// Write-once per order and generation. An existing file must carry the same certificate
        /// and request hash, otherwise the call throws. An identical repeat returns without
        /// rewriting, so a retried acknowledgement has no further effect.
        /// </summary>
        private static void SaveAck(CheckinExternalNetSnapshot value, string requestHash) {
            // The acknowledged Schema requires MerchantOrderId and ServerId to be set before the
            // first write.
            Schema(value, true);
            var existing = Reliability.AtomicJsonFile.Read<OriginAck>(AckPath(value), false);
            if (existing != null) {
                if (existing.Certificate != Certificate(value) || existing.RequestHash != requestHash)
                    throw new InvalidOperationException(Invalid);
                return;
            }
            Reliability.AtomicJsonFile.Write(AckPath(value), new OriginAck {
                Snapshot = Copy(value), RequestHash = requestHash, Certificate = Certificate(value),
                ReceivedUtc = DateTime.UtcNow });
            Trace(value.LocalOrderId, "origin-ack", "persisted-create-evidence", "true");
        }

        /// <summary>
        /// Opens a scope holding the stored snapshot after confirming the native order still
        /// matches it; the stage text is used only for the trace.
        /// </summary>
        internal static IDisposable OpenContinuation(SwipData data, string stage) {
            var value = Owned(data);
            if (value == null) return Empty;
            Native(value, PluginContext.Operations.GetOrderById(data.orderId));
            Trace(data.orderId, stage, "certified-continuation", "false");
            return Open(value);
        }

        /// <summary>
        /// If the native FullSum still equals the certified Gross, the order is verified and its
        /// snapshot scoped. If the total changed, for example certified 1500 and now 1700, a new
        /// basket is allowed only for an unpaid, unfiscalized NEW order with no pending or unknown
        /// outcome. It then opens a FreshBasket frame so TryProject captures a new generation.
        /// </summary>
        internal static IDisposable OpenNavigation(SwipData data, Brarovo.Front.Api.Data.Orders.IOrder native) {
            var value = Owned(data);
            if (value == null) return Empty;
            // Only FullSum decides between the two paths; an equal FullSum with other differences
            // makes Native throw instead of opening a fresh basket.
            if (native.FullSum == value.Gross) {
                Native(value, native);
                return Open(value);
            }
            if (data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown
                || data.identity_binding_pending || data.status != OrderStatusEnum.NEW
                || data.close_ack_utc.HasValue || data.order.paid != 0m
                || native.IsFiscalizedBeforePayment
                || native.FiscalChequeNumbers.Any()
                || native.Payments.Any(x => x.IsPrepay || x.Sum != 0m)
                || native.PaymentDiscounts.Any())
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. "
                    + "Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var frame = new Frame();
            frame.FreshBasket = true;
            frame.Lazy.Add(native.Id);
            Trace(native.Id, "navigation", "fresh-native-basket", "false");
            return frame;
        }

        /// <summary>
        /// True only when neither the server order nor the native order shows any loyalty effect.
        /// That means a NEW server order with nothing paid, closed, discounted or written off, no
        /// manual calculation, no pending or unknown outcome, and a native order with no own-type
        /// discount and no payment of the own discount or bonus types. When SyleLor.DiscountType is
        /// null, no applied discount counts as own.
        /// </summary>
        private static bool NoLoyaltyEffect(SwipData data, Brarovo.Front.Api.Data.Orders.IOrder native) {
            var ownId = SyleLor.DiscountType?.Id;
            return data.order != null && data.order.OrderStatus == SmartWallet.OrderStatus.NEW
                && data.order.paid == 0m && data.order.closeAmount == 0m && data.order.swipDiscount == 0m
                && !data.manual && data.manual_response == null && data.write == 0m
                && !data.loyalty_requested_points.HasValue && !data.single_checkin_binding_invalid
                && !data.single_checkin_discount_pending && !data.financial_operation_pending
                && !data.close_outcome_unknown && !data.close_ack_utc.HasValue && !data.loyalty_outcome_unknown
                && data.status != OrderStatusEnum.PAID && data.status != OrderStatusEnum.CANCELED
                && !native.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id == ownId)
                && !native.Payments.Any(x => x.Type.Id == SyleLor.Discount?.Id
                    || x.Type.Id == SyleLor.Bonus?.Id);
        }

        /// <summary>
        /// Returns false for data not owned here. It throws when the native order no longer matches
        /// the snapshot, and otherwise reports NoLoyaltyEffect.
        /// </summary>
        internal static bool OrdinaryCashWithoutLoyalty(SwipData data, Brarovo.Front.Api.Data.Orders.IOrder native) {
            var value = Owned(data);
            if (value == null) return false;
            Native(value, native);
            return NoLoyaltyEffect(data, native);
        }

        /// <summary>
        /// Checks a server order against the snapshot: same number of purchases, unique ids,
        /// TotalOriginal and purchase amounts summing to Basis, and no merchant discount. For each
        /// row there must be one purchase whose id parses to the row's ItemId, with the same
        /// product, parent product, quantity, net amount and net price. Purchase order is ignored,
        /// and a null and an empty parent id compare equal.
        /// </summary>
        private static void Request(CheckinExternalNetSnapshot value, SmartWallet.Order order) {
            Schema(value, false);
            if (order?.Purchases == null || order.Purchases.Count != value.Rows.Count
                || order.TotalOriginal != value.Basis || order.merchantDiscount != 0m
                || order.Purchases.Any(x => x == null)
                || order.Purchases.Select(x => x.Id).Distinct().Count() != value.Rows.Count
                || order.Purchases.Sum(x => x.Amount) != value.Basis)
                throw new InvalidOperationException(Invalid);
            foreach (var row in value.Rows) {
                var purchase = order.Purchases.SingleOrDefault(x => Guid.TryParse(x.Id, out Guid itemId)
                    && itemId == row.ItemId);
                if (purchase == null || purchase.ProductId != row.ProductId
                    || (purchase.parentId ?? "") != (row.ParentProductId ?? "")
                    || purchase.Quantity != row.Quantity || purchase.Amount != row.NetAmount
                    || purchase.Price != row.Price || purchase.Quantity <= 0m || purchase.Amount < 0m
                    || purchase.Price < 0m)
                    throw new InvalidOperationException(Invalid);
            }
        }

        /// <summary>
        /// Recaptures the live native order under the snapshot's generation and parent, then
        /// compares totals, routing and the canonical row and foreign texts. Server identifiers and
        /// ParentOrderRef are not part of this comparison.
        /// </summary>
        private static void Native(CheckinExternalNetSnapshot value, Brarovo.Front.Api.Data.Orders.IOrder native) {
            var recomputed = Capture(native, value.Generation, value.ParentOrderId, false);
            if (recomputed.Gross != value.Gross || recomputed.Basis != value.Basis
                || recomputed.Pos != value.Pos || recomputed.RouteHash != value.RouteHash
                || RowsHash(recomputed.Rows) != RowsHash(value.Rows)
                || ForeignHash(recomputed.Foreign) != ForeignHash(value.Foreign))
                throw new InvalidOperationException(Invalid);
        }

        /// <summary>
        /// Rewrites the outgoing model so the server sees net rows, with foreign discounts already
        /// taken off. It returns false when no frame owns the order, or when a non-POS order has
        /// neither a scoped snapshot nor a fresh basket. Otherwise the snapshot used comes from the
        /// frame, from a BeforeReset restore, from storage, or from a new capture, tried in that
        /// order.
        /// </summary>
        internal static bool TryProject(Brarovo.Front.Api.Data.Orders.IOrder native,
                                        SmartWallet.Order model, bool isPosOrder) {
            if (native == null) return false;
            var scope = Owner(native.Id);
            if (scope == null) return false;
            if (!isPosOrder && !scope.Snapshots.ContainsKey(native.Id) && !scope.FreshBasket) return false;
            CheckinExternalNetSnapshot value;
            if (!scope.Snapshots.TryGetValue(native.Id, out value)) {
                var data = SyleLor.Storage.GetData(native.Id);
                // Records belonging to other flows keep the caller's model untouched.
                if (data != null && Unrelated(data)) return false;
                SwipData candidate;
                // Storage lost the record inside a BeginButton scope: the remembered candidate is
                // re-proved through CreateOnly and queued for TryResumeCreateOnly. A later call in
                // the same frame finds the snapshot stored at 506 and skips this branch.
                if (data == null && isPosOrder && scope.BeforeReset.TryGetValue(native.Id, out candidate)
                    && !Unrelated(candidate) && Owned(candidate) != null) {
                    value = Copy(CreateOnly(candidate, native));
                    scope.ResumeCreate.Add(native.Id, candidate);
                }
                // Owned(null) returns null, so a missing record falls through to a new capture.
                var certified = Owned(data);
                if (value == null && certified != null && !scope.FreshBasket) {
                    value = Copy(certified);
                    Native(value, native);
                } else if (value == null) {
                    // A new capture happens only when the setting allows external discounts, the
                    // order has a nonzero ResultSum, and at least one positive discount of another
                    // type is applied; otherwise the model is left as the caller built it.
                    if (Properties.Settings.Default.block_external_discount) return false;
                    var ownId = SyleLor.DiscountType?.Id;
                    if (native.ResultSum == 0m || !native.AppliedDiscounts
                        .Any(x => x.Discount.DiscountType.Id != ownId && x.DiscountSum > 0m))
                        return false;
                    // A new random generation separates this capture from any earlier certified
                    // one for the same order.
                    value = Capture(native, Guid.NewGuid(), data?.parentOrderId, true);
                }
                // Stored in the frame so later TryProject, BeforeCreate and OriginReceipt calls in
                // this scope use the same snapshot.
                scope.Snapshots[native.Id] = value;
                Trace(native.Id, "capture", "certified-native", "false");
            } else Native(value, native);
            // Both totals are set to Basis and the merchant discount to zero, which is exactly the
            // shape Request demands later.
            model.Purchases = value.Rows.Select(Purchase).ToList();
            model.TotalOriginal = value.Basis;
            model.Total = value.Basis;
            model.merchantDiscount = 0m;
            return true;
        }

        /// <summary>
        /// Null unless multi-merchant mode is on; otherwise the point-of-sale name from the split
        /// check, which may itself be null.
        /// </summary>
        private static string NativePos(Brarovo.Front.Api.Data.Orders.IOrder native) {
            if (!Properties.Settings.Default.use_multimerchants) return null;
            var result = PluginContext.Operations.NeedToSplitOrderBeforePayment(native);
            return result.PointOfSale?.Name;
        }

        /// <summary>
        /// Builds a snapshot from the native order. Amounts of the own discount type are collected
        /// per item and added back to row net amounts, while every other discount is recorded in
        /// Foreign, so Basis reflects foreign discounts only. With initial, an order that is not
        /// new and unpaid is rejected with the specific message.
        /// </summary>
        private static CheckinExternalNetSnapshot Capture(Brarovo.Front.Api.Data.Orders.IOrder native,
            Guid generation, Guid? parent, bool initial) {
            if (native == null || native.Id == Guid.Empty || native.FullSum <= 0m || native.ResultSum < 0m)
                throw new InvalidOperationException(Invalid);
            if (initial && (native.Status != Brarovo.Front.Api.Data.Orders.OrderStatus.New
                || native.IsFiscalizedBeforePayment
                || native.FiscalChequeNumbers.Any()
                || native.Payments.Any(x => x.IsPrepay || x.Sum != 0m)
                || native.PaymentDiscounts.Any()))
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. "
                    + "Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");

            var own = SyleLor.DiscountType?.Id;
            var foreignValues = new Dictionary<Guid, decimal>();
            var foreign = new List<CheckinExternalNetForeign>();
            // Each applied discount must carry a type, non-negative amounts and per-item amounts
            // summing to its total, or the capture throws.
            foreach (var applied in native.AppliedDiscounts) {
                var discountType = applied.Discount?.DiscountType;
                var values = applied.DiscountSumByOrderItemId;
                if (discountType == null || discountType.Id == Guid.Empty || values == null
                    || applied.DiscountSum < 0m || values.Any(x => x.Key == Guid.Empty || x.Value < 0m)
                    || values.Sum(x => x.Value) != applied.DiscountSum)
                    throw new InvalidOperationException(Invalid);
                var id = discountType.Id;
                if (id == own) {
                    foreach (var item in values) {
                        decimal existing;
                        // Several own-type discounts on the same item add up; for example 5 and 3
                        // give 8.
                        foreignValues.TryGetValue(item.Key, out existing);
                        foreignValues[item.Key] = existing + item.Value;
                    }
                } else foreign.Add(new CheckinExternalNetForeign {
                    TypeId = discountType.Id,
                    IsSelectivelyApplied = applied.Discount.IsSelectivelyApplied,
                    IsRounding = applied.IsRounding,
                    CanApplySelectively = discountType.CanApplySelectively,
                    DiscountByFlexibleSum = discountType.DiscountByFlexibleSum,
                    DiscountSum = applied.DiscountSum,
                    DiscountSumByOrderItemId = values.ToDictionary(x => x.Key, x => x.Value) });
            }

            var rows = new List<CheckinExternalNetRow>();
            var nativeIds = new HashSet<Guid>();
            // Deleted root items are skipped. Every kept root id is registered so foreign
            // discounts placed on the root itself stay admissible.
            foreach (var root in native.Items.Where(x => !x.Deleted)) {
                nativeIds.Add(root.Id);
                switch (root) {
                    case Brarovo.Front.Api.Data.Orders.IOrderProductItem product:
                        Add(rows, foreignValues, product.Id, product.Id, "product",
                            product.Product.Number, null, product.Product.Name, product.Product.MeasuringUnit.Name,
                            product.Amount, product.Amount, product.Price, product.Cost, product.ResultSum,
                            null, null);
                        foreach (var m in product.AssignedModifiers.Where(x => !x.Deleted))
                            Modifier(rows, foreignValues, nativeIds, product.Id, product.Product.Number, product.Amount, m);
                        break;
                    // A compound item becomes one row per component, each with the compound's
                    // amount as quantity and the compound id as root.
                    case Brarovo.Front.Api.Data.Orders.IOrderCompoundItem compound: {
                        if (compound.PrimaryComponent == null || compound.Amount <= 0m)
                            throw new InvalidOperationException("SelnoRen: составное блюдо нельзя однозначно передать "
                                + "в расчёт лояльности. Обратитесь в поддержку; оплата остановлена.");
                        var common = compound.CommonModifiers.Where(x => !x.Deleted && (x.Amount != 0m || x.Cost != 0m)).ToArray();
                        // Common modifiers with nonzero amount or cost can only be attributed when
                        // there is no secondary component; with one, the item is rejected.
                        if (compound.SecondaryComponent != null && common.Length > 0)
                            throw new InvalidOperationException("SelnoRen: составное блюдо нельзя однозначно передать "
                                + "в расчёт лояльности. Обратитесь в поддержку; оплата остановлена.");
                        foreach (var component in new[] { compound.PrimaryComponent,
                            compound.SecondaryComponent }.Where(x => x != null)) {
                            nativeIds.Add(component.Id);
                            Add(rows, foreignValues, compound.Id, component.Id, "component",
                                component.Product.Number, null, component.Product.Name,
                                component.Product.MeasuringUnit.Name, compound.Amount, compound.Amount,
                                component.Price, component.Cost, component.ResultSum,
                                compound.Amount, null);
                            var modifiers = component.Modifiers.Where(x => !x.Deleted);
                            // Common modifiers are attached to the primary component only, so each
                            // is counted once.
                            if (component == compound.PrimaryComponent) modifiers = modifiers.Concat(common);
                            foreach (var modifier in modifiers)
                                Modifier(rows, foreignValues, nativeIds, compound.Id, component.Product.Number,
                                    compound.Amount, modifier);
                        }
                        break;
                    }
                    // Any other item kind cannot be represented and stops the capture.
                    default: throw new InvalidOperationException(Invalid);
                }
            }
            // Foreign discounts may sit on any registered native id, including roots and free
            // modifiers, but own-type discounts must land on an actual row. For example, an own
            // discount on a compound root id, which has no row, is rejected.
            if (foreign.Any(x => x.DiscountSumByOrderItemId.Keys.Any(id => !nativeIds.Contains(id)))
                || foreignValues.Keys.Any(id => !rows.Any(x => x.ItemId == id)))
                throw new InvalidOperationException(Invalid);
            var pos = NativePos(native);
            // Basis comes from LoyaltyCalculationBase rather than from the rows, so the Schema
            // call below throws whenever the two disagree.
            var value = new CheckinExternalNetSnapshot {
                LocalOrderId = native.Id, Generation = generation, ParentOrderId = parent,
                ParentOrderRef = parent == null ? null : parent.ToString(), Gross = native.FullSum,
                Basis = SyleLor.LoyaltyCalculationBase(native), Pos = pos,
                RouteHash = CheckinRebindGroups.RouteHash(pos),
                Rows = rows, Foreign = foreign };
            Schema(value, false);
            return value;
        }

        /// <summary>
        /// Adds one row with its net amount taken as the item's ResultSum plus the own discount
        /// recorded for it. For example, ResultSum 150 with an own discount of 30 gives NetAmount
        /// 180, and with quantity 2 a Price of 90. Net must stay between 0 and the gross cost.
        /// </summary>
        private static void Add(List<CheckinExternalNetRow> rows, Dictionary<Guid, decimal> own,
            Guid root, Guid id, string kind, string sku, string parent, string name, string unit,
            decimal raw, decimal quantity, decimal price, decimal gross, decimal result,
            decimal? parentQuantity, bool? independent) {
            if (id == Guid.Empty || root == Guid.Empty || string.IsNullOrWhiteSpace(sku) ||
                quantity <= 0m || raw <= 0m || price < 0m || gross < 0m || result < 0m)
                throw new InvalidOperationException(Invalid);
            decimal removed;
            // Items without an own discount leave removed at 0.
            own.TryGetValue(id, out removed);
            var net = result + removed;
            if (net < 0m || net > gross) throw new InvalidOperationException(Invalid);
            rows.Add(new CheckinExternalNetRow {
                RootItemId = root, ItemId = id, Kind = kind, ProductId = sku,
                ParentProductId = parent, Name = name, Unit = unit, RawQuantity = raw,
                Quantity = quantity, GrossPrice = price, GrossAmount = gross, NetAmount = net, Price = net / quantity,
                ParentQuantity = parentQuantity, Independent = independent });
        }

        /// <summary>
        /// Adds a modifier row under its root, with parent product and parent quantity. Its id is
        /// registered even when it is skipped for being free, so a foreign discount on a free
        /// modifier stays admissible.
        /// </summary>
        private static void Modifier(List<CheckinExternalNetRow> rows, Dictionary<Guid, decimal> own,
            HashSet<Guid> nativeIds, Guid root, string parentSku, decimal parentQuantity,
            Brarovo.Front.Api.Data.Orders.IOrderModifierItem modifier) {
            nativeIds.Add(modifier.Id);
            if (modifier.Amount == 0m && modifier.Cost == 0m) return;
            // Dependent modifiers scale by the parent quantity unless the cost shows the amount is
            // already total. With price 10, amount 2 and parent quantity 3, a cost of 60 gives
            // quantity 6, while a cost of 20 falls back to quantity 2.
            var quantity = modifier.Amount * (modifier.AmountIndependentOfParentAmount ? 1m : parentQuantity);
            if (!modifier.AmountIndependentOfParentAmount && modifier.Price * quantity != modifier.Cost &&
                modifier.Price * modifier.Amount == modifier.Cost) quantity = modifier.Amount;
            // Price times quantity must reproduce the cost exactly, and a priced modifier must be
            // payable in full.
            if (modifier.Price * quantity != modifier.Cost || modifier.PayableAmount < 0m
                || modifier.PayableAmount > modifier.Amount
                || (modifier.Price > 0m && modifier.PayableAmount != modifier.Amount))
                throw new InvalidOperationException(Invalid);
            Add(rows, own, root, modifier.Id, "modifier", modifier.Product.Number, parentSku,
                modifier.Product.Name, modifier.Product.MeasuringUnit.Name, modifier.Amount,
                quantity, modifier.Price, modifier.Cost, modifier.ResultSum, parentQuantity,
                modifier.AmountIndependentOfParentAmount);
        }

        /// <summary>
        /// Maps a row to a server purchase carrying the net amount and net unit price; GrossPrice
        /// and GrossAmount are not sent.
        /// </summary>
        private static SmartWallet.Purchase Purchase(CheckinExternalNetRow row) {
            return new SmartWallet.Purchase { Id = row.ItemId.ToString(), ProductId = row.ProductId,
                parentId = row.ParentProductId, Name = row.Name, unit = row.Unit, Quantity = row.Quantity,
                Amount = row.NetAmount, Price = row.Price };
        }

        /// <summary>
        /// Checks that the loyalty effect in the native order matches the certified calculation.
        /// With no effect at all it passes. Otherwise a verified manual calculation with no pending
        /// flags is required, own discounts must total the verified discount on snapshot rows only,
        /// and the realized total must equal the response total.
        /// </summary>
        private static void Applied(CheckinExternalNetSnapshot value, SwipData data,
            Brarovo.Front.Api.Data.Orders.IOrder native) {
            Native(value, native);
            if (NoLoyaltyEffect(data, native)) return;
            if (!data.manual || data.identity_binding_pending || data.single_checkin_binding_invalid
                || data.single_checkin_discount_pending || data.financial_operation_pending
                || data.close_outcome_unknown || data.loyalty_outcome_unknown
                || !(data.manual_response is ServerLoyaltyCalculation response))
                throw new InvalidOperationException(Invalid);
            Calculation(value, data.order, response);
            var own = OwnMap(native);
            var sum = own.Values.Sum();
            if (sum != response.VerifiedDiscount() || SyleLor.RealizedTotal(native) != response.total
                || own.Keys.Any(id => !value.Rows.Any(x => x.ItemId == id)))
                throw new InvalidOperationException(Invalid);
            // For multi-check or prebill calculations, each row's own discount must equal its line
            // discount, with missing rows counted as 0. Single throws the same exception type when
            // a row has no line or more than one.
            if (response.multiCheckCalculation || data.prebill_root != null) {
                if (response.lineDiscounts.Sum(x => x.Discount) != sum)
                    throw new InvalidOperationException(Invalid);
                foreach (var row in value.Rows) {
                    decimal actual;
                    own.TryGetValue(row.ItemId, out actual);
                    if (actual != response.lineDiscounts.Single(x => x.ItemId == row.ItemId).Discount)
                        throw new InvalidOperationException(Invalid);
                }
            }
        }

        /// <summary>
        /// Returns false when the data is not owned here. A mismatch is traced and rethrown as
        /// OperationCanceledException with the original as inner exception. An
        /// InvalidOperationException from Owned itself passes through unchanged.
        /// </summary>
        internal static bool ValidateApplied(Brarovo.Front.Api.Data.Orders.IOrder native,
                                             SwipData data, string stage) {
            var value = Owned(data);
            if (value == null) return false;
            try { Applied(value, data, native); }
            catch (InvalidOperationException error) {
                Trace(native.Id, stage, "reject-native-effect", "false");
                throw new OperationCanceledException(Invalid, error);
            }
            Trace(native.Id, stage, "verified-native-effect", "false");
            return true;
        }

        /// <summary>
        /// Applies the certified loyalty discount to the native order and verifies the stored
        /// result. The pending flag is saved first and cleared only after every check passes, so an
        /// exception anywhere in between leaves it set. Returns false only when the data is not
        /// owned here.
        /// </summary>
        internal static bool TryApplyDiscount(Brarovo.Front.Api.Data.Orders.IOrder native,
                                              IOperationService operations, SwipData data) {
            var value = Owned(data);
            if (value == null) return false;
            Native(value, native);
            if (!data.manual || data.identity_binding_pending || data.financial_operation_pending
                || data.close_outcome_unknown || data.loyalty_outcome_unknown || data.single_checkin_binding_invalid
                || !(data.manual_response is ServerLoyaltyCalculation response))
                throw new InvalidOperationException(Invalid);
            Calculation(value, data.order, response);
            var discount = response.VerifiedDiscount();
            List<(Guid ItemId, decimal Discount)> positions = null;
            // Multi-check or prebill discounts must be distributed per line, with lines summing to
            // the total and each amount in whole cents; 12.345 is rejected. The own discount type
            // must then allow selective, flexible-sum application.
            if (response.multiCheckCalculation || data.prebill_root != null) {
                if (response.lineDiscounts.Sum(x => x.Discount) != discount
                    || response.lineDiscounts.Any(x => decimal.Round(x.Discount, 2) != x.Discount))
                    throw new InvalidOperationException(Invalid);
                positions = response.lineDiscounts.Select(x => (x.ItemId, x.Discount)).ToList();
                if (discount > 0m && (SyleLor.DiscountType?.CanApplySelectively != true
                    || !SyleLor.DiscountType.DiscountByFlexibleSum))
                    throw new InvalidOperationException("SelnoRen: для общего пречека разрешите применение скидки SelnoRen "
                        + "к отдельным позициям в настройках braratro.");
            }
            data.single_checkin_discount_pending = true;
            SyleLor.Storage.SaveAndSync(data.orderId);
            // Redistributes only when the own total already equals the target but at least one
            // line differs; zero-discount lines are left out of the selective change. The order is
            // reloaded afterwards so SetDiscount sees the edited state.
            if (positions != null && OwnMap(native).Values.Sum() == discount && positions.Any(x => {
                    return !OwnMap(native).TryGetValue(x.ItemId, out decimal existing)
                        ? x.Discount != 0m : existing != x.Discount;
                })) {
                if (native.Status != Brarovo.Front.Api.Data.Orders.OrderStatus.New)
                    throw new InvalidOperationException(Invalid);
                var session = operations.CreateEditSession();
                session.ChangeSelectiveDiscount(positions.Where(x => x.Discount > 0m).ToArray(),
                    native, SyleLor.DiscountType);
                operations.SubmitChanges(session, operations.GetDefaultCredentials());
                native = operations.GetOrderById(native.Id);
            }
            // After SetDiscount, the order is reloaded and must still match the snapshot, hold
            // exactly the target own discount and the response's realized total, and have each
            // position's own discount as planned, with missing positions counted as 0.
            if (!SyleLor.SetDiscount(discount, native, operations, positions))
                throw new InvalidOperationException(Invalid);
            var stored = operations.GetOrderById(native.Id);
            Native(value, stored);
            var storedOwn = OwnMap(stored);
            if (storedOwn.Values.Sum() != discount || SyleLor.RealizedTotal(stored) != response.total
                || (positions != null && positions.Any(x => {
                    decimal actual;
                    return (storedOwn.TryGetValue(x.ItemId, out actual) ? actual : 0m) != x.Discount;
                })))
                throw new InvalidOperationException(Invalid);
            // The record is updated and the pending flag cleared only once every check has passed.
            data.full_sum = stored.FullSum;
            data.braratro_waiter = true;
            data.is_order_edit_screen = true;
            data.single_checkin_discount_pending = false;
            SyleLor.Storage.SaveAndSync(data.orderId);
            Trace(native.Id, "discount", "verified-native-effect", "false");
            return true;
        }

        /// <summary>
        /// Sums per-item amounts over all applied discounts of the own type and throws on
        /// inconsistent or negative values. A null SyleLor.DiscountType matches nothing and gives
        /// an empty map.
        /// </summary>
        private static Dictionary<Guid, decimal> OwnMap(Brarovo.Front.Api.Data.Orders.IOrder native) {
            var result = new Dictionary<Guid, decimal>();
            foreach (var applied in native.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == SyleLor.DiscountType?.Id)) {
                if (applied.DiscountSumByOrderItemId == null || applied.DiscountSum < 0m
                    || applied.DiscountSumByOrderItemId.Sum(x => x.Value) != applied.DiscountSum)
                    throw new InvalidOperationException(Invalid);
                foreach (var item in applied.DiscountSumByOrderItemId) {
                    if (item.Key == Guid.Empty || item.Value < 0m)
                        throw new InvalidOperationException(Invalid);
                    decimal existing;
                    result.TryGetValue(item.Key, out existing);
                    result[item.Key] = existing + item.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Checks a loyalty result against the snapshot. The request must match, the external
        /// verifier must accept the result against Basis and the purchases, and each line must name
        /// exactly one row. Where present, a line's price must equal the row's net price and its
        /// merchant discount must be zero, and a single-unit line's PriceWithoutDiscount must equal
        /// amount minus discount.
        /// </summary>
        private static void Calculation(CheckinExternalNetSnapshot value, SmartWallet.Order request,
            ServerLoyaltyCalculation result) {
            Request(value, request);
            LoyaltyCalculationValidation.Verify(request.Id, value.Basis, request.Purchases, result);
            foreach (var line in result.lineDiscounts) {
                var row = value.Rows.Single(x => x.ItemId == line.ItemId);
                if ((line.Price != null && line.Price.Value != row.Price)
                    || (line.MerchantDiscount != null && line.MerchantDiscount.Value != 0m)
                    || (line.Quantity == 1m && line.PriceWithoutDiscount != null
                        && line.PriceWithoutDiscount.Value != line.Amount - line.Discount))
                    throw new InvalidOperationException(Invalid);
            }
        }

        /// <summary>
        /// Binds a customer to the server order and returns the verified calculation, or null with
        /// a cashier message when the server refuses. It requires a scoped and owned snapshot still
        /// matching both the native order and the stored request, and no pending or unknown
        /// outcome.
        /// </summary>
        internal static ServerLoyaltyCalculation Bind(SwipData data, SmartWallet.SwipClient client,
            string wallet, string phone, out string message) {
            message = null;
            if (!IsScoped(data.orderId)) throw new InvalidOperationException(Invalid);
            var value = Owned(data) ?? throw new InvalidOperationException(Invalid);
            Native(value, PluginContext.Operations.GetOrderById(data.orderId));
            Request(value, data.order);
            if (data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown) throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. "
                    + "Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var body = new JObject();
            if (!string.IsNullOrEmpty(phone)) body["phone"] = phone.Replace("+", "");
            // long.Parse throws FormatException for a non-numeric wallet, before any request is
            // sent.
            if (!string.IsNullOrEmpty(wallet)) body["passId"] = long.Parse(wallet);
            var uri = new UriBuilder("https", Properties.Settings.Default.Host,
                Properties.Settings.Default.Port, "/pos-orders/" + Uri.EscapeDataString(data.order.Id) + "/customer-bindings").Uri;
            Trace(data.orderId, "binding", "dispatch", "true");
            var reply = Reliability.SwipHttpTransport.Send(uri, body.ToString(Formatting.None),
                new Dictionary<string, string> {
                    ["Authorization"] = "Bearer " + client.auth_token,
                    ["X-Merchant-ID"] = client.merchant_id,
                    ["X-Store-ID"] = client.merchant_store,
                    ["X-Cash-ID"] = client.merchant_cash,
                    ["Api-Version"] = "2" }, "POST");
            // Any status other than 200 sets a generic message, which the description text from
            // the response body may then replace.
            if (reply.Status != (int)HttpStatusCode.OK) {
                message = "Не удалось выполнить операцию SelnoRen. Обратитесь в поддержку. Если операция связана с оплатой или баллами, не повторяйте её до проверки результата.";
                try {
                    var error = (string)ReadDecimal<JObject>(reply.Body)["description"];
                    // A description containing "not found" becomes the registration message,
                    // definitive rejections are shown as sent, and any other text goes through
                    // ToRussian.
                    message = error != null && error.Contains("not found")
                        ? "Покупатель еще не зарегистрирован в системе. Проверьте введенный номер"
                        : UiErrors.IsDefinitiveBindingRejection(error) ? error
                        : UiErrors.ToRussian(error);
                } catch (JsonException) { }
                Trace(data.orderId, "binding", "reject-http-" + (int)reply.Status, "true");
                return null;
            }
            // The invalid-binding flag is persisted before the response is parsed, so a failed
            // verification below leaves it set in storage.
            data.single_checkin_binding_invalid = true;
            SyleLor.Storage.SaveAndSync(data.orderId);
            var aggregate = ServerGroupCalculationClient.ParseOne(ReadDecimal<JObject>(reply.Body));
            // Certificate the binding effect before its calculation result or request body enters SelnoRen state.
            Calculation(value, data.order, aggregate);
            Native(value, PluginContext.Operations.GetOrderById(data.orderId));
            // The flag is cleared in memory only; this method does not save again.
            data.single_checkin_binding_invalid = false;
            Trace(data.orderId, "binding", "verified-aggregate-response", "true");
            return aggregate;
        }

        /// <summary>
        /// Returns true to let create recovery proceed and false to block it; scope stays Empty
        /// unless an acknowledgement is proved. With no acknowledgement on disk, recovery is
        /// blocked only when storage still holds a snapshot.
        /// </summary>
        internal static bool TryOpenCreateRecovery(Reliability.CreateAttempt attempt,
            out IDisposable scope) {
            scope = Empty;
            if (attempt?.LocalOrderId == null) return true;
            var id = attempt.LocalOrderId.Value;
            var ack = FindAck(id, attempt.ServerId, attempt.MerchantOrderId);
            if (ack == null) {
                if (SyleLor.Storage.GetData(id)?.checkin_external_net != null) return false;
                return true;
            }
            var value = ack.Snapshot;
            ReadAck(value);
            // The attempt must have received its response but not be completed, belong to this
            // order's single create scope, and match the acknowledgement's route, request hash and
            // pos.
            if (attempt.Observation != "ResponseReceived"
                || attempt.Completed || attempt.Key != Reliability.CreateAttemptJournal.Key(
                    CreateRecovery.SingleScope(id))
                || attempt.RouteHash != value.RouteHash || attempt.RequestHash != ack.RequestHash
                || attempt.Pos != value.Pos || value.LocalOrderId != id)
                return false;
            // A missing payload reads as null and blocks recovery instead of throwing.
            var response = ReadDecimal<SmartWallet.Order>(attempt.ResponsePayload ?? "null");
            if (response == null || response.Id != value.ServerId
                || response.MerchantOrderId != value.MerchantOrderId
                || (response.parentOrderRef ?? "") != (value.ParentOrderRef ?? "")) return false;
            Request(value, response);
            Native(value, PluginContext.Operations.GetOrderById(id));
            // The frame holds the acknowledged snapshot, so the recovery code runs inside a scope.
            scope = Open(value);
            return true;
        }

        internal static Guid? RecoveryParent(Guid nativeId) {
            // Parent id of the scoped snapshot, or null when nothing is scoped.
            return SnapshotFor(nativeId)?.ParentOrderId;
        }

        /// <summary>
        /// Returns false on an identity difference, while content mismatches in ReadAck or Request
        /// throw. An existing mapping must own a snapshot with the same certificate, and both the
        /// current and the acknowledged order must carry the snapshot's ParentOrderRef.
        /// </summary>
        internal static bool ValidateCreateRecovery(Reliability.CreateAttempt attempt,
                                           Modules.Orders.CreateMappingSnapshot currentMapping,
                                           SmartWallet.Order acknowledged) {
            if (attempt.LocalOrderId == null) return false;
            var value = SnapshotFor(attempt.LocalOrderId.Value);
            if (value == null) return false;
            var ack = ReadAck(value);
            if (attempt.ServerId != value.ServerId || attempt.MerchantOrderId != value.MerchantOrderId
                || attempt.RouteHash != value.RouteHash || attempt.RequestHash != ack.RequestHash
                || attempt.Pos != value.Pos)
                return false;
            Request(value, currentMapping.Current);
            Request(value, acknowledged);
            if (currentMapping.Existing != null) {
                var existing = Owned(currentMapping.Existing);
                if (existing == null || Certificate(existing) != Certificate(value)) return false;
            }
            if ((acknowledged.parentOrderRef ?? "") != (value.ParentOrderRef ?? "")
                || (currentMapping.Current.parentOrderRef ?? "") != (value.ParentOrderRef ?? ""))
                return false;
            return true;
        }

        /// <summary>
        /// Opens a scope for a loyalty call whose outcome is unknown, using a locally stored
        /// receipt instead of a new dispatch. Dispatch allowed, an already scoped order or a known
        /// outcome gives Empty. The request hash is recomputed from the points alone, and the
        /// stored request fields and the receipt must match it.
        /// </summary>
        internal static IDisposable OpenAcknowledgedRecovery(SwipData data, int points,
            bool allowDispatch, string context,
            Func<string, Modules.Loyalty.LoyaltyReceipt> readReceipt) {
            if (allowDispatch || IsScoped(data.orderId) || !data.loyalty_outcome_unknown) return Empty;
            var value = Owned(data);
            if (value == null) return Empty;
            var requestHash = Reliability.AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { points }));
            if (data.loyalty_requested_points != points || data.loyalty_request_hash != requestHash
                || data.loyalty_context_hash != context || string.IsNullOrEmpty(data.loyalty_request_id))
                throw new InvalidOperationException("SelnoRen: результат пересчёта лояльности не подтверждён. "
                    + "Не повторяйте списание; обратитесь в поддержку.");
            var receipt = readReceipt(data.loyalty_request_id);
            // The receipt must be a 200 reply for the same attempt, context and request hash, with
            // a timestamp set and no more than one minute ahead.
            if (receipt?.Attempt != data.loyalty_request_id || receipt.HttpStatus != (int)HttpStatusCode.OK
                || receipt.ContextHash != context || receipt.RequestHash != requestHash
                || receipt.ReceivedUtc == default(DateTime) || receipt.ReceivedUtc > DateTime.UtcNow.AddMinutes(1))
                throw new InvalidOperationException("SelnoRen: результат пересчёта лояльности не подтверждён. "
                    + "Не повторяйте списание; обратитесь в поддержку.");
            Calculation(value, data.order, receipt.Result);
            Native(value, PluginContext.Operations.GetOrderById(data.orderId));
            Trace(data.orderId, "points-recovery", "certified-local-receipt", "false");
            return Open(value);
        }

        /// <summary>
        /// Captures the current native order under the rebind intent's generation rather than the
        /// stored one. ParentOrderRef is replaced with the intent's server group reference, which
        /// may be null, and the point of sale must be unchanged.
        /// </summary>
        internal static IDisposable OpenRebindCapture(CheckinRebindIntent intent, SwipData source) {
            if (Owned(source) == null) return Empty;
            // The intent's root must be the stored parent order, or the order itself when it has
            // no parent.
            if (intent == null || intent.Generation == Guid.Empty || intent.RootId != (source.parentOrderId ?? source.orderId) || intent.Conflict)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var value = Capture(PluginContext.Operations.GetOrderById(source.orderId), intent.Generation, source.parentOrderId, false);
            value.ParentOrderRef = intent.ServerGroupRef?.ToString();
            if (value.Pos != source.pos)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            Trace(source.orderId, "rebind-capture", "current-native-generation", "false");
            return Open(value);
        }

        /// <summary>
        /// Builds the snapshot for one rebind part. The request must match it and the recorded
        /// basket hash, the merchant id comes from the request, and the server id from the next
        /// state. The acknowledgement is checked only once a server id is known.
        /// </summary>
        internal static IDisposable OpenRebindCurrent(CheckinRebindIntent intent, CheckinRebindPart part) {
            if (Owned(part?.Old) == null) return Empty;
            if (intent == null || part.NativeId != part.Old.orderId || intent.Generation == Guid.Empty
                || intent.Conflict || part.RouteHash != CheckinRebindGroups.RouteHash(part.Old.pos))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var value = Capture(PluginContext.Operations.GetOrderById(part.NativeId), intent.Generation, part.Old.parentOrderId, false);
            value.ParentOrderRef = intent.ServerGroupRef?.ToString();
            Request(value, part.Request);
            if (CheckinRebindGroups.BasketHash(part.Request) != part.BasketHash
                || value.Pos != part.Old.pos || (part.Request.parentOrderRef ?? "") != (value.ParentOrderRef ?? ""))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            value.MerchantOrderId = part.Request.MerchantOrderId;
            value.ServerId = part.Next?.order?.Id;
            if (!string.IsNullOrEmpty(value.ServerId)) ReadAck(value);
            return Open(value);
        }

        /// <summary>
        /// Opens one frame for all parts of a rebind group. Either every part is owned here or none
        /// is; a mix throws. Parts already published reuse their certified snapshot after full
        /// verification, while unpublished parts are captured fresh and must not have a next state
        /// yet.
        /// </summary>
        internal static IDisposable OpenRebindGroup(CheckinRebindIntent intent) {
            if (intent == null || intent.Parts == null || intent.Parts.Count == 0) return Empty;
            var owned = intent.Parts.Select(p => new { Part = p, Origin = Owned(p.Old) }).ToArray();
            if (owned.All(x => x.Origin == null)) return Empty;
            if (owned.Any(x => x.Origin == null) || intent.Conflict || intent.Generation == Guid.Empty)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var values = new List<CheckinExternalNetSnapshot>();
            foreach (var item in owned) {
                var part = item.Part;
                var certified = part.Next?.checkin_external_net;
                if (certified != null) {
                    ReadAck(certified);
                    if (certified.Generation != intent.Generation || certified.LocalOrderId != part.NativeId
                        || certified.ServerId != part.Next.order?.Id || certified.MerchantOrderId != part.Request.MerchantOrderId
                        || (certified.ParentOrderRef ?? "") != (intent.ServerGroupRef?.ToString() ?? "")
                        || (part.Request.parentOrderRef ?? "") != (certified.ParentOrderRef ?? ""))
                        throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                    Native(certified, PluginContext.Operations.GetOrderById(part.NativeId));
                    Request(certified, part.Request);
                } else {
                    var value = Capture(PluginContext.Operations.GetOrderById(part.NativeId), intent.Generation, part.Old.parentOrderId, false);
                    value.ParentOrderRef = intent.ServerGroupRef?.ToString();
                    Request(value, part.Request);
                    value.MerchantOrderId = part.Request.MerchantOrderId;
                    if (part.Next != null || (part.Request.parentOrderRef ?? "") != (value.ParentOrderRef ?? ""))
                        throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                    certified = value;
                }
                values.Add(certified);
            }
            // Two parts for the same local order would collide in the frame's dictionary, so they
            // are rejected first.
            if (values.Select(x => x.LocalOrderId).Distinct().Count() != values.Count)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var frame = new Frame();
            foreach (var value in values) frame.Snapshots.Add(value.LocalOrderId, Copy(value));
            return frame;
        }

        /// <summary>
        /// Builds the successor snapshot for a rebind part, reusing the scoped one or capturing
        /// anew under the intent's generation. It checks both the request and the acknowledged
        /// order, takes merchant and server ids from them, persists the acknowledgement and returns
        /// a detached copy. Returns null when the old record is not owned.
        /// </summary>
        internal static CheckinExternalNetSnapshot DeriveSuccessor(CheckinRebindIntent intent,
            CheckinRebindPart part, SmartWallet.Order acknowledged) {
            if (Owned(part?.Old) == null) return null;
            if (intent == null || intent.Generation == Guid.Empty || intent.Conflict
                || part.NativeId != part.Old.orderId)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var value = SnapshotFor(part.NativeId) ?? Capture(PluginContext.Operations.GetOrderById(part.NativeId), intent.Generation, part.Old.parentOrderId, false);
            if (value.Generation != intent.Generation)
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            value.ParentOrderRef = intent.ServerGroupRef?.ToString();
            Request(value, part.Request);
            Request(value, acknowledged);
            value.MerchantOrderId = part.Request.MerchantOrderId;
            value.ServerId = acknowledged.Id;
            if (acknowledged.MerchantOrderId != value.MerchantOrderId
                || string.IsNullOrWhiteSpace(value.ServerId) || value.RouteHash != part.RouteHash
                || (part.Request.parentOrderRef ?? "") != (value.ParentOrderRef ?? "")
                || (acknowledged.parentOrderRef ?? "") != (value.ParentOrderRef ?? ""))
                throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            SaveAck(value, Reliability.AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(acknowledged)));
            return Copy(value);
        }

        /// <summary>
        /// Throws unless the child describes a strict part of the parent. The child needs a
        /// different id or generation, ParentOrderId equal to the parent's LocalOrderId, and rows
        /// identical to parent rows. Its foreign discounts must be exactly the parent's restricted
        /// to the child's item and root ids.
        /// </summary>
        private static void Subset(CheckinExternalNetSnapshot parent, CheckinExternalNetSnapshot child) {
            if (child.LocalOrderId == parent.LocalOrderId && child.Generation == parent.Generation)
                throw TopologyInvalid(child.LocalOrderId, "child-generation", "parent-generation-collision");
            if (child.ParentOrderId != parent.LocalOrderId || child.Rows.Any(row => !parent.Rows.Any(
                    p => p.ItemId == row.ItemId && RowsHash(new[] { p }) == RowsHash(new[] { row }))))
                throw new InvalidOperationException(Invalid);
            var ids = new HashSet<Guid>(child.Rows.Select(x => x.ItemId).Concat(child.Rows.Select(x => x.RootItemId)));
            var foreign = parent.Foreign.Select(x => new CheckinExternalNetForeign {
                TypeId = x.TypeId, IsSelectivelyApplied = x.IsSelectivelyApplied, IsRounding = x.IsRounding,
                CanApplySelectively = x.CanApplySelectively, DiscountByFlexibleSum = x.DiscountByFlexibleSum,
                DiscountSumByOrderItemId = x.DiscountSumByOrderItemId.Where(p => ids.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value) }).ToList();
            // Sums are rebuilt after restriction. A parent discount of 30 split as A 10 and B 20
            // becomes 20 for a child holding only B.
            foreach (var item in foreign) item.DiscountSum = item.DiscountSumByOrderItemId.Values.Sum();
            // A type that falls to zero is dropped unless the child still lists it.
            foreign = foreign.Where(x => x.DiscountSum != 0m || child.Foreign.Any(c => c.TypeId == x.TypeId)).ToList();
            if (ForeignHash(foreign) != ForeignHash(child.Foreign))
                throw new InvalidOperationException(Invalid);
        }

        /// <summary>
        /// Logs the reason and returns the exception, so callers write throw TopologyInvalid(...).
        /// </summary>
        private static Exception TopologyInvalid(Guid id, string stage, string reason) {
            Trace(id, stage, reason, "false");
            return new InvalidOperationException(Invalid);
        }

        /// <summary>
        /// Deterministic generation from the topology hash and the child id, so replaying the same
        /// split yields the same ids. Guid.ParseExact with N throws unless those 32 characters are
        /// hex digits.
        /// </summary>
        private static Guid NativeChildGeneration(string topology, Guid nativeId) {
            return Guid.ParseExact(Reliability.AtomicJsonFile.Hash(JsonConvert.SerializeObject(new {
                Scope = "checkin-net-native-child-v1", Topology = topology, NativeId = nativeId }))
                    .Substring(0, 32), "N");
        }

        /// <summary>
        /// Certifies a native split of an owned parent into at least two distinct children. Each
        /// child is captured, given a replay-stable generation and checked as a Subset of the
        /// parent. The children's Gross and Basis must add up to the parent's and their rows must
        /// cover the parent rows exactly once. For example, parent 300 / 270 may split into 100 /
        /// 90 and 200 / 180.
        /// </summary>
        internal static IDisposable OpenNativeSplit(SwipData parent,
            IEnumerable<Guid> children) {
            var origin = Owned(parent);
            if (origin == null) return Empty;
            if (children == null || parent.loyalty_outcome_unknown || parent.financial_operation_pending
                || parent.close_outcome_unknown)
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. "
                    + "Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            var ids = children.ToArray();
            if (ids.Length < 2 || ids.Any(x => x == Guid.Empty) || ids.Distinct().Count() != ids.Length)
                throw TopologyInvalid(parent.orderId, "native-split-admission", "invalid-native-child-id-set");
            // Children are captured with the parent's generation only temporarily; the topology
            // hash excludes generation, and the next step replaces it.
            var values = ids.Select(id => Capture(PluginContext.Operations.GetOrderById(id), origin.Generation,
                parent.orderId, false)).ToArray();
            // Canonicalize construction order before assigning replay-stable ids.
            var topology = Reliability.AtomicJsonFile.Hash(JsonConvert.SerializeObject(new {
                Scope = "checkin-net-native-partition-v1", Parent = Certificate(origin),
                Children = values.OrderBy(x => x.LocalOrderId).Select(x => new { x.LocalOrderId, x.ParentOrderId,
                    x.ParentOrderRef, x.Pos, x.RouteHash, Gross = ProofDecimal(x.Gross),
                    Basis = ProofDecimal(x.Basis), Rows = RowsHash(x.Rows),
                    Foreign = ForeignHash(x.Foreign) }) }));
            // Children are ordered by id inside the hash, so the order of the ids passed in does
            // not change the generations.
            foreach (var value in values) value.Generation = NativeChildGeneration(topology, value.LocalOrderId);
            if (values.Any(x => x.Generation == Guid.Empty || x.Generation == origin.Generation)
                || values.Select(x => x.Generation).Distinct().Count() != values.Length)
                throw TopologyInvalid(parent.orderId, "native-split-generation", "child-generation-collision");
            foreach (var value in values) Subset(origin, value);
            // Distinct-count and sorted-sequence checks together mean no parent row is missing,
            // duplicated or added across children.
            if (values.Sum(x => x.Basis) != origin.Basis || values.Sum(x => x.Gross) != origin.Gross
                ||
                values.SelectMany(x => x.Rows).Select(x => x.ItemId).Distinct().Count()
                    != origin.Rows.Count
                || !values.SelectMany(x => x.Rows).Select(x => x.ItemId)
                    .OrderBy(x => x).SequenceEqual(origin.Rows.Select(x => x.ItemId).OrderBy(x => x)))
                throw TopologyInvalid(parent.orderId, "native-split-admission", "native-partition-conservation-mismatch");
            var frame = new Frame();
            foreach (var value in values) {
                // Children go in without Copy, so the frame shares the objects built here.
                frame.Snapshots.Add(value.LocalOrderId, value);
                Trace(value.LocalOrderId, "native-split-generation", "deterministic-certified-child", "false");
            }
            // The parent id may itself be one of the children, which only changes the trace text.
            Trace(parent.orderId, "native-split", ids.Contains(parent.orderId)
                ? "reused-parent-id-certified-partition" : "independent-child-conservation", "false");
            return frame;
        }

        /// <summary>
        /// Returns the scoped child snapshot after proving it a Subset of the owned parent and
        /// checking it against the native order, the request and its own acknowledgement. Returns
        /// null when the parent is not owned; an unscoped child throws.
        /// </summary>
        internal static CheckinExternalNetSnapshot DeriveChild(SwipData parent,
            Brarovo.Front.Api.Data.Orders.IOrder native, SmartWallet.Order request, string stage) {
            var origin = Owned(parent);
            if (origin == null) return null;
            if (native == null || !IsScoped(native.Id))
                throw new InvalidOperationException(Invalid);
            var value = SnapshotFor(native.Id);
            Subset(origin, value);
            Native(value, native);
            Request(value, request);
            if (request.Id != value.ServerId || request.MerchantOrderId != value.MerchantOrderId
                || (request.parentOrderRef ?? "") != (value.ParentOrderRef ?? ""))
                throw new InvalidOperationException(Invalid);
            ReadAck(value);
            Trace(native.Id, stage, "certified-child-origin", "false");
            return value;
        }

        /// <summary>
        /// Builds the snapshot for one prebill part of an owned parent group. Its generation is the
        /// existing one or the group id, ParentOrderId is the group's order and ParentOrderRef is
        /// the group id. When part is null, the unique part with the same pos and the same purchase
        /// id set is chosen.
        /// </summary>
        private static CheckinExternalNetSnapshot PrebillSnapshot(PrebillGroup group, PrebillPart part,
            Brarovo.Front.Api.Data.Orders.IOrder native) {
            var parent = Owned(group?.Parent);
            if (parent == null) return null;
            if (group.OrderId != parent.LocalOrderId || group.GroupId == Guid.Empty
                || group.Parts == null || group.Parts.Count < 2 || native == null)
                throw new InvalidOperationException(Invalid);
            var data = SyleLor.Storage.GetData(native.Id);
            var owned = data?.checkin_external_net;
            bool restoredThisParent = false;
            if (owned != null) owned = Owned(data);
            // The native order is the group's parent itself with the parent's own snapshot; every
            // identity, loyalty and state field must equal the group's recorded parent data, and
            // the snapshot is then rebuilt as a group part instead of reused.
            if (owned != null && native.Id == group.OrderId && Certificate(owned) == Certificate(parent)) {
                var originGroup = group.Parent;
                if (!(data.manual_response is ServerLoyaltyCalculation manualDuringPrebill)
                    || !(originGroup.manual_response is ServerLoyaltyCalculation manualAtOrigin)
                    || group.GroupId == parent.Generation
                    || data.status != OrderStatusEnum.NEW || data.order?.OrderStatus != SmartWallet.OrderStatus.NEW
                    || data.order.paid != 0m || data.order.closeAmount != 0m
                    || data.close_ack_utc != null || data.identity_binding_pending
                    || data.financial_operation_pending || data.loyalty_outcome_unknown
                    || data.close_outcome_unknown || data.single_checkin_binding_invalid
                    || data.single_checkin_discount_pending
                    || data.prebill_root != null || data.parentOrderId != originGroup.parentOrderId
                    || data.manual != originGroup.manual || data.write != originGroup.write
                    || data.client != originGroup.client || data.wallet_id != originGroup.wallet_id
                    || data.phone != originGroup.phone || data.order.Id != originGroup.order.Id
                    || data.order.MerchantOrderId != originGroup.order.MerchantOrderId
                    || (data.order.parentOrderRef ?? "") != (originGroup.order.parentOrderRef ?? "")
                    || data.pos != originGroup.pos || data.loyalty_request_id != originGroup.loyalty_request_id
                    || data.loyalty_request_hash != originGroup.loyalty_request_hash
                    || data.loyalty_context_hash != originGroup.loyalty_context_hash
                    || data.loyalty_requested_points != originGroup.loyalty_requested_points
                    || data.manual_response?.id != originGroup.manual_response?.id
                    || data.manual_response?.total != originGroup.manual_response?.total
                    || data.manual_response?.totalOriginal != originGroup.manual_response?.totalOriginal
                    || manualDuringPrebill.swipDiscount != manualAtOrigin.swipDiscount)
                    throw TopologyInvalid(native.Id, "prebill-parent-alias", "origin-parent-state-or-generation-mismatch");
                owned = null;
                restoredThisParent = true;
                Trace(native.Id, "prebill-parent-alias", "exact-parent-origin-before-child-restore", "false");
            }
            var value = Capture(native, owned?.Generation ?? group.GroupId, group.OrderId, false);
            value.ParentOrderRef = group.GroupId.ToString();
            // Subset is skipped only when an owned snapshot carries a generation other than the
            // group id; that case must be justified by the rebind check below.
            if (owned == null || owned.Generation == group.GroupId) Subset(parent, value);
            if (part == null) {
                var exact = group.Parts.Where(p => p.Pos == value.Pos && p.Request?.Purchases != null
                    && p.Request.Purchases.Select(x => x.Id).OrderBy(x => x).SequenceEqual(
                        value.Rows.Select(x => x.ItemId.ToString()).OrderBy(x => x))).ToArray();
                // Zero or several matching parts leave the part ambiguous.
                if (exact.Length != 1) throw new InvalidOperationException(Invalid);
                part = exact[0];
            }
            if (!group.Parts.Contains(part) || part.Pos != value.Pos
                || (part.NativeOrderId.HasValue && part.NativeOrderId != native.Id)
                || string.IsNullOrWhiteSpace(part.ServerOrderId)
                || part.Request == null || part.Request.parentOrderRef != group.GroupId.ToString())
                throw new InvalidOperationException(Invalid);
            Request(value, part.Request);
            value.MerchantOrderId = part.Request.MerchantOrderId;
            value.ServerId = part.ServerOrderId;
            if (owned != null) {
                ReadAck(owned);
                if (Certificate(owned) != Certificate(value))
                    throw new InvalidOperationException(Invalid);
                // A different generation is accepted only from a completed, conflict-free rebind
                // of this group whose restored part certifies the same snapshot.
                if (owned.Generation != group.GroupId) {
                    var intent = CheckinRebindJournal.Current.Find(group.OrderId);
                    var restored = intent?.Parts?.SingleOrDefault(x => x.NativeId == native.Id
                        && x.Next?.order?.Id == part.ServerOrderId);
                    if (intent != null && intent.Completed && intent.Published && intent.NativeVerified
                        && intent.Bound && intent.Calculated && !intent.Conflict
                        && intent.RootId == group.OrderId && intent.ServerGroupRef == group.GroupId
                        && intent.Generation == owned.Generation && intent.Successor?.GroupId == group.GroupId
                        && restored?.Next?.checkin_external_net != null
                        && Certificate(restored.Next.checkin_external_net) == Certificate(owned)
                        && restored.Request?.parentOrderRef == value.ParentOrderRef
                        && restored.Request.MerchantOrderId == value.MerchantOrderId)
                        Request(value, restored.Request);
                    else throw new InvalidOperationException("SelnoRen: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                }
            } else if (!restoredThisParent && data != null) {
                // With no owned snapshot, an acknowledgement already on disk for this server order
                // means storage and disk disagree.
                if (FindAck(native.Id, data.order?.Id, null) != null)
                    throw new InvalidOperationException(Invalid);
            }
            return value;
        }

        internal static IDisposable OpenPrebillPart(PrebillGroup group, PrebillPart part,
            Brarovo.Front.Api.Data.Orders.IOrder native) {
            // Empty when the group parent is not owned here.
            var value = PrebillSnapshot(group, part, native);
            return value == null ? Empty : Open(value);
        }

        internal static CheckinExternalNetSnapshot DerivePrebillChild(PrebillGroup group, PrebillPart part,
            Brarovo.Front.Api.Data.Orders.IOrder native) {
            // Like OpenPrebillPart, but it also requires a bound part with a verified calculation
            // for its server order. It then persists the acknowledgement using the hash of the
            // part's request fingerprint and returns a detached copy.
            var value = PrebillSnapshot(group, part, native);
            if (value == null) return null;
            if (part.NativeOrderId != native.Id || part.Calculation == null
                || !group.Calculated || !group.Bound || part.Calculation.id != part.ServerOrderId)
                throw new InvalidOperationException(Invalid);
            LoyaltyCalculationValidation.Verify(part.ServerOrderId, value.Basis, part.Request.Purchases,
                part.Calculation);
            SaveAck(value, Reliability.AtomicJsonFile.Hash(SingleCheckinCalculationClient.Fingerprint(part.Request)));
            Trace(native.Id, "prebill-child", "certified-group-origin", "false");
            return Copy(value);
        }

        /// <summary>
        /// Logs a short hash prefix of the id instead of the id itself. Logging failures are
        /// swallowed so tracing never changes control flow.
        /// </summary>
        private static void Trace(Guid id, string stage, string decision, string sent) {
            try { SafeLog.Info("SELNOREN-CHECKIN-NET operation="
                + Reliability.AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) + " stage=" + stage
                + " decision=" + decision + " httpSent=" + sent); } catch { }
        }

        /// <summary>
        /// No-op scope behind Empty.
        /// </summary>
        private sealed class EmptyScope : IDisposable { public void Dispose() { } }
    }
}
