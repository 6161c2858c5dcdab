// Stand-in for the parts of Unity that the profiler (Hitch Watch, dump notice) reads: profiler
// recorders, frame timings, camera render callbacks and keyboard input. Nothing
// is measured or rendered: no recorder can be fed, the GPU time is what the host sets, and the
// cameras' callbacks are raised when the frame is rendered.
using System.Collections.Generic;

namespace Unity.Profiling
{
    public partial struct ProfilerCategory
    {
        readonly string name;
        ProfilerCategory(string name) { this.name = name; }
        public override string ToString() => name;
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Particles => new ProfilerCategory("Particles");
        public static ProfilerCategory Gui => new ProfilerCategory("Gui");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
    }

    [System.Flags]
    public enum ProfilerRecorderOptions { CollectOnlyOnCurrentThread = 1, WrapAroundWhenCapacityReached = 2, SumAllSamplesInFrame = 4 }

    public enum ProfilerMarkerDataUnit : byte { Undefined, TimeNanoseconds, Bytes, Count }

    /// <summary>The plain engine has no profiler markers, so every recorder starts not valid.</summary>
    public partial struct ProfilerRecorder : System.IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => default;
        public bool Valid => false;
        public ProfilerMarkerDataUnit UnitType => ProfilerMarkerDataUnit.Undefined;
        public long LastValue => 0;
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    public partial struct FrameTiming
    {
        public double gpuFrameTime;
    }

    public static partial class FrameTimingManager
    {
        static FrameTiming captured;

        /// <summary>The host's part: the GPU time in ms of the frames that follow (0: the GPU gives none).</summary>
        public static double hostGpuFrameTime { get; set; }

        public static void CaptureFrameTimings() => captured.gpuFrameTime = hostGpuFrameTime;

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (numFrames == 0 || timings.Length == 0 || captured.gpuFrameTime <= 0) return 0;
            timings[0] = captured;
            return 1;
        }
    }

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        // Rendering the frame: each enabled camera is culled and "rendered" in turn.
        internal static void RaiseRenderCallbacks()
        {
            foreach (Camera camera in FindObjectsOfType<Camera>())
            {
                onPreCull?.Invoke(camera);
                onPostRender?.Invoke(camera);
            }
        }
    }


    public enum KeyCode { None, F10 }

    public static partial class Input
    {
        // Each held key with the frame in which it went down.
        static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();

        public static bool GetKeyDown(KeyCode key) { lock (held) return held.TryGetValue(key, out int frame) && frame == Time.frameCount; }

        /// <summary>The host's part: presses or releases a key; a press reads as down during the next frame.</summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            lock (held)
            {
                if (!pressed) held.Remove(key);
                else if (!held.ContainsKey(key)) held[key] = Time.frameCount + 1;
            }
        }
    }
}
