/*
 * Turns a RouteEventSettings asset into a concrete, rolled RouteEventPlan for one map node.
 * Generate first calls Validate, which throws InvalidOperationException on any bad number or
 * missing pool, so the later random picks from weapon, wagon and race lists never face an empty
 * list. It then draws metal, the accident flag and a damage seed, runs the branch for the event's
 * kind, and finishes with GenerateExtras. Every draw comes from the caller's System.Random, so
 * changing the order of the draws changes what a given seed produces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Route Event", fileName = "RouteEvent")]
    public sealed class RouteEventSettings : ScriptableObject
    {
        public RouteEventKind Kind;
        public string Title;
        [TextArea(3, 6)] public string Description;
        public Sprite Illustration;
        [Header("Состав: пул оружия")]
        public WeaponShopCatalog Weapons;
        [Header("Сигнал бедствия: расы, имена и навыки")]
        public CrewHiringSettings Recruits;
        [Header("Найденный вагон")]
        public WagonShopCatalog Wagons;
        [Header("Особая раса события")]
        public RaceSettings PreferredRace;
        /// <summary>
        /// Relative chance of this asset being picked for an event node; RouteMapPlan.Generate
        /// leaves out assets whose weight is zero or less.
        /// </summary>
        [Min(0f)] public float Weight = 1f;
        [Header("Металл: состав, сигнал бедствия, мастерская")]
        [Min(0)] public int MetalMin = 50;
        [Header("Металл: состав, сигнал бедствия, мастерская")]
        [Min(0)] public int MetalMax = 90;
        [Header("Мост / засада: плата за проход")]
        [Min(0)] public int PassageCost = 45;
        [Header("Мост: риск повреждения без уничтожения")]
        [Range(0f, 1f)] public float DamageChance = 0.6f;
        [Range(0f, 1f)] public float DamageFraction = 0.15f;
        [Min(1)] public int DamagedWagons = 2;
        [Header("Засада: множитель обычной награды")]
        [Min(0f)] public float BattleRewardMultiplier = 1.75f;
        [Header("Мастерская: доля максимального HP")]
        [Range(0f, 1f)] public float RepairFraction = 0.35f;
        [Header("Торговля и обучение")]
        [Range(0f, 1f)] public float PriceMultiplier = 0.65f;
        [Range(0f, 1f)] public float SaleMultiplier = 0.5f;
        [Min(0)] public int TrainingCost = 50;
        /// <summary>
        /// Validate also rejects exactly zero here, unlike the other fractions.
        /// </summary>
        [Range(0.01f, 1f)] public float TrainingFraction = 0.5f;
        [Header("Испытания экипажа")]
        [Range(0f, 1f)] public float SuccessChance = 0.5f;
        [Range(0f, 1f)] public float SuccessPerSkillLevel = 0.15f;
        [Min(0f)] public float CrewDamage = 25f;
        [Header("Разведка и диверсия")]
        [Min(1)] public int RevealCount = 3;
        [Range(0f, 60f)] public float SabotageSeconds = 8f;

        /// <summary>
        /// Kinds listed here are never placed on event nodes by RouteMapPlan.Generate; their assets
        /// still validate.
        /// </summary>
        internal bool CanAppearOnRoute => Kind != RouteEventKind.DamagedBridge && Kind != RouteEventKind.Workshop && Kind != RouteEventKind.MedicalStation && Kind != RouteEventKind.RefugeeCaravan && Kind != RouteEventKind.FerroxTrial && Kind != RouteEventKind.BurningWarehouse && Kind != RouteEventKind.Minefield;

        /// <summary>
        /// Throws InvalidOperationException naming the asset on the first broken rule; it returns
        /// nothing and changes nothing.
        /// </summary>
        public void Validate()
        {
            if (!Enum.IsDefined(typeof(RouteEventKind), Kind) || string.IsNullOrWhiteSpace(Title)) throw new InvalidOperationException("Событию нужны тип и название: " + name);
            // MetalMax equal to int.MaxValue is rejected because Generate computes MetalMax + 1
            // for the exclusive upper bound of random.Next, which would overflow.
            if (MetalMin < 0 || MetalMax < MetalMin || MetalMax == int.MaxValue || PassageCost < 0 || DamagedWagons < 1 || TrainingCost < 0 || RevealCount < 1) throw new InvalidOperationException("Неверные значения наград события: " + name);
            // Every float must be finite and non-negative; the upper bounds follow on the next
            // check.
            foreach (float value in new[] { Weight, DamageChance, DamageFraction, BattleRewardMultiplier, RepairFraction, PriceMultiplier, SaleMultiplier, TrainingFraction, SuccessChance, SuccessPerSkillLevel, CrewDamage, SabotageSeconds })
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) throw new InvalidOperationException("Неверные числа события: " + name);
            if (DamageChance > 1f || DamageFraction > 1f || RepairFraction > 1f || PriceMultiplier > 1f || SaleMultiplier > 1f || TrainingFraction <= 0f || TrainingFraction > 1f || SuccessChance > 1f || SuccessPerSkillLevel > 1f || SabotageSeconds > 60f) throw new InvalidOperationException("Неверные доли события: " + name);
            if ((Kind == RouteEventKind.AbandonedTrain || Kind == RouteEventKind.Smugglers) && (Weapons == null || Weapons.Offers == null || !Weapons.Offers.Exists(offer => offer != null && offer.Valid))) throw new InvalidOperationException("Нет доступного оружия события: " + name);
            // This runs before the RefugeeCaravan race check below, which reads Recruits.Races
            // without a null test and relies on this line having thrown first.
            if ((Kind == RouteEventKind.DistressSignal || Kind == RouteEventKind.RefugeeCaravan || Kind == RouteEventKind.WanderingSpecialist || Kind == RouteEventKind.Deserter) && (Recruits == null || !Recruits.Valid || Recruits.Races == null || !Recruits.Races.Exists(r => r != null && r.Race))) throw new InvalidOperationException("Нет экипажа события: " + name);
            if (Kind == RouteEventKind.DetachedWagon && (Wagons == null || Wagons.Offers == null || !Wagons.Offers.Exists(offer => offer != null && offer.Valid))) throw new InvalidOperationException("Нет доступных вагонов события: " + name);
            if ((Kind == RouteEventKind.SyntheticArchive || Kind == RouteEventKind.FerroxTrial || Kind == RouteEventKind.RefugeeCaravan) && PreferredRace == null) throw new InvalidOperationException("Не назначена особая раса события: " + name);
            // The refugee branch of GenerateExtras filters races down to PreferredRace, so at
            // least one matching entry must exist or its random pick would index an empty list.
            if (Kind == RouteEventKind.RefugeeCaravan && !Recruits.Races.Exists(r => r != null && r.Race == PreferredRace)) throw new InvalidOperationException("В пуле нет расы беженцев: " + name);
        }
    }

    /// <summary>
    /// All setters are private, so a plan is filled only by Generate and GenerateExtras and is
    /// read-only to callers afterwards.
    /// </summary>
    public sealed class RouteEventPlan
    {
        public RouteEventKind Kind { get; private set; }
        public string Title { get; private set; }
        public string Description { get; private set; }
        public Sprite Illustration { get; private set; }
        public int Metal { get; private set; }
        public int PassageCost { get; private set; }
        public int DamagedWagons { get; private set; }
        /// <summary>
        /// Taken from random.Next(), so it is always non-negative.
        /// </summary>
        public int DamageSeed { get; private set; }
        public float DamageChance { get; private set; }
        public float DamageFraction { get; private set; }
        public float RepairFraction { get; private set; }
        /// <summary>
        /// Rolled for every event kind, not only for the bridge.
        /// </summary>
        internal bool Accident { get; private set; }
        public CannonWeapon Weapon { get; private set; }
        public WagonShopOffer Wagon { get; private set; }
        public CrewHireCandidate Recruit { get; private set; }
        /// <summary>
        /// Stays an empty array unless the kind is RefugeeCaravan, WanderingSpecialist or Deserter;
        /// DistressSignal sets only Recruit.
        /// </summary>
        public IReadOnlyList<CrewHireCandidate> Recruits { get; private set; } = Array.Empty<CrewHireCandidate>();
        public RaceSettings PreferredRace { get; private set; }
        public EnemyEncounterPlan Encounter { get; private set; }
        public int WeaponPrice { get; private set; }
        public int TrainingCost { get; private set; }
        public float PriceMultiplier { get; private set; }
        public float SaleMultiplier { get; private set; }
        public float TrainingFraction { get; private set; }
        public float SuccessChance { get; private set; }
        public float SuccessPerSkillLevel { get; private set; }
        public float CrewDamage { get; private set; }
        /// <summary>
        /// Drawn from NextDouble, so it lies in [0, 1).
        /// </summary>
        internal double SuccessRoll { get; private set; }
        public int RevealCount { get; private set; }
        public float SabotageSeconds { get; private set; }
        public CrewSkill SpecialistSkill { get; private set; }

        /// <summary>
        /// Five kinds offer three choices; every other kind offers two.
        /// </summary>
        public int ChoiceCount => Kind == RouteEventKind.WanderingSpecialist || Kind == RouteEventKind.MedicalStation || Kind == RouteEventKind.SyntheticArchive || Kind == RouteEventKind.Minefield || Kind == RouteEventKind.RefugeeCaravan ? 3 : 2;

        /// <summary>
        /// Clamps the price to at least 0 and the factor to [0,1], multiplies in decimal, rounds up
        /// and caps at int.MaxValue; for example, 45 at factor 0.5 gives 22.5, which becomes 23.
        /// </summary>
        public static int Discount(int price, float factor) => (int)Math.Min((decimal)int.MaxValue, Math.Ceiling((decimal)Math.Max(0, price) * (decimal)Mathf.Clamp01(factor)));

        /// <summary>
        /// Runs after the kind-specific branch of Generate and fills the fields that several kinds
        /// share, plus wagons and recruit lists.
        /// </summary>
        private void GenerateExtras(RouteEventSettings settings, System.Random random)
        {
            // SuccessRoll and SpecialistSkill are drawn on every call whatever the kind;
            // random.Next(4) yields 0 to 3, which indexes the four-slot skill array used below.
            PreferredRace = settings.PreferredRace; TrainingCost = settings.TrainingCost; PriceMultiplier = settings.PriceMultiplier; SaleMultiplier = settings.SaleMultiplier; TrainingFraction = settings.TrainingFraction; SuccessChance = settings.SuccessChance; SuccessPerSkillLevel = settings.SuccessPerSkillLevel; CrewDamage = settings.CrewDamage; SuccessRoll = random.NextDouble(); RevealCount = settings.RevealCount; SabotageSeconds = settings.SabotageSeconds; SpecialistSkill = (CrewSkill)random.Next(4);
            // Builds a new offer from a random valid catalog entry, priced at PassageCost rather
            // than the catalog's own price.
            if (Kind == RouteEventKind.DetachedWagon) { var offers = settings.Wagons.Offers.FindAll(o => o != null && o.Valid); var offer = offers[random.Next(offers.Count)]; Wagon = new WagonShopOffer { Prefab = offer.Prefab, Job = offer.Job, Price = PassageCost, Description = offer.Description }; }
            if (Kind == RouteEventKind.RefugeeCaravan || Kind == RouteEventKind.WanderingSpecialist || Kind == RouteEventKind.Deserter)
            {
                // Refugee caravans produce two recruits and the other kinds one; the name set
                // keeps recruits within one plan from sharing a name.
                int count = Kind == RouteEventKind.RefugeeCaravan ? 2 : 1; var result = new List<CrewHireCandidate>(); var names = new HashSet<string>();
                for (int i = 0; i < count; i++)
                {
                    // For refugees only races equal to PreferredRace qualify, which Validate
                    // guarantees exist.
                    var hiring = settings.Recruits; var races = hiring.Races.FindAll(r => r != null && r.Race && (Kind != RouteEventKind.RefugeeCaravan || r.Race == PreferredRace)); var selected = races[random.Next(races.Count)];
                    var candidateNames = new List<string>(); if (selected.Names != null) foreach (string value in selected.Names) if (!string.IsNullOrWhiteSpace(value) && !names.Contains(value)) candidateNames.Add(value);
                    // The fallback name includes i + 1, so two unnamed refugees still get
                    // different names.
                    string name = candidateNames.Count > 0 ? candidateNames[random.Next(candidateNames.Count)] : selected.Race.DisplayName + " · путник " + (i + 1); names.Add(name);
                    // Refugees always get level 1; other kinds clamp the hiring range, for example
                    // min 2 and max 1 become 2 and 2, and max + 1 below makes the upper level
                    // reachable.
                    int min = Kind == RouteEventKind.RefugeeCaravan ? 1 : Mathf.Clamp(hiring.MinSkillLevel, 1, CrewSkillSettings.MaxLevel); int max = Kind == RouteEventKind.RefugeeCaravan ? 1 : Mathf.Clamp(hiring.MaxSkillLevel, min, CrewSkillSettings.MaxLevel);
                    var skills = new int[4]; for (int j = 0; j < 4; j++) skills[j] = random.Next(min, max + 1);
                    // A wandering specialist keeps its random levels except the one skill chosen
                    // above, which is raised to the maximum.
                    if (Kind == RouteEventKind.WanderingSpecialist) skills[(int)SpecialistSkill] = CrewSkillSettings.MaxLevel;
                    result.Add(new CrewHireCandidate(name, selected.Race, hiring.Role, hiring.PlayerPrefab, 0, skills));
                }
                // Recruit is the first entry, so single-recruit kinds can use it directly.
                Recruits = result.AsReadOnly(); Recruit = result[0];
            }
        }

        /// <summary>
        /// Callers get a new plan each time; the settings asset is only read.
        /// </summary>
        public static RouteEventPlan Generate(RouteEventSettings settings, RunProgressionSettings progression, int difficulty, System.Random random)
        {
            // Validation comes first so every list picked from below is known to hold a usable
            // entry.
            settings.Validate();
            // Draw order here is metal, accident roll, then damage seed, before any kind-specific
            // draws.
            var plan = new RouteEventPlan { Kind = settings.Kind, Title = settings.Title, Description = settings.Description, Illustration = settings.Illustration, Metal = random.Next(settings.MetalMin, settings.MetalMax + 1), PassageCost = settings.PassageCost, DamagedWagons = settings.DamagedWagons, DamageChance = settings.DamageChance, DamageFraction = settings.DamageFraction, RepairFraction = settings.RepairFraction, Accident = random.NextDouble() < settings.DamageChance, DamageSeed = random.Next() };
            if (settings.Kind == RouteEventKind.AbandonedTrain || settings.Kind == RouteEventKind.Smugglers)
            {
                var offers = settings.Weapons.Offers.FindAll(o => o != null && o.Valid);
                var offer = offers[random.Next(offers.Count)];
                plan.Weapon = offer.Weapon;
                // The weapon price is the catalog price reduced by PriceMultiplier through
                // Discount.
                plan.WeaponPrice = Discount(offer.Price, settings.PriceMultiplier);
            }
            else if (settings.Kind == RouteEventKind.DistressSignal)
            {
                var hiring = settings.Recruits;
                var races = hiring.Races.FindAll(r => r != null && r.Race);
                var selected = races[random.Next(races.Count)];
                var names = new List<string>();
                if (selected.Names != null)
                    foreach (string value in selected.Names)
                        if (!string.IsNullOrWhiteSpace(value)) names.Add(value);
                // One survivor is generated, so unlike GenerateExtras no duplicate-name tracking
                // is needed.
                string name = names.Count > 0 ? names[random.Next(names.Count)] : selected.Race.DisplayName + " · выживший";
                int min = Mathf.Clamp(hiring.MinSkillLevel, 1, CrewSkillSettings.MaxLevel), max = Mathf.Clamp(hiring.MaxSkillLevel, min, CrewSkillSettings.MaxLevel), i; var skills = new int[4];
                for (i = 0; i < skills.Length; i++) skills[i] = random.Next(min, max + 1);
                plan.Recruit = new CrewHireCandidate(name, selected.Race, hiring.Role, hiring.PlayerPrefab, 0, skills);
            }
            else if (settings.Kind == RouteEventKind.Ambush || settings.Kind == RouteEventKind.Deserter)
            {
                // Ambush and Deserter events need a progression asset; without one the call throws
                // instead of returning a plan without a battle.
                if (!progression) throw new InvalidOperationException("Засаде нужны этапы противников.");
                // Uses the same arguments as a non-elite battle on the map, then applies the
                // event's own reward multiplier.
                plan.Encounter = progression.Generate(difficulty, random, true, false);
                plan.Encounter.RewardMultiplier = settings.BattleRewardMultiplier;
            }
            // For Deserter this also adds a recruit, so such a plan carries both a battle and a
            // candidate.
            plan.GenerateExtras(settings, random);
            return plan;
        }
    }
}
