/*
 * Prunes local history and returns the number of removed items. It sums the create-recovery prune
 * with a receipt prune that keeps receipts for loyalty requests whose outcome is still unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.SyleLor.Modules.Orders;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal static class LocalHistoryMaintenance {
		internal static int Run() {
			string d = PluginContext.Integration.GetDataStorageDirectoryPath();
			HashSet<string> referenced = new HashSet<string>(StringComparer.Ordinal);
			// Only records with an unknown loyalty outcome and a request id contribute; they are
			// passed to the receipt prune as referenced.
			foreach (SwipData x in SyleLor.Storage.GetAllData()) if (x.loyalty_outcome_unknown && x.loyalty_request_id != null) referenced.Add(x.loyalty_request_id);
			AtomicJsonFile.Read<JToken>(Path.Combine(d, "data.json"), true);
			// Without data.json nothing is pruned and 0 is returned.
			if (!File.Exists(Path.Combine(d, "data.json"))) return 0;
			// Receipts are pruned with the current UTC time and a 30-day age, plus the two numeric
			// limits as given.
			return CreateRecovery.PruneHistory()
			+ ReceiptHistory.Prune(Path.Combine(d, "loyalty-receipts-v1"), referenced,
				DateTime.UtcNow, TimeSpan.FromDays(30), 4096, 33554432);
} }
}
