/*
 * Shows a healing overlay sprite while a crew member is healed. SetHealing toggles its renderer
 * and animator, and every LateUpdate while healing copies the owner's sorting layer, order plus
 * one and flip so the overlay draws just above the owner. The owner is the nearest SpriteRenderer
 * on the parent or above, and it is re-resolved when the parent changes. A state set while
 * disabled is stored and applied in OnEnable.
 */
using UnityEngine;

namespace FutureTrain
{
    [RequireComponent(typeof(SpriteRenderer), typeof(Animator))]
    public sealed class HealingEffect : MonoBehaviour
    {
        [SerializeField] private bool healing;
        [SerializeField, Range(0.1f, 3f)] private float playbackSpeed = 1f;
        [SerializeField, Range(0f, 1f)] private float intensity = 0.9f;

        private SpriteRenderer effectRenderer;
        private SpriteRenderer owner;
        private Animator animator;

        public bool IsHealing => healing;

        private void Cache()
        {
            if (!effectRenderer) effectRenderer = GetComponent<SpriteRenderer>();
            if (!animator) animator = GetComponent<Animator>();
            if (!owner && transform.parent) owner = transform.parent.GetComponentInParent<SpriteRenderer>();
        }

        private void OnEnable()
        {
            Cache();
            Apply(healing);
        }

        private void OnDisable()
        {
            if (effectRenderer) effectRenderer.enabled = false;
            if (animator) animator.enabled = false;
        }

        private void LateUpdate()
        {
            if (healing) SyncAppearance();
        }

        private void OnTransformParentChanged()
        {
            owner = null;
            Cache();
        }

        public void SetHealing(bool active)
        {
            // Only a false-to-true change restarts the clip, so repeated SetHealing(true) calls
            // leave it playing.
            bool started = active && !healing;
            healing = active;
            Cache();
            if (isActiveAndEnabled) Apply(started);
        }

        public void SetIntensity(float value)
        {
            intensity = Mathf.Clamp01(value);
            Cache();
            SyncAppearance();
        }

        public void SetPlaybackSpeed(float value)
        {
            playbackSpeed = Mathf.Clamp(value, 0.1f, 3f);
            Cache();
            SyncAppearance();
        }

        private void Apply(bool restart)
        {
            effectRenderer.enabled = healing;
            animator.enabled = healing;
            SyncAppearance();
            // Rebind resets the animator, and Update(0) evaluates the first frame of the Heal
            // state at once instead of on the next frame.
            if (healing && restart && animator.runtimeAnimatorController)
            {
                animator.Rebind();
                animator.Play("Heal", 0, 0f);
                animator.Update(0f);
            }
        }

        private void SyncAppearance()
        {
            animator.speed = playbackSpeed;
            effectRenderer.color = new Color(1f, 1f, 1f, intensity);
            if (!owner) return;
            effectRenderer.sortingLayerID = owner.sortingLayerID;
            // Clamped to the 16-bit range Unity accepts for sorting orders.
            effectRenderer.sortingOrder = Mathf.Clamp(owner.sortingOrder + 1, short.MinValue, short.MaxValue);
            effectRenderer.flipX = owner.flipX;
        }
    }
}
