using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine.LowLevel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ROR_O.Tests
{
    /// <summary>
    /// Starts the plug-in once, as the example does: through the chainloader, in a temporary game
    /// folder. Harmony patches are process-wide, so every test shares this one start.
    /// </summary>
    internal static class PluginHost
    {
        private static readonly Lazy<string> root = new Lazy<string>(() =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "roro-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            // An old count above the Lazy limit, and no Warmup Pace yet: the start migrates it.
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "net.examplemodder.plugin.roro.cfg"),
                "[Spawns]\nMasters Per Frame = 4\n");
            // A profiler dump from an earlier session: the dump notice must not announce it.
            File.WriteAllText(Path.Combine(folder, "MonoProfilerOutput_before.csv"), "old");
            // The game's own assemblies are loaded before any plug-in, as the engine does.
            Assembly.Load("RoR2");
            Assembly.Load("AsyncManagement");
            Chainloader.Start(folder, typeof(RORO).Assembly, typeof(RiskOfOptions.ModSettingsManager).Assembly);
            return folder;
        });

        internal static string GameRoot => root.Value;
        internal static RORO Plugin => (RORO)Chainloader.PluginInfos[Start()].Instance;
        internal static string Start() { _ = root.Value; return "net.examplemodder.plugin.roro"; }
        internal static string ConfigText => File.ReadAllText(Plugin.Config.ConfigFilePath);

        internal static void Frames(int count, float delta = 1f / 60f)
        {
            Start();
            for (int i = 0; i < count; i++) PlayerLoop.RunFrame(delta);
        }

        internal static bool Logged(string text) => BepInEx.Logging.Logger.Lines.Any(line => line.Contains(text));
    }
}
