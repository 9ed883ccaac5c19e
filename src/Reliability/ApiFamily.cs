/*
 * Explicit values start at 1, so default(ApiFamily), which is 0, names no member.
 */
namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal enum ApiFamily
    {
        SwipWallet = 1,
        Wallets = 2
    }
}
