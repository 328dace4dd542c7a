// Stand-in for Unity (UnityEngine): Instantiate, which Unity does natively. A copy takes only the serialized
// fields (public or [SerializeField], not [NonSerialized]; an engine component's settings all); references
// inside the copied hierarchy point at the copies; fields that are not serialized keep their initial values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject asset)
            {
                var copy = ScriptableObject.CreateInstance(asset.GetType());
                var map = new Dictionary<Object, Object>();
                CopyFields(asset, copy, map);
                copy.name = asset.name + "(Clone)";
                return (T)(Object)copy;
            }
            if (!(original is GameObject) && !(original is Component)) return (T)original.CloneAsset();

            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var objects = new Dictionary<Object, Object>();
            var root = CopyHierarchy(source, objects, parent ? parent.gameObject.sceneHandle : EngineLoop.ActiveSceneHandle);
            foreach (var pair in objects)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, objects);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (parent)
            {
                if (worldPositionStays) { t.localPosition = source.transform.position; t.localRotation = source.transform.rotation; }
                t.SetParent(parent, worldPositionStays);
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            EngineLoop.Refresh(root);
            return (T)objects[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map, int scene)
        {
            var copy = new GameObject(source.name, scene) { layer = source.layer };
            if (!source.activeSelf) copy.SetActive(false);
            map[source] = copy;
            var st = source.transform; var ct = copy.transform;
            ct.localPosition = st.localPosition; ct.localRotation = st.localRotation; ct.localScale = st.localScale;
            map[st] = ct;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                added.Attach(copy);
                copy.components.Add(added);
                if (c is Behaviour b && !b.enabled) ((Behaviour)added).EnabledSilently = false;
                map[c] = added;
            }
            foreach (var child in st.children)
            {
                var childCopy = CopyHierarchy(child.gameObject, map, scene);
                childCopy.transform.AttachChild(ct);
            }
            return copy;
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour)
                 && type != typeof(Component) && type != typeof(ScriptableObject) && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(field)) continue;
                    if (TryCopy(field.GetValue(source), field.FieldType, map, out var value)) field.SetValue(target, value);
                }
            }
        }

        /// <summary>An engine component (collider, renderer, animator) keeps its whole settable state, as Unity serializes it.</summary>
        private static bool Serialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsNotSerialized && !field.IsLiteral
            && (field.IsPublic || field.IsDefined(typeof(SerializeField), true) || field.DeclaringType.Assembly == typeof(Object).Assembly);

        private static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value is Object o && map.TryGetValue(o, out var mapped)) copy = mapped;
                return true;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.IsArray)
            {
                if (value == null) return true;
                var element = type.GetElementType();
                var source = (Array)value;
                var array = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                {
                    if (!TryCopy(source.GetValue(i), element, map, out var item)) return false;
                    array.SetValue(item, i);
                }
                copy = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (value == null) return true;
                var element = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    if (!TryCopy(item, element, map, out var itemCopy)) return false;
                    list.Add(itemCopy);
                }
                copy = list;
                return true;
            }
            if (type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract)
            {
                if (value == null) return true;
                var instance = Activator.CreateInstance(value.GetType(), true);
                CopyFields(value, instance, map);
                copy = instance;
                return true;
            }
            return false;
        }
    }
}
