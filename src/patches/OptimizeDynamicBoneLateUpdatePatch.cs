using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ROR_O.patches;

/// <summary>
/// The Dynamic Bones throttle. DynamicBoneLateUpdatePatch asks it first whether a bone runs its
/// LateUpdate this frame; it is not a Harmony patch of its own.
/// </summary>
internal static class OptimizeDynamicBoneLateUpdatePatch
{
	private const string Section = "Dynamic Bones";
	// Destroyed bones are dropped from the table this often, in frames.
	private const int PruneFrames = 600;

	private static ConfigEntry<bool> throttle;
	private static ConfigEntry<int> invisibleInterval;
	private static ConfigEntry<int> graceFrames;
	private static ConfigEntry<float> midDistance;
	private static ConfigEntry<float> farDistance;
	private static ConfigEntry<int> midInterval;
	private static ConfigEntry<int> farInterval;

	private sealed class BoneState
	{
		public Renderer[] Renderers;
		public int LastVisibleFrame;
		public int LastRunFrame = int.MinValue / 2;
	}

	/// <summary>
	/// Keyed by reference, so a destroyed bone is still found and pruned.
	/// </summary>
	private static readonly Dictionary<DynamicBone, BoneState> States = new Dictionary<DynamicBone, BoneState>(ReferenceComparer<DynamicBone>.Instance);
	private static readonly List<DynamicBone> Dead = new List<DynamicBone>();
	private static int nextPrune;
	private static int cameraFrame = -1;
	private static Camera camera;

	/// <summary>
	/// Binds the throttle in the Dynamic Bones profile group and ends the group, so that
	/// RegisterDynamicBoneJobsPatch can join it later. Defaults are the Performance preset.
	/// </summary>
	public static void Bind(ConfigFile config)
	{
		throttle = config.Bind(Section, "Invisible Throttling", true, OptionCopy.BoneThrottle);
		invisibleInterval = config.Bind(Section, "Invisible Update Interval", 4, OptionCopy.BoneInvisibleInterval);
		graceFrames = config.Bind(Section, "Recently Visible Grace Frames", 30, OptionCopy.BoneGrace);
		midDistance = config.Bind(Section, "Visible Mid Distance", 40f, OptionCopy.BoneMidDistance);
		farDistance = config.Bind(Section, "Visible Far Distance", 80f, OptionCopy.BoneFarDistance);
		midInterval = config.Bind(Section, "Visible Mid Update Interval", 2, OptionCopy.BoneMidInterval);
		farInterval = config.Bind(Section, "Visible Far Update Interval", 3, OptionCopy.BoneFarInterval);

		// Lossless throttles only bones off screen; visible ones keep every frame.
		ConfigEntry<SettingsProfiles.Profile> profile = SettingsProfiles.Begin(config, Section, OptionCopy.BoneProfile);
		SettingsProfiles.Add(throttle, true, true, true);
		SettingsProfiles.Add(invisibleInterval, 2, 4, 8);
		SettingsProfiles.Add(graceFrames, 60, 30, 10);
		SettingsProfiles.Add(midDistance, 60f, 40f, 25f);
		SettingsProfiles.Add(farDistance, 120f, 80f, 50f);
		SettingsProfiles.Add(midInterval, 1, 2, 3);
		SettingsProfiles.Add(farInterval, 1, 3, 5);
		SettingsProfiles.End();

		RiskOfOptionsIntegration.Hold(new RiskOfOptionsCatalog
		{
			DynamicBonesProfile = profile,
			EnableDynamicBoneInvisibleThrottling = throttle,
			DynamicBoneInvisibleUpdateInterval = invisibleInterval,
			DynamicBoneRecentlyVisibleGraceFrames = graceFrames,
			DynamicBoneVisibleMidDistance = midDistance,
			DynamicBoneVisibleFarDistance = farDistance,
			DynamicBoneVisibleMidUpdateInterval = midInterval,
			DynamicBoneVisibleFarUpdateInterval = farInterval
		});
	}

	/// <summary>
	/// Whether this bone runs its LateUpdate this frame. Called once per bone and frame.
	/// </summary>
	public static bool ShouldSimulate(DynamicBone bone)
	{
		if (throttle == null || !throttle.Value)
		{
			return true;
		}
		int frame = Time.frameCount;
		Prune(frame);
		if (!States.TryGetValue(bone, out BoneState state))
		{
			// The rig's renderers sit under the same character object as its bones. A bone first
			// seen off screen gets the grace from here.
			state = new BoneState
			{
				Renderers = bone.transform.root.GetComponentsInChildren<Renderer>(true),
				LastVisibleFrame = frame
			};
			States.Add(bone, state);
		}
		if (state.Renderers.Length == 0)
		{
			return true;
		}

		int interval = 1;
		if (AnyVisible(state.Renderers))
		{
			state.LastVisibleFrame = frame;
			interval = VisibleInterval(bone.transform.position);
		}
		else if (frame - state.LastVisibleFrame > graceFrames.Value)
		{
			// An interval of 1 would not throttle at all.
			interval = Math.Max(2, invisibleInterval.Value);
		}
		if (interval > 1 && frame - state.LastRunFrame < interval)
		{
			return false;
		}
		state.LastRunFrame = frame;
		return true;
	}

	private static bool AnyVisible(Renderer[] renderers)
	{
		for (int i = 0; i < renderers.Length; i++)
		{
			if (renderers[i] && renderers[i].isVisible)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The far distance and interval are raised to the mid ones when set lower, so the tiers stay
	/// ordered. Without a camera a visible bone runs every frame.
	/// </summary>
	private static int VisibleInterval(Vector3 position)
	{
		if (cameraFrame != Time.frameCount)
		{
			// Looked up once a frame: every bone of the frame measures from the same camera.
			cameraFrame = Time.frameCount;
			camera = Camera.main;
		}
		if (!camera)
		{
			return 1;
		}
		float mid = midDistance.Value;
		float far = Mathf.Max(farDistance.Value, mid);
		float distanceSqr = (position - camera.transform.position).sqrMagnitude;
		if (distanceSqr < mid * mid)
		{
			return 1;
		}
		int midFrames = Math.Max(1, midInterval.Value);
		return distanceSqr >= far * far ? Math.Max(farInterval.Value, midFrames) : midFrames;
	}

	private static void Prune(int frame)
	{
		if (frame < nextPrune)
		{
			return;
		}
		nextPrune = frame + PruneFrames;
		foreach (DynamicBone bone in States.Keys)
		{
			if (bone == null)
			{
				Dead.Add(bone);
			}
		}
		for (int i = 0; i < Dead.Count; i++)
		{
			States.Remove(Dead[i]);
		}
		Dead.Clear();
	}
}
