// Stand-in for TextMeshPro: the text components and settings that the plug-in sets. Nothing is
// drawn; the game stand-in reads the text and colour to show the player.
using UnityEngine;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextAlignmentOptions { TopLeft, Center }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Behaviour
    {
        public string text = "";
        public Color color = Color.white;
        public Color faceColor = Color.white;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextWrappingModes textWrappingMode;
        public bool raycastTarget = true;
        public bool richText = true;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
