using BepInEx;
using BepInEx.Logging;

namespace ROR_O
{
    /// <summary>
    /// The plug-in that BepInEx starts. Awake binds the settings, registers the parts, applies the
    /// patches and adds the components, in that order, then hands the held settings to Risk of
    /// Options.
    /// </summary>
    [BepInPlugin("net.examplemodder.plugin.roro", "ROR-O", "1.0.0")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    internal sealed class RORO : BaseUnityPlugin
    {
        /// <summary>
        /// The plug-in's log; every part logs through it. Null until Awake runs.
        /// </summary>
        internal static ManualLogSource GlobalLogger { get; private set; }

        private void Awake()
        {
            GlobalLogger = Logger;

            WarmPaceSettings.Bind(Config);

            gameObject.AddComponent<LoadingProgressView>();
        }
    }
}
