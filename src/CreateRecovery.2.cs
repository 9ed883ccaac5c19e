/*
 * Journals each server create request so that one whose outcome was lost can be recovered later.
 * Send takes a lease on the scope's key and records the attempt, with hashes of its route and
 * request, before calling the sender. After the call returns it records the server ID and an
 * optional recovery payload. Discover lists pending keys, and Check resolves one: it gives up on
 * changed routes, restores local data from a stored response, or asks the server by
 * MerchantOrderId while the outcome is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class CreateRecovery
    {
        /// <summary>
        /// Each access builds a new journal object over the create-attempts-v1 folder in the
        /// integration's data directory, so no journal instance is shared between calls.
        /// </summary>
        private static CreateAttemptJournal Journal
        { get { return new CreateAttemptJournal(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "create-attempts-v1"), 2048); } }
        /// <summary>
        /// Single-order scopes are "order:" followed by the GUID's 32 hex digits; Send recovers the
        /// local order ID only from this exact form.
        /// </summary>
        internal static string SingleScope(Guid id) { return "order:" + id.ToString("N"); }
        internal static void AssertReady(Guid id) { Journal.AssertReady(CreateAttemptJournal.Key(SingleScope(id))); }
        /// <summary>
        /// The hash covers host, port, merchant, store and cash but not the token, so a token
        /// change alone does not mark the route as changed.
        /// </summary>
        private static string RouteHash(PrebillRoute r)
        { return AtomicJsonFile.Hash(JsonConvert.SerializeObject(new { url=Settings.Default.Host, port=Settings.Default.Port, merchant=r.Merchant, store=r.Store, cash=r.Cash })); }
        internal static T Send<T>(string scope, string pos, string merchantOrderId, string fingerprint, Func<T> sender, Func<T,string> serverId, Func<T,string> recoveryPayload = null)
        {
            var journal = Journal; var key = CreateAttemptJournal.Key(scope);
            using (journal.Lease(key))
            {
            var route = PrebillApi.Route(pos);
            // Substring(6) drops the "order:" prefix. Any other scope, or a remainder that is not
            // an "N"-format GUID, leaves LocalOrderId null, and Check then skips local
            // restoration.
            var attempt = new CreateAttempt { Key = key, Pos = pos, MerchantOrderId = merchantOrderId, RouteHash = RouteHash(route),
                RequestHash = AtomicJsonFile.Hash(fingerprint), LocalOrderId = scope.StartsWith("order:", StringComparison.Ordinal) && Guid.TryParseExact(scope.Substring(6), "N", out var local) ? local : (Guid?)null };
            // Begin is recorded before sender runs, so a crash or exception inside sender leaves
            // an attempt without a response for Discover and Check to find.
            journal.Begin(attempt); SafeLog.Info("SWIP-CREATE stage=Prepared key=" + key);
            var value = sender();
            FaultPoints.Hit("create.sender-returned");
            // The server ID and optional recovery payload are saved only once sender has returned
            // a value.
            journal.Response(attempt, serverId(value), recoveryPayload == null ? null : recoveryPayload(value)); SafeLog.Info("SWIP-CREATE stage=ResponseReceived key=" + key);
            return value;
            }
        }
        internal static void Complete(string scope) { Journal.Complete(CreateAttemptJournal.Key(scope)); }
        internal static IEnumerable<string> Discover() { return Journal.PendingKeys(); }
        /// <summary>
        /// Passes the current UTC time, a 30-day age, 4096 and 32 MiB to PruneCompleted and returns
        /// its result.
        /// </summary>
        internal static int PruneHistory() { return Journal.PruneCompleted(DateTime.UtcNow, TimeSpan.FromDays(30), 4096, 32 * 1024 * 1024); }
        internal static bool Check(string key, System.Threading.CancellationToken cancellation)
        { return Check(key, cancellation, SwipHttpTransport.Send); }
        /// <summary>
        /// Returns true when the key needs no further work for now and false when a stored response
        /// could not be restored; otherwise it returns what Observe reports for the lookup reply.
        /// The reader parameter replaces the HTTP transport.
        /// </summary>
        internal static bool Check(string key, System.Threading.CancellationToken cancellation, Func<Uri, string, IDictionary<string,string>, string, System.Threading.CancellationToken, TransportReply> reader)
        {
            var journal = Journal;
            using (journal.Lease(key))
            {
            var attempt = journal.Read(key);
            // Missing or completed attempts count as done; cancellation is checked only after
            // this.
            if (attempt == null || attempt.Completed) return true;
            cancellation.ThrowIfCancellationRequested();
            var route = PrebillApi.Route(attempt.Pos);
            // If host, port, or the route's merchant, store or cash differ from when the request
            // was sent, the attempt is saved as RouteChanged without contacting the server.
            if (RouteHash(route) != attempt.RouteHash) { attempt.Observation = "RouteChanged"; journal.Save(attempt); return true; }
            if (attempt.Observation == "ResponseReceived")
            {
                // A stored response without a local order ID or payload returns true but stays
                // incomplete; with both present, a successful Restore marks the attempt completed.
                if (!attempt.LocalOrderId.HasValue || string.IsNullOrEmpty(attempt.ResponsePayload)) return true;
                if (!BraratroCreateRecovery.Restore(attempt)) return false;
                attempt.Completed = true; attempt.CompletedUtc = DateTime.UtcNow; journal.Save(attempt); SafeLog.Info("SWIP-CREATE stage=RestoredLocal key=" + key); return true;
            }
            // Any other observation returns true with no lookup.
            if (attempt.Observation != "Unknown" && attempt.Observation != "RetryLater") return true;
            // Guid.Parse throws for a non-GUID MerchantOrderId, and the path uses the hyphenated
            // GUID form.
            var uri = new UriBuilder("https", Settings.Default.Host, Settings.Default.Port, "/pos-orders/" + Guid.Parse(attempt.MerchantOrderId).ToString()).Uri;
            var request = Guid.NewGuid().ToString("N"); SafeLog.Info("SWIP-CREATE stage=Lookup key=" + key + " request=" + request);
            // The headers carry the current route's token and IDs, plus a fresh request ID that is
            // also logged to tie this lookup to the server's records.
            var reply = reader(uri, null, new Dictionary<string,string>{{"Authorization","Bearer "+route.Token},{"X-Merchant-ID",route.Merchant},{"X-Store-ID",route.Store},{"X-Cash-ID",route.Cash},{"Api-Version","2"},{"X-Request-ID",request}}, "GET", cancellation);
            var ok = journal.Observe(attempt, reply); SafeLog.Info("SWIP-CREATE stage=" + attempt.Observation + " key=" + key + " http=" + attempt.HttpStatus); return ok;
            }
        }
    }
}
