/*
 * Two Harmony transpilers rewrite the FixedUpdate bodies of MissileController and
 * DaggerController. Each transpiler hands every IL instruction to
 * OptimizeGetComponentPatchTools.ReplaceCall, along with the GetComponent<HealthComponent> method
 * and the OptimizedComponentCache lookup. Every instruction is then passed on. Each class resolves
 * its own copies of the two method handles when it is first initialized, and logs how many
 * instructions matched.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;

namespace ROR_O.patches;

// Vanilla MissileController re-acquires a health component every FixedUpdate.
// The transpiler routes those GetComponent calls through a cached lookup.
[HarmonyPatch(typeof(MissileController), nameof(MissileController.FixedUpdate))]
public static class OptimizeMissileControllerPatch
{
    /// <summary>
    /// Method handle that ReplaceCall is asked to match, built for HealthComponent by the shared
    /// helper.
    /// </summary>
    private static readonly MethodInfo ComponentGetHealthComponentMethod =
        OptimizeGetComponentPatchTools.MakeComponentGetComponentMethod(typeof(HealthComponent));

    /// <summary>
    /// Replacement handed to ReplaceCall for matching calls.
    /// </summary>
    private static readonly MethodInfo CachedHealthComponentMethod =
        AccessTools.Method(typeof(OptimizedComponentCache), nameof(OptimizedComponentCache.GetHealthComponentFromComponent));

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int replacements = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            // Every instruction is yielded whether or not ReplaceCall returns true, so none is
            // dropped or added; only true results are counted.
            if (OptimizeGetComponentPatchTools.ReplaceCall(instruction, ComponentGetHealthComponentMethod, CachedHealthComponentMethod))
            {
                replacements++;
            }

            yield return instruction;
        }

        // Runs only after Harmony has enumerated the whole iterator, so the count covers the full
        // method; 0 means no call matched.
        RORO.GlobalLogger?.LogInfo(string.Format(
            "MissileController.FixedUpdate optimized: cached GetComponent calls={0}",
            replacements));
    }
}

// DaggerController.FixedUpdate performs the same per-tick target-health lookup.
[HarmonyPatch(typeof(DaggerController), nameof(DaggerController.FixedUpdate))]
public static class OptimizeDaggerControllerPatch
{
    private static readonly MethodInfo ComponentGetHealthComponentMethod =
        OptimizeGetComponentPatchTools.MakeComponentGetComponentMethod(typeof(HealthComponent));

    private static readonly MethodInfo CachedHealthComponentMethod =
        AccessTools.Method(typeof(OptimizedComponentCache), nameof(OptimizedComponentCache.GetHealthComponentFromComponent));

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        int replacements = 0;

        foreach (CodeInstruction instruction in instructions)
        {
            if (OptimizeGetComponentPatchTools.ReplaceCall(instruction, ComponentGetHealthComponentMethod, CachedHealthComponentMethod))
            {
                replacements++;
            }

            yield return instruction;
        }

        // Same logging as the missile patch, under its own message.
        RORO.GlobalLogger?.LogInfo(string.Format(
            "DaggerController.FixedUpdate optimized: cached GetComponent calls={0}",
            replacements));
    }
}
