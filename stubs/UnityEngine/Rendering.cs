// Stand-in for Unity (UnityEngine): cameras, renderers and their assets, as plain holders with the geometry
// FutureTrain's scripts read; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real window size; here they
        /// are settable and start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>An orthographic camera looking along +z over its viewport rect of the fixed screen.</summary>
    public sealed class Camera : Behaviour
    {
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public float aspect => pixelRect.height == 0 ? 1f : pixelRect.width / pixelRect.height;

        /// <summary>
        /// These mappings use only the camera's position and always project orthographically, so
        /// its rotation and the orthographic flag change nothing here, unlike Unity.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            var local = world - transform.position;
            return new Vector3(local.x / (2f * orthographicSize * aspect) + .5f, local.y / (2f * orthographicSize) + .5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var v = WorldToViewportPoint(world);
            var p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            var p = pixelRect;
            float vx = p.width == 0 ? 0 : (screen.x - p.x) / p.width, vy = p.height == 0 ? 0 : (screen.y - p.y) / p.height;
            return transform.position + new Vector3((vx - .5f) * 2f * orthographicSize * aspect, (vy - .5f) * 2f * orthographicSize, screen.z);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(new Vector3((.5f - pivot.x) * rect.width / pixelsPerUnit, (.5f - pivot.y) * rect.height / pixelsPerUnit, 0),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; }
        public Texture mainTexture { get; set; }
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        /// <summary>
        /// The value is stored under a key built from the id, apart from any value set by name, so
        /// setting by id and by name gives two entries where Unity keeps one property.
        /// </summary>
        public void SetFloat(int id, float value) => values["#" + id] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { values.Clear(); foreach (var p in other.values) values[p.Key] = p.Value; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set { points = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            bounds = b;
        }
        internal override Object CloneAsset() { var copy = (Mesh)base.CloneAsset(); copy.points = (Vector3[])points.Clone(); return copy; }
    }

    public class Renderer : Component
    {
        private bool enabledFlag = true;
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
        public Material sharedMaterial { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        /// <summary>World bounds of the local shape under this transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(local.max));
                b.Encapsulate(transform.TransformPoint(new Vector3(local.min.x, local.max.y, local.min.z)));
                b.Encapsulate(transform.TransformPoint(new Vector3(local.max.x, local.min.y, local.max.z)));
                return b;
            }
        }
        internal virtual Bounds LocalBounds => default;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        internal override Bounds LocalBounds => sprite ? sprite.bounds : default;
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}
