/*
 * A plain container of configuration entries. RiskOfOptionsIntegration copies it property by
 * property into its pending catalog and later turns it into Risk of Options controls. Every
 * property is a public settable ConfigEntry. A property left null is skipped both when merging and
 * when building the menu, so a caller may fill in only the entries it owns. A new property here is
 * merged automatically, but it appears in the menu only if AddEntries also registers it.
 */
using BepInEx.Configuration;

namespace ROR_O
{
    /// <summary>
    /// The configuration entries that are shown in Risk of Options.
    /// </summary>
    internal sealed class RiskOfOptionsCatalog
    {
        /// <summary>
        /// Registered through Choice without a category, so its menu category is the entry's own
        /// config section.
        /// </summary>
        public ConfigEntry<WarmPace> WarmupPace { get; set; }
        /// <summary>
        /// This and the other four Profile entries become dropdown choices whose name is the config
        /// key.
        /// </summary>
        public ConfigEntry<SettingsProfiles.Profile> DamageNumbersProfile { get; set; }
        /// <summary>
        /// Greys out the particle caps, spawns per frame, peak fractions, minimum damage, half-life
        /// and both Preserve toggles whenever it is off or unset.
        /// </summary>
        public ConfigEntry<bool> EnableDamageNumberLoadShedding { get; set; }
        /// <summary>
        /// The soft, hard and absolute caps share one slider range of 1 to 800.
        /// </summary>
        public ConfigEntry<int> SoftParticleCap { get; set; }
        public ConfigEntry<int> HardParticleCap { get; set; }
        public ConfigEntry<int> AbsoluteParticleCap { get; set; }
        /// <summary>
        /// The spawns-per-frame sliders run from 1 to 200.
        /// </summary>
        public ConfigEntry<int> SoftSpawnsPerFrame { get; set; }
        public ConfigEntry<int> HardSpawnsPerFrame { get; set; }
        public ConfigEntry<int> AbsoluteSpawnsPerFrame { get; set; }
        /// <summary>
        /// These fractions use sliders from 0 to 1 in steps of 0.01.
        /// </summary>
        public ConfigEntry<float> SoftPeakDamageFraction { get; set; }
        public ConfigEntry<float> HardPeakDamageFraction { get; set; }
        public ConfigEntry<float> AbsolutePeakDamageFraction { get; set; }
        /// <summary>
        /// The minimum damage sliders run from 0 to 100 in steps of 0.5.
        /// </summary>
        public ConfigEntry<float> SoftMinimumDamage { get; set; }
        public ConfigEntry<float> HardMinimumDamage { get; set; }
        public ConfigEntry<float> AbsoluteMinimumDamage { get; set; }
        /// <summary>
        /// This slider runs from 0.05 to 10 seconds, so a half-life of zero cannot be picked from
        /// the menu.
        /// </summary>
        public ConfigEntry<float> PeakDamageHalfLifeSeconds { get; set; }
        public ConfigEntry<bool> PreserveCriticalHits { get; set; }
        public ConfigEntry<bool> PreserveImportantColors { get; set; }
        public ConfigEntry<SettingsProfiles.Profile> DynamicBonesProfile { get; set; }
        /// <summary>
        /// Gates the six Dynamic Bone interval, grace and distance settings below. It does not gate
        /// EnableDynamicBoneJobs.
        /// </summary>
        public ConfigEntry<bool> EnableDynamicBoneInvisibleThrottling { get; set; }
        public ConfigEntry<int> DynamicBoneInvisibleUpdateInterval { get; set; }
        public ConfigEntry<int> DynamicBoneRecentlyVisibleGraceFrames { get; set; }
        public ConfigEntry<float> DynamicBoneVisibleMidDistance { get; set; }
        public ConfigEntry<float> DynamicBoneVisibleFarDistance { get; set; }
        public ConfigEntry<int> DynamicBoneVisibleMidUpdateInterval { get; set; }
        public ConfigEntry<int> DynamicBoneVisibleFarUpdateInterval { get; set; }
        public ConfigEntry<bool> EnableDynamicBoneJobs { get; set; }
        public ConfigEntry<SettingsProfiles.Profile> GenericIkProfile { get; set; }
        /// <summary>
        /// Gates only the two Generic IK settings that follow.
        /// </summary>
        public ConfigEntry<bool> EnableGenericIkInvisibleThrottling { get; set; }
        public ConfigEntry<int> GenericIkInvisibleUpdateInterval { get; set; }
        public ConfigEntry<int> GenericIkRecentlyVisibleGraceFrames { get; set; }
        public ConfigEntry<bool> EnableThreadedSteamP2P { get; set; }
        /// <summary>
        /// Each experimental toggle gets a highlighted "[Experimental]" label in the menu.
        /// </summary>
        public ConfigEntry<bool> EnableExperimentalParallelSnapshots { get; set; }
        public ConfigEntry<bool> EnableExperimentalSnapshotOverlap { get; set; }
        public ConfigEntry<bool> EnableExperimentalCharacterMotorPose { get; set; }
        public ConfigEntry<bool> EnableExperimentalCharacterSimulatedPose { get; set; }
        public ConfigEntry<bool> EnableExperimentalTrailMeshBuffers { get; set; }
        public ConfigEntry<bool> EnableExperimentalSkipCleanUNetUpdate { get; set; }
        public ConfigEntry<bool> EnableNetworkDebug { get; set; }
        public ConfigEntry<SettingsProfiles.Profile> SpawnsProfile { get; set; }
        /// <summary>
        /// Gates WarmStageBosses and SkipLongSpawnFrames.
        /// </summary>
        public ConfigEntry<bool> EnableSpawnPrewarm { get; set; }
        public ConfigEntry<bool> WarmStageBosses { get; set; }
        public ConfigEntry<bool> SkipLongSpawnFrames { get; set; }
        public ConfigEntry<bool> ShowMobStatus { get; set; }
        public ConfigEntry<bool> LogMobStatus { get; set; }
        /// <summary>
        /// Placed on the General tab with a highlighted display name.
        /// </summary>
        public ConfigEntry<bool> LateSpawnImmunity { get; set; }
        public ConfigEntry<SettingsProfiles.Profile> EffectsProfile { get; set; }
        /// <summary>
        /// Gates ActiveParkLimit, WarmFullPeak, WarmShaders and WarmPeakCopies, but not
        /// KeepEffectPools or KeepEffectCopiesActive.
        /// </summary>
        public ConfigEntry<bool> EnableEffectWarmup { get; set; }
        public ConfigEntry<bool> KeepEffectPools { get; set; }
        public ConfigEntry<bool> KeepEffectCopiesActive { get; set; }
        public ConfigEntry<int> ActiveParkLimit { get; set; }
        public ConfigEntry<bool> WarmFullPeak { get; set; }
        public ConfigEntry<bool> WarmShaders { get; set; }
        public ConfigEntry<int> WarmPeakCopies { get; set; }
        /// <summary>
        /// Gates the cull distance, off-screen culling and cull interval controls.
        /// </summary>
        public ConfigEntry<bool> CullSecondaryEffects { get; set; }
        public ConfigEntry<float> EffectCullDistance { get; set; }
        public ConfigEntry<bool> CullEffectsOffScreen { get; set; }
        public ConfigEntry<int> EffectCullInterval { get; set; }
        public ConfigEntry<bool> ShowEffectStatus { get; set; }
        public ConfigEntry<bool> ShowFrameGraph { get; set; }
        public ConfigEntry<bool> ShowShaderStatus { get; set; }
        public ConfigEntry<bool> LogEffectStatus { get; set; }
        public ConfigEntry<bool> EnableHitchWatch { get; set; }
        /// <summary>
        /// A slider from 30 to 240 that is disabled while Hitch Watch is off.
        /// </summary>
        public ConfigEntry<int> HitchWatchTargetFps { get; set; }
        /// <summary>
        /// Always shown as disabled, so it can be seen in the menu but not changed there.
        /// </summary>
        public ConfigEntry<bool> EnableMonoProfiler { get; set; }
    }
}
