/*
 * Skips ScoreboardStrip.SetMaster when the strip already holds that master and the master's
 * current body equals the one recorded after the last call. The prefix checks the private master
 * field and the remembered body. The postfix records the body after each call with a non-null
 * master.
 */
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ROR_O.patches;

[HarmonyPatch(typeof(ScoreboardStrip), nameof(ScoreboardStrip.SetMaster))]
public static class SkipUnchangedScoreboardStripPatch
{
    private static readonly AccessTools.FieldRef<ScoreboardStrip, CharacterMaster> MasterRef =
        AccessTools.FieldRefAccess<ScoreboardStrip, CharacterMaster>("master");
    private static readonly FixedConditionalWeakTable<ScoreboardStrip, ShownMaster> ShownByStrip = new();

    // The body last shown for the strip's master; setting the same master with the same body
    // again is skipped.
    private sealed class ShownMaster
    {
        public CharacterBody Body;
    }

    private static bool Prefix(ScoreboardStrip __instance, CharacterMaster newMaster)
    {
        // A null or different master always runs the original.
        if (!newMaster || MasterRef(__instance) != newMaster)
            return true;

        var shown = ShownByStrip.GetOrCreateValue(__instance);
        return shown.Body != newMaster.GetBody();
    }

    private static void Postfix(ScoreboardStrip __instance, CharacterMaster newMaster)
    {
        if (!newMaster)
            return;

        ShownByStrip.GetOrCreateValue(__instance).Body = newMaster.GetBody();
    }
}
