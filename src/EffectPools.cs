using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ROR_O
{
    /// <summary>
    /// Keeps effect prefab streaming state from expiring between runs and lets spawns reuse idle pool copies.
    /// The vanilla frequent spawn path keeps one data clone per managed copy.
    /// </summary>
    internal static class EffectPools
    {
        /// <summary>
        /// Per-copy record of what parking changed. Each bool array lines up index for index with
        /// the component array it follows. Hidden is set once renderers are turned off. Counted
        /// means the copy holds a slot in activeParked and activeParkList. SpawnsWhenParked is the
        /// prefab's spawn count when it was parked.
        /// </summary>
        private sealed class ParkedCopy
        {
            internal readonly Renderer[] Renderers;
            internal readonly bool[] RendererWasEnabled;
            internal readonly Light[] Lights;
            internal readonly bool[] LightWasEnabled;
            internal bool Hidden;
            internal bool Counted;
            /// <summary>
            /// Set by WakeParkedCopy and cleared by ReplayParkedOmni, so the OmniEffect systems
            /// that parking stopped are played exactly once, after ResetPostActivate has run for
            /// the woken copy.
            /// </summary>
            internal bool NeedsOmniPlay;
            internal int SpawnsWhenParked;
            /// <summary>
            /// These start empty and are filled by the first SilenceLifetime, which also sets
            /// LifetimeCached; later parks of the same copy reuse these arrays and the enabled
            /// flags captured that first time.
            /// </summary>
            internal DestroyOnTimer[] Timers = Array.Empty<DestroyOnTimer>();
            internal bool[] TimerWasEnabled = Array.Empty<bool>();
            internal DestroyOnParticleEnd[] ParticleEnds = Array.Empty<DestroyOnParticleEnd>();
            internal bool[] ParticleEndWasEnabled = Array.Empty<bool>();
            internal bool LifetimeCached;

            /// <summary>
            /// Each flag array is sized to its component array, so index i refers to the same
            /// component in both; the flags stay false until HideRenderers or HideLights records
            /// them.
            /// </summary>
            internal ParkedCopy(Renderer[] renderers, Light[] lights)
            {
                Renderers = renderers;
                RendererWasEnabled = new bool[renderers.Length];
                Lights = lights;
                LightWasEnabled = new bool[lights.Length];
            }
        }

        /// <summary>
        /// Private members are found by name through AccessTools, and any of them can be null when
        /// the name is absent; every use below checks for null and falls back to the unpatched
        /// behavior or an empty result.
        /// </summary>
        private static readonly FieldInfo ReferenceField =
            AccessTools.Field(typeof(EffectDef), "_prefabAssetOrDirectReference");

        private static readonly FieldInfo MapField =
            AccessTools.Field(typeof(EffectManager), "_EffectPrefabMap");

        private static readonly MethodInfo CollectMethod =
            AccessTools.Method(typeof(GC), nameof(GC.Collect), Type.EmptyTypes);

        private static readonly MethodInfo CloneMethod =
            AccessTools.Method(typeof(EffectData), "Clone");

        /// <summary>
        /// Maps an event name to the id AkSoundEngine.GetIDFromString returned for it;
        /// RememberSoundId fills it, and nothing here clears it, so it gains one entry per distinct
        /// name.
        /// </summary>
        private static readonly Dictionary<string, uint> SoundIds =
            new Dictionary<string, uint>(128);

        /// <summary>
        /// The table does not keep a helper's managed object alive, so a ParkedCopy disappears with
        /// its helper; ParkedFor creates an entry on the first park and every later park of that
        /// copy reuses it.
        /// </summary>
        private static readonly ConditionalWeakTable<EffectManagerHelper, ParkedCopy> Parked =
            new ConditionalWeakTable<EffectManagerHelper, ParkedCopy>();

        /// <summary>
        /// Spawns per prefab since the last ResetParkedActive; a prefab with no entry here is never
        /// parked.
        /// </summary>
        private static readonly Dictionary<GameObject, int> SpawnCounts =
            new Dictionary<GameObject, int>();

        /// <summary>
        /// Helpers whose ParkedCopy.Counted is set. A destroyed helper stays listed until
        /// ReleaseColderPark scans past it or ResetParkedActive clears the list.
        /// </summary>
        private static readonly List<EffectManagerHelper> activeParkList =
            new List<EffectManagerHelper>();

        private static readonly FieldInfo TrailField =
            AccessTools.Field(typeof(EffectManagerHelper), "_TrailRenderers");

        private static readonly FieldInfo VfxField =
            AccessTools.Field(typeof(EffectManagerHelper), "_vfxAttributes");

        private static readonly FieldInfo OmniField =
            AccessTools.Field(typeof(EffectManagerHelper), "_OmniEffects");

        private static readonly FieldInfo PoolCapacityField =
            AccessTools.Field(typeof(EffectPool), "poolCapacity");

        private static readonly FieldInfo OrphanField =
            AccessTools.Field(typeof(EffectPool), "_OrphanedEffects");

        /// <summary>
        /// These reach into GenericPool&lt;EffectManagerHelper&gt; for its in-use list, its idle
        /// stack and its timestamp setter; PushIdle needs both collections and skips the timestamp
        /// when the setter is null.
        /// </summary>
        private static readonly FieldInfo InUseField = FindPoolField("_InUse");
        private static readonly FieldInfo IdleField = FindPoolField("_Pool");
        private static readonly MethodInfo TimestampSetter = FindTimestampSetter();

        /// <summary>
        /// Parked copies wait here, still active but with renderers, lights and particles off.
        /// </summary>
        private static readonly Vector3 Park = new Vector3(0f, -5000f, 0f);
        /// <summary>
        /// One argument array is shared by every PinAddress call to avoid allocating; PinAddress
        /// clears slot 0 after the call so the address is not held here.
        /// </summary>
        private static readonly object[] LoadArgs = new object[2];

        /// <summary>
        /// A prefab counts as hot from its second spawn on; with one spawn its copy is deactivated
        /// as usual and parkCold goes up.
        /// </summary>
        private const int HotSpawnThreshold = 2;

        /// <summary>
        /// Number of copies holding a park slot, checked against EffectRuntime.ActiveParkLimit;
        /// every decrement is guarded so it never goes below zero.
        /// </summary>
        private static int activeParked;
        /// <summary>
        /// Nonzero only while ReleaseColderPark deactivates an evicted copy;
        /// ParkInsteadOfDeactivate then lets ReturnObject run unchanged instead of parking again.
        /// </summary>
        private static int evictionDepth;
        /// <summary>
        /// Outcome counters for ParkInsteadOfDeactivate and ReleaseColderPark, printed by
        /// AppendParkReport and zeroed by ResetParkedActive.
        /// </summary>
        private static int parkKept;
        private static int parkUncounted;
        private static int parkCold;
        private static int parkCap;
        private static int parkInactive;
        private static int parkFull;
        private static int parkPushFailed;
        private static int parkEvicted;

        /// <summary>
        /// EnsureLoad fills these. loadResolved turns true as soon as the AsyncManagement assembly
        /// is found, so a missing type or method is not searched for again and PinAddress keeps
        /// returning a default handle.
        /// </summary>
        private static MethodInfo loadAsset;
        private static object onRunEnd;
        private static bool loadResolved;

        /// <summary>
        /// Adds one spawn for the prefab; a destroyed or null prefab is ignored through Unity's
        /// bool conversion.
        /// </summary>
        internal static void NotePrefabSpawn(GameObject prefab)
        {
            if (!prefab)
            {
                return;
            }
            // TryGetValue leaves spawns at 0 for an unseen prefab, so the first call stores 1 and
            // the second stores 2, which meets HotSpawnThreshold.
            SpawnCounts.TryGetValue(prefab, out int spawns);
            SpawnCounts[prefab] = spawns + 1;
        }

        /// <summary>
        /// Null when the field was not found or holds a value of another type.
        /// </summary>
        internal static AssetOrDirectReference<GameObject> PrefabReference(EffectDef def)
        {
            return ReferenceField?.GetValue(def) as AssetOrDirectReference<GameObject>;
        }

        /// <summary>
        /// Returns EffectManager's static prefab-to-pool dictionary itself, so callers read and
        /// change live pool state; null if the field lookup failed.
        /// </summary>
        internal static Dictionary<GameObject, EffectPool> PoolMap()
        {
            return MapField?.GetValue(null) as Dictionary<GameObject, EffectPool>;
        }

        /// <summary>
        /// All three outputs stay 0 when the map cannot be read; otherwise idle and in-use counts
        /// are summed over every pool.
        /// </summary>
        internal static void CountPools(out int pools, out int idle, out int inUse)
        {
            pools = 0;
            idle = 0;
            inUse = 0;
            Dictionary<GameObject, EffectPool> map = PoolMap();
            if (map == null)
            {
                return;
            }
            pools = map.Count;
            foreach (EffectPool pool in map.Values)
            {
                idle += pool.PoolCount();
                inUse += pool.InUseCount();
            }
        }

        /// <summary>The live copies for one effect.</summary>
        internal static int CheckoutCount(GameObject prefab)
        {
            // A null prefab is screened out first because Dictionary.TryGetValue throws on a null
            // key.
            if (!prefab)
            {
                return 0;
            }
            Dictionary<GameObject, EffectPool> map = PoolMap();
            return map != null && map.TryGetValue(prefab, out EffectPool pool) ? pool.InUseCount() : 0;
        }

        /// <summary>
        /// Precondition: prefab must not be null, since it goes straight to TryGetValue.
        /// </summary>
        internal static int PoolIdleCount(GameObject prefab)
        {
            Dictionary<GameObject, EffectPool> map = PoolMap();
            return map != null && map.TryGetValue(prefab, out EffectPool pool) ? pool.PoolCount() : 0;
        }

        /// <summary>
        /// Idle plus in-use copies of one prefab, or 0 when the prefab has no pool.
        /// </summary>
        internal static int PoolTotalCount(GameObject prefab)
        {
            Dictionary<GameObject, EffectPool> map = PoolMap();
            return map != null && map.TryGetValue(prefab, out EffectPool pool)
                ? pool.PoolCount() + pool.InUseCount() : 0;
        }

        /// <summary>
        /// Undoes checkouts made after checkoutCountBefore was sampled by removing and destroying
        /// the newest in-use copies, last entry first.
        /// </summary>
        internal static void DiscardCheckoutGrowth(GameObject prefab, int checkoutCountBefore)
        {
            Dictionary<GameObject, EffectPool> map = PoolMap();
            if (map == null || !map.TryGetValue(prefab, out EffectPool pool))
            {
                return;
            }
            // The guard starts at the current in-use count, so the loop runs at most that many
            // times even if RemoveObject leaves the count unchanged. Example: before 3, now 5,
            // guard 5; the first pass removes inUse[4], the second removes inUse[3], and the count
            // of 3 ends the loop.
            int guard = pool.InUseCount();
            while (pool.InUseCount() > checkoutCountBefore && guard-- > 0)
            {
                List<EffectManagerHelper> inUse = pool.InUse;
                if (inUse == null || inUse.Count == 0)
                {
                    return;
                }
                EffectManagerHelper helper = inUse[inUse.Count - 1];
                pool.RemoveObject(helper);
                if (helper)
                {
                    UnityEngine.Object.Destroy(helper.gameObject);
                }
            }
        }

        /// <summary>
        /// The copy leaves its owning pool before its GameObject is destroyed, so the pool holds no
        /// reference to a destroyed helper; Unity's Destroy takes effect at the end of the frame.
        /// </summary>
        internal static void Discard(EffectManagerHelper helper)
        {
            if (!helper)
            {
                return;
            }
            EffectPool owningPool = helper.OwningPool;
            if (owningPool != null)
            {
                owningPool.RemoveObject(helper);
            }
            UnityEngine.Object.Destroy(helper.gameObject);
        }

        /// <summary>
        /// Loads the address through AssetAsyncReferenceManager&lt;GameObject&gt;.LoadAsset with
        /// the OnRunEnd unload type, called by reflection. When the loader is unresolved or the
        /// call returns something else, the result is a default handle, whose IsValid() is false.
        /// </summary>
        internal static AsyncOperationHandle<GameObject> PinAddress(AssetReferenceT<GameObject> address)
        {
            EnsureLoad();
            if (loadAsset == null || onRunEnd == null)
            {
                return default(AsyncOperationHandle<GameObject>);
            }
            LoadArgs[0] = address;
            LoadArgs[1] = onRunEnd;
            object result = loadAsset.Invoke(null, LoadArgs);
            LoadArgs[0] = null;
            if (result is AsyncOperationHandle<GameObject> handle)
            {
                return handle;
            }
            return default(AsyncOperationHandle<GameObject>);
        }

        /// <summary>
        /// Searches loaded assemblies for the exact name AsyncManagement. If it is not loaded yet,
        /// loadResolved stays false and the next call searches again; once it is found, resolution
        /// runs only once, whether it succeeds or not.
        /// </summary>
        private static void EnsureLoad()
        {
            if (loadResolved)
            {
                return;
            }
            Assembly loader = null;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (string.Equals(assemblies[i].GetName().Name, "AsyncManagement", StringComparison.Ordinal))
                {
                    loader = assemblies[i];
                    break;
                }
            }
            if (loader == null)
            {
                return;
            }
            // Set before the lookups, so a missing type or method is warned about only once.
            loadResolved = true;
            Type manager = loader.GetType("RoR2.ContentManagement.AssetAsyncReferenceManager`1");
            Type unloadType = loader.GetType("RoR2.ContentManagement.AsyncReferenceHandleUnloadType");
            if (manager == null || unloadType == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Effect prefab pinning is unavailable; the asset loader type was not found.");
                return;
            }
            // Closes the manager over GameObject and picks the LoadAsset overload that takes the
            // address and the unload type.
            loadAsset = AccessTools.Method(manager.MakeGenericType(typeof(GameObject)), "LoadAsset",
                new[] { typeof(AssetReferenceT<GameObject>), unloadType });
            if (loadAsset == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Effect prefab pinning is unavailable; LoadAsset was not found.");
                return;
            }
            onRunEnd = Enum.Parse(unloadType, "OnRunEnd");
            RORO.GlobalLogger?.LogInfo("Effect prefab loader resolved.");
        }

        /// <summary>
        /// Clears the spawn counts, all counters and the slot list. ParkedCopy records in Parked
        /// are left as they are.
        /// </summary>
        internal static void ResetParkedActive()
        {
            activeParked = 0;
            SpawnCounts.Clear();
            parkKept = 0;
            parkUncounted = 0;
            parkCold = 0;
            parkCap = 0;
            parkInactive = 0;
            parkFull = 0;
            parkPushFailed = 0;
            parkEvicted = 0;
            activeParkList.Clear();
        }

        /// <summary>
        /// Writes one line that starts with a newline: the current slot count, then each outcome
        /// counter after its label, with HotSpawnThreshold shown beside the cold count.
        /// </summary>
        internal static void AppendParkReport(StringBuilder builder)
        {
            builder.Append("\nСтоянка сейчас ").Append(activeParked);
            builder.Append("  включена ").Append(parkKept);
            builder.Append("  нет счётчика ").Append(parkUncounted);
            builder.Append("  ещё <").Append(HotSpawnThreshold).Append(' ').Append(parkCold);
            builder.Append("  потолок ").Append(parkCap);
            builder.Append("  уже выключен ").Append(parkInactive);
            builder.Append("  пул полон ").Append(parkFull);
            builder.Append("  не влезла ").Append(parkPushFailed);
            builder.Append("  вытеснена ").Append(parkEvicted);
        }

        /// <summary>
        /// Each hook is applied only if its target resolves. A missing target logs a warning and
        /// skips only that feature, and the early return for ResetPostActivate comes last, after
        /// every other patch is in place.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            MethodInfo unloadOutdated = AccessTools.Method(typeof(EffectManager), "UnloadOutdatedPools");
            if (unloadOutdated == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "EffectManager.UnloadOutdatedPools was not found; idle effect pools still expire.");
            }
            else
            {
                // The prefix decides whether UnloadOutdatedPools runs at all.
                harmony.Patch(unloadOutdated,
                    prefix: new HarmonyMethod(typeof(EffectPools), nameof(SkipIdlePoolUnload)));
            }

            MethodInfo killAll = AccessTools.Method(typeof(EffectManager), "KillAllPools");
            if (killAll != null)
            {
                harmony.Patch(killAll,
                    transpiler: new HarmonyMethod(typeof(EffectPools), nameof(DropForcedCollection)));
            }

            MethodInfo spawn = AccessTools.Method(typeof(EffectManager), "SpawnEffect",
                new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) });
            if (spawn == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "EffectManager.SpawnEffect(EffectIndex) was not found; effect spawns keep the extra copy.");
            }
            else
            {
                // The prefix records the spawn by index. The transpiler drops the data clones,
                // swaps the EffectComponent lookup for the cached property, and then routes
                // SetActive through ActivateIfChanged.
                harmony.Patch(spawn,
                    prefix: new HarmonyMethod(typeof(EffectPools), nameof(NoteSpawned)),
                    transpiler: new HarmonyMethod(typeof(EffectPools), nameof(ReuseSpawnCopy)));
            }

            // Resolves the loader at install time if its assembly is already loaded; PinAddress
            // retries otherwise.
            EnsureLoad();

            MethodInfo vfxDisable = AccessTools.Method(typeof(VFXAttributes), "OnDisable");
            if (vfxDisable != null)
            {
                harmony.Patch(vfxDisable,
                    postfix: new HarmonyMethod(typeof(EffectPools), nameof(OnEffectDisabled)));
            }

            MethodInfo reset = AccessTools.Method(typeof(EffectManagerHelper), "Reset",
                new[] { typeof(bool) });
            if (reset == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "EffectManagerHelper.Reset was not found; particle restart still walks every child system.");
            }
            else
            {
                harmony.Patch(reset,
                    transpiler: new HarmonyMethod(typeof(EffectPools), nameof(PlayParticlesOnce)));
            }

            MethodInfo eventIdCast = AccessTools.Method(typeof(AkEventIdArg), "op_Explicit", new[] { typeof(string) });
            if (eventIdCast == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "AkEventIdArg string cast was not found; effect sounds still ask Wwise for the id on every spawn.");
            }
            else
            {
                harmony.Patch(eventIdCast,
                    prefix: new HarmonyMethod(typeof(EffectPools), nameof(RememberSoundId)));
            }

            MethodInfo returnObject = AccessTools.Method(typeof(EffectPool), "ReturnObject",
                new[] { typeof(EffectManagerHelper) });
            if (returnObject == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "EffectPool.ReturnObject was not found; pooled effects still deactivate.");
            }
            else
            {
                // A failure while patching ReturnObject is logged and leaves it unpatched rather
                // than stopping Install.
                try
                {
                    harmony.Patch(returnObject,
                        prefix: new HarmonyMethod(typeof(EffectPools), nameof(ParkInsteadOfDeactivate)));
                    RORO.GlobalLogger?.LogInfo(
                        "Pooled effects can stay active while parked.");
                }
                catch (Exception ex)
                {
                    RORO.GlobalLogger?.LogWarning(
                        "Pooled effects still deactivate: " + ex.Message);
                }
            }

            // Every public static GetPooledEffect overload that returns an EffectManagerHelper
            // gets the wake postfix, so a hidden copy is restored whichever overload hands it out.
            foreach (MethodInfo getter in typeof(EffectManager).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (getter.Name != "GetPooledEffect" || getter.ReturnType != typeof(EffectManagerHelper))
                {
                    continue;
                }
                harmony.Patch(getter,
                    postfix: new HarmonyMethod(typeof(EffectPools), nameof(WakeParkedCopy)));
            }

            // Every overload's SetActive calls go through ActivateIfChanged, because a parked copy
            // is still active when it is checked out again.
            foreach (MethodInfo activator in typeof(EffectManager).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (activator.Name != "GetAndActivatePooledEffect")
                {
                    continue;
                }
                harmony.Patch(activator,
                    transpiler: new HarmonyMethod(typeof(EffectPools), nameof(SkipSameActiveState)));
            }

            MethodInfo resetPostActivate = AccessTools.Method(typeof(EffectManagerHelper), "ResetPostActivate");
            if (resetPostActivate == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "EffectManagerHelper.ResetPostActivate was not found; parked OmniEffect systems stay stopped.");
                return;
            }
            harmony.Patch(resetPostActivate,
                postfix: new HarmonyMethod(typeof(EffectPools), nameof(ReplayParkedOmni)));
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips UnloadOutdatedPools, so idle pools are kept
        /// whenever EffectRuntime.KeepPools is true.
        /// </summary>
        private static bool SkipIdlePoolUnload()
        {
            return !EffectRuntime.KeepPools;
        }

        private static void NoteSpawned(EffectIndex effectIndex)
        {
            EffectRuntime.NoteEffectSpawned(effectIndex);
        }

        /// <summary>
        /// This postfix also fires when ParkActiveCopy disables a copy's VFXAttributes.
        /// </summary>
        private static void OnEffectDisabled(VFXAttributes __instance)
        {
            EffectRuntime.NoteEffectDisabled(__instance);
        }

        /// <summary>
        /// Copies every instruction except calls to the parameterless GC.Collect and logs whether
        /// any were found.
        /// </summary>
        private static IEnumerable<CodeInstruction> DropForcedCollection(IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>();
            int removed = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (CollectMethod != null && instruction.Calls(CollectMethod))
                {
                    removed++;
                    continue;
                }
                output.Add(instruction);
            }
            if (removed == 0)
            {
                RORO.GlobalLogger?.LogWarning(
                    "EffectManager.KillAllPools has no parameterless GC.Collect; scene unload still collects.");
            }
            else
            {
                RORO.GlobalLogger?.LogInfo(
                    "Effect pools no longer force a garbage collection when a scene unloads.");
            }
            return output;
        }

        /// <summary>
        /// Matches ldloc.3, a call to EffectData.Clone, and a stfld to effectData, then removes
        /// only the Clone call, so the field receives local 3's value itself.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReuseSpawnCopy(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);

            int removed = 0;
            // Starting at 1 and stopping before the last index keeps i-1 and i+1 in range.
            for (int i = 1; i < list.Count - 1; i++)
            {
                if (list[i].opcode != OpCodes.Callvirt && list[i].opcode != OpCodes.Call)
                {
                    continue;
                }
                if (CloneMethod == null
                    || !list[i].Calls(CloneMethod)
                    || list[i - 1].opcode != OpCodes.Ldloc_3)
                {
                    continue;
                }
                var field = list[i + 1].operand as FieldInfo;
                if (list[i + 1].opcode != OpCodes.Stfld || field == null || field.Name != "effectData")
                {
                    continue;
                }
                // After RemoveAt the stfld moves into index i; the i-- makes the loop's i++ land
                // on it again.
                list.RemoveAt(i);
                removed++;
                i--;
            }

            // Two sites are expected. Any other count only logs a warning, and the edited list
            // still goes through the next rewrites.
            if (removed != 2)
            {
                RORO.GlobalLogger?.LogWarning(
                    $"Effect spawn still clones its data (removed {removed}, expected 2).");
            }
            else
            {
                RORO.GlobalLogger?.LogInfo(
                    "Effect spawn stores its data copy directly.");
            }
            return SkipSameActiveState(UseCachedEffectComponent(list));
        }

        /// <summary>
        /// Replaces the first Component.gameObject getter that is directly followed by
        /// GetComponent&lt;EffectComponent&gt;() with one call to
        /// EffectManagerHelper.effectComponent. The value already on the stack becomes that
        /// property's receiver, so the rewrite depends on it being an EffectManagerHelper.
        /// </summary>
        private static List<CodeInstruction> UseCachedEffectComponent(List<CodeInstruction> list)
        {
            MethodInfo helperComponent = AccessTools.PropertyGetter(typeof(EffectManagerHelper), "effectComponent");
            MethodInfo unityGameObject = AccessTools.PropertyGetter(typeof(Component), "gameObject");
            MethodInfo findComponent = AccessTools.Method(typeof(GameObject), "GetComponent",
                Type.EmptyTypes, new[] { typeof(EffectComponent) });
            if (helperComponent == null || unityGameObject == null || findComponent == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Effect spawn still looks up EffectComponent on every copy.");
                return list;
            }

            int replaced = 0;
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (!list[i].Calls(unityGameObject) || !list[i + 1].Calls(findComponent))
                {
                    continue;
                }
                // The getter call keeps its place and opcode; only its target changes.
                list[i].operand = helperComponent;
                CodeInstruction removedCall = list[i + 1];
                list.RemoveAt(i + 1);
                // Labels and exception-block markers of the removed call move to the next
                // instruction, so branches that targeted it still land.
                if (i + 1 < list.Count)
                {
                    list[i + 1].MoveLabelsFrom(removedCall);
                    list[i + 1].MoveBlocksFrom(removedCall);
                }
                replaced++;
                // Only the first match is rewritten; the log expects exactly one.
                break;
            }
            if (replaced != 1)
            {
                RORO.GlobalLogger?.LogWarning(
                    $"Effect spawn still looks up EffectComponent on every copy (replaced {replaced}, expected 1).");
            }
            else
            {
                RORO.GlobalLogger?.LogInfo(
                    "Effect spawn uses the pool copy's cached EffectComponent.");
            }
            return list;
        }

        /// <summary>
        /// Rewrites the parameterless Stop, Clear and Play calls in Reset(bool) to the overloads
        /// that take withChildren, passing false, so each call acts on its own system only. One of
        /// each is expected, and other counts are logged while the rewrite is kept.
        /// </summary>
        private static IEnumerable<CodeInstruction> PlayParticlesOnce(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo stop = AccessTools.Method(typeof(ParticleSystem), "Stop", Type.EmptyTypes);
            MethodInfo clear = AccessTools.Method(typeof(ParticleSystem), "Clear", Type.EmptyTypes);
            MethodInfo play = AccessTools.Method(typeof(ParticleSystem), "Play", Type.EmptyTypes);
            MethodInfo stopSelf = AccessTools.Method(typeof(ParticleSystem), "Stop",
                new[] { typeof(bool), typeof(ParticleSystemStopBehavior) });
            MethodInfo clearSelf = AccessTools.Method(typeof(ParticleSystem), "Clear", new[] { typeof(bool) });
            MethodInfo playSelf = AccessTools.Method(typeof(ParticleSystem), "Play", new[] { typeof(bool) });
            if (stop == null || clear == null || play == null || stopSelf == null || clearSelf == null || playSelf == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Effect restart still walks child particle systems for every system.");
                return instructions;
            }

            int stopped = 0;
            int cleared = 0;
            int played = 0;
            var output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(stop))
                {
                    output.Add(LoadFalseBefore(instruction));
                    // Second argument of Stop(bool, ParticleSystemStopBehavior); 0 is
                    // ParticleSystemStopBehavior.StopEmittingAndClear.
                    output.Add(new CodeInstruction(OpCodes.Ldc_I4_0));
                    instruction.operand = stopSelf;
                    stopped++;
                }
                else if (instruction.Calls(clear))
                {
                    output.Add(LoadFalseBefore(instruction));
                    instruction.operand = clearSelf;
                    cleared++;
                }
                else if (instruction.Calls(play))
                {
                    output.Add(LoadFalseBefore(instruction));
                    instruction.operand = playSelf;
                    played++;
                }
                output.Add(instruction);
            }

            if (stopped != 1 || cleared != 1 || played != 1)
            {
                RORO.GlobalLogger?.LogWarning(
                    $"Effect restart still walks child particle systems (stop {stopped}, clear {cleared}, play {played}; expected 1 each).");
            }
            else
            {
                RORO.GlobalLogger?.LogInfo(
                    "Effect restart plays each particle system once.");
            }
            return output;
        }

        /// <summary>
        /// Turns every GameObject.SetActive(bool) call into a call to ActivateIfChanged, which
        /// takes the same GameObject and bool, so the stack shape does not change.
        /// </summary>
        private static IEnumerable<CodeInstruction> SkipSameActiveState(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo setActive = AccessTools.Method(typeof(GameObject), "SetActive", new[] { typeof(bool) });
            MethodInfo activateIfChanged = AccessTools.Method(typeof(EffectPools), "ActivateIfChanged");
            if (setActive == null || activateIfChanged == null)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Effect activation still calls SetActive when the copy is already active.");
                return instructions;
            }

            // A List passed in, such as the one from ReuseSpawnCopy, is edited in place rather
            // than copied.
            List<CodeInstruction> list = instructions as List<CodeInstruction> ?? new List<CodeInstruction>(instructions);
            int replaced = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Calls(setActive))
                {
                    // ActivateIfChanged is static, so a callvirt becomes a plain call.
                    list[i].opcode = OpCodes.Call;
                    list[i].operand = activateIfChanged;
                    replaced++;
                }
            }
            if (replaced == 0)
            {
                RORO.GlobalLogger?.LogWarning(
                    "Effect activation still calls SetActive when the copy is already active.");
            }
            return list;
        }

        /// <summary>
        /// Calls SetActive only when activeSelf differs from the requested value; a destroyed or
        /// null object is skipped.
        /// </summary>
        private static void ActivateIfChanged(GameObject gameObject, bool value)
        {
            if (!gameObject || gameObject.activeSelf == value)
            {
                return;
            }
            gameObject.SetActive(value);
        }

        /// <summary>
        /// Takes over the string-to-id cast entirely, since the prefix always returns false. A null
        /// name gives id 0, and any other name is looked up once and then served from SoundIds.
        /// </summary>
        private static bool RememberSoundId(string eventName, ref AkEventIdArg __result)
        {
            if (eventName == null)
            {
                // This cast converts a uint, which is a different conversion from the patched
                // string one.
                __result = (AkEventIdArg)0u;
                return false;
            }
            if (!SoundIds.TryGetValue(eventName, out uint result))
            {
                result = AkSoundEngine.GetIDFromString(eventName);
                SoundIds.Add(eventName, result);
            }
            __result = (AkEventIdArg)result;
            return false;
        }

        /// <summary>
        /// Returning false moves the copy into the pool's idle list only. The copy stays
        /// active, so the next spawn reuses it without SetActive(false) and SetActive(true).
        /// </summary>
        private static bool ParkInsteadOfDeactivate(EffectPool __instance, EffectManagerHelper inReturnObject)
        {
            // Returning true lets ReturnObject run unchanged. That happens when parking is off,
            // when the helper is gone, or while an eviction is deactivating a copy.
            if (!EffectRuntime.KeepCopiesActive || !inReturnObject || evictionDepth > 0)
            {
                return true;
            }
            GameObject prefab = __instance.PrefabObject;
            // Any prefab without a spawn count since the last reset is left to the normal return.
            if (!prefab || !SpawnCounts.TryGetValue(prefab, out int spawns))
            {
                parkUncounted++;
                return true;
            }
            // Example: a prefab spawned once has spawns 1, which is below 2, so its copy is
            // deactivated.
            if (spawns < HotSpawnThreshold)
            {
                parkCold++;
                return true;
            }
            // At the limit, a slot opens only if a counted copy was parked with strictly fewer
            // spawns. Example: coldest at 3 and this prefab at 5 evicts that copy and lets this
            // one park; at 5 against 5 nothing is evicted and ReturnObject runs.
            if (activeParked >= EffectRuntime.ActiveParkLimit && !ReleaseColderPark(spawns))
            {
                parkCap++;
                return true;
            }
            // A copy whose effect is not complete goes onto the pool's orphan list when that list
            // can be read, ReturnObject is skipped, and the copy is not parked.
            if (!inReturnObject.EffectComplete())
            {
                var orphans = OrphanField?.GetValue(__instance) as List<EffectManagerHelper>;
                if (orphans != null)
                {
                    orphans.Add(inReturnObject);
                }
                return false;
            }
            // Runs the copy's own return handling before the capacity check, so it runs for a
            // destroyed copy too.
            inReturnObject.OnReturnToPool();
            // 20 is the fallback when the capacity field was not found.
            int capacity = PoolCapacityField != null ? (int)PoolCapacityField.GetValue(__instance) : 20;
            EffectPool owningPool = inReturnObject.OwningPool;
            // The pool is already at capacity, so the copy leaves the in-use list and is destroyed
            // rather than parked, and the original does not run.
            if (owningPool != null && owningPool.PoolCount() >= capacity)
            {
                parkFull++;
                Discard(inReturnObject);
                return false;
            }
            // ParkActiveCopy returns false only for a copy that is already inactive; that copy is
            // still pushed idle below, but it takes no slot.
            bool parkedActive = ParkActiveCopy(inReturnObject);
            if (!parkedActive)
            {
                parkInactive++;
            }
            // PushIdle fails only when the pool's internal lists can't be read. The copy then gets
            // its hidden parts back, as in an eviction, is deactivated, and the original return
            // does the pool's bookkeeping.
            if (!PushIdle(__instance, inReturnObject))
            {
                parkPushFailed++;
                RORO.GlobalLogger?.LogWarning(
                    $"Active effect pool could not park {inReturnObject.name}; it was deactivated.");
                if (Parked.TryGetValue(inReturnObject, out ParkedCopy parked) && parked != null && parked.Hidden)
                {
                    RestoreParked(inReturnObject, parked);
                }
                inReturnObject.gameObject.SetActive(false);
                return true;
            }
            // Only a copy that is still active and hidden after the push takes a slot.
            // SpawnsWhenParked stores the spawn count at this moment for later eviction comparisons.
            if (parkedActive && inReturnObject.gameObject.activeSelf
                && Parked.TryGetValue(inReturnObject, out ParkedCopy tracked) && tracked != null && tracked.Hidden)
            {
                activeParked++;
                tracked.Counted = true;
                tracked.SpawnsWhenParked = spawns;
                parkKept++;
                // The Contains check keeps the same helper from being listed twice.
                if (!activeParkList.Contains(inReturnObject))
                {
                    activeParkList.Add(inReturnObject);
                }
            }
            return false;
        }

        /// <summary>
        /// Frees one slot for a prefab with the given spawn count by evicting the counted copy with
        /// the lowest SpawnsWhenParked; returns false when no counted copy is strictly colder.
        /// </summary>
        private static bool ReleaseColderPark(int spawns)
        {
            int index = -1;
            int coldest = int.MaxValue;
            // Walks backward so that RemoveAt on destroyed entries does not shift the indexes
            // still to visit. On equal counts, the entry nearest the end is picked. A destroyed
            // entry (its pool was unloaded) gives its slot back.
            for (int i = activeParkList.Count - 1; i >= 0; i--)
            {
                EffectManagerHelper helper = activeParkList[i];
                if (!helper)
                {
                    activeParkList.RemoveAt(i);
                    if (activeParked > 0)
                    {
                        activeParked--;
                    }
                    continue;
                }
                if (Parked.TryGetValue(helper, out ParkedCopy tracked) && tracked != null && tracked.Counted
                    && tracked.SpawnsWhenParked < coldest)
                {
                    coldest = tracked.SpawnsWhenParked;
                    index = i;
                }
            }
            // With an empty or all-uncounted list, index stays -1 and nothing is evicted; an equal
            // count also refuses.
            if (index < 0 || coldest >= spawns)
            {
                return false;
            }
            EffectManagerHelper coldHelper = activeParkList[index];
            activeParkList.RemoveAt(index);
            // The evicted copy is unhidden and uncounted before it is deactivated, so it returns
            // to the pool with its parts restored.
            if (Parked.TryGetValue(coldHelper, out ParkedCopy coldTracked) && coldTracked != null)
            {
                RestoreParked(coldHelper, coldTracked);
                coldTracked.Counted = false;
            }
            if (activeParked > 0)
            {
                activeParked--;
            }
            parkEvicted++;
            // A copy that is already inactive or destroyed is only uncounted here.
            if (coldHelper && coldHelper.gameObject.activeSelf)
            {
                // Raising evictionDepth makes any ReturnObject reached during this SetActive(false)
                // run the original path instead of parking again. The finally keeps the depth
                // balanced if SetActive throws.
                evictionDepth++;
                try
                {
                    coldHelper.gameObject.SetActive(false);
                }
                finally
                {
                    evictionDepth--;
                }
            }
            return true;
        }

        /// <summary>
        /// Moves the helper from the pool's in-use list to its idle stack directly, bypassing
        /// ReturnObject.
        /// </summary>
        private static bool PushIdle(EffectPool pool, EffectManagerHelper helper)
        {
            // Returns false only when either collection cannot be read as the expected type.
            object inUseValue = InUseField?.GetValue(pool);
            object idleValue = IdleField?.GetValue(pool);
            if (!(inUseValue is List<EffectManagerHelper> inUse) || !(idleValue is Stack<EffectManagerHelper> idle))
            {
                return false;
            }
            if (!inUse.Contains(helper))
            {
                // Not one of this pool's checkouts; drop it unless it is already idle.
                if (!idle.Contains(helper))
                {
                    UnityEngine.Object.Destroy(helper.gameObject);
                }
                return true;
            }
            // Pushed before it is removed from in-use, then the pool's timestamp is set to
            // Time.realtimeSinceStartup through the reflected setter.
            idle.Push(helper);
            inUse.Remove(helper);
            TimestampSetter?.Invoke(pool, new object[] { Time.realtimeSinceStartup });
            return true;
        }

        /// <summary>
        /// Closes GenericPool over EffectManagerHelper. Reading the field from an EffectPool then
        /// requires EffectPool to be that type or derive from it; null when the generic type is not
        /// found.
        /// </summary>
        private static FieldInfo FindPoolField(string name)
        {
            Type generic = AccessTools.TypeByName("Grumpy.GenericPool`1");
            if (generic == null)
            {
                return null;
            }
            Type closed = generic.MakeGenericType(typeof(EffectManagerHelper));
            return AccessTools.Field(closed, name);
        }

        /// <summary>
        /// Same closed type as FindPoolField, returning the setter of its timestamp property, or
        /// null.
        /// </summary>
        private static MethodInfo FindTimestampSetter()
        {
            Type generic = AccessTools.TypeByName("Grumpy.GenericPool`1");
            if (generic == null)
            {
                return null;
            }
            Type closed = generic.MakeGenericType(typeof(EffectManagerHelper));
            return AccessTools.PropertySetter(closed, "timestamp");
        }

        /// <summary>
        /// Moves a returning copy far away without SetActive(false). Position changes stay cheap,
        /// while VFXAttributes renderers and dynamic lights disappear until the next pool wake.
        /// </summary>
        private static bool ParkActiveCopy(EffectManagerHelper helper)
        {
            GameObject copy = helper.gameObject;
            // An inactive copy is left alone and reported false, which ParkInsteadOfDeactivate
            // counts as parkInactive.
            if (!copy.activeSelf)
            {
                return false;
            }
            // Disabling VFXAttributes runs its OnDisable, so the OnEffectDisabled postfix also
            // fires for every parked copy. It runs first, so the cull gate has restored the lights
            // before HideLights records them.
            if (VfxField?.GetValue(helper) is VFXAttributes attributes && attributes.enabled)
            {
                attributes.enabled = false;
            }
            // Particles and OmniEffect systems stop, the DestroyOnTimer and DestroyOnParticleEnd
            // components are disabled until the wake, and renderers and lights are hidden. Trails
            // are cleared before the move, so no streak is drawn to Park.
            helper.StopAllParticleSystems(true);
            StopOmniSystems(helper);
            SilenceLifetime(helper);
            HideRenderers(helper);
            HideLights(helper);
            ClearTrails(helper);
            // Detaching means the copy no longer follows its former parent or gets destroyed with
            // it; worldPositionStays keeps the world transform until the next line overwrites the
            // position.
            if (copy.transform.parent != null)
            {
                copy.transform.SetParent(null, true);
            }
            copy.transform.position = Park;
            return true;
        }

        /// <summary>
        /// A copy that was hidden by parking keeps its hide until this wake. Rebinding the copied
        /// VFXAttributes re-reads the shared material properties; the copied renderers already carry them.
        /// </summary>
        internal static void WakeParkedCopy(EffectManagerHelper __result)
        {
            // Only a copy that is still active and marked Hidden is restored; any other copy
            // passes through unchanged.
            if (!__result || !__result.gameObject.activeSelf
                || !Parked.TryGetValue(__result, out ParkedCopy parked) || parked == null || !parked.Hidden)
            {
                return;
            }
            RestoreParked(__result, parked);
            // Vanilla SetupEffect plays OmniEffect systems after wake; parking replaced that with Stop().
            parked.NeedsOmniPlay = true;
            // Gives the slot back if this copy held one; Counted is cleared first so it is
            // released only once.
            if (parked.Counted)
            {
                parked.Counted = false;
                activeParkList.Remove(__result);
                if (activeParked > 0)
                {
                    activeParked--;
                }
            }
        }

        /// <summary>
        /// Puts back the enabled flags recorded when the copy was hidden. The pairs are equal in
        /// length by construction, and taking the shorter length only bounds the index.
        /// </summary>
        private static void RestoreParked(EffectManagerHelper helper, ParkedCopy parked)
        {
            Renderer[] renderers = parked.Renderers;
            bool[] wasEnabled = parked.RendererWasEnabled;
            int count = renderers.Length < wasEnabled.Length ? renderers.Length : wasEnabled.Length;
            for (int i = 0; i < count; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer)
                {
                    renderer.enabled = wasEnabled[i];
                }
            }
            Light[] lights = parked.Lights;
            bool[] lightWasEnabled = parked.LightWasEnabled;
            int lightCount = lights.Length < lightWasEnabled.Length ? lights.Length : lightWasEnabled.Length;
            for (int i = 0; i < lightCount; i++)
            {
                Light light = lights[i];
                if (light)
                {
                    light.enabled = lightWasEnabled[i];
                }
            }
            // Clearing Hidden makes later WakeParkedCopy calls skip this copy until it is hidden
            // again.
            parked.Hidden = false;
            RestoreLifetime(helper);
            if (VfxField?.GetValue(helper) is VFXAttributes attributes && !attributes.enabled)
            {
                attributes.enabled = true;
            }
        }

        /// <summary>
        /// Runs after ResetPostActivate and plays the OmniEffect particles only for a copy that
        /// WakeParkedCopy flagged, clearing the flag first.
        /// </summary>
        private static void ReplayParkedOmni(EffectManagerHelper __instance)
        {
            if (!__instance || !Parked.TryGetValue(__instance, out ParkedCopy parked)
                || parked == null || !parked.NeedsOmniPlay)
            {
                return;
            }
            parked.NeedsOmniPlay = false;
            PlayOmniSystems(__instance);
        }

        /// <summary>
        /// Creates the record on first use. Components, including those under inactive children,
        /// are gathered only then, so a renderer or light added to the copy later is not hidden.
        /// </summary>
        private static ParkedCopy ParkedFor(EffectManagerHelper helper)
        {
            if (Parked.TryGetValue(helper, out ParkedCopy parked) && parked != null)
            {
                return parked;
            }
            parked = new ParkedCopy(
                helper.GetComponentsInChildren<Renderer>(true),
                helper.GetComponentsInChildren<Light>(true));
            Parked.Add(helper, parked);
            return parked;
        }

        /// <summary>
        /// Records each light's enabled flag and turns the light off; a destroyed light records
        /// false.
        /// </summary>
        private static void HideLights(EffectManagerHelper helper)
        {
            ParkedCopy parked = ParkedFor(helper);
            Light[] lights = parked.Lights;
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (!light)
                {
                    parked.LightWasEnabled[i] = false;
                    continue;
                }
                parked.LightWasEnabled[i] = light.enabled;
                light.enabled = false;
            }
        }

        /// <summary>
        /// Returns early when the copy is already Hidden, so the flags from the first hide are kept
        /// instead of the already disabled state.
        /// </summary>
        private static void HideRenderers(EffectManagerHelper helper)
        {
            ParkedCopy parked = ParkedFor(helper);
            if (parked.Hidden)
            {
                return;
            }
            Renderer[] renderers = parked.Renderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer)
                {
                    parked.RendererWasEnabled[i] = false;
                    continue;
                }
                parked.RendererWasEnabled[i] = renderer.enabled;
                renderer.enabled = false;
            }
            // Hidden is set last; WakeParkedCopy and the slot check in ParkInsteadOfDeactivate
            // both read it.
            parked.Hidden = true;
        }

        /// <summary>
        /// Stops each OmniEffect element's system alone, with withChildren false, and clears its
        /// particles; null entries and groups are skipped.
        /// </summary>
        private static void StopOmniSystems(EffectManagerHelper helper)
        {
            if (!(OmniField?.GetValue(helper) is List<OmniEffect> omniEffects))
            {
                return;
            }
            foreach (OmniEffect omni in omniEffects)
            {
                if (!omni || omni.omniEffectGroups == null)
                {
                    continue;
                }
                foreach (OmniEffect.OmniEffectGroup group in omni.omniEffectGroups)
                {
                    foreach (OmniEffect.OmniEffectElement element in group.omniEffectElements)
                    {
                        if (element.particleSystem)
                        {
                            element.particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays each element's system without its children, and only when that system's own
        /// GameObject is activeSelf.
        /// </summary>
        private static void PlayOmniSystems(EffectManagerHelper helper)
        {
            if (!(OmniField?.GetValue(helper) is List<OmniEffect> omniEffects))
            {
                return;
            }
            foreach (OmniEffect omni in omniEffects)
            {
                if (!omni || omni.omniEffectGroups == null)
                {
                    continue;
                }
                foreach (OmniEffect.OmniEffectGroup group in omni.omniEffectGroups)
                {
                    foreach (OmniEffect.OmniEffectElement element in group.omniEffectElements)
                    {
                        ParticleSystem particle = element.particleSystem;
                        if (particle && particle.gameObject.activeSelf)
                        {
                            particle.Play(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first call caches the copy's DestroyOnTimer and DestroyOnParticleEnd components
        /// along with their enabled flags. Later calls reuse that cache and those first flags, and
        /// every call disables all of them.
        /// </summary>
        private static void SilenceLifetime(EffectManagerHelper helper)
        {
            ParkedCopy parked = ParkedFor(helper);
            if (!parked.LifetimeCached)
            {
                parked.Timers = helper.GetComponentsInChildren<DestroyOnTimer>(true);
                parked.TimerWasEnabled = new bool[parked.Timers.Length];
                for (int i = 0; i < parked.Timers.Length; i++)
                {
                    DestroyOnTimer timer = parked.Timers[i];
                    parked.TimerWasEnabled[i] = timer && timer.enabled;
                }
                parked.ParticleEnds = helper.GetComponentsInChildren<DestroyOnParticleEnd>(true);
                parked.ParticleEndWasEnabled = new bool[parked.ParticleEnds.Length];
                for (int i = 0; i < parked.ParticleEnds.Length; i++)
                {
                    DestroyOnParticleEnd end = parked.ParticleEnds[i];
                    parked.ParticleEndWasEnabled[i] = end && end.enabled;
                }
                parked.LifetimeCached = true;
            }
            // A destroyed entry is skipped here and in RestoreLifetime.
            for (int i = 0; i < parked.Timers.Length; i++)
            {
                DestroyOnTimer timer = parked.Timers[i];
                if (timer)
                {
                    timer.enabled = false;
                }
            }
            for (int i = 0; i < parked.ParticleEnds.Length; i++)
            {
                DestroyOnParticleEnd end = parked.ParticleEnds[i];
                if (end)
                {
                    end.enabled = false;
                }
            }
        }

        /// <summary>
        /// Restores the flags captured on the first park; does nothing for a copy that was never
        /// silenced.
        /// </summary>
        private static void RestoreLifetime(EffectManagerHelper helper)
        {
            if (!Parked.TryGetValue(helper, out ParkedCopy parked)
                || parked == null || !parked.LifetimeCached)
            {
                return;
            }
            for (int i = 0; i < parked.Timers.Length; i++)
            {
                DestroyOnTimer timer = parked.Timers[i];
                if (timer)
                {
                    timer.enabled = parked.TimerWasEnabled[i];
                }
            }
            for (int i = 0; i < parked.ParticleEnds.Length; i++)
            {
                DestroyOnParticleEnd end = parked.ParticleEnds[i];
                if (end)
                {
                    end.enabled = parked.ParticleEndWasEnabled[i];
                }
            }
        }

        /// <summary>
        /// TrailRenderer.Clear drops a trail's recorded points, so moving the copy to Park and back
        /// draws no streak.
        /// </summary>
        private static void ClearTrails(EffectManagerHelper helper)
        {
            if (!(TrailField?.GetValue(helper) is List<TrailRenderer> trails))
            {
                return;
            }
            for (int i = 0; i < trails.Count; i++)
            {
                TrailRenderer trail = trails[i];
                if (trail)
                {
                    trail.Clear();
                }
            }
        }

        /// <summary>
        /// Builds the ldc.i4.0 that supplies withChildren false and moves the call's labels and
        /// exception-block markers onto it, so a branch that targeted the call now pushes the new
        /// argument first.
        /// </summary>
        private static CodeInstruction LoadFalseBefore(CodeInstruction call)
        {
            var loadFalse = new CodeInstruction(OpCodes.Ldc_I4_0);
            loadFalse.MoveLabelsFrom(call);
            loadFalse.MoveBlocksFrom(call);
            return loadFalse;
        }
    }
}
