// Stands in for the Unity engine: the player loop. The stand-in's own entry points: EngineLoop.Step / Run / Reset.
// A frame: input, clock, Start, fixed steps (FixedUpdate, triggers, WaitForFixedUpdate), Update, coroutines,
// LateUpdate, OnGUI, end of frame (WaitForEndOfFrame), then the Destroys that are due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float FrameTime = 1f / 30f;
        public static string GameFolder = Directory.GetCurrentDirectory();
        public static bool QuitRequested;

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_BehaviourSet = new HashSet<MonoBehaviour>();
        private static int s_Unregistered;
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> s_PendingDestroy = new List<KeyValuePair<Object, double>>();

        internal static void Register(MonoBehaviour mb) { if (s_BehaviourSet.Add(mb)) s_Behaviours.Add(mb); }
        internal static void Unregister(MonoBehaviour mb) { if (s_BehaviourSet.Remove(mb)) s_Unregistered++; }
        internal static void ScheduleDestroy(Object o, double at) => s_PendingDestroy.Add(new KeyValuePair<Object, double>(o, at));

        // ---- messages ----
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static MethodInfo Find(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && mi.GetParameters().Length <= 1) { m = mi; break; }
                if (m != null) break;
            }
            s_Methods[(type, name)] = m;
            return m;
        }
        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;
        internal static object Invoke(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                var ps = m.GetParameters();
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        private static bool Runs(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_Enabled && mb.m_GameObject.IsLive;
        private static void EnsureStarted(MonoBehaviour mb)
        {
            if (mb.m_Started || !Runs(mb)) return;
            mb.m_Started = true;
            if (Invoke(mb, "Start") is IEnumerator routine && Runs(mb)) mb.StartCoroutine(routine);
        }
        private static void Each(string message)
        {
            foreach (var mb in s_Behaviours.ToArray())
            {
                if (!Runs(mb)) continue;
                EnsureStarted(mb);
                if (Runs(mb) && Has(mb, message)) Invoke(mb, message);
            }
        }

        // ---- frame ----
        public static void Step()
        {
            if (s_Unregistered > 0) { s_Behaviours.RemoveAll(mb => !s_BehaviourSet.Contains(mb)); s_Unregistered = 0; }
            Keyboard.current.BeginFrame();
            Time.frameCount++;
            // Each step advances the game clock and s_Real by exactly FrameTime, with no cap.
            // Unity's deltaTime instead follows measured frame durations and is clamped to
            // Time.maximumDeltaTime. A FrameTime of 1 s here runs every fixed step of that second
            // inside this one frame.
            Time.s_Delta = FrameTime;
            Time.s_Time += FrameTime;
            Time.s_Real += FrameTime;

            foreach (var mb in s_Behaviours.ToArray()) EnsureStarted(mb);

            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-7)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixed = true;
                try
                {
                    Each("FixedUpdate");
                    Physics.FixedStep();
                    Resume(c => c.m_Wait is WaitForFixedUpdate);
                }
                finally { Time.s_InFixed = false; }
            }

            Each("Update");
            Resume(Ready);
            Each("LateUpdate");
            foreach (var mb in s_Behaviours.ToArray())
                if (mb.m_Started && Runs(mb) && Has(mb, "OnGUI")) Invoke(mb, "OnGUI");
            Resume(c => c.m_Wait is WaitForEndOfFrame);

            var due = s_PendingDestroy.Where(kv => kv.Value <= Time.s_Time + 1e-7).ToList();
            s_PendingDestroy.RemoveAll(kv => kv.Value <= Time.s_Time + 1e-7);
            foreach (var kv in due) Object.DestroyImmediate(kv.Key);
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameTime - 1e-4);
            for (int i = 0; i < frames; i++) Step();
        }

        public static void Reset()
        {
            foreach (var go in GameObject.s_All.ToArray())
                if (go.RootObject.m_SceneHandle != 0) { go.Drop(); GameObject.s_All.Remove(go); }
            s_Behaviours.Clear(); s_BehaviourSet.Clear(); s_Coroutines.Clear(); s_PendingDestroy.Clear();
            SceneManager.Reset();
            Physics.Reset();
            Keyboard.current.ResetKeys();
            Time.s_Time = 0; Time.s_FixedTime = 0; Time.s_Real = 0; Time.s_Delta = 0f; Time.frameCount = 0;
            QuitRequested = false;
            Random.InitState(0);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Routine = routine };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopCoroutine(Coroutine c) { c.m_Done = true; s_Coroutines.Remove(c); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in s_Coroutines.Where(c => c.m_Owner == owner && c.m_Routine == routine).ToList()) StopCoroutine(c);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var c in s_Coroutines.Where(c => ReferenceEquals(c.m_Owner, owner)).ToList()) StopCoroutine(c);
        }

        private static bool Ready(Coroutine c)
        {
            var w = c.m_Wait;
            if (w is WaitForFixedUpdate || w is WaitForEndOfFrame) return false;
            if (Time.frameCount < c.m_ReadyFrame) return false;
            if (w is WaitForSeconds) return Time.s_Time >= c.m_Until - 1e-6;
            if (w is Coroutine other) return other.m_Done;
            return true;
        }

        private static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.m_Owner == null || !c.m_Owner.m_GameObject.activeInHierarchy) { StopCoroutine(c); continue; }
                if (ready(c)) Advance(c);
            }
        }

        private static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator inner) { c.m_Stack.Push(inner); continue; }
                c.m_Wait = y;
                c.m_ReadyFrame = Time.frameCount + 1;
                if (y is WaitForSeconds ws) c.m_Until = Time.s_Time + ws.m_Seconds;
                return;
            }
        }
        private static void Finish(Coroutine c) { c.m_Done = true; s_Coroutines.Remove(c); }
    }
}
