// Stands in for the Unity engine: Component, Behaviour, MonoBehaviour (messages, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        /// <summary>
        /// DestroyNow does not clear m_GameObject, so gameObject and transform still return the old
        /// objects after the component is destroyed. Unity throws a MissingReferenceException when
        /// they are read on a destroyed component.
        /// </summary>
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type t) => m_GameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => m_GameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // Called once the component sits on its GameObject (AddComponent or Instantiate), before any message.
        internal virtual void OnAttached() { }
        // Called when the component or its GameObject is destroyed.
        internal virtual void OnDetached() { }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (this is MonoBehaviour mb) mb.Shutdown();
            OnDetached();
            m_GameObject?.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && m_GameObject != null && m_GameObject.IsLive) mb.SyncEnabled();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableCalled;

        // Runs Awake (once) and OnEnable when the object goes live; OnDisable when it leaves.
        internal void Activate(bool live)
        {
            if (live)
            {
                if (!m_Awoken) { m_Awoken = true; EngineLoop.Register(this); EngineLoop.Invoke(this, "Awake"); }
                if (m_Enabled && !m_OnEnableCalled && !m_Destroyed && m_GameObject.IsLive) { m_OnEnableCalled = true; EngineLoop.Invoke(this, "OnEnable"); }
            }
            else
            {
                if (m_OnEnableCalled) { m_OnEnableCalled = false; EngineLoop.Invoke(this, "OnDisable"); }
                StopAllCoroutines();
            }
        }
        internal void SyncEnabled()
        {
            if (m_Enabled) Activate(true);
            else if (m_OnEnableCalled) { m_OnEnableCalled = false; EngineLoop.Invoke(this, "OnDisable"); }
        }
        internal void Shutdown()
        {
            if (m_OnEnableCalled) { m_OnEnableCalled = false; EngineLoop.Invoke(this, "OnDisable"); }
            StopAllCoroutines();
            if (m_Awoken) EngineLoop.Invoke(this, "OnDestroy");
            EngineLoop.Unregister(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) EngineLoop.StopCoroutine(routine); }
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);
    }
}
