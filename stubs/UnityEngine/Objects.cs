/*
 * Stand-in for Unity's object model: objects, game objects with components and a transform
 * hierarchy, renderers, canvases, textures, fonts, the screen, time and input. Destroy acts at
 * once instead of at the end of the frame; everything else behaves as in Unity for the members here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null, as in Unity.
    /// </summary>
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroyed();
        }

        /// <summary>
        /// Scene loads are not modelled, so every object already survives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Marks components that Unity gives a RectTransform when they are added.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> liveObjects = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            liveObjects.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return active; }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        /// <summary>
        /// Adds a component and calls its Awake, as Unity does. A RectTransform, or a component that
        /// requires one, replaces the plain Transform and keeps its place in the hierarchy.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            Type type = typeof(T);
            bool wantsRect = type == typeof(RectTransform) || Attribute.IsDefined(type, typeof(RequireComponent), true);
            if (wantsRect && !(transform is RectTransform))
            {
                RectTransform rect = new RectTransform();
                rect.Attach(this);
                transform.MoveTo(rect);
                components[components.IndexOf(transform)] = rect;
                transform = rect;
            }

            if (type == typeof(RectTransform)) return transform as T;

            T component = new T();
            component.Attach(this);
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null) behaviour.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                T match = component as T;
                if (match != null) return match;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        /// <summary>
        /// Finds a live object by name. Unlike Unity it also finds inactive objects, so the host can
        /// report a hidden canvas.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in liveObjects)
            {
                if (go.name == name) return go;
            }
            return null;
        }

        /// <summary>
        /// Forgets every live object; the host calls it before it builds a new scene.
        /// </summary>
        public static void ClearScene()
        {
            liveObjects.Clear();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !go.active) return;
            foreach (Component component in go.components)
            {
                T match = component as T;
                if (match != null) found.Add(match);
            }
            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        /// <summary>
        /// Destroys the children, then calls OnDestroy on each behaviour and leaves the parent.
        /// </summary>
        internal override void OnDestroyed()
        {
            if (this == null) return;
            base.OnDestroyed();
            liveObjects.Remove(this);
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.OnDestroyed();
            }
            foreach (Component component in components)
            {
                MonoBehaviour behaviour = component as MonoBehaviour;
                if (behaviour != null) behaviour.SendMessage("OnDestroy");
                component.OnDestroyed();
            }
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (parent != null) parent.Children.Add(this);
        }

        /// <summary>
        /// Hands this transform's place in the hierarchy to its replacement.
        /// </summary>
        internal void MoveTo(Transform replacement)
        {
            foreach (Transform child in Children)
            {
                child.parent = replacement;
                replacement.Children.Add(child);
            }
            Children.Clear();
            if (parent != null)
            {
                int index = parent.Children.IndexOf(this);
                parent.Children[index] = replacement;
                replacement.parent = parent;
                parent = null;
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; }

        public Vector3 localScale { get; set; }

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
    }

    /// <summary>
    /// Unity calls a behaviour's private messages (Awake, Update, OnGUI, OnDestroy) by name;
    /// SendMessage does the same for the engine stand-in and the host.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception from a message and goes on with the next one.
                Console.WriteLine("Exception in " + GetType().Name + "." + methodName + ": " + ex.InnerException);
            }
        }
    }

    public class Renderer : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
    }

    public sealed class Camera : Behaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }

        public Camera worldCamera { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Treats the rectangle as a screen-sized overlay canvas centred on the screen, with its
        /// pivot in the middle, which is the only kind the plug-in converts into.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            localPoint = new Vector2(screenPoint.x - Screen.width * 0.5f, screenPoint.y - Screen.height * 0.5f);
            return true;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        /// <summary>
        /// Uploads to the GPU in Unity; there is no GPU here.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class Font : Object
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Returns a new engine object of the asked type named after the built-in resource.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            T resource = new T();
            resource.name = path;
            return resource;
        }
    }

    public static class Screen
    {
        private static int screenWidth = 1920;
        private static int screenHeight = 1080;

        public static int width
        {
            get { return screenWidth; }
        }

        public static int height
        {
            get { return screenHeight; }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            screenWidth = width;
            screenHeight = height;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    /// <summary>
    /// Input of the current frame, as the host example set it through EngineLoop.
    /// </summary>
    public static class Input
    {
        internal static readonly bool[] Held = new bool[3];
        internal static readonly bool[] Pressed = new bool[3];
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return button >= 0 && button < Held.Length && Held[button];
        }

        public static bool GetMouseButtonDown(int button)
        {
            return button >= 0 && button < Pressed.Length && Pressed[button];
        }
    }
}
