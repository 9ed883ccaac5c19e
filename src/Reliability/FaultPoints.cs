/*
 * Hit is an empty hook; calling it with any point name does nothing.
 */
namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal static class FaultPoints
    {
        internal static void Hit(string point) { }
    }
}
