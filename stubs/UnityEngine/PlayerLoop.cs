// Stand-in for Unity's player loop: sends the script messages (Awake, OnEnable, Start, Update, LateUpdate,
// OnDisable, OnDestroy), runs coroutines, carries out Destroy at the frame's end. The host steps it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6;
        /// <summary>
        /// Only these seven messages are looked up, so this loop never sends FixedUpdate or
        /// OnApplicationQuit, which Unity does send.
        /// </summary>
        private static readonly string[] names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };

        // The message methods a type declares (any access, base classes too), compiled once per type.
        internal sealed class Messages
        {
            public readonly Action<Object>[] calls = new Action<Object>[names.Length];
            public int order;
        }

        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        private static readonly List<Component> live = new List<Component>(); // scene components by (order, creation)
        private static readonly List<Component> snapshot = new List<Component>();
        private static List<Component> pendingStart = new List<Component>();
        internal static readonly List<Object> toDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, (int version, Component[] items)> byType = new Dictionary<Type, (int, Component[])>();
        private static int nextSeq, version;

        /// <summary>Stand-in only: raised after each frame (UI scheduler, input reset, scene loads).</summary>
        public static event Action FrameEnded;

        internal static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out var m)) return m;
            m = new Messages();
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.order = attr != null ? attr.order : 0;
            for (int i = 0; i < names.Length; i++)
                for (var t = type; t != null && m.calls[i] == null; t = t.BaseType)
                {
                    var mi = t.GetMethod(names[i], BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (mi == null) continue;
                    var p = Expression.Parameter(typeof(Object));
                    // The lambda discards the method's return value. A Start declared as an
                    // IEnumerator therefore only creates its iterator and runs none of its body,
                    // while Unity runs such a Start as a coroutine.
                    m.calls[i] = Expression.Lambda<Action<Object>>(Expression.Call(Expression.Convert(p, t), mi), p).Compile();
                }
            cache[type] = m;
            return m;
        }

        // Sends one message; an exception is printed as Unity's console would, and the loop goes on.
        internal static void Send(Object target, int message)
        {
            var c = target as Component;
            var call = (c != null && c.messages != null ? c.messages : For(target.GetType())).calls[message];
            if (call == null) return;
            try { call(target); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void Register(Component c)
        {
            c.messages = For(c.GetType());
            c.order = c.messages.order;
            c.seq = ++nextSeq;
            int i = live.Count;
            while (i > 0 && live[i - 1].order > c.order) i--;
            live.Insert(i, c);
            version++;
            var calls = c.messages.calls;
            if (calls[Start] != null || calls[Update] != null || calls[LateUpdate] != null) pendingStart.Add(c);
        }

        // Awake (once), then OnEnable if enabled, for a component on an object active in the hierarchy.
        internal static void Awaken(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, Awake);
            }
            if (c.enabledSelf && !c.onEnabled && !c.destroyed && c.go.activeInHierarchy)
            {
                c.onEnabled = true;
                Send(c, OnEnable);
            }
        }

        // An object's components wake by their DefaultExecutionOrder, as Unity's do.
        internal static void Activate(GameObject go)
        {
            foreach (var c in go.components.OrderBy(c => c.order).ToArray())
                if (!c.destroyed && go.activeInHierarchy) Awaken(c);
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.onEnabled)
                {
                    c.onEnabled = false;
                    Send(c, OnDisable);
                }
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        /// <summary>Stand-in only: makes a hierarchy an asset (a prefab): no messages, not in All, kept by DestroyAll.</summary>
        public static void MarkAsset(GameObject root)
        {
            root.isAsset = true;
            foreach (var c in root.components)
                if (live.Remove(c)) version++;
            foreach (var child in root.transform.children)
                MarkAsset(child.gameObject);
        }

        // Puts a hierarchy built as an asset (a fresh clone) into the scene and wakes it.
        internal static void MakeLive(GameObject root)
        {
            SetLive(root);
            if (root.activeInHierarchy) Activate(root);
        }

        private static void SetLive(GameObject go)
        {
            go.isAsset = false;
            foreach (var c in go.components) Register(c);
            foreach (var child in go.transform.children) SetLive(child.gameObject);
        }

        /// <summary>Stand-in only: one frame. Time, Start, Update, coroutines, LateUpdate, Destroys, FrameEnded.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            RunStarts();
            snapshot.Clear();
            snapshot.AddRange(live);
            RunMessage(Update);
            foreach (var co in coroutines.ToArray())
                if (!co.done && co.frame != Time.frameCount && !co.Waiting)
                {
                    if (co.owner.destroyed || !co.owner.go.activeInHierarchy) co.done = true;
                    else co.Advance();
                }
            coroutines.RemoveAll(co => co.done);
            RunMessage(LateUpdate);
            FinishDestroys();
            FrameEnded?.Invoke();
        }

        private static void RunMessage(int message)
        {
            foreach (var c in snapshot)
                if (c.started && c.messages.calls[message] != null && !c.destroyed && c.enabledSelf && c.go.activeInHierarchy)
                    Send(c, message);
        }

        // Start, in execution order, for each component active and enabled; those made meanwhile get theirs too.
        private static void RunStarts()
        {
            var waiting = new List<Component>();
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart;
                pendingStart = new List<Component>();
                batch.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.seq.CompareTo(b.seq));
                foreach (var c in batch)
                {
                    if (c.destroyed || c.started) continue;
                    if (!c.awoken || !c.enabledSelf || !c.go.activeInHierarchy || c.go.isAsset) { waiting.Add(c); continue; }
                    c.started = true;
                    Send(c, Start);
                }
            }
            pendingStart = waiting;
        }

        private static void FinishDestroys()
        {
            for (int i = 0; i < toDestroy.Count; i++) DestroyNow(toDestroy[i]);
            toDestroy.Clear();
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                if (!go.isAsset && go.activeInHierarchy) Deactivate(go);
                go.transform.parentTransform?.children.Remove(go.transform);
                go.transform.parentTransform = null;
                Destroyed(go);
            }
            else if (o is Transform)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (o is Component c)
            {
                if (c.onEnabled)
                {
                    c.onEnabled = false;
                    Send(c, OnDisable);
                }
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                c.go.components.Remove(c);
                Destroyed(c);
            }
            else
            {
                if (o is ScriptableObject)
                {
                    Send(o, OnDisable);
                    Send(o, OnDestroy);
                }
                o.destroyed = true;
            }
        }

        // OnDestroy for what was awoken, then the objects count as null.
        private static void Destroyed(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Destroyed(c);
            foreach (var child in go.transform.children.ToArray()) Destroyed(child.gameObject);
            go.destroyed = true;
        }

        private static void Destroyed(Component c)
        {
            if (c.awoken && !c.destroyed) Send(c, OnDestroy);
            c.destroyed = true;
            if (live.Remove(c)) version++;
        }

        /// <summary>Stand-in only: destroys every scene object now (OnDisable, OnDestroy), not assets; a new level begins.</summary>
        public static void DestroyAll()
        {
            var roots = new List<GameObject>();
            foreach (var c in live)
                if (c is Transform t && t.parentTransform == null) roots.Add(t.gameObject);
            foreach (var root in roots) DestroyNow(root);
            toDestroy.Clear();
            coroutines.Clear();
            pendingStart.Clear();
            Time.timeSinceLevelLoad = 0f;
        }

        /// <summary>Stand-in only: the live components of type T on objects active in the hierarchy.</summary>
        public static IEnumerable<T> All<T>()
        {
            if (!byType.TryGetValue(typeof(T), out var entry) || entry.version != version)
            {
                entry = (version, live.FindAll(c => c is T).ToArray());
                byType[typeof(T)] = entry;
            }
            foreach (var c in entry.items)
                if (!c.destroyed && c.go.activeInHierarchy) yield return (T)(object)c;
        }

        /// <summary>Stand-in only: runs the assembly's [RuntimeInitializeOnLoadMethod(when)] static methods.</summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType when)
        {
            foreach (var type in assembly.GetTypes())
                foreach (var mi in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = mi.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr == null || attr.loadType != when) continue;
                    try { mi.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }
    }
}
