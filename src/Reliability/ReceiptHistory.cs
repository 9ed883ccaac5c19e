/*
 * Deletes old or excess receipt files from a directory and returns how many it removed. The only
 * candidates are well-formed successful receipts whose Guid "N" name is not in protectedAttempts.
 * Each candidate's size includes its .bak file if one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal static class ReceiptHistory
    {
        internal static int Prune(string directory, ISet<string> protectedAttempts, DateTime now, TimeSpan retention,
            int maxRecords = 4096, long maxBytes = 32L * 1024 * 1024)
        {
            if (protectedAttempts == null || retention < TimeSpan.Zero || maxRecords < 0 || maxBytes < 0) throw new ArgumentException();
            if (!Directory.Exists(directory)) return 0;
            var candidates = new List<Tuple<string, DateTime, long>>();
            foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
            try
            {
                var attempt = Path.GetFileNameWithoutExtension(path);
                if (!Guid.TryParseExact(attempt, "N", out _) || protectedAttempts.Contains(attempt)) continue;
                var item = AtomicJsonFile.Read<JObject>(path, false);
                var time = item?["ReceivedUtc"] == null ? (DateTime?)null : item["ReceivedUtc"].Value<DateTime>();
                // Skipped: Attempt differing from the file name, HttpStatus other than 200, no
                // Result, or ReceivedUtc missing, default or later than now. Files that throw
                // while being read are ignored by the empty catch.
                if ((string)item?["Attempt"] != attempt || (int?)item?["HttpStatus"] != 200 || item?["Result"] == null || !time.HasValue || time.Value == default(DateTime) || time.Value > now) continue;
                candidates.Add(Tuple.Create(path, time.Value, new FileInfo(path).Length +
                    (File.Exists(path + ".bak") ? new FileInfo(path + ".bak").Length : 0)));
            }
            catch { }
            var count = candidates.Count; var bytes = candidates.Sum(x => x.Item3); var pruned = 0;
            // Candidates are visited oldest first, and a file survives only while it is within
            // retention and both limits hold. For example, 4100 fresh files with maxRecords 4096
            // lose the 4 oldest, and zero retention deletes every candidate.
            foreach (var file in candidates.OrderBy(x => x.Item2))
                if (now - file.Item2 < retention && count <= maxRecords && bytes <= maxBytes) continue;
                else try
                {
                    // A failed re-read skips the file. The counters change only after both
                    // deletions succeed.
                    AtomicJsonFile.Read<JObject>(file.Item1, false);
                    if (File.Exists(file.Item1 + ".bak")) File.Delete(file.Item1 + ".bak");
                    File.Delete(file.Item1);
                    count--; bytes -= file.Item3; pruned++;
                }
                catch { }
            return pruned;
        }
    }
}
