/*
 * Pools every working shield generator on the train into one shield. Capacity, regeneration,
 * delays and restart fraction are recomputed from the cars on Start and at the start of each
 * Advance and Absorb, so generators switching on or off take effect at once. Update advances the
 * shield only while the time scale is above zero. Absorb takes damage from the shield first and
 * returns the rest. A hit delays regeneration, and emptying the shield turns it off until it
 * recharges to the restart fraction.
 */
using UnityEngine;

namespace FutureTrain
{
    [RequireComponent(typeof(TrainLayout))]
    public sealed class TrainShield : MonoBehaviour
    {
        private TrainLayout train;
        private bool initialized;
        private bool online;
        private float hitDelay;
        private float breakDelay;
        private float restartFraction;

        public float Health { get; private set; }
        public float MaxHealth { get; private set; }
        public float Regeneration { get; private set; }
        public float DelayRemaining { get; private set; }
        public bool Active => isActiveAndEnabled && online && Health > 0f && MaxHealth > 0f;
        public Vector3 LastHitPosition { get; private set; }
        /// <summary>
        /// Starts high so that no hit counts as recent. Advance adds elapsed time to it, and Absorb
        /// resets it to 0.
        /// </summary>
        public float LastHitAge { get; private set; } = 100f;
        public string Status
        {
            get
            {
                if (MaxHealth <= 0f) return "Нет генератора";
                if (!Active) return DelayRemaining > 0f ? "Перезапуск" : "Зарядка";
                return DelayRemaining > 0f ? "Задержка" : "Активен";
            }
        }

        private void Start() => RefreshCapacity();
        public void ResetForBattle()
        {
            RefreshCapacity();
            Health = MaxHealth;
            online = MaxHealth > 0f;
            DelayRemaining = 0f;
            LastHitAge = 100f;
        }

        private void Update()
        {
            if (Time.timeScale > 0f) Advance(Time.deltaTime);
        }

        /// <summary>
        /// Destroyed, inactive, disabled, unpowered or unconfigured generators are skipped, and
        /// each counted generator adds at least 1 HP. Two generators at 150 HP and 8/s give 300 max
        /// and 16/s. The first call fills the shield, and later calls clip Health to the new total.
        /// When capacity rises from zero, the shield starts empty and offline.
        /// </summary>
        public void RefreshCapacity()
        {
            if (!train) train = GetComponent<TrainLayout>();
            float total = 0f;
            float regeneration = 0f;
            hitDelay = 0f;
            breakDelay = 0f;
            restartFraction = 0.01f;
            foreach (TrainCar car in train.Cars)
            {
                if (!car || !car.gameObject.activeInHierarchy || car.IsDestroyed) continue;
                ShieldGenerator generator = car.GetComponent<ShieldGenerator>();
                if (!generator || !generator.isActiveAndEnabled || !generator.Powered || !generator.Settings) continue;
                total += Mathf.Max(1f, generator.Settings.MaxHealth);
                regeneration += Mathf.Max(0f, generator.Settings.RegenerationPerSecond);
                hitDelay = Mathf.Max(hitDelay, generator.Settings.HitRechargeDelay);
                breakDelay = Mathf.Max(breakDelay, generator.Settings.BreakRestartDelay);
                restartFraction = Mathf.Max(restartFraction, Mathf.Clamp(generator.Settings.RestartFraction, 0.01f, 1f));
            }

            bool firstCapacity = MaxHealth <= 0f;
            MaxHealth = total;
            Regeneration = regeneration;
            if (!initialized)
            {
                initialized = true;
                Health = total;
                online = total > 0f;
            }
            else
            {
                Health = Mathf.Min(Health, total);
                if (total <= 0f)
                {
                    Health = 0f;
                    online = false;
                    DelayRemaining = 0f;
                }
                else if (firstCapacity)
                {
                    Health = 0f;
                    online = false;
                    DelayRemaining = 0f;
                }
            }
        }

        public void Advance(float dt)
        {
            RefreshCapacity();
            dt = Mathf.Max(0f, dt);
            LastHitAge += dt;
            if (MaxHealth <= 0f) return;
            // Time spent inside the delay does not regenerate: with 1 s remaining and dt 1.5, only
            // 0.5 s counts, which adds 8 HP at 16/s.
            float regenerationTime = Mathf.Max(0f, dt - DelayRemaining);
            DelayRemaining = Mathf.Max(0f, DelayRemaining - dt);
            Health = Mathf.Min(MaxHealth, Health + Regeneration * regenerationTime);
            if (!online && Health >= MaxHealth * restartFraction) online = true;
        }

        public float Absorb(float damage, Vector3 point)
        {
            // Invalid or non-positive damage returns 0, and an inactive shield passes all damage
            // through. With health 50, damage 80 absorbs 50 and returns 30, and the shield
            // switches off with the break delay.
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f) return 0f;
            RefreshCapacity();
            if (!Active) return damage;
            float absorbed = Mathf.Min(Health, damage);
            Health -= absorbed;
            LastHitPosition = point;
            LastHitAge = 0f;
            DelayRemaining = Mathf.Max(0f, hitDelay);
            if (Health <= 0f)
            {
                Health = 0f;
                online = false;
                DelayRemaining = Mathf.Max(0f, breakDelay);
            }
            return Mathf.Max(0f, damage - absorbed);
        }
    }
}
