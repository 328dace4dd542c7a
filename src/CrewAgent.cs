/*
 * Drives one crew member each frame as a state machine over CrewTask. An order or an automatic
 * choice sets Destination and State, and Tick then advances movement, firefighting, repair,
 * healing, cannon work or stoking from that state. Speeds, health limit and skill factors are
 * computed on each read from serialized base values, the race from CrewConfiguration and skill
 * progress, so configuration changes apply at once. Cancel is the common reset: it releases claims
 * on the wagon and fire, hides effects and returns to Idle, and most transitions call it before
 * setting new state. Enabled agents are tracked in the static Active set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace FutureTrain
{
    [RequireComponent(typeof(CrewVisual), typeof(CrewConfiguration))]
    public sealed class CrewAgent : MonoBehaviour
    {
        /// <summary>
        /// Shared across all instances; filled in OnEnable and emptied in OnDisable, so disabled
        /// and dead agents are not in it.
        /// </summary>
        public static readonly HashSet<CrewAgent> Active = new HashSet<CrewAgent>();

        public string DisplayName = "Механик";
        public bool PlayerControlled = true;
        /// <summary>
        /// FormerlySerializedAs keeps values already saved under the older field names.
        /// </summary>
        [FormerlySerializedAs("RunSpeed")] [SerializeField] [Min(.01f)] float baseRunSpeed = 1.5f;
        [FormerlySerializedAs("WalkSpeed")] [SerializeField] [Min(.01f)] float baseWalkSpeed = .5f;
        [FormerlySerializedAs("MaxHealth")] [SerializeField] [Min(1)] float baseMaxHealth = 100;
        /// <summary>
        /// The race factor is clamped to at least .01 so speed never reaches zero; e.g. base 1.5
        /// with MovementMultiplier 1.2 gives 1.8, and with no race 1.5.
        /// </summary>
        public float RunSpeed => Mathf.Max(.01f, baseRunSpeed) * (Race ? Mathf.Max(.01f, Race.MovementMultiplier) : 1);
        public float WalkSpeed => Mathf.Max(.01f, baseWalkSpeed) * (Race ? Mathf.Max(.01f, Race.MovementMultiplier) : 1);
        /// <summary>
        /// The clamp is applied after multiplying, so MaxHealth is never below 1; e.g. 100 with
        /// HealthMultiplier .8 gives 80.
        /// </summary>
        public float MaxHealth => Mathf.Max(1, baseMaxHealth * (Race ? Mathf.Max(.01f, Race.HealthMultiplier) : 1));
        public float Health = 55;
        [SerializeField] CrewSkillProgress skills = new CrewSkillProgress();
        /// <summary>
        /// Recreates the progress object if deserialization left the field null.
        /// </summary>
        public CrewSkillProgress Skills => skills ?? (skills = new CrewSkillProgress());
        public CrewSkillSettings SkillSettings => Settings ? Settings.SkillSettings : null;
        public int SkillLevel(CrewSkill skill) => Skills.Level(skill, SkillSettings);
        public float SkillMultiplier(CrewSkill skill) => CrewSkillSettings.Multiplier(SkillLevel(skill));
        public float RacialSkillMultiplier(CrewSkill skill)
        {
            if (!Race) return 1;
            // Racial factors are clamped at 0 so a negative setting disables a skill rather than
            // inverting it; skills without a racial factor get 1.
            return skill switch { CrewSkill.Repair => Mathf.Max(0,Race.RepairMultiplier), CrewSkill.Loading => Mathf.Max(0,Race.CannonReloadBonusMultiplier), CrewSkill.Aiming => Mathf.Max(0,Race.CannonAccuracyBonusMultiplier), CrewSkill.Firefighting => Mathf.Max(0,Race.ExtinguishMultiplier), _ => 1 };
        }
        /// <summary>
        /// Product of racial, level and run-wide factors; e.g. race 1.2, level multiplier 1.5 and
        /// run factor 1 gives 1.8. The run factor applies only to player crew.
        /// </summary>
        public float TotalSkillMultiplier(CrewSkill skill) => RacialSkillMultiplier(skill)*SkillMultiplier(skill)*(PlayerControlled?RogueRun.HolyFireMultiplier(skill):1);
        /// <summary>
        /// Experience is dropped for dead or disabled agents.
        /// </summary>
        public void AwardSkillExperience(CrewSkill skill, float amount) { if (IsAlive && isActiveAndEnabled) Skills.Add(skill, amount, SkillSettings); }
        public CrewSettings Settings { get => GetComponent<CrewConfiguration>().Settings; set => GetComponent<CrewConfiguration>().Settings = value; }
        public RaceSettings Race
        {
            // An explicit race on the configuration wins, then the settings' default race; null is
            // treated as neutral multipliers by every caller here.
            get { var config = GetComponent<CrewConfiguration>(); return config.Race ? config.Race : config.Settings ? config.Settings.DefaultRace : null; }
            set => GetComponent<CrewConfiguration>().Race = value;
        }
        public string RaceName => Race ? Race.DisplayName : "Человек";
        /// <summary>
        /// Zero without settings, which makes CanRepair false and so removes RepairWagon from the
        /// choices.
        /// </summary>
        public float RepairPerSecond=>(Settings?Mathf.Max(0,Settings.RepairPerSecond):0)*TotalSkillMultiplier(CrewSkill.Repair);
        public float ExtinguishMultiplier => TotalSkillMultiplier(CrewSkill.Firefighting);
        public float CannonReloadBonusMultiplier => TotalSkillMultiplier(CrewSkill.Loading);
        public float CannonAccuracyBonusMultiplier => TotalSkillMultiplier(CrewSkill.Aiming);
        public float HealingReceivedMultiplier => Race ? Mathf.Max(0,Race.HealingReceivedMultiplier) : 1;
        public bool IsAlive => Health > 0;
        public WagonFire FightingFire { get; private set; }
        public WagonFire FireDuty { get; private set; }
        public CrewTask State { get; private set; }
        public WorkWagon Destination { get; private set; }
        /// <summary>
        /// Index of the work position claimed on FireDuty; -1 means no slot is held.
        /// </summary>
        int fireSlot = -1;
        /// <summary>
        /// Either 1 or -1; picks which side the agent walks to next and is flipped on each arrival.
        /// </summary>
        float patrolDirection = 1;
        public float StokeRemaining { get; private set; }

        /// <summary>
        /// Refused while already heading to or working the firebox, so a repeated order cannot
        /// restart the stoke timer; returns whether it was accepted.
        /// </summary>
        internal bool OrderToStoke(WorkWagon wagon)
        {
            if (!IsAlive || !isActiveAndEnabled || State == CrewTask.MovingToFirebox || State == CrewTask.Stoking) return false;
            Cancel();
            Destination = wagon;
            // One-second stoke countdown, started again by BeginStoking on arrival.
            StokeRemaining = 1;
            State = CrewTask.MovingToFirebox;
            return true;
        }

        CrewVisual visual;
        Animator animator;
        LineRenderer fireSpray;
        bool warnedAboutHealth;
        void Awake() { Cache(); }
        void OnEnable()
        {
            Active.Add(this);
        }
        /// <summary>
        /// Looks components up only while the reference is missing; also run from Cancel and Tick,
        /// which use visual and animator.
        /// </summary>
        void Cache()
        {
            if (!visual) visual = GetComponent<CrewVisual>();
            if (!animator) animator = GetComponent<Animator>();
        }

        void Update()
        {
            // Skips ticking while the game is paused or on a zero-length frame.
            if (Time.timeScale > 0 && Time.deltaTime > 0) Tick(Time.deltaTime);
        }

        /// <summary>
        /// Player orders are ignored for AI agents; AssignTo itself has no such check.
        /// </summary>
        public void OrderTo(WorkWagon wagon) { if(PlayerControlled)AssignTo(wagon); }

        public bool AssignTo(WorkWagon wagon)
        {
            // Agent and wagon must be on the same side and both active.
            if (!IsAlive || !isActiveAndEnabled || !wagon || wagon.PlayerOwned != PlayerControlled || !wagon.isActiveAndEnabled) return false;
            // Repeating the order for the wagon already being worked in keeps the current task and
            // its progress; idle and stoking agents are still reassigned.
            if (Destination == wagon && State != CrewTask.Idle && State != CrewTask.MovingToFirebox && State != CrewTask.Stoking) return true;
            Cancel();
            Destination = wagon;
            // Running is the only state in which Tick does not call SelectAction, so the agent
            // reaches the entry before choosing a job.
            State = CrewTask.Running;
            return true;
        }

        /// <summary>
        /// Releases every claim and returns to Idle; each release is guarded, so repeated calls do
        /// nothing more. Animator speed goes back to 1 because loading scales it.
        /// </summary>
        public void Cancel()
        {
            Cache();
            if (Destination) Destination.Release(this);
            Destination = null; StokeRemaining = 0;
            if (FireDuty) FireDuty.Release(this);
            FireDuty = null; fireSlot = -1;
            currentAction = null; FightingFire = null;
            if (fireSpray) fireSpray.enabled = false;
            State = CrewTask.Idle; animator.speed = 1; visual.StopWorkAction(); visual.SetHorizontalVelocity(0); visual.SetHealing(false);
        }
        /// <summary>
        /// Also reached on death, since TakeDamage disables the component.
        /// </summary>
        void OnDisable() { Active.Remove(this); Cancel(); }
        /// <summary>
        /// Fire damage is scaled by the race factor, clamped at 0 so a negative factor means
        /// immunity.
        /// </summary>
        public void TakeFireDamage(float damage) => TakeDamage(damage * (Race ? Mathf.Max(0,Race.FireDamageMultiplier) : 1));
        public void TakeDamage(float damage)
        {
            // Ignores non-positive, NaN and infinite damage, and any hit on an agent already dead.
            if (!IsAlive || damage <= 0 || float.IsNaN(damage) || float.IsInfinity(damage)) return;
            // The hurt voice plays once when health crosses below 75%: with MaxHealth 100, health
            // 80 taking 10 ends at 70 and triggers it; warnedAboutHealth then blocks repeats until
            // ResetVoiceWarnings.
            bool wasAlmostHealthy = Health >= MaxHealth * .75f;
            // Health is first limited to MaxHealth so an over-limit value does not absorb part of
            // the hit.
            Health = Mathf.Max(0, Mathf.Min(Health,MaxHealth) - damage);
            if (PlayerControlled && IsAlive && wasAlmostHealthy && Health < MaxHealth * .75f && !warnedAboutHealth) warnedAboutHealth = RogueRun.PlayCrewVoice("CrewHurt",true);
            // Death greys the sprite, turns off the collider so pointer picks stop hitting it, and
            // disables the component, which runs OnDisable.
            if (Health <= 0)
            {
                Cancel();
                GetComponent<SpriteRenderer>().color=new Color(.35f,.35f,.35f,.55f);
                var collider=GetComponent<Collider2D>(); if(collider)collider.enabled=false;
                enabled=false;
            }
        }
        internal void ResetVoiceWarnings() => warnedAboutHealth = false;

        /// <summary>
        /// Repair needs a positive rate, a same-side wagon with damage to fix, and the agent inside
        /// it.
        /// </summary>
        bool CanRepair(WorkWagon wagon) => RepairPerSecond > 0 && wagon && wagon.PlayerOwned == PlayerControlled && wagon.NeedsRepair && wagon.Contains(this);

        /// <summary>
        /// Whether an action can start in this wagon now; fire duty requires a claimable slot, the
        /// cannon requires no other operator.
        /// </summary>
        bool Available(CrewAction action,WorkWagon wagon)
        {
            var fire=wagon.GetComponent<WagonFire>();
            switch (action)
            {
                case CrewAction.ExtinguishFire: return ExtinguishMultiplier>0&&fire&&fire.CanClaim(this);
                case CrewAction.HealSelf: return wagon.Operational && wagon.Job==WagonJob.Medical&&Health < MaxHealth && wagon.HealingPerSecond>0&&HealingReceivedMultiplier>0;
                case CrewAction.RepairWagon: return CanRepair(wagon);
                case CrewAction.OperateCannon: return wagon.CanOperateWeapon && (!wagon.Operator || wagon.Operator == this);
                case CrewAction.Patrol: return true;
                default: return false;
            }
        }
        CrewAction? currentAction;

        /// <summary>
        /// Falls back to any same-side wagon containing the agent when there is no destination;
        /// without one the agent is cancelled to Idle. Automatic stoking preempts everything, then
        /// the first available entry of Settings.ActionPriorities wins.
        /// </summary>
        void SelectAction()
        {
            WorkWagon wagon = Destination;
            if (!wagon)
            {
                foreach (var candidate in WorkWagon.Active)
                    if (candidate && candidate.PlayerOwned == PlayerControlled && candidate.Contains(this)) { wagon = candidate; break; }
            }
            if (!wagon || !wagon.isActiveAndEnabled || !wagon.Contains(this)) { Cancel(); return; }
            RogueRun run=RogueRun.Instance;
            if (run && run.CanAutoStoke(this, wagon)) { Cancel(); Destination=wagon; BeginStoking(); return; }
            CrewAction? selected = null;
            if (Settings && Settings.ActionPriorities != null)
                foreach (var action in Settings.ActionPriorities)
                    if (Available(action, wagon)) { selected = action; break; }
            // An unchanged choice keeps the running task untouched; only a change cancels and
            // starts over.
            if (Destination == wagon && currentAction == selected) return;
            Cancel(); Destination = wagon; currentAction = selected;
            // When nothing is available, selected is null, no case matches and the agent stays
            // Idle with Destination set, to be retried next tick.
            switch (selected)
            {
                case CrewAction.ExtinguishFire: FireDuty=wagon.GetComponent<WagonFire>(); fireSlot=FireDuty.Claim(this);State=CrewTask.FightingFire;break;
                case CrewAction.HealSelf: State = CrewTask.Healing;visual.SetHealing(true); break;
                case CrewAction.RepairWagon: State=CrewTask.Repairing;visual.PlayRepairing();break;
                // If another operator holds the cannon, State stays Idle.
                case CrewAction.OperateCannon: if(wagon.Claim(this))State = CrewTask.MovingToLoad;break;
                case CrewAction.Patrol: State = CrewTask.Patrolling;break;
            }
        }

        void TickRepair(float dt)
        {
            // Whatever RepairByCrew returns is awarded as Repair experience.
            AwardSkillExperience(CrewSkill.Repair,Destination.GetComponent<TrainCar>().RepairByCrew(RepairPerSecond*dt));
        }

        /// <summary>
        /// Cancels once the fire is out or the agent leaves it. Without a slot the claim is retried
        /// every tick while the agent paces beside the fire; with one, the agent walks to its work
        /// position and starts spraying on arrival.
        /// </summary>
        void TickFire(float dt)
        {
            if (!FireDuty || !FireDuty.IsBurning||!FireDuty.Contains(this)) { Cancel();return; }
            if (fireSlot < 0) fireSlot=FireDuty.Claim(this);
            if (fireSlot >= 0)
            {
                State=CrewTask.FightingFire;
                if (!FightingFire&&Move(FireDuty.WorkPosition(fireSlot),WalkSpeed,false,dt)){FightingFire=FireDuty;visual.PlayExtinguishing();}
                if(FightingFire)DrawFireSpray();
            }
            else
            {
                State=CrewTask.WaitingForFire;
                // Pace points lie 1.1 units left or right of the fire and .9 up, in the fire's
                // local space.
                Vector3 pacePoint=FireDuty.transform.TransformPoint(new Vector3(1.1f*patrolDirection,.9f,0));
                if (Move(pacePoint, WalkSpeed, false, dt)) patrolDirection=-patrolDirection;
            }
        }

        /// <summary>
        /// The line renderer child is created on first use and reused afterwards; Cancel only hides
        /// it.
        /// </summary>
        void DrawFireSpray()
        {
            if(!FightingFire.Settings || !FightingFire.Settings.SprayMaterial)return;
            if (!fireSpray)
            {
                var go = new GameObject("Firefighting spray");go.transform.SetParent(transform,false);go.layer=gameObject.layer;
                fireSpray=go.AddComponent<LineRenderer>();fireSpray.useWorldSpace=true;fireSpray.positionCount=5;
                fireSpray.startWidth=.04f;fireSpray.endWidth=.16f;fireSpray.sortingOrder=30;
                fireSpray.sharedMaterial=FightingFire.Settings.SprayMaterial;
                fireSpray.startColor=new Color(.85f,.96f,1,.8f);fireSpray.endColor=new Color(.85f,.96f,1,0);
            }
            fireSpray.enabled=true;
            Vector3 start=transform.TransformPoint(visual.ExtinguisherNozzle),target=start+transform.TransformVector(new Vector3(.55f,-.45f,0));
            // Five points arc from the nozzle to .55 right and .45 down in local space; the sine
            // bulge peaks at .15 for i = 2 (p = .5), and a flicker term grows toward the far end.
            for(int i=0;i<5;i++){float p=i/4f;Vector3 arc=Vector3.Lerp(start,target,p);arc.y+=Mathf.Sin(p*Mathf.PI)*.15f+Mathf.Sin(Time.time*25+i)*.025f*p;fireSpray.SetPosition(i,arc);}
        }

        /// <summary>
        /// Order matters: health is limited, dead agents stop, stoking bypasses action selection,
        /// then the action is re-chosen every tick except while Running before the state is
        /// dispatched. Callable directly, as FirefightingDemo.Restart does with 0.
        /// </summary>
        public void Tick(float dt)
        {
            Cache();
            dt=Mathf.Max(0,dt);
            // Keeps Health within a MaxHealth that may have dropped through a race or settings
            // change.
            Health=Mathf.Min(Health,MaxHealth);
            if(!IsAlive)return;
            if (State == CrewTask.MovingToFirebox || State == CrewTask.Stoking) { TickStoking(dt); return; }
            if (State!=CrewTask.Running)SelectAction();
            if (State == CrewTask.Idle) return;
            if (!Destination || !Destination.isActiveAndEnabled) { Cancel(); return; }
            if (State == CrewTask.FightingFire || State == CrewTask.WaitingForFire) { TickFire(dt); return; }
            if (State == CrewTask.Repairing) { TickRepair(dt); return; }
            switch (State)
            {
                case CrewTask.Running: if (Move(Destination.Entry, RunSpeed, true, dt)) Arrive(); break;
                case CrewTask.MovingToLoad: if (Move(Destination.LoadPoint, WalkSpeed, false, dt)) StartGun(); break;
                case CrewTask.Loading:
                    // Scales the load animation to the reload time: 2 divided by 4 seconds gives
                    // speed .5.
                    if(Destination.Settings)animator.speed = 2f / Destination.EffectiveReloadSeconds;
                    if (Destination.Loaded) { animator.speed = 1; visual.StopWorkAction(); State = CrewTask.MovingToSight; }
                    break;
                case CrewTask.MovingToSight: if (Move(Destination.AimPoint, WalkSpeed, false, dt)) { visual.PlayAiming(); State = CrewTask.Aiming; } break;
                // Falls through to patrolling so the agent walks the wagon while healing; the
                // healing visual switches off at full health.
                case CrewTask.Healing: Health = Mathf.Min(MaxHealth, Health + Mathf.Max(0, Destination.HealingPerSecond) * HealingReceivedMultiplier * dt); visual.SetHealing(Health < MaxHealth); goto case CrewTask.Patrolling;
                case CrewTask.Patrolling:
                    // Patrol ends sit WalkHalfWidth left or right at floor height, in the wagon's
                    // local space.
                    Vector3 marginLocal = new Vector3(Destination.WalkHalfWidth * patrolDirection, Destination.Floor, 0);
                    Vector3 margin = Destination.transform.TransformPoint(marginLocal);
                    if (Move(margin, WalkSpeed, false, dt)) patrolDirection = -patrolDirection;
                    break;
            }
        }

        /// <summary>
        /// Steps toward target by speed times dt and returns true once within .015 units, snapping
        /// exactly when already that close. The velocity sign is mirrored by lossyScale.x so a
        /// flipped transform still animates facing the right way.
        /// </summary>
        bool Move(Vector3 target, float speed, bool run, float dt)
        {
            Vector3 delta = target - transform.position;
            if (delta.magnitude <= .015f) { transform.position = target; visual.SetHorizontalVelocity(0); return true; }
            float direction = Mathf.Sign(delta.x);
            float velocity = direction * Mathf.Max(.01f, speed);
            visual.SetHorizontalVelocity(velocity * Mathf.Sign(transform.lossyScale.x), run);
            transform.position = Vector3.MoveTowards(transform.position, target, Mathf.Max(.01f, speed) * dt);
            return Vector3.Distance(transform.position, target) <= .015f;
        }

        /// <summary>
        /// Aborts when the run disallows stoking or the wagon is not operational. The agent runs to
        /// the entry, counts down StokeRemaining, then reports completion and cancels to Idle so
        /// the next tick picks new work.
        /// </summary>
        void TickStoking(float dt)
        {
            RogueRun run=RogueRun.Instance;
            if (!run || !run.CanStokeFire || !Destination || !Destination.Operational) { Cancel();return; }
            if (State == CrewTask.MovingToFirebox) {
                if (Move(Destination.Entry, RunSpeed, true, dt)) BeginStoking(); return;
            }
            StokeRemaining=Mathf.Max(0,StokeRemaining-dt);if(StokeRemaining>0)return;
            run.CompleteStoking();
            Cancel();
        }

        void BeginStoking() { visual.SetHorizontalVelocity(0);StokeRemaining = 1; State=CrewTask.Stoking;visual.PlayStoking(); }

        /// <summary>
        /// Switching to Idle first lets SelectAction choose work in the wagon just reached.
        /// </summary>
        void Arrive() { visual.SetHorizontalVelocity(0); State = CrewTask.Idle;SelectAction(); }
        /// <summary>
        /// Skips loading when already loaded, waits when the wagon has no settings, otherwise
        /// starts loading at the reload-matched speed.
        /// </summary>
        void StartGun()
        {
            if (Destination.Loaded) { State = CrewTask.MovingToSight; return; }
            if (!Destination.Settings) { State=CrewTask.Waiting;return; }
            State = CrewTask.Loading; visual.PlayLoading(); animator.speed = 2f / Destination.EffectiveReloadSeconds;
        }
        /// <summary>
        /// Restarts the load, aim, fire loop; Aiming has no branch in Tick, so the agent stays
        /// there until this runs or SelectAction picks another action.
        /// </summary>
        public void ReloadAfterShot() { animator.speed = 1; visual.StopWorkAction(); State = CrewTask.MovingToLoad; }
    }
}
