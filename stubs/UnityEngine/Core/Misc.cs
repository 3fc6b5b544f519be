// Stands in for the Unity engine: Random (seeded xorshift), LayerMask (fixed layer table), Time, Debug, Application,
// enums and attributes the code uses.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Random
    {
        private static uint s0, s1, s2, s3;
        static Random() { InitState(0); }
        public static void InitState(int seed)
        {
            s0 = (uint)seed; s1 = s0 * 1812433253u + 1u; s2 = s1 * 1812433253u + 1u; s3 = s2 * 1812433253u + 1u;
            if ((s0 | s1 | s2 | s3) == 0) s3 = 1;
        }
        private static uint Next()
        {
            uint t = s0 ^ (s0 << 11); s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a)); }
        }
        public static Quaternion rotation
        {
            get
            {
                // Uniform random rotation from three uniforms.
                float u1 = value, u2 = value * 2f * Mathf.PI, u3 = value * 2f * Mathf.PI;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }

    public struct LayerMask
    {
        // The stand-in's fixed layer table: Unity's built-in layers and the game's own.
        private static readonly string[] Names = BuildNames();
        private static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
            n[6] = "Terrain"; n[7] = "Map"; n[8] = "Character"; n[9] = "Item"; n[10] = "Player";
            return n;
        }
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string name) => name == null ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public static class Time
    {
        internal static double s_Time, s_FixedTime, s_Real;
        internal static float s_Delta;
        internal static bool s_InFixed;
        public static float time => (float)(s_InFixed ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// No timeScale exists here, so unscaledTime and unscaledDeltaTime equal time and deltaTime
        /// outside the fixed step. In Unity they differ whenever timeScale is not 1.
        /// </summary>
        public static float unscaledTime => (float)s_Time;
        public static float unscaledDeltaTime => s_Delta;
        public static float realtimeSinceStartup => (float)s_Real;
        public static double realtimeSinceStartupAsDouble => s_Real;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        private static void Write(LogType type, string msg, string trace)
        {
            var w = type == LogType.Log ? Console.Out : Console.Error;
            w.WriteLine(type == LogType.Exception ? msg + "\n" + trace : msg);
            Application.Raise(msg, trace, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to link the Console
        /// entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", Environment.StackTrace);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string msg, string trace, LogType type)
        {
            try { logMessageReceived?.Invoke(msg, trace, type); }
            catch (Exception e) { Console.Error.WriteLine("log handler failed: " + e.Message); }
        }
        // The game's own version comes from its player settings; the stand-in's game has version 1.0.
        public static string version => "1.0";
        public static string unityVersion => "6000.0 (stand-in)";
        /// <summary>
        /// Always true in this stub, whereas Unity gives false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static void Quit() { EngineLoop.QuitRequested = true; }
        /// <summary>
        /// The exit code is ignored and only the quit flag is set, whereas Unity returns it as the
        /// process exit code of a desktop player.
        /// </summary>
        public static void Quit(int exitCode) { EngineLoop.QuitRequested = true; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
}
