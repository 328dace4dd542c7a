/*
 * Builds and updates a UI Toolkit panel for fitting cannons onto the player's weapon wagons while
 * in the shop. The constructor creates, once, a row for wagon selector buttons, a scroll area
 * holding a panel for the selected wagon's current weapon, a container for purchase cards and a
 * fixed set of storage-slot cards. Refresh first makes sure the selected wagon is still a weapon
 * wagon, syncs one selector button per weapon wagon, rebuilds purchase cards only when the offer
 * list changes, and then rewrites every label, style class and enabled state from the run. Card
 * buttons call the run's buy, store and install methods, which return success as bool, and the
 * view turns that into feedback text. Storage mode swaps the purchase cards for the storage cards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    public sealed class WeaponShopView
    {
        /// <summary>
        /// Source of all state; every Refresh re-reads train, storage, metal and offers from it
        /// rather than caching them.
        /// </summary>
        private readonly RogueRun run;
        public readonly VisualElement Root;
        private readonly ScrollView offersScroll;
        private readonly VisualElement slots, cards, current, storageCards;
        private readonly Label empty, currentTitle, currentStats, replacementNote, feedback, catalogHeading;
        private readonly Button storeCurrent;
        private readonly UnityEngine.UIElements.Image currentImage;
        /// <summary>
        /// One selector button per weapon wagon, kept across refreshes so buttons and their click
        /// handlers are reused; entries are dropped once the run no longer owns that wagon.
        /// </summary>
        private readonly Dictionary<TrainCar, Button> wagonButtons = new Dictionary<TrainCar, Button>();
        /// <summary>
        /// Scratch list reused by Refresh to collect dead keys, because a Dictionary can't be
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<TrainCar> removed = new List<TrainCar>();
        /// <summary>
        /// items holds purchase cards in the same order as the non-null offers, which OffersChanged
        /// relies on; stored holds one card per storage slot, list index equals slot number.
        /// </summary>
        private readonly List<Card> items = new List<Card>(), stored = new List<Card>();
        /// <summary>
        /// Wagon targeted by every buy, store and install action; null when the train has no weapon
        /// wagon.
        /// </summary>
        private TrainCar selected;
        private bool storageMode;

        /// <summary>
        /// Element handles for one card so Refresh can rewrite text without querying the tree;
        /// Offer and Price are set only on purchase cards, storage cards leave them null.
        /// </summary>
        private sealed class Card
        {
            public WeaponShopOffer Offer;
            public VisualElement Root;
            public UnityEngine.UIElements.Image Icon;
            public Label Name, Description, Damage, Reload, Accuracy, Price;
            public Button Buy;
        }

        /// <summary>
        /// Labels ignore picking so clicks fall through to whatever lies beneath them.
        /// </summary>
        private static Label Text(VisualElement parent, string name, string css)
        {
            var label = new Label { name = name, pickingMode = PickingMode.Ignore };
            label.AddToClassList(css); parent.Add(label); return label;
        }

        /// <summary>
        /// Non-focusable buttons do not take keyboard focus when clicked.
        /// </summary>
        private static Button Button(VisualElement parent, string name, string css)
        {
            var b = new Button { name = name }; b.focusable = false; b.AddToClassList(css); parent.Add(b); return b;
        }

        /// <summary>
        /// Children are added in display order; feedback is created mid-way but added to Root after
        /// the scroll view, so it sits below the scrolling content.
        /// </summary>
        public WeaponShopView(VisualElement parent, RogueRun source)
        {
            run = source; Root = new VisualElement { name = "shop-weapons" }; Root.AddToClassList("weapon-shop"); parent.Add(Root);
            Text(Root, "weapon-slot-heading", "shop-section-title").text = "1. ВЫБЕРИТЕ ОРУЖЕЙНЫЙ ВАГОН";
            slots = new VisualElement { name = "weapon-slots" }; slots.AddToClassList("weapon-slots"); Root.Add(slots);
            offersScroll = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "weapon-offers-scroll",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            offersScroll.AddToClassList("weapon-offers-scroll");
            Root.Add(offersScroll);
            empty = Text(offersScroll, "weapon-shop-empty", "run-message");
            var body = new VisualElement();
            body.AddToClassList("weapon-body");
            offersScroll.Add(body);
            current = new VisualElement { name = "weapon-current" }; current.AddToClassList("weapon-current"); body.Add(current);
            currentImage = new UnityEngine.UIElements.Image
            {
                scaleMode = ScaleMode.ScaleToFit,
                pickingMode = PickingMode.Ignore
            };
            currentImage.AddToClassList("weapon-current-image");
            current.Add(currentImage);
            var currentDetails = new VisualElement();
            currentDetails.AddToClassList("shop-details");
            current.Add(currentDetails);
            currentTitle = Text(currentDetails, "weapon-current-title", "shop-name");
            currentStats = Text(currentDetails, "weapon-current-stats", "shop-stats");
            replacementNote = Text(currentDetails, "weapon-replacement-note", "weapon-replacement-note");
            storeCurrent = Button(currentDetails, "weapon-store-current", "weapon-store"); storeCurrent.clicked += StoreCurrent;
            Text(currentDetails, "weapon-stats-note", "weapon-stats-note").text =
                "Характеристики без экипажа.\nЗелёным — улучшение, оранжевым — снижение. Бонусы экипажа добавляются в бою.";
            var catalogArea = new VisualElement();
            catalogArea.AddToClassList("weapon-catalog-area");
            body.Add(catalogArea);
            catalogHeading = Text(catalogArea, "weapon-catalog-heading", "shop-section-title");
            feedback = Text(Root, "weapon-purchase-message", "weapon-purchase-message");
            cards = new VisualElement { name = "weapon-catalog" }; cards.AddToClassList("weapon-catalog");
            catalogArea.Add(cards);
            storageCards = new VisualElement { name = "weapon-storage" }; storageCards.AddToClassList("weapon-catalog"); catalogArea.Add(storageCards);
            // Four fixed storage cards, one per storage slot; slot is copied
            // so each lambda gets its own index instead of the shared loop variable.
            for (int i = 0; i < PlayerStorage.Capacity; i++)
            {
                int slot = i;
                var card = new Card
                {
                    Root = new VisualElement
                    {
                        name = "storage-slot-" + i
                    }
                };
                card.Root.AddToClassList("weapon-card");
                var cardHeader = new VisualElement();
                cardHeader.AddToClassList("weapon-card-header");
                card.Root.Add(cardHeader);
                card.Icon = new UnityEngine.UIElements.Image
                {
                    scaleMode = ScaleMode.ScaleToFit,
                    pickingMode = PickingMode.Ignore
                };
                card.Icon.AddToClassList("weapon-icon");
                cardHeader.Add(card.Icon);
                var details = new VisualElement();
                details.AddToClassList("shop-details");
                cardHeader.Add(details);
                card.Name = Text(details, "storage-name-" + i, "shop-name");
                card.Description = Text(details, "storage-description-" + i, "shop-stats");
                card.Damage = Text(card.Root, "storage-damage-" + i, "weapon-stat");
                card.Reload = Text(card.Root, "storage-reload-" + i, "weapon-stat");
                card.Accuracy = Text(card.Root, "storage-accuracy-" + i, "weapon-stat");
                // On storage cards the Buy button installs the stored weapon into the selected
                // wagon.
                card.Buy = Button(card.Root, "storage-equip-" + i, "weapon-buy");
                card.Buy.clicked += () => EquipStored(slot);
                storageCards.Add(card.Root);
                stored.Add(card);
            }
        }

        /// <summary>
        /// Only a real change clears feedback and scrolls back to the top; the cards themselves
        /// switch only on the next Refresh, so callers must refresh afterwards.
        /// </summary>
        public void SetStorageMode(bool value)
        {
            if (storageMode != value)
            {
                storageMode = value;
                ClearFeedback();
                offersScroll.scrollOffset = Vector2.zero;
            }
        }

        public void ClearFeedback() { ShopResourceText.Set(feedback, ""); }
        /// <summary>
        /// Clearing feedback first keeps a message about the previous wagon from showing next to
        /// the new one.
        /// </summary>
        private void Select(TrainCar car) { selected = car; ClearFeedback(); Refresh(); }

        /// <summary>
        /// The wagon number is the 1-based position in the whole train, so a wagon at index 2 of
        /// Cars is reported as №3; the price shown is the offer's.
        /// </summary>
        private void Buy(WeaponShopOffer offer)
        {
            if (run.BuyWeapon(selected, offer))
            {
                int index = run.View.PlayerTrain.Cars.IndexOf(selected);
                ShopResourceText.Set(
                    feedback,
                    "Установлено: " + offer.Name + " · вагон №" + (index + 1) +
                    " · −" + offer.Price + " металла");
            }
            else ShopResourceText.Set(feedback, "Покупка не выполнена. Проверьте выбранный вагон и доступный металл.");
        }

        /// <summary>
        /// Success or failure depends only on run.StoreWeapon; the failure text points at storage
        /// space.
        /// </summary>
        private void StoreCurrent()
        {
            if (run.StoreWeapon(selected))
                ShopResourceText.Set(feedback, "Пушка отправлена на склад. Оружейное место в вагоне свободно.");
            else ShopResourceText.Set(feedback, "Не удалось снять пушку: проверьте свободное место на складе.");
        }

        /// <summary>
        /// slot is the 0-based storage index bound when the card was built.
        /// </summary>
        private void EquipStored(int slot)
        {
            if (run.InstallStoredWeapon(selected, slot))
            {
                int index = run.View.PlayerTrain.Cars.IndexOf(selected);
                ShopResourceText.Set(feedback, "Пушка со склада установлена в вагон №" + (index + 1) + " · бесплатно");
            }
            else ShopResourceText.Set(feedback, "Не удалось установить пушку. Выберите оружейный вагон и занятую ячейку склада.");
        }

        /// <summary>
        /// Damage depends on run.IsQuickRun, so every damage figure and comparison in the view uses
        /// the run's current mode.
        /// </summary>
        private float Damage(CannonSettings settings)
        {
            return CannonWeapon.DamageFor(settings, run.IsQuickRun);
        }

        /// <summary>
        /// Unity object truthiness makes a null or destroyed settings asset fall back to the hint;
        /// accuracy is a fraction scaled to percent, e.g. 0.75 shows as 75%, and "0.#" keeps at
        /// most one decimal, so 12.34 shows as 12.3.
        /// </summary>
        private string Stats(CannonSettings s)
        {
            if (!s) return "Можно установить любую пушку из каталога.";
            return $"Урон {Damage(s):0.#} · перезарядка {s.ReloadDuration:0.#} с · точность {s.BaseAccuracy * 100:0.#}%";
        }

        /// <summary>
        /// Writes "caption: value" and, when an old value exists and differs by more than 0.001, a
        /// signed delta; e.g. reload 3 against old 4.5 with suffix " с" gives "(-1.5 с)", and since
        /// lowerBetter is true that gets stat-better. With no old value both colour classes are
        /// cleared.
        /// </summary>
        private static void Compare(Label label, string caption, float value, float? old, string suffix, bool lowerBetter = false)
        {
            float diff = old.HasValue ? value - old.Value : 0;
            label.text = $"{caption}: {value:0.#}{suffix}" +
                (old.HasValue && Mathf.Abs(diff) > 0.001f ?
                    $"  ({(diff > 0 ? "+" : "")}{diff:0.#}{suffix})" : "");
            bool changed = old.HasValue && Mathf.Abs(diff) > 0.001f;
            label.EnableInClassList("stat-better", changed && (lowerBetter ? diff < 0 : diff > 0));
            label.EnableInClassList("stat-worse", changed && (lowerBetter ? diff > 0 : diff < 0));
        }

        /// <summary>
        /// Compares by reference and order while skipping nulls exactly as BuildOffers does, so
        /// offers [A, null, B] against cards [A, B] count as unchanged; a null list matches only an
        /// empty card list.
        /// </summary>
        private bool OffersChanged(IReadOnlyList<WeaponShopOffer> offers)
        {
            int count = 0;
            if (offers != null)
                foreach (WeaponShopOffer offer in offers)
                {
                    if (offer == null) continue;
                    if (count >= items.Count || items[count].Offer != offer) return true;
                    count++;
                }
            return count != items.Count;
        }

        /// <summary>
        /// Discards all purchase cards and rebuilds them; each click lambda captures its own
        /// foreach offer, and index counts only non-null offers for element names.
        /// </summary>
        private void BuildOffers(IReadOnlyList<WeaponShopOffer> offers)
        {
            items.Clear();
            cards.Clear();
            if (offers == null) return;
            int index = 0;
            foreach (WeaponShopOffer offer in offers)
            {
                if (offer == null) continue;
                var item = new Card
                {
                    Offer = offer,
                    Root = new VisualElement()
                };
                item.Root.AddToClassList("weapon-card");
                var header = new VisualElement();
                header.AddToClassList("weapon-card-header");
                item.Root.Add(header);
                item.Icon = new UnityEngine.UIElements.Image
                {
                    scaleMode = ScaleMode.ScaleToFit,
                    pickingMode = PickingMode.Ignore
                };
                item.Icon.AddToClassList("weapon-icon");
                header.Add(item.Icon);
                var details = new VisualElement();
                details.AddToClassList("shop-details");
                header.Add(details);
                item.Name = Text(details, "weapon-name-" + index, "shop-name");
                item.Description = Text(details, "weapon-description-" + index, "shop-stats");
                item.Damage = Text(item.Root, "weapon-damage-" + index, "weapon-stat");
                item.Reload = Text(item.Root, "weapon-reload-" + index, "weapon-stat");
                item.Accuracy = Text(item.Root, "weapon-accuracy-" + index, "weapon-stat");
                item.Price = Text(item.Root, "weapon-price-" + index, "weapon-price");
                item.Buy = Button(item.Root, "weapon-buy-" + index, "weapon-buy");
                item.Buy.clicked += () => Buy(offer);
                cards.Add(item.Root);
                items.Add(item);
                index++;
            }
        }

        /// <summary>
        /// Order matters: the selection is repaired first because every later step reads selected.
        /// </summary>
        public void Refresh()
        {
            // Unity-object checks; without a run, view or player train nothing is touched.
            if (!run || !run.View || !run.View.PlayerTrain) return;
            // If the selected wagon is gone or no longer a weapon wagon, the first weapon wagon in
            // train order is taken; selected stays null if there is none.
            if (!run.OwnsWeaponWagon(selected))
            {
                selected = null;
                foreach (var car in run.View.PlayerTrain.Cars)
                    if (run.OwnsWeaponWagon(car)) { selected = car; break; }
            }
            // Drop buttons for wagons the run no longer owns as weapon wagons.
            removed.Clear();
            foreach (var pair in wagonButtons)
                if (!run.OwnsWeaponWagon(pair.Key)) removed.Add(pair.Key);
            foreach (var car in removed)
            {
                wagonButtons[car].RemoveFromHierarchy();
                wagonButtons.Remove(car);
            }
            // carNumber counts every car, not just weapon wagons, so a weapon wagon third in the
            // train reads "Вагон №3".
            int carNumber = 0;
            foreach (var car in run.View.PlayerTrain.Cars)
            {
                carNumber++;
                if (!run.OwnsWeaponWagon(car)) continue;
                if (!wagonButtons.TryGetValue(car, out var b))
                {
                    // The entity id keeps each button's name unique per wagon.
                    b = Button(slots, "weapon-slot-" + car.GetEntityId(), "weapon-slot");
                    var chosen = car;
                    b.clicked += () => Select(chosen);
                    wagonButtons.Add(car, b);
                }
                // Bringing each button to front in train order re-sorts the row, so a newly
                // appended button still ends up at its wagon's position.
                b.BringToFront();
                var mounted = car.GetComponent<WeaponMount>().InstalledWeapon;
                b.text = "Вагон №" + carNumber + " · " +
                    (mounted && mounted.Settings ? mounted.Settings.DisplayName : "Пустое место");
                b.EnableInClassList("active", car == selected);
            }
            var offers = run.ShopWeapons;
            // Rebuilding only on change keeps existing card elements alive across ordinary
            // refreshes.
            if (OffersChanged(offers)) BuildOffers(offers);
            // Priority: no weapon wagon first; otherwise, in catalog mode with no cards, the text
            // depends on whether the shop is random; otherwise the empty string hides the label
            // below.
            empty.text = !selected ? "В вашем составе нет оружейных вагонов." :
                (!storageMode && items.Count == 0
                    ? (run.UsesRandomShop
                        ? "Пушек в этой поставке больше нет. Обновите товары или посетите другую станцию."
                        : "В магазине пока нет оружия.")
                    : "");
            empty.style.display = empty.text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            current.style.display = selected ? DisplayStyle.Flex : DisplayStyle.None;
            // equipped is null with no wagon or empty mount; currentSettings is then null too, so
            // Stats shows the hint and comparisons show no deltas.
            var equipped = selected ? selected.GetComponent<WeaponMount>().InstalledWeapon : null;
            var currentSettings = equipped ? equipped.Settings : null;
            var currentRenderer = equipped
                ? equipped.GetComponent<UnityEngine.SpriteRenderer>()
                : null;
            currentImage.sprite = currentRenderer ? currentRenderer.sprite : null;
            currentTitle.text = currentSettings
                ? "Сейчас установлена: " + currentSettings.DisplayName
                : "Сейчас: пустое оружейное место";
            currentStats.text = Stats(currentSettings);
            // In storage mode installing is free and a mounted weapon takes the same storage slot;
            // in buy mode replacing needs a free slot, e.g. Capacity 4 with 1 stored shows "3 /
            // 4".
            replacementNote.text = storageMode
                ? (equipped
                    ? "Установка бесплатна. Текущая пушка займёт ту же ячейку склада — обмен возможен даже при полном складе."
                    : "Установка бесплатна. Ячейка установленной пушки освободится.")
                : (equipped
                    ? (run.Storage.Full
                        ? "Склад заполнен (4 / 4). Для покупки с заменой нужно свободное место под текущую пушку."
                        : "При покупке текущая пушка отправится на склад. Свободных мест: " +
                          (PlayerStorage.Capacity - run.Storage.Count) + " / " +
                          PlayerStorage.Capacity + ".")
                    : "Покупка сразу установит пушку в пустое место, ячейка склада не нужна.");
            // Text only reflects a full storage; whether the button works comes from
            // run.CanStoreWeapon, and it is hidden when nothing is mounted.
            storeCurrent.text = run.Storage.Full ? "Склад заполнен" : "Снять на склад";
            storeCurrent.style.display = equipped ? DisplayStyle.Flex : DisplayStyle.None;
            storeCurrent.SetEnabled(run.CanStoreWeapon(selected));
            // Exactly one of the two card sets is visible in each mode.
            cards.style.display = storageMode ? DisplayStyle.None : DisplayStyle.Flex;
            storageCards.style.display = storageMode ? DisplayStyle.Flex : DisplayStyle.None;
            catalogHeading.text = storageMode
                ? "2. СКЛАД · " + run.Storage.Count + " / " + PlayerStorage.Capacity + " МЕСТ"
                : "2. КУПИТЕ И УСТАНОВИТЕ ПУШКУ";
            // Purchase cards are rewritten on every refresh because metal, storage and the
            // selected wagon change without the offer list changing.
            if (!storageMode)
            {
                foreach (var item in items)
                {
                    var offer = item.Offer;
                    var settings = offer.Settings;
                    // owned marks the card with the equipped class.
                    bool owned = run.HasWeapon(selected, offer);
                    item.Icon.sprite = offer.Portrait;
                    item.Name.text = offer.Name;
                    item.Description.text = offer.Description;
                    if (settings)
                    {
                        // Deltas are against the selected wagon's current weapon; a null old value
                        // leaves them and their colours out.
                        Compare(item.Damage, "Урон", Damage(settings),
                                currentSettings ? Damage(currentSettings) : (float?)null, "");
                        Compare(item.Reload, "Перезарядка", settings.ReloadDuration,
                                currentSettings ? currentSettings.ReloadDuration : (float?)null, " с", true);
                        Compare(item.Accuracy, "Точность", settings.BaseAccuracy * 100,
                                currentSettings ? currentSettings.BaseAccuracy * 100 : (float?)null, "%");
                    }
                    else
                    {
                        item.Damage.text = "Нет настроек оружия";
                        item.Reload.text = "";
                        item.Accuracy.text = "";
                    }
                    ShopResourceText.Set(item.Price, offer.Price + " металла");
                    item.Root.EnableInClassList("equipped", owned);
                    // Label priority: invalid offer, no wagon, already installed, full storage
                    // with a weapon to displace, short on metal (price 120 with 90 metal gives "Не
                    // хватает 30 металла"), then buy-and-replace or buy-and-install.
                    item.Buy.text = !offer.Valid
                        ? "Недоступно"
                        : !selected
                            ? "Нет оружейного вагона"
                            : owned
                                ? "Уже установлена"
                                : equipped && run.Storage.Full
                                    ? "Склад заполнен (4 / 4)"
                                    : run.Metal < offer.Price
                                        ? "Не хватает " + (offer.Price - run.Metal) + " металла"
                                        : (equipped ? "Купить и заменить" : "Купить и установить");
                    // Enabled state is decided by the run, not by the label logic above.
                    item.Buy.SetEnabled(run.CanBuyWeapon(selected, offer));
                }
            }
            if (storageMode)
            {
                // Loop index is also the storage slot passed to the run.
                for (int slot = 0; slot < stored.Count; slot++)
                {
                    var item = stored[slot];
                    var weapon = run.Storage.GetWeapon(slot);
                    var settings = weapon ? weapon.Settings : null;
                    var renderer = weapon
                        ? weapon.GetComponent<UnityEngine.SpriteRenderer>()
                        : null;
                    item.Icon.sprite = renderer ? renderer.sprite : null;
                    // Falls back to the weapon object's name when it has no settings, and to a
                    // free-slot label when the slot is empty.
                    item.Name.text = settings ? settings.DisplayName
                        : weapon ? weapon.name : "Свободное место";
                    item.Description.text = "Ячейка " + (slot + 1) +
                        (weapon ? " · установка бесплатно" : " · можно хранить одну пушку");
                    // empty-storage styles slots that hold no weapon.
                    item.Root.EnableInClassList("empty-storage", !weapon);
                    if (settings)
                    {
                        Compare(item.Damage, "Урон", Damage(settings),
                            currentSettings ? Damage(currentSettings) : (float?)null, "");
                        Compare(item.Reload, "Перезарядка", settings.ReloadDuration,
                            currentSettings ? currentSettings.ReloadDuration : (float?)null, " с", true);
                        Compare(item.Accuracy, "Точность", settings.BaseAccuracy * 100,
                            currentSettings ? currentSettings.BaseAccuracy * 100 : (float?)null, "%");
                    }
                    else { item.Damage.text = ""; item.Reload.text = ""; item.Accuracy.text = ""; }
                    // A mounted weapon makes the action a swap; the run decides through
                    // CanInstallStoredWeapon whether it is allowed.
                    item.Buy.text = !weapon ? "Пусто"
                        : !selected ? "Нет оружейного вагона"
                        : equipped ? "Поменять местами" : "Установить бесплатно";
                    item.Buy.SetEnabled(run.CanInstallStoredWeapon(selected, slot));
                }
            }
        }
    }
}
