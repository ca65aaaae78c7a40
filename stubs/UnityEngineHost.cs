// Stand-in for UnityEngine's player loop, time, input, screen, logging and Resources.
// Engine is the host-facing side (not Unity's API): a host calls Engine.Frame once a frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();

        // What Texture2D.ReadPixels reads (bottom-left origin); null reads black.
        public static Texture2D ScreenPixels;

        internal static void Added(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            // Awake runs here with no OnEnable after it, while Unity calls OnEnable right after
            // Awake on an enabled component.
            if (mb.gameObject.activeInHierarchy) Awake(mb);
        }
        static void Awake(MonoBehaviour mb) { mb.awoken = true; Call(mb, "Awake"); }
        internal static void WakeTree(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(false)) if (!mb.awoken) Awake(mb);
        }

        internal static MethodInfo Find(Type t, string name)
        {
            string key = t.FullName + ":" + name;
            MethodInfo m;
            if (methods.TryGetValue(key, out m)) return m;
            for (Type x = t; x != null && m == null; x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[key] = m;
            return m;
        }
        // Calls a message method; an exception is logged and the loop goes on, as in the engine.
        internal static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = Find(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static bool Runs(MonoBehaviour mb) { return mb != null && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy; }

        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            // realtimeSinceStartup moves by the frame step here, not by wall-clock time as in
            // Unity.
            Time.realtimeSinceStartup += dt;
            Input.BeginFrame();
            Graphics.Drawn.Clear();
            var list = Behaviours.ToArray();
            foreach (var mb in list)
                if (Runs(mb) && !mb.started) { mb.started = true; Call(mb, "Start"); }
            // FixedUpdate and LateUpdate are never called here, while Unity runs both each frame.
            foreach (var mb in list) if (Runs(mb) && mb.started) Call(mb, "Update");
            RunCoroutines(false);
            var gui = new List<MonoBehaviour>();
            foreach (var mb in Behaviours.ToArray()) if (Runs(mb) && mb.started && Find(mb.GetType(), "OnGUI") != null) gui.Add(mb);
            GuiHost.RunPasses(gui);
            RunCoroutines(true);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var mb in Behaviours.ToArray())
            {
                if (mb == null || !mb.gameObject.activeInHierarchy) continue;
                foreach (var co in mb.routines.ToArray())
                {
                    if (co.done) continue;
                    bool ready = endOfFrame ? co.wait is WaitForEndOfFrame
                        : (co.wait == null && co.stepFrame < Time.frameCount) || (co.wait is WaitForSeconds && Time.time >= co.resumeAt) || (co.wait is Coroutine && ((Coroutine)co.wait).done);
                    if (ready) Step(co, endOfFrame);
                }
            }
        }

        internal static void Step(Coroutine co, bool endOfFrame)
        {
            co.stepFrame = Time.frameCount;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co.stack.Clear(); break; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is System.Collections.IEnumerator) { co.stack.Push((System.Collections.IEnumerator)y); continue; }
                // Any other yield value, such as WaitUntil or WaitForFixedUpdate, resumes on the
                // next frame like null here, while Unity waits for that instruction.
                co.wait = y is WaitForSeconds || y is WaitForEndOfFrame || y is Coroutine ? y : null;
                if (y is WaitForSeconds) co.resumeAt = Time.time + ((WaitForSeconds)y).seconds;
                return;
            }
            co.done = true;
            co.owner.routines.Remove(co);
        }

        // Destroys every root object not kept with DontDestroyOnLoad.
        public static void UnloadScene()
        {
            foreach (var go in Roots.ToArray()) if (!go.keepOnLoad) Object.Destroy(go);
        }

        // Destroys everything but shaders and clears time, input and GUI records (test isolation).
        public static void Reset()
        {
            foreach (var go in Roots.ToArray()) Object.Destroy(go);
            // Shaders stay, as the game's loaded shaders live for the whole process (the mod caches them).
            foreach (var o in new List<Object>(Object.Live.Values)) if (!(o is Shader)) Object.Destroy(o);
            Roots.Clear(); Behaviours.Clear();
            Time.frameCount = 0; Time.time = Time.deltaTime = Time.realtimeSinceStartup = 0f;
            Input.Clear();
            Screen.width = 1920; Screen.height = 1080;
            ScreenPixels = null;
            Graphics.Drawn.Clear();
            GuiHost.Clear();
            Debug.Logs.Clear();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed numbers a host may set, while Unity reports the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Debug
    {
        // Every line logged, with its level ("Log", "Warning", "Error"), for a host to read.
        public static readonly List<string> Logs = new List<string>();
        public static bool Echo = true;
        static void Put(string level, object msg)
        {
            string s = level + ": " + msg;
            Logs.Add(s);
            if (Echo) Console.WriteLine(s);
        }
        public static void Log(object message) { Put("Log", message); }
        public static void LogWarning(object message) { Put("Warning", message); }
        public static void LogError(object message) { Put("Error", message); }
        /// <summary>
        /// Exceptions are logged at Error level here, while Unity reports them with their own
        /// LogType.Exception.
        /// </summary>
        public static void LogException(Exception e) { Put("Error", e); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.Live.Values) if (o is T && !o.destroyed) list.Add((T)o);
            return list.ToArray();
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), prev = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        // Screen coordinates, origin bottom-left.
        public static Vector3 mousePosition;

        public static void SetKey(KeyCode key, bool isDown) { if (isDown) held.Add(key); else held.Remove(key); }
        public static void SetMouseButton(int button, bool isDown) { SetKey(KeyCode.Mouse0 + button, isDown); }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }

        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var k in held) if (!prev.Contains(k)) down.Add(k);
            prev.Clear(); prev.UnionWith(held);
        }
        internal static void Clear() { held.Clear(); prev.Clear(); down.Clear(); mousePosition = Vector3.zero; }
    }

    // The engine's key numbers (Mouse0 = 323, Mouse1..6 follow).
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl,
        RightAlt, LeftAlt, RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
