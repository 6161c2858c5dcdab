/*
 * Samples every frame while HitchWatchSettings.Enabled is set, splits its time into update, late
 * update, fixed update, render and wait phases, and flags frames that are slow against a rolling
 * baseline. StartWatch inserts marker systems into Unity's player loop and subscribes camera
 * callbacks. The static handlers stamp times during one loop pass, and OnFrameBegin turns those
 * stamps into published millisecond values at the next EarlyUpdate, which Update then reads into a
 * FrameSnapshot. Normal frames feed a 4096-entry ring whose percentiles are recomputed every 120
 * frames and used to judge later frames, while stalls of 100 ms or more skip the ring. Flagged
 * frames and 10-second summaries go to a timestamped CSV file, a 30-second line goes to the plugin
 * log, and StopWatch undoes the loop changes and closes the file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Networking;
using UnityEngine.PlayerLoop;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace ROR_O;

internal sealed partial class HitchWatch : MonoBehaviour
{
    /// <summary>
    /// One frame's measurements in milliseconds. GcBytes is the growth of managed memory since the
    /// previous read (see ReadManagedBytes), not a time. WriteTotals also reuses this struct to
    /// carry window averages.
    /// </summary>
    private struct FrameSnapshot
    {
        public float FrameMs;
        public float CpuMs;
        public float RenderMs;
        public float ScriptsMs;
        public float LateMs;
        public float FixedMs;
        public float PhysicsMs;
        public float CanvasMs;
        public float AnimMs;
        public float ParticlesMs;
        public float GcMs;
        /// <summary>
        /// Time from the end of PostLateUpdate to the next EarlyUpdate; ReadFrame derives CpuMs as
        /// FrameMs minus this.
        /// </summary>
        public float WaitMs;
        public long GcBytes;
    }

    /// <summary>
    /// Indexes the per-metric recorder arrays. Count is not a metric; it only sizes those arrays.
    /// StartWatch attaches a recorder for Gc.
    /// </summary>
    private enum Metric
    {
        Scripts,
        Late,
        Fixed,
        Physics,
        Render,
        Canvas,
        Anim,
        Particles,
        Gc,
        Wait,
        GcBytes,
        Count
    }

    /// <summary>
    /// Running sums for one reporting window: summary covers 10 s and logWindow covers 30 s. Add
    /// fills it, and WriteTotals and LogWindow divide by Frames to get averages. Worst is
    /// meaningful only when HasWorst is set.
    /// </summary>
    private struct Totals
    {
        public int Frames;
        public int Hitches;
        public double FrameMs;
        public double CpuMs;
        public double RenderMs;
        public double ScriptsMs;
        public double LateMs;
        public double FixedMs;
        public double PhysicsMs;
        public double CanvasMs;
        public double AnimMs;
        public double ParticlesMs;
        public double GcMs;
        public double WaitMs;
        public long GcBytes;
        public FrameSnapshot Worst;
        public bool HasWorst;
    }

    /// <summary>
    /// Number of recent pushed frames the percentiles are taken over. At 60 fps this is about 68 s
    /// of play.
    /// </summary>
    private const int RingSize = 4096;
    /// <summary>
    /// Number of pushed frames needed before ConsiderHitch flags anything and before SummaryReason
    /// reports anything other than warmup.
    /// </summary>
    private const int WarmupFrames = 180;
    /// <summary>
    /// Number of pushed frames between percentile recomputations, so the thresholds can trail the
    /// newest data by up to 119 frames.
    /// </summary>
    private const int ThresholdInterval = 120;
    private const float SummarySeconds = 10f;
    private const float LogSeconds = 30f;
    private const float FileFlushSeconds = 15f;
    private const float HitchFlushSeconds = 0.5f;
    /// <summary>
    /// Frames at or above this take the stall path in Update, which keeps them out of the ring so a
    /// single huge frame cannot shift the percentiles.
    /// </summary>
    private const float StallMs = 100f;
    /// <summary>
    /// A percentile hit counts only if the value is also at least 2000 us above the median. This
    /// keeps a steady game with a tight spread from flagging frames that sit a fraction of a
    /// millisecond over p99.
    /// </summary>
    private const int NoiseUs = 2000;
    /// <summary>
    /// A window's average must exceed the median by more than 10% for SummaryReason to report
    /// below-median.
    /// </summary>
    private const float MedianDip = 1.1f;

    /// <summary>
    /// Fallback categories that Attach tries in order when the preferred category yields no valid
    /// recorder.
    /// </summary>
    private static readonly ProfilerCategory[] Categories =
    {
        ProfilerCategory.Internal,
        ProfilerCategory.Scripts,
        ProfilerCategory.Render,
        ProfilerCategory.Physics,
        ProfilerCategory.Animation,
        ProfilerCategory.Particles,
        ProfilerCategory.Gui,
        ProfilerCategory.Memory
    };
    /// <summary>
    /// One-element buffer that OnFrameBegin reuses for every FrameTimingManager.GetLatestTimings
    /// call.
    /// </summary>
    private static readonly FrameTiming[] timingSlot = new FrameTiming[1];

    /// <summary>
    /// Parallel arrays indexed by (int)Metric. recorderOn guards every read and the disposal in
    /// StopWatch, and units records the unit each recorder reported when it was attached.
    /// </summary>
    private readonly ProfilerRecorder[] recorders = new ProfilerRecorder[(int)Metric.Count];
    private readonly bool[] recorderOn = new bool[(int)Metric.Count];
    private readonly ProfilerMarkerDataUnit[] units = new ProfilerMarkerDataUnit[(int)Metric.Count];
    private readonly string[] recorderNames = new string[(int)Metric.Count];
    /// <summary>
    /// Rings of microsecond values written in step at index ringWrite. Entries [0, ringCount) are
    /// always valid because the ring fills from slot 0 before it wraps.
    /// </summary>
    private readonly int[] frameUs = new int[RingSize];
    private readonly int[] cpuUs = new int[RingSize];
    private readonly int[] renderUs = new int[RingSize];
    /// <summary>
    /// Working copy that quickselect reorders, so the rings keep their write order.
    /// </summary>
    private readonly int[] scratch = new int[RingSize];
    /// <summary>
    /// One builder reused for every CSV row; it is cleared at the start of each WriteRow.
    /// </summary>
    private readonly StringBuilder line = new(640);

    /// <summary>
    /// Thresholds in microseconds. int.MaxValue means not yet computed: every comparison in
    /// ConsiderHitch then fails, and rows and log lines print it as 0.
    /// </summary>
    private int frameMedianUs = int.MaxValue;
    private int frameP95Us = int.MaxValue;
    private int frameP99Us = int.MaxValue;
    private int frameP999Us = int.MaxValue;
    private int renderMedianUs = int.MaxValue;
    private int renderP95Us = int.MaxValue;
    private int renderP99Us = int.MaxValue;
    private int renderP999Us = int.MaxValue;
    private int cpuMedianUs = int.MaxValue;
    private int cpuP99Us = int.MaxValue;
    private int cpuP999Us = int.MaxValue;
    private string hitchReason = string.Empty;

    private bool running;
    /// <summary>
    /// Set by StartWatch so the frame in which watching begins is not sampled, because ResetPhases
    /// has just zeroed the published phase values.
    /// </summary>
    private bool skipSample;
    /// <summary>
    /// Set while Time.timeScale is zero or below, so the first frame after a resume is also
    /// dropped.
    /// </summary>
    private bool resumeSkip;
    /// <summary>
    /// Once set by any I/O error, row writes and flushes stop for the rest of the recording; log
    /// output continues.
    /// </summary>
    private bool writeFailed;
    private StreamWriter writer;
    private string filePath;
    private int ringWrite;
    private int ringCount;
    private int sinceThreshold;
    private float startedAt;
    private float summaryStart;
    private float logStart;
    /// <summary>
    /// Time the last hitch row was written. A pending hitch is held until 0.5 s have passed since
    /// then.
    /// </summary>
    private float hitchWindowStart;
    private float nextFileFlush;
    /// <summary>
    /// The one pending flagged frame. hitchRank is 1 for p99, 2 for p99.9 and 3 for a stall.
    /// </summary>
    private bool haveHitch;
    private int hitchRank;
    private FrameSnapshot hitchFrame;
    private Totals summary;
    private Totals logWindow;

    private void Update()
    {
        // Turning the setting off stops the recording on the next Update, and turning it on again
        // starts a fresh file and fresh thresholds.
        if (!HitchWatchSettings.Enabled)
        {
            if (running)
            {
                StopWatch();
            }

            return;
        }

        if (!running)
        {
            StartWatch();
        }

        // Nothing is sampled while time is frozen, and resumeSkip makes the first frame after the
        // resume be dropped as well.
        if (Time.timeScale <= 0f)
        {
            resumeSkip = true;
            return;
        }

        // Both flags are consumed together, so one skipped frame clears both.
        if (resumeSkip || skipSample)
        {
            resumeSkip = false;
            skipSample = false;
            return;
        }

        float frameMs = Time.unscaledDeltaTime * 1000f;
        // Deltas under 0.05 ms are ignored entirely and do not advance the clocks.
        if (frameMs < 0.05f)
        {
            return;
        }

        FrameSnapshot frame = ReadFrame(frameMs);
        // A stall is counted in both windows and held as a rank-3 hitch. It is neither pushed to
        // the ring nor counted toward the threshold interval.
        if (frame.FrameMs >= StallMs)
        {
            Add(ref summary, frame);
            Add(ref logWindow, frame);
            summary.Hitches++;
            logWindow.Hitches++;
            KeepHitch(frame, "stall", 3);
            FlushPendingHitch(false);
            TickClocks();
            return;
        }

        // ConsiderHitch runs before Push, so the frame is compared with thresholds that do not
        // include it.
        ConsiderHitch(frame);
        Push(frame);
        Add(ref summary, frame);
        Add(ref logWindow, frame);
        // After a start, thresholds are recomputed when the 120th, 240th, 360th and later normal
        // frames are pushed.
        if (++sinceThreshold >= ThresholdInterval)
        {
            sinceThreshold = 0;
            RecomputeThresholds();
        }

        FlushPendingHitch(false);
        TickClocks();

        // Reported once per recording after warmup. gpuSeen turns true the first time OnFrameBegin
        // accepts a GPU timing.
        if (!renderSourceLogged && ringCount >= WarmupFrames)
        {
            renderSourceLogged = true;
            RORO.GlobalLogger?.LogInfo(gpuSeen
                ? "Hitch watch render time is GPU frame time."
                : "Hitch watch has no GPU timings. render_ms is CPU time after LateUpdate.");
        }
    }

    /// <summary>
    /// Releases the loop markers, camera callbacks, recorders and file if the component is
    /// destroyed while recording.
    /// </summary>
    private void OnDestroy()
    {
        if (running)
        {
            StopWatch();
        }
    }

    private void StartWatch()
    {
        // Looks for a GC.Collect recorder, trying the Memory category first and then each entry of
        // Categories in order.
        Attach(Metric.Gc, ProfilerCategory.Memory, "GC.Collect");
        InstallPhases();
        InstallProbes();
        HitchProbes.Armed = true;
        // Clears static phase state left by an earlier recording. frameClosed becomes false, so
        // OnFrameBegin publishes nothing until one full loop pass has been stamped.
        ResetPhases();
        writeFailed = false;
        // A null path means the file could not be opened. Rows are then skipped, but the log lines
        // still appear.
        filePath = CreateFile();
        running = true;
        skipSample = true;
        startedAt = Time.unscaledTime;
        summaryStart = startedAt;
        logStart = startedAt;
        hitchWindowStart = startedAt;
        nextFileFlush = startedAt + FileFlushSeconds;
        ringWrite = 0;
        ringCount = 0;
        sinceThreshold = 0;
        // The last recording's thresholds are dropped, so they read as not yet computed.
        frameMedianUs = frameP95Us = frameP99Us = frameP999Us = int.MaxValue;
        renderMedianUs = renderP95Us = renderP99Us = renderP999Us = int.MaxValue;
        cpuMedianUs = cpuP99Us = cpuP999Us = int.MaxValue;
        summary = default;
        logWindow = default;
        haveHitch = false;
        LogRecorders();
    }

    private void StopWatch()
    {
        // Probes and loop markers are removed first so no handler fires during teardown. The
        // pending hitch and the partial windows are written next, while the writer is still open.
        HitchProbes.Armed = false;
        RemoveProbes();
        RemovePhases();
        FlushPendingHitch(true);
        if (summary.Frames > 0)
        {
            WriteTotals("summary", summary, SummaryReason(summary), summary.Hitches);
        }

        if (logWindow.Frames > 0)
        {
            LogWindow();
        }

        // Only recorders that attached successfully are disposed, and each is marked off so a
        // later stop does not dispose it twice.
        for (int i = 0; i < recorders.Length; i++)
        {
            if (recorderOn[i])
            {
                recorders[i].Dispose();
                recorderOn[i] = false;
            }
        }

        if (writer != null)
        {
            FlushWriter();
            writer.Dispose();
            writer = null;
        }

        running = false;
        RORO.GlobalLogger?.LogInfo("Hitch watch stopped.");
    }

    private void TickClocks()
    {
        float now = Time.unscaledTime;
        // Each window restarts from now even when it held no frames, so its length is always
        // measured from its last close.
        if (now - summaryStart >= SummarySeconds)
        {
            if (summary.Frames > 0)
            {
                WriteTotals("summary", summary, SummaryReason(summary), summary.Hitches);
            }

            summary = default;
            summaryStart = now;
        }

        if (now - logStart >= LogSeconds)
        {
            if (logWindow.Frames > 0)
            {
                LogWindow();
            }

            logWindow = default;
            logStart = now;
        }

        // The file is flushed every 15 s; between flushes rows sit in the writer's buffer.
        if (writer != null && now >= nextFileFlush)
        {
            FlushWriter();
            nextFileFlush = now + FileFlushSeconds;
        }
    }

    private void FlushWriter()
    {
        // After the first failure no further flush is attempted.
        if (writer == null || writeFailed)
        {
            return;
        }

        try
        {
            writer.Flush();
        }
        catch (IOException ex)
        {
            writeFailed = true;
            RORO.GlobalLogger?.LogError("Hitch watch stopped writing: " + ex.Message);
        }
    }

    private void ConsiderHitch(FrameSnapshot frame)
    {
        // Hitch detection needs at least 180 pushed frames and one completed threshold
        // computation.
        if (ringCount < WarmupFrames || frameMedianUs == int.MaxValue)
        {
            return;
        }

        int renderUsValue = Us(frame.RenderMs);
        int cpuUsValue = Us(frame.CpuMs);

        // Example: with a render median of 8000 us and a render p99 of 12000 us, a 13000 us render
        // is a p99 hit because it is at least 12000 and at least 10000, while an 11000 us render
        // is not.
        bool renderAboveP999 = renderUsValue >= renderP999Us && renderUsValue >= renderMedianUs + NoiseUs;
        bool renderAboveP99 = renderUsValue >= renderP99Us && renderUsValue >= renderMedianUs + NoiseUs;
        bool cpuAboveP999 = cpuUsValue >= cpuP999Us && cpuUsValue >= cpuMedianUs + NoiseUs;
        bool cpuAboveP99 = cpuUsValue >= cpuP99Us && cpuUsValue >= cpuMedianUs + NoiseUs;

        if (!renderAboveP99 && !cpuAboveP99 && !renderAboveP999 && !cpuAboveP999)
        {
            return;
        }

        summary.Hitches++;
        logWindow.Hitches++;

        // Rank 2 if either source passes p99.9, otherwise rank 1. Both windows count the hitch
        // even when KeepHitch later discards it for a worse one.
        int rank = (renderAboveP999 || cpuAboveP999) ? 2 : 1;
        KeepHitch(frame, ReasonFor(renderAboveP999, cpuAboveP999, renderAboveP99, cpuAboveP99), rank);
    }

    /// <summary>
    /// Keeps only the most severe frame per flush window: a higher rank wins, and at equal rank the
    /// longer frame wins. Example: a held 30 ms p99 hitch is replaced by a 25 ms p99.9 hitch, and
    /// that one by a 120 ms stall. HitchProbes.Hold is called only when the held frame changes.
    /// </summary>
    private void KeepHitch(FrameSnapshot frame, string reason, int rank)
    {
        if (!haveHitch || rank > hitchRank || (rank == hitchRank && frame.FrameMs > hitchFrame.FrameMs))
        {
            haveHitch = true;
            hitchRank = rank;
            hitchReason = reason;
            hitchFrame = frame;
            HitchProbes.Hold();
        }
    }

    /// <summary>
    /// Writes at most one hitch row per 0.5 s of unscaled time unless force is set. The window
    /// restarts only when a row is written, so a hitch after a quiet spell longer than 0.5 s is
    /// written on the frame it occurs.
    /// </summary>
    private void FlushPendingHitch(bool force)
    {
        if (!haveHitch)
        {
            return;
        }

        if (!force && Time.unscaledTime - hitchWindowStart < HitchFlushSeconds)
        {
            return;
        }

        // Rank 3 can only come from the stall path in Update, so such rows are labelled stall.
        WriteFrame(hitchRank >= 3 ? "stall" : "hitch", hitchFrame, hitchReason, 1);
        haveHitch = false;
        hitchRank = 0;
        hitchWindowStart = Time.unscaledTime;
    }

    /// <summary>
    /// Reads the values OnFrameBegin published at this frame's EarlyUpdate. The phase times
    /// therefore describe the previous pass through the player loop, while frameMs is this frame's
    /// unscaled delta.
    /// </summary>
    private FrameSnapshot ReadFrame(float frameMs)
    {
        float waitMs = publishedWait;
        // Example: a 16.7 ms frame with 4.2 ms of wait gives 12.5 ms of CPU time. If the wait
        // exceeds the frame time, CPU time is clamped to 0.
        float cpuMs = frameMs - waitMs;
        if (cpuMs < 0f)
        {
            cpuMs = 0f;
        }

        return new FrameSnapshot
        {
            FrameMs = frameMs,
            CpuMs = cpuMs,
            RenderMs = gpuSeen ? publishedGpu : publishedRenderCpu,
            ScriptsMs = publishedScripts,
            LateMs = publishedLate,
            FixedMs = publishedFixed,
            PhysicsMs = HitchProbes.PublishedPhaseMs(HitchProbes.Phase.Physics),
            CanvasMs = HitchProbes.PublishedPhaseMs(HitchProbes.Phase.Canvas),
            AnimMs = HitchProbes.PublishedPhaseMs(HitchProbes.Phase.Anim),
            ParticlesMs = HitchProbes.PublishedPhaseMs(HitchProbes.Phase.Particles),
            GcMs = ReadMs(Metric.Gc),
            WaitMs = waitMs,
            GcBytes = ReadManagedBytes()
        };
    }

    /// <summary>
    /// Returns how far GC.GetTotalMemory grew since the previous call. It returns 0 on the first
    /// call and whenever memory shrank. Example: 100 MB then 102 MB gives 2 MB; a drop to 90 MB
    /// then gives 0.
    /// </summary>
    private static long ReadManagedBytes()
    {
        long now = GC.GetTotalMemory(false);
        long grown = lastManagedBytes > 0 && now > lastManagedBytes ? now - lastManagedBytes : 0;
        lastManagedBytes = now;
        return grown;
    }

    /// <summary>
    /// Converts the recorder's last per-frame sum from nanoseconds to milliseconds, so 2,500,000 ns
    /// becomes 2.5 ms. It returns 0 when no recorder is attached or when the recorder's unit is
    /// neither nanoseconds nor undefined.
    /// </summary>
    private float ReadMs(Metric metric)
    {
        int index = (int)metric;
        if (!recorderOn[index])
        {
            return 0f;
        }

        ProfilerMarkerDataUnit unit = units[index];
        if (unit != ProfilerMarkerDataUnit.TimeNanoseconds && unit != ProfilerMarkerDataUnit.Undefined)
        {
            return 0f;
        }

        return recorders[index].LastValue / 1000000f;
    }

    /// <summary>
    /// Raw last value of the recorder, or 0 when none is attached.
    /// </summary>
    private long ReadBytes(Metric metric)
    {
        int index = (int)metric;
        if (!recorderOn[index])
        {
            return 0L;
        }

        return recorders[index].LastValue;
    }

    /// <summary>
    /// Writes the three ring slots at ringWrite, then advances, wrapping from 4095 to 0. ringCount
    /// stops at 4096, after which the oldest entries are overwritten.
    /// </summary>
    private void Push(FrameSnapshot frame)
    {
        frameUs[ringWrite] = Us(frame.FrameMs);
        cpuUs[ringWrite] = Us(frame.CpuMs);
        renderUs[ringWrite] = Us(frame.RenderMs);
        ringWrite++;
        if (ringWrite >= RingSize)
        {
            ringWrite = 0;
        }

        if (ringCount < RingSize)
        {
            ringCount++;
        }
    }

    private void RecomputeThresholds()
    {
        // Below 64 samples the thresholds keep their previous values, which are int.MaxValue right
        // after a start.
        if (ringCount < 64)
        {
            return;
        }

        frameMedianUs = Percentile(frameUs, 0.5f);
        frameP95Us = Percentile(frameUs, 0.95f);
        frameP99Us = Percentile(frameUs, 0.99f);
        frameP999Us = Percentile(frameUs, 0.999f);
        cpuMedianUs = Percentile(cpuUs, 0.5f);
        cpuP99Us = Percentile(cpuUs, 0.99f);
        cpuP999Us = Percentile(cpuUs, 0.999f);
        renderMedianUs = Percentile(renderUs, 0.5f);
        renderP95Us = Percentile(renderUs, 0.95f);
        renderP99Us = Percentile(renderUs, 0.99f);
        renderP999Us = Percentile(renderUs, 0.999f);
    }

    /// <summary>
    /// Takes the nearest-rank value at index ceil((n-1)*fraction) among the valid entries. Example
    /// with n = 4096: the median uses index ceil(2047.5) = 2048 and p99 uses ceil(4054.05) = 4055
    /// in sorted order. The clamps keep the index inside [0, n-1].
    /// </summary>
    private int Percentile(int[] source, float fraction)
    {
        Array.Copy(source, scratch, ringCount);
        int rank = (int)Math.Ceiling((ringCount - 1) * fraction);
        if (rank < 0)
        {
            rank = 0;
        }

        if (rank >= ringCount)
        {
            rank = ringCount - 1;
        }

        return Select(scratch, 0, ringCount - 1, rank);
    }

    /// <summary>
    /// Quickselect over data[left..right]. After each partition the pivot sits at its sorted
    /// position p, and the search narrows to the side holding k. The loop ends when p equals k or
    /// the range shrinks to one element, which is then the k-th smallest value. The array is
    /// reordered in place.
    /// </summary>
    private static int Select(int[] data, int left, int right, int k)
    {
        while (left < right)
        {
            int p = Partition(data, left, right);
            if (k == p)
            {
                return data[k];
            }

            if (k < p)
            {
                right = p - 1;
            }
            else
            {
                left = p + 1;
            }
        }

        return data[left];
    }

    /// <summary>
    /// Lomuto partition using the middle element as pivot, swapped to right for the scan. Values
    /// &lt;= pivot are gathered left of store, and the pivot is then placed at store. Example:
    /// [5,1,4,2,3] with pivot 4 becomes [1,3,2,4,5], and the method returns 3.
    /// </summary>
    private static int Partition(int[] data, int left, int right)
    {
        int mid = (left + right) >> 1;
        int pivot = data[mid];
        data[mid] = data[right];
        data[right] = pivot;
        int store = left;
        for (int i = left; i < right; i++)
        {
            if (data[i] <= pivot)
            {
                int swap = data[store];
                data[store] = data[i];
                data[i] = swap;
                store++;
            }
        }

        data[right] = data[store];
        data[store] = pivot;
        return store;
    }

    /// <summary>
    /// Adds one frame to a window's sums. Worst takes the first frame and then any strictly longer
    /// one, so on a tie the earlier frame stays.
    /// </summary>
    private static void Add(ref Totals totals, FrameSnapshot frame)
    {
        totals.Frames++;
        totals.FrameMs += frame.FrameMs;
        totals.CpuMs += frame.CpuMs;
        totals.RenderMs += frame.RenderMs;
        totals.ScriptsMs += frame.ScriptsMs;
        totals.LateMs += frame.LateMs;
        totals.FixedMs += frame.FixedMs;
        totals.PhysicsMs += frame.PhysicsMs;
        totals.CanvasMs += frame.CanvasMs;
        totals.AnimMs += frame.AnimMs;
        totals.ParticlesMs += frame.ParticlesMs;
        totals.GcMs += frame.GcMs;
        totals.WaitMs += frame.WaitMs;
        totals.GcBytes += frame.GcBytes;
        if (!totals.HasWorst || frame.FrameMs > totals.Worst.FrameMs)
        {
            totals.Worst = frame;
            totals.HasWorst = true;
        }
    }

    private string SummaryReason(Totals totals)
    {
        // A window reads as warmup until hitch detection is live, even if it holds many frames.
        if (totals.Frames <= 0 || ringCount < WarmupFrames || frameMedianUs == int.MaxValue)
        {
            return "warmup";
        }

        float avg = (float)(totals.FrameMs / totals.Frames);
        float medianMs = frameMedianUs / 1000f;
        float targetMs = TargetMs();
        // Example: with a 16 ms median and a target of 60 fps (16.67 ms), an 18 ms average passes
        // both checks (18 > 17.6 and 18 > 16.67) and gives below-median+target.
        bool belowMedian = avg > medianMs * MedianDip;
        bool belowTarget = avg > targetMs;
        if (belowMedian && belowTarget)
        {
            return "below-median+target";
        }

        if (belowMedian)
        {
            return "below-median";
        }

        if (belowTarget)
        {
            return "below-target";
        }

        return "ok";
    }

    /// <summary>
    /// Divides each sum by the frame count to build an average snapshot for the row, but GcBytes
    /// stays the window total. max_ms and top come from the worst frame when there is one.
    /// </summary>
    private void WriteTotals(string kind, Totals totals, string reason, int hitches)
    {
        if (totals.Frames <= 0)
        {
            return;
        }

        double perFrame = 1.0 / totals.Frames;
        FrameSnapshot average = new()
        {
            FrameMs = (float)(totals.FrameMs * perFrame),
            CpuMs = (float)(totals.CpuMs * perFrame),
            RenderMs = (float)(totals.RenderMs * perFrame),
            ScriptsMs = (float)(totals.ScriptsMs * perFrame),
            LateMs = (float)(totals.LateMs * perFrame),
            FixedMs = (float)(totals.FixedMs * perFrame),
            PhysicsMs = (float)(totals.PhysicsMs * perFrame),
            CanvasMs = (float)(totals.CanvasMs * perFrame),
            AnimMs = (float)(totals.AnimMs * perFrame),
            ParticlesMs = (float)(totals.ParticlesMs * perFrame),
            GcMs = (float)(totals.GcMs * perFrame),
            WaitMs = (float)(totals.WaitMs * perFrame),
            GcBytes = totals.GcBytes
        };

        WriteRow(kind, average, totals.HasWorst ? totals.Worst.FrameMs : average.FrameMs, totals.Frames, hitches,
            reason, totals.HasWorst ? Top(totals.Worst) : Top(average));
    }

    /// <summary>
    /// A row for a single frame: frames is 1 and max_ms is the frame's own time.
    /// </summary>
    private void WriteFrame(string kind, FrameSnapshot frame, string reason, int hitches)
    {
        WriteRow(kind, frame, frame.FrameMs, 1, hitches, reason, Top(frame));
    }

    /// <summary>
    /// The column order here must match the header CreateFile writes. Adding a field means changing
    /// both places, or later columns shift.
    /// </summary>
    private void WriteRow(string kind, FrameSnapshot frame, float maxMs, int frames, int hitches, string reason,
        string top)
    {
        if (writer == null || writeFailed)
        {
            return;
        }

        // Thresholds that are not yet computed are written as 0 instead of int.MaxValue.
        float median = frameMedianUs == int.MaxValue ? 0f : frameMedianUs / 1000f;
        float p95 = frameP95Us == int.MaxValue ? 0f : frameP95Us / 1000f;
        float p99 = frameP99Us == int.MaxValue ? 0f : frameP99Us / 1000f;
        float p999 = frameP999Us == int.MaxValue ? 0f : frameP999Us / 1000f;
        float renderP95Ms = renderP95Us == int.MaxValue ? 0f : renderP95Us / 1000f;
        float renderP99Ms = renderP99Us == int.MaxValue ? 0f : renderP99Us / 1000f;
        float renderP999Ms = renderP999Us == int.MaxValue ? 0f : renderP999Us / 1000f;

        line.Clear();
        line.Append(kind);
        Comma();
        AppendFixed(Time.unscaledTime - startedAt, 2);
        Comma();
        line.Append(PlayerCount());
        Comma();
        line.Append(BodyCount());
        Comma();
        line.Append(NetworkServer.active ? 1 : 0);
        Comma();
        // Stage names are the only free text in the row, so commas and line breaks are replaced to
        // keep the row one line with a fixed column count.
        line.Append(Sanitize(StageName()));
        Comma();
        AppendFixed(RunSeconds(), 1);
        Comma();
        line.Append(frames);
        Comma();
        AppendFixed(frame.FrameMs, 2);
        Comma();
        AppendFixed(maxMs, 2);
        Comma();
        AppendFixed(frame.CpuMs, 2);
        Comma();
        AppendFixed(frame.RenderMs, 2);
        Comma();
        AppendFixed(frame.ScriptsMs, 2);
        Comma();
        AppendFixed(frame.LateMs, 2);
        Comma();
        AppendFixed(frame.FixedMs, 2);
        Comma();
        AppendFixed(frame.PhysicsMs, 2);
        Comma();
        AppendFixed(frame.CanvasMs, 2);
        Comma();
        AppendFixed(frame.AnimMs, 2);
        Comma();
        AppendFixed(frame.ParticlesMs, 2);
        Comma();
        AppendFixed(frame.GcMs, 2);
        Comma();
        AppendFixed(frame.WaitMs, 2);
        Comma();
        line.Append(frame.GcBytes);
        Comma();
        AppendFixed(median, 2);
        Comma();
        AppendFixed(p95, 2);
        Comma();
        AppendFixed(p99, 2);
        Comma();
        AppendFixed(p999, 2);
        Comma();
        AppendFixed(renderP95Ms, 2);
        Comma();
        AppendFixed(renderP99Ms, 2);
        Comma();
        AppendFixed(renderP999Ms, 2);
        Comma();
        AppendFixed(TargetMs(), 2);
        Comma();
        line.Append(hitches);
        Comma();
        line.Append(reason);
        Comma();
        line.Append(top);
        Comma();
        // The last column holds HitchProbes detail: held data for hitch and stall rows, and window
        // data averaged over frames for summary rows.
        if ((kind == "hitch" || kind == "stall"))
        {
            HitchProbes.AppendHeld(line);
        }
        else
        {
            HitchProbes.AppendWindow(line, frames);
        }

        try
        {
            writer.WriteLine(line.ToString());
        }
        catch (IOException ex)
        {
            writeFailed = true;
            RORO.GlobalLogger?.LogError("Hitch watch stopped writing: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs the 30-second window with the current ring-wide percentiles, which cover the last 4096
    /// pushed frames rather than this window alone. GC growth is shown in MB by dividing the byte
    /// total by 1,048,576.
    /// </summary>
    private void LogWindow()
    {
        if (logWindow.Frames <= 0)
        {
            return;
        }

        float averageFrameMs = (float)(logWindow.FrameMs / logWindow.Frames);
        float median = frameMedianUs == int.MaxValue ? 0f : frameMedianUs / 1000f;
        float p95 = frameP95Us == int.MaxValue ? 0f : frameP95Us / 1000f;
        float p99 = frameP99Us == int.MaxValue ? 0f : frameP99Us / 1000f;
        float p999 = frameP999Us == int.MaxValue ? 0f : frameP999Us / 1000f;
        float renderP99 = renderP99Us == int.MaxValue ? 0f : renderP99Us / 1000f;
        float maxMs = logWindow.HasWorst ? logWindow.Worst.FrameMs : averageFrameMs;
        string top = logWindow.HasWorst ? Top(logWindow.Worst) : "none";
        RORO.GlobalLogger?.LogInfo(
            $"Hitch watch {LogSeconds:0}s: players {PlayerCount()}, bodies {BodyCount()}, stage {StageName()}, " +
            $"avg {averageFrameMs:0.0} ms, median {median:0.0}, p95 {p95:0.0}, p99 {p99:0.0}, p99.9 {p999:0.0}, " +
            $"render p99 {renderP99:0.0}, max {maxMs:0.0} ({top}), hitches {logWindow.Hitches}, " +
            $"gc {(logWindow.GcBytes / 1048576f):0.0} MB, target {TargetMs():0.0} ms, {SummaryReason(logWindow)}");
    }

    private void LogRecorders()
    {
        RORO.GlobalLogger?.LogInfo(
            "Hitch watch phases: update, late update, fixed update, render, wait. " +
            "detail column: n.phys/n.part/n.anim/n.canvas/n.skin/n.finish/n.rndrs/n.present/n.scene/n.uicam are microseconds of those native player-loop steps. " +
            "n.finish, n.rndrs and n.present sit inside render_ms. n.scene and n.uicam are the two cameras inside n.finish. " +
            "a method is microseconds/calls per frame. " +
            $"GC.Collect recorder={(recorderOn[(int)Metric.Gc] ? "on" : "missing")}");
        // When a plugin registered under that key is loaded, a warning says the times include its
        // overhead.
        if (Chainloader.PluginInfos.ContainsKey("MonoProfiler"))
        {
            RORO.GlobalLogger?.LogWarning(
                "Hitch watch is running beside the Mono profiler, so the times include profiler overhead.");
        }

        RORO.GlobalLogger?.LogInfo("Hitch watch file: " + filePath);
    }

    /// <summary>
    /// Opens HitchWatch/HitchWatch_&lt;local time&gt;.csv under the BepInEx root. The file is UTF-8
    /// without a byte-order mark, and the header is flushed at once so even a short session leaves
    /// a readable file. It returns null and sets writeFailed on I/O or access errors.
    /// </summary>
    private string CreateFile()
    {
        try
        {
            string folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "HitchWatch");
            Directory.CreateDirectory(folder);
            string name = "HitchWatch_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) +
                          ".csv";
            string path = Path.Combine(folder, name);
            writer = new StreamWriter(path, false, new UTF8Encoding(false));
            writer.WriteLine(
                "kind,t_s,players,bodies,host,stage,run_s,frames,frame_ms,max_ms,cpu_ms,render_ms,scripts_ms,late_ms,fixed_ms,physics_ms,canvas_ms,anim_ms,particles_ms,gc_ms,wait_ms,gc_bytes,median_ms,p95_ms,p99_ms,p999_ms,render_p95_ms,render_p99_ms,render_p999_ms,target_ms,hitches,reason,top,detail");
            writer.Flush();
            return path;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            writeFailed = true;
            RORO.GlobalLogger?.LogError("Hitch watch could not open its file: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Falls back through Categories when the preferred category fails. If nothing attaches, the
    /// metric's name is set to missing and recorderOn stays false, so ReadMs returns 0.
    /// </summary>
    private void Attach(Metric metric, ProfilerCategory preferred, params string[] names)
    {
        if (TryAttach(metric, preferred, names, false))
        {
            return;
        }

        for (int i = 0; i < Categories.Length; i++)
        {
            if (TryAttach(metric, Categories[i], names, false))
            {
                return;
            }
        }

        recorderNames[(int)metric] = "missing";
    }

    private bool TryAttach(Metric metric, ProfilerCategory category, string[] names, bool bytes)
    {
        // Capacity 1 with SumAllSamplesInFrame keeps one value per frame. Time recorders count only
        // the current thread.
        ProfilerRecorderOptions options =
            ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached;
        if (!bytes)
        {
            options |= ProfilerRecorderOptions.CollectOnlyOnCurrentThread;
        }

        for (int i = 0; i < names.Length; i++)
        {
            // Names are tried in order. Each invalid recorder is disposed before the next name is
            // tried, and the first accepted recorder wins.
            ProfilerRecorder recorder = ProfilerRecorder.StartNew(category, names[i], 1, options);
            if (!recorder.Valid)
            {
                recorder.Dispose();
                continue;
            }

            // In byte mode, recorders whose unit is not bytes, count or undefined are rejected.
            // Time recorders are accepted whatever their unit, and ReadMs checks the unit later.
            if (bytes && recorder.UnitType != ProfilerMarkerDataUnit.Bytes &&
                recorder.UnitType != ProfilerMarkerDataUnit.Count &&
                recorder.UnitType != ProfilerMarkerDataUnit.Undefined)
            {
                recorder.Dispose();
                continue;
            }

            int index = (int)metric;
            recorders[index] = recorder;
            recorderOn[index] = true;
            units[index] = recorder.UnitType;
            recorderNames[index] = names[i] + ":" + recorder.UnitType;
            return true;
        }

        return false;
    }

    private void Comma()
    {
        line.Append(',');
    }

    /// <summary>
    /// Writes a non-negative number with a fixed count of decimals using integer arithmetic, so the
    /// separator is always a dot. NaN, infinity and negatives print as 0. Examples: 12.345 with 2
    /// decimals gives 1235, which prints 12.35; 3.04 gives 304, which is padded to 3.04; 7.06 with
    /// 1 decimal prints 7.1.
    /// </summary>
    private void AppendFixed(double value, int decimals)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
        {
            value = 0.0;
        }

        double factor = decimals <= 0 ? 1.0 : decimals == 1 ? 10.0 : 100.0;
        long scaled = (long)Math.Round(value * factor);
        long whole = decimals <= 0 ? scaled : scaled / (long)factor;
        line.Append(whole);
        if (decimals <= 0)
        {
            return;
        }

        long fraction = scaled % (long)factor;
        line.Append('.');
        if (decimals == 2 && fraction < 10)
        {
            line.Append('0');
        }

        line.Append(fraction);
    }

    /// <summary>
    /// Converts to whole microseconds, truncating, with negatives clamped to 0. Example: 16.6667 ms
    /// becomes 16666 us.
    /// </summary>
    private static int Us(float milliseconds)
    {
        int value = (int)(milliseconds * 1000f);
        return value < 0 ? 0 : value;
    }

    /// <summary>
    /// Example: a TargetFps of 60 gives 16.67 ms. A value of 0 gives infinity, which is never
    /// exceeded in SummaryReason and prints as 0.
    /// </summary>
    private static float TargetMs()
    {
        return 1000f / HitchWatchSettings.TargetFps;
    }

    /// <summary>
    /// p99.9 labels take precedence over p99 labels. At each level, a hit on both render and CPU
    /// gives the bare label, and a hit on one gives a label with that source appended.
    /// </summary>
    private static string ReasonFor(bool renderP999, bool cpuP999, bool renderP99, bool cpuP99)
    {
        if (renderP999 && cpuP999)
        {
            return "p999";
        }

        if (renderP999)
        {
            return "p999-render";
        }

        if (cpuP999)
        {
            return "p999-cpu";
        }

        if (renderP99 && cpuP99)
        {
            return "p99";
        }

        if (renderP99)
        {
            return "p99-render";
        }

        return cpuP99 ? "p99-cpu" : "p99";
    }

    /// <summary>
    /// Names the largest of scripts, late, fixed, render, gc and wait if it exceeds 0.05 ms,
    /// otherwise frame. Ties keep the earlier name because Consider needs a strictly larger value.
    /// Physics, canvas, animation and particles are not candidates.
    /// </summary>
    private static string Top(FrameSnapshot frame)
    {
        float best = 0.05f;
        string name = "frame";
        Consider(frame.ScriptsMs, "scripts", ref best, ref name);
        Consider(frame.LateMs, "late", ref best, ref name);
        Consider(frame.FixedMs, "fixed", ref best, ref name);
        Consider(frame.RenderMs, "render", ref best, ref name);
        Consider(frame.GcMs, "gc", ref best, ref name);
        Consider(frame.WaitMs, "wait", ref best, ref name);
        return name;
    }

    private static void Consider(float value, string candidate, ref float best, ref string name)
    {
        if (value <= best)
        {
            return;
        }

        best = value;
        name = candidate;
    }

    /// <summary>
    /// Both counts read 0 when the game's instance list is null.
    /// </summary>
    private static int PlayerCount()
    {
        return NetworkUser.readOnlyInstancesList == null ? 0 : NetworkUser.readOnlyInstancesList.Count;
    }

    private static int BodyCount()
    {
        return CharacterBody.readOnlyInstancesList == null ? 0 : CharacterBody.readOnlyInstancesList.Count;
    }

    /// <summary>
    /// Prefers the stage's scene definition name, then the active scene's name, then the literal
    /// none.
    /// </summary>
    private static string StageName()
    {
        Stage stage = Stage.instance;
        if (stage && stage.sceneDef && !string.IsNullOrEmpty(stage.sceneDef.baseSceneName))
        {
            return stage.sceneDef.baseSceneName;
        }

        string name = SceneManager.GetActiveScene().name;
        return string.IsNullOrEmpty(name) ? "none" : name;
    }

    /// <summary>
    /// Reads 0 when no run is active.
    /// </summary>
    private static float RunSeconds()
    {
        Run run = Run.instance;
        return run ? run.GetRunStopwatch() : 0f;
    }

    private static string Sanitize(string value)
    {
        return value.Replace(',', ' ').Replace('\n', ' ').Replace('\r', ' ');
    }

    /// <summary>
    /// These fields are static because the player-loop and camera handlers are static delegates.
    /// They are shared across all instances.
    /// </summary>
    private static bool phasesInstalled;
    private static bool frameClosed;
    private static bool gpuSeen;
    private static bool renderSourceLogged;
    /// <summary>
    /// Stays 0 until a fixed step starts in the current frame, is 1 while inside a step, and
    /// becomes 2 once at least one step has finished.
    /// </summary>
    private static int fixedState;
    private static long lastManagedBytes;

    /// <summary>
    /// Seconds from Time.realtimeSinceStartupAsDouble, written by the marker handlers during one
    /// loop pass.
    /// </summary>
    private static double stampUpdateStart;
    private static double stampUpdateEnd;
    private static double stampLateEnd;
    private static double stampFixedStart;
    private static double stampFixedEnd;
    private static double stampPostLateEnd;

    /// <summary>
    /// Milliseconds published by OnFrameBegin and read by ReadFrame in the same frame.
    /// </summary>
    private static float publishedScripts;
    private static float publishedLate;
    private static float publishedFixed;
    private static float publishedRenderCpu;
    private static float publishedWait;
    private static float publishedGpu;

    private static void ResetPhases()
    {
        frameClosed = false;
        fixedState = 0;
        gpuSeen = false;
        renderSourceLogged = false;
        lastManagedBytes = 0;
        stampUpdateStart = 0;
        stampUpdateEnd = 0;
        stampLateEnd = 0;
        stampFixedStart = 0;
        stampFixedEnd = 0;
        stampPostLateEnd = 0;
        publishedScripts = 0f;
        publishedLate = 0f;
        publishedFixed = 0f;
        publishedRenderCpu = 0f;
        publishedWait = 0f;
        publishedGpu = 0f;
    }

    /// <summary>
    /// Adds a marker at the start of EarlyUpdate, around FixedUpdate and Update, and at the end of
    /// PreLateUpdate and PostLateUpdate, then brackets chosen native steps. Both phasesInstalled
    /// and WithMarker's duplicate check keep a second call from adding markers twice.
    /// </summary>
    private static void InstallPhases()
    {
        if (phasesInstalled)
        {
            return;
        }

        PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
        PlayerLoopSystem[] stages = root.subSystemList;
        for (int i = 0; i < stages.Length; i++)
        {
            Type type = stages[i].type;
            if (type == typeof(EarlyUpdate))
            {
                stages[i] = WithMarker(stages[i], typeof(HitchFrameBegin), OnFrameBegin, false);
            }
            else if (type == typeof(FixedUpdate))
            {
                stages[i] = WithMarker(stages[i], typeof(HitchFixedStart), OnFixedStart, false);
                // The FixedUpdate markers wrap the whole stage, so they run once per fixed step;
                // OnFixedStart keeps only the first start of each frame.
                stages[i] = WithMarker(stages[i], typeof(HitchFixedEnd), OnFixedEnd, true);
            }
            else if (type == typeof(global::UnityEngine.PlayerLoop.Update))
            {
                stages[i] = WithMarker(stages[i], typeof(HitchUpdateStart), OnUpdateStart, false);
                stages[i] = WithMarker(stages[i], typeof(HitchUpdateEnd), OnUpdateEnd, true);
            }
            else if (type == typeof(PreLateUpdate))
            {
                // Late time runs from the end of Update to the end of PreLateUpdate, and render
                // CPU time runs from there to the end of PostLateUpdate.
                stages[i] = WithMarker(stages[i], typeof(HitchLateEnd), OnLateEnd, true);
            }
            else if (type == typeof(PostLateUpdate))
            {
                stages[i] = WithMarker(stages[i], typeof(HitchPostLateEnd), OnPostLateEnd, true);
            }
        }

        InstallNativeBrackets(stages);

        Camera.onPreCull += OnCameraPreCull;
        Camera.onPostRender += OnCameraPostRender;
        root.subSystemList = stages;
        // None of the edits take effect until the modified copy is passed to SetPlayerLoop.
        PlayerLoop.SetPlayerLoop(root);
        phasesInstalled = true;
    }

    /// <summary>
    /// Wraps specific native subsystems with timing nodes wherever they sit in the loop, then logs
    /// which ones were found. Particles and animation each need both of their two steps found to
    /// report on.
    /// </summary>
    private static void InstallNativeBrackets(PlayerLoopSystem[] stages)
    {
        bool physics = false;
        bool particlesBegin = false;
        bool particlesEnd = false;
        bool animBegin = false;
        bool animEnd = false;
        bool canvas = false;
        bool skin = false;
        bool finish = false;
        bool renderers = false;
        bool present = false;

        for (int i = 0; i < stages.Length; i++)
        {
            physics |= Bracket(ref stages[i],
                typeof(global::UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate),
                typeof(HitchPhysicsBegin), OnPhysicsBegin,
                typeof(HitchPhysicsEnd), OnPhysicsEnd);
            particlesBegin |= Bracket(ref stages[i],
                typeof(PreLateUpdate.ParticleSystemBeginUpdateAll),
                typeof(HitchParticlesBegin), OnParticlesBegin,
                typeof(HitchParticlesEnd), OnParticlesEnd);
            particlesEnd |= Bracket(ref stages[i],
                typeof(PostLateUpdate.ParticleSystemEndUpdateAll),
                typeof(HitchParticlesSyncBegin), OnParticlesBegin,
                typeof(HitchParticlesSyncEnd), OnParticlesEnd);
            animBegin |= Bracket(ref stages[i],
                typeof(PreLateUpdate.DirectorUpdateAnimationBegin),
                typeof(HitchAnimBegin), OnAnimBegin,
                typeof(HitchAnimEnd), OnAnimEnd);
            animEnd |= Bracket(ref stages[i],
                typeof(PreLateUpdate.DirectorUpdateAnimationEnd),
                typeof(HitchAnimSyncBegin), OnAnimBegin,
                typeof(HitchAnimSyncEnd), OnAnimEnd);
            canvas |= Bracket(ref stages[i],
                typeof(PostLateUpdate.PlayerUpdateCanvases),
                typeof(HitchCanvasBegin), OnCanvasBegin,
                typeof(HitchCanvasEnd), OnCanvasEnd);
            skin |= Bracket(ref stages[i],
                typeof(PostLateUpdate.UpdateAllSkinnedMeshes),
                typeof(HitchSkinBegin), OnSkinBegin,
                typeof(HitchSkinEnd), OnSkinEnd);
            finish |= Bracket(ref stages[i],
                typeof(PostLateUpdate.FinishFrameRendering),
                typeof(HitchFinishBegin), OnFinishBegin,
                typeof(HitchFinishEnd), OnFinishEnd);
            renderers |= Bracket(ref stages[i],
                typeof(PostLateUpdate.UpdateAllRenderers),
                typeof(HitchRenderersBegin), OnRenderersBegin,
                typeof(HitchRenderersEnd), OnRenderersEnd);
            present |= Bracket(ref stages[i],
                typeof(PostLateUpdate.PresentAfterDraw),
                typeof(HitchPresentBegin), OnPresentBegin,
                typeof(HitchPresentEnd), OnPresentEnd);
        }

        RORO.GlobalLogger?.LogInfo("Hitch watch native steps: physics " + (physics ? "on" : "missing") +
                                   ", particles " + (particlesBegin && particlesEnd ? "on" : "missing") +
                                   ", animation " + (animBegin && animEnd ? "on" : "missing") +
                                   ", canvas " + (canvas ? "on" : "missing") +
                                   ", skinned meshes " + (skin ? "on" : "missing") +
                                   ", finish frame " + (finish ? "on" : "missing") +
                                   ", renderers " + (renderers ? "on" : "missing") +
                                   ", present " + (present ? "on" : "missing") + ".");
    }

    /// <summary>
    /// Searches node's children for the exact type child and rebuilds that child list as begin,
    /// child, end. Otherwise it recurses depth-first into each child and writes the changed copy
    /// back, because PlayerLoopSystem is a struct. Only the first match under node is wrapped. It
    /// returns false when node has no children or no match.
    /// </summary>
    private static bool Bracket(ref PlayerLoopSystem node, Type child, Type beginType,
        PlayerLoopSystem.UpdateFunction begin, Type endType, PlayerLoopSystem.UpdateFunction end)
    {
        PlayerLoopSystem[] subs = node.subSystemList;
        if (subs == null || subs.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < subs.Length; i++)
        {
            // Exact match only.
            if (subs[i].type != child)
            {
                continue;
            }

            List<PlayerLoopSystem> rebuilt = new List<PlayerLoopSystem>(subs.Length + 2);
            for (int k = 0; k < subs.Length; k++)
            {
                if (k == i)
                {
                    rebuilt.Add(new PlayerLoopSystem { type = beginType, updateDelegate = begin });
                }

                rebuilt.Add(subs[k]);
                if (k == i)
                {
                    rebuilt.Add(new PlayerLoopSystem { type = endType, updateDelegate = end });
                }
            }

            node.subSystemList = rebuilt.ToArray();
            return true;
        }

        for (int i = 0; i < subs.Length; i++)
        {
            PlayerLoopSystem changed = subs[i];
            if (Bracket(ref changed, child, beginType, begin, endType, end))
            {
                subs[i] = changed;
                node.subSystemList = subs;
                return true;
            }
        }

        return false;
    }

    private static void RemovePhases()
    {
        if (!phasesInstalled)
        {
            return;
        }

        // Reads the live loop again, so any other changes made to it since install are kept.
        PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
        PlayerLoopSystem[] stages = root.subSystemList;
        for (int i = 0; i < stages.Length; i++)
        {
            stages[i] = StripMarkers(stages[i]);
        }

        root.subSystemList = stages;
        PlayerLoop.SetPlayerLoop(root);

        Camera.onPreCull -= OnCameraPreCull;
        Camera.onPostRender -= OnCameraPostRender;
        phasesInstalled = false;
    }

    /// <summary>
    /// Inserts the marker as the first or last child of stage. It returns stage unchanged when a
    /// node of that marker type is already present, so a repeated install does not double it.
    /// </summary>
    private static PlayerLoopSystem WithMarker(PlayerLoopSystem stage, Type marker,
        PlayerLoopSystem.UpdateFunction action, bool atEnd)
    {
        List<PlayerLoopSystem> children = new List<PlayerLoopSystem>(stage.subSystemList ?? Array.Empty<PlayerLoopSystem>());
        if (children.Exists(system => system.type == marker))
        {
            return stage;
        }

        PlayerLoopSystem node = new PlayerLoopSystem { type = marker, updateDelegate = action };
        if (atEnd)
        {
            children.Add(node);
        }
        else
        {
            children.Insert(0, node);
        }

        stage.subSystemList = children.ToArray();
        return stage;
    }

    /// <summary>
    /// Must list every marker type inserted by InstallPhases and InstallNativeBrackets. A type
    /// missing here would stay in the player loop after StopWatch.
    /// </summary>
    private static bool IsHitchMarker(Type type)
    {
        return type == typeof(HitchFrameBegin) || type == typeof(HitchUpdateStart) ||
               type == typeof(HitchUpdateEnd) || type == typeof(HitchLateEnd) ||
               type == typeof(HitchFixedStart) || type == typeof(HitchFixedEnd) ||
               type == typeof(HitchPostLateEnd) || type == typeof(HitchPhysicsBegin) ||
               type == typeof(HitchPhysicsEnd) || type == typeof(HitchParticlesBegin) ||
               type == typeof(HitchParticlesEnd) || type == typeof(HitchParticlesSyncBegin) ||
               type == typeof(HitchParticlesSyncEnd) || type == typeof(HitchAnimBegin) ||
               type == typeof(HitchAnimEnd) || type == typeof(HitchAnimSyncBegin) ||
               type == typeof(HitchAnimSyncEnd) || type == typeof(HitchCanvasBegin) ||
               type == typeof(HitchCanvasEnd) || type == typeof(HitchSkinBegin) ||
               type == typeof(HitchSkinEnd) || type == typeof(HitchFinishBegin) ||
               type == typeof(HitchFinishEnd) || type == typeof(HitchRenderersBegin) ||
               type == typeof(HitchRenderersEnd) || type == typeof(HitchPresentBegin) ||
               type == typeof(HitchPresentEnd);
    }

    /// <summary>
    /// Removes marker nodes at every depth and recurses into the kept children. Nodes without
    /// children are returned as they are.
    /// </summary>
    private static PlayerLoopSystem StripMarkers(PlayerLoopSystem node)
    {
        if (node.subSystemList == null)
        {
            return node;
        }

        List<PlayerLoopSystem> kept = new List<PlayerLoopSystem>(node.subSystemList.Length);
        for (int i = 0; i < node.subSystemList.Length; i++)
        {
            if (!IsHitchMarker(node.subSystemList[i].type))
            {
                kept.Add(StripMarkers(node.subSystemList[i]));
            }
        }

        node.subSystemList = kept.ToArray();
        return node;
    }

    private static void InstallProbes()
    {
        // HitchProbeHooks patches through this Harmony instance, and RemoveProbes passes the same
        // instance to HitchProbeHooks.Uninstall.
        probeHarmony = new Harmony("net.examplemodder.plugin.roro.hitchprobes");
        HitchProbeHooks.Install(probeHarmony);
    }

    private static void RemoveProbes()
    {
        if (probeHarmony == null)
        {
            return;
        }

        HitchProbeHooks.Uninstall(probeHarmony);
        probeHarmony = null;
    }

    private static Harmony probeHarmony;

    /// <summary>
    /// Stopwatch timestamps taken by the begin handlers. sceneOpen and uiCamOpen make a camera's
    /// end count only after a matching start.
    /// </summary>
    private static long physicsStamp;
    private static long particleStamp;
    private static long animStamp;
    private static long canvasStamp;
    private static long skinStamp;
    private static long finishStamp;
    private static long renderersStamp;
    private static long presentStamp;
    private static long sceneStamp;
    private static long uiCamStamp;
    private static bool sceneOpen;
    private static bool uiCamOpen;

    /// <summary>
    /// Each begin handler stores a Stopwatch timestamp, and the matching end handler passes the
    /// elapsed ticks to HitchProbes.AddPhase. Particles and animation have two brackets each that
    /// share one stamp, so both intervals add to the same phase.
    /// </summary>
    private static void OnPhysicsBegin()
    {
        physicsStamp = Stopwatch.GetTimestamp();
    }

    private static void OnPhysicsEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Physics, Stopwatch.GetTimestamp() - physicsStamp);
    }

    private static void OnParticlesBegin()
    {
        particleStamp = Stopwatch.GetTimestamp();
    }

    private static void OnParticlesEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Particles, Stopwatch.GetTimestamp() - particleStamp);
    }

    private static void OnAnimBegin()
    {
        animStamp = Stopwatch.GetTimestamp();
    }

    private static void OnAnimEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Anim, Stopwatch.GetTimestamp() - animStamp);
    }

    private static void OnCanvasBegin()
    {
        canvasStamp = Stopwatch.GetTimestamp();
    }

    private static void OnCanvasEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Canvas, Stopwatch.GetTimestamp() - canvasStamp);
    }

    private static void OnSkinBegin()
    {
        skinStamp = Stopwatch.GetTimestamp();
    }

    private static void OnSkinEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Skin, Stopwatch.GetTimestamp() - skinStamp);
    }

    private static void OnFinishBegin()
    {
        finishStamp = Stopwatch.GetTimestamp();
    }

    private static void OnFinishEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Finish, Stopwatch.GetTimestamp() - finishStamp);
    }

    private static void OnRenderersBegin()
    {
        renderersStamp = Stopwatch.GetTimestamp();
    }

    private static void OnRenderersEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Renderers, Stopwatch.GetTimestamp() - renderersStamp);
    }

    private static void OnPresentBegin()
    {
        presentStamp = Stopwatch.GetTimestamp();
    }

    private static void OnPresentEnd()
    {
        HitchProbes.AddPhase(HitchProbes.Phase.Present, Stopwatch.GetTimestamp() - presentStamp);
    }

    /// <summary>
    /// Starts timing for cameras with a SceneCamera component, or else for any rig's UI camera.
    /// Does nothing while probes are disarmed or the camera is destroyed.
    /// </summary>
    private static void OnCameraPreCull(Camera camera)
    {
        if (!HitchProbes.Armed || !camera)
        {
            return;
        }

        if (camera.TryGetComponent(out SceneCamera _))
        {
            sceneStamp = Stopwatch.GetTimestamp();
            sceneOpen = true;
            return;
        }

        if (!IsUiCamera(camera))
        {
            return;
        }

        uiCamStamp = Stopwatch.GetTimestamp();
        uiCamOpen = true;
    }

    private static void OnCameraPostRender(Camera camera)
    {
        if (!HitchProbes.Armed || !camera)
        {
            return;
        }

        // The scene camera is checked first, so a camera that is both is timed only as the scene
        // camera.
        if (sceneOpen && camera.TryGetComponent(out SceneCamera _))
        {
            sceneOpen = false;
            HitchProbes.AddPhase(HitchProbes.Phase.Scene, Stopwatch.GetTimestamp() - sceneStamp);
            return;
        }

        if (!uiCamOpen || !IsUiCamera(camera))
        {
            return;
        }

        uiCamOpen = false;
        HitchProbes.AddPhase(HitchProbes.Phase.UiCam, Stopwatch.GetTimestamp() - uiCamStamp);
    }

    /// <summary>
    /// Linear scan over every camera rig, comparing the camera with each rig's uiCam.
    /// </summary>
    private static bool IsUiCamera(Camera camera)
    {
        ReadOnlyCollection<CameraRigController> rigs = CameraRigController.readOnlyInstancesList;
        for (int i = 0; i < rigs.Count; i++)
        {
            CameraRigController rig = rigs[i];
            if (rig && rig.uiCam == camera)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs at the start of EarlyUpdate. It turns the previous pass's stamps into published phase
    /// times, then resets the per-frame state for the new pass.
    /// </summary>
    private static void OnFrameBegin()
    {
        HitchProbes.PublishFrame();
        double now = Time.realtimeSinceStartupAsDouble;
        // Values are published only after a full pass with stamps in order. Otherwise the previous
        // published values stay in place.
        if (frameClosed && stampUpdateEnd >= stampUpdateStart && stampLateEnd >= stampUpdateEnd &&
            stampPostLateEnd >= stampLateEnd)
        {
            publishedScripts = PhaseMs(stampUpdateEnd - stampUpdateStart);
            publishedLate = PhaseMs(stampLateEnd - stampUpdateEnd);
            // Fixed time is published only if a fixed step finished in the previous pass;
            // otherwise it is 0.
            publishedFixed = fixedState == 2 ? PhaseMs(stampFixedEnd - stampFixedStart) : 0f;
            publishedRenderCpu = PhaseMs(stampPostLateEnd - stampLateEnd);
            // Wait is the gap from the end of the previous PostLateUpdate to now.
            publishedWait = PhaseMs(now - stampPostLateEnd);
            // A GPU time is accepted only between 0.05 and 1000 ms. Once one is accepted, gpuSeen
            // stays true until ResetPhases.
            if (FrameTimingManager.GetLatestTimings(1, timingSlot) > 0 &&
                timingSlot[0].gpuFrameTime > 0.05 && timingSlot[0].gpuFrameTime < 1000.0)
            {
                publishedGpu = (float)timingSlot[0].gpuFrameTime;
                gpuSeen = true;
            }
            else
            {
                publishedGpu = 0f;
            }
        }

        fixedState = 0;
        frameClosed = false;
    }

    /// <summary>
    /// Only the first fixed step of a frame sets the start, and OnFixedEnd overwrites the end each
    /// step. Example: two 8 ms steps 1 ms apart publish 17 ms, the span from the first start to the
    /// last end.
    /// </summary>
    private static void OnFixedStart()
    {
        if (fixedState == 0)
        {
            stampFixedStart = Time.realtimeSinceStartupAsDouble;
        }

        fixedState = 1;
    }

    private static void OnFixedEnd()
    {
        stampFixedEnd = Time.realtimeSinceStartupAsDouble;
        fixedState = 2;
    }

    private static void OnUpdateStart()
    {
        stampUpdateStart = Time.realtimeSinceStartupAsDouble;
    }

    private static void OnUpdateEnd()
    {
        stampUpdateEnd = Time.realtimeSinceStartupAsDouble;
    }

    private static void OnLateEnd()
    {
        stampLateEnd = Time.realtimeSinceStartupAsDouble;
    }

    private static void OnPostLateEnd()
    {
        stampPostLateEnd = Time.realtimeSinceStartupAsDouble;
        frameClosed = true;
        // Captures frame timings at the end of the pass, so GetLatestTimings in the next
        // OnFrameBegin has data to read.
        FrameTimingManager.CaptureFrameTimings();
    }

    private static float PhaseMs(double seconds)
    {
        // Negative spans and spans over 5 s are treated as invalid and publish 0.
        if (seconds < 0.0 || seconds > 5.0)
        {
            return 0f;
        }

        return (float)(seconds * 1000.0);
    }
}
