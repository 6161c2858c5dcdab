// Stand-in for RectTransform, TextMesh Pro's TMP_Text, Unity UI's layout components and UNet's
// NetworkManager client, NetworkClient and NetworkConnection, as the network debug overlay uses
// them. Nothing is laid out or drawn: sizes are plain values the host sets, a text's preferred
// height counts its lines, and there is no traffic.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 size;
        public Vector2 anchoredPosition { get; set; }
        // No anchors: the rect is the size set through SetSizeWithCurrentAnchors.
        public Rect rect => new Rect(0f, 0f, size.x, size.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) this.size.x = size;
            else this.size.y = size;
        }
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow }
    public enum VerticalAlignmentOptions { Top = 0x100 }
    public enum TextAlignmentOptions { }

    public partial class TMP_Text : MonoBehaviour
    {
        const float LineHeight = 20f;
        public string text { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;

        // No font and no wrapping: each line of the text is one line high.
        public Vector2 GetPreferredValues(string text, float width, float height) =>
            new Vector2(width, text.Split('\n').Length * LineHeight);
    }
}

namespace UnityEngine.UI
{
    public partial class LayoutElement : MonoBehaviour
    {
        public float preferredHeight { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
    }

    public partial class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained }
        public FitMode horizontalFit { get; set; }
    }

    public partial class VerticalLayoutGroup : MonoBehaviour { }
    public partial class GridLayoutGroup : MonoBehaviour { }

    public static partial class LayoutRebuilder
    {
        // The layout pass is the host's: it calls the layout controllers' SetLayout* itself.
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace UnityEngine.Networking
{
    public partial class NetworkManager
    {
        public static NetworkManager singleton;
        NetworkClient client;
    }

    public partial class NetworkClient
    {
        public NetworkConnection connection { get; set; }
    }

    public partial class NetworkConnection { }

    public static partial class NetworkServer
    {
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();
    }
}
