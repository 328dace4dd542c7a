/*
 * Registers scene builders under their paths and holds the helpers those builders share. A builder
 * makes each object inactive, adds components and wires their fields to each other and to a fresh
 * GameAssets. Only then does it activate the objects, in a fixed list order, so components wake
 * into a fully wired scene. Train and Crew depend on this order: cars are arranged before crew are
 * placed on them.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>
    /// Builds the scenes that the code loads by path, as Unity would load them from their scene
    /// files: objects are made inactive, their fields set, then activated in load order. The demo
    /// scenes are in DemoScenes.cs.
    /// </summary>
    public static partial class GameScenes
    {
        public const string GameScene = "Assets/Game/Scenes/CrewControlTest.unity";

        /// <summary>
        /// Must run before EngineLoop.LoadScene, as Player.Start does; these path strings are the
        /// keys LoadScene is given.
        /// </summary>
        public static void Register()
        {
            EngineLoop.RegisterScene(MainMenu.ScenePath, BuildMainMenu);
            EngineLoop.RegisterScene(GameScene, BuildGame);
            EngineLoop.RegisterScene(FireDemoScene, BuildFireDemo);
            EngineLoop.RegisterScene(RepairPreviewScene, BuildRepairPreview);
        }

        /// <summary>
        /// Components added to an inactive object wait for SetActive(true) to wake, as in Unity, so
        /// fields set in between are in place when they do.
        /// </summary>
        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Made active at once, since the menu needs no fields set.
        /// </summary>
        static void BuildMainMenu() => new GameObject("Main Menu").AddComponent<MainMenu>();

        /// <summary>The HUD's view, shipped inside this assembly.</summary>
        static VisualTreeAsset HudView()
        {
            // A missing resource gives a null stream, and StreamReader then throws
            // ArgumentNullException, so the scene fails to build.
            using var stream = typeof(GameScenes).Assembly.GetManifestResourceStream("GameHUD.uxml");
            using var reader = new StreamReader(stream);
            var asset = VisualTreeAsset.FromText(reader.ReadToEnd());
            asset.name = "GameHUD";
            return asset;
        }

        static GameObject TimeControls()
        {
            var time = Inactive("[GameTime]");
            time.AddComponent<GameTimeControls>();
            return time;
        }

        static GameObject Hud()
        {
            var hud = Inactive("[HUD]");
            // The document gets its tree before GameHUD is added, and both wake only when the
            // builder activates the object.
            hud.AddComponent<UIDocument>().visualTreeAsset = HudView();
            hud.AddComponent<GameHUD>();
            return hud;
        }

        static CrewOrderInput Orders(Camera view, WorkWagon[] wagons)
        {
            var orders = Inactive("[Orders]").AddComponent<CrewOrderInput>();
            orders.View = view;
            orders.Wagons = wagons;
            return orders;
        }

        /// <summary>An inactive train of the named wagon prefabs, coupled in that order.</summary>
        static TrainLayout Train(GameAssets assets, string name, int layer, params string[] wagons)
        {
            var train = Inactive(name);
            train.layer = layer;
            var layout = train.AddComponent<TrainLayout>();
            foreach (var wagon in wagons)
            {
                // Cloning under the inactive train keeps the cars from waking. Only each car's
                // root gets the train's layer, not its children.
                var car = Object.Instantiate(assets.Wagons[wagon], train.transform);
                car.name = wagon;
                car.gameObject.layer = layer;
                layout.Cars.Add(car);
            }
            // Called once every car is listed, so the layout covers the whole train before Crew
            // reads wagon positions.
            layout.Arrange();
            return layout;
        }

        /// <summary>A crew member from the crew prefab, standing on the wagon's floor at x from its centre.</summary>
        static CrewAgent Crew(GameAssets assets, TrainLayout train, string name, WorkWagon wagon, float x)
        {
            var crew = Object.Instantiate(assets.CrewPrefab, train.transform);
            crew.name = name;
            crew.layer = train.gameObject.layer;
            var agent = crew.GetComponent<CrewAgent>();
            agent.DisplayName = name;
            // This is a world position taken from the wagon's, so the crew member lands on the
            // floor only because Arrange has already placed the wagon.
            crew.transform.position = wagon.transform.position + new Vector3(x, wagon.Floor, 0f);
            return agent;
        }

        static void BuildGame()
        {
            var assets = GameAssets.Create();
            var time = TimeControls();
            var runObject = Inactive("[Run]");
            var run = runObject.AddComponent<RogueRun>();
            var playerCameraObject = Inactive("[PlayerCamera]");
            var playerCamera = playerCameraObject.AddComponent<Camera>();
            var view = playerCameraObject.AddComponent<TrainSplitView>();
            playerCameraObject.AddComponent<AudioListener>();
            var enemyCameraObject = Inactive("[EnemyCamera]");
            var enemyCamera = enemyCameraObject.AddComponent<Camera>();
            var encounterObject = Inactive("[Encounter]");
            var encounter = encounterObject.AddComponent<EnemyEncounterSpawner>();
            var hud = Hud();

            // The order matters below: index 1 is the sleeper, and index 2 is the cannon wagon,
            // the only type with a WeaponMount.
            var layout = Train(assets, "[PlayerTrain]", 8, "medical", "sleeper", "cannon", "locomotive");
            var playerTrain = layout.gameObject;
            playerTrain.AddComponent<TrainShield>();
            layout.Cars[2].GetComponent<WeaponMount>().InstallWeapon(assets.BasicWeapon);
            var sleeper = layout.Cars[1].GetComponent<WorkWagon>();
            foreach (var (name, x) in new[] { ("Уголёк", -.5f), ("Жар", .5f) })
                Crew(assets, layout, name, sleeper, x);
            var orders = Orders(playerCamera, layout.Cars.Select(car => car.GetComponent<WorkWagon>()).ToArray());

            // It sits on layer 9, 20 units above the origin, and starts with no cars, unlike the
            // player train on layer 8.
            var enemyTrain = Inactive("[EnemyTrainTemplate]");
            enemyTrain.layer = 9;
            enemyTrain.transform.position = new Vector3(0f, 20f, 0f);
            var enemyLayout = enemyTrain.AddComponent<TrainLayout>();

            run.Settings = assets.Run;
            run.View = view;
            run.Encounter = encounter;
            view.PlayerCamera = playerCamera;
            view.EnemyCamera = enemyCamera;
            view.PlayerTrain = layout;
            view.EnemyTrain = enemyLayout;
            encounter.View = view;

            // Activation follows the list order, with the time controls first and the HUD last.
            foreach (var go in new[] { time, runObject, playerCameraObject, enemyCameraObject, playerTrain, enemyTrain, encounterObject, orders.gameObject, hud })
                go.SetActive(true);
        }
    }
}
