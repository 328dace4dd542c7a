/*
 * Directs one train's non-player crew and cannons on a timer. Each tick it scores every crew
 * member against every own work wagon, then keeps or switches each member's assignment. After that
 * it picks an opponent wagon for each cannon wagon. CommanderSettings supplies all weights and
 * thresholds, and Think returns early without it or either train. The plans dictionary records
 * each member's wagon, predicted action and last change time, so limited places can be shared
 * among members. Incoming damage is summed per target so cannons avoid wasting shots, and the
 * decisions list keeps the latest reasons for inspection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FutureTrain
{
    /// <summary>
    /// Tuning asset for the commander. Score adds the weight of the predicted action, then
    /// subtracts TravelPenaltyPerSecond for each second of running time to the wagon entry.
    /// </summary>
    [CreateAssetMenu(menuName = "Future Train/AI Commander", fileName = "EnemyCommander")]
    public sealed class CommanderSettings : ScriptableObject
    {
        [Header("Время и стабильность приказов")]
        [Min(.1f)] public float DecisionInterval = .75f;
        /// <summary>
        /// Within this many seconds of its last change, a non-urgent member stays on a still valid
        /// current wagon even if another wagon scores higher.
        /// </summary>
        [Min(0)] public float MinimumAssignmentSeconds = 4;
        [Min(0), Tooltip("На сколько баллов новый приказ должен быть лучше текущего.")]
        public float SwitchMargin = 12; [Min(0)] public float TravelPenaltyPerSecond = 2;
        [Header("Значимость занятий (0 отключает назначение)")]
        [Min(0)] public float ExtinguishWeight = 110; [Min(0)] public float HealWeight = 95;
        [Min(0)] public float RepairWeight = 65; [Min(0)] public float CannonWeight = 45;
        [Min(0)] public float PatrolWeight = 5; [Min(0)] public float EvacuateWeight = 180;
        [Range(0, 1), Tooltip("При таком здоровье командир прерывает обычные приказы ради лечения/ухода из огня.")]
        public float CriticalHealthFraction = .30f;
        [Min(1), Tooltip("Планируемое число ремонтников на вагон; механический лимит не меняется.")]
        public int MaxRepairersPerWagon = 2;
        /// <summary>
        /// Terms of TargetScore: a base, plus a share scaled by missing health, plus flat bonuses
        /// for cannon, medical and shield-generator wagons, plus a finish bonus that grows as
        /// predicted remaining health falls.
        /// </summary>
        [Min(0)] public float BaseTargetWeight = 10;
        [Min(0)] public float CannonTargetWeight = 40, MedicalTargetWeight = 25, DamagedTargetWeight = 25, FinishTargetWeight = 35;
        [Min(0)] public float ShieldTargetWeight;
        /// <summary>
        /// When set, every cannon wagon after the first one that finds a target takes that first
        /// target instead.
        /// </summary>
        [Header("Цели пушек")] public bool FocusFire;
        /// <summary>
        /// A cannon keeps its current target while that target's score plus this margin is at least
        /// the best score.
        /// </summary>
        [Min(0)] public float TargetSwitchMargin = 8;
        [Range(0, 1), Tooltip("Оценка полезности цели, на которую уже летит предположительно достаточно урона.")]
        public float OverkillMultiplier = .08f;
        [Tooltip("Выводить причины новых приказов в Console.")] public bool LogDecisions;
    }

    public sealed class EnemyCommander : MonoBehaviour
    {
        public CommanderSettings Settings;
        public TrainLayout OwnTrain, OpponentTrain;
        [SerializeField, Tooltip("Последние решения командира, для просмотра во время Play.")]
        private List<string> decisions = new();
        public IReadOnlyList<string> Decisions => decisions;
        /// <summary>
        /// Latest plan per crew member. Reserved counts over these entries to share fire, cannon
        /// and repair places.
        /// </summary>
        private readonly Dictionary<CrewAgent, Plan> plans = new();
        /// <summary>
        /// Expected damage per opponent wagon, cleared and rebuilt on every ChooseTargets call.
        /// </summary>
        private readonly Dictionary<WorkWagon, float> incoming = new();
        private float nextDecision;
        /// <summary>
        /// ChangedAt is when the planned wagon last changed. New entries are backdated by
        /// MinimumAssignmentSeconds so they are free to switch at once.
        /// </summary>
        private struct Plan { public WorkWagon Wagon; public CrewAction? Action; public float ChangedAt; }
        private void Update()
        {
            // Does nothing while time is paused. Without Settings the next attempt comes one
            // second later, but Think then returns at once.
            if (Time.timeScale > 0 && Time.time >= nextDecision) { Think(Time.time); nextDecision = Time.time + Mathf.Max(.1f, Settings ? Settings.DecisionInterval : 1); }
        }
        /// <summary>
        /// A null wagon, or one without WagonFire, counts as not burning.
        /// </summary>
        private static bool Burning(WorkWagon w) { var f = w ? w.GetComponent<WagonFire>() : null; return f && f.IsBurning; }
        /// <summary>
        /// MaxHealth is clamped to at least 1 so a zero maximum cannot divide by zero.
        /// </summary>
        private static float HealthFraction(CrewAgent c) { return c.Health / Mathf.Max(1, c.MaxHealth); }
        private WorkWagon Current(CrewAgent c, WorkWagon[] wagons)
        { return c.Destination ? c.Destination : wagons.FirstOrDefault(w => w.Contains(c)); }
        private int Reserved(WorkWagon w, CrewAction action)
        { return plans.Values.Count(p => p.Wagon == w && p.Action == action); }
        /// <summary>
        /// Walks the member's own priority list and returns the first action it could do on wagon
        /// w. Patrol always qualifies, so reaching it ends the search. Null means nothing fits,
        /// including a missing settings or priority list.
        /// </summary>
        private CrewAction? Predict(CrewAgent c, WorkWagon w)
        {
            if (!c.Settings || c.Settings.ActionPriorities == null) return null;
            foreach (var a in c.Settings.ActionPriorities) switch (a)
            {
                // Firefighters are capped by WagonFire.MaxFirefighters, counting other members
                // planned for this fire.
                case CrewAction.ExtinguishFire: if (c.ExtinguishMultiplier > 0 && Burning(w) && Reserved(w, a) < WagonFire.MaxFirefighters) return a; break;
                case CrewAction.HealSelf: if (w.Operational && w.Job == WagonJob.Medical && w.HealingPerSecond > 0 && c.HealingReceivedMultiplier > 0 && c.Health < c.MaxHealth) return a; break;
                case CrewAction.RepairWagon: if (c.RepairPerSecond > 0 && w.NeedsRepair) return a; break;
                // Only one planned operator per wagon is allowed. The wagon must also have no
                // operator or already be operated by this member.
                case CrewAction.OperateCannon: if (w.CanOperateWeapon && Reserved(w, a) < 1 && (!w.Operator || w.Operator == c)) return a; break;
                case CrewAction.Patrol: return a;
            }
            return null;
        }
        /// <summary>
        /// Returns the predicted action's weight adjusted for health, fire, evacuation and travel.
        /// It returns negative infinity when the wagon must not be chosen.
        /// </summary>
        private float Score(CrewAgent c, WorkWagon w, WorkWagon current, out CrewAction? action)
        {
            action = Predict(c, w); float value = 0;
            bool crit = HealthFraction(c) <= Settings.CriticalHealthFraction;
            var car = w.GetComponent<TrainCar>();
            switch (action)
            {
                // Scales with fire strength: strength 50 of an initial 100 gives 110 × (0.7 +
                // 0.15) = 93.5 with the default weight. A critical member gets 0 here.
                case CrewAction.ExtinguishFire: if (!crit) value = Settings.ExtinguishWeight * (.7f + .3f * w.GetComponent<WagonFire>().Strength / Mathf.Max(1, w.GetComponent<WagonFire>().Settings.InitialStrength)); break;
                // Example: health 20 of 100 with critical fraction 0.3 gives 95 × 0.8 × 2 = 152.
                case CrewAction.HealSelf: value = Settings.HealWeight * (1 - HealthFraction(c)) * (crit ? 2 : 1); break;
                // Repair is worth nothing once the repairer cap is reached. Otherwise the value is
                // shared among planned repairers: a car at 40 of 100 with one other repairer gives
                // 65 × 0.6 / 2 = 19.5.
                case CrewAction.RepairWagon: if (Reserved(w, CrewAction.RepairWagon) >= Mathf.Max(1, Settings.MaxRepairersPerWagon)) break;
                    value = Settings.RepairWeight * (1 - car.Health / car.MaxHealth) / (1 + Reserved(w, CrewAction.RepairWagon)); break;
                case CrewAction.OperateCannon: value = Settings.CannonWeight; break;
                case CrewAction.Patrol: value = Settings.PatrolWeight; break;
            }
            // Evacuation applies when the member's current wagon burns and the member is either
            // critical or would not be fighting that fire there.
            bool evacuate = Burning(current) && (crit || Predict(c, current) != CrewAction.ExtinguishFire);
            // A burning wagon is only a destination for extinguishing, and never for a critical
            // member.
            if (Burning(w) && action != CrewAction.ExtinguishFire) return float.NegativeInfinity;
            if (Burning(w) && crit) return float.NegativeInfinity;
            // The bonus goes to any operational wagon that is not burning, so even a zero-value
            // action there becomes worth moving to.
            if (evacuate && !Burning(w) && w.Operational) value += Settings.EvacuateWeight;
            if (value <= 0) return float.NegativeInfinity;
            // Travel time is the distance to the entry divided by run speed, with speed clamped to
            // 0.01 to avoid division by zero. For example, 12 m at 4 m/s is 3 s, costing 6 points
            // at the default penalty.
            float travel = Vector3.Distance(c.transform.position, w.Entry) / Mathf.Max(.01f, c.RunSpeed);
            return value - travel * Settings.TravelPenaltyPerSecond;
        }
        public void Think(float now)
        {
            if (!Settings || !OwnTrain || !OpponentTrain) return;
            // Only active, non-player wagons are candidates. Dead or player-controlled crew are
            // left alone.
            var own = OwnTrain.GetComponentsInChildren<WorkWagon>().Where(w => w.isActiveAndEnabled && !w.PlayerOwned).ToArray();
            // Most injured first, then by sibling order, so their new plans are recorded before
            // healthier members are scored.
            var crew = OwnTrain.GetComponentsInChildren<CrewAgent>()
                .Where(c => c.isActiveAndEnabled && c.IsAlive && !c.PlayerControlled)
                .OrderBy(HealthFraction).ThenBy(c => c.transform.GetSiblingIndex()).ToArray();
            // Drops plans of members that died, were disabled or came under player control.
            foreach (var stale in plans.Keys.Where(c => !crew.Contains(c)).ToArray()) plans.Remove(stale);
            // A member without a plan gets one for its current place. Members not on any own wagon
            // get none yet.
            foreach (var c in crew) if (!plans.ContainsKey(c)) { var start = Current(c, own);
                if (start) plans[c] = new Plan { Wagon = start, Action = Predict(c, start), ChangedAt = now - Settings.MinimumAssignmentSeconds }; }
            decisions.Clear();
            foreach (var c in crew)
            {
                // Removing the member's own entry keeps Reserved from counting it against itself.
                // The prior plan, which is a default value when absent, still feeds the stickiness
                // check below.
                plans.TryGetValue(c, out var prior); plans.Remove(c);
                var current = Current(c, own);
                float currentScore = float.NegativeInfinity;
                // Текущее назначение могло стать недопустимым (например, сгорело лечебное место).
                CrewAction? keptAction = null;
                // The current wagon is only scored if it is one of the own candidate wagons.
                if (current && own.Contains(current)) currentScore = Score(c, current, current, out keptAction);
                // Ties keep the current wagon, because a rival must score strictly higher.
                WorkWagon best = current; CrewAction? action = keptAction; float bestScore = currentScore;
                foreach (var w in own)
                {
                    float score = Score(c, w, current, out var candidateAction);
                    if (score > bestScore) { best = w; bestScore = score; action = candidateAction; }
                }
                // Urgent means critical health or standing on a burning wagon. Urgent members take
                // the best wagon at once.
                bool urgent = HealthFraction(c) <= Settings.CriticalHealthFraction || Burning(current);
                // A non-urgent member keeps a valid current wagon during its minimum assignment
                // time, provided its prior plan was for this wagon. It also keeps the wagon when
                // the best rival does not beat it by SwitchMargin.
                if (!urgent && currentScore > float.NegativeInfinity && prior.Wagon == current && now - prior.ChangedAt < Settings.MinimumAssignmentSeconds
                    || !urgent && best != current && bestScore < currentScore + Settings.SwitchMargin)
                { best = current; bestScore = currentScore; action = keptAction; }
                // With no wagon, or only negative-infinity scores, the member gets no plan this
                // tick.
                if (!best || float.IsNegativeInfinity(bestScore)) { decisions.Add(c.DisplayName + ": нет полезного назначения"); continue; }
                bool changed = current != best;
                // If AssignTo refuses the move, no plan is stored, so the next tick rebuilds one
                // for the member as if it were new.
                if (!changed || c.AssignTo(best))
                {
                    plans[c] = new Plan { Wagon = best, Action = action, ChangedAt = changed ? now : prior.ChangedAt };
                    // A chosen wagon with a null action can only have scored through the
                    // evacuation bonus, hence the label.
                    string line = $"{c.DisplayName} → {best.name}: {action?.ToString() ?? "Evacuate"} ({bestScore:0.0})";
                    decisions.Add(line);
                    if (changed && Settings.LogDecisions) Debug.Log(line, this);
                }
            }
            // Cannon targets are chosen every tick, after the crew moves.
            ChooseTargets(own);
        }
        /// <summary>
        /// Example with defaults: a cannon wagon at 60 of 100 health with 30 incoming and no shield
        /// has 30 remaining, scoring 10 + 10 + 40 + 35 × 0.7 = 84.5. With 70 incoming, the 60
        /// before the finish term is multiplied by 0.08, giving 4.8.
        /// </summary>
        private float TargetScore(WorkWagon target)
        {
            var car = target.GetComponent<TrainCar>();
            if (!target.Operational || !car) return float.NegativeInfinity;
            incoming.TryGetValue(target, out float incomingDamage);
            var shield = target.GetComponentInParent<TrainShield>();
            // An active shield anywhere above the target is expected to absorb up to its health
            // before the car is hit.
            float shieldAbsorb = shield && shield.Active ? shield.Health : 0;
            float expected = Mathf.Max(0, incomingDamage - shieldAbsorb);
            float remaining = Mathf.Max(0, car.Health - expected);
            float value = Settings.BaseTargetWeight + Settings.DamagedTargetWeight * (1 - car.Health / car.MaxHealth);
            if (target.CanOperateWeapon) value += Settings.CannonTargetWeight;
            if (target.Job == WagonJob.Medical) value += Settings.MedicalTargetWeight;
            if (car.GetComponent<ShieldGenerator>()) value += Settings.ShieldTargetWeight;
            if (remaining > 0) value += Settings.FinishTargetWeight * (1 - remaining / car.MaxHealth);
            else value *= Settings.OverkillMultiplier;
            return value;
        }
        /// <summary>
        /// Each weapon-capable own wagon in turn picks the best opponent wagon and adds its
        /// expected hit to incoming. Later cannons then see that target as closer to finished and
        /// may spread their fire.
        /// </summary>
        private void ChooseTargets(WorkWagon[] own)
        {
            // Берём прогноз только с активных, ещё не обработанных снарядов.
            incoming.Clear();
            foreach (var p in CannonProjectile.Active)
                if (p && p.Pending && p.Target) { incoming.TryGetValue(p.Target, out float alreadyIncoming); incoming[p.Target] = alreadyIncoming + p.ExpectedDamage; }
            // Targets are only opponent wagons that are player owned and operational.
            var targets = OpponentTrain.GetComponentsInChildren<WorkWagon>().Where(w => w.PlayerOwned && w.Operational).ToArray();
            WorkWagon focus = null;
            foreach (var w in own)
            {
                if (!w.CanOperateWeapon) continue;
                WorkWagon best = null; float bestScore = float.NegativeInfinity;
                foreach (var t in targets) { float s = TargetScore(t); if (s > bestScore) { bestScore = s; best = t; } }
                // The current target is kept while it is still valid and within TargetSwitchMargin
                // of the best.
                if (w.Target && targets.Contains(w.Target) && TargetScore(w.Target) + Settings.TargetSwitchMargin >= bestScore) best = w.Target;
                if (Settings.FocusFire) { if (focus) best = focus; else focus = best; }
                bool changed = w.Target != best;
                // Receives null when there are no targets or all of them score negative infinity.
                w.SetTarget(best);
                if (best)
                {
                    incoming.TryGetValue(best, out float alreadyIncoming);
                    // The expected hit is damage times accuracy, so 20 damage at 0.75 accuracy
                    // adds 15.
                    incoming[best] = alreadyIncoming + Mathf.Max(0, w.Settings.Damage) * w.EffectiveAccuracy;
                    string line = w.name + " → цель " + best.name;
                    decisions.Add(line);
                    if (changed && Settings.LogDecisions) Debug.Log(line, this);
                }
            }
        }
    }
}
