using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>
    /// Builds the scenes that the code loads by path, as Unity would load them from their scene
    /// files: objects are made inactive, their fields set, then activated in load order.
    /// </summary>
    public static class GameScenes
    {
        public const string GameScene = "Assets/Game/Scenes/CrewControlTest.unity";

        public static void Register()
        {
            EngineLoop.RegisterScene(MainMenu.ScenePath, BuildMainMenu);
            EngineLoop.RegisterScene(GameScene, BuildGame);
        }

        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        static void BuildMainMenu() => new GameObject("Main Menu").AddComponent<MainMenu>();

        /// <summary>The HUD's view, shipped inside this assembly.</summary>
        static VisualTreeAsset HudView()
        {
            using var stream = typeof(GameScenes).Assembly.GetManifestResourceStream("GameHUD.uxml");
            using var reader = new StreamReader(stream);
            var asset = VisualTreeAsset.FromText(reader.ReadToEnd());
            asset.name = "GameHUD";
            return asset;
        }

        static void BuildGame()
        {
            var assets = GameAssets.Create();
            var time = Inactive("[GameTime]");
            time.AddComponent<GameTimeControls>();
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
            var ordersObject = Inactive("[Orders]");
            var orders = ordersObject.AddComponent<CrewOrderInput>();
            var hud = Inactive("[HUD]");
            hud.AddComponent<UIDocument>().visualTreeAsset = HudView();
            hud.AddComponent<GameHUD>();

            var playerTrain = Inactive("[PlayerTrain]");
            playerTrain.layer = 8;
            var layout = playerTrain.AddComponent<TrainLayout>();
            playerTrain.AddComponent<TrainShield>();
            foreach (var name in new[] { "medical", "sleeper", "cannon", "locomotive" })
            {
                var car = Object.Instantiate(assets.Wagons[name], playerTrain.transform);
                car.name = name;
                car.gameObject.layer = playerTrain.layer;
                layout.Cars.Add(car);
            }
            layout.Arrange();
            layout.Cars[2].GetComponent<WeaponMount>().InstallWeapon(assets.BasicWeapon);
            var sleeper = layout.Cars[1].GetComponent<WorkWagon>();
            foreach (var (name, x) in new[] { ("Уголёк", -.5f), ("Жар", .5f) })
            {
                var crew = Object.Instantiate(assets.CrewPrefab, playerTrain.transform);
                crew.name = name;
                crew.layer = playerTrain.layer;
                crew.GetComponent<CrewAgent>().DisplayName = name;
                crew.transform.position = sleeper.transform.position + new Vector3(x, sleeper.Floor, 0f);
            }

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
            orders.View = playerCamera;
            orders.Wagons = layout.Cars.Select(car => car.GetComponent<WorkWagon>()).ToArray();

            foreach (var go in new[] { time, runObject, playerCameraObject, enemyCameraObject, playerTrain, enemyTrain, encounterObject, ordersObject, hud })
                go.SetActive(true);
        }
    }
}
