// Stand-in for Unity's UI canvases and TextMeshPro: they hold what they are set to; text is measured
// from its length and font size, as the default font comes out.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced }

        public bool raycastTarget { get; set; } = true;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 4097, Center = 514 }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : Behaviour
    {
        private static readonly Regex Tag = new("<[^<>]*>");

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        // Half the font size a character, 1.2 times it a line; tags take no room.
        public Vector2 GetPreferredValues(string text)
        {
            // Every angle-bracket pair is stripped while rich text is on, even one TextMeshPro
            // would not recognise and would draw as text. The font asset is never read, unlike
            // TextMeshPro, which measures each glyph from the font.
            var lines = (richText ? Tag.Replace(text, "") : text).Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
