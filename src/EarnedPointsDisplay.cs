/*
 * Formats an order's earned loyalty points for display as an invariant-culture number, or as a
 * dash when the points can't be shown. With no child list it shows the current record's own total.
 * With a list it sums the totals, but only if every child has a points result and shares the
 * current record's parentOrderId.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class EarnedPointsDisplay
    {
        internal static string ForOrder(SwipData current, IEnumerable<SwipData> children = null)
        {
            if (children == null)
                return current?.manual_response?.pointCalcResult?.total.ToString(CultureInfo.InvariantCulture) ?? "—";
            var records = children.ToArray();
            if (records.Length == 0 || records.Any(x => x?.manual_response?.pointCalcResult == null
                || x.parentOrderId != current?.parentOrderId))
                return "—";
            // Duplicate orderIds count once, using the first record's total: child records A(10),
            // A(10) and B(5) give 15.
            return records.GroupBy(x => x.orderId)
                .Sum(x => x.First().manual_response.pointCalcResult.total)
                .ToString(CultureInfo.InvariantCulture);
        }
    }
}
