// The stand-in host's frame loop: it sends the engine's messages (Awake, OnEnable, Start, Update,
// LateUpdate, OnGUI, OnDisable, OnDestroy), runs coroutines and agents, and destroys objects at
// the end of the frame. It also clones hierarchies for Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Frames
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Object> Assets = new();
        internal static readonly List<Coroutine> Routines = new();
        private static readonly List<(Object o, float at)> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal static IEnumerable<Object> Live(Type t, bool all)
        {
            if (typeof(GameObject).IsAssignableFrom(t))
                return Objects.Where(g => all ? !g.destroyed : g.Running).ToList();
            if (typeof(Component).IsAssignableFrom(t) || t.IsInterface)
                return Objects.Where(g => all ? !g.destroyed : g.Running)
                              .SelectMany(g => g.components).Where(c => !c.destroyed && t.IsInstanceOfType(c)).ToList();
            return Assets.Where(a => !a.destroyed && t.IsInstanceOfType(a)).ToList();
        }

        /// <summary>Calls a parameterless message by name, as the engine does, logging what it throws.</summary>
        internal static void Call(Component c, string method)
        {
            var m = Find(c.GetType(), method);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        /// <summary>What the plug-in's messages throw is logged, and the game goes on.</summary>
        internal static void Report(Exception e)
        {
            Console.WriteLine("[Error  : Unity Log] " + e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
        }

        /// <summary>
        /// Only parameterless methods declared below MonoBehaviour are found, and their return
        /// value is dropped. So an IEnumerator Start, which Unity would run as a coroutine, only
        /// builds its enumerator here and never runs its body.
        /// </summary>
        private static MethodInfo Find(Type t, string method)
        {
            if (Methods.TryGetValue((t, method), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && m == null; k = k.BaseType)
                m = k.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, method)] = m;
        }

        internal static void Woken(Component c)
        {
            if (c is not MonoBehaviour b || b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
            if (b.enabled_ && !b.destroyed) Call(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject g, bool on)
        {
            foreach (var c in g.GetComponentsInChildren<Component>(true).ToArray())
            {
                if (c is not MonoBehaviour b || !c.gameObject.activeInHierarchy && on) continue;
                if (on) { if (!b.awoken) Woken(b); else if (b.enabled_) Call(b, "OnEnable"); }
                else if (b.awoken && b.enabled_) Call(b, "OnDisable");
            }
        }

        private static IEnumerable<MonoBehaviour> Running() =>
            Objects.Where(g => g.Running).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        /// <summary>One frame: Start, Update, agents, coroutines, LateUpdate, OnGUI, then destruction.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            foreach (var b in Running()) if (Ready(b) && !b.started) { b.started = true; Call(b, "Start"); }
            foreach (var b in Running()) if (Ready(b) && b.started) Call(b, "Update");
            foreach (var a in Live(typeof(NavMeshAgent), false).Cast<NavMeshAgent>()) a.Tick(Time.deltaTime);
            foreach (var r in Routines.ToArray()) Advance(r);
            Routines.RemoveAll(r => r.done || r.stopped);
            foreach (var b in Running()) if (Ready(b) && b.started) Call(b, "LateUpdate");
            GUI.Frame(() => { foreach (var b in Running()) if (Ready(b)) Call(b, "OnGUI"); });
            foreach (var d in Doomed.Where(d => d.at <= Time.time).ToArray()) { Doomed.Remove(d); DestroyNow(d.o); }
        }

        private static bool Ready(MonoBehaviour b) => !b.destroyed && b.enabled_ && b.awoken && b.gameObject.Running;

        /// <summary>
        /// A routine started on an inactive object is queued and then stopped silently by Advance.
        /// Unity refuses to start it and logs an error.
        /// </summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Routines.Add(c);
            Advance(c);
            return c;
        }

        private static void Advance(Coroutine c)
        {
            if (c.done || c.stopped) return;
            if (c.owner == null || !c.owner.gameObject.Running) { c.stopped = true; return; }
            if (c.waitUntil > Time.time || c.waitFrame == Time.frameCount && c.started) return;
            if (c.waitFor != null && !c.waitFor.done && !c.waitFor.stopped) return;
            c.waitFor = null; c.started = true;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Report(e); c.stopped = true; return; }
                if (c.stopped) return;
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.waitUntil = Time.time + w.seconds; c.waitFrame = Time.frameCount; return;
                    // Counts game time here, where Unity counts unscaled real time.
                    case WaitForSecondsRealtime w: c.waitUntil = Time.time + w.seconds; c.waitFrame = Time.frameCount; return;
                    case IEnumerator inner: c.stack.Push(inner); continue;
                    case Coroutine other: c.waitFor = other; c.waitFrame = Time.frameCount; return;
                    // Any other yielded value waits exactly one frame here, including WaitUntil,
                    // WaitWhile, WaitForEndOfFrame and WaitForFixedUpdate. Unity instead waits for
                    // the condition or for that point in the frame.
                    default: c.waitFrame = Time.frameCount; return;
                }
            }
            c.done = true;
        }

        internal static void DestroyLater(Object o, float at) => Doomed.Add((o, at));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    foreach (Transform ch in g.transform) DestroyNow(ch.gameObject);
                    foreach (var c in g.components.ToArray()) Gone(c);
                    g.destroyed = true;
                    g.transform.parent_?.children.Remove(g.transform);
                    Objects.Remove(g);
                    break;
                case Transform t: DestroyNow(t.gameObject); break;
                case Component c: Gone(c); c.gameObject_?.components.Remove(c); break;
                default: o.destroyed = true; Assets.Remove(o); break;
            }
        }

        private static void Gone(Component c)
        {
            if (c is MonoBehaviour b && b.awoken)
            {
                if (b.enabled_ && c.gameObject.Running) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            c.destroyed = true;
        }
    }

    /// <summary>Object.Instantiate: a copy of the hierarchy with its components. Engine components keep every
    /// field, the game's and the plug-in's keep their serialized ones (public or [SerializeField]); references
    /// into the copied hierarchy are pointed at the copy.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>(), true);
                copy.name = original.name + "(Clone)";
                Frames.Assets.Add(copy);
                return copy;
            }
            var map = new Dictionary<object, object>();
            var root = Copy(src, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map.ToArray())
                if (kv.Key is Component c && c is not Transform) CopyFields(c, kv.Value, map, Engine(c.GetType()));
            var rt = root.transform;
            if (parent != null) { rt.parent_ = parent; parent.children.Add(rt); }
            if (pos.HasValue) rt.position = pos.Value;
            else if (parent == null) rt.localPosition = src.transform.position;
            if (rot.HasValue) rt.rotation = rot.Value;
            else if (parent == null) rt.localRotation = src.transform.rotation;
            if (root.Running) Frames.ActiveChanged(root, true);
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject Copy(GameObject g, Dictionary<object, object> map)
        {
            var n = new GameObject(g.name, true) { layer = g.layer, tag = g.tag, activeSelf_ = g.activeSelf_, hideFlags = g.hideFlags };
            map[g] = n;
            map[g.transform] = n.transform;
            n.transform.localPosition = g.transform.localPosition;
            n.transform.localRotation = g.transform.localRotation;
            n.transform.localScale = g.transform.localScale;
            foreach (var c in g.components)
            {
                if (c is Transform || c.destroyed) continue;
                var k = (Component)Activator.CreateInstance(c.GetType(), true);
                n.Attach(k);
                map[c] = k;
            }
            foreach (var ch in g.transform.children)
            {
                var cc = Copy(ch.gameObject, map);
                cc.transform.parent_ = n.transform;
                n.transform.children.Add(cc.transform);
            }
            return n;
        }

        private static bool Engine(Type t) => t.Assembly == typeof(Frames).Assembly && t.Namespace != null &&
            (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("Unity.") || t.Namespace == "TMPro");

        private static void CopyFields(object from, object to, Dictionary<object, object> map, bool all)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool every = all || Engine(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!every && !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(na.GetValue(i), map), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Remap(x, map));
                    return nl;
                // Other class instances, such as a [Serializable] class or a Dictionary, come back
                // as the same reference, so the clone shares them with the original. Unity copies
                // serializable classes by value and leaves non-serializable types at their
                // defaults.
                default: return v;
            }
        }
    }
}
