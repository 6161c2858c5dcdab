/*
 * Checks the plugin's game patches against the game's own behavior on the same input: sphere
 * search order and distinct filtering, radial pull target reuse, inventory display skipping,
 * scoreboard refresh skipping, chat rebuilding once a frame, reuse of trail mesh buffers, and a
 * weak table that drops entries for destroyed objects. Each test starts the plugin host, builds
 * the objects it needs with Add at chosen positions, and destroys them with Drop in finally, so
 * objects from one test never appear in another test's searches. Where a patch can be taken off or
 * switched, the patched result is compared with the unpatched one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using ROR_O.patches;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ROR_O.Tests
{
    public class GamePatchesTests
    {
        /// <summary>
        /// Each component gets its own GameObject named after the type, placed at the position
        /// before the component is added.
        /// </summary>
        private static T Add<T>(Vector3 position) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        private static void Drop(params Component[] components)
        {
            // Destroys the whole GameObject of each component, so an object built by Add goes with
            // it.
            foreach (Component component in components) Object.DestroyImmediate(component.gameObject);
        }

        [Fact]
        public void SphereSearchSortsAndKeepsOneHurtBoxPerBodyLikeTheGame()
        {
            PluginHost.Start();
            Assert.True(PluginHost.Logged("SphereSearch candidate walk is one pass."));
            // The search runs around x 1000, clear of the objects other tests place at the origin.
            var origin = new Vector3(1000f, 0f, 0f);
            // A fixed seed of 8 gives the same layout on every run.
            var random = new System.Random(8);
            HealthComponent[] healths = Enumerable.Range(0, 5).Select(_ => Add<HealthComponent>(origin)).ToArray();
            var boxes = new List<HurtBox>();
            for (int i = 0; i < 30; i++)
            {
                // Boxes fall within x 0 to 8 and y -4 to 4 of the origin, so with radius 6 some
                // are in range and some are out.
                HurtBox box = Add<HurtBox>(origin + new Vector3((float)random.NextDouble() * 8f, (float)random.NextDouble() * 8f - 4f, 0f));
                // Every sixth box (i % 6 == 5, five boxes in all) has no health component, so
                // candidates without an entity are covered.
                box.healthComponent = i % 6 == 5 ? null : healths[random.Next(healths.Length)];
                boxes.Add(box);
            }

            List<HurtBox> Search()
            {
                var found = new List<HurtBox>();
                new SphereSearch { origin = origin, radius = 6f }.RefreshCandidates().OrderCandidatesByDistance()
                    .FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes(found);
                return found;
            }

            // Start returns the id the plugin patched under, so this instance can remove and
            // reinstall those same patches.
            var harmony = new Harmony(PluginHost.Start());
            Type data = AccessTools.Inner(typeof(SphereSearch), "SearchData");
            MethodInfo order = AccessTools.Method(data, "OrderByDistance");
            MethodInfo distinct = AccessTools.Method(data, "FilterByHurtBoxEntitiesDistinct");
            try
            {
                Assert.Contains(harmony.Id, Harmony.GetPatchInfo(order).Owners);
                List<HurtBox> patched = Search();
                // The game's own walk: the transpilers taken off, then put back by Install.
                harmony.Unpatch(order, HarmonyPatchType.Transpiler, harmony.Id);
                harmony.Unpatch(distinct, HarmonyPatchType.Transpiler, harmony.Id);
                List<HurtBox> vanilla = Search();
                OptimizeSphereSearch.Install(harmony);
                Assert.Contains(harmony.Id, Harmony.GetPatchInfo(distinct).Owners);

                Assert.True(patched.Count > 2);
                // The patched walk must give the same boxes in the same order as the game's, and
                // reinstalling must not change that.
                Assert.Equal(vanilla, patched);
                Assert.Equal(patched, Search());
                // Each kept box has its own health component, one per body.
                Assert.Equal(patched.Count, patched.Select(box => box.healthComponent).Distinct().Count());
            }
            finally
            {
                // Reinstalls only if the test stopped between unpatching and Install, so later
                // tests still run patched.
                if (!Harmony.GetPatchInfo(order).Owners.Contains(harmony.Id)) OptimizeSphereSearch.Install(harmony);
                Drop(boxes.ToArray());
                Drop(healths);
            }
        }

        [Fact]
        public void RadialPullReusesTargetsUntilMovedResizedOrAQuarterSecondOld()
        {
            PluginHost.Start();
            var origin = new Vector3(2000f, 0f, 0f);
            RadialForce force = Add<RadialForce>(origin);
            force.radius = 5f;
            var parts = new List<Component> { force };
            HurtBox Target(Vector3 offset)
            {
                HurtBox box = Add<HurtBox>(origin + offset);
                box.healthComponent = Add<HealthComponent>(origin);
                parts.Add(box);
                parts.Add(box.healthComponent);
                return box;
            }
            List<HurtBox> Targets()
            {
                var found = new List<HurtBox>();
                force.SearchForTargets(found);
                return found;
            }

            try
            {
                HurtBox near = Target(Vector3.right);
                Assert.Equal(new[] { near }, Targets());
                HurtBox second = Target(Vector3.left * 2f);
                // Six frames stay within the quarter second, so the stored targets are reused and
                // the second box is not seen yet.
                PluginHost.Frames(6);
                Assert.Equal(new[] { near }, Targets());
                force.transform.position = origin + new Vector3(0.4f, 0f, 0f);
                Assert.Equal(new[] { near }, Targets());
                // A 0.4 move still reuses the list, but 0.6 forces a fresh search that finds the
                // box 2 units to the left.
                force.transform.position = origin + new Vector3(0.6f, 0f, 0f);
                Assert.Equal(new[] { near, second }, Targets());

                Target(Vector3.up * 3f);
                // Resizing by 0.5 forces a search, which picks up the box 3 units up.
                force.radius = 5.5f;
                Assert.Equal(3, Targets().Count);

                Target(Vector3.down * 4f);
                // Six frames after that search the list is reused; twelve more pass the quarter
                // second, so the box 4 units down (inside 5.5) appears.
                PluginHost.Frames(6);
                Assert.Equal(3, Targets().Count);
                PluginHost.Frames(12);
                Assert.Equal(4, Targets().Count);

                // Stored targets that are all destroyed leave the list to the game's own search.
                PluginHost.Frames(18);
                Assert.Equal(4, Targets().Count);
                Drop(parts.Skip(1).ToArray());
                // The force stays at index 0; everything after it has just been destroyed.
                parts.RemoveRange(1, parts.Count - 1);
                HurtBox fresh = Target(Vector3.right);
                Assert.Equal(new[] { fresh }, Targets());
            }
            finally
            {
                Drop(parts.ToArray());
            }
        }

        [Fact]
        public void ItemInventoryDisplaySkipsAnUnchangedInventoryAndRebuildsAChangedStack()
        {
            PluginHost.Start();
            // The catalog is static, so it is saved here and put back in finally.
            ItemDef[] saved = ItemCatalog.itemDefs;
            // Item 1 is hidden, so its stack of 1 never shows; item 2 starts at 0 and shows only
            // once it is raised to 3.
            ItemCatalog.itemDefs = new[] { new ItemDef(), new ItemDef { hidden = true }, new ItemDef() };
            Inventory inventory = Add<Inventory>(Vector3.zero);
            inventory.itemStacks = new[] { 2, 1, 0 };
            inventory.itemAcquisitionOrder.AddRange(new[] { (ItemIndex)0, (ItemIndex)1, (ItemIndex)2 });
            ItemInventoryDisplay display = Add<ItemInventoryDisplay>(Vector3.zero);
            display.inventory = inventory;
            // Each notification is followed by a frame, so the display's update has run before the
            // icons are read.
            void Changed()
            {
                display.OnInventoryChanged();
                PluginHost.Frames(1);
            }

            try
            {
                Changed();
                var shown = display.icons;
                Assert.Equal(new[] { ((ItemIndex)0, 2) }, shown);
                Changed();
                // An unchanged inventory leaves the very same icons object, so no rebuild took
                // place.
                Assert.Same(shown, display.icons);

                inventory.itemStacks[2] = 3;
                Changed();
                Assert.Equal(new[] { ((ItemIndex)0, 2), ((ItemIndex)2, 3) }, display.icons);
                inventory.itemStacks[0] = 0;
                Changed();
                Assert.Equal(new[] { ((ItemIndex)2, 3) }, display.icons);

                // A disabled inventory shows nothing, and stays skipped while it does.
                inventory.inventoryDisabled = true;
                Changed();
                Assert.Empty(display.icons);
                shown = display.icons;
                Changed();
                Assert.Same(shown, display.icons);
            }
            finally
            {
                ItemCatalog.itemDefs = saved;
                Drop(display, inventory);
            }
        }

        [Fact]
        public void ScoreboardStripSkipsTheSameMasterAndBodyAndShowsANewBody()
        {
            PluginHost.Start();
            CharacterMaster master = Add<CharacterMaster>(Vector3.zero);
            CharacterBody first = Add<CharacterBody>(Vector3.zero);
            CharacterBody second = Add<CharacterBody>(Vector3.zero);
            ScoreboardStrip strip = Add<ScoreboardStrip>(Vector3.zero);
            try
            {
                master.bodyInstanceObject = first.gameObject;
                // Two calls with the same master and body refresh only once.
                strip.SetMaster(master);
                strip.SetMaster(master);
                Assert.Equal(1, strip.refreshes);
                Assert.Same(first, strip.userBody);

                master.bodyInstanceObject = second.gameObject;
                strip.SetMaster(master);
                Assert.Equal(2, strip.refreshes);
                Assert.Same(second, strip.userBody);

                // No body repeats are skipped too; a null master always runs.
                master.bodyInstanceObject = null;
                strip.SetMaster(master);
                strip.SetMaster(master);
                Assert.Equal(3, strip.refreshes);
                strip.SetMaster(null);
                Assert.Equal(4, strip.refreshes);
            }
            finally
            {
                Drop(strip, master, first, second);
            }
        }

        [Fact]
        public void ChatBoxRebuildsOnceAFrameShowingTheLastTenLinesUntilInputOpens()
        {
            PluginHost.Start();
            var hud = new GameObject("hud", typeof(HUD));
            var go = new GameObject("chat");
            // The object stays inactive while its components are set, so ChatBox already has
            // messagesText when it first runs on activation.
            go.SetActive(false);
            go.transform.SetParent(hud.transform);
            ChatBox box = go.AddComponent<ChatBox>();
            box.messagesText = go.AddComponent<TMP_InputField>();
            go.SetActive(true);
            try
            {
                string before = box.messagesText.text;
                // Twelve messages added within one frame leave the text untouched until that frame
                // runs.
                for (int i = 0; i < 12; i++) Chat.AddMessage("game patches line " + i);
                Assert.Equal(before, box.messagesText.text);

                PluginHost.Frames(1);
                var log = Chat.readOnlyLog;
                // After one frame only the last ten lines of the log are shown, joined by
                // newlines.
                Assert.Equal(string.Join("\n", log.Skip(log.Count - 10)), box.messagesText.text);
                // Opening the input shows the whole log at once, without waiting a frame.
                box.showInput = true;
                Assert.Equal(string.Join("\n", log), box.messagesText.text);

                // With the input open, a new message rebuilds the full log.
                Chat.AddMessage("game patches open");
                PluginHost.Frames(1);
                Assert.Equal(string.Join("\n", log), box.messagesText.text);
            }
            finally
            {
                Object.DestroyImmediate(hud);
            }
        }

        [Fact]
        public void TrailMeshBuffersBuildTheSameMeshAsTheGame()
        {
            // Binding the same section and key returns the plugin's existing entry for the trail
            // setting.
            var entry = PluginHost.Plugin.Config.Bind("Network", "Experimental Trail Mesh Buffers", false, "");
            SmoothTrailMesh trail = Add<SmoothTrailMesh>(Vector3.zero);
            trail.mesh = new Mesh();
            trail.fadeVertexAlpha = true;
            PluginHost.Frames(1);
            // Time is read after a frame, so the point times are set relative to the current
            // clock.
            float now = Time.time;
            (Vector3[] vertices, int[] triangles, Color[] colors) Build(bool on)
            {
                // Switches the setting, rebuilds and copies the mesh arrays, so the results with
                // the setting off and on can be compared on the same points.
                entry.Value = on;
                trail.GenerateMesh();
                return (trail.mesh.vertices, trail.mesh.triangles, trail.mesh.colors);
            }

            try
            {
                // The shorter second trail reuses the longer one's buffers.
                foreach (int count in new[] { 6, 3 })
                {
                    trail.pointsQueue.Clear();
                    for (int i = 0; i < count; i++)
                        trail.pointsQueue.Enqueue(new SmoothTrailMesh.Point
                        {
                            vertex1 = new Vector3(i, 1f, 0f), vertex2 = new Vector3(i, -1f, 0f), time = now - (count - 1 - i) * 0.05f
                        });
                    var game = Build(false);
                    var reused = Build(true);
                    Assert.Equal(game.vertices, reused.vertices);
                    Assert.Equal(game.triangles, reused.triangles);
                    Assert.Equal(game.colors.Length, reused.colors.Length);
                    // Alpha is compared to five decimals, since the fade is computed from the
                    // point times.
                    for (int i = 0; i < game.colors.Length; i++) Assert.Equal(game.colors[i].a, reused.colors[i].a, 5);
                    // Both triangles of every segment face one way, so neither is culled as a back face.
                    for (int t = 0; t < reused.triangles.Length; t += 3)
                    {
                        Vector3 a = reused.vertices[reused.triangles[t]];
                        // The cross product of the two edges from each triangle's first vertex
                        // must point toward +z.
                        Assert.True(Vector3.Cross(reused.vertices[reused.triangles[t + 1]] - a, reused.vertices[reused.triangles[t + 2]] - a).z > 0f);
                    }
                }
                Assert.False(PluginHost.Logged("Trail mesh buffers stay on the vanilla rebuild"));
            }
            finally
            {
                entry.Value = false;
                Drop(trail);
            }
        }

        [Fact]
        public void WeakTablesDropEntriesOfDestroyedCollectedObjects()
        {
            // The table is filled in a separate method that is not inlined, so no local here holds
            // the value for the destroyed key.
            var table = new FixedConditionalWeakTable<GameObject, List<int>>();
            (GameObject kept, List<int> keptValue, WeakReference<List<int>> goneValue) = Fill(table);
            try
            {
                // The manager shrinks after a full collection; the dropped entry lets its value go.
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                // Collects and drains finalizers every 100 ms for up to 15 seconds, until the weak
                // reference loses its target.
                while (Alive(goneValue) && DateTime.UtcNow < deadline)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    Thread.Sleep(100);
                }
                Assert.False(Alive(goneValue));
                // The kept key's entry survives the collections and still returns the same value.
                Assert.Same(keptValue, table.GetOrCreateValue(kept));
            }
            finally
            {
                Object.DestroyImmediate(kept);
            }
        }

        // Its own frame, so no hidden local keeps the target alive.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Alive(WeakReference<List<int>> value) => value.TryGetTarget(out _);

        /// <summary>
        /// Kept out of line like Alive, so the locals holding the gone value are dead once it
        /// returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (GameObject, List<int>, WeakReference<List<int>>) Fill(FixedConditionalWeakTable<GameObject, List<int>> table)
        {
            var kept = new GameObject("kept");
            var gone = new GameObject("gone");
            List<int> keptValue = table.GetOrCreateValue(kept);
            List<int> goneValue = table.GetOrCreateValue(gone);
            // Different keys get different values, and the same key gets the same value back.
            Assert.NotSame(keptValue, goneValue);
            Assert.Same(keptValue, table.GetOrCreateValue(kept));
            // A destroyed key still has its own entry until it is collected.
            Object.DestroyImmediate(gone);
            Assert.Same(goneValue, table.GetOrCreateValue(gone));
            // Only a weak reference to the gone value leaves this method.
            return (kept, keptValue, new WeakReference<List<int>>(goneValue));
        }
    }
}
