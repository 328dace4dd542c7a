/*
 * Marks a train car as a workplace for crew and registers it in a shared static set while enabled.
 * Most members forward to the cannon installed by a sibling WeaponMount. Without a weapon they
 * fall back to defaults: not loaded, infinite reload, 0.05 accuracy, load and aim points at Entry,
 * and commands that do nothing or return false. Its own logic decides whether a crew member stands
 * inside the wagon, whether the car needs repair and how fast crew heal here.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace FutureTrain
{
    public sealed class WorkWagon : MonoBehaviour
    {
        /// <summary>
        /// Shared by all wagons; membership follows the component's enabled state.
        /// </summary>
        public static readonly HashSet<WorkWagon> Active = new HashSet<WorkWagon>();
        public WagonJob Job;
        public bool PlayerOwned = true;
        [FormerlySerializedAs("HealingPerSecond")]
        [SerializeField] private float fallbackHealingPerSecond = 10f;
        public float Floor = 0.9f;
        public float WalkHalfWidth = 1.1f;

        private void OnEnable()
        {
            Active.Add(this);
        }

        private void OnDisable()
        {
            Active.Remove(this);
            // Suspends the weapon so it stops working while the wagon is inactive.
            if (Weapon) Weapon.Suspend();
        }

        public WeaponMount Mount => GetComponent<WeaponMount>();
        public CannonWeapon Weapon => Mount ? Mount.InstalledWeapon : null;
        public bool CanBeTargeted => isActiveAndEnabled && GetComponent<TrainCar>();
        public bool CanOperateWeapon => Weapon && Weapon.Operational;

        public bool Contains(CrewAgent crew)
        {
            if (!crew || !crew.IsAlive || !crew.isActiveAndEnabled) return false;
            Vector3 p = transform.InverseTransformPoint(crew.transform.position);
            // Inside means local x within ±1.9 and y within 0.4 of Floor. With Floor 0.9, a crew
            // member at local y 0.6 counts and one at y 1.35 does not.
            return Mathf.Abs(p.x) < 1.9f && Mathf.Abs(p.y - Floor) < 0.4f;
        }

        public bool NeedsRepair
        {
            get
            {
                var car = GetComponent<TrainCar>();
                var fire = GetComponent<WagonFire>();
                // A burning wagon does not need repair, so crew are not drawn to repair it until
                // the fire is out.
                return isActiveAndEnabled && car && car.Health < car.MaxHealth &&
                    (!fire || !fire.IsBurning);
            }
        }

        public float HealingPerSecond
        {
            get
            {
                var car = GetComponent<TrainCar>();
                // The serialized fallback applies only without a TrainCar or its level settings; a
                // negative level rate reads as 0.
                if (!car || car.LevelSettings == null) return fallbackHealingPerSecond;
                return Mathf.Max(0f, car.LevelSettings.CrewHealingPerSecond);
            }
        }
        public bool Operational
        {
            get
            {
                var car = GetComponent<TrainCar>();
                // A wagon with no TrainCar counts as operational whenever it is active and
                // enabled.
                return isActiveAndEnabled && (!car || !car.IsDestroyed);
            }
        }
        public Vector3 Entry => transform.TransformPoint(new Vector3(0f, Floor, 0f));

        public CannonSettings Settings
        {
            get => Weapon ? Weapon.Settings : null;
            // The setters do nothing when no weapon is installed.
            set { if (Weapon) Weapon.Settings = value; }
        }
        public CannonVisual Cannon
        {
            get => Weapon ? Weapon.Visual : null;
            set { if (Weapon) Weapon.Visual = value; }
        }
        public CrewAgent Operator => Weapon ? Weapon.Operator : null;
        public bool Loaded => Weapon && Weapon.Loaded;
        public float ReloadProgress => Weapon ? Weapon.ReloadProgress : 0f;
        public WorkWagon Target => Weapon ? Weapon.Target : null;
        public bool HasOperator => Weapon && Weapon.HasOperator;
        public float EffectiveReloadSeconds => Weapon ? Weapon.EffectiveReloadSeconds : float.PositiveInfinity;
        /// <summary>
        /// With no weapon, accuracy defaults to 0.05 and reload time to infinity.
        /// </summary>
        public float EffectiveAccuracy => Weapon ? Weapon.EffectiveAccuracy : 0.05f;
        public Vector3 LoadPoint => Weapon ? Weapon.LoadPoint : Entry;
        public Vector3 AimPoint => Weapon ? Weapon.AimPoint : Entry;

        public bool SetTarget(WorkWagon target) => Weapon && Weapon.SetTarget(target);
        public void TickCombat(float dt) { if (Weapon) Weapon.TickCombat(dt); }
        public void ResetForBattle() { if (Weapon) Weapon.ResetForBattle(); }
        public bool Claim(CrewAgent crew) => Weapon && Weapon.Claim(crew);
        public void Release(CrewAgent crew) { if (Weapon) Weapon.Release(crew); }
        public bool TryFire(out float damage, out Vector3 direction)
        {
            // The outputs are zeroed first, so a false result always leaves 0 damage and a zero
            // direction.
            damage = 0f; direction = Vector3.zero;
            return Weapon && Weapon.TryFire(out damage, out direction);
        }
    }
}
