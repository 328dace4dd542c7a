/*
 * Builds and keeps up to date the station's train panel with UI Toolkit: a row of wagon buttons,
 * arrow buttons that reorder the selected wagon, and purchase cards for catalog offers. The
 * RogueRun object owns the train, the metal and every move or buy rule; this view only reads its
 * state and forwards clicks to it. Refresh is where the panel catches up with the run. It checks
 * the selection again, drops buttons for wagons that are no longer owned, creates or reorders the
 * rest, and rebuilds the cards only when the offer sequence changes. Select and Buy call Refresh
 * after they change the selection, while Move only writes a feedback message.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>
    /// Режим «Состав» на станции: показывает вагоны, меняет их порядок и
    /// покупает новые вагоны из каталога.
    /// </summary>
    public sealed class TrainShopView
    {
        /// <summary>
        /// Source of the train, catalog, metal and the CanMoveWagon/CanBuyWagon checks; all state
        /// changes go through it.
        /// </summary>
        readonly RogueRun run;
        public readonly VisualElement Root;
        readonly VisualElement lineup;
        readonly VisualElement catalog;
        readonly Label count;
        readonly Label selection;
        readonly Label feedback;
        readonly Label empty;
        readonly Label wagonInfo;
        readonly Button left;
        readonly Button right;
        /// <summary>
        /// One lineup button per wagon, kept across refreshes so buttons are reused, not rebuilt;
        /// entries leave only when the run stops owning the wagon.
        /// </summary>
        readonly Dictionary<TrainCar, Button> carButtons = new Dictionary<TrainCar, Button>();
        /// <summary>
        /// Cards in the same order as the non-null offers of the last built list; CatalogChanged
        /// compares against this order.
        /// </summary>
        readonly List<OfferCard> offers = new List<OfferCard>();

        /// <summary>
        /// May be null or point to a wagon that has been removed; Refresh resets it to the first
        /// car when the run no longer owns it.
        /// </summary>
        TrainCar selected;

        /// <summary>
        /// Labels ignore picking, so pointer clicks and hovers over text reach the enclosing button
        /// or card.
        /// </summary>
        static Label Text(VisualElement parent, string name, string css)
        {
            var value = new Label { name = name, pickingMode = PickingMode.Ignore };
            value.AddToClassList(css);
            parent.Add(value);
            return value;
        }

        static Button Button(VisualElement parent, string name, string css)
        {
            var value = new Button { name = name, focusable = false };
            value.AddToClassList(css);
            parent.Add(value);
            return value;
        }

        /// <summary>
        /// Only builds the element tree and wires callbacks. Labels, cards and wagon buttons stay
        /// empty until the first Refresh. The scroll view holds the lineup, then the catalog
        /// heading, the cards and the empty message, while the move controls sit in Root after the
        /// scroll.
        /// </summary>
        public TrainShopView(VisualElement parent, RogueRun source)
        {
            run = source;
            Root = new VisualElement { name = "shop-train" };
            Root.AddToClassList("train-shop");
            parent.Add(Root);

            count = Text(Root, "train-count", "shop-section-title");
            Text(Root, "train-order-hint", "shop-stats").text = "Порядок слева направо. Выберите вагон и переместите его стрелками.";
            var scroll = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "train-shop-scroll",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            scroll.AddToClassList("train-shop-scroll");
            Root.Add(scroll);

            lineup = new VisualElement { name = "train-lineup" };
            lineup.AddToClassList("train-lineup");
            scroll.Add(lineup);

            var controls = new VisualElement();
            controls.AddToClassList("train-controls");
            Root.Add(controls);
            left = Button(controls, "train-move-left", "train-move");
            left.text = "← Влево";
            left.clicked += () => Move(-1);
            selection = Text(controls, "train-selection", "train-selection");
            right = Button(controls, "train-move-right", "train-move");
            right.text = "Вправо →";
            right.clicked += () => Move(1);

            Text(scroll, "train-catalog-heading", "shop-section-title").text = "НОВЫЕ ВАГОНЫ · добавляются перед локомотивом";
            catalog = new VisualElement { name = "train-catalog" };
            catalog.AddToClassList("train-catalog");
            scroll.Add(catalog);
            empty = Text(scroll, "train-catalog-empty", "run-message");
            feedback = Text(Root, "train-feedback", "weapon-purchase-message");
            wagonInfo = Text(Root, "train-wagon-info", "panel");
            wagonInfo.AddToClassList("train-wagon-info");
            // The hover panel stays hidden until ShowWagonInfo positions and shows it.
            wagonInfo.style.display = DisplayStyle.None;
        }

        public void ClearFeedback() => ShopResourceText.Set(feedback, "");

        void Select(TrainCar car)
        {
            selected = car;
            ClearFeedback();
            Refresh();
        }

        /// <summary>
        /// The direction is -1 for left and +1 for right; legality is decided entirely by
        /// run.MoveWagon.
        /// </summary>
        void Move(int direction)
        {
            if (run.MoveWagon(selected, direction))
                ShopResourceText.Set(feedback, "Порядок изменён. Экипаж и оружие остались в своих вагонах.");
            else
                ShopResourceText.Set(feedback, "Не удалось переместить вагон.");
        }

        /// <summary>
        /// After a successful purchase the new wagon becomes the selection and Refresh redraws the
        /// lineup and the cards.
        /// </summary>
        void Buy(WagonShopOffer offer)
        {
            if (run.BuyWagon(offer))
            {
                // Купленный вагон встаёт перед локомотивом; выделяется именно он.
                var cars = run.View.PlayerTrain.Cars;
                int locomotive = cars.FindIndex(RogueRun.IsLocomotive);
                // With cars [A, B, New, Loco], the locomotive index is 3, so index 2 picks New. If
                // the locomotive is first (0) or absent (-1), the last car is taken.
                int index = locomotive > 0 ? locomotive - 1 : cars.Count - 1;
                selected = cars[index];
                ShopResourceText.Set(feedback, offer.Name + " добавлен в состав · −" + offer.Price + " металла");
                Refresh();
            }
            else
                ShopResourceText.Set(feedback, "Покупка не выполнена. Проверьте металл и свободное место в составе.");
        }

        /// <summary>
        /// Walks the non-null offers in order against the existing cards. Cards for [X, Y] against
        /// a list [X, null, Y] gives index 2 == 2, so nothing changed. A null list counts as
        /// changed only when cards exist.
        /// </summary>
        bool CatalogChanged(IReadOnlyList<WagonShopOffer> list)
        {
            // Карточки пересоздаются только при замене набора предложений,
            // а не при каждом обновлении.
            int index = 0;
            if (list != null)
                foreach (var offer in list)
                {
                    if (offer == null) continue;
                    if (index >= offers.Count || offers[index].Offer != offer) return true;
                    index++;
                }

            return index != offers.Count;
        }

        void BuildCatalog(IReadOnlyList<WagonShopOffer> list)
        {
            // Old cards and their elements are discarded together, so the offers list and the
            // catalog children stay in step.
            offers.Clear();
            catalog.Clear();
            if (list == null) return;
            int created = 0;
            foreach (var offer in list)
            {
                if (offer == null) continue;
                var entry = new OfferCard { Offer = offer, Root = new VisualElement() };
                entry.Root.AddToClassList("train-offer");
                catalog.Add(entry.Root);
                entry.Image = new Image { sprite = offer.Portrait, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                entry.Image.AddToClassList("train-offer-image");
                entry.Root.Add(entry.Image);
                // The running counter, not the list index, gives unique element names because null
                // offers are skipped.
                entry.Name = Text(entry.Root, "train-offer-name-" + created, "shop-name");
                entry.Description = Text(entry.Root, "train-offer-description-" + created, "shop-stats");
                entry.Price = Text(entry.Root, "train-price-" + created, "weapon-price");
                entry.Buy = Button(entry.Root, "train-buy-" + created, "weapon-buy");
                entry.Buy.clicked += () => Buy(offer);
                offers.Add(entry);
                created++;
            }
        }

        public void Refresh()
        {
            // Without a run, its view or the player train, nothing is updated and the previous
            // state stays on screen.
            if (!run || !run.View || !run.View.PlayerTrain) return;
            var train = run.View.PlayerTrain;
            var catalogAsset = run.WagonShop;
            // Ссылка на удалённый вагон больше не должна
            // блокировать порядок или создать ложный фокус при следующем заходе.
            if (!run.OwnsWagon(selected))
                selected = train.Cars.Count > 0 ? train.Cars[0] : null;
            // MaxTrainCars is raised to at least 1. Without a catalog asset the limit equals the
            // current count, so every card reads as the train limit being reached.
            int maxCars = catalogAsset ? Mathf.Max(1, catalogAsset.MaxTrainCars) : train.Cars.Count;
            count.text = "СОСТАВ · " + train.Cars.Count + " / " + maxCars + " · включая локомотив";

            // Removals are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            var removed = new List<TrainCar>();
            foreach (var pair in carButtons)
                if (!run.OwnsWagon(pair.Key)) removed.Add(pair.Key);
            foreach (var car in removed)
            {
                carButtons[car].RemoveFromHierarchy();
                carButtons.Remove(car);
            }

            for (int i = 0; i < train.Cars.Count; i++)
            {
                var car = train.Cars[i];
                if (!car) continue;
                if (!carButtons.TryGetValue(car, out var button))
                {
                    // The entity id keeps element names distinct for wagons of the same type.
                    button = Button(lineup, "train-select-" + car.GetEntityId(), "train-car");
                    var captured = car;
                    button.clicked += () => Select(captured);
                    button.RegisterCallback<PointerEnterEvent>(_ => ShowWagonInfo(captured, button));
                    button.RegisterCallback<PointerLeaveEvent>(_ => wagonInfo.style.display = DisplayStyle.None);
                    // The preview sprite comes from a child named "Body"; without it the image
                    // stays blank.
                    var bodyTransform = car.transform.Find("Body");
                    var body = bodyTransform ? bodyTransform.GetComponent<SpriteRenderer>() : null;
                    var picture = new Image { sprite = body ? body.sprite : null, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                    picture.AddToClassList("train-car-image");
                    button.Add(picture);
                    Text(button, "train-name-" + car.GetEntityId(), "train-car-name");
                    carButtons.Add(car, button);
                }

                // Локально меняется только позиция ячейки, без перестроения поля.
                if (lineup.IndexOf(button) != i) lineup.Insert(i, button);
                // Q<Label> finds the name label added on creation, since the Image child is not a
                // Label. Numbering is 1-based to match the order hint.
                button.Q<Label>().text = (i + 1) + ". " + (car.Settings ? car.Settings.DisplayName : car.name) + " · ур. " + car.Level;
                button.EnableInClassList("active", car == selected);
            }

            selection.text = selected ? "№" + (train.Cars.IndexOf(selected) + 1) + " · " + (selected.Settings ? selected.Settings.DisplayName : selected.name) : "Выберите вагон";
            if (RogueRun.IsLocomotive(selected)) selection.text += " · закреплён справа";
            // Arrow availability comes only from the run's rules, including the locomotive being
            // fixed on the right.
            left.SetEnabled(run.CanMoveWagon(selected, -1));
            right.SetEnabled(run.CanMoveWagon(selected, 1));

            var shopWagons = run.ShopWagons;
            if (CatalogChanged(shopWagons)) BuildCatalog(shopWagons);
            empty.text = run.UsesRandomShop ? "Вагонов в этой поставке больше нет. Обновите товары или посетите другую станцию." :
                                                "В каталоге пока нет вагонов.";
            // The empty message shows only when no cards were built, and its wording depends on
            // whether offers come from a random supply.
            empty.style.display = offers.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var entry in offers)
            {
                var offer = entry.Offer;
                entry.Image.sprite = offer.Portrait;
                entry.Name.text = offer.Name;
                // Card stats describe level 1 of the prefab's settings; without a prefab or
                // settings only the description is shown.
                var level = offer.Prefab && offer.Prefab.Settings ? offer.Prefab.Settings.GetLevel(1) : null;
                entry.Description.text = offer.Description + (level != null ? "\nУр. 1 · HP " + level.MaxHealth.ToString("0.#") + (level.CrewCapacity > 0 ? " · мест: " + level.CrewCapacity : "") : "");
                ShopResourceText.Set(entry.Price, offer.Price + " металла");
                // Text precedence: invalid offer, then full train, then the shortfall (price 120,
                // metal 80 gives "Не хватает 40"), else "buy". The enabled state comes separately
                // from CanBuyWagon.
                entry.Buy.text = !offer.Valid ? "Недоступно" : train.Cars.Count >= maxCars ? "Достигнут лимит состава" : run.Metal < offer.Price ? "Не хватает " + (offer.Price - run.Metal) : "Купить вагон";
                entry.Buy.SetEnabled(run.CanBuyWagon(offer));
            }
            // Runs on every refresh, so this warning replaces any purchase or move message while
            // the catalog asset is missing.
            if (!catalogAsset)
                ShopResourceText.Set(feedback, "Каталог вагонов не задан в RunSettings.");
        }

        /// <summary>
        /// Короткая сводка вагона под курсором: уровень, прочность и назначение.
        /// </summary>
        void ShowWagonInfo(TrainCar car, Button anchor)
        {
            // Later checks override earlier ones. Crew capacity wins over healing, healing over
            // the weapon mount, and the mount over the locomotive note.
            var wagon = car.GetComponent<WorkWagon>();
            var extra = RogueRun.IsLocomotive(car) ? "Закреплён справа" : "";
            if (wagon && wagon.Mount) extra = wagon.Settings ? "Оружие: " + wagon.Settings.DisplayName : "Оружие не установлено";
            if (wagon && wagon.Job == WagonJob.Medical) extra = $"Лечение: {wagon.HealingPerSecond:0.#} HP/с";
            if (car.LevelSettings != null && car.LevelSettings.CrewCapacity > 0) extra = $"Мест экипажа: {car.LevelSettings.CrewCapacity}";
            wagonInfo.text = ((car.Settings ? car.Settings.DisplayName : car.name) + " · ур. " + car.Level) + $"\nHP: {car.Health:0.#} / {car.MaxHealth:0.#}";
            if (extra.Length > 0) wagonInfo.text += "\n" + extra;

            // Низ кнопки вагона переводится в локальные координаты Root,
            // подсказка центрируется под ней и не выходит за границы.
            var local = Root.WorldToLocal(new Vector2(anchor.worldBound.center.x, anchor.worldBound.yMax));
            float width = Mathf.Min(260f, Root.resolvedStyle.width);
            wagonInfo.style.width = width;
            // With Root 800 wide and the anchor centre at 100, the left edge is 100 − 130 = −30,
            // clamped to 0. If Root is narrower than 260, the panel takes the full width at 0.
            wagonInfo.style.left = Mathf.Clamp(local.x - width * 0.5f, 0f, Root.resolvedStyle.width - width);
            // The upper bound keeps a 78-pixel band at the bottom of Root for the panel; in short
            // roots it falls to 0.
            wagonInfo.style.top = Mathf.Clamp(local.y + 6f, 0f, Mathf.Max(0f, Root.resolvedStyle.height - 78f));
            wagonInfo.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Keeps each offer with its elements so Refresh can change texts and button states without
        /// recreating the card.
        /// </summary>
        sealed class OfferCard
        {
            public WagonShopOffer Offer;
            public VisualElement Root;
            public Image Image;
            public Label Name;
            public Label Description;
            public Label Price;
            public Button Buy;
        }
    }
}
