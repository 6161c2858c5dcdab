/*
 * Stores one two-value pace setting in the BepInEx config and turns it into per-frame counts for
 * four kinds of warmup work. Bind registers the entry, and its default comes from scanning the
 * existing config file for the older count settings. The properties read the entry on every
 * access, so a change applies on the next read. Until Bind runs, every count falls back to the
 * Lazy value of one.
 */
using BepInEx.Configuration;
using System.IO;

namespace ROR_O {
    /// <summary>
    /// How much warmup work one frame takes on. Lazy is the default.
    /// </summary>
    internal enum WarmPace { Lazy, Faster }

    /// <summary>
    /// The Warmup Pace setting. It replaces the old separate count settings for masters and effects.
    /// </summary>
    internal static class WarmPaceSettings {
        internal const string Section = "General";
        const string Key = "Warmup Pace";
        const int FasterMasters = 4, FasterLoads = 4, FasterWarms = 2, FasterShaders = 3;
        const int LazyCount = 1, OldLazyMasters = 2, OldLazyWarms = 1;
        static ConfigEntry<WarmPace> pace;

        internal static ConfigEntry<WarmPace> Entry => pace;
        /// <summary>
        /// The entry is null before Bind, so Current reads Lazy and each count below returns 1.
        /// </summary>
        internal static WarmPace Current => pace?.Value ?? WarmPace.Lazy;
        internal static int MastersPerFrame => Current == WarmPace.Faster ? FasterMasters : LazyCount;
        internal static int EffectLoadsPerFrame => Current == WarmPace.Faster ? FasterLoads : LazyCount;
        internal static int EffectWarmsPerFrame => Current == WarmPace.Faster ? FasterWarms : LazyCount;
        internal static int ShaderPrefabsPerFrame => Current == WarmPace.Faster ? FasterShaders : LazyCount;

        internal static void Bind(ConfigFile config) {
            // The migrated value is only the default; a pace value already saved in the file takes
            // its place.
            pace = config.Bind(Section, Key, Migrated(config.ConfigFilePath),
                OptionText.Build(null,
                    OptionText.Channels(
                        OptionText.Cost("CPU", "Medium", "Faster does more of the same work on one frame, which can stutter."),
                        OptionText.Save("CPU", "N/A", "It finishes sooner. It does not remove the work. The slowest frames can get worse. Not checked twice.")
                    ),
                    "A frame that already ran long still waits.",
                    "Lazy prepares one character, starts one effect prefab, builds one effect copy, and draws one effect shader on a frame. Faster does "
                        + FasterMasters + ", " + FasterLoads + ", " + FasterWarms + ", and " + FasterShaders + ". On the loading screen, effect shader draws still run until about 10 ms either way. Takes effect immediately."));
        }

        /// <summary>
        /// A missing path or file yields Lazy, so a fresh install starts on the lighter pace.
        /// </summary>
        static WarmPace Migrated(string path) {
            if(string.IsNullOrEmpty(path) || !File.Exists(path))
                return WarmPace.Lazy;
            bool paceFound = false;
            int spawnCount = 0, effectCount = 0;
            string section = "";
            foreach(string source in File.ReadLines(path)) {
                string line = source.Trim();
                // A header such as "[Spawns]" sets section to "Spawns" for the key lines that
                // follow it.
                if(line.Length >= 2 && line[0] == '[' && line[line.Length - 1] == ']') {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                if(line.Length == 0 || line[0] == '#')
                    continue;
                int equal = line.IndexOf('=');
                // This skips lines with no '=' and lines whose key would be empty.
                if(equal <= 0)
                    continue;
                string name = line.Substring(0, equal).Trim();
                string value = line.Substring(equal + 1).Trim();
                // Section and key names must match exactly, with case. If the new pace key is
                // present, the result is Lazy.
                if(string.Equals(section, Section, System.StringComparison.Ordinal) && name == Key) paceFound = true;
                else if(string.Equals(section, "Spawns", System.StringComparison.Ordinal) && name == "Masters Per Frame") int.TryParse(value, out spawnCount);
                else if(string.Equals(section, "Effects", System.StringComparison.Ordinal) && name == "Instance Warms Per Frame") int.TryParse(value, out effectCount);
            }
            // A failed TryParse leaves the count at 0, and so does a missing key. For example,
            // masters 3 with warms 1 gives Faster because 3 exceeds 2, while masters 2 with warms
            // 1 gives Lazy.
            return paceFound || (spawnCount <= OldLazyMasters && effectCount <= OldLazyWarms) ? WarmPace.Lazy : WarmPace.Faster;
        }
    }
}
