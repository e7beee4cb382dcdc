// Stand-in for the Jatify UI mod: its fonts (no glyphs here; each is a named font asset).
using TMPro;

namespace Jatify.UI
{
    public static class Fonts
    {
        public static TMP_FontAsset Medium = Make("Jatify-Medium");
        public static TMP_FontAsset Bold = Make("Jatify-Bold");
        public static TMP_FontAsset Mono = Make("Jatify-Mono");

        private static TMP_FontAsset norse;

        /// <summary>The title face, made on first use.</summary>
        public static TMP_FontAsset Norse
        {
            get
            {
                if (norse == null) norse = Make("Jatify-Norse");
                return norse;
            }
        }

        private static TMP_FontAsset Make(string name)
        {
            return new TMP_FontAsset { name = name };
        }
    }
}
