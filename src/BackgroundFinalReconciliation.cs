/*
 * Runs three reconciliation queues on one background loop: create recovery, financial
 * reconciliation and local loyalty recovery. Each pass ticks every queue, rotating which queue
 * goes first, and then waits up to five seconds or until cancellation. Pruning and history
 * maintenance run once an hour. BackgroundLocalRecovery finds orders whose loyalty outcome is
 * unknown. It keys their work by order id plus a hash that includes a fingerprint of the stored
 * loyalty receipt, so a changed receipt yields a new key. Receipt fingerprints are cached and
 * invalidated by a file watcher, per-key generations and a global epoch, while work state lives in
 * AutomaticWorkStore under the data directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Modules.Loyalty;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
   static class BackgroundFinalReconciliation
   {
      /// <summary>
      /// Each access builds a new service. Start captures one instance for its queue, while
      /// Discover and Reconcile below each build their own.
      /// </summary>
      static FinancialReconciliationService Service => new FinancialReconciliationService(BraratroFinancialModule.Create());

      internal static void Start()
      {
         var service = Service;
         var creates = new ReconciliationQueue(CreateRecovery.Discover, CreateRecovery.Check, ex => SafeLog.Error(ex), SafeLog.Info, CreateRecovery.NextDue, CreateRecovery.IsActive, 5);
         var queue = new ReconciliationQueue(service.Discover, (key, token) => service.Reconcile(key, token, null), ex => SafeLog.Error(ex), SafeLog.Info, service.NextDue, service.IsActive, 5);
         var loyalty = new ReconciliationQueue(BackgroundLocalRecovery.Discover, BackgroundLocalRecovery.Run,
            ex => SafeLog.Error(ex), SafeLog.Info, BackgroundLocalRecovery.NextDue, BackgroundLocalRecovery.IsActive, 30);
         PluginRuntime.Run(token =>
         {
            DateTime next = DateTime.MinValue;
            var queues = new[] { queue, loyalty, creates };
            // The starting queue advances every pass, so no queue always ticks first: pass 0 runs
            // queue, loyalty, creates; pass 1 runs loyalty, creates, queue.
            int first = 0;
            while (!token.IsCancellationRequested)
            {
               for (int i = 0; i < queues.Length; i++)
                  queues[(first + i) % queues.Length].Tick(DateTime.UtcNow, token);
               first = (first + 1) % queues.Length;
               // Because next starts at MinValue, maintenance runs on the first pass and then
               // roughly hourly. Its errors are logged so the loop keeps running.
               if (DateTime.UtcNow >= next)
               {
                  try { BackgroundFinancialObserver.Prune(); SafeLog.Info("SELNOREN-HISTORY removed=" + LocalHistoryMaintenance.Run()); }
                  catch (Exception ex) { SafeLog.Error(ex); }
                  next = DateTime.UtcNow.AddHours(1);
               }
               // WaitOne returns true when the token is cancelled, so the loop exits at once
               // instead of sleeping the full five seconds.
               if (token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5))) break;
            }
         }, "FinalReconciliation");
      }

      internal static IEnumerable<string> Discover() => Service.Discover();
      internal static bool Reconcile(string key, CancellationToken token, Func<Uri, IDictionary<string, string>, TransportReply> reader = null)
         => Service.Reconcile(key, token, reader);
   }

   static class BackgroundLocalRecovery
   {
      /// <summary>
      /// The clock is replaceable and feeds registration, reservation and the end of each attempt.
      /// </summary>
      internal static Func<DateTime> Clock = () => DateTime.UtcNow;

      static string Root => PluginContext.Integration.GetDataStorageDirectoryPath();
      static AutomaticWorkStore Work => new AutomaticWorkStore(Root);
      /// <summary>
      /// receiptRevision caches a fingerprint per "directory:guid" key, and receiptGeneration
      /// counts invalidations of that key. Bumping receiptEpoch on a watcher error invalidates
      /// every cached fingerprint at once.
      /// </summary>
      static readonly ConcurrentDictionary<string, ReceiptVersion> receiptRevision = new ConcurrentDictionary<string, ReceiptVersion>();
      static readonly ConcurrentDictionary<string, long> receiptGeneration = new ConcurrentDictionary<string, long>();
      static readonly ConcurrentDictionary<string, FileSystemWatcher> watchers = new ConcurrentDictionary<string, FileSystemWatcher>();
      static long receiptEpoch;
      sealed class ReceiptVersion
      {
         internal string Fingerprint;
         internal long Generation;
         internal long Epoch;
      }

      /// <summary>
      /// Builds the same key format that Revision uses, so a receipt written in-process is
      /// invalidated without waiting for the watcher. Unparsable ids and errors are ignored.
      /// </summary>
      internal static void NotifyReceipt(string attempt)
      {
         try
         {
            if (Guid.TryParse(attempt, out Guid value))
               Invalidate(Path.Combine(Root, "loyalty-receipts-v1") + ":" + value.ToString("N"));
         }
         catch { }
      }

      static void Invalidate(string key)
      {
         // The generation is bumped before the cache entry is removed. A fingerprint computed
         // concurrently under the old generation then fails the check in Revision and is
         // discarded.
         receiptGeneration.AddOrUpdate(key, 1, (k, v) => v + 1);
         receiptRevision.TryRemove(key, out _);
      }

      static string Revision(string attempt)
      {
         // An unparsable or empty id gives "missing", which Run parks as AwaitData.
         if (!Guid.TryParse(attempt, out var id) || id == Guid.Empty) return "missing";
         string directory = Path.Combine(Root, "loyalty-receipts-v1");
         Directory.CreateDirectory(directory);
         // One watcher per directory is created on first use and kept. Only file names that parse
         // as N-format Guids invalidate a key; other files are ignored.
         watchers.GetOrAdd(directory, path =>
         {
            var watcher = new FileSystemWatcher(path)
            {
               NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            Action<string> signal = name =>
            {
               if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "N", out var changed))
                  Invalidate(path + ":" + changed.ToString("N"));
            };
            watcher.Changed += (s, e) => signal(e.Name);
            watcher.Created += (s, e) => signal(e.Name);
            watcher.Deleted += (s, e) => signal(e.Name);
            watcher.Renamed += (s, e) => signal(e.Name);
            // A watcher error may mean lost events, so all cached fingerprints are dropped and the
            // epoch is advanced.
            watcher.Error += (s, e) =>
            {
               Interlocked.Increment(ref receiptEpoch);
               receiptRevision.Clear();
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
         });
         string key = directory + ":" + id.ToString("N");
         // If the generation or epoch changed while a fingerprint was being computed, the entry is
         // dropped and computed once more. A second mismatch returns "unstable".
         for (int pass = 0; pass < 2; pass++)
         {
         var version = receiptRevision.GetOrAdd(key, _ =>
         {
            long generation = receiptGeneration.GetOrAdd(key, 0);
            long epoch = Interlocked.Read(ref receiptEpoch);
            string value;
            try
            {
               var receipt = AtomicJsonFile.Read<LoyaltyReceipt>(Path.Combine(directory, id.ToString("N") + ".json"));
               // The fingerprint hashes only the listed receipt fields. A null read gives
               // "missing", and a read or hash failure gives "invalid".
               value = receipt == null ? "missing" : AtomicJsonFile.Hash(JsonConvert.SerializeObject(new
               {
                  receipt.Attempt,
                  receipt.ContextHash,
                  receipt.RequestHash,
                  receipt.HttpStatus,
                  receipt.Result
               }));
            }
            catch { value = "invalid"; }
            return new ReceiptVersion { Fingerprint = value, Generation = generation, Epoch = epoch };
         });
            if (version.Generation == receiptGeneration.GetOrAdd(key, 0) && version.Epoch == Interlocked.Read(ref receiptEpoch))
               return version.Fingerprint;
            receiptRevision.TryRemove(key, out _);
         }
         return "unstable";
      }

      /// <summary>
      /// Because the receipt fingerprint is part of the hash, a changed receipt gives the same
      /// order a new key and so a fresh work record.
      /// </summary>
      static string Key(SwipData data) => "loyalty-local:" + data.orderId.ToString("N") + ":" +
         AtomicJsonFile.Hash(data.loyalty_request_id + ":" + data.loyalty_request_hash + ":" +
            data.loyalty_context_hash + ":" + data.loyalty_requested_points + ":" + Revision(data.loyalty_request_id));

      internal static IEnumerable<string> Discover()
      {
         // The storage predicate is re-applied after the query, together with the detach check. An
         // error while building the key or checking eligibility skips the order rather than ending
         // discovery.
         foreach (SwipData data in SyleLor.Storage.GetMatchingData(candidate =>
            candidate.loyalty_outcome_unknown && !candidate.remote_replica && candidate.loyalty_requested_points.HasValue)
            .Where(x => x.loyalty_outcome_unknown && !x.remote_replica && x.loyalty_requested_points.HasValue &&
               !CheckinPrepaymentDetach.IsDetached(x.orderId)))
         {
            bool eligible;
            try { eligible = Eligible(data, Key(data)); }
            catch { eligible = false; }
            if (eligible) yield return data.orderId.ToString("N");
         }
      }

      sealed class StoppedMemo { internal string Key; }
      /// <summary>
      /// Weakly keyed by the SwipData instance, so an entry lives only as long as that object. It
      /// remembers a key already known to be stopped, which avoids reading the store again for it.
      /// </summary>
      static readonly ConditionalWeakTable<SwipData, StoppedMemo> stopped = new ConditionalWeakTable<SwipData, StoppedMemo>();
      static bool Eligible(SwipData data, string key)
      {
         if (stopped.TryGetValue(data, out var memo) && memo.Key == key) return false;
         // A missing record or one not stopped is eligible. A read failure falls through and is
         // remembered as stopped for this key.
         try { if (Work.Read(key)?.Stopped != true) return true; }
         catch { }
         stopped.GetValue(data, _ => new StoppedMemo()).Key = key;
         return false;
      }
      /// <summary>
      /// A bad id, missing data or any exception gives false.
      /// </summary>
      internal static bool IsActive(string id)
      {
         try
         {
            SwipData data = SyleLor.Storage.GetData(Guid.ParseExact(id, "N"));
            return data != null && data.loyalty_outcome_unknown && Eligible(data, Key(data));
         }
         catch { return false; }
      }
      /// <summary>
      /// Null when the data is gone, no work record exists for the current key, or anything throws.
      /// </summary>
      internal static DateTime? NextDue(string id)
      {
         try
         {
            SwipData data = SyleLor.Storage.GetData(Guid.ParseExact(id, "N"));
            return data == null ? (DateTime?)null : Work.Read(Key(data))?.NextUtc;
         }
         catch { return null; }
      }

      /// <summary>
      /// Returns true when the order no longer needs work or was parked. It returns false when the
      /// reservation fails for a work item that is not stopped, or when the error cause is busy,
      /// disk or access.
      /// </summary>
      internal static bool Run(string id, CancellationToken token)
      {
         token.ThrowIfCancellationRequested();
         SwipData data = SyleLor.Storage.GetData(Guid.ParseExact(id, "N"));
         if (data == null || !data.loyalty_outcome_unknown || data.remote_replica ||
            !data.loyalty_requested_points.HasValue || CheckinPrepaymentDetach.IsDetached(data.orderId))
            return true;
         string key = Key(data); var work = Work;
         work.Register(key, Clock(), TimeSpan.FromSeconds(30), 3, "Local", false);
         if (!work.TryReserve(key, Clock, out var reservation)) return work.IsStopped(key);
         using (reservation)
         {
            try
            {
               string revision = Revision(data.loyalty_request_id);
               // "missing" and "unstable" both park as AwaitData, so the work waits for receipt
               // data to settle.
               if (revision == "missing" || revision == "unstable") { work.Park(key, "AwaitData"); return true; }
               // If storage now returns a different instance, the order changed after it was read,
               // so it is parked as OrderChanged instead of being recovered.
               if (!ReferenceEquals(SyleLor.Storage.GetData(data.orderId), data) || CheckinPrepaymentDetach.IsDetached(data.orderId))
               { work.Park(key, "OrderChanged"); return true; }
               bool completed = SingleLoyaltyCalculation.RecoverStored(data.orderId);
               work.Park(key, completed ? "CompleteLocal" : "AwaitData");
               // A failure to signal the change is ignored, so it cannot alter the result that was
               // already parked.
               if (completed) { try { BackgroundWaiting.DataChanged(data.orderId); } catch { } }
               return true;
            }
            catch (Exception ex)
            {
               DiagnosticReason cause = DealerDiagnostics.Cause(ex);
               // These causes return false without parking. Any other exception parks the work as
               // InvalidContext.
               if (cause == DiagnosticReason.OrderBusy || cause == DiagnosticReason.Disk || cause == DiagnosticReason.Access) return false;
               work.Park(key, "InvalidContext"); return true;
            }
            finally { work.EndAttempt(key, Clock); if (work.IsStopped(key)) stopped.GetValue(data, _ => new StoppedMemo()).Key = key; }
         }
      }
   }
}
