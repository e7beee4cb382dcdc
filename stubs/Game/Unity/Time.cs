// Stand-in for the engine's Time: the clock the frame loop (Engine) advances by a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        internal const float Step = 0.05f;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = Step;
        public static float fixedDeltaTime { get; set; } = Step;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = Step;
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }
}
