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
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        public static event Action<float> BeforeUpdate;
        public static event Action<float> AfterLateUpdate;

        internal static MethodInfo FindMethod(Type t, string name)
        {
            if (methodCache.TryGetValue((t, name), out var m)) return m;
            for (var c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
            {
                m = c.GetMethods(All).Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            methodCache[(t, name)] = m;
            if (m != null) paramCount[m] = m.GetParameters().Length;
            return m;
        }
        static readonly Dictionary<MethodInfo, int> paramCount = new Dictionary<MethodInfo, int>();
        internal static object[] ArgsFor(MethodInfo m, object value) => paramCount[m] == 0 ? null : new[] { value };

        internal static object CallMessage(MonoBehaviour b, string name, object value = null)
        {
            var m = FindMethod(b.GetType(), name);
            if (m == null || (paramCount[m] == 1 && value == null && m.GetParameters()[0].ParameterType.IsValueType)) return null;
            try
            {
                var r = m.Invoke(b, ArgsFor(m, value));
                if (r is IEnumerator e && (name == "Start")) b.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            return null;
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
            BeforeUpdate?.Invoke(dt);
            var snap = behaviours.ToArray();
            foreach (var b in snap)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; CallMessage(b, "Start"); }
            foreach (var b in snap)
                if (b.started && b.isActiveAndEnabled) CallMessage(b, "Update");
            UnityEngine.AI.NavMeshAgent.TickAll(Time.deltaTime);
            RunRoutines(false);
            foreach (var b in snap)
                if (b.started && b.isActiveAndEnabled) CallMessage(b, "LateUpdate");
            AfterLateUpdate?.Invoke(dt);
            RunRoutines(true);
            FlushDestroy();
        }
        public static void Run(float seconds, float dt)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
            for (int i = 0; i < n; i++) Step(dt);
        }

        internal static void ScheduleDestroy(Object o, float t)
        {
            if (!pendingDestroy.Any(p => ReferenceEquals(p.obj, o))) pendingDestroy.Add((o, Time.time + t));
        }
        public static void FlushDestroy()
        {
            foreach (var p in pendingDestroy.ToArray())
                if (p.at <= Time.time) { pendingDestroy.Remove(p); if (p.obj) p.obj.DestroyNow(); }
        }

        // scenes
        public static void LoadScene(string name, int buildIndex)
        {
            foreach (var g in Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && !g.dontDestroy).ToArray())
                g.DestroyNow();
            var old = SceneManager.activeScene;
            var s = new Scene(name, buildIndex);
            SceneManager.SetLoaded(s);
            Time.timeSinceLevelLoad = 0f;
            SceneManager.RaiseLoaded(old, s);
        }

        // coroutines
        public static object StartCoroutine(IEnumerator routine) => StartRoutine(routine, null);
        public static void StopCoroutine(object token) { if (token is Coroutine c) StopRoutine(c); else if (token is IEnumerator e) StopRoutine(e); }

        internal static Coroutine StartRoutine(IEnumerator routine, MonoBehaviour owner)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            routines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopRoutine(Coroutine c) { if (c == null) return; c.done = true; routines.Remove(c); }
        internal static void StopRoutine(IEnumerator e) { foreach (var c in routines.Where(r => r.root == e).ToArray()) StopRoutine(c); }
        internal static void StopAllRoutines(MonoBehaviour owner) { foreach (var c in routines.Where(r => r.owner == owner).ToArray()) StopRoutine(c); }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var c in routines.ToArray())
            {
                if (c.done) continue;
                if (c.owner is object && (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy)) { StopRoutine(c); continue; }
                if (c.Ready(endOfFrame)) Advance(c);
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
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.stack.Push(nested); continue; }
                c.Wait(y);
                return;
            }
        }

        // Invoke
        internal static void ScheduleInvoke(MonoBehaviour b, string name, float delay, float repeat)
        {
            var c = StartRoutine(InvokeRoutine(b, name, delay, repeat), b);
            c.invokeName = name;
        }
        static IEnumerator InvokeRoutine(MonoBehaviour b, string name, float delay, float repeat)
        {
            yield return new WaitForSeconds(delay);
            while (true)
            {
                CallMessage(b, name);
                if (repeat < 0f) yield break;
                yield return new WaitForSeconds(repeat);
            }
        }
        internal static void CancelInvoke(MonoBehaviour b, string name)
        {
            foreach (var c in routines.Where(r => r.owner == b && r.invokeName != null && (name == null || r.invokeName == name)).ToArray()) StopRoutine(c);
        }
        internal static bool IsInvoking(MonoBehaviour b, string name)
            => routines.Any(r => r.owner == b && r.invokeName != null && (name == null || r.invokeName == name));
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f; return false;
            }
        }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal string invokeName;
        object waitOn;
        int resumeFrame;
        float resumeTime;
        bool endOfFrame;

        internal void Wait(object y)
        {
            waitOn = y; endOfFrame = false;
            resumeFrame = Time.frameCount + 1;
            if (y is WaitForSeconds w) resumeTime = Time.time + w.seconds;
            else if (y is WaitForEndOfFrame) { endOfFrame = true; resumeFrame = Time.frameCount; }
            else if (y is WaitForSecondsRealtime r) { var _ = r.keepWaiting; }
        }
        internal bool Ready(bool endPhase)
        {
            if (endPhase != endOfFrame) return false;
            if (Time.frameCount < resumeFrame) return false;
            switch (waitOn)
            {
                case WaitForSeconds _: return Time.time >= resumeTime;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                case Coroutine co: return co.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }
    }
}
