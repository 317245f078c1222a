// Stand-in for the Unity engine's immediate-mode GUI and screen: GUI.Label keeps what it draws in
// the current frame, so the game stand-in can show the player what is on screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
    }

    public static class GUI
    {
        /// <summary>The labels drawn this frame, with their colour.</summary>
        public static readonly List<KeyValuePair<string, Color>> labels = new List<KeyValuePair<string, Color>>();

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            labels.Add(new KeyValuePair<string, Color>(text, style.normal.textColor));
        }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }
}
