// Stand-in for UnityEngine.GameObject: components, active state, layer, tag; AddComponent honours [RequireComponent].
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        private bool active = true;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transform = (Transform)Attach(typeof(Transform));
            if (!asset) PlayerLoop.Register(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// The layer is stored as given here, while Unity logs an error and keeps the old layer for
        /// values outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parentTransform)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (!isAsset && was != activeInHierarchy)
            {
                if (value) PlayerLoop.Activate(this);
                else PlayerLoop.Deactivate(this);
            }
        }

        internal void SetActiveQuietly(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete Component");
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (need != null && !need.IsAbstract && GetComponent(need) == null)
                        AddComponent(need);
            var c = Attach(componentType);
            if (!isAsset)
            {
                PlayerLoop.Register(c);
                if (activeInHierarchy) PlayerLoop.Awaken(c);
            }
            return c;
        }

        [ThreadStatic] internal static GameObject attaching;

        // Makes the component; its constructor (and field initializers) already see this object.
        internal Component Attach(Type type)
        {
            attaching = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException; }
            finally { attaching = null; }
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components)
                if (c is T t) list.Add(t);
            foreach (var child in go.transform.children)
                Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>
        /// Only the overload with the flag exists here; Unity also has
        /// GetComponentInParent&lt;T&gt;() without it, which skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }
}
