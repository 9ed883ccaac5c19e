/*
 * Builds fixed-format diagnostic lines and filters any other log text before it is written. The
 * builders use invariant culture and accept only the words that Message's patterns allow. Text
 * reaching Message is either matched to a known structured format, approved by DealerDiagnostics,
 * replaced by an omission marker, or returned with line breaks and phone-like numbers replaced.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal static class SafeDiagnostics
    {
        /// <summary>
        /// The shortfall is never negative. Example: expected 10.50 and covered 8 give
        /// shortfall=2.50 result=STALE_PAYMENT, while covered 12 gives shortfall=0 result=READY.
        /// </summary>
        internal static string WaiterPayment(decimal expected, decimal covered)
        {
            return FormattableString.Invariant(
                $"SWIP-WAITER-PAYMENT v=1 expected={expected} covered={covered} shortfall={Math.Max(0m, expected - covered)} result={(covered < expected ? "STALE_PAYMENT" : "READY")}");
        }

        internal static string SplitPrepayment(string stage, string reason, decimal expected, decimal actual)
        {
            if (stage != "verified" && stage != "blocked") throw new ArgumentException("stage");
            if (reason != "CONSERVED" && reason != "PREPAYMENT_MISMATCH") throw new ArgumentException("reason");
            return "SWIP-SPLIT-PREPAY v=1 stage=" + stage + " reason=" + reason
                + " expected=" + expected.ToString(CultureInfo.InvariantCulture) + " actual=" + actual.ToString(CultureInfo.InvariantCulture);
        }

        internal static string WaiterBalance(string stage, string source, decimal balance, bool profilePresent)
        {
            if (stage != "prepared" && stage != "sent") throw new ArgumentException("stage");
            if (source != "PROFILE" && source != "CALCULATION_AVAILABLE_POINTS" && source != "UNAVAILABLE_ZERO_FALLBACK")
                throw new ArgumentException("source");
            return "SWIP-WAITER-WALLET v=1 stage=" + stage + " source=" + source
                + " balance=" + balance.ToString(CultureInfo.InvariantCulture) + " balanceType=number wallets=1 profilePresent=" + (profilePresent ? "true" : "false");
        }

        /// <summary>
        /// Known causes map to fixed tokens. Other exceptions fall back to their type name, which
        /// Failure keeps only if it is on its list; an unclassified FormatException, for example,
        /// becomes Other.
        /// </summary>
        internal static string FailureOf(Exception error)
        {
            switch (DealerDiagnostics.Cause(error))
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

        internal static string Failure(string value)
        {
            // Null or empty gives None, and anything outside the list gives Other, so free text
            // never passes through.
            if (string.IsNullOrEmpty(value)) return "None";
            switch (value)
            {
                case "NameResolutionFailure":
                case "ProxyNameResolutionFailure":
                case "ConnectFailure":
                case "ReceiveFailure":
                case "UnprovenStatus":
                case "ConnectionClosed":
                case "Timeout":
                case "SendFailure":
                case "IOException":
                case "TrustFailure":
                case "SecureChannelFailure":
                case "InvalidDataException":
                case "RequestCanceled":
                    return value;
                default:
                    return "Other";
            }
        }

        /// <summary>
        /// The order of checks matters. Each structured prefix is tested before the generic
        /// filters, and a line that starts with a known prefix but fails its pattern is replaced
        /// rather than masked. A null input comes back as null, and the unlink pattern needs
        /// exactly nine flag pairs after the state.
        /// </summary>
        internal static string Message(string text)
        {
            if (Regex.IsMatch(text ?? "",
                @"\ASWIP-WAITER-UNLINK state=(?:NONE|NEW|PAID|CANCELED|CASH|PAID_NOT_CLOSED)(?: (?:identityPending|financePending|loyaltyUnknown|closeUnknown|replica|grouped|splitPending|serverOrder|paid)=(?:True|False)){9}\z"))
                return text;
            if (text != null && text.StartsWith("SWIP-WAITER-UNLINK", StringComparison.Ordinal))
                return "SWIP-DIAG invalid structured event omitted";
            if (string.IsNullOrEmpty(text)) return text;
            if (Regex.IsMatch(text,
                @"\ASWIP-WAITER-PAYMENT v=1 expected=-?[0-9]{1,29}(?:\.[0-9]{1,28})? covered=-?[0-9]{1,29}(?:\.[0-9]{1,28})? shortfall=[0-9]{1,29}(?:\.[0-9]{1,28})? result=(?:STALE_PAYMENT|READY)\z"))
                return text;
            if (text.StartsWith("SWIP-WAITER-PAYMENT", StringComparison.Ordinal))
                return "SWIP-DIAG invalid structured event omitted";
            if (Regex.IsMatch(text,
                @"\ASWIP-SPLIT-PREPAY v=1 stage=(?:verified|blocked) reason=(?:CONSERVED|PREPAYMENT_MISMATCH) expected=-?[0-9]{1,29}(?:\.[0-9]{1,28})? actual=-?[0-9]{1,29}(?:\.[0-9]{1,28})?\z"))
                return text;
            if (text.StartsWith("SWIP-SPLIT-PREPAY", StringComparison.Ordinal))
                return "SWIP-DIAG invalid structured event omitted";
            // Malformed wallet lines have no marker of their own. Unless something earlier accepts
            // them, the case-insensitive keyword filter below matches WALLET and omits them.
            if (Regex.IsMatch(text,
                @"\ASWIP-WAITER-WALLET v=1 stage=(?:prepared|sent) source=(?:PROFILE|CALCULATION_AVAILABLE_POINTS|UNAVAILABLE_ZERO_FALLBACK) balance=-?[0-9]{1,29}(?:\.[0-9]{1,28})? balanceType=number wallets=1 profilePresent=(?:true|false)\z"))
                return text;
            if (DealerDiagnostics.IsSafe(text)) return text;
            if (text.StartsWith("SWIP-DIAG v=1 ", StringComparison.Ordinal)) return "SWIP-DIAG invalid structured event omitted";
            if (Regex.IsMatch(text, @"\ASWIP-OP stage=(?:dispatch|replay|unknown|reconciled|Confirmed|Rejected|ReconcileRequired) api=(?:SwipWallet|Wallets) kind=(?:Close|Cancel|Refund|Reverse) key=[a-f0-9]{64} attempt=[a-f0-9]{32} number=[0-9]+ state=(?:Prepared|Dispatching|Confirmed|Rejected|ReconcileRequired) http=[0-9]{0,3} elapsedMs=[0-9]+(?: failure=(?:None|Other|NameResolutionFailure|ProxyNameResolutionFailure|ConnectFailure|ConnectionClosed|Timeout|ReceiveFailure|SendFailure|TrustFailure|SecureChannelFailure|RequestCanceled|IOException|InvalidDataException|UnprovenStatus))?\z"))
                return text;
            // Legacy text is dropped whole when it is over 4096 characters, contains a brace or
            // bracket, or matches a sensitive keyword, ignoring case.
            if (text.Length > 4096 || text.IndexOf('{') >= 0 || text.IndexOf('[') >= 0 ||
                Regex.IsMatch(text, @"(?i)(auth\s*\||bearer\s|basic\s|token|password|pin\s*[:=]|qr|wallet|phone|card|customer|client|cashier|create by|error|\buser\b|guest\s*name|identifiers|body\s*:|path\s*:|response\s*:|request\s*[:(]|https?://)"))
                return "SWIP-DIAG sensitive legacy payload omitted";
            // Replaces phone-like runs of at least eight characters that start and end with a
            // digit and do not touch a word character. Example: "call 555-123-4567 now" becomes
            // "call <number> now", while "1234567" is left as it is.
            text = Regex.Replace(text, @"(?<![\w])\+?\d[\d ()-]{6,}\d(?![\w])", "<number>");
            // Line breaks become spaces so each message stays on one log line.
            return text.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// A null exception gives an empty string. Stack frames are joined onto one line with "
        /// &lt;- ", and the trace is built without file names or line numbers.
        /// </summary>
        internal static string Exception(Exception exception)
        {
            if (exception == null) return "";
            DiagnosticReason reason = DealerDiagnostics.Cause(exception);
            return exception.GetType().FullName + " reason=" + reason + DealerDiagnostics.Details(exception)
                + " | " + DealerDiagnostics.Advice(reason) + " stack="
                + new StackTrace(exception, false).ToString().Replace("\r", " ").Replace("\n", " <- ");
        }
    }
}
