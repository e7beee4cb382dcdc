// Stand-in for the engine's Instantiate: a deep copy of a GameObject tree through the serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Copies what the engine would serialize: public fields and [SerializeField] fields of scripts (all
    // non-[NonSerialized] fields of the engine's own stand-in types), with references to objects inside the
    // cloned tree pointed at their clones, lists and arrays copied, and [Serializable] classes copied field by
    // field. Everything else starts at the new instance's defaults.
    internal static class Cloner
    {
        private const int MaxDepth = 10;

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneTree(go, parent, worldSpace, position, rotation, new Dictionary<object, object>());
                case Component c:
                    Dictionary<object, object> map = new Dictionary<object, object>();
                    CloneTree(c.gameObject, parent, worldSpace, position, rotation, map);
                    return (Object)map[c];
                default:
                    Object copy = (Object)New(original.GetType());
                    CopyFields(original, copy, new Dictionary<object, object> { [original] = copy }, 0);
                    copy.name = original.name + "(Clone)";
                    if (copy is ScriptableObject so) Engine.scriptables.Add(so);
                    return copy;
            }
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldSpace, Vector3? position,
            Quaternion? rotation, Dictionary<object, object> map)
        {
            List<(Component from, Component to)> pairs = new List<(Component, Component)>();
            GameObject clone = Build(original, map, pairs);
            clone.name = original.name + "(Clone)";
            foreach ((Component from, Component to) in pairs) CopyComponent(from, to, map);

            Transform src = original.m_transform, dst = clone.m_transform;
            Vector3 worldPos = src.position;
            Quaternion worldRot = src.rotation;
            if (parent != null) Engine.Reparent(dst, parent);
            if (position.HasValue)
            {
                dst.position = position.Value;
                dst.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent == null || worldSpace)
            {
                dst.position = worldPos;
                dst.rotation = worldRot;
            }
            clone.m_activeSelf = original.m_activeSelf;
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return clone;
        }

        // Creates the clone tree (root held inactive), with fresh components, no messages yet.
        private static GameObject Build(GameObject original, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject clone = new GameObject(original.name);
            clone.m_activeSelf = false;
            clone.layer = original.layer;
            clone.tag = original.tag;
            clone.hideFlags = original.hideFlags;
            map[original] = clone;
            Transform src = original.m_transform;
            if (src.GetType() != typeof(Transform)) clone.ReplaceTransform(src.GetType());
            Transform dst = clone.m_transform;
            dst.m_localPosition = src.m_localPosition;
            dst.m_localRotation = src.m_localRotation;
            dst.m_localScale = src.m_localScale;
            map[src] = dst;
            pairs.Add((src, dst));
            foreach (Component c in original.components)
            {
                if (c.destroyed || c is Transform) continue;
                Component copy = Engine.CreateComponent(c.GetType());
                clone.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.m_children)
            {
                if (child.destroyed) continue;
                GameObject childClone = Build(child.m_gameObject, map, pairs);
                childClone.m_activeSelf = child.m_gameObject.m_activeSelf;
                Engine.Reparent(childClone.m_transform, dst);
            }
            return clone;
        }

        private static void CopyComponent(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).m_enabled = b.m_enabled;
            CopyFields(from, to, map, 0);
        }

        // The engine's own stand-in types keep all their fields; scripts keep public and [SerializeField] ones.
        private static bool IsEngineType(Type t)
        {
            string ns = t.Namespace ?? "";
            return t.Assembly == typeof(Object).Assembly && (ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro"));
        }

        private static bool IsCoreBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);

        private static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && !IsCoreBase(t); t = t.BaseType)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!IsCopyable(f.FieldType, 0)) continue;
                    object value = f.GetValue(from);
                    if (value != null && !IsCopyable(value.GetType(), 0)) continue;
                    if (TryCopy(value, map, depth, out object copied)) f.SetValue(to, copied);
                }
            }
        }

        private static bool IsCopyable(Type t, int depth)
        {
            if (depth > 3) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t == typeof(object)) return false;
            // Arrays and lists whose elements are themselves arrays or lists pass this check up to
            // three levels deep, so such a field is copied here; Unity does not serialize nested
            // containers and would leave the field at its default in the clone.
            if (t.IsArray) return t.GetArrayRank() == 1 && IsCopyable(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsCopyable(t.GetGenericArguments()[0], depth + 1);
            if (t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !t.IsAbstract;
        }

        private static bool TryCopy(object value, Dictionary<object, object> map, int depth, out object copy)
        {
            copy = value;
            if (value == null) return true;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out object mapped)) copy = mapped;
                return true;
            }
            if (depth > MaxDepth) return false;
            if (value is Array array)
            {
                Array dst = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), map, depth + 1, out object e)) dst.SetValue(e, i);
                copy = dst;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList src = (IList)value;
                IList dst = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object item in src)
                    dst.Add(TryCopy(item, map, depth + 1, out object e) ? e : null);
                copy = dst;
                return true;
            }
            if (t.IsValueType)
            {
                if (t.Assembly == typeof(object).Assembly || t.Assembly == typeof(Object).Assembly && IsEngineType(t)) return true;
                object box = value;
                // A struct without [Serializable] from outside the runtime and engine assemblies
                // keeps the original's value here as a plain copy, and any object references
                // inside it still point at the originals; Unity does not serialize such a struct,
                // so the clone would hold the type's default.
                if (t.IsDefined(typeof(SerializableAttribute), false)) CopyFields(value, box = New(t), map, depth + 1);
                copy = box;
                return true;
            }
            object inst = New(t);
            CopyFields(value, inst, map, depth + 1);
            copy = inst;
            return true;
        }

        private static object New(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(t);
            }
        }
    }
}
