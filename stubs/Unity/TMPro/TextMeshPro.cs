// Stand-in for TMPro (TextMeshPro): text components and font assets as plain storage; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Text settings are only stored and read back. Setting text computes no size, line breaks or
    /// overflow.
    /// </summary>
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum HorizontalAlignmentOptions { Left, Center, Right }
    public enum VerticalAlignmentOptions { Top, Middle, Bottom }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public Vector4 margin { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool enableVertexGradient { get; set; }

        // No mesh is built, so there is no padding to compute.
        public void UpdateMeshPadding() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
