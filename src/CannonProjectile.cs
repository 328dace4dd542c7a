/*
 * Flies one cannon shell as a sprite over a fixed duration and applies its result when it arrives.
 * Launch copies the tuning values it needs from the firing weapon's settings and fixes the impact
 * point on the target, or beside it for a miss. Advance splits the flight at its midpoint: the
 * first half climbs out of the source camera's view, and the second half drops into the target
 * camera's view on the target's layer, where a shield may absorb the shell once. On arrival,
 * damage goes to the hull and the crew inside and may ignite the wagon. The static Active set lets
 * a battle clear all shells at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    /// <summary>
    /// One visible shell fired by a wagon cannon. For the second half of its flight it moves on the target wagon's layer
    /// towards the impact point, where a shield may absorb it first. The hit/miss roll is decided at launch.
    /// </summary>
    public sealed class CannonProjectile : MonoBehaviour
    {
        /// <summary>
        /// Kept in sync by OnEnable and OnDisable, so disabling or destroying a shell removes it.
        /// </summary>
        public static readonly HashSet<CannonProjectile> Active = new HashSet<CannonProjectile>();
        private WorkWagon target; private Camera sourceCamera, targetCamera; private Vector3 origin, direction, impact;
        private float age, duration, damage; private float spriteAngle;
        /// <summary>
        /// shieldProcessed lets a shield absorb a hit at most once, either during flight or on
        /// arrival.
        /// </summary>
        private bool hit, resolved, shieldProcessed;
        private int targetLayer; private CannonImpact impactPrefab; private float impactScale, impactSeconds;
        private float ignitionChance, ignitionStrength, maxIgnitionStrength, crewDamageFraction;
        public WorkWagon Target { get { return target; } }
        public float ExpectedDamage { get; private set; }
        public bool Pending { get { return !resolved; } }
        public static void ClearBattle()
        {
            // Iterates a copy because SetActive(false) runs OnDisable, which removes the shell
            // from Active mid-loop; resolved makes Pending false before the deferred Destroy runs.
            foreach (CannonProjectile cannonProjectile in new List<CannonProjectile>(Active))
                if (cannonProjectile)
                {
                    cannonProjectile.resolved = true;
                    cannonProjectile.gameObject.SetActive(false);
                    Destroy(cannonProjectile.gameObject);
                }
            foreach (CannonImpact cannonImpact in FindObjectsByType<CannonImpact>(FindObjectsSortMode.None))
            {
                cannonImpact.gameObject.SetActive(false);
                Destroy(cannonImpact.gameObject);
            }
        }
        private void OnEnable() { Active.Add(this); }
        private void OnDisable() { Active.Remove(this); }

        public static CannonProjectile Launch(WorkWagon source, WorkWagon target, float damage, bool hit, Vector3 direction)
        {
            // A null wagon passes a null weapon, which the overload below rejects with null.
            return Launch(source ? source.Weapon : null, target, damage, hit, direction);
        }

        public static CannonProjectile Launch(CannonWeapon source, WorkWagon target, float damage, bool hit, Vector3 direction)
        {
            if (!source || !source.Wagon || !source.Visual || !source.Visual.Muzzle || !source.Settings || !target) return null;
            GameObject go = new GameObject("Cannon shell") { layer = source.gameObject.layer };
            CannonProjectile projectile = go.AddComponent<CannonProjectile>();
            projectile.target = target; projectile.damage = damage;
            // On-hit damage weighted by hit chance: 25 damage at 0.85 accuracy expects 21.25. It
            // ignores the actual roll and becomes the post-shield damage if a shield takes the
            // shell.
            projectile.ExpectedDamage = Mathf.Max(0f, damage) * source.EffectiveAccuracy;
            projectile.hit = hit;
            projectile.direction = direction;
            projectile.origin = source.Visual.Muzzle.position;
            projectile.duration = Mathf.Max(0.1f, source.Settings.FlightSeconds);
            projectile.spriteAngle = source.Settings.ProjectileSpriteAngle;
            projectile.crewDamageFraction = Mathf.Clamp01(source.Settings.CrewDamageFraction);
            projectile.ignitionChance = source.Settings.IgnitionChance;
            projectile.ignitionStrength = source.Settings.IgnitionStrength;
            projectile.maxIgnitionStrength = source.Settings.MaxIgnitionStrength;
            projectile.impactPrefab = source.Settings.ImpactPrefab;
            projectile.impactScale = source.Settings.ImpactScale;
            projectile.impactSeconds = source.Settings.ImpactSeconds;
            projectile.impact = target.transform.TransformPoint(new Vector3(0f, 1.1f, 0f));
            // A miss lands 2 plus MissOffset units to a random side, so MissOffset 1 puts it 3
            // units away.
            if (!hit) projectile.impact.x += (Random.value < 0.5f ? -1 : 1) * (2f + Mathf.Max(0.1f, source.Settings.MissOffset));
            projectile.targetLayer = target.gameObject.layer;
            TrainSplitView view = FindFirstObjectByType<TrainSplitView>();
            if (view)
            {
                // Without a split view both cameras stay null, and Advance falls back to heights 5
                // units above origin and impact.
                projectile.sourceCamera = source.Wagon.PlayerOwned ? view.PlayerCamera : view.EnemyCamera;
                projectile.targetCamera = target.PlayerOwned ? view.PlayerCamera : view.EnemyCamera;
            }
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = source.Settings.ProjectileSprite; renderer.color = source.Settings.ProjectileTint;
            renderer.sortingOrder = 100;
            go.transform.localScale = Vector3.one * Mathf.Max(0.01f, source.Settings.ProjectileScale);
            go.transform.position = projectile.origin;
            go.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - projectile.spriteAngle);
            return projectile;
        }

        /// <summary>
        /// DestroyImmediate is needed outside play mode, where Destroy can't be used.
        /// </summary>
        private void Resolve() { resolved = true; if (Application.isPlaying) Destroy(gameObject); else DestroyImmediate(gameObject); }
        private void Update() { if (Time.timeScale > 0f && Time.deltaTime > 0f) Advance(Time.deltaTime); }

        public void Advance(float dt)
        {
            if (resolved) return;
            // Read before age grows so that the frame crossing the midpoint can be detected below.
            float previousT = Mathf.Clamp01(age / duration);
            age += Mathf.Max(0f, dt);
            float t = Mathf.Clamp01(age / duration);
            Vector3 shellStart = transform.position;
            if (t < 0.5f)
            {
                float exitY = sourceCamera ? sourceCamera.transform.position.y + sourceCamera.orthographicSize : origin.y + 5f;
                // Distance along direction to the top of the source view. With direction (0.6,
                // 0.8), origin y 0 and a camera at y 0 of size 5, exitDistance is 5 / 0.8 = 6.25.
                // A flat or downward direction counts as y 0.1, and the distance is never under 1.
                float exitDistance = Mathf.Max(1f, (exitY - origin.y) / Mathf.Max(0.1f, direction.y));
                transform.position = Vector3.Lerp(origin, origin + direction * exitDistance, t * 2f);
            }
            else
            {
                // In the second half the shell moves on the target's layer, entering from above the target view.
                gameObject.layer = targetLayer;
                float enterY = targetCamera ? targetCamera.transform.position.y + targetCamera.orthographicSize : impact.y + 5f;
                // The entry point sits as far back horizontally as it is above the impact, which
                // gives a 45-degree descent. For example, enterY 5 and impact y 1.1 start the
                // descent 3.9 units back.
                Vector3 enterFrom = new Vector3(impact.x - (enterY - impact.y) * Mathf.Sign(direction.x), enterY, 0f);
                transform.position = Vector3.Lerp(enterFrom, impact, (t - 0.5f) * 2f);

                if (hit && target && !shieldProcessed)
                {
                    TrainShield shield = target.GetComponentInParent<TrainShield>();
                    if (shield) shield.RefreshCapacity();
                    TrainShieldVisual visual = shield ? shield.GetComponent<TrainShieldVisual>() : null;
                    // On the frame that crosses the midpoint, the previous position is still in
                    // the source view, so the tested segment starts at enterFrom instead.
                    if (shield && shield.Active && visual &&
                        visual.IntersectSegment(previousT < 0.5f ? enterFrom : shellStart, transform.position, out Vector3 contact))
                    {
                        damage = AbsorbShield(shield, damage, contact);
                        shieldProcessed = true;
                        ExpectedDamage = damage;
                        // A fully absorbed shell stops at the contact point and skips the arrival
                        // handling below.
                        if (damage <= 0f) { transform.position = contact; Resolve(); return; }
                    }
                }
            }

            Vector3 delta = transform.position - shellStart;
            // Rotation is kept when the shell barely moved, because a near-zero delta gives no
            // usable angle.
            if (delta.sqrMagnitude > 0.00001f)
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg - spriteAngle);
            if (t >= 1f)
            {
                resolved = true;
                if (!hit && target && target.CanBeTargeted && GameHUD.Instance)
                    GameHUD.Instance.ShowShotResult(targetCamera, target.transform.position, "Промах");
                if (hit && target && target.CanBeTargeted)
                {
                    TrainCar car = target.GetComponent<TrainCar>();
                    if (!shieldProcessed)
                    {
                        TrainShield shield = target.GetComponentInParent<TrainShield>();
                        // A hit that never crossed the visible shield is still offered to the
                        // shield here, at the impact point.
                        if (shield) damage = AbsorbShield(shield, damage, impact);
                    }
                    if (damage > 0f)
                    {
                        CannonImpact.Spawn(impactPrefab, impact, targetLayer, impactScale, impactSeconds);
                        bool rebuilding = car.IsDestroyed;
                        // dealt only feeds the HUD number, capped by remaining health or rebuild
                        // work; the full damage still goes to TakeHullDamage.
                        float dealt = Mathf.Min(rebuilding ? car.RebuildWork : car.Health, damage);
                        if (GameHUD.Instance && dealt > 0f) GameHUD.Instance.ShowShotResult(targetCamera, target.transform.position, (rebuilding ? "Восстановление −" : "Урон ") + dealt.ToString("0.#"));
                        RogueRun.PlayBattleSound("HullHit", 0.65f);
                        if (crewDamageFraction > 0f)
                        {
                            List<CrewAgent> inside = new List<CrewAgent>();
                            foreach (CrewAgent crew in CrewAgent.Active) if (target.Contains(crew)) inside.Add(crew);
                            // Each crew member inside takes the same share; 25 damage at a
                            // fraction of 0.2 deals 5 to each.
                            foreach (CrewAgent crew in inside) crew.TakeDamage(damage * crewDamageFraction);
                        }
                        car.TakeHullDamage(damage);
                        // Ignition is rolled only when damage got through, and a chance above 1
                        // counts as 1.
                        if (ignitionChance > 0f && Random.value < Mathf.Clamp01(ignitionChance))
                        {
                            WagonFire fire = target.GetComponent<WagonFire>();
                            if (fire) fire.Ignite(ignitionStrength, maxIgnitionStrength);
                        }
                    }
                }
                Resolve();
            }
        }

        private static float AbsorbShield(TrainShield shield, float incoming, Vector3 contact)
        {
            float leftover = shield.Absorb(incoming, contact);
            // The shield sound plays only when the shield actually removed some damage.
            if (leftover < incoming) RogueRun.PlayBattleSound("ShieldHit", 0.6f);
            return leftover;
        }
    }
}
