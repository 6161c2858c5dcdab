/*
 * Watches the game root folder for new MonoProfilerOutput_*.csv files and shows a short banner at
 * the top of the screen for each one. If the profiler's dump key was pressed but no file follows,
 * it shows a red banner instead. Awake records the files already present so that only later files
 * count. Update polls the folder every two seconds, or every frame while a key press is pending,
 * and NoticeNewDumps turns each unseen file into a message through Show. OnGUI draws the stored
 * message until its hide time passes. The dump key is read by reflection from the loaded
 * MonoProfiler plugin, so without that plugin no press is ever detected and only the folder
 * polling runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ROR_O
{
    /// <summary>
    /// MonoProfiler saves its dump when the key is pressed. This keeps that result
    /// visible, because its own message is only written to BepInEx's log file.
    /// </summary>
    internal sealed class ProfilerDumpNotice : MonoBehaviour
    {
        /// <summary>
        /// A pending press counts as failed once this many unscaled seconds pass without a new CSV.
        /// </summary>
        private const float FailureDelaySeconds = 0.75f;
        private const float VisibleSeconds = 5f;
        private const float IdlePollSeconds = 2f;

        /// <summary>
        /// Full paths of every dump that was present at start or has been reported. Paths that
        /// differ only in letter case count as one file.
        /// </summary>
        private readonly HashSet<string> knownDumps =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private ConfigEntry<KeyboardShortcut> dumpKey;
        private bool lookedForDumpKey;
        // Without a pending key press the game folder is only scanned every few seconds.
        private float nextIdlePoll;
        /// <summary>
        /// Time of the last reported dump, or of Awake. The time window printed in the banner is
        /// measured from it.
        /// </summary>
        private float previousDumpTime = float.NaN;
        /// <summary>
        /// Time of an unanswered dump-key press. NaN means nothing is pending.
        /// </summary>
        private float pendingPressTime = float.NaN;
        private bool messageIsFailure;

        private string message = string.Empty;
        private float hideAt;
        private GUIStyle style;

        private void Awake()
        {
            // Profiler files from previous sessions must not produce a false toast.
            RememberExistingDumps();
            // Starts the first window at Awake, so the first dump reports the time since this
            // component was created.
            previousDumpTime = Time.unscaledTime;
        }

        private void Update()
        {
            if (IsDumpKeyDown())
            {
                // A second press before the first is resolved restarts the failure timer.
                pendingPressTime = Time.unscaledTime;
            }

            // Give MonoProfiler enough time to notice the key and open its CSV.
            // New output can then reveal the normal toast on the next frame.
            bool waitingForProfiler = !float.IsNaN(pendingPressTime);
            // While a press is pending this check is skipped, so the folder is scanned every frame
            // until a file appears or the delay runs out.
            if (!waitingForProfiler && Time.unscaledTime < nextIdlePoll)
            {
                return;
            }
            nextIdlePoll = Time.unscaledTime + IdlePollSeconds;

            // Any new file clears the pending press, whether or not the key caused it.
            if (NoticeNewDumps())
            {
                pendingPressTime = float.NaN;
                return;
            }

            // Example: a press at 10.00 s with no file by 10.75 s shows the failure banner once,
            // then clears the pending state.
            if (waitingForProfiler &&
                Time.unscaledTime - pendingPressTime >= FailureDelaySeconds)
            {
                Show("Клавиша профайлера нажата, файл не создан", failure: true);
                RORO.GlobalLogger?.LogWarning(
                    "Profiler dump key was pressed, but no MonoProfilerOutput file appeared.");
                pendingPressTime = float.NaN;
            }
        }

        private void OnGUI()
        {
            if (message.Length == 0 || Time.unscaledTime > hideAt)
            {
                return;
            }

            // Built lazily because GUI.skin can only be read while OnGUI is running.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 26,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true,
                };
            }

            style.normal.textColor = Color.white;
            Color oldColor = GUI.backgroundColor;
            GUI.backgroundColor = messageIsFailure
                ? new Color(0.55f, 0.12f, 0.10f, 0.94f)
                : new Color(0.08f, 0.38f, 0.16f, 0.94f);
            GUI.Box(new Rect(0f, 20f, Screen.width, 96f), message, style);
            // Restores the colour so that later GUI drawing in the same pass is not tinted.
            GUI.backgroundColor = oldColor;
        }

        private bool NoticeNewDumps()
        {
            string folder = Paths.GameRootPath;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return false;
            }

            bool found = false;
            // Only files directly in the game root are matched. If several new files appear in one
            // scan, each one calls Show, so the last one stays on screen.
            foreach (string path in Directory.GetFiles(folder, "MonoProfilerOutput_*.csv"))
            {
                if (!knownDumps.Add(path))
                {
                    continue; // this snapshot is already known from the last scan
                }

                float now = Time.unscaledTime;
                // Example: Awake at 3 s and a dump seen at 125 s gives an elapsed time of 122 s. A
                // second new file in the same scan gets about 0 s.
                float elapsed = float.IsNaN(previousDumpTime) ? now : now - previousDumpTime;
                previousDumpTime = now;

                FileInfo info = new FileInfo(path);
                string text = string.Format(
                    "Профайлер сохранён: {0}\nОкно: {1}, {2} КБ",
                    info.Name,
                    FormatDuration(elapsed),
                    info.Length / 1024L);
                Show(text, failure: false);
                RORO.GlobalLogger?.LogInfo(text.Replace('\n', ' '));
                found = true;
            }

            return found;
        }

        private void RememberExistingDumps()
        {
            string folder = Paths.GameRootPath;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return;
            }

            foreach (string path in Directory.GetFiles(
                         folder, "MonoProfilerOutput_*.csv"))
            {
                knownDumps.Add(path);
            }
        }

        private bool IsDumpKeyDown()
        {
            // While the plugin is not loaded, the lookup repeats every frame so that a
            // late-loading MonoProfiler is still found. Once the plugin is loaded, the lookup
            // stops even if no usable key field was found.
            if (!lookedForDumpKey)
            {
                dumpKey = FindDumpKey();
                // Stop looking once the key is found or the profiler plugin is known to be loaded.
                lookedForDumpKey = dumpKey != null
                    || Chainloader.PluginInfos.ContainsKey("MonoProfiler");
            }

            return dumpKey != null && dumpKey.Value.IsDown();
        }

        private static ConfigEntry<KeyboardShortcut> FindDumpKey()
        {
            // Reads the plugin's private instance field _key. The result is null if the field is
            // missing or is not a KeyboardShortcut entry.
            if (!Chainloader.PluginInfos.TryGetValue(
                    "MonoProfiler", out PluginInfo info) || info.Instance == null)
            {
                return null;
            }

            return info.Instance.GetType().GetField(
                    "_key",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(info.Instance) as ConfigEntry<KeyboardShortcut>;
        }

        private void Show(string text, bool failure)
        {
            message = text;
            messageIsFailure = failure;
            hideAt = Time.unscaledTime + VisibleSeconds;
        }

        private static string FormatDuration(float seconds)
        {
            if (seconds < 0f)
            {
                seconds = 0f;
            }

            // Below 90 s the seconds are rounded to a whole number, for example 45.6 becomes 46.
            // From 90 s on, whole minutes and two-digit seconds are shown, so 122 s becomes 2 and
            // 02.
            if (seconds < 90f)
            {
                return string.Format("{0:0} с", seconds);
            }

            int minutes = (int)(seconds / 60f);
            int remainingSeconds = (int)(seconds % 60f);
            return string.Format("{0} мин {1:00} с", minutes, remainingSeconds);
        }
    }
}
