/*
 * Builds and runs the in-game UI Toolkit HUD that sits over the split train view. OnEnable finds
 * the scene components, builds world-space markers (crew badge, shot result, reticle, hit chance,
 * destination path, tutorial shade and arrow) and wires the buttons. LateUpdate then reads the
 * trains, crew orders, run state and time controls each frame to move and refresh those markers,
 * along with per-car health badges and medical job labels. Those badges live in dictionaries that
 * are pruned every frame against sets of cars and wagons seen that frame. The static Instance
 * gives other code the live HUD for pointer blocking, shot results and the pause menu, and
 * OnDisable undoes everything OnEnable set up.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>
    /// DefaultExecutionOrder(500) runs this component's LateUpdate after default-order scripts, so
    /// the trains, crew and cameras it reads have already moved this frame.
    /// </summary>
    [RequireComponent(typeof(UIDocument)), DefaultExecutionOrder(500)]
    public sealed class GameHUD : MonoBehaviour
    {
        UIDocument document;
        TrainSplitView view;
        CrewOrderInput orders;
        EnemyEncounterSpawner encounter;
        FirefightingDemo fireDemo;
        RepairAnimationPreview repairDemo;
        /// <summary>
        /// Set by the first HUD to enable; any later HUD disables itself while this one is live. It
        /// is cleared in OnDisable only if it still points at this HUD.
        /// </summary>
        public static GameHUD Instance { get; private set; }
        /// <summary>
        /// Null before OnEnable and after OnDisable; LateUpdate and the static helpers check it
        /// before doing any work.
        /// </summary>
        public VisualElement Root { get; private set; }
        VisualElement world, timePanel;
        /// <summary>
        /// The four rectangles around the tutorial opening, laid out by LayoutTutorialShade as top,
        /// bottom, left and right bands in that index order.
        /// </summary>
        readonly VisualElement[] tutorialShadeBands = new VisualElement[4];
        CrewRosterView roster;
        RunShopView runShop;
        RouteMapView routeMap;
        RouteEventView routeEvent;
        EliteRewardView eliteReward;
        Label crewBadgeName, targetBadge, destinationBadge;
        VisualElement crewBadge, crewBadgeHealth;
        Label shotResult;
        /// <summary>
        /// The element that currently carries the tutorial-highlight class; only HighlightTutorial
        /// changes it, so the class sits on at most one element.
        /// </summary>
        VisualElement tutorialArrow, tutorialShade, tutorialFocus, tutorialHighlight;
        RogueRun tutorialRun;
        /// <summary>
        /// tutorialStep moves from 0 up to 4, and 5 means finished or skipped. tutorialCoal is the
        /// coal count recorded when step 3 begins, used to detect the first coal spent.
        /// </summary>
        int tutorialStep, tutorialCoal;
        Camera shotCamera;
        Vector3 shotPosition;
        /// <summary>
        /// Expiry time of the shot result in unscaled seconds, so the fade still runs while the
        /// game is paused.
        /// </summary>
        float shotResultUntil;
        VisualElement reticle, weaponBar, destinationPath;
        ScrollView weaponButtons;
        /// <summary>
        /// Endpoints of the dashed destination line in world-labels layer coordinates, read by
        /// DrawDestinationPath on repaint.
        /// </summary>
        Vector2 pathStart, pathEnd;
        /// <summary>
        /// Parallel to weaponCards: the gun at index i belongs to the card at index i, whose button
        /// is named weapon-button-i.
        /// </summary>
        readonly System.Collections.Generic.List<WorkWagon> weaponWagons = new System.Collections.Generic.List<WorkWagon>();
        readonly System.Collections.Generic.List<Button> weaponCards = new System.Collections.Generic.List<Button>();
        SpriteRenderer outlinedSprite;
        /// <summary>
        /// The sortingOrder the outlined sprite had before it was raised, restored when the outline
        /// moves elsewhere or is cleared.
        /// </summary>
        int originalSortingOrder;
        /// <summary>
        /// Eight tinted copies of the selected sprite placed at 45-degree steps around it to form
        /// the outline.
        /// </summary>
        readonly SpriteRenderer[] crewOutline = new SpriteRenderer[8];
        /// <summary>
        /// Created on first use from a shader resource and destroyed in OnDisable.
        /// </summary>
        Material crewOutlineMaterial;

        /// <summary>
        /// Binds to the UIDocument, sets pointer picking, finds the scene components, creates the
        /// code-built markers and subscribes the buttons. It also runs again after any later
        /// re-enable.
        /// </summary>
        void OnEnable()
        {
            // A second HUD turns itself off here and leaves the existing Instance alone.
            if (Instance && Instance != this) { enabled = false; return; }
            Instance = this;
            document = GetComponent<UIDocument>();
            Root = document.rootVisualElement;
            // The UXML must contain an element named "hud"; without it the method logs and stops,
            // leaving the markers unbuilt.
            if (Root == null || Root.Q("hud") == null)
            {
                Debug.LogError("GameHUD: назначьте GameHUD.uxml в UIDocument.", this);
                return;
            }
            // Order matters: everything is made non-pickable first, then elements with the
            // "interactive" class and all buttons are switched back. In the reverse order the
            // blanket pass would undo the other two. BlocksPointer relies on the same class.
            Root.pickingMode = PickingMode.Ignore;
            Root.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
            Root.Query<VisualElement>(null, "interactive").ForEach(e => e.pickingMode = PickingMode.Position);
            // Buttons are made non-focusable, so they never hold keyboard focus.
            Root.Query<Button>().ForEach(b => { b.pickingMode = PickingMode.Position; b.focusable = false; });
            // Each lookup may return null when the scene lacks that component; every use further
            // down checks for null first.
            view = Object.FindAnyObjectByType<TrainSplitView>();
            orders = Object.FindAnyObjectByType<CrewOrderInput>();
            encounter = Object.FindAnyObjectByType<EnemyEncounterSpawner>();
            fireDemo = Object.FindAnyObjectByType<FirefightingDemo>();
            repairDemo = Object.FindAnyObjectByType<RepairAnimationPreview>();
            world = Root.Q("world-labels");
            timePanel = Root.Q("time-panel");
            roster = new CrewRosterView(Root, orders, view);
            RogueRun run = Object.FindAnyObjectByType<RogueRun>();
            // The run-dependent views are created only if a RogueRun exists when the HUD is
            // enabled.
            if (run)
            {
                runShop = new RunShopView(Root, run);
                routeMap = new RouteMapView(Root, run);
                routeEvent = new RouteEventView(Root, run);
                eliteReward = new EliteRewardView(Root, run);
            }

            // The selected-crew badge is a name label over a health bar with a fill, built here
            // rather than in the UXML.
            crewBadge = new VisualElement { name = "crew-selection" };
            crewBadge.AddToClassList("marker"); crewBadge.AddToClassList("badge"); crewBadge.AddToClassList("selected");
            crewBadgeName = new Label();
            crewBadgeName.AddToClassList("health-text");
            crewBadge.Add(crewBadgeName);
            VisualElement bar = new VisualElement(); bar.AddToClassList("bar");
            crewBadgeHealth = new VisualElement(); crewBadgeHealth.AddToClassList("fill");
            bar.Add(crewBadgeHealth);
            crewBadge.Add(bar);
            // Makes the badge and all its children ignore the pointer, so it never catches clicks
            // aimed at the world behind it.
            Ignore(crewBadge);
            world.Add(crewBadge);
            Show(crewBadge, false);
            shotResult = Badge("shot-result", "shot-result");
            var hud = Root.Q("hud");
            // The tutorial shade is four dark bands plus a focus frame around a hole. It is
            // attached to the hud element rather than the world-labels layer.
            tutorialShade = new VisualElement { name = "tutorial-shade", pickingMode = PickingMode.Ignore };
            tutorialShade.AddToClassList("full-screen");
            for (int i = 0; i < tutorialShadeBands.Length; i++)
            {
                var band = new VisualElement { pickingMode = PickingMode.Ignore };
                band.AddToClassList("tutorial-shade-band");
                tutorialShadeBands[i] = band;
                tutorialShade.Add(band);
            }
            tutorialFocus = new VisualElement { pickingMode = PickingMode.Ignore };
            tutorialFocus.AddToClassList("tutorial-focus");
            tutorialShade.Add(tutorialFocus);
            hud.Add(tutorialShade);
            Show(tutorialShade, false);
            tutorialArrow = new VisualElement { name = "tutorial-arrow", pickingMode = PickingMode.Ignore };
            tutorialArrow.AddToClassList("tutorial-arrow");
            // The arrow shape is drawn by DrawTutorialArrow whenever the element repaints.
            tutorialArrow.generateVisualContent += DrawTutorialArrow;
            Root.Q("hud").Add(tutorialArrow);
            Show(tutorialArrow, false);
            Show(Root.Q("battle-tutorial"), false);
            // Clearing tutorialRun makes the next UpdateTutorial treat the current run as new and
            // start again at step 0.
            tutorialRun = null;
            shotResultUntil = 0f;
            Show(shotResult, false);
            weaponBar = Root.Q("weapon-bar");
            weaponButtons = Root.Q<ScrollView>("weapon-buttons");
            weaponButtons.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            weaponButtons.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            reticle = new VisualElement { name = "target-selection", pickingMode = PickingMode.Ignore };
            reticle.AddToClassList("wagon-reticle");
            // The reticle outline is drawn by DrawReticle, scaled to whatever size UpdateReticle
            // gives the element.
            reticle.generateVisualContent += DrawReticle;
            world.Add(reticle);
            targetBadge = new Label { name = "hit-chance", pickingMode = PickingMode.Ignore };
            targetBadge.AddToClassList("wagon-hit-chance");
            world.Add(targetBadge);
            destinationPath = new VisualElement { pickingMode = PickingMode.Ignore };
            // The path element covers the whole world-labels layer, so the endpoints converted
            // into that layer can be drawn directly.
            destinationPath.StretchToParentSize();
            destinationPath.generateVisualContent += DrawDestinationPath;
            // Inserted as the first child, so badges added later render on top of the dashed line.
            world.Insert(0, destinationPath);
            Show(destinationPath, false);
            destinationBadge = Badge("crew-destination", "crew-destination");
            destinationBadge.text = "▼";
            Show(destinationBadge, false);

            // Each handler subscribed here is removed by name in OnDisable.
            Root.Q<Button>("pause").clicked += Pause;
            Root.Q<Button>("normal").clicked += Normal;
            Root.Q<Button>("double").clicked += Double;
            Root.Q<Button>("battle-tutorial-skip").clicked += SkipTutorial;
            // Needs Root to be set, so it runs only after the UXML check above.
            SetupBattleFire();
            Root.Q<Button>("demo-first").clicked += DemoFirst;
            Root.Q<Button>("demo-second").clicked += DemoSecond;
            Root.Q<Button>("pause-menu-continue").clicked += ResumeFromPauseMenu;
            Root.Q<Button>("pause-menu-exit").clicked += ExitFromPauseMenu;
        }
        /// <summary>
        /// Tolerates a missing Root or menu. BringToFront draws the shown menu above the rest of
        /// its siblings.
        /// </summary>
        public void ShowPauseMenu(bool visible)
        {
            var menu = Root?.Q("pause-menu");
            if (visible) menu?.BringToFront();
            Show(menu, visible);
        }
        /// <summary>
        /// Closing the menu is left to GameTimeControls, which calls back into ShowPauseMenu.
        /// </summary>
        void ResumeFromPauseMenu()
        {
            if (GameTimeControls.Instance) GameTimeControls.Instance.ClosePauseMenu();
        }
        /// <summary>
        /// Disabling the menu first stops further clicks on it while the main menu scene loads
        /// asynchronously.
        /// </summary>
        void ExitFromPauseMenu()
        {
            Root.Q("pause-menu").SetEnabled(false);
            SceneManager.LoadSceneAsync(MainMenu.ScenePath);
        }

        /// <summary>
        /// Undoes OnEnable in an order where the outline copies are destroyed before their shared
        /// material.
        /// </summary>
        void OnDisable()
        {
            // Passing null restores the outlined sprite's sorting order and destroys the outline
            // copies.
            UpdateCrewOutline(null);
            if (crewOutlineMaterial) Object.Destroy(crewOutlineMaterial);
            crewOutlineMaterial = null;
            roster?.Dispose(); roster = null;
            runShop?.Dispose(); runShop = null;
            routeMap?.Dispose(); routeMap = null;
            routeEvent?.Dispose(); routeEvent = null;
            eliteReward?.Dispose(); eliteReward = null;
            if (Root != null)
            {
                // Local helper that tolerates a button missing from the tree.
                void Unsubscribe(string name, System.Action action)
                {
                    var button = Root.Q<Button>(name);
                    if (button != null) button.clicked -= action;
                }
                Unsubscribe("battle-tutorial-skip", SkipTutorial);
                HighlightTutorial(null);
                var fire = Root.Q("battle-fire");
                fire?.UnregisterCallback<PointerEnterEvent>(OnFirePointerEnter);
                fire?.UnregisterCallback<PointerLeaveEvent>(OnFirePointerLeave);
                Unsubscribe("pause", Pause);
                Unsubscribe("normal", Normal);
                Unsubscribe("double", Double);
                Unsubscribe("demo-first", DemoFirst);
                Unsubscribe("demo-second", DemoSecond);
                Unsubscribe("pause-menu-continue", ResumeFromPauseMenu);
                Unsubscribe("pause-menu-exit", ExitFromPauseMenu);
                // Clearing the world layer removes every marker, including health and job badges.
                // The dictionaries are emptied below, so the next enable rebuilds them.
                world?.Clear();
            }
            weaponButtons?.Clear();
            weaponCards.Clear(); weaponWagons.Clear();
            health.Clear(); jobs.Clear();
            // With Root null, LateUpdate returns at its first check.
            Root = null;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The three speed buttons set 0, 1 and 2; UpdateTime compares against those exact values
        /// to light the active button.
        /// </summary>
        void Pause() { if (GameTimeControls.Instance) GameTimeControls.Instance.SetSpeed(0f); }
        void Normal() { if (GameTimeControls.Instance) GameTimeControls.Instance.SetSpeed(1f); }
        void Double() { if (GameTimeControls.Instance) GameTimeControls.Instance.SetSpeed(2f); }
        /// <summary>
        /// Swaps in a fresh flame icon and builds the hover help text from RogueRun's static flame
        /// tables.
        /// </summary>
        void SetupBattleFire()
        {
            var fire = Root.Q("battle-fire");
            var gauge = Root.Q("battle-fire-gauge");
            // Removing any icon left by an earlier enable stops repeated enables from stacking
            // icons.
            gauge.Q("battle-flame-icon")?.RemoveFromHierarchy();
            var icon = new RouteEventGlyph(RouteEventKind.BurningWarehouse) { name = "battle-flame-icon" };
            icon.AddToClassList("route-fire-icon");
            gauge.Insert(0, icon);
            var help = Root.Q<Label>("battle-fire-help");
            // The help label stays hidden until the pointer enters the fire gauge.
            Show(help, false);
            fire.RegisterCallback<PointerEnterEvent>(OnFirePointerEnter);
            fire.RegisterCallback<PointerLeaveEvent>(OnFirePointerLeave);
            help.text = "Святой огонь\n";
            for (int i = 0; i < RogueRun.FlameNames.Length; i++)
            {
                // Each level spans FuelPerLevel units of fuel and is shown 1-based. With a
                // per-level amount of 300, index 1 gives min 300 and max 600, printed as 301–600.
                int min = i * RogueRun.FuelPerLevel, max = min + RogueRun.FuelPerLevel;
                int repair = RogueRun.FlameBonus(i, CrewSkill.Repair);
                int loading = RogueRun.FlameBonus(i, CrewSkill.Loading);
                help.text += $"\n{i + 1}. {RogueRun.FlameNames[i]} · {min + 1}–{max}\n";
                help.text += $"Расход: {RogueRun.FuelBurnPerSecond(i)} топлива/с\n";
                // A zero repair bonus prints the no-bonus line; the loading bonus is appended only
                // when it is positive.
                help.text += repair == 0 ? "Без бонусов\n" : $"Ремонт и тушение +{repair}%" + (loading > 0 ? $", зарядка экипажем +{loading}%" : "") + "\n";
            }
            help.text += "\n0 топлива — поражение.";
        }
        void OnFirePointerEnter(PointerEnterEvent evt) => Show(Root.Q("battle-fire-help"), true);
        void OnFirePointerLeave(PointerLeaveEvent evt) => Show(Root.Q("battle-fire-help"), false);
        /// <summary>
        /// Shows the holy-fire gauge only during battle in runs that use it; otherwise it also
        /// hides the help text.
        /// </summary>
        void UpdateBattleFire()
        {
            var run = RogueRun.Instance;
            bool visible = run && run.UsesHolyFire && run.Phase == RunPhase.Battle;
            Show(Root.Q("battle-fire"), visible);
            if (!visible) { Show(Root.Q("battle-fire-help"), false); return; }
            int flameLevel = run.CurrentFlameLevel;
            Text("battle-fire-status", Mathf.CeilToInt(run.FireFuel) + " / " + RogueRun.MaxFireFuel);
            var critical = Root.Q<Label>("battle-fire-warning");
            // The warning shows at 100 fuel or less, and its wording depends on whether any coal
            // is left.
            bool fading = run.FireFuel <= 100f;
            Show(critical, fading);
            if (fading) critical.text = run.Coal < 1 ? "Святой огонь угасает. Уголь закончился." : "Святой огонь угасает. Отправьте бойца в локомотив.";
            // Exactly one level element, the one matching CurrentFlameLevel, carries the "current"
            // class.
            for (int i = 0; i < RogueRun.FlameNames.Length; i++)
                Root.Q("battle-fire-level-" + i).EnableInClassList("current", i == flameLevel);
            // Width is the fuel fraction as a percentage; if the maximum were 900, 450 fuel would
            // fill 50%.
            Root.Q("battle-fire-fill").style.width = Length.Percent(100f * run.FireFuel / RogueRun.MaxFireFuel);
            ShopResourceText.Set(Root.Q<Label>("battle-fire-coal"), run.Coal + " угля");
        }
        /// <summary>
        /// When both demos are present, the fire demo takes the button.
        /// </summary>
        void DemoFirst()
        {
            if (fireDemo) fireDemo.Restart();
            else if (repairDemo) repairDemo.ToggleWorking();
        }
        void DemoSecond()
        {
            if (fireDemo) fireDemo.Withdraw();
            else if (repairDemo) repairDemo.RestartAnimation();
        }
        /// <summary>
        /// Null-tolerant. It switches display rather than visibility, so a hidden element takes no
        /// layout space.
        /// </summary>
        static void Show(VisualElement element, bool visible)
        {
            if (element != null) element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
        /// <summary>
        /// Assumes a Label with this name exists under Root.
        /// </summary>
        void Text(string name, string value) => Root.Q<Label>(name).text = value;
        /// <summary>
        /// Reports whether a screen point sits over HUD UI marked "interactive". Screen y runs up
        /// from the bottom and panel y runs down, so y is flipped first: on a 1080-pixel screen, y
        /// 1000 becomes 80. It then picks the topmost element and walks its ancestors. Returns
        /// false when no HUD or panel is live.
        /// </summary>
        public static bool BlocksPointer(Vector2 screen)
        {
            var instance = Instance;
            if (!instance || instance.Root?.panel == null) return false;
            Vector2 point = RuntimePanelUtils.ScreenToPanel(instance.Root.panel, new Vector2(screen.x, Screen.height - screen.y));
            for (var element = instance.Root.panel.Pick(point); element != null; element = element.parent)
                if (element.ClassListContains("interactive")) return true;
            return false;
        }
        public Rect TimePanelScreenRect
        {
            get
            {
                // Returns an empty rect until the panel has a resolved width, which also rules out
                // dividing by zero.
                if (Root == null || timePanel == null || Root.resolvedStyle.width <= 0f) return Rect.zero;
                Rect rect = timePanel.worldBound;
                // Scales panel units to screen pixels per axis; at a 1920-pixel screen and a
                // 960-unit panel width, scaleX is 2.
                float scaleX = Screen.width / Root.resolvedStyle.width;
                // Neither axis is flipped, so the result keeps the panel's top-left origin,
                // measured in screen pixels.
                float scaleY = Screen.height / Root.resolvedStyle.height;
                return new Rect(rect.x * scaleX, rect.y * scaleY, rect.width * scaleX, rect.height * scaleY);
            }
        }

        /// <summary>
        /// Refreshes every HUD part once per frame. The roster runs first because its dock width
        /// offsets the headings and the weapon bar. UpdateOrders runs before UpdateTutorial because
        /// the tutorial reads the weapon list that UpdateOrders fills.
        /// </summary>
        void LateUpdate()
        {
            if (Root?.panel == null || world == null) return;
            // Below 1000 panel units of width the hud switches to its compact class.
            Root.Q("hud").EnableInClassList("compact", Root.resolvedStyle.width < 1000f);
            bool dual = view && view.isActiveAndEnabled;
            roster?.Update(Root.resolvedStyle.width, Root.resolvedStyle.height);
            float rosterWidth = roster?.DockWidth ?? 0f;
            Root.Q("enemy-heading").style.left = rosterWidth + 16f;
            Root.Q("player-heading").style.left = rosterWidth + 16f;
            Root.Q("orders-hint").style.left = rosterWidth + 16f;
            Root.Q("divider").style.left = rosterWidth;
            if (dual)
            {
                // Viewport y runs up from the bottom, so (1 − yMin) × height is the panel y of the
                // enemy view's lower edge. With yMin 0.5 and height 1080, the divider sits at 540.
                float separatorY = (1f - view.EnemyCamera.rect.yMin) * Root.resolvedStyle.height;
                Root.Q("divider").style.top = separatorY;
                Root.Q("player-heading").style.top = separatorY;
                Root.Q("player-shield").style.top = separatorY;
            }
            Show(Root.Q("divider"), dual);
            Show(Root.Q("enemy-heading"), dual);
            Show(Root.Q("player-heading"), dual);
            // The encounter label is empty unless the spawner has generated a train with a plan.
            Text("encounter", encounter && encounter.GeneratedTrain && encounter.Plan != null ? encounter.Plan.DisplayName + " · экипаж " + encounter.Plan.Crew.Count : "");
            UpdateTime();
            UpdateShield("enemy", dual ? view.EnemyTrain : null);
            UpdateShield("player", dual ? view.PlayerTrain : null);
            // UpdateHealth records each car it draws in liveCars. Badges for cars not seen this
            // frame are removed below, gathered into removedCars first because a dictionary cannot
            // be changed while it is being enumerated.
            liveCars.Clear();
            if (dual) { UpdateHealth(view.PlayerTrain, view.PlayerCamera); UpdateHealth(view.EnemyTrain, view.EnemyCamera); }
            removedCars.Clear();
            foreach (var pair in health) if (!liveCars.Contains(pair.Key)) { pair.Value.Root.RemoveFromHierarchy(); removedCars.Add(pair.Key); }
            foreach (var car in removedCars) health.Remove(car);
            UpdateOrders();
            UpdateDemo();
            UpdateBattleFire();
            UpdateTutorial();
            // The shot result lives 1.2 s, rising from offset 0 to −24 and fading over its last
            // 0.25 s. At 0.6 s left it sits at −12 at full opacity; at 0.1 s left its opacity is
            // 0.4.
            float remaining = shotResultUntil - Time.unscaledTime;
            if (remaining > 0f)
            {
                Place(shotResult, shotCamera, shotPosition, 110f, -24f * (1f - remaining / 1.2f));
                shotResult.style.opacity = Mathf.Clamp01(remaining * 4f);
            }
            else Show(shotResult, false);
            // The run sub-views update last; each is null when no RogueRun existed at enable time.
            runShop?.Update();
            routeMap?.Update();
            routeEvent?.Update();
            eliteReward?.Update();
        }

        /// <summary>
        /// Hides the time panel when no GameTimeControls is active; otherwise marks the pause,
        /// normal or double button that matches the current state.
        /// </summary>
        void UpdateTime()
        {
            var controls = GameTimeControls.Instance;
            Show(timePanel, controls && controls.isActiveAndEnabled);
            if (!controls) return;
            Root.Q("pause").EnableInClassList("active", controls.Paused);
            Root.Q("normal").EnableInClassList("active", controls.Speed == 1f);
            Root.Q("double").EnableInClassList("active", controls.Speed == 2f);
        }
        /// <summary>
        /// Shows the shield bar for the "enemy" or "player" prefix only when the train has a
        /// TrainShield.
        /// </summary>
        void UpdateShield(string prefix, TrainLayout train)
        {
            var shield = train ? train.GetComponent<TrainShield>() : null;
            Show(Root.Q(prefix + "-shield"), shield);
            if (!shield) return;
            Text(prefix + "-shield-text", "ЩИТ " + Mathf.CeilToInt(shield.Health) + " / " + Mathf.CeilToInt(shield.MaxHealth) + " · " + shield.Status);
            // Max(1, MaxHealth) keeps the divisor positive; a shield at 30 with a maximum of 0
            // shows as full rather than dividing by zero.
            Root.Q(prefix + "-shield-fill").style.width = Length.Percent(100f * Mathf.Clamp01(shield.Health / Mathf.Max(1f, shield.MaxHealth)));
        }
        /// <summary>
        /// Creates a badge the first time each active car appears, then refreshes its bar, fire and
        /// rebuild indicators and places it under the car.
        /// </summary>
        void UpdateHealth(TrainLayout train, Camera camera)
        {
            if (!train || !camera) return;
            foreach (var car in train.Cars)
            {
                // Missing or inactive cars are skipped and never enter liveCars, so LateUpdate
                // removes their badges.
                if (!car || !car.gameObject.activeInHierarchy) continue;
                liveCars.Add(car);
                if (!health.TryGetValue(car, out var badge))
                {
                    // Keeps every child reference in the HealthBadge, so later frames update them
                    // without querying the tree.
                    badge = new HealthBadge { Root = new VisualElement(), Fill = new VisualElement(), Text = new Label(), Fire = new VisualElement(), FireFill = new VisualElement(), SourceFire = car.GetComponent<WagonFire>() };
                    badge.Root.name = "health-" + car.GetEntityId();
                    badge.Root.AddToClassList("marker");
                    var bar = new VisualElement(); bar.AddToClassList("bar");
                    badge.Fill.AddToClassList("fill"); bar.Add(badge.Fill);
                    badge.Text.AddToClassList("health-text");
                    badge.Fire.AddToClassList("wagon-fire-indicator");
                    var fireIcon = new RouteEventGlyph(RouteEventKind.BurningWarehouse); fireIcon.AddToClassList("wagon-fire-icon");
                    var fireTrack = new VisualElement(); fireTrack.AddToClassList("wagon-fire-track");
                    badge.FireFill.AddToClassList("fill"); badge.FireFill.AddToClassList("fire-fill"); fireTrack.Add(badge.FireFill);
                    badge.Fire.Add(fireIcon); badge.Fire.Add(fireTrack);
                    badge.Rebuild = new VisualElement(); badge.Rebuild.AddToClassList("wagon-rebuild");
                    var rebuildIcon = new RouteEventGlyph(RouteEventKind.Workshop); rebuildIcon.AddToClassList("wagon-fire-icon"); badge.Rebuild.Add(rebuildIcon);
                    var rebuildTrack = new VisualElement(); rebuildTrack.AddToClassList("wagon-rebuild-track");
                    badge.RebuildFill = new VisualElement(); badge.RebuildFill.AddToClassList("fill"); badge.RebuildFill.AddToClassList("wagon-rebuild-fill");
                    rebuildTrack.Add(badge.RebuildFill); badge.Rebuild.Add(rebuildTrack);
                    badge.Root.Add(bar); badge.Root.Add(badge.Text); badge.Root.Add(badge.Fire); badge.Root.Add(badge.Rebuild);
                    Ignore(badge.Root);
                    world.Add(badge.Root);
                    health.Add(car, badge);
                }
                // The fill colour runs from red at 0 health to green at full; a half-health car
                // gets the midpoint of the two colours.
                float fraction = Mathf.Clamp01(car.Health / Mathf.Max(1f, car.MaxHealth));
                badge.Fill.style.width = Length.Percent(fraction * 100f);
                badge.Fill.style.backgroundColor = Color.Lerp(new Color(.9f, .25f, .2f), new Color(.25f, .85f, .55f), fraction);
                badge.Text.text = Mathf.CeilToInt(car.Health) + " / " + Mathf.CeilToInt(car.MaxHealth);
                bool burning = badge.SourceFire && badge.SourceFire.IsBurning;
                Show(badge.Fire, burning);
                if (burning) badge.FireFill.style.width = Length.Percent(100f * badge.SourceFire.Intensity);
                // The rebuild bar shows only for a destroyed car that also has a WorkWagon.
                Show(badge.Rebuild, car.IsDestroyed && car.GetComponent<WorkWagon>());
                badge.RebuildFill.style.width = Length.Percent(100f * car.RebuildProgress);
                // Scales the badge to the camera zoom and caps it at 110. With a 1920-wide panel,
                // orthographic size 10 and aspect 16:9, the view is about 35.6 world units wide:
                // 1920 × 3.1 / 35.6 ≈ 167, so it is capped at 110.
                float width = Mathf.Min(110f, Root.resolvedStyle.width * 3.1f / (camera.orthographicSize * 2f * camera.aspect));
                Place(badge.Root, camera, car.transform.position + Vector3.down * .5f, width, 0f);
            }
        }

        /// <summary>
        /// Step 5 falls outside the switch cases, which hides the tutorial panel and clears its
        /// instruction.
        /// </summary>
        void SkipTutorial() { tutorialStep = 5; }

        /// <summary>
        /// Moves the highlight class from the previous element to the new one; passing null just
        /// removes it.
        /// </summary>
        void HighlightTutorial(VisualElement element)
        {
            if (tutorialHighlight == element) return;
            tutorialHighlight?.RemoveFromClassList("tutorial-highlight");
            tutorialHighlight = element;
            tutorialHighlight?.AddToClassList("tutorial-highlight");
        }

        /// <summary>
        /// Runs the first-battle tutorial of a quick run. Arrow and shade are hidden up front and
        /// reappear only if this frame finds something to point at. Outside that battle, or without
        /// orders and view, the panel and highlight are cleared.
        /// </summary>
        void UpdateTutorial()
        {
            var run = RogueRun.Instance;
            var panel = Root.Q("battle-tutorial");
            Show(tutorialArrow, false);
            Show(tutorialShade, false);
            if (!run || !run.IsQuickRun || run.Phase != RunPhase.Battle || run.BattleNumber != 1 || !orders || !view)
            { Show(panel, false); HighlightTutorial(null); return; }
            // A new run instance restarts the tutorial and resets the skip button's label.
            if (tutorialRun != run) { tutorialRun = run; tutorialStep = 0; Root.Q<Button>("battle-tutorial-skip").text = "Пропустить обучение"; }
            // Takes the first gun in the weapon bar that can operate. The list was filled by
            // UpdateWeaponBar earlier this frame.
            var cannon = weaponWagons.Find(wagon => wagon && wagon.CanOperateWeapon);
            // With no usable cannon the tutorial jumps to step 5. Cases 0 to 4 below can therefore
            // rely on cannon being non-null.
            if (!cannon)
                SkipTutorial();
            // The checks run in sequence, so several steps can pass in one frame. A target set
            // while the game is already running moves from 0 through 1 to 2 at once.
            if (tutorialStep == 0 && cannon && cannon.Target) tutorialStep = 1;
            if (tutorialStep == 1 && Time.timeScale > 0f) tutorialStep = 2;
            // The coal count at this moment is the baseline for step 3, which waits until coal
            // drops below it.
            if (tutorialStep == 2 && cannon && cannon.HasOperator && cannon.Weapon.HasFired) { tutorialStep = 3; tutorialCoal = run.Coal; }
            if (tutorialStep == 3 && run.Coal < tutorialCoal) tutorialStep = 4;
            Show(panel, tutorialStep < 5);
            VisualElement target = null;
            string instruction;
            switch (tutorialStep)
            {
                case 0:
                    // Until a cannon is selected, the arrow points at that cannon's card, found by
                    // its index in the weapon bar.
                    if (!orders.SelectedCannon) { target = Root.Q("weapon-button-" + weaponWagons.IndexOf(cannon)); instruction = "Выберите пушку на нижней панели."; }
                    else
                    {
                        instruction = "Щёлкните ЛКМ по вражескому вагону. Начните с оружейного.";
                        // Points at the first enemy wagon with an operable weapon, then stops.
                        foreach (var car in view.EnemyTrain.Cars)
                            if (car && car.TryGetComponent(out WorkWagon enemyGun) && enemyGun.CanOperateWeapon)
                            { MarkTutorialWagon(view.EnemyCamera, enemyGun); break; }
                    }
                    break;
                case 1: target = Root.Q("normal"); instruction = "Цель назначена. Нажмите пробел, чтобы продолжить бой."; break;
                case 2:
                    instruction = cannon.HasOperator ? $"Экипаж у пушки. Зарядка занимает {cannon.EffectiveReloadSeconds:0.#} с. Дождитесь выстрела." : "Выберите Уголька слева и щёлкните ЛКМ по своему оружейному вагону.";
                    // If the named crew member is already selected, the arrow points at the
                    // player's gun wagon; otherwise it points at that crew member's roster card.
                    if (!cannon.HasOperator)
                    {
                        if (orders.Selected && orders.Selected.DisplayName == "Уголёк") MarkTutorialWagon(view.PlayerCamera, cannon);
                        else target = TutorialCrewCard("Уголёк");
                    }
                    break;
                case 3:
                    // Same pattern: the firebox once the named crew member is selected, otherwise
                    // their card.
                    if (orders.Selected && orders.Selected.DisplayName == "Жар") MarkTutorialWagon(view.PlayerCamera, run.Firebox);
                    else target = TutorialCrewCard("Жар");
                    instruction = "Отправьте Жара в локомотив. При запасе ниже 900 он сам подбросит 1 уголь и добавит 100 топлива.";
                    break;
                case 4:
                    instruction = "Уничтожьте поезд противника.\nЧтобы потушить пожар или починить вагон, выберите бойца и щёлкните ЛКМ по своему вагону.";
                    // At the last step the skip button's label changes; pressing it still sets
                    // step 5.
                    Root.Q<Button>("battle-tutorial-skip").text = "Понятно";
                    break;
                default:
                    instruction = "";
                    break;
            }
            // UI targets get both the highlight and the arrow. World wagons marked above place the
            // arrow themselves and leave target null.
            HighlightTutorial(target);
            if (target != null) PointTutorialArrow(target.worldBound);
            Text("battle-tutorial-instruction", instruction);
        }
        /// <summary>
        /// Finds the roster card of a living player crew member by display name through the element
        /// name built from its entity id. Returns null when no such crew member exists.
        /// </summary>
        VisualElement TutorialCrewCard(string name)
        {
            foreach (var crew in CrewAgent.Active)
                if (crew && crew.PlayerControlled && crew.IsAlive && crew.DisplayName == name) return Root.Q("crew-card-" + crew.GetEntityId());
            return null;
        }

        /// <summary>
        /// Frames a wagon's collider for the tutorial arrow, but only if a point 2.4 units above
        /// the wagon is inside the camera view and the wagon has a Collider2D.
        /// </summary>
        void MarkTutorialWagon(Camera camera, WorkWagon wagon)
        {
            if (!camera || !wagon) return;
            var viewport = camera.WorldToViewportPoint(wagon.transform.position + Vector3.up * 2.4f);
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return;
            if (!wagon.TryGetComponent(out Collider2D body)) return;
            Bounds b = body.bounds;
            // World y points up and panel y points down, so the panel's top-left corner comes from
            // bounds min.x and max.y.
            Vector2 min = TutorialPanelPoint(camera, new Vector3(b.min.x, b.max.y, b.center.z));
            Vector2 max = TutorialPanelPoint(camera, new Vector3(b.max.x, b.min.y, b.center.z));
            PointTutorialArrow(Rect.MinMaxRect(min.x, min.y, max.x, max.y));
        }
        /// <summary>
        /// Converts a world point through the camera into panel coordinates, flipping y from the
        /// screen's bottom-left origin.
        /// </summary>
        Vector2 TutorialPanelPoint(Camera camera, Vector3 position)
        {
            Vector3 screen = camera.WorldToScreenPoint(position);
            return RuntimePanelUtils.ScreenToPanel(Root.panel, new Vector2(screen.x, Screen.height - screen.y));
        }
        /// <summary>
        /// Target is a rect in panel coordinates. The method cuts a shade opening 5 units larger
        /// than the rect on each side and keeps the tutorial panel last in its layer. It then
        /// places a bobbing arrow above the target, or below it and turned 180 degrees when there
        /// are fewer than 62 units above.
        /// </summary>
        void PointTutorialArrow(Rect target)
        {
            var layer = tutorialArrow.parent;
            Vector2 shadeMin = tutorialShade.WorldToLocal(target.min);
            Vector2 shadeMax = tutorialShade.WorldToLocal(target.max);
            LayoutTutorialShade(Rect.MinMaxRect(shadeMin.x - 5f, shadeMin.y - 5f, shadeMax.x + 5f, shadeMax.y + 5f));
            Show(tutorialShade, true);
            var panel = Root.Q("battle-tutorial");
            // Brings the panel forward only if it is not already the last child, so the child
            // order is not rewritten every frame.
            if (panel.parent == layer && layer.ElementAt(layer.childCount - 1) != panel) panel.BringToFront();
            Vector2 above = layer.WorldToLocal(new Vector2(target.center.x, target.yMin));
            bool below = above.y < 62f;
            Vector2 local = below ? layer.WorldToLocal(new Vector2(target.center.x, target.yMax)) : above;
            // The bob swings between 5 and 15 units at about 1.27 cycles per second.
            float motion = 5f + 10f * (.5f + .5f * Mathf.Sin(Time.unscaledTime * 8f));
            // The left offset of 16 centres the 32-wide arrow on the target. Above the target the
            // 36-unit arrow body sits on top of it.
            tutorialArrow.style.left = local.x - 16f; tutorialArrow.style.top = below ? local.y + motion : local.y - 36f - motion;
            tutorialArrow.style.rotate = new StyleRotate(new Rotate(new Angle(below ? 180 : 0)));
            Show(tutorialArrow, true);
        }
        /// <summary>
        /// Tiles the layer around the opening and clamps every edge to the layer. In a 1920×1080
        /// layer with an opening from (100,200) to (300,260), the bands are: top 0–200, bottom
        /// 260–1080, left 0–100 and right 300–1920 (the side bands between 200 and 260).
        /// </summary>
        void LayoutTutorialShade(Rect opening)
        {
            var layer = tutorialShade.parent.contentRect;
            float left = Mathf.Clamp(opening.xMin, 0f, layer.width);
            // Clamping the right and bottom edges to at least the left and top edges keeps widths
            // and heights from going negative.
            float right = Mathf.Clamp(opening.xMax, left, layer.width);
            float top = Mathf.Clamp(opening.yMin, 0f, layer.height);
            float bottom = Mathf.Clamp(opening.yMax, top, layer.height);
            SetRect(tutorialShadeBands[0], 0f, 0f, layer.width, top);
            SetRect(tutorialShadeBands[1], 0f, bottom, layer.width, layer.height);
            SetRect(tutorialShadeBands[2], 0f, top, left, bottom);
            SetRect(tutorialShadeBands[3], right, top, layer.width, bottom);
            SetRect(tutorialFocus, left, top, right, bottom);
        }
        /// <summary>
        /// Converts edge coordinates into position and size styles.
        /// </summary>
        static void SetRect(VisualElement element, float left, float top, float right, float bottom)
        {
            element.style.left = left; element.style.top = top;
            element.style.width = right - left; element.style.height = bottom - top;
        }
        /// <summary>
        /// Draws a downward arrow in a box about 32 by 36 units: a shaft from x 10 to 22, then a
        /// head widening to 2–30 and meeting at (16,34). Rotation flips it when the arrow must
        /// point up.
        /// </summary>
        static void DrawTutorialArrow(MeshGenerationContext context)
        {
            var paint = context.painter2D;
            paint.fillColor = new Color32(255, 198, 95, 255);
            paint.strokeColor = new Color32(52, 29, 16, 255);
            paint.lineWidth = 2f;
            paint.BeginPath();
            paint.MoveTo(new Vector2(10f, 2f)); paint.LineTo(new Vector2(22f, 2f));
            paint.LineTo(new Vector2(22f, 18f)); paint.LineTo(new Vector2(30f, 18f));
            paint.LineTo(new Vector2(16f, 34f)); paint.LineTo(new Vector2(2f, 18f));
            paint.LineTo(new Vector2(10f, 18f)); paint.ClosePath();
            paint.Fill(); paint.Stroke();
        }
        /// <summary>
        /// Starts or restarts the floating shot message 2.15 units above the wagon for 1.2 s.
        /// LateUpdate places and fades it each frame.
        /// </summary>
        public void ShowShotResult(Camera camera, Vector3 wagonPosition, string message)
        {
            if (shotResult == null || !camera) return;
            shotCamera = camera;
            shotPosition = wagonPosition + Vector3.up * 2.15f;
            shotResult.text = message;
            shotResultUntil = Time.unscaledTime + 1.2f;
            shotResult.BringToFront();
        }
        /// <summary>
        /// Builds a pointer-ignoring marker label and parents it to the world-labels layer.
        /// </summary>
        Label Badge(string name, string extraClass = null)
        {
            var label = new Label { name = name, pickingMode = PickingMode.Ignore };
            label.AddToClassList("marker"); label.AddToClassList("badge");
            if (extraClass != null) label.AddToClassList(extraClass);
            world.Add(label);
            return label;
        }
        /// <summary>
        /// Recursively sets Ignore on the element and all its descendants.
        /// </summary>
        static void Ignore(VisualElement element)
        {
            element.pickingMode = PickingMode.Ignore;
            foreach (var child in element.Children()) Ignore(child);
        }
        /// <summary>
        /// Hides the element when the camera is missing or the point is behind it or outside the
        /// viewport. Otherwise it centres the element horizontally on the point at the given width
        /// and shifts it vertically by offsetY.
        /// </summary>
        void Place(VisualElement element, Camera camera, Vector3 position, float width, float offsetY)
        {
            if (!camera) { Show(element, false); return; }
            var viewport = camera.WorldToViewportPoint(position);
            bool visible = viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
            Show(element, visible);
            if (!visible) return;
            Vector3 screen = camera.WorldToScreenPoint(position);
            Vector2 local = ScreenToWorldLayer(screen);
            element.style.left = local.x - width * .5f;
            element.style.top = local.y + offsetY;
            element.style.width = width;
        }

        /// <summary>
        /// Converts a screen point (bottom-left origin) into world-labels local coordinates,
        /// through panel space.
        /// </summary>
        Vector2 ScreenToWorldLayer(Vector3 screen)
        {
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(Root.panel, new Vector2(screen.x, Screen.height - screen.y));
            return world.WorldToLocal(panel);
        }
        /// <summary>
        /// Draws a dashed line with 7-unit dashes and 5-unit gaps, starting 8 units from the start;
        /// it draws nothing under 8 units. For a distance of 40 the dashes run 8–15, 20–27 and
        /// 32–39.
        /// </summary>
        void DrawDestinationPath(MeshGenerationContext context)
        {
            Vector2 delta = pathEnd - pathStart; float distance = delta.magnitude;
            if (distance < 8f) return;
            Vector2 direction = delta / distance; var painter = context.painter2D;
            painter.strokeColor = new Color32(207, 248, 255, 235); painter.lineWidth = 2f; painter.BeginPath();
            for (float progress = 8f; progress < distance; progress += 12f)
            {
                painter.MoveTo(pathStart + direction * progress); painter.LineTo(pathStart + direction * Mathf.Min(progress + 7f, distance));
            }
            painter.Stroke();
        }
        /// <summary>
        /// Rebuilds the outline only when the source changes or is null; on other frames it just
        /// syncs the copies to the source. The source is raised to a sorting order of at least 20,
        /// with copies one below it. An original of 5 becomes 20 with copies at 19; an original of
        /// 25 becomes 26 with copies at 25.
        /// </summary>
        void UpdateCrewOutline(SpriteRenderer source)
        {
            if (outlinedSprite != source || !source)
            {
                if (outlinedSprite) outlinedSprite.sortingOrder = originalSortingOrder;
                for (int i = 0; i < crewOutline.Length; i++)
                {
                    // Destroy takes effect at the end of the frame, so the copy is disabled first
                    // to keep it from drawing this frame.
                    if (crewOutline[i]) { crewOutline[i].enabled = false; Object.Destroy(crewOutline[i].gameObject); }
                    crewOutline[i] = null;
                }
                outlinedSprite = source;
                if (!source) return;
                originalSortingOrder = source.sortingOrder;
                source.sortingOrder = Mathf.Max(originalSortingOrder + 1, 20);
                if (!crewOutlineMaterial)
                {
                    // If the shader resource is missing, the copies keep the renderer's default
                    // material.
                    Shader shader = Resources.Load<Shader>("CrewSelectionOutline");
                    if (shader) crewOutlineMaterial = new Material(shader);
                }
                for (int i = 0; i < crewOutline.Length; i++)
                {
                    var copy = new GameObject("Selection outline") { layer = source.gameObject.layer };
                    copy.transform.SetParent(source.transform, false);
                    var sprite = copy.AddComponent<SpriteRenderer>();
                    if (crewOutlineMaterial) sprite.sharedMaterial = crewOutlineMaterial;
                    sprite.color = new Color32(207, 248, 255, 255);
                    crewOutline[i] = sprite;
                }
            }
            // Copies the current sprite, flip, sorting layer and enabled state every frame, so the
            // outline follows animation and facing.
            for (int i = 0; i < crewOutline.Length; i++)
            {
                var sprite = crewOutline[i];
                float angle = i * Mathf.PI * 0.25f;
                // Offsets of 0.065 units at multiples of 45 degrees surround the sprite on eight
                // sides.
                sprite.transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.065f;
                sprite.sprite = source.sprite;
                // A negative scale mirrors the copy the same way flipX or flipY mirrors the
                // source.
                sprite.transform.localScale = new Vector3(source.flipX ? -1 : 1, source.flipY ? -1 : 1, 1);
                sprite.sortingLayerID = source.sortingLayerID;
                sprite.sortingOrder = source.sortingOrder - 1;
                sprite.enabled = source.enabled;
            }
        }
        /// <summary>
        /// Reuses existing cards in order, appends a card when there are more player guns than
        /// cards, and trims any extras. Each gun is reassigned to its card slot every frame.
        /// </summary>
        void UpdateWeaponBar(bool visible, WorkWagon selected)
        {
            int count = 0;
            if (visible && orders.Wagons != null)
                foreach (var gun in orders.Wagons)
                {
                    if (!gun || !gun.PlayerOwned || !gun.Settings) continue;
                    if (count == weaponCards.Count)
                    {
                        // The closure captures its own copy of the index. A click reads
                        // weaponWagons at that index, whose gun is reassigned every frame.
                        int index = count;
                        var button = new Button(() => orders.SelectCannon(weaponWagons[index])) { name = "weapon-button-" + index };
                        button.focusable = false;
                        button.AddToClassList("weapon-button");
                        var fill = new VisualElement { name = "reload-fill", pickingMode = PickingMode.Ignore };
                        fill.AddToClassList("reload-fill");
                        button.Add(fill);
                        var caption = new Label { name = "weapon-caption", pickingMode = PickingMode.Ignore };
                        caption.AddToClassList("weapon-caption");
                        button.Add(caption);
                        weaponWagons.Add(gun); weaponCards.Add(button);
                        weaponButtons.Add(button);
                    }
                    weaponWagons[count] = gun;
                    var card = weaponCards[count++];
                    bool manned = gun.CanOperateWeapon;
                    // An unmanned gun shows an empty reload fill.
                    float progress = manned ? Mathf.Clamp01(gun.ReloadProgress) : 0f;
                    float total = gun.EffectiveReloadSeconds;
                    // At progress 0.5 with a 3-second reload the caption reads 1.5 / 3.0.
                    string timing = manned ? $"{progress * total:0.0} / {total:0.0} с" : "Недоступна";
                    card.Q("reload-fill").style.width = Length.Percent(progress * 100f);
                    // count was already incremented above, so cards are numbered from 1.
                    card.Q<Label>("weapon-caption").text = count + " · " + gun.Settings.DisplayName + "\n" + timing;
                    card.EnableInClassList("active", gun == selected);
                    card.SetEnabled(manned);
                }
            // Removes cards and guns past the last one filled, keeping both lists the same length.
            while (weaponCards.Count > count) { weaponCards[count].RemoveFromHierarchy(); weaponCards.RemoveAt(count); weaponWagons.RemoveAt(count); }
            Show(weaponBar, count > 0);
            if (count == 0) return;
            // Each card takes 166 units plus 20 of padding, capped by the width left beside the
            // roster. Three cards give 518; with a 1280-wide panel and a 300-wide dock the cap is
            // 956, so 518 is used.
            weaponBar.style.width = Mathf.Min(count * 166 + 20, Mathf.Max(0f, Root.resolvedStyle.width - (roster?.DockWidth ?? 0f) - 24f));
            weaponBar.style.marginLeft = roster?.DockWidth ?? 0f;
            Text("weapon-hint", selected ? "ЛКМ по вражескому вагону — назначить цель" : "Выберите пушку");
        }
        /// <summary>
        /// Draws red corner brackets whose arms are 28% of the shorter side, plus a 14-unit cross
        /// at the centre.
        /// </summary>
        static void DrawReticle(MeshGenerationContext context)
        {
            var rect = context.visualElement.contentRect;
            var painter = context.painter2D;
            painter.strokeColor = new Color32(255, 80, 75, 255);
            painter.lineWidth = 2f;
            float right = rect.width - 1f, bottom = rect.height - 1f;
            float corner = Mathf.Min(right, bottom) * .28f;
            painter.BeginPath();
            painter.MoveTo(new Vector2(1f, corner)); painter.LineTo(new Vector2(1f, 1f)); painter.LineTo(new Vector2(corner, 1f));
            painter.MoveTo(new Vector2(right - corner, 1f)); painter.LineTo(new Vector2(right, 1f)); painter.LineTo(new Vector2(right, corner));
            painter.MoveTo(new Vector2(right, bottom - corner)); painter.LineTo(new Vector2(right, bottom)); painter.LineTo(new Vector2(right - corner, bottom));
            painter.MoveTo(new Vector2(corner, bottom)); painter.LineTo(new Vector2(1f, bottom)); painter.LineTo(new Vector2(1f, bottom - corner));
            painter.MoveTo(new Vector2(right * .5f - 7f, bottom * .5f)); painter.LineTo(new Vector2(right * .5f + 7f, bottom * .5f));
            painter.MoveTo(new Vector2(right * .5f, bottom * .5f - 7f)); painter.LineTo(new Vector2(right * .5f, bottom * .5f + 7f));
            painter.Stroke();
        }
        /// <summary>
        /// Shows the reticle and hit chance only for an operable gun whose target can be targeted,
        /// and only with an enemy camera.
        /// </summary>
        void UpdateReticle(WorkWagon gun)
        {
            var enemyCamera = view ? view.EnemyCamera : null;
            bool visible = gun && gun.CanOperateWeapon && gun.Target && gun.Target.CanBeTargeted && enemyCamera;
            Show(reticle, visible); Show(targetBadge, visible);
            if (!visible) return;
            var target = gun.Target.transform;
            // The box spans local offsets (−2, 2.65) to (2, −0.35) around the target. Min and Abs
            // keep the rect correct whichever corner lands on which side.
            Vector2 first = ScreenToWorldLayer(enemyCamera.WorldToScreenPoint(target.TransformPoint(new Vector3(-2f, 2.65f))));
            Vector2 second = ScreenToWorldLayer(enemyCamera.WorldToScreenPoint(target.TransformPoint(new Vector3(2f, -.35f))));
            float left = Mathf.Min(first.x, second.x), top = Mathf.Min(first.y, second.y);
            reticle.style.left = left; reticle.style.top = top;
            reticle.style.width = Mathf.Abs(first.x - second.x); reticle.style.height = Mathf.Abs(first.y - second.y);
            reticle.MarkDirtyRepaint();
            targetBadge.text = "Шанс попадания " + Mathf.RoundToInt(gun.EffectiveAccuracy * 100f) + "%";
            targetBadge.style.width = 140f;
            targetBadge.style.left = (first.x + second.x) * .5f - 70f;
            // The 140-wide hit-chance label is centred over the box and set 22 units above it.
            targetBadge.style.top = top - 22f;
        }
        /// <summary>
        /// Refreshes selection visuals for the orders component. The outline goes to an operable
        /// selected gun's weapon sprite, or else to the selected living crew member. It also sets
        /// the weapon bar, reticle, crew badge, destination path, selection text and medical job
        /// labels.
        /// </summary>
        void UpdateOrders()
        {
            // With orders hidden or missing, crew and gun are null, which clears the outline,
            // weapon bar and reticle.
            bool visible = orders && orders.isActiveAndEnabled && !orders.HideHUD;
            var crew = visible ? orders.Selected : null; var gun = visible ? orders.SelectedCannon : null;
            var weaponAnimator = gun && gun.CanOperateWeapon && gun.Cannon ? gun.Cannon.WeaponAnimator : null;
            UpdateCrewOutline(weaponAnimator ? weaponAnimator.GetComponent<SpriteRenderer>()
                : crew && crew.IsAlive ? crew.GetComponent<SpriteRenderer>() : null);
            UpdateWeaponBar(visible, gun);
            UpdateReticle(gun);
            Show(destinationBadge, false);
            Show(destinationPath, false);
            Show(Root.Q("orders-hint"), visible);
            // Lines the hint up with the top of the orders camera. pixelRect y runs up from the
            // bottom, so a 1080-pixel screen with yMax 540 and a 1080-unit panel gives 540.
            if (visible) Root.Q("orders-hint").style.top = orders.View ? (Screen.height - orders.View.pixelRect.yMax) / Screen.height * Root.resolvedStyle.height : 0f;
            // The badge, path and selection text are hidden first and reshown below only when a
            // crew member is selected.
            Show(crewBadge, false);
            Show(Root.Q("selection"), false);
            // Medical job labels follow the same live-set pruning as the health badges.
            liveJobs.Clear();
            if (visible)
            {
                if (crew && orders.View)
                {
                    crewBadgeName.text = crew.DisplayName;
                    float healthFraction = Mathf.Clamp01(crew.Health / Mathf.Max(1f, crew.MaxHealth));
                    crewBadgeHealth.style.width = Length.Percent(healthFraction * 100f);
                    crewBadgeHealth.style.backgroundColor = Color.Lerp(new Color(.9f, .25f, .2f), new Color(.25f, .85f, .55f), healthFraction);
                    Place(crewBadge, orders.View, crew.transform.position + Vector3.up * 1.08f, 110f, -28f);
                    // The destination marker shows only for a living crew member who is running or
                    // heading to the firebox and has a destination.
                    if (crew.IsAlive && (crew.State == CrewTask.Running || crew.State == CrewTask.MovingToFirebox) && crew.Destination)
                    {
                        float bob = Mathf.Sin(Time.unscaledTime * 5f) * 3f;
                        Vector3 pathWorldTarget = crew.Destination.Entry + Vector3.up * 2.1f;
                        Place(destinationBadge, orders.View, pathWorldTarget, 40f, -32f + bob);
                        // Draws the path only if Place left the marker on screen.
                        if (destinationBadge.style.display.value == DisplayStyle.Flex)
                        {
                            pathStart = ScreenToWorldLayer(orders.View.WorldToScreenPoint(crew.transform.position + Vector3.up * .5f));
                            // The path ends 14 units above the marker point and bobs with it.
                            pathEnd = ScreenToWorldLayer(orders.View.WorldToScreenPoint(pathWorldTarget)) + Vector2.up * (-14f + bob);
                            Show(destinationPath, true); destinationPath.MarkDirtyRepaint();
                        }
                    }
                    Show(Root.Q("selection"), true);
                    Text("selection", "Выбран: " + crew.DisplayName + " · " + crew.RaceName + " · " + CrewOrderInput.Status(crew.State));
                }
                if (orders.Wagons != null && orders.View)
                    foreach (var wagon in orders.Wagons)
                    {
                        // Only operational medical wagons get a label; all others are pruned
                        // below.
                        if (!wagon || wagon.Job != WagonJob.Medical || !wagon.Operational) continue;
                        liveJobs.Add(wagon);
                        if (!jobs.TryGetValue(wagon, out var badge)) { badge = Badge("job-" + wagon.GetEntityId()); jobs.Add(wagon, badge); }
                        badge.text = "Лечение";
                        Place(badge, orders.View, wagon.transform.position + Vector3.up * 2.6f, 100f, -20f);
                    }
            }
            removedJobs.Clear();
            // Entries are collected first and removed afterwards, because the dictionary cannot
            // change while it is being enumerated.
            foreach (var pair in jobs) if (!liveJobs.Contains(pair.Key)) { pair.Value.RemoveFromHierarchy(); removedJobs.Add(pair.Key); }
            foreach (var wagon in removedJobs) jobs.Remove(wagon);
        }
        /// <summary>
        /// Fills the demo panel for whichever demo is active, preferring the fire demo when both
        /// are.
        /// </summary>
        void UpdateDemo()
        {
            bool fire = fireDemo && fireDemo.isActiveAndEnabled;
            bool repair = repairDemo && repairDemo.isActiveAndEnabled;
            Show(Root.Q("demo-panel"), fire || repair);
            Show(Root.Q("demo-hint"), fire);
            if (fire)
            {
                var fireState = fireDemo.BurningCar.GetComponent<WagonFire>();
                int extinguishing = 0, waiting = 0;
                foreach (var crew in fireDemo.Crew)
                {
                    // Counts crew fighting this car's fire and, separately, crew waiting or
                    // patrolling.
                    if (crew.FightingFire == fireState) extinguishing++;
                    if (crew.State == CrewTask.WaitingForFire || crew.State == CrewTask.Patrolling) waiting++;
                }
                Text("demo-title", "ТУШЕНИЕ И РЕМОНТ · " + fireDemo.Crew.Length + " члена экипажа");
                // A car without a WagonFire shows fire strength 0.
                Text("demo-stats", $"Тушат: {extinguishing}/{WagonFire.MaxFirefighters} · ходят: {waiting} · пожар: {(fireState ? fireState.Strength : 0):0}");
                Text("demo-description", $"Здоровье вагона: {fireDemo.BurningCar.Health:0}/{fireDemo.BurningCar.MaxHealth:0} · после тушения — ремонт");
                Root.Q<Button>("demo-first").text = "Повторить пожар";
                Root.Q<Button>("demo-second").text = "Увести одного в соседний вагон";
                Text("demo-hint", "ПКМ по человеку → ЛКМ по вагону. В демонстрации пожар усилен до 600 для удобного просмотра.");
            }
            else if (repair)
            {
                Text("demo-title", "Анимация починки · игрок и противник");
                Text("demo-stats", "Рожковый ключ · 32 кадра · 24 кадра/с");
                Text("demo-description", "");
                Root.Q<Button>("demo-first").text = repairDemo.Working ? "Обычное состояние" : "Починка";
                Root.Q<Button>("demo-second").text = "Повторить анимацию";
            }
        }

        /// <summary>
        /// One health badge per car, added by UpdateHealth and removed in LateUpdate once the car
        /// is no longer drawn.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<TrainCar, HealthBadge> health = new System.Collections.Generic.Dictionary<TrainCar, HealthBadge>();
        readonly System.Collections.Generic.Dictionary<WorkWagon, Label> jobs = new System.Collections.Generic.Dictionary<WorkWagon, Label>();
        /// <summary>
        /// Element references for one car's badge, kept so per-frame updates skip tree queries.
        /// </summary>
        sealed class HealthBadge
        {
            public VisualElement Root, Fill, Fire, FireFill, Rebuild, RebuildFill;
            public Label Text;
            public WagonFire SourceFire;
        }
        /// <summary>
        /// Scratch collections cleared and refilled every frame to prune the two dictionaries.
        /// </summary>
        readonly System.Collections.Generic.HashSet<TrainCar> liveCars = new System.Collections.Generic.HashSet<TrainCar>();
        readonly System.Collections.Generic.HashSet<WorkWagon> liveJobs = new System.Collections.Generic.HashSet<WorkWagon>();
        readonly System.Collections.Generic.List<TrainCar> removedCars = new System.Collections.Generic.List<TrainCar>();
        readonly System.Collections.Generic.List<WorkWagon> removedJobs = new System.Collections.Generic.List<WorkWagon>();
    }
}
