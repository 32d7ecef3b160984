// Stand-in for the Unity engine's object model: Object with Unity's destroyed-equals-null semantics,
// GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId;
        internal bool destroyed;

        public Object()
        {
            instanceId = NextId();
            Engine.Register(this);
        }

        private static int NextId() => nextInstanceId++;

        private string ownName = string.Empty;

        /// <summary>A component goes by its GameObject's name, as in Unity.</summary>
        public string name
        {
            get => this is Component component && component.gameObject != null ? component.gameObject.name : ownName;
            set
            {
                if (this is Component component && component.gameObject != null)
                    component.gameObject.name = value;
                else
                    ownName = value;
            }
        }

        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public override bool Equals(object other)
        {
            if (other == null)
                return destroyed;
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => instanceId;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => Engine.Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.scene = Engine.DontDestroyScene;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Cloner.Clone(original, parent, instantiateInWorldSpace);

        /// <summary>Components on active GameObjects (and active GameObjects themselves).</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.LiveObjects().OfType<T>().Where(o => Engine.IsActive(o)).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.LiveObjects().OfType<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.LiveObjects().Where(type.IsInstanceOfType).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            // The stub names a new instance after its type, whereas Unity leaves a freshly created
            // ScriptableObject with an empty name.
            instance.name = type.Name;
            Messages.Send(instance, "Awake");
            Messages.Send(instance, "OnEnable");
            return instance;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy)
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int yieldFrame;
        internal bool done;
    }

    public class YieldInstruction
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            var transform = (Transform)Activator.CreateInstance(transformType);
            transform.gameObject = this;
            transform.name = name;
            this.components.Add(transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene { get; internal set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
                return;
            List<Behaviour> before = BehavioursBelow().Where(b => b.isActiveAndEnabled).ToList();
            activeSelfValue = value;
            if (value)
            {
                foreach (Behaviour b in BehavioursBelow())
                {
                    if (b.gameObject.activeInHierarchy)
                        Messages.Awake(b);
                    if (b.isActiveAndEnabled && !before.Contains(b))
                        Messages.Send(b, "OnEnable");
                }
            }
            else
            {
                foreach (Behaviour b in before)
                {
                    if (!b.isActiveAndEnabled)
                    {
                        Messages.Send(b, "OnDisable");
                        if (b is MonoBehaviour mb)
                            Engine.StopCoroutines(mb);
                    }
                }
            }
        }

        private IEnumerable<Behaviour> BehavioursBelow() =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.components.OfType<Behaviour>()).ToList();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
                return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (activeInHierarchy)
            {
                Messages.Awake(component);
                if (component is Behaviour b && b.enabled)
                    Messages.Send(b, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>())
                .ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        /// <summary>
        /// Only a whole-name match is found here, whereas Unity treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Engine.LiveObjects().OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard") ?? Shader.Create("Standard", "_Color", "_MainTex"));
            // Unity gives Capsule and Cylinder a CapsuleCollider and Plane and Quad a
            // MeshCollider, whereas this stub gives every shape except Sphere a BoxCollider, flat
            // for Quad. No mesh is assigned to the MeshFilter.
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Quad:
                    renderer.localBounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    /// <summary>Calls Unity's message methods (Awake, Update, ...) by name, as the engine does.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null)
                    break;
            }
            cache[(type, message)] = found;
            return found;
        }

        public static void Send(Object target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null || target.destroyed)
                return;
            try
            {
                object result = method.Invoke(target, null);
                // Any message that returns an IEnumerator is started as a coroutine here, whereas
                // Unity does this for Start but cannot run Awake as a coroutine.
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                    mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        public static void Awake(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                if (mb.awoken)
                    return;
                mb.awoken = true;
            }
            else if (!(component is Behaviour))
                return;
            Send(component, "Awake");
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception)
        {
            // Unlike Unity's Debug, the stub also keeps each logged exception in
            // Engine.LoggedExceptions, as well as writing it to the error stream.
            Engine.LoggedExceptions.Add(exception);
            Console.Error.WriteLine(exception);
        }
    }
}
