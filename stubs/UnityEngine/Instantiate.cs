// Stand-in for Object.Instantiate: clones a hierarchy with its components and their serialized fields,
// pointing references inside the hierarchy at the clone's own objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        // worldPositionStays: the clone keeps the original's world position and rotation; else its local ones.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = Source(original);
            bool keep = worldPositionStays && source != null;
            return Clone(original, parent, keep ? source.transform.position : default(Vector3), keep ? source.transform.rotation : default(Quaternion), keep);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Clone(original, parent, position, rotation, true);

        private static GameObject Source(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return original is Component c ? c.gameObject : original as GameObject;
        }

        private static T Clone<T>(T original, Transform parent, Vector3 position, Quaternion rotation, bool placed) where T : Object
        {
            var source = Source(original);
            var map = new Dictionary<Object, Object>();
            if (source == null)
            {
                // A ScriptableObject or other asset: a copy of its fields.
                var type = original.GetType();
                Object copy = original is ScriptableObject
                    ? ScriptableObject.Create(type, so => CopyFields(original, so, map, 0))
                    : (Object)New(type);
                if (!(copy is ScriptableObject)) CopyFields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component && !(pair.Key is Transform))
                    CopyFields(pair.Key, pair.Value, map, 0);
            root.transform.SetParent(parent, false);
            if (placed) root.transform.SetPositionAndRotation(position, rotation);
            if (parent == null || !parent.gameObject.isAsset) PlayerLoop.MakeLive(root);
            return (T)map[original];
        }

        // The copy is built as an asset (no messages) until the whole of it is there.
        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, tag = source.tag };
            go.SetActiveQuietly(source.activeSelf);
            var from = source.transform;
            go.transform.SetLocalPositionAndRotation(from.localPosition, from.localRotation);
            go.transform.localScale = from.localScale;
            map[source] = go;
            map[from] = go.transform;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var copy = go.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                map[c] = copy;
            }
            foreach (var child in from.children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly object Skip = new object();

        // Unity's serialized fields: public or [SerializeField], not [NonSerialized], static or readonly.
        // The stand-in's own types keep their state in private fields: all of those count.
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                bool standIn = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (standIn || f.IsPublic || f.IsDefined(typeof(SerializeField))))
                        list.Add(f);
            }
            return fieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(from.GetType()))
            {
                var value = Copy(f.GetValue(from), f.FieldType, map, depth);
                if (value != Skip) f.SetValue(to, value);
            }
        }

        // A serialized value's copy; Skip for what Unity does not serialize (the clone keeps its own default).
        private static object Copy(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (depth > 10) return Skip;
            if (typeof(Object).IsAssignableFrom(type))
                return value is Object o && map.TryGetValue(o, out var mine) ? mine : value;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return value;
            // Unity does not serialize multidimensional arrays, so its clone keeps the field's
            // default; this stub instead gives the clone a shallow copy of the original's array,
            // with the same elements.
            if (type.IsArray && type.GetArrayRank() > 1) return ((Array)value)?.Clone();
            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            if ((type.IsArray && type.GetArrayRank() == 1) || list)
            {
                var elementType = list ? type.GetGenericArguments()[0] : type.GetElementType();
                if (value == null) return null;
                var items = (IList)value;
                var copy = list ? (IList)Activator.CreateInstance(type, items.Count) : Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++)
                {
                    var item = Copy(items[i], elementType, map, depth + 1);
                    if (item == Skip) return Skip;
                    if (list) copy.Add(item); else copy[i] = item;
                }
                return copy;
            }
            if (type.Assembly == typeof(Object).Assembly && type.IsValueType) return value;
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.IsAbstract || (type.Namespace ?? "").StartsWith("System")) return Skip;
            // Here a null instance of a serializable class stays null in the clone; Unity's
            // serializer does not keep null for such a field and gives the clone a new instance
            // with default values.
            if (value == null) return null;
            var result = type.IsValueType ? value : New(type);
            CopyFields(value, result, map, depth + 1);
            return result;
        }

        private static object New(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
    }
}
