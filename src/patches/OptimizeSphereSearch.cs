/*
 * Install resolves private nested types and fields of SphereSearch by name and compiles readers
 * for the Candidate array. It then swaps the bodies of OrderByDistance and
 * FilterByHurtBoxEntitiesDistinct for calls to Sort and Unique. Those calls pass the instance's
 * mapping, count and buffer fields, and only the index array and count change. Sort and Unique
 * share static scratch arrays grown by Ensure. Separately, a SearchForTargets prefix/postfix pair
 * keeps each RadialForce's last hurtbox list and replays it while it is fresh, nearby and at the
 * same radius.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ROR_O.patches;

internal static class OptimizeSphereSearch
{
    // OrderByDistance and FilterByHurtBoxEntitiesDistinct are replaced with single-pass walks
    // over the candidate buffer that keep the same final ordering.
    private const float RefreshSeconds = 0.25f;
    /// <summary>
    /// Squared threshold: a cached list is dropped once the force's origin moves more than 0.5 m
    /// (0.5² = 0.25).
    /// </summary>
    private const float MoveMetersSqr = 0.25f;

    /// <summary>
    /// Stays null until Install succeeds, and Sort and Unique return untouched while it is null.
    /// </summary>
    private static Func<Array, int, float> readDistance;
    private static Func<Array, int, HealthComponent> readHealth;
    private static FieldInfo candidatesMappingField, candidatesCountField, candidatesBufferField;
    private static MethodInfo healthFilterMethod;
    /// <summary>
    /// Scratch buffers indexed in step with the mapping array; Ensure keeps all three the same
    /// length.
    /// </summary>
    private static float[] distances = new float[128];
    private static HealthComponent[] healths = new HealthComponent[128];
    private static HealthComponent[] kept = new HealthComponent[128];

    internal static void Install(Harmony harmony)
    {
        try
        {
            var data = AccessTools.Inner(typeof(SphereSearch), "SearchData");
            var candidate = AccessTools.Inner(typeof(SphereSearch), "Candidate");
            if (data == null || candidate == null)
            {
                RORO.GlobalLogger?.LogWarning("SphereSearch layout was not found; candidate walk stays vanilla.");
                return;
            }

            FieldInfo mapping = AccessTools.Field(data, "candidatesMapping");
            FieldInfo count = AccessTools.Field(data, "candidatesCount");
            FieldInfo bufferField = AccessTools.Field(data, "candidatesBuffer");
            FieldInfo distance = AccessTools.Field(candidate, "distanceSqr");
            FieldInfo hurtBox = AccessTools.Field(candidate, "hurtBox");
            FieldInfo health = AccessTools.Field(typeof(HurtBox), "healthComponent");
            MethodInfo filter = AccessTools.Method(data, "FilterByHurtBoxHealthComponents");
            // Any missing member returns before anything is patched.
            if (mapping == null || count == null || bufferField == null || distance == null || hurtBox == null || health == null || filter == null)
            {
                RORO.GlobalLogger?.LogWarning("SphereSearch fields were not found; candidate walk stays vanilla.");
                return;
            }

            // These statics are set before harmony.Patch because the transpilers read them while
            // Harmony builds the new bodies.
            readDistance = CompileDistance(candidate, distance);
            readHealth = CompileHealth(candidate, hurtBox, health);
            candidatesMappingField = mapping;
            candidatesCountField = count;
            candidatesBufferField = bufferField;
            healthFilterMethod = filter;

            harmony.Patch(
                AccessTools.Method(data, "OrderByDistance"),
                transpiler: new HarmonyMethod(typeof(OptimizeSphereSearch), nameof(SortTranspiler)));
            harmony.Patch(
                AccessTools.Method(data, "FilterByHurtBoxEntitiesDistinct"),
                transpiler: new HarmonyMethod(typeof(OptimizeSphereSearch), nameof(UniqueTranspiler)));
            RORO.GlobalLogger?.LogInfo("SphereSearch candidate walk is one pass. Stationary radial pulls reuse their target list.");
        }
        catch (Exception error)
        {
            // An exception anywhere in lookup, IL compilation or patching is logged, and whatever
            // was not yet patched stays vanilla.
            RORO.GlobalLogger?.LogWarning($"SphereSearch candidate walk stays vanilla: {error.Message}");
        }
    }

    /// <summary>
    /// Reorders only the mapping indices by each candidate's distanceSqr; the buffer is never
    /// moved. Distances are read once so the inner loop compares floats.
    /// </summary>
    public static void Sort(int[] mapping, int count, Array buffer)
    {
        if (mapping == null || buffer == null || count <= 1 || readDistance == null)
        {
            return;
        }

        Ensure(count);
        for (int i = 0; i < count; i++)
        {
            distances[i] = readDistance(buffer, mapping[i]);
        }

        // Insertion sort is stable.
        for (int i = 1; i < count; i++)
        {
            int item = mapping[i];
            float itemDistance = distances[i];
            int j = i;
            // Shifts only while the left neighbour is strictly farther, so ties keep input order:
            // distances 4,1,4 over mapping a,b,c become 1,4,4 over b,a,c.
            while (j > 0 && distances[j - 1] > itemDistance)
            {
                distances[j] = distances[j - 1];
                mapping[j] = mapping[j - 1];
                j--;
            }

            distances[j] = itemDistance;
            mapping[j] = item;
        }
    }

    /// <summary>
    /// Keeps the first candidate for each distinct HealthComponent in current mapping order. The
    /// reduced count is written back through ref, which the transpiler points at the
    /// candidatesCount field.
    /// </summary>
    public static void Unique(int[] mapping, ref int count, Array buffer)
    {
        if (mapping == null || buffer == null || count <= 1 || readHealth == null)
        {
            return;
        }

        int originalCount = count;
        Ensure(originalCount);
        for (int i = 0; i < originalCount; i++)
        {
            healths[i] = readHealth(buffer, mapping[i]);
        }

        int keptCount = 0;
        for (int i = 0; i < originalCount; i++)
        {
            HealthComponent health = healths[i];
            // Unity's bool conversion treats destroyed components as missing, so these candidates
            // are also dropped.
            if (!health)
            {
                continue;
            }

            bool exists = false;
            // Linear scan of the kept list, so the pass is quadratic in distinct targets.
            for (int j = 0; j < keptCount; j++)
            {
                if (ReferenceEquals(kept[j], health))
                {
                    exists = true;
                    break;
                }
            }

            if (!exists)
            {
                kept[keptCount] = health;
                // The write index never passes the read index, so no unread entry is overwritten.
                // Example: healths A,null,A,B over mapping 0,1,2,3 leave mapping 0,3 and count 2.
                mapping[keptCount++] = mapping[i];
            }
        }

        count = keptCount;
    }

    /// <summary>
    /// Doubles from the current length and reallocates without copying, since callers fill entries
    /// before reading them; with 128 and count 300 it goes 256, then 512.
    /// </summary>
    private static void Ensure(int count)
    {
        if (count <= distances.Length)
        {
            return;
        }

        int size = distances.Length;
        while (size < count)
        {
            size *= 2;
        }

        distances = new float[size];
        healths = new HealthComponent[size];
        kept = new HealthComponent[size];
    }

    private static Func<Array, int, float> CompileDistance(Type candidate, FieldInfo distanceField)
    {
        // Owned by SphereSearch's module with skipVisibility set, so the emitted code can read the
        // private Candidate fields directly.
        var method = new DynamicMethod(
            "RoroSphereDistance",
            typeof(float),
            new[] { typeof(Array), typeof(int) },
            typeof(SphereSearch).Module,
            true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, candidate.MakeArrayType());
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldelem, candidate);
        il.Emit(OpCodes.Ldfld, distanceField);
        il.Emit(OpCodes.Ret);
        return (Func<Array, int, float>)method.CreateDelegate(typeof(Func<Array, int, float>));
    }

    private static Func<Array, int, HealthComponent> CompileHealth(Type candidate, FieldInfo hurtBoxField, FieldInfo healthField)
    {
        var method = new DynamicMethod(
            "RoroSphereHealth",
            typeof(HealthComponent),
            new[] { typeof(Array), typeof(int) },
            typeof(SphereSearch).Module,
            true);
        ILGenerator il = method.GetILGenerator();
        Label noHurtBox = il.DefineLabel();
        Label done = il.DefineLabel();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Castclass, candidate.MakeArrayType());
        il.Emit(OpCodes.Ldarg_1);
        // Ldelema reads hurtBox through the element's address instead of copying the struct.
        il.Emit(OpCodes.Ldelema, candidate);
        il.Emit(OpCodes.Ldfld, hurtBoxField);
        il.Emit(OpCodes.Dup);
        // A null hurtBox returns null instead of faulting on the field read; this is a plain
        // reference test, not Unity's destroyed check.
        il.Emit(OpCodes.Brfalse, noHurtBox);
        il.Emit(OpCodes.Ldfld, healthField);
        il.Emit(OpCodes.Br, done);
        il.MarkLabel(noHurtBox);
        il.Emit(OpCodes.Pop);
        il.Emit(OpCodes.Ldnull);
        il.MarkLabel(done);
        il.Emit(OpCodes.Ret);
        return (Func<Array, int, HealthComponent>)method.CreateDelegate(typeof(Func<Array, int, HealthComponent>));
    }

    /// <summary>
    /// Discards the original IL and emits Sort(candidatesMapping, candidatesCount,
    /// candidatesBuffer) followed by a return.
    /// </summary>
    private static IEnumerable<CodeInstruction> SortTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var replacement = new List<CodeInstruction>
        {
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, candidatesMappingField),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, candidatesCountField),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, candidatesBufferField),
            new(OpCodes.Call, AccessTools.Method(typeof(OptimizeSphereSearch), nameof(Sort))),
            new(OpCodes.Ret)
        };
        MoveEntryLabels(instructions, replacement[0]);
        return replacement;
    }

    /// <summary>
    /// Calls FilterByHurtBoxHealthComponents on the same instance first, then Unique; Ldflda passes
    /// the count field's address for the ref parameter.
    /// </summary>
    private static IEnumerable<CodeInstruction> UniqueTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var replacement = new List<CodeInstruction>
        {
            new(OpCodes.Ldarg_0),
            new(OpCodes.Call, healthFilterMethod),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, candidatesMappingField),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldflda, candidatesCountField),
            new(OpCodes.Ldarg_0),
            new(OpCodes.Ldfld, candidatesBufferField),
            new(OpCodes.Call, AccessTools.Method(typeof(OptimizeSphereSearch), nameof(Unique))),
            new(OpCodes.Ret)
        };
        MoveEntryLabels(instructions, replacement[0]);
        return replacement;
    }

    /// <summary>
    /// Only the first original instruction is examined; its labels and exception-block markers move
    /// to the new entry.
    /// </summary>
    private static void MoveEntryLabels(IEnumerable<CodeInstruction> original, CodeInstruction entry)
    {
        foreach (CodeInstruction instruction in original)
        {
            entry.MoveLabelsFrom(instruction);
            entry.MoveBlocksFrom(instruction);
            break;
        }
    }

    /// <summary>
    /// Last search result for one RadialForce with the origin, radius and fixed-time expiry it
    /// holds for; Count marks the live prefix of Hits.
    /// </summary>
    private sealed class Slot
    {
        public Vector3 Origin;
        public float Radius;
        public float Until;
        public int Count;
        public HurtBox[] Hits = new HurtBox[8];
    }

    private static class HurtBoxQueryCache
    {
        /// <summary>
        /// Weak keys let an entry vanish with its RadialForce.
        /// </summary>
        private static readonly ConditionalWeakTable<RadialForce, Slot> Slots = new();

        public static bool TryFill(RadialForce force, List<HurtBox> dest)
        {
            if (!force.transform || !Slots.TryGetValue(force, out Slot slot))
            {
                return false;
            }

            Vector3 origin = force.transform.position;
            // Stored at fixedTime 10.0, a list is reused only while fixedTime is below 10.25 and
            // the force has neither moved nor changed radius.
            if (Time.fixedTime >= slot.Until ||
                (origin - slot.Origin).sqrMagnitude > MoveMetersSqr ||
                !Mathf.Approximately(force.radius, slot.Radius))
            {
                return false;
            }

            int added = 0;
            for (int i = 0; i < slot.Count; i++)
            {
                HurtBox hit = slot.Hits[i];
                if (!hit)
                {
                    continue;
                }

                dest.Add(hit);
                added++;
            }

            // Appends without clearing dest. If every cached hit was destroyed it reports a miss
            // so a real search runs, while an empty cached result counts as a hit.
            return added > 0 || slot.Count == 0;
        }

        public static void Store(RadialForce force, List<HurtBox> dest)
        {
            if (!force.transform)
            {
                return;
            }

            // Created on first store; later stores overwrite it in place.
            Slot slot = Slots.GetValue(force, _ => new Slot());
            if (slot.Hits.Length < dest.Count)
            {
                int size = slot.Hits.Length;
                while (size < dest.Count)
                {
                    size *= 2;
                }

                slot.Hits = new HurtBox[size];
            }

            for (int i = 0; i < dest.Count; i++)
            {
                slot.Hits[i] = dest[i];
            }

            slot.Count = dest.Count;
            slot.Origin = force.transform.position;
            slot.Radius = force.radius;
            slot.Until = Time.fixedTime + RefreshSeconds;
        }
    }

    [HarmonyPatch(typeof(RadialForce), nameof(RadialForce.SearchForTargets))]
    private static class CacheRadialForceTargets
    {
        private static bool Prefix(RadialForce __instance, List<HurtBox> dest, ref bool __state)
        {
            // __state tells the postfix whether SearchForTargets ran; returning false skips it and
            // leaves dest as TryFill filled it.
            __state = false;
            if (HurtBoxQueryCache.TryFill(__instance, dest))
            {
                return false;
            }

            __state = true;
            return true;
        }

        private static void Postfix(RadialForce __instance, List<HurtBox> dest, bool __state)
        {
            // Only real search results are stored, so a replay never moves Until and a slot is
            // refreshed at least every RefreshSeconds.
            if (__state)
            {
                HurtBoxQueryCache.Store(__instance, dest);
            }
        }
    }
}
