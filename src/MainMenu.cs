/*
 * Builds the title screen at runtime: its own camera, a UI Toolkit panel with two run buttons and
 * a quit button, and plates drawn in code behind each button. Choosing a run stores the mode in
 * static fields and starts an asynchronous load of the game scene. That scene is expected to call
 * ConsumeLaunch once to read the choice. NavigationMusic is a looping player kept across scene
 * loads, which pauses and resumes from the run phase or the active scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace FutureTrain
{
    public sealed class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Public so NavigationMusic can compare it with the active scene's path.
        /// </summary>
        public const string ScenePath = "Assets/Game/Scenes/MainMenu.unity";
        const string GameScene = "Assets/Game/Scenes/CrewControlTest.unity";
        [SerializeField] PanelSettings panelSettings;
        [SerializeField] StyleSheet styleSheet;
        /// <summary>
        /// Static so it outlives the menu when the scene is replaced. Launch sets it and
        /// ConsumeLaunch clears it, and while it is set Launch does nothing.
        /// </summary>
        static bool openingRun;
        static bool quickRun;

        /// <summary>
        /// Returns true at most once per Launch, and only for the game scene, so a later reload of
        /// that scene does not count as a new launch. quick is filled in even when the result is
        /// false.
        /// </summary>
        internal static bool ConsumeLaunch(Scene scene, out bool quick)
        {
            quick = quickRun;
            if (!openingRun || scene.path != GameScene) return false;
            openingRun = false;
            return true;
        }

        void Start()
        {
            Camera camera = new GameObject("Menu Camera").AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.036f, 0.066f, 0.085f);
            camera.gameObject.AddComponent<AudioListener>();
            // The first call creates the player, and later visits to the menu reuse it.
            NavigationMusic.EnsurePlaying();

            UIDocument document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            VisualElement root = document.rootVisualElement;
            root.styleSheets.Add(styleSheet);
            VisualElement screen = new VisualElement();
            screen.AddToClassList("menu-screen");
            root.Add(screen);
            VisualElement panel = new VisualElement();
            panel.AddToClassList("menu-panel");
            screen.Add(panel);
            Label title = new Label("Железный путь");
            title.AddToClassList("menu-title");
            panel.Add(title);
            // The optional hint adds a note under the button, and the quit button has none.
            MenuButton("Быстрый забег", "quick-run", () => Launch(true), "Настоятельно рекомендую для знакомства с игрой");
            MenuButton("Обычный забег", "normal-run", () => Launch(false), "Если игра понравилась, попробуйте этот режим");
            MenuButton("Выход", "quit", Quit);
            Label music = new Label("Dark Times и Volatile Reaction\nKevin MacLeod · CC BY 4.0");
            music.AddToClassList("menu-music-credit");
            screen.Add(music);

            // Each call has its own hovered and focused flags captured by its closures, so one
            // button's highlight never affects another.
            void MenuButton(string text, string name, System.Action action, string hint = null)
            {
                Button button = new Button(action) { name = name, tooltip = text };
                button.AddToClassList("menu-button");
                // Plate and label ignore picking, so pointer input reaches the button itself.
                VisualElement plate = new VisualElement { pickingMode = PickingMode.Ignore };
                plate.AddToClassList("menu-plate");
                bool hovered = false;
                bool focused = false;
                // The handlers below call MarkDirtyRepaint to redraw the plate. It is highlighted
                // while under the pointer or holding focus.
                plate.generateVisualContent += context =>
                    DrawPlate(context, plate.contentRect.size, hovered || focused);
                button.RegisterCallback<PointerEnterEvent>(_ =>
                {
                    hovered = true;
                    plate.MarkDirtyRepaint();
                });
                button.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    hovered = false;
                    plate.MarkDirtyRepaint();
                });
                button.RegisterCallback<FocusEvent>(_ =>
                {
                    focused = true;
                    plate.MarkDirtyRepaint();
                });
                button.RegisterCallback<BlurEvent>(_ =>
                {
                    focused = false;
                    plate.MarkDirtyRepaint();
                });
                button.Add(plate);
                Label label = new Label(text) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("menu-button-label");
                button.Add(label);
                panel.Add(button);
                if (hint != null)
                {
                    Label note = new Label(hint) { pickingMode = PickingMode.Ignore };
                    note.AddToClassList("menu-mode-hint");
                    panel.Add(note);
                }
            }
        }

        static void DrawPlate(MeshGenerationContext context, Vector2 size, bool highlighted)
        {
            // Below this size the 10-unit corner cuts and the rivets cannot fit. This also covers
            // the time before layout has given the plate a size.
            if (size.x < 60 || size.y < 24) return;
            Painter2D p = context.painter2D;
            // Cuts each corner 10 units on both axes, giving eight sides, then fills and strokes
            // the shape.
            void Outline(float inset, Color fill, Color edge, float width)
            {
                // Inset 1 on a 200 by 40 plate gives corners from 1,1 to 199,39.
                float left = inset, top = inset, right = size.x - inset, bottom = size.y - inset;
                p.BeginPath();
                p.MoveTo(new Vector2(left + 10f, top));
                p.LineTo(new Vector2(right - 10f, top));
                p.LineTo(new Vector2(right, top + 10f));
                p.LineTo(new Vector2(right, bottom - 10f));
                p.LineTo(new Vector2(right - 10f, bottom));
                p.LineTo(new Vector2(left + 10f, bottom));
                p.LineTo(new Vector2(left, bottom - 10f));
                p.LineTo(new Vector2(left, top + 10f));
                p.ClosePath();
                p.fillColor = fill;
                p.Fill();
                p.strokeColor = edge;
                p.lineWidth = width;
                p.Stroke();
            }
            void Rivet(float x)
            {
                p.BeginPath();
                p.Arc(new Vector2(x, size.y * 0.5f), 4f, Angle.Degrees(0), Angle.Degrees(360));
                p.ClosePath();
                p.fillColor = new Color32(103, 123, 134, 255);
                p.Fill();
                p.strokeColor = new Color32(18, 26, 32, 255);
                p.lineWidth = 1f;
                p.Stroke();
            }

            // Only the outer rim's stroke reacts to highlight, and the inner outline at inset 5
            // stays fixed.
            Outline(1f, new Color32(32, 48, 58, 255),
                highlighted ? new Color32(244, 183, 101, 255) : new Color32(105, 130, 140, 255), 2f);
            Outline(5f, new Color32(39, 56, 65, 255), new Color32(70, 89, 99, 255), 1f);
            // Rivets of radius 4 sit 19 units in from each side at half height, so a 200 by 40
            // plate gets them at 19,20 and 181,20.
            Rivet(19f);
            Rivet(size.x - 19f);
        }

        void Launch(bool quick)
        {
            // Repeat clicks during a pending load are ignored, so only one load starts.
            if (openingRun) return;
            openingRun = true;
            quickRun = quick;
            SceneManager.LoadSceneAsync(GameScene);
        }

        static void Quit() => Application.Quit();
    }

    internal sealed class NavigationMusic : MonoBehaviour
    {
        static NavigationMusic instance;
        AudioSource source;
        bool hasStarted;

        /// <summary>
        /// Does nothing if a player already exists or the clip is absent. playOnAwake is off, so
        /// LateUpdate alone decides when sound starts.
        /// </summary>
        internal static void EnsurePlaying()
        {
            if (instance) return;
            AudioClip clip = Resources.Load<AudioClip>("BattleAudio/NavigationMusic");
            if (!clip) return;
            GameObject go = new GameObject("Navigation Music");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NavigationMusic>();
            instance.source = go.AddComponent<AudioSource>();
            instance.source.playOnAwake = false;
            instance.source.loop = true;
            instance.source.volume = 0.24f;
            instance.source.clip = clip;
        }

        /// <summary>
        /// With an active RogueRun, music plays in every phase except Battle. Otherwise it plays
        /// only in the main menu scene. Pause and UnPause keep the position, and Play is used only
        /// the first time.
        /// </summary>
        void LateUpdate()
        {
            RogueRun run = RogueRun.Instance;
            bool shouldPlay = run && run.isActiveAndEnabled
                ? run.Phase != RunPhase.Battle
                : SceneManager.GetActiveScene().path == MainMenu.ScenePath;
            if (shouldPlay == source.isPlaying) return;
            if (!shouldPlay) source.Pause();
            else if (hasStarted) source.UnPause();
            else { source.Play(); hasStarted = true; }
        }
    }
}
