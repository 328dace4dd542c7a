/*
 * Runs a fire on a wagon. When the car's HealthChanged reports it destroyed, the fire starts at
 * the settings' initial strength, swaps the body sprite and hides the weapon; a revival reverses
 * all of this. Up to three crew claim firefighting slots. Each Advance sums their rates, lowers
 * Strength, awards experience and burns every crew member inside the wagon. Flames animate with
 * the fire's age and grow with its intensity; the static Active set holds enabled fires. Cache
 * must run before car or settings are used, which is why several entry points call it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    [RequireComponent(typeof(TrainCar))]
    public sealed class WagonFire : MonoBehaviour
    {
        public const int MaxFirefighters = 3;
        private readonly List<CrewAgent> occupants = new List<CrewAgent>();
        private readonly CrewAgent[] helpers = new CrewAgent[MaxFirefighters];
        private readonly float[] helperRates = new float[MaxFirefighters];
        public static readonly HashSet<WagonFire> Active = new HashSet<WagonFire>();

        public float Strength { get; private set; }
        public bool IsBurning => Strength > 0f;
        public float Intensity => Settings
            ? Mathf.Clamp01(Strength / Mathf.Max(1f, Settings.InitialStrength))
            : 0f;
        public SpriteRenderer Body;
        public SpriteRenderer[] Flames;
        public GameObject Weapon;
        private TrainCar car;
        private Sprite intact;
        private bool destroyed;
        private bool weaponWasActive;
        private float age;

        public bool Ignite(float strength, float maximum)
        {
            Cache();
            if (!isActiveAndEnabled || !Settings || strength <= 0f ||
                float.IsNaN(strength) || float.IsInfinity(strength) ||
                maximum <= 0f || float.IsNaN(maximum) || float.IsInfinity(maximum)) return false;
            // Adds strength up to the cap but never lowers a fire already above it: strength 8,
            // cap 5, plus 3 stays 8.
            Strength = Mathf.Max(Strength, Mathf.Min(maximum, Strength + strength));
            RenderFire();
            return true;
        }

        public void ClearFire()
        {
            Strength = 0f;
            age = 0f;
            RenderFire();
        }

        public FireSettings Settings => car && car.Settings ? car.Settings.Fire : null;

        public bool CanClaim(CrewAgent crew)
        {
            // A slot counts as free if it is empty, held by this crew member, or held by someone
            // who has left the wagon or switched duty.
            if (!IsBurning || !Contains(crew) || crew.ExtinguishMultiplier <= 0f) return false;
            foreach (var helper in helpers)
                if (!helper || helper == crew || !Contains(helper) || helper.FireDuty != this) return true;
            return false;
        }

        public void Release(CrewAgent crew)
        {
            for (int i = 0; i < helpers.Length; i++) if (helpers[i] == crew) helpers[i] = null;
        }

        public int Claim(CrewAgent crew)
        {
            if (!IsBurning || !Contains(crew) || crew.ExtinguishMultiplier <= 0f) return -1;
            // Returning the existing slot stops one crew member from holding two.
            for (int i = 0; i < helpers.Length; i++) if (helpers[i] == crew) return i;
            for (int i = 0; i < helpers.Length; i++)
                if (!helpers[i] || !Contains(helpers[i]) || helpers[i].FireDuty != this)
                {
                    helpers[i] = crew;
                    return i;
                }
            return -1;
        }

        /// <summary>
        /// Slots are spaced 0.72 apart starting at x = -0.8, so slot 2 stands at 0.64 in local
        /// space.
        /// </summary>
        public Vector3 WorkPosition(int slot) =>
            transform.TransformPoint(new Vector3(-.8f + slot * .72f, .9f, 0f));

        private void Awake()
        {
            Cache();
        }

        private void Cache()
        {
            if (!car) car = GetComponent<TrainCar>();
            if (!intact && Body) intact = Body.sprite;
        }

        private void OnEnable()
        {
            Cache();
            if (Flames != null)
                foreach (var flame in Flames)
                    if (flame) flame.gameObject.layer = gameObject.layer;
            // Syncs with the current health right after subscribing, so a car that is already
            // destroyed when enabled shows fire at once.
            car.HealthChanged += HealthChanged;
            Active.Add(this);
            HealthChanged(car);
        }

        private void OnDisable()
        {
            if (car) car.HealthChanged -= HealthChanged;
            Active.Remove(this);
        }

        private void HealthChanged(TrainCar changed)
        {
            bool isDestroyed = changed.IsDestroyed;
            // The destroyed flag makes this edge-triggered: repeated events while destroyed do not
            // restart the fire.
            if (isDestroyed && !destroyed)
            {
                destroyed = true;
                Strength = Settings ? Mathf.Max(1f, Settings.InitialStrength) : 0f;
                age = 0f;
                if (Body && changed.Settings && changed.Settings.DestroyedBody)
                    Body.sprite = changed.Settings.DestroyedBody;
                // The weapon is hidden only when no WeaponMount is on this object, and its earlier
                // active state is restored on revival.
                if (Weapon && !GetComponent<WeaponMount>())
                {
                    weaponWasActive = Weapon.activeSelf;
                    Weapon.SetActive(false);
                }
            }
            else if (!isDestroyed && destroyed)
            {
                destroyed = false;
                Strength = 0f;
                if (Body) Body.sprite = intact;
                if (Weapon && !GetComponent<WeaponMount>())
                    Weapon.SetActive(weaponWasActive);
            }
            RenderFire();
        }

        public bool Contains(CrewAgent crew)
        {
            if (!crew || !crew.isActiveAndEnabled || !crew.IsAlive) return false;
            var local = transform.InverseTransformPoint(crew.transform.position);
            // Occupancy is a local box: x strictly within ±1.9 and y from 0.55 to 1.4.
            return Mathf.Abs(local.x) < 1.9f && local.y >= .55f && local.y <= 1.4f;
        }

        private void Update()
        {
            // Simulation pauses whenever the time scale is zero.
            if (Time.timeScale > 0f) Advance(Time.deltaTime);
        }

        public void Advance(float dt)
        {
            Cache();
            if (!IsBurning || !Settings) return;
            dt = Mathf.Max(0f, dt);
            float rate = 0f;
            occupants.Clear();
            foreach (var crew in CrewAgent.Active)
                if (Contains(crew)) occupants.Add(crew);
            for (int slot = 0; slot < helpers.Length; slot++)
            {
                var helper = helpers[slot];
                // Only helpers still inside and fighting this fire add to the rate. The base is at
                // least 0.1 per second before the crew multiplier.
                helperRates[slot] = helper && Contains(helper) && helper.FightingFire == this
                    ? Mathf.Max(.1f, Settings.ExtinguishPerCrewPerSecond) * helper.ExtinguishMultiplier
                    : 0f;
                rate += helperRates[slot];
            }
            // If the fire would go out mid-step, experience and crew damage only cover the time
            // until it does: strength 2, rate 4 and dt 1 give 0.5 seconds.
            float elapsed = rate > 0f ? Mathf.Min(dt, Strength / rate) : dt;
            for (int slot = 0; slot < helpers.Length; slot++)
                if (helperRates[slot] > 0f)
                    helpers[slot].AwardSkillExperience(
                        CrewSkill.Firefighting, helperRates[slot] * elapsed);
            foreach (var crew in occupants)
                crew.TakeFireDamage(Mathf.Max(0f, Settings.CrewDamagePerSecond) * elapsed);
            Strength = Mathf.Max(0f, Strength - rate * elapsed);
            // Age uses the full step so the flame animation keeps its pace.
            age += dt;
            RenderFire();
        }

        private void RenderFire()
        {
            if (Flames == null) return;
            for (int i = 0; i < Flames.Length; i++)
            {
                var flame = Flames[i];
                if (!flame) continue;
                bool visible = IsBurning && Settings && Settings.Frames != null && Settings.Frames.Length > 0;
                flame.enabled = visible;
                if (!visible) continue;
                // Each flame is offset by five frames so they do not animate in sync.
                int frame = (Mathf.FloorToInt(age * Settings.FramesPerSecond) + i * 5) % Settings.Frames.Length;
                flame.sprite = Settings.Frames[frame];
                float intensity = Intensity;
                // As intensity goes from 0 to 1, scale runs from 0.25 to 0.95 and alpha from 0.35
                // to 0.92.
                flame.transform.localScale = Vector3.one * Mathf.Lerp(.25f, .95f, intensity);
                flame.color = new Color(1f, 1f, 1f, Mathf.Lerp(.35f, .92f, intensity));
            }
        }
    }
}
