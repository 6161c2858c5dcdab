/*
 * Binds three settings under the "Profiler" section of the BepInEx config, reads them back with
 * fallbacks for when they are not yet bound, and attaches the hitch-watch components to the
 * plugin's GameObject. Register must run first. Until Bind has assigned the entries, Enabled reads
 * false, TargetFps reads 60 and the three Entry properties return null.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ROR_O
{
    static class HitchWatchSettings
    {
        static ConfigEntry<bool> enabled;
        static ConfigEntry<int> targetFps;
        static ConfigEntry<bool> monoProfiler;

        static string MonoProfilerDescription => OptionCopy.MonoProfiler;

        /// <summary>
        /// Falls back to false when Bind has not run yet, so callers never touch a null entry.
        /// </summary>
        public static bool Enabled => enabled?.Value ?? false;

        /// <summary>
        /// These return null before Bind runs. Register reads them only after calling Bind.
        /// </summary>
        public static ConfigEntry<bool> EnabledEntry => enabled;
        public static ConfigEntry<int> TargetFpsEntry => targetFps;
        public static ConfigEntry<bool> MonoProfilerEntry => monoProfiler;

        // Clamped to 30..240 so an edited config file cannot set an unusable target.
        public static int TargetFps
        {
            get
            {
                // A file value of 10 gives 30, 90 passes through unchanged, and 500 gives 240.
                // Before binding, the default of 60 is used.
                int fps = targetFps?.Value ?? 60;
                if (fps < 30) return 30;
                if (fps <= 240) return fps;
                return 240;
            }
        }

        public static void Bind(ConfigFile config)
        {
            // Each Bind call returns an entry holding the value saved in the config file, or the
            // given default when the file has none.
            monoProfiler = config.Bind("Profiler", "Enable Mono Profiler", false, MonoProfilerDescription);
            enabled = config.Bind("Profiler", "Hitch Watch", false, OptionCopy.HitchWatch);
            targetFps = config.Bind("Profiler", "Hitch Watch Target FPS", 60, OptionCopy.HitchFps);
        }
    }

    internal sealed partial class HitchWatch
    {
        // Player-loop markers: HitchWatch uses each type only as the PlayerLoopSystem.type of a
        // system it inserts, so it can find and remove its own systems again.
        private struct HitchFrameBegin { } private struct HitchUpdateStart { } private struct HitchUpdateEnd { }
        private struct HitchLateEnd { } private struct HitchFixedStart { } private struct HitchFixedEnd { }
        private struct HitchPostLateEnd { } private struct HitchPhysicsBegin { } private struct HitchPhysicsEnd { }
        private struct HitchParticlesBegin { } private struct HitchParticlesEnd { }
        private struct HitchParticlesSyncBegin { } private struct HitchParticlesSyncEnd { }
        private struct HitchAnimBegin { } private struct HitchAnimEnd { }
        private struct HitchAnimSyncBegin { } private struct HitchAnimSyncEnd { }
        private struct HitchCanvasBegin { } private struct HitchCanvasEnd { }
        private struct HitchSkinBegin { } private struct HitchSkinEnd { }
        private struct HitchFinishBegin { } private struct HitchFinishEnd { }
        private struct HitchRenderersBegin { } private struct HitchRenderersEnd { }
        private struct HitchPresentBegin { } private struct HitchPresentEnd { }
    }

    static class HitchWatchStartup
    {
        public static void Register(RORO plugin)
        {
            HitchWatchSettings.Bind(plugin.Config);
            // The catalog is built after Bind, so the three entries it holds are already assigned.
            RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
            {
                EnableHitchWatch = HitchWatchSettings.EnabledEntry,
                HitchWatchTargetFps = HitchWatchSettings.TargetFpsEntry,
                EnableMonoProfiler = HitchWatchSettings.MonoProfilerEntry
            });
            // Both components are added only after the settings are bound, so the entries exist by
            // the time they are attached.
            plugin.gameObject.AddComponent<ProfilerDumpNotice>();
            plugin.gameObject.AddComponent<HitchWatch>();
        }
    }
}
