// Stand-in for UnityEngine (engine core): Instantiate's copy of a hierarchy and of its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly Type eventBase = engine.GetType("UnityEngine.Events.UnityEventBase");

        public static Object Clone(Object original, Transform parent)
        {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return original.ShallowCopy();

            // Copies are made with messages held, then placed and woken.
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var outer = SceneData.Building;
            var holding = new SceneData { held = true };
            SceneData.Building = holding;
            GameObject root;
            try { root = CopyTree(srcGo.transform, null, map); }
            finally { SceneData.Building = outer; }
            root.name = srcGo.name + "(Clone)";

            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, pair.Value, c.GetType(), map);

            holding.roots.Clear();
            root.sceneData = null;
            if (parent != null) root.transform.SetParent(parent, false);
            else root.SetScene(SceneData.Target);
            Messages.Refresh(root);
            return (Object)map[original];
        }

        static GameObject CopyTree(Transform src, Transform parent, Dictionary<object, object> map)
        {
            var go = new GameObject(src.gameObject.name, src is RectTransform);
            go.SetActiveRaw(src.gameObject.activeSelf);
            go.tag = src.gameObject.tag;
            go.layer = src.gameObject.layer;
            var t = go.transform;
            map[src.gameObject] = go;
            map[src] = t;
            if (parent != null)
            {
                go.sceneData.roots.Remove(go);
                t.parentTr = parent;
                parent.children.Add(t);
            }
            t.localPosition = src.localPosition;
            t.localRotation = src.localRotation;
            t.localScale = src.localScale;
            if (src is RectTransform rs)
            {
                var rt = (RectTransform)t;
                rt.anchorMin = rs.anchorMin; rt.anchorMax = rs.anchorMax; rt.pivot = rs.pivot; rt.sizeDelta = rs.sizeDelta;
            }
            foreach (var c in src.gameObject.components)
                if (!(c is Transform)) map[c] = go.AddRaw(c.GetType());
            foreach (var child in src.children) CopyTree(child, t, map);
            return go;
        }

        // Serialized fields: public and [SerializeField]; stand-in types: all their own fields.
        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t == typeof(MonoBehaviour) ? new FieldInfo[0] : t.GetFields(Fields))
                {
                    if (f.IsInitOnly && t.Assembly != engine || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!(t.Assembly == engine || f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    if (eventBase != null && eventBase.IsAssignableFrom(f.FieldType))
                    {
                        f.SetValue(dst, Activator.CreateInstance(f.FieldType));
                        continue;
                    }
                    if (Copy(f.GetValue(src), f.FieldType, map, out var v)) f.SetValue(dst, v);
                }
        }

        // False when the value is not serialized (the field keeps its initial value).
        static bool Copy(object v, Type declared, Dictionary<object, object> map, out object result)
        {
            result = v;
            if (v == null || v is string || declared.IsPrimitive || declared.IsEnum) return true;
            if (v is Object o)
            {
                if (map.TryGetValue(o, out var copy)) result = copy;
                return true;
            }
            if (v is Delegate) return false;
            var type = v.GetType();
            if (type.IsArray)
            {
                var a = (Array)v;
                var na = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    if (Copy(a.GetValue(i), type.GetElementType(), map, out var e)) na.SetValue(e, i);
                result = na;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var el = type.GetGenericArguments()[0];
                var nl = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                    nl.Add(Copy(item, el, map, out var e) ? e : null);
                result = nl;
                return true;
            }
            var serializable = type.IsDefined(typeof(SerializableAttribute), false);
            if (type.IsValueType && (type.Assembly == engine || type.Assembly == typeof(object).Assembly || !serializable)) return true;
            if (!serializable) return false;
            var n = type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, n, type, map);
            result = n;
            return true;
        }
    }
}
