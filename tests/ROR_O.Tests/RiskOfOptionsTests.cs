/*
 * Checks the Risk of Options menu that the plugin builds on start: the mod description and icon,
 * which option type and config each setting entry gets, and whether a dependent option reads
 * disabled as its toggle changes. Options are found by entry key in ModSettingsManager.Options, so
 * each key must appear exactly once. Setting entries are shared static state, so a test that
 * changes them puts the old values back in finally. The last test builds its own preset group and
 * hand-made ModSetting panels to see that a preset change, and an edit that matches no preset,
 * both reach panels already open.
 */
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
            // Both the texture and the sprite rect must be 64 by 64, so the sprite covers the
            // whole texture.
            Assert.Equal((64, 64), (icon.texture.width, icon.texture.height));
            Assert.Equal((64f, 64f), (icon.rect.width, icon.rect.height));

            // A choice is named and described from its entry and goes under the entry's section.
            BaseOption pace = MenuOption("Warmup Pace");
            Assert.IsType<ChoiceOption>(pace);
            Assert.Same(WarmPaceSettings.Entry, pace.Entry);
            var config = Assert.IsType<ChoiceConfig>(pace.Config);
            Assert.Equal(("Warmup Pace", "General"), (config.name, config.category));
            Assert.Equal(WarmPaceSettings.Entry.Description.Description, config.description);
            // A null predicate leaves the choice always enabled.
            Assert.Null(config.checkIfDisabled);
        }

        [Fact]
        public void OptionsCarryTheirConfigFieldsAndDisabledPredicates()
        {
            PluginHost.Start();
            ConfigEntry<bool> hitchWatch = HitchWatchSettings.EnabledEntry;
            ConfigEntry<bool> cull = EffectRuntime.CullSecondaryEntry;
            // The old values are kept here and restored in finally because later tests read these
            // same entries.
            bool hitchBefore = hitchWatch.Value, cullBefore = cull.Value;
            try
            {
                // A check box with nothing to set is built from its entry alone.
                Assert.IsType<CheckBoxOption>(MenuOption("Hitch Watch"));
                Assert.Null(MenuOption("Hitch Watch").Config);

                // A dependent option reads disabled while its toggle is off, enabled once it is on.
                var fps = Assert.IsType<IntSliderConfig>(MenuOption("Hitch Watch Target FPS").Config);
                // The slider runs from 30 to 240 and is filed under Profiler.
                Assert.Equal((30, 240, "Profiler"), (fps.min, fps.max, fps.category));
                hitchWatch.Value = false;
                Assert.True(fps.checkIfDisabled());
                hitchWatch.Value = true;
                Assert.False(fps.checkIfDisabled());
                hitchWatch.Value = false;

                var distance = Assert.IsType<StepSliderConfig>(MenuOption("Cull Distance").Config);
                Assert.Equal((10f, 200f, 5f, "{0:0}"),
                    (distance.min, distance.max, distance.increment, distance.formatString));
                cull.Value = true;
                Assert.False(distance.checkIfDisabled());
                cull.Value = false;
                // Cull Distance is enabled only while secondary culling is on, the opposite test
                // from the slider above.
                Assert.True(distance.checkIfDisabled());

                BaseOptionConfig late = MenuOption("Late Spawn Immunity").Config;
                // The menu name wraps the key in a rich text color tag, while the category stays
                // plain General.
                Assert.Equal(("<color=#FFDD44>Late Spawn Immunity</color>", "General"), (late.name, late.category));
                Assert.Null(late.checkIfDisabled);

                // The Mono profiler can only be changed in the config file.
                Assert.True(MenuOption("Enable Mono Profiler").Config.checkIfDisabled());
            }
            finally
            {
                hitchWatch.Value = hitchBefore;
                cull.Value = cullBefore;
            }
        }

        [Fact]
        public void OpenPanelsShowNewValuesWhenAPresetIsChosen()
        {
            ConfigFile config = PluginHost.Plugin.Config;
            ConfigEntry<int> cap = config.Bind("Menu Refresh Test", "Cap", 10, "");
            // Begin opens a preset group for the section and returns its profile entry, Add
            // registers cap with one value per preset, and End closes the group, so Add must sit
            // between the two.
            ConfigEntry<SettingsProfiles.Profile> profile = SettingsProfiles.Begin(config, "Menu Refresh Test");
            SettingsProfiles.Add(cap, 10, 20, 30);
            SettingsProfiles.End();

            ModSetting capPanel = new GameObject("cap panel").AddComponent<ModSetting>();
            capPanel.entry = cap;
            // Each panel is given its entry and current shownValue by hand, as an option row
            // already open in the menu would have.
            capPanel.shownValue = cap.Value;
            ModSetting profilePanel = new GameObject("profile panel").AddComponent<ModSetting>();
            profilePanel.entry = profile;
            profilePanel.shownValue = profile.Value;
            try
            {
                profile.Value = SettingsProfiles.Profile.Potato;
                // Choosing Potato sets cap to 30, the last of its three preset values, and the
                // open cap panel shows 30 without being rebuilt.
                Assert.Equal(30, capPanel.shownValue);
                Assert.Equal(SettingsProfiles.Profile.Potato, profilePanel.shownValue);

                // An edit that leaves every preset turns the profile to Custom, and open panels show it.
                cap.Value = 25;
                // 25 matches none of 10, 20 or 30, so the profile turns to Custom.
                Assert.Equal(SettingsProfiles.Profile.Custom, profilePanel.shownValue);
                Assert.Equal(25, capPanel.shownValue);
            }
            finally
            {
                // The panels are destroyed so their GameObjects don't linger for later tests.
                Object.DestroyImmediate(capPanel.gameObject);
                Object.DestroyImmediate(profilePanel.gameObject);
            }
        }
    }
}
