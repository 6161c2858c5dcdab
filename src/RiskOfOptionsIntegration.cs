/*
 * Adds ROR-O's settings to the Risk of Options in-game menu without a compile-time reference. It
 * finds that mod's assembly at run time and builds each option through reflection. Callers pass
 * catalogs to Hold, which merges their non-null entries into one shared pending catalog. The first
 * Publish then writes that catalog once, and later calls do nothing. Write checks that the plugin
 * and its assembly are present, then uses the nested Menu class, which resolves the manager
 * methods and the option and config types by name and throws when one is missing. That exception
 * is caught and logged, and the settings stay in the BepInEx config file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ROR_O
{
    /// <summary>
    /// Exposes ROR-O's configuration to Risk of Options.
    /// The optional mod is called through reflection, so it is not required.
    /// </summary>
    internal static class RiskOfOptionsIntegration
    {
        private const string PluginGuid = "com.rune580.riskofoptions";
        /// <summary>
        /// Inherited public instance fields are found as well as those declared on the config type
        /// itself.
        /// </summary>
        private const BindingFlags FieldFlags =
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// The single shared catalog filled by Hold. Only its entries ever reach the menu.
        /// </summary>
        private static readonly RiskOfOptionsCatalog Pending =
            new RiskOfOptionsCatalog();
        /// <summary>
        /// Set before Write runs, so a failed write is not retried by a later Publish.
        /// </summary>
        private static bool published;

        /// <summary>
        /// Collects the catalog's configuration entries until Publish adds them
        /// to Risk of Options.
        /// </summary>
        public static void Hold(RiskOfOptionsCatalog catalog) => Absorb(catalog);

        /// <summary>
        /// Hold calls made after the first Publish still update Pending, but they never reach the
        /// menu.
        /// </summary>
        public static void Publish()
        {
            if (published)
            {
                return;
            }
            published = true;
            Write(Pending);
        }

        /// <summary>
        /// Copies each non-null property of the given catalog onto Pending, so a later Hold
        /// overwrites an entry set earlier, but a null never clears one. Example: Hold(a) with only
        /// WarmupPace set, then Hold(b) with only ShowFrameGraph set, leaves both in Pending.
        /// </summary>
        private static void Absorb(RiskOfOptionsCatalog catalog)
        {
            foreach (PropertyInfo property in typeof(RiskOfOptionsCatalog).GetProperties(
                         BindingFlags.Public | BindingFlags.Instance))
            {
                object entry = property.GetValue(catalog);
                if (entry != null) property.SetValue(Pending, entry);
            }
        }

        private static void Write(RiskOfOptionsCatalog catalog)
        {
            // The plugin list is checked first, so the assembly search only runs when Risk of
            // Options reports itself loaded.
            if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                RORO.GlobalLogger?.LogInfo(
                    "Risk of Options is not loaded. Settings stay in the BepInEx config file.");
                return;
            }

            // Matched by the assembly's simple name.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetName().Name == "RiskOfOptions");
            if (assembly == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Risk of Options is listed as loaded, but its assembly was not found.");
                return;
            }

            // Any missing type, method or field, whether in the Menu constructor or partway
            // through AddEntries, ends up in the catch below. Options added before the failure
            // stay registered.
            try
            {
                Menu menu = new Menu(assembly);
                menu.SetDescription(
                    "General holds warmup pace, the late-spawn buff, and the on-screen readouts. "
                    + "The other tabs are the performance options for effects, stage spawns, damage numbers, "
                    + "Dynamic Bones, Generic IK, and Steam networking. Those apply during play. "
                    + "Hitch Watch applies immediately.");
                // LoadIcon may return null, and SetIcon then leaves the icon unset.
                menu.SetIcon(LoadIcon());
                AddEntries(menu, catalog);
                RORO.GlobalLogger?.LogInfo("ROR-O settings were added to Risk of Options.");
            }
            catch (Exception error)
            {
                RORO.GlobalLogger?.LogError(
                    "Failed to add ROR-O settings to Risk of Options: " + error);
            }
        }

        /// <summary>
        /// Options are added in this order, and each helper returns quietly for a null entry. The
        /// Func&lt;bool&gt; locals read the toggle's current value each time Risk of Options asks,
        /// so dependent controls follow the toggle live. A null toggle counts as off, which keeps
        /// its dependents disabled.
        /// </summary>
        private static void AddEntries(Menu menu, RiskOfOptionsCatalog catalog)
        {
            // Only the checkboxes that pass this category land on the General tab. Everything
            // else, including WarmupPace, uses its config section.
            const string General = "General";
            menu.Choice(catalog.WarmupPace);
            menu.CheckBox(catalog.LateSpawnImmunity,
                displayName: "<color=#FFDD44>Late Spawn Immunity</color>",
                category: General);
            menu.CheckBox(catalog.ShowMobStatus, category: General);
            menu.CheckBox(catalog.LogMobStatus, category: General);
            menu.CheckBox(catalog.ShowEffectStatus, category: General);
            menu.CheckBox(catalog.ShowFrameGraph, category: General);
            menu.CheckBox(catalog.ShowShaderStatus, displayName: "Show Shader Compile", category: General);
            menu.CheckBox(catalog.LogEffectStatus, category: General);
            menu.CheckBox(catalog.EnableNetworkDebug,
                displayName: "Network Debug Overlay", category: General);
            menu.Choice(catalog.DamageNumbersProfile);
            // Example: with load shedding set to false, or the entry null, the lambda returns true
            // and every control given it is greyed out.
            Func<bool> DamageNumberSheddingDisabled =
                () => catalog.EnableDamageNumberLoadShedding?.Value != true;
            menu.CheckBox(catalog.EnableDamageNumberLoadShedding);
            menu.IntSlider(catalog.SoftParticleCap, 1, 800, DamageNumberSheddingDisabled);
            menu.IntSlider(catalog.HardParticleCap, 1, 800, DamageNumberSheddingDisabled);
            menu.IntSlider(catalog.AbsoluteParticleCap, 1, 800, DamageNumberSheddingDisabled);
            menu.IntSlider(catalog.SoftSpawnsPerFrame, 1, 200, DamageNumberSheddingDisabled);
            menu.IntSlider(catalog.HardSpawnsPerFrame, 1, 200, DamageNumberSheddingDisabled);
            menu.IntSlider(catalog.AbsoluteSpawnsPerFrame, 1, 200, DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.SoftPeakDamageFraction, 0f, 1f, 0.01f, "0.00",
                DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.HardPeakDamageFraction, 0f, 1f, 0.01f, "0.00",
                DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.AbsolutePeakDamageFraction, 0f, 1f, 0.01f, "0.00",
                DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.SoftMinimumDamage, 0f, 100f, 0.5f, "0.0",
                DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.HardMinimumDamage, 0f, 100f, 0.5f, "0.0",
                DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.AbsoluteMinimumDamage, 0f, 100f, 0.5f, "0.0",
                DamageNumberSheddingDisabled);
            menu.StepSlider(catalog.PeakDamageHalfLifeSeconds, 0.05f, 10f, 0.05f, "0.00",
                DamageNumberSheddingDisabled);
            // The second positional argument of CheckBox is disabledWhen.
            menu.CheckBox(catalog.PreserveCriticalHits, DamageNumberSheddingDisabled);
            menu.CheckBox(catalog.PreserveImportantColors, DamageNumberSheddingDisabled);
            menu.Choice(catalog.DynamicBonesProfile);
            Func<bool> DynamicInvisibleThrottlingDisabled =
                () => catalog.EnableDynamicBoneInvisibleThrottling?.Value != true;
            menu.CheckBox(catalog.EnableDynamicBoneInvisibleThrottling);
            menu.IntSlider(catalog.DynamicBoneInvisibleUpdateInterval, 2, 30,
                DynamicInvisibleThrottlingDisabled);
            menu.IntSlider(catalog.DynamicBoneRecentlyVisibleGraceFrames, 0, 120,
                DynamicInvisibleThrottlingDisabled);
            menu.StepSlider(catalog.DynamicBoneVisibleMidDistance, 0f, 200f, 1f, "0",
                DynamicInvisibleThrottlingDisabled);
            menu.StepSlider(catalog.DynamicBoneVisibleFarDistance, 0f, 400f, 1f, "0",
                DynamicInvisibleThrottlingDisabled);
            menu.IntSlider(catalog.DynamicBoneVisibleMidUpdateInterval, 1, 30,
                DynamicInvisibleThrottlingDisabled);
            menu.IntSlider(catalog.DynamicBoneVisibleFarUpdateInterval, 1, 30,
                DynamicInvisibleThrottlingDisabled);
            menu.CheckBox(catalog.EnableDynamicBoneJobs);
            menu.Choice(catalog.GenericIkProfile);
            Func<bool> GenericInvisibleThrottlingDisabled =
                () => catalog.EnableGenericIkInvisibleThrottling?.Value != true;
            menu.CheckBox(catalog.EnableGenericIkInvisibleThrottling);
            menu.IntSlider(catalog.GenericIkInvisibleUpdateInterval, 2, 30,
                GenericInvisibleThrottlingDisabled);
            menu.IntSlider(catalog.GenericIkRecentlyVisibleGraceFrames, 0, 120,
                GenericInvisibleThrottlingDisabled);
            menu.CheckBox(catalog.EnableThreadedSteamP2P);
            menu.CheckBox(catalog.EnableExperimentalParallelSnapshots,
                displayName: "<color=#FFDD44>[Experimental]</color> Parallel Snapshots");
            menu.CheckBox(catalog.EnableExperimentalSnapshotOverlap,
                displayName: "<color=#FFDD44>[Experimental]</color> Snapshot Overlap");
            menu.CheckBox(catalog.EnableExperimentalCharacterMotorPose,
                displayName: "<color=#FFDD44>[Experimental]</color> Character Motor Pose");
            menu.CheckBox(catalog.EnableExperimentalCharacterSimulatedPose,
                displayName: "<color=#FFDD44>[Experimental]</color> Character Simulated Pose");
            menu.CheckBox(catalog.EnableExperimentalTrailMeshBuffers,
                displayName: "<color=#FFDD44>[Experimental]</color> Trail Mesh Buffers");
            menu.CheckBox(catalog.EnableExperimentalSkipCleanUNetUpdate,
                displayName: "<color=#FFDD44>[Experimental]</color> Skip Clean UNet Update");
            menu.Choice(catalog.SpawnsProfile);
            Func<bool> SpawnsDisabled =
                () => catalog.EnableSpawnPrewarm?.Value != true;
            menu.CheckBox(catalog.EnableSpawnPrewarm);
            menu.CheckBox(catalog.WarmStageBosses, SpawnsDisabled);
            menu.CheckBox(catalog.SkipLongSpawnFrames, SpawnsDisabled);

            menu.Choice(catalog.EffectsProfile);
            Func<bool> WarmupDisabled =
                () => catalog.EnableEffectWarmup?.Value != true;
            menu.CheckBox(catalog.EnableEffectWarmup);
            // These two are added without a gate, so they stay editable while warmup is off.
            menu.CheckBox(catalog.KeepEffectPools);
            menu.CheckBox(catalog.KeepEffectCopiesActive);
            menu.IntSlider(catalog.ActiveParkLimit, 0, 192, WarmupDisabled);
            menu.CheckBox(catalog.WarmFullPeak, WarmupDisabled,
                displayName: "<color=#FFDD44>[Experimental]</color> Warm Full Observed Peak");
            menu.CheckBox(catalog.WarmShaders, WarmupDisabled,
                displayName: "<color=#FFDD44>[Experimental]</color> Warm Effect Shaders");
            menu.IntSlider(catalog.WarmPeakCopies, 0, 20, WarmupDisabled);
            Func<bool> CullingDisabled =
                () => catalog.CullSecondaryEffects?.Value != true;
            menu.CheckBox(catalog.CullSecondaryEffects);
            menu.StepSlider(catalog.EffectCullDistance, 10f, 200f, 5f, "0", CullingDisabled);
            menu.CheckBox(catalog.CullEffectsOffScreen, CullingDisabled);
            menu.IntSlider(catalog.EffectCullInterval, 1, 20, CullingDisabled);

            menu.CheckBox(catalog.EnableHitchWatch);
            menu.IntSlider(catalog.HitchWatchTargetFps, 30, 240,
                () => catalog.EnableHitchWatch?.Value != true);

            // A delegate that always returns true keeps this checkbox disabled permanently.
            menu.CheckBox(catalog.EnableMonoProfiler,
                disabledWhen: () => true);
        }

        private static Sprite LoadIcon()
        {
            using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ROR_O.icon.png");
            if (stream == null)
                return null;

            byte[] data = new byte[stream.Length];
            int offset = 0;
            // Read may return fewer bytes than requested, so it loops. It stops at a zero read so
            // that a short stream cannot loop forever.
            while (offset < data.Length)
            {
                int read = stream.Read(data, offset, data.Length - offset);
                if (read == 0) break;
                offset += read;
            }

            // A 2x2 placeholder texture. LoadImage replaces its size and pixels with those of the
            // decoded PNG.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Uses the whole decoded texture with a centred pivot. Returns null if decoding fails.
            return ImageConversion.LoadImage(texture, data)
                ? Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f))
                : null;
        }

        /// <summary>
        /// The constructor resolves the manager methods and the disabled-delegate type up front.
        /// Option and config types are looked up on each call, and any missing member throws
        /// MissingMemberException.
        /// </summary>
        private sealed class Menu
        {
            private readonly Assembly assembly;
            private readonly MethodInfo addOption;
            private readonly MethodInfo setDescription;
            private readonly MethodInfo setIcon;
            private readonly Type disabledDelegateType;

            public Menu(Assembly riskOfOptionsAssembly)
            {
                assembly = riskOfOptionsAssembly;
                Type manager = RequireType("RiskOfOptions.ModSettingsManager");
                // Picks the first public static method with this name and exactly one parameter.
                // Overloads with a different number of parameters are ignored.
                addOption = RequireMethod(manager, "AddOption", 1);
                setDescription = RequireMethod(manager, "SetModDescription", 1);
                setIcon = RequireMethod(manager, "SetModIcon", 1);
                // The config's checkIfDisabled field is typed as this delegate, so a Func<bool>
                // has to be rebuilt as one before it can be assigned.
                disabledDelegateType = RequireType("RiskOfOptions.OptionConfigs.BaseOptionConfig")
                    .GetNestedType("IsDisabledDelegate", BindingFlags.Public)
                    ?? throw new MissingMemberException(
                        "Risk of Options is missing IsDisabledDelegate.");
            }

            public void SetDescription(string description) =>
                setDescription.Invoke(null, new object[] { description });

            public void SetIcon(Sprite icon)
            {
                if (icon != null) setIcon.Invoke(null, new object[] { icon });
            }

            /// <summary>
            /// Always builds a config so that the option's name is the config key and its
            /// description is the entry's description text.
            /// </summary>
            public void Choice(ConfigEntryBase entry)
            {
                if (entry == null) return;
                object config = CreateConfig(
                    "RiskOfOptions.OptionConfigs.ChoiceConfig", entry, null);
                Set(config, "name", entry.Definition.Key);
                Set(config, "description", entry.Description.Description);
                Add("RiskOfOptions.Options.ChoiceOption", entry, config);
            }

            public void CheckBox(ConfigEntry<bool> entry,
                Func<bool> disabledWhen = null, string displayName = null,
                string category = null)
            {
                if (entry == null) return;
                // With no gate, label or category, no config is built, and the option is created
                // by its one-argument constructor with Risk of Options defaults.
                object config = disabledWhen == null && displayName == null && category == null
                    ? null
                    : CreateConfig(
                        "RiskOfOptions.OptionConfigs.CheckBoxConfig", entry, disabledWhen,
                        category);
                if (config != null && displayName != null)
                    Set(config, "name", displayName);
                Add("RiskOfOptions.Options.CheckBoxOption", entry, config);
            }

            public void IntSlider(ConfigEntry<int> entry, int min, int max,
                Func<bool> disabledWhen = null, string displayName = null)
            {
                if (entry == null) return;
                // Sliders always get a config because min and max must be set on it.
                object config = CreateConfig(
                    "RiskOfOptions.OptionConfigs.IntSliderConfig", entry, disabledWhen);
                Set(config, "min", min);
                Set(config, "max", max);
                if (displayName != null)
                    Set(config, "name", displayName);
                Add("RiskOfOptions.Options.IntSliderOption", entry, config);
            }

            public void StepSlider(ConfigEntry<float> entry, float min, float max,
                float increment, string format, Func<bool> disabledWhen = null)
            {
                if (entry == null) return;
                object config = CreateConfig(
                    "RiskOfOptions.OptionConfigs.StepSliderConfig", entry, disabledWhen);
                Set(config, "min", min);
                Set(config, "max", max);
                Set(config, "increment", increment);
                // Example: "0.00" becomes "{0:0.00}". A format that already contains "{0" is used
                // as given.
                string displayFormat = format.Contains("{0")
                    ? format
                    : "{0:" + format + "}";
                Set(config, "formatString", displayFormat);
                // Also sets a FormatString property when the config type has one. Without it, only
                // the formatString field is written.
                config.GetType().GetProperty("FormatString", FieldFlags)
                    ?.SetValue(config, displayFormat);
                Add("RiskOfOptions.Options.StepSliderOption", entry, config);
            }

            private void Add(string optionTypeName, ConfigEntryBase entry, object config)
            {
                Type optionType = RequireType(optionTypeName);
                // The number of constructor arguments follows from whether a config was built.
                object option = config == null
                    ? Activator.CreateInstance(optionType, entry)
                    : Activator.CreateInstance(optionType, entry, config);
                // Registers the option immediately. An exception here stops the remaining
                // AddEntries calls.
                addOption.Invoke(null, new[] { option ?? throw new MissingMethodException(optionType.FullName) });
            }

            private object CreateConfig(string configTypeName, ConfigEntryBase entry,
                Func<bool> disabledWhen, string category = null)
            {
                // Needs a public parameterless constructor. The category falls back to the entry's
                // config section when none is given.
                object config = Activator.CreateInstance(RequireType(configTypeName))
                    ?? throw new MissingMethodException(configTypeName);
                Set(config, "category", string.IsNullOrEmpty(category)
                    ? entry.Definition.Section
                    : category);
                if (disabledWhen != null)
                {
                    // Rebinds the lambda's target and method to the Risk of Options delegate type.
                    // This works because both take no arguments and return bool.
                    Delegate disabledDelegate = Delegate.CreateDelegate(
                        disabledDelegateType, disabledWhen.Target, disabledWhen.Method);
                    RequireField(config.GetType(), "checkIfDisabled").SetValue(config, disabledDelegate);
                }

                return config;
            }

            /// <summary>
            /// Looks up the type only in the Risk of Options assembly passed to the constructor.
            /// </summary>
            private Type RequireType(string fullName) =>
                assembly.GetType(fullName)
                ?? throw new MissingMemberException(fullName);

            private static MethodInfo RequireMethod(Type type, string name,
                int parameterCount) =>
                type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(candidate => candidate.Name == name &&
                        candidate.GetParameters().Length == parameterCount)
                ?? throw new MissingMemberException(type.FullName + "." + name);

            /// <summary>
            /// Throws, through RequireField, if the named field does not exist on the target's
            /// runtime type.
            /// </summary>
            private static void Set(object target, string fieldName, object value) =>
                RequireField(target.GetType(), fieldName).SetValue(target, value);

            private static FieldInfo RequireField(Type type, string fieldName) =>
                type.GetField(fieldName, FieldFlags)
                ?? throw new MissingMemberException(type.FullName + "." + fieldName);
        }
    }
}
