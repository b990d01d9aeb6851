/*
 * Stand-in for the Unity engine: a plain replacement holding only the members the add-on calls,
 * plus what a host needs to drive it (StandIn.Engine runs frames, StandIn.Gui clicks and reads
 * the IMGUI). It renders nothing and plays no sound: objects keep their state for a host to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public string name { get; set; }

        public int GetInstanceID() => id;

        /// <summary>Runs at once, not at the end of the frame; a destroyed object equals null.</summary>
        public static void Destroy(Object target)
        {
            if (!ReferenceEquals(target, null) && !target.destroyed) target.OnDestroyed();
        }

        internal virtual void OnDestroyed() { destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null)) return b.destroyed;
            return ReferenceEquals(b, null) && a.destroyed;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The component gets a copy of the object's name at this point. In Unity a component's
            // name is its GameObject's name, so renaming one renames the other.
            component.name = name;
            components.Add(component);
            // Awake and OnEnable are not called here, unlike Unity, which calls them as the
            // component is added; a behaviour's first callback is Start, in the next Engine.Frame.
            if (component is MonoBehaviour behaviour) Engine.behaviours.Add(behaviour);
            return component;
        }

        /// <summary>Host: the components of this object and of all objects below it.</summary>
        public T[] GetComponentsInChildren<T>() where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) Destroy(component);
            transform.SetParent(null, false);
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Engine.behaviours.Remove(this);
            Engine.Call(this, "OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain stored value that parents never
        /// change, unlike Unity, where a child's world position follows its parent.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum FontStyle { Normal, Bold }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static float Abs(float value) => Math.Abs(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Pow(float value, float power) => (float)Math.Pow(value, power);
        public static float Round(float value) => (float)Math.Round(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();
        /// <summary>
        /// max itself is never returned, since NextDouble stays below 1, while Unity's float Range
        /// can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Write("[LOG] " + message);
        public static void LogWarning(object message) => Engine.Write("[WRN] " + message);
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public sealed class Camera : Component
    {
        public static Camera main { get; set; }
    }

    public sealed class AnimationState
    {
        public float normalizedTime;
        public float speed = 1f;
        public bool enabled;
    }

    public sealed class Animation : Component
    {
        private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        private readonly HashSet<string> playing = new HashSet<string>();

        public AnimationState this[string name] => name != null && states.TryGetValue(name, out AnimationState state) ? state : null;
        /// <summary>
        /// A clip counts as playing from Play until Stop, and its normalizedTime never moves on its
        /// own; the host sets it. Unity advances the time while a clip plays and stops a clip that
        /// does not loop at its end.
        /// </summary>
        public bool IsPlaying(string name) => playing.Contains(name);

        /// <summary>Host: gives the model a clip of this name.</summary>
        public AnimationState AddClip(string name) => states[name] = new AnimationState();

        /// <summary>Host: the clip plays (and its state is enabled) until Stop.</summary>
        public void Play(string name) { playing.Add(name); this[name].enabled = true; }
        public void Stop(string name) { playing.Remove(name); this[name].enabled = false; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public static class AudioSettings
    {
        public static double dspTime { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; }
        public float dopplerLevel { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public float spatialBlend { get; set; }
        /// <summary>Host: whether the source plays, and whether it is held by Pause.</summary>
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        /// <summary>
        /// The time argument is ignored and the source plays at once. isPlaying then stays true
        /// until Stop, even for a clip that does not loop, whereas Unity starts at the given
        /// dspTime and stops a non-looping clip at its end.
        /// </summary>
        public void PlayScheduled(double time) { isPlaying = true; isPaused = false; }
        public void Pause() => isPaused = isPlaying;
        public void UnPause() => isPaused = false;
        public void Stop() { isPlaying = false; isPaused = false; }
    }

    public sealed class AudioLowPassFilter : Component
    {
        public float cutoffFrequency { get; set; }
        public float lowpassResonanceQ { get; set; }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The size, format and mipChain are ignored and no pixels are stored, and SetPixel and
        /// Apply do nothing, unlike Unity, where they change the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only fontSize, fontStyle and padding; the state objects, such as normal and
        /// active, stay new and empty, whereas Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; padding = other.padding; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onFocused { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState onActive { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool Button(Rect position, string text, GUIStyle style) => Gui.Button(text);
        public static void DragWindow(Rect position) { }
    }

    /// <summary>
    /// Draws nothing: each control returns what it was given unless StandIn.Gui asked for a click
    /// or a slider move, and adds its text to StandIn.Gui.Lines (one line per horizontal row).
    /// </summary>
    public static class GUILayout
    {
        /// <summary>
        /// The style and the content's size are ignored and screenRect comes back unchanged, so the
        /// window never moves or resizes, unlike Unity, where the returned rectangle follows layout
        /// and dragging.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Gui.Add("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Gui.row = new List<string>();

        public static void EndHorizontal()
        {
            List<string> row = Gui.row;
            Gui.row = null;
            if (row.Count > 0) Gui.Add(string.Join(" | ", row));
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => Gui.Add(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Gui.Toggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Toggle(value, text);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float result = value;
            if (GUI.enabled && Gui.row != null && Gui.row.Count > 0 && Gui.slides.TryGetValue(Gui.row[0], out float wanted))
            {
                Gui.slides.Remove(Gui.row[0]);
                result = Mathf.Clamp(wanted, leftValue, rightValue);
                if (result != value) GUI.changed = true;
            }
            Gui.Add("<" + result.ToString("0.###", CultureInfo.InvariantCulture) + ">");
            return result;
        }
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>
    /// Host side of the engine stand-in: the scene's objects and behaviours, the game log, and a
    /// frame as the engine runs it (Start once, then LateUpdate, then OnGUI).
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Type> addons = new List<Type>();

        /// <summary>Every line written through Debug, oldest first; a host may read and clear it.</summary>
        public static readonly List<string> Log = new List<string>();
        public static event Action<string> Logged;

        internal static void Write(string line)
        {
            Log.Add(line);
            Logged?.Invoke(line);
        }

        internal static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);

        /// <summary>
        /// No Update, Awake or OnEnable is called, and OnGUI runs once per frame, whereas Unity
        /// calls Update before LateUpdate and calls OnGUI at least twice a frame, for layout and
        /// for repaint. Start runs in the first frame that finds the behaviour.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            AudioSettings.dspTime += deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (!behaviour.destroyed && started.Add(behaviour)) Call(behaviour, "Start");
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (!behaviour.destroyed) Call(behaviour, "LateUpdate");
            Gui.Lines.Clear();
            Gui.counts.Clear();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                if (!behaviour.destroyed) Call(behaviour, "OnGUI");
            Gui.clicks.Clear();
            Gui.slides.Clear();
        }

        /// <summary>Loads a plug-in: its KSPAddon classes marked Instantly are created now, the others with each scene load.</summary>
        public static void LoadPlugin(System.Reflection.Assembly plugin)
        {
            Type[] types = plugin.GetTypes().Where(type => type.IsDefined(typeof(KSPAddon), false)).ToArray();
            addons.AddRange(types);
            Create(types, KSPAddon.Startup.Instantly);
        }

        /// <summary>Loads another scene: every object of the current one is destroyed, and the scene's addons are created.</summary>
        public static List<MonoBehaviour> LoadScene(GameScenes scene)
        {
            foreach (GameObject gameObject in objects.Where(o => o.transform.parent == null).ToArray()) Object.Destroy(gameObject);
            HighLogic.LoadedScene = scene;
            return Create(addons, KSPAddon.Startup.EveryScene);
        }

        private static List<MonoBehaviour> Create(IEnumerable<Type> types, KSPAddon.Startup startup) =>
            types.Where(type => System.Reflection.CustomAttributeExtensions.GetCustomAttribute<KSPAddon>(type).startup == startup)
                .Select(type => (MonoBehaviour)new GameObject(type.Name).AddComponent(type)).ToList();
    }

    /// <summary>
    /// Host side of the IMGUI stand-in. A click or slider move asked for here applies to the next
    /// GUI pass only; Lines holds what the last pass drew.
    /// </summary>
    public static class Gui
    {
        public static readonly List<string> Lines = new List<string>();
        internal static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        internal static readonly HashSet<string> clicks = new HashSet<string>();
        internal static readonly Dictionary<string, float> slides = new Dictionary<string, float>();
        internal static List<string> row;

        /// <summary>Clicks the control with this caption; occurrence 1 is the second such control.</summary>
        public static void Click(string caption, int occurrence = 0) => clicks.Add(caption + "#" + occurrence);

        /// <summary>Moves the slider in the row whose first label is this one.</summary>
        public static void Slide(string rowLabel, float value) => slides[rowLabel] = value;

        internal static void Add(string text)
        {
            if (row != null) row.Add(text);
            else Lines.Add(text);
        }

        private static bool Clicked(string caption)
        {
            counts.TryGetValue(caption, out int seen);
            counts[caption] = seen + 1;
            return GUI.enabled && clicks.Remove(caption + "#" + seen);
        }

        internal static bool Button(string text)
        {
            Add(GUI.enabled ? "[" + text + "]" : "(" + text + ")");
            return Clicked(text);
        }

        internal static bool Toggle(bool value, string text)
        {
            if (Clicked(text)) { value = !value; GUI.changed = true; }
            Add((value ? "[x] " : "[ ] ") + text);
            return value;
        }
    }
}
