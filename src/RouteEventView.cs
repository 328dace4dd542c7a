/*
 * Builds and refreshes a panel that shows the run's active route event, up to three choices and
 * the outcome. The constructor builds the element tree under the "hud" element and subscribes to
 * run.Changed, which only marks the view dirty. The caller must call Update, which rebuilds the
 * texts only after a change or a selector edit. The selector callbacks store the chosen wagon,
 * crew member, skill and storage slot. These selections go to run.EventChoiceBlockReason to enable
 * the buttons and to run.ResolveEvent when a choice is clicked. Dispose unsubscribes and detaches
 * the panel.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    public sealed class RouteEventView
    {
        private readonly RogueRun run;
        private readonly VisualElement root;
        private readonly VisualElement content;
        private readonly VisualElement choices;
        private readonly Label title;
        private readonly Label description;
        private readonly Label resources;
        private readonly Label result;
        private readonly Label error;
        private readonly RouteEventArtwork artwork;
        private readonly DropdownField wagonField;
        private readonly Button continueButton;
        /// <summary>
        /// The button, title, detail and blocked-label arrays are parallel and indexed by choice
        /// 0–2. The three slots are fixed, and Update hides any slot at or past the event's
        /// ChoiceCount.
        /// </summary>
        private readonly Button[] buttons = new Button[3];
        private readonly Label[] optionTitles = new Label[3];
        private readonly Label[] optionDetails = new Label[3];
        private readonly Label[] blocked = new Label[3];
        /// <summary>
        /// Holds the wagons listed in wagonField in the same order, so the dropdown index maps
        /// straight to a car.
        /// </summary>
        private readonly List<TrainCar> targets = new List<TrainCar>();
        /// <summary>
        /// The last event rendered. Update compares it by reference to reset every selection when a
        /// different event object appears.
        /// </summary>
        private RouteEventPlan shown;
        private TrainCar selected;
        private DropdownField personField;
        private DropdownField skillField;
        private DropdownField storageField;
        private CrewAgent selectedPerson;
        private CrewSkill selectedSkill = CrewSkill.Repair;
        /// <summary>
        /// -1 means no storage slot is chosen. ShowExtraOptions clamps the displayed sale price for
        /// it with Math.Max(0, ...).
        /// </summary>
        private int selectedSlot = -1;
        /// <summary>
        /// people and slots mirror the person and storage dropdowns index for index, just as
        /// targets does for the wagon dropdown.
        /// </summary>
        private readonly List<CrewAgent> people = new List<CrewAgent>();
        private readonly List<int> slots = new List<int>();
        /// <summary>
        /// Starts true so the constructor's own Update call renders the first event.
        /// </summary>
        private bool dirty = true;

        /// <summary>
        /// Creates the person, skill and storage dropdowns and appends them to content. Because the
        /// constructor calls this after adding wagonField and before the choices container, they
        /// sit between those two.
        /// </summary>
        private void BuildExtraSelectors()
        {
            personField=new DropdownField("Участник события"){name="event-person"}; skillField=new DropdownField("Навык для обучения"){name="event-skill"}; storageField=new DropdownField("Пушка на продажу"){name="event-storage"};
            foreach(DropdownField field in new[]{personField,skillField,storageField}){field.AddToClassList("event-wagon");content.Add(field);}
            // Each callback checks the index against its backing list before storing the value. It
            // then sets dirty before calling Update, because Update returns at once when nothing
            // is dirty.
            personField.RegisterValueChangedCallback(e=>{if(personField.index>=0&&personField.index<people.Count){selectedPerson=people[personField.index];dirty=true;Update();}});
            // The bound 4 and the cast from index to CrewSkill match UpdateExtraSelectors, which
            // builds exactly four entries from (CrewSkill)0 to (CrewSkill)3.
            skillField.RegisterValueChangedCallback(e=>{if(skillField.index>=0&&skillField.index<4){selectedSkill=(CrewSkill)skillField.index;dirty=true;Update();}});
            storageField.RegisterValueChangedCallback(e=>{if(storageField.index>=0&&storageField.index<slots.Count){selectedSlot=slots[storageField.index];dirty=true;Update();}});
        }
        /// <summary>
        /// Shows each extra dropdown only for the event kinds that use it, and only while the event
        /// is unresolved. When resolved, it hides them and returns, leaving the lists and
        /// selections untouched.
        /// </summary>
        private void UpdateExtraSelectors(RouteEventPlan e,bool resolved)
        {
            bool personEvent=e.Kind==RouteEventKind.WanderingSpecialist||e.Kind==RouteEventKind.MedicalStation||e.Kind==RouteEventKind.TrainingSimulator||e.Kind==RouteEventKind.SyntheticArchive||e.Kind==RouteEventKind.FerroxTrial||e.Kind==RouteEventKind.BurningWarehouse||e.Kind==RouteEventKind.Minefield;
            bool trainingEvent=e.Kind==RouteEventKind.WanderingSpecialist||e.Kind==RouteEventKind.TrainingSimulator||e.Kind==RouteEventKind.SyntheticArchive;
            personField.style.display=personEvent&&!resolved?DisplayStyle.Flex:DisplayStyle.None;skillField.style.display=trainingEvent&&!resolved?DisplayStyle.Flex:DisplayStyle.None;
            storageField.style.display=e.Kind==RouteEventKind.WeaponBuyer&&!resolved?DisplayStyle.Flex:DisplayStyle.None; if(resolved)return;
            if(personEvent)
            {
                // Rebuilt on every refresh so that deaths or new recruits since the last render
                // are reflected.
                people.Clear(); people.AddRange(run.EventCrew());
                // Keeps the current person if they are still listed. Otherwise it picks the first
                // member of the event's preferred race, then, for MedicalStation only, the first
                // member below max health, then the first member, or null when the crew is empty.
                if(!people.Contains(selectedPerson))selectedPerson=people.FirstOrDefault(p=>e.PreferredRace&&p.Race==e.PreferredRace)??people.FirstOrDefault(p=>e.Kind==RouteEventKind.MedicalStation&&p.Health<p.MaxHealth)??people.FirstOrDefault();
                // Entries are numbered from 1 in people order, so the dropdown index equals the
                // list index that the callback reads.
                List<string> names=people.Select((p,i)=>$"{i+1}. {p.DisplayName} · {(p.Race?p.Race.DisplayName:"Экипаж")} · {p.Health:0}/{p.MaxHealth:0} HP").ToList();
                // With no crew, selectedPerson is null, the placeholder text is shown, and the
                // field is disabled.
                personField.choices=names; personField.SetValueWithoutNotify(selectedPerson?names[people.IndexOf(selectedPerson)]:"Нет живого экипажа");personField.SetEnabled(people.Count>0);
            }
            if(trainingEvent)
            {
                // One entry per skill 0–3. The level and experience are appended only when someone
                // is selected, formatted to at most two decimals.
                List<string> skills=new List<string>(); for(int i=0;i<4;i++){CrewSkill skill=(CrewSkill)i;skills.Add($"{CrewSkillSettings.SkillName(skill)}{(selectedPerson?" · ур."+selectedPerson.SkillLevel(skill)+" · XP "+selectedPerson.Skills.Experience(skill).ToString("0.##"):"")}");}
                // SetValueWithoutNotify keeps the value-changed callback from firing, which would
                // otherwise re-enter Update from inside Update.
                skillField.choices=skills;skillField.SetValueWithoutNotify(skills[(int)selectedSkill]);
            }
            if(e.Kind==RouteEventKind.WeaponBuyer)
            {
                // Only occupied storage slots are listed, and slots keeps each entry's real
                // storage index. With weapons in slots 0 and 2, slots becomes [0,2], and picking
                // the second entry selects slot 2.
                slots.Clear();List<string> weapons=new List<string>();for(int i=0;i<PlayerStorage.Capacity;i++){CannonWeapon w=run.Storage.GetWeapon(i);if(w){slots.Add(i);weapons.Add($"Место {i+1} · {(w.Settings?w.Settings.DisplayName:w.name)} · {run.EventSalePrice(i)} металла");}}
                // Falls back to the first occupied slot, or to -1 when storage is empty, which
                // also disables the field.
                if(!slots.Contains(selectedSlot))selectedSlot=slots.Count>0?slots[0]:-1;storageField.choices=weapons;storageField.SetValueWithoutNotify(selectedSlot>=0?weapons[slots.IndexOf(selectedSlot)]:"Склад пуст");storageField.SetEnabled(slots.Count>0);
            }
        }
        /// <summary>
        /// Returns the detail text for the training choices, with experience computed by
        /// run.EventTrainingExperience for the current person and skill.
        /// </summary>
        private string TrainingPreview()
        {
            if(!selectedPerson)return "Выберите участника и навык.";
            return $"{selectedPerson.DisplayName}: +{run.EventTrainingExperience(selectedPerson,selectedSkill):0.##} XP навыка «{CrewSkillSettings.SkillName(selectedSkill)}». Текущий уровень: {selectedPerson.SkillLevel(selectedSkill)}, максимум 4.";
        }
        /// <summary>
        /// With chance true, the text leads with the success probability converted from a fraction,
        /// so 0.75 shows as 75%. With chance false, it gives only the damage.
        /// </summary>
        private string PersonRisk(bool chance=true)
        {
            if(!selectedPerson)return"Выберите участника, чтобы увидеть риск.";
            return (chance?$"Шанс успеха: {run.EventSuccessChance(selectedPerson)*100f:0}%. Урон при провале: ":$"Урон участнику: ")+run.EventCrewDamage(selectedPerson).ToString("0.#")+" HP. Останется минимум 1 HP.";
        }
        /// <summary>
        /// Fills the option texts for every event kind not handled in Update's switch. Slot 2 is
        /// preset to a leave option and only Minefield overwrites it; whether slot 2 is shown still
        /// depends on ChoiceCount.
        /// </summary>
        private void ShowExtraOptions(RouteEventPlan e)
        {
            string metal=$"Получить {e.Metal} металла.";Option(2,"Уехать","Продолжить путь без затрат и награды.");
            switch(e.Kind)
            {
                case RouteEventKind.Smugglers:CannonSettings c=e.Weapon?e.Weapon.Settings:null;Option(0,$"Купить пушку за {e.WeaponPrice}",c?$"{c.DisplayName} · урон {c.Damage:0.#} · зарядка {c.ReloadDuration:0.#} с · точность {c.BaseAccuracy*100f:0}%. На склад, 1 место.":"Оружие недоступно.");Option(1,"Отказаться","Не тратить металл и продолжить путь.");break;
                // Math.Max keeps the displayed amount at zero or more, including when selectedSlot
                // is -1.
                case RouteEventKind.WeaponBuyer:Option(0,"Продать выбранную пушку",$"Получить {System.Math.Max(0,run.EventSalePrice(selectedSlot))} металла. Пушка исчезнет со склада, место освободится.");Option(1,"Сохранить оружие","Продолжить путь без сделки.");break;
                case RouteEventKind.DetachedWagon:Option(0,$"Присоединить вагон за {e.PassageCost}",(e.Wagon!=null?e.Wagon.Name:"Вагон недоступен")+" · уровень 1 · полное здоровье. Оружейный вагон будет пустым.");Option(1,"Забрать запчасти",metal);break;
                case RouteEventKind.RefugeeCaravan:Option(0,"Принять двух беженцев",string.Join(", ",e.Recruits.Select(p=>p.Name))+". Все навыки уровня 1. Бесплатно, нужны 2 места экипажа.");Option(1,$"Оплатить помощь с ремонтом",$"За {e.PassageCost} металла: +{e.RepairFraction*100f:0}% максимального HP каждому вагону, не выше полного здоровья.");break;
                case RouteEventKind.WanderingSpecialist:Option(0,$"Нанять специалиста за {e.PassageCost}",(e.Recruit!=null?e.Recruit.Name+" · "+e.Recruit.Race.DisplayName:"Нет специалиста")+$". Навык «{CrewSkillSettings.SkillName(e.SpecialistSkill)}»: уровень 4. Нужно 1 место экипажа.");Option(1,$"Купить занятие за {e.TrainingCost}",TrainingPreview());break;
                case RouteEventKind.MedicalStation:Option(0,$"Вылечить всех за {e.PassageCost}","Полное здоровье всему живому экипажу. Погибшие не воскреснут.");Option(1,"Бесплатно вылечить выбранного",selectedPerson?$"{selectedPerson.DisplayName}: восстановить {selectedPerson.MaxHealth-selectedPerson.Health:0.#} HP.":"Выберите раненого.");break;
                case RouteEventKind.TrainingSimulator:Option(0,$"Запустить обучение за {e.TrainingCost}",TrainingPreview());Option(1,"Разобрать симулятор",metal);break;
                case RouteEventKind.SyntheticArchive:Option(0,"Подключиться бесплатно","Только для синтетика. "+TrainingPreview());Option(1,$"Купить адаптер за {e.PassageCost}","Для других рас. "+TrainingPreview());break;
                case RouteEventKind.FerroxTrial:Option(0,"Пройти испытание",PersonRisk()+" При успехе: "+metal+" При провале награды нет.");Option(1,"Отказаться от испытания","Пройти дальше без риска.");break;
                case RouteEventKind.BurningWarehouse:Option(0,"Спасти металл",$"{metal} {PersonRisk(false)} Навык тушения и сопротивление огню снижают урон.");Option(1,"Обойти пожар","Экипаж не получит повреждений.");break;
                case RouteEventKind.Minefield:Option(0,"Отправить своего сапёра",PersonRisk()+" Навык ремонта повышает шанс. Проход откроется при любом исходе.");Option(1,$"Заплатить сапёрам {e.PassageCost}","Безопасное разминирование без повреждений.");Option(2,"Поехать в обход","Продолжить путь бесплатно, без риска и награды.");break;
                case RouteEventKind.RadioTower:Option(0,$"Включить передатчик за {e.PassageCost}",$"Раскрыть до {e.RevealCount} ближайших событий «?» на достижимых ветках.");Option(1,"Разобрать оборудование",metal);break;
                case RouteEventKind.SupplyDepot:Option(0,"Забрать металл",metal);Option(1,"Испортить боеприпасы",$"Одна пушка следующего врага начнёт первую перезарядку на {e.SabotageSeconds:0.#} с позже. Диверсии складываются до 60 с; после боя эффект исчезает.");break;
                // If Encounter is null, the null-conditional makes the whole reward expression
                // null, and ?? 0 shows 0.
                case RouteEventKind.Deserter:Option(0,"Принять и защитить",(e.Recruit!=null?e.Recruit.Name+" · "+e.Recruit.Race.DisplayName:"Нет дезертира")+$". Бесплатно, 1 место экипажа. Начнётся бой; награда {e.Encounter?.Reward(run.Settings.Reward(e.Encounter.Cars.Count,run.Victories))??0} металла за победу.");Option(1,"Получить сведения и разойтись",$"Без боя и найма. Раскрыть до {e.RevealCount} ближайших событий на карте.");break;
                // The discount shown is the complement of PriceMultiplier: a multiplier of 0.7
                // displays 30%.
                case RouteEventKind.ArmorPlates:Option(0,$"Улучшить вагон за {System.Math.Max(0,run.EventUpgradePrice(selected))}",$"Следующий уровень со скидкой {(1f-e.PriceMultiplier)*100f:0}%. Максимум уровень 3. Доля текущего здоровья сохранится.");Option(1,"Забрать металл",metal);break;
            }
        }
        /// <summary>
        /// Creates a label with one USS class, appends it to parent and returns it so callers can
        /// keep a reference for later text updates.
        /// </summary>
        private static Label Text(VisualElement parent,string text,string css)
        {
            Label label=new Label(text);label.AddToClassList(css);parent.Add(label);return label;
        }
        /// <summary>
        /// The order matters here: content must exist before BuildExtraSelectors adds to it, and
        /// Update runs last, once every field is assigned.
        /// </summary>
        public RouteEventView(VisualElement documentRoot, RogueRun source)
        {
            run = source;
            root = new VisualElement{ name = "route-event" };
            root.AddToClassList("route-event");
            root.AddToClassList("interactive");
            // Assumes the documentRoot tree contains an element named "hud"; the panel is added there
            // rather than to the given element itself.
            documentRoot.Q("hud").Add(root);
            // The header sits outside the scroll view, so the resource line stays visible while
            // the event content scrolls.
            VisualElement header=new VisualElement();header.AddToClassList("event-header");root.Add(header);
            Text(header,"НЕИЗВЕСТНЫЙ ПУТЬ  /  СОБЫТИЕ","route-kicker");resources=Text(header,"","event-resources");
            ScrollView scroll=new ScrollView(ScrollViewMode.Vertical){name="event-scroll"};scroll.AddToClassList("event-scroll");root.Add(scroll);
            content=new VisualElement();content.AddToClassList("event-content");scroll.Add(content);
            artwork=new RouteEventArtwork();artwork.AddToClassList("event-artwork");content.Add(artwork);
            title=Text(content,"","event-title");title.name="event-title";description=Text(content,"","event-description");
            wagonField = new DropdownField("Какой вагон ремонтировать?")
            {
                name = "event-wagon"
            };
            wagonField.AddToClassList("event-wagon");
            content.Add(wagonField);
            // Works like the extra selectors: it bounds-checks against targets, stores the car and
            // forces a redraw.
            wagonField.RegisterValueChangedCallback(e =>
            {
                if(wagonField.index >= 0 && wagonField.index < targets.Count)
                {
                    selected = targets[wagonField.index];
                    dirty = true;
                    Update();
            }
            });
            BuildExtraSelectors();
            choices=new VisualElement();choices.AddToClassList("event-choices");content.Add(choices);
            for(int i=0;i<3;i++)
            {
                // Copies i into a local so each button's lambda captures its own index; the for
                // loop uses one shared variable across iterations.
                int index=i;
                // The selections are read at click time, not at creation. Whether the click is
                // possible is governed by SetEnabled in Update.
                buttons[i]=new Button(()=>run.ResolveEvent(index,selected,selectedPerson,selectedSkill,selectedSlot)){name="event-choice-"+i,focusable=false};
                buttons[i].AddToClassList("event-choice");choices.Add(buttons[i]);
                optionTitles[i]=Text(buttons[i],"","event-choice-title");optionDetails[i]=Text(buttons[i],"","event-choice-detail");
                blocked[i]=Text(buttons[i],"","event-blocked");
            }
            result=Text(content,"","event-result");result.name="event-result";error=Text(content,"","event-error");
            continueButton=new Button(()=>run.ContinueAfterEvent()){name="event-continue",text="Продолжить путь →",focusable=false};continueButton.AddToClassList("run-primary");continueButton.AddToClassList("event-continue");content.Add(continueButton);
            Text(content,"Выбор окончательный. Поезд ожидает вашего решения.","event-footnote");
            // Toggles a narrow-layout class on every geometry change. A width of 800 adds it, and
            // 900 removes it.
            root.RegisterCallback<GeometryChangedEvent>(e=>root.EnableInClassList("event-narrow",e.newRect.width<850f));
            // The subscription only flags the view dirty; rendering waits for the next Update
            // call.
            run.Changed+=Invalidate;
            Update();
        }
        private void Invalidate() { dirty = true; }
        public void Update()
        {
            if(!dirty)return;
            dirty=false;
            // With no active event, the panel is hidden and dirty is already cleared, so a later
            // Changed is needed before it reappears.
            var e=run.ActiveEvent;root.style.display=e!=null?DisplayStyle.Flex:DisplayStyle.None;if(e==null)return;
            // A new event object clears every selection so choices from the previous event don't
            // carry over into ResolveEvent.
            if(!ReferenceEquals(shown,e)){shown=e;selected=null;selectedPerson=null;selectedSlot=-1;selectedSkill=CrewSkill.Repair;artwork.SetEvent(e);}
            resources.text=$"МЕТАЛЛ  {run.Metal}     СКЛАД  {run.Storage.Count}/{PlayerStorage.Capacity}     ЭКИПАЖ  {run.CrewCount}/{run.CrewCapacity}";
            title.text=e.Title;description.text=e.Description;
            // A completed current map node means the event has been resolved. In that state, the
            // result text and continue button replace the choices.
            bool closed =run.Map.Current.Completed;
            choices.style.display=closed?DisplayStyle.None:DisplayStyle.Flex;
            result.style.display=closed?DisplayStyle.Flex:DisplayStyle.None;
            result.text=run.EventResult;
            error.text=run.Error;error.style.display=string.IsNullOrEmpty(run.Error)?DisplayStyle.None:DisplayStyle.Flex;
            continueButton.style.display=closed?DisplayStyle.Flex:DisplayStyle.None;
            wagonField.style.display = (e.Kind == RouteEventKind.Workshop || e.Kind == RouteEventKind.ArmorPlates)&&!closed ? DisplayStyle.Flex : DisplayStyle.None;
            UpdateExtraSelectors(e,closed);
            // Once resolved, nothing below affects what is shown.
            if(closed)return;
            if(e.Kind==RouteEventKind.Workshop||e.Kind==RouteEventKind.ArmorPlates)
            {
                bool upgrade=e.Kind==RouteEventKind.ArmorPlates;
                wagonField.label=upgrade?"Какой вагон улучшить?":"Какой вагон ремонтировать?";
                // line counts every car, including destroyed or null ones, so labels keep the
                // train position. If the second car is null, the third still shows as "3.".
                targets.Clear();List<string> names=new List<string>();int line=0;
                foreach(TrainCar car in run.View.PlayerTrain.Cars)
                {
                    line++;
                    if(!car)continue;
                    // A car qualifies for upgrade when UpgradePrice is non-negative, and for
                    // repair when its health is below max.
                    bool available=upgrade?run.UpgradePrice(car)>=0:car.Health<car.MaxHealth;
                    if(!available)continue;
                    targets.Add(car);names.Add($"{line}. {(car.Settings?car.Settings.DisplayName:car.name)}  ·  ур.{car.Level} · {car.Health:0}/{car.MaxHealth:0} HP");
                }
                // Keeps the chosen car if it is still eligible; otherwise selects the first
                // eligible car, or null when there is none.
                if(!targets.Contains(selected))selected=targets.Count>0?targets[0]:null;
                wagonField.choices=names;
                wagonField.SetValueWithoutNotify(selected?names[targets.IndexOf(selected)]:(upgrade?"Все вагоны улучшены":"Нет повреждённых вагонов"));
                wagonField.SetEnabled(targets.Count>0);
            }
            string metal=$"Получить {e.Metal} металла";
            switch(e.Kind)
            {
                case RouteEventKind.AbandonedTrain:Option(0,"Разобрать на металл", $"{metal}. Оружие останется в составе.");Option(1,"Забрать пушку",(e.Weapon&&e.Weapon.Settings?e.Weapon.Settings.DisplayName:"Оружие недоступно")+" → на склад. Займёт 1 место; установка в магазине.");break;
                case RouteEventKind.DistressSignal:CrewHireCandidate survivor=e.Recruit;Option(0,"Принять в экипаж",survivor==null?"Нет выжившего":$"{survivor.Name} · {survivor.Race.DisplayName}\nРемонт {survivor.Level(CrewSkill.Repair)} · зарядка {survivor.Level(CrewSkill.Loading)} · наводка {survivor.Level(CrewSkill.Aiming)} · тушение {survivor.Level(CrewSkill.Firefighting)}. Бесплатно, 1 место экипажа.");Option(1,"Помочь и продолжить путь",$"{metal} в благодарность. Никто не присоединится.");break;
                case RouteEventKind.DamagedBridge:Option(0,"Укрепить мост",$"Потратить {e.PassageCost} металла. Проезд без повреждений.");Option(1,"Рискнуть",$"Бесплатно. Риск аварии: {e.DamageChance*100f:0}%. До {e.DamagedWagons} вагонов потеряют по {e.DamageFraction*100f:0}% максимального HP. Останется минимум 1 HP.");break;
                case RouteEventKind.Ambush:Option(0,"Сражаться",e.Encounter==null?"Нет противника":$"{e.Encounter.DisplayName} · вагонов: {e.Encounter.Cars.Count}\nНаграда за победу: {e.Encounter.Reward(run.Settings.Reward(e.Encounter.Cars.Count,run.Victories))} металла (×{e.Encounter.RewardMultiplier:0.##}).");Option(1,"Откупиться",$"Потратить {e.PassageCost} металла и продолжить путь без боя.");break;
                case RouteEventKind.Workshop:Option(0,"Восстановить выбранный вагон",$"Бесплатно: +{e.RepairFraction*100f:0}% максимального HP, не выше полного здоровья. Можно восстановить уничтоженный вагон.");Option(1,"Забрать запчасти",$"{metal}. Состояние вагонов сохранится.");break;
                // Every other event kind's texts come from ShowExtraOptions.
                default:ShowExtraOptions(e);break;
            }
            // Buttons past ChoiceCount are hidden. The rest are enabled only when the block reason
            // is empty, and that reason is shown both as a tooltip and as an inline label.
            for(int i=0;i<3;i++)
            {
                buttons[i].style.display=i<e.ChoiceCount?DisplayStyle.Flex:DisplayStyle.None;
                if(i>=e.ChoiceCount)continue;
                string reason=run.EventChoiceBlockReason(i,selected,selectedPerson,selectedSkill,selectedSlot);
                buttons[i].SetEnabled(reason.Length==0);buttons[i].tooltip=reason;blocked[i].text=reason;blocked[i].style.display=reason.Length>0?DisplayStyle.Flex:DisplayStyle.None;
            }
        }
        /// <summary>
        /// Only writes texts. Visibility and enabling are decided by the loop at the end of Update.
        /// </summary>
        private void Option(int index,string heading,string detail)
        {
            optionTitles[index].text=heading;
            optionDetails[index].text=detail;
        }
        /// <summary>
        /// Unsubscribing stops run.Changed from reaching this view after its panel is removed from
        /// the hierarchy.
        /// </summary>
        public void Dispose()
        {
            run.Changed-=Invalidate;
            root.RemoveFromHierarchy();
        }
    }
}
