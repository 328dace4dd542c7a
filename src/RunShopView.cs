/*
 * Builds and drives one modal overlay for a run between battles: a tabbed shop, two intro panels
 * shown before the shop, a four-line dialogue after the first won battle, and the defeat, victory
 * and error screens. The constructor creates the whole element tree once, hides it, and subscribes
 * to the run's Changed event. OnRunChanged, the tab buttons and the dialogue button mark the view
 * dirty. Update then redraws visibility and text from the run's phase, but only while the dirty
 * flag is set. Weapons, storage, train and hiring tabs hand their content to their own views. The
 * wagon-upgrade tab is drawn here from a per-car row cache, and Dispose removes the overlay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>
    /// Creates all of its UI under the caller's hud element. The run is supplied from outside, and
    /// this class only subscribes to its Changed event.
    /// </summary>
    public sealed class RunShopView
    {
        /// <summary>
        /// May be null or a destroyed object; every entry point tests it through its implicit bool
        /// conversion before use.
        /// </summary>
        readonly RogueRun run;
        /// <summary>
        /// modal holds four siblings: panel is the main shop or result panel, and it is hidden
        /// whenever the donation, first-shop story or first-victory dialogue panel is shown.
        /// </summary>
        readonly VisualElement modal, panel, donationPanel, firstShopStoryPanel, firstVictoryDialogue, leftSpeaker, rightSpeaker;
        readonly Image leftPortrait, rightPortrait;
        readonly Label dialogueLine;
        readonly Button dialogueNext;
        /// <summary>
        /// Position in VictoryLines. It is advanced by the dialogue button and reset to 0 whenever
        /// the phase is not BattleVictory. Once it reaches the array length, the dialogue hides and
        /// the normal panel shows.
        /// </summary>
        int dialogueIndex;
        readonly Label title, balance, message;
        readonly ScrollView list;
        readonly Button next, restart, coal;
        readonly VisualElement stockBar;
        readonly Label stockHint;
        readonly Button reroll;
        readonly VisualElement tabs;
        readonly Button wagonsTab;
        readonly Button weaponsTab;
        readonly Button storageTab;
        readonly Button trainTab;
        readonly Button hiringTab;
        readonly WeaponShopView weapons;
        readonly TrainShopView train;
        readonly CrewHiringView hiring;
        /// <summary>
        /// 0 wagons, 1 weapons, 2 storage, 3 train, 4 hiring; tabs 1 and 2 share the weapons view.
        /// </summary>
        int selectedTab;
        /// <summary>
        /// Shop flag from the previous redraw, so feedback is cleared only on the transition into
        /// the shop and not on every redraw.
        /// </summary>
        bool wasShop;
        /// <summary>
        /// Even indices are spoken by the left speaker and odd indices by the right one, since
        /// Update alternates the highlight by parity.
        /// </summary>
        static readonly string[] VictoryLines = {
            "Видел, как они били по топке? Зачем им гасить наш огонь?",
            "Потому что он из Первой Обители. Там под алтарём печь. Разожжём её нашим огнём — разлом закроется.",
            "А если по дороге погаснет?",
            "Другой лампады больше нет. Подкинь угля."
        };
        /// <summary>
        /// True when the modal is narrower than 900 or shorter than 680; it hides the shop message
        /// on the wagons tab.
        /// </summary>
        bool small;
        static Label Label(VisualElement parent, string name, string css)
        {
            // Labels ignore picking so they never take pointer events from the buttons beneath
            // them.
            var item = new Label { name = name, pickingMode = PickingMode.Ignore };
            item.AddToClassList(css);
            parent.Add(item);
            return item;
        }

        static Button Button(VisualElement parent, string name, string text)
        {
            var item = new Button { name = name, text = text, focusable = false };
            parent.Add(item);
            return item;
        }

        /// <summary>
        /// Starts true so the first Update performs a full draw.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// Upgrade rows cached per wagon, so elements and click handlers are created once per car
        /// rather than on every redraw.
        /// </summary>
        readonly Dictionary<TrainCar, Row> rows = new();
        /// <summary>
        /// Expects root to contain an element named "hud". Children are added to modal in this
        /// order: panel, donation, story, dialogue.
        /// </summary>
        public RunShopView(VisualElement root, RogueRun source)
        {
            run = source;
            var hud = root.Q("hud"); modal = new VisualElement { name = "run-modal" };
            modal.AddToClassList("run-modal"); modal.AddToClassList("interactive"); hud.Add(modal);
            panel = new VisualElement { name = "run-shop-panel" }; panel.AddToClassList("run-shop"); modal.Add(panel);
            donationPanel = new VisualElement { name="shop-donation" };
            donationPanel.AddToClassList("run-shop");
            donationPanel.AddToClassList("battle-victory-panel");
            donationPanel.style.display=DisplayStyle.None;
            modal.Add(donationPanel);
            var donationTitle=Label(donationPanel,"shop-donation-title","run-title");
            donationTitle.text="ВКЛАД ЖИТЕЛЕЙ";
            var donationMessage=Label(donationPanel,"shop-donation-message","run-message");
            donationMessage.text="Жители станции собрали металл на правое дело. Пусть Святой огонь не погаснет!";
            var donationReward=Label(donationPanel,"shop-donation-reward","run-message");
            ShopResourceText.Set(donationReward,"+"+RogueRun.SecondShopDonation+" металла");
            var donationContinue=Button(donationPanel,"shop-donation-continue","Открыть магазин →");
            donationContinue.AddToClassList("run-primary");
            // Both intro buttons call the same run method; each panel hides only once the run
            // stops reporting its flag and Update runs again.
            donationContinue.clicked+=run.DismissShopIntro;
            firstShopStoryPanel=new VisualElement{name="first-shop-story"};
            firstShopStoryPanel.AddToClassList("run-shop");
            firstShopStoryPanel.AddToClassList("story-victory-panel");
            firstShopStoryPanel.style.display=DisplayStyle.None;
            modal.Add(firstShopStoryPanel);
            var storyTitle=Label(firstShopStoryPanel,"first-shop-story-title","run-title");
            storyTitle.text="ПЕРВАЯ ОБИТЕЛЬ";
            var storyOrigin=Label(firstShopStoryPanel,"first-shop-story-origin","victory-dialogue-line");
            storyOrigin.text="Под Первой Обителью находится разлом, через который в мир пришла нечисть. Монахи когда-то запечатали его, освятив каменное основание храма Святым огнём. От той печи зажгли лампады во всех придорожных часовнях. Когда Обитель пала и разлом открылся снова, уцелела одна лампада. Её пламя перенесли в топку вашего локомотива.";
            var storyMission=Label(firstShopStoryPanel,"first-shop-story-mission","victory-dialogue-line");
            storyMission.text="Ваша задача — довезти Святой огонь до Обители и зажечь печь под алтарём. Только пламя от первой печи может заново освятить камень и закрыть разлом. Уголь поддерживает огонь в пути. Если он погаснет, обычной искрой его уже не вернуть. Пока разлом открыт, одержимость распространяется от станции к станции. Если его закрыть, демоны потеряют власть над людьми.";
            var storyContinue=Button(firstShopStoryPanel,"first-shop-story-continue","Открыть магазин →");
            storyContinue.AddToClassList("run-primary");
            storyContinue.clicked+=run.DismissShopIntro;
            // Example: 800x700 gives small and narrow but not single-column, while 500 wide gives
            // all three. Only a change in small invalidates, because it alters message visibility;
            // the two layout classes are toggled on every geometry event.
            modal.RegisterCallback<GeometryChangedEvent>(e=>{var value=e.newRect.width<900||e.newRect.height<680;if(small!=value){small=value;Invalidate();}panel.EnableInClassList("small-shop",small);panel.EnableInClassList("narrow-shop",e.newRect.width<900);panel.EnableInClassList("single-column-shop",e.newRect.width<560);});
            var header = new VisualElement(); header.AddToClassList("run-shop-header"); panel.Add(header);
            title = Label(header, "run-title", "run-title");
            balance = Label(header, "shop-balance", "run-balance");
            message = Label(panel, "run-message", "run-message");
            firstVictoryDialogue=new VisualElement { name="first-victory-dialogue" };
            firstVictoryDialogue.AddToClassList("victory-dialogue");
            firstVictoryDialogue.style.display=DisplayStyle.None;
            modal.Add(firstVictoryDialogue);
            leftSpeaker=AddSpeaker(firstVictoryDialogue,"Жар",out leftPortrait);
            var dialogueText=new VisualElement();
            dialogueText.AddToClassList("victory-speech");
            firstVictoryDialogue.Add(dialogueText);
            dialogueLine=Label(dialogueText,"victory-dialogue-line","victory-dialogue-line");
            dialogueNext=Button(dialogueText,"victory-dialogue-next","Далее →");
            dialogueNext.AddToClassList("run-primary");
            // Invalidate is needed before Update, or Update would return at once on the clean
            // flag.
            dialogueNext.clicked+=()=>{dialogueIndex++;Invalidate();Update();};
            rightSpeaker=AddSpeaker(firstVictoryDialogue,"Уголёк",out rightPortrait);
            rightPortrait.AddToClassList("victory-speaker-portrait-flipped");
            stockBar = new VisualElement { name = "shop-stock-bar" };
            stockBar.AddToClassList("shop-stock-bar"); panel.Add(stockBar);
            var stockInfo = new VisualElement(); stockInfo.AddToClassList("shop-stock-info"); stockBar.Add(stockInfo);
            stockHint = Label(stockInfo, "shop-stock-hint", "shop-stock-hint");
            reroll = Button(stockBar, "shop-reroll", "Обновить товары");
            reroll.AddToClassList("shop-reroll");
            reroll.clicked += Reroll;
            tabs = new VisualElement { name = "shop-tabs" };
            tabs.AddToClassList("shop-tabs"); panel.Add(tabs);
            wagonsTab = Button(tabs, "shop-tab-wagons", "Вагоны");
            weaponsTab = Button(tabs, "shop-tab-weapons", "Оружие");
            storageTab = Button(tabs, "shop-tab-storage", "Склад 0 / " + PlayerStorage.Capacity);
            trainTab = Button(tabs, "shop-tab-train", "Состав");
            // Each tab passes its fixed index; the index meanings are listed at selectedTab.
            trainTab.clicked += () => SelectTab(3);
            hiringTab = Button(tabs, "shop-tab-hiring", "Найм");
            hiringTab.clicked += () => SelectTab(4);
            wagonsTab.clicked += () => SelectTab(0);
            weaponsTab.clicked += () => SelectTab(1);
            storageTab.clicked += () => SelectTab(2);
            list = new ScrollView(ScrollViewMode.Vertical)
            {
                name = "shop-wagons",
                horizontalScrollerVisibility = ScrollerVisibility.Hidden
            };
            list.AddToClassList("shop-wagons"); panel.Add(list);
            weapons = new WeaponShopView(panel, run);
            // Must run after the weapons view exists, because SelectTab sets its storage mode. The
            // train and hiring views are not touched by SelectTab, so they can be created after.
            SelectTab(0);
            train = new TrainShopView(panel, run);
            hiring = new CrewHiringView(panel, run);
            coal=Button(panel,"shop-coal","");
            ShopResourceText.Set(coal,"Купить · +"+RogueRun.CoalPurchase+" угля за "+RogueRun.CoalPrice+" металла");
            coal.clicked+=run.BuyCoal;
            next = Button(panel, "next-battle", "Следующий бой →");
            next.AddToClassList("run-primary"); next.clicked += Next;
            restart = Button(panel, "restart-run", "Начать новый забег");
            restart.AddToClassList("run-primary"); restart.clicked += Restart;
            // Stays hidden until the first Update decides from the phase.
            modal.style.display = DisplayStyle.None;
            // With no run, nothing will trigger redraws; Update would only hide the modal.
            if (run) run.Changed += OnRunChanged;
        }

        /// <summary>
        /// Returns the speaker box, so Update can toggle its "speaking" class; the portrait comes
        /// back through the out parameter.
        /// </summary>
        static VisualElement AddSpeaker(VisualElement parent,string name,out Image portrait)
        {
            var box=new VisualElement();
            box.AddToClassList("victory-speaker");
            parent.Add(box);
            portrait=new Image{scaleMode=ScaleMode.StretchToFill,pickingMode=PickingMode.Ignore};
            portrait.AddToClassList("victory-speaker-portrait");
            box.Add(portrait);
            var label=Label(box,"","title");label.text=name;return box;
        }

        static Sprite SpeakerSprite(string name)
        {
            // Takes the first active, player-controlled agent with a matching display name. It
            // prefers its race icon and falls back to its SpriteRenderer sprite; it returns null
            // when no agent matches.
            foreach(CrewAgent agent in CrewAgent.Active)
                if(agent && agent.PlayerControlled && agent.DisplayName==name)
                    return agent.Race && agent.Race.Icon ? agent.Race.Icon :
                        agent.GetComponent<SpriteRenderer>()?.sprite;
            return null;
        }

        /// <summary>
        /// Shows only a window of the sprite: 35% to 71% of its width and 59% to 81% of its height,
        /// measured from the sprite rect's bottom-left. For example, a 100x200 rect at the origin
        /// of a 400x400 texture gives a uv of (0.0875, 0.295, 0.09, 0.11).
        /// </summary>
        static void SetSpeakerPortrait(Image portrait,Sprite source)
        {

            // Clears the image first, so a missing speaker leaves an empty portrait rather than
            // the previous one.
            portrait.image=source?source.texture:null;
            if(!source)return;
            var r=source.rect;
            var texture=source.texture;
            portrait.uv=new Rect(
                (r.x+r.width*.35f)/texture.width,
                (r.y+r.height*.59f)/texture.height,
                r.width*.36f/texture.width,
                r.height*.22f/texture.height);
        }

        /// <summary>
        /// Only marks the view; nothing is redrawn until Update is called.
        /// </summary>
        void Invalidate() { dirty = true; }
        void OnRunChanged()
        {
            // The restart button's caption depends on whether this is a quick run; it is set here,
            // so Update never has to touch it.
            restart.text = run.IsQuickRun ? "Главное меню" : "Начать новый забег";
            Invalidate(); Update();
        }
        void Next()
        {
            if (!run) return;
            // The same button continues after a won battle and starts the next battle from the
            // shop.
            if (run.Phase == RunPhase.BattleVictory) run.ContinueAfterVictory();
            else run.NextBattle();
        }

        void Restart()
        {
            if (run) run.Restart();
        }

        void Reroll()
        {
            // Feedback is cleared only when the reroll succeeds, and hiring feedback is left as it
            // is.
            if (run && run.RerollShop())
            {
                weapons.ClearFeedback();
                train.ClearFeedback();
            }
        }

        void SelectTab(int value)
        {
            // Only marks the view dirty, so the tab change appears on the next Update call.
            selectedTab = value;
            wagonsTab.EnableInClassList("active", value == 0);
            weaponsTab.EnableInClassList("active", value == 1);
            storageTab.EnableInClassList("active", value == 2);
            trainTab.EnableInClassList("active", value == 3);
            hiringTab.EnableInClassList("active", value == 4);
            weapons.SetStorageMode(value == 2);
            Invalidate();
        }

        public void Update()
        {
            // Clearing the flag before drawing means any Invalidate raised during this pass forces
            // another draw next time.
            if (!dirty) return; dirty = false;
            if (!run) { modal.style.display = DisplayStyle.None; return; }
            // Whether the encounter just fought was elite; it selects the shop title wording.
            bool eliteWon = run.Encounter && run.Encounter.Plan != null && run.Encounter.Plan.IsElite;
            storageTab.text = "Склад " + run.Storage.Count + " / " + PlayerStorage.Capacity;
            bool shop = run.Phase == RunPhase.Shop;
            bool defeat = run.Phase == RunPhase.Defeat;
            bool error = run.Phase == RunPhase.Error;
            bool victory = run.Phase == RunPhase.Victory;
            bool battleVictory = run.Phase == RunPhase.BattleVictory;
            // Entering the shop clears stale purchase feedback in all three sub-views once.
            if (shop && !wasShop)
            {
                weapons.ClearFeedback();
                train.ClearFeedback();
                hiring.ClearFeedback();
            }
            wasShop = shop;
            // The overlay is visible in exactly five phases; any other phase hides it.
            modal.style.display = shop ||
                defeat ||
                error ||
                victory ||
                battleVictory ? DisplayStyle.Flex : DisplayStyle.None;
            bool showDonation=shop && run.ShowShopDonation;
            donationPanel.style.display=showDonation?DisplayStyle.Flex:DisplayStyle.None;
            bool showFirstShopStory=shop && run.ShowFirstShopStory;
            firstShopStoryPanel.style.display=showFirstShopStory?DisplayStyle.Flex:DisplayStyle.None;
            if(!battleVictory)dialogueIndex=0;
            // Shown only after the first victory in a holy-fire run, until every line is read. At
            // index 3 the button reads the reward caption; the next click makes the index 4, which
            // hides the dialogue.
            bool showFirstVictoryDialogue=battleVictory&&run.Victories==1&&run.UsesHolyFire&&dialogueIndex<VictoryLines.Length;
            firstVictoryDialogue.style.display=showFirstVictoryDialogue?DisplayStyle.Flex:DisplayStyle.None;
            panel.style.display=showDonation||showFirstShopStory||showFirstVictoryDialogue?DisplayStyle.None:DisplayStyle.Flex;
            if(showFirstVictoryDialogue)
            {
                SetSpeakerPortrait(leftPortrait,SpeakerSprite("Жар"));
                SetSpeakerPortrait(rightPortrait,SpeakerSprite("Уголёк"));
                bool leftSpeaksNow=dialogueIndex%2==0;
                leftSpeaker.EnableInClassList("speaking",leftSpeaksNow);
                rightSpeaker.EnableInClassList("speaking",!leftSpeaksNow);
                dialogueLine.text=VictoryLines[dialogueIndex];
                dialogueNext.text=dialogueIndex==VictoryLines.Length-1?"К награде →":"Далее →";
                // While the dialogue shows, none of the panel content below is recomputed.
                return;
            }
            if(showDonation || showFirstShopStory)return;
            // Phases that hide the modal skip all further drawing.
            if (!shop && !defeat && !error && !victory && !battleVictory) return;
            panel.EnableInClassList("battle-victory-panel",battleVictory);
            balance.style.display=battleVictory||defeat||victory?DisplayStyle.None:DisplayStyle.Flex;
            panel.EnableInClassList("story-victory-panel",victory);
            message.EnableInClassList("victory-dialogue-line",victory);
            panel.EnableInClassList("run-defeat-panel",defeat);
            // The error phase keeps the not-ready title, because victory and battle victory
            // overwrite it below. Example: an elite shop with a reward of 40 reads "ПОБЕДА НАД
            // ЭЛИТОЙ!  +40 МЕТАЛЛА".
            title.text = shop ? (eliteWon ? "ПОБЕДА НАД ЭЛИТОЙ!  +" : "ПОБЕДА!  +") +
                run.LastReward + " МЕТАЛЛА" :
                defeat ? "ПОЕЗД УНИЧТОЖЕН" : "БОЙ НЕ ГОТОВ";
            // On a map run, the station title replaces the reward title.
            if(shop&&run.Map!=null)title.text="ТОРГОВАЯ СТАНЦИЯ · РЕМОНТ И СНАБЖЕНИЕ";
            if(victory)title.text="ВЫ ПОБЕДИЛИ. МИР СПАСЁН.";
            if(battleVictory)title.text="ПОБЕДА";
            // In the shop this shows metal, plus coal only for holy-fire runs; other phases show
            // the victory count and metal.
            ShopResourceText.Set(balance,shop?run.Metal+" металла"+(run.UsesHolyFire?" · "+run.Coal+" угля":""):"Побед в забеге: "+run.Victories+" · "+run.Metal+" металла");
            // An error text outranks the phase text, but the victory text below overrides even an
            // error.
            message.text = run.Error.Length > 0 ? run.Error :
                shop ? "Улучшайте вагоны, покупайте пушки или сохраните металл до следующей остановки." :
                "Забег завершён. Новый забег начнётся с исходным поездом и экипажем.";
            if (victory) message.text =
                "Вы довезли Святой огонь до Первой Обители. Уголёк и Жар разожгли печь под алтарём, " +
                "и её пламя вновь освятило камень. Разлом закрылся, а демоны потеряли власть над людьми. " +
                "К утру на придорожных станциях снова зажглись лампады.";
            if(battleVictory)ShopResourceText.Set(message,"Награда · +"+run.LastReward+" металла");
            else if(message.ClassListContains("shop-resource-text")) ShopResourceText.Set(message,message.text);
            // Hidden in defeat, and also in the shop when the layout is small or a non-wagon tab
            // is open, unless there is an error to show.
            message.style.display=defeat ||
                ((small || selectedTab != 0) && shop && run.Error.Length == 0) ? DisplayStyle.None : DisplayStyle.Flex;
            panel.EnableInClassList("equipment-shop", shop && selectedTab != 0);
            tabs.style.display = shop ? DisplayStyle.Flex : DisplayStyle.None;
            stockBar.style.display = shop && run.UsesRandomShop ? DisplayStyle.Flex : DisplayStyle.None;
            if (shop && run.UsesRandomShop)
            {
                int price = run.ShopRerollPrice;
                // Math.Max keeps a negative reroll price from being displayed.
                ShopResourceText.Set(reroll, "Обновить товары · " + Math.Max(0, price) + " металла");
                reroll.SetEnabled(run.CanRerollShop);
                stockHint.text = "Меняются пушки и вагоны. Кандидаты в экипаж сохраняются. Товары могут повториться.";
                // A metal shortage outranks the no-stock hint. Example: 30 metal against a price
                // of 50 asks for 20 more.
                if (run.Metal < price)
                    stockHint.text = "Не хватает " + (price - run.Metal) +
                        " металла для обновления. Кандидаты сохраняются.";
                else if (!run.CanRerollShop)
                    stockHint.text = "Нет доступной поставки. Проверьте количества и веса товаров в SO.";
                // The button tooltip repeats whichever hint won.
                reroll.tooltip = stockHint.text;
            }
            list.style.display = shop && selectedTab == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            weapons.Root.style.display = shop && (selectedTab == 1 || selectedTab == 2) ?
                DisplayStyle.Flex : DisplayStyle.None;
            train.Root.style.display = shop && selectedTab == 3 ? DisplayStyle.Flex : DisplayStyle.None;
            hiring.Root.style.display = shop && selectedTab == 4 ? DisplayStyle.Flex : DisplayStyle.None;
            // The enabled state follows CanBuyCoal even while the button is hidden.
            coal.style.display=shop&&run.UsesHolyFire?DisplayStyle.Flex:DisplayStyle.None;coal.SetEnabled(run.CanBuyCoal);
            // Next and restart are never shown together: next appears in the shop and after a
            // battle victory, restart in the other shown phases.
            next.style.display = shop || battleVictory ? DisplayStyle.Flex : DisplayStyle.None;
            restart.style.display = shop || battleVictory ? DisplayStyle.None : DisplayStyle.Flex;
            if (battleVictory) next.text = "Продолжить →";
            // Everything below only applies in the shop.
            if (!shop) return;
            // The next battle counts as elite only when a progression asset exists, an encounter
            // exists, the selection is not Fixed, and progression marks battle number + 1
            // as elite.
            bool nextIsElite = run.Settings.Progression && run.Encounter &&
                run.Encounter.Selection != EnemySelection.Fixed &&
                run.Settings.Progression.IsElite(run.BattleNumber + 1);
            next.text = nextIsElite ? "Следующий бой: ЭЛИТА →" : "Следующий бой →";
            // On a map run, the return caption replaces the elite or normal caption.
            if(run.Map!=null)next.text="Вернуться на карту →";
            // Only the visible tab's content is refreshed; each branch returns, so wagon rows are
            // built only on tab 0.
            if (selectedTab == 3)
            {
                train.Refresh();
                return;
            }
            if (selectedTab == 4)
            {
                hiring.Refresh();
                return;
            }
            if (selectedTab != 0)
            {
                weapons.Refresh();
                return;
            }
            // 1-based position among non-null cars; it is used both for the caption number and the
            // target child index.
            int row = 0;
            // Rows of cars that left the train are dropped first; the keys are copied, since the
            // dictionary cannot change while it is enumerated.
            foreach (var gone in new List<TrainCar>(rows.Keys))
                if (!run.OwnsWagon(gone)) { rows[gone].Root.RemoveFromHierarchy(); rows.Remove(gone); }
            foreach (var car in run.View.PlayerTrain.Cars)
            {
                // Null cars are skipped before the counter increments, so numbering stays
                // continuous.
                if (!car) continue; row++;
                // Rows are cached per car and reused, so their buttons are subscribed only once.
                if (!rows.TryGetValue(car, out var item))
                {
                    item = new Row
                    {
                        Root = new VisualElement()
                    };
                    item.Root.AddToClassList("shop-wagon");
                    var details=new VisualElement();details.AddToClassList("shop-details");item.Root.Add(details);
                    item.Name = Label(details,"shop-name-" + car.GetEntityId(),"shop-name");
                    item.Stats = new VisualElement {
                        name = "shop-stats-" + car.GetEntityId()
                    };
                    details.Add(item.Stats);
                    item.Buy = Button(item.Root,"upgrade-" + car.GetEntityId(),"");
                    item.Buy.AddToClassList("shop-buy");
                    // The lambda captures this per-iteration copy, so each button upgrades its own
                    // car.
                    var captured = car;
                    item.Buy.clicked += () => run.BuyUpgrade(captured);
                    list.Add(item.Root); rows.Add(car, item);
                }
                // Rows are moved back into the train order whenever the cars are reordered.
                if (list.contentContainer.IndexOf(item.Root) != row - 1)
                    list.Insert(row - 1, item.Root);
                // The maximum level is written as a fixed 3, matching the max-level check below.
                item.Name.text = row + ". " + (car.Settings ? car.Settings.DisplayName : car.name) +
                    " · ур. " + car.Level + " / " + 3;
                var price = run.UpgradePrice(car);
                // A negative price means no next-level data, so no upgraded values are shown.
                WagonLevelSettings nextLevel = price >= 0 ? car.Settings.GetLevel(car.Level + 1) : null;
                // Stat lines are rebuilt from scratch on each redraw, because the current and
                // next-level values change with upgrades.
                item.Stats.Clear();
                AddStat(item.Stats, "Макс. HP", car.MaxHealth, nextLevel?.MaxHealth);
                var work = car.GetComponent<WorkWagon>();
                if (work && work.Job == WagonJob.Medical)
                    AddStat(item.Stats, "Лечение", work.HealingPerSecond,
                        nextLevel?.CrewHealingPerSecond, " HP/с");
                // Crew seats appear when either the current or the next level has any capacity.
                if (car.LevelSettings != null && (car.LevelSettings.CrewCapacity > 0 ||
                    (nextLevel != null && nextLevel.CrewCapacity > 0)))
                    AddStat(item.Stats, "Места экипажа", car.LevelSettings.CrewCapacity,
                        nextLevel?.CrewCapacity);
                // Caption priority: max level, then no settings when price is negative, then the
                // price with either the shortfall or the upgrade hint.
                ShopResourceText.Set(item.Buy, car.Level >= 3 ? "Максимальный уровень" :
                    price < 0 ? "Нет настроек" : price + " металла" +
                    (run.Metal < price ? " · не хватает " + (price - run.Metal) + " металла" : " · улучшить"));
                // Enabling follows run.CanUpgrade and does not depend on the caption.
                item.Buy.SetEnabled(run.CanUpgrade(car));
            }
        }

        /// <summary>
        /// Numbers use the format "0.#", so 150 prints "150" and 2.5 prints "2.5". The arrow with
        /// the upgraded value is added only when one is supplied.
        /// </summary>
        static void AddStat(VisualElement parent,string name,float current,float? upgraded,string unit="")
        {
            var stat=new VisualElement();stat.AddToClassList("shop-stat-line");parent.Add(stat);
            var nameLabel=Label(stat,"","shop-stats");nameLabel.text=name;
            var value=Label(stat,"","shop-stat-current");value.text=current.ToString("0.#")+unit;
            if(upgraded.HasValue){
                var next=Label(stat,"","shop-stat-upgraded");
                next.text=" → "+upgraded.Value.ToString("0.#")+unit;
            }
        }

        public void Dispose()
        {
            // Unhooks the event and the handlers added with named methods, then detaches the
            // overlay and forgets the cached rows.
            if (run) run.Changed -= OnRunChanged;
            next.clicked -= Next; restart.clicked -= Restart;
            coal.clicked-=run.BuyCoal;
            reroll.clicked -= Reroll;
            modal.RemoveFromHierarchy(); rows.Clear();
        }
        /// <summary>
        /// Element handles for one cached wagon row, kept so captions, stats and the button can be
        /// updated in place.
        /// </summary>
        sealed class Row { public VisualElement Root, Stats; public Label Name; public Button Buy; }
    }
}
