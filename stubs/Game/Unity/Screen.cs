// Stand-in for the engine's Screen: a fixed screen size the UI lays out against.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
