// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject), its clock, random numbers and coroutines. No engine: a plain
// frame loop in StandIn.Frames drives the messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && this == null;
        public override int GetHashCode() => _id;

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t)
        {
            if (o is null || o.destroyed) return;
            StandIn.Frames.DestroyLater(o, Time.time + t);
        }
        public static void DestroyImmediate(Object o) => StandIn.Frames.DestroyNow(o);
        /// <summary>
        /// Does nothing in this stub; Unity moves the object to a scene that is kept when other
        /// scenes load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandIn.Cloner.Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StandIn.Cloner.Clone(original, position, rotation, parent);
        /// <summary>
        /// instantiateInWorldSpace is ignored here; Unity uses it to choose whether the copy keeps
        /// its world pose or its local pose under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)StandIn.Cloner.Clone(original, null, null, parent);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object[] FindObjectsOfType(Type t) => StandIn.Frames.Live(t, false).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var s = (ScriptableObject)Activator.CreateInstance(t, true);
            StandIn.Frames.Assets.Add(s);
            return s;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf_ = true;
        /// <summary>A prefab is never in the scene: no messages, never found by FindObjectsOfType.</summary>
        internal bool prefab;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            var tr = new Transform();
            Attach(tr);
            if (register) StandIn.Frames.Objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !destroyed && !transform.root.gameObject.prefab;
        internal bool Running => InScene && activeInHierarchy;

        internal void Attach(Component c) { c.gameObject_ = this; components.Add(c); }

        public void SetActive(bool on)
        {
            if (activeSelf_ == on) return;
            bool was = activeInHierarchy;
            activeSelf_ = on;
            if (activeInHierarchy != was && InScene) StandIn.Frames.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            c.Attached();
            if (Running) StandIn.Frames.Woken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var all = new List<T>();
            Collect(transform, all, includeInactive, true);
            return all.ToArray();
        }
        private static void Collect<T>(Transform t, List<T> into, bool inactive, bool top)
        {
            if (t == null || (!inactive && !t.gameObject.activeSelf_ && !top)) return;
            into.AddRange(t.gameObject.GetComponents<T>());
            foreach (var ch in t.children.ToArray()) Collect(ch, into, inactive, false);
        }
        /// <summary>
        /// includeInactive is never read, so inactive parents are searched too; Unity skips
        /// inactive objects unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => StandIn.Frames.Objects.Where(g => g.Running && g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Unity gives a Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider; this
            // stub gives all three a BoxCollider.
            if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) g.AddComponent<CapsuleCollider>();
            else g.AddComponent<BoxCollider>();
            return g;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObject_;
        public GameObject gameObject => gameObject_;
        public Transform transform => gameObject_?.transform;
        public override string name { get => gameObject_ != null ? gameObject_.name : base.name; set { if (gameObject_ != null) gameObject_.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject_.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject_.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject_.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject_.GetComponentInParent<T>(includeInactive);
        /// <summary>Adds what the engine adds along with this component (a particle system's renderer).</summary>
        internal virtual void Attached() { }
    }

    public class Behaviour : Component
    {
        internal bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set
            {
                if (enabled_ == value) return;
                enabled_ = value;
                if (gameObject_ != null && gameObject_.Running && this is MonoBehaviour m && m.awoken)
                    StandIn.Frames.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled_ && gameObject_ != null && gameObject_.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Frames.Start(this, routine);
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal float waitUntil;
        internal int waitFrame;
        internal Coroutine waitFor;
        internal bool stopped, done, started;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> _f; public WaitUntil(Func<bool> f) { _f = f; } public override bool keepWaiting => !_f(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> _f; public WaitWhile(Func<bool> f) { _f = f; } public override bool keepWaiting => _f(); }

    public static class Time
    {
        /// <summary>Each frame advances the clock by this fixed step.</summary>
        public const float Step = 0.02f;
        public static float time { get; internal set; }
        /// <summary>
        /// Always Step times timeScale here, so every frame is equally long; Unity's deltaTime
        /// follows the real frame time.
        /// </summary>
        public static float deltaTime => Step * timeScale;
        /// <summary>
        /// Always equal to time here; in Unity unscaledTime runs apart from time whenever timeScale
        /// is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1, so every run draws the same numbers until InitState is called; Unity
        /// starts from a different seed each run.
        /// </summary>
        private static System.Random _r = new System.Random(1);
        public static void InitState(int seed) => _r = new System.Random(seed);
        public static float value => (float)_r.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : _r.Next(min, max);
        /// <summary>
        /// NextDouble stays below 1, so when max is above min the value max itself is never
        /// returned, whereas Unity's float Range can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_r.NextDouble() * (max - min);
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector2 insideUnitCircle
        {
            get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }

    public static class Resources
    {
        /// <summary>Sees prefabs and assets as well as the scene.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => StandIn.Frames.Live(typeof(T), true).Cast<T>().ToArray();
    }

    public struct LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered", "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser", "Vehicle" };
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
    }
}
