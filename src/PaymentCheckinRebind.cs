/*
 * Keeps a file-based journal of customer rebind attempts and asks the operator for the new
 * customer identity and the points choice. The journal stores one JSON intent per root order, plus
 * a member file for each order id that points back to that root and generation. Read checks every
 * intent against a fixed set of invariants. Find turns any order id into its intent, either
 * through a member file or through the order's related root ids. Begin and Save use the Generation
 * and Revision fields so that stale copies cannot overwrite the journal. Archive and ArchivePrior
 * write records once, and any later write must match them exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Reliability;
using SwipOrder = SmartWallet.Order;

namespace Brarovo.Front.Api.SyleLor {
    /// <summary>
    /// One rebind attempt, stored under RootId. Generation identifies the attempt and Revision
    /// counts its saves. Read rejects a Completed intent unless Bound, Calculated, NativeVerified
    /// and Published are all set. Read also requires ServerGroupRef when there is more than one
    /// part.
    /// </summary>
    internal sealed class CheckinRebindIntent {
        public int Schema { get; set; } = 1;
        public long Revision { get; set; }
        public Guid RootId { get; set; }
        public Guid Generation { get; set; }
        public Guid Owner { get; set; }
        public Guid? ServerGroupRef { get; set; }
        public string Phone { get; set; }
        public string Wallet { get; set; }
        public string Stage { get; set; }
        public bool Completed { get; set; }
        public bool CompletionObserved { get; set; }
        public bool Conflict { get; set; }
        public bool BindStarted { get; set; }
        public bool Bound { get; set; }
        public int? Points { get; set; }
        public bool CalculationStarted { get; set; }
        public bool Calculated { get; set; }
        public bool NativeVerified { get; set; }
        public bool Published { get; set; }
        public SmartWallet.GetCustomerInfoResponse Balance { get; set; }
        public PrebillGroup OldPrebill { get; set; }
        public PrebillGroup Successor { get; set; }
        public List<CheckinRebindPart> Parts { get; set; } = new List<CheckinRebindPart>();
        public List<Guid> AffectedIds { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// The per-order part of an intent. It holds the order's Old and Next data and the Request,
    /// along with step flags for cancelling, creating and applying.
    /// </summary>
    internal sealed class CheckinRebindPart {
        public Guid NativeId { get; set; }
        public string BasketHash { get; set; }
        /// <summary>
        /// With NullValueHandling.Ignore, the property is left out of the JSON when it is null
        /// instead of being written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PointsOnlyTwoPosScopeHash { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string NumericTwoPosNativeScopeHash { get; set; }
        public string RouteHash { get; set; }
        public SwipData Old { get; set; }
        public SwipData Next { get; set; }
        public SwipOrder Request { get; set; }
        public bool Positional { get; set; }
        public bool BillCanceled { get; set; }
        public bool CancelStarted { get; set; }
        public bool Canceled { get; set; }
        public OperationRecord CancelReceipt { get; set; }
        public bool CreateStarted { get; set; }
        public bool Created { get; set; }
        public bool Applied { get; set; }
    }

    internal sealed class CheckinRebindJournal {
        private readonly string directory;
        internal CheckinRebindJournal(string directory) { this.directory = directory; }
        /// <summary>
        /// Each access builds a new instance pointing at a fixed subfolder of the plugin data
        /// directory, so no state is shared between uses.
        /// </summary>
        internal static CheckinRebindJournal Current {
            get { return new CheckinRebindJournal(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "checkin-rebind-v1")); }
        }
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so the intent for a root is at
        /// directory/&lt;root&gt;.json and each member is at directory/members/&lt;id&gt;.json.
        /// </summary>
        private string PathFor(Guid root) { return Path.Combine(directory, root.ToString("N") + ".json"); }
        private string MemberPath(Guid id) { return Path.Combine(directory, "members", id.ToString("N") + ".json"); }
        private sealed class Member {
            public Guid NativeId { get; set; }
            public Guid RootId { get; set; }
            public Guid Generation { get; set; }
        }
        private sealed class PriorEvidence {
            public PrebillGroup Group { get; set; }
            public List<SwipData> Orders { get; set; }
            public List<OperationRecord> Cancellations { get; set; }
        }
        /// <summary>
        /// Makes a deep copy by a JSON round trip, so only what Newtonsoft serializes carries over.
        /// </summary>
        internal static T Copy<T>(T value) { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value)); }
        /// <summary>
        /// Opening the lock file with FileShare.None makes the lease exclusive, and disposing the
        /// returned stream releases it. A second lease on the same root fails with IOException,
        /// which becomes OrderBusyException. The lock file itself stays on disk.
        /// </summary>
        internal IDisposable Lease(Guid root) {
            Directory.CreateDirectory(directory);
            try { return new FileStream(PathFor(root) + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.", null); }
        }
        internal CheckinRebindIntent Read(Guid root) {
            var value = AtomicJsonFile.Read<CheckinRebindIntent>(PathFor(root), false);
            // A missing intent is returned as null. A present one must pass every check: schema 1,
            // a RootId matching the requested root, non-empty root, Generation and Owner, and at
            // least one part.
            if (value != null && (value.Schema != 1 || value.RootId != root || root == Guid.Empty || value.Generation == Guid.Empty ||
                value.Owner == Guid.Empty || value.Parts == null || value.Parts.Count == 0 ||
                value.Parts.Any(x => x == null || x.NativeId == Guid.Empty || x.Old?.order != null && x.Request == null) || value.Parts.Select(x => x.NativeId).Distinct().Count() != value.Parts.Count ||
                value.AffectedIds == null || value.Parts.Count > 1 && !value.ServerGroupRef.HasValue || value.Completed && (!value.Published || !value.NativeVerified || !value.Calculated || !value.Bound)))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return value;
        }
        /// <summary>
        /// Looks up the intent for an order. A member file is used when present; otherwise the
        /// order id itself is tried as a root, then its related roots.
        /// </summary>
        internal CheckinRebindIntent Find(Guid nativeId) {
            var member = AtomicJsonFile.Read<Member>(MemberPath(nativeId), false);
            if (member == null) {
                var value = Read(nativeId);
                // When the journal directory does not exist, nothing has been journaled yet, so
                // null is returned without querying storage or live orders.
                if (value != null || !Directory.Exists(directory)) return value;
                var order = SyleLor.Storage?.GetData(nativeId);
                Guid? live = PluginContext.Operations.TryGetOrderById(nativeId)?.ParentOrderId;
                // The candidates are the stored prebill_root and parentOrderId and the live parent
                // id, with empty values, the order itself and duplicates removed. For example,
                // prebill_root R, parentOrderId R and no live parent give [R].
                var related = new[] { order?.prebill_root, order?.parentOrderId, live }
                    .Where(x => x.HasValue && x.Value != Guid.Empty && x.Value != nativeId).Select(x => x.Value).Distinct().ToArray();
                foreach (var root in related) {
                    var candidate = Read(root);
                    if (candidate == null) continue;
                    // Finding an intent when more than one distinct root exists is ambiguous. For
                    // example, prebill_root A and live parent B, with an intent at A, gives a
                    // length of 2 and stops with root-mismatch.
                    if (related.Length != 1)
                        throw DiscoveryRejected(nativeId, "root-mismatch");
                    if (candidate.Parts.Any(x => x.NativeId == nativeId) || candidate.AffectedIds.Contains(nativeId)) return candidate;
                    // A completed intent that does not list the order is skipped and the search
                    // goes on. An unfinished one stops the search, because that order may be
                    // affected.
                    if (!candidate.Completed)
                        throw DiscoveryRejected(nativeId, "membership-mismatch");
                }
                return null;
            }
            if (member.NativeId != nativeId || member.RootId == Guid.Empty || member.Generation == Guid.Empty)
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            var result = Read(member.RootId) ?? throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            // The member must appear in the intent as a part, the root or an affected id, or the
            // journal is treated as damaged.
            if (!result.Parts.Any(x => x.NativeId == nativeId) && result.RootId != nativeId && !result.AffectedIds.Contains(nativeId))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            // Begin writes the intent before EnsureMembers rewrites the member files, so for a
            // time a member can still carry an older generation. This is allowed only while the
            // intent is not completed.
            if (member.Generation != result.Generation && result.Completed)
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            return result;
        }
        /// <summary>
        /// Logs the reason and returns the exception without throwing it, so that Find throws it.
        /// </summary>
        private static InvalidOperationException DiscoveryRejected(Guid nativeId, string reason) {
            SafeLog.Info("SWIP-REBIND stage=member-discovery decision=stop reason=" + reason + " requestSent=false operation=" +
                AtomicJsonFile.Hash(nativeId.ToString("N")).Substring(0, 12));
            return new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
        }
        /// <summary>
        /// Begin refuses to replace an unfinished intent and archives a completed one before
        /// starting. Revision continues from the previous intent: after revision 7 the new intent
        /// gets 8, and a fresh root gets 1. The intent is written before its member files.
        /// </summary>
        internal void Begin(CheckinRebindIntent value) {
            var active = Read(value.RootId);
            if (active != null) {
                if (!active.Completed)
                    throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
                Archive(active);
            }
            value.Revision = (active?.Revision ?? 0) + 1;
            AtomicJsonFile.Write(PathFor(value.RootId), value);
            EnsureMembers(value);
        }
        internal void EnsureMembers(CheckinRebindIntent value) {
            // Every part, every affected id and the root get a member file, each written at most
            // once per id because of Distinct.
            foreach (Guid id in value.Parts.Select(x => x.NativeId).Concat(value.AffectedIds).Concat(new[] { value.RootId }).Distinct()) {
                var member = AtomicJsonFile.Read<Member>(MemberPath(id), false);
                // An id already claimed by a different root blocks the rebind. Member files for
                // the same root that carry an older generation are rewritten.
                if (member != null && member.RootId != value.RootId)
                    throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                if (member == null || member.Generation != value.Generation)
                    AtomicJsonFile.Write(MemberPath(id), new Member { NativeId = id, RootId = value.RootId, Generation = value.Generation });
            }
        }
        /// <summary>
        /// The caller's copy must match the stored Generation and Revision. For example, stored 3
        /// and caller 3 gives a write of 4, and another copy still holding 3 then fails. Revision
        /// is raised on the caller's own object.
        /// </summary>
        internal void Save(CheckinRebindIntent value) {
            var active = Read(value.RootId) ?? throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
            if (active.Generation != value.Generation || active.Revision != value.Revision)
                throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            var previous = value.Revision;
            // The checked keyword makes an overflow at long.MaxValue throw instead of wrapping
            // around to a negative value.
            value.Revision = checked(previous + 1);
            try { AtomicJsonFile.Write(PathFor(value.RootId), value); }
            catch { value.Revision = previous; throw; }
        }
        /// <summary>
        /// Writes the intent once to history/&lt;generation&gt;.json. Archiving the same content
        /// again does nothing, and different content is treated as corruption. The two are compared
        /// as serialized JSON strings.
        /// </summary>
        internal void Archive(CheckinRebindIntent value) {
            string history = Path.Combine(directory, "history", value.Generation.ToString("N") + ".json");
            var existing = AtomicJsonFile.Read<CheckinRebindIntent>(history, false);
            if (existing == null) AtomicJsonFile.Write(history, value);
            else if (JsonConvert.SerializeObject(existing) != JsonConvert.SerializeObject(value))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
        }
        internal void ArchivePrior(CheckinRebindIntent value) {
            // Prior evidence is written only after every part is Canceled and has a CancelReceipt.
            if (value.Parts.Any(x => !x.Canceled || x.CancelReceipt == null))
                throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            var evidence = new PriorEvidence {
                Group = value.OldPrebill,
                Orders = value.Parts.Select(x => x.Old).ToList(),
                Cancellations = value.Parts.Select(x => x.CancelReceipt).ToList()
            };
            // Follows the same write-once rule as Archive, under prior/<generation>.json.
            string prior = Path.Combine(directory, "prior", value.Generation.ToString("N") + ".json");
            var existing = AtomicJsonFile.Read<PriorEvidence>(prior, false);
            if (existing == null) AtomicJsonFile.Write(prior, evidence);
            else if (JsonConvert.SerializeObject(existing) != JsonConvert.SerializeObject(evidence))
                throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
        }
    }

    internal static class CheckinRebindIdentity {
        internal static (string Wallet, string Phone) Read(IViewManager view) {
            var options = new List<string>();
            // The offered formats come from settings, and when only one is enabled the chooser is
            // skipped.
            if (Properties.Settings.Default.enableWalletIdentityNew) options.Add("Wallet");
            if (Properties.Settings.Default.enablePhoneIdentityNew) options.Add("Телефон");
            if (options.Count == 0)
                throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            int option = options.Count == 1 ? 0 : view.ShowChooserPopup("swip - выберите формат", options, -1);
            // A chooser result of -1 or any out-of-range index counts as cancellation.
            if (option < 0 || option >= options.Count) throw new PaymentActionCancelledException();
            bool phone = options[option] == "Телефон";
            var result = view.ShowExtendedInputDialog(phone ? "Введите телефон" : "Введите Wallet Id", "", phone ?
                new ExtendedInputDialogSettings { EnablePhone = true, EnableCardSlider = true, TabTitlePhone = "Телефон"} :
                new ExtendedInputDialogSettings { EnableBarcode = true, EnableCardSlider = true, TabTitleBarcode = "Wallet ID" });
            // The phone or barcode result is used depending on the mode, with the card Track2 as a
            // fallback when neither gives text.
            string text = phone ? (result as PhoneInputDialogResult)?.PhoneNumber : (result as BarcodeInputDialogResult)?.Barcode;
            string value = text ?? (result as CardInputDialogResult)?.Track2;
            if (string.IsNullOrWhiteSpace(value)) throw new PaymentActionCancelledException();
            value = value.Trim();
            if (phone) {
                // Leading plus signs are allowed, then only digits. For example, "+7912" is
                // accepted, while "+" alone or "79-12" is rejected. Phone numbers are returned in
                // the second slot.
                if (value.TrimStart('+').Length == 0 || !value.TrimStart('+').All(char.IsDigit))
                    throw new PaymentActionCancelledException();
                return (null, value);
            }
            // The value must parse as a positive long but is returned as the trimmed text. For
            // example, "00123" passes as 123 but comes back as "00123".
            if (!long.TryParse(value, out long wallet) || wallet <= 0) throw new PaymentActionCancelledException();
            return (value, null);
        }
        internal static int Points(IViewManager view, CheckinRebindIntent intent) {
            var values = intent.Parts.Select(x => x.Next).ToArray();
            // Sums availablePoints across the Next data of every part, counting a missing result
            // as 0. The earned text gets the full array only when there are several parts.
            int available = values.Sum(x => x.manual_response?.pointCalcResult?.availablePoints ?? 0);
            string earned = EarnedPointsDisplay.ForOrder(values[0], values.Length == 1 ? null : values);
            string text = "Доступно к начислению: " + earned + "\r\nДоступно к списанию: " + available;
            if (intent.Balance != null) text = "Клиент: " + intent.Balance.name + "\r\nБонусов: " + intent.Balance.balance + "\r\n" + text;
            // Choosing the first button leads to a withdrawal bounded from 0 to available; for
            // example, with 150 available, entering 200 throws. Every other path returns 0.
            if (available > 0 && view.ShowYesNoPopup("SWIP", text, "Списать", "Начислить")) {
                var withdraw = view.ShowInputDialog("Списание бонусов", InputDialogTypes.Number, available) as NumberInputDialogResult;
                if (withdraw == null) throw new PaymentActionCancelledException();
                if (withdraw.Number < 0 || withdraw.Number > available)
                    throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                return withdraw.Number;
            }
            // With nothing available the yes/no question is never shown because of the &&
            // short-circuit, so only this informational popup appears.
            if (available == 0) view.ShowClosePopup("SWIP", text + "\r\nНет бонусов доступных для списания. Бонусы будут начислены автоматически (если они доступны)", "Начислить");
            if (Properties.Settings.Default.show_notification_window) view.ShowOkPopup("SWIP", "Будут начислены бонусы");
            return 0;
        }
    }
}
