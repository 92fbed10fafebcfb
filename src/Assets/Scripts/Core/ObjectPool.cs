using System.Collections.Generic;
using UnityEngine;

namespace ChainmailAndLead
{
    /// <summary>
    /// A pool of components, parented under one transform and deactivated when parked, so that
    /// firing and landing a few dozen bolts or axes a minute does not instantiate and destroy a
    /// few dozen objects a minute. The last instance parked is the first one handed out again.
    /// </summary>
    public class ObjectPool<T> where T : Component
    {
        private readonly T prefab;
        private readonly Transform parent;
        /// <summary>
        /// The largest count reserved so far. Reserve never shrinks the stack.
        /// </summary>
        private int room;

        public int Waiting => inactive.Count;

        private Stack<T> inactive = new Stack<T>();

        public ObjectPool(T prefab, Transform parent = null, int prewarm = 0)
        {
            this.prefab = prefab;
            this.parent = parent;

            for (int i = 0; i < prewarm; i++)
                Keep(Object.Instantiate(prefab, parent));
        }

        /// <summary>Adds an instance straight to the pool, at rest and already parked.</summary>
        public void Add(Vector3 position)
        {
            // The instance is placed at the position with no rotation, then parked inactive.
            Keep(Object.Instantiate(prefab, position, Quaternion.identity, parent));
        }

        private void Keep(T instance)
        {
            Release(instance);
        }

        public void Reserve(int count)
        {
            if (count <= room)
                return;

            room = count;
            var larger = new Stack<T>(count);
            // ToArray lists the top of the stack first. Pushing from the end keeps the order, so
            // the last one parked still comes out first.
            T[] parked = inactive.ToArray();
            for (int i = parked.Length - 1; i >= 0; i--)
                larger.Push(parked[i]);
            inactive = larger;
        }

        public T Get(Vector3 position, Quaternion rotation)
        {
            T instance;
            if (inactive.Count == 0)
            {
                // When the pool is empty a new instance is made. Release parks it like any other.
                instance = Object.Instantiate(prefab, position, rotation, parent);
            }
            else
            {
                instance = inactive.Pop();
                instance.transform.SetPositionAndRotation(position, rotation);
                instance.gameObject.SetActive(true);
            }

            return instance;
        }

        public void Release(T instance)
        {
            // Deactivated before it is pushed, so a parked instance is never active.
            instance.gameObject.SetActive(false);
            inactive.Push(instance);
        }
    }
}
