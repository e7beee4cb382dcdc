// Stand-in for TextMesh Pro's UI text (TMP_Text, TextMeshProUGUI, TMP_FontAsset and its enums): the string, style settings and a measured preferred size.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16,
        SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    /// <summary>A horizontal option combined with a vertical one.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    /// <summary>A TextMesh Pro font; here only a name and the font it was made from.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        public Font sourceFontFile;

        /// <summary>
        /// Only the font and its name are kept; TextMesh Pro's CreateFontAsset also builds a glyph
        /// atlas texture and a material for the new asset, which this stub never makes.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            var asset = new TMP_FontAsset();
            asset.sourceFontFile = font;
            if (font != null) asset.name = font.name;
            return asset;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";

        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get { return (HorizontalAlignmentOptions)((int)alignment & 0xFF); }
            set { alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get { return (VerticalAlignmentOptions)((int)alignment & 0xFF00); }
            set { alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        }
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }
        public bool richText = true;
        public float characterSpacing;
        public float lineSpacing;
        public Vector4 margin;

        /// <summary>The text as shown: rich-text tags dropped and the case style applied.</summary>
        public string GetParsedText()
        {
            string plain = TextMeasure.Plain(text, richText);
            if ((fontStyle & FontStyles.UpperCase) != 0) plain = plain.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) plain = plain.ToLowerInvariant();
            return plain;
        }

        // Character spacing is in hundredths of an em.
        private float Extra { get { return characterSpacing / 100f; } }

        private float Wrap(float width)
        {
            return textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace ? width : 0f;
        }

        /// <summary>
        /// Sizes here come from character counts through TextMeasure, not from glyph metrics as in
        /// TextMesh Pro, so font, fontStyle and enableAutoSizing do not change them.
        /// </summary>
        private Vector2 Measure(string value, float width)
        {
            string plain = TextMeasure.Plain(value, richText);
            float w = TextMeasure.Width(plain, fontSize, Extra);
            float h = TextMeasure.Height(plain, fontSize, Wrap(width), 1f + lineSpacing / 100f, Extra);
            return new Vector2(w + margin.x + margin.z, h + margin.y + margin.w);
        }

        public Vector2 GetPreferredValues() { return Measure(text, 0f); }
        public Vector2 GetPreferredValues(string text) { return Measure(text, 0f); }
        public Vector2 GetPreferredValues(float width, float height) { return Measure(text, width); }
        public Vector2 GetPreferredValues(string text, float width, float height) { return Measure(text, width); }

        public override float preferredWidth { get { return Measure(text, 0f).x; } }
        public override float preferredHeight { get { return Measure(text, rectTransform.rect.width).y; } }

        /// <summary>
        /// Does nothing here, whatever the arguments; in TextMesh Pro it regenerates the mesh and
        /// the text info at once.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        public void SetText(string sourceText) { text = sourceText; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
