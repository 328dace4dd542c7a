/*
 * Builds an enemy train from an encounter plan and puts it into a TrainSplitView in place of the
 * current enemy train. Spawn picks a plan and builds a new root inactive at the template train's
 * pose. It then fills the root with planned cars and their weapons, centres them on the template,
 * copies travel and shield settings, seats the crew and adds an EnemyCommander aimed at the player
 * train. If any step throws, the partial root is destroyed and the previous enemy train is
 * restored. SpawnNext replaces an existing generated train and keeps the old one until the new one
 * is built. The serializable types at the end describe presets, wagon slots and crew slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    /// <summary>
    /// The -500 order runs this component's Awake ahead of scripts that use the default order.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class EnemyEncounterSpawner : MonoBehaviour
    {
        public TrainSplitView View;
        public EnemySelection Selection = EnemySelection.WeightedRandom;
        public EnemyPreset FixedPreset;
        public EnemyCatalog Catalog;
        /// <summary>
        /// These difficulty bounds are used only on the path that picks a preset from Catalog.
        /// </summary>
        [Range(1, 5)] public int MinDifficulty = 1;
        [Range(1, 5)] public int MaxDifficulty = 5;
        public bool EnableVariations = true;
        /// <summary>
        /// When this is true, each spawn takes a new seed from a Guid hash; otherwise it uses Seed.
        /// usedSeed stores whichever seed was used, so it can be logged.
        /// </summary>
        public bool RandomSeed = true;
        public int Seed = 12345;
        public bool SpawnOnStart = true;

        /// <summary>
        /// Serialized so that the last encounter name and seed show in the inspector.
        /// </summary>
        [SerializeField] private string encounterName;
        [SerializeField] private int usedSeed;
        public EnemyEncounterPlan Plan { get; private set; }
        public int UsedSeed => usedSeed;
        public TrainLayout GeneratedTrain { get; private set; }

        /// <summary>
        /// Spawn refuses to run while GeneratedTrain is set, so GeneratedTrain is cleared first. If
        /// Spawn fails, all four saved values are put back, which undoes the clearing done in
        /// Spawn's catch. If it succeeds, the old train, which Spawn used as the template and
        /// deactivated, is destroyed.
        /// </summary>
        public bool SpawnNext(int battleNumber = 1, RunProgressionSettings progression = null, EnemyEncounterPlan prepared = null)
        {
            var previousTrain = GeneratedTrain;
            var previousPlan = Plan;
            var previousName = encounterName;
            var previousSeed = usedSeed;
            GeneratedTrain = null;
            if (!Spawn(battleNumber, progression, prepared))
            {
                GeneratedTrain = previousTrain;
                Plan = previousPlan;
                encounterName = previousName;
                usedSeed = previousSeed;
                return false;
            }
            if (previousTrain) Destroy(previousTrain.gameObject);
            return true;
        }

        private void Awake()
        {
            if (SpawnOnStart)
            {
                var run = FindAnyObjectByType<RogueRun>();
                // When the run has a route map, no battle is spawned automatically here.
                if (run && run.Settings && run.Settings.RouteMap) return;
                Spawn(1, run && run.Settings ? run.Settings.Progression : null);
            }
        }

        public bool Spawn(int battleNumber = 1,
                          RunProgressionSettings progression = null,
                          EnemyEncounterPlan prepared = null)
        {
            // Only one generated train can exist at a time; SpawnNext is the way to replace it.
            if (GeneratedTrain) return false;
            GameObject trainRoot = null;
            TrainLayout previousTrain = null;
            var wasActive = false;
            try
            {
                if (!View || !View.EnemyTrain || !View.PlayerTrain)
                    throw new InvalidOperationException("Нужен TrainSplitView с обоими поездами.");
                usedSeed = RandomSeed ? Guid.NewGuid().GetHashCode() : Seed;
                var random = new System.Random(usedSeed);
                EnemyEncounterPlan plan;
                // A prepared plan takes priority, after its preset passes Validate. Next comes
                // progression-driven generation, unless Selection is Fixed. Otherwise a preset is
                // chosen and a plan generated from it.
                if (prepared != null)
                {
                    EnemyEncounterPlan.Validate(prepared.Preset);
                    plan = prepared;
                }
                else if (Selection != EnemySelection.Fixed && progression)
                {
                    plan = progression.Generate(battleNumber, random, EnableVariations);
                }
                else
                {
                    var preset = Selection == EnemySelection.Fixed
                        ? FixedPreset : EnemyEncounterPlan.Pick(Catalog, MinDifficulty, MaxDifficulty, random);
                    plan = EnemyEncounterPlan.Generate(preset, random, EnableVariations);
                    plan.BattleNumber = battleNumber;
                }
                var plannedPreset = plan.Preset;
                var template = View.EnemyTrain;
                // The template and its active state are kept so the catch block can restore them.
                previousTrain = template;
                wasActive = template.gameObject.activeSelf;
                trainRoot = new GameObject("Enemy Train — " + plannedPreset.DisplayName);
                // The root stays inactive while it is assembled, so the cars, crew and added
                // components do not start running until the whole train is finished.
                trainRoot.SetActive(false);
                trainRoot.transform.SetPositionAndRotation(template.transform.position, template.transform.rotation);
                trainRoot.transform.localScale = template.transform.localScale;
                var train = trainRoot.AddComponent<TrainLayout>();
                // This maps each slot id to its wagon so crew can be seated by id. A duplicate
                // SlotId makes Add throw, which aborts the build through the catch block.
                var slotLookup = new Dictionary<string, WorkWagon>();

                foreach (var plannedCar in plan.Cars)
                {
                    var car = Instantiate(plannedCar.Choice.Prefab, trainRoot.transform);
                    car.name = plannedCar.SlotId + " (" + plannedCar.Choice.Kind + ")";
                    car.ConfigureInitialLevel(plannedCar.Level);
                    train.Cars.Add(car);
                    var wagon = car.GetComponent<WorkWagon>();
                    if (!wagon) wagon = car.gameObject.AddComponent<WorkWagon>();
                    wagon.PlayerOwned = false;
                    // Cannon kinds map to the Cannon job and Medical kinds to Medical; every other
                    // kind becomes Rest.
                    wagon.Job = plannedCar.Choice.Kind == EnemyWagonKind.Cannon ? WagonJob.Cannon
                        : plannedCar.Choice.Kind == EnemyWagonKind.Medical ? WagonJob.Medical : WagonJob.Rest;
                    // A weapon named in the plan must install, or the build fails. Without one,
                    // the prefab's own weapon only receives the preset's cannon settings.
                    if (plannedCar.Choice.Weapon)
                    {
                        if (!wagon.Mount || !wagon.Mount.InstallWeapon(plannedCar.Choice.Weapon))
                            throw new InvalidOperationException("Не удалось установить оружие: " + plannedCar.SlotId);
                    }
                    else if (wagon.Weapon) wagon.Weapon.Settings = plannedPreset.Cannon;
                    var operation = car.GetComponentInChildren<CannonOperation>(true);
                    if (operation) operation.enabled = false;
                    // Every car gets the same hit box, whether it reuses an existing collider or
                    // adds a new one.
                    var body = car.GetComponent<BoxCollider2D>();
                    if (!body) body = car.gameObject.AddComponent<BoxCollider2D>();
                    body.offset = new Vector2(0f, 1.1f);
                    body.size = new Vector2(3.8f, 2.2f);
                    slotLookup.Add(plannedCar.SlotId, wagon);
                }
                train.Arrange();

                // Each car is treated as spanning -2 to +2 local units, and the world span of all
                // cars is measured. The shift then centres that span on the template's bounds. For
                // example, cars spanning -3 to 9 around a template centre of 0 give a shift of -3.
                var minimum = float.PositiveInfinity;
                var maximum = float.NegativeInfinity;
                foreach (var car in train.Cars)
                {
                    var leftX = car.transform.TransformPoint(new Vector3(-2f, 0f, 0f)).x;
                    var rightX = car.transform.TransformPoint(new Vector3(2f, 0f, 0f)).x;
                    minimum = Mathf.Min(minimum, Mathf.Min(leftX, rightX));
                    maximum = Mathf.Max(maximum, Mathf.Max(leftX, rightX));
                }
                var templateBounds = TrainSplitView.BoundsOf(template);
                var shift = templateBounds.center.x - (minimum + maximum) * 0.5f;
                trainRoot.transform.position += Vector3.right * shift;
                var travel = trainRoot.AddComponent<TrainTravel>();
                var templateTravel = template.GetComponent<TrainTravel>();
                // If the template has no TrainTravel, the fallbacks are a speed of -1.5 and a tile
                // length of 4.
                travel.Speed = templateTravel ? templateTravel.Speed : -1.5f;
                travel.TileLength = templateTravel ? templateTravel.TileLength : 4f;
                travel.CopyRailsFrom(templateTravel);
                travel.FitRails(train);
                trainRoot.AddComponent<TrainShield>();
                var templateShieldVisual = template.GetComponent<TrainShieldVisual>();
                if (templateShieldVisual)
                {
                    var shieldVisual = trainRoot.AddComponent<TrainShieldVisual>();
                    shieldVisual.Train = train;
                    shieldVisual.Settings = templateShieldVisual.Settings;
                }
                // occupants counts how many crew have already been seated in each slot. The nth
                // person in a slot is placed at x = -0.6 + (n % 4) × 0.4, so the four positions
                // are -0.6, -0.2, 0.2 and 0.6, and the fifth person reuses -0.6. The y position is
                // the wagon's Floor. If StartSlotId matches no planned car, the slotLookup indexer
                // throws and the build fails.
                var occupants = new Dictionary<string, int>();
                foreach (var person in plan.Crew)
                {
                    var crewObject = Instantiate(plannedPreset.CrewPrefab, trainRoot.transform);
                    crewObject.name = person.Name;
                    var config = crewObject.GetComponent<CrewConfiguration>();
                    if (!config) config = crewObject.AddComponent<CrewConfiguration>();
                    config.Settings = person.Role;
                    config.Race = person.Race;
                    var actor = crewObject.GetComponent<CrewAgent>();
                    if (!actor) actor = crewObject.AddComponent<CrewAgent>();
                    actor.PlayerControlled = false;
                    actor.DisplayName = person.Name;
                    actor.Health = actor.MaxHealth;
                    if (person.SkillLevels != null)
                        actor.Skills.ConfigureStartingLevels(person.SkillLevels, actor.SkillSettings);
                    occupants.TryGetValue(person.StartSlotId, out var index);
                    occupants[person.StartSlotId] = index + 1;
                    crewObject.transform.position = slotLookup[person.StartSlotId].transform
                        .TransformPoint(new Vector3(-0.6f + (index % 4) * 0.4f, slotLookup[person.StartSlotId].Floor, 0f));
                    var body = crewObject.GetComponent<BoxCollider2D>();
                    if (!body) body = crewObject.AddComponent<BoxCollider2D>();
                    body.offset = new Vector2(0.02f, 0.48f);
                    body.size = new Vector2(0.44f, 1.02f);
                }
                var commander = trainRoot.AddComponent<EnemyCommander>();
                commander.Settings = plannedPreset.Commander;
                commander.OwnTrain = train;
                commander.OpponentTrain = View.PlayerTrain;
                // Every object under the root, including inactive ones, takes the template's
                // layer.
                foreach (var child in trainRoot.GetComponentsInChildren<Transform>(true))
                    child.gameObject.layer = template.gameObject.layer;
                // The swap happens in this order: hide the template, point the view at the new
                // train, record the plan, then activate the root and refit the view.
                template.gameObject.SetActive(false);
                View.EnemyTrain = train;
                GeneratedTrain = train;
                Plan = plan;
                encounterName = plan.DisplayName;
                trainRoot.SetActive(true);
                View.Fit();
                Debug.Log("Enemy encounter: " + encounterName + "; seed=" + usedSeed +
                          "; wagons=" + plan.Cars.Count + "; crew=" + plan.Crew.Count, this);
                return true;
            }
            catch (Exception exception)
            {
                // The half-built root is deactivated before Destroy, so it stops running for the
                // rest of the frame.
                if (trainRoot)
                {
                    trainRoot.SetActive(false);
                    Destroy(trainRoot);
                }
                if (previousTrain)
                {
                    View.EnemyTrain = previousTrain;
                    previousTrain.gameObject.SetActive(wasActive);
                }
                // The plan state is cleared here; SpawnNext puts its saved copy back afterwards.
                GeneratedTrain = null;
                Plan = null;
                encounterName = null;
                Debug.LogError("Не удалось собрать противника: " + exception.Message, this);
                return false;
            }
        }
    }

    /// <summary>
    /// One candidate wagon. When the train is built, Kind sets the WorkWagon job, Prefab is
    /// instantiated and Weapon, if set, must install on the wagon's mount.
    /// </summary>
    [Serializable]
    public sealed class EnemyWagonChoice
    {
        public EnemyWagonKind Kind;
        public TrainCar Prefab;
        [Tooltip("Оружие для установки в оружейный вагон. Пусто — оставить оружие из префаба вагона.")]
        public CannonWeapon Weapon;
        [Min(0f)] public float Weight = 1f;
        [Range(1, 3)] public int MinLevel = 1;
        [Range(1, 3)] public int MaxLevel = 1;
    }

    /// <summary>
    /// Id becomes a key in the spawn lookup, so ids must be unique within a plan and must match the
    /// crew StartSlotId values.
    /// </summary>
    [Serializable]
    public sealed class EnemyWagonSlot
    {
        [Tooltip("Уникальное имя места. Экипаж привязывается к нему, даже если вагоны перемешиваются.")]
        public string Id;
        public bool KeepPosition;
        public EnemyWagonChoice Base = new EnemyWagonChoice();
        [Tooltip("При вариациях выбирается базовый вагон или одна из замен с учётом Weight.")]
        public List<EnemyWagonChoice> Alternatives = new List<EnemyWagonChoice>();
    }

    /// <summary>
    /// StartSlotId must name a wagon slot Id, or placing the crew member throws and the whole spawn
    /// is rolled back.
    /// </summary>
    [Serializable]
    public sealed class EnemyCrewSlot
    {
        public RaceSettings Race;
        public CrewSettings Role;
        public string StartSlotId;
        public string DisplayName = "Противник";
        [Min(0)] public int MinCount = 1;
        [Min(0)] public int MaxCount = 1;
        [Tooltip("Пустой список сохраняет базовую расу. Иначе раса выбирается из базовой и перечисленных с равной вероятностью.")]
        public List<RaceSettings> AlternativeRaces = new List<RaceSettings>();
    }

    /// <summary>
    /// During spawning, CrewPrefab is instantiated for each crew member, and Cannon goes to prefab
    /// weapons that have no override. Commander goes to the EnemyCommander, and DisplayName names
    /// the train root.
    /// </summary>
    [CreateAssetMenu(menuName = "Future Train/Enemy Preset", fileName = "EnemyPreset")]
    public sealed class EnemyPreset : ScriptableObject
    {
        public string DisplayName;
        [TextArea] public string Description;
        public CommanderSettings Commander;
        public CannonSettings Cannon;
        public GameObject CrewPrefab;
        [Range(1, 5)] public int Difficulty = 1;
        [Min(0f)] public float SelectionWeight = 1f;
        public bool ShuffleMovableWagons = true;
        public List<EnemyWagonSlot> Wagons = new List<EnemyWagonSlot>();
        public List<EnemyCrewSlot> Crew = new List<EnemyCrewSlot>();
    }
}
