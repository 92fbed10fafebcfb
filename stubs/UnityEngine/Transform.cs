// Stand-in for UnityEngine.Transform: the hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPositionField;
        private Quaternion localRotationField = Quaternion.identity;
        private Vector3 localScaleField = Vector3.one;

        protected Transform() { }

        public Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        public Quaternion localRotation { get => localRotationField; set => localRotationField = value; }
        public Vector3 localScale { get => localScaleField; set => localScaleField = value; }

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPositionField) : localPositionField;
            set => localPositionField = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotationField : localRotationField;
            set => localRotationField = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }

        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScaleField) : localScaleField;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        /// <summary>
        /// Enumerates a copy of the children taken when the loop starts, so every child is still
        /// visited if children are reparented inside the loop. Unity's enumerator reads live child
        /// indices and can skip children that move away mid-loop.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // A direct child by name, or a path of names ("Arm/Hand").
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in t.children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError("SetParent: " + p.name + " is a child of " + name);
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = p != null ? Divide(worldScale, p.lossyScale) : worldScale;
            }
            if (p != null && p.gameObject.isAsset && !gameObject.isAsset)
                PlayerLoop.MarkAsset(gameObject);
            else if (!gameObject.isAsset && wasActive != gameObject.activeInHierarchy)
            {
                if (wasActive) PlayerLoop.Deactivate(gameObject);
                else PlayerLoop.Activate(gameObject);
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPositionField = localPosition;
            localRotationField = localRotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var v = localPositionField + localRotationField * Vector3.Scale(localScaleField, position);
            return parentTransform != null ? parentTransform.TransformPoint(v) : v;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var v = parentTransform != null ? parentTransform.InverseTransformPoint(position) : position;
            return Divide(Quaternion.Inverse(localRotationField) * (v - localPositionField), localScaleField);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            var v = localRotationField * Vector3.Scale(localScaleField, vector);
            return parentTransform != null ? parentTransform.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = parentTransform != null ? parentTransform.InverseTransformVector(vector) : vector;
            return Divide(Quaternion.Inverse(localRotationField) * v, localScaleField);
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var turn = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self)
                localRotationField = localRotationField * turn;
            else
                rotation = rotation * (Quaternion.Inverse(rotation) * turn * rotation);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        private static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
    }
}
