/*
 * Runs one play-through of a train-combat game as a singleton component. It holds the run's phase,
 * metal, coal and holy-fire fuel, and moves the player between a route map, timed travel, events,
 * shops, battles and reward screens. Most public actions come in pairs: a Can* or *BlockReason
 * check, then an action that runs the check again, sets the changing flag, changes state inside
 * try/finally, and raises Changed so views can redraw. Battles start through the encounter
 * spawner, are watched through wagon HealthChanged subscriptions and a check every frame, and end
 * in Finish, which pays rewards and chooses the next phase. When the settings have no route map,
 * the run uses an endless shop-and-battle loop keyed by battle number, and game time is halted
 * with StopTime on every screen that is not a battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FutureTrain
{
        /// <summary>
        /// The negative execution order runs this component's Awake, Start and Update before
        /// scripts with the default order, so Instance and Phase are already set when those scripts
        /// read them in the same frame.
        /// </summary>
        [DefaultExecutionOrder(-400)]
        public sealed class RogueRun : MonoBehaviour
        {
            /// <summary>
            /// Metal paid for one coal purchase in a shop; each purchase adds CoalPurchase coal, so
            /// 25 metal buys 40 coal.
            /// </summary>
            public const int CoalPrice = 25;
            public const int CoalPurchase = 40;
            /// <summary>
            /// Coal used by one stoke. A stoke adds FuelPerStoke fuel, capped at MaxFireFuel, so
            /// stoking at 950 fuel gives 1000, not 1050.
            /// </summary>
            public const int StokeCost = 1;
            public const int FuelPerStoke = 100;
            /// <summary>
            /// Auto-stoking is offered only while fuel is strictly below this value, which is one
            /// stoke short of the 1000 cap.
            /// </summary>
            public const int AutoStokeBelow = 900;
            public const float StokeDuration = 1f;
            /// <summary>
            /// Fuel width of one flame level: up to 250 is level 0, 251 to 500 is level 1, 501 to
            /// 750 is level 2, and 751 to 1000 is level 3 (see CurrentFlameLevel).
            /// </summary>
            public const int FuelPerLevel = 250;
            public const int MaxFireFuel = 1000;
            /// <summary>
            /// Fuel burned per second at flame levels 0 to 3, indexed by CurrentFlameLevel, so a
            /// hotter flame empties faster.
            /// </summary>
            private static readonly int[] FuelBurnRates = { 4, 5, 6, 8 };
            /// <summary>
            /// Display names for the four flame levels, indexed like FuelBurnRates and FlameSizes.
            /// </summary>
            public static readonly string[] FlameNames =
            {
            "Искра веры","Пламя обета","Священный жар","Пламя откровения"
        };
            /// <summary>
            /// Value written to the shader's _FlameSize property for each flame level.
            /// </summary>
            private static readonly float[] FlameSizes = { 0.23f, 0.48f, 0.73f, 1f };
            /// <summary>
            /// Material and sprite created at runtime by InstallHolyFire. They belong to this
            /// component, and OnDestroy destroys them.
            /// </summary>
            private Material holyFireMaterial;
            private Sprite holyFireSprite;
            /// <summary>
            /// One-time metal grant paid when the player arrives at the second route shop (see
            /// TravelTo).
            /// </summary>
            public const int SecondShopDonation = 400;
            /// <summary>
            /// Seconds of map travel done so far. It is reset by BeginTravel and advanced with
            /// unscaled time, because game time is stopped while travelling.
            /// </summary>
            private float journeyElapsed;
            /// <summary>
            /// Length of the current trip in seconds, clamped by BeginTravel to 0.4–5, so
            /// TravelProgress never divides by zero.
            /// </summary>
            private float journeyDuration;

            public static RogueRun Instance { get; private set; }
            /// <summary>
            /// True while the run singleton is active and the phase is anything but Battle, so
            /// combat code can stay idle behind maps, shops and result screens.
            /// </summary>
            public static bool BlocksCombat
            {
                get
                {
                    return Instance && Instance.isActiveAndEnabled
                        && Instance.Phase != RunPhase.Battle;
                }
            }
            public RunPhase Phase { get; private set; }
            public int Metal { get; private set; }
            public string EventResult { get; private set; } = "";
            public int Victories { get; private set; }
            public int LastReward { get; private set; }
            /// <summary>
            /// The run starts with 80 coal and 500 fuel. 500 fuel is flame level 1, because
            /// ceil(500/250) - 1 = 1.
            /// </summary>
            public int Coal { get; private set; } = 80;
            public float FireFuel { get; private set; } = 500f;
            public string MapMessage { get; private set; } = "Выберите путь.";
            /// <summary>
            /// Shop stock per visit, keyed by route node id, or by minus the battle number in
            /// endless mode. Reopening the same key returns the same stock and reroll count.
            /// </summary>
            readonly Dictionary<int, ShopVisit> shops = new();
            /// <summary>
            /// Seed used in endless mode for shop stock and elite rewards. It is fixed for this
            /// component's lifetime, so the shop key and this seed together always produce the same
            /// stock.
            /// </summary>
            readonly int endlessShopSeed = Guid.NewGuid().GetHashCode();
            /// <summary>
            /// Starts at 1 because endless mode begins inside its first battle. StartRoute resets
            /// it to 0, so the first route battle is numbered 1.
            /// </summary>
            public int BattleNumber { get; private set; } = 1;
            public string Error { get; private set; } = "";
            public RunSettings Settings;
            public TrainSplitView View;
            public EnemyEncounterSpawner Encounter;
            /// <summary>
            /// Cars whose HealthChanged event this component is subscribed to, so Unsubscribe
            /// detaches exactly those cars even after the trains change.
            /// </summary>
            readonly List<TrainCar> observed = new();
            public PlayerStorage Storage { get; } = new();
            /// <summary>
            /// Backing field for StorageRoot, which creates the holder when it is first needed.
            /// </summary>
            Transform storageRoot;
            /// <summary>
            /// Hiring pool shown in the current shop. CloseShop replaces it with an empty market,
            /// and OpenShop fills it.
            /// </summary>
            CrewHiringMarket hiring = new();
            /// <summary>
            /// Set while a multi-step change is running. Most Can* checks refuse while it is true,
            /// and EvaluateBattle ignores wagon damage during it, so a half-finished change cannot
            /// end a battle.
            /// </summary>
            bool changing;
            /// <summary>
            /// Set by Restart so that repeated calls start only one scene load.
            /// </summary>
            bool restarting;
            AudioSource battleMusic;
            AudioSource battleEffects;
            AudioSource crewVoice;
            /// <summary>
            /// Offer waiting for the player after an elite win. While it is set, the phase is
            /// EliteReward; ChooseEliteReward clears it.
            /// </summary>
            public EliteRewardOffer PendingEliteReward { get; private set; }
            /// <summary>
            /// Creates an elite reward only after an elite fight that is not a boss fight, and only
            /// when EliteRewards settings are assigned. The seed is built from the map seed and
            /// current node id (or the endless seed and battle number) with salt 917, so the same
            /// node always yields the same offer. On failure the phase Finish already chose is left
            /// unchanged and the error is recorded.
            /// </summary>
            void PrepareEliteReward()
            {
                if (!Settings.EliteRewards ||
                    !Encounter || Encounter.Plan == null ||
                    !Encounter.Plan.IsElite ||
                    Encounter.Plan.IsBoss ||
                    (Map != null &&
                     Map.Current.Kind == RouteNodeKind.Boss))
                    return;
                try
                {
                    PendingEliteReward = EliteRewardOffer.Generate(
                        Settings.EliteRewards,
                        ShopVisit.SeedFor(
                            Map != null ? Map.Seed : endlessShopSeed,
                            Map != null ? Map.Current.Id : BattleNumber,
                            917));
                    // Finish checks for this phase to skip opening the endless-mode shop, so the
                    // reward screen comes first.
                    Phase = RunPhase.EliteReward;
                }
                catch (Exception exception)
                {
                    Error = "Не удалось подготовить элитную награду: " +
                        exception.Message;
                    Debug.LogException(exception, this);
                }
            }
            /// <summary>
            /// Experience granted by elite training: a fraction of the gap between the thresholds
            /// of the current level and the next one, capped at the experience still needed to
            /// reach max level. For example, if RequiredExperience gives 100 and 250 and the
            /// fraction is 0.5, the gain is 75, unless only 40 points remain to max level, in which
            /// case it is 40.
            /// </summary>
            public float EliteTrainingExperience(CrewAgent person,
                CrewSkill skill)
            {
                EliteRewardOffer offer = PendingEliteReward;
                if (offer == null || !OwnsEventCrew(person) ||
                    !CrewSkillSettings.IsValid(skill))
                    return 0f;
                int level = person.SkillLevel(skill);
                // A skill already at max level yields 0, which EliteRewardBlockReason reports as a
                // maxed skill.
                if (level >= CrewSkillSettings.MaxLevel)
                    return 0f;
                float current = CrewSkillSettings.RequiredExperience(
                    person.SkillSettings, skill, level);
                return Mathf.Min(
                    (CrewSkillSettings.RequiredExperience(
                        person.SkillSettings, skill, level + 1) - current) *
                    offer.TrainingLevelFraction,
                    CrewSkillSettings.RequiredExperience(
                        person.SkillSettings, skill, CrewSkillSettings.MaxLevel) -
                    person.Skills.Experience(skill));
            }
            /// <summary>
            /// Returns an empty string when the choice can be taken, and otherwise a message for
            /// the player. ChooseEliteReward treats any non-empty string as a refusal.
            /// </summary>
            public string EliteRewardBlockReason(EliteRewardKind choice,
                CrewAgent person = null,
                CrewSkill skill = CrewSkill.Repair)
            {
                // After a reward is taken, PendingEliteReward is null, so every later choice is
                // refused here.
                if (Phase != RunPhase.EliteReward || changing ||
                    PendingEliteReward == null)
                    return "Награда уже выбрана или недоступна.";
                switch (choice)
                {
                    case EliteRewardKind.Weapon:
                        // The weapon goes into storage, so a full storage blocks it before the
                        // offer's weapon is checked.
                        if (Storage.Full)
                            return "Склад заполнен: 4 / 4.";
                        return EliteRewardOffer.ValidWeapon(
                            PendingEliteReward.Weapon) ? "" :
                            "В наградах не настроена доступная пушка.";
                    case EliteRewardKind.Training:
                        if (!OwnsEventCrew(person))
                            return "Выберите живого члена своего экипажа.";
                        if (!CrewSkillSettings.IsValid(skill))
                            return "Выберите навык.";
                        // Zero experience can only come from a maxed skill here, because ownership
                        // and skill validity were checked just above.
                        return EliteTrainingExperience(person, skill) > 0f
                            ? "" : "Навык уже максимального, 4-го уровня.";
                    case EliteRewardKind.Metal:
                        return "";
                    default:
                        return "Нет такой награды.";
                }
            }
            /// <summary>
            /// Grants the chosen elite reward and then leaves the reward screen: to the map in
            /// route mode, or to a freshly opened shop in endless mode (Error phase if the shop
            /// cannot be prepared).
            /// </summary>
            public bool ChooseEliteReward(EliteRewardKind choice,
                CrewAgent person = null,
                CrewSkill skill = CrewSkill.Repair)
            {
                // The same check the UI uses, so an invalid or repeated call returns false without
                // any change.
                if (EliteRewardBlockReason(choice, person, skill).Length > 0)
                    return false;
                changing = true;
                Error = "";
                EliteRewardOffer offer = PendingEliteReward;
                try
                {
                    string message;
                    switch (choice)
                    {
                        case EliteRewardKind.Weapon:
                            // The trophy is created under the inactive storage root and
                            // deactivated, then put in the first free slot, which the block check
                            // guaranteed exists.
                            CannonWeapon weapon = Instantiate(
                                offer.Weapon, StorageRoot, false);
                            weapon.gameObject.SetActive(false);
                            Storage.SetWeapon(Storage.FirstFreeSlot, weapon);
                            message = "Элитный трофей: «" +
                                weapon.Settings.DisplayName +
                                "» отправлена на склад. Установка в магазине.";
                            break;
                        case EliteRewardKind.Training:
                            float gained = EliteTrainingExperience(
                                person, skill);
                            person.AwardSkillExperience(skill, gained);
                            message = person.DisplayName + ": +" +
                                gained.ToString("0.##") +
                                " опыта навыка «" +
                                CrewSkillSettings.SkillName(skill) +
                                "». Уровень " +
                                person.SkillLevel(skill) + ".";
                            break;
                        default:
                            // The sum is computed in long and clamped, so a large reward stops at
                            // int.MaxValue instead of wrapping negative.
                            Metal = (int)Math.Min(int.MaxValue,
                                Metal + (long)offer.Metal);
                            message = "Элитный трофей: ещё +" +
                                offer.Metal + " металла.";
                            break;
                    }
                    // Clearing the offer before the phase changes makes any second call fail the
                    // block check.
                    PendingEliteReward = null;
                    if (Map != null)
                    {
                        Phase = RunPhase.Map;
                        MapMessage = message;
                    }
                    else
                        Phase = OpenShop() ?
                            RunPhase.Shop : RunPhase.Error;
                    // Time stays stopped on the map or shop screen that follows.
                    StopTime();
                    return true;
                }
                catch (Exception exception)
                {
                    Error = "Не удалось получить награду: " +
                        exception.Message;
                    Debug.LogException(exception, this);
                    return false;
                }
                finally
                {
                    // Runs on success, early return and exception alike, so the flag never stays
                    // set and views always refresh.
                    changing = false;
                    Changed?.Invoke();
                }
            }
            /// <summary>
            /// Seconds of opening-reload delay queued by supply-depot sabotage. It builds up to at
            /// most 60 and is used by ApplyPendingSabotage when the next battle starts.
            /// </summary>
            public float PendingEnemyReloadDelay { get; private set; }
            /// <summary>
            /// Accepts only a living, enabled, player-controlled agent placed under the player
            /// train's transform. Every person passed in from event or reward UI is checked with
            /// this.
            /// </summary>
            public bool OwnsEventCrew(CrewAgent crew)
            {
                return crew && crew.PlayerControlled && crew.IsAlive &&
                    crew.isActiveAndEnabled && View && View.PlayerTrain &&
                    crew.transform.IsChildOf(View.PlayerTrain.transform);
            }
            /// <summary>
            /// Returns a new list each call, empty when there is no player train, so callers may
            /// change it freely.
            /// </summary>
            public List<CrewAgent> EventCrew()
            {
                if (!View || !View.PlayerTrain)
                    return new List<CrewAgent>();
                return View.PlayerTrain.GetComponentsInChildren<CrewAgent>()
                    .Where(OwnsEventCrew).ToList();
            }
            /// <summary>
            /// Same formula as EliteTrainingExperience, but it uses the active event plan's
            /// TrainingFraction and returns 0 outside an event.
            /// </summary>
            public float EventTrainingExperience(CrewAgent person,
                CrewSkill skill)
            {
                RouteEventPlan plan = ActiveEvent;
                if (plan == null || !OwnsEventCrew(person) ||
                    !CrewSkillSettings.IsValid(skill))
                    return 0f;
                int level = person.SkillLevel(skill);
                if (level >= CrewSkillSettings.MaxLevel)
                    return 0f;
                float current = CrewSkillSettings.RequiredExperience(
                    person.SkillSettings, skill, level);
                return Mathf.Min(
                    (CrewSkillSettings.RequiredExperience(
                        person.SkillSettings, skill, level + 1) - current) *
                    plan.TrainingFraction,
                    CrewSkillSettings.RequiredExperience(
                        person.SkillSettings, skill, CrewSkillSettings.MaxLevel) -
                    person.Skills.Experience(skill));
            }
            /// <summary>
            /// Price offered for the weapon in a storage slot, or -1 when there is no event or the
            /// slot is empty. If the catalogue lists an offer with the same settings, its price is
            /// discounted by the plan's sale multiplier; otherwise the plan's flat metal amount is
            /// paid.
            /// </summary>
            public int EventSalePrice(int slot)
            {
                CannonWeapon weapon = Storage.GetWeapon(slot);
                RouteEventPlan plan = ActiveEvent;
                if (plan == null || !weapon)
                    return -1;
                WeaponShopOffer offer = WeaponShop &&
                    WeaponShop.Offers != null
                    ? WeaponShop.Offers.Find(o =>
                        o != null && o.Settings == weapon.Settings)
                    : null;
                return offer == null ? plan.Metal :
                    RouteEventPlan.Discount(offer.Price, plan.SaleMultiplier);
            }
            /// <summary>
            /// Regular upgrade price discounted by the event's price multiplier. It returns -1 when
            /// there is no event, or when UpgradePrice reports that no upgrade exists.
            /// </summary>
            public int EventUpgradePrice(TrainCar car)
            {
                int basePrice = UpgradePrice(car);
                return ActiveEvent == null || basePrice < 0
                    ? -1 : RouteEventPlan.Discount(
                    basePrice, ActiveEvent.PriceMultiplier);
            }
            /// <summary>
            /// Chance of success for the chosen person. In FerroxTrial the preferred race always
            /// succeeds and everyone else gets the base chance. Other events add a bonus per Repair
            /// level above 1, clamped to 0–1: base 0.5 plus 0.1 per level at level 3 gives 0.7.
            /// </summary>
            public float EventSuccessChance(CrewAgent person)
            {
                RouteEventPlan plan = ActiveEvent;
                if (plan == null || !OwnsEventCrew(person))
                    return 0f;
                if (plan.Kind == RouteEventKind.FerroxTrial)
                    return person.Race == plan.PreferredRace
                        ? 1f : plan.SuccessChance;
                return Mathf.Clamp01(plan.SuccessChance +
                    plan.SuccessPerSkillLevel *
                    (person.SkillLevel(CrewSkill.Repair) - 1));
            }
            /// <summary>
            /// Health the person would lose. FerroxTrial spares the preferred race entirely.
            /// BurningWarehouse divides damage by the Firefighting multiplier (at least 0.1) and
            /// multiplies it by the race's fire factor, so 30 damage with multiplier 1.5 and factor
            /// 0.5 becomes 10.
            /// </summary>
            public float EventCrewDamage(CrewAgent person)
            {
                RouteEventPlan plan = ActiveEvent;
                if (plan == null || !OwnsEventCrew(person))
                    return 0f;
                float damage = plan.CrewDamage;
                if (plan.Kind == RouteEventKind.FerroxTrial &&
                    person.Race == plan.PreferredRace)
                    damage = 0f;
                if (plan.Kind == RouteEventKind.BurningWarehouse)
                    damage = damage /
                        Mathf.Max(0.1f, person.TotalSkillMultiplier(
                            CrewSkill.Firefighting)) *
                        (person.Race
                            ? Mathf.Max(0f, person.Race.FireDamageMultiplier)
                            : 1f);
                // Capped at Health - 1 (0 once Health is 1 or lower), so non-negative damage
                // leaves a healthy person at least one point.
                return Mathf.Min(Mathf.Max(0f, person.Health - 1f), damage);
            }
            string PaymentBlockReason(int price)
            {
                return Metal >= price ? ""
                    : "Недостаточно металла: нужно " + price + ".";
            }
            /// <summary>
            /// Checks in order: enough free crew places (added in long so it cannot overflow),
            /// exactly count valid recruits in the plan, and a wagon that can house them.
            /// </summary>
            string RecruitmentBlockReason(RouteEventPlan plan, int count)
            {
                return CrewCount + (long)count > CrewCapacity
                    ? "Нужно свободных мест экипажа: " + count + "."
                    : plan.Recruits.Count != count ||
                    plan.Recruits.Any(p => p == null || !p.Valid)
                    ? "Нельзя принять этих пассажиров."
                    : RecruitDestination()
                    ? "" : "Нужен целый вагон для размещения экипажа.";
            }
            string TrainingBlockReason(CrewAgent person, CrewSkill skill)
            {
                return !OwnsEventCrew(person) ? "Выберите живого члена своего экипажа."
                    : !CrewSkillSettings.IsValid(skill) ? "Выберите навык."
                    : person.SkillLevel(skill) < CrewSkillSettings.MaxLevel
                    ? ""
                    : "Навык уже максимального, 4-го уровня.";
            }
            /// <summary>
            /// Block checks for event kinds numbered 5 and up. Choice 2 is always allowed, because
            /// ResolveExtraEvent treats it as simply moving on. In most kinds, choice 1 is the free
            /// or alternative option, and choice 0 is the one that costs metal or needs a target.
            /// </summary>
            string ExtraEventBlockReason(RouteEventPlan plan, int choice,
                TrainCar car, CrewAgent person, CrewSkill skill, int slot)
            {
                if (choice == 2) return "";
                switch (plan.Kind)
                {
                    case RouteEventKind.Smugglers:
                        if (choice == 1) return "";
                        if (Storage.Full)
                            return "Склад заполнен (4/4).";
                        // The prefab must be unmounted and have settings, a visual, an animator
                        // and a muzzle — the same checks CanInstallStoredWeapon applies later — so
                        // the stored gun can be installed.
                        if (!plan.Weapon || plan.Weapon.Mount || !plan.Weapon.Settings || !plan.Weapon.Visual || !plan.Weapon.Visual.WeaponAnimator || !plan.Weapon.Visual.Muzzle)
                            return "Оружие недоступно.";
                        return PaymentBlockReason(plan.WeaponPrice);
                    case RouteEventKind.WeaponBuyer:
                        if (choice == 1) return "";
                        return !Storage.GetWeapon(slot) ||
                            Storage.GetWeapon(slot).Mount
                            ? "Выберите пушку со склада." : "";
                    case RouteEventKind.DetachedWagon:
                        if (choice == 1) return "";
                        if (plan.Wagon == null || !plan.Wagon.Valid)
                            return "Найденный вагон недоступен.";
                        // Train length is limited by the wagon catalogue's MaxTrainCars (at least
                        // 1), the same limit CanBuyWagon uses.
                        if (!WagonShop || !View || !View.PlayerTrain ||
                            View.PlayerTrain.Cars.Count >=
                            Mathf.Max(1, WagonShop.MaxTrainCars))
                            return "Достигнута максимальная длина поезда.";
                        if (!PlayerTrainAssembly.CanArrange(View.PlayerTrain))
                            return "Не удалось подготовить сцепки состава.";
                        return PaymentBlockReason(plan.PassageCost);
                    case RouteEventKind.RefugeeCaravan:
                        // Choice 0 takes in two refugees. Choice 1 pays for repairs, which needs a
                        // damaged car and a repair fraction above zero.
                        if (choice == 0) return RecruitmentBlockReason(plan, 2);
                        if (plan.RepairFraction <= 0f || !View.PlayerTrain.Cars.Any(c => c && c.Health < c.MaxHealth))
                            return "Ремонт не нужен или недоступен.";
                        return PaymentBlockReason(plan.PassageCost);
                    case RouteEventKind.WanderingSpecialist:
                        // Choice 0 hires the specialist for the passage cost. Choice 1 trains a
                        // crew member for the training cost. Both run their own checks before
                        // checking payment.
                        string specialistReason = choice == 0
                            ? RecruitmentBlockReason(plan, 1)
                            : TrainingBlockReason(person, skill);
                        return specialistReason.Length > 0 ? specialistReason
                            : PaymentBlockReason(choice == 0 ? plan.PassageCost
                            : plan.TrainingCost);
                    case RouteEventKind.MedicalStation:
                        // Choice 0 heals all living crew for a fee, if anyone is hurt. Choice 1
                        // heals one chosen hurt person for free.
                        if (choice == 0)
                            return MissingCrewHealth() > 0
                                ? PaymentBlockReason(plan.PassageCost)
                                : "Весь живой экипаж здоров.";
                        return OwnsEventCrew(person)
                            ? (person.Health < person.MaxHealth
                                ? "" : "Персонаж уже здоров.")
                            : "Выберите живого члена экипажа.";
                    case RouteEventKind.TrainingSimulator:
                        if (choice == 1) return "";
                        string trainReason = TrainingBlockReason(person, skill);
                        return trainReason.Length > 0 ? trainReason
                            : PaymentBlockReason(plan.TrainingCost);
                    case RouteEventKind.SyntheticArchive:
                        string archiveReason = TrainingBlockReason(person, skill);
                        if (archiveReason.Length > 0) return archiveReason;
                        // Choice 0 is the free direct link and works only for the preferred race.
                        // Choice 1 is the paid link and is refused for that race, which has the
                        // free option.
                        return choice == 0
                            ? (person.Race == plan.PreferredRace
                                ? "" : "Для прямого подключения нужен синтетик.")
                            : (person.Race == plan.PreferredRace
                                ? "Этому персонажу доступно бесплатное подключение."
                                : PaymentBlockReason(plan.PassageCost));
                    case RouteEventKind.FerroxTrial:
                    case RouteEventKind.BurningWarehouse:
                        return choice == 1 ? ""
                            : (OwnsEventCrew(person) ? ""
                                : "Выберите живого участника.");
                    case RouteEventKind.Minefield:
                        if (choice == 1) return PaymentBlockReason(plan.PassageCost);
                        // The chosen person only needs to be a living crew member. The outcome is
                        // decided later by SuccessRoll against EventSuccessChance.
                        return OwnsEventCrew(person) ? ""
                            : "Выберите живого сапёра.";
                    case RouteEventKind.RadioTower:
                        if (choice == 1) return "";
                        // The paid reveal needs at least one unrevealed event ahead on the map,
                        // otherwise the metal would buy nothing.
                        return ReachableUnknownEvents().Count > 0
                            ? PaymentBlockReason(plan.PassageCost)
                            : "Впереди нет доступных нераскрытых событий.";
                    case RouteEventKind.SupplyDepot:
                        // Choice 0 takes metal. Choice 1, sabotage, is allowed only when the plan
                        // sets a positive delay.
                        return choice == 0 || plan.SabotageSeconds > 0f
                            ? "" : "Диверсия отключена.";
                    case RouteEventKind.Deserter:
                        if (choice == 1) return "";
                        string desertReason = RecruitmentBlockReason(plan, 1);
                        return desertReason.Length > 0 ? desertReason
                            : (plan.Encounter != null ? ""
                                : "Преследователи не настроены.");
                    case RouteEventKind.ArmorPlates:
                        // Refuses cars that are not the player's and cars with no further upgrade,
                        // then checks the discounted price against metal.
                        return choice == 1 ? "" : (!OwnsWagon(car)
                            ? "Выберите свой вагон."
                            : (EventUpgradePrice(car) >= 0
                                ? PaymentBlockReason(EventUpgradePrice(car))
                                : "Вагон уже максимального уровня или улучшение недоступно."));
                    default:
                        return "Неизвестное событие.";
                }
            }
            /// <summary>
            /// Breadth-first search from the current node's successors. The visited set skips
            /// repeats, and ids outside the node list are ignored. It collects event nodes that are
            /// neither completed nor revealed, nearest first. The current node is never included.
            /// </summary>
            List<RouteNode> ReachableUnknownEvents()
            {
                List<RouteNode> nodes = new List<RouteNode>();
                if (Map == null || Map.Current == null)
                    return nodes;
                var pending = new Queue<int>(Map.Current.Next);
                var visited = new HashSet<int>();
                while (pending.Count > 0)
                {
                    int identifier = pending.Dequeue();
                    if (!visited.Add(identifier)) continue;
                    if (identifier < 0 || identifier >= Map.Nodes.Count) continue;
                    RouteNode node = Map.Nodes[identifier];
                    if (node.Kind == RouteNodeKind.Event && node.Event != null &&
                        !node.Completed && !node.Revealed)
                        nodes.Add(node);
                    foreach (int next in node.Next) pending.Enqueue(next);
                }
                return nodes;
            }
            /// <summary>
            /// Reveals up to count of the nearest unknown events and returns how many were
            /// revealed. With count 3 and two candidates it reveals both and returns 2.
            /// </summary>
            int RevealEvents(int count)
            {
                List<RouteNode> candidates = ReachableUnknownEvents();
                int revealed = Mathf.Min(count, candidates.Count);
                for (int i = 0; i < revealed; i++)
                    candidates[i].Revealed = true;
                return revealed;
            }
            /// <summary>
            /// Gives the queued delay to the first operational enemy cannon, in car order. If no
            /// cannon is operational, the delay is kept for a later battle instead of being lost.
            /// </summary>
            void ApplyPendingSabotage()
            {
                if (PendingEnemyReloadDelay <= 0f || !View.EnemyTrain)
                    return;
                foreach (TrainCar car in View.EnemyTrain.Cars)
                {
                    WeaponMount mount = car
                        ? car.GetComponent<WeaponMount>() : null;
                    CannonWeapon weapon = mount
                        ? mount.InstalledWeapon : null;
                    if (!weapon || !weapon.Operational) continue;
                    weapon.DelayOpeningReload(PendingEnemyReloadDelay);
                    PendingEnemyReloadDelay = 0f;
                    return;
                }
            }
            /// <summary>
            /// Undoes a partial recruitment. Each spawned actor is cancelled, deactivated, moved
            /// under the inactive storage root and destroyed. Then every candidate of the plan is
            /// marked as not hired, including ones that were not spawned.
            /// </summary>
            void RollbackRecruits(RouteEventPlan plan, List<GameObject> actors)
            {
                foreach (GameObject actor in actors)
                {
                    if (!actor) continue;
                    CrewAgent agent = actor.GetComponent<CrewAgent>();
                    if (agent) agent.Cancel();
                    actor.SetActive(false);
                    actor.transform.SetParent(StorageRoot, false);
                    Destroy(actor);
                }
                foreach (CrewHireCandidate candidate in plan.Recruits)
                    candidate.Hired = false;
            }
            /// <summary>
            /// Hires all recruits of the plan or none. The destination is looked up again for each
            /// recruit, so capacity changes between recruits are seen. Any failure rolls back
            /// actors spawned so far, and an exception is rethrown after rollback. With fight set,
            /// a battle that fails to start also undoes the hiring.
            /// </summary>
            bool AcceptEventRecruits(RouteEventPlan plan, bool fight)
            {
                var actors = new List<GameObject>();
                try
                {
                    foreach (CrewHireCandidate candidate in plan.Recruits)
                    {
                        // CreateRecruit already destroys its own actor when it fails, so only the
                        // earlier actors are in the rollback list.
                        if (!CreateRecruit(candidate, RecruitDestination(),
                            out GameObject actor))
                        {
                            RollbackRecruits(plan, actors);
                            Error = "Не удалось принять экипаж. Выбор можно повторить.";
                            return false;
                        }
                        actors.Add(actor);
                    }
                    if (fight && !StartRouteBattle(Map.Current, plan.Encounter))
                    {
                        RollbackRecruits(plan, actors);
                        return false;
                    }
                    return true;
                }
                catch
                {
                    RollbackRecruits(plan, actors);
                    throw;
                }
            }
            /// <summary>
            /// Puts out any fire before repairing by a fraction of max health.
            /// </summary>
            void RepairEventCar(TrainCar car, float fraction)
            {
                WagonFire fire = car.GetComponent<WagonFire>();
                if (fire) fire.ClearFire();
                car.Repair(car.MaxHealth * fraction);
            }
            /// <summary>
            /// Applies a choice for event kinds numbered 5 and up, after ExtraEventBlockReason has
            /// accepted it. Returning false aborts without completing the event. Where creating
            /// objects can fail (wagon, recruits, upgrade), metal is only taken after it succeeds.
            /// </summary>
            bool ResolveExtraEvent(RouteEventPlan plan, int choice,
                TrainCar car, CrewAgent person, CrewSkill skill, int slot,
                out string result)
            {
                result = "Вы продолжили путь.";
                if (choice == 2)
                    return true;
                switch (plan.Kind)
                {
                    case RouteEventKind.Smugglers:
                        if (choice == 0)
                        {
                            CannonWeapon bought = Instantiate(plan.Weapon, StorageRoot, false);
                            bought.gameObject.SetActive(false);
                            Storage.SetWeapon(Storage.FirstFreeSlot, bought);
                            Metal -= plan.WeaponPrice;
                            result = "Пушка «" + bought.Settings.DisplayName + "» куплена за " + plan.WeaponPrice + " металла и отправлена на склад.";
                        }
                        break;
                    case RouteEventKind.WeaponBuyer:
                        if (choice == 0)
                        {
                            Component sold = Storage.GetWeapon(slot);
                            // The price is read before the slot is cleared, because EventSalePrice
                            // looks up the weapon in that slot.
                            int price = EventSalePrice(slot);
                            Storage.SetWeapon(slot, null);
                            sold.gameObject.SetActive(false);
                            Destroy(sold.gameObject);
                            AddEventMetal(price);
                            result = "Пушка продана. Получено " + price + " металла, место на складе освобождено.";
                        }
                        break;
                    case RouteEventKind.DetachedWagon:
                        if (choice == 0)
                        {
                            // If the wagon cannot be attached, no metal is charged and the event
                            // stays open.
                            if (!CreateWagon(plan.Wagon))
                                return false;
                            Metal -= plan.PassageCost;
                            result = "Вагон «" + plan.Wagon.Name + "» присоединён за " + plan.PassageCost + " металла. Оружейный вагон добавляется без пушки.";
                        }
                        else
                        {
                            AddEventMetal(plan.Metal);
                            result = "Вместо вагона забрали " + plan.Metal + " металла.";
                        }
                        break;
                    case RouteEventKind.RefugeeCaravan:
                        if (choice == 0)
                        {
                            // Taking in refugees costs nothing; the passage cost applies only to
                            // the repair option.
                            if (!AcceptEventRecruits(plan, false))
                                return false;
                            result = "К экипажу присоединились: " + string.Join(", ", plan.Recruits.Select(p => p.Name)) + ".";
                        }
                        else
                        {
                            // Every car is repaired by the same fraction of its own max health,
                            // and any fire on it is put out.
                            foreach (TrainCar wagon in View.PlayerTrain.Cars)
                                if (wagon)
                                    RepairEventCar(wagon, plan.RepairFraction);
                            Metal -= plan.PassageCost;
                            result = "Беженцы восстановили по " + (plan.RepairFraction * 100f).ToString("0") + "% максимального HP каждому вагону за " + plan.PassageCost + " металла.";
                        }
                        break;
                    case RouteEventKind.WanderingSpecialist:
                        if (choice == 0)
                        {
                            if (!AcceptEventRecruits(plan, false))
                                return false;
                            Metal -= plan.PassageCost;
                            result = plan.Recruit.Name + " нанят за " + plan.PassageCost + " металла. " + CrewSkillSettings.SkillName(plan.SpecialistSkill) + ": уровень 4.";
                        }
                        else
                        {
                            TrainEventCrew(person, skill, out result);
                            Metal -= plan.TrainingCost;
                        }
                        break;
                    case RouteEventKind.MedicalStation:
                        if (choice == 0)
                        {
                            // Only living crew on the player train are healed, because EventCrew
                            // filters through OwnsEventCrew.
                            foreach (CrewAgent patient in EventCrew())
                                patient.Health = patient.MaxHealth;
                            Metal -= plan.PassageCost;
                            result = "Все выжившие вылечены за " + plan.PassageCost + " металла.";
                        }
                        else
                        {
                            person.Health = person.MaxHealth;
                            result = person.DisplayName + " полностью вылечен бесплатно.";
                        }
                        break;
                    case RouteEventKind.TrainingSimulator:
                        if (choice == 0)
                        {
                            TrainEventCrew(person, skill, out result);
                            Metal -= plan.TrainingCost;
                        }
                        else
                        {
                            AddEventMetal(plan.Metal);
                            result = "Симулятор разобран: +" + plan.Metal + " металла.";
                        }
                        break;
                    case RouteEventKind.SyntheticArchive:
                        // Both options train. Choice 1 is the paid link, and choice 0 is free for
                        // the preferred race.
                        TrainEventCrew(person, skill, out result);
                        if (choice == 1)
                            Metal -= plan.PassageCost;
                        break;
                    case RouteEventKind.FerroxTrial:
                        if (choice == 0)
                        {
                            // The roll is stored in the plan rather than drawn here. A roll below
                            // the person's success chance wins the metal; otherwise the person
                            // takes EventCrewDamage.
                            if (plan.SuccessRoll < EventSuccessChance(person))
                            {
                                AddEventMetal(plan.Metal);
                                result = "Испытание пройдено: +" + plan.Metal + " металла.";
                            }
                            else
                            {
                                float damage = EventCrewDamage(person);
                                person.Health -= damage;
                                result = "Испытание не удалось. " + person.DisplayName + " потерял " + damage.ToString("0.#") + " HP, награда не получена.";
                            }
                        }
                        break;
                    case RouteEventKind.BurningWarehouse:
                        if (choice == 0)
                        {
                            // In the warehouse the person always takes the damage and always gets
                            // the metal; only the amount of damage depends on skill and race.
                            float damage = EventCrewDamage(person);
                            person.Health -= damage;
                            AddEventMetal(plan.Metal);
                            result = person.DisplayName + " вынес " + plan.Metal + " металла и потерял " + damage.ToString("0.#") + " HP.";
                        }
                        break;
                    case RouteEventKind.Minefield:
                        if (choice == 1)
                        {
                            Metal -= plan.PassageCost;
                            result = "Сапёры расчистили путь за " + plan.PassageCost + " металла.";
                        }
                        else if (plan.SuccessRoll < EventSuccessChance(person))
                            result = person.DisplayName + " обезвредил заряды без повреждений.";
                        else
                        {
                            float damage = EventCrewDamage(person);
                            person.Health -= damage;
                            result = "Проход открыт, но " + person.DisplayName + " потерял " + damage.ToString("0.#") + " HP при разминировании.";
                        }
                        break;
                    case RouteEventKind.RadioTower:
                        if (choice == 0)
                        {
                            int revealed = RevealEvents(plan.RevealCount);
                            Metal -= plan.PassageCost;
                            result = "На карте раскрыто событий: " + revealed + ". Потрачено " + plan.PassageCost + " металла.";
                        }
                        else
                        {
                            AddEventMetal(plan.Metal);
                            result = "Оборудование разобрано: +" + plan.Metal + " металла.";
                        }
                        break;
                    case RouteEventKind.SupplyDepot:
                        if (choice == 0)
                        {
                            AddEventMetal(plan.Metal);
                            result = "Забрали " + plan.Metal + " металла со склада противника.";
                        }
                        else
                        {
                            // Sabotage builds up across depots but is capped at 60 seconds.
                            PendingEnemyReloadDelay = Mathf.Min(
                                60f,
                                PendingEnemyReloadDelay + plan.SabotageSeconds);
                            result = "Диверсия подготовлена: первая зарядка одной вражеской пушки в следующем бою задержится на " + PendingEnemyReloadDelay.ToString("0.#") + " с.";
                        }
                        break;
                    case RouteEventKind.Deserter:
                        if (choice == 0)
                            return AcceptEventRecruits(plan, true);
                        result = "Дезертир ушёл. Раскрыто ближайших событий на карте: " + RevealEvents(plan.RevealCount) + ".";
                        break;
                    case RouteEventKind.ArmorPlates:
                        if (choice == 0)
                        {
                            // The price is read before ApplyUpgrade because the upgrade raises the
                            // car's level, and with it the price.
                            int price = EventUpgradePrice(car);
                            if (!car.ApplyUpgrade())
                                return false;
                            Metal -= price;
                            result = "Вагон улучшен до уровня " + car.Level + " за " + price + " металла. Доля оставшегося здоровья сохранена.";
                        }
                        else
                        {
                            AddEventMetal(plan.Metal);
                            result = "Забрали " + plan.Metal + " металла вместо установки брони.";
                        }
                        break;
                    default:
                        return false;
                }
                return true;
            }
            /// <summary>
            /// Grants EventTrainingExperience and builds the result message from the level after
            /// the gain.
            /// </summary>
            void TrainEventCrew(CrewAgent person, CrewSkill skill, out string result)
            {
                float gained = EventTrainingExperience(person, skill);
                person.AwardSkillExperience(skill, gained);
                result = person.DisplayName + ": +" + gained.ToString("0.##") + " опыта, «" + CrewSkillSettings.SkillName(skill) + "». Текущий уровень: " + person.SkillLevel(skill) + ".";
            }
            /// <summary>
            /// Returns the current node's event only in Event phase on a route map; otherwise null,
            /// which makes every Event* helper return its no-event value.
            /// </summary>
            public RouteEventPlan ActiveEvent
            {
                get
                {
                    return Phase == RunPhase.Event && Map != null
                        ? Map.Current.Event : null;
                }
            }
            /// <summary>
            /// First car, in train order, that can take a recruit, or null if none can.
            /// </summary>
            TrainCar RecruitDestination()
            {
                if (View && View.PlayerTrain)
                    foreach (TrainCar car in View.PlayerTrain.Cars)
                        if (CanReceiveRecruit(car))
                            return car;
                return null;
            }
            /// <summary>
            /// Checks a choice for the active event. Kinds numbered 5 and up go to
            /// ExtraEventBlockReason; the five lower kinds are checked here. An empty string means
            /// the choice may be resolved.
            /// </summary>
            public string EventChoiceBlockReason(int choice,
                TrainCar target = null, CrewAgent person = null,
                CrewSkill skill = CrewSkill.Repair, int storageSlot = -1)
            {
                RouteEventPlan plan = ActiveEvent;
                // A completed event refuses all further choices until ContinueAfterEvent leaves
                // it.
                if (plan == null || changing || Map.Current.Completed)
                    return "Событие уже завершено.";
                if (choice < 0 || choice >= plan.ChoiceCount)
                    return "Нет такого выбора.";
                if ((int)plan.Kind >= 5)
                    return ExtraEventBlockReason(plan, choice, target, person,
                        skill, storageSlot);
                if (plan.Kind == RouteEventKind.AbandonedTrain && choice == 1)
                {
                    if (Storage.Full)
                        return "Склад заполнен (4/4).";
                    if (!plan.Weapon || plan.Weapon.Mount || !plan.Weapon.Settings || !plan.Weapon.Visual || !plan.Weapon.Visual.WeaponAnimator || !plan.Weapon.Visual.Muzzle)
                        return "Оружие недоступно.";
                }
                if (plan.Kind == RouteEventKind.DistressSignal && choice == 0)
                {
                    if (CrewCount >= CrewCapacity)
                        return "Нет свободного места для экипажа.";
                    if (plan.Recruit == null || !plan.Recruit.Valid)
                        return "Выживший недоступен.";
                    if (!RecruitDestination())
                        return "Нужен хотя бы один целый жилой или рабочий вагон.";
                }
                // Shoring up the bridge (choice 0) and paying off the ambush (choice 1) both cost
                // the passage price.
                if ((plan.Kind == RouteEventKind.DamagedBridge && choice == 0 || plan.Kind == RouteEventKind.Ambush && choice == 1) && Metal < plan.PassageCost)
                    return "Недостаточно металла: нужно " + plan.PassageCost + ".";
                if (plan.Kind == RouteEventKind.Ambush && choice == 0 &&
                    plan.Encounter == null)
                    return "Не настроен противник.";
                if (plan.Kind == RouteEventKind.Workshop && choice == 0)
                {
                    if (!OwnsWagon(target))
                        return "Выберите свой повреждённый вагон.";
                    if (target.Health >= target.MaxHealth) return "Этот вагон уже полностью исправен.";
                    if (plan.RepairFraction <= 0f) return "Ремонт недоступен.";
                }
                return "";
            }
            public bool CanResolveEvent(int choice, TrainCar target = null,
                CrewAgent person = null,
                CrewSkill skill = CrewSkill.Repair, int storageSlot = -1)
            {
                return EventChoiceBlockReason(choice, target, person,
                    skill, storageSlot).Length == 0;
            }
            void AddEventMetal(int amount)
            {
                Metal = (int)Math.Min(int.MaxValue,
                    Metal + (long)amount);
            }
            /// <summary>
            /// Resolves a choice for the active event. On success it stores the result message,
            /// marks the node completed and stops time, except when the choice started a battle. A
            /// failure or exception leaves the event open so the player can choose again.
            /// </summary>
            public bool ResolveEvent(int choice,
                TrainCar target = null, CrewAgent person = null,
                CrewSkill skill = CrewSkill.Repair, int storageSlot = -1)
            {
                if (!CanResolveEvent(choice, target, person,
                    skill, storageSlot)) return false;
                RouteEventPlan plan = ActiveEvent;
                changing = true;
                Error = "";
                try
                {
                    string message;
                    switch (plan.Kind)
                    {
                        case RouteEventKind.AbandonedTrain:
                            if (choice == 0)
                            {
                                AddEventMetal(plan.Metal);
                                message = "Разобрали брошенный состав: +" + plan.Metal + " металла.";
                            }
                            else
                            {
                                CannonWeapon weapon = Instantiate(plan.Weapon, StorageRoot, false);
                                weapon.gameObject.SetActive(false);
                                Storage.SetWeapon(Storage.FirstFreeSlot, weapon);
                                message = "На склад отправлена пушка «" + weapon.Settings.DisplayName + "». Установить её можно в магазине.";
                            }
                            break;
                        case RouteEventKind.DistressSignal:
                            if (choice == 0)
                            {
                                // CreateRecruit cleans up after itself on failure, so the choice
                                // can simply be made again.
                                if (!CreateRecruit(plan.Recruit, RecruitDestination()))
                                {
                                    Error = "Не удалось принять выжившего. Можно повторить выбор.";
                                    return false;
                                }
                                message = plan.Recruit.Name + " присоединился к экипажу. Раса: " + plan.Recruit.Race.DisplayName + ".";
                            }
                            else
                            {
                                AddEventMetal(plan.Metal);
                                message = "Вы помогли выжившим продолжить путь. В благодарность: +" + plan.Metal + " металла.";
                            }
                            break;
                        case RouteEventKind.DamagedBridge:
                            if (choice == 0)
                            {
                                Metal -= plan.PassageCost;
                                message = "Мост укреплён. Безопасный проезд стоил " + plan.PassageCost + " металла.";
                            }
                            else if (!plan.Accident) message = "Удалось пересечь мост без повреждений.";
                            else
                            {
                                // Cars with more than 1 HP are hit in an order drawn from a Random
                                // seeded by the plan, so the same plan always damages the same
                                // cars. Each car is hit at most once, and damage is capped at
                                // Health - 1 so no car is destroyed: max 200, fraction 0.25,
                                // health 30 gives 29 damage, not 50.
                                var cars = new List<TrainCar>();
                                foreach (TrainCar car in View.PlayerTrain.Cars)
                                    if (car && car.Health > 1f) cars.Add(car);
                                System.Random random = new System.Random(plan.DamageSeed);
                                float total = 0f;
                                int hit = 0;
                                for (int i = 0; i < plan.DamagedWagons && cars.Count > 0; i++)
                                {
                                    int index = random.Next(cars.Count);
                                    TrainCar car = cars[index];
                                    cars.RemoveAt(index);
                                    float damage = Mathf.Min(
                                        car.Health - 1f,
                                        car.MaxHealth * plan.DamageFraction);
                                    // A car exactly at the cap takes no damage and does not count
                                    // as hit.
                                    if (damage <= 0f)
                                        continue;
                                    car.TakeHullDamage(damage);
                                    total += damage;
                                    hit++;
                                }
                                message = hit > 0
                                    ? "Мост просел. Повреждено вагонов: " + hit +
                                    ". Потеряно " + total.ToString("0.#") +
                                    " HP корпуса. Ни один вагон не уничтожен."
                                    : "Мост просел, но дополнительных повреждений удалось избежать.";
                            }
                            break;
                        case RouteEventKind.Ambush:
                            if (choice == 0)
                                return StartRouteBattle(Map.Current, plan.Encounter);
                            Metal -= plan.PassageCost;
                            message = "Нападавшие пропустили поезд за " + plan.PassageCost + " металла.";
                            break;
                        case RouteEventKind.Workshop:
                            if (choice == 0)
                            {
                                // Health before the repair is kept so the message can report the
                                // health actually restored.
                                float before = target.Health;
                                WagonFire fire = target.GetComponent<WagonFire>();
                                if (fire) fire.ClearFire();
                                target.Repair(target.MaxHealth * plan.RepairFraction);
                                message = "Вагон «" + (target.Settings ? target.Settings.DisplayName : target.name) + "» восстановлен на " + (target.Health - before).ToString("0.#") + " HP.";
                            }
                            else
                            {
                                AddEventMetal(plan.Metal);
                                message = "Собрали инструменты и запчасти: +" + plan.Metal + " металла.";
                            }
                            break;
                        // Extra event kinds. If one of them started a battle (Deserter), return
                        // without completing the event so the battle runs.
                        default: if (!ResolveExtraEvent(plan, choice, target, person, skill, storageSlot, out message)) return false; if (Phase == RunPhase.Battle) return true; break;
                    }
                    EventResult = message;
                    // ContinueAfterEvent requires this flag before it moves on to the map.
                    Map.Current.Completed = true;
                    StopTime();
                    return true;
                }
                catch (Exception exception)
                {
                    Error = "Не удалось выполнить выбор: " +
                        exception.Message;
                    Debug.LogException(exception, this);
                    return false;
                }
                finally
                {
                    changing = false;
                    Changed?.Invoke();
                }
            }
            /// <summary>
            /// Leaves a completed event and shows its result as the map message.
            /// </summary>
            public bool ContinueAfterEvent()
            {
                if (Phase != RunPhase.Event || changing || Map == null
                    || !Map.Current.Completed) return false;
                MapMessage = EventResult;
                Phase = RunPhase.Map;
                Error = "";
                Changed?.Invoke();
                return true;
            }
            /// <summary>
            /// Burn rate for a flame level 0–3; callers pass CurrentFlameLevel, which is always in
            /// that range.
            /// </summary>
            public static int FuelBurnPerSecond(int level)
            {
                return FuelBurnRates[level];
            }
            /// <summary>
            /// Fire, coal and flame bonuses apply only in route mode; endless mode ignores them.
            /// </summary>
            public bool UsesHolyFire { get { return Map != null; } }
            /// <summary>
            /// Flame level from fuel: ceil(fuel/250) - 1, clamped to 0–3. 250 gives 0, 251 gives 1,
            /// 500 gives 1, 501 gives 2, 1000 gives 3, and 0 is clamped up from -1 to 0.
            /// </summary>
            public int CurrentFlameLevel
            {
                get
                {
                    return Mathf.Clamp(
                        Mathf.CeilToInt(FireFuel / FuelPerLevel) - 1,
                        0, FlameNames.Length - 1);
                }
            }
            /// <summary>
            /// The locomotive's WorkWagon is the firebox where crew stoke. It is null when there is
            /// no train or no locomotive.
            /// </summary>
            public WorkWagon Firebox
            {
                get
                {
                    if (!View || !View.PlayerTrain) return null;
                    TrainCar locomotive =
                        View.PlayerTrain.Cars.Find(IsLocomotive);
                    return locomotive
                        ? locomotive.GetComponent<WorkWagon>() : null;
                }
            }
            /// <summary>
            /// Stoking in battle needs coal, a fire that has not gone out, and fuel below the cap.
            /// Once fuel reaches 0 the fire cannot be stoked again.
            /// </summary>
            public bool CanStokeFire
            {
                get
                {
                    return UsesHolyFire && Phase == RunPhase.Battle &&
                        !changing &&
                        Coal >= StokeCost && FireFuel > 0f &&
                        FireFuel < MaxFireFuel;
                }
            }
            /// <summary>
            /// Lets a crew member stoke without orders when fuel is below 900 and the crew member
            /// stands inside the working firebox. It refuses if another agent is already stoking or
            /// heading to the firebox, so only one crew member at a time stokes without orders.
            /// </summary>
            internal bool CanAutoStoke(CrewAgent crew, WorkWagon wagon)
            {
                if (!CanStokeFire || FireFuel >= AutoStokeBelow ||
                    !crew.PlayerControlled || !wagon ||
                    wagon != Firebox ||
                    !wagon.Operational || !wagon.Contains(crew)) return false;
                foreach (CrewAgent other in CrewAgent.Active)
                    if (other != crew && other.Destination == wagon &&
                        (other.State == CrewTask.Stoking ||
                        other.State == CrewTask.MovingToFirebox))
                        return false;
                return true;
            }
            /// <summary>
            /// Sends a crew member to stoke when the order is given by hand; unlike auto-stoking,
            /// it works at any fuel below the cap.
            /// </summary>
            public bool OrderStokeFire(CrewAgent crew)
            {
                WorkWagon wagon = Firebox;
                if (!CanStokeFire || !crew || !crew.PlayerControlled ||
                    !wagon || !wagon.Operational) return false;
                return crew.OrderToStoke(wagon);
            }
            /// <summary>
            /// Called when a stoke finishes. It checks again, since coal, fuel or phase may have
            /// changed while the crew member worked, and it charges coal only on success.
            /// </summary>
            internal bool CompleteStoking()
            {
                if (!CanStokeFire) return false;
                AddFireFuel();
                PlayBattleSound("CoalStoke", 0.55f);
                return true;
            }
            /// <summary>
            /// Takes one coal and adds fuel up to the cap. Callers check coal beforehand.
            /// </summary>
            void AddFireFuel()
            {
                Coal -= StokeCost;
                FireFuel = Mathf.Min(
                    MaxFireFuel, FireFuel + FuelPerStoke);
            }
            /// <summary>
            /// Burns fuel level by level, because each level has its own rate. For example, 520
            /// fuel (level 2, floor 500, rate 6) over 10 s first drops to 500 in 3.33 s, then burns
            /// the remaining 6.67 s at level 1's rate of 5, ending at about 466.7.
            /// </summary>
            void BurnHolyFire(float seconds)
            {
                if (!UsesHolyFire || seconds <= 0f) return;
                while (seconds > 0f && FireFuel > 0f)
                {
                    int level = CurrentFlameLevel;
                    float floor = level * FuelPerLevel;
                    int rate = FuelBurnPerSecond(level);
                    float levelSeconds =
                        (FireFuel - floor) / rate;
                    if (seconds < levelSeconds)
                    {
                        FireFuel -= seconds * rate;
                        return;
                    }
                    // The fuel of this level is used up: fuel is set to the level's floor and the
                    // time spent is subtracted. At level 0 the floor is 0, which ends the loop.
                    FireFuel = floor;
                    seconds -= levelSeconds;
                }
                // Fuel reaching zero in battle loses the run through Finish(false).
                if (FireFuel > 0f) return;
                Error = "Святой огонь погас в бою.";
                Finish(false);
            }
            /// <summary>
            /// Adds the flame sprite as a child of the locomotive at a fixed local offset, using
            /// two textures and a shader from Resources. If any of the three is missing, no flame
            /// is added and UpdateHolyFireVisual does nothing.
            /// </summary>
            void InstallHolyFire(TrainCar locomotive)
            {
                Texture2D bay = Resources.Load<Texture2D>("HolyFireBay");
                Texture2D unlit =
                    Resources.Load<Texture2D>("HolyFireUnlitBay");
                Shader shader =
                    Resources.Load<Shader>("HolyFireBay");
                if (!bay || !unlit || !shader) return;
                var flame = new GameObject("Святой огонь")
                {
                    layer = locomotive.gameObject.layer
                };
                flame.transform.SetParent(locomotive.transform, false);
                flame.transform.localPosition =
                    new Vector3(-0.1f, 1.29f, 0f);
                var renderer = flame.AddComponent<SpriteRenderer>();
                // 350 pixels per unit sets the sprite's size in the world, with its pivot in the
                // centre.
                holyFireSprite = Sprite.Create(bay,
                    new Rect(0, 0, bay.width, bay.height),
                    new Vector2(.5f, .5f), 350f);
                renderer.sprite = holyFireSprite;
                renderer.sortingOrder = 3;
                holyFireMaterial = new Material(shader);
                holyFireMaterial.SetTexture("_UnlitBay", unlit);
                renderer.sharedMaterial = holyFireMaterial;
                UpdateHolyFireVisual();
            }
            /// <summary>
            /// Sends the flame state to the shader every frame. In battle the flame is lit while
            /// fuel remains; elsewhere it is also lit unless the run was lost. Intensity is 0.32 +
            /// 0.226 × level, so level 3 gives about 1.0.
            /// </summary>
            void UpdateHolyFireVisual()
            {
                if (!holyFireMaterial) return;
                bool lit = Phase == RunPhase.Battle
                    ? FireFuel > 0f
                    : Phase != RunPhase.Defeat && FireFuel > 0f;
                int level = CurrentFlameLevel;
                holyFireMaterial.SetFloat("_Intensity",
                    lit ? .32f + level * .226f : 0f);
                holyFireMaterial.SetFloat("_FlameSize",
                    lit ? FlameSizes[level] : 0f);
                // The clock uses unscaled time, so the flame keeps moving while game time is
                // stopped.
                holyFireMaterial.SetFloat("_Clock", Time.unscaledTime);
            }
            /// <summary>
            /// Frees the material and sprite made by InstallHolyFire, which are not assets and
            /// would otherwise stay in memory.
            /// </summary>
            void OnDestroy()
            {
                if (holyFireMaterial) Destroy(holyFireMaterial);
                if (holyFireSprite) Destroy(holyFireSprite);
            }
            /// <summary>
            /// Coal can be bought only in a route-mode shop.
            /// </summary>
            public bool CanBuyCoal
            {
                get
                {
                    return UsesHolyFire && Phase == RunPhase.Shop && !changing &&
                        Metal >= CoalPrice;
                }
            }
            /// <summary>
            /// Coal used to travel to a node: 10 normally, 20 for a long detour.
            /// </summary>
            public int TravelCoal(RouteNode node)
            {
                return node.LongDetour ? 20 : 10;
            }
            /// <summary>
            /// Percent bonus per flame level. Repair and Firefighting get 15 per level; Loading
            /// gets 15 per level above the first; all other skills get none. At level 3 that is 45%
            /// for Repair and 30% for Loading.
            /// </summary>
            public static int FlameBonus(int level, CrewSkill skill)
            {
                if (skill == CrewSkill.Repair ||
                    skill == CrewSkill.Firefighting)
                    return level * 15;
                return skill == CrewSkill.Loading
                    ? Mathf.Max(0, level - 1) * 15 : 0;
            }
            /// <summary>
            /// Skill multiplier from the holy fire during route battles, 1 at any other time. Level
            /// 2 Repair gives 1 + 30/100 = 1.3.
            /// </summary>
            public static float HolyFireMultiplier(CrewSkill skill)
            {
                RogueRun run = Instance;
                return run && run.UsesHolyFire &&
                    run.Phase == RunPhase.Battle
                    ? 1f + FlameBonus(run.CurrentFlameLevel, skill) /
                    100f : 1f;
            }
            /// <summary>
            /// Same conditions as CanStokeFire, but on the map screen.
            /// </summary>
            public bool CanRefuelOnMap
            {
                get
                {
                    return UsesHolyFire && Phase == RunPhase.Map &&
                        !changing && Coal >= StokeCost &&
                        FireFuel > 0f && FireFuel < MaxFireFuel;
                }
            }
            public void RefuelOnMap()
            {
                if (!CanRefuelOnMap) return;
                AddFireFuel();
                Changed?.Invoke();
            }
            public void BuyCoal()
            {
                if (!CanBuyCoal) return;
                Metal -= CoalPrice;
                Coal += CoalPurchase;
                Changed?.Invoke();
            }
            public bool IsQuickRun { get; private set; }
            /// <summary>
            /// Cuts the player train down to four cars, found by settings asset name in the order
            /// medical, sleeper, cannon, locomotive. A missing car throws, which StartRoute turns
            /// into the Error phase. Crew are moved under the train root first, so destroying the
            /// other cars does not destroy them. Then crew are placed 0.25 apart from the sleeper
            /// car's entry.
            /// </summary>
            void PrepareQuickTrain()
            {
                TrainLayout train = View.PlayerTrain;
                string[] names =
                {
            "medical","sleeper","cannon","locomotive"
        };
                TrainCar[] kept = names.Select(name =>
                    train.Cars.Find(car => car && car.Settings &&
                        car.Settings.name == name)).ToArray();
                if (kept.Any(car => !car))
                    throw new InvalidOperationException(
                        "Для быстрого забега нужны медвагон, вагон " +
                        "экипажа, пушка и локомотив.");
                CrewAgent[] crew = train.GetComponentsInChildren<CrewAgent>();
                foreach (CrewAgent agent in crew)
                    agent.transform.SetParent(train.transform, true);
                foreach (TrainCar car in train.Cars)
                    if (car && !kept.Contains(car))
                    {
                        car.gameObject.SetActive(false);
                        Destroy(car.gameObject);
                    }
                // The order of kept becomes the train order before Arrange lays out the cars.
                train.Cars.Clear();
                train.Cars.AddRange(kept);
                train.Arrange();
                WorkWagon barracks = kept[1].GetComponent<WorkWagon>();
                string[] crewNames = { "Уголёк", "Жар" };
                // Player crew are fully healed. The first names go to agents by their index in the
                // full crew list, counting crew that are not the player's.
                for (int i = 0; i < crew.Length; i++)
                {
                    if (crew[i].PlayerControlled)
                    {
                        crew[i].Health = crew[i].MaxHealth;
                        if (i < crewNames.Length)
                            crew[i].DisplayName = crewNames[i];
                    }
                    crew[i].transform.position = barracks.Entry +
                        Vector3.right * (.25f * i);
                }
                // The order input gets the new wagon set so it no longer points at destroyed cars.
                CrewOrderInput input = FindAnyObjectByType<CrewOrderInput>();
                if (input)
                    input.Wagons = train.GetComponentsInChildren<WorkWagon>();
                View.Fit();
            }
            public RouteMapPlan Map { get; private set; }
            public bool ShowShopDonation { get; private set; }
            public bool ShowFirstShopStory { get; private set; }
            /// <summary>
            /// Hides the first-shop story and the donation notice. LeaveRouteShop refuses while
            /// either is showing.
            /// </summary>
            public void DismissShopIntro()
            {
                if (Phase != RunPhase.Shop ||
                    (!ShowShopDonation && !ShowFirstShopStory)) return;
                ShowShopDonation = false;
                ShowFirstShopStory = false;
                Changed?.Invoke();
            }
            public RouteNode TravelFrom { get; private set; }
            public RouteNode TravelDestination { get; private set; }
            /// <summary>
            /// Share of the trip done, 0–1, and always 0 outside travel.
            /// </summary>
            public float TravelProgress
            {
                get
                {
                    return Phase != RunPhase.Travelling ? 0f
                        : Mathf.Clamp01(journeyElapsed / journeyDuration);
                }
            }
            /// <summary>
            /// Starts the animated trip to a node. The settings' duration is clamped to 0.4–5 s (10
            /// becomes 5), and NaN or infinity becomes 1.8 s. Arrival is handled by
            /// UpdateRouteJourney, which calls TravelTo.
            /// </summary>
            public bool BeginTravel(RouteNode node)
            {
                if (!CanTravel(node)) return false;
                TravelFrom = Map.Current;
                TravelDestination = node;
                journeyElapsed = 0f;
                float duration = Settings.RouteMap.TravelSeconds;
                journeyDuration = float.IsNaN(duration) ||
                    float.IsInfinity(duration) ? 1.8f
                    : Mathf.Clamp(duration, .4f, 5f);
                Error = "";
                Phase = RunPhase.Travelling;
                StopTime();
                Changed?.Invoke();
                return true;
            }
            /// <summary>
            /// On arrival, clears the travel state and sets the Map phase first, because TravelTo
            /// accepts only the Map phase. TravelTo raises Changed itself once it gets past its
            /// check; Changed is also raised here when it returns false.
            /// </summary>
            void UpdateRouteJourney(float seconds)
            {
                journeyElapsed += Mathf.Max(0f, seconds);
                if (journeyElapsed < journeyDuration) return;
                RouteNode destination = TravelDestination;
                TravelFrom = null;
                TravelDestination = null;
                Phase = RunPhase.Map;
                if (!TravelTo(destination)) Changed?.Invoke();
            }
            /// <summary>
            /// Creates the route map and prepares the player train for route mode. Any exception
            /// leaves the run in the Error phase. Time is stopped either way.
            /// </summary>
            void StartRoute()
            {
                ShowShopDonation = false;
                ShowFirstShopStory = false;
                try
                {
                    if (!View || !View.PlayerTrain || !View.EnemyTrain || !Encounter)
                        throw new InvalidOperationException("Не назначены поезда и спавнер.");
                    RouteMapSettings map = Settings.RouteMap;
                    // A random seed gives a new map each run; otherwise the configured seed makes
                    // the map the same every time.
                    int seed = map.RandomSeed ? Guid.NewGuid().GetHashCode() : map.Seed;
                    // Quick runs use their own short map generator and, next, a cut-down train.
                    Map = IsQuickRun
                        ? QuickRoute.Generate(map, Settings.Progression, seed)
                        : RouteMapPlan.Generate(map, Settings.Progression, seed);
                    if (IsQuickRun)
                        PrepareQuickTrain();
                    TrainCar locomotive =
                        View.PlayerTrain.Cars.Find(IsLocomotive);
                    if (locomotive)
                        InstallHolyFire(locomotive);
                    Metal = Mathf.Max(0, Settings.StartingMetal);
                    // Zero, so the first route battle, numbered BattleNumber + 1, is battle 1.
                    BattleNumber = 0;
                    Phase = RunPhase.Map;
                }
                catch (Exception exception)
                {
                    Phase = RunPhase.Error;
                    Error = "Не удалось создать карту: " + exception.Message;
                    Debug.LogError(Error, this);
                }
                StopTime();
                Changed?.Invoke();
            }
            public bool CanTravel(RouteNode node)
            {
                return Phase == RunPhase.Map && !changing && Map != null && Map.CanTravel(node);
            }
            /// <summary>
            /// Moves to a map node and handles what is there: an event, a battle, a shop, or
            /// salvage. Coal must be strictly greater than the trip cost: 10 coal for a 10-coal
            /// trip loses the run and sets coal to 0. Coal is taken only after the node was entered
            /// successfully.
            /// </summary>
            public bool TravelTo(RouteNode node)
            {
                if (!CanTravel(node)) return false;
                changing = true;
                Error = "";
                int coalCost = UsesHolyFire ? TravelCoal(node) : 0;
                try
                {
                    if (UsesHolyFire && Coal <= coalCost)
                    {
                        Coal = 0;
                        Phase = RunPhase.Defeat;
                        Error = "Святой огонь погас. Уголь закончился.";
                        StopTime();
                        // A defeat counts as a handled move, so true is returned; the finally
                        // block still clears changing and notifies.
                        return true;
                    }
                    if (node.Kind == RouteNodeKind.Event)
                    {
                        if (node.Event == null)
                        {
                            Error = "У этой точки нет события.";
                            return false;
                        }
                        // Entering the event marks it revealed, and EventResult is cleared for the
                        // new event.
                        Map.Current = node;
                        node.Revealed = true;
                        EventResult = "";
                        Phase = RunPhase.Event;
                        StopTime();
                    }
                    else if (node.Encounter != null)
                    {
                        // StartRouteBattle sets Map.Current itself. On failure the player stays on
                        // the current node and no coal is spent.
                        if (!StartRouteBattle(node, node.Encounter))
                            return false;
                    }
                    else if (node.Kind == RouteNodeKind.Shop)
                    {
                        if (!OpenShop(node))
                            return false;
                        Map.Current = node;
                        Phase = RunPhase.Shop;
                        StopTime();
                        // Counts shops completed before this one. 0 means this is the first shop,
                        // which shows the story; 1 means it is the second, which pays
                        // SecondShopDonation once.
                        int completedShops = Map.Nodes.Count(stop =>
                            stop.Kind == RouteNodeKind.Shop &&
                            stop.Completed);
                        ShowFirstShopStory = completedShops == 0;
                        if (completedShops == 1)
                        {
                            Metal = (int)Math.Min(int.MaxValue,
                                Metal + (long)SecondShopDonation);
                            ShowShopDonation = true;
                        }
                    }
                    else if (node.Kind == RouteNodeKind.Salvage)
                    {
                        Map.Current = node;
                        // Salvage is completed at once and pays its metal; the phase stays Map.
                        node.Completed = true;
                        Metal = (int)Math.Min(int.MaxValue, Metal + (long)node.Metal);
                        MapMessage = "Найдены запасы: +" + node.Metal + " металла. Можно двигаться дальше.";
                    }
                    else return false;
                    Coal -= coalCost;
                    return true;
                }
                finally
                {
                    changing = false;
                    Changed?.Invoke();
                }
            }
            /// <summary>
            /// Spawns the encounter as battle BattleNumber + 1. If spawning fails, nothing else
            /// changes and an error is set. Old car subscriptions are removed before the trains are
            /// reset and subscribed again, then any queued sabotage is applied to the new enemy.
            /// </summary>
            private bool StartRouteBattle(RouteNode node, EnemyEncounterPlan plan)
            {
                if (!Encounter || !Encounter.SpawnNext(BattleNumber + 1, null, plan))
                {
                    Error = "Не удалось начать бой. Проверьте пресет этой точки; маршрут сохранён.";
                    return false;
                }
                Unsubscribe();
                CannonProjectile.ClearBattle();
                PreparePlayerForBattle();
                CrewOrderInput input = FindAnyObjectByType<CrewOrderInput>();
                if (input)
                    input.ClearSelection();
                Map.Current = node;
                plan.BattleNumber = ++BattleNumber;
                Phase = RunPhase.Battle;
                CloseShop();
                Subscribe();
                ApplyPendingSabotage();
                // The first battle of a quick run gives every enemy cannon an opening reload of at
                // least 6 s and starts paused.
                if (IsQuickRun && BattleNumber == 1)
                    foreach (CannonWeapon enemy in
                        View.EnemyTrain.GetComponentsInChildren<CannonWeapon>())
                        enemy.DelayOpeningReload(
                            Mathf.Max(6f,
                                enemy.OpeningReloadDelay));
                if (IsQuickRun && BattleNumber == 1) StopTime();
                else if (GameTimeControls.Instance)
                    GameTimeControls.Instance.SetSpeed(1f);
                else Time.timeScale = 1f;
                return true;
            }
            /// <summary>
            /// Leaves a route shop for the map. It is refused while the intro overlays are open;
            /// the shop node is marked completed and its stock closed.
            /// </summary>
            bool LeaveRouteShop()
            {
                if (Phase != RunPhase.Shop || changing || ShowShopDonation ||
                    ShowFirstShopStory || Map == null ||
                    Map.Current.Kind != RouteNodeKind.Shop) return false;
                Map.Current.Completed = true;
                CloseShop();
                Phase = RunPhase.Map;
                Error = "";
                MapMessage = "Магазин позади. Покупки и состояние поезда сохранены.";
                Changed?.Invoke();
                return true;
            }
            /// <summary>
            /// Price for missing health: missing × rate rounded up, with negative inputs counted as
            /// 0. The decimal product avoids double rounding, and very large results stop at
            /// int.MaxValue. For example, 12.5 HP at 3 per HP costs 38.
            /// </summary>
            static int ServicePrice(double missing, float rate)
            {
                double unrounded = Math.Max(0, missing) *
                    Math.Max(0f, rate);
                return unrounded >= int.MaxValue ? int.MaxValue :
                    (int)Math.Ceiling((decimal)Math.Max(0, missing) *
                    (decimal)Math.Max(0f, rate));
            }
            /// <summary>
            /// Returns -1 outside route mode or for a car the player does not own; otherwise the
            /// price to repair the car fully.
            /// </summary>
            public int RepairPrice(TrainCar car)
            {
                return Map == null || !OwnsWagon(car) ? -1 : ServicePrice(
                    car.MaxHealth - car.Health,
                    Settings.RouteMap.HullRepairPerHP);
            }
            public bool CanRepair(TrainCar car)
            {
                return Phase == RunPhase.Shop && !changing && Map != null &&
                    OwnsWagon(car) && car.Health < car.MaxHealth &&
                    Metal >= RepairPrice(car);
            }
            /// <summary>
            /// Puts out any fire, restores full health and charges the price worked out before the
            /// repair.
            /// </summary>
            public bool RepairWagon(TrainCar car)
            {
                if (!CanRepair(car)) return false;
                changing = true;
                try
                {
                    int price = RepairPrice(car);
                    WagonFire fire = car.GetComponent<WagonFire>();
                    if (fire)
                        fire.ClearFire();
                    car.RestoreFullHealth();
                    Metal -= price;
                    return true;
                }
                finally
                {
                    changing = false;
                    Changed?.Invoke();
                }
            }
            /// <summary>
            /// Sums missing health of living player crew, including inactive objects. It is a
            /// double so ServicePrice can scale it exactly.
            /// </summary>
            private double MissingCrewHealth()
            {
                double missing = 0;
                if (View && View.PlayerTrain)
                    foreach (CrewAgent crew in View.PlayerTrain.GetComponentsInChildren<CrewAgent>(true))
                        if (crew.PlayerControlled && crew.IsAlive)
                            missing += Math.Max(0f, crew.MaxHealth - crew.Health);
                return missing;
            }
            public int CrewHealingPrice
            {
                get
                {
                    // -1 outside route mode; otherwise the price to heal every living crew member
                    // fully.
                    return Map == null ? -1 : ServicePrice(MissingCrewHealth(), Settings.RouteMap.CrewHealingPerHP);
                }
            }
            public bool CanHealCrew
            {
                get
                {
                    return Phase == RunPhase.Shop && !changing && Map != null &&
                        MissingCrewHealth() > 0 && Metal >= CrewHealingPrice;
                }
            }
            /// <summary>
            /// Heals the same set of crew that MissingCrewHealth counted, and charges the price
            /// read before healing.
            /// </summary>
            public bool HealCrew()
            {
                if (!CanHealCrew) return false;
                changing = true;
                try
                {
                    int price = CrewHealingPrice;
                    foreach (CrewAgent crew in View.PlayerTrain.GetComponentsInChildren<CrewAgent>(true))
                        if (crew.PlayerControlled && crew.IsAlive)
                            crew.Health = crew.MaxHealth;
                    Metal -= price;
                    return true;
                }
                finally
                {
                    changing = false;
                    Changed?.Invoke();
                }
            }
            public ShopVisit CurrentShop { get; private set; }
            /// <summary>
            /// With assortment settings assigned, shops draw random stock per visit; without them,
            /// the full catalogues are sold.
            /// </summary>
            public bool UsesRandomShop
            {
                get
                {
                    return Settings && Settings.Assortment;
                }
            }
            /// <summary>
            /// Weapons on sale now: the visit's random stock, or the whole catalogue. Never null;
            /// empty when there is nothing to show.
            /// </summary>
            public IReadOnlyList<WeaponShopOffer> ShopWeapons
            {
                get
                {
                    return UsesRandomShop
                        ? (CurrentShop != null
                            ? CurrentShop.Weapons : Array.Empty<WeaponShopOffer>())
                        : (WeaponShop && WeaponShop.Offers != null
                            ? WeaponShop.Offers : Array.Empty<WeaponShopOffer>());
                }
            }
            public IReadOnlyList<WagonShopOffer> ShopWagons
            {
                get
                {
                    return UsesRandomShop
                        ? (CurrentShop != null
                            ? CurrentShop.Wagons : Array.Empty<WagonShopOffer>())
                        : (WagonShop && WagonShop.Offers != null
                            ? WagonShop.Offers : Array.Empty<WagonShopOffer>());
                }
            }
            /// <summary>
            /// The reroll price grows with the visit's reroll count through the assortment
            /// settings. -1 means rerolling does not apply.
            /// </summary>
            public int ShopRerollPrice
            {
                get
                {
                    return UsesRandomShop && CurrentShop != null
                        ? Settings.Assortment.Price(CurrentShop.Rerolls) : -1;
                }
            }
            public bool CanRerollShop
            {
                get
                {
                    // The count check keeps the reroll counter from going past int.MaxValue, and
                    // HasShopPool makes sure a new batch can be drawn.
                    return Phase == RunPhase.Shop && !changing && UsesRandomShop
                        && CurrentShop != null
                        && CurrentShop.Rerolls < int.MaxValue
                        && Metal >= ShopRerollPrice && HasShopPool();
                }
            }
            /// <summary>
            /// True if either category the assortment draws from has at least one valid offer with
            /// a positive, finite stock weight.
            /// </summary>
            bool HasShopPool()
            {
                ShopAssortmentSettings assortment = Settings.Assortment;
                return assortment.WeaponCount > 0 && WeaponShop &&
                    WeaponShop.Offers != null &&
                    WeaponShop.Offers.Exists(offer => offer != null &&
                        offer.Valid && offer.StockWeight > 0f &&
                        !float.IsInfinity(offer.StockWeight)) ||
                    assortment.WagonCount > 0 && WagonShop &&
                    WagonShop.Offers != null &&
                    WagonShop.Offers.Exists(offer => offer != null &&
                        offer.Valid && offer.StockWeight > 0f &&
                        !float.IsInfinity(offer.StockWeight));
            }
            /// <summary>
            /// A purchase must come from what is on display now: the visit's stock in random mode,
            /// or the catalogue otherwise.
            /// </summary>
            bool AvailableForPurchase(WeaponShopOffer offer)
            {
                return UsesRandomShop
                    ? CurrentShop != null && CurrentShop.Contains(offer)
                    : WeaponShop && WeaponShop.Offers != null &&
                        WeaponShop.Offers.Contains(offer);
            }
            bool AvailableForPurchase(WagonShopOffer offer)
            {
                return UsesRandomShop
                    ? CurrentShop != null && CurrentShop.Contains(offer)
                    : WagonShop && WagonShop.Offers != null &&
                        WagonShop.Offers.Contains(offer);
            }
            /// <summary>
            /// Prepares shop stock. Without random stock, each call builds a new hiring market and
            /// no visit. With random stock, the visit is keyed by node id (or minus the battle
            /// number in endless mode), cached, and seeded from the map or endless seed with salt
            /// 0, so reopening it keeps stock and rerolls.
            /// </summary>
            bool OpenShop(RouteNode node = null)
            {
                try
                {
                    if (!UsesRandomShop)
                    {
                        hiring = new CrewHiringMarket();
                        hiring.Generate(Settings.CrewHiring, CrewHiringMarket.CandidateCount, null);
                        CurrentShop = null;
                        return true;
                    }
                    int identifier = node != null
                        ? node.Id : -BattleNumber;
                    if (!shops.TryGetValue(identifier, out ShopVisit visit))
                    {
                        int seed = ShopVisit.SeedFor(
                            Map != null ? Map.Seed : endlessShopSeed,
                            identifier, 0);
                        visit = ShopVisit.Generate(
                            Settings.Assortment, WeaponShop,
                            WagonShop, Settings.CrewHiring, seed);
                        shops.Add(identifier, visit);
                    }
                    CurrentShop = visit;
                    hiring = visit.Hiring;
                    return true;
                }
                catch (Exception exception)
                {
                    Error = "Не удалось подготовить магазин: " +
                        exception.Message;
                    Debug.LogException(exception, this);
                    return false;
                }
            }
            /// <summary>
            /// Drops the current visit and empties the hiring pool, so no hiring or random-stock
            /// purchase works outside a shop.
            /// </summary>
            void CloseShop()
            {
                CurrentShop = null;
                hiring = new CrewHiringMarket();
            }
            /// <summary>
            /// Draws new stock. Metal is charged only after Reroll succeeds; a failed draw or an
            /// exception costs nothing.
            /// </summary>
            public bool RerollShop()
            {
                if (!CanRerollShop) return false;
                changing = true;
                Error = "";
                try
                {
                    int price = ShopRerollPrice;
                    if (!CurrentShop.Reroll(Settings.Assortment,
                        WeaponShop, WagonShop))
                    {
                        Error = "Нет доступных товаров для новой поставки. " +
                            "Металл не потрачен.";
                        return false;
                    }
                    Metal -= price;
                    return true;
                }
                catch (Exception exception)
                {
                    Error = "Не удалось обновить товары. Металл не потрачен: " +
                        exception.Message;
                    Debug.LogException(exception, this);
                    return false;
                }
                finally
                {
                    changing = false;
                    Changed?.Invoke();
                }
            }
            /// <summary>
            /// Raised after almost every state change so views can redraw; handlers run on the same
            /// call stack.
            /// </summary>
            public event Action Changed;
            public IReadOnlyList<CrewHireCandidate> CrewCandidates { get { return hiring.Candidates; } }
            
            /// <summary>
            /// Counts living player crew on the train, including inactive ones, which CrewCapacity
            /// limits.
            /// </summary>
            public int CrewCount
            {
                get
                {
                    if (!View || !View.PlayerTrain)
                        return 0;
                    int count = 0;
                    foreach (CrewAgent crew in View.PlayerTrain.GetComponentsInChildren<CrewAgent>(true))
                        if (crew.PlayerControlled && crew.IsAlive)
                        {
                            count++;
                        }
                    return count;
                }
            }
            /// <summary>
            /// Adds up each car's crew capacity for its level, counting negative values as 0. The
            /// sum is kept in long and clamped to int.MaxValue.
            /// </summary>
            public int CrewCapacity
            {
                get
                {
                    if (!View || !View.PlayerTrain)
                        return 0;
                    long capacity = 0;
                    foreach (TrainCar car in View.PlayerTrain.Cars)
                        if (car && car.LevelSettings != null)
                            capacity += Mathf.Max(0, car.LevelSettings.CrewCapacity);
                    return (int)Math.Min(int.MaxValue, capacity);
                }
            }

            /// <summary>
            /// Keeps one run per scene: a second instance disables itself and leaves Instance
            /// alone.
            /// </summary>
            void Awake()
            {
                if (Instance && Instance != this)
                {
                    enabled = false;
                    return;
                }
                Instance = this;
            }
            /// <summary>
            /// Reads the quick-run flag left by the main menu, then starts route mode if a route
            /// map is set. Otherwise it starts endless mode, which needs an enemy train the spawner
            /// has already built and begins directly in battle.
            /// </summary>
            void Start()
            {
                NavigationMusic.EnsurePlaying();
                IsQuickRun = MainMenu.ConsumeLaunch(
                    gameObject.scene, out bool quickRun) && quickRun;
                if (Settings && Settings.RouteMap)
                {
                    StartRoute();
                    return;
                }
                if (!Settings || !View || !View.PlayerTrain || !Encounter ||
                    !Encounter.GeneratedTrain)
                {
                    Phase = RunPhase.Error;
                    Error = "Не удалось подготовить бой. Проверьте RunSettings и пресеты противников.";
                    StopTime();
                    Changed?.Invoke();
                    return;
                }
                PreparePlayerForBattle();
                Metal = Mathf.Max(0, Settings.StartingMetal);
                Phase = RunPhase.Battle;
                Subscribe();
                Changed?.Invoke();
            }
            /// <summary>
            /// When the live instance is disabled, it stops listening to cars, clears Instance and
            /// restores normal time, so other scenes are not left paused.
            /// </summary>
            void OnDisable()
            {
                Unsubscribe();
                if (Instance == this) { Instance = null; Time.timeScale = 1f; }
            }
            /// <summary>
            /// Unsubscribes first, so a second call never attaches the handler twice, then listens
            /// to every car of both trains.
            /// </summary>
            void Subscribe()
            {
                Unsubscribe();
                foreach (TrainLayout train in new[] { View.PlayerTrain, View.EnemyTrain })
                {
                    if (!train) continue;
                    foreach (TrainCar car in train.Cars)
                    {
                        if (!car) continue;
                        observed.Add(car);
                        car.HealthChanged += HealthChanged;
                    }
                }
            }
            void Unsubscribe()
            {
                foreach (TrainCar car in observed)
                    if (car) car.HealthChanged -= HealthChanged;
                observed.Clear();
            }
            /// <summary>
            /// A train counts as destroyed only when it has cars and every entry is a car that is
            /// destroyed; a missing train or an empty slot counts as not destroyed.
            /// </summary>
            static bool Destroyed(TrainLayout train)
            {
                if (!train || train.Cars.Count == 0)
                    return false;
                foreach (TrainCar car in train.Cars)
                    if (!car || !car.IsDestroyed)
                        return false;
                return true;
            }
            void HealthChanged(TrainCar car)
            {
                EvaluateBattle();
            }
            /// <summary>
            /// Nothing runs while the pause menu is open. Travel advances with unscaled time, since
            /// time is stopped on the map; battle fuel burns with scaled time, so game speed
            /// changes the burn rate.
            /// </summary>
            void Update()
            {
                if (GameTimeControls.Instance &&
                    GameTimeControls.Instance.PauseMenuOpen)
                    return;
                if (Phase == RunPhase.Travelling) UpdateRouteJourney(
                    Time.unscaledDeltaTime);
                else if (Phase == RunPhase.Battle)
                {
                    BurnHolyFire(Time.deltaTime);
                    EvaluateBattle();
                }
                UpdateHolyFireVisual();
                UpdateBattleMusic();
            }
            /// <summary>
            /// Creates the music and effect sources the first time a battle runs, and plays the
            /// loop at lower volume while time is stopped.
            /// </summary>
            void UpdateBattleMusic()
            {
                if (Phase != RunPhase.Battle)
                {
                    if (battleMusic && battleMusic.isPlaying)
                        battleMusic.Stop();
                    return;
                }
                if (!battleMusic)
                {
                    battleMusic = gameObject.AddComponent<AudioSource>();
                    battleMusic.playOnAwake = false;
                    battleMusic.loop = true;
                    battleMusic.clip = Resources.Load<AudioClip>(
                        "BattleAudio/IndustrialLoop");
                    battleEffects = gameObject.AddComponent<AudioSource>();
                    battleEffects.playOnAwake = false;
                }
                battleMusic.volume = Time.timeScale == 0f ? .13f : .32f;
                if (battleMusic.clip && !battleMusic.isPlaying)
                    battleMusic.Play();
            }
            /// <summary>
            /// Plays a one-shot effect from Resources during battle only. It does nothing until
            /// UpdateBattleMusic has created the effects source.
            /// </summary>
            internal static void PlayBattleSound(string name, float volume)
            {
                if (!Instance || Instance.Phase != RunPhase.Battle
                    || !Instance.battleEffects) return;
                AudioClip clip = Resources.Load<AudioClip>(
                    "BattleAudio/" + name);
                if (clip) Instance.battleEffects.PlayOneShot(clip, volume);
            }
            /// <summary>
            /// Plays a crew voice clip during battle. While the hurt clip is playing nothing else
            /// starts, and the priority flag is returned instead of starting the clip.
            /// </summary>
            internal static bool PlayCrewVoice(string name,
                bool priority = false)
            {
                RogueRun run = Instance;
                if (!run || run.Phase != RunPhase.Battle) return false;
                AudioClip clip = Resources.Load<AudioClip>(
                    "BattleAudio/" + name);
                if (!clip) return false;
                if (!run.crewVoice)
                {
                    run.crewVoice = run.gameObject.AddComponent<AudioSource>();
                    run.crewVoice.playOnAwake = false;
                    run.crewVoice.volume = .8f;
                }
                if (run.crewVoice.isPlaying &&
                    run.crewVoice.clip.name == "CrewHurt")
                    return priority;
                run.crewVoice.clip = clip;
                run.crewVoice.Play();
                return true;
            }
            /// <summary>
            /// Stops only the selection clip, so other lines keep playing.
            /// </summary>
            internal static void StopCrewSelectionVoice()
            {
                RogueRun run = Instance;
                if (run && run.crewVoice && run.crewVoice.clip &&
                    run.crewVoice.clip.name == "CrewSelected")
                    run.crewVoice.Stop();
            }
            /// <summary>
            /// The player's train is checked first, so if both trains are destroyed in the same
            /// frame it counts as a defeat.
            /// </summary>
            public void EvaluateBattle()
            {
                if (Phase != RunPhase.Battle || changing || !View) return;
                if (Destroyed(View.PlayerTrain)) Finish(false);
                else if (Destroyed(View.EnemyTrain)) Finish(true);
            }
            /// <summary>
            /// Ends a battle. A loss gives Defeat. A win gives Victory on a boss node,
            /// BattleVictory elsewhere on the route, or Shop in endless mode. A win pays the
            /// settings' reward for the enemy car count and victory count, adjusted by the
            /// encounter plan, then may switch to an elite reward.
            /// </summary>
            private void Finish(bool won)
            {
                if (crewVoice) crewVoice.Stop();
                Phase = won ? Map != null
                    ? Map.Current.Kind == RouteNodeKind.Boss
                    ? RunPhase.Victory : RunPhase.BattleVictory
                    : RunPhase.Shop : RunPhase.Defeat;
                if (won)
                {
                    int baseReward = Settings.Reward(View.EnemyTrain.Cars.Count, Victories);
                    LastReward = Encounter.Plan != null ? Encounter.Plan.Reward(baseReward) : baseReward;
                    Metal = (int)Math.Min(int.MaxValue, Metal + (long)LastReward);
                    Victories++;
                    if (Map != null)
                    {
                        Map.Current.Completed = true;
                        MapMessage = "Победа! Получено " + LastReward + " металла. Выберите следующую остановку.";
                    }
                    PrepareEliteReward();
                    // In endless mode the shop opens after a win unless an elite reward is
                    // waiting; ChooseEliteReward opens it later.
                    if (Map == null && Phase != RunPhase.EliteReward &&
                        !OpenShop())
                        Phase = RunPhase.Error;
                }
                // In route mode the player's fires are put out, so wagons do not keep burning on
                // the map.
                if (Map != null)
                {
                    foreach (WagonFire fire in View.PlayerTrain.GetComponentsInChildren<WagonFire>())
                        fire.ClearFire();
                }
                StopTime();
                CannonProjectile.ClearBattle();
                // Crew orders and wagon targets on both trains are cleared, so nothing from this
                // battle carries over.
                foreach (TrainLayout train in new[] { View.PlayerTrain, View.EnemyTrain })
                    if (train)
                    {
                        foreach (CrewAgent crew in train.GetComponentsInChildren<CrewAgent>())
                            crew.Cancel();
                        foreach (WorkWagon wagon in train.GetComponentsInChildren<WorkWagon>())
                            wagon.SetTarget(null);
                    }
                CrewOrderInput input = FindAnyObjectByType<CrewOrderInput>();
                if (input)
                    input.ClearSelection();
                Changed?.Invoke();
            }
            /// <summary>
            /// Stops game time, through the time controls when they exist so their speed display
            /// stays in step.
            /// </summary>
            private void StopTime()
            {
                if (GameTimeControls.Instance)
                    GameTimeControls.Instance.SetSpeed(0f);
                else Time.timeScale = 0f;
            }
            public WeaponShopCatalog WeaponShop { get { return Settings ? Settings.WeaponShop : null; } }
            public WagonShopCatalog WagonShop { get { return Settings ? Settings.WagonShop : null; } }
            /// <summary>
            /// A recruit needs a wagon the player owns that is not destroyed and is a player-owned
            /// WorkWagon.
            /// </summary>
            public bool CanReceiveRecruit(TrainCar car)
            {
                return OwnsWagon(car) && !car.IsDestroyed &&
                    car.GetComponent<WorkWagon>() &&
                    car.GetComponent<WorkWagon>().PlayerOwned;
            }
            public bool CanHireCrew(CrewHireCandidate candidate, TrainCar car)
            {
                return Phase == RunPhase.Shop && !changing &&
                    hiring.Contains(candidate) && candidate.Valid &&
                    CanReceiveRecruit(car) && CrewCount < CrewCapacity &&
                    Metal >= candidate.Price;
            }
            /// <summary>
            /// Charges the candidate's price only after the actor was created and placed.
            /// </summary>
            public bool HireCrew(CrewHireCandidate candidate, TrainCar car)
            {
                if (!CanHireCrew(candidate, car)) return false;
                changing = true;
                try
                {
                    if (!CreateRecruit(candidate, car))
                        return false;
                    Metal -= candidate.Price;
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            bool CreateRecruit(CrewHireCandidate candidate, TrainCar car)
            {
                return CreateRecruit(candidate, car, out GameObject _);
            }
            /// <summary>
            /// Creates a recruit from the candidate's prefab under the inactive storage root, sets
            /// its role, race, agent and collider, and moves it to the player train's layer. It
            /// then places the recruit in the wagon and assigns it there. On any exception the
            /// actor is destroyed, actor is set to null and false is returned.
            /// </summary>
            bool CreateRecruit(CrewHireCandidate candidate, TrainCar car,
                out GameObject actor)
            {
                actor = null;
                try
                {
                    actor = Instantiate(candidate.Prefab, StorageRoot, false);
                    actor.SetActive(false);
                    actor.name = candidate.Name;
                    CrewConfiguration configuration =
                        actor.GetComponent<CrewConfiguration>();
                    if (!configuration)
                        configuration = actor.AddComponent<CrewConfiguration>();
                    configuration.Settings = candidate.Role;
                    configuration.Race = candidate.Race;
                    CrewAgent agent = actor.GetComponent<CrewAgent>();
                    if (!agent)
                        agent = actor.AddComponent<CrewAgent>();
                    agent.enabled = true;
                    candidate.Configure(agent);
                    BoxCollider2D collider = actor.GetComponent<BoxCollider2D>();
                    if (!collider)
                        collider = actor.AddComponent<BoxCollider2D>();
                    collider.enabled = true;
                    collider.offset = new Vector2(0.02f, 0.48f);
                    collider.size = new Vector2(0.44f, 1.02f);
                    foreach (Transform child in actor.GetComponentsInChildren<Transform>(true))
                        child.gameObject.layer = View.PlayerTrain.gameObject.layer;
                    WorkWagon wagon = car.GetComponent<WorkWagon>();
                    var occupants = View.PlayerTrain.GetComponentsInChildren<CrewAgent>();
                    // Tries 7 evenly spaced spots across the wagon's walk width (half-width
                    // clamped to 0.1–1.2). With half-width 1.2 these are -1.2, -0.8, … 1.2. The
                    // spot farthest from the nearest occupant wins; in an empty wagon every gap is
                    // infinite, so the leftmost spot wins.
                    float half = Mathf.Min(1.2f, Mathf.Max(.1f,
                        wagon.WalkHalfWidth));
                    float best = 0f, bestGap = -1f;
                    for (int i = 0; i < 7; i++)
                    {
                        float x = Mathf.Lerp(-half, half, i / 6f);
                        float gap = float.PositiveInfinity;
                        foreach (CrewAgent occupant in occupants)
                            if (wagon.Contains(occupant))
                                gap = Mathf.Min(gap,
                                    Mathf.Abs(x - wagon.transform.InverseTransformPoint(
                                        occupant.transform.position).x));
                        if (gap > bestGap) { bestGap = gap; best = x; }
                    }
                    actor.transform.SetParent(View.PlayerTrain.transform, false);
                    actor.transform.position =
                        wagon.transform.TransformPoint(
                            new Vector3(best, wagon.Floor, 0f));
                    actor.SetActive(true);
                    agent.GetComponent<CrewVisual>().ApplyRaceAppearance();
                    agent.AssignTo(wagon);
                    // Updates physics at once so colliders are at the new position before the next
                    // physics step.
                    Physics2D.SyncTransforms();
                    // Marks the candidate hired only after everything above succeeded.
                    candidate.Hired = true;
                    return true;
                }
                catch (Exception exception)
                {
                    if (actor)
                    {
                        actor.SetActive(false);
                        actor.transform.SetParent(StorageRoot, false);
                        Destroy(actor);
                    }
                    actor = null;
                    Debug.LogError("Не удалось нанять экипаж: " + exception.Message, this);
                    return false;
                }
            }
            /// <summary>
            /// Owned means listed in the player train's cars and active in the hierarchy.
            /// </summary>
            public bool OwnsWagon(TrainCar car)
            {
                return car && View && View.PlayerTrain &&
                    View.PlayerTrain.Cars.Contains(car) && car.gameObject.activeInHierarchy;
            }
            /// <summary>
            /// Locomotives are recognised by the settings asset name.
            /// </summary>
            internal static bool IsLocomotive(TrainCar car)
            {
                return car && car.Settings && car.Settings.name == "locomotive";
            }
            /// <summary>
            /// A wagon moves one place at a time. The locomotive never moves, and nothing swaps
            /// places with it.
            /// </summary>
            public bool CanMoveWagon(TrainCar car, int direction)
            {
                if (Phase != RunPhase.Shop || changing || !OwnsWagon(car) ||
                    (direction != -1 && direction != 1) ||
                    !PlayerTrainAssembly.CanArrange(View.PlayerTrain))
                    return false;
                var cars = View.PlayerTrain.Cars;
                int source = cars.IndexOf(car);
                int target = source + direction;
                return !IsLocomotive(car) && target >= 0 &&
                    target < cars.Count && !IsLocomotive(cars[target]);
            }
            /// <summary>
            /// Moves the car one place in the list, then lays the train out again around its old
            /// centre so the view does not jump.
            /// </summary>
            public bool MoveWagon(TrainCar car, int direction)
            {
                if (!CanMoveWagon(car, direction)) return false;
                changing = true;
                try
                {
                    TrainLayout train = View.PlayerTrain;
                    Vector3 center = TrainSplitView.BoundsOf(train).center;
                    int source = train.Cars.IndexOf(car);
                    train.Cars.RemoveAt(source);
                    train.Cars.Insert(source + direction, car);
                    PlayerTrainAssembly.Arrange(train, center);
                    View.Fit();
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// A purchase needs the offer on display, room under the catalogue's length limit and a
            /// train that can be rearranged.
            /// </summary>
            public bool CanBuyWagon(WagonShopOffer offer)
            {
                return Phase == RunPhase.Shop && !changing && View &&
                    View.PlayerTrain && WagonShop && offer != null &&
                    AvailableForPurchase(offer) && offer.Valid &&
                    View.PlayerTrain.Cars.Count <
                    Mathf.Max(1, WagonShop.MaxTrainCars) &&
                    Metal >= offer.Price &&
                    PlayerTrainAssembly.CanArrange(View.PlayerTrain);
            }
            /// <summary>
            /// Marks the offer sold in random mode only after the wagon was attached and paid for.
            /// </summary>
            public bool BuyWagon(WagonShopOffer offer)
            {
                if (!CanBuyWagon(offer)) return false;
                changing = true;
                try
                {
                    if (!CreateWagon(offer))
                        return false;
                    Metal -= offer.Price;
                    if (UsesRandomShop)
                        CurrentShop.Sold(offer);
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// Creates a level-1 player wagon with no weapon and with cannon operation off, and
            /// puts it just before the locomotive (at the end if there is none). It subscribes
            /// again so the new car is watched. On exception the car is removed and destroyed, and
            /// layout, subscriptions and input are restored.
            /// </summary>
            bool CreateWagon(WagonShopOffer offer)
            {
                TrainLayout train = View.PlayerTrain;
                Vector3 center = TrainSplitView.BoundsOf(train).center;
                TrainCar wagon = null;
                try
                {
                    wagon = Instantiate(offer.Prefab, StorageRoot, false);
                    wagon.gameObject.SetActive(false);
                    wagon.name = offer.Name;
                    // Configured while inactive, so the wagon's components see level 1 before they
                    // are enabled.
                    wagon.ConfigureInitialLevel(1);
                    WorkWagon work = wagon.GetComponent<WorkWagon>();
                    if (!work)
                        work = wagon.gameObject.AddComponent<WorkWagon>();
                    work.PlayerOwned = true;
                    work.Job = offer.Job;
                    WeaponMount mount = wagon.GetComponent<WeaponMount>();
                    if (mount) mount.RemoveWeapon();
                    CannonOperation operation =
                        wagon.GetComponentInChildren<CannonOperation>(true);
                    if (operation) operation.enabled = false;
                    BoxCollider2D collider =
                        wagon.GetComponent<BoxCollider2D>();
                    if (!collider)
                        collider = wagon.gameObject.AddComponent<BoxCollider2D>();
                    collider.offset = new Vector2(0, 1.1f);
                    collider.size = new Vector2(3.8f, 2.2f);
                    foreach (Transform child in wagon.GetComponentsInChildren<Transform>(true))
                        child.gameObject.layer = train.gameObject.layer;
                    wagon.transform.SetParent(train.transform, false);
                    int locomotiveIndex =
                        train.Cars.FindIndex(IsLocomotive);
                    train.Cars.Insert(locomotiveIndex >= 0
                        ? locomotiveIndex : train.Cars.Count, wagon);
                    PlayerTrainAssembly.Arrange(train, center);
                    wagon.gameObject.SetActive(true);
                    CrewOrderInput input = FindAnyObjectByType<CrewOrderInput>();
                    if (input)
                        input.Wagons = train.GetComponentsInChildren<WorkWagon>();
                    Subscribe();
                TrainShield shield =
                    train.GetComponent<TrainShield>();
                // The train shield's capacity is refreshed after the new car is added.
                if (shield) shield.RefreshCapacity();
                View.Fit();
                    return true;
                }
                catch (Exception exception)
                {
                    if (wagon)
                    {
                        train.Cars.Remove(wagon);
                        wagon.gameObject.SetActive(false);
                        wagon.transform.SetParent(StorageRoot, false);
                        Destroy(wagon.gameObject);
                    }
                    PlayerTrainAssembly.Arrange(train, center);
                    Subscribe();
                    CrewOrderInput input = FindAnyObjectByType<CrewOrderInput>();
                    if (input)
                        input.Wagons = train.GetComponentsInChildren<WorkWagon>();
                    Error = "Не удалось присоединить вагон: " +
                        exception.Message;
                    Debug.LogException(exception, this);
                    return false;
                }
            }
            /// <summary>
            /// Inactive holder under this object. Anything parented to it stays inactive, so stored
            /// weapons and half-built recruits or wagons never run.
            /// </summary>
            Transform StorageRoot
            {
                get
                {
                    if (!storageRoot)
                    {
                        var root = new GameObject("Player Storage");
                        root.SetActive(false);
                        root.transform.SetParent(transform, false);
                        storageRoot = root.transform;
                    }
                    return storageRoot;
                }
            }
            /// <summary>
            /// A weapon wagon is an owned, active car with a player-owned WorkWagon and a
            /// WeaponMount.
            /// </summary>
            public bool OwnsWeaponWagon(TrainCar car)
            {
                if (!car || !View || !View.PlayerTrain ||
                    !View.PlayerTrain.Cars.Contains(car) || !car.gameObject.activeInHierarchy)
                    return false;
                WorkWagon work = car.GetComponent<WorkWagon>();
                return work && work.PlayerOwned && car.GetComponent<WeaponMount>();
            }
            public bool HasWeapon(TrainCar car, WeaponShopOffer offer)
            {
                WeaponMount mount = car ? car.GetComponent<WeaponMount>() : null;
                return offer != null && offer.Settings && mount && mount.InstalledWeapon &&
                    mount.InstalledWeapon.Settings == offer.Settings;
            }
            /// <summary>
            /// Buying a gun the car already carries is refused. If the car holds another gun,
            /// storage needs a free slot for the gun it replaces.
            /// </summary>
            public bool CanBuyWeapon(TrainCar car, WeaponShopOffer offer)
            {
                return Phase == RunPhase.Shop && !changing && OwnsWeaponWagon(car) &&
                    offer != null && AvailableForPurchase(offer) &&
                    offer.Valid && Metal >= offer.Price &&
                    !HasWeapon(car, offer) &&
                    (!car.GetComponent<WeaponMount>().InstalledWeapon ||
                    !Storage.Full);
            }
            /// <summary>
            /// The free slot is read before the swap, and the replaced gun goes into it. If the
            /// swap fails, the new gun is destroyed and nothing is charged.
            /// </summary>
            public bool BuyWeapon(TrainCar car, WeaponShopOffer offer)
            {
                if (!CanBuyWeapon(car, offer)) return false;
                changing = true;
                try
                {
                    int storageSlot = Storage.FirstFreeSlot;
                    CannonWeapon weapon = Instantiate(offer.Weapon, StorageRoot, false);
                    CannonWeapon removed;
                    if (!car.GetComponent<WeaponMount>().ExchangeStoredWeapon(weapon, StorageRoot, out removed))
                    {
                        Destroy(weapon.gameObject);
                        return false;
                    }
                    if (removed) Storage.SetWeapon(storageSlot, removed);
                    Metal -= offer.Price;
                    if (UsesRandomShop)
                        CurrentShop.Sold(offer);
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// Taking a gun off needs an installed gun and a free storage slot.
            /// </summary>
            public bool CanStoreWeapon(TrainCar car)
            {
                return Phase == RunPhase.Shop && !changing && OwnsWeaponWagon(car) &&
                    car.GetComponent<WeaponMount>().InstalledWeapon && !Storage.Full;
            }
            public bool StoreWeapon(TrainCar car)
            {
                if (!CanStoreWeapon(car)) return false;
                changing = true;
                try
                {
                    int slot = Storage.FirstFreeSlot;
                    CannonWeapon removed;
                    if (!car.GetComponent<WeaponMount>().ExchangeStoredWeapon(null, StorageRoot, out removed)) return false;
                    Storage.SetWeapon(slot, removed);
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// The stored gun must be unmounted and complete: settings, visual, animator and
            /// muzzle.
            /// </summary>
            public bool CanInstallStoredWeapon(TrainCar car, int slot)
            {
                CannonWeapon weapon = Storage.GetWeapon(slot);
                return Phase == RunPhase.Shop && !changing && OwnsWeaponWagon(car) && weapon && !weapon.Mount && weapon.Settings && weapon.Visual &&
                    weapon.Visual.WeaponAnimator && weapon.Visual.Muzzle;
            }
            /// <summary>
            /// Swaps the stored gun onto the car and puts any gun taken off into the same slot,
            /// which the swap has just emptied.
            /// </summary>
            public bool InstallStoredWeapon(TrainCar car, int slot)
            {
                if (!CanInstallStoredWeapon(car, slot)) return false;
                changing = true;
                try
                {
                    CannonWeapon removed;
                    if (!car.GetComponent<WeaponMount>().ExchangeStoredWeapon(Storage.GetWeapon(slot), StorageRoot, out removed)) return false;
                    Storage.SetWeapon(slot, removed);
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// Returns -1 at level 3 or when the next level has no settings; otherwise the next
            /// level's cost, with negative costs counted as 0.
            /// </summary>
            public int UpgradePrice(TrainCar car)
            {
                if (!car || !car.Settings || car.Level >= 3 ||
                    car.Settings.GetLevel(car.Level + 1) == null)
                    return -1;
                return Mathf.Max(0, car.Settings.GetLevel(car.Level + 1).UpgradeCost);
            }
            public bool CanUpgrade(TrainCar car)
            {
                int price = UpgradePrice(car);
                return Phase == RunPhase.Shop && !changing && View &&
                    View.PlayerTrain && View.PlayerTrain.Cars.Contains(car) &&
                    price >= 0 && Metal >= price;
            }
            /// <summary>
            /// The price is read before ApplyUpgrade raises the level; a failed upgrade charges
            /// nothing.
            /// </summary>
            public bool BuyUpgrade(TrainCar car)
            {
                if (!CanUpgrade(car)) return false;
                int price = UpgradePrice(car);
                changing = true;
                try
                {
                    if (!car.ApplyUpgrade())
                        return false;
                    Metal -= price;
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// Leaves the route victory screen for the map; the node was already completed by
            /// Finish.
            /// </summary>
            public bool ContinueAfterVictory()
            {
                if (Phase != RunPhase.BattleVictory || changing || Map == null) return false;
                Phase = RunPhase.Map;
                Changed?.Invoke();
                return true;
            }
            /// <summary>
            /// In route mode this leaves the shop for the map. In endless mode it spawns the next
            /// battle from the progression settings, resets the player, and restarts time and
            /// subscriptions in the same order as StartRouteBattle.
            /// </summary>
            public bool NextBattle()
            {
                if (Map != null) return LeaveRouteShop();
                if (Phase != RunPhase.Shop || changing) return false;
                changing = true;
                Error = "";
                try
                {
                    if (!Encounter.SpawnNext(BattleNumber + 1, Settings.Progression, null)) { Error = "Не удалось собрать противника. Проверьте этапы и пресеты и повторите попытку."; return false; }
                    Unsubscribe();
                    CannonProjectile.ClearBattle();
                    PreparePlayerForBattle();
                    CrewOrderInput input = FindAnyObjectByType<CrewOrderInput>();
                    if (input)
                        input.ClearSelection();
                    BattleNumber++;
                    Phase = RunPhase.Battle;
                    CloseShop();
                    Subscribe();
                    if (GameTimeControls.Instance)
                        GameTimeControls.Instance.SetSpeed(1f);
                    else Time.timeScale = 1f;
                    return true;
                }
                finally { changing = false; Changed?.Invoke(); }
            }
            /// <summary>
            /// Cancels every crew order, heals and resets living player crew, restores every car to
            /// full health without fires, and resets wagon jobs and the shield before a fight.
            /// </summary>
            void PreparePlayerForBattle()
            {
                foreach (CrewAgent crew in View.PlayerTrain.GetComponentsInChildren<CrewAgent>(true))
                {
                    crew.Cancel();
                    if (crew.PlayerControlled && crew.IsAlive)
                    {
                        crew.Health = crew.MaxHealth;
                        crew.ResetVoiceWarnings();
                    }
                }
                foreach (TrainCar car in View.PlayerTrain.Cars)
                {
                    if (!car) continue;
                    car.RestoreFullHealth();
                    WagonFire fire = car.GetComponent<WagonFire>();
                    if (fire) fire.ClearFire();
                    WorkWagon work = car.GetComponent<WorkWagon>();
                    if (work) work.ResetForBattle();
                }
                TrainShield shield = View.PlayerTrain.GetComponent<TrainShield>();
                if (shield)
                    shield.ResetForBattle();
            }
            /// <summary>
            /// Allowed only after a defeat, error or final victory. A quick run goes back to the
            /// main menu scene; any other run reloads the current scene.
            /// </summary>
            public void Restart()
            {
                if (restarting || (Phase != RunPhase.Defeat && Phase != RunPhase.Error && Phase != RunPhase.Victory)) return;
                restarting = true;
                SceneManager.LoadSceneAsync(IsQuickRun
                    ? MainMenu.ScenePath
                    : gameObject.scene.path);
            }
        }
}
