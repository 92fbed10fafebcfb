// Stand-in for UnityEngine.Time: the clock that PlayerLoop.Step advances.

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        /// <summary>
        /// The clock moves only when this is called, by the time passed in; Unity's clock follows
        /// the real time between frames.
        /// </summary>
        internal static void Advance(float unscaled)
        {
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            deltaTime = System.Math.Min(unscaled, maximumDeltaTime) * timeScale;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
            frameCount++;
        }
    }
}
