/*
 * Holds the tuning for a cannon as an asset and runs one cannon's combat loop from it. Each frame
 * TickCombat first uses up any opening delay, then advances reload at the EffectiveReloadSeconds
 * rate and fires once loaded with a target. TryFire rolls hit or miss against EffectiveAccuracy
 * and passes the shot to CannonProjectile.Launch. A crew member claimed as operator speeds reload
 * and raises accuracy while HasOperator holds, and earns Loading and Aiming experience.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Cannon Settings", fileName = "CannonSettings")]
    public sealed class CannonSettings : ScriptableObject
    {
        /// <summary>
        /// Bounds for the hit chance, shared by BaseAccuracy and EffectiveAccuracy.
        /// </summary>
        public const float MinimumAccuracy = 0.05f, MaximumAccuracy = 0.95f;
        [Min(0f)] public float Damage=25f;
        public string DisplayName = "Базовая пушка";
        [Tooltip("Базовая вероятность попадания. 0.05 = 5%, 0.95 = 95%. Итог с экипажем также ограничен 5–95%.")]
        [Range(MinimumAccuracy, MaximumAccuracy)] public float Accuracy = 0.85f;
        [Tooltip("Время полной перезарядки в секундах. Меньше — быстрее.")]
        [Min(0.1f)] public float ReloadSeconds = 3f;

        [Header("Помощь одного оператора")]
        [Tooltip("Множитель скорости зарядки с экипажем. 1.5 = в полтора раза быстрее.")]
        [Min(1f)] public float CrewReloadMultiplier = 1.5f;
        [Tooltip("Прибавка оператора к вероятности попадания, умножается на его расовый бонус и навык. Итог не выше 95%.")]
        [Range(0f,1f)] public float CrewAccuracyBonus = 0.10f;

        /// <summary>
        /// Share of a shell's hull damage dealt to each crew member inside the hit wagon.
        /// </summary>
        [Range(0f, 1f)] public float CrewDamageFraction;
        [Header("Поджог при попадании в корпус")]
        [Range(0f, 1f)] public float IgnitionChance;
        [Min(0f)] public float IgnitionStrength = 40f;
        [Tooltip("Максимальная сила пожара от повторных зажигательных попаданий.")]
        [Min(1f)] public float MaxIgnitionStrength = 100f;

        [Header("Выстрел")]
        [Min(0.05f)] public float ShotAnimationSeconds = 0.5f;
        [Min(0.1f)] public float FlightSeconds = 1.4f;
        [Tooltip("Отступ точки промаха от края выбранного вагона.")]
        [Min(0.1f)] public float MissOffset = 1f;
        [Min(0.01f)] public float ProjectileScale = 1.6f;
        [Tooltip("Угол носа на исходном спрайте, для правильного поворота по траектории.")]
        public float ProjectileSpriteAngle = 45f;
        public Sprite ProjectileSprite;
        public Color ProjectileTint=Color.white;
        [Header("Взрыв попадания")]
        public CannonImpact ImpactPrefab; [Min(0.01f)] public float ImpactScale=1.35f; [Min(0.1f)] public float ImpactSeconds=1f;
        public float ReloadDuration { get { return Mathf.Max(0.1f, ReloadSeconds); } }
        /// <summary>
        /// NaN falls to the minimum; 1.2 becomes 0.95 and 0 becomes 0.05.
        /// </summary>
        public float BaseAccuracy { get { return float.IsNaN(Accuracy) ? MinimumAccuracy : Mathf.Clamp(Accuracy, MinimumAccuracy, MaximumAccuracy); } }
        private void OnValidate() { Accuracy = BaseAccuracy; }
    }

    /// <summary>Actual turret. WorkWagon owns a WeaponMount; this component owns only combat state and behaviour.</summary>
    [DisallowMultipleComponent]
    public sealed class CannonWeapon : MonoBehaviour
    {
        public CannonSettings Settings;
        public CannonVisual Visual;
        /// <summary>
        /// Looked up on every access, so Wagon follows whichever mount is the parent.
        /// </summary>
        public WeaponMount Mount { get { return GetComponentInParent<WeaponMount>(); } }
        public WorkWagon Wagon { get { return Mount ? Mount.Wagon : null; } }
        public CrewAgent Operator { get; private set; }
        public WorkWagon Target { get; private set; }
        public bool Loaded { get; private set; }
        public float ReloadProgress { get; private set; }
        public bool HasFired { get; private set; }
        private readonly Dictionary<CrewAgent,float> reloadContributions=new Dictionary<CrewAgent,float>();

        /// <summary>Single authored place for the Quick-only doubling rule.</summary>
        public static float DamageFor(CannonSettings settings, bool quickPlayer) { return Mathf.Max(0f, settings.Damage)*(quickPlayer ? 2f:1f); }

        /// <summary>Starting combat cannot share its simultaneous first shot. While this timer runs Loaded remains false.</summary>
        public float OpeningReloadDelay { get; private set; }
        /// <summary>
        /// NaN and infinite values keep the current delay, and negative values become 0.
        /// </summary>
        public void DelayOpeningReload(float seconds) { if (!float.IsNaN(seconds) && !float.IsInfinity(seconds)) OpeningReloadDelay=Mathf.Max(0f,seconds); }

        /// <summary>
        /// The cannon must also be the mount's installed weapon; one that is merely parented under
        /// the mount doesn't count.
        /// </summary>
        public bool Operational { get { return isActiveAndEnabled && Mount && Mount.isActiveAndEnabled && Mount.InstalledWeapon == this && Wagon && Wagon.Operational && Settings && Visual; } }
        /// <summary>
        /// The operator counts only while inside the wagon, headed for it, and loading, moving to
        /// the sight or aiming.
        /// </summary>
        public bool HasOperator { get { return Operator && Wagon && Wagon.Contains(Operator) && Operator.Destination == Wagon && (Operator.State==CrewTask.Loading || Operator.State==CrewTask.MovingToSight || Operator.State==CrewTask.Aiming); } }
        /// <summary>
        /// Only the part of the multiplier above 1 is scaled: 3 s at 1.5 with an operator bonus of
        /// 1 gives 2 s, and a bonus of 2 gives 1.5 s. Without settings the result is infinite, so
        /// reload makes no progress.
        /// </summary>
        public float EffectiveReloadSeconds { get { return Settings ? Settings.ReloadDuration / (HasOperator ? 1f + Mathf.Max(0f, Settings.CrewReloadMultiplier-1f) * Operator.CannonReloadBonusMultiplier : 1f) : float.PositiveInfinity; } }
        /// <summary>
        /// A base of 0.85 plus a bonus of 0.10 gives 0.95; with a bonus multiplier of 2 it would
        /// reach 1.05, which is clamped to 0.95.
        /// </summary>
        public float EffectiveAccuracy { get { return Settings ? Mathf.Clamp(Settings.BaseAccuracy + (HasOperator ? Mathf.Max(0f, Settings.CrewAccuracyBonus) * Operator.CannonAccuracyBonusMultiplier : 0f), CannonSettings.MinimumAccuracy, CannonSettings.MaximumAccuracy) : CannonSettings.MinimumAccuracy; } }
        public Vector3 LoadPoint { get { return Visual && Visual.LoadingStation ? Visual.LoadingStation.position : (Wagon ? Wagon.Entry : transform.position); } }
        public Vector3 AimPoint  { get { return Visual && Visual.AimingStation  ? Visual.AimingStation.position  : (Wagon ? Wagon.Entry : transform.position); } }

        private void Update() { if (Time.timeScale > 0f && Time.deltaTime > 0f) TickCombat(Time.deltaTime); }
        private void OnDisable() { Suspend(); }

        /// <summary>Destroy-safe cleanup: drops the target, pending reload credit and the operator.</summary>
        public void Suspend()
        { Target=null; reloadContributions.Clear(); CrewAgent op=Operator; Operator=null; if(op) op.Cancel(); }

        /// <summary>
        /// Each battle starts unloaded, so the first shot needs a full reload.
        /// </summary>
        public void ResetForBattle()
        { Suspend(); Loaded=false; HasFired=false; ReloadProgress=0f; OpeningReloadDelay=0f; if(Visual)Visual.ResetForBattle(); }

        public bool SetTarget(WorkWagon target)
        {
            // A null target always succeeds and clears the aim, even if the cannon isn't
            // operational.
            if (!target) { Target = null; return true; }
            // Same-side or untargetable wagons are refused, and the previous target stays.
            if (!Operational || target.PlayerOwned==Wagon.PlayerOwned || !target.CanBeTargeted) return false;
            Target = target; return true;
        }

        public bool Claim(CrewAgent crew)
        { if (!Operational || !crew || !crew.IsAlive || !crew.isActiveAndEnabled || crew.PlayerControlled != Wagon.PlayerOwned || (Operator && Operator != crew)) return false; Operator = crew; return true; }
        /// <summary>
        /// Ignored unless the crew member is the current operator.
        /// </summary>
        public void Release(CrewAgent crew) { if (Operator == crew) Operator = null; }

        public void TickCombat(float dt)
        {
            if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt)) return;
            // Loaded and ReloadProgress survive this; only the target, the operator and the reload
            // credit are dropped.
            if (!Operational) { Suspend(); return; }
            if (OpeningReloadDelay>0f)
            {
                // The delay consumes the start of the step: a delay of 0.3 and a dt of 0.5 leave
                // 0.2 s for reloading.
                float step=Mathf.Min(dt,OpeningReloadDelay);
                OpeningReloadDelay-=step; dt-=step;
                if(dt<=0f) return;
            }
            if (Target && !Target.CanBeTargeted) Target = null;
            if (!Loaded)
            {
                float before=ReloadProgress;
                // The rate is re-read every frame, so gaining or losing an operator mid-reload
                // changes the speed from then on.
                ReloadProgress=Mathf.Clamp01(ReloadProgress+dt/EffectiveReloadSeconds);
                Loaded=ReloadProgress>=1f;
                if(HasOperator)
                {
                    float alreadyCredited; reloadContributions.TryGetValue(Operator,out alreadyCredited);
                    // Each operator is credited with the share of the load progress made while operating.
                    reloadContributions[Operator]=alreadyCredited+ReloadProgress-before;
                }
                if(Loaded)
                {
                    // Everyone who helped during this load is credited, including crew who have
                    // since left; destroyed crew are skipped.
                    foreach(KeyValuePair<CrewAgent,float> assistance in reloadContributions)
                        if(assistance.Key) assistance.Key.AwardSkillExperience(CrewSkill.Loading,assistance.Value);
                    reloadContributions.Clear();
                }
            }
            // A refused shot leaves the cannon loaded, and it retries next frame.
            if (Loaded && Target) { TryFire(out _, out _); }
        }

        public bool TryFire(out float damage, out Vector3 direction)
        {
            damage=0f; direction=Vector3.zero;
            // The out values stay zero whenever no shot is fired.
            if (!Loaded || !Operational || !Target || !Target.CanBeTargeted || !Visual.Muzzle) return false;
            if (!Visual.Fire(Settings.ShotAnimationSeconds)) return false;
            HasFired = true;
            RogueRun.PlayBattleSound("BasicShot", Wagon.PlayerOwned ? 0.75f : 0.48f);
            RogueRun run=RogueRun.Instance;
            damage=DamageFor(Settings,Wagon.PlayerOwned && run && run.IsQuickRun);
            // Shells travel along the muzzle's local right axis, expressed in world space.
            direction = Visual.Muzzle.TransformVector(Vector3.right).normalized;
            CannonProjectile.Launch(this, Target, damage, Random.value < EffectiveAccuracy, direction);
            // Successful hit/miss selection is the deliberate action; impact and later damage add no Aiming XP.
            if(HasOperator) Operator.AwardSkillExperience(CrewSkill.Aiming,1f);
            Loaded = false; ReloadProgress = 0f;
            if (Operator) Operator.ReloadAfterShot();
            return true;
        }
    }
}
