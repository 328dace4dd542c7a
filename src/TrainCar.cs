/*
 * Tracks a wagon's hull health and upgrade level. Health is set to the current level's maximum on
 * Awake or on the first read, whichever comes first. Damage passes through a TrainShield on a
 * parent, if there is one, and then lowers health. Once health reaches zero the wagon counts as
 * destroyed, and further hull damage erodes rebuild progress instead. Crew work on a destroyed
 * wagon builds up until half the max health is reached, which revives it; a burning WagonFire on
 * the same object blocks every repair, and each change raises HealthChanged.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class TrainCar : MonoBehaviour
    {
        public WagonSettings Settings;

        [SerializeField, Range(1, 3),
         Tooltip("Начальный уровень вагона. Во время забега повышается в магазине.")]
        private int level = 1;

        private float health;
        private float rebuildWork;
        private bool initialized;

        public int Level => Mathf.Clamp(level, 1, 3);

        public WagonLevelSettings LevelSettings =>
            Settings ? Settings.GetLevel(Level) : null;

        /// <summary>
        /// Allowed only before health is initialized; after that, health would not follow the new
        /// level's maximum. The value is clamped to 1..3.
        /// </summary>
        public void ConfigureInitialLevel(int value)
        {
            if (initialized)
                throw new System.InvalidOperationException("Уровень задаётся до инициализации вагона.");
            level = Mathf.Clamp(value, 1, 3);
        }

        internal bool ApplyUpgrade()
        {
            if (Level >= 3 || !Settings || Settings.GetLevel(Level + 1) == null) return false;
            // Keeps the health fraction across the upgrade: 50 of 100 at level 1 becomes 100 of
            // 200 if level 2 has MaxHealth 200.
            float ratio = Health / MaxHealth;
            level = Level + 1;
            health = MaxHealth * ratio;
            HealthChanged?.Invoke(this);
            return true;
        }

        public event System.Action<TrainCar> HealthChanged;
        /// <summary>
        /// Falls back to 100 when there are no settings and is never below 1, so the ratio in
        /// ApplyUpgrade cannot divide by zero.
        /// </summary>
        public float MaxHealth => LevelSettings == null
            ? 100f
            : Mathf.Max(1f, LevelSettings.MaxHealth);
        public float Health
        {
            get
            {
                InitializeHealth();
                return Mathf.Clamp(health, 0f, MaxHealth);
            }
        }

        public bool IsDestroyed => Health <= 0f;
        /// <summary>
        /// Rebuild work only counts while destroyed; once the wagon is revived this reads zero.
        /// </summary>
        public float RebuildWork => IsDestroyed ? rebuildWork : 0f;
        /// <summary>
        /// A rebuild needs crew work equal to half the max health, for example 50 for a 100-health
        /// wagon.
        /// </summary>
        private float RebuildRequired => MaxHealth * 0.5f;
        public float RebuildProgress => Mathf.Clamp01(RebuildWork / RebuildRequired);

        private void Awake()
        {
            InitializeHealth();
        }

        private void InitializeHealth()
        {
            if (!initialized)
            {
                health = MaxHealth;
                initialized = true;
            }
        }

        public void TakeDamage(float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            var shield = GetComponentInParent<TrainShield>();
            if (shield)
                amount = shield.Absorb(amount, transform.position + Vector3.up);
            TakeHullDamage(amount);
        }

        // Direct damage — a shield does not help.
        public void TakeHullDamage(float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            // While destroyed, damage undoes rebuild work rather than health.
            if (IsDestroyed)
                rebuildWork = Mathf.Max(0f, rebuildWork - amount);
            else
                health = Mathf.Max(0f, Health - amount);
            HealthChanged?.Invoke(this);
        }

        public void Repair(float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            var fire = GetComponent<WagonFire>();
            if (fire && fire.IsBurning) return;
            // Any positive repair, even on a destroyed wagon, clears rebuild work and lifts health
            // above zero, which revives it.
            rebuildWork = 0f;
            health = Mathf.Min(MaxHealth, Health + amount);
            HealthChanged?.Invoke(this);
        }

        public float RepairByCrew(float amount)
        {
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return 0f;
            var fire = GetComponent<WagonFire>();
            if (fire && fire.IsBurning) return 0f;
            if (!IsDestroyed)
            {
                float before = Health;
                Repair(amount);
                return Health - before;
            }

            float required = RebuildRequired;
            // Caps the work at what is still missing: with 50 required and 40 done, an amount of
            // 30 applies and returns 10.
            float applied = Mathf.Min(amount, required - rebuildWork);
            rebuildWork += applied;
            // Completing the rebuild revives the wagon at half its max health through Repair,
            // which also resets the rebuild work.
            if (rebuildWork >= required) Repair(required);
            return applied;
        }

        [ContextMenu("Restore Full Health")]
        public void RestoreFullHealth()
        {
            // Setting the flag here stops a later Health read from reinitializing over this value.
            initialized = true;
            rebuildWork = 0f;
            health = MaxHealth;
            HealthChanged?.Invoke(this);
        }

        public Vector3 ShotOrigin => Muzzle ? Muzzle.position : transform.position;

        /// <summary>
        /// Without a muzzle, shots go along the car's local up-right diagonal at 45 degrees.
        /// </summary>
        public Vector3 ShotDirection => Muzzle
            ? Muzzle.right.normalized
            : transform.TransformDirection(new Vector3(1f, 1f, 0f).normalized);

        public Transform LeftCoupler;
        public Transform RightCoupler;
        public Transform Muzzle;
    }
}
