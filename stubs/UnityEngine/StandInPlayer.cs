// Stand-in for the Unity player loop, with Time, Debug, Application, Resources, coroutines and
// UnityEvent. StandInPlayer is the stand-in's own frame driver (no such class in Unity): Frame(dt)
// runs the fixed steps (FixedUpdate, the physics step, WaitForFixedUpdate), Start, Update,
// coroutines, LateUpdate and the end-of-frame destroys; Reset clears the world for the next run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        sealed class Calls
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
            public int Order;
        }

        static readonly Dictionary<Type, Calls> s_calls = new Dictionary<Type, Calls>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        static string s_dataPath;

        /// <summary>The project's layer names (Unity keeps them in its settings); LayerMask.NameToLayer reads them.</summary>
        public static readonly string[] LayerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

        /// <summary>Application.persistentDataPath; a writable folder under the temp folder unless set.</summary>
        public static string PersistentDataPath
        {
            get => s_dataPath ??= Path.Combine(Path.GetTempPath(), "standin-player", "persistent");
            set => s_dataPath = value;
        }

        static Calls CallsOf(Type type)
        {
            if (s_calls.TryGetValue(type, out var c)) return c;
            c = new Calls();
            foreach (var f in typeof(Calls).GetFields().Where(f => f.FieldType == typeof(MethodInfo)))
                f.SetValue(c, Find(type, f.Name, 0));
            var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            c.Order = order != null ? order.order : 0;
            return s_calls[type] = c;
        }

        internal static MethodInfo Find(Type type, string name, int args)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length == args) return m;
            return null;
        }

        static void Call(Behaviour b, MethodInfo m, params object[] args)
        {
            if (m == null) return;
            try { m.Invoke(b, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Sends a message with one argument to every enabled script on the object that has it.</summary>
        internal static void Message(GameObject go, string method, object arg)
        {
            foreach (var b in go.GetComponents<MonoBehaviour>())
                if (b.isActiveAndEnabled && b.m_awoken) Call(b, Find(b.GetType(), method, 1), arg);
        }

        // ------------------------------------------------------------- lifecycle
        internal static bool IsAsset(Object o) => o is GameObject g ? g.m_asset : o is Component c && c.gameObject.m_asset;

        /// <summary>Marks a GameObject and its children as an asset: never awakened, found or updated.</summary>
        public static void MakeAsset(GameObject go)
        {
            go.m_asset = true;
            foreach (Transform c in go.transform) MakeAsset(c.gameObject);
        }

        internal static void Wake(GameObject go)
        {
            if (go.m_asset || !go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray()) WakeComponent(c);
            foreach (var t in go.transform.m_children.ToArray()) Wake(t.gameObject);
        }

        internal static void WakeComponent(Component c)
        {
            if (!(c is Behaviour b) || b.m_destroyed || b.gameObject.m_asset) return;
            if (!b.m_awoken)
            {
                b.m_awoken = true;
                if (b is MonoBehaviour) Call(b, CallsOf(b.GetType()).Awake);
            }
            if (b.m_enabled && !b.m_onEnabled && b.gameObject.activeInHierarchy && !b.m_destroyed)
            {
                b.m_onEnabled = true;
                if (b is MonoBehaviour) Call(b, CallsOf(b.GetType()).OnEnable);
            }
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (go.m_asset) return;
            if (nowActive) { Wake(go); return; }
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true)) Disable(b);
        }

        static void Disable(Behaviour b)
        {
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            if (!b.m_onEnabled) return;
            b.m_onEnabled = false;
            if (b is MonoBehaviour) Call(b, CallsOf(b.GetType()).OnDisable);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_enabled) { if (b.gameObject.activeInHierarchy) WakeComponent(b); }
            else if (b.m_onEnabled)
            {
                b.m_onEnabled = false;
                if (b is MonoBehaviour) Call(b, CallsOf(b.GetType()).OnDisable);
            }
        }

        internal static void Unwake(Behaviour b, bool wasActive)
        {
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            if (b.m_onEnabled) { b.m_onEnabled = false; if (b is MonoBehaviour) Call(b, CallsOf(b.GetType()).OnDisable); }
            if (b.m_awoken && b is MonoBehaviour) Call(b, CallsOf(b.GetType()).OnDestroy);
        }

        internal static void QueueDestroy(Object o, float delay) => s_destroys.Add((o, Time.time + delay));

        // ------------------------------------------------------------- the frame
        static IEnumerable<MonoBehaviour> Running()
            => Object.Live<MonoBehaviour>()
                .Where(b => b.m_awoken && b.m_enabled && !b.gameObject.m_asset && b.gameObject.activeInHierarchy)
                .OrderBy(b => CallsOf(b.GetType()).Order).ToList();

        static void Each(Func<Calls, MethodInfo> pick)
        {
            foreach (var b in Running())
                if (!b.m_destroyed && b.isActiveAndEnabled) Call(b, pick(CallsOf(b.GetType())));
        }

        static void Starts()
        {
            foreach (var b in Running())
                if (!b.m_started && !b.m_destroyed && b.isActiveAndEnabled) { b.m_started = true; Call(b, CallsOf(b.GetType()).Start); }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Time.s_frame++;
            Time.s_unscaledTime += dt;
            double target = Time.s_time + dt;
            Starts();
            while (Time.s_fixedTime + Time.fixedDeltaTime <= target + 1e-6)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_time = Time.s_fixedTime;
                Time.s_deltaTime = Time.fixedDeltaTime;
                Each(c => c.FixedUpdate);
                if (Physics.simulationMode == SimulationMode.FixedUpdate) Physics.Simulate(Time.fixedDeltaTime);
                Resume(c => c.m_wait == Coroutine.Wait.Fixed);
            }
            Time.s_time = target;
            Time.s_deltaTime = dt;
            Starts();
            Each(c => c.Update);
            Resume(c => c.m_wait == Coroutine.Wait.Frame ? c.m_frame < Time.s_frame : c.m_wait == Coroutine.Wait.Seconds && Time.time >= c.m_until);
            Each(c => c.LateUpdate);
            foreach (var d in s_destroys.Where(d => d.at <= Time.time + 1e-5f).ToList())
            {
                s_destroys.Remove(d);
                if (d.obj != null) d.obj.DestroyNow();
            }
        }

        /// <summary>Runs frames of dt seconds (default 1/60) until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        /// <summary>
        /// Clears the world for the next run. The clocks go on, as a process's do, so timestamps that
        /// code keeps in statics stay in the past; they jump to the next whole second but one, so every
        /// run starts with its frames and fixed steps in the same step.
        /// </summary>
        public static void Reset()
        {
            Time.s_time = Time.s_fixedTime = Math.Floor(Time.s_time) + 2.0;
            Time.s_unscaledTime = Math.Floor(Time.s_unscaledTime) + 2.0;
            foreach (var o in Object.s_live.ToList()) o.m_destroyed = true;
            Object.s_live.Clear();
            s_destroys.Clear();
            Physics.ResetWorld();
        }

        // ------------------------------------------------------------- coroutines
        static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var b in Object.Live<MonoBehaviour>().ToList())
                foreach (var c in b.m_routines.ToList())
                    if (!c.m_done && (c.m_wait == Coroutine.Wait.Nested ? c.m_inner == null || c.m_inner.m_done : ready(c))) Advance(c);
        }

        internal static void Advance(Coroutine c)
        {
            if (c.m_done) return;
            bool more;
            try { more = c.m_routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { c.m_done = true; c.m_owner.m_routines.Remove(c); return; }
            switch (c.m_routine.Current)
            {
                case WaitForSeconds w: c.m_wait = Coroutine.Wait.Seconds; c.m_until = Time.time + w.m_seconds; break;
                case WaitForFixedUpdate _: c.m_wait = Coroutine.Wait.Fixed; break;
                case Coroutine inner: c.m_wait = Coroutine.Wait.Nested; c.m_inner = inner; break;
                case IEnumerator e: c.m_wait = Coroutine.Wait.Nested; c.m_inner = c.m_owner.StartCoroutine(e); break;
                default: c.m_wait = Coroutine.Wait.Frame; c.m_frame = Time.frameCount; break;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, Fixed, Nested }
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal Wait m_wait;
        internal float m_until;
        internal int m_frame;
        internal Coroutine m_inner;
        internal bool m_done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }
    }

    public static class Time
    {
        // Kept in double, as the engine does, so that long runs step as evenly as short ones.
        internal static double s_time, s_fixedTime, s_unscaledTime;
        internal static float s_deltaTime;
        internal static int s_frame;
        public static float time => (float)s_time;
        public static float deltaTime => s_deltaTime;
        public static float fixedTime => (float)s_fixedTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount => s_frame;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, string message, string stack = "")
        {
            message ??= "Null";
            var prefix = type == LogType.Log ? "" : type == LogType.Warning ? "Warning: " : "Error: ";
            Console.WriteLine(prefix + message.Replace("\r\n", " | ").Replace("\n", " | "));
            Application.Raise(message, stack, type);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Write(LogType.Error, message?.ToString());
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string message, string stack, LogType type) => logMessageReceived?.Invoke(message, stack, type);
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(StandInPlayer.PersistentDataPath); return StandInPlayer.PersistentDataPath; }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    namespace Events
    {
        /// <summary>
        /// Only AddListener and Invoke are given here; Unity's UnityEvent also has RemoveListener
        /// and RemoveAllListeners.
        /// </summary>
        public class UnityEvent<T0, T1>
        {
            readonly List<UnityAction<T0, T1>> m_calls = new List<UnityAction<T0, T1>>();
            public void AddListener(UnityAction<T0, T1> call) => m_calls.Add(call);
            public void Invoke(T0 a, T1 b) { foreach (var c in m_calls.ToArray()) c(a, b); }
        }
        public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    }

    namespace SceneManagement
    {
        /// <summary>Imported by the mod's NetPrefabBoot; the stand-in has one scene and no loading.</summary>
        public static class SceneManager { }
    }
}
