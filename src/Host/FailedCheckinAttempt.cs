/*
 * Tracks a loyalty check-in attempt on a native order through a JSON receipt kept per root, so
 * that an attempt that fails before anything is applied can be rolled back: a zero-amount wallet
 * cancel may be sent, and then the local mapping is detached. Begin admits a clean order and saves
 * the first receipt, while Note and Complete record progress. Fail, or Recover on a later pass,
 * proves the order family again with Family and hands it to Finish, which archives the receipt and
 * then calls Detach. Every receipt change happens under a lock file per root, and Finish and
 * Detach also hold an order lock on every native id. The two proof classes let storage code check
 * that the saved receipt is still the exact one hashed when the proof was issued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.SyleLor.Host
{
    internal sealed class FailedCheckinAttempt
    {
        /// <summary>
        /// Ownership proof tags stored in the receipt. For schema 2, ValidOwnershipProof accepts
        /// only these two and checks NativeIds and ChildIds against the shape each one names.
        /// </summary>
        private const string OwnedInitialRoot = "OwnedInitialRoot";
        private const string NativeTwoChildFamily = "NativeTwoChildFamily";
        /// <summary>
        /// In-memory receipt of this attempt. Every change is persisted by writing the whole object
        /// over the root's file.
        /// </summary>
        private readonly FailedCheckinReceipt receipt;
        private FailedCheckinAttempt(FailedCheckinReceipt receipt) { this.receipt = receipt; }
        /// <summary>
        /// Receipts live in a versioned subfolder of the integration's data directory. The path is
        /// computed on each access, and Lease creates the folder.
        /// </summary>
        private static string DirectoryPath { get { return Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "failed-checkin-attempts-v1"); } }
        /// <summary>
        /// There is one file per root order, named by the 32 hex digits of its id (format "N", no
        /// hyphens). The lock file and the history folder sit beside it.
        /// </summary>
        private static string FileFor(Guid root) { return Path.Combine(DirectoryPath, root.ToString("N") + ".json"); }
        /// <summary>
        /// Hash of the whole serialized mapping, used to notice any change to a mapping between
        /// admission and the storage-side proof checks.
        /// </summary>
        internal static string MappingHash(SwipData data) { return AtomicJsonFile.Hash(JsonConvert.SerializeObject(data)); }
        /// <summary>
        /// Hash of the mapping with the pending-operation flag removed, so that toggling that flag
        /// alone leaves the fingerprint unchanged. Family compares root and child snapshots by this
        /// value.
        /// </summary>
        private static string RootFingerprint(SwipData data)
        {
            Newtonsoft.Json.Linq.JObject value = Newtonsoft.Json.Linq.JObject.FromObject(data);
            // Recovery and reservation timing are not part of the divergent order snapshot.
            value.Remove("financial_operation_pending");
            return AtomicJsonFile.Hash(value.ToString(Formatting.None));
        }
        /// <summary>
        /// Hashes the full receipt, every field included. Any Save after a proof is issued
        /// therefore makes that proof's Validate fail.
        /// </summary>
        private static string ReceiptHash(FailedCheckinReceipt value) { return AtomicJsonFile.Hash(JsonConvert.SerializeObject(value)); }
        private static void Save(FailedCheckinReceipt value) { AtomicJsonFile.Write(FileFor(value.RootId), value); }
        /// <summary>
        /// A null from the file store passes through, and Begin and Recover treat it as no prior
        /// attempt. A stored receipt that names another root, lacks an attempt id or any list, has
        /// empty or duplicate native ids, fails its ownership shape, or was not admitted clean
        /// throws instead of being returned.
        /// </summary>
        private static FailedCheckinReceipt Read(Guid root)
        {
            FailedCheckinReceipt value = AtomicJsonFile.Read<FailedCheckinReceipt>(FileFor(root));
            if (value != null && (value.RootId != root || value.AttemptId == Guid.Empty || value.NativeIds == null ||
                value.ChildIds == null || value.NativePosIds == null || value.MappingHashes == null ||
                value.NativeIds.Any(x => x == Guid.Empty) || value.NativeIds.Distinct().Count() != value.NativeIds.Count ||
                !ValidOwnershipProof(value) || !value.InitialClean))
                throw new InvalidOperationException("SelnoRen: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return value;
        }
        /// <summary>
        /// Schema 1 needs exactly two distinct NativePosIds, while schema 2 needs none and must
        /// match its OwnershipProof. Example: OwnedInitialRoot with RootId R needs NativeIds [R]
        /// and no children. NativeTwoChildFamily with children A and B needs NativeIds equal to {R,
        /// A, B} in any order, with A and B distinct, non-empty and not R. Any other schema or tag
        /// fails.
        /// </summary>
        private static bool ValidOwnershipProof(FailedCheckinReceipt value)
        {
            if (value.Schema == 1) return value.NativePosIds.Distinct().Count() == 2;
            if (value.Schema != 2 || value.NativePosIds.Count != 0) return false;
            if (value.OwnershipProof == OwnedInitialRoot)
                return !value.Legacy && value.ChildIds.Count == 0 && value.NativeIds.Count == 1 && value.NativeIds[0] == value.RootId;
            if (value.OwnershipProof == NativeTwoChildFamily)
                return value.ChildIds.Count == 2 && value.ChildIds.All(x => x != Guid.Empty && x != value.RootId) &&
                    value.ChildIds.Distinct().Count() == 2 &&
                    value.NativeIds.OrderBy(x => x).SequenceEqual(new[] { value.RootId }.Concat(value.ChildIds).OrderBy(x => x));
            return false;
        }
        /// <summary>
        /// Cross-process lock on one root: the .lock file is opened with FileShare.None and held
        /// until the returned stream is disposed. A second opener gets an IOException, which is
        /// reported as OrderBusyException. The lock file stays on disk.
        /// </summary>
        private static IDisposable Lease(Guid root)
        {
            Directory.CreateDirectory(DirectoryPath);
            try { return new FileStream(FileFor(root) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new OrderBusyException("SelnoRen: по заказу выполняется другая операция. Дождитесь её результата."); }
        }
        /// <summary>
        /// Writes one log line in which the attempt id is hashed and cut to 12 characters. Any
        /// logging failure is swallowed, so tracing can never abort a rollback step.
        /// </summary>
        private static void Trace(FailedCheckinReceipt value, string stage, string reason, string sent)
        {
            try { SafeLog.Info("SELNOREN-FAILED-CHECKIN operation=" + AtomicJsonFile.Hash(value.AttemptId.ToString("N")).Substring(0, 12) + " stage=" + stage + " phase=" + (value.Phase ?? "none") + " reason=" + reason + " outcome=" + (value.CancelObservedState ?? "none") + " requestSent=" + sent); } catch (Exception) { }
        }
        /// <summary>
        /// Logs why cleanup was skipped and returns false, so Family can exit with its reason in
        /// one statement.
        /// </summary>
        private static bool Reject(FailedCheckinReceipt value, string reason)
        {
            Trace(value, "cleanup-skipped", reason, "false");
            return false;
        }
        /// <summary>
        /// An order counts as clean only if it is New, not fiscalized, and has no cheques, payments
        /// or payment discounts. Its ResultSum must be positive and not above FullSum, and every
        /// applied discount must have a type differing from SyleLor.DiscountType. All is true on no
        /// discounts, so a null SyleLor.DiscountType only fails orders that carry discounts. A null
        /// order is not clean.
        /// </summary>
        private static bool CleanNative(IOrder order)
        {
            if (order == null || order.Status != OrderStatus.New || order.IsFiscalizedBeforePayment ||
                order.FiscalChequeNumbers.Any() || order.Payments.Any() || order.PaymentDiscounts.Any() ||
                !order.AppliedDiscounts.All(x => SyleLor.DiscountType != null && SyleLor.DiscountType.Id != Guid.Empty &&
                    x.Discount != null && x.Discount.DiscountType != null && x.Discount.DiscountType.Id != Guid.Empty &&
                    x.Discount.DiscountType.Id != SyleLor.DiscountType.Id) ||
                order.ResultSum <= 0 || order.ResultSum > order.FullSum) return false;
            return true;
        }
        /// <summary>
        /// Admits a new attempt or returns null. The three checks run in order, so the logged
        /// reason is the first one that fails. With a null order the reason is
        /// MULTIMERCHANT_DISABLED or NATIVE_NOT_CLEAN, and the lease is never reached.
        /// </summary>
        internal static FailedCheckinAttempt Begin(IOrder order, IOperationService operations)
        {
            string reason = !Properties.Settings.Default.use_multimerchants ? "MULTIMERCHANT_DISABLED" : !CleanNative(order) ?
                "NATIVE_NOT_CLEAN" : SyleLor.Storage.GetData(order.Id) != null ? "ACTIVE_MAPPING" : null;
            // A throwaway receipt carries the order id as AttemptId only so the log line
            // identifies the order. It is never saved.
            if (reason != null) { Trace(new FailedCheckinReceipt { AttemptId = order == null ? Guid.Empty : order.Id, Phase = "Initial" }, "initial-admission", reason, "false"); return null; }
            using (Lease(order.Id))
            {
                // Read throws on a malformed receipt, which blocks the new attempt.
                FailedCheckinReceipt old = Read(order.Id);
                if (old != null)
                {
                    // A receipt that is neither detached nor committed means an earlier attempt is
                    // still open for this root, so a new one is refused.
                    if (!old.Detached && !old.Committed)
                        throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                    // A finished earlier receipt is copied into history under its attempt id
                    // before the new receipt overwrites the root file.
                    AtomicJsonFile.Write(Path.Combine(DirectoryPath, "history", old.AttemptId.ToString("N") + ".json"), old);
                }
                // The first receipt owns only the root: NativeIds [root] and no children. ServerId
                // stays unset until Capture finds one.
                var value = new FailedCheckinReceipt
                {
                    Schema = 2,
                    OwnershipProof = OwnedInitialRoot,
                    RootId = order.Id,
                    AttemptId = Guid.NewGuid(),
                    NativeIds = new List<Guid> { order.Id },
                    InitialClean = true,
                    Phase = "Initial",
                    CreatedUtc = DateTime.UtcNow
                };
                Save(value); Trace(value, "initial-admission", "OWN_INITIAL_CLEAN_ROOT", "false");
                return new FailedCheckinAttempt(value);
            }
        }
        /// <summary>
        /// Records the check-in step reached. No code here clears these flags once set. Identity
        /// marks the attempt as its own for Unapplied, while Excluded, PointsDispatching and
        /// NativeApplying make Fail and Recover leave the order alone. After Committed or Detached
        /// the call does nothing.
        /// </summary>
        internal void Note(string phase)
        {
            if (receipt.Committed || receipt.Detached) return;
            receipt.Phase = phase;
            if (phase == "IdentityPhone" || phase == "IdentityWallet") receipt.Identity = phase;
            if (phase == "IdentityApplication") receipt.Excluded = true;
            if (phase == "PointsDispatching") receipt.PointsDispatching = true;
            if (phase == "NativeApplying") receipt.NativeApplying = true;
            // Capture runs before the save so that ServerId, Pos and RouteScope are persisted as
            // soon as a mapping exists. It throws if the mapping's server order id changed.
            Capture(receipt);
            // An excluded attempt with no server order and no mapping for the root or its children
            // has nothing to roll back, so it is closed as local-only.
            if (receipt.Excluded && receipt.ServerId == null && !SyleLor.Storage.GetMatchingData(x => x.orderId == receipt.RootId || x.parentOrderId == receipt.RootId).Any())
            { receipt.Detached = true; receipt.Phase = "ExcludedLocalOnly"; }
            Save(receipt);
        }
        /// <summary>
        /// Marks success. Later Note, Fail and Recover calls then skip this receipt.
        /// </summary>
        internal void Complete() { receipt.Committed = true; receipt.Phase = "Committed"; Save(receipt); }
        /// <summary>
        /// Copies the server order id, pos and wallet route scope from the root's current mapping.
        /// Nothing changes while no mapping or server order exists. Once ServerId is set, a mapping
        /// that names a different server order throws. The scope is kept so that CancelIntent can
        /// refuse a cancel if the route for that pos later resolves differently.
        /// </summary>
        private static void Capture(FailedCheckinReceipt value)
        {
            var data = SyleLor.Storage.GetData(value.RootId);
            if (data == null || data.order == null) return;
            if (value.ServerId != null && value.ServerId != data.order.Id)
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            value.ServerId = data.order.Id; value.Pos = data.pos;
            var financial = BraratroFinancialModule.Create();
            value.RouteScope = financial.Gateway.Protocol(financial.Gateway.Route(data.pos)).Scope;
        }
        /// <summary>
        /// True only for a mapping created on the pos, unpaid, New, carrying the check-in modifier,
        /// with none of the listed payment, write, split, loyalty, wallet QR or editing flags.
        /// ownCancel lets a root marked by a pending financial operation or an unknown close
        /// outcome still qualify once cancel was requested. The final line then accepts the
        /// attempt's own mapping, or otherwise only one with no manual response whose identity
        /// binding was rejected or is pending.
        /// </summary>
        private static bool Unapplied(SwipData data, bool ownAttempt, bool ownCancel)
        {
            if (data == null || data.order == null || !data.posOrder || !data.checkin_modifier_quantity || string.IsNullOrWhiteSpace(data.order.Id) ||
                data.status != OrderStatusEnum.NEW || data.order.OrderStatus != SmartWallet.OrderStatus.Created || data.order.paid != 0 ||
                data.order.cash || data.write != 0 || data.remote_replica || data.anonimous || data.prebill_root != null || data.parentOrderId != null ||
                data.multi_merchant_pre_created || data.loyalty_outcome_unknown || data.loyalty_requested_points != null ||
                !string.IsNullOrEmpty(data.loyalty_request_id) || data.close_ack_utc != null || data.is_order_edit_screen || data.braratro_waiter ||
                data.wallet_qr_sdk_pending || !string.IsNullOrEmpty(data.wallet_qr_prebill_order_id) || data.split_transfer_attempted ||
                data.split_calculation_ready || data.split_preparation_pending || data.split_parent_snapshot != null ||
                ((!ownCancel) && (data.financial_operation_pending || data.close_outcome_unknown))) return false;
            return ownAttempt || data.manual_response == null && (data.identity_binding_rejected || data.identity_binding_pending);
        }
        /// <summary>
        /// A child mapping whose split never ran. It has no order of its own and points at root. It
        /// holds a snapshot of the root whose server order id equals server, and every activity
        /// flag is clear.
        /// </summary>
        private static bool Placeholder(SwipData data, Guid root, string server)
        {
            return data != null && data.parentOrderId == root && data.order == null && data.manual_response == null &&
                data.split_parent_snapshot != null && data.split_parent_snapshot.orderId == root && data.split_parent_snapshot.order != null &&
                data.split_parent_snapshot.order.Id == server && !data.split_transfer_attempted && !data.split_calculation_ready &&
                data.write == 0 && !data.financial_operation_pending && !data.close_outcome_unknown && !data.loyalty_outcome_unknown &&
                !data.remote_replica && data.prebill_root == null && data.close_ack_utc == null &&
                !data.wallet_qr_sdk_pending && data.loyalty_requested_points == null;
        }
        /// <summary>
        /// Finds the root mapping, preferring the root's own entry (order present, no parent). If
        /// there is none, it takes the first child whose split_parent_snapshot is for this root. It
        /// returns null when neither exists, and SingleOrDefault throws if two own entries match.
        /// </summary>
        private static SwipData RootData(Guid root, IEnumerable<SwipData> all)
        {
            SwipData source = all.SingleOrDefault(x => x.orderId == root && x.order != null && x.parentOrderId == null);
            if (source == null) source = all.Where(x => x.parentOrderId == root).Select(x => x.split_parent_snapshot).FirstOrDefault(x => x != null && x.orderId == root);
            return source;
        }
        /// <summary>
        /// Requires exactly two distinct child ids, neither empty nor the root, mapping to two
        /// clean native orders parented by root. The operation service must also list exactly those
        /// two orders, and no others, as children of root. Example: children {A, B} pass only if
        /// GetOrders yields A and B under root and nothing else.
        /// </summary>
        private static bool NativeFamilyMatches(Guid root, IEnumerable<Guid> children, IOrder[] native, IOperationService operations)
        {
            var expected = children.OrderBy(x => x).ToArray();
            if (expected.Length != 2 || expected.Distinct().Count() != 2 || expected.Any(x => x == Guid.Empty || x == root) ||
                native.Length != 2 || native.Any(x => !CleanNative(x) || x.ParentOrderId != root) ||
                !native.Select(x => x.Id).OrderBy(x => x).SequenceEqual(expected)) return false;
            return operations.GetOrders(true, false).Where(x => x.ParentOrderId == root).Select(x => x.Id).OrderBy(x => x).SequenceEqual(expected);
        }
        /// <summary>
        /// Proves that the receipt still owns an unapplied family, and refreshes its ids. The root
        /// mapping must be unapplied and point at ServerId, and children must be absent or exactly
        /// two placeholders. The native orders checked are the root alone without children, or the
        /// two children otherwise. On success ChildIds and NativeIds are rewritten sorted. For
        /// schema 2 the OwnershipProof switches to match, so an OwnedInitialRoot receipt becomes
        /// NativeTwoChildFamily once a split appears.
        /// </summary>
        private static bool Family(FailedCheckinReceipt value, IOperationService operations, out SwipData root)
        {
            var all = SyleLor.Storage.GetMatchingData(x => x.orderId == value.RootId || x.parentOrderId == value.RootId);
            root = RootData(value.RootId, all);
            // Unapplied returns false for a null root, so root.order is only read once a root
            // mapping exists.
            if (!Unapplied(root, !value.Legacy && value.Identity != null, value.CancelRequested) || root.order.Id != value.ServerId)
                return Reject(value, "ROOT_NOT_OWN_UNAPPLIED");
            var braratroChildren = all.Where(x => x.parentOrderId == value.RootId).ToArray();
            if (braratroChildren.Length != 0 && (braratroChildren.Length != 2 || braratroChildren.Select(x => x.orderId).Distinct().Count() != 2 ||
                braratroChildren.Any(x => x.orderId == value.RootId || !Placeholder(x, value.RootId, value.ServerId))))
                return Reject(value, "CHILD_FAMILY_UNPROVEN");
            string fingerprint = RootFingerprint(root);
            // The fingerprint is pinned on the first successful pass. A different one later means
            // the root mapping changed since it was proven, so the attempt is no longer this
            // receipt's to undo.
            if (value.RootFingerprint != null && value.RootFingerprint != fingerprint) return Reject(value, "ROOT_SNAPSHOT_CHANGED");
            if (braratroChildren.Any(x => !Unapplied(x.split_parent_snapshot, !value.Legacy && value.Identity != null, value.CancelRequested) || RootFingerprint(x.split_parent_snapshot) != fingerprint))
                return Reject(value, "CHILD_SNAPSHOT_MISMATCH");
            value.RootFingerprint = fingerprint;
            var native = braratroChildren.Length == 0 ? new[] { operations.TryGetOrderById(value.RootId) } : braratroChildren.Select(x => operations.TryGetOrderById(x.orderId)).ToArray();
            if (native.Any(x => !CleanNative(x))) return Reject(value, "NATIVE_NOT_CLEAN");
            if (braratroChildren.Length == 0)
            {
                // Without children, ownership rests on the initial-root proof, which legacy
                // receipts and receipts that already recorded children cannot use.
                if (value.Legacy || value.ChildIds.Count != 0 || native[0].Id != value.RootId)
                    return Reject(value, "INITIAL_ROOT_UNPROVEN");
            }
            else if (!NativeFamilyMatches(value.RootId, braratroChildren.Select(x => x.orderId), native, operations))
                return Reject(value, "NATIVE_FAMILY_MISMATCH");
            value.ChildIds = braratroChildren.Select(x => x.orderId).OrderBy(x => x).ToList();
            value.NativeIds = new[] { value.RootId }.Concat(value.ChildIds).Distinct().OrderBy(x => x).ToList();
            if (value.Schema == 2) value.OwnershipProof = braratroChildren.Length == 0 ? OwnedInitialRoot : NativeTwoChildFamily;
            return true;
        }
        /// <summary>
        /// Builds the zero-amount wallet cancel for the server order, routed by the saved pos. It
        /// throws if the route scope no longer equals the captured one.
        /// </summary>
        private static OperationIntent CancelIntent(FailedCheckinReceipt value)
        {
            var financial = BraratroFinancialModule.Create();
            string scope = financial.Gateway.Protocol(financial.Gateway.Route(value.Pos)).Scope;
            if (scope != value.RouteScope)
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            return new OperationIntent(ApiFamily.Wallets, OperationKind.Cancel, scope, value.ServerId, "final", 0);
        }
        /// <summary>
        /// Returns the journal's only record for this order key, or null when the journal is empty.
        /// Two records, or one whose key, payload hash, order, api, kind or amount differs from the
        /// expected cancel, throw rather than being treated as this attempt's.
        /// </summary>
        private static OperationRecord CancelRecord(FailedCheckinReceipt value)
        {
            var expected = CancelIntent(value);
            using (var journal = BraratroFinancialModule.Create().Journal.Open(expected.OrderKey))
            {
                var records = journal.Read();
                if (records.Count == 0) return null;
                if (records.Count != 1 || records[0].Key != expected.Key || records[0].PayloadHash != expected.PayloadHash || records[0].OrderId != value.ServerId ||
                    records[0].Api != ApiFamily.Wallets || records[0].Kind != OperationKind.Cancel || records[0].Amount != 0)
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                return records[0];
            }
        }
        /// <summary>
        /// Asks the cashier whether to cancel the loyalty application. It returns true only when
        /// the first option is picked, and false when there is no view.
        /// </summary>
        private static bool ChooseCancel(IViewManager view)
        {
            return view != null && view.ShowChooserPopup("SelnoRen — Отменить применение SelnoRen", new[] { "Отменить применение SelnoRen", "Вернуться к заказу" }, -1, ButtonWidth.Oridinal, null) == 0;
        }
        /// <summary>
        /// Rolls back a failed attempt, skipping protected phases with a log line. Without a known
        /// server order the receipt is just closed as local-only. cashierCancelled is not read
        /// here.
        /// </summary>
        internal void Fail(IViewManager view, bool cashierCancelled)
        {
            if (receipt.Excluded || receipt.Committed || receipt.PointsDispatching || receipt.NativeApplying) { Reject(receipt, "PROTECTED_PHASE"); return; }
            using (Lease(receipt.RootId))
            {
                // Refreshes ServerId under the root lease, since a mapping may exist now even if
                // it did not at the last Note.
                Capture(receipt);
                if (receipt.ServerId == null)
                {
                    receipt.Detached = true; receipt.Phase = "LocalOnly"; Save(receipt);
                    Trace(receipt, "detach", "NO_KNOWN_SERVER_CREATE_JOURNAL_RETAINED", "false");
                    return;
                }
                SwipData root;
                // Family runs here without the native order locks, so a failed check exits quietly
                // with a logged reason. Finish repeats it under the locks and throws instead.
                if (!Family(receipt, PluginContext.Operations, out root)) return;
                Finish(receipt, PluginContext.Operations, view);
            }
        }
        /// <summary>
        /// Archives and detaches a proven family, in this order: prove again under native locks,
        /// record hashes and save Admitted, reserve with the admission proof, prove again,
        /// optionally cancel, save Archived, then Detach. Recover resumes from these saves: an
        /// Archived receipt is detached directly, while an earlier one is proven and finished
        /// again.
        /// </summary>
        private static void Finish(FailedCheckinReceipt value, IOperationService operations, IViewManager view)
        {
            // Snapshot of the ids being locked. Family may rewrite NativeIds, and a change means
            // the locks cover the wrong orders, so it throws.
            var ids = value.NativeIds.ToArray();
            using (new NativeLeases(ids))
            {
                SwipData root;
                if (!Family(value, operations, out root) || !value.NativeIds.SequenceEqual(ids))
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                var existingCancel = CancelRecord(value);
                // A cancel record without a saved cancel request is not this attempt's, so
                // rollback stops.
                if (!value.CancelRequested && existingCancel != null)
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                // The second Where keeps only exact native ids. These hashes are what the
                // admission proof later compares against live mappings.
                value.MappingHashes = SyleLor.Storage.GetMatchingData(x => ids.Contains(x.orderId)).Where(x => ids.Contains(x.orderId)).ToDictionary(x => x.orderId, MappingHash);
                value.Phase = "Admitted"; Save(value);
                // The proof carries the hash of the receipt just saved, so it validates only until
                // the next Save.
                var admission = new FailedCheckinAdmissionProof(value.RootId, value.AttemptId, ReceiptHash(value));
                SyleLor.ReleaseFailedCheckinSplit(null, true, false, admission);
                try
                {
                    if (!Family(value, operations, out root) || !value.NativeIds.SequenceEqual(ids))
                        throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                    // With no discount decision yet (identity pending, or no manual response and
                    // no rejection), the cashier is asked. With one, the cancel proceeds without
                    // asking.
                    bool noDiscountChoice = root.identity_binding_pending || (root.manual_response == null && !root.identity_binding_rejected);
                    if (value.CancelRequested || !noDiscountChoice || ChooseCancel(view))
                    {
                        // The request is saved before anything is sent. Later Family checks then
                        // pass ownCancel and accept a root marked pending or with an unknown close
                        // outcome.
                        value.CancelRequested = true; value.Phase = "CancelRequested"; Save(value);
                        FaultPoints.Hit("failed-checkin:cancel-intent-saved");
                        // Sends only when no record exists or the existing one is still Prepared,
                        // and in any other recorded state nothing is sent again. Send errors are
                        // logged, not thrown. The journal read below decides the observed outcome.
                        if (existingCancel == null || existingCancel.State == OperationState.Prepared)
                        {
                            try { FinalOperations.CloseWallets(value.Pos, value.ServerId, 0); }
                            catch (Exception error) { Trace(value, "cancel", SafeDiagnostics.FailureOf(error), "unknown"); }
                        }
                        // DeferredUnsent means no cancel record exists. Otherwise the record's
                        // keys are saved, so that the detach proof can require that same record.
                        existingCancel = CancelRecord(value); value.CancelObservedState = existingCancel == null ? "DeferredUnsent" : existingCancel.State.ToString();
                        if (existingCancel != null) { value.CancelOperationKey = existingCancel.Key; value.CancelOrderKey = existingCancel.OrderKey; }
                        Save(value);
                        FaultPoints.Hit("failed-checkin:cancel-dispatched");
                    }
                    else value.CancelObservedState = "DeferredUnsent";
                    // Hashes are taken again after the cancel step, and the detach proof compares
                    // live mappings against these.
                    value.MappingHashes = SyleLor.Storage.GetMatchingData(x => value.NativeIds.Contains(x.orderId)).Where(x => value.NativeIds.Contains(x.orderId)).ToDictionary(x => x.orderId, MappingHash);
                    value.Archived = true; value.Phase = "Archived"; Save(value);
                    // requestSent logs false with no record, true when the record has an HTTP
                    // status, and unknown otherwise.
                    Trace(value, "archive", "initial-unapplied-attempt", existingCancel == null ? "false" : existingCancel.HttpStatus != null ? "true" : "unknown");
                    FaultPoints.Hit("failed-checkin:archive-saved");
                    Detach(value, admission);
                }
                finally { if (admission.WorkerReserved) SyleLor.ReleaseFailedCheckinSplit(null, false, false, admission); }
            }
        }
        /// <summary>
        /// Releases the active mapping through storage, with a proof hashing the Archived receipt.
        /// From Finish the admission reservation is reused, while a call with no admission proof,
        /// as from Recover, reserves first. The final release is told whether the detach applied.
        /// Detached is saved only after DetachFailedCheckin returns, so a throw leaves the receipt
        /// Archived for a later Recover.
        /// </summary>
        private static void Detach(FailedCheckinReceipt value, FailedCheckinAdmissionProof admission = null)
        {
            var proof = new FailedCheckinDetachProof(value.RootId, value.AttemptId, ReceiptHash(value));
            using (new NativeLeases(value.NativeIds))
            {
                if (admission == null) SyleLor.ReleaseFailedCheckinSplit(proof, true, false, null);
                bool applied = false;
                try { SyleLor.Storage.DetachFailedCheckin(proof); applied = true; FaultPoints.Hit("failed-checkin:detached"); }
                finally { SyleLor.ReleaseFailedCheckinSplit(proof, false, applied, admission); }
                value.Detached = true; value.Phase = "Detached"; Save(value);
                Trace(value, "detach", "active-mapping-released-history-retained", "false");
            }
        }
        /// <summary>
        /// Resumes unfinished attempts for each candidate root: the order itself, the parent of its
        /// active mapping, and its native parent. It returns true when, during an explicit
        /// check-in, the cashier declines the deferred cancel or the cancel stays unsent, and false
        /// otherwise.
        /// </summary>
        internal static bool Recover(IOrder order, IOperationService operations, IViewManager view, bool explicitCheckin = false)
        {
            var active = SyleLor.Storage.GetData(order.Id);
            Guid[] ids = new[] { order.Id, active?.parentOrderId, order.ParentOrderId }.Where(x => x != null).Select(x => x.Value).Distinct().ToArray();
            foreach (Guid rootId in ids)
            {
                // With no receipt file, nor a .pending or .bak copy, a root is considered only
                // when storage shows an unapplied root with exactly two placeholder children, the
                // layout accepted below for a legacy receipt.
                if (!new[] { "", ".pending", ".bak" }.Any(suffix => File.Exists(FileFor(rootId) + suffix)))
                {
                    var probe = SyleLor.Storage.GetMatchingData(x => x.orderId == rootId || x.parentOrderId == rootId);
                    SwipData probeRoot = RootData(rootId, probe);
                    var probeChildren = probe.Where(x => x.parentOrderId == rootId).ToArray();
                    if (probeChildren.Length != 2 || !Unapplied(probeRoot, false, false) ||
                        probeChildren.Any(x => !Placeholder(x, rootId, probeRoot.order.Id))) continue;
                }
                using (Lease(rootId))
                {
                    var value = Read(rootId);
                    // Committed attempts and protected phases are left untouched.
                    if (value != null && (value.Committed || value.Excluded || value.PointsDispatching || value.NativeApplying)) continue;
                    if (value != null && value.Detached)
                    {
                        // A detached attempt is revisited only to send a deferred cancel, and only
                        // on an explicit check-in when the order has no active mapping.
                        if (value.CancelObservedState != "DeferredUnsent" || !explicitCheckin || active != null) continue;
                        // Declining stops the scan and returns true.
                        if (!ChooseCancel(view)) return true;
                        value.CancelRequested = true; value.Phase = "CancelRequested"; Save(value);
                        var expected = CancelRecord(value);
                        if (expected == null || expected.State == OperationState.Prepared)
                        {
                            try { FinalOperations.CloseWallets(value.Pos, value.ServerId, 0); }
                            catch (Exception error) { Trace(value, "cancel", SafeDiagnostics.FailureOf(error), "unknown"); }
                        }
                        expected = CancelRecord(value); value.CancelObservedState = expected == null ? "DeferredUnsent" : expected.State.ToString();
                        if (expected != null) { value.CancelOperationKey = expected.Key; value.CancelOrderKey = expected.OrderKey; }
                        Save(value);
                        // Still no cancel record after the send attempt, so the caller is told
                        // that the cancel remains pending.
                        if (value.CancelObservedState == "DeferredUnsent") return true;
                        continue;
                    }
                    // Archived but not Detached means the detach step did not complete, so it is
                    // retried.
                    if (value != null && value.Archived) { Detach(value); continue; }
                    // With no receipt, a legacy one is rebuilt from storage, but only for a
                    // provable two-child family whose native orders match.
                    if (value == null)
                    {
                        var family = SyleLor.Storage.GetMatchingData(x => x.orderId == rootId || x.parentOrderId == rootId);
                        SwipData root = RootData(rootId, family);
                        var children = family.Where(x => x.parentOrderId == rootId).ToArray();
                        if (children.Length != 2 || children.Select(x => x.orderId).Distinct().Count() != 2 ||
                            !Unapplied(root, false, false) || children.Any(x => !Placeholder(x, rootId, root.order.Id))) continue;
                        var native = children.Select(x => operations.TryGetOrderById(x.orderId)).ToArray();
                        if (!NativeFamilyMatches(rootId, children.Select(x => x.orderId), native, operations))
                        {
                            Trace(new FailedCheckinReceipt { AttemptId = rootId, Phase = "LegacyFailed" }, "cleanup-skipped", "LEGACY_NATIVE_FAMILY_UNPROVEN", "false");
                            continue;
                        }
                        var financial = BraratroFinancialModule.Create();
                        value = new FailedCheckinReceipt
                        {
                            Schema = 2,
                            OwnershipProof = NativeTwoChildFamily,
                            RootId = rootId,
                            AttemptId = Guid.NewGuid(),
                            InitialClean = true,
                            Legacy = true,
                            ChildIds = children.Select(x => x.orderId).OrderBy(x => x).ToList(),
                            NativeIds = new[] { rootId }.Concat(children.Select(x => x.orderId)).OrderBy(x => x).ToList(),
                            ServerId = root.order.Id,
                            Pos = root.pos,
                            RouteScope = financial.Gateway.Protocol(financial.Gateway.Route(root.pos)).Scope,
                            Phase = "LegacyFailed",
                            CreatedUtc = DateTime.UtcNow
                        };
                        Save(value);
                    }
                    // ServerId is still unknown, so Capture is retried under the order lock. The
                    // receipt is closed as local-only when storage holds nothing for the family.
                    if (value.ServerId == null)
                    {
                        using (OrderLocks.Enter(rootId))
                        {
                            Capture(value);
                            if (value.ServerId == null && !SyleLor.Storage.GetMatchingData(x => x.orderId == rootId || x.parentOrderId == rootId).Any())
                            {
                                value.Detached = true; value.Phase = "LocalOnly"; Save(value); continue;
                            }
                        }
                    }
                    SwipData unused;
                    // Family logs and returns false when the family cannot be proven, leaving the
                    // receipt for a later pass.
                    if (value.ServerId != null && Family(value, operations, out unused))
                    {
                        Finish(value, operations, view);
                        // Finish may leave the cancel deferred, and on an explicit check-in that
                        // ends the scan with true.
                        if (explicitCheckin && value.Detached && value.CancelObservedState == "DeferredUnsent") return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Throws unless every live mapping for a native id has a recorded hash equal to its
        /// current hash, and no child mapping outside ChildIds has appeared. A native id with no
        /// live mapping is not checked.
        /// </summary>
        private static void ValidateMappings(FailedCheckinReceipt value, IEnumerable<SwipData> current)
        {
            foreach (var data in current.Where(x => value.NativeIds.Contains(x.orderId)))
            {
                string before;
                if (!value.MappingHashes.TryGetValue(data.orderId, out before) || MappingHash(data) != before)
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            }
            if (current.Any(x => x.parentOrderId == value.RootId && !value.ChildIds.Contains(x.orderId)))
                throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
        }
        /// <summary>
        /// Issued by Finish after saving the Admitted receipt. Validate re-reads the receipt and
        /// accepts it only while its attempt id and full hash are unchanged and its phase is
        /// Admitted with no later or protected flag. A server id must also be known, no unrequested
        /// cancel record may exist, and the given mappings must match the recorded hashes.
        /// </summary>
        internal sealed class FailedCheckinAdmissionProof
        {
            /// <summary>
            /// WorkerReserved is set outside this class. Finish reads it to decide whether a final
            /// release call is needed.
            /// </summary>
            private readonly Guid root, attempt; private readonly string hash; internal bool WorkerReserved;
            internal Guid RootId { get { return root; } }
            internal FailedCheckinAdmissionProof(Guid root, Guid attempt, string hash) { this.root = root; this.attempt = attempt; this.hash = hash; }
            internal FailedCheckinReceipt Validate(IEnumerable<SwipData> current)
            {
                var value = Read(root);
                if (value == null || value.AttemptId != attempt || ReceiptHash(value) != hash || value.Phase != "Admitted" ||
                    value.Archived || value.Detached || value.Committed || value.Excluded || value.PointsDispatching ||
                    value.NativeApplying || string.IsNullOrEmpty(value.ServerId))
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                var cancel = CancelRecord(value);
                if (!value.CancelRequested && cancel != null)
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                ValidateMappings(value, current);
                return value;
            }
        }
        /// <summary>
        /// Issued by Detach for an Archived receipt. Validate also ties the cancel journal to the
        /// receipt: DeferredUnsent requires no record, and any other state requires the record
        /// whose operation and order keys were saved.
        /// </summary>
        internal sealed class FailedCheckinDetachProof
        {
            private readonly Guid root, attempt; private readonly string hash; internal bool WorkerReserved;
            internal Guid RootId { get { return root; } }
            internal FailedCheckinDetachProof(Guid root, Guid attempt, string hash) { this.root = root; this.attempt = attempt; this.hash = hash; }
            internal FailedCheckinReceipt Validate(IEnumerable<SwipData> current)
            {
                var value = Read(root);
                if (value == null || value.AttemptId != attempt || ReceiptHash(value) != hash || !value.Archived || value.Committed ||
                    value.Excluded || value.PointsDispatching || value.NativeApplying || string.IsNullOrEmpty(value.ServerId))
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                var cancel = CancelRecord(value);
                // The conditional binds loosest, so for states other than DeferredUnsent the check
                // fails on cancel == null or on a record with different keys.
                if (value.CancelObservedState == "DeferredUnsent" ? cancel != null : cancel == null ||
                    cancel != null && (cancel.Key != value.CancelOperationKey || cancel.OrderKey != value.CancelOrderKey))
                    throw new InvalidOperationException("SelnoRen: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
                ValidateMappings(value, current);
                return value;
            }
        }
        /// <summary>
        /// Holds order locks for a set of native ids, each taken once in ascending id order, so
        /// overlapping sets are locked in the same sequence. If any Enter throws, the locks already
        /// held are released before rethrowing. Dispose releases in reverse and clears the list, so
        /// a second Dispose does nothing.
        /// </summary>
        private sealed class NativeLeases : IDisposable
        {
            private readonly List<IDisposable> leases = new List<IDisposable>();
            internal NativeLeases(IEnumerable<Guid> ids) { try { foreach (Guid id in ids.Distinct().OrderBy(x => x)) leases.Add(OrderLocks.Enter(id)); } catch { Dispose(); throw; } }
            public void Dispose() { for (int i = leases.Count - 1; i >= 0; i--) leases[i].Dispose(); leases.Clear(); }
        }
    }
}
