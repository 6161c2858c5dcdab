/*
 * Ties a set of BepInEx config entries to one Profile entry per section. Choosing Lossless,
 * Performance or Potato writes each option's preset value, and editing an option by hand
 * re-detects which preset, if any, all current values match. A caller opens a group with Begin,
 * registers options with Add, and closes it with End, which syncs the profile and wires the change
 * handlers; only one group can be open at a time. A shared suppress counter stops the handlers
 * from reacting to writes this class makes itself. Open Risk of Options panels, found by
 * reflection, are refreshed after bulk changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace ROR_O
{
    /// <summary>
    /// Adds Lossless / Performance / Potato profile options to a BepInEx
    /// settings section.
    /// </summary>
    internal static class SettingsProfiles
    {
        /// <summary>
        /// Custom means the values match no preset; it is also the default the Profile entry is
        /// bound with.
        /// </summary>
        internal enum Profile
        {
            Lossless,
            Performance,
            Potato,
            Custom
        }

        /// <summary>
        /// One registered setting with its three preset values boxed as object; Subscribe is a
        /// closure that attaches a handler to the typed entry's SettingChanged event.
        /// </summary>
        private sealed class Option
        {
            public ConfigEntryBase Entry;
            public object Lossless, Performance, Potato;
            public Action<EventHandler> Subscribe;

            /// <summary>
            /// For Custom the entry's own current value is returned, so applying or matching Custom
            /// never changes or rejects anything.
            /// </summary>
            public object For(Profile profile)
            {
                switch (profile)
                {
                    case Profile.Lossless: return Lossless;
                    case Profile.Performance: return Performance;
                    case Profile.Potato: return Potato;
                    default: return Entry.BoxedValue;
                }
            }
        }

        private sealed class Group
        {
            public string Section = "";
            /// <summary>
            /// True when the file already held a Profile key in this section before binding; Sync
            /// uses it to choose between applying and detecting.
            /// </summary>
            public bool HadSavedProfile;
            // Set when the profile was detected from the entries rather than read as a saved preset.
            public bool Detected;
            public ConfigEntry<Profile> ProfileEntry;
            public readonly List<Option> Options = new List<Option>();
        }

        /// <summary>
        /// Greater than zero while this class is writing entries itself; every handler returns
        /// early then, so a bulk Apply is not re-detected part-way and a detected profile is not
        /// re-applied.
        /// </summary>
        private static int suppress;
        /// <summary>
        /// The group between Begin and End, otherwise null.
        /// </summary>
        private static Group current;
        /// <summary>
        /// Keyed by section; a second End for the same section replaces the earlier group.
        /// </summary>
        private static readonly Dictionary<string, Group> finished = new Dictionary<string, Group>();

        // Risk of Options panels show the values they last read; their
        // UpdateControls() refreshes them. The panel type is resolved by
        // assembly name rather than referenced at compile time.
        private static Type modSettingType;
        /// <summary>
        /// A null method is cached too, so a panel type without UpdateControls is searched only
        /// once.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> UpdateControlsByType =
            new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// Opens a profile group and binds its Profile entry.
        /// </summary>
        public static ConfigEntry<Profile> Begin(ConfigFile config, string section,
            string description = null)
        {
            // Begin twice without End in between throws.
            if (current != null)
                throw new InvalidOperationException("A settings profile group is already being built.");

            // Read before Bind, so the result reflects only what the file held.
            bool hadSavedProfile = HasKey(config.ConfigFilePath, section, "Profile");
            current = new Group
            {
                Section = section,
                HadSavedProfile = hadSavedProfile,
                ProfileEntry = config.Bind(section, "Profile", Profile.Custom,
                    description ?? OptionCopy.Profile),
            };
            return current.ProfileEntry;
        }

        /// <summary>
        /// The typed overloads box their values; with no open group or a null entry the call is
        /// ignored.
        /// </summary>
        public static void Add(ConfigEntry<bool> entry, bool lossless, bool performance, bool potato)
        {
            AddCore(entry, lossless, performance, potato);
        }

        public static void Add(ConfigEntry<int> entry, int lossless, int performance, int potato)
        {
            AddCore(entry, lossless, performance, potato);
        }

        public static void Add(ConfigEntry<float> entry, float lossless, float performance, float potato)
        {
            AddCore(entry, lossless, performance, potato);
        }

        /// <summary>
        /// Adds an option to an already-finished group.
        /// </summary>
        public static void AddLate(string section, ConfigEntry<bool> entry,
            bool lossless, bool performance, bool potato)
        {
            // Ignored unless End has already run for this section.
            if (entry == null || !finished.TryGetValue(section, out Group group)) return;

            var option = new Option
            {
                Entry = entry,
                Lossless = lossless,
                Performance = performance,
                Potato = potato,
                Subscribe = h => entry.SettingChanged += h,
            };
            group.Options.Add(option);
            // The same re-detect handler End attaches to each option.
            option.Subscribe(delegate
            {
                if (suppress > 0) return;
                Profile detected = Detect(group);
                if (group.ProfileEntry.Value != detected) AssignProfile(group, detected);
            });

            // Where the profile was detected, the new option keeps its own value and the profile is
            // detected again with it. In a Custom group it keeps its value too. Otherwise it takes
            // the active preset's value.
            if (group.Detected) { AssignProfile(group, Detect(group)); return; }
            if (group.ProfileEntry.Value == Profile.Custom) return;
            suppress++;
            try { Assign(option.Entry, option.For(group.ProfileEntry.Value)); }
            finally { suppress--; }
        }

        public static void End()
        {
            // Clearing current before Sync lets a new Begin start even if Sync throws.
            Group group = current ?? throw new InvalidOperationException("No settings profile group is being built.");
            current = null;

            finished[group.Section] = group;
            Sync(group);

            // Choosing a preset writes all of its values; choosing Custom leaves the values as
            // they are.
            group.ProfileEntry.SettingChanged += delegate
            {
                if (suppress > 0 || group.ProfileEntry.Value == Profile.Custom) return;
                Apply(group, group.ProfileEntry.Value);
            };
            // For example, with Potato active, changing one option so no preset matches sets
            // Profile to Custom.
            foreach (Option option in group.Options)
                option.Subscribe(delegate
                {
                    if (suppress > 0) return;
                    Profile detected = Detect(group);
                    if (group.ProfileEntry.Value != detected) AssignProfile(group, detected);
                });
        }

        private static void AddCore<T>(ConfigEntry<T> entry, object lossless, object performance, object potato)
        {
            if (entry == null || current == null) return;
            current.Options.Add(new Option
            {
                Entry = entry,
                Lossless = lossless,
                Performance = performance,
                Potato = potato,
                Subscribe = h => entry.SettingChanged += h,
            });
        }

        private static void Sync(Group group)
        {
            // No saved profile, or Custom: recognise a matching preset,
            // otherwise read as Custom. A saved preset is applied.
            if (!group.HadSavedProfile || group.ProfileEntry.Value == Profile.Custom)
            {
                group.Detected = true;
                AssignProfile(group, Detect(group));
                return;
            }
            // A saved preset overwrites every option with its preset value, even values the file
            // held differently.
            Apply(group, group.ProfileEntry.Value);
        }

        private static void Apply(Group group, Profile profile)
        {
            // Each Assign raises SettingChanged; without suppress, the first write would re-detect
            // while the other values are still mixed.
            suppress++;
            try
            {
                foreach (Option option in group.Options)
                    Assign(option.Entry, option.For(profile));
            }
            finally { suppress--; }

            // Every setting may just have changed, so any open panel is stale.
            RefreshOpenControls();
        }

        private static void AssignProfile(Group group, Profile profile)
        {
            // Unchanged profile: no write and no panel refresh.
            if (group.ProfileEntry.Value == profile) return;
            suppress++;
            // Suppressed so End's profile handler does not Apply a preset the values already
            // match.
            try { group.ProfileEntry.Value = profile; }
            finally { suppress--; }

            RefreshOpenControls();
        }

        private static void RefreshOpenControls()
        {
            if (modSettingType == null)
            {
                // Scanned every time until found: Risk of Options is an
                // optional dependency.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Exact, case-sensitive match on the assembly's simple name.
                    if (assembly.GetName().Name != "RiskOfOptions") continue;
                    modSettingType = assembly.GetType("RiskOfOptions.Components.Options.ModSetting");
                    break;
                }
            }
            if (modSettingType == null) return;

            foreach (UnityEngine.Object panel in UnityEngine.Object.FindObjectsOfType(modSettingType))
            {
                Type type = panel.GetType();
                if (!UpdateControlsByType.TryGetValue(type, out MethodInfo method))
                {
                    // Walks up from the panel's own class to the nearest
                    // declaration of UpdateControls.
                    method = FindUpdateControls(type);
                    UpdateControlsByType.Add(type, method);
                }
                // Types with no UpdateControls cached a null and are skipped.
                method?.Invoke(panel, null);
            }
        }

        private static MethodInfo FindUpdateControls(Type type)
        {
            // DeclaredOnly means each level is checked on its own, so the first hit is the most
            // derived declaration.
            for (; type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod("UpdateControls",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (method != null) return method;
            }
            return null;
        }

        private static void Assign(ConfigEntryBase entry, object value)
        {
            // Equal values are skipped so no SettingChanged is raised for them.
            if (ValuesEqual(entry.BoxedValue, value)) return;
            // BoxedValue raises SettingChanged.
            entry.BoxedValue = value;
        }

        private static Profile Detect(Group group)
        {
            // The order decides ties: when values match several presets, Lossless wins, then
            // Performance.
            if (Matches(group, Profile.Lossless)) return Profile.Lossless;
            if (Matches(group, Profile.Performance)) return Profile.Performance;
            if (Matches(group, Profile.Potato)) return Profile.Potato;
            return Profile.Custom;
        }

        private static bool Matches(Group group, Profile profile)
        {
            foreach (Option option in group.Options)
                if (!ValuesEqual(option.Entry.BoxedValue, option.For(profile))) return false;
            return true;
        }

        private static bool ValuesEqual(object actual, object expected)
        {
            // Floats within a small tolerance still count as the same preset.
            if (actual is float a && expected is float b)
                return Math.Abs(a - b) <= 1e-4f;
            // Object.Equals on boxed values returns false when the boxed types differ, such as an
            // int against a float.
            return Equals(actual, expected);
        }

        // Scans the raw file for the key inside the given section.
        private static bool HasKey(string path, string section, string key)
        {
            // A missing file counts as no saved profile, so Sync detects instead of applying.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;

            bool inSection = false;
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                // A trimmed line wrapped in brackets is a section header; its name is compared
                // ordinally, so case matters.
                if (line.Length >= 2 && line[0] == '[' && line[line.Length - 1] == ']')
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2), section,
                        StringComparison.Ordinal);
                    continue;
                }
                // Blank lines, lines starting with '#' and lines outside the section are ignored.
                if (!inSection || line.Length == 0 || line[0] == '#') continue;

                int separator = line.IndexOf('=');
                // Lines with no '=' or with '=' first have no key and are skipped.
                if (separator <= 0) continue;
                if (string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
