/*
 * Chooses the enemy encounter for a battle number. The stage in force is the one with the latest
 * FirstBattle that is not after the battle. Every N-th battle is elite. A preset is picked by
 * weight from the stage's regular or elite pool. The generated plan then has its wagon and crew
 * skill levels replaced from the stage ranges, and its reward scaled, with elite bonuses added.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

// Данные и генератор сложности по номеру боя. Если RunSettings.Progression пуст,
// работает каталог пресетов EnemyCatalog с выбором по сложности.
namespace FutureTrain
{
    [Serializable]
    public sealed class StageEnemyOffer
    {
        public EnemyPreset Preset;
        [Min(0f)] public float Weight = 1f;
    }

    [CreateAssetMenu(menuName = "Future Train/Run Stage", fileName = "RunStage")]
    public sealed class RunStageSettings : ScriptableObject
    {
        public string DisplayName = "Этап";
        [Tooltip("Первый бой этапа. Действует до следующего этапа; последний — до конца забега.")]
        [Min(1)] public int FirstBattle = 1;
        [Header("Противники и вероятность выбора")]
        public List<StageEnemyOffer> RegularEnemies = new();
        public List<StageEnemyOffer> EliteEnemies = new();
        [Header("Уровни заменяют диапазоны из пресета")]
        [Range(1, 3)] public int MinWagonLevel = 1;
        [Header("Уровни заменяют диапазоны из пресета")]
        [Range(1, 3)] public int MaxWagonLevel = 1;
        [Range(1, CrewSkillSettings.MaxLevel)] public int MinCrewSkillLevel = 1;
        [Range(1, CrewSkillSettings.MaxLevel)] public int MaxCrewSkillLevel = 1;
        [Header("Награда поверх базовой формулы RunSettings")]
        [Min(0f)] public float RewardMultiplier = 1f;
        [Min(0)] public int ExtraMetal;

        /// <summary>
        /// Throws instead of clamping; Generate calls it on the chosen stage before using its
        /// ranges.
        /// </summary>
        internal void Validate()
        {
            if (FirstBattle < 1 || MinWagonLevel < 1 || MaxWagonLevel > 3 || MinWagonLevel > MaxWagonLevel
                || MinCrewSkillLevel < 1 || MaxCrewSkillLevel > CrewSkillSettings.MaxLevel || MinCrewSkillLevel > MaxCrewSkillLevel)
                throw new InvalidOperationException("Неверные границы уровней этапа: " + name);
            if (RewardMultiplier < 0f || float.IsNaN(RewardMultiplier) || float.IsInfinity(RewardMultiplier) || ExtraMetal < 0)
                throw new InvalidOperationException("Неверная награда этапа: " + name);
        }
    }

    [CreateAssetMenu(menuName = "Future Train/Run Progression", fileName = "RunProgression")]
    public sealed class RunProgressionSettings : ScriptableObject
    {
        [Tooltip("Каждый N-й бой — элитный. 0 отключает элиту.")]
        [Min(0)] public int EliteEvery = 5;
        [Range(0, 2)] public int EliteWagonLevelBonus = 1;
        [Range(0, 3)] public int EliteSkillLevelBonus = 1;
        [Min(0f)] public float EliteRewardMultiplier = 2f;
        public List<RunStageSettings> Stages = new();

        /// <summary>
        /// With EliteEvery 5, battles 5, 10 and 15 are elite; 0 turns elites off.
        /// </summary>
        public bool IsElite(int battle) => battle > 0 && EliteEvery > 0 && battle % EliteEvery == 0;

        /// <summary>
        /// Returns the stage with the largest FirstBattle not exceeding battle: with stages
        /// starting at 1, 4 and 9, battle 6 gets the stage starting at 4. Null entries are skipped.
        /// A duplicate or non-positive FirstBattle throws even when that stage is not the one
        /// chosen, and so does a battle before the earliest stage.
        /// </summary>
        public RunStageSettings StageFor(int battle)
        {
            if (battle < 1) throw new ArgumentOutOfRangeException(nameof(battle));
            RunStageSettings stage = null;
            var seen = new HashSet<int>();
            if (Stages != null) foreach (var s in Stages)
            {
                if (!s) continue;
                if (s.FirstBattle < 1 || !seen.Add(s.FirstBattle))
                    throw new InvalidOperationException("Этапы должны иметь разные положительные номера первого боя.");
                if (s.FirstBattle <= battle && (!stage || s.FirstBattle > stage.FirstBattle)) stage = s;
            }
            if (!stage) throw new InvalidOperationException($"Не настроен этап для боя №{battle}");
            return stage;
        }

        /// <summary>
        /// Weighted choice from offers with a preset and a finite positive weight. With weights 1
        /// and 3 (total 4), a roll of 2.5 drops to 1.5 after the first and to -1.5 after the
        /// second, so the second is picked.
        /// </summary>
        static EnemyPreset Pick(List<StageEnemyOffer> source, System.Random random)
        {
            var pool = new List<StageEnemyOffer>();
            var total = 0d;
            if (source != null)
                foreach (var offer in source)
                    if (offer != null && offer.Preset && offer.Weight > 0f && !float.IsNaN(offer.Weight) && !float.IsInfinity(offer.Weight))
                    { pool.Add(offer); total += offer.Weight; }
            if (pool.Count == 0) throw new InvalidOperationException("Пул этапа пуст: нужны пресеты с положительным весом.");
            var roll = random.NextDouble() * total;
            foreach (var offer in pool) { roll -= offer.Weight; if (roll < 0d) return offer.Preset; }
            // Reached only if rounding keeps the roll from dropping below zero.
            return pool[^1].Preset;
        }

        public EnemyEncounterPlan Generate(int battle, System.Random random, bool variations, bool? eliteOverride = null)
        {
            if (random == null) throw new ArgumentNullException(nameof(random));
            var stage = StageFor(battle);
            stage.Validate();
            // A non-null override forces elite on or off regardless of the battle number.
            var elite = eliteOverride ?? IsElite(battle);
            if (elite && (EliteRewardMultiplier < 0f || float.IsNaN(EliteRewardMultiplier) || float.IsInfinity(EliteRewardMultiplier)))
                throw new InvalidOperationException("Неверный множитель награды элиты.");
            var plan = EnemyEncounterPlan.Generate(Pick(elite ? stage.EliteEnemies : stage.RegularEnemies, random), random, variations);
            plan.BattleNumber = battle;
            plan.StageName = string.IsNullOrWhiteSpace(stage.DisplayName) ? stage.name : stage.DisplayName;
            plan.IsElite = elite;
            // The elite multiplier scales both the stage multiplier and the extra metal: stage 1.5
            // with elite 2 gives 3.
            plan.RewardMultiplier = (double)stage.RewardMultiplier * (elite ? EliteRewardMultiplier : 1f);
            plan.ExtraMetal = (double)stage.ExtraMetal * (elite ? EliteRewardMultiplier : 1f);
            // Random.Next excludes its upper bound, hence the +1. Example: range 2–3 rolls 3, the
            // elite bonus of 1 makes 4, and the clamp gives 3. Without variations every car gets
            // the minimum level.
            foreach (var car in plan.Cars) car.Level = Mathf.Clamp((variations ? random.Next(stage.MinWagonLevel, stage.MaxWagonLevel + 1) : stage.MinWagonLevel) + (elite ? Mathf.Clamp(EliteWagonLevelBonus, 0, 2) : 0), 1, 3);
            foreach (var person in plan.Crew)
            {
                // Each crew member gets a fresh four-entry array, and each skill is rolled
                // separately.
                person.SkillLevels = new int[4];
                for (var i = 0; i < 4; i++)
                    person.SkillLevels[i] = Mathf.Clamp((variations ? random.Next(stage.MinCrewSkillLevel, stage.MaxCrewSkillLevel + 1) : stage.MinCrewSkillLevel)
                        + (elite ? Mathf.Clamp(EliteSkillLevelBonus, 0, 3) : 0), 1, CrewSkillSettings.MaxLevel);
            }
            return plan;
        }
    }
}
