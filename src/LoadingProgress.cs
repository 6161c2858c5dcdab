using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Networking;

namespace ROR_O
{
    static class LoadingPhase
    {
        // Ten milliseconds out of a 16.7 ms frame leaves room for the rest of Unity.
        internal const float FrameBudgetMs = 10f;

        internal static bool IsLoading => NetworkManager.IsSceneLoadingAsynchronously;

        internal static bool IsStartupSplash(string sceneName) => sceneName.Equals("splash", System.StringComparison.OrdinalIgnoreCase);

        // Splash, loading, intro, title, and empty names are never warmup targets.
        // An empty name blocks rather than matches everything.
        internal static bool BlocksWarmup(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName)) return true;
            if (IsStartupSplash(sceneName)
                || sceneName.StartsWith("loading", System.StringComparison.OrdinalIgnoreCase)) return true;
            return sceneName.Equals("intro", System.StringComparison.OrdinalIgnoreCase)
                || sceneName.Equals("title", System.StringComparison.OrdinalIgnoreCase);
        }

        // At least one item is always processed, so a zero budget still makes visible progress.
        internal static bool BudgetExpired(long startedTimestamp, int processed)
        {
            if (processed <= 0) return false;
            // Ticks become milliseconds. At a frequency of 10,000,000 ticks per second, 100,000
            // ticks is 10 ms, which uses up the budget.
            double elapsedMs = (Stopwatch.GetTimestamp() - startedTimestamp) * 1000.0 / Stopwatch.Frequency;
            return elapsedMs >= FrameBudgetMs;
        }
    }

    sealed class LoadingProgressEntry
    {
        internal string Label = "";
        internal int Done, Total;
        internal bool Active;

        /// <summary>
        /// A Total of zero or less reads as 0. A Done above Total gives more than 1, which Advance
        /// clamps.
        /// </summary>
        internal float Fraction => Total > 0 ? (float)Done / Total : 0f;
    }

    static class LoadingProgress
    {
        static readonly Dictionary<string, LoadingProgressEntry> ByLabel = new Dictionary<string, LoadingProgressEntry>();
        static readonly List<LoadingProgressEntry> entries = new List<LoadingProgressEntry>();

        internal static IReadOnlyList<LoadingProgressEntry> Entries => entries;

        // New labels append at the end, and reporting rows keep their slots, so existing rows never reorder on screen.
        internal static void Set(string label, int done, int total, bool active)
        {
            // A label that reports again updates its row in place. A null label throws from the
            // dictionary.
            if (!ByLabel.TryGetValue(label, out LoadingProgressEntry entry) || entry == null)
            {
                entry = new LoadingProgressEntry { Label = label };
                ByLabel[label] = entry;
                entries.Add(entry);
            }
            // Values are stored raw, without clamping or ordering checks.
            entry.Done = done;
            entry.Total = total;
            entry.Active = active;
        }
    }

    sealed class LoadingProgressView : MonoBehaviour
    {
        const float RowHeight = 28f;
        const float RingSize = 22f;
        const float AppearSeconds = 0.18f;
        const float FadeSeconds = 0.42f;
        const float FractionSeconds = 0.14f;
        const float BoxInset = 8f;

        // Repainted on unscaled time, since a progress readout must not freeze with the time scale.

        static readonly string[] Percents = BuildPercents();
        /// <summary>
        /// Parallel to LoadingProgress.Entries by index. Advance keeps the two aligned by label,
        /// and OnGUI indexes both with the same row number.
        /// </summary>
        static readonly List<RowFade> fades = new List<RowFade>();
        static GUIStyle labelStyle;

        internal static float BlockHeight { get; private set; }

        sealed class RowFade
        {
            internal string Label = "";
            internal float Presence, Alpha, Roll;   // 0..1 each: block height, ink, the fall offset.
            internal float Shown;                   // the fraction currently drawn.
            internal float HoldLeft;                // seconds of visible hold left after the task ends.
            internal bool Leaving;
        }

        // Number first, then the task's own wording.
        void OnGUI()
        {
            var entries = LoadingProgress.Entries;

            // Must run before fades is indexed below, since it inserts the rows for new entries.
            Advance(entries);
            float height = 0f, strongest = 0f;
            for (int row = 0; row < entries.Count; row++)
            {
                RowFade fade = fades[row];
                if (fade.Presence <= 0.004f) continue;
                height += RowHeight * fade.Presence;
                if (fade.Presence > strongest) strongest = fade.Presence;
            }
            // Worked example: one full row and one at half presence give 28 + 14 = 42, plus 8 × 1
            // for the inset, so 50. This is set on every event, not only Repaint.
            BlockHeight = height <= 0.01f ? 0f : BoxInset * strongest + height;

            if (height <= 0.01f || Event.current.type != EventType.Repaint) return;

            long start = HitchProbes.Armed ? Stopwatch.GetTimestamp() : 0;
            // GUI.skin can only be read inside OnGUI, so the style is built lazily here.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
                labelStyle.normal.textColor = Color.white;
            }

            var saved = GUI.color;
            float top = 12f;
            for (int i = 0; i < entries.Count; i++)
            {
                RowFade fade = fades[i];
                if (fade.Presence <= 0.004f) continue;
                float row = RowHeight * fade.Presence;
                // A full row has no offset. At presence 0.5 with roll 0 the offset is 4. At
                // presence 0 with roll 1 it is 8 − 14 = −6, so the row sits 6 points lower.
                float offset = (1f - fade.Presence) * 8f - fade.Roll * 14f;
                // One alpha proportion drives both the ring and the word, so the row fades as
                // one item instead of the percentage lagging behind its own label.
                GUI.color = new Color(1f, 1f, 1f, fade.Alpha);
                GUI.DrawTexture(RingRect(new Vector2(16f, top + 2f - offset)),
                    RingTexture(fade.Shown, ringPixels), ScaleMode.StretchToFill, true);
                // Rounds to the nearest whole percent, so 0.456 becomes 46. The clamp keeps the
                // index inside the 101 entries of Percents.
                int percent = (int)(fade.Shown * 100f + 0.5f);
                if (percent < 0) percent = 0; else if (percent > 100) percent = 100;
                GUI.Label(new Rect(44f, top - offset, 56f, 26f), Percents[percent], labelStyle);
                GUI.Label(new Rect(104f, top - offset, 520f, 26f), fade.Label, labelStyle);
                top += row;
            }
            GUI.color = saved;

            HitchProbes.Note(HitchProbes.Id.ProgressRings, start);
        }

        const float AdvanceCap = 0.1f;
        static int motionFrame = -1;

        static void Advance(IReadOnlyList<LoadingProgressEntry> entries)
        {
            // OnGUI fires several times per frame (Layout, Repaint, input). Without this guard the
            // easing would advance once per event instead of once per frame.
            if (Time.frameCount == motionFrame) return;
            motionFrame = Time.frameCount;
            // Capped so a hitch cannot jump a ring ahead.
            float dt = Time.unscaledDeltaTime;
            // A 0.5 s frame counts as 0.1 s. With FractionSeconds at 0.14, one capped step closes
            // about 51% of the remaining gap.
            if (dt < 0f) dt = 0f; else if (dt > AdvanceCap) dt = AdvanceCap;
            for (int i = 0; i < entries.Count; i++)
            {
                LoadingProgressEntry entry = entries[i];
                bool reporting = entry.Active && entry.Total > 0;
                float fraction = entry.Fraction;
                if (fraction < 0f) fraction = 0f; else if (fraction > 1f) fraction = 1f;
                RowFade fade;
                // Entries only ever append. A label mismatch at this index therefore means a new
                // entry, and its RowFade is inserted here. The new row starts at its real
                // fraction, so the ring does not sweep up from zero.
                if (i < fades.Count && fades[i].Label == entry.Label) fade = fades[i];
                else { fade = new RowFade { Label = entry.Label, Shown = fraction }; fades.Insert(i, fade); }
                // A row whose fraction sits strictly between 0 and 1 stays shown even when it is
                // marked inactive.
                if (reporting || (fraction > 0.001f && fraction < 0.999f))
                {
                    fade.Leaving = false;
                    fade.HoldLeft = 0f;
                    fade.Shown = Approach(fade.Shown, fraction, dt, FractionSeconds);
                    fade.Presence = Approach(fade.Presence, 1f, dt, AppearSeconds);
                    fade.Alpha = Approach(fade.Alpha, 1f, dt, AppearSeconds);
                    fade.Roll = Approach(fade.Roll, 0f, dt, AppearSeconds);
                }
                else if (fade.Presence <= 0.004f && fade.Alpha <= 0.004f)
                {
                    // A row that is already gone carries no news, and easing it
                    // would animate the full ring again.
                    fade.Shown = fraction;
                    fade.Leaving = false;
                    fade.HoldLeft = 0f;
                }
                else
                {
                    // Finished work keeps its full ring and word for a beat, so the number lands
                    // before it goes.
                    fade.Shown = 1f;
                    // The 0.35 s hold starts once, on the switch to leaving. During it the alpha
                    // eases toward 0.65 and the row keeps its full height.
                    if (!fade.Leaving) { fade.Leaving = true; fade.HoldLeft = 0.35f; }
                    if (fade.HoldLeft > 0f)
                    {
                        fade.HoldLeft -= dt;
                        fade.Presence = 1f;
                        fade.Roll = 0f;
                        fade.Alpha = Approach(fade.Alpha, 0.65f, dt, 0.35f);
                    }
                    else
                    {
                        fade.Alpha = Approach(fade.Alpha, 0f, dt, FadeSeconds);
                        fade.Roll = Approach(fade.Roll, 1f, dt, FadeSeconds);
                        fade.Presence = Approach(fade.Presence, 0f, dt, FadeSeconds);
                    }
                }
                // Leaving rows snap to nothing below the visibility floor rather than
                // asymptoting against it forever. Arriving rows snap to full on the way up for the
                // same reason, because exponential easing never actually reaches 1.0.
                if (fade.Leaving && fade.Presence < 0.004f && fade.Alpha < 0.004f) { fade.Presence = 0f; fade.Alpha = 0f; }
                else if (!fade.Leaving && fade.Presence > 0.996f) { fade.Presence = 1f; fade.Alpha = 1f; }
            }
        }

        // Exponential approach with an explicit time constant: close a fixed fraction of the remaining
        // gap each second of the supplied dt, so the result is frame-rate independent. A non-positive
        // seconds value is treated as "snap now": target is returned unchanged.
        static float Approach(float current, float target, float dt, float seconds)
        {
            if (seconds <= 0f) return target;
            // At 60 fps with a 0.18 s time constant, dt / seconds is about 0.089. That gives alpha
            // ≈ 0.085, so each frame closes about 8.5% of the gap.
            float alpha = 1f - Mathf.Exp(-dt / seconds);
            return current + (target - current) * alpha;
        }

        // Resizing rebuilds the cached textures, so no stale size survives the change.
        static int ringPixels;
        /// <summary>
        /// One slot per 2% step, indexed by the quantized fraction in RingTexture.
        /// </summary>
        static readonly Texture2D[] rings = new Texture2D[51];

        // The rect is expressed in GUI points, snapped so the ring starts on a whole screen pixel.
        static Rect RingRect(Vector2 guiPosition)
        {
            Vector2 origin = GUIUtility.GUIToScreenPoint(Vector2.zero);
            Vector2 ax = GUIUtility.GUIToScreenPoint(Vector2.right) - origin;
            // This is the length of one GUI unit in screen pixels under the current GUI matrix. A
            // degenerate matrix falls back to 1.
            float scale = ax.magnitude;
            if (scale < 0.01f) scale = 1f;
            // Worked example: 22 points at a scale of 1.5 gives 33 pixels. The result is clamped
            // to 16..512.
            int pixels = Mathf.RoundToInt(RingSize * scale);
            if (pixels < 16) pixels = 16; else if (pixels > 512) pixels = 512;
            if (pixels != ringPixels)
            {
                for (int i = 0; i < rings.Length; i++)
                {
                    if (rings[i] != null) { Destroy(rings[i]); rings[i] = null; }
                }
                ringPixels = pixels;
            }
            Vector2 screen = GUIUtility.GUIToScreenPoint(guiPosition);
            Vector2 snapped = GUIUtility.ScreenToGUIPoint(
                new Vector2(Mathf.Round(screen.x), Mathf.Round(screen.y)));
            // Converting back to points maps each texel to one screen pixel, so 33 pixels at a
            // scale of 1.5 gives 22 points.
            float size = pixels / scale;
            return new Rect(snapped.x, snapped.y, size, size);
        }

        // The ring is drawn from a 4x4 supersample per pixel with the fraction blended across each
        // boundary, and cached in 51 steps of 2 %.
        static Texture2D RingTexture(float fraction, int size)
        {
            // Worked example: a fraction of 0.47 gives 23.5 + 0.5, which truncates to slot 24, the
            // 48% ring.
            int quantized = (int)(fraction * 50f + 0.5f);
            if (quantized < 0) quantized = 0; else if (quantized > 50) quantized = 50;
            Texture2D cached = rings[quantized];
            if (cached != null) return cached;
            Texture2D ring = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                // Prevents Unity from unloading frames during scene transitions.
                // The lazy cache relies on their textures staying alive once built.
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Point
            };
            var pixels = new Color32[size * size];
            float arc = quantized / 50f * Mathf.PI * 2f;   // 0 starts at the top, clockwise, matching Image.Type.Filled.
            float center = size / 2f;
            // At 64 pixels the outer radius is 29, the band 12 and the inner radius 17. At the
            // 16-pixel minimum they are 7, 3 and 4.
            int outer = Mathf.RoundToInt(size * 0.453125f);
            int band = Mathf.RoundToInt(size * 0.1875f); if (band < 2) band = 2;
            int inner = outer - band; if (inner < 1) inner = 1;
            float outer2 = (float)outer * outer, inner2 = (float)inner * inner;
            Color track = new Color(1f, 1f, 1f, 56f / 255f);
            Color filled = new Color(140f / 255f, 220f / 255f, 1f, 235f / 255f);
            const float step = 0.25f;   // Four subsamples per pixel edge.
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int inArc = 0, outArc = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Subsample centres sit at 0.125, 0.375, 0.625 and 0.875 of the pixel.
                    float dx = x + (sx + 0.5f) * step - center;
                    float dy = y + (sy + 0.5f) * step - center;
                    float r2 = dx * dx + dy * dy;
                    if (r2 > outer2 || r2 < inner2) continue;
                    // Atan2(dx, dy): the angle is measured from the vertical axis.
                    float angle = Mathf.Atan2(dx, dy);
                    if (angle < 0f) angle += Mathf.PI * 2f;
                    if (angle <= arc) inArc++; else outArc++;
                }
                int total = inArc + outArc;
                // Pixels with no sample inside the band keep the zeroed Color32, which is fully
                // transparent.
                if (total == 0) continue;
                Color blend = (filled * inArc + track * outArc) / total;
                // Coverage scales the alpha, so a pixel with 8 of its 16 samples inside the band
                // keeps half of the blended alpha.
                blend.a *= total / 16f;
                pixels[y * size + x] = blend;
            }
            ring.SetPixels32(pixels);
            // Marks the texture as no longer readable, so its pixels cannot be read back after
            // this point.
            ring.Apply(false, true);
            rings[quantized] = ring;
            return ring;
        }

        static string[] BuildPercents()
        {
            var result = new string[101];
            for (int i = 0; i < result.Length; i++) result[i] = i + "%";
            // Built once: OnGUI runs every frame while any task is visible.
            return result;
        }
    }

    static class OptionText
    {
        internal const string Experimental = "#FFDD44";
        internal const string Gameplay = "#F0A35A";
        internal const string Readout = "#7EB6FF";
        internal const string Restart = "#FF7A7A";

        const string Rule = "<color=#66788A>--------</color>";
        const string RiskColor = "#FF6B6B";

        // `<color=X>[BADGE]</color>`
        internal static string Badge(string label, string color)
        {
            return "<color=" + color + ">[" + label + "]</color>";
        }

        internal static string Cpu(string text)
        {
            return "<color=#9EC9E0>CPU</color>  " + text;
        }

        internal static string Gpu(string text)
        {
            return "<color=#B7D99A>GPU</color>  " + text;
        }

        // One channel side: High, Medium, and Low each get their own hue. N/A and the
        // not-yet-measured states are gray so "unmeasured" never borrows a level's hue.
        // `note` is an already-colored annotation.
        internal static string Cost(string channel, string level, string note = null) => Side(channel, "cost", level, note);
        internal static string Save(string channel, string level, string note = null) => Side(channel, "save", level, note);
        static string Side(string channel, string side, string level, string note)
        {
            // Any channel other than "GPU" takes the CPU hue.
            string channelColor = channel == "GPU" ? "#B7D99A" : "#9EC9E0";
            // Any level that is neither unmeasured, High nor Medium falls through to the low hue,
            // including unknown strings.
            bool unmeasured = level == "N/A" || level == "N/D" || level == "TBD" || level == "TBC";
            string row = "<color=" + channelColor + ">" + channel + " " + side + "</color>  "
                       + "<color=" + (unmeasured ? "#9AA4AD"
                       : side == "save" ? (level == "High" ? "#7DDEA0" : level == "Medium" ? "#C6E07A" : "#8FBF8F")
                       : (level == "High" ? "#E07A5F" : level == "Medium" ? "#E0C36A" : "#C4A882")) + ">" + level + "</color>";
            if (!string.IsNullOrEmpty(note)) row += "  " + note;
            return row;
        }

        // Empty lines vanish instead of stranding a blank row when a side is not in play.
        internal static string Channels(params string[] lines)
        {
            var sb = new System.Text.StringBuilder();
            for (int index = 0; index < lines.Length; index++)
            {
                // Worked example: ("a", "", "b") yields "a\nb".
                if (string.IsNullOrEmpty(lines[index])) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(lines[index]);
            }
            return sb.ToString();
        }

        // Sections read as stacked cards: a divider between every filled block, and never one with
        // its section absent.
        // The body is the caveat, shown in red; the details are the plain description, last.
        internal static string Build(string badge = null, string load = null, string body = null, string details = null)
        {
            var sb = new System.Text.StringBuilder();
            Append(sb, badge);
            Append(sb, load);
            // An empty body adds neither the colour wrapper nor a divider.
            if (!string.IsNullOrEmpty(body)) Append(sb, "<color=" + RiskColor + ">" + body + "</color>");
            Append(sb, details);
            return sb.ToString();
        }

        static void Append(System.Text.StringBuilder builder, string block)
        {
            if (string.IsNullOrEmpty(block)) return;
            // Worked example: Build("B", null, "R", "X") yields B, a rule, the coloured R, a rule,
            // then X.
            if (builder.Length > 0) builder.Append('\n').Append(Rule).Append('\n');
            builder.Append(block);
        }
    }
}
