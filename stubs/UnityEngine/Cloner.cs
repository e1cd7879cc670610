// Stand-in for UnityEngine: the deep copy behind Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    // Copies a GameObject with its children and components. Fields are copied by reflection (private ones
    // too); references to objects inside the copied hierarchy point to their copies; arrays, lists and the
    // game's plain classes and structs are copied deeply; delegates and other framework objects
    // (dictionaries, sets) keep the value the new component's constructor gave them.
    internal static class Cloner
    {
        private sealed class RefComparer : IEqualityComparer<object>
        {
            public static readonly RefComparer Instance = new RefComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }

        private const BindingFlags Fields = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.ShallowCloneInternal();
                copy.m_name = original.name + "(Clone)";
                if (copy is ScriptableObject so) Engine.RegisterScriptable(so);
                return copy;
            }

            var map = new Dictionary<object, object>(RefComparer.Instance);
            var built = new List<GameObject>();
            var root = CopyTree(srcGo, map, built);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component src && !(pair.Key is Transform && !(pair.Key is RectTransform)))
                    CopyComponentFields(src, (Component)pair.Value, map);
            root.m_name = srcGo.m_name + "(Clone)";

            if (position.HasValue)
            {
                root.m_transform.SetParent(parent, false);
                root.m_transform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            }
            else if (parent != null)
                root.m_transform.SetParent(parent, worldSpace);

            foreach (var go in built) go.m_building = false;
            if (root.activeInHierarchy) Engine.ActivationChanged(root, true);
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<GameObject> built)
        {
            var dst = new GameObject(src.m_name, src.m_transform is RectTransform);
            dst.m_building = true;
            built.Add(dst);
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.isStatic = src.isStatic;
            dst.hideFlags = src.hideFlags;
            dst.m_activeSelf = src.m_activeSelf;
            map[src] = dst;
            map[src.m_transform] = dst.m_transform;
            dst.m_transform.CopyPoseFrom(src.m_transform);
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                map[c] = dst.AddComponentInternal(c.GetType());
            }
            foreach (var child in src.m_transform.m_children)
            {
                if (child.m_gameObject.m_destroyed) continue;
                var cc = CopyTree(child.m_gameObject, map, built);
                cc.m_transform.m_parent = dst.m_transform;
                dst.m_transform.m_children.Add(cc.m_transform);
            }
            return dst;
        }

        private static void CopyComponentFields(Component src, Component dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Transform) && t != typeof(MonoBehaviour)
                 && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                CopyDeclaredFields(t, src, dst, map);
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
        }

        private static void CopyDeclaredFields(Type t, object src, object dst, Dictionary<object, object> map)
        {
            // Every instance field is copied, private ones included, unless it carries
            // NonSerialized. Unity's Instantiate copies only serialized fields. So a private field
            // without SerializeField keeps its default in Unity, while here it takes the
            // original's value.
            foreach (var f in t.GetFields(Fields))
            {
                if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                if (TryCopy(f.GetValue(src), map, out var v)) f.SetValue(dst, v);
            }
        }

        private static bool IsFramework(Type t)
        {
            var asm = t.Assembly;
            if (asm == typeof(object).Assembly) return true;
            var n = asm.GetName().Name;
            return n.StartsWith("System", StringComparison.Ordinal) || n == "mscorlib" || n == "netstandard";
        }

        private static readonly Dictionary<Type, bool> s_plainStruct = new Dictionary<Type, bool>();

        // A struct whose fields hold no references needs no deep copy.
        private static bool IsPlainStruct(Type t)
        {
            lock (s_plainStruct)
            {
                if (s_plainStruct.TryGetValue(t, out var plain)) return plain;
                s_plainStruct[t] = true;
                plain = true;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var ft = f.FieldType;
                    if (ft.IsPrimitive || ft.IsEnum) continue;
                    if (ft.IsValueType && IsPlainStruct(ft)) continue;
                    plain = false;
                    break;
                }
                s_plainStruct[t] = plain;
                return plain;
            }
        }

        // False means: leave the destination's own value.
        private static bool TryCopy(object value, Dictionary<object, object> map, out object result)
        {
            result = value;
            if (value == null) return true;
            if (value is Object o)
            {
                if (map.TryGetValue(o, out var mapped)) result = mapped;
                return true;
            }
            var t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal || value is Type || value is MemberInfo) return true;
            if (value is Delegate) return false;
            if (t.IsValueType)
            {
                if (IsFramework(t) && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))) return true;
                if (IsPlainStruct(t)) return true;
                var boxed = FormatterServices.GetUninitializedObject(t);
                for (var bt = t; bt != null && bt != typeof(ValueType); bt = bt.BaseType)
                    foreach (var f in bt.GetFields(Fields))
                        f.SetValue(boxed, TryCopy(f.GetValue(value), map, out var fv) ? fv : f.GetValue(value));
                result = boxed;
                return true;
            }
            // Plain class instances are looked up in the map, so two fields that share one object
            // still share one copy after cloning. In Unity, without SerializeReference, the
            // serializer gives each such field its own separate copy.
            if (map.TryGetValue(value, out var seen)) { result = seen; return true; }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), LengthsOf(array));
                map[value] = copy;
                if (array.Rank == 1)
                    for (int i = 0; i < array.Length; i++)
                    {
                        var e = array.GetValue(i);
                        copy.SetValue(TryCopy(e, map, out var ev) ? ev : e, i);
                    }
                else Array.Copy(array, copy, array.Length);
                result = copy;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[value] = list;
                foreach (var e in (IList)value) list.Add(TryCopy(e, map, out var ev) ? ev : e);
                result = list;
                return true;
            }
            if (IsFramework(t)) return false;

            object instance;
            try { instance = Activator.CreateInstance(t, true); }
            catch { instance = FormatterServices.GetUninitializedObject(t); }
            map[value] = instance;
            for (var bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                CopyDeclaredFields(bt, value, instance, map);
            result = instance;
            return true;
        }

        private static int[] LengthsOf(Array a)
        {
            var l = new int[a.Rank];
            for (int i = 0; i < a.Rank; i++) l[i] = a.GetLength(i);
            return l;
        }
    }
}
