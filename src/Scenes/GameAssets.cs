/*
 * Builds a fresh set of settings assets and prefabs on each call to Create and hands them back
 * through the public fields. Settings come from ScriptableObject.CreateInstance under a given
 * name. Prefabs are made through EngineLoop.NewPrefab with their components and child transforms
 * attached. Wagon prefabs go into Wagons, where GameScenes.Train looks them up. The weapons, crew
 * prefab, enemy preset, shops and route events are all wired into the one RunSettings stored in
 * Run. Each scene builder that needs these objects calls Create itself, so separate loads don't
 * share them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    /// <summary>
    /// The settings assets and prefabs that the game scene references, made in code as the asset
    /// files would hold them. Prefabs live outside any scene and never run. Art stays null, except
    /// the crew controller that hiring requires, which is a blank placeholder.
    /// </summary>
    public sealed class GameAssets
    {
        /// <summary>
        /// Reaches the shops, hiring rules, elite rewards, stage list and route map that Create
        /// builds; nothing else in the assets is left out of it except the two race fields and the
        /// wagon dictionary.
        /// </summary>
        public RunSettings Run;
        public CannonWeapon BasicWeapon, HeavyWeapon;
        public GameObject CrewPrefab;
        /// <summary>
        /// Human keeps every CreateInstance default; Synthetic gets only a display name.
        /// </summary>
        public RaceSettings Human, Synthetic;
        /// <summary>
        /// Keyed by each wagon prefab's name. GameScenes.Train looks prefabs up by the names it is
        /// passed, such as sleeper, so an unknown name throws KeyNotFoundException there.
        /// </summary>
        public readonly Dictionary<string, TrainCar> Wagons = new Dictionary<string, TrainCar>();

        /// <summary>
        /// The name matters later: a wagon prefab takes its settings' name, and Wagons is keyed by
        /// it.
        /// </summary>
        static T Asset<T>(string name) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the child in the parent's space, so
        /// localPosition is measured from the parent's origin.
        /// </summary>
        static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        /// <summary>
        /// For level i from 0 to 2 the loop sets health times 1, 1.5 or 2, and healing 10, 15 or 20
        /// per second. Capacity is seats*(i+2)/2 in integer division: 4 seats give 4, 6 and 8, 3
        /// seats give 3, 4 and 6, and 0 seats stay 0 at every level.
        /// </summary>
        static WagonSettings WagonType(string name, string displayName, float health, int seats, FireSettings fire)
        {
            var settings = Asset<WagonSettings>(name);
            settings.DisplayName = displayName;
            settings.Fire = fire;
            var levels = new[] { settings.Level1, settings.Level2, settings.Level3 };
            for (int i = 0; i < 3; i++)
            {
                levels[i].MaxHealth = health * (1f + .5f * i);
                levels[i].CrewHealingPerSecond = 10f * (1f + .5f * i);
                levels[i].CrewCapacity = seats * (i + 2) / 2;
            }
            return settings;
        }

        /// <summary>
        /// Couplers sit 2 units either side of the root. The box collider, centred 1.1 up with size
        /// 3.8 by 2.2, spans x from -1.9 to 1.9 and y from 0 to 2.2, so it starts at the root's
        /// height and stays inside the couplers. Its centre is the point the host's left and right
        /// commands press.
        /// </summary>
        static TrainCar Wagon(WagonSettings settings, WagonJob job)
        {
            var root = EngineLoop.NewPrefab(settings.name);
            var car = root.AddComponent<TrainCar>();
            car.Settings = settings;
            car.LeftCoupler = Child(root.transform, "LeftCoupler", new Vector3(-2f, 0f, 0f));
            car.RightCoupler = Child(root.transform, "RightCoupler", new Vector3(2f, 0f, 0f));
            root.AddComponent<WorkWagon>().Job = job;
            var collider = root.AddComponent<BoxCollider2D>();
            collider.offset = new Vector2(0f, 1.1f);
            collider.size = new Vector2(3.8f, 2.2f);
            root.AddComponent<WagonFire>();
            return car;
        }

        /// <summary>
        /// The animator is added on the root and handed to CannonVisual directly. The muzzle sits
        /// at (.6, .5), turned 45 degrees about z.
        /// </summary>
        static CannonWeapon Weapon(string name, CannonSettings settings)
        {
            var root = EngineLoop.NewPrefab(name);
            var weapon = root.AddComponent<CannonWeapon>();
            var visual = root.AddComponent<CannonVisual>();
            visual.WeaponAnimator = root.AddComponent<Animator>();
            visual.Muzzle = Child(root.transform, "Muzzle", new Vector3(.6f, .5f, 0f));
            visual.Muzzle.localRotation = Quaternion.Euler(0f, 0f, 45f);
            weapon.Settings = settings;
            weapon.Visual = visual;
            return weapon;
        }

        public static GameAssets Create()
        {
            var assets = new GameAssets();
            // One fire asset serves all five wagon types, and one shield asset serves the shield
            // car.
            var fire = Asset<FireSettings>("fire");
            var shield = Asset<ShieldSettings>("shield");
            assets.Human = Asset<RaceSettings>("human");
            assets.Synthetic = Asset<RaceSettings>("synthetic");
            assets.Synthetic.DisplayName = "Синтетик";
            var crewSettings = Asset<CrewSettings>("crew");
            crewSettings.DefaultRace = assets.Human;

            // The basic cannon keeps all CreateInstance defaults; only the heavy one gets a
            // display name, damage 40 and a 4.5 second reload.
            var basic = Asset<CannonSettings>("basic cannon");
            var heavy = Asset<CannonSettings>("heavy cannon");
            heavy.DisplayName = "Тяжёлая пушка";
            heavy.Damage = 40f;
            heavy.ReloadSeconds = 4.5f;
            assets.BasicWeapon = Weapon("Базовая пушка", basic);
            assets.HeavyWeapon = Weapon("Тяжёлая пушка", heavy);

            var locomotive = Wagon(WagonType("locomotive", "Локомотив", 150f, 0, fire), WagonJob.Rest);
            var sleeper = Wagon(WagonType("sleeper", "Спальный вагон", 100f, 4, fire), WagonJob.Rest);
            var medical = Wagon(WagonType("medical", "Лечебный вагон", 100f, 0, fire), WagonJob.Medical);
            var cannon = Wagon(WagonType("cannon", "Оружейный вагон", 120f, 0, fire), WagonJob.Cannon);
            // The socket is at y 2.2, the top edge of the wagon's collider.
            cannon.gameObject.AddComponent<WeaponMount>().Socket = Child(cannon.transform, "Socket", new Vector3(0f, 2.2f, 0f));
            var shieldCar = Wagon(WagonType("shield", "Вагон-щит", 100f, 0, fire), WagonJob.Rest);
            shieldCar.gameObject.AddComponent<ShieldGenerator>().Settings = shield;
            // A later prefab with a repeated name would replace the earlier entry.
            foreach (var car in new[] { locomotive, sleeper, medical, cannon, shieldCar }) assets.Wagons[car.name] = car;

            var crew = EngineLoop.NewPrefab("Экипаж");
            crew.AddComponent<SpriteRenderer>();
            crew.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "crew (placeholder)" };
            crew.AddComponent<CrewVisual>();
            crew.AddComponent<CrewConfiguration>().Settings = crewSettings;
            crew.AddComponent<CrewAgent>();
            // The box spans about -.03 to .99 in y, so a crew member's pressable centre is about
            // half a unit above the root.
            var crewCollider = crew.AddComponent<BoxCollider2D>();
            crewCollider.offset = new Vector2(.02f, .48f);
            crewCollider.size = new Vector2(.44f, 1.02f);
            assets.CrewPrefab = crew;

            var raiders = Asset<EnemyPreset>("raiders");
            raiders.DisplayName = "Налётчики";
            raiders.Commander = Asset<CommanderSettings>("commander");
            raiders.Cannon = basic;
            raiders.CrewPrefab = crew;
            // KeepPosition is true only for the locomotive kind. A slot carries a weapon only when
            // one is passed, and here only the gun slot gets one.
            EnemyWagonSlot Slot(string id, EnemyWagonKind kind, TrainCar prefab, CannonWeapon weapon = null) =>
                new EnemyWagonSlot { Id = id, KeepPosition = kind == EnemyWagonKind.Locomotive, Base = new EnemyWagonChoice { Kind = kind, Prefab = prefab, Weapon = weapon } };
            raiders.Wagons.Add(Slot("gun", EnemyWagonKind.Cannon, cannon, assets.BasicWeapon));
            raiders.Wagons.Add(Slot("med", EnemyWagonKind.Medical, medical));
            raiders.Wagons.Add(Slot("shield", EnemyWagonKind.Shield, shieldCar));
            raiders.Wagons.Add(Slot("engine", EnemyWagonKind.Locomotive, locomotive));
            // StartSlotId matches the gun slot's Id, and MinCount 1 with MaxCount 2 bounds how
            // many of these raiders the slot describes.
            raiders.Crew.Add(new EnemyCrewSlot { Race = assets.Human, Role = crewSettings, StartSlotId = "gun", DisplayName = "Налётчик", MinCount = 1, MaxCount = 2 });

            // There is a single stage, and its regular and elite offers both point to the same
            // raiders preset, which is also the route map's boss.
            var stage = Asset<RunStageSettings>("stage 1");
            stage.RegularEnemies.Add(new StageEnemyOffer { Preset = raiders });
            stage.EliteEnemies.Add(new StageEnemyOffer { Preset = raiders });
            var progression = Asset<RunProgressionSettings>("progression");
            progression.Stages.Add(stage);

            var weaponShop = Asset<WeaponShopCatalog>("weapon shop");
            weaponShop.Offers.Add(new WeaponShopOffer { Weapon = assets.BasicWeapon, Price = 100, Description = "Надёжная пушка." });
            weaponShop.Offers.Add(new WeaponShopOffer { Weapon = assets.HeavyWeapon, Price = 160, Description = "Медленная, но сильная." });
            var wagonShop = Asset<WagonShopCatalog>("wagon shop");
            wagonShop.Offers.Add(new WagonShopOffer { Prefab = sleeper, Price = 150, Job = WagonJob.Rest, Description = "Места для экипажа." });
            wagonShop.Offers.Add(new WagonShopOffer { Prefab = medical, Price = 150, Job = WagonJob.Medical, Description = "Лечит экипаж." });
            wagonShop.Offers.Add(new WagonShopOffer { Prefab = cannon, Price = 180, Job = WagonJob.Cannon, Description = "Место для пушки." });
            wagonShop.Offers.Add(new WagonShopOffer { Prefab = shieldCar, Price = 200, Job = WagonJob.Rest, Description = "Щит над составом." });
            var hiring = Asset<CrewHiringSettings>("hiring");
            hiring.PlayerPrefab = crew;
            hiring.Role = crewSettings;
            // Human recruits cost 80 from three names; synthetic ones cost 110 from two.
            hiring.Races.Add(new CrewHiringRace { Race = assets.Human, BasePrice = 80, Names = new List<string> { "Искра", "Тигель", "Сажа" } });
            hiring.Races.Add(new CrewHiringRace { Race = assets.Synthetic, BasePrice = 110, Names = new List<string> { "Модуль-7", "Реле" } });
            var elite = Asset<EliteRewardSettings>("elite rewards");
            elite.Weapons.Add(new EliteRewardWeapon { Prefab = assets.HeavyWeapon });

            var map = Asset<RouteMapSettings>("route map");
            map.Boss = raiders;
            var events = new List<RouteEventSettings>();
            // Every event gets the same three catalogs and Synthetic as its preferred race. The
            // asset is named after the kind, so calling this twice for one kind would give two
            // assets with one name.
            void Event(RouteEventKind kind, string title)
            {
                var e = Asset<RouteEventSettings>(kind.ToString());
                e.Kind = kind;
                e.Title = title;
                e.Weapons = weaponShop;
                e.Recruits = hiring;
                e.Wagons = wagonShop;
                e.PreferredRace = assets.Synthetic;
                events.Add(e);
            }
            Event(RouteEventKind.AbandonedTrain, "Брошенный состав");
            Event(RouteEventKind.DistressSignal, "Сигнал бедствия");
            Event(RouteEventKind.Ambush, "Засада");
            Event(RouteEventKind.Smugglers, "Контрабандисты");
            Event(RouteEventKind.WeaponBuyer, "Скупщик оружия");
            Event(RouteEventKind.DetachedWagon, "Отцепленный вагон");
            Event(RouteEventKind.WanderingSpecialist, "Странствующий специалист");
            Event(RouteEventKind.TrainingSimulator, "Тренажёр");
            Event(RouteEventKind.SyntheticArchive, "Архив синтетиков");
            Event(RouteEventKind.RadioTower, "Радиовышка");
            Event(RouteEventKind.SupplyDepot, "Склад снабжения");
            Event(RouteEventKind.Deserter, "Дезертир");
            Event(RouteEventKind.ArmorPlates, "Бронелисты");
            // Events keeps the order of the calls above.
            map.Events = events.ToArray();

            // Assortment is a fresh asset left at its defaults; every other field points at
            // objects built above.
            var run = Asset<RunSettings>("run");
            run.WeaponShop = weaponShop;
            run.WagonShop = wagonShop;
            run.CrewHiring = hiring;
            run.Assortment = Asset<ShopAssortmentSettings>("assortment");
            run.EliteRewards = elite;
            run.Progression = progression;
            run.RouteMap = map;
            assets.Run = run;
            return assets;
        }
    }
}
