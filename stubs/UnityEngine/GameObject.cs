// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// GameObjects keep their components in one list with the Transform always first and register
    /// themselves with EngineLoop in creation order. They go into the active scene unless a scene
    /// handle is passed. Component lookups skip destroyed components and search the object itself
    /// before its children, depth first.
    /// </summary>
    public enum PrimitiveType { Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle;
        internal readonly int sequence = EngineLoop.NextSequence();
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, EngineLoop.ActiveSceneHandle) { }
        internal GameObject(string name, int scene)
        {
            this.name = name;
            sceneHandle = scene;
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
            EngineLoop.Register(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => EngineLoop.SceneOf(this);

        /// <summary>Running objects are active in a loaded scene; prefabs and inactive objects never run.</summary>
        internal bool Running => !destroyed && activeInHierarchy && scene.IsValid();

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            EngineLoop.Refresh(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            // A Quad gets a plain Collider here, whereas Unity's CreatePrimitive gives a quad a
            // MeshCollider.
            go.AddComponent<Collider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && !GetComponent(needed) && !needed.IsAbstract) AddComponent(needed);
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            EngineLoop.Refresh(this, component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list, false);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result, false);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent(typeof(T));
                if (found) return (T)(object)found;
            }
            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components)
                if (!c.destroyed && c is T match) { list.Add(match); if (firstOnly) return; }
            foreach (var child in go.transform.children.ToArray())
            {
                Collect(child.gameObject, includeInactive, list, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }
    }
}
