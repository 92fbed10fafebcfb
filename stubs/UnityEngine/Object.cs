// Stand-in for UnityEngine.Object: name, identity, Unity's `==` against destroyed objects, Destroy (deferred to the frame's end).
namespace UnityEngine
{
    public partial class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string ownName = "";
        internal bool destroyed, destroyQueued;

        // A component's name is its GameObject's.
        public string name
        {
            get { var c = this as Component; return c != null && c.go != null ? c.go.name : ownName; }
            set { var c = this as Component; if (c != null && c.go != null) c.go.name = value; else ownName = value; }
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => (other == null || other is Object) && Same(this, other as Object);

        public override int GetHashCode() => id;

        // A destroyed object equals null, as in Unity.
        private static bool Same(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull && yNull) return true;
            if (yNull) return x.destroyed;
            if (xNull) return y.destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator ==(Object x, Object y) => Same(x, y);

        public static bool operator !=(Object x, Object y) => !Same(x, y);

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyQueued) return;
            obj.destroyQueued = true;
            PlayerLoop.toDestroy.Add(obj);
        }
    }
}
