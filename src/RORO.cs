/*
 * Starts the plug-in. Awake first keeps BepInEx's log source in a static property that the other
 * parts share. It then has each part bind its settings to the plug-in's single config file, and
 * lets the parts that need the plug-in object register themselves. The settings that no part holds
 * go into one Risk of Options catalog. Harmony patches are applied next, the runtime components
 * are added to this GameObject, and the options are published last.
 */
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
            // This is set before any other call, so every part called after it can log through
            // GlobalLogger instead of meeting null.
            GlobalLogger = Logger;

            // The catalog built below reads properties of these classes, so every Bind call runs
            // before that catalog is created.
            WarmPaceSettings.Bind(Config);
            EffectRuntime.Bind(Config);
            SpawnPrewarm.Bind(Config);
            FrameTimeGraph.Bind(Config);
            SteamP2PSettings.Bind(Config);
            OptimizeDynamicBoneLateUpdatePatch.Bind(Config);

            RegisterDynamicBoneJobsPatch.Register(this);
            ParallelSnapshotGather.Register(this);
            ReuseSmoothTrailMeshPatch.Register(this);
            HitchWatchStartup.Register(this);

            // One catalog for the entries that no Register call holds itself.
            RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
            {
                WarmupPace = WarmPaceSettings.Entry,
                EffectsProfile = EffectRuntime.Profile,
                EnableEffectWarmup = EffectRuntime.WarmEffectsEntry,
                KeepEffectPools = EffectRuntime.KeepPoolsEntry,
                KeepEffectCopiesActive = EffectRuntime.KeepCopiesActiveEntry,
                ActiveParkLimit = EffectRuntime.ActiveParkLimitEntry,
                WarmFullPeak = EffectRuntime.WarmFullPeakEntry,
                WarmShaders = EffectRuntime.WarmShadersEntry,
                WarmPeakCopies = EffectRuntime.WarmPeakCopiesEntry,
                CullSecondaryEffects = EffectRuntime.CullSecondaryEntry,
                EffectCullDistance = EffectRuntime.CullDistanceEntry,
                CullEffectsOffScreen = EffectRuntime.CullOffScreenEntry,
                EffectCullInterval = EffectRuntime.CullIntervalEntry,
                ShowEffectStatus = EffectRuntime.ShowStatusEntry,
                ShowShaderStatus = EffectRuntime.ShowShaderStatusEntry,
                ShowFrameGraph = FrameTimeGraph.ShowEntry,
                LogEffectStatus = EffectRuntime.LogStatusEntry,
                SpawnsProfile = SpawnPrewarm.Profile,
                EnableSpawnPrewarm = SpawnPrewarm.EnableEntry,
                WarmStageBosses = SpawnPrewarm.WarmBossesEntry,
                SkipLongSpawnFrames = SpawnPrewarm.SkipLongFramesEntry,
                ShowMobStatus = SpawnPrewarm.ShowStatusEntry,
                LogMobStatus = SpawnPrewarm.LogStatusEntry,
                LateSpawnImmunity = SpawnPrewarm.LateSpawnImmunityEntry,
                EnableNetworkDebug = SteamP2PSettings.DebugOverlayEntry,
            });

            // Harmony is keyed by the GUID from the BepInPlugin attribute. PatchAll applies every
            // Harmony patch class in this assembly. EffectPools and OptimizeSphereSearch then
            // install theirs by hand on the same instance.
            var harmony = new Harmony(Info.Metadata.GUID);
            harmony.PatchAll(typeof(RORO).Assembly);
            EffectPools.Install(harmony);
            OptimizeSphereSearch.Install(harmony);

            // Each component goes on the plug-in's own GameObject, so it lives and is destroyed
            // together with the plug-in.
            gameObject.AddComponent<LoadingProgressView>();
            gameObject.AddComponent<EffectRuntime>();
            gameObject.AddComponent<SpawnPrewarm>();
            gameObject.AddComponent<FrameTimeGraph>();
            gameObject.AddComponent<NetworkDebugDriver>();

            // Publish runs last, after every Register and Hold call above has handed over its
            // entries.
            RiskOfOptionsIntegration.Publish();
        }
    }
}
