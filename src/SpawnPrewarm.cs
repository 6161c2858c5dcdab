/*
 * Spreads the preloading of character masters over many frames instead of doing it in one burst.
 * Masters come from the stage's monster selection when a stage starts, and from the game's network
 * master preload list, which a Harmony prefix intercepts. Each queued master has its skin and
 * elite-display addressable references requested ahead through AssetLoadAhead. Update then warms
 * up to a per-frame budget of masters whose assets have settled, calling PreloadAssets and pinning
 * elite display prefabs. All queue state is static and is reset on single-mode scene loads, except
 * for masters requested while loading, which are carried into the new scene. A status line for the
 * GUI and log and a late-spawn immunity patch share the same config section.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ROR_O
{
    internal sealed class SpawnPrewarm : MonoBehaviour
    {
        /// <summary>
        /// Outside loading, and only when Skip Long Frames is on, a frame whose unscaled delta
        /// exceeds 33 ms does no warming and is counted in longSkips.
        /// </summary>
        private const float HitchFrameSeconds = 0.033f;
        /// <summary>
        /// Ordered work list: entries before cursor have been handled, and entries from cursor on
        /// are still waiting. Masters that are not ready are moved to the end.
        /// </summary>
        private static readonly List<CharacterMaster> pending = new List<CharacterMaster>();
        /// <summary>
        /// Holds the masters in pending that are not yet warmed, so that Enqueue rejects
        /// duplicates. WarmOne removes each master it takes.
        /// </summary>
        private static readonly HashSet<CharacterMaster> queued = new HashSet<CharacterMaster>();
        /// <summary>
        /// Masters already warmed in this scene, so a later request for the same master is ignored
        /// until ResetQueue runs.
        /// </summary>
        private static readonly HashSet<CharacterMaster> done = new HashSet<CharacterMaster>();
        /// <summary>
        /// Masters requested by the network preload while a scene is loading. They are the only
        /// entries OnSceneLoaded re-queues after its reset.
        /// </summary>
        private static readonly HashSet<CharacterMaster> incomingMasters = new HashSet<CharacterMaster>();
        /// <summary>
        /// Runtime keys of elite display prefabs already pinned. ResetQueue leaves this set alone;
        /// it is cleared only when a scene loads with no run, so pins last across the stages of one
        /// run.
        /// </summary>
        private static readonly HashSet<string> eliteDisplayPins = new HashSet<string>();
        private static readonly StringBuilder statusBuilder = new StringBuilder(256);
        /// <summary>
        /// Instance ID mapped to the frame the master was queued in. Update will not warm a master
        /// in that same frame, which gives its load-ahead requests at least one frame to start.
        /// </summary>
        private static readonly Dictionary<int, int> assetKickFrame = new Dictionary<int, int>();
        private static ConfigEntry<bool> enable;
        private static ConfigEntry<bool> warmBosses;
        private static ConfigEntry<bool> skipLongFrames;
        private static ConfigEntry<bool> showStatus;
        private static ConfigEntry<bool> logStatus;
        private static ConfigEntry<bool> lateSpawnImmunity;
        private static float nextLogTime;
        private static float lastStatusRefresh;
        private static string lastName = "";
        private static string statusText = "Mob status is not ready yet.";

        // How long a respawned remote player cannot be hurt.
        private const float LateSpawnImmunitySeconds = 5f;

        internal static ConfigEntry<SettingsProfiles.Profile> Profile { get; private set; }
        internal static ConfigEntry<bool> EnableEntry { get { return enable; } }
        internal static ConfigEntry<bool> WarmBossesEntry { get { return warmBosses; } }
        internal static ConfigEntry<bool> SkipLongFramesEntry { get { return skipLongFrames; } }
        internal static ConfigEntry<bool> ShowStatusEntry { get { return showStatus; } }
        internal static ConfigEntry<bool> LogStatusEntry { get { return logStatus; } }
        internal static ConfigEntry<bool> LateSpawnImmunityEntry { get { return lateSpawnImmunity; } }

        /// <summary>
        /// Reads as true before Bind has run, because the entry is still null then.
        /// </summary>
        private static bool Enabled { get { return enable?.Value ?? true; } }

        /// <summary>
        /// Creates the config entries; until this runs, every entry is null and each reader falls
        /// back to its default. Only the enable, boss and long-frame options are registered with
        /// the profile set opened by Begin and closed by End.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            enable = config.Bind("Spawns", "Prewarm Stage Spawns", true, OptionCopy.SpawnPrewarm);
            warmBosses = config.Bind("Spawns", "Warm Stage Bosses", true, OptionCopy.WarmBosses);
            skipLongFrames = config.Bind("Spawns", "Skip Long Frames", false, OptionCopy.SkipLongFrames);
            showStatus = config.Bind("Spawns", "Show Mob Status", false, OptionCopy.MobStatus);
            logStatus = config.Bind("Spawns", "Log Mob Status", false, OptionCopy.MobLog);
            lateSpawnImmunity = config.Bind("Spawns", "Late Spawn Immunity", false, OptionCopy.LateImmunity);
            Profile = SettingsProfiles.Begin(config, "Spawns", OptionCopy.SpawnProfile);
            SettingsProfiles.Add(enable, true, true, true);
            SettingsProfiles.Add(warmBosses, true, true, true);
            SettingsProfiles.Add(skipLongFrames, true, false, false);
            SettingsProfiles.End();
        }

        /// <summary>
        /// Newlines in the status text become spaces so the three status lines fit on one log line.
        /// </summary>
        private static void LogStatus()
        {
            RefreshStatus();
            RORO.GlobalLogger?.LogInfo(statusText.Replace('\n', ' '));
        }

        /// <summary>
        /// Returns false for a destroyed master, one already warmed in this scene, or one already
        /// queued. For example, a master listed by both the stage and the network path is queued
        /// and counted only by whichever path reaches it first. On success its assets are requested
        /// and the current frame is recorded.
        /// </summary>
        private static bool Enqueue(CharacterMaster master)
        {
            if (!master || done.Contains(master) || !queued.Add(master)) return false;
            pending.Add(master);
            EnqueueMasterAssets(master);
            assetKickFrame[master.GetInstanceID()] = Time.frameCount;
            return true;
        }

        private void OnEnable()
        {
            Stage.onStageStartGlobal += OnStageStart;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        /// <summary>
        /// Unsubscribes from all three events, empties the queue and drops every load-ahead claim,
        /// so a disabled behaviour keeps nothing alive.
        /// </summary>
        private void OnDisable()
        {
            Stage.onStageStartGlobal -= OnStageStart;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            ResetQueue();
            AssetLoadAhead.ReleaseAll();
        }

        private static void OnRunDestroy(Run run)
        {
            // A finished run carries no claim on anything it prefetched.
            AssetLoadAhead.ReleaseAll();
        }

        /// <summary>
        /// Additive loads leave the queue as it is. Only a single-mode load starts a new scene's
        /// bookkeeping.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single) return;
            // Outside a run the elite display pins belong to nothing.
            if (!Run.instance) eliteDisplayPins.Clear();
            if (incomingMasters.Count == 0)
            {
                ResetQueue();
                return;
            }
            // Masters requested during the load are carried over into the new scene.
            var incoming = new List<CharacterMaster>(incomingMasters);
            // The copy must be taken first because ResetQueue empties incomingMasters and done. A
            // master warmed in the old scene is therefore queued and warmed again here, and its
            // assets are requested again.
            ResetQueue();
            foreach (var master in incoming) Enqueue(master);
        }

        /// <summary>
        /// Zeroes every counter and timing and empties all queue collections. It does not touch
        /// eliteDisplayPins or AssetLoadAhead claims.
        /// </summary>
        private static void ResetQueue()
        {
            pending.Clear();
            queued.Clear();
            done.Clear();
            incomingMasters.Clear();
            assetKickFrame.Clear();
            cursor = 0;
            warmedSinceLog = 0;
            stageListed = stageQueued = 0;
            bossesListed = bossesQueued = 0;
            networkListed = networkQueued = 0;
            warmed = eliteDisplays = missing = longSkips = 0;
            sceneHold = false;
            lastMs = maxMs = totalMs = 0f;
            lastName = "";
        }

        private void OnStageStart(Stage stage)
        {
            if (!Enabled || stage == null) return;
            // Runs once per stage start and adds the stage's monster cards to whatever the network
            // path has already queued.
            CollectSelectedMasters();
        }

        private static int cursor;
        private static int warmedSinceLog;
        private static int stageListed;
        private static int stageQueued;
        private static int bossesListed;
        private static int bossesQueued;
        private static int networkListed;
        private static int networkQueued;
        private static int warmed;
        private static int eliteDisplays;
        private static int missing;
        private static int longSkips;
        private static bool sceneHold;
        private static float lastMs;
        private static float maxMs;
        private static float totalMs;
        private static GUIStyle statusStyle;

        /// <summary>
        /// Each frame the status is logged if due, waiting masters are probed and warmed up to the
        /// budget, the load-ahead pump runs and progress is published. Once nothing is left, the
        /// finished list is dropped.
        /// </summary>
        private void Update()
        {
            MaybeLogStatus();
            if (!Enabled || LoadingPhase.IsStartupSplash(SceneManager.GetActiveScene().name))
            {
                sceneHold = false;
                return;
            }
            var loading = LoadingPhase.IsLoading;
            // Used only for the status text: it is true while loading with work still waiting.
            sceneHold = loading && cursor < pending.Count;
            // The skip returns before the pump and the progress update as well, so a run of slow
            // frames stalls all three.
            if (!loading && (skipLongFrames?.Value ?? false) && Time.unscaledDeltaTime > HitchFrameSeconds)
            {
                longSkips++;
                return;
            }
            var budget = WarmPaceSettings.MastersPerFrame;
            long frameStart = Stopwatch.GetTimestamp();
            var attempted = 0;
            // While loading, no master is warmed; attempted stays 0 and only the pump and progress
            // run.
            if (!loading)
            {
                // Probe a full lap instead of the frame budget: one master still
                // loading must not keep every other master waiting behind it.
                int probes = 0, remaining = pending.Count - cursor;
                while (attempted < budget && probes < remaining && cursor < pending.Count)
                {
                    var master = pending[cursor];
                    probes++;
                    // A destroyed entry is stepped over and counted as missing without using up
                    // the budget.
                    if (!master) { cursor++; missing++; continue; }
                    // A master queued this frame or with assets still loading goes to the back.
                    var id = master.GetInstanceID();
                    // && binds tighter than ||, so the test is: queued this frame, or assets not
                    // ready. The readiness check also re-requests any reference that has not
                    // settled.
                    if (assetKickFrame.TryGetValue(id, out var kicked) && kicked == Time.frameCount || !MasterAssetsReady(master))
                    {
                        // Removing at cursor shifts the next entry into that slot, so cursor
                        // already points at the next candidate.
                        pending.RemoveAt(cursor);
                        pending.Add(master);
                        continue;
                    }
                    // WarmOne takes pending[cursor], which is this same master, and advances
                    // cursor.
                    WarmOne();
                    attempted++;
                }
            }
            AssetLoadAhead.Pump(frameStart, attempted);
            PublishProgress();
            // Drained only after loading ends and cursor has reached the end. done keeps its
            // entries, so these masters are not queued again in this scene.
            if (loading || cursor < pending.Count) return;
            pending.Clear();
            cursor = 0;
            if (warmedSinceLog > 0)
                RORO.GlobalLogger?.LogInfo($"Stage spawn prewarm finished: {warmedSinceLog} masters.");
            warmedSinceLog = 0;
        }

        /// <summary>
        /// Logs at most once per second of unscaled time. Resetting nextLogTime to 0 while logging
        /// is off makes the first frame after it is turned on log at once.
        /// </summary>
        private static void MaybeLogStatus()
        {
            if (logStatus?.Value != true)
            {
                nextLogTime = 0f;
                return;
            }
            var now = Time.unscaledTime;
            if (nextLogTime != 0f && now < nextLogTime) return;
            nextLogTime = now + 1f;
            LogStatus();
        }

        private void OnGUI()
        {
            if (showStatus?.Value != true) return;
            var now = Time.unscaledTime;
            // The status string is rebuilt at most every half second, while OnGUI may run several
            // times per frame.
            if (now - lastStatusRefresh >= 0.5f)
            {
                lastStatusRefresh = now;
                RefreshStatus();
            }
            // The style is built lazily here because GUI.skin can only be read inside OnGUI.
            if (statusStyle == null)
            {
                statusStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = false };
                statusStyle.normal.textColor = Color.white;
            }
            // Placed below the loading progress block, and moved down 110 pixels more when the
            // effect status overlay is shown.
            var y = 16f + LoadingProgressView.BlockHeight;
            if (EffectRuntime.ShowStatusEntry?.Value ?? false) y += 110f;
            GUI.Label(new Rect(16f, y, 760f, 160f), statusText, statusStyle);
        }

        private static void WarmOne()
        {
            // The cursor advances before the null check, so a destroyed entry is consumed rather
            // than retried.
            var master = pending[cursor]; cursor++;
            queued.Remove(master);
            if (!master) { missing++; return; }
            long start = Stopwatch.GetTimestamp();
            // The master is marked done and its kick frame dropped before PreloadAssets, so any
            // later Enqueue of the same master is refused.
            done.Add(master);
            assetKickFrame.Remove(master.GetInstanceID());
            master.PreloadAssets();
            long afterPreload = Stopwatch.GetTimestamp();
            PinEliteDisplays(master);
            // The load-ahead claims taken when the master was queued are no longer needed.
            ReleaseMasterAssets(master);
            long end = Stopwatch.GetTimestamp();
            if (HitchProbes.Armed)
            {
                // Preload time and pinning-plus-release time are recorded as separate hitch
                // probes.
                HitchProbes.Add(HitchProbes.Id.Prewarm, afterPreload - start);
                HitchProbes.Add(HitchProbes.Id.ElitePin, end - afterPreload);
            }
            // Converts timestamp ticks to milliseconds. For example, 250,000 ticks at a frequency
            // of 10,000,000 is 25 ms.
            var ms = (float)((end - start) * 1000.0 / Stopwatch.Frequency);
            lastMs = ms;
            totalMs += ms;
            if (ms > maxMs) maxMs = ms;
            lastName = master.name;
            warmed++;
            warmedSinceLog++;
        }

        // Reports the queue to the loading view; nothing is published before
        // anything has been queued.
        private static void PublishProgress()
        {
            // Clamped so that a cursor past the end gives 0 rather than a negative count.
            var left = pending.Count > cursor ? pending.Count - cursor : 0;
            var total = warmed + left;
            if (total <= 0) return;
            // The fourth argument is true while work remains. The elite display line reuses the
            // same master counts and appears only after a pin has succeeded.
            LoadingProgress.Set("Mobs", warmed, total, left > 0);
            if (eliteDisplays > 0)
                LoadingProgress.Set("Elite displays", warmed, total, left > 0);
        }

        // Every skin asset and elite display a master's body points at is asked
        // for ahead of time, checked before warming and released afterwards.
        private enum AssetVisit { Enqueue, Release, Ready }

        private static void EnqueueMasterAssets(CharacterMaster master)
        {
            VisitMasterAssets(master, AssetVisit.Enqueue);
        }

        private static void ReleaseMasterAssets(CharacterMaster master)
        {
            VisitMasterAssets(master, AssetVisit.Release);
        }

        private static bool MasterAssetsReady(CharacterMaster master)
        {
            return VisitMasterAssets(master, AssetVisit.Ready);
        }

        /// <summary>
        /// One walk serves all three modes. Enqueue and Release always return true. In Ready mode,
        /// ready only turns false and the walk never stops early, so every unsettled reference is
        /// re-requested, not only the first. A body with no model has nothing to wait for.
        /// </summary>
        private static bool VisitMasterAssets(CharacterMaster master, AssetVisit visit)
        {
            var prefab = master.bodyPrefab;
            if (!prefab || !prefab.TryGetComponent<ModelLocator>(out var locator) ||
                locator == null || !locator.modelTransform) return true;
            var ready = true;
            if (locator.modelTransform.TryGetComponent<ModelSkinController>(out var skinController) && skinController != null)
            {
                if (!VisitReference(skinController.animatorControllerRef, visit)) ready = false;
                if (!VisitReference(skinController.avatarRef, visit)) ready = false;
                var skinList = skinController.skins;
                if (skinList != null)
                {
                    foreach (var skin in skinList)
                    {
                        var runtime = skin ? skin.runtimeSkin : null;
                        if (runtime == null) continue;
                        foreach (var swap in runtime.meshReplacementTemplates)
                            if (!VisitReference(swap.meshReference, visit)) ready = false;
                        foreach (var info in runtime.rendererInfoTemplates)
                            if (!VisitReference(info.materialReference, visit)) ready = false;
                        foreach (var ghost in runtime.ghostReplacementTemplates)
                            if (!VisitReference(ghost.ghostReference, visit)) ready = false;
                        foreach (var activation in runtime.gameObjectActivationTemplates)
                            if (!VisitReference(activation.prefabReference, visit)) ready = false;
                    }
                }
            }
            if (!VisitEliteDisplays(master, visit)) ready = false;
            return ready;
        }

        /// <summary>
        /// A null reference or an invalid runtime key counts as ready. Outside Release, an already
        /// loaded reference is neither requested nor waited on. In Ready mode, an unsettled address
        /// is requested again and makes the master not ready.
        /// </summary>
        private static bool VisitReference<T>(AssetOrDirectReference<T> reference, AssetVisit visit) where T : UnityEngine.Object
        {
            if (reference == null) return true;
            var address = reference.address;
            if (address == null || !address.RuntimeKeyIsValid()) return true;
            if (visit != AssetVisit.Release && reference.IsLoaded()) return true;
            if (visit == AssetVisit.Release) { AssetLoadAhead.Release(address); return true; }
            if (visit == AssetVisit.Enqueue) { AssetLoadAhead.Enqueue(address); return true; }
            if (!AssetLoadAhead.IsSettled(address)) { AssetLoadAhead.Enqueue(address); return false; }
            return true;
        }

        /// <summary>
        /// Walks the follower prefab addresses that the body's display rules give to each available
        /// elite equipment. Unlike VisitReference, there is no loaded check here, so every valid
        /// address is requested, released or waited on. It returns true while the elite catalog is
        /// not yet available.
        /// </summary>
        private static bool VisitEliteDisplays(CharacterMaster master, AssetVisit visit)
        {
            if (!EliteCatalog.availability.available) return true;
            var prefab = master.bodyPrefab;
            if (!prefab || !prefab.TryGetComponent<ModelLocator>(out var locator) ||
                locator == null || !locator.modelTransform) return true;
            if (!locator.modelTransform.TryGetComponent<CharacterModel>(out var model) ||
                model == null || !model.itemDisplayRuleSet) return true;
            var ready = true;
            var rules = model.itemDisplayRuleSet;
            for (int e = 0; e < EliteCatalog.eliteList.Count; e++)
            {
                var elite = EliteCatalog.GetEliteDef(EliteCatalog.eliteList[e]);
                if (elite == null || !elite.eliteEquipmentDef || !elite.IsAvailable()) continue;
                var group = rules.GetEquipmentDisplayRuleGroup(elite.eliteEquipmentDef.equipmentIndex);
                if (group.rules == null) continue;
                for (int r = 0; r < group.rules.Length; r++)
                {
                    var follower = group.rules[r].followerPrefabAddress;
                    if (follower == null || !follower.RuntimeKeyIsValid()) continue;
                    if (visit == AssetVisit.Release) AssetLoadAhead.Release(follower);
                    else if (visit == AssetVisit.Enqueue) AssetLoadAhead.Enqueue(follower);
                    else if (!AssetLoadAhead.IsSettled(follower)) { AssetLoadAhead.Enqueue(follower); ready = false; }
                }
            }
            return ready;
        }

        /// <summary>
        /// Uses the same walk over elite display rules as VisitEliteDisplays, but pins each
        /// follower prefab through EffectPools so the prefab stays loaded after warming.
        /// </summary>
        private static void PinEliteDisplays(CharacterMaster master)
        {
            if (!EliteCatalog.availability.available) return;
            var prefab = master.bodyPrefab;
            if (!prefab || !prefab.TryGetComponent<ModelLocator>(out var locator) ||
                locator == null || !locator.modelTransform) return;
            if (!locator.modelTransform.TryGetComponent<CharacterModel>(out var model) ||
                model == null || !model.itemDisplayRuleSet) return;
            var rules = model.itemDisplayRuleSet;
            foreach (var index in EliteCatalog.eliteList)
            {
                var elite = EliteCatalog.GetEliteDef(index);
                if (elite == null || !elite.eliteEquipmentDef || !elite.IsAvailable()) continue;
                var group = rules.GetEquipmentDisplayRuleGroup(elite.eliteEquipmentDef.equipmentIndex);
                if (group.rules == null) continue;
                for (int r = 0; r < group.rules.Length; r++)
                {
                    var follower = group.rules[r].followerPrefabAddress;
                    if (follower == null || !follower.RuntimeKeyIsValid()) continue;
                    var key = follower.RuntimeKey.ToString();
                    // The key is added before pinning so that masters sharing a display pin it
                    // only once. An invalid pin handle removes the key again, so a later master
                    // retries it.
                    if (!eliteDisplayPins.Add(key)) continue;
                    // A typed GameObject reference is built from the same GUID because PinAddress
                    // takes that type.
                    var typed = new AssetReferenceT<GameObject>(follower.AssetGUID);
                    if (EffectPools.PinAddress(typed).IsValid()) eliteDisplays++;
                    else eliteDisplayPins.Remove(key);
                }
            }
        }

        /// <summary>
        /// Every card with a master prefab counts as listed, even when Enqueue refuses it.
        /// Champions are counted in both stageListed and bossesListed.
        /// </summary>
        private static void CollectSelectedMasters()
        {
            var stageInfo = ClassicStageInfo.instance;
            var selection = stageInfo ? stageInfo.monsterSelection : null;
            if (selection == null) return;
            // With Warm Stage Bosses off, champions are still counted as listed but are never
            // queued.
            var wantChampions = warmBosses?.Value ?? true;
            var count = selection.Count;
            for (int i = 0; i < count; i++)
            {
                var cardRef = selection.choices[i].value;
                var spawnCard = cardRef != null ? cardRef.GetSpawnCard() : null;
                var prefab = spawnCard != null ? spawnCard.prefab : null;
                if (prefab == null || !prefab.TryGetComponent<CharacterMaster>(out var master) || master == null) continue;
                stageListed++;
                if (IsChampion(master)) { bossesListed++; if (wantChampions && Enqueue(master)) bossesQueued++; }
                else if (Enqueue(master)) stageQueued++;
            }
        }

        /// <summary>
        /// Returns false when the master has no body prefab or the prefab has no CharacterBody.
        /// </summary>
        private static bool IsChampion(CharacterMaster master)
        {
            var prefab = master.bodyPrefab;
            return prefab && prefab.TryGetComponent<CharacterBody>(out var body) && body.isChampion;
        }

        // GUI gets a formatted string only at this throttled refresh; the
        // builder avoids a format allocation then too.
        private static void RefreshStatus()
        {
            var queuedLeft = pending.Count > cursor ? pending.Count - cursor : 0;
            // Boss cards are removed from the stage count; for example, 12 listed with 2 bosses
            // shows 10. The count is clamped at 0.
            var stageOnly = stageListed - bossesListed;
            if (stageOnly < 0) stageOnly = 0;
            statusBuilder.Clear();
            statusBuilder.Append(Enabled ? "Mobs on" : "Mobs off");
            statusBuilder.Append("  warmed ").Append(warmed);
            statusBuilder.Append("  left ").Append(queuedLeft);
            statusBuilder.Append("  missing ").Append(missing);
            statusBuilder.Append("\nStage list ").Append(stageOnly).Append(" added ").Append(stageQueued);
            statusBuilder.Append("  bosses ").Append(bossesListed).Append(" added ").Append(bossesQueued);
            statusBuilder.Append("  elite displays pinned ").Append(eliteDisplays);
            statusBuilder.Append("  network list ").Append(networkListed).Append(" added ").Append(networkQueued);
            statusBuilder.Append("\nPace ").Append(WarmPaceSettings.Current);
            statusBuilder.Append("  per frame ").Append(WarmPaceSettings.MastersPerFrame);
            statusBuilder.Append("  skip long ").Append(skipLongFrames?.Value ?? false ? "on" : "off");
            statusBuilder.Append("  long skips ").Append(longSkips);
            if (sceneHold) statusBuilder.Append("  scene loading");
            statusBuilder.Append("\nLast ");
            statusBuilder.Append(lastName.Length == 0 ? "none" : lastName);
            statusBuilder.Append(' ');
            AppendTenths(statusBuilder, lastMs);
            statusBuilder.Append(" ms  max ");
            AppendTenths(statusBuilder, maxMs);
            statusBuilder.Append("  avg ");
            AppendTenths(statusBuilder, warmed > 0 ? totalMs / warmed : 0f);
            // The next entry can already be destroyed, so its name is shown only while it still
            // exists.
            if (queuedLeft > 0 && pending[cursor])
                statusBuilder.Append("  next ").Append(pending[cursor].name);
            statusText = statusBuilder.ToString();
        }

        // StringBuilder has no float append; tenths are exact and free.
        private static void AppendTenths(StringBuilder builder, float value)
        {
            // Rounds to the nearest tenth and clamps negatives to 0. For example, 12.34 gives 123,
            // shown as 12.3, and 0.96 gives 10, shown as 1.0.
            var tenths = (int)(value * 10f + 0.5f);
            if (tenths < 0) tenths = 0;
            builder.Append(tenths / 10).Append('.').Append(tenths % 10);
        }

        /// <summary>
        /// Replaces the game's one-frame preload of requested masters with entries in this queue.
        /// </summary>
        [HarmonyPatch(typeof(NetworkPreloadManager), "PreloadRequestedMastersCache")]
        private static class SliceNetworkMasterPreload
        {
            private static HashSet<MasterCatalog.MasterIndex> requestedMasters;
            private static bool missingFieldLogged;

            /// <summary>
            /// Returning false skips the game's method. It returns true when prewarm is off or the
            /// game's list cannot be found, so the game then preloads in one frame. The game's own
            /// set is emptied once its indices are queued.
            /// </summary>
            private static bool Prefix()
            {
                if (!Enabled) return true;
                var requested = RequestedMasters();
                if (requested == null) return true;
                // The requested masters are queued and warmed over later frames
                // instead of all at once.
                foreach (var index in requested)
                {
                    // Every requested index is counted, including ones with no master prefab.
                    networkListed++;
                    var prefab = MasterCatalog.GetMasterPrefab(index);
                    if (prefab && prefab.TryGetComponent<CharacterMaster>(out var master))
                    {
                        if (Enqueue(master)) networkQueued++;
                        // Only masters asked for while loading survive the reset on scene load,
                        // including ones this scene already queued or warmed.
                        if (LoadingPhase.IsLoading) incomingMasters.Add(master);
                    }
                }
                requested.Clear();
                return false;
            }

            /// <summary>
            /// Reads the game's static set by reflection once and caches the set itself. A missing
            /// field is warned about only once, but the lookup is retried on each call because
            /// nothing is cached.
            /// </summary>
            private static HashSet<MasterCatalog.MasterIndex> RequestedMasters()
            {
                if (requestedMasters != null) return requestedMasters;
                var field = AccessTools.Field(typeof(NetworkPreloadManager), "requestedMasterPreloadsCache");
                if (field == null)
                {
                    if (!missingFieldLogged)
                    {
                        missingFieldLogged = true;
                        RORO.GlobalLogger?.LogWarning("Stage spawn prewarm could not find the game's master preload list. The game will preload those masters in one frame.");
                    }
                    return null;
                }
                requestedMasters = (HashSet<MasterCatalog.MasterIndex>)field.GetValue(null);
                return requestedMasters;
            }
        }

        // While a scene is loading, the master list received from the server
        // is queued right away instead of after the stage loads.
        [HarmonyPatch(typeof(NetworkPreloadManager), "HandleMasterPreloadMessage")]
        private static class UseLoadingWindowForMasterList
        {
            private static MethodInfo preloadMethod;
            private static bool missingMethodLogged;

            /// <summary>
            /// Runs after the game handles the server's master list. During loading it invokes the
            /// preload method at once, and the prefix above turns that call into queue entries that
            /// survive the scene reset. The method is resolved once and cached.
            /// </summary>
            private static void Postfix()
            {
                if (!Enabled || !LoadingPhase.IsLoading) return;
                if (preloadMethod == null)
                {
                    preloadMethod = AccessTools.Method(
                        typeof(NetworkPreloadManager),
                        "PreloadRequestedMastersCache");
                    if (preloadMethod == null)
                    {
                        if (!missingMethodLogged)
                        {
                            missingMethodLogged = true;
                            RORO.GlobalLogger?.LogWarning("Stage spawn prewarm could not start the master preload during loading; it will run after the stage loads.");
                        }
                        return;
                    }
                }
                preloadMethod.Invoke(null, null);
            }
        }

        // Gives a respawned remote player a short Immune buff.
        [HarmonyPatch(typeof(Stage), "RespawnCharacter")]
        private static class GrantLateSpawnImmunity
        {
            /// <summary>
            /// Applies only on the server, with the option on, to a master owned by a network user
            /// that is not the local player. The timestamp stays 0 when hitch probes are not armed.
            /// </summary>
            private static void Postfix(CharacterMaster characterMaster)
            {
                if (lateSpawnImmunity?.Value != true || !NetworkServer.active || !characterMaster) return;
                var controller = characterMaster.playerCharacterMasterController;
                if (!controller || !controller.networkUser || controller.networkUser.isLocalPlayer) return;
                var body = characterMaster.GetBody();
                if (!body) return;
                long start = HitchProbes.Armed ? Stopwatch.GetTimestamp() : 0L;
                body.AddTimedBuff(RoR2Content.Buffs.Immune, LateSpawnImmunitySeconds);
                HitchProbes.Note(HitchProbes.Id.SpawnImmunity, start);
            }
        }
    }
}
