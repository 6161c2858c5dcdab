using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;
using Xunit;

namespace ROR_O.Tests
{
    public class RiskOfOptionsTests
    {
        /// <summary>
        /// The one option in the menu built from the entry with this key.
        /// </summary>
        internal static BaseOption MenuOption(string key) =>
            ModSettingsManager.Options.Single(option => option.Entry.Definition.Key == key);

        [Fact]
        public void StartBuildsMenuWithDescriptionIconAndHeldEntries()
        {
            PluginHost.Start();
            Assert.True(PluginHost.Logged("ROR-O settings were added to Risk of Options."));
            Assert.StartsWith("General holds warmup pace", ModSettingsManager.Description);
            Sprite icon = ModSettingsManager.Icon;
            Assert.Equal((64, 64), (icon.texture.width, icon.texture.height));
            Assert.Equal((64f, 64f), (icon.rect.width, icon.rect.height));

            // A choice is named and described from its entry and goes under the entry's section.
            BaseOption pace = MenuOption("Warmup Pace");
            Assert.IsType<ChoiceOption>(pace);
            Assert.Same(WarmPaceSettings.Entry, pace.Entry);
            var config = Assert.IsType<ChoiceConfig>(pace.Config);
            Assert.Equal(("Warmup Pace", "General"), (config.name, config.category));
            Assert.Equal(WarmPaceSettings.Entry.Description.Description, config.description);
            Assert.Null(config.checkIfDisabled);
        }

        [Fact]
        public void OptionsCarryTheirConfigFieldsAndDisabledPredicates()
        {
            PluginHost.Start();
            var file = new ConfigFile(Path.Combine(PluginHost.GameRoot, "menu-test.cfg"), false);
            ConfigEntry<bool> toggle = file.Bind("Menu Test", "Toggle", false, "");
            ConfigEntry<bool> cull = file.Bind("Menu Test", "Cull", true, "");
            var catalog = new RiskOfOptionsCatalog
            {
                EnableHitchWatch = toggle,
                HitchWatchTargetFps = file.Bind("Menu Test", "Fps", 60, ""),
                CullSecondaryEffects = cull,
                EffectCullDistance = file.Bind("Menu Test", "Cull Distance", 100f, ""),
                LateSpawnImmunity = file.Bind("Menu Test", "Late Spawn", false, ""),
                EnableMonoProfiler = file.Bind("Menu Test", "Mono", false, ""),
            };
            int before = ModSettingsManager.Options.Count;
            try
            {
                // The same path Publish takes, with a catalog of this test's own entries.
                typeof(RiskOfOptionsIntegration).GetMethod("Write", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { catalog });
                Assert.Equal(6, ModSettingsManager.Options.Count - before);

                // A check box with nothing to set is built from its entry alone.
                Assert.IsType<CheckBoxOption>(MenuOption("Toggle"));
                Assert.Null(MenuOption("Toggle").Config);

                // A dependent option reads disabled while its toggle is off, enabled once it is on.
                var fps = Assert.IsType<IntSliderConfig>(MenuOption("Fps").Config);
                Assert.Equal((30, 240, "Menu Test"), (fps.min, fps.max, fps.category));
                Assert.True(fps.checkIfDisabled());
                toggle.Value = true;
                Assert.False(fps.checkIfDisabled());

                var distance = Assert.IsType<StepSliderConfig>(MenuOption("Cull Distance").Config);
                Assert.Equal((10f, 200f, 5f, "{0:0}"),
                    (distance.min, distance.max, distance.increment, distance.formatString));
                Assert.False(distance.checkIfDisabled());
                cull.Value = false;
                Assert.True(distance.checkIfDisabled());

                BaseOptionConfig late = MenuOption("Late Spawn").Config;
                Assert.Equal(("<color=#FFDD44>Late Spawn Immunity</color>", "General"), (late.name, late.category));
                Assert.Null(late.checkIfDisabled);

                // The Mono profiler can only be changed in the config file.
                Assert.True(MenuOption("Mono").Config.checkIfDisabled());
            }
            finally
            {
                ModSettingsManager.Options.RemoveRange(before, ModSettingsManager.Options.Count - before);
            }
        }

        [Fact]
        public void OpenPanelsShowNewValuesWhenAPresetIsChosen()
        {
            ConfigFile config = PluginHost.Plugin.Config;
            ConfigEntry<int> cap = config.Bind("Menu Refresh Test", "Cap", 10, "");
            ConfigEntry<SettingsProfiles.Profile> profile = SettingsProfiles.Begin(config, "Menu Refresh Test");
            SettingsProfiles.Add(cap, 10, 20, 30);
            SettingsProfiles.End();

            ModSetting capPanel = new GameObject("cap panel").AddComponent<ModSetting>();
            capPanel.entry = cap;
            capPanel.shownValue = cap.Value;
            ModSetting profilePanel = new GameObject("profile panel").AddComponent<ModSetting>();
            profilePanel.entry = profile;
            profilePanel.shownValue = profile.Value;
            try
            {
                profile.Value = SettingsProfiles.Profile.Potato;
                Assert.Equal(30, capPanel.shownValue);
                Assert.Equal(SettingsProfiles.Profile.Potato, profilePanel.shownValue);

                // An edit that leaves every preset turns the profile to Custom, and open panels show it.
                cap.Value = 25;
                Assert.Equal(SettingsProfiles.Profile.Custom, profilePanel.shownValue);
                Assert.Equal(25, capPanel.shownValue);
            }
            finally
            {
                Object.DestroyImmediate(capPanel.gameObject);
                Object.DestroyImmediate(profilePanel.gameObject);
            }
        }
    }
}
