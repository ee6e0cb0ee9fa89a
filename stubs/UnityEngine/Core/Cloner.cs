// Stand-in for the game engine: Object.Instantiate (copies of objects, and of GameObjects with their children and components).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Copies as the engine does: a GameObject with its children and components; engine components keep all their state,
    /// scripts get their serialized fields (public or [SerializeField], deep for [Serializable] values, arrays and lists)
    /// while their other fields keep the values a new instance starts with. References into the copied hierarchy point
    /// to the copies.
    /// </summary>
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || !original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            EngineHost.Suspend();
            try
            {
                GameObject copy = CloneObjects(go.transform, null, map);
                copy.name = go.name + "(Clone)";
                foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                    if (pair.Key is Component source) CopyComponent(source, (Component)pair.Value, map);
                Transform t = copy.transform;
                if (position.HasValue)
                {
                    t.SetParent(parent, false);
                    t.position = position.Value;
                    t.rotation = rotation.Value;
                }
                else if (parent != null && !worldPositionStays) t.SetParent(parent, false);
                else
                {
                    t.position = go.transform.position;
                    t.rotation = go.transform.rotation;
                    t.localScale = go.transform.lossyScale;
                    if (parent != null) t.SetParent(parent, true);
                }
                return map[original];
            }
            finally { EngineHost.Resume(); }
        }

        static GameObject CloneObjects(Transform source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.gameObject.name, false) { layer = source.gameObject.layer, tag = source.gameObject.tag };
            go.activeFlag = source.gameObject.activeFlag;
            map[source.gameObject] = go;
            foreach (var c in source.gameObject.components)
            {
                if (c.isDestroyed) continue;
                var clone = EngineHost.CreateComponent(go, c.GetType());
                map[c] = clone;
                if (c is Behaviour b) ((Behaviour)clone).enabledFlag = b.enabledFlag;
                EngineHost.Sync(clone);
            }
            go.transform.CopyLocal(source);
            if (parent != null) go.transform.AttachClone(parent);
            foreach (var child in source.children) CloneObjects(child, go.transform, map);
            return go;
        }

        static void CopyComponent(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                && type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
            {
                bool engine = type.Assembly == EngineAssembly;
                foreach (var field in type.GetFields(Fields))
                {
                    if (engine) field.SetValue(target, CopyShallow(field.GetValue(source), map));
                    else if (JsonUtility.IsSerializedField(field)) field.SetValue(target, CopySerialized(field.GetValue(source), field.FieldType, map, 0));
                }
            }
        }

        static object CopyShallow(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return Remap(o, map);
                case Array array:
                    var copy = (Array)array.Clone();
                    if (typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap((Object)copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(item is Object io ? Remap(io, map) : item);
                    return newList;
                default: return value;
            }
        }

        static Object Remap(Object o, Dictionary<Object, Object> map) => o is not null && map.TryGetValue(o, out var mapped) ? mapped : o;

        static object CopySerialized(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy, except a string, which becomes empty. Unity's
            // serializer instead fills a null [Serializable] class field with a new default
            // instance, and a null array or list with an empty one.
            if (value == null)
                return type == typeof(string) ? "" : null;
            if (value is Object o) return Remap(o, map);
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || (type.IsValueType && type.Assembly == EngineAssembly)) return value;
            if (depth > 10) return null;
            if (type.IsArray)
            {
                var source = (Array)value;
                var element = type.GetElementType();
                var copy = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++) copy.SetValue(CopySerialized(source.GetValue(i), element, map, depth + 1), i);
                return copy;
            }
            if (value is IList list)
            {
                var element = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(CopySerialized(item, element, map, depth + 1));
                return copy;
            }
            // The copy keeps the value's runtime type. Unity's serializer (without
            // SerializeReference) keeps only the field's declared type, so it drops the fields of
            // a derived class.
            object result = Activator.CreateInstance(value.GetType(), true);
            for (var t = value.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(Fields))
                    if (JsonUtility.IsSerializedField(field)) field.SetValue(result, CopySerialized(field.GetValue(value), field.FieldType, map, depth + 1));
            return result;
        }

        /// <summary>A copy of an asset (mesh, material, texture...): its fields, with arrays and lists copied.</summary>
        static Object CloneAsset(Object original)
        {
            var copy = original.CloneObject();
            for (var type = copy.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(Fields))
                {
                    object value = field.GetValue(copy);
                    if (value is Array || (value is IList && value.GetType().IsGenericType)) field.SetValue(copy, CopyShallow(value, new Dictionary<Object, Object>()));
                }
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
