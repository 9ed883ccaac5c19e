/*
 * Keeps one JSON record per order-creation attempt, named by the SHA-256 hex of a scope string.
 * Begin writes a record under a directory-wide lock after refusing a key with an unfinished
 * attempt and capping unresolved records. Response, Observe and Complete then advance it through
 * Save. PruneCompleted removes old completed records under per-key leases.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
namespace Brarovo.Front.Api.SyleLor.Reliability{
/// <summary>
/// Observation starts as Unknown, and only a ResponseReceived record with a ServerId may be
/// Completed.
/// </summary>
sealed class CreateAttempt{
public string Key{get;
set;}
public string MerchantOrderId{get;
set;}
public string RouteHash{get;
set;}
public string RequestHash{get;
set;}
public string Pos{get;
set;}
public string ServerId{get;
set;}
public Guid? LocalOrderId{get;
set;}
public string ResponsePayload{get;
set;}
public DateTime? CompletedUtc{get;
set;}
public bool Completed{get;
set;}
public int Schema{get;
set;
}=1;
public DateTime CreatedUtc{get;
set;}
public DateTime? CheckedUtc{get;
set;}
public string Observation{get;
set;
} ="Unknown";
public int? HttpStatus{get;
set;}}
sealed class CreateAttemptJournal{internal const string Uncertain="SWiP: создание заказа не подтверждено. Обратитесь в поддержку.";
readonly string directory;
readonly int capacity;
internal CreateAttemptJournal(string directory,int capacity=2048){this.directory=directory;this.capacity=capacity;}
internal static string Key(string scope){return AtomicJsonFile.Hash(scope);}
/// <summary>
/// Accepts only the 64 lowercase hex characters that Key produces.
/// </summary>
string FileFor(string key){if(key==null||key.Length!=64||key.Any(c=>!"0123456789abcdef".Contains(c)))throw new InvalidOperationException(Uncertain);return Path.Combine(directory,key+".json");}
/// <summary>
/// Beyond AtomicJsonFile's checks, a record must match its key and hold a non-empty Guid order id
/// and both hashes. A missing file yields null.
/// </summary>
internal CreateAttempt Read(string key){var value=AtomicJsonFile.Read<CreateAttempt>(FileFor(key));if(value!=null&&(value.Schema!=1||value.Key!=key||!Guid.TryParse(value.MerchantOrderId,out var id)||id==Guid.Empty||string.IsNullOrEmpty(value.RouteHash)||string.IsNullOrEmpty(value.RequestHash)||(value.Completed&&(value.Observation!="ResponseReceived"||string.IsNullOrWhiteSpace(value.ServerId)))))throw new InvalidOperationException(Uncertain);return value;}
/// <summary>
/// A key is listed if any of its .json, .json.bak or .json.pending files exists, so an interrupted
/// write still shows up.
/// </summary>
internal IEnumerable<string> Keys(){if(!Directory.Exists(directory))return Array.Empty<string>();return Directory.GetFiles(directory).Select(Path.GetFileName).Where(x=>x.EndsWith(".json",StringComparison.Ordinal)||x.EndsWith(".json.bak",StringComparison.Ordinal)||x.EndsWith(".json.pending",StringComparison.Ordinal)).Select(x=>x.Substring(0,x.IndexOf(".json",StringComparison.Ordinal))).Distinct().ToArray();}
/// <summary>
/// Locks a bucket named by the key's first two hex characters, so keys sharing that prefix also
/// exclude each other while the stream is open.
/// </summary>
internal IDisposable Lease(string key){Directory.CreateDirectory(directory);FileFor(key);string lockDir=Path.Combine(directory,"locks");Directory.CreateDirectory(lockDir);return new FileStream(Path.Combine(lockDir,key.Substring(0,2)+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
/// <summary>
/// Unreadable records count as pending; incomplete records with observations such as NotConfirmed
/// are left out.
/// </summary>
internal IEnumerable<string> PendingKeys(){foreach(var key in Keys()){bool candidate;try{var a=Read(key);candidate=a!=null&&!a.Completed&&(a.Observation=="Unknown"||a.Observation=="RetryLater"||a.Observation=="ResponseReceived");}catch{candidate=true;}if(candidate)yield return key;}}
bool Unresolved(string key){try{return Read(key)?.Completed!=true;}catch{return true;}}
internal void AssertReady(string key){var value=Read(key);if(value!=null&&!value.Completed)throw new InvalidOperationException(Uncertain);}
/// <summary>
/// capacity.lock keeps the readiness check, the count and the save from interleaving with another
/// Begin. A completed earlier attempt for the key is overwritten, and once 2048 records are
/// unresolved the next Begin throws.
/// </summary>
internal void Begin(CreateAttempt attempt){Directory.CreateDirectory(directory);using(new FileStream(Path.Combine(directory,"capacity.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){if(!Guid.TryParse(attempt.MerchantOrderId,out var id)||id==Guid.Empty||string.IsNullOrWhiteSpace(attempt.RouteHash)||string.IsNullOrWhiteSpace(attempt.RequestHash))throw new InvalidOperationException(Uncertain);AssertReady(attempt.Key);if(Keys().Count(Unresolved)>=capacity)throw new InvalidOperationException("SWiP: очередь обработки заполнена. Обратитесь в поддержку.");attempt.Completed=false;attempt.CreatedUtc=DateTime.UtcNow;Save(attempt);}}
/// <summary>
/// Prune deletes, oldest first, completed records past retention, then enough young ones to bring
/// count and bytes under the limits. With 5000 recent records under the byte limit and maxRecords
/// 4096, the 904 oldest go. Each deletion rechecks the completion time under its lease, and failed
/// rows are skipped.
/// </summary>
internal void Save(CreateAttempt attempt){AtomicJsonFile.Write(FileFor(attempt.Key),attempt);}internal void Response(CreateAttempt attempt,string serverId,string responsePayload=null){if(string.IsNullOrWhiteSpace(serverId))throw new InvalidOperationException(Uncertain);attempt.ServerId=serverId;attempt.ResponsePayload=responsePayload;attempt.Observation="ResponseReceived";Save(attempt);FaultPoints.Hit("create.response-saved");}internal void Complete(string key){using(Lease(key)){var attempt=Read(key)??throw new InvalidOperationException(Uncertain);if(attempt.Observation!="ResponseReceived"||string.IsNullOrWhiteSpace(attempt.ServerId))throw new InvalidOperationException(Uncertain);attempt.Completed=true;attempt.CompletedUtc=DateTime.UtcNow;Save(attempt);}}internal int PruneCompleted(DateTime now,TimeSpan retention,int maxRecords=4096,long maxBytes=32<<20){if(retention<TimeSpan.Zero||maxRecords<0||maxBytes<0)throw new ArgumentOutOfRangeException(); var completed=new List<Tuple<string,DateTime,long>>(); foreach(var key in Keys()){try{var record=Read(key);if(record?.Completed!=true)continue;string value=FileFor(key);DateTime completedAt=record.CompletedUtc??File.GetLastWriteTimeUtc(value); if(completedAt>now)continue; long bytes=new FileInfo(value).Length+(File.Exists(value+".bak")?new FileInfo(value+".bak").Length:0); completed.Add(Tuple.Create(key,completedAt,bytes));}catch{}} int count=completed.Count; long total=completed.Sum(x=>x.Item3); int pruned=0; foreach(var row in completed.OrderBy(x=>x.Item2)){if(now-row.Item2<retention&&count<=maxRecords&&total<=maxBytes)continue; try{using(Lease(row.Item1)){var test=Read(row.Item1);if(test?.Completed!=true||(test.CompletedUtc??File.GetLastWriteTimeUtc(FileFor(row.Item1)))!=row.Item2)continue; string path=FileFor(row.Item1);if(File.Exists(path+".bak"))File.Delete(path+".bak");FaultPoints.Hit("create.retention-backup-removed");File.Delete(path);count--;total-=row.Item3;pruned++;}}catch{}} return pruned;}
/// <summary>
/// Returns false only for RetryLater (no reply, 429 or 5xx). A 200 whose id matches MerchantOrderId
/// is ExistsBoundUnverified, 404 is NotConfirmed, and any other status, including 202 with a body,
/// is ReviewRequired.
/// </summary>
internal bool Observe(CreateAttempt a,TransportReply reply){a.CheckedUtc=DateTime.UtcNow;a.HttpStatus=reply?.Status;if(reply==null||reply.Status==429||reply.Status>=500)a.Observation="RetryLater";
else if(reply.Status==202&&string.IsNullOrWhiteSpace(reply.Body))a.Observation="ExistsUnbound";
else if(reply.Status==200){try{var json=Newtonsoft.Json.Linq.JObject.Parse(reply.Body);a.Observation=Guid.TryParse((string)json["id"],out var id)&&id==Guid.Parse(a.MerchantOrderId)?"ExistsBoundUnverified":"Mismatch";}catch{a.Observation="InvalidResponse";}}
else a.Observation=reply.Status==404?"NotConfirmed":"ReviewRequired";Save(a);return a.Observation!="RetryLater";}}
}
