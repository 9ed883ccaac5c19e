/*
 * Carries merchant, store, cash and token values together for prebill routing.
 */
namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class PrebillRoute
    {
        internal string Merchant, Store, Cash, Token;
    }
}
