/*
 * Runs a crew member through a timed cannon routine and plays the cannon's fire animation.
 * CannonOperation checks that the crew member stands at the loading station, then a coroutine
 * plays loading for 2 s, walks them to the aiming station over 0.4 s, aims for 1.2 s and calls
 * CannonVisual.Fire with a 0.5 s animation. The operation and actor fields mark a routine as
 * running; every exit path clears them, and Cancel does the same when the component is disabled.
 * CannonVisual enforces a cooldown through readyAt and raises Shot with the muzzle position and
 * direction.
 */
using System;

using UnityEngine;

namespace FutureTrain
{
    [RequireComponent(typeof(CannonVisual))]
    public sealed class CannonOperation : MonoBehaviour
    {
        /// <summary>
        /// Non-null while a routine runs; Begin refuses a second crew member until it is cleared.
        /// </summary>
        Coroutine operation;
        CrewVisual actor;

        public bool Begin(CrewVisual crew)
        {
            var gun = GetComponent<CannonVisual>();
            // The crew member must stand within 0.15 units of the loading station, and only one
            // operation runs at a time; a cannon without a loading station refuses.
            if (!isActiveAndEnabled || operation != null || !crew || !gun.LoadingStation || Vector3.Distance(crew.transform.position, gun.LoadingStation.position) > .15f) return false;
            actor = crew;
            operation = StartCoroutine(Operate(gun));
            return true;
        }

        System.Collections.IEnumerator Operate(CannonVisual gun)
        {
            actor.PlayLoading();
            yield return new WaitForSeconds(2f);
            // The crew member can be destroyed during any wait, so each resume checks it and
            // clears operation to let Begin start again.
            if (!actor) { operation = null; yield break; }
            var start = actor.transform.position;
            var elapsed = 0f;
            while (elapsed < .4f)
            {
                if (!actor) { operation = null; yield break; }
                elapsed += Time.deltaTime;
                // The velocity stays constant over the walk: for an x distance of 2 units it is 2
                // / 0.4 = 5 units per second.
                actor.SetHorizontalVelocity((gun.AimingStation.position.x - start.x) / .4f);
                // The lerp runs from the position captured before the loop, and the clamp makes
                // the last frame land exactly on the station even if elapsed overshoots 0.4.
                actor.transform.position = Vector3.Lerp(start, gun.AimingStation.position, Mathf.Clamp01(elapsed / .4f));
                yield return null;
            }
            if (!actor) { operation = null; yield break; }
            actor.PlayAiming();
            yield return new WaitForSeconds(1.2f);
            if (actor)
            {
                // Fire may refuse during its cooldown or while inactive; the result is ignored and
                // the routine still waits and stops the work action.
                gun.Fire(.5f);
                yield return new WaitForSeconds(.5f);
                if (actor) actor.StopWorkAction();
            }
            operation = null;
            actor = null;
        }

        /// <summary>
        /// Stops the coroutine before clearing the fields, so a half-finished routine cannot touch
        /// the actor afterwards.
        /// </summary>
        public void Cancel()
        {
            if (operation != null) StopCoroutine(operation);
            if (actor) actor.StopWorkAction();
            operation = null;
            actor = null;
        }

        void OnDisable() => Cancel();
    }

    public sealed class CannonVisual : MonoBehaviour
    {
        public Animator WeaponAnimator;
        public Transform Muzzle;
        public Transform LoadingStation;
        public Transform AimingStation;
        /// <summary>
        /// Time.time before which Fire refuses; ResetForBattle sets it to 0 so the cannon can fire
        /// at once.
        /// </summary>
        float readyAt;
        bool resetPending;
        public event Action<Vector3, Vector3> Shot;

        void OnEnable() { if (resetPending) ResetForBattle(); }

        public void ResetForBattle()
        {
            readyAt = 0f;
            if (!WeaponAnimator) return;
            // An inactive animator is not rebound. The reset is flagged instead and retried from
            // OnEnable.
            if (!WeaponAnimator.isActiveAndEnabled) { resetPending = true; return; }
            resetPending = false;
            WeaponAnimator.speed = 1;
            WeaponAnimator.Rebind();
            WeaponAnimator.Update(0f);
        }

        public bool Fire(float animationSeconds = .5f)
        {
            if (!isActiveAndEnabled || !WeaponAnimator || Time.time < readyAt) return false;
            // The cooldown equals the animation length, with a floor of 0.05 s. The speed for 0.5
            // s is 1, and for 1 s it is 0.5, so playback is twice as slow.
            readyAt = Time.time + Mathf.Max(.05f, animationSeconds);
            WeaponAnimator.speed = .5f / Mathf.Max(.05f, animationSeconds);
            WeaponAnimator.Play("Fire", 0, 0f);
            // Subscribers receive the muzzle's world position and its right axis as the shot
            // direction.
            Shot?.Invoke(Muzzle.position, Muzzle.right);
            return true;
        }
    }
}
