using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ROR_O.patches;

namespace ROR_O
{
    /// <summary>
    /// The plug-in that BepInEx starts. Awake binds the settings, registers the parts, holds the
    /// remaining settings for Risk of Options, applies the patches and adds the components, in
    /// that order.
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
            OptimizeDynamicBoneLateUpdatePatch.Bind(Config);

            RegisterDynamicBoneJobsPatch.Register(this);

            // One catalog for the entries that no Register call holds itself.
            RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
            {
                WarmupPace = WarmPaceSettings.Entry,
            });

            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(RORO).Assembly);

            gameObject.AddComponent<LoadingProgressView>();
        }
    }
}
