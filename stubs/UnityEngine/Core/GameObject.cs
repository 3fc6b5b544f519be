// Stands in for the Unity engine: GameObject (components, activation, tags, layers, scenes, primitives).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every GameObject in creation order; destroyed ones are dropped from it in batches.
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        private static int s_Dead;
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool inScene)
        {
            m_Name = name ?? "";
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_SceneHandle = inScene ? SceneManager.ActiveHandle : 0;
            s_All.Add(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer here, whereas Unity accepts only layers 0 to 31 and logs
        /// an error for any other value.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any non-empty string is stored as the tag in this stub, whereas Unity throws when the
        /// tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string t) => m_Tag == t;
        public Scene scene => new Scene(RootObject.m_SceneHandle);
        internal GameObject RootObject { get { var t = m_Transform; while (t.m_Parent != null) t = t.m_Parent; return t.m_GameObject; } }

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy);
        // Live objects get messages: active in the hierarchy and held by a scene (not an asset).
        internal bool IsLive => activeInHierarchy && RootObject.m_SceneHandle != 0;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = IsLive;
            m_ActiveSelf = value;
            if (was != IsLive) Propagate(!was);
        }

        // Runs the activation messages down the hierarchy after this object's liveness changed.
        internal void Propagate(bool live)
        {
            if (m_Destroyed) return;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed)
                {
                    if (live != IsLive) return;
                    mb.Activate(live);
                }
            foreach (var ch in m_Transform.m_Children.ToArray())
                if (ch.m_GameObject.m_ActiveSelf) ch.m_GameObject.Propagate(live);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_Transform)) return null;
                var nt = (Transform)Activator.CreateInstance(type, true);
                m_Transform.MoveTo(nt);
                m_Components[m_Components.IndexOf(m_Transform)] = nt;
                m_Transform.m_Destroyed = true;
                m_Transform = nt;
                nt.m_GameObject = this;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb && IsLive) mb.Activate(true);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && IsNull(o)); }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in m_Transform.m_Children)
            {
                var r = ch.m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            CollectInChildren(l, includeInactive);
            return l.ToArray();
        }
        private void CollectInChildren<T>(List<T> l, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) l.Add(t);
            foreach (var ch in m_Transform.m_Children) ch.m_GameObject.CollectInChildren(l, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var r = t.m_GameObject.GetComponent<T>();
                if (r != null) return r;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            var t = m_Transform;
            if (t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
            DestroyTree();
            if (s_Dead > 256 && s_Dead * 2 > s_All.Count) { s_All.RemoveAll(g => g.m_Destroyed); s_Dead = 0; }
        }
        private void DestroyTree()
        {
            foreach (var c in m_Components.ToArray()) if (c is MonoBehaviour mb) mb.Shutdown();
            foreach (var ch in m_Transform.m_Children.ToArray()) ch.m_GameObject.DestroyTree();
            foreach (var c in m_Components) { if (!c.m_Destroyed) c.OnDetached(); c.m_Destroyed = true; }
            m_Destroyed = true;
            s_Dead++;
        }
        // Drops the object with no messages (EngineLoop.Reset).
        internal void Drop()
        {
            foreach (var c in m_Components) { if (c is MonoBehaviour mb) { EngineLoop.Unregister(mb); EngineLoop.StopAllCoroutines(mb); } c.OnDetached(); c.m_Destroyed = true; }
            m_Destroyed = true;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = Primitives.Get(type); break;
            }
            return go;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
