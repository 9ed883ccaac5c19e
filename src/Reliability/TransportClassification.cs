/*
 * Keeps a journal of order-creation attempts as one JSON file per key in a single directory, and
 * checks every record on read, throwing the shared Uncertain error when a field breaks the
 * expected shape. New attempts are admitted through Begin or BeginInitialCheckin under a
 * directory-wide capacity lock. Response, Observe, RecordDnsNotSent and Complete then move a
 * record between observation states, each ending in Save, which rewrites the file and refreshes
 * the recovery catalog's eligibility flag. Per-key exclusion comes from AttemptLease, and
 * PruneCompleted removes old completed records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class CreateAttemptJournal
    {
        /// <summary>
        /// Every validation failure throws this one message, so a caller cannot tell from the
        /// message which check failed.
        /// </summary>
        internal const string Uncertain="SWiP: создание заказа не подтверждено. Обратитесь в поддержку.";
        internal const string DnsNotSent="DnsNotSent";
        private readonly string directory;
        private readonly int capacity;
        /// <summary>
        /// Obtained through RecoveryCatalog.For on each access rather than held in a field.
        /// </summary>
        private RecoveryCatalog Catalog{get{return RecoveryCatalog.For(directory);}}
        /// <summary>
        /// A new store is built on every access, rooted at the parent of the journal directory.
        /// </summary>
        private AutomaticWorkStore Work{get{return new AutomaticWorkStore(Path.GetDirectoryName(directory));}}
        /// <summary>
        /// Builds the work-store key. A Local CreatedUtc is converted to UTC first, so the same
        /// instant always yields the same ticks. For example, key "ab…" with ticks
        /// 638000000000000000 gives "create:ab…:638000000000000000". The local variant also appends
        /// a hash of the response payload, so a different payload produces a different work key.
        /// </summary>
        internal static string AutomaticKey(CreateAttempt attempt,bool local=false)
        {
            DateTime created=attempt.CreatedUtc;
            long ticks=created.Kind!=DateTimeKind.Local?created.Ticks:created.ToUniversalTime().Ticks;
            return (local?"create-local:":"create:")+attempt.Key+":"+ticks.ToString()
            +(local?":"+AtomicJsonFile.Hash(attempt.ResponsePayload??""):"");
        }
        internal CreateAttemptJournal(string directory,int capacity=2048)
        {this.directory=directory;this.capacity=capacity;}
        /// <summary>
        /// Initial check-ins use the scope "order:" plus the local order id in "N" format, and
        /// BeginInitialCheckin and HasUnacknowledgedInitialShape recompute it to confirm that a key
        /// belongs to its order.
        /// </summary>
        internal static string Key(string scope){return AtomicJsonFile.Hash(scope);}
        private string FileFor(string key)
        {
            // Accepts only exactly 64 lowercase hex characters, so uppercase keys, separators or
            // ".." never reach Path.Combine.
            if(key==null||key.Length!=64||key.Any(c=>"0123456789abcdef".IndexOf(c)<0))
                throw new InvalidOperationException(Uncertain);
            return Path.Combine(directory,key+".json");
        }
        internal CreateAttempt Read(string key)
        {
            CreateAttempt attempt=AtomicJsonFile.Read<CreateAttempt>(FileFor(key),false);
            if(attempt!=null)
            {
                Guid merchant;
                // A null result means no record. A stored record must be schema 1, carry its own
                // key, a non-empty merchant GUID and both hashes. A completed record must also be
                // ResponseReceived with a server id, and a DnsNotSent record must still have the
                // untouched initial check-in shape.
                if(attempt.Schema!=1||attempt.Key!=key||!Guid.TryParse(attempt.MerchantOrderId,out merchant)||merchant==Guid.Empty
                ||string.IsNullOrEmpty(attempt.RouteHash)||string.IsNullOrEmpty(attempt.RequestHash)
                ||(attempt.Completed&&(attempt.Observation!="ResponseReceived"||string.IsNullOrWhiteSpace(attempt.ServerId)))
                ||attempt.Observation==DnsNotSent&&!HasUnacknowledgedInitialShape(attempt))
                    throw new InvalidOperationException(Uncertain);
            }
            return attempt;
        }
        internal IEnumerable<string> Keys()
        {
            if(!Directory.Exists(directory)) return Array.Empty<string>();
            // Cuts each name at its first ".json", so "k.json", "k.json.bak" and "k.json.pending"
            // all yield "k" once. A key with only a backup or pending file is still listed.
            return Directory.GetFiles(directory).Select(Path.GetFileName)
            .Where(x=>x.EndsWith(".json",StringComparison.Ordinal)||x.EndsWith(".json.bak",StringComparison.Ordinal)||x.EndsWith(".json.pending",StringComparison.Ordinal))
            .Select(x=>x.Substring(0,x.IndexOf(".json",StringComparison.Ordinal))).Distinct().ToArray();
        }
        internal AttemptLease Lease(string key)
        {
            Directory.CreateDirectory(directory);
            // Called only to validate the key before any lock file is created.
            FileFor(key);
            string locks=Path.Combine(directory,"locks");
            Directory.CreateDirectory(locks);
            // One lock file per two-character key prefix, opened with FileShare.None. A second
            // open of the same file, even from this process, fails with IOException, and different
            // keys sharing a prefix block each other.
            return new AttemptLease(this,key,new FileStream(Path.Combine(locks,key.Substring(0,2)+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None));
        }
        internal IEnumerable<string> PendingKeys()
        {
            // Each candidate key is checked while holding its lease. A busy lock is rethrown as
            // OrderBusyException instead of being skipped.
            return Catalog.Keys(key=>
            {
                IDisposable lease;
                try{lease=Lease(key);}
                catch(IOException ex){throw new OrderBusyException("SWiP: операция заказа уже выполняется. Дождитесь результата.",ex);}
                using(lease){return Eligible(key);}
            });
        }
        /// <summary>
        /// Counts as pending only when the attempt is unfinished and Unknown, RetryLater, or
        /// ResponseReceived with both a local order id and a payload. A missing work record counts
        /// as not stopped.
        /// </summary>
        private bool Eligible(string key)
        {
            CreateAttempt attempt=Read(key);
            if(attempt==null||attempt.Completed) return false;
            if(attempt.Observation!="Unknown"&&attempt.Observation!="RetryLater"&&attempt.Observation!="ResponseReceived") return false;
            if(attempt.Observation=="ResponseReceived"&&(!attempt.LocalOrderId.HasValue||string.IsNullOrEmpty(attempt.ResponsePayload))) return false;
            return Work.Read(AutomaticKey(attempt,attempt.Observation=="ResponseReceived"))?.Stopped!=true;
        }
        /// <summary>
        /// Changes only the catalog flag; the journal file is left as it is.
        /// </summary>
        internal void StopAutomatic(string key){Catalog.Update(key,false);}
        internal void DispatchEnded(string key){Catalog.DispatchEnded(key);}
        internal AutomaticWorkStore AutomaticWork{get{return Work;}}
        /// <summary>
        /// Passes when there is no record or the record is completed.
        /// </summary>
        internal void AssertReady(string key)
        {
            CreateAttempt attempt=Read(key);
            if(attempt!=null&&!attempt.Completed) throw new InvalidOperationException(Uncertain);
        }
        /// <summary>
        /// True only for an initial check-in whose key matches its local order, whose Pos is null
        /// or non-blank, and that has no completion, server reply, check time or HTTP status.
        /// </summary>
        private static bool HasUnacknowledgedInitialShape(CreateAttempt attempt)
        {
            return attempt.LocalOrderId.HasValue&&attempt.LocalOrderId.Value!=Guid.Empty
            &&attempt.Key==Key("order:"+attempt.LocalOrderId.Value.ToString("N"))
            &&(attempt.Pos==null||!string.IsNullOrWhiteSpace(attempt.Pos))
            &&!attempt.Completed&&!attempt.CompletedUtc.HasValue
            &&attempt.CreatedUtc!=default(DateTime)&&attempt.ServerId==null&&attempt.ResponsePayload==null
            &&!attempt.CheckedUtc.HasValue&&!attempt.HttpStatus.HasValue;
        }
        /// <summary>
        /// A DnsNotSent attempt may be resent only for the same local order, Pos and route hash; a
        /// changed route makes the outcome uncertain.
        /// </summary>
        private static bool CanRetryDns(CreateAttempt current,Guid? localOrderId,string pos,string routeHash)
        {
            return current!=null&&current.Observation==DnsNotSent&&current.LocalOrderId==localOrderId
            &&current.Pos==pos&&current.RouteHash==routeHash;
        }
        /// <summary>
        /// Returns false when there is nothing unfinished, and true when a DnsNotSent record
        /// matches the current route. It throws otherwise. readRoute supplies Pos as Item1 and
        /// route hash as Item2, and runs only after the first checks pass.
        /// </summary>
        internal bool AssertInitialCheckinReady(string key,Guid localOrderId,Func<ValueTuple<string,string>> readRoute)
        {
            CreateAttempt attempt=Read(key);
            if(attempt==null||attempt.Completed) return false;
            if(attempt.Observation!=DnsNotSent||attempt.LocalOrderId!=localOrderId)
                throw new InvalidOperationException(Uncertain);
            ValueTuple<string,string> route=readRoute();
            if(!CanRetryDns(attempt,localOrderId,route.Item1,route.Item2))
                throw new InvalidOperationException(Uncertain);
            return true;
        }
        internal void Begin(CreateAttempt attempt){BeginCore(attempt,false);}
        internal bool BeginInitialCheckin(AttemptLease lease,CreateAttempt attempt)
        {
            // The lease must belong to this journal, be undisposed and be used on the thread that
            // created it.
            lease.RequireOwner(this);
            if(lease.Key!=attempt.Key||!attempt.LocalOrderId.HasValue||attempt.LocalOrderId.Value==Guid.Empty
            ||attempt.Key!=Key("order:"+attempt.LocalOrderId.Value.ToString("N"))
            ||attempt.Pos!=null&&string.IsNullOrWhiteSpace(attempt.Pos))
                throw new InvalidOperationException(Uncertain);
            return BeginCore(attempt,true);
        }
        /// <summary>
        /// The capacity.lock file serializes admissions in this directory. A concurrent BeginCore
        /// fails opening it with IOException.
        /// </summary>
        private bool BeginCore(CreateAttempt attempt,bool initialCheckin)
        {
            Directory.CreateDirectory(directory);
            using(new FileStream(Path.Combine(directory,"capacity.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
            {
                Guid merchant;
                if(!Guid.TryParse(attempt.MerchantOrderId,out merchant)||merchant==Guid.Empty
                ||string.IsNullOrWhiteSpace(attempt.RouteHash)||string.IsNullOrWhiteSpace(attempt.RequestHash))
                    throw new InvalidOperationException(Uncertain);
                CreateAttempt current=Read(attempt.Key);
                bool retry=initialCheckin&&CanRetryDns(current,attempt.LocalOrderId,attempt.Pos,attempt.RouteHash);
                // An unfinished record blocks a new attempt unless it is a matching DNS retry. A
                // completed record may be overwritten.
                if(current!=null&&!current.Completed&&!retry) throw new InvalidOperationException(Uncertain);
                if(!Catalog.PrepareAdmission())
                    throw new InvalidOperationException("SWiP: подготовка очереди восстановления. Продолжите работу без расчёта SWiP.");
                // The using statement accepts null, so the catalog DNS-retry lease is taken only
                // on a retry.
                using(retry?Catalog.LeaseForCreateDnsRetry():null)
                {
                    // The retried key's catalog flag is cleared before the capacity check; Enroll
                    // and Save below set it again.
                    if(retry) Catalog.Update(attempt.Key,false);
                    // With the default capacity 2048, admission is refused once 2048 entries are
                    // active.
                    if(Catalog.ActiveCount>=capacity)
                        throw new InvalidOperationException("SWiP: очередь обработки заполнена. Обратитесь в поддержку.");
                    attempt.Completed=false;
                    // Overwrites the caller's value. Expected copies later passed to
                    // RecordDnsNotSent or Complete must carry this saved time.
                    attempt.CreatedUtc=DateTime.UtcNow;
                    Catalog.Enroll(attempt.Key);
                    Save(attempt);
                    // True only for an initial check-in on a fresh key or a DNS retry. Begin and
                    // check-ins that replace a completed record return false.
                    return initialCheckin&&(current==null||retry);
                }
            }
        }
        internal void RecordDnsNotSent(AttemptLease lease,CreateAttempt expected)
        {
            lease.RequireOwner(this);
            CreateAttempt attempt=Read(lease.Key);
            // Allowed only from Unknown on an untouched initial check-in whose identity fields all
            // equal the expected copy.
            if(attempt==null||!HasUnacknowledgedInitialShape(attempt)||attempt.Observation!="Unknown"||attempt.Key!=expected.Key
            ||attempt.LocalOrderId!=expected.LocalOrderId||attempt.MerchantOrderId!=expected.MerchantOrderId||attempt.Pos!=expected.Pos
            ||attempt.RouteHash!=expected.RouteHash||attempt.RequestHash!=expected.RequestHash||attempt.CreatedUtc!=expected.CreatedUtc)
                throw new InvalidOperationException(Uncertain);
            attempt.Observation=DnsNotSent;
            Save(attempt);
        }
        internal void Save(CreateAttempt attempt)
        {
            AtomicJsonFile.Write<CreateAttempt>(FileFor(attempt.Key),attempt);
            // The file is written first. If computing eligibility or updating the catalog throws,
            // the catalog is only notified of the key.
            try{Catalog.Update(attempt.Key,Eligible(attempt.Key));}
            catch{Catalog.Notify(attempt.Key);}
        }
        internal void Response(CreateAttempt attempt,string serverId,string responsePayload=null)
        {
            // Takes no lease and does not check Completed; the caller's instance is saved as it
            // is.
            if(string.IsNullOrWhiteSpace(serverId)) throw new InvalidOperationException(Uncertain);
            attempt.ServerId=serverId;
            attempt.ResponsePayload=responsePayload;
            attempt.Observation="ResponseReceived";
            Save(attempt);
            FaultPoints.Hit("create.response-saved");
        }
        internal void Complete(string key)
        {
            // Takes its own lease, so it throws IOException if this process already holds a lease
            // whose key shares the same two-character prefix.
            using(AttemptLease lease=Lease(key)){Complete(lease,null);}
        }
        internal void Complete(AttemptLease lease,CreateAttempt expected=null)
        {
            if(lease==null) throw new InvalidOperationException(Uncertain);
            lease.RequireOwner(this);
            CreateAttempt attempt=Read(lease.Key)??throw new InvalidOperationException(Uncertain);
            if(attempt.Observation!="ResponseReceived"||string.IsNullOrWhiteSpace(attempt.ServerId))
                throw new InvalidOperationException(Uncertain);
            // With no expected copy, an already completed record is completed again and
            // CompletedUtc is refreshed.
            if(expected!=null&&(attempt.Completed||attempt.Key!=expected.Key||attempt.LocalOrderId!=expected.LocalOrderId
            ||attempt.MerchantOrderId!=expected.MerchantOrderId||attempt.RouteHash!=expected.RouteHash||attempt.RequestHash!=expected.RequestHash
            ||attempt.Pos!=expected.Pos||attempt.CreatedUtc!=expected.CreatedUtc||attempt.ServerId!=expected.ServerId
            ||attempt.ResponsePayload!=expected.ResponsePayload))
                throw new InvalidOperationException(Uncertain);
            attempt.Completed=true;
            attempt.CompletedUtc=DateTime.UtcNow;
            Save(attempt);
        }
        /// <summary>
        /// Collects completed records whose completion time is not in the future, with sizes
        /// including any backup; a missing CompletedUtc falls back to the file's write time. Errors
        /// on a single key are ignored.
        /// </summary>
        internal int PruneCompleted(DateTime now,TimeSpan retention,int maxRecords=4096,long maxBytes=33554432L)
        {
            if(retention<TimeSpan.Zero||maxRecords<0||maxBytes<0L) throw new ArgumentOutOfRangeException();
            var found=new List<Tuple<string,DateTime,long>>();
            foreach(string key in Keys())
            {
                try
                {
                    CreateAttempt attempt=Read(key);
                    if(attempt?.Completed!=true) continue;
                    string file=FileFor(key);
                    DateTime completed=attempt.CompletedUtc??File.GetLastWriteTimeUtc(file);
                    if(completed>now) continue;
                    found.Add(Tuple.Create(key,completed,new FileInfo(file).Length+(File.Exists(file+".bak")?new FileInfo(file+".bak").Length:0L)));
                }
                catch{}
            }
            int count=found.Count;
            long bytes=found.Sum(x=>x.Item3);
            int removed=0;
            foreach(var item in found.OrderBy(x=>x.Item2))
            {
                // Oldest first, a record is kept only while it is younger than retention and both
                // totals are within limits. For example, 5000 recent records with maxRecords 4096
                // lose their oldest 904.
                if(now-item.Item2<retention&&count<=maxRecords&&bytes<=maxBytes) continue;
                try
                {
                    using(Lease(item.Item1))
                    {
                        CreateAttempt current=Read(item.Item1);
                        // Rechecked under the lease, so a record that changed since the scan is
                        // skipped.
                        if(current?.Completed!=true||(current.CompletedUtc??File.GetLastWriteTimeUtc(FileFor(item.Item1)))!=item.Item2) continue;
                        string file=FileFor(item.Item1);
                        // The backup is removed before the main file.
                        if(File.Exists(file+".bak")) File.Delete(file+".bak");
                        FaultPoints.Hit("create.retention-backup-removed");
                        File.Delete(file);
                        count--;
                        bytes-=item.Item3;
                        removed++;
                    }
                }
                catch{}
            }
            return removed;
        }
        internal bool Observe(CreateAttempt attempt,TransportReply reply)
        {
            attempt.CheckedUtc=DateTime.UtcNow;
            attempt.HttpStatus=reply==null?(int?)null:reply.Status;
            // A missing reply, 429 or any 5xx means RetryLater, the only outcome for which this
            // returns false. A 202 with a body falls through to ReviewRequired.
            if(reply==null||reply.Status==429||reply.Status>=500) attempt.Observation="RetryLater";
            else if(reply.Status==202&&string.IsNullOrWhiteSpace(reply.Body)) attempt.Observation="ExistsUnbound";
            else if(reply.Status==200)
            {
                try
                {
                    JObject body=JObject.Parse(reply.Body);
                    Guid id;
                    // The 200 body must be a JSON object whose "id" equals the merchant GUID. Any
                    // other id gives Mismatch, and a parse failure gives InvalidResponse.
                    attempt.Observation=Guid.TryParse((string)body["id"],out id)&&id==Guid.Parse(attempt.MerchantOrderId)?"ExistsBoundUnverified":"Mismatch";
                }
                catch{attempt.Observation="InvalidResponse";}
            }
            else attempt.Observation=reply.Status==404?"NotConfirmed":"ReviewRequired";
            Save(attempt);
            return attempt.Observation!="RetryLater";
        }
        /// <summary>
        /// Holds the prefix lock file and the creating thread's id. Dispose is idempotent through
        /// Interlocked.Exchange, and it makes RequireOwner fail afterwards.
        /// </summary>
        internal sealed class AttemptLease:IDisposable
        {
            private readonly CreateAttemptJournal owner;
            private FileStream stream;
            internal readonly string Key;
            private readonly int thread=Thread.CurrentThread.ManagedThreadId;
            internal AttemptLease(CreateAttemptJournal owner,string key,FileStream stream)
            {this.owner=owner;Key=key;this.stream=stream;}
            internal void RequireOwner(CreateAttemptJournal journal)
            {
                if(!ReferenceEquals(owner,journal)||stream==null||thread!=Thread.CurrentThread.ManagedThreadId)
                    throw new InvalidOperationException(Uncertain);
            }
            public void Dispose(){Interlocked.Exchange(ref stream,null)?.Dispose();}
        }
    }
    /// <summary>
    /// Derives from InvalidOperationException, so handlers for the Uncertain error also catch it.
    /// </summary>
    internal sealed class OrderBusyException:InvalidOperationException
    {
        internal OrderBusyException(string message,Exception inner=null):base(message,inner){}
    }
    /// <summary>
    /// An IOException carrying the diagnostic reason, transport phase and optional HTTP status
    /// behind one fixed message.
    /// </summary>
    internal sealed class TransportFailureException:IOException
    {
        internal readonly DiagnosticReason Reason;
        internal readonly TransportPhase Phase;
        internal readonly int? HttpStatus;
        internal TransportFailureException(DiagnosticReason reason,
        TransportPhase phase,int? http,Exception inner)
        :base("SWiP: сетевой запрос не завершён; проверьте диагностический код.",inner)
        {Reason=reason;Phase=phase;HttpStatus=http;}
    }
}
