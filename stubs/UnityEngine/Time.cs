// Stand-in for the Unity engine's clocks and helpers (not rebuilt): every clock moves only when
// the host's part calls PlayerLoop.Step.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float realtimeSinceStartup { get { return (float)realtimeSinceStartupAsDouble; } }

        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
            realtimeSinceStartupAsDouble += step;
            // Sources hold their place while the listener is paused.
            if (!AudioListener.pause) AudioSettings.dspTime += step;
            frameCount++;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
    }

    public static class Random
    {
        private static readonly System.Random generator = new System.Random();

        /// <summary>
        /// An int from min inclusive to max exclusive.
        /// </summary>
        public static int Range(int min, int max) { return max <= min ? min : generator.Next(min, max); }
    }

    public static class Application
    {
        /// <summary>
        /// Ends the process with exitCode.
        /// </summary>
        public static void Quit(int exitCode)
        {
            Console.Out.Flush();
            Environment.Exit(exitCode);
        }
    }
}
