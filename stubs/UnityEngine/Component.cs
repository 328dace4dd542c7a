// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Components keep their owner and the lifecycle flags that EngineLoop sets, and pass each
    /// lookup on to the owning GameObject. Unlike Unity, which sends Awake and OnEnable when a
    /// ScriptableObject is created, ScriptableObject.CreateInstance sends neither here.
    /// </summary>
    public class Component : Object
    {
        private GameObject owner;
        internal bool awoken, enabledState, started;
        internal void Attach(GameObject go) => owner = go;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => owner.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (gameObject != null) EngineLoop.Refresh(gameObject, this); }
        }
        public bool isActiveAndEnabled => enabledState;
        internal bool EnabledSilently { set => enabledFlag = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
