/*
 * Covers the post-battle reward screens and the shop through the host's commands, asserting on
 * printed text, metal, storage, crew and the player train. Start fixes the route seed so stop
 * numbers and elite positions repeat from run to run. FirstWin, QuickShop and EliteRun build on
 * one another to reach known states, such as the first shop of quick-run seed 5 with 170 metal,
 * from which the price checks count down. The helpers must run in that order because each button
 * only exists on the screen the previous step left open.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FutureTrain.Tests
{
    /// <summary>After the battle and in the shop (jobs A5, A6), driven through the host's commands.</summary>
    public class ShopTests
    {
        /// <summary>
        /// Each line of the first-victory dialogue needs its own press of this button.
        /// </summary>
        const string Next = "click victory-dialogue-next";

        /// <summary>Starts a run from the menu, setting the route seed before the run builds its map.</summary>
        static Game Start(string mode, int seed)
        {
            // The callback runs before the run's first frame, where the route is built, so turning
            // off RandomSeed and setting Seed makes the map repeat for the same seed.
            return Game.Launch(mode, settings => { settings.RouteMap.RandomSeed = false; settings.RouteMap.Seed = seed; });
        }

        /// <summary>Wrecks every enemy car through the game's damage path; the run judges the battle.</summary>
        static string Win(Game game)
        {
            game.WreckEnemy();
            // The screen is read after WreckEnemy's wait, so it shows what the run chose to open:
            // dialogue, reward or elite trophy.
            return game.Show();
        }

        /// <summary>Wins the first battle, at the given node, reads the dialogue and returns to the map.</summary>
        static Game FirstWin(string mode, int seed, int node)
        {
            var game = Start(mode, seed);
            // A 2-second wait replaces Travel's default of 3.
            game.Travel(node, 2f);
            Win(game);
            // Four Next presses read the four dialogue lines; next-battle then collects the reward
            // and returns to the map, where Travel can pick the next stop.
            game.Do(Next, Next, Next, Next, "click next-battle");
            return game;
        }

        /// <summary>Quick run, seed 5: battle 1 won, the dialogue read, the first shop open with 170 metal.</summary>
        static Game QuickShop()
        {
            var game = FirstWin("quick-run", 5, 1);
            game.Travel(2, 2f);
            // Dismissing the story opens the trading screen; the 170 metal is the first battle's
            // reward.
            game.Do("click first-shop-story-continue");
            return game;
        }

        /// <summary>Normal run, seed 39 (elites at nodes 6, 10, 13 and 16): battle at node 3 won, then the elite at node 6.</summary>
        static Game EliteRun()
        {
            // These node numbers hold only for seed 39.
            var game = FirstWin("normal-run", 39, 3);
            game.Travel(6, 2f);
            // The elite reward screen is left open and unclaimed, so each caller picks its own
            // trophy.
            Win(game);
            return game;
        }

        /// <summary>
        /// Index 0 is the leftmost car; in a quick run 0 is medical, 1 sleeper, 2 cannon and 3 the
        /// locomotive.
        /// </summary>
        static TrainCar Car(Game game, int index) => game.Run.View.PlayerTrain.Cars[index];

        /// <summary>
        /// The button index is the offer's position in the current stock, found by counting the
        /// offers before the first with that name; an absent name yields the stock's length.
        /// </summary>
        static string BuyGun(Game game, string name) =>
            game.Do("click weapon-buy-" + game.Run.ShopWeapons.TakeWhile(offer => offer.Name != name).Count(), "show");

        [Fact]
        public void FirstVictoryPlaysTheDialogueThenShowsTheReward()
        {
            var game = Start("quick-run", 5);
            game.Travel(1, 2f);
            var shown = Win(game);
            // The reward's exit stays hidden until the dialogue is read.
            Assert.DoesNotContain("next-battle", shown);
            foreach (var line in new[] { "Видел, как они били по топке?", "Потому что он из Первой Обители.", "А если по дороге погаснет?", "Другой лампады больше нет." })
            {
                // Only the last line's button leads to the reward; the other three move to the
                // next line.
                string button = line.StartsWith("Другой") ? "К награде →" : "Далее →";
                // The pattern ties the speaker's name above the line, the next button below it and
                // the other speaker after it; \r? accepts either line ending and Regex.Escape
                // keeps the punctuation literal.
                Assert.Matches("Жар\r?\n" + Regex.Escape(line) + ".*\r?\n\\[victory-dialogue-next\\] " + button + "\r?\nУголёк", shown);
                shown = game.Do(Next, "show");
            }
            Assert.DoesNotContain("victory-dialogue-next", shown);
            Assert.Contains("ПОБЕДА\nНаграда · +170\n[next-battle] Продолжить →", shown.Replace("\r", ""));
            // This 170 is the metal QuickShop counts down from.
            Assert.Contains("Победа! Получено 170 металла.", game.Do("click next-battle", "show"));
            Assert.Equal(RunPhase.Map, game.Run.Phase);
        }

        [Theory]
        [InlineData("click elite-claim-0", "Элитный трофей: «Тяжёлая пушка» отправлена на склад. Установка в магазине.")]
        [InlineData("click elite-claim-1", "Жар: +5 опыта навыка «Прицеливание». Уровень 2.")]
        [InlineData("click elite-claim-2", "Элитный трофей: ещё +118 металла.")]
        public void EliteRewardGivesTheChosenTrophyThenTheMap(string claim, string message)
        {
            var game = EliteRun();
            int metal = game.Run.Metal;
            // The crew member and the skill are chosen before any claim, and the preview must name
            // the +5 XP.
            var shown = game.Do("select elite-person 1", "select elite-skill 2", "show");
            Assert.Contains("+5 XP · «Прицеливание»", shown);
            Assert.Contains(message, game.Do(claim, "show"));
            Assert.Equal(RunPhase.Map, game.Run.Phase);
            // Only claim 0 puts something in storage, so the count is 1 for it and 0 otherwise.
            Assert.Equal(claim.EndsWith("0") ? 1 : 0, game.Run.Storage.Count);
            // Aiming starts at level 1 and reaches 2 only through claim 1.
            Assert.Equal(claim.EndsWith("1") ? 2 : 1, game.Run.View.PlayerTrain.GetComponentsInChildren<CrewAgent>()
                .Single(crew => crew.DisplayName == "Жар").SkillLevel(CrewSkill.Aiming));
            Assert.Equal(metal + (claim.EndsWith("2") ? 118 : 0), game.Run.Metal);
        }

        [Fact]
        public void FirstShopTellsTheStoryAndTheSecondPaysTheDonation()
        {
            var game = FirstWin("quick-run", 5, 1);
            Assert.Contains("ПЕРВАЯ ОБИТЕЛЬ", game.Travel(2, 2f));
            // The story screen has no next-battle button, so the host reports it as missing.
            Assert.Contains("Нет такой кнопки на экране: next-battle", game.Do("click next-battle"));
            Assert.Contains("ТОРГОВАЯ СТАНЦИЯ", game.Do("click first-shop-story-continue", "show"));
            game.Do("click next-battle");
            game.Travel(3, 2f);
            game.Do("click event-choice-0", "click event-continue");
            game.Travel(4, 2f);
            Win(game);
            game.Do("click next-battle");
            int metal = game.Run.Metal;
            var shown = game.Travel(5, 2f);
            Assert.Contains("ВКЛАД ЖИТЕЛЕЙ", shown);
            Assert.DoesNotContain("ПЕРВАЯ ОБИТЕЛЬ", shown);
            // The 400 donated metal is added on arrival, before the donation screen is dismissed.
            Assert.Equal(metal + 400, game.Run.Metal);
            shown = game.Do("click shop-donation-continue", "show");
            Assert.Contains("[shop-tab-wagons]", shown);
            Assert.DoesNotContain("ВКЛАД ЖИТЕЛЕЙ", shown);
        }

        [Fact]
        public void EachTabShowsOnlyItsPanel()
        {
            var game = QuickShop();
            // panels[i] marks tabs[i]; Assert.Single fails if no mark or more than one shows, so
            // each tab must hide the other four.
            var panels = new[] { "[upgrade-", "2. КУПИТЕ И УСТАНОВИТЕ ПУШКУ", "2. СКЛАД · 0 / 4 МЕСТ", "СОСТАВ · 4 / 12", "ЭКИПАЖ · 2 / 4 мест" };
            var tabs = new[] { "wagons", "weapons", "storage", "train", "hiring" };
            for (int i = 0; i < tabs.Length; i++)
            {
                var shown = game.Do("click shop-tab-" + tabs[i], "show");
                Assert.Equal(panels[i], Assert.Single(panels, panel => shown.Contains(panel)));
            }
        }

        [Fact]
        public void UpgradeRaisesLevelAndStatsUntilMetalOrTheTopLevelStopsIt()
        {
            var game = QuickShop();
            var sleeper = Car(game, 1);
            string upgrade = "upgrade-" + sleeper.GetEntityId();
            // The sleeper is damaged first, so the asserted 75 shows how the upgrade treats
            // current health, not only full health.
            sleeper.TakeHullDamage(50f);
            var shown = game.Do("click " + upgrade, "show");
            // Each level costs 80: 170 drops to 90, then 10 after the second click reaches level 3
            // of 3.
            Assert.Equal(90, game.Run.Metal);
            Assert.Contains("2. Спальный вагон · ур. 2 / 3", shown);
            Assert.Equal(75f, sleeper.Health);
            // Crew capacity grows from the 4 shown on the level-1 card to 6.
            Assert.Equal(6, sleeper.LevelSettings.CrewCapacity);
            shown = game.Do("click " + upgrade, "show");
            Assert.Equal(10, game.Run.Metal);
            Assert.Equal(3, sleeper.Level);
            Assert.Contains("[" + upgrade + "] Максимальный уровень (недоступна)", shown);
            // The medical car's upgrade costs 80, and with 10 metal left the shortfall shown is
            // 70.
            Assert.Contains("[upgrade-" + Car(game, 0).GetEntityId() + "] 80 ·  · не хватает 70 (недоступна)", shown);
        }

        [Fact]
        public void BoughtWagonGoesBeforeTheLocomotiveAndWagonsReorderAroundIt()
        {
            var game = QuickShop();
            var cars = game.Run.View.PlayerTrain.Cars;
            // The wagon costs 150: 170 drops to 20.
            var shown = game.Do("click shop-tab-train", "click train-buy-0", "show");
            Assert.Contains("Спальный вагон добавлен в состав · −150", shown);
            Assert.Equal(20, game.Run.Metal);
            // cars was read before the purchase yet shows the new wagon, so it is the same list
            // the train updates in place.
            Assert.Equal(new[] { "medical", "sleeper", "cannon", "sleeper", "locomotive" }, cars.Select(car => car.Settings.name));
            var bought = cars[3];
            Assert.Contains("№4 · Спальный вагон", shown);
            // The new wagon is selected at index 3 and cannot move right past the locomotive,
            // which stays pinned there.
            Assert.Contains("[train-move-right] Вправо → (недоступна)", shown);
            shown = game.Do("click train-move-left", "show");
            // Assert.Same demands the very wagon that was moved, not merely one with the same
            // settings.
            Assert.Same(bought, cars[2]);
            Assert.Contains("Порядок изменён. Экипаж и оружие остались в своих вагонах.", shown);
            // A new action replaces the previous message.
            Assert.DoesNotContain("добавлен в состав", shown);
            shown = game.Do("click train-select-" + cars[4].GetEntityId(), "show");
            Assert.Contains("№5 · Локомотив · закреплён справа", shown);
            Assert.Contains("[train-move-left] ← Влево (недоступна)", shown);
            Assert.Contains("[train-move-right] Вправо → (недоступна)", shown);
        }

        [Fact]
        public void BuyingAGunSendsTheOldOneToStorageAndTheMountedOneCanBeStored()
        {
            var game = QuickShop();
            var mount = Car(game, 2).GetComponent<WeaponMount>();
            // Selecting the slot makes the cannon car the target of purchases; offer 1 is the gun
            // already mounted there.
            var shown = game.Do("click shop-tab-weapons", "click weapon-slot-" + Car(game, 2).GetEntityId(), "show");
            Assert.Contains("[weapon-buy-1] Уже установлена (недоступна)", shown);
            shown = BuyGun(game, "Тяжёлая пушка");
            // The heavy gun costs 160: 170 drops to 10.
            Assert.Contains("Установлено: Тяжёлая пушка · вагон №3 · −160", shown);
            Assert.Equal(10, game.Run.Metal);
            Assert.Equal("Тяжёлая пушка", mount.InstalledWeapon.Settings.DisplayName);
            // The replaced gun lands in storage slot 0.
            Assert.Equal("Базовая пушка", game.Run.Storage.GetWeapon(0).Settings.DisplayName);
            shown = game.Do("click weapon-store-current", "show");
            Assert.Contains("Пушка отправлена на склад. Оружейное место в вагоне свободно.", shown);
            Assert.DoesNotContain("Установлено:", shown);
            // InstalledWeapon is tested by Unity's object truth, which is false once the slot is
            // empty.
            Assert.False(mount.InstalledWeapon);
            Assert.Equal(2, game.Run.Storage.Count);
        }

        [Fact]
        public void StoredGunSwapsInForFreeAndEmptySlotsAreDisabled()
        {
            var game = QuickShop();
            var mount = Car(game, 2).GetComponent<WeaponMount>();
            game.Do("click shop-tab-weapons");
            BuyGun(game, "Тяжёлая пушка");
            var shown = game.Do("click shop-tab-storage", "show");
            // One gun is stored, so slot 1 is empty and its equip button disabled.
            Assert.Contains("[storage-equip-1] Пусто (недоступна)", shown);
            shown = game.Do("click storage-equip-0", "show");
            // The swap costs nothing: metal stays at 10 while the two guns trade places.
            Assert.Contains("Пушка со склада установлена в вагон №3 · бесплатно", shown);
            Assert.Equal(10, game.Run.Metal);
            Assert.Equal("Базовая пушка", mount.InstalledWeapon.Settings.DisplayName);
            Assert.Equal("Тяжёлая пушка", game.Run.Storage.GetWeapon(0).Settings.DisplayName);
        }

        [Fact]
        public void HoveringAWagonOrACandidateShowsItsCardUntilTheNextIsEntered()
        {
            var game = QuickShop();
            var shown = game.Do("click shop-tab-train", "hover train-select-" + Car(game, 0).GetEntityId(), "show");
            // Carriage returns are stripped so the card's lines compare with \n on either line
            // ending.
            Assert.Contains("Лечебный вагон · ур. 1\nHP: 100 / 100\nЛечение: 10 HP/с", shown.Replace("\r", ""));
            // Leaving the first wagon must not hide the card of the one entered next.
            shown = game.Do("hover train-select-" + Car(game, 1).GetEntityId(), "show");
            Assert.Contains("Спальный вагон · ур. 1\nHP: 100 / 100\nМест экипажа: 4", shown.Replace("\r", ""));
            Assert.Contains("Человек\nРасовых модификаторов нет", game.Do("click shop-tab-hiring", "hover hire-card-0", "show").Replace("\r", ""));
        }

        [Fact]
        public void HiredCrewStandsInTheChosenWagon()
        {
            var game = QuickShop();
            var medical = Car(game, 0);
            // hire-wagon chooses the wagon before hire-buy, and the recruit must then be in that
            // wagon.
            var shown = game.Do("click shop-tab-hiring", "click hire-wagon-" + medical.GetEntityId(), "click hire-buy-0", "show");
            Assert.Contains("Искра принят в экипаж · −100", shown);
            // The first hire costs 100: 170 drops to 70.
            Assert.Equal(70, game.Run.Metal);
            var recruit = game.Run.View.PlayerTrain.GetComponentsInChildren<CrewAgent>().Single(crew => crew.DisplayName == "Искра");
            Assert.True(medical.GetComponent<WorkWagon>().Contains(recruit));
            Assert.Contains("ЭКИПАЖ · 3 / 4 мест", shown);
            // Candidate 1 is 70 short with 70 metal, so it costs 140.
            Assert.Contains("[hire-buy-1] Не хватает 70 (недоступна)", shown);
        }

        [Fact]
        public void RerollCoalAndLeavingTheShop()
        {
            var game = QuickShop();
            var stock = game.Run.ShopWeapons;
            var shown = game.Do("click shop-reroll", "show");
            // The first reroll costs 30 (170 to 140), and the button then shows the next price of
            // 50.
            Assert.Equal(140, game.Run.Metal);
            // A reroll replaces the stock list itself, checked by reference.
            Assert.NotSame(stock, game.Run.ShopWeapons);
            Assert.Contains("[shop-reroll] Обновить товары · 50", shown);
            int coal = game.Run.Coal;
            game.Do("click shop-coal");
            // Coal costs 25 metal for 40 coal: 140 drops to 115.
            Assert.Equal((115, coal + 40), (game.Run.Metal, game.Run.Coal));
            Assert.Contains("Магазин позади.", game.Do("click next-battle", "show"));
            Assert.Equal(RunPhase.Map, game.Run.Phase);
        }

        [Fact]
        public void FullStorageSeatsAndSkillRefuseTheShopAndTheEliteReward()
        {
            var game = EliteRun();
            // Every claim-1 trains Жар's aiming; claims at nodes 6, 10 and 13 take it from level 1
            // to 4, the maximum the last check expects.
            game.Do("select elite-person 1", "select elite-skill 2", "click elite-claim-1");
            game.Travel(7, 2f);
            game.Do("click first-shop-story-continue", "click next-battle");
            foreach (int elite in new[] { 10, 13 })
            {
                game.Travel(elite, 2f);
                Win(game);
                game.Do("select elite-person 1", "select elite-skill 2", "click elite-claim-1");
            }
            game.Travel(14, 2f);
            game.Do("click shop-donation-continue", "click shop-tab-weapons");
            // Each of the four purchases sends the replaced gun to storage, filling it from 0 to
            // 4.
            foreach (var gun in new[] { "Тяжёлая пушка", "Базовая пушка", "reroll", "Тяжёлая пушка", "Базовая пушка", "reroll" })
                if (gun == "reroll") game.Do("click shop-reroll"); else BuyGun(game, gun);
            var shown = game.Show();
            Assert.Equal(4, game.Run.Storage.Count);
            Assert.Contains("[weapon-store-current] Склад заполнен (недоступна)", shown);
            Assert.Contains("Склад заполнен (4 / 4) (недоступна)", shown);
            // Two hires take the crew from 2 / 4 to 4 / 4.
            shown = game.Do("click shop-tab-hiring", "click hire-buy-0", "click hire-buy-1", "show");
            Assert.Contains("ЭКИПАЖ · 4 / 4 мест", shown);
            Assert.Contains("[hire-buy-2] Нет свободных мест (недоступна)", shown);
            game.Do("click next-battle");
            game.Travel(16, 2f);
            Win(game);
            shown = game.Do("select elite-person 1", "select elite-skill 2", "show");
            // At node 16 the storage is full and aiming is already at level 4, so both trophies
            // are disabled and the metal claim is the only way back to the map.
            Assert.Contains("Склад заполнен: 4 / 4.\n[elite-claim-0] Забрать на склад (недоступна)", shown.Replace("\r", ""));
            Assert.Contains("Навык уже максимального, 4-го уровня.\n[elite-claim-1] Обучить выбранного (недоступна)", shown.Replace("\r", ""));
            game.Do("click elite-claim-2");
            Assert.Equal(RunPhase.Map, game.Run.Phase);
        }
    }
}
