// Instantiate for the stand-in (no Unity here): a deep copy of a GameObject tree. Each component
// is built by its constructor, then its serialized fields (public or [SerializeField], of the
// kinds Unity serializes; every field for the stand-in's own components) are copied, with
// references inside the copied tree remapped to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityStandIn
{
    public static class Cloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly s_standIn = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.m_destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An Object that is neither a GameObject nor a component, such as a
                // ScriptableObject, is copied field by field and shallowly here, non-serialized
                // fields included, unlike Unity, which copies only its serialized data into a new
                // instance.
                Object copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.Renumber();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CreateTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map);
                }
            }
            Transform t = clone.transform;
            Vector3 localPos = source.transform.localPosition;
            Quaternion localRot = source.transform.localRotation;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldPositionStays && position == null)
                {
                    t.position = localPos;
                    t.rotation = localRot;
                }
            }
            else
            {
                Engine.AddRoot(clone);
            }
            if (position != null)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            if (clone.activeInHierarchy)
            {
                Engine.Activate(clone);
            }
            return map[original];
        }

        static GameObject CreateTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.m_explicitRect = source.m_explicitRect;
            map[source] = go;
            // These casts need every transform to be a RectTransform in this stub, where Unity
            // gives most objects a plain Transform; a plain Transform here would throw
            // InvalidCastException.
            RectTransform from = (RectTransform)source.transform;
            RectTransform to = (RectTransform)go.transform;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            to.anchorMin = from.anchorMin;
            to.anchorMax = from.anchorMax;
            to.pivot = from.pivot;
            to.sizeDelta = from.sizeDelta;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform) && !c.m_destroyed)
                {
                    Component copy = go.AddComponentInactive(c.GetType());
                    map[c] = copy;
                }
            }
            foreach (Transform child in from.m_children)
            {
                GameObject childCopy = CreateTree(child.gameObject, map);
                childCopy.transform.m_parent = to;
                to.m_children.Add(childCopy.transform);
            }
            go.m_isTemplate = false;
            return go;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool standIn = t.Assembly == s_standIn;
                foreach (FieldInfo f in t.GetFields(Flags))
                {
                    if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(f.FieldType))
                    {
                        var fromEvent = (UnityEngine.Events.UnityEventBase)f.GetValue(from);
                        var toEvent = (UnityEngine.Events.UnityEventBase)f.GetValue(to);
                        if (fromEvent != null && toEvent != null)
                        {
                            toEvent.m_PersistentCalls.AddRange(fromEvent.m_PersistentCalls.Select(c => ((Object)Map(c.target, map, 0), c.method, c.argument)));
                        }
                        continue;
                    }
                    if (f.IsInitOnly || f.IsLiteral || !(standIn || IsSerialized(f)) || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    f.SetValue(to, Map(f.GetValue(from), map, 0));
                }
            }
            if (from is Behaviour b)
            {
                ((Behaviour)to).m_enabled = b.m_enabled;
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsNotSerialized || f.IsStatic)
            {
                return false;
            }
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
            {
                return false;
            }
            return IsSerializableType(f.FieldType);
        }

        static bool IsSerializableType(Type t)
        {
            // Arrays of arrays and lists of lists count as serialized here, unlike Unity, which
            // serializes neither.
            if (t.IsArray)
            {
                return IsSerializableType(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsValueType && t.Assembly == s_standIn) || (t.IsSerializable && !t.IsInterface && !t.IsAbstract && !t.IsGenericType);
        }

        static object Map(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field of a serializable class type stays null in the copy, unlike Unity,
                // which deserializes it as a new instance.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        newArray.SetValue(Map(array.GetValue(i), map, depth + 1), i);
                    }
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(Map(item, map, depth + 1));
                    }
                    return newList;
            }
            Type type = value.GetType();
            // A struct comes back unchanged, so an Object reference inside it still points into
            // the original tree, unlike Unity, which remaps it to the copy.
            if (type.IsValueType || depth > 8 || type.Assembly == s_standIn || !type.IsSerializable)
            {
                return value;
            }
            object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Flags))
                {
                    f.SetValue(copy, Map(f.GetValue(value), map, depth + 1));
                }
            }
            return copy;
        }
    }
}
