/*
 * Builds and refreshes a UI Toolkit panel shown after an elite fight, offering three rewards: a
 * captured weapon, training experience for one crew member in a chosen skill, or extra metal. The
 * constructor builds the whole element tree once under the "hud" element and subscribes to
 * run.Changed. Invalidate only raises a dirty flag, so nothing is redrawn until Update is called,
 * which re-reads RogueRun and rewrites every label, dropdown and button state. The dropdown
 * callbacks store the selection and redraw at once. The claim buttons pass the current person and
 * skill to run.ChooseEliteReward, and Dispose unsubscribes and detaches the panel.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    public sealed class EliteRewardView
    {
        private readonly RogueRun run;
        private readonly VisualElement root;
        private readonly Label summary;
        private readonly Image weaponImage;
        private readonly Label weaponName;
        private readonly Label weaponDetail;
        private readonly DropdownField personField;
        private readonly DropdownField skillField;
        private readonly Label trainingDetail;
        private readonly Label metalValue;
        private readonly Label error;
        private readonly Label footnote;
        /// <summary>
        /// Both arrays are indexed by (int)EliteRewardKind: Claim fills each slot, and Update walks
        /// indices 0..2 and casts them back to the kind.
        /// </summary>
        private readonly Button[] claims = new Button[3];
        private readonly Label[] reasons = new Label[3];
        /// <summary>
        /// Rebuilt on every redraw from run.EventCrew(), so personField.index maps straight into
        /// this list.
        /// </summary>
        private readonly List<CrewAgent> people = new List<CrewAgent>();
        private CrewAgent person;
        private CrewSkill skill;
        /// <summary>
        /// The offer last drawn; a different offer resets the crew and skill selection.
        /// </summary>
        private EliteRewardOffer shown;
        /// <summary>
        /// Starts true so the first Update call draws the panel even before any Changed event.
        /// </summary>
        private bool dirty = true;

        public EliteRewardView(VisualElement documentRoot, RogueRun source)
        {
            run = source;
            root = new VisualElement { name = "elite-reward" };
            root.AddToClassList("elite-reward");
            root.AddToClassList("interactive");
            documentRoot.Q("hud").Add(root);

            var scroll = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "elite-scroll",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            scroll.AddToClassList("elite-scroll");
            root.Add(scroll);

            var content = new VisualElement();
            content.AddToClassList("elite-content");
            scroll.Add(content);

            var header = new VisualElement();
            header.AddToClassList("elite-header");
            content.Add(header);

            var emblem = new RouteMapIcon(RouteNodeKind.Elite);
            emblem.AddToClassList("elite-emblem");
            header.Add(emblem);
            Text(header, "ЭЛИТНЫЙ ПРОТИВНИК ПОБЕЖДЁН", "elite-heading");
            summary = Text(header, "", "elite-subtitle");

            var cards = new VisualElement();
            cards.AddToClassList("elite-cards");
            content.Add(cards);

            var weapon = Card(cards, "ТРОФЕЙНАЯ ПУШКА");
            weaponImage = new Image { scaleMode = ScaleMode.ScaleToFit };
            weaponImage.AddToClassList("elite-picture");
            weapon.Add(weaponImage);
            weaponName = Text(weapon, "", "elite-value");
            weaponDetail = Text(weapon, "", "elite-detail");
            Claim(weapon, EliteRewardKind.Weapon, "Забрать на склад");

            var training = Card(cards, "ОБУЧЕНИЕ ЭКИПАЖА");
            Text(training, "Навык на ваш выбор", "elite-value");
            Text(training, "Опыт получает один выживший. Раса не меняет количество опыта.", "elite-detail");
            var controls = new VisualElement();
            controls.AddToClassList("elite-controls");
            training.Add(controls);
            personField = new DropdownField("Член экипажа") { name = "elite-person" };
            skillField = new DropdownField("Навык") { name = "elite-skill" };
            controls.Add(personField);
            controls.Add(skillField);
            personField.RegisterValueChangedCallback(e =>
            {
                // The bounds check skips indices that do not map to a crew member, such as -1 when
                // the dropdown has no choices.
                if (personField.index >= 0 && personField.index < people.Count)
                {
                    person = people[personField.index];
                    // A dropdown change does not raise run.Changed, so the flag is set here to
                    // make Update redraw the skill levels and experience text for the new
                    // selection.
                    dirty = true;
                    Update();
                }
            });
            skillField.RegisterValueChangedCallback(e =>
            {
                // Only four skills are offered, and the dropdown index is cast directly to
                // CrewSkill.
                if (skillField.index >= 0 && skillField.index < 4)
                {
                    skill = (CrewSkill)skillField.index;
                    dirty = true;
                    Update();
                }
            });
            trainingDetail = Text(training, "", "elite-detail");
            Claim(training, EliteRewardKind.Training, "Обучить выбранного");

            var spoils = Card(cards, "ЗАПАС МЕТАЛЛА");
            var icon = new RouteMapIcon(RouteNodeKind.Salvage);
            icon.AddToClassList("elite-glyph");
            spoils.Add(icon);
            metalValue = Text(spoils, "", "elite-value");
            Text(spoils, "Дополнительно к награде за бой. Потратьте в магазине на покупки, ремонт или улучшения.", "elite-detail");
            Claim(spoils, EliteRewardKind.Metal, "Забрать металл");

            error = Text(content, "", "elite-error");
            footnote = Text(content, "", "elite-footnote");
            // Adds the narrow-layout class whenever the panel is narrower than 850 pixels and
            // removes it otherwise.
            root.RegisterCallback<GeometryChangedEvent>(e =>
                root.EnableInClassList("elite-narrow", e.newRect.width < 850f));
            // Must be paired with the unsubscribe in Dispose.
            run.Changed += Invalidate;
            Update();
        }

        private static Label Text(VisualElement parent, string value, string css)
        {
            var label = new Label(value);
            label.AddToClassList(css);
            parent.Add(label);
            return label;
        }

        private VisualElement Card(VisualElement parent, string title)
        {
            var card = new VisualElement();
            card.AddToClassList("elite-card");
            parent.Add(card);
            Text(card, title, "elite-card-title");
            return card;
        }

        private void Claim(VisualElement card, EliteRewardKind kind, string text)
        {
            var spacer = new VisualElement();
            spacer.AddToClassList("elite-spacer");
            card.Add(spacer);
            int index = (int)kind;
            reasons[index] = Text(card, "", "elite-blocked");
            // The lambda reads the person and skill fields when clicked, so it sends the current
            // selection, not the values from construction.
            claims[index] = new Button(() => run.ChooseEliteReward(kind, person, skill))
                { name = "elite-claim-" + index, text = text, focusable = false };
            claims[index].AddToClassList("elite-claim");
            card.Add(claims[index]);
        }

        private void Invalidate()
        {
            dirty = true;
        }

        public void Update()
        {
            // Skips all work when neither the run nor the dropdowns have changed since the last
            // draw.
            if (!dirty)
                return;
            dirty = false;
            var offer = run.PendingEliteReward;
            // The panel is hidden unless the run is in the elite reward phase and an offer exists.
            bool visible = run.Phase == RunPhase.EliteReward && offer != null;
            root.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible)
                return;
            // Compared by reference. A new offer clears the person, who is then set to the first
            // crew member below, and sets the skill back to Repair.
            if (shown != offer)
            {
                shown = offer;
                person = null;
                skill = CrewSkill.Repair;
            }
            summary.text = "За бой уже получено: +" + run.LastReward +
                " металла. Выберите ещё один трофей.";
            footnote.text = "Выберите одну награду. После выбора " +
                (run.Map != null ? "поезд вернётся на маршрут." : "откроется магазин.");

            var weapon = offer.Weapon;
            // If no weapon is offered, the image is cleared and the name falls back to the
            // unavailable text.
            weaponImage.sprite = weapon ?
                weapon.GetComponent<SpriteRenderer>()?.sprite : null;
            weaponName.text = weapon && weapon.Settings != null ?
                weapon.Settings.DisplayName : "Оружие недоступно";
            // Free slots are the capacity minus the stored count; for example, a capacity of 6
            // with 4 stored items reads "Свободно: 2 / 6.".
            weaponDetail.text = "Займёт 1 место на складе. Установка в магазине." +
                "\nСвободно: " + (PlayerStorage.Capacity - run.Storage.Count) +
                " / " + PlayerStorage.Capacity + ".";
            metalValue.text = "+" + offer.Metal + " металла";

            people.Clear();
            people.AddRange(run.EventCrew());
            // Keeps the earlier choice while that member is still in the crew list; otherwise it
            // picks the first member, or null when the list is empty.
            if (!people.Contains(person))
                person = people.FirstOrDefault();
            // Labels are numbered from 1, for example "1. name · race" for people[0].
            var labels = people.Select((p, i) => (i + 1) + ". " + p.DisplayName + " · " + p.RaceName)
                .ToList();
            personField.choices = labels;
            // SetValueWithoutNotify stops the value-changed callback from firing during the redraw
            // and starting another Update.
            personField.SetValueWithoutNotify(person ? labels[people.IndexOf(person)] : "Нет живого экипажа");
            personField.SetEnabled(people.Count > 0);
            var skillLabels = new List<string>();
            // The four skill labels get the current level appended only when a crew member is
            // selected.
            for (int i = 0; i < 4; i++)
                skillLabels.Add(CrewSkillSettings.SkillName((CrewSkill)i) +
                    (person ? " · ур. " + person.SkillLevel((CrewSkill)i) : ""));
            skillField.choices = skillLabels;
            skillField.SetValueWithoutNotify(skillLabels[(int)skill]);
            skillField.SetEnabled(person != null);

            // Called even when person is null, but the amount is shown only when someone is
            // selected.
            float amount = run.EliteTrainingExperience(person, skill);
            trainingDetail.text = person ?
                "+" + amount.ToString("0.##") + " XP · «" + CrewSkillSettings.SkillName(skill) +
                "»\nТекущий уровень: " + person.SkillLevel(skill) +
                " / 4. Опыт сверх максимума не добавляется." :
                "Для обучения нужен живой член экипажа.";

            for (int i = 0; i < 3; i++)
            {
                // An empty reason means the reward can be claimed; the same text is shown under
                // the button and as its tooltip.
                string reason = run.EliteRewardBlockReason((EliteRewardKind)i, person, skill);
                reasons[i].text = reason;
                claims[i].SetEnabled(reason.Length == 0);
                claims[i].tooltip = reason;
            }
            error.text = run.Error;
        }

        public void Dispose()
        {
            run.Changed -= Invalidate;
            root.RemoveFromHierarchy();
        }
    }
}
