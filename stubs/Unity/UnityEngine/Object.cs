// Stand-in for UnityEngine.Object: the base of every engine object. A destroyed object compares equal to null,
// as in Unity. Instantiate copies objects (a whole hierarchy for a GameObject or Component); Destroy takes effect
// at the end of the frame, DestroyImmediate at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        static int _nextInstanceId;
        /// <summary>
        /// IDs count up from 1 for each object created, whereas Unity gives objects created at
        /// runtime negative IDs.
        /// </summary>
        readonly int _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
        internal bool _isDestroyed;

        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Only the short type name appears, as in "Panel (GameObject)"; Unity prints the full
        /// name, such as "Panel (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._isDestroyed;
            bool bNull = b is null || b._isDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && _isDestroyed;

        public override int GetHashCode() => _instanceId;

        #region Instantiate

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return (T)(Object)CloneHierarchy(go, parent);
                case Component c:
                    return (T)(Object)CloneHierarchy(c.gameObject, parent).GetComponent(c.GetType());
                default:
                    var copy = (T)CopyValue(original, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), true);
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        static GameObject CloneHierarchy(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var scene = parent != null ? parent.gameObject.scene : SceneManagement.SceneManager.GetActiveScene();
            var root = CloneObjects(original, parent, scene, map);
            root.name = original.name + "(Clone)";
            // copying fields adds the plain objects they hold to the map, so walk a snapshot
            foreach (var (from, to) in map.ToArray())
            {
                if (from is Component source && to is Component target && source is not Transform)
                {
                    CopySerializedFields(source, target, map);
                }
            }
            var rt = (RectTransform)root.transform;
            var ort = (RectTransform)original.transform;
            rt.sizeDelta = ort.sizeDelta;
            rt.anchoredPosition = ort.anchoredPosition;
            EngineLoop.WakeHierarchy(root);
            return root;
        }

        static GameObject CloneObjects(GameObject original, Transform parent, SceneManagement.Scene scene, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name, scene, parent) { layer = original.layer };
            copy._activeSelf = original._activeSelf;
            map[original] = copy;
            map[original.transform] = copy.transform;
            var ort = (RectTransform)original.transform;
            var crt = (RectTransform)copy.transform;
            crt.sizeDelta = ort.sizeDelta;
            crt.anchoredPosition = ort.anchoredPosition;
            foreach (var component in original._components)
            {
                if (component is Transform) continue;
                var c = copy.AddComponentUnawake(component.GetType(), false);
                if (component is Behaviour b) ((Behaviour)c)._enabled = b._enabled;
                map[component] = c;
            }
            foreach (var child in original.transform._children.ToArray())
            {
                CloneObjects(child.gameObject, copy.transform, scene, map);
            }
            return copy;
        }

        internal static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute))) return false;
            if (f.IsPublic) return true;
            return f.GetCustomAttributes(true).Any(a => a.GetType().Name is "SerializeField" or "SerializeFieldAttribute" or "OdinSerializeAttribute");
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerializedField(f)) yield return f;
                }
            }
        }

        static void CopySerializedFields(object source, object target, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), map, false));
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map, bool isRoot)
        {
            if (value is null) return null;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || value is Type) return value;
            if (map.TryGetValue(value, out var mapped)) return mapped;
            if (value is Object o && !isRoot) return o; // a reference outside the copied hierarchy stays shared
            if (type.IsValueType) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType()!, array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, false), i);
                return copy;
            }
            object result;
            try { result = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { result = RuntimeHelpers.GetUninitializedObject(type); }
            map[value] = result;
            // Dictionary fields are deep-copied here entry by entry, whereas Unity's serializer
            // skips dictionary fields, so a Unity clone keeps only what its constructor or field
            // initializer sets.
            if (value is IDictionary dict && result is IDictionary newDict)
            {
                foreach (DictionaryEntry e in dict) newDict[CopyValue(e.Key, map, false)] = CopyValue(e.Value, map, false);
                return result;
            }
            if (value is IList list && result is IList newList)
            {
                foreach (var e in list) newList.Add(CopyValue(e, map, false));
                return result;
            }
            if (value is Object) result.GetType().GetProperty("name")!.SetValue(result, ((Object)value).name);
            CopySerializedFields(value, result, map);
            return result;
        }

        #endregion

        #region Destroy

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>
        /// The delay t is ignored: the object is scheduled for the end-of-frame destroy whatever t
        /// is, whereas Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            EngineLoop.ScheduleDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            EngineLoop.DestroyNow(obj);
        }

        #endregion
    }
}
