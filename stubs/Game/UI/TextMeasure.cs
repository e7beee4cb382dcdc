// Stand-in helper for UI text measuring: about 0.5 x font size per character, 1.2 x font size per line, no glyphs.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    internal static class TextMeasure
    {
        internal const float CharWidth = 0.5f;
        internal const float LineHeight = 1.2f;

        private static readonly Regex Tags = new Regex(
            @"</?(b|i|u|s|color|size|sprite|material|quad|sup|sub|mark|font|voffset|line-height|alpha|align|cspace|mspace|nobr|lowercase|uppercase|smallcaps|link|indent|margin|pos|space|style|width|noparse)(=[^>]*)?>",
            RegexOptions.IgnoreCase);

        /// <summary>The text as it reads on screen: rich-text tags dropped.</summary>
        internal static string Plain(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return richText ? Tags.Replace(text, "") : text;
        }

        /// <summary>Width of the widest line, unwrapped.</summary>
        internal static float Width(string plain, float fontSize, float extraPerChar = 0f)
        {
            float widest = 0f;
            foreach (string line in plain.Split('\n'))
                widest = Math.Max(widest, line.TrimEnd('\r').Length * fontSize * (CharWidth + extraPerChar));
            return widest;
        }

        /// <summary>Line count, with each line wrapped at wrapWidth when it is positive.</summary>
        internal static int Lines(string plain, float fontSize, float wrapWidth, float extraPerChar = 0f)
        {
            if (plain.Length == 0) return 0;
            int lines = 0;
            foreach (string line in plain.Split('\n'))
            {
                float w = line.TrimEnd('\r').Length * fontSize * (CharWidth + extraPerChar);
                lines += wrapWidth > 0f && w > wrapWidth ? (int)Math.Ceiling(w / wrapWidth) : 1;
            }
            return lines;
        }

        internal static float Height(string plain, float fontSize, float wrapWidth, float lineSpacing = 1f, float extraPerChar = 0f)
        {
            return Lines(plain, fontSize, wrapWidth, extraPerChar) * fontSize * LineHeight * lineSpacing;
        }
    }
}
