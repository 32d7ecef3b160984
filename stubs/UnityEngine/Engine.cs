// Stand-in for the Unity engine's player loop, Time and SceneManager: the host (the example or a
// test) calls Engine.Step once a frame and Engine.Quit at the end. Engine is not a Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Object> objects = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static float fixedAccumulator;

        internal static readonly Scene DontDestroyScene = new Scene("DontDestroyOnLoad", -1);

        /// <summary>Exceptions thrown by scripts; the engine logs them and goes on, as Unity does.</summary>
        public static readonly List<Exception> LoggedExceptions = new List<Exception>();

        /// <summary>Raised by Reset so the other stand-ins can clear their own static state.</summary>
        public static event Action Resetting;

        internal static void Register(Object obj) => objects.Add(obj);

        internal static IEnumerable<Object> LiveObjects() => objects.Where(o => !o.destroyed).ToList();

        internal static bool IsActive(Object obj) => obj switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        /// <summary>Destroys every object, clears the scene, time and all registries: a fresh process.</summary>
        public static void Reset()
        {
            foreach (Object obj in objects.ToList())
                obj.destroyed = true;
            objects.Clear();
            coroutines.Clear();
            LoggedExceptions.Clear();
            fixedAccumulator = 0f;
            Time.Reset();
            SceneManager.Reset();
            Resetting?.Invoke();
        }

        /// <summary>One frame: FixedUpdate steps, Start, Update, coroutines, LateUpdate.</summary>
        public static void Step(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.started)
                {
                    mb.started = true;
                    Messages.Send(mb, "Start");
                }
            }

            fixedAccumulator += Time.deltaTime;
            // No cap applies, so one long frame runs as many FixedUpdate steps as fit, where Unity
            // limits the time a frame can add through Time.maximumDeltaTime.
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Broadcast("FixedUpdate");
                Time.inFixedStep = false;
            }

            Broadcast("Update");
            RunCoroutines();
            Broadcast("LateUpdate");
        }

        /// <summary>Runs frames of the given length for the given seconds.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 90f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += deltaTime)
                Step(deltaTime);
        }

        public static void Quit() => Broadcast("OnApplicationQuit");

        private static List<MonoBehaviour> Behaviours() =>
            objects.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.isActiveAndEnabled)
                    Messages.Send(mb, message);
            }
        }

        /// <summary>
        /// Takes effect within this call, sending OnDisable and OnDestroy at once, while Unity's
        /// Object.Destroy waits until after the current Update loop.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
                return;
            // A Transform destroys its whole GameObject here; Unity refuses to destroy a Transform
            // and logs an error instead.
            if (obj is Transform)
                obj = ((Transform)obj).gameObject;
            if (obj is GameObject go)
            {
                foreach (Transform t in go.transform.SelfAndDescendants().Reverse())
                {
                    foreach (Component c in t.gameObject.components.ToList())
                        DestroyComponent(c);
                    t.gameObject.destroyed = true;
                }
                go.transform.parent?.children.Remove(go.transform);
                return;
            }
            if (obj is Component component)
            {
                component.gameObject?.components.Remove(component);
                DestroyComponent(component);
                return;
            }
            obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Behaviour b && b.isActiveAndEnabled)
                Messages.Send(b, "OnDisable");
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                if (mb.awoken)
                    Messages.Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            coroutines.Add(coroutine);
            // Unity runs a coroutine up to its first yield at once.
            Resume(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner))
                c.done = true;
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (!c.done && c.owner.isActiveAndEnabled)
                    Advance(c);
            }
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
        }

        /// <summary>
        /// Yielded objects other than Coroutine and IEnumerator all count as one frame, so nothing
        /// waits out a duration as Unity's WaitForSeconds does.
        /// </summary>
        private static bool Ready(Coroutine c) => c.waitingOn switch
        {
            Coroutine inner => inner.done,
            // A plain yield resumes after the next frame's Update.
            _ => Time.frameCount > c.yieldFrame,
        };

        private static void Advance(Coroutine c)
        {
            if (!Ready(c))
                return;
            Resume(c);
        }

        private static void Resume(Coroutine c)
        {
            c.waitingOn = null;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.waitingOn = top.Current;
                        c.yieldFrame = Time.frameCount;
                        return;
                }
            }
            c.done = true;
        }
    }

    public static class Time
    {
        internal static bool inFixedStep;
        private static float frameDeltaTime;

        /// <summary>
        /// Still the frame's time during FixedUpdate, unlike Unity, where Time.time returns
        /// fixedTime there.
        /// </summary>
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;
        /// <summary>
        /// Summed from the deltas passed to Step, not read from a real clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            unscaledDeltaTime = unscaledDelta;
            frameDeltaTime = unscaledDelta * timeScale;
            unscaledTime += unscaledDelta;
            time += frameDeltaTime;
        }

        internal static void Reset()
        {
            time = unscaledTime = unscaledDeltaTime = frameDeltaTime = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            frameCount = 0;
            inFixedStep = false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        private readonly string sceneName;
        private readonly int sceneHandle;

        internal Scene(string name, int handle)
        {
            sceneName = name;
            sceneHandle = handle;
        }

        public string name => sceneName;
        public int handle => sceneHandle;
        public bool IsValid() => sceneName != null;

        public GameObject[] GetRootGameObjects()
        {
            int h = sceneHandle;
            return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.transform.parent == null && g.scene.handle == h).ToArray();
        }

        public override bool Equals(object other) => other is Scene s && s.sceneHandle == sceneHandle;
        public override int GetHashCode() => sceneHandle;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static Scene activeScene = new Scene("Startup", 0);
        private static int nextHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => activeScene;

        /// <summary>Stand-in only: the host says what a scene holds by building its objects.</summary>
        public static void RegisterScene(string name, Action build) => builders[name] = build;

        /// <summary>Unloads the active scene's objects, builds the named one and raises sceneLoaded.</summary>
        public static void LoadScene(string name)
        {
            foreach (GameObject root in activeScene.GetRootGameObjects())
                Object.Destroy(root);
            // Loading happens within the call, and a name with no builder just gives an empty
            // scene, whereas Unity loads the scene at the next frame and reports an error for a
            // scene not in the build.
            activeScene = new Scene(name, nextHandle++);
            if (builders.TryGetValue(name, out Action build))
                build();
            sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            builders.Clear();
            activeScene = new Scene("Startup", 0);
        }
    }
}
