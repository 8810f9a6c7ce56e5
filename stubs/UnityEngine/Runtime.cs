// A stand-in for the Unity engine: time, the quit request, logging and the script attributes.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch _sinceStartup = Stopwatch.StartNew();

        public static float fixedDeltaTime = 0.02f;
        public static float realtimeSinceStartup => (float)_sinceStartup.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        /// <summary>
        /// Set once the demo has asked to quit; the frame loop stops on it.
        /// </summary>
        public static bool quitRequested { get; private set; }

        public static void Quit()
        {
            quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine("warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("error: " + message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteAlways : Attribute
    {
    }
}
