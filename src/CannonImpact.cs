/*
 * Plays a short cannon-hit effect made of a flash, matching petals, smoke puffs and sparks. Spawn
 * clones a prefab at a point, sets its lifetime, scale and layer, and draws the first pose at
 * once. Each later frame, Update feeds elapsed time to Advance, which turns age into progress t
 * between 0 and 1. Advance destroys the object once t reaches 1 and otherwise calls Render. Render
 * sets every sprite from t alone, so any given t always gives the same pose.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class CannonImpact : MonoBehaviour
    {
        public SpriteRenderer Flash;
        public SpriteRenderer[] FlashPetals;
        public SpriteRenderer[] Smoke;
        public SpriteRenderer[] Sparks;

        private float age;
        private float duration = 1f;
        private int spawnedFrame = -1;

        /// <summary>
        /// Returns null without a prefab. Seconds is clamped to at least 0.1, so the later
        /// age/duration division never divides by zero. Scale is clamped to at least 0.01.
        /// </summary>
        public static CannonImpact Spawn(CannonImpact prefab, Vector3 point, int layer, float scale, float seconds)
        {
            if (!prefab) return null;
            var impact = Instantiate(prefab, point, Quaternion.identity);
            impact.duration = Mathf.Max(0.1f, seconds);
            impact.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
            foreach (var child in impact.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = layer;
            // Update skips the frame recorded here, so the Render(0) pose stays on screen for one
            // frame before any time is added.
            impact.spawnedFrame = Time.frameCount;
            impact.Render(0f);
            return impact;
        }

        private void Update()
        {
            // Nothing advances while the game is paused by timeScale or when deltaTime is zero.
            if (Time.frameCount == spawnedFrame || Time.timeScale <= 0f || Time.deltaTime <= 0f) return;
            Advance(Time.deltaTime);
        }

        /// <summary>
        /// Negative dt is ignored, so age never goes backwards. For example, with a duration of 0.5
        /// and an age of 0.25, t is 0.5. Outside play mode the object is removed with
        /// DestroyImmediate.
        /// </summary>
        public void Advance(float dt)
        {
            age += Mathf.Max(0f, dt);
            var t = age / duration;
            if (t >= 1f)
            {
                if (Application.isPlaying) Destroy(gameObject);
                else DestroyImmediate(gameObject);
                return;
            }
            Render(t);
        }

        private void Render(float t)
        {
            if (Flash)
            {
                // The flash scale eases out from 0.5 to 1.2 and is full once t reaches 0.14. At t
                // = 0.07, ignite is 0.5, which gives 0.5 + 0.7 × 0.75 = 1.025. Alpha fades
                // quadratically from t = 0.12 and reaches zero at 0.48, where the renderer is
                // switched off.
                var ignite = Mathf.Clamp01(t / 0.14f);
                var cool = Mathf.Clamp01((t - 0.12f) / 0.36f);
                Flash.enabled = t < 0.48f;
                Flash.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.2f, 1f - (1f - ignite) * (1f - ignite));
                Flash.color = new Color(1f, 1f, 1f, 1f - cool * cool);
            }
            if (FlashPetals != null)
                foreach (var petal in FlashPetals)
                {
                    petal.enabled = Flash.enabled;
                    petal.transform.localScale = Flash.transform.localScale;
                    petal.color = Flash.color;
                }

            for (var index = 0; index < Smoke.Length; ++index)
            {
                // Each puff starts 0.035 later than the one before it, after a base delay of 0.06,
                // and grows over 0.9 of the lifetime. Puff 0 drifts left, puff 1 stays centred and
                // puff 2 drifts right, and all of them rise. Alpha follows sin(p·π), so each puff
                // fades in and out and peaks at 0.62.
                var p = Mathf.Clamp01((t - 0.06f - index * 0.035f) / 0.9f);
                var puff = Smoke[index];
                puff.transform.localPosition = new Vector3((index - 1) * (0.12f + p * 0.18f), p * (0.45f + index * 0.06f), 0f);
                puff.transform.localScale = Vector3.one * (0.28f + p * 0.9f);
                puff.color = new Color(0.5f, 0.43f, 0.38f, Mathf.Sin(p * Mathf.PI) * 0.62f);
            }

            for (var index = 0; index < Sparks.Length; ++index)
            {
                // Sparks are spaced evenly around a circle turned by 0.17 rad, and all of them
                // share one progress that finishes at t = 0.6. They fly out on an ellipse, droop
                // by p²·0.25, thin out and fade to zero alpha.
                var direction = index * Mathf.PI * 2f / Sparks.Length + 0.17f;
                var p = Mathf.Clamp01(t / 0.6f);
                var spark = Sparks[index];
                spark.transform.localPosition = new Vector3(Mathf.Cos(direction) * p * 0.9f,
                    Mathf.Sin(direction) * p * 0.7f - p * p * 0.25f, 0f);
                spark.transform.localRotation = Quaternion.Euler(0f, 0f, direction * Mathf.Rad2Deg);
                spark.transform.localScale = new Vector3(0.1f * (1f - p) + 0.02f, 0.025f * (1f - p), 1f);
                spark.color = new Color(1f, 0.72f, 0.24f, 1f - p);
            }
        }
    }
}
