/*
 * Stores each order's operation records as a JSON list in one directory, keyed by a 64-character
 * lowercase hex order key. Open checks the key, creates the directory and returns a Session. That
 * Session's lock file is opened exclusively by default and stays held until Dispose. Save goes
 * through Read, so every write rewrites the whole validated list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class OperationJournal : IOperationJournal
    {
        readonly string directory;
        internal string DirectoryPath => directory;
        readonly Func<string, FileStream> acquireLock;

        internal OperationJournal(string directory, Func<string, FileStream> acquireLock = null)
        {
            this.directory = directory;
            this.acquireLock = acquireLock ?? (path => new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }

        /// <summary>
        /// The two HResult values and, on Unix, the codes 11 and 35 count as the lock being held
        /// elsewhere.
        /// </summary>
        internal static bool IsLockContention(IOException error) => error.HResult == -2147024864
            || error.HResult == -2147024863
            || Environment.OSVersion.Platform == PlatformID.Unix && (error.HResult == 11 || error.HResult == 35);

        /// <summary>
        /// A name qualifies when it has at least 69 characters (a 64-character key plus ".json")
        /// and one of the three suffixes after position 64. For example, key + ".json.bak" yields
        /// key. A key seen in several files is listed once.
        /// </summary>
        internal IEnumerable<string> OrderKeys() => Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory).Select(Path.GetFileName).
                Where(x => x.Length >= 69 && (x.Substring(64) == ".json" || x.Substring(64) == ".json.pending" || x.Substring(64) == ".json.bak")).
                Select(x => x.Substring(0, 64)).Where(x => x.All(c => "0123456789abcdef".Contains(c))).Distinct().ToArray()
            : Array.Empty<string>();

        public IOperationSession Open(string orderKey)
        {
            if (orderKey == null || orderKey.Length != 64 || orderKey.Any(c => !"0123456789abcdef".Contains(c))) throw new ArgumentException("orderKey");
            Directory.CreateDirectory(directory);
            return new Session(Path.Combine(directory, orderKey), orderKey, acquireLock);
        }

        private sealed class Session : IOperationSession
        {
            readonly string path;
            readonly string orderKey;
            readonly FileStream lease;
            internal Session(string name, string key, Func<string, FileStream> acquireLock)
            {
                orderKey = key;
                path = name + ".json";
                // Only lock contention becomes OrderBusyException; other IO errors propagate
                // unchanged.
                try { lease = acquireLock(name + ".lock"); } catch (IOException error) when (IsLockContention(error)) { throw new OrderBusyException("SWiP: операция заказа уже выполняется. Дождитесь результата.", error); }
            }

            public IReadOnlyList<OperationRecord> Read()
            {
                // Any failure quarantines the file before rethrowing: a null, foreign-order,
                // incomplete or undefined-state record, or a repeated Key. A null read result
                // counts as an empty list.
                try
                {
                    var result = AtomicJsonFile.Read<List<OperationRecord>>(path, false) ?? new List<OperationRecord>();
                    if (result.Any(x => x == null || x.OrderKey != orderKey || string.IsNullOrEmpty(x.Key) || string.IsNullOrEmpty(x.PayloadHash) || !Enum.IsDefined(typeof(OperationState), x.State)) || result.Select(x => x.Key).Distinct().Count() != result.Count)
                        throw new InvalidOperationException("SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");
                    foreach (var record in result) record.RestoreIntent();
                    return result;
                }
                catch
                {
                    AtomicJsonFile.Quarantine(path);
                    throw;
                }
            }

            public void Save(OperationRecord record)
            {
                // Because Save reads first, a damaged journal blocks every save. Removing by Key
                // before adding keeps each Key at most once in the written list.
                var records = Read().ToList();
                records.RemoveAll(x => x.Key == record.Key);
                records.Add(record);
                AtomicJsonFile.Write(path, records);
            }

            public void Dispose() => lease.Dispose();
        }
    }
}
