// Not Unity API: Object.Instantiate's copying (whole GameObject trees, references into the tree pointed at the copies).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly HashSet<Type> engineTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform),
            typeof(GameObject),
        };

        private static readonly MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static readonly ConcurrentDictionary<Type, bool> structCache = new ConcurrentDictionary<Type, bool>();

        private static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (parent == null) parent = null;
            switch (original)
            {
                case GameObject gameObject:
                    return CloneTree(gameObject, parent, worldPositionStays, out _);
                case Component component:
                    CloneTree(component.gameObject, parent, worldPositionStays, out Dictionary<object, object> map);
                    return (Object)map[component];
                default:
                    var clone = (Object)original.CloneMembers();
                    clone.Register();
                    clone.name = original.name + "(Clone)";
                    CopyFields(clone, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                    return clone;
            }
        }

        private static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays,
            out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var components = new List<Component>();
            GameObject root = CloneNode(original, null, map, components);
            foreach (Component component in components) CopyFields(component, map);
            root.name = original.name + "(Clone)";
            Transform transform = root.transform;
            if (parent != null)
            {
                transform.m_Parent = parent;
                parent.m_Children.Add(transform);
            }
            if (parent == null || worldPositionStays)
            {
                transform.position = original.transform.position;
                transform.rotation = original.transform.rotation;
            }
            root.RefreshTree();
            return root;
        }

        private static GameObject CloneNode(GameObject original, Transform parent, Dictionary<object, object> map,
            List<Component> components)
        {
            GameObject clone = GameObject.CreateBare(original.name);
            clone.m_ActiveSelf = original.m_ActiveSelf;
            clone.layer = original.layer;
            map[original] = clone;
            foreach (Component component in original.m_Components)
            {
                var copy = (Component)component.CloneMembers();
                copy.Register();
                copy.m_GameObject = clone;
                map[component] = copy;
                if (copy is MonoBehaviour behaviour) behaviour.ResetForClone();
                if (copy is Transform transform)
                {
                    transform.m_Children = new List<Transform>();
                    transform.m_Parent = parent;
                    parent?.m_Children.Add(transform);
                    clone.m_Transform = transform;
                }
                clone.m_Components.Add(copy);
                components.Add(copy);
            }
            foreach (Transform child in original.transform.m_Children) CloneNode(child.gameObject, clone.transform, map, components);
            return clone;
        }

        private static void CopyFields(object target, Dictionary<object, object> map)
        {
            foreach (FieldInfo field in Fields(target.GetType()))
            {
                object value = field.GetValue(target);
                object copy = CopyValue(value, map);
                if (!ReferenceEquals(value, copy)) field.SetValue(target, copy);
            }
        }

        private static FieldInfo[] Fields(Type type) =>
            fieldCache.GetOrAdd(type, key =>
            {
                var fields = new List<FieldInfo>();
                for (Type t = key; t != null && t != typeof(object) && !engineTypes.Contains(t); t = t.BaseType)
                {
                    fields.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly));
                }
                return fields.ToArray();
            });

        private static bool HoldsReferences(Type type) =>
            structCache.GetOrAdd(type, key => !key.IsPrimitive && !key.IsEnum && key.Namespace?.StartsWith("System") != true &&
                Fields(key).Any(field => !field.FieldType.IsValueType || HoldsReferences(field.FieldType)));

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                case string _:
                case Delegate _:
                    return value;
                case ValueType _:
                    if (!HoldsReferences(value.GetType())) return value;
                    object boxed = memberwiseClone.Invoke(value, null);
                    CopyFields(boxed, map);
                    return boxed;
                case Object obj:
                    return map.TryGetValue(obj, out object mapped) ? mapped : obj;
            }
            if (map.TryGetValue(value, out object done)) return done;
            Type type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                if (!type.GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map));
                return copy;
            }
            // Unity's serializer does not store dictionaries or hash sets, so Unity's Instantiate
            // leaves such fields as the new component's initializer sets them; here the entries
            // are copied, with keys and values mapped into the copied tree.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var copy = (IDictionary)Activator.CreateInstance(type, type.GetProperty("Comparer").GetValue(value));
                map[value] = copy;
                foreach (DictionaryEntry entry in (IDictionary)value) copy[CopyValue(entry.Key, map)] = CopyValue(entry.Value, map);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                object copy = Activator.CreateInstance(type, type.GetProperty("Comparer").GetValue(value));
                map[value] = copy;
                MethodInfo add = type.GetMethod("Add");
                foreach (object item in (IEnumerable)value) add.Invoke(copy, new[] { CopyValue(item, map) });
                return copy;
            }
            if (value is UnityEventBase unityEvent)
            {
                UnityEventBase copy = unityEvent.Copy();
                map[value] = copy;
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true)
            {
                object copy = memberwiseClone.Invoke(value, null);
                map[value] = copy;
                CopyFields(copy, map);
                return copy;
            }
            // Objects of classes without [Serializable], or of other classes in System namespaces,
            // stay the same reference in the original and the copy, as delegates do above. Unity's
            // Instantiate would not carry such values across.
            return value;
        }
    }
}
