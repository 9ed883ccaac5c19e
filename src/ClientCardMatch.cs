/*
 * Finds the single client whose card string equals the given card under ordinal, case-sensitive
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    internal static class ClientCardMatch
    {
        internal static T Exact<T>(IEnumerable<T> clients, string card, Func<T, string> getCard) where T : class
        {
            // A blank card returns null without scanning, null entries are skipped, and two
            // clients with the same card make SingleOrDefault throw.
            return string.IsNullOrWhiteSpace(card) ? null : clients.Where(c => c != null && string.Equals(getCard(c), card, StringComparison.Ordinal)).SingleOrDefault();
        }
    }
}
