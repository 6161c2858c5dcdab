// Stand-in for Unity's player loop (UnityEngine.LowLevel / UnityEngine.PlayerLoop). It keeps the
// named stages and runs each system in order every frame: the engine's own systems are told
// apart by their type, and systems a plug-in inserts run through their updateDelegate.
// PlayerLoop.RunFrame is the host's part: one call runs one frame.
using System;
using System.Collections.Generic;
using UnityEngine.PlayerLoop;

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        /// <summary>
        /// updateFunction and loopConditionFunction are stored but never read here, unlike Unity,
        /// which calls an engine system through its updateFunction pointer; this stub tells its own
        /// systems apart by type instead.
        /// </summary>
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public override string ToString() => type?.Name ?? "";
    }

    public static partial class PlayerLoop
    {
        static PlayerLoopSystem current = GetDefaultPlayerLoop();

        // A copy, as Unity hands out: a change takes effect through SetPlayerLoop, from the next frame.
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        static PlayerLoopSystem Copy(PlayerLoopSystem s) { s.subSystemList = s.subSystemList == null ? null : Array.ConvertAll(s.subSystemList, Copy); return s; }
        /// <summary>
        /// The struct is kept as given, its subsystem arrays shared with the caller, so later edits
        /// to those arrays change the next frames without another call; Unity copies the loop into
        /// the engine when this is called.
        /// </summary>
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        /// <summary>
        /// Far fewer systems than Unity's default loop: Initialization, EarlyUpdate and PreUpdate
        /// hold none, and the other stages hold only the few listed.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            PlayerLoopSystem Stage(Type type, params Type[] subs) => new PlayerLoopSystem
            {
                type = type,
                subSystemList = Array.ConvertAll(subs, t => new PlayerLoopSystem { type = t })
            };
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Stage(typeof(Initialization)),
                    Stage(typeof(EarlyUpdate)),
                    Stage(typeof(FixedUpdate), typeof(FixedUpdate.ScriptRunBehaviourFixedUpdate), typeof(FixedUpdate.PhysicsFixedUpdate)),
                    Stage(typeof(PreUpdate)),
                    Stage(typeof(Update), typeof(Update.ScriptRunBehaviourUpdate)),
                    Stage(typeof(PreLateUpdate), typeof(PreLateUpdate.DirectorUpdateAnimationBegin), typeof(PreLateUpdate.DirectorUpdateAnimationEnd),
                        typeof(PreLateUpdate.ParticleSystemBeginUpdateAll), typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Stage(typeof(PostLateUpdate), typeof(PostLateUpdate.PlayerUpdateCanvases), typeof(PostLateUpdate.ParticleSystemEndUpdateAll),
                        typeof(PostLateUpdate.UpdateAllRenderers), typeof(PostLateUpdate.UpdateAllSkinnedMeshes), typeof(PostLateUpdate.FinishFrameRendering),
                        typeof(PostLateUpdate.PresentAfterDraw)),
                }
            };
        }

        /// <summary>
        /// The host's part: runs one frame of the current player loop, <paramref name="deltaTime"/>
        /// seconds long.
        /// </summary>
        public static void RunFrame(float deltaTime = 1f / 60f) => PlayerLoopHost.RunFrame(current, deltaTime);
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct PhysicsFixedUpdate { }
    }
    public struct PreUpdate { }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
    }
    public struct PreLateUpdate
    {
        public struct DirectorUpdateAnimationBegin { }
        public struct DirectorUpdateAnimationEnd { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct ScriptRunBehaviourLateUpdate { }
    }
    public struct PostLateUpdate
    {
        public struct PlayerUpdateCanvases { }
        public struct ParticleSystemEndUpdateAll { }
        public struct UpdateAllRenderers { }
        public struct UpdateAllSkinnedMeshes { }
        public struct FinishFrameRendering { }
        public struct PresentAfterDraw { }
    }
}

namespace UnityEngine
{
    using UnityEngine.LowLevel;

    internal static partial class PlayerLoopHost
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static float fixedAccumulator;

        /// <summary>What the engine itself does for each of its own systems, by the system's type.</summary>
        internal static readonly Dictionary<Type, Action> Native = new Dictionary<Type, Action>
        {
            [typeof(FixedUpdate.ScriptRunBehaviourFixedUpdate)] = () => SendAll("FixedUpdate"),
            // The frame's time passes while its scripts run, so nothing waits between frames.
            [typeof(Update.ScriptRunBehaviourUpdate)] = () => { Time.realtimeSinceStartupAsDouble += Time.unscaledDeltaTime; RunStarts(); SendAll("Update"); },
            [typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () => SendAll("LateUpdate"),
            [typeof(PostLateUpdate.FinishFrameRendering)] = () => { Camera.RaiseRenderCallbacks(); GUI.RunPass(SendAll); },
        };

        internal static void Register(Behaviour b) { lock (behaviours) behaviours.Add(b); }
        internal static void Unregister(Behaviour b) { lock (behaviours) behaviours.Remove(b); }

        static void RunStarts()
        {
            foreach (Behaviour b in Snapshot())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Send(b, "Start"); }
        }

        internal static void SendAll(string message)
        {
            foreach (Behaviour b in Snapshot())
                if (b.isActiveAndEnabled && Messages.Find(b.GetType(), message) != null) Messages.Send(b, message);
        }

        static Behaviour[] Snapshot() { lock (behaviours) return behaviours.ToArray(); }

        internal static void RunFrame(PlayerLoopSystem root, float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.unscaledTime += dt;
            Time.time += Time.deltaTime;
            RunStarts();
            if (root.subSystemList != null)
                foreach (PlayerLoopSystem stage in root.subSystemList)
                {
                    if (stage.type == typeof(FixedUpdate)) RunFixed(stage);
                    else Run(stage);
                }
            FlushDestroyed();
        }

        static void RunFixed(PlayerLoopSystem stage)
        {
            float frameDelta = Time.deltaTime;
            fixedAccumulator += frameDelta;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Run(stage);
            }
            Time.deltaTime = frameDelta;
        }

        static void Run(PlayerLoopSystem system)
        {
            if (system.type != null && Native.TryGetValue(system.type, out Action native)) native();
            try { system.updateDelegate?.Invoke(); }
            catch (Exception error) { Debug.LogException(error); }
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem sub in system.subSystemList) Run(sub);
        }

        internal static void FlushDestroyed()
        {
            Object[] pending = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object o in pending) if (o) o.DestroyNow();
        }
    }
}
