/*
 * Builds and filters diagnostic log text, sends HTTP requests through a per-authority circuit
 * breaker, and waits for worker threads within one time budget. The SafeDiagnostics builders
 * produce fixed event formats that Message passes through; Message masks or drops other text
 * unless DealerDiagnostics accepts it. SwipHttpTransport.Send bounds each request by the
 * configured timeout and the caller's token and reports 429, 5xx and unexpected failures to the
 * breaker. It wraps failures in TransportFailureException with a reason and phase. ThreadDrain
 * joins threads against a single overall deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal static class SafeDiagnostics
    {
        /// <summary>
        /// Invariant formatting keeps the line matching Message's pattern; e.g. expected=10
        /// covered=7.5 gives shortfall=2.5 result=STALE_PAYMENT, while covered at or above expected
        /// gives shortfall=0 and READY.
        /// </summary>
        internal static string WaiterPayment(decimal expected, decimal covered)
        {
            return System.FormattableString.Invariant($"SWIP-WAITER-PAYMENT v=1 expected={expected} covered={covered} shortfall={Math.Max(0m, expected - covered)} result={(covered < expected ? "STALE_PAYMENT" : "READY")}");
        }
        /// <summary>
        /// Only the listed stage and reason values are accepted, and others throw
        /// ArgumentException, so the output fits Message's split-prepayment pattern.
        /// </summary>
        internal static string SplitPrepayment(string stage, string reason, decimal expected, decimal actual)
        {
            if (stage != "verified" && stage != "blocked") throw new ArgumentException("stage");
            if (reason != "CONSERVED" && reason != "PREPAYMENT_MISMATCH") throw new ArgumentException("reason");
            return "SWIP-SPLIT-PREPAY v=1 stage=" + stage + " reason=" + reason + " expected=" + expected.ToString(CultureInfo.InvariantCulture) + " actual=" + actual.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Same whitelisting as SplitPrepayment; the wallet count is always written as 1 and the
        /// flag as lowercase true/false.
        /// </summary>
        internal static string WaiterBalance(string stage, string source, decimal balance, bool profilePresent)
        {
            if (stage != "prepared" && stage != "sent") throw new ArgumentException("stage");
            if (source != "PROFILE" && source != "CALCULATION_AVAILABLE_POINTS" && source != "UNAVAILABLE_ZERO_FALLBACK") throw new ArgumentException("source");
            return "SWIP-WAITER-WALLET v=1 stage=" + stage + " source=" + source + " balance=" + balance.ToString(CultureInfo.InvariantCulture) + " balanceType=number wallets=1 profilePresent=" + (profilePresent ? "true" : "false");
        }
        /// <summary>
        /// Maps the classified cause to a fixed failure name. Timeout and Deadline both give
        /// Timeout, and Stopping and Canceled give RequestCanceled. Other causes fall back to the
        /// exception type name filtered through Failure.
        /// </summary>
        internal static string FailureOf(Exception error)
        {
            var reason = DealerDiagnostics.Cause(error);
            switch (reason)
            {
                case DiagnosticReason.Dns: return "NameResolutionFailure";
                case DiagnosticReason.ProxyDns: return "ProxyNameResolutionFailure";
                case DiagnosticReason.Connect: return "ConnectFailure";
                case DiagnosticReason.ConnectionLost: return "ConnectionClosed";
                case DiagnosticReason.Timeout:
                case DiagnosticReason.Deadline: return "Timeout";
                case DiagnosticReason.Stopping:
                case DiagnosticReason.Canceled: return "RequestCanceled";
                case DiagnosticReason.Tls: return "SecureChannelFailure";
                case DiagnosticReason.Send: return "SendFailure";
                case DiagnosticReason.Receive: return "ReceiveFailure";
                default: return Failure(error?.GetType().Name);
            }
        }
        /// <summary>
        /// Passes only names on the fixed list; null or empty gives None and anything else Other,
        /// e.g. an exception named IOException stays IOException but ArgumentException becomes
        /// Other.
        /// </summary>
        internal static string Failure(string value)
        {
            if (string.IsNullOrEmpty(value)) return "None";
            switch (value) { case "NameResolutionFailure": case "ProxyNameResolutionFailure": case "ConnectFailure": case "ReceiveFailure": case "UnprovenStatus": case "ConnectionClosed": case "Timeout": case "SendFailure": case "IOException": case "TrustFailure": case "SecureChannelFailure": case "InvalidDataException": case "RequestCanceled": return value; default: return "Other"; }
        }
        /// <summary>
        /// Structured formats are tested in order. A line that starts with a known prefix but fails
        /// its pattern is replaced by an omission marker instead of reaching the generic legacy
        /// filter below.
        /// </summary>
        internal static string Message(string text)
        {
            // The unlink event must carry exactly nine name=True/False pairs after the state.
            System.Text.RegularExpressions.Regex unlink = new System.Text.RegularExpressions.Regex("\\ASWIP-WAITER-UNLINK state=(?:NONE|NEW|PAID|CANCELED|CASH|PAID_NOT_CLOSED)(?: (?:identityPending|financePending|loyaltyUnknown|closeUnknown|replica|grouped|splitPending|serverOrder|paid)=(?:True|False)){9}\\z");
            if (unlink.IsMatch(text ?? "")) return text;
            if (text != null && text.StartsWith("SWIP-WAITER-UNLINK", StringComparison.Ordinal)) return "SWIP-DIAG invalid structured event omitted";
            // Null and empty text are returned unchanged; the unlink test above already handled
            // null by matching against an empty string.
            if (string.IsNullOrEmpty(text)) return text;
            System.Text.RegularExpressions.Regex waiterPayment = new System.Text.RegularExpressions.Regex("\\ASWIP-WAITER-PAYMENT v=1 expected=-?[0-9]{1,29}(?:\\.[0-9]{1,28})? covered=-?[0-9]{1,29}(?:\\.[0-9]{1,28})? shortfall=[0-9]{1,29}(?:\\.[0-9]{1,28})? result=(?:STALE_PAYMENT|READY)\\z");
            if (waiterPayment.IsMatch(text)) return text;
            if (text.StartsWith("SWIP-WAITER-PAYMENT", StringComparison.Ordinal)) return "SWIP-DIAG invalid structured event omitted";
            System.Text.RegularExpressions.Regex split = new System.Text.RegularExpressions.Regex("\\ASWIP-SPLIT-PREPAY v=1 stage=(?:verified|blocked) reason=(?:CONSERVED|PREPAYMENT_MISMATCH) expected=-?[0-9]{1,29}(?:\\.[0-9]{1,28})? actual=-?[0-9]{1,29}(?:\\.[0-9]{1,28})?\\z");
            if (split.IsMatch(text)) return text;
            if (text.StartsWith("SWIP-SPLIT-PREPAY", StringComparison.Ordinal)) return "SWIP-DIAG invalid structured event omitted";
            System.Text.RegularExpressions.Regex waiter = new System.Text.RegularExpressions.Regex("\\ASWIP-WAITER-WALLET v=1 stage=(?:prepared|sent) source=(?:PROFILE|CALCULATION_AVAILABLE_POINTS|UNAVAILABLE_ZERO_FALLBACK) balance=-?[0-9]{1,29}(?:\\.[0-9]{1,28})? balanceType=number wallets=1 profilePresent=(?:true|false)\\z");
            if (waiter.IsMatch(text)) return text;
            // Lines DealerDiagnostics accepts pass. A line with the structured-diagnostic prefix
            // that it rejects is dropped. A malformed waiter wallet line has no such step and goes
            // on to the legacy checks.
            if (DealerDiagnostics.IsSafe(text)) return text;
            if (text.StartsWith("SWIP-DIAG v=1 ", StringComparison.Ordinal)) return "SWIP-DIAG invalid structured event omitted";
            System.Text.RegularExpressions.Regex structured = new System.Text.RegularExpressions.Regex("\\ASWIP-OP stage=(?:dispatch|replay|unknown|reconciled|Confirmed|Rejected|ReconcileRequired) api=(?:SwipWallet|Wallets) kind=(?:Close|Cancel|Refund|Reverse) key=[a-f0-9]{64} attempt=[a-f0-9]{32} number=[0-9]+ state=(?:Prepared|Dispatching|Confirmed|Rejected|ReconcileRequired) http=[0-9]{0,3} elapsedMs=[0-9]+(?: failure=(?:None|Other|NameResolutionFailure|ProxyNameResolutionFailure|ConnectFailure|ConnectionClosed|Timeout|ReceiveFailure|SendFailure|TrustFailure|SecureChannelFailure|RequestCanceled|IOException|InvalidDataException|UnprovenStatus))?\\z");
            if (structured.IsMatch(text)) return text;
            // Remaining legacy text is dropped whole if longer than 4096 characters, if it
            // contains a brace or bracket, or if a case-insensitive keyword matches; short
            // keywords such as "qr" or "error" also match inside longer words.
            if (text.Length > 4096 || text.IndexOf('{') >= 0 || text.IndexOf('[') >= 0 || System.Text.RegularExpressions.Regex.IsMatch(text, "(?i)(auth\\s*\\||bearer\\s|basic\\s|token|password|pin\\s*[:=]|qr|wallet|phone|card|customer|client|cashier|create by|error|\\buser\\b|guest\\s*name|identifiers|body\\s*:|path\\s*:|response\\s*:|request\\s*[:(]|https?://)"))
                return "SWIP-DIAG sensitive legacy payload omitted";
            // Runs of at least eight characters that start and end with a digit, with an optional
            // leading plus and inner spaces, parentheses or hyphens, become <number>. For example,
            // "id 12 345 678" becomes "id <number>" while "123456" is kept. Line breaks then
            // become spaces so one message stays on one log line.
            text = System.Text.RegularExpressions.Regex.Replace(text, "(?<![\\w])\\+?\\d[\\d ()-]{6,}\\d(?![\\w])", "<number>");
            return text.Replace("\r", " ").Replace("\n", " ");
        }
        internal static string Exception(Exception exception)
        {
            // Null gives an empty string. Otherwise the result has the type name, classified
            // reason, details and advice, with the stack trace (no file info) flattened to one
            // line and frames joined by " <- ".
            if (exception == null) return "";
            var reason = DealerDiagnostics.Cause(exception);
            return exception.GetType().FullName + " reason=" + reason + DealerDiagnostics.Details(exception) + " | " + DealerDiagnostics.Advice(reason)
                   + " stack=" + new StackTrace(exception, false).ToString().Replace("\r", " ").Replace("\n", " <- ");
        }
    }

    /// <summary>
    /// Status is the numeric HTTP status, error statuses included, and Body is the response text as
    /// read.
    /// </summary>
    internal sealed class TransportReply
    {
        internal int Status;
        internal string Body;
    }

    internal static class SwipHttpTransport
    {
        /// <summary>
        /// One breaker shared by every send, keyed by the endpoint's scheme and authority.
        /// </summary>
        internal static readonly LocalCircuitBreaker Breaker = new LocalCircuitBreaker(null);
        internal static TransportReply Send(Uri endpoint, string payload, IDictionary<string, string> headers, string method)
        {
            // Without a caller token only the configured deadline or a transport error can end the
            // request.
            return Send(endpoint, payload, headers, method, CancellationToken.None);
        }
        /// <summary>Sends one SWiP request. Every phase uses a bounded deadline; exceptions are typed as
        /// ambiguous or non-delivery so callers can fail closed instead of inferring from log text.</summary>
        internal static TransportReply Send(Uri endpoint, string payload, IDictionary<string, string> headers, string method, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var authority = endpoint.GetLeftPart(UriPartial.Authority);
            using (Breaker.Enter(authority))
            {
                var request = (HttpWebRequest)WebRequest.Create(endpoint);
                // The deadline and caller tokens are linked, and either aborts the request so a
                // blocking write or read is interrupted. The deadline covers the whole exchange,
                // while Timeout and ReadWriteTimeout bound individual calls.
                using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(PluginOptions.Current.RequestTimeoutSeconds)))
                using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation, deadline.Token))
                using (stop.Token.Register(() => request.Abort()))
                {
                    // phase records how far the exchange got, so the thrown failure tells whether
                    // the request may have reached the server; status is set once any response
                    // arrives.
                    var phase = TransportPhase.Setup;
                    int? status = null;
                    try
                    {
                        request.Method = method;
                        // Redirects are not followed, so a 3xx reply is returned to the caller
                        // with its status instead of being re-sent elsewhere.
                        request.AllowAutoRedirect = false;
                        request.Timeout = PluginOptions.Current.RequestTimeoutSeconds * 1000;
                        request.ReadWriteTimeout = PluginOptions.Current.RequestTimeoutSeconds * 1000;
                        // Only server certificates with no policy errors are accepted.
                        request.ServerCertificateValidationCallback = (s, cert, chain, errors) => errors == SslPolicyErrors.None;
                        request.ContentType = "application/json";
                        foreach (var header in headers)
                            request.Headers[header.Key] = header.Value;
                        // Without a payload no body is written, and the phase moves straight from
                        // Setup to AwaitResponse.
                        if (payload != null)
                        {
                            phase = TransportPhase.WriteRequest;
                            var bytes = Encoding.UTF8.GetBytes(payload);
                            request.ContentLength = bytes.Length;
                            using (var stream = request.GetRequestStream())
                                stream.Write(bytes, 0, bytes.Length);
                        }
                        phase = TransportPhase.AwaitResponse;
                        HttpWebResponse response;
                        // HTTP error statuses surface as a WebException carrying a response; that
                        // response is treated as a normal reply so 4xx and 5xx bodies reach the
                        // caller.
                        try { response = (HttpWebResponse)request.GetResponse(); }
                        catch (WebException wex) when (wex.Response is HttpWebResponse errorResponse) { response = errorResponse; }
                        status = (int)response.StatusCode;
                        phase = TransportPhase.ReadResponse;
                        var reply = ReadResponse(response, stop.Token);
                        // Only 429 and 5xx count as breaker failures; any other status counts as a
                        // success.
                        Breaker.Result(authority, reply.Status == 429 || reply.Status >= 500);
                        return reply;
                    }
                    catch (Exception ex)
                    {
                        // A caller cancellation is not held against the endpoint; a deadline
                        // expiry or any other failure is.
                        if (!cancellation.IsCancellationRequested) Breaker.Result(authority, true);
                        // Reason priority is caller cancellation, then deadline, then the
                        // classified exception, e.g. a read aborted by the deadline reports
                        // Deadline whatever the underlying error. A Disk cause is renamed by phase
                        // as a response-read or request-write failure.
                        var reason = cancellation.IsCancellationRequested ? DiagnosticReason.Stopping : deadline.IsCancellationRequested ? DiagnosticReason.Deadline : DealerDiagnostics.Cause(ex);
                        if (reason == DiagnosticReason.Disk) reason = phase == TransportPhase.ReadResponse ? DiagnosticReason.ResponseReadFailed : DiagnosticReason.RequestWriteFailed;
                        throw new TransportFailureException(reason, phase, status, ex);
                    }
                }
            }
        }
        private static TransportReply ReadResponse(HttpWebResponse response, CancellationToken stop)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The buffer is one character larger than the 1,048,576-character limit, so
                // filling it completely means the body is too long.
                var buffer = new char[1048577];
                int total = 0;
                while (total < buffer.Length)
                {
                    int count = reader.Read(buffer, total, buffer.Length - total);
                    if (count <= 0) break;
                    // Cancellation is checked after each read, so an abort that ends the stream
                    // early still throws rather than returning a truncated body.
                    stop.ThrowIfCancellationRequested();
                    total += count;
                }
                stop.ThrowIfCancellationRequested();
                if (total == buffer.Length) throw new InvalidDataException("SWiP: ответ сервера превышает допустимый размер.");
                return new TransportReply { Status = (int)response.StatusCode, Body = new string(buffer, 0, total) };
            }
        }
    }

    internal static class ThreadDrain
    {
        /// <summary>Bounded drain of worker threads owned by a synchronous stopping caller. It never enters
        /// the API resolver; callers may release resources only when every worker has been drained.</summary>
        internal static bool Wait(IEnumerable<Thread> threads, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            bool drained = true;
            foreach (var thread in threads)
            {
                if (thread == null || !thread.IsAlive) continue;
                if (ReferenceEquals(thread, Thread.CurrentThread)) { drained = false; continue; }
                // Remaining time is clamped to 0..int.MaxValue milliseconds; once it is used up,
                // Join(0) only tests whether each later thread has already ended.
                int remaining = (int)Math.Max(0, Math.Min(int.MaxValue, timeout.TotalMilliseconds - watch.Elapsed.TotalMilliseconds));
                if (!thread.Join(remaining)) drained = false;
            }
            return drained;
        }
    }

} // namespace Brarovo.Front.Api.SyleLor.Reliability
