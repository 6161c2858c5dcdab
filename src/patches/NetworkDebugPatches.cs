/*
 * Appends network debug info to player name labels on ally cards and in the lobby. Harmony
 * postfixes on card and lobby refreshes pass a label and a Steam ID to NetworkDebugText. It builds
 * a cached rich-text suffix of peer version and link state and hands it, with the label's text
 * stripped of any earlier suffix, to a PlayerNameMeta component on the label. PlayerNameMeta
 * switches the label to wrapping rich text and grows its row to fit the extra lines, then restores
 * the captured settings when the suffix goes away. NetworkDebugDriver keeps the seen cards and
 * rewrites them on frames where NetworkLinkDebug.Tick reports a sample, and a layout postfix
 * restacks cards whose heights changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ROR_O.patches;

/// <summary>
/// All state here is static and shared across every label.
/// </summary>
internal static class NetworkDebugText
{
	/// <summary>
	/// The last inputs seen for one Steam ID together with the suffix built from them, so an
	/// unchanged state reuses the same string.
	/// </summary>
	private struct ExtraCache
	{
		public string Version;

		public string Link;

		public bool Mismatch;

		public bool Waiting;

		public string Text;
	}

	/// <summary>
	/// Starts the version tag; IndexOfMarker searches for this exact text to cut an old suffix back
	/// off.
	/// </summary>
	private const string VersionOpen = " <size=70%><color=#";

	/// <summary>
	/// The link tag starts on a new line at a smaller size and also serves as a cut marker.
	/// </summary>
	private const string DebugOpen = "\n<size=62%><color=#";

	private const string Close = "</color></size>";

	private const string MatchColor = "A9C3D4";

	private const string MismatchColor = "FF5C5C";

	/// <summary>
	/// Body of the version tag when no version is known and NetworkLinkDebug says not to wait for
	/// one.
	/// </summary>
	private const string Missing = "нет данных";

	/// <summary>
	/// Keyed by Steam ID; entries are overwritten but never removed.
	/// </summary>
	private static readonly Dictionary<ulong, ExtraCache> Extras = new Dictionary<ulong, ExtraCache>();

	private static readonly StringBuilder ExtraBuilder = new StringBuilder(128);

	public static void Apply(TMP_Text label, ulong steamId)
	{
		if (label == null)
		{
			return;
		}
		// A zero ID means no known user (SteamIdOf returns 0 then), so the suffix is removed
		// instead.
		if (steamId == 0L)
		{
			Clear(label);
			return;
		}
		string extra = FormatExtra(steamId);

		PlayerNameMeta meta = label.GetComponent<PlayerNameMeta>();
		// Skips all work when the label still shows exactly what was last written and the suffix
		// is unchanged.
		if (meta != null && meta.TryKeep(label.text, extra))
		{
			return;
		}
		// label.text may already carry an earlier suffix, so it is cut back to the plain name
		// before the new one is added.
		string baseText = Strip(label.text ?? "");

		if (meta == null)
		{
			meta = label.gameObject.AddComponent<PlayerNameMeta>();
		}
		meta.Apply(baseText, extra);
	}

	public static void Clear(TMP_Text label)
	{
		if (label == null)
		{
			return;
		}
		PlayerNameMeta meta = label.GetComponent<PlayerNameMeta>();
		string baseText = Strip(label.text ?? "");

		// With a component present, Apply with no suffix also restores wrapping, alignment and row
		// height.
		if (meta != null)
		{
			meta.Apply(baseText, null);
			return;
		}
		// Without one, only the text is trimmed, and it is only written when it actually changes.
		if (!string.Equals(label.text, baseText, StringComparison.Ordinal))
		{
			label.text = baseText;
		}
	}

	private static string FormatExtra(ulong steamId)
	{
		bool haveVersion = NetworkLinkDebug.TryDescribeVersion(steamId, out var summary, out var mismatch);
		string link = NetworkLinkDebug.Describe(steamId) ?? "";
		// Waiting only matters while no version is known.
		bool waiting = !haveVersion && NetworkLinkDebug.ShouldWaitForVersion(steamId);

		// The cached string is reused only if all four inputs match the last build for this ID.
		if (Extras.TryGetValue(steamId, out var cached) && string.Equals(cached.Version, summary, StringComparison.Ordinal) && string.Equals(cached.Link, link, StringComparison.Ordinal) && cached.Mismatch == mismatch && cached.Waiting == waiting)
		{
			return cached.Text;
		}
		string extra = BuildExtra(haveVersion, summary, mismatch, link, waiting);
		Extras[steamId] = new ExtraCache
		{
			Version = summary ?? "",
			Link = link,
			Mismatch = mismatch,
			Waiting = waiting,
			Text = extra
		};
		return extra;
	}

	private static string BuildExtra(bool haveVersion, string version, bool mismatch, string link, bool waiting)
	{
		bool hasLink = link.Length > 0;
		// Nothing to show yet (no version, no link, still waiting for a version), so null means no
		// suffix at all.
		if (!haveVersion && !hasLink && waiting)
		{
			return null;
		}
		ExtraBuilder.Clear();
		if (haveVersion)
		{
			// A known version uses MismatchColor when TryDescribeVersion flagged a mismatch.
			AppendTag(VersionOpen, mismatch ? MismatchColor : MatchColor, version);
		}
		else if (!waiting)
		{
			// No version and not waiting, so the Missing placeholder makes the gap visible.
			AppendTag(VersionOpen, MatchColor, Missing);
		}
		if (hasLink)
		{
			// With both parts the suffix is the version tag followed by the link tag on its own
			// line.
			AppendTag(DebugOpen, MatchColor, link);
		}
		if (ExtraBuilder.Length == 0)
		{
			return null;
		}
		return ExtraBuilder.ToString();
	}

	/// <summary>
	/// Writes open, color, '&gt;', body, Close; e.g. VersionOpen, MatchColor and body "v" give "
	/// &lt;size=70%&gt;&lt;color=#A9C3D4&gt;v&lt;/color&gt;&lt;/size&gt;".
	/// </summary>
	private static void AppendTag(string open, string color, string body)
	{
		ExtraBuilder.Append(open);
		ExtraBuilder.Append(color);
		ExtraBuilder.Append('>');
		ExtraBuilder.Append(body);
		ExtraBuilder.Append(Close);
	}

	private static string Strip(string text)
	{
		int cut = IndexOfMarker(text);
		if (cut < 0)
		{
			return text;
		}
		return text.Substring(0, cut);
	}

	/// <summary>
	/// Returns the earlier of the two marker positions, or -1 if neither appears; e.g. version at 8
	/// and link at 20 gives 8, so everything after the name is cut.
	/// </summary>
	private static int IndexOfMarker(string text)
	{
		int versionAt = text.IndexOf(VersionOpen, StringComparison.Ordinal);
		int linkAt = text.IndexOf(DebugOpen, StringComparison.Ordinal);
		if (versionAt < 0)
		{
			return linkAt;
		}
		if (linkAt < 0)
		{
			return versionAt;
		}
		if (versionAt >= linkAt)
		{
			return linkAt;
		}
		return versionAt;
	}
}

/// <summary>
/// Added to a name label the first time a suffix is applied. It remembers the label's own settings
/// and its row's height, grows the row for a multi-line suffix, and puts everything back when the
/// suffix is removed.
/// </summary>
internal sealed class PlayerNameMeta : MonoBehaviour
{
	/// <summary>
	/// Height differences below this are treated as equal, both when deciding to grow and when
	/// skipping a reapply.
	/// </summary>
	private const float HeightSlack = 0.5f;

	private TMP_Text label;

	/// <summary>
	/// Its preferred and min height drive the row's size; FitHeight adds one if the row had none.
	/// </summary>
	private LayoutElement heightTarget;

	private ContentSizeFitter widthFitter;

	private RectTransform row;

	/// <summary>
	/// Set once a baseline with a usable row height is recorded; the base fields below are only
	/// valid after that.
	/// </summary>
	private bool captured;

	private bool baseWrapping;

	private bool baseRichText;

	private TextOverflowModes baseOverflow;

	private TextAlignmentOptions baseAlignment;

	private ContentSizeFitter.FitMode baseWidthFit;

	private float basePreferredHeight;

	private float baseMinHeight;

	private string lastBase = "";

	private string lastExtra = "";

	/// <summary>
	/// The exact text last written, compared with label.text to detect rewrites made elsewhere.
	/// </summary>
	private string shownText = "";

	private bool usingMeta;

	private bool expanded;

	/// <summary>
	/// -1 means not measured; LateUpdate refits when the label width drifts from this.
	/// </summary>
	private float measuredWidth = -1f;

	/// <summary>
	/// -1 until capture; otherwise the height last given to the row.
	/// </summary>
	private float appliedHeight = -1f;

	public bool IsExpanded => expanded;

	public bool TryKeep(string current, string extra)
	{
		// Cached state is only trusted while the label still shows our text; if the game rewrote
		// it, false makes Apply rebuild.
		if (captured && string.Equals(current, shownText, StringComparison.Ordinal))
		{
			return string.Equals(lastExtra, extra ?? "", StringComparison.Ordinal);
		}
		return false;
	}

	public void Apply(string baseText, string extra)
	{
		if (label == null)
		{
			label = GetComponent<TMP_Text>();
			if (label == null)
			{
				return;
			}
		}
		string text = extra ?? "";
		// Same inputs as last time, so shownText is only put back in case something overwrote the
		// label.
		if (captured && string.Equals(lastBase, baseText, StringComparison.Ordinal) && string.Equals(lastExtra, text, StringComparison.Ordinal))
		{
			if (!string.Equals(label.text, shownText, StringComparison.Ordinal))
			{
				label.text = shownText;
			}
			return;
		}
		// If no usable row height can be captured yet, the text is still combined but the layout
		// is left alone, and captured stays false so a later call retries.
		if (!EnsureCaptured())
		{
			string combined = ((text.Length == 0) ? baseText : (baseText + text));
			if (!string.Equals(label.text, combined, StringComparison.Ordinal))
			{
				label.text = combined;
			}
			return;
		}
		lastBase = baseText;
		lastExtra = text;
		usingMeta = text.Length > 0;
		// A suffix needs wrapping, overflow and rich text so its tags render and its second line
		// shows; an unconstrained fitter stops the width being driven by the text.
		if (usingMeta)
		{
			label.enableWordWrapping = true;
			label.overflowMode = TextOverflowModes.Overflow;
			label.richText = true;
			if (widthFitter != null)
			{
				widthFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
			}
		}
		else
		{
			// No suffix: every captured setting is restored and the row shrinks back.
			label.enableWordWrapping = baseWrapping;
			label.overflowMode = baseOverflow;
			label.richText = baseRichText;
			label.alignment = baseAlignment;
			if (widthFitter != null)
			{
				widthFitter.horizontalFit = baseWidthFit;
			}
			RestoreHeight();
		}
		shownText = (usingMeta ? (baseText + text) : baseText);
		if (!string.Equals(label.text, shownText, StringComparison.Ordinal))
		{
			label.text = shownText;
		}
		if (usingMeta)
		{
			// Forces a fresh measurement against the new text.
			measuredWidth = -1f;
			FitHeight();
		}
	}

	private void LateUpdate()
	{
		if (usingMeta && !(label == null) && captured)
		{
			float width = label.rectTransform.rect.width;
			// Refits only when the width settles at a new value: widths under 2 count as not laid
			// out, and changes under 0.5 are ignored.
			if (!(width < 2f) && !(Mathf.Abs(width - measuredWidth) < 0.5f))
			{
				FitHeight();
			}
		}
	}

	private bool EnsureCaptured()
	{
		// captured is only set when basePreferredHeight exceeds 1, so this returns true on every
		// call after the first success.
		if (captured && basePreferredHeight > 1f)
		{
			return true;
		}
		if (label == null)
		{
			return false;
		}
		baseWrapping = label.enableWordWrapping;
		baseOverflow = label.overflowMode;
		baseRichText = label.richText;
		baseAlignment = label.alignment;
		widthFitter = label.GetComponent<ContentSizeFitter>();
		if (widthFitter != null)
		{
			baseWidthFit = widthFitter.horizontalFit;
		}
		// Ally cards expose their own layout element and rect; other labels find their row by
		// walking up the hierarchy.
		AllyCardController card = GetComponentInParent<AllyCardController>();
		if (card != null && card.layoutElement != null)
		{
			heightTarget = card.layoutElement;
			row = card.rectTransform;
		}
		else
		{
			row = FindRow((RectTransform)base.transform);
			heightTarget = row.GetComponent<LayoutElement>();
		}
		float height = row.rect.height;
		float preferred = ((heightTarget != null) ? heightTarget.preferredHeight : 0f);
		// An explicit preferred height is used if above 1; otherwise the row's current rect height
		// is the baseline.
		basePreferredHeight = ((preferred > 1f) ? preferred : height);
		baseMinHeight = ((heightTarget != null) ? heightTarget.minHeight : 0f);
		// A height of 1 or less means layout has not run yet, so capture fails and is retried
		// later.
		if (basePreferredHeight <= 1f)
		{
			return false;
		}
		captured = true;
		appliedHeight = basePreferredHeight;
		return true;
	}

	private void FitHeight()
	{
		if (label == null || row == null)
		{
			return;
		}
		float width = label.rectTransform.rect.width;
		if (width < 2f)
		{
			return;
		}
		measuredWidth = width;
		float fullHeight = label.GetPreferredValues(shownText, width, 0f).y;
		// The text could not be measured yet; resetting measuredWidth lets LateUpdate try again.
		if (fullHeight < 1f)
		{
			measuredWidth = -1f;
			return;
		}
		float lineHeight = label.GetPreferredValues("Ay", width, 0f).y;
		float extraHeight = Mathf.Max(0f, fullHeight - lineHeight);
		bool grow = extraHeight > HeightSlack;
		expanded = grow;
		label.alignment = (grow ? TopAlignment(baseAlignment) : baseAlignment);
		float targetHeight = basePreferredHeight + extraHeight;
		// Already at this height within slack, so no layout rebuild is triggered.
		if (Mathf.Abs(appliedHeight - targetHeight) < HeightSlack)
		{
			return;
		}
		if (heightTarget == null)
		{
			// Rows without a LayoutElement get one so the layout keeps the new height; their
			// min-height baseline is 0.
			heightTarget = row.gameObject.AddComponent<LayoutElement>();
			baseMinHeight = 0f;
		}
		appliedHeight = targetHeight;
		heightTarget.preferredHeight = targetHeight;
		// While grown, min height is pinned to the target so the parent layout cannot squeeze the
		// row back.
		heightTarget.minHeight = (grow ? targetHeight : baseMinHeight);
		row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
		LayoutRebuilder.MarkLayoutForRebuild(row);
	}

	private void RestoreHeight()
	{
		expanded = false;
		measuredWidth = -1f;
		// Only undoes a height that was actually changed; a never-applied (-1) or already-base
		// height is left alone.
		if (!(row == null) && !(appliedHeight < 0f) && !(Mathf.Abs(appliedHeight - basePreferredHeight) < HeightSlack))
		{
			appliedHeight = basePreferredHeight;
			if (heightTarget != null)
			{
				heightTarget.preferredHeight = basePreferredHeight;
				heightTarget.minHeight = baseMinHeight;
			}
			row.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, basePreferredHeight);
			LayoutRebuilder.MarkLayoutForRebuild(row);
		}
	}

	private static TextAlignmentOptions TopAlignment(TextAlignmentOptions alignment)
	{
		// Keeps the horizontal part in the low byte and replaces the vertical part with Top, so a
		// left-aligned, vertically centred label becomes top-left.
		return (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)VerticalAlignmentOptions.Top);
	}

	private static RectTransform FindRow(RectTransform start)
	{
		Transform current = start;
		// Walks up at most 6 levels; the row is the first ancestor whose parent has a vertical or
		// grid layout group.
		for (int i = 0; i < 6 && current.parent != null; current = current.parent, i++)
		{
			if (current.parent.GetComponent<VerticalLayoutGroup>() != null || current.parent.GetComponent<GridLayoutGroup>() != null)
			{
				return (RectTransform)current;
			}
		}
		// Fallbacks: a parent or grandparent with a ChildLocator, then the parent, then the label
		// itself.
		Transform parent = start.parent;
		if (parent != null && parent.GetComponent<ChildLocator>() != null)
		{
			return (RectTransform)parent;
		}
		Transform grandParent = (parent != null) ? parent.parent : null;
		if (grandParent != null && grandParent.GetComponent<ChildLocator>() != null)
		{
			return (RectTransform)grandParent;
		}
		return (parent as RectTransform) ?? start;
	}
}

/// <summary>
/// Each frame it publishes the local version, advances link sampling and keeps the tracked cards'
/// labels in step with the overlay setting.
/// </summary>
internal sealed class NetworkDebugDriver : MonoBehaviour
{
	/// <summary>
	/// Filled from UpdateInfo; destroyed cards are pruned here rather than unregistered.
	/// </summary>
	private static readonly List<AllyCardController> SeenCards = new List<AllyCardController>(8);

	private bool overlayWasOn;

	internal static void Note(AllyCardController card)
	{
		if (!SeenCards.Contains(card))
		{
			SeenCards.Add(card);
		}
	}

	private void Update()
	{
		NetworkLinkDebug.PublishLocalVersion();
		bool sampled = NetworkLinkDebug.Tick();
		// Overlay off: WriteSeen runs once on the frame it was switched off, and afterwards
		// destroyed cards are only pruned.
		if (!SteamP2PSettings.DebugOverlay)
		{
			if (overlayWasOn)
			{
				WriteSeen();
				overlayWasOn = false;
			}
			else
			{
				DropDestroyed();
			}
			return;
		}
		overlayWasOn = true;
		// Overlay on: labels are rewritten only on frames where Tick took a new sample; other
		// frames only prune.
		if (!sampled)
		{
			DropDestroyed();
		}
		else
		{
			WriteSeen();
		}
	}

	private static void DropDestroyed()
	{
		// Compacts in place, keeping order; Unity's bool conversion is false for destroyed cards.
		// E.g. [A, dead, B] moves B to index 1 and removes one trailing entry.
		int kept = 0;
		for (int i = 0; i < SeenCards.Count; i++)
		{
			AllyCardController card = SeenCards[i];
			if (card)
			{
				if (kept != i)
				{
					SeenCards[kept] = card;
				}
				kept++;
			}
		}
		if (kept < SeenCards.Count)
		{
			SeenCards.RemoveRange(kept, SeenCards.Count - kept);
		}
	}

	private static void WriteSeen()
	{
		// Walks backwards so RemoveAt does not skip the next card.
		for (int i = SeenCards.Count - 1; i >= 0; i--)
		{
			AllyCardController card = SeenCards[i];
			if (!card)
			{
				SeenCards.RemoveAt(i);
			}
			else if (IsPlayer(card.sourceMaster))
			{
				NetworkDebugText.Apply(card.nameLabel, SteamIdOf(card.sourceMaster));
			}
			else
			{
				NetworkDebugText.Clear(card.nameLabel);
			}
		}
	}

	internal static bool IsPlayer(CharacterMaster master)
	{
		return master != null && master.playerCharacterMasterController != null;
	}

	internal static ulong SteamIdOf(CharacterMaster master)
	{
		// 0 when the master has no player controller or network user, which Apply treats as a
		// clear.
		NetworkUser user = ((master != null) ? master.playerCharacterMasterController?.networkUser : null);
		if (user != null)
		{
			return user.id.steamId.ID;
		}
		return 0uL;
	}
}

/// <summary>
/// After a card refreshes, registers it with the driver and updates its label at once, clearing it
/// for non-player masters.
/// </summary>
[HarmonyPatch(typeof(AllyCardController), "UpdateInfo")]
public static class NetworkDebugAllyCardPatch
{
	private static void Postfix(AllyCardController __instance)
	{
		NetworkDebugDriver.Note(__instance);
		if (!NetworkDebugDriver.IsPlayer(__instance.sourceMaster))
		{
			NetworkDebugText.Clear(__instance.nameLabel);
		}
		else
		{
			NetworkDebugText.Apply(__instance.nameLabel, NetworkDebugDriver.SteamIdOf(__instance.sourceMaster));
		}
	}
}

/// <summary>
/// Lobby name labels get the same suffix, keyed by the label's user ID; a zero ID clears it.
/// </summary>
[HarmonyPatch(typeof(SocialUsernameLabel), "Refresh")]
public static class NetworkDebugLobbyNamePatch
{
	private static void Postfix(SocialUsernameLabel __instance)
	{
		NetworkDebugText.Apply(__instance.GetComponent<TMP_Text>(), __instance.userId.ID);
	}
}

/// <summary>
/// After the manager lays out its cards, and only if some name is expanded, restacks the active
/// cards from the top by their heights so grown rows do not overlap; e.g. heights 50, 90, 50 get y
/// 0, -50 and -140.
/// </summary>
[HarmonyPatch(typeof(AllyCardManager), "SetLayoutVertical")]
public static class NetworkDebugAllyCardLayoutPatch
{
	private static void Postfix(AllyCardManager __instance)
	{
		RectTransform container = (RectTransform)__instance.transform;
		bool anyExpanded = false;
		for (int i = 0; i < container.childCount; i++)
		{
			Transform child = container.GetChild(i);
			if (child.gameObject.activeSelf)
			{
				PlayerNameMeta meta = child.GetComponentInChildren<PlayerNameMeta>();
				if (meta != null && meta.IsExpanded)
				{
					anyExpanded = true;
					break;
				}
			}
		}
		if (anyExpanded)
		{
			float top = 0f;
			for (int j = 0; j < container.childCount; j++)
			{
				Transform child = container.GetChild(j);
				if (!child.gameObject.activeSelf)
				{
					continue;
				}
				RectTransform childRect = (RectTransform)child;
				LayoutElement layout = child.GetComponent<LayoutElement>();
				// Preferred height wins over the rect height, because that is where FitHeight
				// records a grown row.
				float height = ((layout != null && layout.preferredHeight > 1f) ? layout.preferredHeight : childRect.rect.height);
				childRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
				Vector2 anchoredPosition = childRect.anchoredPosition;
				anchoredPosition.y = top;
				childRect.anchoredPosition = anchoredPosition;
				top -= height;
			}
		}
	}
}
