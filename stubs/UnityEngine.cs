// Stand-in for the Unity engine (UnityEngine and its UI, rendering, event and TextMeshPro parts):
// only what the plug-in and its host call, doing the plain work in memory. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Object.Destroy takes effect at once here, including the components and children of a
    /// GameObject. Unity waits until the end of the current frame.
    /// </summary>
    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private bool destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }
        internal static T[] FindAll<T>() => Live.OfType<T>().ToArray();
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            component.Send("Awake");
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        /// <summary>Calls the named message (Awake, Update, LateUpdate...) on every component.</summary>
        public void SendMessage(string methodName) { foreach (var component in components.ToArray()) component.Send(methodName); }

        internal void Remove(Component component) => components.Remove(component);

        internal override void OnDestroyed()
        {
            foreach (var component in components.ToArray()) Destroy(component);
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Send(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        internal override void OnDestroyed()
        {
            gameObject.Remove(this);
            Send("OnDestroy");
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine through at once, nested routines included.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Yielded waits such as WaitForSecondsRealtime pass with no delay, and nothing is
            // returned. Unity resumes the routine over later frames and returns a Coroutine.
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested) StartCoroutine(nested);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored here because nothing keeps a position. Unity adjusts the
        /// local position when it is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax;
    }

    public class CanvasRenderer : Component { }
    public class Camera : Behaviour { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RRGGBB"; anything else gives false.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Unity also reads "#RGB", "#RRGGBBAA" and colour names such as "red"; all of these
            // give false here.
            if (htmlString == null || htmlString.Length != 7 || htmlString[0] != '#' ||
                !int.TryParse(htmlString.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out var rgb)) return false;
            color = new Color((rgb >> 16) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();
        public static float value => (float)generator.NextDouble();
        public static void InitState(int seed) => generator = new System.Random(seed);
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// This reads a clock that keeps running, so two reads in the same call can differ. In
        /// Unity the value holds still for the whole frame.
        /// </summary>
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Unity error] " + message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public sealed class WaitForSecondsRealtime
    {
        public readonly float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class AudioClip : Object
    {
        public readonly float length;
        public AudioClip(string name, float length) { this.name = name; this.length = length; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, float> GlobalFloats = new Dictionary<int, float>();
        public Shader(string name) { this.name = name; }
        /// <summary>
        /// This is always true here. Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => GlobalFloats[nameID] = value;
        public static float GetGlobalFloat(int nameID) => GlobalFloats.TryGetValue(nameID, out var value) ? value : 0;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public readonly Shader shader;
        public Material(Shader shader) { this.shader = shader; }

        private T Get<T>(string name, T fallback) => properties.TryGetValue(name, out var value) ? (T)value : fallback;
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureOffset(string name, Vector2 value) => properties[name + ".offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + ".offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => properties[name + ".scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + ".scale", Vector2.one);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }

        /// <summary>Takes the size from a PNG's header; refuses anything that isn't a PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity also decodes JPG data and fills in the pixels; here only width and height
            // change.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            return new Sprite { texture = texture, rect = rect };
        }
    }

    /// <summary>The placeholder bundle is a text file that lists one asset name a line.</summary>
    public class AssetBundle : Object
    {
        private string[] assetNames;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var names = Encoding.UTF8.GetString(binary).Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && line[0] != '#').ToArray();
            return names.Length == 0 ? null : new AssetBundle { assetNames = names };
        }

        /// <summary>
        /// Each call makes a new Shader named after the asset, and any other type gives null. Unity
        /// returns the object stored in the bundle.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object =>
            typeof(T) == typeof(Shader) && assetNames.Contains(name) ? (T)(Object)new Shader(name) : null;

        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public class Mesh : Object { public int subMeshCount = 1; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public uint renderingLayerMask = 1;
        public int sortingLayerID, sortingOrder;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public struct ScriptableRenderContext { }

    public sealed class RendererList
    {
        public readonly string name;
        public RendererList(string name) { this.name = name; }
    }

    /// <summary>Records what it is told to draw, in order.</summary>
    public class CommandBuffer
    {
        public readonly List<RendererList> rendererLists = new List<RendererList>();
        public readonly List<(Renderer renderer, Material material, int submeshIndex)> rendererDraws = new List<(Renderer, Material, int)>();
        public void DrawRendererList(RendererList rendererList) => rendererLists.Add(rendererList);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) => rendererDraws.Add((renderer, material, submeshIndex));
    }
}

namespace UnityEngine.Rendering.Universal
{
    public struct CameraData { public Camera camera; }
    public struct RenderingData { public CameraData cameraData; }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private Sprite overridden;
        public Sprite sprite;
        public Material material;
        public Color color = Color.white;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public bool useSpriteMesh, preserveAspect, fillCenter = true, fillClockwise = true, maskable = true, raycastTarget = true;
        public float pixelsPerUnitMultiplier = 1, fillAmount = 1;
        public int fillOrigin;

        /// <summary>The sprite shown: the override when one is set, else sprite.</summary>
        public Sprite overrideSprite { get => overridden != null ? overridden : sprite; set => overridden = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { public string text = ""; }
}
