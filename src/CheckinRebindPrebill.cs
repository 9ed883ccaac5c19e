/*
 * Decides whether a fast-food prebill group reflects a finished, fully consistent customer rebind,
 * and restores a part's local record to the rebind's replacement order. Both methods start from
 * the journal intent found by the group's OrderId. HasVerifiedGeneration cross-checks that intent
 * against the old prebill, the successor snapshot, the live group and the incoming data, and
 * answers only true or false. TryRestore either confirms that local data already points at the
 * replacement, or stores the journal's replacement record and relinks native orders; when neither
 * is possible it throws with a user-facing message. Structural comparisons go through Same, which
 * compares JSON serializations.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class CheckinRebindPrebill
    {
        internal static bool HasVerifiedGeneration(PrebillGroup group, SwipData data)
        {
            // Any failed precondition yields false rather than an exception: a null group or data,
            // a parent that is not fast-food (a null fastfood flag counts as not), or a parent
            // rejected by CheckinRebindGroups.Origin.
            if (group == null || group.Parent?.fastfood != true || data == null || !CheckinRebindGroups.Origin(group.Parent)) return false;
            var intent = CheckinRebindJournal.Current.Find(group.OrderId);
            // The intent must have passed every stage flag and be owned by this terminal, with
            // exactly two parts on every side. The old prebill must carry a different GroupId than
            // the live group, while the successor carries the same one. Points and fingerprint
            // must match, and all three native-child lists must hold the same IDs in any order.
            // The last clause requires exactly one of Wallet and Phone to be non-blank, so both
            // set or both blank fails.
            if (!(intent != null && intent.Completed && !intent.Conflict && intent.Bound && intent.Calculated && intent.NativeVerified && intent.Published && intent.Points.HasValue && intent.Owner == group.OwnerTerminalId && intent.RootId == group.OrderId && intent.ServerGroupRef == group.GroupId && intent.OldPrebill != null && intent.Successor != null && intent.Parts.Count == 2 && group.Parts?.Count == 2 && group.NativeChildren?.Count == 2 && intent.OldPrebill.GroupId != group.GroupId && intent.OldPrebill.OrderId == group.OrderId && intent.Successor.GroupId == group.GroupId && intent.Successor.OrderId == group.OrderId && group.Points == intent.Points && group.Fingerprint == intent.Successor.Fingerprint &&
                Same(group.Parent, intent.OldPrebill.Parent) && Same(group.Parent, intent.Successor.Parent) &&
                group.NativeChildren.OrderBy(x => x).SequenceEqual(intent.Parts.Select(x => x.NativeId).OrderBy(x => x)) &&
                group.NativeChildren.OrderBy(x => x).SequenceEqual(intent.OldPrebill.NativeChildren.OrderBy(x => x)) &&
                group.NativeChildren.OrderBy(x => x).SequenceEqual(intent.Successor.NativeChildren.OrderBy(x => x)) && string.IsNullOrWhiteSpace(intent.Wallet) != string.IsNullOrWhiteSpace(intent.Phone))) return false;
                // Each journal part is matched to its entry in the old prebill, the live group and
                // the successor by native order ID; SingleOrDefault throws, rather than returning
                // false, if any list holds two entries with that ID.
                foreach (var saved in intent.Parts)
                {
                    var old = intent.OldPrebill.Parts.SingleOrDefault(x => x.NativeOrderId == saved.NativeId);
                    var active = group.Parts.SingleOrDefault(x => x.NativeOrderId == saved.NativeId);
                    var successor = intent.Successor.Parts.SingleOrDefault(x => x.NativeOrderId == saved.NativeId);
                    // The old prebill must still reference the pre-rebind server order, while the
                    // live group and the successor reference the new one, and no new server ID may
                    // reuse an old one. The request's MerchantOrderId must be absent from the old
                    // prebill yet echoed by the new order, and both must point to this GroupId.
                    // Routing fields must be unchanged across all three snapshots, and the stored
                    // cancel receipt must equal what CancelEvidence recomputes for the part.
                    if (!saved.Canceled || !saved.Created || !saved.Applied || saved.CancelReceipt == null || saved.Next?.order == null || saved.Next.manual_response == null || active == null || old == null || successor == null || old.ServerOrderId != saved.Old.order.Id || active.ServerOrderId != saved.Next.order.Id || successor.ServerOrderId != active.ServerOrderId || intent.Parts.Any(x => x.Old.order.Id == active.ServerOrderId) || intent.OldPrebill.Parts.Any(x => x.Request.MerchantOrderId == saved.Request.MerchantOrderId) || saved.Next.order.MerchantOrderId != saved.Request.MerchantOrderId || saved.Next.order.parentOrderRef != group.GroupId.ToString() || saved.Request.parentOrderRef != group.GroupId.ToString() || !Same(saved.Request, active.Request) || !Same(active.Request, successor.Request) || !Same(saved.Next.manual_response, active.Calculation) || !Same(active.Calculation, successor.Calculation) || active.Pos != saved.Next.pos || active.Pos != old.Pos || active.Pos != successor.Pos || active.PointOfSaleId != old.PointOfSaleId || active.PointOfSaleId != successor.PointOfSaleId || active.MerchantId != old.MerchantId || active.MerchantId != successor.MerchantId || active.StoreId != old.StoreId || active.StoreId != successor.StoreId || active.CashId != old.CashId || active.CashId != successor.CashId || saved.Next.wallet_id != intent.Wallet || saved.Next.phone != intent.Phone || !Same(saved.CancelReceipt, CheckinCustomerRebind.CancelEvidence(saved))) return false;
                }
            // The incoming data must belong to one of the two journal parts and already carry that
            // part's new server order, rooted at this group's order with the rebind's wallet and
            // phone; a null data.order yields false.
            var child = intent.Parts.SingleOrDefault(x => x.NativeId == data.orderId);
            return child != null && data.order?.Id == child.Next.order.Id && data.prebill_root == group.OrderId && data.parentOrderId == group.OrderId && data.wallet_id == intent.Wallet && data.phone == intent.Phone;
        }

        /// <summary>
        /// Two nulls compare unequal, so a Calculation or Request missing on both sides still fails
        /// the check; equality also depends on the property order and formatting that serialization
        /// produces.
        /// </summary>
        private static bool Same(object left, object right) { return left != null && right != null && JsonConvert.SerializeObject(left) == JsonConvert.SerializeObject(right); }

        internal static bool TryRestore(PrebillGroup group, PrebillPart part)
        {
            var intent = CheckinRebindJournal.Current.Find(group.OrderId);
            // False means there is nothing to restore from, either because no intent is journaled
            // or because the intent belongs to another server group; no exception is thrown in
            // that case.
            if (intent == null || intent.ServerGroupRef != group.GroupId) return false;
            // EnsureReady runs only once an intent for this group exists, and before anything else
            // is inspected.
            CheckinRebindGuard.EnsureReady(group.OrderId, "prebill-restore");
            // The replacement must match both the part's native ID and its current server order
            // ID, so a part still showing the old server order finds none and the next check
            // throws.
            var replacement = intent.Parts.SingleOrDefault(x => x.NativeId == part.NativeOrderId && x.Next?.order?.Id == part.ServerOrderId);
            if (!intent.Completed || replacement == null || intent.OldPrebill == null)
                throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
            var local = SyleLor.Storage.GetData(replacement.NativeId);
            // Local data already on the replacement order and rooted at this group counts as
            // restored, provided its wallet, phone, MerchantOrderId and parent reference agree
            // with the journal; any mismatch throws instead of returning true.
            if (local?.order?.Id == part.ServerOrderId && local.prebill_root == group.OrderId)
            {
                if (local.wallet_id != intent.Wallet || local.phone != intent.Phone || local.wallet_id != replacement.Next.wallet_id || local.phone != replacement.Next.phone || local.order.MerchantOrderId != replacement.Next.order.MerchantOrderId || local.order.parentOrderRef != group.GroupId.ToString())
                    throw new InvalidOperationException("SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.");
                return true;
            }
            // A close or financial operation with an unknown or pending outcome blocks the
            // restore, as do local data pointing at neither the old nor the new server order and a
            // part that is already paid or canceled.
            if (local?.close_outcome_unknown == true || local?.financial_operation_pending == true)
                throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            if (local != null && local.order?.Id != replacement.Old.order.Id)
                throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            if (part.Paid || part.Canceled)
                throw new InvalidOperationException("SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.");
            // Reached only when local data is absent or still on the old order: the journal's copy
            // of the replacement record is stored first, then native links are rebuilt from the
            // intent.
            CheckinCustomerRebind.Store(CheckinRebindJournal.Copy(replacement.Next));
            SyleLor.RebindRestoreNativeLinks(intent);
            return true;
        }
    }
}
