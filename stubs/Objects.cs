/*
 * Stand-in for the Unity engine: objects, components and the built-in components the game's scripts
 * call. Only the members they use are here; Host.cs runs the frames that bring them to life.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        internal virtual bool Destroyed { get { return destroyed; } }

        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.Destroyed; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) { return Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Only a GameObject can be copied here, and passing a component fails the cast. Unity's
        /// Instantiate would clone the component's object and return the copied component.
        /// </summary>
        public static Object Instantiate(Object original) { return Host.Clone((GameObject)original); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Host.Clone((GameObject)original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object obj) { if (obj != null) Host.doomed.Add(obj); }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        // A Transform subclass among the types (RectTransform) becomes the object's transform.
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Type t = Array.Find(types, x => typeof(Transform).IsAssignableFrom(x)) ?? typeof(Transform);
            transform = (Transform)Activator.CreateInstance(t);
            transform.gameObject = this;
            components.Add(transform);
            Host.objects.Add(this);
            foreach (Type type in types)
            {
                if (type != t) Host.Attach(this, (Component)Activator.CreateInstance(type));
            }
        }

        internal GameObject(GameObject original, Transform parent)
        {
            name = original.name;
            active = original.active;
            layer = original.layer;
            foreach (Component c in original.components)
            {
                Component copy = c.Copy(this);
                components.Add(copy);
                if (copy is Transform tr) transform = tr;
            }
            transform.parentT = parent;
            transform.children = new List<Transform>();
            if (parent != null) parent.children.Add(transform);
            Host.objects.Add(this);
            foreach (Transform child in original.transform.children)
            {
                new GameObject(child.gameObject, transform);
            }
        }

        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Turning an object off sends no OnDisable here, whereas Unity calls OnDisable on the
        /// object's enabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value) Host.Wake(this);
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T found) return found;
            return null;
        }

        public Component GetComponent(Type type) { return components.Find(c => type.IsInstanceOfType(c)); }

        /// <summary>
        /// Inactive objects are searched too, while Unity's GetComponentInChildren by default
        /// returns components only from active objects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.children.Count; i++)
            {
                found = transform.children[i].gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Host.Attach(this, c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken, started;

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal override bool Destroyed { get { return destroyed || gameObject.destroyed; } }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }

        internal virtual Component Copy(GameObject owner)
        {
            Component c = (Component)MemberwiseClone();
            c.gameObject = owner;
            c.awoken = c.started = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            // Disabling sends no OnDisable here, whereas Unity calls OnDisable when an active
            // behaviour is turned off.
            set
            {
                bool wake = value && !isEnabled && awoken && gameObject.activeInHierarchy;
                isEnabled = value;
                if (wake) Host.Send(this, "OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { routine = routine, owner = this };
            Host.routines.Add(c);
            Host.Resume(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal double wakeAt;
        internal int lastFrame = -1;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        // Children follow their parent's position; rotation and scale are each object's own.
        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + localPosition; }
            set { localPosition = parentT == null ? value : value - parentT.position; }
        }

        public Transform parent { get { return parentT; } set { SetParent(value); } }

        internal void SetParent(Transform value)
        {
            Vector3 world = position;
            if (parentT != null) parentT.children.Remove(this);
            parentT = value;
            if (value != null) value.children.Add(this);
            position = world;
        }
    }

    public class RectTransform : Transform { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool isKinematic;
        public RigidbodyConstraints constraints;
    }

    public enum RigidbodyConstraints { None = 0 }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
    }

    public class Texture : Object { }

    public class Material : Object
    {
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Color GetColor(string property) { Color c; colors.TryGetValue(property, out c); return c; }
        public void SetColor(string property, Color color) { colors[property] = color; }
        public Texture GetTexture(string property) { Texture t; textures.TryGetValue(property, out t); return t; }
        public void SetTexture(string property, Texture texture) { textures[property] = texture; }
    }

    public class Renderer : Component
    {
        private Material shared;
        private bool own;

        // The first read gives the renderer its own copy; the shared asset stays as it was.
        public Material material
        {
            get
            {
                if (!own && shared != null) { shared = new Material(shared); own = true; }
                return shared;
            }
            set { sharedMaterial = value; }
        }

        public Material sharedMaterial { get { return shared; } set { shared = value; own = false; } }
    }

    public class TrailRenderer : Component
    {
        public Material material;
        public float startWidth, endWidth, time;
    }

    public class LineRenderer : Component
    {
        public Material material;
        internal Vector3[] points = new Vector3[2];
        /// <summary>
        /// These two drop their arguments, while Unity's LineRenderer stores the colours and widths
        /// it draws with.
        /// </summary>
        public void SetColors(Color start, Color end) { }
        public void SetWidth(float start, float end) { }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Camera : Behaviour
    {
        public DepthTextureMode depthTextureMode;

        /// <summary>
        /// This takes the first active object that has a Camera, whatever its tag or enabled state.
        /// Unity's Camera.main looks for an enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (GameObject go in Host.objects)
                {
                    Camera cam = go.GetComponent<Camera>();
                    if (cam != null && go.activeInHierarchy) return cam;
                }
                return null;
            }
        }
    }

    public class AudioClip : Object
    {
        public AudioClip(string name) { this.name = name; }
    }

    // Plays nothing: the host reads what was asked for.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float pitch = 1f;
        public void Play() { Host.LastSound = clip == null ? null : clip.name; Host.LastPitch = pitch; }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }

    public static class Shader
    {
        internal static Dictionary<string, float> globals = new Dictionary<string, float>();
        public static void SetGlobalFloat(string name, float value) { globals[name] = value; }
    }

    public static class Time
    {
        /// <summary>
        /// Time advances by a fixed Host.Step per frame, whereas Unity's deltaTime is the measured
        /// length of the last frame.
        /// </summary>
        public static float time { get { return Host.frame * Host.Step; } }
        public static float deltaTime { get { return Host.Step; } }
    }

    public enum KeyCode { T = 116 }

    public static class Input
    {
        internal static bool held, wasHeld;
        internal static Vector3 mouse;
        internal static List<KeyCode> keys = new List<KeyCode>();

        public static Vector3 mousePosition { get { return mouse; } }
        public static bool GetKeyDown(KeyCode key) { return keys.Contains(key); }
        /// <summary>
        /// Only button 0 is ever reported here; Unity also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && held && !wasHeld; }
        public static bool GetMouseButton(int button) { return button == 0 && held; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && !held && wasHeld; }
    }

    public static class Screen
    {
        public static int width = 1080;
        public static int height = 1920;
    }

    // Kept in memory for the run.
    public static class PlayerPrefs
    {
        internal static Dictionary<string, int> ints = new Dictionary<string, int>();
        public static int GetInt(string key) { int v; ints.TryGetValue(key, out v); return v; }
        public static void SetInt(string key, int value) { ints[key] = value; }
    }

    public static class Application
    {
        public static int targetFrameRate;
        public static void LoadLevel(int index) { Host.levelToLoad = index; }
        public static void OpenURL(string url) { Host.LastUrl = url; }
    }

    public static class LayerMask
    {
        private static List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };

        /// <summary>
        /// An unknown name is appended and its new index returned, where Unity gives -1 for a layer
        /// that is not defined.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (!layers.Contains(layerName)) layers.Add(layerName);
            return layers.IndexOf(layerName);
        }
    }

    public class HideInInspector : Attribute { }
    public class ExecuteInEditMode : Attribute { }

    public class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { }
    }
}
