/*
 * Drives a crew member's Animator and SpriteRenderer: locomotion parameters from horizontal
 * velocity, one-shot work states, the controller chosen by race and side, and the healing overlay.
 * A work action lasts until StopWorkAction is called or until movement resumes. Public methods
 * call Awake themselves when the components are not cached yet, so they work even before Unity has
 * run it.
 */
using UnityEngine;

namespace FutureTrain
{
    [RequireComponent(typeof(Animator), typeof(SpriteRenderer))]
    public sealed class CrewVisual : MonoBehaviour
    {
        [SerializeField, Min(0.01f)] private float speedForNormalWalk = 0.614286f;
        [SerializeField, Min(0.01f)] private float speedForNormalRun = 1f;

        private Animator animator;
        private SpriteRenderer spriteRenderer;
        private HealingEffect healingEffect;
        private bool workAction;

        private static readonly int Moving = Animator.StringToHash("Moving");
        private static readonly int WalkRate = Animator.StringToHash("WalkRate");
        private static readonly int Running = Animator.StringToHash("Running");
        private static readonly int RunRate = Animator.StringToHash("RunRate");
        /// <summary>
        /// Scene controller, captured only once. It is the fallback when the race has no visuals,
        /// and when there is no CrewAgent its name decides the side.
        /// </summary>
        private RuntimeAnimatorController originalController;

        public void PlayLoading() => PlayWorkAction("Load");
        public void PlayAiming() => PlayWorkAction("Aim");
        public void PlayExtinguishing() => PlayWorkAction("Extinguish");
        public void PlayRepairing() => PlayWorkAction("Repair");
        public void PlayStoking() => PlayWorkAction("Repair");
        public void StopRepairing() => StopWorkAction();

        /// <summary>
        /// A numeric suffix after the 11-character extinguish_ prefix of the current sprite name is
        /// read as the frame, and a sine over a 32-frame cycle shifts y. Frame 8 gives y =
        /// 186.8/350, while any other sprite or an unparsable suffix gives frame 0 and y = 188/350.
        /// </summary>
        public Vector3 ExtinguisherNozzle
        {
            get
            {
                if (!spriteRenderer) Awake();
                int frame = 0;
                string spriteName = spriteRenderer.sprite ? spriteRenderer.sprite.name : string.Empty;
                if (spriteName.StartsWith("extinguish_")) int.TryParse(spriteName.Substring(11), out frame);
                float kick = Mathf.Sin(frame / 32f * Mathf.PI * 2f);
                return new Vector3(0.30285713f,
                    (188f - 1.2f * kick) / 350f, 0f);
            }
        }

        /// <summary>
        /// Clears both locomotion bools and the flip so the state plays unmirrored from time 0. It
        /// also sets workAction so SetHorizontalVelocity keeps the action going while the crew
        /// member stands still.
        /// </summary>
        private void PlayWorkAction(string state)
        {
            if (!animator) Awake();
            animator.SetBool(Moving, false);
            animator.SetBool(Running, false);
            spriteRenderer.flipX = false;
            workAction = true;
            animator.Play(state, 0, 0f);
        }

        public void StopWorkAction()
        {
            if (!animator) Awake();
            workAction = false;
            // CarriedShell is hidden even when the animator is inactive and cannot play Idle.
            if (animator.isActiveAndEnabled) animator.Play("Idle", 0, 0f);
            var shell = transform.Find("CarriedShell");
            if (shell) shell.GetComponent<SpriteRenderer>().enabled = false;
        }

        private void Awake()
        {
            animator = GetComponent<Animator>();
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (!originalController) originalController = animator.runtimeAnimatorController;
            ApplyRaceAppearance();
        }

        private void Update()
        {
            ApplyRaceAppearance();
        }

        /// <summary>
        /// Race falls back to the settings' DefaultRace. Without a CrewAgent, crew count as player
        /// unless the original controller's name contains "enemy", ignoring case. Missing visuals
        /// fall back to originalController, and the controller is reassigned only when it differs
        /// from the current one.
        /// </summary>
        public void ApplyRaceAppearance()
        {
            if (!animator) { Awake(); return; }
            var configuration = GetComponent<CrewConfiguration>();
            RaceSettings race = configuration
                ? configuration.Race ? configuration.Race : configuration.Settings ? configuration.Settings.DefaultRace : null
                : null;
            var agent = GetComponent<CrewAgent>();
            bool playerSide = agent
                ? agent.PlayerControlled
                : !originalController || originalController.name.IndexOf("enemy", System.StringComparison.OrdinalIgnoreCase) < 0;
            var visuals = race
                ? playerSide ? race.PlayerVisuals : race.EnemyVisuals
                : null;
            if (!visuals) visuals = originalController;
            if (visuals && animator.runtimeAnimatorController != visuals)
                animator.runtimeAnimatorController = visuals;
        }

        public void SetHealing(bool active)
        {
            if (!healingEffect) healingEffect = GetComponentInChildren<HealingEffect>(true);
            if (healingEffect) healingEffect.SetHealing(active);
        }

        public void SetHorizontalVelocity(float velocity) => SetHorizontalVelocity(velocity, false);

        /// <summary>
        /// Standing (speed 0.01 or less) keeps a work action, while any movement ends it first.
        /// Rates are speed divided by the reference speed, clamped to 0.2–2.5: velocity −0.307143
        /// gives WalkRate 0.5 and flips the sprite left. Standing resets both rates to 1 and keeps
        /// the current flip.
        /// </summary>
        public void SetHorizontalVelocity(float velocity, bool running)
        {
            if (!animator) Awake();
            bool moving = Mathf.Abs(velocity) > 0.01f;
            if (workAction && !moving) return;
            if (workAction) StopWorkAction();
            animator.SetBool(Moving, moving);
            animator.SetBool(Running, moving && running);
            animator.SetFloat(WalkRate, moving
                ? Mathf.Clamp(Mathf.Abs(velocity) / Mathf.Max(0.01f, speedForNormalWalk), 0.2f, 2.5f)
                : 1f);
            animator.SetFloat(RunRate, moving
                ? Mathf.Clamp(Mathf.Abs(velocity) / Mathf.Max(0.01f, speedForNormalRun), 0.2f, 2.5f)
                : 1f);
            if (moving) spriteRenderer.flipX = velocity < 0f;
        }
    }
}
