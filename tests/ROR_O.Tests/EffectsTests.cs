/*
 * Drives the effect pooling runtime through simulated frames and checks what it reports and
 * changes: prefab preloading, idle copies built from peak use, shader warmup, culling of secondary
 * systems, keeping pools, parking active copies, always-on patches, status output, loading rings
 * and profile presets. Each test builds a fresh catalog with Game and then advances time with
 * PluginHost.Frames, or polls with Until until a condition holds. Each test passes a different
 * count to Game, so prefab names and addresses never collide across tests. Config entries that a
 * test flips are captured by a Saved scope and written back on dispose, so tests share the static
 * runtime and config without leaking settings into each other.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace ROR_O.Tests
{
    public class EffectsTests
    {
        // Effect prefabs are assets: they sit under an inactive holder, so they get no messages.
        private static readonly GameObject assets = new GameObject("assets");

        /// <summary>
        /// Runs once before any test uses the class: the plugin host starts before any catalog
        /// exists, and the holder is made inactive so every prefab later parented under it stays
        /// inactive too.
        /// </summary>
        static EffectsTests()
        {
            PluginHost.Start();
            assets.SetActive(false);
        }

        /// <summary>
        /// The game's side: a catalog of <paramref name="count"/> pooled effects with addresses,
        /// a fresh stage, and no pools. Each test uses its own count, so the runtime starts over.
        /// </summary>
        private static GameObject[] Game(int count)
        {
            // Pools left by an earlier test still hold copies of that test's prefabs, so killing
            // them first leaves the pool map empty for the new catalog.
            EffectManager.KillAllPools();
            var defs = new EffectDef[count];
            var prefabs = new GameObject[count];
            for (int i = 0; i < count; i++)
            {
                // The count goes into both the name and the address key, so catalogs never share
                // them; for count 3 the keys are fx/3/0, fx/3/1 and fx/3/2.
                var prefab = new GameObject("fx" + count + "_" + i);
                prefab.transform.SetParent(assets.transform, false);
                // Every prefab gets a particle system, a renderer with a material and a light; the
                // parking and culling tests later find these same components on pooled copies.
                prefab.AddComponent<EffectComponent>();
                prefab.AddComponent<ParticleSystem>();
                prefab.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material { shader = new Shader() };
                prefab.AddComponent<Light>();
                string key = "fx/" + count + "/" + i;
                // Registering the prefab under its key lets the def's address reference resolve
                // through Addressables, alongside the direct prefab field set below.
                Addressables.Assets[key] = prefab;
                defs[i] = new EffectDef
                {
                    prefab = prefab,
                    shouldPool = true,
                    _prefabAssetOrDirectReference = new AssetOrDirectReference<GameObject> { address = new AssetReferenceT<GameObject>(key) }
                };
                prefabs[i] = prefab;
            }
            // The catalog is replaced before the stage loads, so whatever the load starts sees
            // only this test's defs.
            EffectCatalog.SetEntries(defs);
            SceneManager.LoadScene("golemplains");
            return prefabs;
        }

        private static Run StartRun() => new GameObject("run").AddComponent<Run>();

        /// <summary>
        /// Advances at most limit frames of delta seconds and stops as soon as done holds, then
        /// asserts it; with the defaults the condition gets up to 4 simulated seconds.
        /// </summary>
        private static void Until(Func<bool> done, float delta = 0.01f, int limit = 400)
        {
            for (int i = 0; i < limit && !done(); i++) PluginHost.Frames(1, delta);
            Assert.True(done());
        }

        /// <summary>
        /// Yields null when no row carries that label, which is why the polls read Done through a
        /// null-conditional.
        /// </summary>
        private static LoadingProgressEntry Row(string label) => LoadingProgress.Entries.FirstOrDefault(e => e.Label == label);

        /// <summary>
        /// Spawns through the game's pooled path, then takes the newest in-use copy of that
        /// prefab's pool as the copy just checked out; this relies on the pool appending checkouts
        /// to InUse.
        /// </summary>
        private static EffectManagerHelper Spawn(int index, Vector3 at = default)
        {
            EffectManager.SpawnEffect((EffectIndex)index, new EffectData { origin = at }, true);
            return EffectPools.PoolMap()[EffectCatalog.GetEffectDef((EffectIndex)index).prefab].InUse.Last();
        }

        /// <summary>Saves the entries' values and puts them back on Dispose.</summary>
        private sealed class Saved : IDisposable
        {
            private readonly (ConfigEntryBase entry, object value)[] kept;
            /// <summary>
            /// Values are read when the scope is built, so it must be opened before the test
            /// changes any entry; Dispose then writes each one back.
            /// </summary>
            internal Saved(params ConfigEntryBase[] entries) => kept = entries.Select(e => (e, e.BoxedValue)).ToArray();
            public void Dispose() { foreach (var (entry, value) in kept) entry.BoxedValue = value; }
        }

        [Fact]
        public void PrefabPreloadCountsItsRowThroughTheLoaderAndThroughAddressablesWhileLoading()
        {
            using var saved = new Saved(EffectRuntime.WarmEffectsEntry, WarmPaceSettings.Entry);
            // Lazy pace spreads the preload over frames, so the first frame shows a row that is
            // only part done and still active.
            WarmPaceSettings.Entry.Value = WarmPace.Lazy;
            EffectRuntime.WarmEffectsEntry.Value = true;
            Game(3);
            PluginHost.Frames(1, 0.01f);
            // After one frame, one of the three prefabs is counted and the row is still active.
            Assert.Equal((1, 3, true), (Row("Effect prefabs").Done, Row("Effect prefabs").Total, Row("Effect prefabs").Active));
            Until(() => Row("Effect prefabs")?.Done == 3);
            Assert.False(Row("Effect prefabs").Active);
            Assert.True(PluginHost.Logged("Effect prefab loader resolved."));
            // directPins is private and static, so reflection reads it; a true slot marks an
            // effect loaded through Addressables, and the first pass, outside a scene load, must
            // leave none set.
            var directPins = typeof(EffectRuntime).GetField("directPins", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.DoesNotContain(true, (bool[])directPins.GetValue(null));

            // While a scene loads, loads go through Addressables and are released at run end.
            Run run = StartRun();
            try
            {
                // Set before Game so the preload started by the new catalog sees a scene loading,
                // and cleared in finally so later tests never inherit it.
                NetworkManager.IsSceneLoadingAsynchronously = true;
                Game(4);
                Until(() => Row("Effect prefabs")?.Done == 4);
                Assert.DoesNotContain(false, (bool[])directPins.GetValue(null));
            }
            finally
            {
                NetworkManager.IsSceneLoadingAsynchronously = false;
                Object.DestroyImmediate(run.gameObject);
            }
            // Destroying the run released every Addressables load, so no slot is still pinned.
            Assert.DoesNotContain(true, (bool[])directPins.GetValue(null));
            PluginHost.Frames(1, 0.01f);
            Assert.Equal(1, Row("Effect prefabs").Done); // rewound to the first released effect
        }

        [Fact]
        public void SpawnsRaisingThePeakBuildIdleCopiesUpToTheCap()
        {
            // With a cap of 2 and the full peak off, the idle copies built after a burst of spawns
            // are limited to two for this prefab.
            using var saved = new Saved(EffectRuntime.WarmEffectsEntry, EffectRuntime.WarmPeakCopiesEntry, EffectRuntime.WarmFullPeakEntry);
            EffectRuntime.WarmEffectsEntry.Value = true;
            EffectRuntime.WarmPeakCopiesEntry.Value = 2;
            EffectRuntime.WarmFullPeakEntry.Value = false;
            GameObject prefab = Game(5)[0];
            Run run = StartRun();
            try
            {
                Until(() => Row("Effect prefabs")?.Done == 5);
                for (int i = 0; i < 4; i++) Spawn(0); // peak 3 in use, capped at 2
                // Idle copies are built across frames, so the test waits for them; the two extra
                // frames then show that no copy beyond the cap is added.
                Until(() => EffectPools.PoolIdleCount(prefab) == 2);
                PluginHost.Frames(2, 0.01f);
                Assert.Equal(2, EffectPools.PoolIdleCount(prefab));
                Assert.Equal((1, 1), (Row("Effect copies").Done, Row("Effect copies").Total));

                // The full observed peak ignores the cap; one idle copy is taken by the spawn.
                EffectRuntime.WarmFullPeakEntry.Value = true;
                // CheckoutCount counts every checkout of the prefab: the four earlier spawns that
                // are still out, plus this one, make 5.
                Spawn(0);
                Until(() => EffectPools.PoolIdleCount(prefab) == 4);
                Assert.Equal(5, EffectPools.CheckoutCount(prefab));
            }
            finally
            {
                Object.DestroyImmediate(run.gameObject);
            }
        }

        [Fact]
        public void ShaderWarmupRendersEachPoolablePrefabOnceAndReportsIt()
        {
            using var saved = new Saved(EffectRuntime.WarmEffectsEntry, EffectRuntime.WarmShadersEntry, EffectRuntime.ShowShaderStatusEntry);
            EffectRuntime.WarmEffectsEntry.Value = true;
            EffectRuntime.WarmShadersEntry.Value = true;
            EffectRuntime.ShowShaderStatusEntry.Value = true;
            Game(6);
            // Warmup advances one step per poolable prefab, so six prefabs finish at 6.
            Until(() => Row("Effect shaders")?.Done == 6);
            Until(() => GUI.Drawn.Any(d => d.Text.Contains("Camera.Render 6")));
            // The readout is one drawn text block; besides six renders it must carry the status
            // line, a cursor of 6/6 and six held prefabs.
            string readout = GUI.Drawn.First(d => d.Text.Contains("Camera.Render 6")).Text;
            Assert.Contains("Шейдеры эффектов: скрытый рендер включён", readout);
            Assert.Contains("Курсор 6/6", readout);
            Assert.Contains("удержано префабов 6", readout);
        }

        [Fact]
        public void CullingStopsFarAndOffScreenSecondariesAndResumes()
        {
            using var saved = new Saved(EffectRuntime.CullSecondaryEntry, EffectRuntime.CullIntervalEntry, EffectRuntime.CullDistanceEntry, EffectRuntime.CullOffScreenEntry);
            EffectRuntime.CullSecondaryEntry.Value = true;
            // An interval of 1 makes culling run every frame, so each At call sees its result
            // after one frame.
            EffectRuntime.CullIntervalEntry.Value = 1;
            // With 55 the stop distance is 55 and the resume distance is 75% of it, 41.25: so z 50
            // stays stopped and z 30 resumes.
            EffectRuntime.CullDistanceEntry.Value = 55f;
            EffectRuntime.CullOffScreenEntry.Value = true;
            Game(7);
            Run run = StartRun();
            var camera = new GameObject("camera").AddComponent<Camera>();
            camera.tag = "MainCamera";
            var effect = new GameObject("effect");
            var system = new GameObject("secondary").AddComponent<ParticleSystem>();
            system.transform.SetParent(effect.transform, false);
            system.isPlaying = true;
            var light = effect.AddComponent<Light>();
            var attributes = effect.AddComponent<VFXAttributes>();
            attributes.secondaryParticleSystem = new[] { system };
            attributes.optionalLights = new[] { light };
            // Moves the effect along z in front of the camera at the origin, runs one frame, and
            // reports whether both the secondary system and the optional light are on.
            bool At(float z) { effect.transform.position = new Vector3(0f, 0f, z); PluginHost.Frames(1, 0.01f); return system.isPlaying && light.enabled; }
            try
            {
                Assert.True(At(20f));
                Assert.False(At(100f));
                Assert.False(At(50f)); // stays stopped until back within 75% of the distance
                Assert.True(At(30f));
                Assert.False(At(-20f)); // behind the camera
                // With culling off, the same position behind the camera leaves the effect running.
                EffectRuntime.CullSecondaryEntry.Value = false;
                Assert.True(At(-20f));
            }
            finally
            {
                Object.DestroyImmediate(effect);
                Object.DestroyImmediate(camera.gameObject);
                Object.DestroyImmediate(run.gameObject);
            }
        }

        [Fact]
        public void KeepEffectPoolsStopsIdlePoolUnloading()
        {
            using var saved = new Saved(EffectRuntime.KeepPoolsEntry);
            GameObject prefab = Game(8)[0];
            Spawn(0).ReturnToPool();
            // A 46 second frame ages the pool of the returned copy; the first unload shows that
            // keeping pools holds it, and the second shows that it goes once keeping is off.
            PluginHost.Frames(1, 46f);
            EffectRuntime.KeepPoolsEntry.Value = true;
            EffectManager.UnloadOutdatedPools();
            Assert.True(EffectPools.PoolMap().ContainsKey(prefab));
            EffectRuntime.KeepPoolsEntry.Value = false;
            EffectManager.UnloadOutdatedPools();
            Assert.False(EffectPools.PoolMap().ContainsKey(prefab));
        }

        [Fact]
        public void HotCopiesParkActiveUpToTheLimitAndWakeOnCheckout()
        {
            using var saved = new Saved(EffectRuntime.WarmEffectsEntry, EffectRuntime.KeepCopiesActiveEntry, EffectRuntime.ActiveParkLimitEntry,
                EffectRuntime.CullSecondaryEntry, EffectRuntime.CullIntervalEntry, EffectRuntime.CullDistanceEntry);
            EffectRuntime.WarmEffectsEntry.Value = true;
            EffectRuntime.KeepCopiesActiveEntry.Value = true;
            // A limit of 1 allows only one parked active copy at a time, which the returns further
            // down run into.
            EffectRuntime.ActiveParkLimitEntry.Value = 1;
            GameObject lit = Game(9)[1];
            // The prefab's own light is added to its optional lights, so culling can darken copies
            // of it.
            var attributes = lit.AddComponent<VFXAttributes>();
            attributes.optionalLights = new[] { lit.GetComponent<Light>() };
            Until(() => Row("Effect prefabs")?.Done == 9);

            // A copy that culling darkened parks unlit and wakes lit; the prefab's light is not the copy's.
            EffectRuntime.CullSecondaryEntry.Value = true;
            EffectRuntime.CullIntervalEntry.Value = 1;
            EffectRuntime.CullDistanceEntry.Value = 55f;
            Run run = StartRun();
            var camera = new GameObject("camera").AddComponent<Camera>();
            camera.tag = "MainCamera";
            try
            {
                Spawn(1).ReturnToPool(); // the second spawn makes the prefab hot enough to park
                // At z 100 the copy is past the 55 cull distance, so after one frame its light is
                // off while the prefab's stays on.
                EffectManagerHelper culled = Spawn(1, new Vector3(0f, 0f, 100f));
                PluginHost.Frames(1, 0.01f);
                Assert.False(culled.GetComponent<Light>().enabled);
                Assert.True(lit.GetComponent<Light>().enabled);
                culled.ReturnToPool();
                Assert.False(culled.GetComponent<Light>().enabled);
                // Spawning at z 10, inside the distance, reuses the same parked copy, and waking
                // lights it again.
                Assert.Same(culled, Spawn(1, new Vector3(0f, 0f, 10f)));
                Assert.True(culled.GetComponent<Light>().enabled);
            }
            finally
            {
                Object.DestroyImmediate(camera.gameObject);
                Object.DestroyImmediate(run.gameObject);
            }

            // Both copies are out at once, so the first return parks one copy and the second
            // return finds the single slot taken.
            EffectManagerHelper first = Spawn(0), second = Spawn(0);
            first.ReturnToPool();
            Assert.True(first.gameObject.activeSelf);
            // A parked copy stays active but hidden: its renderer and light are off and it is
            // moved down to y -5000.
            Assert.False(first.GetComponent<Renderer>().enabled);
            Assert.False(first.GetComponent<Light>().enabled);
            Assert.Equal(-5000f, first.transform.position.y);

            // Waking moves the copy to the spawn origin, so y goes from -5000 back to 2.
            EffectManagerHelper woken = Spawn(0, new Vector3(1f, 2f, 3f));
            Assert.Same(first, woken);
            Assert.True(woken.gameObject.activeSelf);
            Assert.True(woken.GetComponent<Renderer>().enabled && woken.GetComponent<Light>().enabled);
            Assert.Equal(2f, woken.transform.position.y);

            woken.ReturnToPool();
            second.ReturnToPool(); // over the limit, and no colder copy to evict
            Assert.True(woken.gameObject.activeSelf);
            Assert.False(second.gameObject.activeSelf);

            // A parked copy destroyed with its unloaded pool gives its slot back.
            EffectManagerHelper hot = Spawn(2), next = Spawn(2);
            // After 46 seconds, the unload destroys the copy still parked from effect 0, which
            // Unity's null check then reports as false.
            PluginHost.Frames(1, 46f);
            EffectManager.UnloadOutdatedPools();
            PluginHost.Frames(1, 0.01f);
            Assert.False(woken);
            hot.ReturnToPool();
            next.ReturnToPool();
            Assert.True(next.gameObject.activeSelf);

            // A hot copy returned to a full pool is destroyed and leaves the in-use list.
            EffectRuntime.ActiveParkLimitEntry.Value = 8;
            EffectManagerHelper full = Spawn(0);
            EffectPool pool = full.OwningPool;
            // poolCapacity is private; setting it to 0 makes the pool full, so the return cannot
            // keep the copy.
            typeof(EffectPool).GetField("poolCapacity", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(pool, 0);
            full.ReturnToPool();
            // It leaves InUse during the return, and reads as destroyed only after the next frame.
            Assert.DoesNotContain(full, pool.InUse);
            PluginHost.Frames(1, 0.01f);
            Assert.False(full);
        }

        [Fact]
        public void AlwaysOnPatchesApplyAndLogTheirLines()
        {
            // The patches were applied when the plugin started, so their log lines are already
            // there; the catalog is only needed for the spawn checks further down.
            GameObject prefab = Game(10)[0];
            foreach (string line in new[]
            {
                "Effect pools no longer force a garbage collection when a scene unloads.",
                "Effect spawn stores its data copy directly.",
                "Effect spawn uses the pool copy's cached EffectComponent.",
                "Effect restart plays each particle system once.",
                "Pooled effects can stay active while parked.",
            })
                Assert.True(PluginHost.Logged(line), line);
            foreach (string fault in new[] { "has no parameterless GC.Collect", "Effect spawn still", "Effect restart still", "Effect activation still", "Pooled effects still" })
                Assert.False(PluginHost.Logged(fault), fault);
            // Every overload of GetAndActivatePooledEffect must carry at least one transpiler.
            foreach (MethodInfo activate in typeof(EffectManager).GetMethods().Where(m => m.Name == "GetAndActivatePooledEffect"))
                Assert.NotEmpty(Harmony.GetPatchInfo(activate).Transpilers);

            var data = new EffectData();
            // Index 0 is the returned prefab, and nothing has spawned it before, so the first copy
            // in its pool's InUse list is this one.
            EffectManager.SpawnEffect(0, data, true);
            EffectManagerHelper copy = EffectPools.PoolMap()[prefab].InUse[0];
            // The spawn's own copy is stored, not the caller's data.
            Assert.NotSame(data, copy.GetComponent<EffectComponent>().effectData);
            // A copy taken through the activation path must come back active.
            Assert.True(EffectManager.GetAndActivatePooledEffect(prefab, Vector3.zero, Quaternion.identity).gameObject.activeSelf);

            // A system added below a copy later is not one of its own, and the restart leaves it.
            var late = new GameObject("late").AddComponent<ParticleSystem>();
            late.transform.SetParent(copy.transform, false);
            copy.Reset(true);
            Assert.True(copy.GetComponent<ParticleSystem>().isPlaying);
            Assert.False(late.isPlaying);

            // The implicit string conversion must yield the sound engine's ID for that event name,
            // and a null string yields 0.
            Assert.Equal(AkSoundEngine.GetIDFromString("Play_item_proc"), ((AkEventIdArg)"Play_item_proc").id);
            Assert.Equal(0u, ((AkEventIdArg)(string)null).id);

            // Counting generation 2 collections around KillAllPools shows that it forces no full
            // collection.
            int collections = GC.CollectionCount(2);
            EffectManager.KillAllPools();
            Assert.Equal(collections, GC.CollectionCount(2));
        }

        [Fact]
        public void StatusPanelDrawsAndStatusLogsOnceASecond()
        {
            using var saved = new Saved(EffectRuntime.WarmEffectsEntry, EffectRuntime.ShowStatusEntry, EffectRuntime.LogStatusEntry);
            EffectRuntime.WarmEffectsEntry.Value = true;
            Game(11);
            EffectRuntime.ShowStatusEntry.Value = true;
            // The panel's first line carries the effect count, 11 for this catalog, so an older
            // panel cannot satisfy the poll.
            Until(() => GUI.Drawn.Any(d => d.Text.StartsWith("Effects 11\n")));
            Assert.Contains(GUI.Drawn, d => d.Text.Contains("Стоянка сейчас"));
            int before = BepInEx.Logging.Logger.Lines.Count;
            EffectRuntime.LogStatusEntry.Value = true;
            PluginHost.Frames(60, 0.01f); // 0.6 s: the first line only
            Assert.Single(BepInEx.Logging.Logger.Lines.Skip(before), l => l.Contains("Effects 11 Pinned"));
            // 50 more frames reach 1.1 seconds, past the one second mark, so there are exactly two
            // lines in all.
            PluginHost.Frames(50, 0.01f);
            Assert.Equal(2, BepInEx.Logging.Logger.Lines.Skip(before).Count(l => l.Contains("Effects 11 Pinned")));
        }

        [Fact]
        public void LoadingRingsShowTheRowsWithPercentAndFadeWhenDone()
        {
            using var saved = new Saved(EffectRuntime.WarmEffectsEntry, WarmPaceSettings.Entry);
            WarmPaceSettings.Entry.Value = WarmPace.Lazy;
            EffectRuntime.WarmEffectsEntry.Value = true;
            Game(12);
            // Lazy pace keeps the row active over the first frames, so its ring is drawn.
            PluginHost.Frames(2, 0.01f);
            GUIDrawn label = GUI.Drawn.Single(d => d.Text == "Effect prefabs");
            // The label sits at x 104, the ring texture at x 16 with a y below the label's plus
            // 26, and the percent text at x 44 on the label's own row.
            Assert.Equal(104f, label.Position.x);
            Assert.Contains(GUI.Drawn, d => d.Kind == "Texture" && d.Position.x == 16f && d.Position.y < label.Position.y + 26f);
            Assert.Contains(GUI.Drawn, d => d.Position.x == 44f && d.Text.EndsWith("%") && d.Position.y == label.Position.y);
            Assert.True(LoadingProgressView.BlockHeight > 0f);
            Until(() => Row("Effect prefabs")?.Done == 12);
            // With 0.02 second frames the wait allows up to 8 seconds for the fade to remove the
            // label.
            Until(() => !GUI.Drawn.Any(d => d.Text == "Effect prefabs"), 0.02f);
        }

        [Fact]
        public void EffectsProfilePresetsSetTheTableAndAnEditSelectsCustom()
        {
            ConfigEntryBase[] entries =
            {
                EffectRuntime.WarmEffectsEntry, EffectRuntime.KeepPoolsEntry, EffectRuntime.KeepCopiesActiveEntry,
                EffectRuntime.ActiveParkLimitEntry, EffectRuntime.WarmFullPeakEntry, EffectRuntime.WarmShadersEntry,
                EffectRuntime.WarmPeakCopiesEntry, EffectRuntime.CullSecondaryEntry, EffectRuntime.CullDistanceEntry,
                EffectRuntime.CullOffScreenEntry, EffectRuntime.CullIntervalEntry, EffectRuntime.Profile,
            };
            using var saved = new Saved(entries);
            // Takes the first eleven entries, leaving out Profile, which is last.
            object[] Values() => entries.Take(11).Select(e => e.BoxedValue).ToArray();
            EffectRuntime.Profile.Value = SettingsProfiles.Profile.Potato;
            // Each array follows the entries' order: for example, Potato sets a cull distance of
            // 28 and an interval of 2, where Lossless sets 80 and 8.
            Assert.Equal(new object[] { true, true, true, 96, false, false, 6, true, 28f, true, 2 }, Values());
            EffectRuntime.Profile.Value = SettingsProfiles.Profile.Lossless;
            Assert.Equal(new object[] { true, true, true, 96, false, false, 2, false, 80f, false, 8 }, Values());
            EffectRuntime.Profile.Value = SettingsProfiles.Profile.Performance;
            Assert.Equal(new object[] { true, true, true, 96, false, false, 4, true, 55f, true, 4 }, Values());
            // Editing any value that a profile sets switches the profile to Custom.
            EffectRuntime.CullDistanceEntry.Value = 30f;
            Assert.Equal(SettingsProfiles.Profile.Custom, EffectRuntime.Profile.Value);
        }
    }
}
