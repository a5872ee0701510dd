// Stand-in for the Unity engine: Instantiate. Clones a whole hierarchy, copies each component's
// serialized fields (public or [SerializeField], [Serializable] classes deep-copied) and points
// references to objects inside the cloned hierarchy at their clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject sourceRoot = original is Component component ? component.gameObject : original as GameObject;
            // Unity's Instantiate also clones other Objects, such as ScriptableObjects; this stub
            // throws for anything that is not a GameObject or a Component.
            if (sourceRoot == null)
                throw new ArgumentException("Only GameObjects and Components can be instantiated here.");

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject cloneRoot = CreateShells(sourceRoot, map);
            cloneRoot.name = sourceRoot.name + "(Clone)";

            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source)
                    CopyFields(source, pair.Value, source.GetType(), map);
            }

            bool active = sourceRoot.activeSelf;
            cloneRoot.SetActiveSilently(false);
            if (parent != null)
            {
                cloneRoot.transform.SetParent(parent, false);
            }
            else
            {
                cloneRoot.transform.position = sourceRoot.transform.position;
                cloneRoot.transform.rotation = sourceRoot.transform.rotation;
            }

            cloneRoot.SetActive(active);
            return map[original];
        }

        private static GameObject CreateShells(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name);
            clone.SetActiveSilently(source.activeSelf);
            map[source] = clone;
            if (source.transform is RectTransform)
                RectTransform.ReplaceTransform(clone);
            map[source.transform] = clone.transform;

            for (int i = 1; i < source.components.Count; i++)
            {
                Component original = source.components[i];
                Component copy = (Component)Activator.CreateInstance(original.GetType(), true);
                copy.gameObjectRef = clone;
                clone.components.Add(copy);
                map[original] = copy;
            }

            foreach (Transform child in source.transform.children)
            {
                GameObject childClone = CreateShells(child.gameObject, map);
                childClone.transform.parentRef = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }

            return clone;
        }

        private static bool IsSerialized(FieldInfo field) =>
            !field.IsStatic && !field.IsInitOnly && !field.IsLiteral && !field.IsDefined(typeof(NonSerializedAttribute), false) &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) &&
            !typeof(Delegate).IsAssignableFrom(field.FieldType);

        private static void CopyFields(object source, object target, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(field))
                        continue;
                    if (TryCopyValue(field.GetValue(source), field.FieldType, map, out object value))
                        field.SetValue(target, value);
                }
            }
        }

        private static bool TryCopyValue(object value, Type declared, Dictionary<Object, Object> map, out object copy)
        {
            copy = null;
            // A null field stays null in the clone. Unity's serializer has no null for
            // [Serializable] class fields, arrays or lists, so Unity gives the clone new empty
            // ones.
            if (value == null)
                return !declared.IsValueType;
            if (value is Object unityObject)
            {
                copy = map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
                return true;
            }

            Type type = value.GetType();
            // Every struct is copied here, even one without [Serializable]. Unity copies only
            // marked or built-in structs.
            if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType)
            {
                copy = value;
                return true;
            }

            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                Array result = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (TryCopyValue(array.GetValue(i), elementType, map, out object element))
                        result.SetValue(element, i);
                }

                copy = result;
                return true;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type elementType = type.GetGenericArguments()[0];
                IList result = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    TryCopyValue(item, elementType, map, out object element);
                    result.Add(element);
                }

                copy = result;
                return true;
            }

            // Nesting has no depth limit here. Unity stops serializing nested [Serializable]
            // classes at a depth of ten, but here a reference cycle recurses until the stack
            // overflows.
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                object result = Activator.CreateInstance(type, true);
                CopyFields(value, result, type, map);
                copy = result;
                return true;
            }

            return false;
        }
    }
}
