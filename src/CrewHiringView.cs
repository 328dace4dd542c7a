/*
 * Builds and keeps current a crew recruitment panel: wagon buttons choose where a recruit will go,
 * and candidate cards show each candidate's race, four skill levels, price and a hire button.
 * Refresh is the main entry point. It re-checks the selected wagon, matches the wagon buttons to
 * the player's train, rebuilds the cards only when the run's candidate list has changed, and then
 * sets each hire button's label and enabled state. Hiring passes the current selection to
 * RogueRun.HireCrew. Hovering a card shows a race popup placed beside it. The constructor creates
 * every container the other methods fill, so it must run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>
    /// Player-specific shop panel for crew recruitment. The panel reads an immutable
    /// candidate list and delegates validation/charging to RogueRun.
    /// </summary>
    public sealed class CrewHiringView
    {
        private readonly RogueRun run;
        public readonly VisualElement Root;
        private readonly VisualElement slots;
        private readonly VisualElement cards;
        private readonly Label capacity;
        private readonly Label feedback;
        private readonly Label empty;
        private readonly VisualElement racePopup;
        /// <summary>
        /// Buttons are keyed by car so they survive between refreshes; Refresh drops entries for
        /// wagons the run no longer owns.
        /// </summary>
        private readonly Dictionary<TrainCar, Button> wagonButtons = new Dictionary<TrainCar, Button>();
        /// <summary>
        /// Mirrors run.CrewCandidates in the same order, which Changed relies on when it compares
        /// them index by index.
        /// </summary>
        private readonly List<Card> candidates = new List<Card>();
        /// <summary>
        /// Destination wagon for the next hire; it is null when no car can take a recruit, and
        /// Refresh re-validates it each time.
        /// </summary>
        private TrainCar selected;

        /// <summary>
        /// Holds a candidate together with its card and button so Refresh can restyle existing
        /// cards without rebuilding them.
        /// </summary>
        private sealed class Card
        {
            public CrewHireCandidate Candidate;
            public VisualElement Root;
            public Button Hire;
        }

        private static Label Text(VisualElement parent, string name, string css, string text = "")
        {
            // Labels are not picking targets, so pointer events go to the element underneath them.
            var label = new Label(text) { name = name, pickingMode = PickingMode.Ignore };
            label.AddToClassList(css);
            parent.Add(label);
            return label;
        }

        public CrewHiringView(VisualElement parent, RogueRun source)
        {
            run = source;
            Root = new VisualElement { name = "shop-hiring" };
            Root.AddToClassList("hiring-shop");
            parent.Add(Root);

            capacity = Text(Root, "hiring-capacity", "shop-section-title");
            var scroll = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "hiring-scroll",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            scroll.AddToClassList("hiring-scroll");
            Root.Add(scroll);

            Text(scroll, "hiring-destination-hint", "shop-section-title", "1. ВЫБЕРИТЕ ВАГОН ДЛЯ НОВИЧКА");
            slots = new VisualElement { name = "hiring-wagons" };
            slots.AddToClassList("weapon-slots");
            scroll.Add(slots);

            Text(scroll, "hiring-candidates-hint", "shop-section-title", "2. НАНИМАЙТЕ ЭКИПАЖ · новые кандидаты после следующей победы");
            empty = Text(scroll, "hiring-empty", "run-message");
            cards = new VisualElement { name = "hiring-candidates" };
            cards.AddToClassList("hiring-cards");
            scroll.Add(cards);
            Text(scroll, "hiring-skill-hint", "shop-stats", "Итоговые множители включают расу и навык. Зарядка и прицеливание усиливают бонус оператора пушки.");

            feedback = Text(Root, "hiring-feedback", "weapon-purchase-message");

            // Starts hidden and takes no pointer input; ShowRace fills it and makes it visible.
            racePopup = new VisualElement { name = "hire-race-popup", pickingMode = PickingMode.Ignore };
            racePopup.AddToClassList("panel");
            racePopup.AddToClassList("hire-race-popup");
            racePopup.style.display = DisplayStyle.None;
            Root.Add(racePopup);
            // Leaving the whole panel also hides the popup, in addition to each card's own leave
            // handler.
            Root.RegisterCallback<PointerLeaveEvent>(_ => HideRace());
        }

        private void HideRace()
        {
            racePopup.style.display = DisplayStyle.None;
        }

        private void ShowRace(RaceSettings race, VisualElement card, Vector2 pointer)
        {
            // A missing or destroyed race settings object fails Unity's bool check, and no popup
            // is shown.
            if (!race) return;
            racePopup.Clear();
            Text(racePopup, "race-title", "title", race.DisplayName);
            if (!string.IsNullOrWhiteSpace(race.Description))
                Text(racePopup, "race-description", "shop-stats", race.Description);

            // Set by the local Effect function whenever a row is added, so the neutral line
            // appears only when every multiplier is about 1.
            var hasEffects = false;
            Effect("Максимум HP", race.HealthMultiplier);
            Effect("Скорость движения", race.MovementMultiplier);
            Effect("Скорость ремонта", race.RepairMultiplier);
            Effect("Скорость тушения", race.ExtinguishMultiplier);
            Effect("Бонус оператора к зарядке", race.CannonReloadBonusMultiplier);
            Effect("Бонус оператора к точности", race.CannonAccuracyBonusMultiplier);
            Effect("Урон от огня", race.FireDamageMultiplier, true);
            Effect("Получаемое лечение", race.HealingReceivedMultiplier);
            if (!hasEffects) Text(racePopup, "race-neutral", "shop-stats", "Расовых модификаторов нет");

            racePopup.style.display = DisplayStyle.Flex;
            // Puts the popup to the right of the card, or to its left if it would overflow.
            // Example: Root width 400 gives popupWidth 270. A card at x 20 with width 150 gives
            // right 178, and 178 + 270 > 400, so left is -258, which is clamped to 0. Top follows
            // the pointer minus 32 and stays within [0, height − 180].
            var cardOrigin = Root.WorldToLocal(card.worldBound.position);
            var pointerOrigin = Root.WorldToLocal(pointer);
            var width = Root.resolvedStyle.width;
            var popupWidth = Mathf.Min(270f, width * 0.95f);
            var right = cardOrigin.x + card.worldBound.width + 8f;
            var left = right + popupWidth <= width ? right : cardOrigin.x - popupWidth - 8f;
            racePopup.style.left = Mathf.Clamp(left, 0f, Mathf.Max(0f, width - popupWidth));
            racePopup.style.top = Mathf.Clamp(pointerOrigin.y - 32f, 0f, Mathf.Max(0f, Root.resolvedStyle.height - 180f));

            // Skips multipliers near 1 and shows the rest as a signed percentage: 1.25 gives +25%
            // and 0.8 gives -20%. lowerIsBetter flips the bonus or penalty style for fire damage,
            // where a smaller value helps.
            void Effect(string label, float multiplier, bool lowerIsBetter = false)
            {
                if (Mathf.Approximately(multiplier, 1f)) return;
                hasEffects = true;
                var positive = lowerIsBetter ? multiplier < 1f : multiplier > 1f;
                Text(racePopup, "", positive ? "hire-race-bonus" : "hire-race-penalty",
                    label + " " + ((multiplier - 1f) * 100f).ToString("+0.##;-0.##") + "%");
            }
        }

        public void ClearFeedback()
        {
            ShopResourceText.Set(feedback, "");
            HideRace();
        }

        /// <summary>
        /// Refreshing after selection updates the active wagon style and re-checks every hire
        /// button against the new car.
        /// </summary>
        private void Select(TrainCar car)
        {
            selected = car;
            ClearFeedback();
            Refresh();
        }

        /// <summary>
        /// HireCrew does the validation and charging. On success this method only sets the message
        /// and returns; on failure it also calls Refresh.
        /// </summary>
        private void Hire(CrewHireCandidate candidate)
        {
            if (run.HireCrew(candidate, selected))
            {
                ShopResourceText.Set(feedback, candidate.Name + " принят в экипаж · −" + candidate.Price + " металла");
                return;
            }
            ShopResourceText.Set(feedback, "Найм не выполнен. Проверьте свободные места, металл и выбранный вагон.");
            Refresh();
        }

        /// <summary>
        /// Compares by reference and position, so a list with the same objects in the same order
        /// keeps the existing cards and avoids a rebuild.
        /// </summary>
        private bool Changed()
        {
            if (candidates.Count != run.CrewCandidates.Count) return true;
            for (var i = 0; i < candidates.Count; i++)
                if (candidates[i].Candidate != run.CrewCandidates[i]) return true;
            return false;
        }

        /// <summary>
        /// Recreates every card from run.CrewCandidates; index keeps element names unique within
        /// the panel.
        /// </summary>
        private void Build()
        {
            HideRace();
            candidates.Clear();
            cards.Clear();
            var index = 0;
            foreach (var candidate in run.CrewCandidates)
            {
                var card = new Card { Candidate = candidate, Root = new VisualElement { name = "hire-card-" + index } };
                card.Root.AddToClassList("hire-card");
                cards.Add(card.Root);
                // Copied to a local so the hover closure shows this card's race.
                var race = candidate.Race;
                card.Root.RegisterCallback<PointerEnterEvent>(e => ShowRace(race, card.Root, e.position));
                card.Root.RegisterCallback<PointerLeaveEvent>(_ => HideRace());

                var header = new VisualElement();
                header.AddToClassList("hire-header");
                card.Root.Add(header);
                Portrait(header, candidate.Race);

                var details = new VisualElement();
                details.AddToClassList("shop-details");
                header.Add(details);
                Text(details, "hire-name-" + index, "hire-name", candidate.Name);
                Text(details, "hire-race-" + index, "shop-stats",
                    candidate.Race ? candidate.Race.DisplayName : "Раса недоступна");

                // The loop casts 0 to 3 to CrewSkill, covering four skills. Each row shows the
                // level out of 4 and the combined race and skill multiplier.
                for (var s = 0; s < 4; s++)
                {
                    var skill = (CrewSkill)s;
                    var row = new VisualElement();
                    row.AddToClassList("hire-skill");
                    card.Root.Add(row);
                    Text(row, "hire-skill-level-" + index + "-" + s, "shop-name",
                        CrewSkillSettings.SkillName(skill) + " · ур. " + candidate.Level(skill) + " / 4");
                    Text(row, "hire-skill-total-" + index + "-" + s, "hire-skill-total",
                        "С учётом расы: ×" + candidate.TotalMultiplier(skill).ToString("0.##"));
                }

                var price = Text(card.Root, "hire-price-" + index, "weapon-price");
                ShopResourceText.Set(price, candidate.Price + " металла");
                // The closure captures this iteration's candidate, so each button hires its own
                // card's candidate.
                card.Hire = new Button(() => Hire(candidate))
                {
                    name = "hire-buy-" + index,
                    focusable = false
                };
                card.Hire.AddToClassList("weapon-buy");
                card.Root.Add(card.Hire);
                candidates.Add(card);
                index++;
            }
        }

        /// <summary>
        /// Shows only a region of the race icon, given as fractions of the sprite rect. An empty
        /// region falls back to a default, and the clamps keep it inside the sprite. scale makes
        /// the region 100 units tall.
        /// </summary>
        private static void Portrait(VisualElement parent, RaceSettings race)
        {
            var frame = new VisualElement { pickingMode = PickingMode.Ignore };
            frame.AddToClassList("hire-portrait");
            parent.Add(frame);
            if (!race || !race.Icon) return;

            var sprite = race.Icon;
            var region = race.PortraitRegion;
            if (region.width <= 0f || region.height <= 0f) region = new Rect(0.30f, 0.44f, 0.46f, 0.36f);
            region.x = Mathf.Clamp(region.x, 0f, 0.99f);
            region.y = Mathf.Clamp(region.y, 0f, 0.99f);
            region.width = Mathf.Clamp(region.width, 0.01f, 1f - region.x);
            region.height = Mathf.Clamp(region.height, 0.01f, 1f - region.y);

            var spriteRect = sprite.rect;
            var texture = sprite.texture;
            // Example: a 512-tall sprite with region height 0.36 gives scale ≈ 0.5425.
            var scale = 100f / (region.height * spriteRect.height);
            frame.style.width = region.width * spriteRect.width * scale;
            var image = new Image
            {
                image = texture,
                pickingMode = PickingMode.Ignore,
                scaleMode = ScaleMode.StretchToFill
            };
            image.AddToClassList("hire-portrait-image");
            frame.Add(image);
            image.style.width = texture.width * scale;
            image.style.height = texture.height * scale;
            // The whole texture is scaled and shifted negatively so the region's corner lands at
            // the frame's origin. The vertical offset is measured from the texture's top because
            // sprite rect y counts from the bottom. Example: with y 0.44 and height 0.36 on a full
            // 512 texture, top = -(512 − 0.8·512)·0.5425 ≈ -55.6.
            image.style.left = -(spriteRect.x + region.x * spriteRect.width) * scale;
            image.style.top = -(texture.height - spriteRect.y - (region.y + region.height) * spriteRect.height) * scale;
        }

        public void Refresh()
        {
            // Does nothing until the run, its view and the player train exist.
            if (!run || !run.View || !run.View.PlayerTrain) return;
            var count = run.CrewCount;
            var cap = run.CrewCapacity;
            capacity.text = "ЭКИПАЖ · " + count + " / " + cap + " мест" + (count < cap ? " · свободно: " + (cap - count) : " · добавьте или улучшите спальный вагон");
            // If the current choice cannot take a recruit, selects the first car in train order
            // that can, or null if there is none.
            if (!run.CanReceiveRecruit(selected))
            {
                selected = null;
                foreach (var car in run.View.PlayerTrain.Cars)
                {
                    if (!run.CanReceiveRecruit(car)) continue;
                    selected = car;
                    break;
                }
            }

            // Removals are collected first because changing the dictionary while enumerating it
            // throws.
            var removed = new List<TrainCar>();
            foreach (var pair in wagonButtons)
                if (!run.OwnsWagon(pair.Key)) removed.Add(pair.Key);
            foreach (var car in removed)
            {
                wagonButtons[car].RemoveFromHierarchy();
                wagonButtons.Remove(car);
            }

            // The number increases before the null check, so labels match train position even when
            // some slots are empty.
            var number = 0;
            foreach (var car in run.View.PlayerTrain.Cars)
            {
                number++;
                if (!car) continue;
                if (!wagonButtons.TryGetValue(car, out var button))
                {
                    var captured = car;
                    button = new Button(() => Select(captured)) { name = "hire-wagon-" + car.GetEntityId(), focusable = false };
                    button.AddToClassList("weapon-slot");
                    slots.Add(button);
                    wagonButtons[car] = button;
                }
                // Moving each button to the front in train order keeps the button row in the same
                // order as the cars.
                button.BringToFront();
                button.text = "№" + number + " · " + (car.Settings ? car.Settings.DisplayName : car.name);
                button.SetEnabled(run.CanReceiveRecruit(car));
                button.EnableInClassList("active", car == selected);
            }

            if (Changed()) Build();
            empty.text = candidates.Count == 0 ? "Нет доступных кандидатов. Проверьте настройки найма в RunSettings." : "";
            empty.style.display = candidates.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;

            foreach (var card in candidates)
            {
                var candidate = card.Candidate;
                card.Root.EnableInClassList("recruited", candidate.Hired);
                // The label reports the first failing condition in priority order, while the
                // enabled state comes from run.CanHireCrew.
                var text = candidate.Hired ? "В экипаже" :
                    !candidate.Valid ? "Недоступен" :
                    !selected ? "Нет целого вагона" :
                    count >= cap ? "Нет свободных мест" :
                    run.Metal < candidate.Price ? "Не хватает " + (candidate.Price - run.Metal) + " металла" : "Нанять";
                ShopResourceText.Set(card.Hire, text);
                card.Hire.SetEnabled(run.CanHireCrew(candidate, selected));
            }
        }
    }
}
