using System;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
namespace Brarovo.Front.Api.SyleLor.Reliability{
/// <summary>
/// Writes go to a flushed .pending file first and are then swapped in with a .bak copy, so any
/// leftover .pending or lone .bak means an interrupted commit.
/// </summary>
internal static class AtomicJsonFile{internal const string Unavailable="SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.";
internal static string Hash(string text){using(var a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
/// <summary>
/// A leftover .pending, or a .bak without the main file, is treated as damage: files are
/// quarantined and reading stops rather than guessing which copy is current.
/// </summary>
internal static T Read<T>(string path,bool allowLegacy=false)where T:class{if(File.Exists(path+".pending")){Quarantine(path);throw new InvalidOperationException(Unavailable);} if(!File.Exists(path)){if(File.Exists(path+".bak")){Quarantine(path);throw new InvalidOperationException(Unavailable);}return null;} try{const long maxBytes=32<<20;if(new FileInfo(path).Length>maxBytes)throw new InvalidDataException(); string text=File.ReadAllText(path); var root=Newtonsoft.Json.Linq.JToken.Parse(text) as Newtonsoft.Json.Linq.JObject; if(root!=null&&root["Format"]!=null){var envelope=root.ToObject<Envelope>(); if(envelope.Format!=1||(envelope.SchemaVersion!=0&&envelope.SchemaVersion!=1)||envelope.Payload==null||Hash(envelope.Payload)!=envelope.Sha256)throw new InvalidDataException(); text=envelope.Payload;} else if(!allowLegacy)throw new InvalidDataException(); T value=JsonConvert.DeserializeObject<T>(text); if(value==null)throw new InvalidDataException(); return value;}catch(Exception ex){Quarantine(path);throw new InvalidOperationException(Unavailable,ex);}}
/// <summary>
/// Best effort: copies main, .pending and .bak into quarantine under a hash of each file name,
/// never overwrites earlier evidence, skips files over 32 MiB and swallows all errors.
/// </summary>
internal static void Quarantine(string path){try{string dir=Path.Combine(Path.GetDirectoryName(path),"quarantine"); Directory.CreateDirectory(dir); foreach(string suffix in new[]{"",".pending",".bak"}){string source=path+suffix; string target=Path.Combine(dir,Hash(Path.GetFileName(source))+".evidence"); if(File.Exists(source)&&!File.Exists(target)&&new FileInfo(source).Length<=32<<20)File.Copy(source,target,false);} }catch{}}
/// <summary>
/// CreateNew makes a stray .pending from an earlier crash fail the write instead of being
/// overwritten; Flush(true) pushes bytes to disk before the swap.
/// </summary>
internal static void Write<T>(string path,T value){if(value==null)throw new ArgumentNullException("value"); Directory.CreateDirectory(Path.GetDirectoryName(path)); string raw=JsonConvert.SerializeObject(value); byte[] payload=System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Envelope{Format=1,SchemaVersion=1,Payload=raw,Sha256=Hash(raw)})); if(payload.Length>32<<20)throw new InvalidOperationException(Unavailable); string pending=path+".pending"; using(var stream=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(payload,0,payload.Length);stream.Flush(true);} FaultPoints.Hit("store.pending-flushed"); if(File.Exists(path))File.Replace(pending,path,path+".bak");else File.Move(pending,path); FaultPoints.Hit("store.committed");}
/// <summary>
/// A serialized envelope held in memory, so its size and payload hash are known before any file
/// is touched. Length is the envelope's byte count, which is what lands on disk.
/// </summary>
internal sealed class PreparedDocument{internal PreparedDocument(byte[] bytes,string payloadHash){Bytes=bytes;PayloadHash=payloadHash;} internal byte[] Bytes{get;} internal string PayloadHash{get;} internal int Length=>Bytes.Length;}
const long MaxBytes=32<<20;
/// <summary>
/// A store base wraps the rows with its store id and generation inside the escaped payload, so it
/// may exceed the 32 MiB file limit; its rows alone are checked against 32 MiB by the caller.
/// </summary>
const long MaxBaseBytes=64<<20;
internal static PreparedDocument Prepare<T>(T value,int schemaVersion){if(value==null)throw new ArgumentNullException("value"); string raw=JsonConvert.SerializeObject(value); return new PreparedDocument(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Envelope{Format=1,SchemaVersion=schemaVersion,Payload=raw,Sha256=Hash(raw)})),Hash(raw));}
internal static void RequireSize(PreparedDocument document,bool storeBase){if(document.Length>(storeBase?MaxBaseBytes:MaxBytes))throw new InvalidOperationException(Unavailable);}
/// <summary>
/// Write's commit for a prepared envelope. createNew never replaces an existing file: the final
/// move fails instead, and its own .pending is removed so it leaves no damage behind.
/// </summary>
internal static void WritePrepared(string path,PreparedDocument document,bool storeBase,bool createNew){RequireSize(document,storeBase); Directory.CreateDirectory(Path.GetDirectoryName(path)); if(createNew&&File.Exists(path))throw new InvalidOperationException(Unavailable); string pending=path+".pending"; using(var stream=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(document.Bytes,0,document.Length);stream.Flush(true);} FaultPoints.Hit("store.pending-flushed"); if(createNew){try{File.Move(pending,path);}catch{File.Delete(pending);throw;}} else if(File.Exists(path))File.Replace(pending,path,path+".bak");else File.Move(pending,path); FaultPoints.Hit("store.committed");}
/// <summary>
/// Returns the payload hash, which ReadWithHash gives back for the same file.
/// </summary>
internal static string WriteNewWithHash<T>(string path,T value){PreparedDocument document=Prepare(value,1); WritePrepared(path,document,false,true); return document.PayloadHash;}
internal static void WriteStoreRoot<T>(string path,T root){PreparedDocument document=Prepare(root,2); WritePrepared(path,document,false,false);}
/// <summary>
/// Read with the payload hash: the envelope's Sha256, or the hash of the whole text of a legacy
/// file.
/// </summary>
internal static T ReadWithHash<T>(string path,out string hash,bool allowLegacy)where T:class{return Load<T>(path,out hash,allowLegacy,1,MaxBytes,false);}
/// <summary>
/// Read without side effects: damage throws but nothing is quarantined, for a store this
/// instance does not own.
/// </summary>
internal static T Inspect<T>(string path,bool allowLegacy)where T:class{return Load<T>(path,out string discard,allowLegacy,1,MaxBytes,true);}
/// <summary>
/// Store files are never legacy: a root carries SchemaVersion 2, a base or an overlay 1.
/// </summary>
internal static T ReadStoreRoot<T>(string path,out string payloadHash,bool inspection)where T:class{return Load<T>(path,out payloadHash,false,2,MaxBytes,inspection);}
internal static T ReadStoreBase<T>(string path,out string payloadHash,bool inspection)where T:class{return Load<T>(path,out payloadHash,false,1,MaxBaseBytes,inspection);}
internal static T ReadStoreOverlay<T>(string path,bool inspection)where T:class{return Load<T>(path,out string discard,false,1,MaxBytes,inspection);}
/// <summary>
/// Reads while other writers may hold the file open; more than maxBytes throws.
/// </summary>
internal static string ReadInspectionText(string path,long maxBytes){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)){if(stream.Length>maxBytes)throw new InvalidOperationException(Unavailable); using(var reader=new StreamReader(stream,System.Text.Encoding.UTF8))return reader.ReadToEnd();}}
/// <summary>
/// Read's checks for one schema version (1 also accepts 0, as Read does) and size limit.
/// Outside inspection damage is quarantined as in Read.
/// </summary>
static T Load<T>(string path,out string hash,bool allowLegacy,int schema,long maxBytes,bool inspection)where T:class{hash=null; if(File.Exists(path+".pending")||!File.Exists(path)&&File.Exists(path+".bak")){if(!inspection)Quarantine(path);throw new InvalidOperationException(Unavailable);} if(!File.Exists(path))return null; try{string text=ReadInspectionText(path,maxBytes); var root=Newtonsoft.Json.Linq.JToken.Parse(text) as Newtonsoft.Json.Linq.JObject; if(root!=null&&root["Format"]!=null){var envelope=root.ToObject<Envelope>(); if(envelope.Format!=1||envelope.SchemaVersion!=schema&&!(schema==1&&envelope.SchemaVersion==0)||envelope.Payload==null||Hash(envelope.Payload)!=envelope.Sha256)throw new InvalidDataException(); text=envelope.Payload; hash=envelope.Sha256;} else if(!allowLegacy)throw new InvalidDataException(); else hash=Hash(text); T value=JsonConvert.DeserializeObject<T>(text); if(value==null)throw new InvalidDataException(); return value;}catch(Exception ex){if(!inspection)Quarantine(path);throw new InvalidOperationException(Unavailable,ex);}}
sealed class Envelope{public int Format{get;set;}
public int SchemaVersion{get;set;}
public string Payload{get;set;}
public string Sha256{get;set;}}}
}
