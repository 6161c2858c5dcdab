/*
 * Checks how the DynamicBone patch simulates bones on the stub engine: in a batch after the
 * LateUpdate stage, either on workers or inline, or left to the game's own LateUpdate. It also
 * checks that throttling by visibility and camera distance skips frames as configured, and that
 * settings profiles set and detect the group's values. Each test starts the plugin host, builds
 * chains of game objects, drives whole player-loop frames through PluginHost, and judges by tip
 * positions and the DynamicBoneJobs.Stats counters. Config entries and counters are shared by all
 * tests, so each test restores changed settings and destroys its objects in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using ROR_O.patches;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Xunit;
using Object = UnityEngine.Object;

namespace ROR_O.Tests
{
    public class DynamicBonesTests
    {
        private const string Section = "Dynamic Bones";

        // Records where the tip is while the LateUpdate stage runs, after the bones' own turn.
        private sealed class TipProbe : MonoBehaviour
        {
            public Transform Tip;
            public Vector3 Seen;
            /// <summary>
            /// Runs among the scripts' LateUpdate messages, so Seen is the tip as it stood inside
            /// the stage; comparing it with the tip after the frame tells whether the chain moved
            /// inside the stage or after it.
            /// </summary>
            private void LateUpdate() => Seen = Tip.position;
        }

        /// <summary>
        /// BepInEx's Bind returns the existing entry when the key is already bound and ignores
        /// default(T), so this yields the plugin's live entry and its current value.
        /// </summary>
        private static ConfigEntry<T> Entry<T>(string key) => PluginHost.Plugin.Config.Bind(Section, key, default(T), "");

        // A character object with a three-particle chain pointing along +x from its origin.
        private static DynamicBone Chain(Vector3 at, Vector3 gravity, bool? visible = null)
        {
            var body = new GameObject("dynamic bone body");
            body.transform.position = at;
            Transform root = new GameObject("root").transform;
            // worldPositionStays false keeps the zero local position, so root sits on the body's
            // origin and mid and tip sit 1 and 2 units along +x: the rest tip is at + (2, 0, 0),
            // the pose Moved measures from.
            root.SetParent(body.transform, false);
            Transform mid = new GameObject("mid").transform;
            mid.SetParent(root, false);
            mid.localPosition = Vector3.right;
            Transform tip = new GameObject("tip").transform;
            tip.SetParent(mid, false);
            tip.localPosition = Vector3.right;
            DynamicBone bone = body.AddComponent<DynamicBone>();
            bone.m_Root = root;
            bone.m_Gravity = gravity;
            // Only chains given a visibility get a Renderer; the distance test expects a chain
            // without one to run every frame.
            if (visible.HasValue) body.AddComponent<Renderer>().isVisible = visible.Value;
            return bone;
        }

        /// <summary>
        /// Reaches the tip by index: root's first child is mid, whose first child is the tip.
        /// </summary>
        private static Transform Tip(DynamicBone bone) => bone.m_Root.GetChild(0).GetChild(0);

        // The tip left its rest pose this frame, which only a simulation step does.
        private static bool Moved(DynamicBone bone) =>
            (Tip(bone).position - (bone.transform.position + new Vector3(2f, 0f, 0f))).magnitude > 1e-3f;

        /// <summary>
        /// Chains stand at z 0, 10, 20 and 30, so bones[0]'s rest tip is (2, 0, 0), the value the
        /// probes are compared with.
        /// </summary>
        private static DynamicBone[] Chains(int count, Vector3 gravity) =>
            Enumerable.Range(0, count).Select(i => Chain(new Vector3(0f, 0f, 10f * i), gravity)).ToArray();

        private static TipProbe Probe(DynamicBone bone)
        {
            TipProbe probe = new GameObject("tip probe").AddComponent<TipProbe>();
            probe.Tip = Tip(bone);
            return probe;
        }

        private static void Destroy(IEnumerable<Component> components)
        {
            // Destroys immediately rather than at the end of a frame, so no object from one test
            // is simulated in a later test's frames.
            foreach (Component component in components) Object.DestroyImmediate(component.gameObject);
        }

        private static void OneFrame()
        {
            // The counters add up across frames; zeroing them first leaves only this frame's
            // counts, so (1, 0) means a worker batch ran and (0, 1) an inline one.
            DynamicBoneJobs.Stats.WorkerFrames = 0;
            DynamicBoneJobs.Stats.InlineFrames = 0;
            PluginHost.Frames(1);
        }

        [Fact]
        public void BatchRunsAfterLateUpdateOnWorkersWithGravityAndColliders()
        {
            PluginHost.Start();
            DynamicBone[] bones = Chains(4, new Vector3(0f, -0.1f, 0f));
            // With gravity zero, only the collider can move this chain's tip.
            bones[3].m_Gravity = Vector3.zero;
            // A sphere just above the last chain's tip pushes the tip down, away from it.
            var sphere = new GameObject("collider").AddComponent<DynamicBoneCollider>();
            // bones[3]'s rest tip is at (2, 0, 30), so the sphere sits at (2, 0.3, 30), 0.3 above
            // it.
            sphere.transform.position = bones[3].transform.position + new Vector3(2f, 0.3f, 0f);
            bones[3].m_Colliders = new List<DynamicBoneCollider> { sphere };
            TipProbe probe = Probe(bones[0]);
            try
            {
                OneFrame();
                Assert.Equal(1, DynamicBoneJobs.Stats.WorkerFrames);
                Assert.Equal(0, DynamicBoneJobs.Stats.InlineFrames);
                // The bones' own LateUpdate left the rest pose alone; the batch after the stage moved it.
                Assert.True((probe.Seen - new Vector3(2f, 0f, 0f)).magnitude < 1e-4f);
                // bones[0] falls by gravity alone, below -0.05 within one frame, after the probe
                // saw it still at rest.
                Assert.True(Tip(bones[0]).position.y < -0.05f);
                Assert.True(Tip(bones[3]).position.y < -0.1f);
            }
            finally
            {
                Destroy(bones.Concat(new Component[] { sphere, probe }));
            }
        }

        [Fact]
        public void FewerThanFourBonesRunInlineAndOffRunsTheGameUpdate()
        {
            PluginHost.Start();
            // The entry the patch reads; finally sets it back to true for the other tests.
            ConfigEntry<bool> jobs = Entry<bool>("Multithreaded Simulation");
            DynamicBone[] bones = Chains(4, new Vector3(0f, -0.1f, 0f));
            // Disabling one chain leaves three active, below the four that the first test sends to
            // workers, so this frame is expected to run inline.
            bones[3].enabled = false;
            TipProbe probe = Probe(bones[0]);
            try
            {
                OneFrame();
                Assert.Equal((0, 1), (DynamicBoneJobs.Stats.WorkerFrames, DynamicBoneJobs.Stats.InlineFrames));
                Assert.False(Moved(bones[3]));
                Assert.True(Moved(bones[0]) && Moved(bones[2]));
                Assert.True((probe.Seen - new Vector3(2f, 0f, 0f)).magnitude < 1e-4f);

                bones[3].enabled = true;
                // Re-enabling bones[3] while switching the option off checks both at once: neither
                // counter may grow, and all four chains must still move.
                jobs.Value = false;
                OneFrame();
                Assert.Equal((0, 0), (DynamicBoneJobs.Stats.WorkerFrames, DynamicBoneJobs.Stats.InlineFrames));
                // The game's own LateUpdate moved the chain inside the stage.
                Assert.True(probe.Seen.y < -0.05f);
                Assert.True(bones.All(Moved));
            }
            finally
            {
                jobs.Value = true;
                Destroy(bones.Concat(new Component[] { probe }));
            }
        }

        [Fact]
        public void InstallsAfterLateUpdateStageAndLogsStats()
        {
            PluginHost.Start();
            Assert.True(PluginHost.Logged("Multithreaded DynamicBone installed after the LateUpdate stage."));
            Assert.True(PluginHost.Logged("DynamicBone.LateUpdate optimization enabled."));
            // In the stub's default loop ScriptRunBehaviourLateUpdate is the last of the four
            // PreLateUpdate systems, at index 3, so the marker is expected at index 4; with
            // nothing inserted the lookup would throw.
            PlayerLoopSystem stage = PlayerLoop.GetCurrentPlayerLoop().subSystemList.First(s => s.type == typeof(PreLateUpdate));
            int lateUpdate = Array.FindIndex(stage.subSystemList, s => s.type == typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate));
            Assert.Equal("LoopMarker", stage.subSystemList[lateUpdate + 1].type.Name);

            // Zero gravity suffices, as only the stats line is checked, not motion.
            DynamicBone[] bones = Chains(4, Vector3.zero);
            try
            {
                // The averages are logged once a minute of play has passed.
                PluginHost.Frames(62, 1f);
                Assert.True(PluginHost.Logged("DynamicBone main thread, jobs: "));
            }
            finally
            {
                Destroy(bones);
            }
        }

        [Fact]
        public void ParticleResetIsSeenByTheNextBatch()
        {
            PluginHost.Start();
            DynamicBone[] bones = Chains(4, Vector3.zero);
            try
            {
                // The chains are simulated for three frames before the teleport.
                PluginHost.Frames(3);
                // A teleport: the game resets the particles when the bone is enabled again.
                bones[0].transform.position += new Vector3(100f, 0f, 0f);
                bones[0].enabled = false;
                bones[0].enabled = true;
                OneFrame();
                Assert.Equal(1, DynamicBoneJobs.Stats.WorkerFrames);
                // Stale particles would drag the chain back toward where it was (mid at x 99).
                Assert.Equal(101f, bones[0].m_Root.GetChild(0).position.x, 2);
            }
            finally
            {
                Destroy(bones);
            }
        }

        private static IDisposable Settings(params (ConfigEntryBase Entry, object Value)[] values)
        {
            // All old values are read before any is written, and Dispose writes them back, so a
            // nested block unwinds to the outer block's values.
            ConfigEntryBase[] entries = values.Select(v => v.Entry).ToArray();
            object[] saved = entries.Select(e => e.BoxedValue).ToArray();
            for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = values[i].Value;
            return new Restore(() => { for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = saved[i]; });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action action;
            public Restore(Action action) { this.action = action; }
            /// <summary>
            /// Runs the action on every call; each using block here calls it once.
            /// </summary>
            public void Dispose() => action();
        }

        [Fact]
        public void OffScreenBonePastGraceRunsEveryNFrames()
        {
            PluginHost.Start();
            DynamicBone bone = Chain(new Vector3(0f, -500f, 0f), new Vector3(0f, -0.1f, 0f), visible: true);
            try
            {
                using (Settings((Entry<bool>("Invisible Throttling"), true), (Entry<int>("Invisible Update Interval"), 3), (Entry<int>("Recently Visible Grace Frames"), 2)))
                {
                    PluginHost.Frames(1);
                    // The first frame saw the bone visible; from here on it counts as invisible.
                    bone.GetComponent<Renderer>().isVisible = false;
                    bool[] ran = new bool[8];
                    for (int i = 0; i < ran.Length; i++)
                    {
                        PluginHost.Frames(1);
                        ran[i] = Moved(bone);
                    }
                    // With grace 2 and interval 3, the first two invisible frames still run, then
                    // every third: frames 5 and 8 run, and frames 3, 4, 6 and 7 are skipped.
                    Assert.Equal(new[] { true, true, false, false, true, false, false, true }, ran);
                }
            }
            finally
            {
                Destroy(new[] { bone });
            }
        }

        [Fact]
        public void VisibleBonesRunAtTheirDistanceInterval()
        {
            PluginHost.Start();
            Camera camera = Camera.main;
            GameObject made = null;
            // Uses the scene's main camera if one exists, else makes one tagged MainCamera and
            // destroys only that one in finally.
            if (!camera)
            {
                made = new GameObject("main camera") { tag = "MainCamera" };
                camera = made.AddComponent<Camera>();
            }
            Vector3 eye = camera.transform.position;
            Vector3 gravity = new Vector3(0f, -0.1f, 0f);
            // Distances from the eye are 5, 15 and 25: under mid (10), between mid and far (20),
            // and past far; bare is also 25 away but has no Renderer.
            DynamicBone near = Chain(eye + new Vector3(5f, 0f, 0f), gravity, visible: true);
            DynamicBone mid = Chain(eye + new Vector3(15f, 0f, 0f), gravity, visible: true);
            DynamicBone far = Chain(eye + new Vector3(25f, 0f, 0f), gravity, visible: true);
            DynamicBone bare = Chain(eye + new Vector3(0f, 0f, 25f), gravity);
            DynamicBone[] bones = { near, mid, far, bare };
            int[] Runs()
            {
                int[] runs = new int[bones.Length];
                // Eight frames is a multiple of both intervals, 2 and 4, so the counts don't
                // depend on which frame each bone's cycle starts on.
                for (int frame = 0; frame < 8; frame++)
                {
                    PluginHost.Frames(1);
                    for (int i = 0; i < bones.Length; i++) runs[i] += Moved(bones[i]) ? 1 : 0;
                }
                return runs;
            }
            try
            {
                using (Settings((Entry<bool>("Invisible Throttling"), true), (Entry<float>("Visible Mid Distance"), 10f), (Entry<float>("Visible Far Distance"), 20f),
                           (Entry<int>("Visible Mid Update Interval"), 2), (Entry<int>("Visible Far Update Interval"), 4)))
                {
                    // near runs every frame, mid every 2nd (4 of 8), far every 4th (2 of 8), and
                    // bare, without a Renderer, every frame.
                    Assert.Equal(new[] { 8, 4, 2, 8 }, Runs());
                    // A far interval set under the mid one is raised to it.
                    using (Settings((Entry<int>("Visible Far Update Interval"), 1)))
                        Assert.Equal(new[] { 8, 4, 4, 8 }, Runs());
                    using (Settings((Entry<bool>("Invisible Throttling"), false)))
                        Assert.Equal(new[] { 8, 8, 8, 8 }, Runs());
                }
            }
            finally
            {
                Destroy(bones);
                if (made) Object.DestroyImmediate(made);
            }
        }

        [Fact]
        public void ProfileSetsThrottleAndMultithreadedSimulation()
        {
            PluginHost.Start();
            ConfigEntry<SettingsProfiles.Profile> profile = Entry<SettingsProfiles.Profile>("Profile");
            ConfigEntry<bool> jobs = Entry<bool>("Multithreaded Simulation");
            string[] keys = { "Invisible Update Interval", "Recently Visible Grace Frames", "Visible Mid Update Interval", "Visible Far Update Interval" };
            // Intervals in keys order: invisible interval, grace frames, mid interval, far
            // interval.
            int[] Steps() => keys.Select(k => Entry<int>(k).Value).ToArray();
            float[] Distances() => new[] { Entry<float>("Visible Mid Distance").Value, Entry<float>("Visible Far Distance").Value };
            SettingsProfiles.Profile before = profile.Value;
            try
            {
                // Choosing a preset writes every entry of the group, Invisible Throttling and
                // Multithreaded Simulation included.
                profile.Value = SettingsProfiles.Profile.Potato;
                Assert.Equal(new[] { 8, 10, 3, 5 }, Steps());
                Assert.Equal(new[] { 25f, 50f }, Distances());
                Assert.True(Entry<bool>("Invisible Throttling").Value && jobs.Value);

                profile.Value = SettingsProfiles.Profile.Lossless;
                Assert.Equal(new[] { 2, 60, 1, 1 }, Steps());
                Assert.Equal(new[] { 60f, 120f }, Distances());

                // Multithreaded Simulation joined the group late: turning it off leaves every preset.
                jobs.Value = false;
                Assert.Equal(SettingsProfiles.Profile.Custom, profile.Value);
                // Performance turns Multithreaded Simulation back on along with its own throttle
                // values.
                profile.Value = SettingsProfiles.Profile.Performance;
                Assert.True(jobs.Value);
                Assert.Equal(new[] { 4, 30, 2, 3 }, Steps());
                Assert.Equal(new[] { 40f, 80f }, Distances());
            }
            finally
            {
                // The profile goes back first and jobs is forced true after it, since writing a
                // preset also sets jobs.
                profile.Value = before;
                jobs.Value = true;
            }
        }

        [Fact]
        public void RestartKeepsADetectedCustomProfileAndASavedPresetWins()
        {
            PluginHost.Start();
            try
            {
                // The throttle entries keep their Performance defaults; only the late entry is off.
                foreach (string profileLine in new[] { "Profile = Custom\n", "", "Profile = Potato\n" })
                {
                    string path = Path.Combine(PluginHost.GameRoot, "restart.cfg");
                    // Each pass overwrites the same file, and saveOnInit false keeps ConfigFile
                    // from writing it back, so each pass reads only the lines written here.
                    File.WriteAllText(path, "[Dynamic Bones]\n" + profileLine + "Multithreaded Simulation = false\n");
                    var config = new ConfigFile(path, false);
                    OptimizeDynamicBoneLateUpdatePatch.Bind(config);
                    ConfigEntry<bool> jobs = config.Bind(Section, "Multithreaded Simulation", true, "");
                    // The late entry is bound and joined to the group only after the profile and
                    // throttle entries were read from the file.
                    SettingsProfiles.AddLate(Section, jobs, lossless: true, performance: true, potato: true);
                    bool potato = profileLine.Contains("Potato");
                    Assert.Equal(potato, jobs.Value);
                    Assert.Equal(potato ? SettingsProfiles.Profile.Potato : SettingsProfiles.Profile.Custom,
                        config.Bind(Section, "Profile", SettingsProfiles.Profile.Custom, "").Value);
                }
            }
            finally
            {
                // Rebinding to the plugin's config undoes the loop's binds to restart.cfg before
                // other tests run.
                OptimizeDynamicBoneLateUpdatePatch.Bind(PluginHost.Plugin.Config);
            }
        }
    }
}
