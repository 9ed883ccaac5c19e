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
sealed class Envelope{public int Format{get;set;}
public int SchemaVersion{get;set;}
public string Payload{get;set;}
public string Sha256{get;set;}}}
}
