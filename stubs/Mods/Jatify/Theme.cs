// Stand-in for the Jatify UI mod: its colour theme (hex colours and the corner radius), read by other mods.
namespace Jatify.UI
{
    public class Theme
    {
        public string text = "E8E6E3";
        public string mute = "8C8C94";
        public string dim = "B3B3BA";
        public string accent = "21D67D";
        public string accentSoft = "21D67D24";
        public string raised = "2B2B33E6";
        public string raised2 = "33333AE6";
        public string line2 = "FFFFFF29";
        public string glass = "141417EB";
        public string glassLine = "FFFFFF26";
        public float radius = 12f;

        /// <summary>One of the hex fields above as a colour.</summary>
        public static UnityEngine.Color Colour(string hex)
        {
            UnityEngine.ColorUtility.TryParseHtmlString("#" + hex, out UnityEngine.Color colour);
            return colour;
        }
    }
}
