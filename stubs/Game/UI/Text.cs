// Stand-in for Unity's legacy UI Text: the string, font settings and a measured preferred size.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField] protected string m_Text = "";

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public bool alignByGeometry;
        public bool supportRichText = true;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize = 10;
        public int resizeTextMaxSize = 40;
        public float lineSpacing = 1f;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate;

        [System.NonSerialized] private TextGenerator generator;
        [System.NonSerialized] private TextGenerator layoutGenerator;

        public TextGenerator cachedTextGenerator { get { return generator ?? (generator = new TextGenerator()); } }
        public TextGenerator cachedTextGeneratorForLayout { get { return layoutGenerator ?? (layoutGenerator = new TextGenerator()); } }

        public float pixelsPerUnit { get { Canvas c = canvas; return c != null ? c.scaleFactor : 1f; } }

        /// <summary>
        /// Always null here; Unity's Text returns its font's texture when the font has one.
        /// </summary>
        public override Texture mainTexture { get { return null; } }

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            var settings = new TextGenerationSettings();
            settings.generationExtents = extents;
            settings.font = font;
            settings.fontSize = fontSize;
            settings.fontStyle = fontStyle;
            settings.lineSpacing = lineSpacing;
            settings.richText = supportRichText;
            settings.textAnchor = alignment;
            settings.alignByGeometry = alignByGeometry;
            settings.scaleFactor = pixelsPerUnit;
            settings.color = color;
            settings.resizeTextForBestFit = resizeTextForBestFit;
            settings.resizeTextMinSize = resizeTextMinSize;
            settings.resizeTextMaxSize = resizeTextMaxSize;
            settings.updateBounds = false;
            settings.horizontalOverflow = horizontalOverflow;
            settings.verticalOverflow = verticalOverflow;
            settings.pivot = rectTransform.pivot;
            return settings;
        }

        /// <summary>
        /// Estimated from the character count; Unity's Text asks cachedTextGeneratorForLayout and
        /// divides by pixelsPerUnit, so font and fontStyle do not change the value here.
        /// </summary>
        public override float preferredWidth
        {
            get { return TextMeasure.Width(TextMeasure.Plain(text, supportRichText), fontSize); }
        }

        /// <summary>The height of the text wrapped at the rect's current width.</summary>
        public override float preferredHeight
        {
            get
            {
                float wrap = horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f;
                return TextMeasure.Height(TextMeasure.Plain(text, supportRichText), fontSize, wrap, lineSpacing);
            }
        }
    }
}
