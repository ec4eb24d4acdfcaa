// Stand-in for UnityEngine's core (objects, components, hierarchy, maths, time, input): only the
// members the plug-in calls. Components live on GameObjects for real; Engine (GameStubs) runs their
// Awake, Update, LateUpdate, coroutines and OnDestroy as Unity would, one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameStubs;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string _name = string.Empty;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens during this call, and OnDisable and OnDestroy run at once. Unity
        /// puts it off until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) Engine.DestroyGameObject(go);
            else if (obj is Component c && !c.m_destroyed) Engine.DestroyComponent(c);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>
        /// The rotation argument is ignored, and the copy keeps the original's rotation. Unity
        /// applies the given rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Engine.Clone(source, null);
            copy.transform.position = position;
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);

        /// <summary>
        /// worldPositionStays is ignored here, while Unity uses it to keep or reset the copy's
        /// world placement under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Engine.Clone(source, parent);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        /// <summary>
        /// Inactive objects are searched too, while Unity's FindObjectOfType skips them.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => Engine.AllComponents().OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Transform t = rect ? new RectTransform() : new Transform();
            Engine.Attach(this, t);
            Engine.AddRoot(this);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool m_prefab;
        internal void SetActiveSilently(bool value) => _activeSelf = value;

        /// <summary>
        /// Only a component's first activation runs Awake and OnEnable here. Reactivating runs no
        /// OnEnable and deactivating runs no OnDisable, as Unity would.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) Engine.AwakeTree(this);
        }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) Engine.ReplaceTransform(this, new RectTransform());
                return transform;
            }

            Component component = (Component)Activator.CreateInstance(type, true);
            Engine.Attach(this, component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        /// <summary>
        /// Each component keeps its own tag here. In Unity the tag belongs to the GameObject, and
        /// every component on it reads and writes the same one.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }

            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
        public void Invoke(string methodName, float time) => Engine.StartCoroutine(this, Engine.InvokeLater(this, methodName, time));
        /// <summary>
        /// This stops every coroutine of the owner, not only pending Invoke calls as Unity's
        /// CancelInvoke does.
        /// </summary>
        public void CancelInvoke() => Engine.StopCoroutines(this);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal bool m_done;
        internal float m_resumeAt;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 position { get; set; }
        /// <summary>
        /// localPosition is the same value as position here, whatever the parent, while in Unity it
        /// is relative to the parent.
        /// </summary>
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => m_parent == null ? localScale : new Vector3(localScale.x * m_parent.lossyScale.x, localScale.y * m_parent.lossyScale.y, 1f);
        /// <summary>
        /// This is always +z here, whatever the rotation, while Unity turns it with the transform's
        /// rotation.
        /// </summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform root => m_parent == null ? this : m_parent.root;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored and position keeps its stored value either way, while
        /// Unity recomputes the local values to hold the world placement.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            else Engine.RemoveRoot(gameObject);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            else Engine.AddRoot(gameObject);
        }

        public Transform GetChild(int index) => m_children[index];
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
        public void SetAsFirstSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(0, this); } }
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        /// <summary>
        /// Only direct children match, by exact name, while Unity's Find also takes a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string childName) => m_children.FirstOrDefault(c => c.name == childName);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public new T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.m_children.ToList()) Collect(child, includeInactive, found);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The rectangle in this transform's own frame, from the parent's size and the anchors.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = m_parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = m_parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
            Vector2 delta = sizeDelta;
            int i = (int)axis;
            delta[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = delta;
        }

        /// <summary>Corners in screen space: the parent chain's rectangles, laid out from the screen's centre.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector2 origin = ScreenOrigin();
            Rect r = rect;
            float s = lossyScale.x;
            corners[0] = new Vector3(origin.x + r.xMin * s, origin.y + r.yMin * s, 0f);
            corners[1] = new Vector3(origin.x + r.xMin * s, origin.y + r.yMax * s, 0f);
            corners[2] = new Vector3(origin.x + r.xMax * s, origin.y + r.yMax * s, 0f);
            corners[3] = new Vector3(origin.x + r.xMax * s, origin.y + r.yMin * s, 0f);
        }

        /// <summary>Screen position of this rectangle's pivot: the anchors' point for the pivot, moved by anchoredPosition.</summary>
        internal Vector2 ScreenOrigin()
        {
            if (!(m_parent is RectTransform p)) return new Vector2(Screen.width / 2f, Screen.height / 2f) + anchoredPosition;
            Rect pr = p.rect;
            Vector2 anchorPoint = new Vector2(
                Mathf.Lerp(pr.xMin, pr.xMax, anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                Mathf.Lerp(pr.yMin, pr.yMax, anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            return p.ScreenOrigin() + (anchorPoint + anchoredPosition) * p.lossyScale.x;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = (screenPoint - rect.ScreenOrigin()) / (rect.lossyScale.x == 0f ? 1f : rect.lossyScale.x);
            return true;
        }
    }

    public sealed class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }

                return top;
            }
        }

        public static void ForceUpdateCanvases() { }
    }

    public class Sprite : Object { }
    public class Font : Object { }
    public class Texture2D : Object { }
    public class Material : Object { }

    public struct AnimatorStateInfo
    {
        internal string m_tag;
        public bool IsTag(string tag) => m_tag == tag;
    }

    /// <summary>Holds the current state's tag; the owner sets it with SetState.</summary>
    public sealed class Animator : Behaviour
    {
        private string _tag = string.Empty;
        public bool isInitialized => true;
        public void SetState(string tag) => _tag = tag;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { m_tag = _tag };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => new AnimatorStateInfo { m_tag = string.Empty };
        /// <summary>
        /// Parameters are ignored here, and the state changes only through SetState. In Unity,
        /// parameters drive the state machine.
        /// </summary>
        public void SetBool(string parameter, bool value) { }
        public void SetTrigger(string parameter) { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float time => unscaledTime;
        /// <summary>
        /// This is a fixed step, so 20 calls to Engine.Frame make one second of game time. Unity
        /// measures each frame's real duration.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.05f;
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// timeScale has no effect here, while Unity scales time and deltaTime by it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
        public static string productName => "Game";
        public static string version => "0.1";
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1920 by 1080, while Unity reports the real resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live in memory only and are lost when the process ends, while Unity stores them
        /// on disk.
        /// </summary>
        internal static readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
    }

    /// <summary>Keys pressed this frame come from the program's "key" action.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> PressedThisFrame = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; internal set; } = new Vector3(960f, 540f, 0f);
        public static bool GetKeyDown(KeyCode key) => PressedThisFrame.Contains(key);
        /// <summary>
        /// GetKey reads the same set as GetKeyDown, so a key counts as held only in the frame it
        /// was pressed. Unity's GetKey stays true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => PressedThisFrame.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Unity] Warning: " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Unity] Error: " + message);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c) =>
            $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}{(int)Math.Round(c.a * 255):X2}";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// An empty array throws here through LINQ's Max, while Unity's returns 0.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
    }

    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float this[int i] { get => i == 0 ? x : y; set { if (i == 0) x = value; else y = value; } }
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public override bool Equals(object obj) => obj is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
        /// <summary>
        /// This stores the three angles as given, with w set to 1, so the result is not a real
        /// rotation. Unity converts the degrees to a unit quaternion.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { x = x, y = y, z = z, w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f, 1f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
