// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI) and TextMeshPro (Il2CppTMPro), which can't be had
// here. Objects, components and transforms hold plain values; the host advances Time, presses keys and clicks
// GUI toggles, as the engine and the player would.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private string _name;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        internal bool Destroyed { get; private set; }

        /// <summary>A destroyed object compares equal to null, as the engine's objects do.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            // The object is marked destroyed at once, so it equals null straight away; Unity
            // defers the destruction to the end of the current frame.
            obj.Destroyed = true;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy() { }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public class ScriptableObject : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Material : Object
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes here; Unity also runs OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>Adding a RectTransform replaces the Transform, keeping its place among parent and
        /// children.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            if (component is Transform added)
            {
                Transform old = transform;
                if (old != null)
                {
                    added.position = old.position;
                    added.Replace(old);
                    _components.Remove(old);
                }
                transform = added;
            }
            _components.Add(component);
            component.Awake();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
                if (component is T found && !component.Destroyed) return found;
            return null;
        }

        public T[] GetComponents<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (Component component in _components)
                if (component is T match && !component.Destroyed) found.Add(match);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (includeInactive || activeSelf)
            {
                T own = GetComponent<T>();
                if (own != null) return own;
            }
            // Children of an inactive GameObject are still searched here, each judged by its own
            // activeSelf; in Unity, with includeInactive false, they count as inactive and are
            // skipped.
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Destroying a GameObject destroys its components and its children.</summary>
        internal override void OnDestroy()
        {
            for (int i = 0; i < transform.childCount; i++) Destroy(transform.GetChild(i).gameObject);
            foreach (Component component in _components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>Called once the component is on its GameObject, as the engine's Awake is.</summary>
        protected internal virtual void Awake() { }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent { get; private set; }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain value that does not follow the
        /// parent; in Unity the argument decides whether the world or the local position is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent._children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent._children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent._children.Add(this);
        }

        internal void Replace(Transform old)
        {
            _children.AddRange(old._children);
            foreach (Transform child in _children) child.parent = this;
            parent = old.parent;
            if (parent != null) parent._children[parent._children.IndexOf(old)] = this;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>The engine's clock, advanced by the host.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }

        public static int frameCount { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        F8 = 289,
    }

    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> Pressed = new Dictionary<KeyCode, int>();

        /// <summary>The host presses a key in the current frame.</summary>
        public static void Press(KeyCode key) { Pressed[key] = Time.frameCount; }

        public static bool GetKeyDown(KeyCode key) => Pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    /// <summary>Immediate-mode GUI: remembers what was drawn since the host last cleared Drawn, and flips a
    /// toggle that the host clicked.</summary>
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        private static readonly List<string> Clicks = new List<string>();

        /// <summary>The host clicks the toggle with this text; the next GUI.Toggle drawn with it flips.</summary>
        public static void Click(string text) { Clicks.Add(text); }

        public static void Label(Rect position, string text) { Drawn.Add(text); }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Drawn.Add(text);
            return Clicks.Remove(text) ? !value : value;
        }
    }

    public static class Resources
    {
        public static Object GetBuiltinResource(Il2CppSystem.Type type, string path)
        {
            // Each call builds a fresh object of the type, named after the path, without looking
            // anything up; Unity returns the built-in asset stored at that path.
            Object resource = (Object)Activator.CreateInstance(type.Managed);
            resource.name = path;
            return resource;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; }

        public bool raycastTarget { get; set; }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
        }

        public Graphic targetGraphic { get; set; }

        public Transition transition { get; set; }
    }

    public class Toggle : Selectable
    {
        private bool _isOn;

        public Graphic graphic { get; set; }

        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        /// <summary>Setting a new value calls the listeners, as a click does.</summary>
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public class ToggleEvent
        {
            private readonly List<System.Action<bool>> _listeners = new List<System.Action<bool>>();

            public void AddListener(System.Action<bool> listener) { _listeners.Add(listener); }

            internal void Invoke(bool value)
            {
                foreach (System.Action<bool> listener in _listeners.ToArray()) listener(value);
            }
        }
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight { get; set; }

        public float flexibleWidth { get; set; }
    }
}

namespace Il2CppTMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font { get; set; }

        public UnityEngine.Material fontSharedMaterial { get; set; }

        public string text { get; set; }

        public float fontSize { get; set; }

        public bool enableWordWrapping { get; set; }
    }
}
