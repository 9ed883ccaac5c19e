namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Full names of the SWiP discount types, current and legacy, automatic and manual.
    /// </summary>
    internal static class Discounts
    {
        internal const string Automatic = "SWiP";
        internal const string Manual = "SWiP (ручная)";
        internal const string LegacyAutomatic = "Swip";
        internal const string LegacyManual = "Swip (ручная)";
    }
}
