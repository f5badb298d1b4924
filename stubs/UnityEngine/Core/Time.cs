// Stand-in for UnityEngine.Time (no Unity here): a fixed frame step advanced by the engine loop.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameStep = 1f / 30f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float smoothDeltaTime
        {
            get { return deltaTime; }
        }
        /// <summary>
        /// unscaledTime, unscaledDeltaTime and realtimeSinceStartup follow the scaled frame clock
        /// here; in Unity they ignore timeScale.
        /// </summary>
        public static float unscaledTime
        {
            get { return time; }
        }
        public static float unscaledDeltaTime
        {
            get { return deltaTime; }
        }
        public static float realtimeSinceStartup
        {
            get { return time; }
        }
        public static float timeSinceLevelLoad
        {
            get { return time; }
        }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            deltaTime = FrameStep * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = 0f;
            deltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
