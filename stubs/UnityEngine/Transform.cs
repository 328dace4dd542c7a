// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale relative to the parent, composed down the hierarchy.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (!parentTransform) return s;
                var p = parentTransform.lossyScale;
                // Plain product of local scales; Unity's lossyScale reads the world matrix, so
                // rotated non-uniform parents give other values.
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 point)
        {
            var s = localScale;
            var local = localRotation * new Vector3(point.x * s.x, point.y * s.y, point.z * s.z) + localPosition;
            return parentTransform ? parentTransform.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = (parentTransform ? parentTransform.InverseTransformPoint(point) : point) - localPosition;
            p = Quaternion.Inverse(localRotation) * p;
            var s = localScale;
            return new Vector3(Divide(p.x, s.x), Divide(p.y, s.y), Divide(p.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) => TransformPoint(vector) - TransformPoint(Vector3.zero);
        private static float Divide(float a, float b) => b == 0f ? 0f : a / b;

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var child in current.children) if (child.name == part) { next = child; break; }
                if (!next) return null;
                current = next;
            }
            return current;
        }
        public int GetSiblingIndex() => parentTransform ? parentTransform.children.IndexOf(this) : EngineLoop.RootIndex(gameObject);
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        /// <summary>Links a copied child under its copied parent without any side effects (Instantiate).</summary>
        internal void AttachChild(Transform newParent) { parentTransform = newParent; newParent.children.Add(this); }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            int oldScene = gameObject.scene.handle;
            Vector3 worldPosition = position; Quaternion worldRotation = rotation; Vector3 worldScale = lossyScale;
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent) newParent.children.Add(this);
            else gameObject.sceneHandle = oldScene;
            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
                var p = newParent ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, p.x), Divide(worldScale.y, p.y), Divide(worldScale.z, p.z));
            }
            EngineLoop.Refresh(gameObject);
        }
    }
}
