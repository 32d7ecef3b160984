// Stand-in for the Unity engine's Object.Instantiate: copies a GameObject hierarchy with its
// components, pointing references inside the copied hierarchy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly MethodInfo memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static Object Clone(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                // A shallow copy: reference-typed fields such as lists and arrays stay shared with
                // the original, unlike Unity, which builds the copy from the serialized data.
                var copy = (Object)memberwiseClone.Invoke(original, null);
                Engine.Register(copy);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CopyHierarchy(sourceRoot.transform, map);
            foreach (Component copy in map.Values.OfType<Component>().ToList())
                Remap(copy, map);

            Transform rootTransform = root.transform;
            Vector3 worldPosition = sourceRoot.transform.position;
            Quaternion worldRotation = sourceRoot.transform.rotation;
            rootTransform.SetParent(parent, false);
            if (instantiateInWorldSpace)
            {
                rootTransform.position = worldPosition;
                rootTransform.rotation = worldRotation;
            }

            foreach (Transform t in rootTransform.SelfAndDescendants())
            {
                if (!t.gameObject.activeInHierarchy)
                    continue;
                foreach (Component c in t.gameObject.components.ToList())
                {
                    Messages.Awake(c);
                    if (c is Behaviour b && b.enabled)
                        Messages.Send(b, "OnEnable");
                }
            }
            return map[original];
        }

        private static GameObject CopyHierarchy(Transform source, Dictionary<Object, Object> map)
        {
            GameObject sourceObject = source.gameObject;
            // Every copied object keeps its source's name, where Unity adds "(Clone)" to the name
            // of the instantiated root.
            var copy = new GameObject(sourceObject.name, source.GetType());
            copy.SetActive(sourceObject.activeSelf);
            copy.layer = sourceObject.layer;
            copy.tag = sourceObject.tag;
            map[sourceObject] = copy;
            map[source] = copy.transform;
            CopyFields(source, copy.transform, typeof(Transform));
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;

            foreach (Component component in sourceObject.components.Skip(1))
            {
                // Copies every field, private and non-serialized ones included, while Unity's
                // Instantiate carries over serialized fields only.
                var clone = (Component)memberwiseClone.Invoke(component, null);
                ResetObject(clone, component.name);
                clone.gameObject = copy;
                if (clone is MonoBehaviour mb)
                {
                    mb.awoken = false;
                    mb.started = false;
                }
                copy.components.Add(clone);
                map[component] = clone;
            }

            foreach (Transform child in source.children)
                CopyHierarchy(child, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>Gives a memberwise copy its own identity.</summary>
        private static void ResetObject(Object clone, string name)
        {
            typeof(Object).GetField("instanceId", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(clone, (int)typeof(Object).GetMethod("NextId", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
            clone.destroyed = false;
            clone.name = name;
            Engine.Register(clone);
        }

        /// <summary>Copies the fields that subclasses of Transform add (RectTransform's layout).</summary>
        private static void CopyFields(Transform source, Transform target, Type stopAt)
        {
            for (Type t = source.GetType(); t != null && t != stopAt; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, f.GetValue(source));
            }
        }

        private static void Remap(Component copy, Dictionary<Object, Object> map)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                // Arrays are skipped, so Object references inside them keep pointing at the
                // originals, whereas Unity remaps them like any other serialized reference.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    if (value is Object obj && map.TryGetValue(obj, out Object mapped))
                        f.SetValue(copy, mapped);
                    else if (value is UnityEventBase)
                        // Listeners added from code are not copied, as in Unity.
                        f.SetValue(copy, Activator.CreateInstance(value.GetType()));
                    else if (value is IList list && !(value is Array) && list.Cast<object>().Any(o => o is Object))
                    {
                        var copiedList = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                            copiedList.Add(item is Object o && map.TryGetValue(o, out Object m) ? m : item);
                        f.SetValue(copy, copiedList);
                    }
                }
            }
        }
    }
}
