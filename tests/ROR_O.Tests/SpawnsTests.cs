/*
 * Drives the spawn prewarm frame by frame and counts how often each master prefab is warmed
 * through its preloadCount. Stage builds a scene whose ClassicStageInfo lists the given masters,
 * Catalog fills MasterCatalog for network preload messages, and PluginHost.Frames advances time so
 * the queue drains at the chosen warmup pace. The tests cover pace, boss and long-frame settings,
 * network lists held through loading and carried into the next stage, one warm per master per
 * stage, destroyed masters, the status overlay and log, late spawn immunity and the spawn
 * profile's presets. Every setting changed is restored, and every stage destroyed, in finally.
 */
using System.Linq;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace ROR_O.Tests
{
    public class SpawnsTests
    {
        // A master prefab whose body prefab is a champion or not, and optionally has a model with a
        // display for the one elite that Elites() sets up.
        static CharacterMaster Master(string name, bool champion = false, ItemDisplayRuleSet rules = null)
        {
            PluginHost.Start();
            var body = new GameObject(name + "Body");
            body.AddComponent<CharacterBody>().isChampion = champion;
            // A null rule set gives a body with no model at all.
            if (rules)
            {
                var model = new GameObject(name + "Model");
                model.transform.SetParent(body.transform);
                // The body reaches its model through ModelLocator, and the model carries the rule
                // set with the elite display.
                body.AddComponent<ModelLocator>().modelTransform = model.transform;
                model.AddComponent<CharacterModel>().itemDisplayRuleSet = rules;
            }
            var master = new GameObject(name + "Master").AddComponent<CharacterMaster>();
            master.bodyPrefab = body;
            return master;
        }

        static ItemDisplayRuleSet Elites(string address)
        {
            Addressables.Assets[address] = new GameObject(address);
            var equipment = new EquipmentDef { equipmentIndex = 0 };
            EliteCatalog.SetEliteDefs(new[] { new EliteDef { eliteEquipmentDef = equipment } });
            var follower = new AssetReferenceT<GameObject>(address);
            return new ItemDisplayRuleSet
            {
                equipmentDisplayRuleGroups = new[] { new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { followerPrefabAddress = follower } } } },
            };
        }

        // A fresh stage scene whose monster list holds these masters; it starts on the next frame.
        static GameObject Stage(params CharacterMaster[] masters)
        {
            PluginHost.Start();
            SceneManager.LoadScene("golemplains");
            var stage = new GameObject("Stage");
            stage.AddComponent<ClassicStageInfo>().monsterSelection = new WeightedSelection<DirectorCard>
            {
                choices = masters.Select(m => new WeightedSelection<DirectorCard>.ChoiceInfo
                {
                    value = new DirectorCard { spawnCard = new SpawnCard { prefab = m.gameObject } },
                }).ToArray(),
            };
            stage.AddComponent<RoR2.Stage>();
            return stage;
        }

        /// <summary>
        /// Counts every log line so far that contains the text; lines from earlier tests stay, so
        /// tests take a count before acting and compare against it afterwards.
        /// </summary>
        static int LogCount(string text) => BepInEx.Logging.Logger.Lines.Count(line => line.Contains(text));

        /// <summary>
        /// First throws if no row has the label.
        /// </summary>
        static LoadingProgressEntry Row(string label) => LoadingProgress.Entries.First(e => e.Label == label);

        [Fact]
        public void StageStartWarmsItsMastersAtWarmupPaceAndCountsRows()
        {
            var rules = Elites("SpawnsCrown");
            var plain = Master("Lemurian");
            var boss = Master("Titan", champion: true);
            var elite = Master("Golem", rules: rules);
            var stage = Stage(plain, boss, elite);
            var pace = WarmPaceSettings.Entry.Value;
            // Taken before the stage runs, so the later assert sees exactly one new finish line
            // from this stage.
            int finished = LogCount("Stage spawn prewarm finished: 3 masters.");
            try
            {
                WarmPaceSettings.Entry.Value = WarmPace.Lazy;
                // The stage starts and queues its masters; none is warmed in the frame it is queued.
                PluginHost.Frames(1);
                Assert.Equal(0, plain.preloadCount + boss.preloadCount + elite.preloadCount);
                // At Lazy the second frame warms exactly one master, so the Mobs row reads 1 of 3
                // and stays active.
                PluginHost.Frames(1);
                Assert.Equal(1, plain.preloadCount + boss.preloadCount + elite.preloadCount);
                Assert.Equal((1, 3, true), (Row("Mobs").Done, Row("Mobs").Total, Row("Mobs").Active));

                WarmPaceSettings.Entry.Value = WarmPace.Faster;
                PluginHost.Frames(1);
                // One frame at Faster warms the other two, and no master is warmed twice.
                Assert.Equal(new[] { 1, 1, 1 }, new[] { plain.preloadCount, boss.preloadCount, elite.preloadCount });
                // The finish line is logged once, when the last master is warmed.
                Assert.Equal(finished + 1, LogCount("Stage spawn prewarm finished: 3 masters."));
                Assert.Equal((3, 3, false), (Row("Mobs").Done, Row("Mobs").Total, Row("Mobs").Active));
                // The Elite displays row is complete and inactive as well by the time the masters
                // are done.
                Assert.Equal((3, 3, false), (Row("Elite displays").Done, Row("Elite displays").Total, Row("Elite displays").Active));
            }
            finally
            {
                WarmPaceSettings.Entry.Value = pace;
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void WarmStageBossesOffLeavesChampionsOut()
        {
            var plain = Master("Beetle");
            var boss = Master("Vagrant", champion: true);
            var stage = Stage(plain, boss);
            try
            {
                SpawnPrewarm.WarmBossesEntry.Value = false;
                PluginHost.Frames(6);
                // The plain master was warmed within the six frames, so a zero on the boss means
                // it was left out, not that it is still queued.
                Assert.Equal((1, 0), (plain.preloadCount, boss.preloadCount));
            }
            finally
            {
                SpawnPrewarm.WarmBossesEntry.Value = true;
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void SkipLongFramesWaitsForAShortFrame()
        {
            var plain = Master("Wisp");
            var stage = Stage(plain);
            try
            {
                SpawnPrewarm.SkipLongFramesEntry.Value = true;
                // The first frame starts the stage and queues the master.
                PluginHost.Frames(1);
                // Three frames given 0.05 as their length are long frames, and nothing is warmed
                // during them.
                PluginHost.Frames(3, 0.05f);
                Assert.Equal(0, plain.preloadCount);
                // The next frame, at the host's default length, warms the master.
                PluginHost.Frames(1);
                Assert.Equal(1, plain.preloadCount);
            }
            finally
            {
                SpawnPrewarm.SkipLongFramesEntry.Value = false;
                Object.DestroyImmediate(stage);
            }
        }

        static CharacterMaster[] Catalog(params string[] names)
        {
            var masters = names.Select(n => Master(n)).ToArray();
            // Replacing masterPrefabs makes MasterIndex i refer to names[i], which is what Indices
            // hands to the preload message.
            MasterCatalog.masterPrefabs = masters.Select(m => m.gameObject).ToArray();
            return masters;
        }

        static MasterCatalog.MasterIndex[] Indices(int count) =>
            Enumerable.Range(0, count).Select(i => new MasterCatalog.MasterIndex(i)).ToArray();

        [Fact]
        public void NetworkMasterPreloadIsWarmedInSlicesInsteadOfAtOnce()
        {
            var stage = Stage();
            var masters = Catalog("Imp", "Jellyfish");
            var pace = WarmPaceSettings.Entry.Value;
            try
            {
                WarmPaceSettings.Entry.Value = WarmPace.Lazy;
                NetworkPreloadManager.HandleMasterPreloadMessage(Indices(2));
                NetworkPreloadManager.PreloadRequestedMastersCache();
                // The game's own preload was skipped and its list emptied.
                Assert.All(masters, m => Assert.Equal(0, m.preloadCount));
                // A second call finds the list already empty and warms nothing more.
                NetworkPreloadManager.PreloadRequestedMastersCache();
                PluginHost.Frames(1);
                // At Lazy the taken masters are warmed one per frame: one after the first frame,
                // both after the second.
                Assert.Equal(1, masters.Sum(m => m.preloadCount));
                PluginHost.Frames(1);
                Assert.All(masters, m => Assert.Equal(1, m.preloadCount));
            }
            finally
            {
                WarmPaceSettings.Entry.Value = pace;
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void NetworkMasterListDuringLoadingIsQueuedAndCarriedIntoTheStage()
        {
            var masters = Catalog("Parent", "Bison");
            SceneManager.LoadScene("bazaar");
            try
            {
                // While a scene counts as loading, the network list is held: three frames pass
                // without a warm.
                NetworkManager.IsSceneLoadingAsynchronously = true;
                NetworkPreloadManager.HandleMasterPreloadMessage(Indices(2));
                PluginHost.Frames(3);
                Assert.All(masters, m => Assert.Equal(0, m.preloadCount));
                SceneManager.LoadScene("goolake");
                NetworkManager.IsSceneLoadingAsynchronously = false;
                // Once the new stage is loaded and loading has ended, the held list is warmed
                // there within four frames.
                PluginHost.Frames(4);
                Assert.All(masters, m => Assert.Equal(1, m.preloadCount));

                // Asked for again while the next stage loads, masters warmed here are warmed there too.
                NetworkManager.IsSceneLoadingAsynchronously = true;
                NetworkPreloadManager.HandleMasterPreloadMessage(Indices(2));
                SceneManager.LoadScene("frozenwall");
                NetworkManager.IsSceneLoadingAsynchronously = false;
                PluginHost.Frames(4);
                // Each master reaches 2, one warm for each stage that asked for it rather than one
                // in total.
                Assert.All(masters, m => Assert.Equal(2, m.preloadCount));
            }
            finally
            {
                NetworkManager.IsSceneLoadingAsynchronously = false;
            }
        }

        [Fact]
        public void MasterListedByStageAndNetworkIsWarmedOnce()
        {
            var masters = Catalog("Mushrum");
            var stage = Stage(masters[0]);
            try
            {
                PluginHost.Frames(1);
                NetworkPreloadManager.HandleMasterPreloadMessage(Indices(1));
                // The stage queued Mushrum on its first frame; the network list names the same
                // index twice more in that stage, yet the master is warmed only once.
                NetworkPreloadManager.PreloadRequestedMastersCache();
                PluginHost.Frames(3);
                NetworkPreloadManager.HandleMasterPreloadMessage(Indices(1));
                NetworkPreloadManager.PreloadRequestedMastersCache();
                PluginHost.Frames(3);
                Assert.Equal(1, masters[0].preloadCount);
            }
            finally
            {
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void PrewarmOffQueuesNothingAndLeavesNetworkPreloadToTheGame()
        {
            var plain = Master("Scavenger");
            var stage = Stage(plain);
            var masters = Catalog("Grovetender");
            try
            {
                SpawnPrewarm.EnableEntry.Value = false;
                // With prewarm off, the stage's Scavenger is never queued across these frames.
                PluginHost.Frames(3);
                NetworkPreloadManager.HandleMasterPreloadMessage(Indices(1));
                NetworkPreloadManager.PreloadRequestedMastersCache();
                // The game's own PreloadRequestedMastersCache warms Grovetender at once, while
                // Scavenger stays at zero.
                Assert.Equal((0, 1), (plain.preloadCount, masters[0].preloadCount));
            }
            finally
            {
                SpawnPrewarm.EnableEntry.Value = true;
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void DestroyedQueuedMasterCountsMissingAndOthersWarm()
        {
            var gone = Master("Hermit");
            var plain = Master("Larva");
            var stage = Stage(gone, plain);
            try
            {
                SpawnPrewarm.ShowStatusEntry.Value = true;
                PluginHost.Frames(1);
                // The master is destroyed after it was queued but before it could be warmed.
                Object.DestroyImmediate(gone.gameObject);
                // Forty frames leave time for the whole queue to drain.
                PluginHost.Frames(40);
                Assert.Equal(1, plain.preloadCount);
                // GUI.Drawn records the overlay text; the destroyed master counts as missing,
                // neither warmed nor left.
                Assert.Contains(GUI.Drawn, d => d.Text.Contains("warmed 1  left 0  missing 1"));
            }
            finally
            {
                SpawnPrewarm.ShowStatusEntry.Value = false;
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void MobStatusIsDrawnAndLoggedOnceASecond()
        {
            var stage = Stage(Master("Golem"), Master("Titan", champion: true));
            int logged = LogCount("Mobs on  warmed");
            try
            {
                SpawnPrewarm.ShowStatusEntry.Value = true;
                SpawnPrewarm.LogStatusEntry.Value = true;
                // The first frame draws the overlay and writes the first status log line.
                PluginHost.Frames(1);
                // The overlay's second line reports one stage-listed master and one boss, each
                // with one added to the queue.
                Assert.Contains(GUI.Drawn, d => d.Text.StartsWith("Mobs on") && d.Text.Contains("\nStage list 1 added 1  bosses 1 added 1"));
                Assert.Equal(logged + 1, LogCount("Mobs on  warmed"));
                PluginHost.Frames(50);
                // Fifty more frames write no new line; after fifteen more a second one appears, so
                // it lands between the 52nd and 66th frame.
                Assert.Equal(logged + 1, LogCount("Mobs on  warmed"));
                PluginHost.Frames(15);
                Assert.Equal(logged + 2, LogCount("Mobs on  warmed"));
                // Log lines keep the status on a single line; only the drawn overlay carries the
                // second line.
                Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, line => line.Contains("Mobs on") && line.Contains('\n'));
            }
            finally
            {
                SpawnPrewarm.ShowStatusEntry.Value = false;
                SpawnPrewarm.LogStatusEntry.Value = false;
                Object.DestroyImmediate(stage);
            }
        }

        /// <summary>
        /// Builds a player master with a NetworkUser, sets whether it is the local player and
        /// whether the server is active, respawns it through the stage and returns the summed
        /// timers of its Immune buffs, so 0 means no immunity. NetworkServer.active is left as set
        /// here, and the caller restores it.
        /// </summary>
        static float Immunity(RoR2.Stage stage, bool localPlayer, bool server)
        {
            var master = Master("Player");
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUser =
                new GameObject("User").AddComponent<NetworkUser>();
            master.playerCharacterMasterController.networkUser.isLocalPlayer = localPlayer;
            NetworkServer.active = server;
            stage.RespawnCharacter(master);
            var buffs = master.GetBody().timedBuffs;
            return buffs.Where(b => b.buffDef == RoR2Content.Buffs.Immune).Sum(b => b.timer);
        }

        [Fact]
        public void LateSpawnImmunityOnlyForRemotePlayersOnTheHost()
        {
            var stage = Stage();
            var respawn = stage.GetComponent<RoR2.Stage>();
            bool server = NetworkServer.active;
            try
            {
                SpawnPrewarm.LateSpawnImmunityEntry.Value = true;
                // Only a remote player respawned on the host gets immunity, 5 seconds of it.
                Assert.Equal(5f, Immunity(respawn, localPlayer: false, server: true));
                Assert.Equal(0f, Immunity(respawn, localPlayer: true, server: true));
                Assert.Equal(0f, Immunity(respawn, localPlayer: false, server: false));
                SpawnPrewarm.LateSpawnImmunityEntry.Value = false;
                // With the setting off, even that case gets none.
                Assert.Equal(0f, Immunity(respawn, localPlayer: false, server: true));
            }
            finally
            {
                SpawnPrewarm.LateSpawnImmunityEntry.Value = false;
                NetworkServer.active = server;
                Object.DestroyImmediate(stage);
            }
        }

        [Fact]
        public void SpawnsProfileSetsItsEntriesPerPreset()
        {
            PluginHost.Start();
            var profile = SpawnPrewarm.Profile;
            try
            {
                SpawnPrewarm.EnableEntry.Value = false;
                SpawnPrewarm.WarmBossesEntry.Value = false;
                // Values that match no preset leave the profile at Custom.
                Assert.Equal(SettingsProfiles.Profile.Custom, profile.Value);
                profile.Value = SettingsProfiles.Profile.Potato;
                // Potato turns prewarm and boss warming on and long-frame skipping off.
                Assert.Equal((true, true, false), (SpawnPrewarm.EnableEntry.Value, SpawnPrewarm.WarmBossesEntry.Value, SpawnPrewarm.SkipLongFramesEntry.Value));
                profile.Value = SettingsProfiles.Profile.Lossless;
                // Lossless and Performance differ in long-frame skipping: on for the first, off
                // for the second.
                Assert.True(SpawnPrewarm.SkipLongFramesEntry.Value);
                profile.Value = SettingsProfiles.Profile.Performance;
                Assert.False(SpawnPrewarm.SkipLongFramesEntry.Value);
                // Status, logging and immunity stay out of the profile.
                SpawnPrewarm.ShowStatusEntry.Value = true;
                // Had the edit touched a profile entry and left the preset, the profile would read
                // Custom here.
                Assert.Equal(SettingsProfiles.Profile.Performance, profile.Value);
            }
            finally
            {
                SpawnPrewarm.ShowStatusEntry.Value = false;
                SpawnPrewarm.EnableEntry.Value = true;
                SpawnPrewarm.WarmBossesEntry.Value = true;
                SpawnPrewarm.SkipLongFramesEntry.Value = false;
            }
        }
    }
}
