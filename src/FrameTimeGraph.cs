/*
 * Draws an overlay bar chart of the last 160 frame durations, colored by how far each frame ran
 * past the display's refresh interval, with frames judged GPU-bound drawn blue. Update reads the
 * config toggle and refresh rate and makes up to eight attempts to add two systems to Unity's
 * player loop. A system at the end of PostLateUpdate stamps the time. A system at the start of the
 * next EarlyUpdate compares that stamp with the frame's unscaled delta and writes a sample into a
 * static ring buffer. OnGUI, on repaint only, derives the stats and the cached header and scale
 * strings at most once per frame, then draws. OnDestroy strips both systems again, and all state
 * is static.
 */
using BepInEx.Configuration;
using System;
using System.Text;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace ROR_O
{
    // Recent frame durations as a bar chart, with a guide at the current refresh interval.
    internal sealed partial class FrameTimeGraph : MonoBehaviour
    {
        /// <summary>
        /// Ring-buffer size and bar count: at 3 px per bar plus a 1 px gap the plot is 160 * 4 - 1
        /// = 639 px wide.
        /// </summary>
        private const int Capacity = 160;
        private const float BarWidth = 3f;
        private const float BarGap = 1f;
        private const float PlotHeight = 86f;
        private const float PanelPad = 8f;
        private const float HeaderHeight = 20f;
        private const float LegendHeight = 16f;
        /// <summary>
        /// Minimum wait, in ms, between the present-end stamp and the next frame's start before a
        /// frame can count as GPU-bound.
        /// </summary>
        private const float WaitFloorMs = 1f;
        /// <summary>
        /// Frames longer than this are clamped for bar height and peak only; the average and the 1%
        /// value use raw durations.
        /// </summary>
        private const float ScaleCapMs = 100f;

        private static readonly Color Cool = new Color(0.20f, 0.78f, 0.34f, 1f);
        private static readonly Color Warm = new Color(0.96f, 0.78f, 0.16f, 1f);
        private static readonly Color Hot = new Color(0.92f, 0.22f, 0.16f, 1f);
        /// <summary>
        /// Also used for the legend swatch, so the bars and the legend share one color.
        /// </summary>
        private static readonly Color GpuBound = new Color(0.25f, 0.52f, 1f, 1f);
        private static readonly Color Panel = new Color(0f, 0f, 0f, 0.62f);
        private static readonly Color Plot = new Color(0.05f, 0.06f, 0.07f, 0.9f);
        private static readonly Color Line = new Color(1f, 1f, 1f, 0.55f);

        private static ConfigEntry<bool> show;
        /// <summary>
        /// Ring buffer: write is the next slot to fill, and count grows to Capacity and then stays
        /// there, so once full the oldest sample sits at write.
        /// </summary>
        private static readonly Sample[] samples = new Sample[Capacity];
        /// <summary>
        /// Scratch copy of the samples, sorted in place to read the 1% value.
        /// </summary>
        private static readonly float[] order = new float[Capacity];
        private static readonly StringBuilder headerBuilder = new StringBuilder(64);
        private static Texture2D pixel;
        private static GUIStyle headerStyle;
        private static GUIStyle legendStyle;
        private static GUIStyle scaleStyle;
        private static int refreshHz = 60;
        private static bool visible;
        private static bool hooked;
        private static bool hookLogged;
        private static int hookAttempts;
        /// <summary>
        /// Wall-clock time of the last PostLateUpdate marker; it stays 0 until the first one runs,
        /// and OnFrameBegin records nothing before then.
        /// </summary>
        private static double presentStamp;
        private static int write, count;
        /// <summary>
        /// Starts at -1 so the first EnsureStats call always computes.
        /// </summary>
        private static int statsFrame = -1;
        private static float statLatest, statAvg, statP99, statPeak;
        private static bool statGpu;
        private static int headerFrame = -1;
        /// <summary>
        /// Last refresh rate and scale turned into text, so the strings are rebuilt only when the
        /// rounded value changes.
        /// </summary>
        private static int shownHz = -1;
        private static int shownScaleMs = -1;
        private static string headerText = "";
        private static string refreshText = "60 Hz";
        private static string scaleText = "";

        private struct Sample
        {
            public float Ms;
            public bool Gpu;
        }

        internal static ConfigEntry<bool> ShowEntry => show;

        internal static void Bind(ConfigFile config)
        {
            show = config.Bind("General", "Show Frame Time", false, OptionCopy.FrameGraph);
        }

        private void Update()
        {
            // Mirrored into a static so the player-loop callback stops recording while the graph
            // is hidden; a missing config entry counts as hidden.
            visible = show?.Value ?? false;
            if (!visible)
            {
                return;
            }

            int hz = Screen.currentResolution.refreshRate;
            // Rates below 30, including 0, fall back to 60 so the refresh interval never divides
            // by zero.
            refreshHz = hz < 30 ? 60 : hz;

            // Install returns false when the loop or either stage is missing; it is retried on
            // each visible Update until eight attempts are used, with only the first failure
            // logged.
            if (!hooked && hookAttempts < 8)
            {
                hookAttempts++;
                hooked = Install();
            }
        }

        private void OnDestroy()
        {
            // Clearing visible first stops sampling before the systems are stripped.
            visible = false;
            if (hooked)
            {
                Remove();
                hooked = false;
            }
        }

        private void OnGUI()
        {
            // OnGUI also runs for layout and input events; drawing on Repaint alone keeps it to
            // one pass per frame.
            if (show?.Value != true || Event.current.type != EventType.Repaint)
            {
                return;
            }

            EnsureStats();
            BuildHeader();
            EnsureStyles();

            // 639 px plot, 655 px panel, and 20 + 86 + 16 + 16 = 138 px panel height.
            float plotWidth = Capacity * (BarWidth + BarGap) - BarGap;
            float panelWidth = plotWidth + PanelPad * 2f;
            float panelHeight = HeaderHeight + PlotHeight + LegendHeight + PanelPad * 2f;
            // Sits 16 px from the right edge, below the loading progress block, and 258 px lower
            // still while EffectRuntime.ShowShaderStatus is set.
            float x = Screen.width - panelWidth - LegendHeight;
            float y = LegendHeight + LoadingProgressView.BlockHeight;
            if (EffectRuntime.ShowShaderStatus)
            {
                y += 258f;
            }
            Rect panel = new Rect(x, y, panelWidth, panelHeight);
            Fill(panel, Panel);

            GUI.Label(new Rect(panel.x + PanelPad, panel.y + 4f, plotWidth, HeaderHeight), headerText, headerStyle);

            Rect plot = new Rect(panel.x + PanelPad, panel.y + PanelPad + HeaderHeight, plotWidth, PlotHeight);
            Fill(plot, Plot);

            float refreshMs = 1000f / refreshHz;
            // The scale is at least two refresh intervals: at 60 Hz that is 33.3 ms, which puts
            // the guide halfway up. A 50 ms peak raises the scale to 50 and drops the guide to a
            // third. Because the peak is capped at 100, the scale never exceeds 100.
            float scale = statPeak > refreshMs * 2f ? statPeak : refreshMs * 2f;
            if (count > 0)
            {
                DrawBars(plot, scale);
            }

            // The guide sits refreshMs / scale of the plot height above the bottom.
            float guideY = plot.yMax - plot.height * (refreshMs / scale);
            Fill(new Rect(plot.x, guideY, plot.width, 1f), Line);

            RememberRefresh(refreshHz);
            RememberScale(scale);
            // Hz label right-aligned just above the guide line.
            GUI.Label(new Rect(plot.xMax - 64f, guideY - 14f, 62f, 14f), refreshText, scaleStyle);

            // Top-left label gives the millisecond value at the top of the plot.
            GUI.Label(new Rect(plot.x, plot.y, 64f, 14f), scaleText, legendStyle);

            float legendY = plot.yMax + 4f;
            Fill(new Rect(panel.x + PanelPad, legendY + 2f, 10f, 10f), GpuBound);
            GUI.Label(new Rect(panel.x + PanelPad + 14f, legendY - 2f, 48f, LegendHeight), "GPU", legendStyle);
        }

        private static void DrawBars(Rect plot, float scale)
        {
            int n = count;
            float step = BarWidth + BarGap;
            // Bars are right-aligned so the newest ends at plot.xMax: the last bar starts at xMax
            // - n * 4 + 1 + (n - 1) * 4 = xMax - 3 and is 3 px wide.
            float x = plot.xMax - n * step + 1f;
            // Oldest sample: slot write once the buffer has wrapped, slot 0 before that.
            int start = n == Capacity ? write : 0;
            float refreshMs = 1000f / refreshHz;
            for (int i = 0; i < n; i++)
            {
                Sample s = samples[(start + i) % Capacity];
                float shown = s.Ms > ScaleCapMs ? ScaleCapMs : s.Ms;
                float h = plot.height * (shown / scale);
                // A bar is at least 1 px tall so very short frames stay visible, and never taller
                // than the plot.
                if (h < 1f)
                {
                    h = 1f;
                }
                else if (h > plot.height)
                {
                    h = plot.height;
                }
                // Color uses the unclamped duration, so a 150 ms frame drawn at the 100 ms height
                // is still colored as 150.
                Fill(new Rect(x, plot.yMax - h, BarWidth, h), BarColor(s.Ms, refreshMs, s.Gpu));
                x += step;
            }
        }

        private static void EnsureStats()
        {
            // Frame-number guard keeps the sort and scan to one run per frame even if OnGUI
            // repaints more than once.
            if (statsFrame == Time.frameCount)
            {
                return;
            }
            statsFrame = Time.frameCount;

            int n = count;
            if (n <= 0)
            {
                statLatest = statAvg = statP99 = statPeak = 0f;
                statGpu = false;
                return;
            }

            int start = n == Capacity ? write : 0;
            float sum = 0f, peak = 0f;
            for (int i = 0; i < n; i++)
            {
                float ms = samples[(start + i) % Capacity].Ms;
                order[i] = ms;
                sum += ms;
                float shown = ms > ScaleCapMs ? ScaleCapMs : ms;
                if (shown > peak)
                {
                    peak = shown;
                }
            }
            Array.Sort(order, 0, n);

            // Index of the 99th-percentile duration in the sorted copy: n = 160 gives ceil(158.4)
            // - 1 = 158, the second longest; n = 50 gives 49, the longest. The header labels it
            // "1%".
            int p99 = (int)Math.Ceiling(n * 0.99) - 1;
            if (p99 < 0)
            {
                p99 = 0;
            }
            else if (p99 >= n)
            {
                p99 = n - 1;
            }

            // The newest sample is the slot before write, wrapping, so write 0 reads slot 159.
            int newest = (write + Capacity - 1) % Capacity;
            statLatest = samples[newest].Ms;
            statGpu = samples[newest].Gpu;
            statAvg = sum / n;
            statP99 = order[p99];
            statPeak = peak;
        }

        private static void BuildHeader()
        {
            if (headerFrame == Time.frameCount)
            {
                return;
            }
            headerFrame = Time.frameCount;

            // Rounded fps from the latest frame only: 16.7 ms gives 59.88 + 0.5, which is 60.
            // Durations of 0.05 ms or less show 0.
            int fps = statLatest > 0.05f ? (int)(1000f / statLatest + 0.5f) : 0;
            headerBuilder.Clear();
            headerBuilder.Append(fps);
            headerBuilder.Append(" fps   ");
            AppendTenths(statLatest);
            headerBuilder.Append(" ms   avg ");
            AppendTenths(statAvg);
            headerBuilder.Append("   1% ");
            AppendTenths(statP99);
            headerText = headerBuilder.ToString();
        }

        // Tenths of a millisecond, built from the integer part and the tenths digit so no
        // float-format call ever runs. A negative value falls back to zero first.
        private static void AppendTenths(float value)
        {
            if (value < 0f)
            {
                value = 0f;
            }
            // Example: 16.66 gives 166.6 + 0.5, which truncates to 167, written as "16", ".", "7".
            int tenths = (int)(value * 10f + 0.5f);
            headerBuilder.Append(tenths / 10);
            headerBuilder.Append('.');
            headerBuilder.Append(tenths % 10);
        }

        private static void RememberRefresh(int hz)
        {
            if (hz == shownHz)
            {
                return;
            }
            shownHz = hz;
            refreshText = hz + " Hz";
        }

        private static void RememberScale(float scale)
        {
            // Rounded to whole ms, so a scale of 33.3 shows as "33 ms".
            int value = (int)(scale + 0.5f);
            if (value == shownScaleMs)
            {
                return;
            }
            shownScaleMs = value;
            scaleText = value + " ms";
        }

        private static Color BarColor(float frameMs, float refreshMs, bool gpu)
        {
            if (gpu)
            {
                return GpuBound;
            }

            // t is 0 at one refresh interval and 1 at three intervals. At 60 Hz, 16.7 ms is cool,
            // 33.3 ms gives t = 0.5 and is warm, and 50 ms or more is hot. The 0.01 check keeps
            // span nonzero.
            float span = refreshMs > 0.01f ? refreshMs * 2f : 1f;
            float t = (frameMs - refreshMs) / span;
            if (t <= 0f)
            {
                return Cool;
            }
            if (t >= 1f)
            {
                return Hot;
            }
            // Blends cool to warm over the first half of t and warm to hot over the second.
            return t < 0.5f ? Color.Lerp(Cool, Warm, t * 2f) : Color.Lerp(Warm, Hot, (t - 0.5f) * 2f);
        }

        private static void OnPresentEnd()
        {
            // Runs after PostLateUpdate's other systems, so the span until the next EarlyUpdate is
            // time spent outside the frame's update work.
            presentStamp = Time.realtimeSinceStartupAsDouble;
        }

        private static void OnFrameBegin()
        {
            if (!visible || presentStamp <= 0d)
            {
                return;
            }

            // Wall-clock wait from the end of the previous PostLateUpdate to this frame's start.
            float gap = (float)((Time.realtimeSinceStartupAsDouble - presentStamp) * 1000d);
            float delta = Time.unscaledDeltaTime * 1000f;
            // Deltas under 0.05 ms or over 5 s are dropped without a sample.
            if (delta < 0.05f || delta > 5000f)
            {
                return;
            }
            // Gap is kept within [0, delta] so work below is never negative.
            if (gap < 0f)
            {
                gap = 0f;
            }
            else if (gap > delta)
            {
                gap = delta;
            }

            // Example at 60 Hz: delta 20 and gap 6 leave work of 14, which is within 16.7, so
            // the frame is GPU-bound. Delta 40 and gap 5 leave 35, which is not.
            float work = delta - gap;
            // Per-sample refresh interval, so a refresh-rate change applies from the next frame
            // on.
            float refreshMs = 1000f / refreshHz;
            // At least a millisecond between present and the next frame counts as GPU-bound when
            // the rest of the frame fit inside one refresh or was no longer than that gap.
            bool gpu = gap >= WaitFloorMs && (work <= refreshMs || gap >= work);
            // Overwrites the oldest slot once full; write wraps to 0 after slot 159.
            samples[write].Ms = delta;
            samples[write].Gpu = gpu;
            write++;
            if (write == Capacity)
            {
                write = 0;
            }
            if (count < Capacity)
            {
                count++;
            }
        }

        private static bool Install()
        {
            // The loop is read, edited as a struct copy and set back; edits apply only through
            // SetPlayerLoop.
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] stages = loop.subSystemList;
            if (stages == null)
            {
                LogHookOnce("Frame time graph found no player loop.");
                return false;
            }

            bool beginAdded = false;
            bool endAdded = false;
            for (int i = 0; i < stages.Length; i++)
            {
                Type type = stages[i].type;
                if (type == typeof(EarlyUpdate))
                {
                    // Frame begin goes first in EarlyUpdate so it runs before that stage's other
                    // systems; present end goes last in PostLateUpdate.
                    stages[i] = Insert(stages[i], typeof(FrameTimeFrameBegin), OnFrameBegin, false);
                    beginAdded = true;
                }
                else if (type == typeof(PostLateUpdate))
                {
                    stages[i] = Insert(stages[i], typeof(FrameTimePresentEnd), OnPresentEnd, true);
                    endAdded = true;
                }
            }

            // Both markers are needed. On failure SetPlayerLoop is not called, so no change is
            // applied.
            if (!beginAdded || !endAdded)
            {
                LogHookOnce("Frame time graph could not find EarlyUpdate and PostLateUpdate.");
                return false;
            }

            loop.subSystemList = stages;
            PlayerLoop.SetPlayerLoop(loop);
            return true;
        }

        private static void Remove()
        {
            // Strips the markers at every depth of the current loop, wherever they sit.
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            PlayerLoopSystem[] stages = loop.subSystemList;
            if (stages == null)
            {
                return;
            }

            for (int i = 0; i < stages.Length; i++)
            {
                stages[i] = Strip(stages[i]);
            }
            loop.subSystemList = stages;
            PlayerLoop.SetPlayerLoop(loop);
        }

        /// <summary>
        /// Inserting is idempotent: if a child already has the marker type, the stage is returned
        /// unchanged, so repeated Install calls add no duplicates. A stage with no children gets a
        /// one-element list.
        /// </summary>
        private static PlayerLoopSystem Insert(PlayerLoopSystem stage, Type marker, PlayerLoopSystem.UpdateFunction action, bool atEnd)
        {
            PlayerLoopSystem[] existing = stage.subSystemList;
            if (existing != null)
            {
                for (int i = 0; i < existing.Length; i++)
                {
                    if (existing[i].type == marker)
                    {
                        return stage;
                    }
                }
            }

            System.Collections.Generic.List<PlayerLoopSystem> stages =
                new System.Collections.Generic.List<PlayerLoopSystem>(existing == null ? 1 : existing.Length + 1);
            if (existing != null)
            {
                stages.AddRange(existing);
            }

            PlayerLoopSystem marked = new PlayerLoopSystem { type = marker, updateDelegate = action };
            if (atEnd)
            {
                stages.Add(marked);
            }
            else
            {
                stages.Insert(0, marked);
            }

            stage.subSystemList = stages.ToArray();
            return stage;
        }

        /// <summary>
        /// Rebuilds each child list without marker entries, recursing into the kept children; a
        /// node with no children is returned as is.
        /// </summary>
        private static PlayerLoopSystem Strip(PlayerLoopSystem node)
        {
            PlayerLoopSystem[] children = node.subSystemList;
            if (children == null)
            {
                return node;
            }

            System.Collections.Generic.List<PlayerLoopSystem> kept =
                new System.Collections.Generic.List<PlayerLoopSystem>(children.Length);
            for (int i = 0; i < children.Length; i++)
            {
                if (!IsMarker(children[i].type))
                {
                    kept.Add(Strip(children[i]));
                }
            }
            node.subSystemList = kept.ToArray();
            return node;
        }

        private static bool IsMarker(Type type)
        {
            return type == typeof(FrameTimeFrameBegin) || type == typeof(FrameTimePresentEnd);
        }

        /// <summary>
        /// A single warning for the whole session, however many install attempts fail.
        /// </summary>
        private static void LogHookOnce(string message)
        {
            if (hookLogged)
            {
                return;
            }
            hookLogged = true;
            RORO.GlobalLogger?.LogWarning(message);
        }

        /// <summary>
        /// Built lazily from OnGUI because GUI.skin is only available there; the legend style
        /// derives from the header style, and the scale style from the legend style.
        /// </summary>
        private static void EnsureStyles()
        {
            if (headerStyle != null)
            {
                return;
            }

            headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                richText = false
            };
            headerStyle.normal.textColor = Color.white;

            legendStyle = new GUIStyle(headerStyle) { fontSize = 12 };
            legendStyle.normal.textColor = new Color(0.82f, 0.86f, 0.9f, 1f);

            scaleStyle = new GUIStyle(legendStyle) { alignment = TextAnchor.MiddleRight };
        }

        private static void Fill(Rect rect, Color color)
        {
            // The white pixel is tinted through GUI.color, which is restored afterwards so later
            // labels are not tinted.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Pixel(), ScaleMode.StretchToFill, false);
            GUI.color = previous;
        }

        private static Texture2D Pixel()
        {
            if (pixel != null)
            {
                return pixel;
            }

            // A 1x1 white texture that HideAndDontSave keeps out of scenes and saving; Apply with
            // makeNoLongerReadable true drops the CPU-side copy.
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            pixel = texture;
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply(false, true);
            return pixel;
        }

        // Player-loop markers, used only as the type of the two systems Install adds.
        private struct FrameTimeFrameBegin { }
        private struct FrameTimePresentEnd { }
    }
}
