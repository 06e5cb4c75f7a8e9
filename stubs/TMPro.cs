// Stand-in for TextMesh Pro (TMPro): a UI graphic that holds its text and the settings the plug-in
// sets. Nothing is rendered; the example host prints the text. Not TextMesh Pro's code.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, MidlineRight, BottomRight }

    public sealed class TMP_FontAsset : ScriptableObject { }
    public sealed class TMP_StyleSheet : ScriptableObject { }
    public sealed class TMP_SpriteAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static TMP_StyleSheet defaultStyleSheet { get; set; }
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public TMP_StyleSheet styleSheet;
        public TMP_SpriteAsset spriteAsset;
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
