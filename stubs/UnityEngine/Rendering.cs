// Stand-in for the Unity engine's rendering objects: Camera, Renderer and its kinds, Material,
// Shader, textures, sprites, AssetBundle and Screen. Nothing is drawn; the state is kept for reading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, unlike Unity, which reports the real window
        /// size, so aspect and WorldToScreenPoint always work from these numbers.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye
        {
            Left,
            Right,
            Mono
        }

        // Half the distance between the eyes, for the per-eye frusta.
        private const float HalfEyeSeparation = 0.032f;

        /// <summary>
        /// The field of view is fixed at 60 degrees and has no setter here, unlike Unity, where
        /// fieldOfView can be set.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        /// <summary>A camera renders per eye while an XR display is running.</summary>
        public bool stereoEnabled
        {
            get
            {
                var displays = new List<XR.XRDisplaySubsystem>();
                SubsystemManager.GetInstances(displays);
                return displays.Any(display => display.running);
            }
        }
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main =>
            Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformDirection(position - transform.position);
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            float halfWidth = halfHeight * aspect;
            return new Vector3(
                (local.x / halfWidth * 0.5f + 0.5f) * Screen.width,
                (local.y / halfHeight * 0.5f + 0.5f) * Screen.height,
                local.z);
        }

        /// <summary>Corners of the view rectangle at distance z in camera space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
            float halfWidth = halfHeight * aspect;
            float shift = eye == MonoOrStereoscopicEye.Left ? -HalfEyeSeparation : eye == MonoOrStereoscopicEye.Right ? HalfEyeSeparation : 0f;
            float left = -halfWidth + 2f * halfWidth * viewport.x + shift;
            float right = -halfWidth + 2f * halfWidth * viewport.xMax + shift;
            float bottom = -halfHeight + 2f * halfHeight * viewport.y;
            float top = -halfHeight + 2f * halfHeight * viewport.yMax;
            outCorners[0] = new Vector3(left, bottom, z);
            outCorners[1] = new Vector3(left, top, z);
            outCorners[2] = new Vector3(right, top, z);
            outCorners[3] = new Vector3(right, bottom, z);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>();
        private static readonly string[] EngineShaders = { "Standard", "UI/Default", "Sprites/Default" };

        internal readonly HashSet<int> properties = new HashSet<int>();

        static Shader()
        {
            Engine.Resetting += () => builtIn.Clear();
        }

        /// <summary>
        /// Every shader here reports queue 2000, unlike Unity, where each shader's own queue tag
        /// sets the value.
        /// </summary>
        public int renderQueue { get; } = 2000;

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }

        /// <summary>Stand-in only: a shader of the given name declaring the given properties.</summary>
        public static Shader Create(string name, params string[] propertyNames)
        {
            var shader = new Shader { name = name };
            foreach (string property in propertyNames)
                shader.properties.Add(PropertyToID(property));
            return shader;
        }

        /// <summary>The engine's own shaders, and any other loaded shader, by name.</summary>
        public static Shader Find(string name)
        {
            Shader loaded = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
            if (loaded != null || !EngineShaders.Contains(name))
                return loaded;
            if (!builtIn.TryGetValue(name, out Shader shader) || shader == null)
            {
                // Every engine shader made here declares the same four properties, unlike Unity,
                // where each built-in shader has its own set.
                shader = Create(name, "_Color", "_MainTex", "_ZTest", "unity_GUIZTestMode");
                builtIn[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private int? queue;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            color = source.color;
            queue = source.queue;
            mainTexture = source.mainTexture;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            floats = new Dictionary<int, float>(source.floats);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// The colour is stored apart from the float table, so it can be read and set whatever the
        /// shader declares; Unity reads and writes the shader's _Color property and logs an error
        /// when the shader has none.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public int renderQueue
        {
            get => queue ?? shader?.renderQueue ?? 2000;
            set => queue = value;
        }

        public bool HasProperty(string propertyName) => HasProperty(Shader.PropertyToID(propertyName));

        public bool HasProperty(int nameID) => shader != null && shader.properties.Contains(nameID);

        /// <summary>
        /// A float that was never set reads 0 here, unlike Unity, which returns the shader's
        /// default value for the property.
        /// </summary>
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;

        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public void SetFloat(string propertyName, float value) => SetFloat(Shader.PropertyToID(propertyName), value);

        public void SetInt(string propertyName, int value) => SetFloat(propertyName, value);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float value) ? value : 0f;
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>The mesh bounds in the object's own space; a unit cube unless the host sets it.</summary>
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        /// <summary>The world-space box around the transformed local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = localBounds.center + Vector3.Scale(localBounds.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 world = transform.TransformPoint(corner);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set => shared = new[] { value };
        }

        /// <summary>
        /// There is no setter here, unlike Unity's Renderer.sharedMaterials; the only way to set
        /// materials is sharedMaterial or material, which leave a single-element array.
        /// </summary>
        public Material[] sharedMaterials => (Material[])shared.Clone();

        /// <summary>The renderer's own copy of its first material, made on first use as in Unity.</summary>
        public Material material
        {
            get
            {
                if (shared.Length == 0 || shared[0] == null)
                    return null;
                if (!ownsMaterial)
                {
                    shared[0] = new Material(shared[0]);
                    ownsMaterial = true;
                }
                return shared[0];
            }
            set
            {
                sharedMaterial = value;
                ownsMaterial = true;
            }
        }

        private bool ownsMaterial;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.floats.Clear();
            if (block != null)
            {
                foreach (KeyValuePair<int, float> entry in block.floats)
                    properties.floats[entry.Key] = entry.Value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (KeyValuePair<int, float> entry in properties.floats)
                block.floats[entry.Key] = entry.Value;
        }
    }

    public class MeshFilter : Component
    {
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }

    public struct SortingLayer
    {
        /// <summary>Layers are ordered by id here, so the value is the id itself.</summary>
        public static int GetLayerValueFromID(int id) => id;
    }

    /// <summary>
    /// A bundle file lists the names of the assets it holds, one a line; a blank file stands for a
    /// bundle that holds whatever is asked of it.
    /// </summary>
    public class AssetBundle : Object
    {
        private string[] assetNames;
        private readonly List<Object> loaded = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            string[] names = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return new AssetBundle { name = Path.GetFileName(path), assetNames = names };
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (assetNames.Length > 0 && !assetNames.Contains(name))
                return null;
            T asset = loaded.OfType<T>().FirstOrDefault(a => a.name == name);
            if (asset == null)
            {
                asset = typeof(T) == typeof(Shader) ? (T)(Object)Shader.Create(name) : (T)Activator.CreateInstance(typeof(T), true);
                asset.name = name;
                loaded.Add(asset);
            }
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in loaded)
                    Destroy(asset);
            }
            loaded.Clear();
            Destroy(this);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum CompareFunction
    {
        Disabled,
        Never,
        Less,
        Equal,
        LessEqual,
        Greater,
        NotEqual,
        GreaterEqual,
        Always
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        Transparent = 3000,
        Overlay = 4000
    }
}
