// Stand-in for the Unity engine (no renderer): objects register themselves so that the Find calls
// see the active ones, GameObjects hold components and children, and Time, Input, Screen and the
// scene are set by the host. GUI records what a frame draws, so the host can print it.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold }
    public enum HideFlags { None, DontUnloadUnusedAsset = 32 }
    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }
    public enum TextureFormat { RGBA32, RGBAFloat }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"({x:0},{y:0} {width:0}x{height:0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct LayerMask { public int value; }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static float InverseLerp(float a, float b, float v) => a != b ? Math.Clamp((v - a) / (b - a), 0f, 1f) : 0f;
    }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Input
    {
        /// <summary>The keys that went down this frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> Pressed = new();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public static class Screen { public static int width { get; set; } = 1920; }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static AnisotropicFiltering anisotropicFiltering { get; set; }
    }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> All = new();
        protected Object() => All.Add(this);
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;
        internal static GameObject Owner(Object o) => o as GameObject ?? (o as Component)?.gameObject;

        /// <summary>Keeps the object when the host loads another scene.</summary>
        public static void DontDestroyOnLoad(Object o) { if (Owner(o) is GameObject go) go.Kept = true; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
            => All.OfType<T>().Where(o => Owner(o) is not { activeInHierarchy: false }).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        internal bool Kept;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // No Awake or OnEnable runs here, unlike Unity's AddComponent.
            var c = new T { gameObject = this, name = name };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Inactive children are searched here too, whereas Unity's GetComponentsInChildren without
        /// includeInactive skips them.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : Component
            => _components.OfType<T>().Concat(transform.Children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }
        public void SetParent(Transform p) { parent?.Children.Remove(this); parent = p; p?.Children.Add(this); }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public sealed class LODGroup : Component { public float size { get; set; } = 1f; }

    /// <summary>
    /// Camera.main here ignores tags and the enabled flag; Unity gives the first enabled camera
    /// tagged MainCamera.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>The first active camera; the host makes only the main one.</summary>
        public static Camera main => FindObjectOfType<Camera>();
    }

    public sealed class Texture2D : Object
    {
        private byte[] _data;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.format = format;
            // mipChain is ignored, so the raw data holds only the top level; Unity appends mip
            // levels when mipChain is true.
            _data = new byte[width * height * (format == TextureFormat.RGBAFloat ? 16 : 4)];
        }
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false);
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;
        public Il2CppStructArray<byte> GetRawTextureData() => new((byte[])_data.Clone());
        public void LoadRawTextureData(Il2CppStructArray<byte> data) => _data = (byte[])data.Items.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => isReadable &= !makeNoLongerReadable;
    }

    public sealed class GUIStyleState { public Color textColor { get; set; } }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; } = new();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
    }

    public static class GUI
    {
        /// <summary>What this frame drew, a line a call; the host clears it before OnGUI.</summary>
        public static readonly List<string> Drawn = new();
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture2D image) => Drawn.Add($"box {position} {color}");
        public static void Label(Rect position, string text, GUIStyle style)
            => Drawn.Add($"\"{text}\" {position} {style.normal.textColor} size {style.fontSize} {style.fontStyle}");
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name { get; internal set; } }

    public static class SceneManager
    {
        private static Scene _active;
        public static Scene GetActiveScene() => _active;

        /// <summary>Makes the named scene active; objects not kept with DontDestroyOnLoad are gone.</summary>
        public static void LoadScene(string name)
        {
            // Removed objects stay usable references here, whereas Unity destroys them so they
            // compare equal to null; the switch is also immediate, while Unity completes it in the
            // next frame.
            Object.All.RemoveAll(o => Object.Owner(o) is { Kept: false });
            _active = new Scene { name = name };
        }
    }
}
