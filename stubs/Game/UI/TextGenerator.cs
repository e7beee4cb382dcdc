// Stand-in for Unity's TextGenerator: measures a string's preferred size from the settings (0.5 x font size per character).
using UnityEngine.UI;

namespace UnityEngine
{
    public class TextGenerator
    {
        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            return TextMeasure.Width(TextMeasure.Plain(str, settings.richText), settings.fontSize) * Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x : 0f;
            return TextMeasure.Height(TextMeasure.Plain(str, settings.richText), settings.fontSize, wrap, settings.lineSpacing) * Scale(settings);
        }

        private static float Scale(TextGenerationSettings settings) { return settings.scaleFactor > 0f ? settings.scaleFactor : 1f; }
    }
}
