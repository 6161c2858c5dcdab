/*
 * Runs three background jobs for effect prefabs from shared static state, with the single enabled
 * instance driving them from Unity's frame callbacks. The first job keeps effect prefabs loaded,
 * in catalog order. The second pre-builds pooled copies up to the highest number of simultaneous
 * checkouts seen this run. The third optionally renders each pooled prefab once on a hidden camera
 * so its shader programs load early. EnsureCatalog sizes the per-effect arrays; Update then
 * advances pinCursor, then shaderCursor, then drains warmQueue, which NoteEffectSpawned fills
 * whenever a checkout count reaches a new high. Slow frames and expensive steps push all three
 * jobs back through warmNotBefore, and LateUpdate separately stops secondary particles and lights
 * of distant or off-screen effects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace ROR_O
{
    /// <summary>Effect prefab warmup, shader compile isolation, peak pooling and distance culling.</summary>
    internal sealed class EffectRuntime : MonoBehaviour
    {
        /// <summary>
        /// Checked-out warm copies are placed here before they go back to the pool, far below any
        /// playable area.
        /// </summary>
        private static readonly Vector3 Park = new Vector3(0f, -5000f, 0f);
        /// <summary>
        /// The warm root sits here, and the hidden camera sits 8 units behind it looking along +z,
        /// so copies built at this point fall inside its 0.01 to 80 clip range.
        /// </summary>
        private static readonly Vector3 WarmSpot = new Vector3(0f, -8000f, 0f);
        /// <summary>
        /// Shared by RefreshStatus and RefreshShaderStatus; each clears it before writing and
        /// copies the result to its own string.
        /// </summary>
        private static readonly StringBuilder statusBuilder = new StringBuilder(384);
        /// <summary>
        /// A 12-unit cube around an effect's position; the effect counts as on screen when any part
        /// of this box meets the camera frustum.
        /// </summary>
        private static readonly Vector3 CullBoxSize = new Vector3(12f, 12f, 12f);
        /// <summary>
        /// Reused plane buffer, filled at most once per cull pass and only when some effect needs
        /// the off-screen test.
        /// </summary>
        private static readonly Plane[] Frustum = new Plane[6];
        /// <summary>
        /// Cull state per live effect. Consider creates entries, NoteEffectDisabled removes them
        /// one by one, and OnSceneUnloaded clears them all.
        /// </summary>
        private static readonly Dictionary<VFXAttributes, EffectCullState> gates = new Dictionary<VFXAttributes, EffectCullState>();
        /// <summary>
        /// Effect indices waiting for TryWarm; queued[] mirrors membership so an index is never in
        /// the queue twice.
        /// </summary>
        private static readonly Queue<int> warmQueue = new Queue<int>();
        /// <summary>
        /// Copies checked out during one TryWarm batch, kept out of the pool until ReturnHeld gives
        /// them back.
        /// </summary>
        private static readonly List<EffectManagerHelper> heldHelpers = new List<EffectManagerHelper>(4);
        /// <summary>
        /// Load handle per effect index; the default value is invalid, which marks a load that
        /// never started or was released.
        /// </summary>
        private static AsyncOperationHandle<GameObject>[] handles = Array.Empty<AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// True where this class started the load itself during loading and so must release it in
        /// ReleaseDirectPins; false for handles obtained from EffectPools.PinAddress.
        /// </summary>
        private static bool[] directPins = Array.Empty<bool>();
        /// <summary>
        /// Cached address per index, so Pin can start again without the catalog lookup and
        /// HoldPrefab can take an extra load of the same asset.
        /// </summary>
        private static AssetReferenceT<GameObject>[] addresses = Array.Empty<AssetReferenceT<GameObject>>();
        /// <summary>
        /// Resolved prefab per index, filled from a completed handle or a direct reference; a
        /// single-mode scene load clears it.
        /// </summary>
        private static GameObject[] prefabs = Array.Empty<GameObject>();
        /// <summary>
        /// Copy count already warmed per index. A byte is enough because PeakTarget never exceeds
        /// 20.
        /// </summary>
        private static byte[] warmed = Array.Empty<byte>();
        /// <summary>
        /// Marks an index that pinning and warming skip until the next single-mode scene load or
        /// catalog resize: no def, no reference, no pool, or a failed batch.
        /// </summary>
        private static bool[] settled = Array.Empty<bool>();
        /// <summary>
        /// Highest checkout count seen per index during the current run; this drives PeakTarget.
        /// </summary>
        private static int[] peakInUse = Array.Empty<int>();
        /// <summary>
        /// Queue membership flag for each index, set by EnqueueWarm and cleared when Update
        /// dequeues the index.
        /// </summary>
        private static bool[] queued = Array.Empty<bool>();

        // Shader programs are loaded lazily, the first time a copy of a prefab renders.
        // Warmup renders each prefab's distinct shaders on a hidden camera, outside the frame the game renders.
        private const int WarmLayer = 31;   // Drawn only by the hidden warm camera.
        /// <summary>
        /// Distinct shaders already seen by the hidden render. A destroyed entry means the shader
        /// was unloaded, and WarmShaderStep then restarts the whole pass.
        /// </summary>
        private static readonly List<Shader> pinnedShaders = new List<Shader>();
        /// <summary>
        /// Extra addressable loads taken on prefabs that brought a new shader, so the asset stays
        /// loaded while the hold lasts.
        /// </summary>
        private static readonly List<AsyncOperationHandle<GameObject>> shaderHolds = new List<AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Strong references to directly referenced prefabs held for the same reason, since these
        /// have no address to load again.
        /// </summary>
        private static readonly List<GameObject> shaderHoldPrefabs = new List<GameObject>();
        /// <summary>
        /// Per-index flag so HoldPrefab takes at most one hold per prefab.
        /// </summary>
        private static bool[] shaderHeld = Array.Empty<bool>();
        /// <summary>
        /// Most recent slow renders, newest first, capped at six entries by PushTraceLine.
        /// </summary>
        private static readonly List<string> shaderTraceLines = new List<string>(6);
        /// <summary>
        /// Materials drawn explicitly on the warm quad because their own renderer would not draw
        /// them this frame; CollectForceDraws rebuilds the list for each prefab.
        /// </summary>
        private static readonly List<Material> drawMaterials = new List<Material>(8);
        private static string shaderStatusText = "Shader compile status is not ready yet.";
        private static float lastShaderStatusRefresh;
        /// <summary>
        /// Next catalog index WarmShaderStep will examine. It waits rather than overtaking
        /// pinCursor for loads that have not started.
        /// </summary>
        private static int shaderCursor;
        /// <summary>
        /// Number of warmCamera.Render calls made, shown in the shader status.
        /// </summary>
        private static int shaderWarmCalls;
        /// <summary>
        /// Renders that took at least 1000 microseconds.
        /// </summary>
        private static int shaderSlowRenders;
        /// <summary>
        /// Total microseconds spent inside warmCamera.Render.
        /// </summary>
        private static long shaderWarmMicroseconds;

        /// <summary>
        /// The enabled instance. EnsureRig parents the rig under its transform and refuses to build
        /// while it is null.
        /// </summary>
        private static EffectRuntime runtime;
        /// <summary>
        /// Parent of warm copies. It stays inactive except during one render, so copies
        /// instantiated under it do not wake up until their scripts are disabled.
        /// </summary>
        private static Transform warmRoot;
        /// <summary>
        /// Disabled camera that draws only the warm layer and renders only when called explicitly.
        /// </summary>
        private static Camera warmCamera;
        /// <summary>
        /// Tiny render target for the warm camera; nothing in this class reads its pixels.
        /// </summary>
        private static RenderTexture warmTarget;
        /// <summary>
        /// Unit quad used to draw force-draw materials.
        /// </summary>
        private static Mesh warmMesh;

        private static string statusText = "Effect status is not ready yet.";
        /// <summary>
        /// Number of gates whose secondaries are stopped. Every decrement stops at zero, and
        /// ResumeAll and OnSceneUnloaded reset it.
        /// </summary>
        private static int culledEffects;
        /// <summary>
        /// Frame counter for LateUpdate; a cull pass runs when it is a multiple of the cull
        /// interval.
        /// </summary>
        private static int frame;
        /// <summary>
        /// Next index to pass to Pin. Every lower index has been settled, resolved or given a
        /// handle, unless OnRunDestroy rewound the cursor.
        /// </summary>
        private static int pinCursor;
        /// <summary>
        /// Time of the last successful TryWarm, used to keep warm batches at least 0.5 seconds
        /// apart on busy frames.
        /// </summary>
        private static float lastWarmTime;
        /// <summary>
        /// Back-off deadline. Outside loading, any frame before this time is treated like a hitch
        /// frame.
        /// </summary>
        private static float warmNotBefore;
        /// <summary>
        /// Whether Frustum holds planes for the current cull pass.
        /// </summary>
        private static bool frustumReady;
        /// <summary>
        /// Ensures the failure warning in StartPin is logged only once.
        /// </summary>
        private static bool directPinFailed;
        /// <summary>
        /// Unscaled time of the last single-mode scene load; the 15-second post-spawn window counts
        /// from here.
        /// </summary>
        private static float sceneReadyTime;
        /// <summary>
        /// Camera.main cached for culling, fetched again after scene unload or when the cached
        /// camera is destroyed.
        /// </summary>
        private static Camera gameplayCamera;
        /// <summary>
        /// Remembers that culling ran, so that turning it off or leaving the run triggers one
        /// ResumeAll.
        /// </summary>
        private static bool cullWasEnabled;
        /// <summary>
        /// The run whose peaks peakInUse describes; a different Run.instance clears them.
        /// </summary>
        private static Run observedRun;
        /// <summary>
        /// Indices whose warmed count went from zero to non-zero since the last reset.
        /// </summary>
        private static int warmedPrefabs;
        /// <summary>
        /// Total pool growth caused by warm batches since the last reset.
        /// </summary>
        private static int instancesBuilt;
        private static float lastStatusRefresh;
        private static GUIStyle statusStyle;
        private static GUIStyle shaderStyle;
        /// <summary>
        /// Height of the shader status label; internal so other overlays can lay themselves out
        /// around it.
        /// </summary>
        internal const float ShaderStatusBlockHeight = 250f;

        internal static ConfigEntry<SettingsProfiles.Profile> Profile { get; private set; }
        internal static ConfigEntry<bool> WarmEffectsEntry => warmEffects;
        internal static ConfigEntry<bool> KeepPoolsEntry => keepPools;
        internal static ConfigEntry<bool> KeepCopiesActiveEntry => keepCopiesActive;
        internal static ConfigEntry<int> ActiveParkLimitEntry => activeParkLimit;
        internal static ConfigEntry<bool> WarmFullPeakEntry => warmFullPeak;
        internal static ConfigEntry<bool> WarmShadersEntry => warmShaders;
        internal static ConfigEntry<int> WarmPeakCopiesEntry => warmPeakCopies;
        internal static ConfigEntry<bool> CullSecondaryEntry => cullSecondary;
        internal static ConfigEntry<float> CullDistanceEntry => cullDistance;
        internal static ConfigEntry<bool> CullOffScreenEntry => cullOffScreen;
        internal static ConfigEntry<int> CullIntervalEntry => cullInterval;
        internal static ConfigEntry<bool> ShowStatusEntry => showStatus;
        internal static ConfigEntry<bool> ShowShaderStatusEntry => showShaderStatus;
        /// <summary>
        /// False before Bind has run, as are the other value accessors that fall back the same way.
        /// </summary>
        internal static bool ShowShaderStatus => showShaderStatus?.Value ?? false;
        internal static ConfigEntry<bool> LogStatusEntry => logStatus;

        internal static bool KeepPools => keepPools?.Value ?? false;
        internal static bool KeepCopiesActive => keepCopiesActive?.Value ?? false;
        /// <summary>
        /// Clamps the configured value to 0..192 and uses 96 before Bind: 500 gives 192 and -3
        /// gives 0.
        /// </summary>
        internal static int ActiveParkLimit => activeParkLimit == null ? 96 : Clamp(activeParkLimit.Value, 0, 192);

        // Hidden effect warmup runs on calm frames only.
        private const float CalmFrameSeconds = 0.012f;
        /// <summary>
        /// A frame longer than 33 ms outside loading counts as a hitch, and pinning, shader
        /// rendering and warming all skip it.
        /// </summary>
        private const float HitchFrameSeconds = 0.033f;
        /// <summary>
        /// Minimum gap between warm batches while the game is busy or the frame is not calm.
        /// </summary>
        private const float BusyWarmIntervalSeconds = 0.5f;
        /// <summary>
        /// A step costing more than 3 ms sets warmNotBefore to cost × 0.008 seconds, capped at one
        /// second: 50 ms gives 0.4 s and 200 ms gives 1 s.
        /// </summary>
        private const float ExpensiveWarmMs = 3f;

        private static ConfigEntry<bool> warmEffects;
        private static ConfigEntry<bool> keepPools;
        private static ConfigEntry<bool> keepCopiesActive;
        private static ConfigEntry<int> activeParkLimit;
        private static ConfigEntry<bool> warmFullPeak;
        private static ConfigEntry<bool> warmShaders;
        private static ConfigEntry<int> warmPeakCopies;
        private static ConfigEntry<bool> cullSecondary;
        private static ConfigEntry<float> cullDistance;
        private static ConfigEntry<bool> cullOffScreen;
        private static ConfigEntry<int> cullInterval;
        private static ConfigEntry<bool> showStatus;
        private static ConfigEntry<bool> showShaderStatus;
        private static ConfigEntry<bool> logStatus;
        /// <summary>
        /// Zero means the next MaybeLogStatus call logs at once.
        /// </summary>
        private static float nextLogTime;

        /// <summary>
        /// Binds every entry with its default, then registers three profile values per entry
        /// between SettingsProfiles.Begin and End. The Bind defaults can differ from every profile
        /// value; warmEffects, for example, defaults to false while all three of its profile values
        /// are true.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            warmEffects = config.Bind("Effects", "Warm Effect Prefabs", false, OptionCopy.EffectWarm);
            keepPools = config.Bind("Effects", "Keep Effect Pools", false, OptionCopy.KeepPools);
            keepCopiesActive = config.Bind("Effects", "Keep Effect Copies Active", false, OptionCopy.KeepCopiesActive);
            activeParkLimit = config.Bind("Effects", "Active Parked Copies", 96, OptionCopy.ParkLimit);
            warmFullPeak = config.Bind("Effects", "Warm Full Observed Peak", false, OptionCopy.WarmFullPeak);
            warmShaders = config.Bind("Effects", "Warm Effect Shaders", false, OptionCopy.WarmShaders);
            warmPeakCopies = config.Bind("Effects", "Warm Peak Copies", 4, OptionCopy.WarmPeakCopies);
            cullSecondary = config.Bind("Effects", "Cull Secondary Effects", true, OptionCopy.CullSecondary);
            cullDistance = config.Bind("Effects", "Cull Distance", 55f, OptionCopy.CullDistance);
            cullOffScreen = config.Bind("Effects", "Cull Off Screen", true, OptionCopy.CullOffScreen);
            cullInterval = config.Bind("Effects", "Cull Interval", 4, OptionCopy.CullInterval);
            showStatus = config.Bind("Effects", "Show Effect Status", false, OptionCopy.EffectStatus);
            showShaderStatus = config.Bind("Effects", "Show Shader Compile", false, OptionCopy.ShaderStatus);
            logStatus = config.Bind("Effects", "Log Effect Status", false, OptionCopy.EffectLog);

            Profile = SettingsProfiles.Begin(config, "Effects", OptionCopy.EffectProfile);
            SettingsProfiles.Add(warmEffects, true, true, true);
            SettingsProfiles.Add(keepPools, true, true, true);
            SettingsProfiles.Add(keepCopiesActive, true, true, true);
            SettingsProfiles.Add(activeParkLimit, 96, 96, 96);
            SettingsProfiles.Add(warmFullPeak, false, false, false);
            SettingsProfiles.Add(warmShaders, false, false, false);
            SettingsProfiles.Add(warmPeakCopies, 2, 4, 6);
            SettingsProfiles.Add(cullSecondary, false, true, true);
            SettingsProfiles.Add(cullDistance, 80f, 55f, 28f);
            SettingsProfiles.Add(cullOffScreen, false, true, true);
            SettingsProfiles.Add(cullInterval, 8, 4, 2);
            SettingsProfiles.End();
        }

        /// <summary>
        /// Refreshes the status text and logs it as one line, with newlines replaced by spaces.
        /// </summary>
        private static void LogStatus()
        {
            RefreshStatus();
            RORO.GlobalLogger?.LogInfo(statusText.Replace('\n', ' '));
        }

        /// <summary>Releases a disabled secondary effect's light state without changing it elsewhere.</summary>
        internal static void NoteEffectDisabled(VFXAttributes attributes)
        {
            // The gate is removed whether or not the effect was culled, so a reused effect starts
            // with fresh state. Only lights are restored here; stopped particle systems are not
            // played again.
            if (!attributes || !gates.TryGetValue(attributes, out EffectCullState gate) || gate == null)
            {
                return;
            }

            gates.Remove(attributes);
            if (!gate.secondaryStopped)
            {
                return;
            }

            RestoreLights(attributes.optionalLights, gate);
            gate.secondaryStopped = false;
            if (culledEffects > 0)
            {
                culledEffects--;
            }
        }

        /// <summary>
        /// Ignored when warming is off or the index lies outside the arrays, which includes every
        /// index before EnsureCatalog has sized them. The time goes to HitchProbes, with 0 as the
        /// start when probes are not armed.
        /// </summary>
        internal static void NoteEffectSpawned(EffectIndex effectIndex)
        {
            int index = (int)effectIndex;
            if (warmEffects?.Value != true || index < 0 || index >= peakInUse.Length)
            {
                return;
            }

            long started = HitchProbes.Armed ? Stopwatch.GetTimestamp() : 0L;
            try
            {
                NoteSpawn(index);
            }
            finally
            {
                HitchProbes.Note(HitchProbes.Id.EffectPeak, started);
            }
        }

        /// <summary>
        /// Resolves the prefab lazily from a completed handle, then compares the pool's current
        /// checkout count with the recorded peak. Only a new high is stored and queued: with peak
        /// 2, a count of 3 stores 3 and queues the index, and a later 3 does nothing.
        /// </summary>
        private static void NoteSpawn(int index)
        {
            GameObject prefab = prefabs[index];
            if (!prefab)
            {
                AsyncOperationHandle<GameObject> handle = handles[index];
                if (!handle.IsValid() || !handle.IsDone)
                {
                    return;
                }

                prefab = handle.Result;
                if (!prefab)
                {
                    return;
                }

                prefabs[index] = prefab;
            }

            // Pool counts are read for the catalog's prefab when it has one, and otherwise for the
            // loaded prefab.
            GameObject poolPrefab = prefab;
            EffectDef def = EffectCatalog.GetEffectDef((EffectIndex)index);
            if (def != null && def.prefab)
            {
                poolPrefab = def.prefab;
            }

            EffectPools.NotePrefabSpawn(poolPrefab);
            int checkedOut = EffectPools.CheckoutCount(poolPrefab);
            if (checkedOut <= peakInUse[index])
            {
                return;
            }

            peakInUse[index] = checkedOut;
            EnqueueWarm(index);
        }

        /// <summary>
        /// Adds an index once; invalid indices and indices already queued are ignored.
        /// </summary>
        private static void EnqueueWarm(int index)
        {
            if (index < 0 || index >= queued.Length || queued[index])
            {
                return;
            }

            queued[index] = true;
            warmQueue.Enqueue(index);
        }

        /// <summary>
        /// Registers the instance used by EnsureRig and subscribes to scene and run events.
        /// OnDisable undoes each subscription.
        /// </summary>
        private void OnEnable()
        {
            runtime = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        /// <summary>
        /// Besides unsubscribing, releases the loads this class started itself and every shader
        /// hold, which also destroys the warm rig.
        /// </summary>
        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            if (runtime == this)
            {
                runtime = null;
            }

            ReleaseDirectPins();
            ReleaseShaderHolds();
        }

        /// <summary>
        /// A single-mode load resets per-scene progress. Prefabs are cleared so they are resolved
        /// again from their handles, and settled is cleared so skipped indices are tried again.
        /// pinCursor restarts at 0, and Pin returns at once for indices that still have a valid
        /// handle. Peaks survive, and every index with a peak above zero is queued again.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single)
            {
                return; // Additive loads keep the current warmup state.
            }

            EffectPools.ResetParkedActive();
            pinCursor = 0;
            warmedPrefabs = 0;
            instancesBuilt = 0;
            warmNotBefore = 0f;
            sceneReadyTime = Time.unscaledTime;
            Array.Clear(warmed, 0, warmed.Length);
            Array.Clear(settled, 0, settled.Length);
            Array.Clear(prefabs, 0, prefabs.Length);
            warmQueue.Clear();
            Array.Clear(queued, 0, queued.Length);
            for (int i = 0; i < peakInUse.Length; i++)
            {
                if (peakInUse[i] > 0)
                {
                    EnqueueWarm(i);
                }
            }
        }

        /// <summary>
        /// Cull state belongs to effects of the unloaded scene, so it is dropped without playing
        /// anything back, and the next pass looks up Camera.main again.
        /// </summary>
        private static void OnSceneUnloaded(Scene scene)
        {
            gates.Clear();
            culledEffects = 0;
            cullWasEnabled = false;
            gameplayCamera = null;
        }

        /// <summary>
        /// Per frame, in order: optional logging, gating checks, catalog sizing, a pin step, a
        /// shader step, and then, only outside loading and inside a run, a drain of the warm queue.
        /// </summary>
        private void Update()
        {
            MaybeLogStatus();
            if (warmEffects?.Value != true
                || !EffectCatalog.availability.available
                || EffectManager.DisableAllEffectSpawning)
            {
                return;
            }

            if (LoadingPhase.BlocksWarmup(SceneManager.GetActiveScene().name))
            {
                return;
            }

            int count = EnsureCatalog();
            if (count == 0)
            {
                return;
            }

            bool loading = LoadingPhase.IsLoading;
            float frameDelta = Time.unscaledDeltaTime;
            // Never true while loading, so loading ignores both frame time and back-off. Outside
            // loading, a 40 ms frame or any frame before warmNotBefore skips all three jobs.
            bool hitchFrame = !loading && (frameDelta > HitchFrameSeconds || Time.unscaledTime < warmNotBefore);
            if (!hitchFrame && pinCursor < count)
            {
                // Pins up to the per-frame budget. The loop also stops on a failed Pin, leaving
                // the cursor in place for a retry next frame. While loading it stops when
                // LoadingPhase reports the budget spent; otherwise it stops once the elapsed time
                // passes 3 ms.
                int pinBudget = WarmPaceSettings.EffectLoadsPerFrame;
                int pinsThisFrame = 0;
                long pinClockStarted = Stopwatch.GetTimestamp();
                while (pinsThisFrame < pinBudget && pinCursor < count)
                {
                    if (!Pin(pinCursor))
                    {
                        break;
                    }

                    pinCursor++;
                    pinsThisFrame++;
                    if (loading)
                    {
                        if (LoadingPhase.BudgetExpired(pinClockStarted, pinsThisFrame))
                        {
                            break;
                        }

                        continue;
                    }

                    // Elapsed time since the loop started, covering every pin made so far this
                    // frame rather than just the last one.
                    float cost = (float)((Stopwatch.GetTimestamp() - pinClockStarted) * 1000.0 / Stopwatch.Frequency);
                    if (cost > ExpensiveWarmMs)
                    {
                        float backoff = cost * 0.008f; // Back off in proportion to the spike, at most one second.
                        warmNotBefore = Time.unscaledTime + (backoff > 1f ? 1f : backoff);
                        break;
                    }
                }

                HitchProbes.Note(HitchProbes.Id.EffectPin, pinClockStarted);
            }

            // Reports pin progress; the entry stays active while indices remain.
            LoadingProgress.Set("Effect prefabs", pinCursor, count, pinCursor < count);

            // Shader rendering runs during loading, or on frames that are not hitch frames, and
            // only while shaderCursor has indices left.
            if (warmShaders?.Value == true && shaderCursor < count
                && (loading || !hitchFrame))
            {
                WarmShaderStep(count, loading);
            }

            // Building pool copies waits until loading ends.
            if (loading)
            {
                return;
            }

            Run activeRun = Run.instance;
            if (!activeRun)
            {
                return;
            }

            // A new run forgets peaks, warm counts and the queue, so targets are learned again
            // from what this run spawns.
            if (!ReferenceEquals(observedRun, activeRun))
            {
                observedRun = activeRun;
                // New run: peaks are learned again from scratch.
                Array.Clear(peakInUse, 0, peakInUse.Length);
                Array.Clear(warmed, 0, warmed.Length);
                warmQueue.Clear();
                Array.Clear(queued, 0, queued.Length);
            }

            // Nothing queued: the copy progress entry is published as finished.
            int pending = warmQueue.Count;
            if (pending == 0)
            {
                PublishCopyProgress(0);
                return;
            }

            // Within 15 seconds of a single-mode scene load, warm batches may run on calm frames
            // even while gameplay is active.
            bool postSpawnBurst = Time.unscaledTime - sceneReadyTime < 15f;
            if (hitchFrame)
            {
                PublishCopyProgress(pending);
                return;
            }

            // More than one character body alive counts as active gameplay.
            bool gameplayActive = RoR2.CharacterBody.readOnlyInstancesList.Count > 1;
            bool calmFrame = frameDelta <= CalmFrameSeconds;
            // Within 0.5 s of the last successful warm, the frame is skipped if it is not calm, or
            // if the burst window is over and gameplay is active. At 10 ms, 0.2 s after a warm and
            // 20 s into the scene with five bodies, the frame is skipped; the same frame 5 s into
            // the scene proceeds.
            if (Time.unscaledTime - lastWarmTime < BusyWarmIntervalSeconds
                && ((!postSpawnBurst && gameplayActive)
                    || !calmFrame))
            {
                PublishCopyProgress(pending);
                return; // Busy warm frames stay sparse; on a calm idle frame the backlog drains immediately.
            }

            // Examines at most the entries present at the start, so an index queued again in this
            // loop waits for a later frame. Only successful TryWarm calls count against the
            // budget.
            int budget = WarmPaceSettings.EffectWarmsPerFrame;
            int builtThisFrame = 0;
            int toExamine = pending;
            long warmStarted = Stopwatch.GetTimestamp();
            int dequeuedThisFrame = 0;
            while (toExamine-- > 0 && warmQueue.Count > 0)
            {
                if (builtThisFrame >= budget)
                {
                    break;
                }

                int index = warmQueue.Dequeue();
                dequeuedThisFrame++;
                // Guards the index against the current array size before the flag is touched.
                if (index < queued.Length)
                {
                    queued[index] = false;
                    if (TryWarm(index))
                    {
                        builtThisFrame++;
                        lastWarmTime = Time.unscaledTime;
                    }
                    else if (!settled[index] && warmed[index] < PeakTarget(index))
                    {
                        EnqueueWarm(index);
                    }
                }
            }

            if (dequeuedThisFrame > 0)
            {
                HitchProbes.Note(HitchProbes.Id.EffectWarm, warmStarted);
            }

            PublishCopyProgress(warmQueue.Count);
        }

        /// <summary>
        /// Reports warmed prefabs out of warmed plus waiting. With 5 warmed and 3 waiting, it shows
        /// 5 of 8 as active.
        /// </summary>
        private static void PublishCopyProgress(int waiting)
        {
            int done = warmedPrefabs;
            int total = warmedPrefabs + waiting;
            if (done < 0)
            {
                done = 0;
            }

            LoadingProgress.Set("Effect copies", done, total, waiting > 0);
        }

        /// <summary>
        /// Logs at most once per second. Turning logging off resets the timer, so turning it back
        /// on logs on the next frame.
        /// </summary>
        private static void MaybeLogStatus()
        {
            if (logStatus?.Value != true)
            {
                nextLogTime = 0f;
                return;
            }

            float now = Time.unscaledTime;
            if (nextLogTime != 0f && now < nextLogTime)
            {
                return;
            }

            nextLogTime = now + 1f;
            LogStatus();
        }

        /// <summary>
        /// With no run or culling off, it resumes everything once and then idles. Otherwise a pass
        /// runs every cullInterval frames, clamped to 1..30: with 4, every fourth frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!RoR2.Run.instance || cullSecondary?.Value != true)
            {
                if (cullWasEnabled || culledEffects > 0)
                {
                    ResumeAll();
                    cullWasEnabled = false;
                }

                return;
            }

            cullWasEnabled = true;
            int interval = Clamp(cullInterval?.Value ?? 4, 1, 30);
            frame++;
            if (frame % interval != 0)
            {
                return;
            }

            if (!gameplayCamera)
            {
                gameplayCamera = Camera.main;
            }

            long cullStarted = HitchProbes.Armed ? Stopwatch.GetTimestamp() : 0L;
            Camera cam = gameplayCamera;
            if (!cam)
            {
                HitchProbes.Note(HitchProbes.Id.EffectCull, cullStarted);
                return;
            }

            // The distance has a floor of 5 units. With 55, effects stop beyond 55 units (squared
            // 3025) and resume only within 41.25 units (squared about 1701.6).
            float distance = Mathf.Max(5f, cullDistance?.Value ?? 55f);
            float stopSqr = distance * distance;
            float resumeDistance = distance * 0.75f;
            float resumeSqr = resumeDistance * resumeDistance; // Hysteresis: never oscillate at the threshold.
            // Falls back to false before Bind, although the bound default is true.
            bool testOffScreen = cullOffScreen?.Value ?? false;
            frustumReady = false; // Computed at most once per cull pass, and only if something survives the sphere test.
            Vector3 cameraPosition = cam.transform.position;
            ReadOnlyCollection<VFXAttributes> live = RoR2.VFXAttributes.readonlyVFXList;
            for (int i = 0; i < live.Count; i++)
            {
                VFXAttributes attributes = live[i];
                if (attributes)
                {
                    Consider(attributes, cameraPosition, stopSqr, resumeSqr, testOffScreen);
                }
            }

            HitchProbes.Note(HitchProbes.Id.EffectCull, cullStarted);
        }

        /// <summary>
        /// Each overlay refreshes its text at most twice a second. The shader block is drawn at the
        /// top right, 740 wide, and the effect block at the left, both below the loading progress
        /// block.
        /// </summary>
        private void OnGUI()
        {
            if (showShaderStatus?.Value == true)
            {
                if (Time.unscaledTime - lastShaderStatusRefresh >= 0.5f)
                {
                    lastShaderStatusRefresh = Time.unscaledTime;
                    RefreshShaderStatus();
                }

                shaderStyle ??= new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    wordWrap = true
                };
                shaderStyle.normal.textColor = Color.white;
                float width = 740f;
                GUI.Label(new Rect(Screen.width - width - 16f,
                    16f + LoadingProgressView.BlockHeight,
                    width,
                    ShaderStatusBlockHeight), shaderStatusText, shaderStyle);
            }

            if (showStatus?.Value != true)
            {
                return;
            }

            if (Time.unscaledTime - lastStatusRefresh >= 0.5f)
            {
                lastStatusRefresh = Time.unscaledTime;
                RefreshStatus();
            }

            statusStyle ??= new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                wordWrap = false
            };
            statusStyle.normal.textColor = Color.white;
            GUI.Label(
                new Rect(16f, 16f + LoadingProgressView.BlockHeight, 720f, 180f),
                statusText,
                statusStyle);
        }

        /// <summary>
        /// Resizes every per-index array when the catalog's effect count changes. It releases
        /// direct loads first, because the old handles are discarded, and restarts shader warmup.
        /// It returns the count; 0 makes Update stop.
        /// </summary>
        private static int EnsureCatalog()
        {
            int effectCount = EffectCatalog.effectCount;
            if (effectCount == handles.Length && effectCount == directPins.Length)
            {
                return effectCount;
            }

            ReleaseDirectPins();
            handles = new AsyncOperationHandle<GameObject>[effectCount];
            directPins = new bool[effectCount];
            addresses = new AssetReferenceT<GameObject>[effectCount];
            prefabs = new GameObject[effectCount];
            warmed = new byte[effectCount];
            settled = new bool[effectCount];
            peakInUse = new int[effectCount];
            queued = new bool[effectCount];
            warmQueue.Clear();
            pinCursor = 0;
            warmedPrefabs = 0;
            instancesBuilt = 0;
            ForgetShaderWarmup(true);
            shaderHeld = new bool[effectCount];
            return effectCount;
        }

        /// <summary>
        /// Returns false only when StartPin fails, so the cursor stays put and the index is tried
        /// again. An address with a valid runtime key starts a load; otherwise a direct reference
        /// becomes the prefab; otherwise the index is settled.
        /// </summary>
        private static bool Pin(int index)
        {
            if (settled[index] || prefabs[index] || handles[index].IsValid())
            {
                return true;
            }

            AssetReferenceT<GameObject> known = addresses[index];
            if (known != null)
            {
                return StartPin(index, known);
            }

            EffectDef def = EffectCatalog.GetEffectDef((EffectIndex)index);
            if (def == null)
            {
                settled[index] = true;
                return true;
            }

            AssetOrDirectReference<GameObject> reference = EffectPools.PrefabReference(def);
            if (reference == null)
            {
                settled[index] = true;
                return true;
            }

            AssetReferenceT<GameObject> address = reference.address;
            if (address != null && address.RuntimeKeyIsValid())
            {
                addresses[index] = address;
                return StartPin(index, address);
            }

            if (reference.directRef)
            {
                prefabs[index] = reference.directRef;
                return true;
            }

            settled[index] = true;
            return true;
        }

        /// <summary>
        /// Outside loading, the handle comes from EffectPools.PinAddress. During loading, the asset
        /// is loaded here and flagged in directPins, so this class releases it later. A load that
        /// fails to start, or throws, returns false, and only the first exception is logged.
        /// </summary>
        private static bool StartPin(int index, AssetReferenceT<GameObject> address)
        {
            if (!LoadingPhase.IsLoading)
            {
                handles[index] = EffectPools.PinAddress(address);
                return true;
            }

            try
            {
                AsyncOperationHandle<GameObject> loading = Addressables.LoadAssetAsync<GameObject>(address);
                if (!loading.IsValid())
                {
                    return false;
                }

                handles[index] = loading;
                directPins[index] = true;
                return true;
            }
            catch (Exception error)
            {
                if (!directPinFailed)
                {
                    directPinFailed = true;
                    RORO.GlobalLogger?.LogWarning($"Effect prefab load did not start: {error.Message}");
                }

                return false;
            }
        }

        /// <summary>
        /// Releases direct loads and moves pinCursor back to the lowest released index. With
        /// releases at 3, 7 and 9 and the cursor at 40, the cursor becomes 3, and Pin starts a new
        /// load only where no prefab or handle remains.
        /// </summary>
        private static void OnRunDestroy(Run run)
        {
            int lowestReleased = ReleaseDirectPins();
            if (lowestReleased >= 0 && lowestReleased < pinCursor)
            {
                pinCursor = lowestReleased;
            }
        }

        /// <summary>
        /// Releases each direct load, invalidates its handle slot, and returns the lowest index
        /// released, or -1 when there were none.
        /// </summary>
        private static int ReleaseDirectPins()
        {
            int lowest = -1;
            int count = Math.Min(directPins.Length, handles.Length);
            for (int i = 0; i < count; i++)
            {
                if (!directPins[i])
                {
                    continue;
                }

                directPins[i] = false;
                AsyncOperationHandle<GameObject> handle = handles[i];
                handles[i] = default;
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }

                if (lowest < 0)
                {
                    lowest = i;
                }
            }

            return lowest;
        }
        /// <summary>
        /// Restarts from scratch if any remembered shader has been destroyed. Non-pooled effects
        /// are skipped. An index with no handle waits if it has not yet been passed to Pin, and is
        /// skipped if it has. A handle still loading also waits. With rush set, the loop stops when
        /// LoadingPhase reports its budget spent; otherwise it stops after ShaderPrefabsPerFrame
        /// prefabs or after 3 ms.
        /// </summary>
        private static void WarmShaderStep(int count, bool rush)
        {
            if (ShadersWereEvicted())
            {
                ForgetShaderWarmup(true);
                shaderHeld = new bool[count];
            }

            long stepStarted = Stopwatch.GetTimestamp();
            int prefabsThisStep = 0;
            while (shaderCursor < count)
            {
                EffectDef def = EffectCatalog.GetEffectDef((EffectIndex)shaderCursor);
                if (def == null || !def.shouldPool)
                {
                    shaderCursor++; // One-shot effects are not pooled.
                    continue;
                }

                GameObject prefab = prefabs[shaderCursor];
                if (!prefab)
                {
                    AsyncOperationHandle<GameObject> handle = handles[shaderCursor];
                    if (!handle.IsValid())
                    {
                        // Not started yet: never race the pin cursor, or this loop and the pinner both call LoadAssetAsync.
                        if (shaderCursor >= pinCursor)
                        {
                            break;
                        }

                        shaderCursor++;
                        continue;
                    }

                    if (!handle.IsDone)
                    {
                        break;
                    }

                    prefab = handle.Result;
                    prefabs[shaderCursor] = prefab;
                }

                // The cursor moves on before rendering, so a prefab whose render fails is not
                // tried again in this pass.
                int warmedIndex = shaderCursor;
                shaderCursor++;
                prefabsThisStep++;
                if (prefab)
                {
                    RenderPrefabShaders(prefab, warmedIndex);
                }

                if (rush)
                {
                    if (LoadingPhase.BudgetExpired(stepStarted, prefabsThisStep))
                    {
                        break;
                    }

                    continue;
                }

                float cost = (float)((Stopwatch.GetTimestamp() - stepStarted)
                    * 1000.0 / Stopwatch.Frequency);
                if (prefabsThisStep >= WarmPaceSettings.ShaderPrefabsPerFrame
                    || cost > ExpensiveWarmMs)
                {
                    break;
                }
            }

            // Outside loading, an expensive step sets the same back-off that pinning uses.
            if (!rush)
            {
                float stepCost = (float)((Stopwatch.GetTimestamp() - stepStarted)
                    * 1000.0 / Stopwatch.Frequency);
                if (stepCost > ExpensiveWarmMs)
                {
                    float backoff = stepCost * 0.008f;
                    warmNotBefore = Time.unscaledTime + (backoff > 1f ? 1f : backoff);
                }
            }

            LoadingProgress.Set("Effect shaders", shaderCursor, count, shaderCursor < count);
        }

        /// <summary>
        /// Unity's null check is true for a destroyed Shader, so any unloaded shader is detected
        /// here.
        /// </summary>
        private static bool ShadersWereEvicted()
        {
            for (int i = 0; i < pinnedShaders.Count; i++)
            {
                if (!pinnedShaders[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resets every shader counter and list and the cursor. With releaseHolds it also drops the
        /// holds and the rig. Callers then allocate a new shaderHeld array of the right size.
        /// </summary>
        private static void ForgetShaderWarmup(bool releaseHolds)
        {
            if (releaseHolds)
            {
                ReleaseShaderHolds();
            }

            pinnedShaders.Clear();
            shaderTraceLines.Clear();
            drawMaterials.Clear();
            shaderCursor = 0;
            shaderWarmCalls = 0;
            shaderSlowRenders = 0;
            shaderWarmMicroseconds = 0;
        }

        /// <summary>
        /// Keeps a prefab that brought a new shader loaded. An addressable prefab gets one more
        /// load on its address, which is released in ReleaseShaderHolds; a directly referenced
        /// prefab is kept in a list. Each index is held at most once.
        /// </summary>
        private static void HoldPrefab(int index)
        {
            if (index < 0 || index >= shaderHeld.Length || shaderHeld[index])
            {
                return;
            }

            AssetReferenceT<GameObject> address = addresses[index];
            if (address != null && address.RuntimeKeyIsValid())
            {
                try
                {
                    AsyncOperationHandle<GameObject> loading = Addressables.LoadAssetAsync<GameObject>(address);
                    if (!loading.IsValid())
                    {
                        return;
                    }

                    shaderHolds.Add(loading);
                    shaderHeld[index] = true;
                    return;
                }
                catch (Exception error)
                {
                    RORO.GlobalLogger?.LogWarning($"Effect shader hold did not start: {error.Message}");
                    return;
                }
            }

            GameObject prefab = prefabs[index];
            if (!prefab)
            {
                return;
            }

            shaderHoldPrefabs.Add(prefab);
            shaderHeld[index] = true;
        }

        /// <summary>
        /// Releases every addressable hold and drops the direct references. It also destroys the
        /// rig, so the next render builds it again.
        /// </summary>
        private static void ReleaseShaderHolds()
        {
            for (int i = 0; i < shaderHolds.Count; i++)
            {
                AsyncOperationHandle<GameObject> handle = shaderHolds[i];
                if (handle.IsValid())
                {
                    Addressables.Release(handle);
                }
            }

            shaderHolds.Clear();
            shaderHoldPrefabs.Clear();
            if (shaderHeld.Length > 0)
            {
                Array.Clear(shaderHeld, 0, shaderHeld.Length);
            }

            ReleaseRig();
        }

        /// <summary>
        /// Newest line first. A seventh entry pushes out the oldest.
        /// </summary>
        private static void PushTraceLine(string line)
        {
            shaderTraceLines.Insert(0, line);
            if (shaderTraceLines.Count > 6)
            {
                shaderTraceLines.RemoveAt(6);
            }
        }

        /// <summary>
        /// Builds a copy under the inactive root, silences it, applies OmniEffect choices, moves it
        /// to the warm layer and matches the game camera's path. It then activates the root,
        /// enables renderers, advances particles and gathers force draws. The render is skipped
        /// when no material has a shader. Whatever happens, the finally block hides the root and
        /// destroys the copy.
        /// </summary>
        private static void RenderPrefabShaders(GameObject prefab, int index)
        {
            if (!EnsureRig() || warmRoot == null || warmCamera == null || warmMesh == null)
            {
                return;
            }

            GameObject copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(prefab, warmRoot);
                copy.name = prefab.name;
                SilenceWarmCopy(copy);
                ApplyOmni(copy);
                SetWarmLayer(copy.transform);
                MatchGameCamera();
                warmRoot.gameObject.SetActive(true);
                EnableVisibleRenderers(copy);
                SimulateParticles(copy);
                CollectForceDraws(copy);

                if (!NoteRenderedShaders(copy, index) && drawMaterials.Count == 0)
                {
                    return; // Nothing visible, and nothing that would draw without its own renderer enabled.
                }

                // DrawMesh with a camera argument queues the draw for warmCamera only, so these
                // draws take part in the Render call below.
                for (int i = 0; i < drawMaterials.Count; i++)
                {
                    Graphics.DrawMesh(warmMesh, WarmSpot, Quaternion.identity, drawMaterials[i], WarmLayer, warmCamera);
                }

                long renderStarted = Stopwatch.GetTimestamp();
                warmCamera.Render();
                // Render time in microseconds. Anything at or above 1000 counts as slow and adds a
                // trace line in milliseconds: 2340 becomes "2.3".
                int renderMicros = (int)((Stopwatch.GetTimestamp() - renderStarted) * 1000000L / Stopwatch.Frequency);
                shaderWarmCalls++;
                shaderWarmMicroseconds += renderMicros;
                if (renderMicros >= 1000)
                {
                    shaderSlowRenders++;
                    PushTraceLine(prefab.name + " " + (renderMicros / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " мс");
                }
            }
            catch (Exception error)
            {
                RORO.GlobalLogger?.LogWarning($"Effect shader render did not finish for {prefab.name}: {error.Message}");
            }
            finally
            {
                if (warmRoot != null)
                {
                    warmRoot.gameObject.SetActive(false);
                }

                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy);
                }
            }
        }

        /// <summary>
        /// Any missing piece, or a missing runtime, makes it destroy and rebuild the whole rig. The
        /// camera stays disabled, so it renders only on explicit Render calls.
        /// </summary>
        private static bool EnsureRig()
        {
            if (warmCamera != null && warmTarget != null && warmMesh != null && warmRoot != null && runtime != null)
            {
                return true;
            }

            ReleaseRig();
            if (runtime == null)
            {
                return false;
            }

            GameObject rootObject = new GameObject("roro-shader-warm");
            rootObject.transform.SetParent(runtime.transform, false);
            rootObject.transform.position = WarmSpot;
            rootObject.SetActive(false);
            warmRoot = rootObject.transform;

            GameObject cameraObject = new GameObject("roro-shader-warm-camera");
            cameraObject.transform.SetParent(runtime.transform, false);
            cameraObject.transform.position = WarmSpot + new Vector3(0f, 0f, -8f);
            cameraObject.transform.rotation = Quaternion.identity;
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            // An orthographic size of 40 gives an 80-unit tall view centred on WarmSpot, wide
            // enough for large effect prefabs.
            camera.cullingMask = 1 << WarmLayer; // This camera's bit and nothing else: the warm copy draws nowhere visible.
            camera.orthographic = true;
            camera.orthographicSize = 40f;
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = 80f;
            camera.depthTextureMode = DepthTextureMode.Depth;
            // A 4×4 colour target with a 16-bit depth buffer; the depth texture mode above makes
            // shaders that sample depth take part.
            warmTarget = new RenderTexture(4, 4, 16);
            camera.targetTexture = warmTarget;
            warmCamera = camera;

            // Unit quad centred on its origin, two triangles over four corners, with UVs spanning
            // 0..1.
            Mesh mesh = new Mesh { name = "roro-shader-warm-quad" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            };
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            };
            warmMesh = mesh;
            return true;
        }

        /// <summary>
        /// Destroy is deferred by Unity, but the fields are cleared at once, so EnsureRig sees them
        /// as missing and builds new objects.
        /// </summary>
        private static void ReleaseRig()
        {
            if (warmCamera != null)
            {
                UnityEngine.Object.Destroy(warmCamera.gameObject);
            }

            if (warmRoot != null)
            {
                UnityEngine.Object.Destroy(warmRoot.gameObject);
            }

            if (warmTarget != null)
            {
                UnityEngine.Object.Destroy(warmTarget);
            }

            if (warmMesh != null)
            {
                UnityEngine.Object.Destroy(warmMesh);
            }

            warmCamera = null;
            warmRoot = null;
            warmTarget = null;
            warmMesh = null;
        }

        /// <summary>
        /// Copies HDR and, only for deferred or forward paths, the rendering path of Camera.main.
        /// Other paths leave the warm camera as it was.
        /// </summary>
        private static void MatchGameCamera()
        {
            if (warmCamera == null)
            {
                return;
            }

            Camera game = Camera.main;
            if (!game)
            {
                return;
            }

            // Match the game camera's rendering path so the same shader variants are used.
            RenderingPath path = game.actualRenderingPath;
            if (path == RenderingPath.DeferredShading || path == RenderingPath.Forward)
            {
                warmCamera.renderingPath = path;
            }

            warmCamera.allowHDR = game.allowHDR;
        }

        /// <summary>
        /// Includes components on inactive children. Scripts, audio and lights are disabled before
        /// the root is activated, so none of them act on the copy.
        /// </summary>
        private static void SilenceWarmCopy(GameObject copy)
        {
            MonoBehaviour[] scripts = copy.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i])
                {
                    scripts[i].enabled = false;
                }
            }

            AudioSource[] audio = copy.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < audio.Length; i++)
            {
                if (audio[i])
                {
                    audio[i].playOnAwake = false; // A prefab authored with PlayOnAwake must not sound on the warm copy.
                    audio[i].enabled = false;
                }
            }

            Light[] lights = copy.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i])
                {
                    lights[i].enabled = false;
                }
            }
        }

        // Applies OmniEffect's radius-based element choice to the warm copy, so only the
        // particle systems and override materials the live copy would use get drawn.
        private static void ApplyOmni(GameObject copy)
        {
            // The OmniEffect's own x scale decides which element of each group applies. With
            // element radii 2, 5 and 10 and a scale of 4, the element with radius 5 is applied;
            // elements not chosen stay as authored.
            OmniEffect[] omnis = copy.GetComponentsInChildren<OmniEffect>(true);
            for (int oi = 0; oi < omnis.Length; oi++)
            {
                OmniEffect omni = omnis[oi];
                if (!omni)
                {
                    continue;
                }

                float scale = omni.transform.localScale.x;
                OmniEffect.OmniEffectGroup[] groups = omni.omniEffectGroups;
                if (groups == null)
                {
                    continue;
                }

                for (int gi = 0; gi < groups.Length; gi++)
                {
                    OmniEffect.OmniEffectElement[] elements = groups[gi].omniEffectElements;
                    if (elements == null)
                    {
                        continue;
                    }

                    for (int ei = 0; ei < elements.Length; ei++)
                    {
                        OmniEffect.OmniEffectElement element = elements[ei];
                        if (element == null || element.maximumValidRadius < scale)
                        {
                            continue;
                        }

                        ApplyOmniElement(element);
                        break; // The first element with maximumValidRadius >= scale wins.
                    }
                }
            }
        }

        /// <summary>
        /// Puts the override material on the element's particle renderer, if there is one, and
        /// activates the system only when the element emits particles.
        /// </summary>
        private static void ApplyOmniElement(OmniEffect.OmniEffectElement element)
        {
            ParticleSystem particleSystem = element.particleSystem;
            if (!particleSystem)
            {
                return;
            }

            if (element.particleSystemOverrideMaterial
                && particleSystem.TryGetComponent(out ParticleSystemRenderer renderer)
                && renderer)
            {
                renderer.sharedMaterial = element.particleSystemOverrideMaterial;
            }

            particleSystem.gameObject.SetActive(element.particleSystemEmitParticles);
        }
        /// <summary>
        /// Recursively moves the whole hierarchy to the warm layer so only the warm camera sees it.
        /// </summary>
        private static void SetWarmLayer(Transform transform)
        {
            transform.gameObject.layer = WarmLayer;

            for (int i = 0; i < transform.childCount; i++)
            {
                SetWarmLayer(transform.GetChild(i));
            }
        }

        /// <summary>
        /// Only renderers on active objects are enabled; those on inactive objects are covered by
        /// CollectForceDraws instead.
        /// </summary>
        private static void EnableVisibleRenderers(GameObject copy)
        {
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer && renderer.gameObject.activeInHierarchy)
                {
                    renderer.enabled = true;
                }
            }
        }

        /// <summary>
        /// Advances each active system by itself (withChildren false) by 0.05 s from a restart, so
        /// it has live particles to draw.
        /// </summary>
        private static void SimulateParticles(GameObject copy)
        {
            ParticleSystem[] systems = copy.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem system = systems[i];
                if (!system || !system.gameObject.activeInHierarchy)
                {
                    continue;
                }

                try
                {
                    // Produces live particles before rendering, without calling Play().
                    system.Simulate(0.05f, false, true, false);
                }
                catch (Exception)
                {
                    // Best effort; a refusing system is still rendered as it is.
                }
            }
        }

        /// <summary>
        /// Gathers materials to draw on the quad. These come from particle renderers with no active
        /// system or no particles, trail materials not already in the shared list, line, trail,
        /// disabled or inactive renderers, every OmniEffect override material whether or not its
        /// element was chosen, and every AssignRandomMaterial candidate.
        /// </summary>
        private static void CollectForceDraws(GameObject copy)
        {
            drawMaterials.Clear();
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer)
                {
                    continue;
                }

                if (renderer is ParticleSystemRenderer particleRenderer)
                {
                    ParticleSystem particleSystem = particleRenderer.GetComponent<ParticleSystem>();
                    if (!particleSystem || !particleSystem.gameObject.activeInHierarchy || particleSystem.particleCount == 0)
                    {
                        AddDraw(particleRenderer.sharedMaterial);
                    }

                    Material trail = particleRenderer.trailMaterial;
                    Material[] shared = particleRenderer.sharedMaterials;
                    if (trail && (shared == null || !MaterialsContain(shared, trail)))
                    {
                        AddDraw(trail);
                    }
                }
                else if (renderer is LineRenderer || renderer is TrailRenderer || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy)
                {
                    Material[] materials = renderer.sharedMaterials;
                    if (materials != null)
                    {
                        for (int m = 0; m < materials.Length; m++)
                        {
                            AddDraw(materials[m]);
                        }
                    }
                }
            }

            OmniEffect[] omnis = copy.GetComponentsInChildren<OmniEffect>(true);
            for (int o = 0; o < omnis.Length; o++)
            {
                OmniEffect.OmniEffectGroup[] groups = omnis[o].omniEffectGroups;
                if (groups == null)
                {
                    continue;
                }

                for (int g = 0; g < groups.Length; g++)
                {
                    OmniEffect.OmniEffectElement[] elements = groups[g].omniEffectElements;
                    if (elements == null)
                    {
                        continue;
                    }

                    for (int e = 0; e < elements.Length; e++)
                    {
                        OmniEffect.OmniEffectElement element = elements[e];
                        if (element != null)
                        {
                            AddDraw(element.particleSystemOverrideMaterial);
                        }
                    }
                }
            }

            AssignRandomMaterial[] randoms = copy.GetComponentsInChildren<AssignRandomMaterial>(true);
            for (int r = 0; r < randoms.Length; r++)
            {
                Material[] materials = randoms[r].materials;
                if (materials == null)
                {
                    continue;
                }

                for (int m = 0; m < materials.Length; m++)
                {
                    AddDraw(materials[m]);
                }
            }
        }

        /// <summary>
        /// Skips null or shaderless materials and materials already in the list. Comparison is by
        /// reference, so two distinct materials with the same shader are both drawn.
        /// </summary>
        private static void AddDraw(Material material)
        {
            if (!material || !material.shader)
            {
                return;
            }

            for (int i = 0; i < drawMaterials.Count; i++)
            {
                if (ReferenceEquals(drawMaterials[i], material))
                {
                    return;
                }
            }

            drawMaterials.Add(material);
        }

        /// <summary>
        /// Reference comparison, as in AddDraw.
        /// </summary>
        private static bool MaterialsContain(Material[] materials, Material material)
        {
            for (int i = 0; i < materials.Length; i++)
            {
                if (ReferenceEquals(materials[i], material))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Notes every material shader on all renderers, active or not, plus particle trails and
        /// force-draw materials. It returns true if any of them had a shader, even when none was
        /// new, so a prefab whose shaders were all seen before is still rendered.
        /// </summary>
        private static bool NoteRenderedShaders(GameObject copy, int index)
        {
            bool anyShader = false;

            // The shared materials, then the trail material of particle renderers.
            Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                for (int m = 0; m < materials.Length; m++)
                {
                    anyShader |= NoteMaterialShader(materials[m], index);
                }

                if (renderer is ParticleSystemRenderer particleRenderer)
                {
                    anyShader |= NoteMaterialShader(particleRenderer.trailMaterial, index);
                }
            }

            for (int i = 0; i < drawMaterials.Count; i++)
            {
                anyShader |= NoteMaterialShader(drawMaterials[i], index);
            }

            return anyShader;
        }

        /// <summary>
        /// True whenever the material has a shader. Only a shader not seen before triggers
        /// HoldPrefab for the prefab being rendered.
        /// </summary>
        private static bool NoteMaterialShader(Material material, int index)
        {
            if (!material || !material.shader)
            {
                return false;
            }

            if (!RememberShader(material.shader))
            {
                return true;
            }

            HoldPrefab(index);
            return true;
        }

        /// <summary>
        /// Matches by instance ID against shaders that still exist, adds new ones, and returns
        /// whether the shader was added.
        /// </summary>
        private static bool RememberShader(Shader shader)
        {
            int id = shader.GetInstanceID();
            for (int i = 0; i < pinnedShaders.Count; i++)
            {
                Shader known = pinnedShaders[i];
                if (known && known.GetInstanceID() == id)
                {
                    return false;
                }
            }

            pinnedShaders.Add(shader);
            return true;
        }

        /// <summary>
        /// Returns true only when a batch of copies was checked out and all were returned. A false
        /// result leaves the index settled, already at target, waiting on a load, or with a target
        /// of 0. Enough idle copies already in the pool mark it warmed without building anything.
        /// </summary>
        private static bool TryWarm(int index)
        {
            if (settled[index])
            {
                return false;
            }

            int target = PeakTarget(index);
            if (target == 0)
            {
                return false;
            }

            GameObject prefab = prefabs[index];
            if (!prefab)
            {
                AsyncOperationHandle<GameObject> handle = handles[index];
                if (!handle.IsValid())
                {
                    // Indices below pinCursor have already been through Pin, so no handle means
                    // none will come.
                    if (index < pinCursor)
                    {
                        settled[index] = true; // Nothing will load this prefab: a retry loop here would be a leak.
                    }

                    return false;
                }

                if (!handle.IsDone)
                {
                    return false;
                }

                prefab = handle.Result;
                if (!prefab)
                {
                    settled[index] = true;
                    return false;
                }

                prefabs[index] = prefab;
            }

            if (warmed[index] >= target)
            {
                return false;
            }

            EffectDef def = EffectCatalog.GetEffectDef((EffectIndex)index);
            if (def == null || !def.shouldPool || !EffectManager.UsePools)
            {
                settled[index] = true; // One-shot effects are never pooled.
                return false;
            }

            string prefabName = prefab.name;
            int idleBefore = EffectPools.PoolIdleCount(prefab);
            // With 4 idle copies and a target of 4, nothing is built and the index still counts as
            // warmed.
            if (idleBefore >= target)
            {
                if (warmed[index] == 0)
                {
                    warmedPrefabs++;
                }

                warmed[index] = (byte)target; // Already prepared: nothing to build.
                return false;
            }

            int poolBefore = EffectPools.PoolTotalCount(prefab);
            int checkoutsBefore = EffectPools.CheckoutCount(prefab);
            // True when the prefab was active; it is then deactivated for the batch and
            // reactivated in the finally block, even after an exception.
            bool deactivated = prefab.activeSelf;
            bool checkoutsStarted = false;
            // Every copy is held until the loop ends, so the pool has to produce target distinct
            // copies instead of handing one back repeatedly. For example, target 4 with 1 idle
            // gives 4 checkouts: the idle copy comes back first, then 3 new ones.
            heldHelpers.Clear();
            long batchStarted = Stopwatch.GetTimestamp();
            try
            {
                if (deactivated)
                {
                    prefab.SetActive(false); // Copies are built inactive so they do not play.
                }

                checkoutsStarted = true;
                for (int i = 0; i < target; i++)
                {
                    // Each helper is held, so the pool cannot hand the same copy back within the
                    // batch.
                    EffectManagerHelper helper = EffectManager.GetPooledEffect(prefab, Park, Quaternion.identity);
                    if (!helper)
                    {
                        settled[index] = true; // No pool exists for this prefab.
                        ReturnHeld(prefabName);
                        return false;
                    }

                    heldHelpers.Add(helper);
                }
            }
            catch (Exception error)
            {
                settled[index] = true;
                ReturnHeld(prefabName);
                if (checkoutsStarted)
                {
                    // Asks EffectPools to forget checkout growth beyond the count recorded before
                    // the batch started.
                    EffectPools.DiscardCheckoutGrowth(prefab, checkoutsBefore);
                }

                RORO.GlobalLogger?.LogWarning($"Effect warmup skipped {prefabName}: {error.Message}");
                return false;
            }
            finally
            {
                if (deactivated && prefab)
                {
                    prefab.SetActive(true);
                }
            }

            // The number of copies built comes from growth in the pool total, not from target,
            // because some checkouts may have reused idle copies. It is clamped at 0 in case the
            // pool shrank meanwhile.
            int built = EffectPools.PoolTotalCount(prefab) - poolBefore;
            // With 3 copies in the pool before (1 idle) and a target of 4, the batch reuses the
            // idle copy and creates 3, leaving 6 and recording 3 built.
            if (built < 0)
            {
                built = 0;
            }

            // Any copy that could not be returned settles the index, and the batch is not counted.
            if (!ReturnHeld(prefabName))
            {
                settled[index] = true;
                return false;
            }

            if (warmed[index] == 0)
            {
                warmedPrefabs++;
            }

            warmed[index] = (byte)target;
            instancesBuilt += built;
            float batchCost = (float)((Stopwatch.GetTimestamp() - batchStarted)
                * 1000.0 / Stopwatch.Frequency);
            // An expensive batch sets the same capped back-off used for pinning.
            if (batchCost > ExpensiveWarmMs)
            {
                float backoff = batchCost * 0.008f;
                warmNotBefore = Time.unscaledTime + (backoff > 1f ? 1f : backoff);
            }

            return true;
        }

        /// <summary>
        /// Returns every held copy. It always empties the list and reports false if any return
        /// threw.
        /// </summary>
        private static bool ReturnHeld(string prefabName)
        {
            bool parked = true;
            for (int i = 0; i < heldHelpers.Count; i++)
            {
                EffectManagerHelper helper = heldHelpers[i];
                try
                {
                    helper.ReturnToPool();
                }
                catch (Exception error)
                {
                    // A copy that could not be returned is deactivated and dropped from the pool bookkeeping.
                    if (helper)
                    {
                        // The copy is deactivated before being dropped from pool bookkeeping, so
                        // it does not stay visible.
                        helper.gameObject.SetActive(false);
                    }

                    EffectPools.Discard(helper);
                    parked = false;
                    RORO.GlobalLogger?.LogWarning($"Effect warmup could not park {prefabName}: {error.Message}");
                }
            }

            heldHelpers.Clear();
            return parked;
        }

        /// <summary>
        /// Full peak uses a cap of 20; otherwise the configured copies are clamped to 0..20, with 4
        /// before Bind.
        /// </summary>
        private static int PeakCap()
        {
            return warmFullPeak?.Value == true
                ? 20
                : Clamp(warmPeakCopies?.Value ?? 4, 0, 20);
        }

        /// <summary>
        /// The smaller of the observed peak and the cap. With a cap of 4, a peak of 7 gives 4 and a
        /// peak of 2 gives 2; an index with no observed peak gives 0 and is never warmed.
        /// </summary>
        private static int PeakTarget(int index)
        {
            int cap = PeakCap();
            int observed = index >= 0 && index < peakInUse.Length ? peakInUse[index] : 0;
            return observed < cap ? observed : cap;
        }

        /// <summary>
        /// Decides per effect whether its secondary particles and lights should stop, and acts only
        /// when that decision differs from the current state. A stopped effect must come within the
        /// shorter resume distance: at 55/41.25, an effect 50 units away stays in whatever state it
        /// is already in.
        /// </summary>
        private static void Consider(VFXAttributes attributes, Vector3 cameraPosition, float stopSqr, float resumeSqr,
            bool testOffScreen)
        {
            ParticleSystem[] systems = attributes.secondaryParticleSystem;
            Light[] lights = attributes.optionalLights;
            bool hasSystems = systems != null && systems.Length > 0;
            bool hasLights = lights != null && lights.Length > 0;
            if (!hasSystems && !hasLights)
            {
                return; // No secondary effect: nothing to cull, and no gate object is worth allocating for it.
            }

            if (!gates.TryGetValue(attributes, out EffectCullState gate) || gate == null)
            {
                gate = new EffectCullState();
                gates[attributes] = gate;
            }

            Vector3 delta = attributes.transform.position - cameraPosition;
            bool far = delta.sqrMagnitude > (gate.secondaryStopped ? resumeSqr : stopSqr);
            bool outsideSight = false;
            // The frustum test runs only for effects within distance; its planes are computed once
            // per pass, on first need.
            if (!far && testOffScreen)
            {
                if (!frustumReady)
                {
                    Camera cam = gameplayCamera;
                    if (cam)
                    {
                        GeometryUtility.CalculateFrustumPlanes(cam, Frustum);
                        frustumReady = true;
                    }
                }

                if (frustumReady)
                {
                    outsideSight = !GeometryUtility.TestPlanesAABB(Frustum, new Bounds(attributes.transform.position, CullBoxSize));
                }
            }

            bool shouldStop = far || outsideSight;
            if (shouldStop == gate.secondaryStopped)
            {
                return;
            }

            if (shouldStop)
            {
                StopSecondary(systems, lights, gate);
                gate.secondaryStopped = true;
                culledEffects++;
            }
            else
            {
                PlaySecondary(systems, lights, gate);
                gate.secondaryStopped = false;
                if (culledEffects > 0)
                {
                    culledEffects--;
                }
            }
        }

        /// <summary>
        /// StopEmittingAndClear removes live particles immediately, touching only the listed
        /// systems. Each light's enabled state is saved before it is turned off; the save array is
        /// resized whenever the light count changes.
        /// </summary>
        private static void StopSecondary(ParticleSystem[] systems, Light[] lights, EffectCullState gate)
        {
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem system = systems[i];
                    if (system)
                    {
                        system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
            }

            if (lights == null)
            {
                return;
            }

            if (gate.lightWasEnabled == null || gate.lightWasEnabled.Length != lights.Length)
            {
                gate.lightWasEnabled = new bool[lights.Length];
            }

            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light)
                {
                    gate.lightWasEnabled[i] = light.enabled;
                    light.enabled = false;
                }
            }
        }

        /// <summary>
        /// Play(false) restarts only the listed systems, then lights return to their saved states.
        /// </summary>
        private static void PlaySecondary(ParticleSystem[] systems, Light[] lights, EffectCullState gate)
        {
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem system = systems[i];
                    if (system)
                    {
                        system.Play(false);
                    }
                }
            }

            RestoreLights(lights, gate);
        }

        /// <summary>
        /// Restores only as many lights as both arrays cover. Destroyed lights are skipped.
        /// </summary>
        private static void RestoreLights(Light[] lights, EffectCullState gate)
        {
            if (lights == null || gate.lightWasEnabled == null)
            {
                return;
            }

            int count = Math.Min(lights.Length, gate.lightWasEnabled.Length);
            for (int i = 0; i < count; i++)
            {
                Light light = lights[i];
                if (light)
                {
                    light.enabled = gate.lightWasEnabled[i];
                }
            }
        }

        /// <summary>
        /// Plays back every stopped effect that still exists. Gates stay in the map, and the
        /// counter is zeroed even for entries whose effect is gone.
        /// </summary>
        private static void ResumeAll()
        {
            foreach (KeyValuePair<VFXAttributes, EffectCullState> entry in gates)
            {
                EffectCullState gate = entry.Value;
                VFXAttributes attributes = entry.Key;
                // A destroyed effect is skipped, but its gate stays in the map.
                if (gate != null && gate.secondaryStopped && attributes)
                {
                    // A force-stopped ParticleSystem does not restart on its own.
                    PlaySecondary(attributes.secondaryParticleSystem, attributes.optionalLights, gate);
                    gate.secondaryStopped = false;
                }
            }

            culledEffects = 0;
        }

        /// <summary>
        /// A prefab or valid handle counts as pinned; a prefab or succeeded handle counts as
        /// loaded. handles and prefabs share one length because EnsureCatalog allocates them
        /// together.
        /// </summary>
        private static void RefreshStatus()
        {
            int pinned = 0;
            int loaded = 0;
            for (int i = 0; i < handles.Length; i++)
            {
                if (prefabs[i] || handles[i].IsValid())
                {
                    pinned++;
                }

                if (prefabs[i] || (handles[i].IsValid() && handles[i].Status == AsyncOperationStatus.Succeeded))
                {
                    loaded++;
                }
            }

            EffectPools.CountPools(out int poolCount, out int poolIdle, out int poolInUse);

            int cap = PeakCap();
            statusBuilder.Clear();
            statusBuilder.Append("Effects ").Append(handles.Length);
            statusBuilder.Append("\nPinned ").Append(pinned).Append("  loaded ").Append(loaded);
            statusBuilder.Append("\nWarmed prefabs ").Append(warmedPrefabs)
                .Append("  copies built ").Append(instancesBuilt)
                .Append("  peak cap ").Append(cap)
                .Append("  queued ").Append(warmQueue.Count);
            statusBuilder.Append("\nPools ").Append(poolCount)
                .Append("  idle ").Append(poolIdle)
                .Append("  in use ").Append(poolInUse);
            statusBuilder.Append("\nLive ").Append(RoR2.VFXAttributes.readonlyVFXList.Count)
                .Append("  secondary culled ").Append(culledEffects);
            EffectPools.AppendParkReport(statusBuilder);
            statusText = statusBuilder.ToString();
        }

        /// <summary>
        /// Builds the shader overlay, with labels in Russian. It shows the cursor out of the
        /// catalog size, render counts and time, living shaders out of those remembered, holds of
        /// both kinds, the park report and recent slow renders.
        /// </summary>
        private static void RefreshShaderStatus()
        {
            int alive = 0;
            for (int i = 0; i < pinnedShaders.Count; i++)
            {
                if (pinnedShaders[i])
                {
                    alive++;
                }
            }

            statusBuilder.Clear();
            statusBuilder.Append(warmShaders?.Value == true ? "Шейдеры эффектов: скрытый рендер включён" : "Шейдеры эффектов: скрытый рендер выключен");
            statusBuilder.Append("\nКурсор ").Append(shaderCursor).Append('/').Append(prefabs.Length);
            statusBuilder.Append("  Camera.Render ").Append(shaderWarmCalls);
            statusBuilder.Append(", дольше 1 мс: ").Append(shaderSlowRenders);
            statusBuilder.Append(", сумма ");
            AppendMicros(statusBuilder, shaderWarmMicroseconds);
            statusBuilder.Append("\nЖивые шейдеры ").Append(alive).Append('/').Append(pinnedShaders.Count);
            statusBuilder.Append("  удержано префабов ").Append(shaderHolds.Count + shaderHoldPrefabs.Count);
            statusBuilder.Append("\nДольше 1 мс — драйвер собирал программу в этом вызове."
                + " Короче — этот draw её не собирал.");
            statusBuilder.Append("\nРелизный DX11 не пишет Shader.CreateGPUProgram.");
            EffectPools.AppendParkReport(statusBuilder);
            for (int i = 0; i < shaderTraceLines.Count; i++)
            {
                statusBuilder.Append('\n').Append(shaderTraceLines[i]);
            }

            shaderStatusText = statusBuilder.ToString();
        }

        /// <summary>
        /// Prints 1000 microseconds or more as milliseconds with one decimal in invariant culture,
        /// so 12345 becomes "12.3"; smaller values print as raw microseconds, so 850 stays "850".
        /// </summary>
        private static void AppendMicros(StringBuilder builder, long microseconds)
        {
            if (microseconds >= 1000)
            {
                builder.Append((microseconds / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                builder.Append(" мс");
            }
            else
            {
                builder.Append(microseconds);
                builder.Append(" мкс");
            }
        }

        /// <summary>
        /// The minimum is checked first, so Clamp(-3, 0, 192) gives 0 and Clamp(35, 1, 30) gives
        /// 30.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }
}
