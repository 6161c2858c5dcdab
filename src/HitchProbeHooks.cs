/*
 * Times thirteen game and networking methods through Harmony patches. Each target gets a prefix
 * that takes a Stopwatch timestamp when HitchProbes.Armed is set, and a finalizer that reports the
 * elapsed ticks and one call to HitchProbes under a fixed Id. Harmony runs finalizers even when
 * the method throws. Here the finalizer returns the exception it received, so the thrown exception
 * still propagates. Install and Uninstall are each guarded by a flag, so repeated calls do nothing
 * until the other runs.
 */
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using System;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace ROR_O
{
    internal static class HitchProbeHooks
    {
        /// <summary>
        /// Set by Install before patching, so a second Install call does nothing even if some
        /// targets were skipped.
        /// </summary>
        private static bool installed;

        internal static void Install(Harmony harmony)
        {
            if (installed)
            {
                return;
            }
            installed = true;

            // The probe string picks the Probe methods by name, probe + "Prefix" and probe +
            // "Finalizer", so each string must match a pair below.
            TryPatch(harmony, typeof(SphereSearch), "RefreshCandidates", "Sphere", Type.EmptyTypes);
            TryPatch(harmony, typeof(SphereSearch), "OrderCandidatesByDistance", "Sort", Type.EmptyTypes);
            TryPatch(harmony, typeof(SphereSearch), "FilterCandidatesByDistinctHurtBoxEntities", "Distinct", Type.EmptyTypes);
            TryPatch(harmony, typeof(SphereSearch), "FilterCandidatesByHurtBoxTeam", "Team", Type.EmptyTypes);
            TryPatch(harmony, typeof(RadialForce), "SearchForTargets", "Radial", Type.EmptyTypes);
            TryPatch(harmony, typeof(RadialForce), "ApplyPullToHurtBox", "Pull", Type.EmptyTypes);
            TryPatch(harmony, typeof(EquipmentSlot), "FireTeamWarCry", "WarCry", Type.EmptyTypes);
            // Parameter types pick the (EffectIndex, EffectData, bool) overload of SpawnEffect.
            TryPatch(harmony, typeof(EffectManager), "SpawnEffect",
                "Effect", new Type[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) });
            TryPatch(harmony, typeof(BaseAI), "ManagedFixedUpdate", "Ai", Type.EmptyTypes);
            TryPatch(harmony, typeof(NodeGraphNavigationSystem), "UpdateAgent", "Path", Type.EmptyTypes);
            TryPatch(harmony, typeof(SmoothTrailMesh), "LateUpdate", "Trail", Type.EmptyTypes);
            TryPatch(harmony, typeof(NetworkIdentity), "UNetUpdate", "UNet", Type.EmptyTypes);
            TryPatch(harmony, typeof(OrbEffectSingleton), "Update", "Orb", Type.EmptyTypes);
        }

        internal static void Uninstall(Harmony harmony)
        {
            if (!installed)
            {
                return;
            }
            // Removes every patch made under this Harmony instance's id, not just the probes.
            harmony.UnpatchAll(harmony.Id);
            installed = false;
        }

        private static void TryPatch(Harmony harmony, Type type, string method, string probe, params Type[] parameterTypes)
        {
            // With no parameter types the method is looked up by name alone. A missing method is
            // logged and skipped while the other targets are still patched.
            MethodInfo target = parameterTypes.Length == 0 ? AccessTools.Method(type, method) : AccessTools.Method(type, method, parameterTypes);
            if (target == null)
            {
                RORO.GlobalLogger?.LogWarning("Hitch probe skipped " + type.Name + "." + method + ": method was not found.");
                return;
            }

            // Harmony passes the prefix's __state to the finalizer of the same call, and
            // __exception holds the thrown exception or null.
            harmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(Probe), probe + "Prefix")),
                finalizer: new HarmonyMethod(AccessTools.Method(typeof(Probe), probe + "Finalizer")));
        }

        private static class Probe
        {
            internal static void SpherePrefix(out long __state) { Begin(out __state); }
            internal static Exception SphereFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.SphereRefresh, __state, __exception); }
            internal static void SortPrefix(out long __state) { Begin(out __state); }
            internal static Exception SortFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.SphereSort, __state, __exception); }
            internal static void DistinctPrefix(out long __state) { Begin(out __state); }
            internal static Exception DistinctFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.SphereDistinct, __state, __exception); }
            internal static void TeamPrefix(out long __state) { Begin(out __state); }
            internal static Exception TeamFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.SphereTeam, __state, __exception); }
            internal static void RadialPrefix(out long __state) { Begin(out __state); }
            internal static Exception RadialFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.RadialSearch, __state, __exception); }
            internal static void PullPrefix(out long __state) { Begin(out __state); }
            internal static Exception PullFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.RadialPull, __state, __exception); }
            internal static void WarCryPrefix(out long __state) { Begin(out __state); }
            internal static Exception WarCryFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.WarCry, __state, __exception); }
            internal static void EffectPrefix(out long __state) { Begin(out __state); }
            internal static Exception EffectFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.SpawnEffect, __state, __exception); }
            internal static void AiPrefix(out long __state) { Begin(out __state); }
            internal static Exception AiFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.AiTick, __state, __exception); }
            internal static void PathPrefix(out long __state) { Begin(out __state); }
            internal static Exception PathFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.PathAgent, __state, __exception); }
            internal static void TrailPrefix(out long __state) { Begin(out __state); }
            internal static Exception TrailFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.SmoothTrail, __state, __exception); }
            internal static void UNetPrefix(out long __state) { Begin(out __state); }
            internal static Exception UNetFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.UNetUpdate, __state, __exception); }
            internal static void OrbPrefix(out long __state) { Begin(out __state); }
            internal static Exception OrbFinalizer(long __state, Exception __exception) { return End(HitchProbes.Id.OrbUpdate, __state, __exception); }

            private static void Begin(out long state)
            {
                // 0 marks a call that started while disarmed, so End records neither time nor a
                // call for it.
                state = HitchProbes.Armed ? Stopwatch.GetTimestamp() : 0L;
            }

            private static Exception End(HitchProbes.Id id, long state, Exception exception)
            {
                // A call that started armed is recorded even if Armed is cleared before it ends.
                if (state != 0L)
                {
                    HitchProbes.Add(id, Stopwatch.GetTimestamp() - state);
                }
                // Returning the exception unchanged makes Harmony rethrow it, so the probe never
                // alters the method's outcome.
                return exception;
            }
        }
    }
}
