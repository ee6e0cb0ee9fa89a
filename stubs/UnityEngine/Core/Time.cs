// Stand-in for the game engine: Time, advanced by a fixed frame step so that runs are repeatable.
namespace UnityEngine
{
    public static class Time
    {
        static double now, unscaledNow, fixedNow;
        static float delta, unscaledDelta;
        static bool inFixedStep;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => EngineHost.Frame;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        /// <summary>
        /// Not smoothed in this stub: it gives the current frame's scaled delta, unlike Unity.
        /// </summary>
        public static float smoothDeltaTime => delta;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixedStep ? fixedNow : now;
        public static float unscaledTime => (float)unscaledNow;
        public static double unscaledTimeAsDouble => unscaledNow;
        /// <summary>
        /// Advances by the fixed frame step, unlike Unity, where it follows real clock time.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledNow;
        public static double realtimeSinceStartupAsDouble => unscaledNow;
        public static float fixedTime => (float)fixedNow;
        internal static double fixedTimeDouble => fixedNow;
        public static bool inFixedTimeStep => inFixedStep;

        internal static void BeginFrame()
        {
            unscaledDelta = EngineHost.FrameStep;
            delta = EngineHost.FrameStep * timeScale;
            unscaledNow += unscaledDelta;
            now += delta;
        }

        internal static void BeginFixedStep() { fixedNow += fixedDeltaTime; inFixedStep = true; }
        internal static void EndFixedStep() { inFixedStep = false; }

        internal static void ResetState()
        {
            now = unscaledNow = fixedNow = 0;
            delta = unscaledDelta = 0f;
            inFixedStep = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
