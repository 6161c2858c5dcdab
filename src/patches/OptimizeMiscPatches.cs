/*
 * Harmony patches for the game that cut repeated work in four areas: morgue history reports,
 * network sync, Animator parameter messages and tether controllers. A prefix asks
 * MorgueHistoryRunReportCache for a decoded RunReport and a postfix stores one, and two
 * history-changing calls empty that cache. Projectile and character network sync only sample poses
 * once their send interval has passed, and hand the work to ParallelSnapshotGather when it is
 * enabled. The two tether controllers' FixedUpdate bodies are rewritten so their GetComponent
 * calls go through OptimizedComponentCache.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace ROR_O.patches
{
	/// <summary>
	/// MorgueManager.HistoryFileInfo.LoadRunReport performs disk IO and deserialization on demand.
	/// History views reuse already-decoded reports during the current lifetime.
	/// </summary>
	[HarmonyPatch(typeof(MorgueManager.HistoryFileInfo), nameof(MorgueManager.HistoryFileInfo.LoadRunReport))]
	public static class OptimizeMorgueHistoryFileInfoLoadRunReportPatch
	{
		/// <summary>
		/// On a non-null cache hit for this history entry, the report becomes the result and
		/// returning false skips the disk load. A cached null counts as a miss, so the original
		/// runs again.
		/// </summary>
		[HarmonyPrefix]
		static bool Prefix(MorgueManager.HistoryFileInfo __instance, ref RunReport __result)
		{
			if (MorgueHistoryRunReportCache.TryGet(__instance, out RunReport report) && report != null)
			{
				__result = report;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Harmony runs postfixes even when the prefix skipped the original, so a cache hit is
		/// stored again here. Whatever the original returned, null included, is passed to Store.
		/// </summary>
		[HarmonyPostfix]
		static void Postfix(MorgueManager.HistoryFileInfo __instance, RunReport __result)
		{
			MorgueHistoryRunReportCache.Store(__instance, __result);
		}
	}

	/// <summary>
	/// New history entries replace a file and shift every visible entry. Clear only after that
	/// mutation so unchanged entries do not force repeated disk deserialization.
	/// </summary>
	[HarmonyPatch(typeof(MorgueManager), nameof(MorgueManager.AddRunReportToHistory))]
	public static class OptimizeMorgueAddRunReportToHistoryPatch
	{
		/// <summary>
		/// Runs after the new report has been added, so later LoadRunReport calls miss the cache
		/// and decode again.
		/// </summary>
		[HarmonyPostfix]
		static void Postfix()
		{
			MorgueHistoryRunReportCache.Clear();
		}
	}

	/// <summary>
	/// Clears the cache the same way once EnforceHistoryLimit has returned.
	/// </summary>
	[HarmonyPatch(typeof(MorgueManager), nameof(MorgueManager.EnforceHistoryLimit))]
	public static class OptimizeMorgueEnforceHistoryLimitPatch
	{
		[HarmonyPostfix]
		static void Postfix()
		{
			MorgueHistoryRunReportCache.Clear();
		}
	}

	/// <summary>
	/// Keeps vanilla's Animator parameter wire format while avoiding a read/copy/write array cycle.
	/// </summary>
	internal sealed class WriterBackedAnimationParametersMessage : MessageBase
	{
		/// <summary>
		/// Written first by Serialize, ahead of the parameter bytes.
		/// </summary>
		public NetworkInstanceId netId;
		/// <summary>
		/// Its AsArray buffer can be longer than the data actually written, which is why
		/// parameterLength is kept alongside it.
		/// </summary>
		public NetworkWriter parametersWriter;
		/// <summary>
		/// Number of leading bytes of parametersWriter's buffer to send; zero or less sends an
		/// empty array.
		/// </summary>
		public int parameterLength;

		/// <summary>
		/// Writes netId, then a length-prefixed byte block. A missing writer or a non-positive
		/// length still writes an empty block, so the message layout is the same either way.
		/// </summary>
		public override void Serialize(NetworkWriter writer)
		{
			writer.Write(netId);
			if (parametersWriter == null || parameterLength <= 0)
			{
				writer.WriteBytesAndSize(null, 0);
				return;
			}
			writer.WriteBytesAndSize(parametersWriter.AsArray(), parameterLength);
		}
	}

	/// <summary>
	/// Samples the projectile pose only once the network send interval has elapsed, then marks
	/// position and rotation dirty only when they changed.
	/// </summary>
	[HarmonyPatch(typeof(RoR2.Projectile.ProjectileNetworkTransform), "CheckForUpdateAndPushUpdatesIfNeeded")]
	public static class SampleProjectileSyncAtSendIntervalPatch
	{
		/// <summary>
		/// Dirty bits passed to SetDirtyBit: 1 for position, 2 for rotation.
		/// </summary>
		const uint PositionDirtyBit = 1U;
		const uint RotationDirtyBit = 2U;
		/// <summary>
		/// Field and method handles for the private projectile state that this prefix reads and
		/// writes directly.
		/// </summary>
		static readonly AccessTools.FieldRef<NetworkBehaviour, float> LastSendTimeRef = AccessTools.FieldRefAccess<NetworkBehaviour, float>("m_LastSendTime");
		static readonly AccessTools.FieldRef<RoR2.Projectile.ProjectileNetworkTransform, bool> NeedsUpdateFlagRef = AccessTools.FieldRefAccess<RoR2.Projectile.ProjectileNetworkTransform, bool>("needsUpdate");
		static readonly AccessTools.FieldRef<RoR2.Projectile.ProjectileNetworkTransform, Transform> TransformRef = AccessTools.FieldRefAccess<RoR2.Projectile.ProjectileNetworkTransform, Transform>("transform");
		static readonly Func<RoR2.Projectile.ProjectileNetworkTransform, bool> NeedsUpdate = AccessTools.MethodDelegate<Func<RoR2.Projectile.ProjectileNetworkTransform, bool>>(
			AccessTools.Method(typeof(RoR2.Projectile.ProjectileNetworkTransform), "NeedsUpdate"));

		/// <summary>
		/// Always returns false, so the original method never runs. This prefix does not update
		/// m_LastSendTime. Example: interval 0.1, last send 5.0. At time 5.08 the gap is 0.08,
		/// which is &lt;= 0.1, so it returns early. At 5.1 the gap equals the interval and it still
		/// returns.
		/// </summary>
		static bool Prefix(RoR2.Projectile.ProjectileNetworkTransform __instance)
		{
			if (Time.time - LastSendTimeRef(__instance) <= __instance.GetNetworkSendInterval())
			{
				return false;
			}
			// With parallel gathering on, the projectile is queued without checking NeedsUpdate
			// here.
			if (ParallelSnapshotGather.Enabled)
			{
				ParallelSnapshotGather.QueueProjectile(__instance);
				return false;
			}
			if (!NeedsUpdate(__instance))
			{
				return false;
			}
			// Reads the world pose once and commits it on the main thread.
			Transform transform = TransformRef(__instance);
			Vector3 position = transform.position;
			Quaternion rotation = transform.rotation;
			CommitProjectile(__instance, position, rotation);
			return false;
		}

		/// <summary>
		/// Compares with Equals, which in Unity is an exact component match rather than the
		/// approximate ==, so any tiny change sets that field's dirty bit. Position and rotation
		/// are marked separately.
		/// </summary>
		internal static void CommitProjectile(RoR2.Projectile.ProjectileNetworkTransform projectile, Vector3 position, Quaternion rotation)
		{
			if (!position.Equals(projectile.serverPosition))
			{
				projectile.serverPosition = position;
				projectile.SetDirtyBit(PositionDirtyBit);
			}
			if (!rotation.Equals(projectile.serverRotation))
			{
				projectile.serverRotation = rotation;
				projectile.SetDirtyBit(RotationDirtyBit);
			}
			// Cleared even when neither value changed, so the same pose is not checked again until
			// something sets the flag.
			NeedsUpdateFlagRef(projectile) = false;
		}
	}

	/// <summary>
	/// Skips the vanilla physics step for characters with effective authority unless a debug timer is
	/// active; their snapshots are built at send time instead.
	/// </summary>
	[HarmonyPatch(typeof(RoR2.Networking.CharacterNetworkTransform), "FixedUpdate")]
	public static class SkipUnsentCharacterSnapshotPatch
	{
		static readonly AccessTools.FieldRef<RoR2.Networking.CharacterNetworkTransform, float> DebugPositionTimerRef = AccessTools.FieldRefAccess<RoR2.Networking.CharacterNetworkTransform, float>("debugPositionTimer");
		static readonly AccessTools.FieldRef<RoR2.Networking.CharacterNetworkTransform, float> DebugColorTimerRef = AccessTools.FieldRefAccess<RoR2.Networking.CharacterNetworkTransform, float>("debugColorTimer");

		/// <summary>
		/// Non-authority characters and authority characters with a running debug timer keep the
		/// vanilla FixedUpdate. Every other authority character skips it, since its snapshot is
		/// built in the manager patch below.
		/// </summary>
		static bool Prefix(RoR2.Networking.CharacterNetworkTransform __instance)
		{
			if (!__instance.hasEffectiveAuthority)
			{ return true; }
			if (DebugPositionTimerRef(__instance) > 0f || DebugColorTimerRef(__instance) > 0f)
			{ return true; }
			return false;
		}
	}

	/// <summary>
	/// Builds snapshots only for characters with effective authority whose transmit interval has elapsed,
	/// then processes the snapshot queue.
	/// </summary>
	[HarmonyPatch(typeof(RoR2.Networking.CharacterNetworkTransformManager), "FixedUpdate")]
	public static class BuildCharacterSnapshotAtSendPatch
	{
		delegate RoR2.Networking.CharacterNetworkTransform.Snapshot BuildSnapshotDelegate(RoR2.Networking.CharacterNetworkTransform instance);
		delegate void ProcessQueueDelegate(RoR2.Networking.CharacterNetworkTransformManager instance);

		static readonly BuildSnapshotDelegate BuildSnapshot = AccessTools.MethodDelegate<BuildSnapshotDelegate>(
			AccessTools.Method(typeof(RoR2.Networking.CharacterNetworkTransform), "BuildSnapshot"));
		static readonly ProcessQueueDelegate ProcessQueue = AccessTools.MethodDelegate<ProcessQueueDelegate>(
			AccessTools.Method(typeof(RoR2.Networking.CharacterNetworkTransformManager), "ProcessQueue"));
		static readonly AccessTools.FieldRef<RoR2.Networking.CharacterNetworkTransformManager, Queue<RoR2.Networking.CharacterNetworkTransformManager.NetSnapshot>> SnapshotQueueRef = AccessTools.FieldRefAccess<RoR2.Networking.CharacterNetworkTransformManager, Queue<RoR2.Networking.CharacterNetworkTransformManager.NetSnapshot>>("snapshotQueue");

		/// <summary>
		/// Always returns false. With no NetworkManager, or in single player, nothing is built and
		/// the queue is not processed at all.
		/// </summary>
		static bool Prefix(RoR2.Networking.CharacterNetworkTransformManager __instance)
		{
			if (!NetworkManager.singleton || RoR2.RoR2Application.isInSinglePlayer)
			{ return false; }

			ReadOnlyCollection<RoR2.Networking.CharacterNetworkTransform> instances = RoR2.Networking.CharacterNetworkTransform.readOnlyInstancesList;
			float fixedTime = Time.fixedTime;
			Queue<RoR2.Networking.CharacterNetworkTransformManager.NetSnapshot> queue = SnapshotQueueRef(__instance);
			for (int i = 0; i < instances.Count; i++)
			{
				RoR2.Networking.CharacterNetworkTransform instance = instances[i];
				// Skips characters without effective authority and those whose interval has not
				// passed. Example: interval 0.05, last transmit 2.00, fixed time 2.04 gives 0.04
				// <= 0.05, so it skips.
				if (!instance.hasEffectiveAuthority || fixedTime - instance.lastPositionTransmitTime <= instance.positionTransmitInterval)
				{ continue; }

				// The timestamp is set before the parallel branch, so queued characters also count
				// as transmitted for this interval.
				instance.lastPositionTransmitTime = fixedTime;
				if (ParallelSnapshotGather.Enabled)
				{
					ParallelSnapshotGather.QueueCharacter(__instance, instance);
					continue;
				}
				// UsesMotorPosition selects ParallelSnapshotGather's builder over vanilla
				// BuildSnapshot. The result is kept as newestNetSnapshot and also queued for
				// sending.
				instance.newestNetSnapshot = ParallelSnapshotGather.UsesMotorPosition ? ParallelSnapshotGather.BuildCharacterSnapshot(instance) : BuildSnapshot(instance);
				queue.Enqueue(new RoR2.Networking.CharacterNetworkTransformManager.NetSnapshot
				{
					gameObject = instance.gameObject,
					snapshot = instance.newestNetSnapshot
				});
			}

			// Calls ProcessQueue repeatedly while the queue has entries, so the loop ends only
			// once that method has emptied it.
			while (queue.Count > 0)
			{
				ProcessQueue(__instance);
			}
			return false;
		}
	}



	/// <summary>
	/// Replaces CharacterMotor and Rigidbody GetComponent lookups in tether controllers with cached lookups.
	/// </summary>
	[HarmonyPatch(typeof(JailerTetherController), nameof(JailerTetherController.FixedUpdate))]
	public static class OptimizeJailerTetherControllerPatch
	{
		/// <summary>
		/// The MethodInfos below are the GameObject.GetComponent calls being searched for and their
		/// cached replacements. The CharacterMotor overload that takes a GameObject is picked
		/// explicitly by its parameter types.
		/// </summary>
		static readonly System.Reflection.MethodInfo GameObjectGetCharacterMotorMethod =
			OptimizeGetComponentPatchTools.MakeGameObjectGetComponentMethod(typeof(RoR2.CharacterMotor));
		static readonly System.Reflection.MethodInfo GameObjectGetRigidbodyMethod =
			OptimizeGetComponentPatchTools.MakeGameObjectGetComponentMethod(typeof(UnityEngine.Rigidbody));
		static readonly System.Reflection.MethodInfo CachedCharacterMotorMethod =
			AccessTools.Method(typeof(OptimizedComponentCache), nameof(OptimizedComponentCache.GetCharacterMotor), new Type[] { typeof(UnityEngine.GameObject) });
		static readonly System.Reflection.MethodInfo CachedRigidbodyMethod =
			AccessTools.Method(typeof(OptimizedComponentCache), nameof(OptimizedComponentCache.GetRigidbody));

		[HarmonyTranspiler]
		static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
		{
			// Each instruction is tried against the CharacterMotor swap first, then the Rigidbody
			// swap. One that matches either counts once and is yielded in its original position.
			int replacements = 0;
			foreach (var instruction in instructions)
			{
				if (OptimizeGetComponentPatchTools.ReplaceCall(instruction, GameObjectGetCharacterMotorMethod, CachedCharacterMotorMethod)
					|| OptimizeGetComponentPatchTools.ReplaceCall(instruction, GameObjectGetRigidbodyMethod, CachedRigidbodyMethod))
				{
					replacements++;
				}
				yield return instruction;
			}

			// Logged only after Harmony has read every instruction, so the count covers the whole
			// method.
			RORO.GlobalLogger?.LogInfo($"JailerTetherController.FixedUpdate optimized: cached GetComponent calls={replacements}");
		}
	}

	/// <summary>
	/// Replaces CharacterMotor and Rigidbody GetComponent lookups in tether controllers with cached lookups.
	/// </summary>
	[HarmonyPatch(typeof(TarTetherController), nameof(TarTetherController.FixedUpdate))]
	public static class OptimizeTarTetherControllerPatch
	{
		/// <summary>
		/// Same lookup pairs as the Jailer patch, resolved separately for this class.
		/// </summary>
		static readonly System.Reflection.MethodInfo GameObjectGetCharacterMotorMethod =
			OptimizeGetComponentPatchTools.MakeGameObjectGetComponentMethod(typeof(RoR2.CharacterMotor));
		static readonly System.Reflection.MethodInfo GameObjectGetRigidbodyMethod =
			OptimizeGetComponentPatchTools.MakeGameObjectGetComponentMethod(typeof(UnityEngine.Rigidbody));
		static readonly System.Reflection.MethodInfo CachedCharacterMotorMethod =
			AccessTools.Method(typeof(OptimizedComponentCache), nameof(OptimizedComponentCache.GetCharacterMotor), new Type[] { typeof(UnityEngine.GameObject) });
		static readonly System.Reflection.MethodInfo CachedRigidbodyMethod =
			AccessTools.Method(typeof(OptimizedComponentCache), nameof(OptimizedComponentCache.GetRigidbody));

		[HarmonyTranspiler]
		static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
		{
			// Same single-pass swap as the Jailer transpiler, applied to
			// TarTetherController.FixedUpdate.
			int replacements = 0;
			foreach (var instruction in instructions)
			{
				if (OptimizeGetComponentPatchTools.ReplaceCall(instruction, GameObjectGetCharacterMotorMethod, CachedCharacterMotorMethod)
					|| OptimizeGetComponentPatchTools.ReplaceCall(instruction, GameObjectGetRigidbodyMethod, CachedRigidbodyMethod))
				{
					replacements++;
				}
				yield return instruction;
			}

			// Reports how many calls were swapped. Zero means neither lookup was found in the
			// method body.
			RORO.GlobalLogger?.LogInfo($"TarTetherController.FixedUpdate optimized: cached GetComponent calls={replacements}");
		}
	}
}
