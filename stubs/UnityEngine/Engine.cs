// Stands in for the Unity engine, which is not on this machine: the log, the paths, the quality
// settings and the clock, which the player advances.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>
        /// A folder named Data under the working directory, so files one folder up are read from there.
        /// </summary>
        public static string dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Data");
    }

    public static class QualitySettings
    {
        public static int antiAliasing;
    }

    public static class Time
    {
        public static float time, deltaTime;
        public static int frameCount;
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }
}
