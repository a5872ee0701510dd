// Stand-in for the Unity engine: the player loop. The host and tests call EngineLoop.Step to advance
// one frame: pending Starts, Updates, coroutines, LateUpdates, deferred destroys, end of the input frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> liveObjects = new List<GameObject>();
        private static readonly List<Object> pendingDestroys = new List<Object>();

        public static int FrameCount { get; private set; }

        // Coroutines still running (the host waits for them to finish before it prints).
        public static int RunningCoroutines => Coroutines.Count;

        internal static void Register(GameObject go) => liveObjects.Add(go);

        internal static IReadOnlyList<GameObject> LiveObjects() => liveObjects;

        // The objects without a parent, in creation order (what a scene's hierarchy lists at the top).
        public static List<GameObject> RootObjects() => liveObjects.FindAll(go => go.transform.parent == null);

        // Destroys every object and clears the engine's state, so a test can build a fresh scene.
        public static void Reset()
        {
            foreach (GameObject go in new List<GameObject>(liveObjects))
            {
                if (go.transform.parent == null && !go.isDestroyed)
                    DestroyNow(go);
            }

            liveObjects.Clear();
            pendingDestroys.Clear();
            Coroutines.Clear();
            Time.Reset();
            Mouse.current = new Mouse();
            FrameCount = 0;
        }

        /// <summary>
        /// Unlike Unity, this loop never calls FixedUpdate or any physics message, so code in those
        /// methods does not run here.
        /// </summary>
        public static void Step(float deltaTime)
        {
            FrameCount++;
            Time.Advance(deltaTime);

            List<MonoBehaviour> behaviours = LiveBehaviours();
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Lifecycle.Invoke(b, "Start");
                }
            }

            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled)
                    Lifecycle.Invoke(b, "Update");
            }

            Coroutines.AdvanceAll(FrameCount);

            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b.started && b.isActiveAndEnabled)
                    Lifecycle.Invoke(b, "LateUpdate");
            }

            List<Object> destroys = new List<Object>(pendingDestroys);
            pendingDestroys.Clear();
            foreach (Object o in destroys)
            {
                if (!o.isDestroyed)
                    DestroyNow(o);
            }

            Mouse.current?.EndFrame();
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> result = new List<MonoBehaviour>();
            foreach (GameObject go in liveObjects)
            {
                if (!go.activeInHierarchy)
                    continue;
                foreach (Component c in go.components)
                {
                    if (c is MonoBehaviour b)
                        result.Add(b);
                }
            }

            return result;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!pendingDestroys.Contains(obj))
                pendingDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.isDestroyed)
                return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                    Lifecycle.ActivationChanged(go, false);
                go.transform.parentRef?.children.Remove(go.transform);
                go.transform.parentRef = null;
                DestroyTree(go);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b.awoken && b.enabled && c.gameObject.activeInHierarchy)
                    Lifecycle.EnabledChanged(b, false);
                c.gameObject.components.Remove(c);
                FinishDestroy(c);
            }
            else
            {
                obj.isDestroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in new List<Transform>(go.transform.children))
                DestroyTree(child.gameObject);
            foreach (Component c in new List<Component>(go.components))
                FinishDestroy(c);
            go.isDestroyed = true;
            liveObjects.Remove(go);
        }

        private static void FinishDestroy(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                if (mb.awoken)
                    Lifecycle.Invoke(mb, "OnDestroy");
            }

            c.isDestroyed = true;
        }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo cached))
                return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = found;
            return found;
        }

        internal static void Invoke(MonoBehaviour b, string name)
        {
            MethodInfo method = Find(b.GetType(), name);
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(b, null);
                if (result is IEnumerator routine && name == "Start")
                    b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // The component's object has just become active in the hierarchy (or it was added to an active one).
        internal static void Activate(Component c)
        {
            if (!(c is Behaviour b) || c.isDestroyed)
                return;
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour awakeTarget)
                    Invoke(awakeTarget, "Awake");
            }

            if (b.enabled && !c.isDestroyed && c.gameObject.activeInHierarchy && b is MonoBehaviour mb)
                Invoke(mb, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b is MonoBehaviour mb)
                Invoke(mb, enabled ? "OnEnable" : "OnDisable");
        }

        // The object's activeInHierarchy has changed: Awake/OnEnable or OnDisable for it and the
        // active objects under it.
        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (go.isDestroyed)
                return;
            foreach (Component c in new List<Component>(go.components))
            {
                if (active)
                {
                    Activate(c);
                }
                else if (c is MonoBehaviour mb && mb.awoken)
                {
                    Coroutines.StopAll(mb);
                    if (mb.enabled)
                        Invoke(mb, "OnDisable");
                }
            }

            // A child that is inactive itself is not changed by its parent.
            foreach (Transform child in new List<Transform>(go.transform.children))
            {
                if (child.gameObject.activeSelf)
                    ActivationChanged(child.gameObject, active);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool stopped;
        internal float resumeAt;
        internal int lastFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Done => stopped || stack.Count == 0;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void Clear() => running.Clear();

        internal static int Count => running.Count(c => !c.Done);

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine) { lastFrame = EngineLoop.FrameCount };
            running.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running)
            {
                if (c.owner == (object)owner)
                    c.stopped = true;
            }
        }

        internal static void AdvanceAll(int frame)
        {
            foreach (Coroutine c in new List<Coroutine>(running))
            {
                if (c.Done || c.lastFrame == frame || Time.time < c.resumeAt)
                    continue;
                c.lastFrame = frame;
                Advance(c);
            }

            running.RemoveAll(c => c.Done);
        }

        // Runs the routine until its next yield; a yielded IEnumerator runs nested at once.
        private static void Advance(Coroutine c)
        {
            c.resumeAt = 0f;
            while (!c.Done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.stopped = true;
                    return;
                }

                if (c.stopped)
                    return;
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }

                // Only WaitForSeconds delays a routine here. Any other yielded value resumes on
                // the next Step, including a Coroutine returned by StartCoroutine,
                // WaitForEndOfFrame and WaitUntil. Unity waits for a yielded Coroutine to finish
                // and handles each of its yield instructions by its own rule.
                if (current is WaitForSeconds wait)
                    c.resumeAt = Time.time + wait.seconds;
                return;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float step)
        {
            // Unlike Unity, which caps Time.deltaTime at Time.maximumDeltaTime (a third of a
            // second by default), any step passes through uncapped. For example, a step of 2 with
            // timeScale 1 moves time on by 2 in one frame.
            deltaTime = step * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
            timeScale = 1f;
        }
    }

    public static class Application
    {
        /// <summary>
        /// This is fixed at true. In Unity it is false when code runs in the editor outside play
        /// mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("LOG", message);
        public static void LogWarning(object message) => Write("WARNING", message);
        public static void LogError(object message) => Write("ERROR", message);
        public static void LogException(Exception exception) => Write("EXCEPTION", exception);

        // Every line also goes to this hook, so the tests can read the log.
        public static event Action<string, string> LineLogged;

        private static void Write(string level, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine("[" + level + "] " + text);
            LineLogged?.Invoke(level, text);
        }
    }
}
