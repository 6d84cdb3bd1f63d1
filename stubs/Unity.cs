// Stand-in for the Unity engine (UnityEngine, SceneManagement, Events, UI, Unity.Collections):
// only the members the plugin calls. Objects, components and a transform tree live in this process;
// Object.Destroy takes them out of play at once, and EngineLoop.Frame runs one frame. Positions are
// translations only (no rotation or scale), which is all the HUD placement reads.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Compares references only; in Unity, Equals also treats a destroyed object as equal to
        /// null, as == does here.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject gameObject) gameObject.DestroyAll();
            else if (target is Transform transform) transform.gameObject.DestroyAll();
            else if (target is Component component) component.DestroyComponent();
        }

        /// <summary>Clones a component's GameObject, with its components' values, under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only a Component can be cloned here, and only its own GameObject without children,
            // with its fields copied shallowly; Unity also clones a GameObject and its whole child
            // hierarchy, remapping references inside the copy.
            Component source = original as Component;
            GameObject copy = new GameObject(source.gameObject.name + "(Clone)",
                source.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            source.transform.CopyTo(copy.transform);
            copy.transform.SetParent(parent, worldPositionStays);
            T result = null;
            foreach (Component part in source.gameObject.components)
            {
                if (part is Transform) continue;
                Component clone = (Component)part.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
                if (ReferenceEquals(part, source)) result = clone as T;
                // Awake runs here even when the source is inactive; Unity calls Awake on the clone
                // only once it is active.
                if (clone is MonoBehaviour behaviour) behaviour.Call("Awake");
            }
            copy.SetActive(source.gameObject.activeSelf);
            return result;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.All.ToArray())
                if (findObjectsInactive == FindObjectsInactive.Include || gameObject.activeInHierarchy)
                    foreach (Component part in gameObject.components)
                        if (part is T match) found.Add(match);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = Array.IndexOf(components, typeof(RectTransform)) >= 0
                ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            All.Add(this);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable to the behaviours, and Awake
        /// on first activation.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake is sent even on an inactive GameObject, and OnEnable and Start never are;
            // Unity defers Awake until the object is active and follows it with OnEnable and,
            // before the first Update, Start.
            if (component is MonoBehaviour behaviour) behaviour.Call("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match) return match;
            return default(T);
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (Component component in components.ToArray())
                if (!(component is Transform)) component.DestroyComponent();
            transform.SetParent(null, false);
            transform.destroyed = destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            // Only OnDestroy is sent; Unity sends OnDisable first to a behaviour that is enabled
            // on an active object.
            if (this is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        private Transform parentNode;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get { return parentNode; } set { SetParent(value, true); } }
        public Vector3 position { get { return parentNode != null ? parentNode.position + localPosition : localPosition; } }

        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// Ignores worldPositionStays and always keeps the local position; in Unity, true keeps the
        /// world position by adjusting the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parentNode != null) parentNode.children.Remove(this);
            parentNode = newParent;
            if (newParent != null) newParent.children.Add(this);
        }
        public void SetAsLastSibling() { SetParent(parentNode, false); }
        public Vector3 InverseTransformPoint(Vector3 point) { return point - position; }

        internal virtual void CopyTo(Transform target)
        {
            target.localPosition = localPosition; target.localScale = localScale; target.localRotation = localRotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        // Anchored to the parent's centre, which is where every stand-in HUD places its anchors.
        public Vector2 anchoredPosition
        {
            get { return localPosition; }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        /// <summary>Fills bottom-left, top-left, top-right and bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 origin = position - new Vector3(pivot.x * sizeDelta.x, pivot.y * sizeDelta.y, 0f);
            corners[0] = origin;
            corners[1] = origin + new Vector3(0f, sizeDelta.y, 0f);
            corners[2] = origin + new Vector3(sizeDelta.x, sizeDelta.y, 0f);
            corners[3] = origin + new Vector3(sizeDelta.x, 0f, 0f);
        }

        internal override void CopyTo(Transform target)
        {
            base.CopyTo(target);
            RectTransform rect = (RectTransform)target;
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = pivot; rect.sizeDelta = sizeDelta;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return !destroyed && enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs a Unity message (Awake, Update, ...) declared on this behaviour's class or its bases.</summary>
        internal void Call(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform node = transform.parent; node != null; node = node.parent)
                    if (node.gameObject.GetComponent<Canvas>() is Canvas canvas) root = canvas;
                return root;
            }
        }
    }

    /// <summary>The engine's player loop: one call is one frame.</summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Advances Time.unscaledTime, then calls Update, LateUpdate and OnGUI on every live behaviour
        /// whose GameObject is active.
        /// </summary>
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            Send("Update");
            Send("LateUpdate");
            GUI.Boxes.Clear(); GUI.Labels.Clear();
            // OnGUI runs once a frame here; Unity calls it at least twice a frame, for the layout
            // and repaint events.
            Send("OnGUI");
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
                if (behaviour.isActiveAndEnabled) behaviour.Call(message);
        }

        /// <summary>Destroys every object, as quitting the game does.</summary>
        public static void Quit()
        {
            foreach (GameObject gameObject in GameObject.All.ToArray())
                if (gameObject.transform.parent == null) Object.Destroy(gameObject);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Immediate-mode GUI: records what is drawn in the current frame's OnGUI.</summary>
    public static class GUI
    {
        public static readonly List<Rect> Boxes = new List<Rect>();
        public static readonly List<string> Labels = new List<string>();
        /// <summary>
        /// Records only the rectangle and drops the content; Unity draws the box.
        /// </summary>
        public static void Box(Rect position, GUIContent content) { Boxes.Add(position); }
        public static void Label(Rect position, string text) { Labels.Add(text); }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }
}

namespace UnityEngine.UI
{
    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            // Raises sceneLoaded at once and keeps every object; Unity loads the scene later and,
            // in Single mode, first destroys the objects of the scenes it unloads.
            if (sceneLoaded != null) sceneLoaded(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { None, Temp, Persistent }
}
