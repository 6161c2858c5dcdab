using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ROR_O.patches {
    /// <summary>Shared state for batching and limiting <see cref="ChatBox"/> rebuilds.</summary>
    internal static class ChatBoxRebuildState {
        /// <summary>
        /// One builder shared by all chat boxes; Join returns a new string before the builder is
        /// reused.
        /// </summary>
        private static readonly StringBuilder TextBuilder = new StringBuilder(4096);

        public const int CollapsedMessageLimit = 10;
        /// <summary>Chat boxes allowed to trim their collapsed history.</summary>
        public static readonly HashSet<ChatBox> TrimmingAllowed = new HashSet<ChatBox>();
        /// <summary>Chat boxes whose last build trimmed the history, so opening the input rebuilds them with
        /// the full log.</summary>
        public static readonly HashSet<ChatBox> BuiltTrimmed = new HashSet<ChatBox>();
        public static readonly AccessTools.FieldRef<ChatBox, bool> ShowInputRef =
            AccessTools.FieldRefAccess<ChatBox, bool>("_showInput");
        public static readonly Action<ChatBox> ResetFadeTimer =
            AccessTools.MethodDelegate<Action<ChatBox>>(AccessTools.Method(typeof(ChatBox), "ResetFadeTimer"));
        public static readonly Action<ChatBox> RebuildChatRects =
            AccessTools.MethodDelegate<Action<ChatBox>>(
                AccessTools.Method(typeof(ChatBox), "RebuildChatRects"));
        public static readonly Action<ChatBox> BuildChat =
            AccessTools.MethodDelegate<Action<ChatBox>>(AccessTools.Method(typeof(ChatBox), "BuildChat"));

        public static void Rebuild(ChatBox chatBox) {
            BuildChat(chatBox);
            chatBox.ScrollToBottom();
        }

        /// <summary>
        /// Joins log[start] to log[start + count - 1] with '\n' and no trailing newline. A count of
        /// 0 gives "".
        /// </summary>
        public static string Join(ReadOnlyCollection<string> log, int start, int count) {
            TextBuilder.Clear();
            for (int i = 0; i < count; i++) {
                if (i > 0) {
                    TextBuilder.Append('\n');
                }
                TextBuilder.Append(log[start + i]);
            }
            return TextBuilder.ToString();
        }

        /// <summary>
        /// Drops every static reference so destroyed chat boxes aren't kept alive in these sets.
        /// </summary>
        public static void Forget(ChatBox chatBox) {
            PendingRebuild.Remove(chatBox);
            TrimmingAllowed.Remove(chatBox);
            BuiltTrimmed.Remove(chatBox);
        }

        /// <summary>Chat boxes whose rebuild is deferred to their next Update.</summary>
        public static readonly HashSet<ChatBox> PendingRebuild = new HashSet<ChatBox>();
    }

    /// <summary>
    /// Marks every <see cref="ChatBox"/> that may trim its collapsed history: expandable chat boxes and
    /// those inside a <see cref="HUD"/>.
    /// </summary>
    [HarmonyPatch(typeof(ChatBox), "Awake")]
    public static class OptimizeChatBoxAwakePatch {
        /// <summary>
        /// Trimming eligibility is decided once, at Awake.
        /// </summary>
        static void Postfix(ChatBox __instance) {
            bool trim = __instance.allowExpandedChatbox
                        || __instance.GetComponentInParent<HUD>() != null;
            if (trim) {
                ChatBoxRebuildState.TrimmingAllowed.Add(__instance);
            }
            RORO.GlobalLogger?.LogDebug("ChatBox " + __instance.name + ": collapsed history trimming="
                                        + (trim ? ChatBoxRebuildState.CollapsedMessageLimit : 0));
        }
    }

    /// <summary>Forgets <see cref="ChatBox"/> state when its object is destroyed.</summary>
    [HarmonyPatch(typeof(ChatBox), "OnDestroy")]
    public static class OptimizeChatBoxOnDestroyPatch {
        static void Postfix(ChatBox __instance) {
            ChatBoxRebuildState.Forget(__instance);
        }
    }

    /// <summary>Clears a stale rebuild batch marker when a <see cref="ChatBox"/> is reenabled.</summary>
    [HarmonyPatch(typeof(ChatBox), "OnEnable")]
    public static class OptimizeChatBoxOnEnablePatch {
        static void Postfix(ChatBox __instance) {
            // Drops a marker left from before the box was disabled, so it doesn't cause an extra
            // rebuild.
            ChatBoxRebuildState.PendingRebuild.Remove(__instance);
        }
    }

    /// <summary>
    /// Replaces <see cref="ChatBox.OnChatChangedHandler"/>: resets the fade timer and, while the chat box
    /// is enabled, defers the rebuild to its next Update, so a frame's chat activity is coalesced into one
    /// rebuild.
    /// </summary>
    [HarmonyPatch(typeof(ChatBox), "OnChatChangedHandler")]
    public static class OptimizeChatBoxOnChatChangedPatch {
        /// <summary>
        /// Returning false skips the original handler. A disabled box only gets its fade timer
        /// reset and no rebuild queued.
        /// </summary>
        static bool Prefix(ChatBox __instance) {
            ChatBoxRebuildState.ResetFadeTimer(__instance);
            if (__instance.enabled) {
                ChatBoxRebuildState.PendingRebuild.Add(__instance);
            }

            return false;
        }
    }

    /// <summary>Performs batched <see cref="ChatBox"/> rebuilds.</summary>
    [HarmonyPatch(typeof(ChatBox), "Update")]
    public static class OptimizeChatBoxUpdatePatch {
        static void Postfix(ChatBox __instance) {
            // Rebuild deferred chat changes once, after the update.
            if (ChatBoxRebuildState.PendingRebuild.Remove(__instance)) {
                ChatBoxRebuildState.Rebuild(__instance);
            }
        }
    }

    /// <summary>Rebuilds a trimmed chat box with its full log when <c>showInput</c> is set to true.</summary>
    [HarmonyPatch(typeof(ChatBox), "showInput", MethodType.Setter)]
    public static class OptimizeChatBoxShowInputPatch {
        static void Postfix(ChatBox __instance) {
            // Reads the field after the setter has run. Only opening the input, on a box whose
            // last build was trimmed, triggers a rebuild.
            if (ChatBoxRebuildState.ShowInputRef(__instance)
                && ChatBoxRebuildState.BuiltTrimmed.Contains(__instance)) {
                ChatBoxRebuildState.Rebuild(__instance);
            }
        }
    }

    /// <summary>
    /// Replaces <see cref="ChatBox.BuildChat"/> and limits collapsed history in chat boxes allowed to trim
    /// to the latest <see cref="ChatBoxRebuildState.CollapsedMessageLimit"/> lines.
    /// </summary>
    [HarmonyPatch(typeof(ChatBox), "BuildChat")]
    public static class OptimizeChatBoxBuildChatPatch {
        static bool Prefix(ChatBox __instance) {
            ReadOnlyCollection<string> log = Chat.readOnlyLog;
            int logCount = log.Count;

            int messageCount = logCount;
            ChatBox.LanguageAdjustedLineCount[] languageLineCounts = __instance.languageAffectedbyLineCounts;
            if (languageLineCounts != null) {
                for (int i = 0; i < languageLineCounts.Length; i++) {
                    // If several entries match the current language, the last one wins; the limit
                    // never exceeds the log size.
                    if (Language.currentLanguageName == languageLineCounts[i].languageAffected) {
                        messageCount = Math.Min(logCount, languageLineCounts[i].limitedLines);
                    }
                }
            }

            bool trimmed = false;
            // Trim only while the input is closed and the box is allowed to. For example, 25 lines
            // show log[15..24].
            if (messageCount > ChatBoxRebuildState.CollapsedMessageLimit
                && !ChatBoxRebuildState.ShowInputRef(__instance)
                && ChatBoxRebuildState.TrimmingAllowed.Contains(__instance)) {
                messageCount = ChatBoxRebuildState.CollapsedMessageLimit;
                trimmed = true;
            }

            // Remember whether this build trimmed, so opening the input rebuilds the full log.
            if (trimmed) {
                ChatBoxRebuildState.BuiltTrimmed.Add(__instance);
            } else {
                ChatBoxRebuildState.BuiltTrimmed.Remove(__instance);
            }

            // Starting at logCount - messageCount always shows the newest lines.
            string messages = ChatBoxRebuildState.Join(
                log, logCount - messageCount, messageCount);
            // Assign only on change, so an unchanged log leaves the text component alone.
            if (!string.Equals(__instance.messagesText.text, messages, StringComparison.Ordinal)) {
                __instance.messagesText.text = messages;
            }

            // Rects are rebuilt on every build, even when the text was unchanged.
            ChatBoxRebuildState.RebuildChatRects(__instance);
            // Skips the original BuildChat.
            return false;
        }
    }
}
