// Stand-in for the Unity engine: Time's clocks, advanced once a frame by the host from the real clock (time scale 1, delta capped at 1/3 s like maximumDeltaTime).
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, there is no timeScale, so scaled time differs from unscaled time only by the
    /// 1/3 s cap.
    /// </summary>
    public static class Time
    {
        const double MaximumDeltaTime = 1.0 / 3.0;
        static double s_Time, s_UnscaledTime, s_LevelLoadTime, s_LastFrameReal = -1;
        static float s_DeltaTime, s_UnscaledDeltaTime;

        public static float deltaTime => s_DeltaTime;
        public static float time => (float)s_Time;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => Stopwatch.GetElapsedTime(StandInHost.StartTimestamp).TotalSeconds;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);

        internal static double timeAsDouble => s_Time;
        /// <summary>
        /// This is internal here, while Unity's Time.frameCount is public.
        /// </summary>
        internal static int frameCount { get; private set; }

        internal static void LevelLoaded()
        {
            s_LevelLoadTime = s_Time;
            s_LastFrameReal = realtimeSinceStartupAsDouble;
        }

        // Called by the host at the start of each frame.
        internal static void BeginFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            double real = s_LastFrameReal < 0 || frameCount == 0 ? System.Math.Min(now - System.Math.Max(s_LastFrameReal, 0), 1.0 / 60.0) : now - s_LastFrameReal;
            if (real < 0) real = 0;
            s_LastFrameReal = now;
            frameCount++;
            s_UnscaledDeltaTime = (float)real;
            s_UnscaledTime += real;
            double scaled = System.Math.Min(real, MaximumDeltaTime);
            s_DeltaTime = (float)scaled;
            s_Time += scaled;
        }
    }
}
