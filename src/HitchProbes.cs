/*
 * Accumulates Stopwatch ticks for named frame phases and for probed methods, plus call counts per
 * method, and formats them as compact text. Writers add into the live arrays through AddPhase, Add
 * or Note. PublishFrame closes a frame: it copies live totals into the frame arrays, adds them to
 * the window totals and zeroes the live arrays. Hold snapshots the published frame for AppendHeld,
 * while AppendWindow writes per-frame averages over the window and then clears it. Phases are
 * written as name:micros joined by ';' and ending with '|'; methods are written as
 * name:micros/calls, with calls per frame to two decimals.
 */
using System;

namespace ROR_O
{
    internal static class HitchProbes
    {
        /// <summary>
        /// While false, the probes and Note take no timestamps, so nothing new is recorded.
        /// </summary>
        internal static bool Armed { get; set; }
        /// <summary>
        /// Order must match MethodNames.
        /// </summary>
        internal enum Id
        {
            SphereRefresh,
            SphereSort,
            SphereDistinct,
            SphereTeam,
            RadialSearch,
            RadialPull,
            WarCry,
            SpawnEffect,
            AiTick,
            PathAgent,
            Prewarm,
            DynBone,
            EffectPin,
            EffectWarm,
            EffectCull,
            EffectPeak,
            ElitePin,
            SpawnImmunity,
            ProgressRings,
            SmoothTrail,
            UNetUpdate,
            OrbUpdate,
            /// <summary>
            /// Count sizes the method arrays and is not a probe; MethodNames needs one entry for
            /// each of the 22 values before it.
            /// </summary>
            Count
        }

        /// <summary>
        /// Order must match PhaseNames.
        /// </summary>
        internal enum Phase
        {
            Physics,
            Particles,
            Anim,
            Canvas,
            Skin,
            Finish,
            Renderers,
            Present,
            Scene,
            UiCam,
            /// <summary>
            /// Count sizes the phase arrays; PhaseNames has one entry for each of the 10 values
            /// before it.
            /// </summary>
            Count
        }

        private static readonly string[] PhaseNames =
        {
            "n.phys", "n.part", "n.anim", "n.canvas", "n.skin",
            "n.finish", "n.rndrs", "n.present", "n.scene", "n.uicam"
        };

        private static readonly string[] MethodNames =
        {
            "SphereSearch.RefreshCandidates", "SphereSearch.OrderByDistance",
            "SphereSearch.DistinctHurtBoxes", "SphereSearch.FilterTeam",
            "RadialForce.SearchForTargets", "RadialForce.ApplyPull",
            "EquipmentSlot.FireTeamWarCry", "EffectManager.SpawnEffect",
            "BaseAI.ManagedFixedUpdate", "NodeGraphNavigation.UpdateAgent",
            "SpawnPrewarm.PreloadAssets", "DynamicBone.LateUpdate",
            "EffectRuntime.Pin", "EffectRuntime.Warm",
            "EffectRuntime.Cull", "EffectRuntime.NoteSpawn",
            "SpawnPrewarm.EliteDisplays", "SpawnPrewarm.LateImmunity",
            "LoadingProgress.Rings", "SmoothTrailMesh.LateUpdate",
            "NetworkIdentity.UNetUpdate", "OrbEffectSingleton.Update"
        };

        /// <summary>
        /// Live arrays collect the frame in progress; Frame arrays hold the last one PublishFrame
        /// closed.
        /// </summary>
        private static readonly long[] PhaseLive = new long[(int)Phase.Count];
        private static readonly long[] MethodLive = new long[(int)Id.Count];
        private static readonly int[] CallsLive = new int[(int)Id.Count];
        private static readonly long[] PhaseFrame = new long[(int)Phase.Count];
        private static readonly long[] MethodFrame = new long[(int)Id.Count];
        private static readonly int[] CallsFrame = new int[(int)Id.Count];

        // Frames recorded since the last interval line only.
        private static readonly long[] PhaseWindow = new long[(int)Phase.Count];
        private static readonly long[] MethodWindow = new long[(int)Id.Count];
        private static readonly int[] CallsWindow = new int[(int)Id.Count];

        // A copy of the published frame, kept by Hold.
        private static readonly long[] PhaseHeld = new long[(int)Phase.Count];
        private static readonly long[] MethodHeld = new long[(int)Id.Count];
        private static readonly int[] CallsHeld = new int[(int)Id.Count];

        internal static void AddPhase(Phase phase, long ticks)
        {
            // Zero or negative spans are ignored.
            if (ticks > 0L)
            {
                PhaseLive[(int)phase] += ticks;
            }
        }

        internal static void Add(Id id, long ticks)
        {
            int index = (int)id;
            // The call is counted even when ticks is zero or negative; only positive ticks add
            // time.
            CallsLive[index]++;
            if (ticks > 0L)
            {
                MethodLive[index] += ticks;
            }
        }

        internal static void Note(Id id, long started)
        {
            // started == 0 means timing began while disarmed. Armed is checked again here, so a
            // call that ends after disarming is dropped; the Harmony probe path does not make this
            // second check.
            if (!Armed || started == 0L)
            {
                return;
            }
            Add(id, System.Diagnostics.Stopwatch.GetTimestamp() - started);
        }

        internal static void PublishFrame()
        {
            // Each slot is copied and added to the window before it is zeroed; zeroing first would
            // lose the frame.
            for (int i = 0; i < PhaseLive.Length; i++)
            {
                PhaseFrame[i] = PhaseLive[i];
                PhaseWindow[i] += PhaseLive[i];
                PhaseLive[i] = 0L;
            }
            for (int i = 0; i < MethodLive.Length; i++)
            {
                MethodFrame[i] = MethodLive[i];
                CallsFrame[i] = CallsLive[i];
                MethodWindow[i] += MethodLive[i];
                CallsWindow[i] += CallsLive[i];
                MethodLive[i] = 0L;
                CallsLive[i] = 0;
            }
        }

        internal static float PublishedPhaseMs(Phase phase)
        {
            // Whole microseconds to ms, so 2,500 us reads as 2.5 and any fraction of a microsecond
            // is lost.
            return TicksToUs(PhaseFrame[(int)phase]) / 1000f;
        }

        internal static void Hold()
        {
            // A snapshot, so AppendHeld keeps showing this frame after later publishes overwrite
            // the frame arrays.
            Array.Copy(PhaseFrame, PhaseHeld, PhaseHeld.Length);
            Array.Copy(MethodFrame, MethodHeld, MethodHeld.Length);
            Array.Copy(CallsFrame, CallsHeld, CallsHeld.Length);
        }

        internal static void AppendHeld(System.Text.StringBuilder line)
        {
            // Divisor 1 writes the held frame's raw totals.
            AppendPhases(line, PhaseHeld, 1);
            AppendMethods(line, MethodHeld, CallsHeld, 1);
        }
        // Microseconds of probed work and calls per frame since the last line; the window is
        // cleared afterwards.
        internal static void AppendWindow(System.Text.StringBuilder line, int frames)
        {
            if (frames <= 0)
            {
                // With no frames there is nothing to average, so the window is cleared without
                // writing and without dividing by zero.
                ClearWindow();
                return;
            }
            AppendPhases(line, PhaseWindow, frames);
            AppendMethods(line, MethodWindow, CallsWindow, frames);
            ClearWindow();
        }

        private static void ClearWindow()
        {
            Array.Clear(PhaseWindow, 0, PhaseWindow.Length);
            Array.Clear(MethodWindow, 0, MethodWindow.Length);
            Array.Clear(CallsWindow, 0, CallsWindow.Length);
        }

        private static void AppendPhases(System.Text.StringBuilder line, long[] ticks, int frames)
        {
            bool wroteAny = false;
            for (int i = 0; i < ticks.Length; i++)
            {
                // Integer per-frame average; a phase under 1 us per frame is left out.
                long micros = TicksToUs(ticks[i]) / frames;
                if (micros <= 0L)
                {
                    continue;
                }
                if (wroteAny)
                {
                    line.Append(';');
                }
                wroteAny = true;
                line.Append(PhaseNames[i]);
                line.Append(':');
                line.Append(micros);
            }
            // The '|' separator is written only after at least one phase, so an empty phase
            // section adds nothing.
            if (wroteAny)
            {
                line.Append('|');
            }
        }

        private static void AppendMethods(System.Text.StringBuilder line, long[] ticks, int[] calls, int frames)
        {
            bool wroteAny = false;
            for (int i = 0; i < ticks.Length; i++)
            {
                // Entries with neither calls nor time are skipped before any division.
                if (calls[i] <= 0 && ticks[i] <= 0L)
                {
                    continue;
                }
                long micros = TicksToUs(ticks[i]) / frames;
                // Calls per frame in hundredths: 3 calls over 4 frames is 75, written "0.75". One
                // call over 200 frames rounds to 0 and, with 0 us, is skipped.
                long callsPerFrameHundredths = calls[i] * 100L / frames;
                if (micros <= 0L && callsPerFrameHundredths <= 0L)
                {
                    continue;
                }
                if (wroteAny)
                {
                    line.Append(';');
                }
                wroteAny = true;
                line.Append(MethodNames[i]);
                line.Append(':');
                line.Append(micros);
                line.Append('/');
                line.Append(callsPerFrameHundredths / 100L);
                line.Append('.');
                long decimals = callsPerFrameHundredths % 100L;
                // Pads single-digit hundredths so 5 prints as "0.05", not "0.5".
                if (decimals < 10L)
                {
                    line.Append('0');
                }
                line.Append(decimals);
            }
        }

        private static long TicksToUs(long ticks)
        {
            // Ticks to microseconds: at a frequency of 10,000,000 ticks per second, 25,000 ticks
            // give 2,500 us. Non-positive input gives 0.
            return ticks <= 0L ? 0L : ticks * 1000000L / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
