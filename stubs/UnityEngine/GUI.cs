// Stand-in for Unity's IMGUI. Nothing is rendered: each draw call of the last OnGUI pass is kept
// in GUI.Drawn, so the host can print what the screen showed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public partial class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only these fields are copied in this stub; Unity's copy constructor copies every setting
        /// of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; richText = other.richText; wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor; normal.background = other.normal.background;
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; } = true;
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    /// <summary>One call of the last OnGUI pass: what it was, where, and what it showed.</summary>
    public sealed class GUIDrawn
    {
        public string Kind;
        public Rect Position;
        public string Text;
        public Color Color;
        public Color Background;
        public override string ToString() => Kind + " " + Position + " " + Text;
    }

    public static partial class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>What the last OnGUI pass drew, in order (the host's part).</summary>
        public static readonly List<GUIDrawn> Drawn = new List<GUIDrawn>();

        static void Keep(string kind, Rect position, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Drawn.Add(new GUIDrawn { Kind = kind, Position = position, Text = text ?? "", Color = color, Background = backgroundColor });
        }

        public static void Label(Rect position, string text) => Keep("Label", position, text);
        /// <summary>
        /// The style is ignored here; only the text and the current GUI colours are kept, while
        /// Unity lays out and draws with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Keep("Label", position, text);
        public static void Box(Rect position, string text) => Keep("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Keep("Box", position, text);
        /// <summary>
        /// The texture's name is stored as the drawn text, and no scaling or blending is applied.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Keep("Texture", position, image?.name);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Keep("Texture", position, image?.name);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Keep("Texture", position, image?.name);

        // Unity sends OnGUI once per event; a frame carries at least Layout and Repaint.
        internal static void RunPass(Action<string> sendAll)
        {
            Drawn.Clear();
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                color = Color.white;
                sendAll("OnGUI");
            }
            Event.current = null;
        }
    }

    public static partial class GUIUtility
    {
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.matrix.MultiplyPoint3x4(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.matrix.inverse.MultiplyPoint3x4(screenPoint);
    }

    public static partial class Screen
    {
        /// <summary>
        /// These are settable here and start at 1920 by 1080; in Unity they are read-only and
        /// follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }
}
