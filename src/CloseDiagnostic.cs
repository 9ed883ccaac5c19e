/*
 * Builds a one-line key=value diagnostic for a close request, with fields joined by "; ".
 */
using System;
using System.Globalization;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class CloseDiagnostic
    {
        private static string Safe(string value)
        {
            // Percent-encoding keeps separators inside values from breaking the format, e.g. "a;b"
            // becomes "a%3Bb"; null becomes an empty value.
            return Uri.EscapeDataString(value ?? "");
        }
        internal static string Format(string request, string order, string merchant, string store, string cash, decimal amount)
        {
            // The amount uses invariant culture, so 12.5 stays "12.5" on any locale.
            return "request=" + Safe(request) + "; order=" + Safe(order) +
                "; merchant=" + Safe(merchant) + "; store=" + Safe(store) +
                "; cash=" + Safe(cash) + "; amount=" + amount.ToString(CultureInfo.InvariantCulture);
        }
    }
}
