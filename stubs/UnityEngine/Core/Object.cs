// Stands in for the Unity engine: Object, with Unity's null rule, Instantiate, Destroy and the Find family.
//
// Rules of this stand-in:
// - A destroyed Object equals null and converts to false; its C# reference stays valid.
// - A GameObject belongs to the active scene when it is created. Resources.Register of a GameObject makes its
//   hierarchy an asset (a prefab): it leaves every scene, gets no messages, is not found by FindObjects*,
//   survives scene loads, and Instantiate makes live copies of it in the active scene. Components added to an
//   asset get Awake only in their copies.
// - Instantiate copies what Unity serializes: engine components keep all their fields, script fields are copied
//   when public or [SerializeField] (not readonly, not [NonSerialized]) and of a serializable type; references to
//   objects inside the copied hierarchy point at the copies.
// - Messages (Awake, OnEnable, Start, Update, ...) go to MonoBehaviours only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextId;
        private static readonly List<WeakReference<Object>> s_Others = new List<WeakReference<Object>>();
        private int m_InstanceID;
        internal bool m_Destroyed;
        internal string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_NextId;
            if (!(this is GameObject) && !(this is Component))
                lock (s_Others)
                {
                    if (s_Others.Count > 4096 && s_Others.Count % 4096 == 0) s_Others.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
                    s_Others.Add(new WeakReference<Object>(this));
                }
        }

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }
        }
        public int GetInstanceID() => m_InstanceID;
        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, Time.timeAsDouble + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so an asset is destroyed like any other
        /// object; Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            go.m_SceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        // ---- find ----
        internal static IEnumerable<Object> SceneObjects(Type t, bool includeInactive)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || !go.scene.isLoaded) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (t.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && t.IsInstanceOfType(c)) yield return c;
            }
            if (typeof(GameObject).IsAssignableFrom(t) || typeof(Component).IsAssignableFrom(t)) yield break;
            foreach (var o in OtherObjects()) if (t.IsInstanceOfType(o)) yield return o;
        }
        internal static List<Object> OtherObjects()
        {
            var r = new List<Object>();
            lock (s_Others)
                foreach (var w in s_Others)
                    if (w.TryGetTarget(out var o) && !o.m_Destroyed) r.Add(o);
            return r;
        }
        internal static IEnumerable<Object> AllObjects(Type t)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed) continue;
                if (t.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && t.IsInstanceOfType(c)) yield return c;
            }
            foreach (var o in OtherObjects()) if (t.IsInstanceOfType(o)) yield return o;
        }
        private static T[] Sorted<T>(IEnumerable<Object> e, FindObjectsSortMode sort) where T : Object
        {
            var list = e.Cast<T>();
            if (sort == FindObjectsSortMode.InstanceID) list = list.OrderBy(o => o.GetInstanceID());
            return list.ToArray();
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted<T>(SceneObjects(typeof(T), false), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Sorted<T>(SceneObjects(typeof(T), inactive == FindObjectsInactive.Include), sortMode);
        public static T[] FindObjectsOfType<T>() where T : Object => Sorted<T>(SceneObjects(typeof(T), false), FindObjectsSortMode.InstanceID);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Sorted<T>(SceneObjects(typeof(T), includeInactive), FindObjectsSortMode.InstanceID);
        public static T FindAnyObjectByType<T>() where T : Object => (T)SceneObjects(typeof(T), false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => (T)SceneObjects(typeof(T), inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => (T)SceneObjects(typeof(T), false).OrderBy(o => o.GetInstanceID()).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object =>
            (T)SceneObjects(typeof(T), inactive == FindObjectsInactive.Include).OrderBy(o => o.GetInstanceID()).FirstOrDefault();

        // ---- instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var map0 = new Dictionary<object, object>(RefEq.Instance);
                var copy = (Object)CopyClass(original, map0, true);
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(RefEq.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = CloneTree(srcGo, map, pairs);
            foreach (var kv in pairs) CopyComponent(kv.Key, kv.Value, map);
            root.m_Name = srcGo.m_Name + "(Clone)";
            root.m_SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            var t = root.transform;
            if (parent != null)
            {
                if (worldStays && pos == null)
                {
                    var st = srcGo.transform; var p0 = st.position; var r0 = st.rotation; var s0 = st.lossyScale;
                    t.SetParentRaw(parent);
                    t.position = p0; t.rotation = r0; t.localScale = Transform.DivScale(s0, parent.lossyScale);
                }
                else t.SetParentRaw(parent);
            }
            if (pos != null) { t.position = pos.Value; t.rotation = rot.Value; }
            foreach (var kv in pairs) kv.Value.OnAttached();
            if (root.IsLive) root.Propagate(true);
            return (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.m_Name, src.transform.GetType(), false);
            map[src] = go;
            go.m_ActiveSelf = src.m_ActiveSelf; go.m_Layer = src.m_Layer; go.m_Tag = src.m_Tag;
            var st = src.transform; var dt = go.transform;
            dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
            map[st] = dt;
            pairs.Add(new KeyValuePair<Component, Component>(st, dt));
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_GameObject = go;
                go.m_Components.Add(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (var ch in st.m_Children)
            {
                if (ch.m_Destroyed) continue;
                var cgo = CloneTree(ch.gameObject, map, pairs);
                cgo.transform.m_Parent = dt;
                dt.m_Children.Add(cgo.transform);
            }
            return go;
        }

        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;

        private static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
            {
                bool engine = t.Assembly == EngineAssembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && !Serialized(f)) continue;
                    var v = CopyValue(f.GetValue(src), map, engine);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
        }

        private static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static readonly object Skip = new object();

        // Copies a field value as Unity's serializer would; Skip means "leave the new object's own value".
        private static object CopyValue(object v, Dictionary<object, object> map, bool engine)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var c) ? c : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Delegate) return engine ? v : Skip;
            if (!t.IsValueType && map.TryGetValue(v, out var done)) return done;
            if (t.IsArray)
            {
                var a = (Array)v;
                if (IsPlain(t.GetElementType())) { var k = a.Clone(); map[v] = k; return k; }
                if (a.Rank != 1) return engine ? a.Clone() : Skip;
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) { var e = CopyValue(a.GetValue(i), map, engine); n.SetValue(e == Skip ? null : e, i); }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (IsPlain(t.GetGenericArguments()[0])) { var k = Activator.CreateInstance(t, v); map[v] = k; return k; }
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (var e in (IList)v) { var x = CopyValue(e, map, engine); l.Add(x == Skip ? null : x); }
                return l;
            }
            bool own = t.Assembly == EngineAssembly || (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System"));
            if (t.IsValueType)
            {
                if (own && IsPlain(t)) return v;
                if (!own) return engine ? v : Skip;
                return CopyStruct(v, map, engine);
            }
            if (own) return CopyClass(v, map, engine);
            if (!engine) return Skip;
            if (v is ICollection && t.GetConstructor(new[] { t }) == null)
            {
                var ctor = t.GetConstructors().FirstOrDefault(k => k.GetParameters().Length == 1 && k.GetParameters()[0].ParameterType.IsAssignableFrom(t));
                if (ctor != null) { var n = ctor.Invoke(new[] { v }); map[v] = n; return n; }
            }
            return v;
        }

        // Values with no references inside: copied as they are.
        private static readonly Dictionary<Type, bool> s_Plain = new Dictionary<Type, bool>();
        private static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (s_Plain.TryGetValue(t, out bool p)) return p;
            s_Plain[t] = false;
            p = AllFields(t).All(f => IsPlain(f.FieldType));
            s_Plain[t] = p;
            return p;
        }

        // Engine types keep every field; script types what Unity serializes.
        private static bool Copied(FieldInfo f) => f.DeclaringType.Assembly == EngineAssembly || Serialized(f);

        private static object CopyStruct(object v, Dictionary<object, object> map, bool engine)
        {
            var t = v.GetType();
            object n = RuntimeHelpers.GetObjectValue(v);
            foreach (var f in AllFields(t))
            {
                var fv = f.GetValue(v);
                if (fv == null || f.FieldType.IsPrimitive) continue;
                var x = Copied(f) ? CopyValue(fv, map, engine && f.DeclaringType.Assembly == EngineAssembly) : Skip;
                f.SetValue(n, x == Skip ? (f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null) : x);
            }
            return n;
        }

        private static object CopyClass(object v, Dictionary<object, object> map, bool engine)
        {
            var t = v.GetType();
            bool own = t.Assembly == EngineAssembly;
            bool construct = !own && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            var n = construct ? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
            map[v] = n;
            foreach (var f in AllFields(t))
            {
                if (!Copied(f)) continue;
                var x = CopyValue(f.GetValue(v), map, f.DeclaringType.Assembly == EngineAssembly);
                if (x != Skip) f.SetValue(n, x);
            }
            if (n is Object no && !construct)
            {
                no.m_InstanceID = ++s_NextId; no.m_Destroyed = false;
                lock (s_Others) s_Others.Add(new WeakReference<Object>(no));
            }
            return n;
        }

        private static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!(t == typeof(Object) && f.Name == nameof(m_InstanceID))) yield return f;
        }

        private sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var so = (ScriptableObject)Activator.CreateInstance(t, true);
            EngineLoop.Invoke(so, "Awake");
            EngineLoop.Invoke(so, "OnEnable");
            return so;
        }
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            EngineLoop.Invoke(this, "OnDisable");
            EngineLoop.Invoke(this, "OnDestroy");
            base.DestroyNow();
        }
    }
}
