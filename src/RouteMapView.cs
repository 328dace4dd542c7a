/*
 * Builds and refreshes a UI Toolkit panel for picking the next stop on a run's route map, and
 * animates a small train along the rails. The constructor creates the header counters, the legend,
 * a viewport holding the board, and a details pane with the Holy Fire gauge. It then subscribes to
 * run.Changed, which only sets a dirty flag. The public Update repaints the moving train on every
 * call during travel, and redoes text, CSS classes and selection only when dirty. It rebuilds the
 * board whenever run.Map is a different instance. Build and the two paint callbacks share the
 * board geometry, the rail paths keyed by node ids, and the parked-train cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    public sealed class RouteMapView
    {
        readonly RogueRun run;
        readonly VisualElement root;
        readonly VisualElement board;
        VisualElement trainMarker;
        readonly VisualElement mapViewport;
        readonly Label status;
        readonly Label message;
        readonly Label title;
        readonly Label description;
        /// <summary>
        /// One button per node of the displayed map. It is filled by Build and walked by Update to
        /// toggle state classes.
        /// </summary>
        readonly Dictionary<RouteNode, Button> buttons = new Dictionary<RouteNode, Button>();
        /// <summary>
        /// Rail geometry per edge, keyed by the source node's Id and the entry of its Next list.
        /// DrawTrain looks the same key up by (TravelFrom.Id, TravelDestination.Id), so a Next
        /// entry must equal the target node's Id as well as its index in Nodes.
        /// </summary>
        readonly Dictionary<(int From, int To), RouteRailPath> tracks = new Dictionary<(int From, int To), RouteRailPath>();
        /// <summary>
        /// Event nodes whose icon has already been swapped for an event glyph. This keeps the swap
        /// to once per node per Build.
        /// </summary>
        readonly HashSet<RouteNode> revealedIcons = new HashSet<RouteNode>();
        readonly Label metalAmount;
        readonly Label coalAmount;
        readonly VisualElement coalCounter;
        readonly Button travel;
        readonly VisualElement flameChooser;
        readonly VisualElement encounterReward;
        readonly Label encounterRewardAmount;
        readonly Button refuel;
        readonly VisualElement fireFill;
        readonly VisualElement firePreview;
        /// <summary>
        /// The map instance the board was last built for. It is compared by reference with run.Map
        /// to decide when to rebuild.
        /// </summary>
        RouteMapPlan displayed;
        RouteNode selected;
        /// <summary>
        /// Cached rail segment for the idle train. It is recreated only when parkedAt stops
        /// matching the current node.
        /// </summary>
        RouteRailPath parkedPath;
        RouteNode parkedAt;
        /// <summary>
        /// Starts true so that the Update at the end of the constructor does a full refresh.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// Board layout in board pixels: column and lane spacing and the offset of column 0, lane
        /// 0.
        /// </summary>
        const float StepX = 100f;
        const float StepY = 120f;
        const float OriginX = 75f;
        const float OriginY = 90f;

        /// <summary>
        /// Creates a label with one CSS class, appends it to the parent and returns it, so callers
        /// can keep it as a field.
        /// </summary>
        static Label Text(VisualElement parent, string text, string css)
        {
            var label = new Label(text);
            label.AddToClassList(css);
            parent.Add(label);
            return label;
        }

        public RouteMapView(VisualElement documentRoot, RogueRun source)
        {
            run = source;
            root = new VisualElement { name = "route-map" };
            root.AddToClassList("route-map");
            root.AddToClassList("interactive");
            documentRoot.Q("hud").Add(root);

            var header = new VisualElement();
            header.AddToClassList("route-header");
            root.Add(header);
            var headingArea = new VisualElement();
            header.Add(headingArea);
            Text(headingArea, "ЖЕЛЕЗНЫЙ ПУТЬ", "route-kicker");
            Text(headingArea, "Первая обитель", "route-heading");
            var headerInfo = new VisualElement();
            header.Add(headerInfo);
            var resources = new VisualElement();
            resources.AddToClassList("route-resources");
            headerInfo.Add(resources);
            var metal = new VisualElement();
            metal.AddToClassList("route-resource");
            resources.Add(metal);
            var metalIcon = new RouteMapIcon(RouteNodeKind.Salvage);
            metalIcon.AddToClassList("route-resource-icon");
            metal.Add(metalIcon);
            metalAmount = Text(metal, "", "route-resource-amount");
            AddResourceHint(metal, "Металл", "Валюта магазина. За металл покупают вагоны, оружие и уголь, улучшают и ремонтируют состав, нанимают и лечат экипаж.");
            coalCounter = new VisualElement();
            coalCounter.AddToClassList("route-resource");
            // Stays hidden until Update finds that the run uses Holy Fire.
            coalCounter.style.display = DisplayStyle.None;
            resources.Add(coalCounter);
            var coalIcon = new VisualElement { pickingMode = PickingMode.Ignore };
            coalIcon.AddToClassList("route-resource-icon");
            coalIcon.generateVisualContent += DrawCoal;
            coalCounter.Add(coalIcon);
            coalAmount = Text(coalCounter, "", "route-resource-amount");
            // The hint is attached to root, not to the counter. It is shown and positioned from
            // the counter's pointer events.
            AddResourceHint(coalCounter, "Уголь", "Топливо для поездок и Святого огня. Перед боем уголь списывается один раз по цене выбранной ступени. Пополнить запас можно в магазине.");

            status = Text(headerInfo, "", "route-status");

            message = Text(root, "", "route-message");
            message.name = "route-message";
            var legend = new VisualElement();
            legend.AddToClassList("route-picture-legend");
            root.Add(legend);
            foreach (var kind in new[] { RouteNodeKind.Battle, RouteNodeKind.Elite, RouteNodeKind.Shop, RouteNodeKind.Event, RouteNodeKind.Boss })
            {
                var item = new VisualElement();
                item.AddToClassList("route-legend-item");
                var icon = new RouteMapIcon(kind);
                icon.AddToClassList("route-legend-icon");
                item.Add(icon);
                // The Battle kind falls through the nested conditional to the last label, as would
                // any kind not listed.
                Text(item, kind == RouteNodeKind.Event ? "Событие" : kind == RouteNodeKind.Shop ? "Магазин и ремонт" : kind == RouteNodeKind.Elite ? "Элита" : kind == RouteNodeKind.Boss ? "Босс" : "Бой", "route-legend-text");
                legend.Add(item);
            }

            var body = new VisualElement();
            body.AddToClassList("route-body");
            root.Add(body);
            mapViewport = new VisualElement { name = "route-viewport" };
            mapViewport.AddToClassList("route-scroll");
            body.Add(mapViewport);
            board = new VisualElement { name = "route-board", pickingMode = PickingMode.Ignore };
            board.AddToClassList("route-board");
            mapViewport.Add(board);
            board.generateVisualContent += DrawConnections;
            // Refits the board whenever the viewport is resized. Before the first Build, FitBoard
            // returns early because displayed is null.
            mapViewport.RegisterCallback<GeometryChangedEvent>(_ => FitBoard());

            var details = new VisualElement();
            details.AddToClassList("route-details");
            body.Add(details);
            Text(details, "ОСТАНОВКА", "route-kicker");
            title = Text(details, "", "route-detail-title");
            title.name = "route-selected-title";
            var detailScroll = new ScrollView(ScrollViewMode.Vertical) { name = "route-detail-scroll", horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            detailScroll.AddToClassList("route-detail-scroll");
            details.Add(detailScroll);
            description = Text(detailScroll, "", "route-description");
            encounterReward = new VisualElement { tooltip = "Награда металлом" };
            encounterReward.AddToClassList("route-encounter-reward");
            detailScroll.Add(encounterReward);
            encounterRewardAmount = Text(encounterReward, "", "route-description");
            var rewardIcon = new RouteMapIcon(RouteNodeKind.Salvage);
            rewardIcon.AddToClassList("route-reward-icon");
            encounterReward.Add(rewardIcon);

            flameChooser = new VisualElement();
            flameChooser.AddToClassList("route-flame");
            flameChooser.style.display = DisplayStyle.None;
            detailScroll.Add(flameChooser);
            Text(flameChooser, "Святой огонь", "route-kicker");
            // This and the other fields declared after the constructor are still assigned here.
            // Their array initializers run before the constructor body, so fireLevels and
            // fireLevelMarkers are already sized by FlameNames.Length.
            fireHelp = new VisualElement();
            fireHelp.AddToClassList("route-fire-help");
            fireHelp.style.display = DisplayStyle.None;
            var fireHelpCard = new VisualElement();
            fireHelpCard.AddToClassList("route-fire-help-card");
            fireHelp.Add(fireHelpCard);
            Text(fireHelpCard, "Святой огонь", "route-heading");
            Text(fireHelpCard, "Святой огонь даёт экипажу бонусы к ремонту, тушению и зарядке. Чем выше жар, тем сильнее бонусы и быстрее расход топлива.\n\nЕсли в бою топливо упадёт до нуля, забег закончится. Перед отправлением можно добавить до 100 топлива за 1 уголь. Запас сохраняется между боями.\n\nВ бою отправьте механика в локомотив. Он будет сам подбрасывать уголь, когда топлива меньше 900.", "route-fire-guide");
            var gauge = new VisualElement();
            gauge.AddToClassList("route-fire-gauge");
            flameChooser.Add(gauge);
            var flame = new RouteEventGlyph(RouteEventKind.BurningWarehouse);
            flame.AddToClassList("route-fire-icon");
            gauge.Add(flame);
            var gaugeDetails = new VisualElement();
            gaugeDetails.AddToClassList("route-fire-gauge-details");
            gauge.Add(gaugeDetails);
            var meter = new VisualElement();
            meter.AddToClassList("route-fire-meter");
            gaugeDetails.Add(meter);
            firePreview = new VisualElement();
            firePreview.AddToClassList("route-fire-preview");
            meter.Add(firePreview);
            fireFill = new VisualElement();
            fireFill.AddToClassList("route-fire-fill");
            meter.Add(fireFill);
            var markers = new VisualElement();
            markers.AddToClassList("route-fire-markers");
            meter.Add(markers);
            var names = new[] { "I", "II", "III", "IV" };
            // names has four entries, so FlameNames may hold at most four levels, or this indexing
            // and the one in the later loop go out of range.
            for (var level = 0; level < fireLevels.Length; level++)
            {
                fireLevelMarkers[level] = Text(markers, names[level], "route-fire-marker");
            }

            fireStatus = Text(gaugeDetails, "", "route-fire-amount");
            // The refuel button calls the run directly. The gauge only refreshes on a later Update
            // once the view is dirty again.
            refuel = new Button(run.RefuelOnMap) { name = "route-refuel", focusable = false };
            refuel.AddToClassList("route-flame-button");
            flameChooser.Add(refuel);
            // Hovering shows the post-refuel fill behind the real fill. The "preview" class
            // records the hover state so Update can reapply it.
            refuel.RegisterCallback<PointerEnterEvent>(_ => PreviewFuel(true));
            refuel.RegisterCallback<PointerLeaveEvent>(_ => PreviewFuel(false));
            // Opens the help overlay. The Close button added later hides it again, and Update
            // hides it whenever the phase leaves Map.
            var flameInfo = new Button(() => fireHelp.style.display = DisplayStyle.Flex) { text = "Об огне" };
            flameInfo.AddToClassList("route-flame-button");
            flameChooser.Add(flameInfo);
            for (var level = 0; level < fireLevels.Length; level++)
            {
                var row = new VisualElement();
                row.AddToClassList("route-fire-level");
                fireHelpCard.Add(row);
                fireLevels[level] = row;
                Text(row, names[level] + " · " + RogueRun.FlameNames[level], "title");
                Text(row, "Текущий уровень", "route-fire-current");
                var repair = RogueRun.FlameBonus(level, CrewSkill.Repair);
                var loading = RogueRun.FlameBonus(level, CrewSkill.Loading);
                // Shows the fuel range each level covers. For a FuelPerLevel of 250, level 1 would
                // read 251–500, followed by that level's burn rate per second.
                Text(row, $"{level * RogueRun.FuelPerLevel + 1}–{(level + 1) * RogueRun.FuelPerLevel} · {RogueRun.FuelBurnPerSecond(level)}/с", "muted");
                // A level with zero repair bonus is labelled as having no bonuses. The loading
                // bonus is appended only when positive.
                Text(row, repair == 0 ? "Без бонусов" : $"Ремонт и тушение +{repair}%" + (loading > 0 ? $" · Зарядка +{loading}%" : ""), "muted");
            }
            travel = new Button(Travel) { name = "route-travel", text = "Отправиться →", focusable = false };
            travel.AddToClassList("run-primary");
            details.Add(travel);

            Text(root, "Осмотрите точки заранее. Выберите доступную остановку и нажмите «Отправиться». Назад вернуться нельзя.", "route-footer");
            var close = new Button(() => fireHelp.style.display = DisplayStyle.None) { text = "Закрыть" };
            close.AddToClassList("run-primary");
            fireHelpCard.Add(close);
            // Added last, so the overlay sits above every other child of root.
            root.Add(fireHelp);
            // Toggles a narrow-layout class whenever root is laid out below 1000 pixels wide.
            root.RegisterCallback<GeometryChangedEvent>(e => root.EnableInClassList("route-narrow", e.newRect.width < 1000));
            run.Changed += Invalidate;
            Update();
        }

        readonly VisualElement[] fireLevels = new VisualElement[RogueRun.FlameNames.Length];
        readonly Label[] fireLevelMarkers = new Label[RogueRun.FlameNames.Length];
        readonly Label fireStatus;
        readonly VisualElement fireHelp;

        void Invalidate() => dirty = true;
        void Travel()
        {
            // Nothing happens when no stop is selected. The run decides whether the selected stop
            // can actually be travelled to.
            if (selected != null) run.BeginTravel(selected);
        }

        /// <summary>
        /// Scales the board down, never up, to fit the viewport, then offsets it by half the
        /// leftover space on each axis. A 1000×600 board in an 800×600 view gets shrink 0.8, left 0
        /// and top (600 − 480) / 2 = 60. It exits early while the viewport has no size yet.
        /// </summary>
        void FitBoard()
        {
            if (displayed == null) return;
            var view = mapViewport.contentRect;
            var width = board.style.width.value.value;
            var height = board.style.height.value.value;
            if (view.width <= 0f || view.height <= 0f) return;
            var shrink = Mathf.Min(1f, view.width / width, view.height / height);
            board.style.scale = new StyleScale(new Scale(new Vector2(shrink, shrink)));
            board.style.left = (view.width - width * shrink) * 0.5f;
            board.style.top = (view.height - height * shrink) * 0.5f;
        }

        /// <summary>
        /// In quick runs, column 6 gets an extra 55 pixels and every later column 110, widening the
        /// gap before the final columns.
        /// </summary>
        float ColumnOffset(int column) => run.IsQuickRun && column >= 6 ? column == 6 ? 55f : 110f : 0f;
        /// <summary>
        /// Turns a node's column and lane into board pixels. In a normal run, column 2 lane 1 sits
        /// at (75 + 200, 90 + 120) = (275, 210). In a quick run, column 7 sits at x = 75 + 1050 +
        /// 110 = 1235.
        /// </summary>
        Vector2 Position(RouteNode node) => new Vector2(OriginX + node.Column * (run.IsQuickRun ? 150f : StepX) + ColumnOffset(node.Column), OriginY + node.Lane * StepY);

        /// <summary>
        /// Recreates every board child for run.Map and resets selection and the parked-train cache.
        /// Update then fills in state. If run.Map is null, the board is left empty and displayed
        /// stays null.
        /// </summary>
        void Build()
        {
            board.Clear();
            buttons.Clear();
            tracks.Clear();
            revealedIcons.Clear();
            parkedAt = null;
            displayed = run.Map;
            selected = null;
            if (displayed == null) return;
            var labelWidth = 210f;
            // The width comes from the last node in the list, so that node must lie in the
            // rightmost column or later nodes fall off the board. The height leaves 180 pixels
            // under the lowest lane, e.g. a highest lane of 3 gives 540.
            var boardWidth = Position(displayed.Nodes[^1]).x + OriginX;
            board.style.width = boardWidth;
            board.style.height = displayed.Nodes.Max(node => node.Lane) * StepY + 180f;
            FitBoard();
            foreach (var node in displayed.Nodes)
            {
                var position = Position(node);
                // Clicks are ignored while travelling. Otherwise the click marks the view dirty
                // and calls Update at once, so the selection shows without waiting for the next
                // external Update.
                var button = new Button(() => { if (run.Phase == RunPhase.Travelling) return; selected = node; dirty = true; Update(); }) { name = "route-node-" + node.Id, focusable = false };
                button.AddToClassList("route-node");
                button.AddToClassList("route-" + node.Kind.ToString().ToLowerInvariant());
                // The button is shifted up and left so the node's point lies inside it. Captions
                // are placed 39 pixels below the point.
                button.style.left = position.x - 35f;
                button.style.top = position.y - 33f;
                button.text = "";
                var picture = new RouteMapIcon(node.Kind);
                picture.AddToClassList("route-node-picture");
                button.Add(picture);
                button.tooltip = node.Title + (node.Encounter != null ? " · " + node.Encounter.DisplayName : "");
                board.Add(button);
                buttons.Add(node, button);
                var captionWidth = 48f;
                var caption = new Label(node.Kind == RouteNodeKind.Elite ? "ЭЛИТА · трофей" : node.Kind == RouteNodeKind.Salvage ? "+" + node.Metal : "") { pickingMode = PickingMode.Ignore };
                caption.AddToClassList("route-caption");
                caption.style.left = position.x - captionWidth;
                caption.style.top = position.y + 39;
                board.Add(caption);
                // A branch label replaces the kind caption with a wrapped two-line caption 176
                // pixels wide centred on the node. It also replaces the tooltip.
                if (!string.IsNullOrEmpty(node.BranchLabel))
                {
                    caption.text = node.BranchLabel + "\n" + node.BranchHint;
                    caption.style.width = labelWidth - 34f;
                    caption.style.left = position.x - (labelWidth - 34f) * 0.5f;
                    caption.style.whiteSpace = WhiteSpace.Normal;
                    button.tooltip = node.BranchLabel + " · " + node.BranchHint;
                }
                foreach (var next in node.Next)
                {
                    var target = displayed.Nodes[next]; var path = new RouteRailPath(position, Position(target));
                    // Dictionary.Add throws if a node lists the same next node twice.
                    tracks.Add((node.Id, next), path);
                    if (run.UsesHolyFire)
                    {
                        var midpoint = (position + Position(target)) * 0.5f;
                        var coalCost = new VisualElement { pickingMode = PickingMode.Ignore };
                        coalCost.AddToClassList("route-coal-cost");
                        board.Add(coalCost);
                        // The cost shown on each edge is the target's travel coal, so every edge
                        // into the same stop shows the same number. The badge sits just below the
                        // edge's midpoint.
                        Text(coalCost, run.TravelCoal(target).ToString(), "route-coal-amount").pickingMode = PickingMode.Ignore;
                        var coalIcon = new VisualElement { pickingMode = PickingMode.Ignore };
                        coalIcon.AddToClassList("route-coal-icon");
                        coalIcon.generateVisualContent += DrawCoal;
                        coalCost.Add(coalIcon);
                        coalCost.style.left = midpoint.x - 30f;
                        coalCost.style.top = midpoint.y + 19f;
                    }
                }
            }
            // Added after all nodes and captions, so the train is drawn above them.
            trainMarker = new VisualElement { name = "route-mini-train", pickingMode = PickingMode.Ignore };
            trainMarker.AddToClassList("route-train-layer");
            trainMarker.generateVisualContent += DrawTrain;
            board.Add(trainMarker);
        }

        public void Update()
        {
            // During travel the train is repainted on every call, even when nothing else changed,
            // so the animation keeps moving.
            if (run.Phase == RunPhase.Travelling) trainMarker?.MarkDirtyRepaint();
            if (!dirty) return;
            dirty = false;
            var travelling = run.Phase == RunPhase.Travelling;
            if (run.Phase != RunPhase.Map) fireHelp.style.display = DisplayStyle.None;
            root.style.display = run.Phase == RunPhase.Map || travelling ? DisplayStyle.Flex : DisplayStyle.None;
            if (run.Phase != RunPhase.Map && !travelling) return;
            // A rebuild happens only when the run hands out a different map instance, not when
            // nodes on the same map change.
            if (!ReferenceEquals(displayed, run.Map)) Build();
            if (displayed == null) return;
            // During travel the selection is locked to the destination. Otherwise an empty
            // selection, or one on the current stop, moves to the first travelable node in list
            // order, or falls back to the current stop when none is travelable.
            if (travelling) selected = run.TravelDestination;
            else if (selected == null || selected == displayed.Current) selected = displayed.Nodes.FirstOrDefault(n => run.CanTravel(n)) ?? displayed.Current;
            metalAmount.text = run.Metal.ToString();
            coalCounter.style.display = run.UsesHolyFire ? DisplayStyle.Flex : DisplayStyle.None;
            coalAmount.text = run.Coal.ToString();
            var sabotagePending = run.PendingEnemyReloadDelay > 0f;
            status.style.display = sabotagePending ? DisplayStyle.Flex : DisplayStyle.None;
            status.text = sabotagePending ? "ДИВЕРСИЯ: +" + run.PendingEnemyReloadDelay.ToString("0.#") + " с к первой зарядке врага" : "";
            // A non-empty run error takes precedence over the map message. The travel notice on
            // the next line overrides both.
            message.text = string.IsNullOrEmpty(run.Error) ? run.MapMessage : run.Error;
            if (travelling) message.text = "Поезд в пути. Остановка откроется после прибытия.";
            foreach (var pair in buttons)
            {
                var node = pair.Key;
                pair.Value.SetEnabled(!travelling);
                pair.Value.EnableInClassList("available", run.CanTravel(node));
                pair.Value.EnableInClassList("passed", node.Completed);
                pair.Value.EnableInClassList("current", node == displayed.Current);
                pair.Value.EnableInClassList("selected", node == selected);
                pair.Value.EnableInClassList("train-parked", node == displayed.Current && !travelling);
            }
            foreach (var pair in buttons)
            {
                // revealedIcons.Add returns false once a node has been handled, so each revealed
                // event swaps its generic icon for the event glyph only once per Build.
                if (pair.Key.Kind != RouteNodeKind.Event || !pair.Key.Revealed || pair.Key.Event == null || !revealedIcons.Add(pair.Key)) continue;
                pair.Value.Q<RouteMapIcon>()?.RemoveFromHierarchy();
                var picture = new RouteEventGlyph(pair.Key.Event.Kind);
                picture.AddToClassList("route-node-picture");
                pair.Value.Add(picture);
                pair.Value.tooltip = pair.Key.Title;
            }
            // Unrevealed stops show their branch label when one exists, and fall back to the title
            // otherwise.
            title.text = selected.Revealed ? selected.Title : selected.BranchLabel ?? selected.Title;
            var state = selected == displayed.Current ? "Вы здесь." : selected.Completed ? "Уже пройдено." : run.CanTravel(selected) ? "Доступен переход." : "Будущая точка. Двигайтесь по соединённым путям.";
            var encounter = selected.Encounter;
            encounterReward.style.display = encounter != null ? DisplayStyle.Flex : DisplayStyle.None;
            string detail;
            if (encounter != null)
            {
                detail = encounter.DisplayName + $"\n\nВагонов: {encounter.Cars.Count} · экипаж: {encounter.Crew.Count}\nКорпус: ур. {encounter.Cars.Min(c => c.Level)}–{encounter.Cars.Max(c => c.Level)}";
                encounterRewardAmount.text = "Награда: " + encounter.Reward(run.Settings.Reward(encounter.Cars.Count, run.Victories));
            }
            else if (selected.Kind == RouteNodeKind.Shop) detail = "Оружие, вагоны, улучшения и найм.\n\nПлатный ремонт вагонов и лечение выживших. Можно менять порядок состава и оружие со склада.";
            else if (selected.Kind == RouteNodeKind.Salvage) detail = "Заброшенный склад у путей.\n\nПолучите " + selected.Metal + " металла без боя. Запасы можно забрать один раз.";
            else if (selected.Kind == RouteNodeKind.Event) detail = selected.Revealed && selected.Event != null ? "Сведения получены.\n\n" + selected.Event.Description : "Неизвестная остановка.\n\nСобытие откроется после прибытия. Содержимое уже определено и не меняется при осмотре.";
            else detail = "Путь начинается здесь. Все ветки ведут к финальному боссу. Магазины отмечены заранее.";
            // For any unrevealed stop with a branch hint, the hint replaces whatever detail was
            // chosen above, including encounter details. Elite and boss notes are still appended
            // after it.
            if (!selected.Revealed && selected.BranchHint != null) detail = selected.BranchHint + "\n\nКонкретное событие откроется по прибытии.";
            if (selected.Kind == RouteNodeKind.Elite) detail += "\n\nПосле победы: один трофей на выбор — пушка, обучение или металл.";
            if (selected.Kind == RouteNodeKind.Boss) detail += "\n\nПобеда над боссом завершает маршрут.";
            var showFlame = run.UsesHolyFire && run.CanTravel(selected);
            flameChooser.style.display = showFlame ? DisplayStyle.Flex : DisplayStyle.None;
            refuel.SetEnabled(run.CanRefuelOnMap);
            var current = Mathf.CeilToInt(run.FireFuel);
            // current is the fuel rounded up, and the offer is capped by the room left. For a cap
            // of 1000 and 950.2 fuel, current is 951 and at most 49 can be offered. A non-positive
            // result switches the label to "full".
            var refuelAmount = Mathf.Min(RogueRun.FuelPerStoke, RogueRun.MaxFireFuel - current);
            fireStatus.text = $"{current} / {RogueRun.MaxFireFuel}";
            // Example: 640 fuel gives a 64% wide fill.
            fireFill.style.width = Length.Percent(100f * run.FireFuel / RogueRun.MaxFireFuel);
            // Reapplies the hover preview against the new fuel values, using the class as the
            // remembered hover state.
            PreviewFuel(refuel.ClassListContains("preview"));
            ShopResourceText.Set(refuel, refuelAmount > 0 ? $"+{refuelAmount} топлива за 1 угля" : "Топка полна");
            for (var level = 0; level < fireLevels.Length; level++)
            {
                var isCurrent = level == run.CurrentFlameLevel;
                fireLevels[level].EnableInClassList("current", isCurrent);
                fireLevelMarkers[level].EnableInClassList("current", isCurrent);
            }
            if (run.UsesHolyFire && (run.CanTravel(selected) || travelling))
            {
                var coalCost = run.TravelCoal(selected);
                // The warning also shows when coal exactly equals the cost, not only when it is
                // short.
                if (run.Coal <= coalCost) detail += "\nСвятой огонь погаснет.";
            }
            // For a travelable encounter the state line is dropped and only the details are shown.
            // Every other case prefixes the state sentence.
            description.text = (selected.Encounter != null && run.CanTravel(selected) ? "" : state + "\n\n") + detail;
            travel.SetEnabled(run.CanTravel(selected));
            travel.text = selected.Kind == RouteNodeKind.Shop ? "Войти в магазин →" : selected.Kind == RouteNodeKind.Salvage ? "Забрать запасы →" : selected.Kind == RouteNodeKind.Boss ? "Бой с боссом →" : "Отправиться →";
            if (travelling) { description.text = "Едем к выбранной точке…\n\n" + detail; travel.text = "Поезд в пути…"; }
            // The rails are repainted so their colours follow the new completion, availability and
            // travel state.
            board.MarkDirtyRepaint(); trainMarker?.MarkDirtyRepaint();
        }

        /// <summary>
        /// Sets or clears the "preview" class and resizes the preview bar. When not hovered, or
        /// when refuelling is not allowed, the width drops to zero.
        /// </summary>
        void PreviewFuel(bool hovered)
        {
            refuel.EnableInClassList("preview", hovered);
            // The preview adds 100 fuel without the cap applied to the label.
            // The line below clamps the drawn width to 1000.
            var preview = hovered && run.CanRefuelOnMap ? run.FireFuel + RogueRun.FuelPerStoke : 0f;
            firePreview.style.width = Length.Percent(100f * Mathf.Min(preview, RogueRun.MaxFireFuel) / RogueRun.MaxFireFuel);
        }

        /// <summary>
        /// Attaches a pop-up hint to a counter, positioned in root's coordinates. It appears below
        /// the counter's right edge by default. With flameLevel zero or more, it sits to the
        /// counter's left and gains a flickering flame.
        /// </summary>
        void AddResourceHint(VisualElement counter, string title, string description, int flameLevel = -1)
        {
            var toLeft = flameLevel >= 0;
            var hint = new VisualElement { pickingMode = PickingMode.Ignore };
            hint.AddToClassList("route-resource-hint");
            if (toLeft)
            {
                hint.AddToClassList("route-fire-hint");
                var flame = new VisualElement { pickingMode = PickingMode.Ignore };
                flame.AddToClassList("route-hint-flame");
                hint.Add(flame);
                // Base opacity grows with the level. Level 2 gives 0.30 + 0.26 = 0.56, and the
                // flicker adds at most about ±0.042.
                var intensity = 0.30f + flameLevel * 0.13f;
                flame.style.opacity = intensity;
                // The flicker runs every 50 ms only while the pointer is over the counter. It is
                // paused at once and again on leave or detach.
                var flicker = flame.schedule.Execute(() =>
                {
                    var time = Time.unscaledTime;
                    flame.style.opacity = intensity + Mathf.Sin(time * 7f) * 0.027f + Mathf.Sin(time * 11f) * 0.015f;
                }).Every(50L);
                flicker.Pause();
                counter.RegisterCallback<PointerEnterEvent>(_ => flicker.Resume());
                counter.RegisterCallback<PointerLeaveEvent>(_ => flicker.Pause());
                counter.RegisterCallback<DetachFromPanelEvent>(_ => flicker.Pause());
            }
            Text(hint, title, "route-kicker").pickingMode = PickingMode.Ignore;
            Text(hint, description, "route-resource-description").pickingMode = PickingMode.Ignore;
            hint.style.display = DisplayStyle.None;
            root.Add(hint);
            counter.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // In root coordinates, "right" is root width minus the anchor x. With a 1200-pixel
                // root and the counter's right edge at 1100, right is 100, so the hint's right
                // edge lines up with the counter's. The left-side variant adds 8 pixels of gap.
                var anchor = toLeft ? counter.worldBound.min : counter.worldBound.max;
                var local = root.WorldToLocal(anchor);
                hint.style.right = Mathf.Max(0f, root.layout.width - local.x + (toLeft ? 8f : 0f));
                hint.style.top = local.y + (toLeft ? 0f : 4f);
                hint.BringToFront();
                hint.style.display = DisplayStyle.Flex;
            });
            counter.RegisterCallback<PointerLeaveEvent>(_ => hint.style.display = DisplayStyle.None);
            counter.RegisterCallback<DetachFromPanelEvent>(_ => hint.style.display = DisplayStyle.None);
        }

        /// <summary>
        /// Draws a coal lump on a 22-unit grid scaled to the element's smaller side. A 44×30
        /// element gives a scale of 30/22 ≈ 1.36. The outline is filled and stroked, then three
        /// facet lines are stroked.
        /// </summary>
        internal static void DrawCoal(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            var rect = context.visualElement.contentRect;
            var scale = Mathf.Min(rect.width, rect.height) / 22f;
            painter.BeginPath();
            painter.MoveTo(new Vector2(2f, 13f) * scale);
            painter.LineTo(new Vector2(6f, 5f) * scale);
            painter.LineTo(new Vector2(13f, 3f) * scale);
            painter.LineTo(new Vector2(19f, 8f) * scale);
            painter.LineTo(new Vector2(18f, 15f) * scale);
            painter.LineTo(new Vector2(12f, 19f) * scale);
            painter.LineTo(new Vector2(5f, 17f) * scale);
            painter.ClosePath();
            painter.fillColor = new Color32(62, 76, 85, 255);
            painter.Fill();
            painter.strokeColor = new Color32(154, 179, 188, 255);
            painter.lineWidth = 1.2f;
            painter.Stroke();
            painter.BeginPath();
            painter.MoveTo(new Vector2(6f, 5f) * scale);
            painter.LineTo(new Vector2(10f, 11f) * scale);
            painter.LineTo(new Vector2(19f, 8f) * scale);
            painter.MoveTo(new Vector2(10f, 11f) * scale);
            painter.LineTo(new Vector2(12f, 19f) * scale);
            painter.Stroke();
        }

        /// <summary>
        /// Paints one rail per edge of the displayed map, using the paths Build stored. The colour
        /// priority is the edge being travelled, then an edge between two completed stops, then an
        /// edge from the current stop to a travelable one, then the default. The shadow has no
        /// completed variant.
        /// </summary>
        void DrawConnections(MeshGenerationContext context)
        {
            if (displayed == null) return;
            var painter = context.painter2D;
            foreach (var node in displayed.Nodes)
            {
                foreach (var next in node.Next)
                {
                    var target = displayed.Nodes[next];
                    var completed = node.Completed && target.Completed;
                    var available = node == displayed.Current && run.CanTravel(target);
                    var active = run.Phase == RunPhase.Travelling && node == run.TravelFrom && target == run.TravelDestination;
                    var color = active ? new Color(1f, 0.77f, 0.37f) : completed ? new Color(0.38f, 0.65f, 0.58f) : available ? new Color(0.54f, 0.83f, 0.88f) : new Color(0.36f, 0.46f, 0.50f);
                    var shadow = active ? new Color(0.54f, 0.40f, 0.23f) : available ? new Color(0.25f, 0.45f, 0.50f) : new Color(0.18f, 0.27f, 0.31f);
                    // The indexer throws if an edge has no stored path. This holds because Build
                    // and this method walk the same displayed map.
                    RouteMapArtwork.Rails(painter, tracks[(node.Id, next)], color, shadow);
                }
            }
        }

        /// <summary>
        /// While travelling, the train is drawn along the stored edge path at an eased distance.
        /// Otherwise it sits at the start of a short rail from the current stop.
        /// </summary>
        void DrawTrain(MeshGenerationContext context)
        {
            if (displayed == null) return;
            var painter = context.painter2D;
            if (run.Phase == RunPhase.Travelling && run.TravelFrom != null && run.TravelDestination != null && tracks.TryGetValue((run.TravelFrom.Id, run.TravelDestination.Id), out var path))
            {
                // SmoothStep slows the train at both ends. A raw progress of 0.25 becomes about
                // 0.16 of the path length.
                var progress = Mathf.SmoothStep(0f, 1f, run.TravelProgress);
                RouteMapArtwork.Train(painter, path, path.Length * progress);
            }
            else
            {
                // The parked path is rebuilt only when the current stop changes, and Build clears
                // parkedAt to force that. It always extends StepX to the right, even in quick
                // runs.
                if (!ReferenceEquals(parkedAt, displayed.Current))
                {
                    parkedAt = displayed.Current;
                    parkedPath = new RouteRailPath(Position(parkedAt), Position(parkedAt) + Vector2.right * StepX);
                }
                RouteMapArtwork.Train(painter, parkedPath, 0f);
            }
        }

        /// <summary>
        /// Unsubscribes from run.Changed so the run no longer marks this view dirty, stops the rail
        /// painting and detaches the panel from the HUD.
        /// </summary>
        public void Dispose()
        {
            run.Changed -= Invalidate;
            board.generateVisualContent -= DrawConnections;
            root.RemoveFromHierarchy();
        }
    }
}
