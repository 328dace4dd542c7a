/*
 * Draws a two-layer scrolling backdrop behind each half of the split view. Start creates four
 * quads: 0 and 1 follow the player camera, 2 and 3 follow the enemy camera, even indexes use the
 * far material and odd ones the near material. Each LateUpdate, running after default-order
 * scripts, fits every quad to its camera's view and copies its train's layer. It then advances a
 * scroll offset from the train speed and passes scroll, aspect and tint through a property block.
 */
using UnityEngine;

namespace FutureTrain
{
    [DefaultExecutionOrder(100)]
    public sealed class IndustrialBackground : MonoBehaviour
    {
        public TrainSplitView View;
        public IndustrialBackgroundSettings Settings;

        /// <summary>
        /// Each index here matches an index in offsets, and the camera side and depth layer follow
        /// from that index.
        /// </summary>
        private readonly MeshRenderer[] renderers = new MeshRenderer[4];
        private readonly float[] offsets = new float[4];
        private MaterialPropertyBlock block;

        private void Start()
        {
            block = new MaterialPropertyBlock();
            for (var index = 0; index < 4; ++index)
            {
                var plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
                plane.name = index % 2 == 0 ? "Distant industry" : "Near industry";
                plane.transform.SetParent(transform, false);
                // The quads only display, so their colliders are removed.
                Destroy(plane.GetComponent<Collider>());
                renderers[index] = plane.GetComponent<MeshRenderer>();
                renderers[index].sharedMaterial = index % 2 == 0 ? Settings.FarMaterial : Settings.NearMaterial;
                // The near layer sorts at -999, just above the far layer, and sits slightly closer
                // at z 4.9 instead of 5.
                renderers[index].sortingOrder = index % 2 == 0 ? -1000 : -999;
            }
        }

        private void LateUpdate()
        {
            if (!View || !Settings) return;
            for (var index = 0; index < 4; ++index)
            {
                var plane = renderers[index];
                if (!plane) continue;
                var camera = index < 2 ? View.PlayerCamera : View.EnemyCamera;
                if (!camera) continue;
                var train = index < 2 ? View.PlayerTrain : View.EnemyTrain;
                // The layer is copied every frame, so the quad follows the train when the view's
                // EnemyTrain is replaced.
                plane.gameObject.layer = train.gameObject.layer;
                // Each quad fills the orthographic view. A size of 5 with a 16:9 aspect gives a
                // 17.8 × 10 quad.
                var height = camera.orthographicSize * 2f;
                var width = height * camera.aspect;
                plane.transform.position = new Vector3(
                    camera.transform.position.x,
                    camera.transform.position.y,
                    5f + (index % 2) * -0.1f);
                plane.transform.localScale = new Vector3(width, height, 1f);
                var material = index % 2 == 0 ? Settings.FarMaterial : Settings.NearMaterial;
                if (plane.sharedMaterial != material) plane.sharedMaterial = material;
                // textureAspect is the texture's width-to-height ratio, 3 when there is none. For
                // example, 1024x256 gives 4.
                var textureAspect = material && material.mainTexture
                    ? (float)material.mainTexture.width / material.mainTexture.height
                    : 3f;
                var travel = train.GetComponent<TrainTravel>();
                // speedScale is the train speed relative to 1.5; without TrainTravel it is +1 on
                // the player side and -1 on the enemy side. The offset moves by speed·dt divided
                // by the world width of one texture repeat and is wrapped into [0, 2). For
                // example, -1 × 0.35 × 0.02 / (10 × 4) gives -0.000175 per frame.
                var speedScale = travel ? travel.Speed / 1.5f : index < 2 ? 1f : -1f;
                var speed = index % 2 == 0 ? Settings.FarSpeed : Settings.NearSpeed;
                offsets[index] = Mathf.Repeat(offsets[index] + speedScale * speed * Time.deltaTime / (height * textureAspect), 2f);
                // Enemy-side quads get an extra 0.4 of scroll, so the two halves are offset from
                // each other.
                block.SetFloat("_Scroll", offsets[index] + (index < 2 ? 0f : 0.4f));
                block.SetFloat("_Aspect", camera.aspect / (textureAspect * 0.74f));
                block.SetColor("_Color", index % 2 == 0 ? Settings.FarTint : Settings.NearTint);
                // Values go through a property block, so the shared materials themselves are not
                // changed.
                plane.SetPropertyBlock(block);
            }
        }

    }

    [CreateAssetMenu(menuName = "Future Train/Industrial Background", fileName = "IndustrialBackground")]
    public sealed class IndustrialBackgroundSettings : ScriptableObject
    {
        public Material FarMaterial;
        public Material NearMaterial;
        [Min(0f)] public float FarSpeed = 0.12f;
        [Min(0f)] public float NearSpeed = 0.35f;
        public Color FarTint = new Color(0.60f, 0.66f, 0.72f, 1f);
        public Color NearTint = new Color(0.65f, 0.70f, 0.76f, 0.7f);
    }
}
