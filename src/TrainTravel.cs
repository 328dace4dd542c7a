/*
 * Simulates travel without moving the train. Distance advances by speed and wraps at one tile
 * length, and the rail renderer receives the offset in tiles through a material property block.
 * FitRails centres the rail object under the cars. When the mesh is shorter than the train plus a
 * margin, it stretches a private copy of the mesh and rescales its UVs so the texture still
 * repeats every TileLength. CopyRailsFrom clones another instance's rails with a mesh copy of its
 * own, and that copy is destroyed along with this component.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class TrainTravel : MonoBehaviour
    {
        [Tooltip("Скорость поезда в единицах мира/сек. 0 — остановка, отрицательная — назад.")]
        public float Speed = 1.5f;
        [Min(0.01f)] public float TileLength = 4f;
        public Renderer Rails;

        private static readonly int Offset = Shader.PropertyToID("_TravelOffset");
        private MaterialPropertyBlock properties;
        private Mesh extendedRails;

        public float Distance { get; private set; }
        /// <summary>
        /// A mirrored x scale flips the sign so motion matches the visual direction.
        /// </summary>
        public float LocalSpeed => Speed * Mathf.Sign(transform.lossyScale.x);

        private void Update()
        {
            Advance(Time.deltaTime);
        }

        internal void CopyRailsFrom(TrainTravel source)
        {
            if (!source || !source.Rails) return;
            var railObject = Instantiate(source.Rails.gameObject, transform);
            railObject.transform.position = source.Rails.transform.position;
            Rails = railObject.GetComponent<Renderer>();

            var railFilter = railObject.GetComponent<MeshFilter>();
            if (railFilter && railFilter.sharedMesh)
            {
                // Copying the mesh keeps the later stretching in FitRails from changing the
                // source's shared mesh.
                extendedRails = Instantiate(railFilter.sharedMesh);
                railFilter.sharedMesh = extendedRails;
            }
        }

        public void FitRails(TrainLayout train)
        {
            if (!Rails || !train || train.Cars.Count == 0) return;
            float left = float.PositiveInfinity, right = float.NegativeInfinity;
            foreach (var car in train.Cars)
            {
                // Each car is treated as spanning -2 to 2 on its local x. Both ends go into the
                // min and max because mirroring can swap them.
                float a = transform.InverseTransformPoint(car.transform.TransformPoint(new Vector3(-2f, 0f, 0f))).x;
                float b = transform.InverseTransformPoint(car.transform.TransformPoint(new Vector3(2f, 0f, 0f))).x;
                left = Mathf.Min(left, a, b);
                right = Mathf.Max(right, a, b);
            }

            var position = Rails.transform.position;
            var center = transform.TransformPoint(new Vector3((left + right) * .5f, 0f, 0f)).x;
            position.x = center;
            Rails.transform.position = position;

            var filter = Rails.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return;
            // Adds 10 units on each side, converted into the rail's scale: a 12-unit train with
            // unit scales wants a 32-unit mesh.
            float wanted = (right - left + 20f) * Mathf.Abs(transform.lossyScale.x / Rails.transform.lossyScale.x);
            if (filter.sharedMesh.bounds.size.x >= wanted) return;
            if (!extendedRails)
            {
                extendedRails = Instantiate(filter.sharedMesh);
                filter.sharedMesh = extendedRails;
            }
            var vertices = extendedRails.vertices;
            var uv = extendedRails.uv;
            var bounds = extendedRails.bounds;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Maps each vertex to 0..1 across the mesh, then centres it on the wanted width.
                // UV x counts tiles, so a 32-wide mesh with TileLength 4 spans 8 tiles.
                float normalizedX = (vertices[i].x - bounds.min.x) / bounds.size.x;
                vertices[i].x = (normalizedX - .5f) * wanted;
                uv[i].x = normalizedX * wanted / Mathf.Max(.01f, TileLength);
            }
            extendedRails.vertices = vertices;
            extendedRails.uv = uv;
            extendedRails.RecalculateBounds();
        }

        private void OnDestroy()
        {
            if (extendedRails) Destroy(extendedRails);
        }

        public void Advance(float seconds)
        {
            // Wrapping at one tile keeps the value small. Negative time is ignored, and negative
            // speed wraps back into 0..TileLength.
            Distance = Mathf.Repeat(
                Distance + LocalSpeed * Mathf.Max(0f, seconds),
                Mathf.Max(.01f, TileLength)
            );
            if (!Rails) return;
            // Reading the existing block first keeps other per-renderer properties.
            properties ??= new MaterialPropertyBlock();
            Rails.GetPropertyBlock(properties);
            properties.SetFloat(Offset, Distance / Mathf.Max(.01f, TileLength));
            Rails.SetPropertyBlock(properties);
        }
    }
}
