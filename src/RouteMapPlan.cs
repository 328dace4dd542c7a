/*
 * Builds a layered route map from RouteMapSettings: a start node, Layers middle columns and a boss
 * column, with each shop column reduced to a single node. RouteMapPlan.Generate validates the
 * settings, creates nodes column by column while rolling their kinds, encounters, salvage metal
 * and events, raises the number of elite nodes to the configured minimum, and then links each
 * column to the next. Every draw goes through one System.Random built from the seed and passed to
 * the encounter and event generators. RouteNode holds per-node state, and CanTravel together with
 * Current lets a caller move only along those links from a completed node.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Route Map", fileName = "RouteMap")]
    public sealed class RouteMapSettings : ScriptableObject
    {
        /// <summary>
        /// Counts middle columns only; the map has Layers + 2 columns once start and boss are
        /// added.
        /// </summary>
        [Range(3, 20)] public int Layers = 9;
        [Range(2, 4)] public int Branches = 3;
        /// <summary>
        /// Each listed column becomes a single shop node; Validate requires values from 2 to
        /// Layers.
        /// </summary>
        public int[] ShopLayers = { 3, 6, 9 };
        [Min(0f)] public float BattleWeight = 70f;
        [Min(0f)] public float EliteWeight = 20f;
        [Min(0f)] public float SalvageWeight = 10f;
        [Min(0), Tooltip("Минимум элитных точек на боковых ветках карты. Первый слой и магазины исключены.")] public int MinimumEliteNodes = 2;
        /// <summary>
        /// Ignored by Generate when no event asset can appear on the route.
        /// </summary>
        [Header("Случайные события")][Min(0f)] public float EventWeight = 25f;
        public RouteEventSettings[] Events = Array.Empty<RouteEventSettings>();
        [Min(1)] public int FinalDifficulty = 15;
        public bool RandomSeed = true;
        public int Seed = 12345;
        [Range(0.4f, 5f), Tooltip("Длительность поездки по карте в реальных секундах, независимо от паузы.")] public float TravelSeconds = 1.8f;
        /// <summary>
        /// SalvageMin and SalvageMax form an inclusive range rolled with random.Next(SalvageMin,
        /// SalvageMax + 1).
        /// </summary>
        [Min(0)] public int SalvageMin = 60;
        [Min(0)] public int SalvageMax = 100;
        [Header("Магазин: металл за восстановленный HP")][Min(0f)] public float HullRepairPerHP = .2f;
        [Header("Магазин: металл за восстановленный HP")][Min(0f)] public float CrewHealingPerHP = .15f;
        /// <summary>
        /// The boss wagon level, skill level and reward multiplier are applied by GenerateBoss over
        /// whatever the Boss preset rolls.
        /// </summary>
        [Range(1, 3)] public int BossWagonLevel = 3;
        [Range(1, 4)] public int BossSkillLevel = 4;
        [Min(0f)] public float BossRewardMultiplier = 3f;
        [Header("Финальный босс")] public EnemyPreset Boss;

        /// <summary>
        /// Throws InvalidOperationException on the first broken rule, and also validates the boss
        /// preset and every non-null event asset.
        /// </summary>
        public void Validate()
        {
            if (float.IsNaN(TravelSeconds) || float.IsInfinity(TravelSeconds) || TravelSeconds < .4f || TravelSeconds > 5f) throw new InvalidOperationException("Длительность поездки должна быть от 0,4 до 5 секунд.");
            if (Layers < 3 || Layers > 20 || Branches < 2 || Branches > 4 || FinalDifficulty < 1) throw new InvalidOperationException("Неверная длина или ширина карты.");
            if (ShopLayers == null || Array.Exists(ShopLayers, s => s < 2 || s > Layers)) throw new InvalidOperationException("Магазины должны быть между 2-м и последним промежуточным слоем.");
            // Counts side-lane slots outside shops, for example Layers 9, shops 3, 6 and 9, and
            // Branches 3 leave columns 2, 4, 5, 7 and 8, giving 5 × 2 = 10 slots.
            int eligibleElitePositions = 0; for (int column = 2; column <= Layers; column++) if (Array.IndexOf(ShopLayers, column) < 0) eligibleElitePositions += Branches - 1;
            if (MinimumEliteNodes < 0 || MinimumEliteNodes > eligibleElitePositions) throw new InvalidOperationException("Для указанного минимума элитных боёв недостаточно боковых точек вне магазинов.");
            // int.MaxValue is rejected because salvage is rolled with SalvageMax + 1 as the
            // exclusive bound.
            if (SalvageMin < 0 || SalvageMax < SalvageMin || SalvageMax == int.MaxValue) throw new InvalidOperationException("Неверная награда запасов.");
            foreach (float value in new[] { BattleWeight, EliteWeight, SalvageWeight, EventWeight, HullRepairPerHP, CrewHealingPerHP, BossRewardMultiplier })
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) throw new InvalidOperationException("Вес, стоимость и множитель должны быть конечными и неотрицательными.");
            // The three non-event weights must sum above zero so the kind roll has a range even
            // when no events exist.
            if (BattleWeight + EliteWeight + SalvageWeight <= 0 || BossWagonLevel < 1 || BossWagonLevel > 3 || BossSkillLevel < 1 || BossSkillLevel > 4) throw new InvalidOperationException("Неверные веса карты или уровни босса.");
            EnemyEncounterPlan.Validate(Boss);
            if (Events != null) foreach (var routeEvent in Events) if (routeEvent) routeEvent.Validate();
        }
    }

    public sealed class RouteNode
    {
        /// <summary>
        /// Id equals the node's index in RouteMapPlan.Nodes, and Next stores Ids of nodes in the
        /// following column; Lane is a float because single-node columns sit centred between lanes.
        /// </summary>
        public int Id; public int Column; public float Lane; public RouteNodeKind Kind; public int Metal; public string BranchLabel; public string BranchHint; internal bool LongDetour; public bool Completed { get; internal set; } public bool Revealed { get; internal set; } public readonly List<int> Next = new List<int>();
        public EnemyEncounterPlan Encounter;
        public RouteEventPlan Event;
        /// <summary>
        /// An event node shows its real title only once Revealed is set; other kinds use fixed
        /// labels.
        /// </summary>
        public string Title => Kind == RouteNodeKind.Event ? (Revealed && Event != null ? Event.Title : "Неизвестное событие") : Kind == RouteNodeKind.Start ? "Отправление" : Kind == RouteNodeKind.Battle ? "Противник" : Kind == RouteNodeKind.Elite ? "Элитный бой" : Kind == RouteNodeKind.Shop ? "Магазин" : Kind == RouteNodeKind.Salvage ? "Запасы" : "БОСС";
    }

    public sealed class RouteMapPlan
    {
        public int Seed { get; private set; }
        /// <summary>
        /// Filled in column order, so node Id always equals list index and node 0 is the start.
        /// </summary>
        public readonly List<RouteNode> Nodes = new List<RouteNode>();
        public RouteMapPlan() { }
        internal RouteMapPlan(int seed) { Seed = seed; }

        /// <summary>
        /// Each call produces a new boss encounter marked as the route's end, with every wagon and
        /// crew level replaced by the settings' boss values.
        /// </summary>
        internal static EnemyEncounterPlan GenerateBoss(RouteMapSettings settings, System.Random random)
        {
            var boss = EnemyEncounterPlan.Generate(settings.Boss, random, true); boss.IsBoss = true; boss.StageName = "Конец маршрута"; boss.RewardMultiplier = settings.BossRewardMultiplier;
            foreach (var car in boss.Cars) car.Level = settings.BossWagonLevel;
            // Each crew member gets its own new array, so later changes to one member's levels do
            // not affect another.
            foreach (var person in boss.Crew) person.SkillLevels = new[] { settings.BossSkillLevel, settings.BossSkillLevel, settings.BossSkillLevel, settings.BossSkillLevel };
            return boss;
        }

        public RouteNode Current { get; internal set; }
        /// <summary>
        /// Allows a move only from a completed current node to an unfinished node of this map that
        /// the current node links to.
        /// </summary>
        public bool CanTravel(RouteNode node) => node != null && Nodes.Contains(node) && !node.Completed && Current != null && Current.Completed && Current.Next.Contains(node.Id);

        // Route is a directed layered graph: every travel edge goes from one column to the next.
        // Having at least two choices per step requires at least two branches; a one-track route is invalid.
        public static RouteMapPlan Generate(RouteMapSettings settings, RunProgressionSettings progression, int seed)
        {
            // Progression is checked after the settings because every battle, elite and event
            // encounter below is generated from it.
            settings.Validate(); if (!progression) throw new InvalidOperationException("Карте нужна настройка этапов Progression.");
            var map = new RouteMapPlan { Seed = seed }; var random = new System.Random(seed); var columns = new List<List<RouteNode>>();
            // Only non-null assets that may appear on the route and have positive weight enter the
            // pool; their weights sum to the range of the event pick.
            var eventSettings = new List<RouteEventSettings>(); double totalEventWeight = 0; if (settings.Events != null) foreach (var routeEvent in settings.Events) if (routeEvent && routeEvent.CanAppearOnRoute && routeEvent.Weight > 0) { eventSettings.Add(routeEvent); totalEventWeight += routeEvent.Weight; }
            // With an empty pool the event weight drops to zero, so the kind roll can never land
            // on Event and the pick below never indexes an empty list.
            double eventWeight = eventSettings.Count > 0 ? settings.EventWeight : 0;
            // Finds the last middle column that is not a shop; difficulty reaches FinalDifficulty
            // there, and since shops start at column 2 the loop stops by column 1.
            int lastMiddle = settings.Layers; while (Array.IndexOf(settings.ShopLayers, lastMiddle) >= 0) lastMiddle--;
            for (int column = 0; column <= settings.Layers + 1; column++)
            {
                bool start = column == 0, final = column == settings.Layers + 1, shop = Array.IndexOf(settings.ShopLayers, column) >= 0;
                // Start, boss and shop columns hold one node, and every other column holds
                // Branches nodes.
                int count = start || final || shop ? 1 : settings.Branches; var row = new List<RouteNode>();
                for (int lane = 0; lane < count; lane++)
                {
                    var kind = start ? RouteNodeKind.Start : final ? RouteNodeKind.Boss : shop ? RouteNodeKind.Shop : RouteNodeKind.Battle;
                    // Column 1 and lane 0 stay plain battles; only side lanes from column 2 on are
                    // rolled.
                    if (count > 1 && column > 1 && lane > 0)
                    {
                        // Lane 0 is the safe road. Other lanes may contain risk instead of a battle.
                        double roll = random.NextDouble() * ((double)settings.BattleWeight + settings.EliteWeight + settings.SalvageWeight + eventWeight);
                        // With weights 70, 20, 10 and 25 the roll spans [0, 125): 95 gives Salvage
                        // because it is below 100, and 105 gives Event.
                        kind = roll < settings.BattleWeight ? RouteNodeKind.Battle : roll < settings.BattleWeight + settings.EliteWeight ? RouteNodeKind.Elite : roll < settings.BattleWeight + settings.EliteWeight + settings.SalvageWeight ? RouteNodeKind.Salvage : RouteNodeKind.Event;
                    }
                    var node = new RouteNode { Id = map.Nodes.Count, Column = column, Lane = count == 1 ? (settings.Branches - 1) * .5f : lane, Kind = kind };
                    // Mathf.Lerp clamps t to [0, 1]; with lastMiddle 8 and FinalDifficulty 15,
                    // column 4 gives round(1 + 14 × 3/7) = 7, column 1 and earlier give 1, and
                    // columns from 8 on give 15.
                    int difficulty = Mathf.RoundToInt(Mathf.Lerp(1, settings.FinalDifficulty, (column - 1f) / Mathf.Max(1, lastMiddle - 1)));
                    if (kind == RouteNodeKind.Battle || kind == RouteNodeKind.Elite) node.Encounter = progression.Generate(difficulty, random, true, kind == RouteNodeKind.Elite);
                    else if (final) node.Encounter = GenerateBoss(settings, random);
                    else if (kind == RouteNodeKind.Salvage) node.Metal = random.Next(settings.SalvageMin, settings.SalvageMax + 1);
                    else if (kind == RouteNodeKind.Event)
                    {
                        // Weighted pool of RouteEvent assets; fallback to the last entry on floating-point round-off.
                        double roll = random.NextDouble() * totalEventWeight; var selected = eventSettings[eventSettings.Count - 1];
                        // Subtracts each weight until the roll goes negative; with weights 1 and 3
                        // and roll 2.5, it becomes 1.5 and then −1.5, so the second asset is
                        // chosen.
                        foreach (var candidate in eventSettings) { roll -= candidate.Weight; if (roll < 0) { selected = candidate; break; } }
                        node.Event = RouteEventPlan.Generate(selected, progression, difficulty, random);
                    }
                    row.Add(node); map.Nodes.Add(node);
                }
                columns.Add(row);
            }
            // The shop test matters because shop nodes sit at a centred lane above 0 and would
            // otherwise pass the lane check.
            int elites = 0; var randomSideNodes = new List<RouteNode>();
            foreach (var node in map.Nodes)
            {
                if (node.Kind == RouteNodeKind.Elite) elites++;
                else if (node.Column > 1 && node.Column <= settings.Layers && node.Lane > 0 && node.Kind != RouteNodeKind.Shop) randomSideNodes.Add(node);
            }
            // Validate ensures there are enough side slots for the minimum, and the loop also
            // stops once no candidates are left.
            while (elites < settings.MinimumEliteNodes && randomSideNodes.Count > 0)
            {
                int selection = random.Next(randomSideNodes.Count); var node = randomSideNodes[selection]; randomSideNodes.RemoveAt(selection);
                // Clears any event or salvage metal the node rolled earlier before it becomes an
                // elite battle.
                node.Kind = RouteNodeKind.Elite; node.Event = null; node.Metal = 0;
                int difficulty = Mathf.RoundToInt(Mathf.Lerp(1, settings.FinalDifficulty, (node.Column - 1f) / Mathf.Max(1, lastMiddle - 1)));
                node.Encounter = progression.Generate(difficulty, random, true, true); elites++;
            }
            // Links run only from each column to the next, which makes every node in a column
            // reachable only from the column before it.
            for (int column = 0; column < columns.Count - 1; column++)
                foreach (var node in columns[column])
                {
                    var next = columns[column + 1];
                    // A single-node column connects to every node in the neighbouring column,
                    // fanning out after start and shops and joining back in before them and the
                    // boss.
                    if (columns[column].Count == 1 || next.Count == 1) { foreach (var target in next) node.Next.Add(target.Id); continue; }
                    int lane = (int)node.Lane;
                    // Every middle node gets the direct node on its own level and one diagonal neighbor.
                    node.Next.Add(next[lane].Id);
                    // Edge lanes take their only inner neighbour; middle lanes pick up or down at
                    // random. Both columns here hold Branches nodes, so both indices are valid.
                    int diagonal = lane == 0 ? 1 : lane == next.Count - 1 ? lane - 1 : lane + (random.Next(2) == 0 ? -1 : 1);
                    node.Next.Add(next[diagonal].Id);
                }
            // The start node is marked completed so CanTravel immediately allows moves into column
            // 1.
            map.Current = map.Nodes[0]; map.Current.Completed = true;
            return map;
        }
    }
}
