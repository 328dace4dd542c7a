using System.Linq;
using UnityEngine;

namespace FutureTrain
{
    /// <summary>
    /// The two demo scenes, built from the game's assets: the firefighting demo and the repair
    /// animation preview. GameHUD shows its demo panel in either.
    /// </summary>
    public static partial class GameScenes
    {
        public const string FireDemoScene = "Assets/Game/Scenes/FirefightingDemo.unity";
        public const string RepairPreviewScene = "Assets/Game/Scenes/RepairAnimationPreview.unity";

        /// <summary>An orthographic camera with the scene's listener.</summary>
        static Camera SceneCamera()
        {
            var camera = Inactive("[Camera]").AddComponent<Camera>();
            camera.gameObject.AddComponent<AudioListener>();
            camera.orthographic = true;
            return camera;
        }

        /// <summary>Frames the box with a margin.</summary>
        static void Frame(Camera camera, Bounds bounds, float padding)
        {
            camera.orthographicSize = Mathf.Max(bounds.size.x * .5f / camera.aspect, bounds.size.y * .5f) + padding;
            camera.transform.position = new Vector3(bounds.center.x, bounds.center.y, -10f);
        }

        /// <summary>
        /// A sleeper car set burning, the medical car beside it as the safe wagon, and four crew
        /// inside the burning car.
        /// </summary>
        static void BuildFireDemo()
        {
            var assets = GameAssets.Create();
            var time = TimeControls();
            var train = Train(assets, "[Train]", 8, "sleeper", "medical");
            var burning = train.Cars[0].GetComponent<WorkWagon>();
            var crew = new[] { ("Уголёк", -.8f), ("Жар", -.25f), ("Пепел", .3f), ("Дым", .85f) }
                .Select(c => Crew(assets, train, c.Item1, burning, c.Item2)).ToArray();
            var camera = SceneCamera();
            var demo = Inactive("[Demo]").AddComponent<FirefightingDemo>();
            demo.BurningCar = train.Cars[0];
            demo.SafeWagon = train.Cars[1].GetComponent<WorkWagon>();
            demo.Crew = crew;
            var orders = Orders(camera, train.Cars.Select(car => car.GetComponent<WorkWagon>()).ToArray());
            var hud = Hud();
            foreach (var go in new[] { time, camera.gameObject, train.gameObject, demo.gameObject, orders.gameObject, hud })
                go.SetActive(true);
            // The split view's measure of the cars, which counts only active ones.
            Frame(camera, TrainSplitView.BoundsOf(train), 1f);
        }

        /// <summary>A crew sprite with its animator driver and no agent, so nothing but the preview moves it.</summary>
        static CrewVisual Visual(GameAssets assets, string name, float x)
        {
            var go = Inactive(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<Animator>().runtimeAnimatorController = assets.CrewPrefab.GetComponent<Animator>().runtimeAnimatorController;
            go.AddComponent<CrewConfiguration>().Settings = assets.CrewPrefab.GetComponent<CrewConfiguration>().Settings;
            return go.AddComponent<CrewVisual>();
        }

        /// <summary>Two crew sprites side by side, repairing.</summary>
        static void BuildRepairPreview()
        {
            var assets = GameAssets.Create();
            var time = TimeControls();
            var crew = new[] { Visual(assets, "Механик", -.6f), Visual(assets, "Налётчик", .6f) };
            var camera = SceneCamera();
            Frame(camera, new Bounds(new Vector3(0f, .5f, 0f), new Vector3(2f, 1.2f, 0f)), .5f);
            var preview = Inactive("[Preview]").AddComponent<RepairAnimationPreview>();
            preview.Crew = crew;
            var orders = Orders(camera, new WorkWagon[0]);
            // No train to order about: the orders hint and crew dock stay hidden.
            orders.HideHUD = true;
            var hud = Hud();
            foreach (var go in crew.Select(c => c.gameObject).Concat(new[] { time, camera.gameObject, preview.gameObject, orders.gameObject, hud }))
                go.SetActive(true);
        }
    }
}
