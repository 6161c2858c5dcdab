/*
 * Tells DynamicBoneJobs each time a DynamicBone resets its particle positions, right after the
 * reset.
 */
using HarmonyLib;

namespace ROR_O.patches;

[HarmonyPatch(typeof(DynamicBone), "ResetParticlesPosition")]
internal static class SyncDynamicBoneParticleResetPatch
{
	private static void Postfix(DynamicBone __instance)
	{
		DynamicBoneJobs.NoteParticlesReset(__instance);
	}
}
