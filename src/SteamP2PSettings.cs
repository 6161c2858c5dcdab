using BepInEx.Configuration;

namespace ROR_O
{
    /// <summary>
    /// The Steam P2P settings. Only the network debug overlay toggle is bound here.
    /// </summary>
    internal static class SteamP2PSettings
    {
        private static ConfigEntry<bool> debugOverlay;

        internal static ConfigEntry<bool> DebugOverlayEntry => debugOverlay;

        /// <summary>
        /// Before Bind runs there is no entry, so the overlay reads as off.
        /// </summary>
        internal static bool DebugOverlay => debugOverlay?.Value ?? false;

        internal static void Bind(ConfigFile config)
        {
            debugOverlay = config.Bind("Network", "Network Debug Overlay", false, OptionCopy.NetworkDebug);
        }
    }
}
