/*
 * Formats earned loyalty points for display, either for one record or summed over child records,
 * and shows a dash when data is missing.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class EarnedPointsDisplay
    {
        internal static string ForOrder(SwipData current, IEnumerable<SwipData> children = null)
        {
            // Without children, the current record's point total is shown, or a dash if it has no
            // calculation.
            if (children == null) return current?.manual_response?.pointCalcResult?.total.ToString(CultureInfo.InvariantCulture) ?? "—";
            var peer = children.ToArray();
            // An empty list, any child without a calculation, or any child with a different
            // parentOrderId shows a dash rather than a partial sum.
            if (peer.Length == 0 || peer.Any(x => x?.manual_response?.pointCalcResult == null || x.parentOrderId != current?.parentOrderId)) return "—";
            // Records with the same orderId count once: children X(10), X(10) and Y(5) sum to 15.
            var sum = peer.GroupBy(x => x.orderId).Sum(x => x.First().manual_response.pointCalcResult.total);
            return sum.ToString(CultureInfo.InvariantCulture);
        }
    }
}
