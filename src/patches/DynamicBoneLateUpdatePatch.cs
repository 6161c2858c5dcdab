/*
 * Wraps DynamicBone.LateUpdate to time every call and route bones to a multithreaded job path when
 * enabled. Prepare checks once that the method exists. Prefix counts the frame, stores a start
 * timestamp in __state, and skips the original when the bone should not simulate or
 * DynamicBoneJobs took it. Postfix adds the elapsed ticks to the stats and hitch probes, and
 * Harmony runs it even after a skipped original. Register binds the config toggle and installs the
 * jobs.
 */
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace ROR_O.patches;

[HarmonyPatch(typeof(DynamicBone), "LateUpdate")]
public static class DynamicBoneLateUpdatePatch
{
	private static bool announced;

	private static bool Prepare()
	{
		if (announced)
		{
			return true;
		}
		announced = true;

		if (AccessTools.DeclaredMethod(typeof(DynamicBone), "LateUpdate") == null)
		{
			RORO.GlobalLogger?.LogWarning("DynamicBone.LateUpdate not found, skipping DynamicBone optimization.");
			return false;
		}

		RORO.GlobalLogger?.LogInfo("DynamicBone.LateUpdate optimization enabled.");
		return true;
	}

	private static bool Prefix(DynamicBone __instance, out long __state)
	{
		DynamicBoneJobs.Stats.CountFrame();
		__state = Stopwatch.GetTimestamp();

		if (!OptimizeDynamicBoneLateUpdatePatch.ShouldSimulate(__instance))
		{
			return false;
		}
		// The original only runs when jobs are off or TryEnqueue refused this bone.
		return !DynamicBoneJobs.Active || !DynamicBoneJobs.TryEnqueue(__instance);
	}

	private static void Postfix(long __state)
	{
		long elapsed = Stopwatch.GetTimestamp() - __state;
		DynamicBoneJobs.Stats.LateUpdateTicks += elapsed;
		DynamicBoneJobs.Stats.LateUpdateCalls++;
		if (HitchProbes.Armed)
		{
			HitchProbes.Add(HitchProbes.Id.DynBone, elapsed);
		}
	}
}

internal static class RegisterDynamicBoneJobsPatch
{
	public static void Register(RORO plugin)
	{
		ConfigEntry<bool> entry = plugin.Config.Bind("Dynamic Bones", "Multithreaded Simulation", true, OptionCopy.BoneJobs);
		DynamicBoneJobs.Bind(entry);
		SettingsProfiles.AddLate("Dynamic Bones", entry, lossless: true, performance: true, potato: true);
		RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
		{
			EnableDynamicBoneJobs = entry
		});
		DynamicBoneJobs.Install();
	}
}
