// Stand-in for TextMeshPro's text components, font asset and text style enums.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64
    }

    /// <summary>A horizontal part (low byte) combined with a vertical part (high bits).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Top = 0x102,
        TopRight = 0x104,
        Left = 0x201,
        Center = 0x202,
        Right = 0x204,
        BottomLeft = 0x401,
        Bottom = 0x402,
        BottomRight = 0x404,
        BaselineLeft = 0x801,
        Baseline = 0x802,
        BaselineRight = 0x804,
        MidlineLeft = 0x1001,
        Midline = 0x1002,
        MidlineRight = 0x1004
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    /// <summary>Text is kept, not laid out or drawn.</summary>
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
