// Stand-in for the Unity player loop: the host drives frames through Engine (not part of the real API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Engine
    {
        /// <summary>
        /// Each Step advances Time and calls Start once for newly active behaviours. It then calls
        /// Update, ticks navigation agents, resumes coroutines whose wait is over and calls
        /// LateUpdate, and finally destroys objects queued during the frame. Messages are found by
        /// reflection up to MonoBehaviour and cached per type and name, misses included. A
        /// coroutine keeps a stack of enumerators, so a yielded IEnumerator runs inline before its
        /// parent resumes.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();

        static MethodInfo FindMethod(Type t, string name)
        {
            if (methodCache.TryGetValue((t, name), out var m)) return m;
            for (var c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
            {
                m = c.GetMethods(All).Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            // A message taking a value-type argument gets no call (there is no argument to give).
            if (m != null && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsValueType) m = null;
            return methodCache[(t, name)] = m;
        }

        internal static void CallMessage(MonoBehaviour b, string name)
        {
            var m = FindMethod(b.GetType(), name);
            if (m == null) return;
            try
            {
                if (m.Invoke(b, new object[m.GetParameters().Length]) is IEnumerator e && name == "Start") b.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        // lifecycle
        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) { Awake(b); if (b.enabled) Enable(b); }
        }
        static void Awake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            CallMessage(b, "Awake");
        }
        internal static void Enable(MonoBehaviour b)
        {
            if (b.destroyed || b.onEnableCalled) return;
            b.onEnableCalled = true;
            CallMessage(b, "OnEnable");
        }
        internal static void Disable(MonoBehaviour b)
        {
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            CallMessage(b, "OnDisable");
        }
        internal static void Destroyed(MonoBehaviour b)
        {
            behaviours.Remove(b);
            foreach (var r in routines.Where(r => r.owner == b).ToArray()) StopRoutine(r);
            if (b.awoken) CallMessage(b, "OnDestroy");
        }
        internal static void HierarchyActiveChanged(GameObject g, bool active)
        {
            if (active)
            {
                foreach (var b in g.components.OfType<MonoBehaviour>().ToArray()) Awake(b);
                foreach (var b in g.components.OfType<MonoBehaviour>().ToArray()) if (b.enabled && !b.destroyed) Enable(b);
            }
            else
            {
                foreach (var b in g.components.OfType<MonoBehaviour>().ToArray()) if (b.enabled) Disable(b);
                foreach (var r in routines.Where(r => r.owner != null && r.owner.gameObject == g).ToArray()) StopRoutine(r);
            }
            foreach (var ch in g.transform.children.ToArray())
                if (ch.gameObject.activeSelf) HierarchyActiveChanged(ch.gameObject, active);
        }

        // frame
        public static void Step(float dt)
        {
            Time.Advance(dt);
            // No FixedUpdate or physics step runs here, whereas Unity calls FixedUpdate zero or
            // more times each frame before Update.
            var snap = behaviours.ToArray();
            foreach (var b in snap)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; CallMessage(b, "Start"); }
            foreach (var b in snap)
                if (b.started && b.isActiveAndEnabled) CallMessage(b, "Update");
            UnityEngine.AI.NavMeshAgent.TickAll(Time.deltaTime);
            RunRoutines();
            foreach (var b in snap)
                if (b.started && b.isActiveAndEnabled) CallMessage(b, "LateUpdate");
            FlushDestroy();
        }

        internal static void ScheduleDestroy(Object o)
        {
            if (!pendingDestroy.Any(p => ReferenceEquals(p, o))) pendingDestroy.Add(o);
        }
        public static void FlushDestroy()
        {
            foreach (var o in pendingDestroy.ToArray()) { pendingDestroy.Remove(o); if (o) o.DestroyNow(); }
        }

        // scenes
        public static void LoadScene(string name)
        {
            // Root objects are destroyed at once and nothing of the named scene is created,
            // whereas Unity loads the scene's contents and completes the switch on the next frame.
            foreach (var g in Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && !g.dontDestroy).ToArray())
                g.DestroyNow();
            SceneManager.activeScene = new Scene(name);
            Time.timeSinceLevelLoad = 0f;
        }

        // coroutines
        public static object StartCoroutine(IEnumerator routine) => StartRoutine(routine, null);

        internal static Coroutine StartRoutine(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopRoutine(Coroutine c) { if (c == null) return; c.done = true; routines.Remove(c); }
        internal static void StopAllRoutines(MonoBehaviour owner) { foreach (var c in routines.Where(r => r.owner == owner).ToArray()) StopRoutine(c); }

        static void RunRoutines()
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                if (c.owner is object && (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)) { StopRoutine(c); continue; }
                if (c.Ready()) Advance(c);
            }
        }
        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); StopRoutine(c); return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { StopRoutine(c); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.Wait(y);
                return;
            }
        }
    }

    public sealed partial class WaitForSeconds { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public sealed partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object waitOn;
        int resumeFrame;
        float resumeTime;

        internal void Wait(object y)
        {
            waitOn = y;
            resumeFrame = Time.frameCount + 1;
            if (y is WaitForSeconds w) resumeTime = Time.time + w.seconds;
        }
        internal bool Ready()
        {
            if (Time.frameCount < resumeFrame) return false;
            switch (waitOn)
            {
                case WaitForSeconds _: return Time.time >= resumeTime;
                case Coroutine co: return co.done;
                default: return true;
            }
        }
    }
}
