// Stand-in for Unity's Component, Behaviour, MonoBehaviour (with coroutines) and ScriptableObject.
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go = GameObject.attaching;
        // Lifecycle as the player loop sees it: Awake run, OnEnable run (and not undone), Start run.
        internal bool awoken, onEnabled, started;
        internal int seq, order;
        internal PlayerLoop.Messages messages;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;

        internal virtual bool enabledSelf => true;

        /// <summary>
        /// A tag that is not defined just compares unequal here, with no error, whereas Unity
        /// reports an undefined tag as an error.
        /// </summary>
        public bool CompareTag(string tag) => go.tag == tag;
        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;

        internal override bool enabledSelf => enabledField;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (go == null || go.isAsset || !awoken) return;
                if (value && !onEnabled && go.activeInHierarchy)
                {
                    onEnabled = true;
                    PlayerLoop.Send(this, PlayerLoop.OnEnable);
                }
                else if (!value && onEnabled)
                {
                    onEnabled = false;
                    PlayerLoop.Send(this, PlayerLoop.OnDisable);
                }
            }
        }

        public bool isActiveAndEnabled => enabledField && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine to its first yield now; the player loop resumes it after each Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            PlayerLoop.coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in PlayerLoop.coroutines)
                if (co.owner == this) co.done = true;
        }
    }

    public class YieldInstruction { }

    // A running routine: a stack of nested IEnumerators; may wait on another Coroutine.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
        internal bool done;
        internal int frame;
        private Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Waiting => waitFor != null && !waitFor.done;

        internal void Advance()
        {
            frame = Time.frameCount;
            waitFor = null;
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                try
                {
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waitFor = top.Current as Coroutine;
                return;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => Create(type, null);

        // Makes the instance, lets `fill` set its fields, then sends Awake and OnEnable (as Unity after loading).
        internal static ScriptableObject Create(Type type, Action<ScriptableObject> fill)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            fill?.Invoke(so);
            PlayerLoop.Send(so, PlayerLoop.Awake);
            PlayerLoop.Send(so, PlayerLoop.OnEnable);
            return so;
        }
    }
}
