// Stand-in for Unity's player loop: EngineLoop (the host's hooks), the MonoBehaviour lifecycle and Time on the fixed frame clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// Each frame advances time by exactly 0.02 s, so Time.deltaTime is fixed here, unlike
        /// Unity, where it follows the real length of each frame.
        /// </summary>
        public const float FrameStep = 0.02f;
        public static TextWriter Out = System.Console.Out;
        public static Func<float, float, float> TerrainHeight;

        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();
        internal static double s_time;
        internal static int s_frame;
        static readonly object s_printLock = new object();

        public static void Print(string line) { lock (s_printLock) { Out.WriteLine(line); Out.Flush(); } }

        public static void Frame()
        {
            Input.BeginFrame();
            var list = s_behaviours.ToArray();
            foreach (MonoBehaviour mb in list)
                if (mb.isActiveAndEnabled && mb.m_awoken && !mb.m_started)
                {
                    mb.m_started = true;
                    Call(mb, Hook.Start);
                }
            foreach (MonoBehaviour mb in list) if (mb.m_started && mb.isActiveAndEnabled) Call(mb, Hook.Update);
            foreach (MonoBehaviour mb in list) if (mb.m_started && mb.isActiveAndEnabled) Call(mb, Hook.LateUpdate);
            GUI.BeginFrame();
            // OnGUI runs at most once per frame here, unlike Unity, which calls it several times
            // per frame, once for each GUI event such as layout and repaint.
            foreach (MonoBehaviour mb in list)
                if (mb.m_started && mb.isActiveAndEnabled && Hooks(mb.GetType())[(int)Hook.OnGUI] != null) { GUI.BeginPass(); Call(mb, Hook.OnGUI); }
            GUI.EndFrame();
            float now = (float)s_time;
            for (int i = 0; i < s_pendingDestroy.Count; i++)
                if (s_pendingDestroy[i].at <= now) { Object o = s_pendingDestroy[i].obj; s_pendingDestroy.RemoveAt(i--); DestroyNow(o); }
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_time += FrameStep;
            s_frame++;
            Input.EndFrame();
        }

        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray()) if (!go.m_destroyed && go.transform.m_parent == null) DestroyNow(go);
            foreach (GameObject go in s_objects.ToArray()) DestroyNow(go);
            s_objects.Clear();
            s_behaviours.Clear();
            s_pendingDestroy.Clear();
            // Time and frameCount go on: Unity's clocks run from the process's start, not the world's.
            TerrainHeight = null;
            Physics.s_terrain = null;
            GUI.ResetAll();
            Input.ResetAll();
            // Unity never reseeds Random by itself; here every reset seeds it with 0.
            Random.InitState(0);
        }

        public static string ScreenText() => GUI.ScreenText();
        public static void Click(float x, float y, bool right, bool shift, bool ctrl) => Input.QueueClick(x, y, right, shift, ctrl);
        public static void Type(string text) => GUI.s_typed = (GUI.s_typed ?? "") + text;
        public static void Key(KeyCode key) => Input.QueueKey(key);

        // ---- lifecycle
        internal enum Hook { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, Count }
        static readonly Dictionary<System.Type, MethodInfo[]> s_hooks = new Dictionary<System.Type, MethodInfo[]>();
        static MethodInfo[] Hooks(System.Type t)
        {
            if (s_hooks.TryGetValue(t, out var hs)) return hs;
            hs = new MethodInfo[(int)Hook.Count];
            for (int i = 0; i < hs.Length; i++)
                for (System.Type ty = t; ty != null && ty != typeof(MonoBehaviour) && hs[i] == null; ty = ty.BaseType)
                    hs[i] = ty.GetMethod(((Hook)i).ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            return s_hooks[t] = hs;
        }

        internal static object Call(MonoBehaviour mb, Hook h)
        {
            MethodInfo m = Hooks(mb.GetType())[(int)h];
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void LogException(Exception e) => Print("[Error  : Unity Log] " + e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace);

        // Awake and OnEnable for what is now active and enabled, OnDisable for what no longer is, under go.
        internal static void Wake(GameObject go)
        {
            if (go.m_destroyed) return;
            foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour mb) WakeOne(mb);
            foreach (Transform ch in go.transform.m_children.ToArray()) Wake(ch.gameObject);
        }

        internal static void WakeOne(MonoBehaviour mb)
        {
            if (mb.m_destroyed) return;
            bool active = mb.gameObject.activeInHierarchy;
            if (active && !mb.m_awoken) { mb.m_awoken = true; Call(mb, Hook.Awake); }
            if (mb.m_destroyed) return;
            bool on = mb.m_enabled && mb.gameObject.activeInHierarchy;
            if (on && !mb.m_onEnabled) { mb.m_onEnabled = true; Call(mb, Hook.OnEnable); }
            else if (!on && mb.m_onEnabled) { mb.m_onEnabled = false; Call(mb, Hook.OnDisable); }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform ch in go.transform.m_children.ToArray()) DestroyNow(ch.gameObject);
                foreach (Component c in go.m_components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.SetParentRaw(null);
                go.m_destroyed = true;
                go.transform.m_destroyed = true;
                s_objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.m_onEnabled) { mb.m_onEnabled = false; Call(mb, Hook.OnDisable); }
                    if (mb.m_awoken) Call(mb, Hook.OnDestroy);
                }
                c.m_destroyed = true;
                c.gameObject?.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }
    }

    public static class Time
    {
        public static float time => (float)EngineLoop.s_time;
        public static float deltaTime => EngineLoop.FrameStep;
        public static int frameCount => EngineLoop.s_frame;
        /// <summary>
        /// Unity's realtimeSinceStartup follows the wall clock; here it equals Time.time on the
        /// frame clock, so it only moves between frames and not with real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => (float)EngineLoop.s_time;
        public static double realtimeSinceStartupAsDouble => EngineLoop.s_time;
    }
}
