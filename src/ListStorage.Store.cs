using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>A row of the order store, keyed by the native order id.</summary>
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }

    /// <summary>
    /// The plugin's order store: one row per native order, kept in memory and persisted by
    /// Storage (data.json in the host's data directory, written through IncrementalGroupStore).
    /// Rows are changed in place by callers and made durable by Save. A row the cashier exited
    /// (cashier_detached) stays on disk as local exit evidence but is hidden from GetData,
    /// GetAllData and GetMatchingData. Reads that check the store throw once it is unavailable;
    /// GetRecoveryMapping, GetLocalExitEvidence and GetLocalExitSnapshot keep answering from
    /// memory so a cashier can still leave SWiP.
    /// </summary>
    public class ListStorage<T> where T : class, IStorageItem, new()
    {
        private readonly Storage<List<T>> storage; private readonly List<T> rows; private readonly object gate = new object();
        private readonly Dictionary<Guid, T[]> pairs = new Dictionary<Guid, T[]>();

        public ListStorage(string filename) { storage = new Storage<List<T>>(filename); rows = storage.GetData(); }

        internal string DataDirectory => storage.DataDirectory;

        private static SwipData Swip(T item) => item as SwipData;
        private static bool Visible(T item) => Swip(item)?.cashier_detached != true;
        private static bool Replica(T item) => Swip(item)?.remote_replica == true;
        /// <summary>Throws when the store is unavailable or another instance owns it.</summary>
        private List<T> Live() { storage.GetData(); return rows; }
        private T Row(Guid id) => rows.FirstOrDefault(x => x.orderId == id);
        /// <summary>Order ids stay unique: a row with the same id is replaced where it stands.</summary>
        private void Put(T item) { int index = rows.FindIndex(x => x.orderId == item.orderId); if (index < 0) rows.Add(item); else rows[index] = item; }
        private static void RequireMember(Guid id, Guid[] members) { if (members == null || !members.Contains(id)) throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа."); }

        internal T GetData(Guid orderId) { lock (gate) { var row = Live().FirstOrDefault(x => x.orderId == orderId); return row != null && Visible(row) ? row : null; } }
        /// <summary>rawWasPresent also reports a stored row that GetData hides.</summary>
        internal T GetDataWithRawPresence(Guid orderId, out bool rawWasPresent) { lock (gate) { var row = Live().FirstOrDefault(x => x.orderId == orderId); rawWasPresent = row != null; return row != null && Visible(row) ? row : null; } }
        internal IEnumerable<T> GetAllData() { lock (gate) { return Live().Where(Visible).ToArray(); } }
        internal IEnumerable<T> GetMatchingData(Func<T, bool> match) { lock (gate) { return Live().Where(x => Visible(x) && match(x)).ToArray(); } }
        /// <summary>The stored row itself, exited or not.</summary>
        internal T GetFinancialData(Guid orderId) { lock (gate) { return Live().FirstOrDefault(x => x.orderId == orderId); } }
        internal T[] GetFinancialSnapshot() { lock (gate) { return Live().ToArray(); } }
        internal T GetRecoveryMapping(Guid orderId) { lock (gate) { return Row(orderId); } }
        internal T GetLocalExitEvidence(Guid orderId) { lock (gate) { return Row(orderId); } }
        internal IEnumerable<T> GetLocalExitSnapshot() { lock (gate) { return rows.ToArray(); } }
        /// <summary>False when the store cannot answer; true with null when it knows no row.</summary>
        internal bool TryGetCurrentRecoveryMapping(Guid orderId, out T data) { try { data = GetFinancialData(orderId); return true; } catch (InvalidOperationException) { data = null; return false; } }
        internal bool TryGetResetData(Guid orderId, out T data) => TryGetCurrentRecoveryMapping(orderId, out data);
        /// <summary>The root, its split children and its prebill members.</summary>
        internal bool TryGetResetFamily(Guid root, out IEnumerable<T> family)
        {
            try { lock (gate) { family = Live().Where(x => x.orderId == root || Swip(x)?.parentOrderId == root || Swip(x)?.prebill_root == root).ToArray(); } return true; }
            catch (InvalidOperationException) { family = null; return false; }
        }
        /// <summary>
        /// The two stored children of the order's split parent, or null. The same array comes back
        /// while both rows are the same instances, so callers may compare it by reference.
        /// </summary>
        internal T[] GetRestoredSplitPair(Guid orderId)
        {
            lock (gate)
            {
                var parent = Swip(Live().FirstOrDefault(x => x.orderId == orderId))?.parentOrderId;
                if (!parent.HasValue) return null;
                var pair = rows.Where(x => Swip(x)?.parentOrderId == parent).ToArray();
                if (pair.Length != 2) return null;
                if (pairs.TryGetValue(parent.Value, out var known) && known.SequenceEqual(pair)) return known;
                pairs[parent.Value] = pair;
                return pair;
            }
        }

        internal void AddData(T data, bool makePersistentChanges = false) { lock (gate) { Live(); Put(data); if (makePersistentChanges) Save(data.orderId); } }
        internal void AddDataForGroup(T data, Guid[] members) { RequireMember(data.orderId, members); lock (gate) { Live(); Put(data); } }
        internal void RemoveData(Guid orderId) { lock (gate) { Live().RemoveAll(x => x.orderId == orderId); } }
        internal void RemoveDataForGroup(Guid orderId, Guid[] members) { RequireMember(orderId, members); RemoveData(orderId); }
        /// <summary>Removes the very row whose server cancel is confirmed for the scope, durably.</summary>
        internal void RemoveConfirmedApplication(T current, string scope)
        {
            lock (gate)
            {
                if (!ReferenceEquals(Live().FirstOrDefault(x => x.orderId == current.orderId), current) || !FinalOperations.ApplicationCancelConfirmed(Swip(current), scope))
                    throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
                rows.Remove(current);
                Save(current.orderId);
            }
        }

        /// <summary>With an id only that order's group is written; without one, the whole store.</summary>
        internal void Save(Guid? orderId = null) { lock (gate) { if (orderId.HasValue) storage.SaveGroup(new[] { orderId.Value }); else storage.Save(); } }
        internal void SaveGroup(Guid[] orderIds) { lock (gate) { storage.SaveGroup(orderIds); } }
        internal void SaveAndSync(Guid? orderId = null) { Save(orderId); if (orderId.HasValue) Sync(orderId.Value); }
        internal void SaveGroupAndSync(Guid[] members, Guid? orderId) { SaveGroup(members); foreach (var id in orderId.HasValue ? new[] { orderId.Value } : members) Sync(id); }
        /// <summary>
        /// Hands the order's JSON to the other terminals. Only the owner sends: a replica or a
        /// missing row sends nothing.
        /// </summary>
        internal void Sync(Guid orderId)
        {
            string snapshot;
            lock (gate) { var row = Live().FirstOrDefault(x => x.orderId == orderId); if (row == null || Replica(row)) return; snapshot = JsonConvert.SerializeObject(row); }
            Host.BraratroReplicaTransport.Schedule(orderId, snapshot);
        }
        /// <summary>
        /// Merges a row sent by another terminal. It is kept as remote_replica; it replaces an
        /// earlier replica of the order but never a row this terminal owns, and it is not sent on.
        /// </summary>
        internal void AcceptReplica(T replica)
        {
            var data = Swip(replica);
            if (replica == null || replica.orderId == Guid.Empty) return;
            if (data != null) data.remote_replica = true;
            lock (gate)
            {
                var existing = Live().FirstOrDefault(x => x.orderId == replica.orderId);
                if (existing != null && !Replica(existing)) return;
                Put(replica);
                Save(replica.orderId);
            }
        }

        /// <summary>
        /// Replaces the row by its cashier-exit copy. With the order's server id the save may take
        /// the store's isolated local-exit path.
        /// </summary>
        internal void MarkCashierExit(Guid orderId, string server = null)
        {
            lock (gate)
            {
                int index = Live().FindIndex(x => x.orderId == orderId);
                var row = index < 0 ? null : Swip(rows[index]);
                if (row == null || row.cashier_detached) return;
                rows[index] = (T)(object)row.WithCashierExit();
                storage.Save(server == null ? null : ((Guid, string)?)(orderId, server));
            }
        }
        internal bool HasCashierExit(Guid orderId) { lock (gate) { return Swip(Live().FirstOrDefault(x => x.orderId == orderId))?.cashier_detached == true; } }
        internal Guid? CashierParent(Guid orderId) { lock (gate) { return Swip(Live().FirstOrDefault(x => x.orderId == orderId))?.parentOrderId; } }
        /// <summary>Server order id to native order id of every exited row.</summary>
        internal IEnumerable<KeyValuePair<string, Guid>> CashierIdentities()
        {
            lock (gate) { return Live().Select(Swip).Where(x => x != null && x.cashier_detached && !string.IsNullOrWhiteSpace(x.order?.Id)).Select(x => new KeyValuePair<string, Guid>(x.order.Id, x.orderId)).ToArray(); }
        }
        /// <summary>Releases the attempt's rows once the archived receipt validates them; the receipt keeps the history.</summary>
        internal void DetachFailedCheckin(Host.FailedCheckinAttempt.FailedCheckinDetachProof proof)
        {
            lock (gate)
            {
                var receipt = proof.Validate(Live().Where(Visible).OfType<SwipData>().ToArray());
                rows.RemoveAll(x => receipt.NativeIds.Contains(x.orderId));
                storage.Save();
            }
        }
        /// <summary>Clears the stored links the exit receipt names. Repeatable.</summary>
        internal void DetachPrepaidCheckin(Host.CheckinPrepaymentDetach.DetachProof proof)
        {
            lock (gate)
            {
                var ids = proof.Validate(Live().OfType<SwipData>().ToArray());
                rows.RemoveAll(x => ids.Contains(x.orderId));
                storage.Save();
            }
        }
        /// <summary>
        /// Removes the reset calculation so a successor can map the order; a row that already
        /// holds another server order stays.
        /// </summary>
        internal void RetireResetMapping(Guid orderId, T old)
        {
            lock (gate)
            {
                var row = Live().FirstOrDefault(x => x.orderId == orderId);
                if (row == null || !ReferenceEquals(row, old) && Swip(row)?.order?.Id != Swip(old)?.order?.Id) return;
                rows.Remove(row);
                Save(orderId);
            }
        }
        /// <summary>
        /// Records on the stored calculation of oldServer that it was reset under epoch, before or
        /// after payment, and which rebind generation it retired. Any other row is left alone.
        /// </summary>
        internal void SaveResetCertificate(Guid nativeId, string oldServer, Guid epoch, bool beforePayment, Guid? retiredRebindGeneration)
        {
            lock (gate)
            {
                var row = Swip(Live().FirstOrDefault(x => x.orderId == nativeId));
                if (row == null || row.order?.Id != oldServer) return;
                row.calculation_reset_epoch = epoch;
                row.calculation_reset_before_payment = beforePayment;
                row.calculation_retired_rebind_generation = retiredRebindGeneration;
                Save(nativeId);
            }
        }
    }
}
