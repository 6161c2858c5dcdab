using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace ROR_O.Tests
{
    public class ProfilerTests
    {
        private const string ProbeHarmonyId = "net.examplemodder.plugin.roro.hitchprobes";

        [Fact]
        public void HitchWatchWritesStallAndSummaryRowsLogsAndStopsWhenTurnedOff()
        {
            string path = null;
            List<Dictionary<string, string>> rows = Record(() =>
            {
                path = FilePath();
                Assert.True(File.Exists(path));
                PluginHost.Frames(40);
                PluginHost.Frames(1, 0.15f);
                // 30 s of play: three summary rows, and the 30 s log line.
                PluginHost.Frames(1800);
            });

            Assert.Equal(Path.Combine(PluginHost.GameRoot, "BepInEx", "HitchWatch"), Path.GetDirectoryName(path));
            Assert.StartsWith("HitchWatch_", Path.GetFileName(path));
            Dictionary<string, string> stall = Assert.Single(rows, r => r["kind"] == "stall");
            Assert.Equal("150.00", stall["frame_ms"]);
            Assert.Equal("stall", stall["reason"]);
            Assert.Equal("1", stall["hitches"]);
            Assert.Equal("16.67", stall["target_ms"]);
            // Three rows at 10 s, 20 s, 30 s and the last one written when it stops.
            List<Dictionary<string, string>> summaries = rows.Where(r => r["kind"] == "summary").ToList();
            Assert.Equal(4, summaries.Count);
            Assert.InRange(double.Parse(summaries[0]["t_s"], System.Globalization.CultureInfo.InvariantCulture), 10.0, 10.1);
            Assert.Equal("1", summaries[0]["hitches"]);
            // The 30 s line, and the rest of the window logged in the same form when it stops.
            Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Hitch watch 30s: players ") && l.Contains("max 150.0 (") && l.Contains(", hitches 1, "));
            Assert.Contains(", hitches 0, ", Line("Hitch watch 30s: players "));

            // Stopped: the file is closed, stays as it is, and the player loop holds no marker.
            long length = new FileInfo(path).Length;
            PluginHost.Frames(30);
            Assert.Equal(length, new FileInfo(path).Length);
            Assert.DoesNotContain(Systems(PlayerLoop.GetCurrentPlayerLoop()), t => t != null && t.Name.StartsWith("Hitch"));

            // A restart judges by its own thresholds: none yet before its first threshold pass.
            rows = Record(() => { PluginHost.Frames(30); PluginHost.Frames(1, 0.12f); });
            stall = Assert.Single(rows, r => r["kind"] == "stall");
            Assert.Equal(("0.00", "0.00"), (stall["median_ms"], stall["p999_ms"]));
        }

        [Fact]
        public void ProbedGameMethodsShowInDetailWhileRecordingAndAreRemovedAfter()
        {
            MethodInfo agent = AccessTools.Method(typeof(RoR2.Navigation.NodeGraphNavigationSystem), "UpdateAgent");
            GameObject orbs = new GameObject("orbs");
            List<Dictionary<string, string>> rows;
            try
            {
                rows = Record(() =>
                {
                    Assert.Contains(ProbeHarmonyId, Harmony.GetPatchInfo(agent).Owners);
                    Assert.EndsWith("physics on, particles on, animation on, canvas on, skinned meshes on, finish frame on, renderers on, present on.",
                        Line("Hitch watch native steps: "));
                    // The game updates its orbs every frame.
                    orbs.AddComponent<OrbEffectSingleton>();
                    PluginHost.Frames(60);
                    // The stall row holds the frame before it: two path updates and a war cry.
                    var navigation = new RoR2.Navigation.NodeGraphNavigationSystem();
                    navigation.UpdateAgent();
                    navigation.UpdateAgent();
                    orbs.AddComponent<EquipmentSlot>().FireTeamWarCry();
                    PluginHost.Frames(1, 0.2f);
                });
            }
            finally
            {
                UnityEngine.Object.Destroy(orbs);
            }

            string held = Assert.Single(rows, r => r["kind"] == "stall")["detail"];
            // Objects other tests left in the scene may add probes of their own.
            Assert.Matches(@"\|(.*;)?EquipmentSlot\.FireTeamWarCry:\d+/1\.00;(.*;)?NodeGraphNavigation\.UpdateAgent:\d+/2\.00;(.*;)?OrbEffectSingleton\.Update:\d+/1\.00(;|$)", held);
            // The summary spreads its window over its frames: one orb update in each.
            string window = Assert.Single(rows, r => r["kind"] == "summary")["detail"];
            Assert.Matches(@"EquipmentSlot\.FireTeamWarCry:\d+/0\.0\d;.*OrbEffectSingleton\.Update:\d+/1\.00$", window);

            Assert.DoesNotContain(ProbeHarmonyId, Harmony.GetPatchInfo(agent)?.Owners ?? (IEnumerable<string>)Array.Empty<string>());
        }

        [Fact]
        public void FrameGraphDrawsHeaderAndBarsOnlyWhileShown()
        {
            PluginHost.Start();
            ConfigEntry<bool> show = FrameTimeGraph.ShowEntry;
            try
            {
                show.Value = true;
                PluginHost.Frames(20);
                PluginHost.Frames(1, 0.05f);
                // The latest frame took 50 ms: 20 fps, and its bar is drawn beside the others.
                GUIDrawn header = Assert.Single(GUI.Drawn, d => d.Text.Contains(" fps   "));
                Assert.StartsWith("20 fps   50.0 ms   avg ", header.Text);
                Assert.EndsWith("1% 50.0", header.Text);
                Assert.Contains(GUI.Drawn, d => d.Text == "60 Hz");
                // The marks go into the loop on the first shown frame and take effect on the next,
                // whose end starts the first sample: 21 frames give 19 bars.
                Assert.Equal(19, GUI.Drawn.Count(d => d.Kind == "Texture" && d.Position.width == 3f));

                show.Value = false;
                PluginHost.Frames(1);
                Assert.DoesNotContain(GUI.Drawn, d => d.Text.Contains(" fps   ") || d.Text == "60 Hz");
            }
            finally
            {
                show.Value = false;
            }
        }

        [Fact]
        public void HitchRowsFollowThePercentileRulesOnlyPastWarmup()
        {
            try
            {
                List<Dictionary<string, string>> rows = Record(() =>
                {
                    FrameTimingManager.hostGpuFrameTime = 8.0;
                    PluginHost.Frames(40);
                    // Before warm-up no frame is judged.
                    Spike(25.0);
                    PluginHost.Frames(200);
                    // Above p99 but within the 2 ms noise floor over the 8 ms median.
                    Spike(9.5);
                    PluginHost.Frames(40);
                    Spike(30.0);
                    PluginHost.Frames(40);
                });

                Dictionary<string, string> hitch = Assert.Single(rows, r => r["kind"] == "hitch");
                Assert.Equal("30.00", hitch["render_ms"]);
                Assert.Equal("p999-render", hitch["reason"]);
                Assert.Equal("8.00", hitch["render_p99_ms"]);
                Assert.True(PluginHost.Logged("Hitch watch render time is GPU frame time."));
            }
            finally
            {
                FrameTimingManager.hostGpuFrameTime = 0;
            }
        }

        [Fact]
        public void TargetFpsIsClampedTo30Through240()
        {
            ConfigEntry<int> fps = HitchWatchSettings.TargetFpsEntry;
            int saved = fps.Value;
            Assert.Contains("[Profiler]", PluginHost.ConfigText);
            Assert.Contains("Enable Mono Profiler = false", PluginHost.ConfigText);
            try
            {
                fps.Value = 20;
                Assert.Equal(30, HitchWatchSettings.TargetFps);
                fps.Value = 500;
                Assert.Equal(240, HitchWatchSettings.TargetFps);
                fps.Value = 144;
                Assert.Equal(144, HitchWatchSettings.TargetFps);
            }
            finally
            {
                fps.Value = saved;
            }
        }

        [Fact]
        public void DumpNoticeAnnouncesNewDumpsAndAKeyPressWithoutOne()
        {
            PluginHost.Start();
            FakeMonoProfiler profiler = new GameObject("MonoProfiler").AddComponent<FakeMonoProfiler>();
            Chainloader.PluginInfos["MonoProfiler"] = profiler.Info;
            string first = Path.Combine(PluginHost.GameRoot, "MonoProfilerOutput_1.csv");
            string second = Path.Combine(PluginHost.GameRoot, "MonoProfilerOutput_2.csv");
            try
            {
                // A new file is found by the idle scan, every 2 s at most.
                File.WriteAllBytes(first, new byte[3000]);
                PluginHost.Frames(130);
                GUIDrawn shown = Notice();
                Assert.StartsWith("Профайлер сохранён: MonoProfilerOutput_1.csv\nОкно: ", shown.Text);
                Assert.EndsWith(", 2 КБ", shown.Text);
                Assert.True(shown.Background.g > shown.Background.r);
                Assert.True(PluginHost.Logged("Профайлер сохранён: MonoProfilerOutput_1.csv Окно: "));
                Assert.False(PluginHost.Logged("MonoProfilerOutput_before.csv"));
                PluginHost.Frames(320);
                Assert.Null(Notice());

                // A press with no file: red notice and warning once 0.75 s have passed.
                int warnings = Count("Profiler dump key was pressed, but no MonoProfilerOutput file appeared.");
                Press();
                PluginHost.Frames(40);
                Assert.Null(Notice());
                PluginHost.Frames(10);
                Assert.Equal("Клавиша профайлера нажата, файл не создан", Notice().Text);
                Assert.True(Notice().Background.r > Notice().Background.g);
                Assert.Equal(warnings + 1, Count("Profiler dump key was pressed"));

                // A press whose file comes in time: green notice, no warning.
                Press();
                PluginHost.Frames(20);
                File.WriteAllBytes(second, new byte[10]);
                PluginHost.Frames(1);
                Assert.StartsWith("Профайлер сохранён: MonoProfilerOutput_2.csv\nОкно: ", Notice().Text);
                Assert.EndsWith(" с, 0 КБ", Notice().Text);
                PluginHost.Frames(60);
                Assert.Equal(warnings + 1, Count("Profiler dump key was pressed"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove("MonoProfiler");
                UnityEngine.Object.Destroy(profiler.gameObject);
                File.Delete(first);
                File.Delete(second);
            }
        }

        [BepInPlugin("MonoProfiler", "MonoProfiler", "1.0.0")]
        private sealed class FakeMonoProfiler : BaseUnityPlugin
        {
            private ConfigEntry<KeyboardShortcut> _key;

            private void Awake() => _key = Config.Bind("General", "Dump Key", new KeyboardShortcut(KeyCode.F10), "");
        }

        private static void Press()
        {
            Input.SetKey(KeyCode.F10, true);
            PluginHost.Frames(1);
            Input.SetKey(KeyCode.F10, false);
        }

        private static GUIDrawn Notice() => GUI.Drawn.SingleOrDefault(d => d.Kind == "Box" && d.Position.y == 20f && d.Position.height == 96f);

        private static int Count(string text) => BepInEx.Logging.Logger.Lines.Count(l => l.Contains(text));

        // The GPU time of one frame: captured at its end and read in the next frame.
        private static void Spike(double ms)
        {
            FrameTimingManager.hostGpuFrameTime = ms;
            PluginHost.Frames(1);
            FrameTimingManager.hostGpuFrameTime = 8.0;
        }

        /// <summary>
        /// Turns Hitch Watch on for one frame plus what play runs, then off (it must say it stopped),
        /// and reads the rows of the file it wrote by the header's names.
        /// </summary>
        private static List<Dictionary<string, string>> Record(Action play)
        {
            PluginHost.Start();
            ConfigEntry<bool> on = HitchWatchSettings.EnabledEntry;
            int stops = Count("Hitch watch stopped.");
            try
            {
                on.Value = true;
                PluginHost.Frames(1);
                play();
            }
            finally
            {
                on.Value = false;
                PluginHost.Frames(1);
            }

            Assert.Equal(stops + 1, Count("Hitch watch stopped."));
            string[] lines = File.ReadAllLines(FilePath());
            string[] header = lines[0].Split(',');
            Assert.Equal("kind", header[0]);
            Assert.Equal("detail", header[^1]);
            return lines.Skip(1).Select(l => l.Split(',')).Select(cells =>
            {
                Assert.Equal(header.Length, cells.Length);
                return header.Zip(cells).ToDictionary(p => p.First, p => p.Second);
            }).ToList();
        }

        private static string Line(string text) => BepInEx.Logging.Logger.Lines.Last(l => l.Contains(text));

        private static string FilePath()
        {
            string line = Line("Hitch watch file: ");
            return line.Substring(line.IndexOf("Hitch watch file: ", StringComparison.Ordinal) + "Hitch watch file: ".Length);
        }

        private static IEnumerable<Type> Systems(PlayerLoopSystem node) =>
            new[] { node.type }.Concat((node.subSystemList ?? Array.Empty<PlayerLoopSystem>()).SelectMany(Systems));
    }
}
