using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Logger;

namespace Brarovo.Front.Api.SyleLor
{
  /// <summary>
  /// Holds one JSON-serialized object of type T in the plugin's data directory and keeps it in
  /// memory; callers mutate the returned object and then call Save.
  /// </summary>
  public class Storage<T> where T : class, new()
  {
    private static readonly PluginLogger _logger = new PluginLogger($"Storage<{typeof(T).Name}>");

    private string filename;
    private T data;
    private object lock_obj = new object();

    public Storage(string filename)
    {
      this.filename = filename;
      var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
      try
      {
        // A missing file or a file that deserializes to null starts from a fresh T. A read or
        // parse error is logged and thrown, so the file is never written over.
        if (!File.Exists(path))
          data = new T();
        else
        {
          data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
          if (data == null) data = new T();
        }
      }
      catch(Exception e)
      {
        _logger.SignedError("Error", e);
        throw;
      }
      // Writes back right away so the file exists and matches the in-memory state from the start.
      Save();
    }

    public void Save()
    {
      // Attempts the write once; a failure is logged and the caller is not blocked.
      while (true)
      {
        try
        {
          lock (lock_obj)
          {
            var str = JsonConvert.SerializeObject(data);
            File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), str);
          }
          break;
        }
        catch (Exception e)
        {
          _logger.SignedError("Error", e);
          break;
        }
      }            
    }

    public void RemoveAllData()
    {
      // Replaces the whole object; earlier references obtained from GetData keep pointing to the
      // old instance.
      data = new T();
      Save();
    }

    public T GetData()
    {
      return data;
    }
  }
}
