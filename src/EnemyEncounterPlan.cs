/*
 * Builds a concrete enemy encounter from presets. Pick draws a preset from a catalog by inclusive
 * difficulty range and selection weight, and Validate throws on malformed presets. Generate
 * validates first, then turns the preset into an ordered list of cars and a list of crew members.
 * With variations on, each slot's choice is drawn by weight, levels and crew counts are drawn
 * within their ranges, movable slots may be shuffled and races are drawn. Without variations, it
 * takes base choices, minimum levels, minimum counts and base races. The instance also carries
 * stage labels and reward scaling used for display and payout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FutureTrain
{
    public sealed class EnemyEncounterPlan
    {
        public EnemyPreset Preset;
        public int BattleNumber = 1;
        public string StageName = "";
        public bool IsElite, IsBoss;
        public double RewardMultiplier = 1, ExtraMetal;
        /// <summary>
        /// Boss takes precedence over elite in the prefix.
        /// </summary>
        public string DisplayName { get {
            return (IsBoss ? "БОСС · " : IsElite ? "ЭЛИТА · " : "") +
                (Preset ? Preset.DisplayName : "") +
                (string.IsNullOrEmpty(StageName) ? "" : " · " + StageName); } }
        /// <summary>
        /// A negative base counts as 0. The result is rounded half away from zero and clamped to
        /// 0..int.MaxValue, so base 100 × 1.5 + 2.5 = 152.5 gives 153.
        /// </summary>
        public int Reward(int baseReward)
        {
            return (int)Math.Min(int.MaxValue, Math.Max(0,
                Math.Round(Math.Max(0, baseReward) * RewardMultiplier + ExtraMetal,
                MidpointRounding.AwayFromZero)));
        }

        public sealed class Car { public string SlotId; public EnemyWagonChoice Choice; public int Level; }
        public sealed class Person { public string Name, StartSlotId; public RaceSettings Race; public CrewSettings Role; public int[] SkillLevels; }
        public readonly List<Car> Cars = new(); public readonly List<Person> Crew = new();
        /// <summary>
        /// Only positive, finite weights take part in selection.
        /// </summary>
        private static bool IsUsableWeight(float value)
        { return value > 0 && !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Roulette selection: with weights 1 and 3, a roll of 2.5 out of 4 drops to 1.5 after the
        /// first item and below zero after the second, so the second is picked. The last item is a
        /// fallback in case rounding leaves the roll at or above zero.
        /// </summary>
        private static T Weighted<T>(IEnumerable<T> source, Func<T, float> weight, System.Random random)
        {
            var usable = source.Where(x => IsUsableWeight(weight(x))).ToArray();
            double total = usable.Sum(x => (double)weight(x));
            if (usable.Length == 0) throw new InvalidOperationException("Нет вариантов с положительным весом.");
            double roll = random.NextDouble() * total;
            foreach (T item in usable)
            {
                roll -= weight(item);
                if (roll < 0) return item;
            }
            return usable[usable.Length - 1];
        }
        public static EnemyPreset Pick(EnemyCatalog catalog, int minDifficulty, int maxDifficulty, System.Random random)
        {
            if (!catalog) throw new InvalidOperationException("Не назначен Enemy Catalog.");
            // Bounds are inclusive and null entries are skipped. Weighted throws if nothing
            // remains.
            var usable = catalog.Presets.Where(p => p && p.Difficulty >= minDifficulty && p.Difficulty <= maxDifficulty);
            return Weighted(usable, p => p.SelectionWeight, random);
        }
    /// <summary>
    /// Throws on the first problem found, so Generate can read slots, choices and crew entries
    /// without further checks.
    /// </summary>
    public static void Validate(EnemyPreset preset)
    {
        if (!preset || !preset.Commander || !preset.Cannon || !preset.CrewPrefab || !preset.CrewPrefab.GetComponent<CrewVisual>())
            throw new InvalidOperationException("Пресету нужны Commander, Cannon и Crew Prefab с CrewVisual.");
        if (preset.Wagons == null || preset.Wagons.Count == 0) throw new InvalidOperationException("Состав пуст.");
        var ids = new HashSet<string>(); int locomotives = 0; bool hasRequiredCannon = false;
        foreach (var slot in preset.Wagons)
        {
            // Ids must be non-blank and unique, because crew entries refer to their start slot by
            // id.
            if (slot == null || string.IsNullOrWhiteSpace(slot.Id) || !ids.Add(slot.Id)) throw new InvalidOperationException("У мест вагонов должны быть уникальные непустые Id.");
            var choices = new[] { slot.Base }.Concat(slot.Alternatives ?? new List<EnemyWagonChoice>()).ToArray();
            if (slot.Base == null) throw new InvalidOperationException("Нет базового вагона: " + slot.Id);
            // Locomotive status comes from the base choice, and every alternative must match it.
            bool locomotive = slot.Base.Kind == EnemyWagonKind.Locomotive; if (locomotive) locomotives++;
            foreach (var c in choices)
            {
                // Each choice needs a prefab with both couplers and settings, and a level range
                // within 1..3.
                if (c == null || !c.Prefab || !c.Prefab.LeftCoupler || !c.Prefab.RightCoupler || !c.Prefab.Settings || c.MinLevel < 1 || c.MaxLevel > 3 || c.MinLevel > c.MaxLevel)
                    throw new InvalidOperationException("Неверный вагон/уровни: " + slot.Id);
                // Замена не должна добавлять или убирать локомотив.
                if ((c.Kind == EnemyWagonKind.Locomotive) != locomotive) throw new InvalidOperationException("Замена не может добавлять или убирать локомотив.");
                var mount = c.Prefab.GetComponent<WeaponMount>();
                // A cannon-kind choice, or one carrying its own weapon, needs a mount. Its weapon
                // (its own, else the mount's installed one) must have a visual with a muzzle and
                // an animator.
                if (c.Kind == EnemyWagonKind.Cannon || c.Weapon)
                {
                    var installed = c.Weapon ? c.Weapon : mount ? mount.InstalledWeapon : null;
                    if (!mount || !installed || !installed.Visual || !installed.Visual.Muzzle || !installed.Visual.WeaponAnimator)
                        throw new InvalidOperationException("Оружейному вагону пресета нужна пушка и место установки: " + slot.Id);
                }
                if (c.Kind == EnemyWagonKind.Shield && !c.Prefab.GetComponent<ShieldGenerator>())
                    throw new InvalidOperationException("У щита нет ShieldGenerator: " + slot.Id);
            }
            // Each slot needs at least one usable weight so Weighted can draw from it.
            if (!choices.Any(c => IsUsableWeight(c.Weight))) throw new InvalidOperationException("Все веса места нулевые: " + slot.Id);
            // A slot counts as a required cannon only when its base and every alternative are
            // cannons.
            if (choices.All(c => c.Kind == EnemyWagonKind.Cannon)) hasRequiredCannon = true;
        }
        if (locomotives != 1 || !hasRequiredCannon) throw new InvalidOperationException("Нужны ровно один локомотив и хотя бы одна обязательная пушка.");
        if (preset.Crew == null) throw new InvalidOperationException("Не задан список экипажа.");
        foreach (var c in preset.Crew)
            if (c == null || !c.Race || !c.Role || !ids.Contains(c.StartSlotId) || c.MinCount < 0 || c.MaxCount < c.MinCount || c.MaxCount > 32
                || (c.AlternativeRaces != null && c.AlternativeRaces.Any(r => !r)))
                throw new InvalidOperationException("Неверная раса, роль, стартовое место или число экипажа (0–32 на запись).");
    }
    public static EnemyEncounterPlan Generate(EnemyPreset preset, System.Random random, bool variations)
    {
        Validate(preset);
        var plan = new EnemyEncounterPlan { Preset = preset };
        foreach (var slot in preset.Wagons)
        {
            var c = variations ? Weighted(new[] { slot.Base }.Concat(slot.Alternatives ?? new List<EnemyWagonChoice>()), x => x.Weight, random) : slot.Base;
            // random.Next excludes its upper bound, hence MaxLevel + 1. For example, levels 1..3
            // draw 1, 2 or 3.
            plan.Cars.Add(new Car { SlotId = slot.Id, Choice = c, Level = variations ? random.Next(c.MinLevel, c.MaxLevel + 1) : c.MinLevel });
        }
        if (variations && preset.ShuffleMovableWagons)
        {
            // Fisher–Yates shuffle over only the movable indices. Cars in KeepPosition slots stay
            // put while the rest are permuted among the free positions, each car keeping its
            // original SlotId.
            var movable = Enumerable.Range(0, preset.Wagons.Count).Where(i => !preset.Wagons[i].KeepPosition).ToArray();
            for (int i = movable.Length - 1; i > 0; i--)
            {
                int a = movable[i], b = movable[random.Next(i + 1)];
                var tmp = plan.Cars[a]; plan.Cars[a] = plan.Cars[b]; plan.Cars[b] = tmp;
            }
        }
        foreach (var slot in preset.Crew)
        {
            // The count is drawn inclusively between MinCount and MaxCount.
            int count = variations ? random.Next(slot.MinCount, slot.MaxCount + 1) : slot.MinCount;
            var races = new[] { slot.Race }.Concat(slot.AlternativeRaces ?? new List<RaceSettings>()).ToArray();
            // A 1-based number is appended only when an entry yields more than one member. Races
            // are drawn uniformly from the base race plus alternatives.
            for (int i = 0; i < count; i++) plan.Crew.Add(new Person { Name = slot.DisplayName + (count > 1 ? " " + (i + 1) : ""), StartSlotId = slot.StartSlotId,
                Role = slot.Role, Race = variations ? races[random.Next(races.Length)] : slot.Race });
        }
        return plan;
    }
    }
}
