/*
 * Checks start-up: the chainloader brings up the plugin with its logger, its loading progress view
 * and a written config file. Warmup Pace is worked out on bind from old Masters Per Frame or
 * Instance Warms Per Frame counts when the file holds no saved pace. Each migration case binds a
 * scratch config file under the game root, and the plugin's own file is bound again in finally so
 * later tests read the real entry.
 */
using System.IO;
using BepInEx.Configuration;
using Xunit;

namespace ROR_O.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderStartsPluginAndWritesItsConfig()
        {
            RORO plugin = PluginHost.Plugin;
            Assert.NotNull(RORO.GlobalLogger);
            // The loading progress view sits on the plugin's own GameObject.
            Assert.NotNull(plugin.GetComponent<LoadingProgressView>());
            string text = PluginHost.ConfigText;
            Assert.Contains("[General]", text);
            Assert.Contains("Lazy prepares one character", text);
            Assert.Contains("Warmup Pace = ", text);
        }

        [Fact]
        public void WarmupPaceMigratesOldCountsAndKeepsSavedValue()
        {
            PluginHost.Start();
            // The fixture's file held Masters Per Frame = 4 and no Warmup Pace.
            Assert.Equal(WarmPace.Faster, WarmPaceSettings.Entry.Value);
            Assert.Contains("Warmup Pace = Faster", PluginHost.ConfigText);

            // A saved pace wins over old counts; old counts within the Lazy limits stay Lazy.
            string saved = Path.Combine(PluginHost.GameRoot, "saved.cfg");
            File.WriteAllText(saved, "[General]\nWarmup Pace = Faster\n");
            string ignored = Path.Combine(PluginHost.GameRoot, "ignored.cfg");
            File.WriteAllText(ignored, "[General]\nWarmup Pace = Lazy\n[Spawns]\nMasters Per Frame = 4\n");
            string small = Path.Combine(PluginHost.GameRoot, "small.cfg");
            File.WriteAllText(small, "[Spawns]\nMasters Per Frame = 2\n[Effects]\nInstance Warms Per Frame = 1\n");
            string effects = Path.Combine(PluginHost.GameRoot, "effects.cfg");
            File.WriteAllText(effects, "[Effects]\nInstance Warms Per Frame = 2\n");
            try
            {
                WarmPaceSettings.Bind(new ConfigFile(saved, false));
                Assert.Equal(WarmPace.Faster, WarmPaceSettings.Current);
                WarmPaceSettings.Bind(new ConfigFile(ignored, false));
                // A saved Lazy is kept even beside a count of 4.
                Assert.Equal(WarmPace.Lazy, WarmPaceSettings.Current);
                WarmPaceSettings.Bind(new ConfigFile(small, false));
                // Counts of 2 masters and 1 instance warm stay within Lazy.
                Assert.Equal(WarmPace.Lazy, WarmPaceSettings.Current);
                WarmPaceSettings.Bind(new ConfigFile(effects, false));
                // Two instance warms alone are enough to give Faster.
                Assert.Equal(WarmPace.Faster, WarmPaceSettings.Current);
            }
            finally
            {
                WarmPaceSettings.Bind(PluginHost.Plugin.Config);
            }
        }
    }
}
