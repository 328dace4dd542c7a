// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Base of every engine object: a destroyed object compares equal to null.</summary>
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetEntityId() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        /// <summary>A plain copy for assets that are not GameObjects, components or ScriptableObjects.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            return copy;
        }

        public static void Destroy(Object obj) => EngineLoop.QueueDestroy(obj);
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => EngineLoop.DontDestroyOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloner.Instantiate(original, null, false, position, rotation);

        public static T FindAnyObjectByType<T>() where T : Object => EngineLoop.FindAll<T>(true);
        public static T FindFirstObjectByType<T>() where T : Object => EngineLoop.FindAll<T>(true);
        /// <summary>
        /// sortMode is ignored, so the order is whatever FindAll gives, unlike Unity, which sorts
        /// by instance ID when InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            EngineLoop.FindAll(false, found);
            return found.ToArray();
        }
    }
}
