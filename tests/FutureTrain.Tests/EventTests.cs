/*
 * Builds a normal run whose route holds only the event kinds under test, plays through its first
 * battle and stops at an event, then checks each event's choices through the panel's buttons and
 * dropdowns. Route sets the run up and reaches the first event. Choose and Refused check an
 * accepted or a disabled choice. Next leaves the event and travels on to the next side-lane stop.
 * TakeMetal and PayWhileMetalLasts check the metal that flows in or out. Within a test all stops
 * share one run, so each choice changes the metal, storage and crew that later stops see.
 */
using System;
using System.Linq;
using Xunit;

namespace FutureTrain.Tests
{
    /// <summary>
    /// Each route event kind through its panel: a normal run whose route holds only the kinds under test, as the
    /// scene's assets make them, its side lane made of event stops. Choices are clicked as a player clicks them.
    /// </summary>
    public class EventTests
    {
        /// <summary>Wins the column-1 battle and stops at the first event (node 4; side-lane events are the even ids).</summary>
        static Game Route(int seed, Action<RouteEventSettings> change, params RouteEventKind[] kinds)
        {
            // Settings are changed before the run starts: the events are filtered and passed to
            // change, the seed is fixed, there are no shop layers, and battle and elite weights
            // are zero with a tiny salvage weight.
            var game = Game.Launch("normal-run", settings =>
            {
                var map = settings.RouteMap;
                map.Events = map.Events.Where(e => kinds.Contains(e.Kind)).ToArray();
                // change may be null, as the short overload passes it.
                foreach (var e in map.Events) change?.Invoke(e);
                map.RandomSeed = false; map.Seed = seed; map.Branches = 2; map.ShopLayers = new int[0]; map.Layers = 8;
                map.BattleWeight = map.EliteWeight = 0; map.SalvageWeight = .001f; map.MinimumEliteNodes = 0; map.TravelSeconds = .4f;
            });
            game.Travel(1, .5f);
            Win(game);
            // Four dialogue clicks reach the next-battle button, which returns to the map.
            game.Do("click victory-dialogue-next", "click victory-dialogue-next", "click victory-dialogue-next", "click victory-dialogue-next", "click next-battle");
            game.Travel(4, .5f);
            Assert.Equal(RunPhase.Event, game.Run.Phase);
            return game;
        }

        /// <summary>
        /// Seed 12345 with the events left unchanged.
        /// </summary>
        static Game Route(params RouteEventKind[] kinds) => Route(12345, null, kinds);

        /// <summary>Battles are not under test here: the enemy's wagons are wrecked and the victory screen left.</summary>
        static void Win(Game game)
        {
            game.WreckEnemy();
            Assert.Equal(RunPhase.BattleVictory, game.Run.Phase);
        }

        /// <summary>Makes the dropdown selections, clicks the choice, and checks the event panel shows the result.</summary>
        static string Choose(Game game, int choice, params string[] selections)
        {
            // Selections are applied first and the choice is clicked last, all in one Do call.
            game.Do(selections.Select(s => "select " + s).Append("click event-choice-" + choice).ToArray());
            // Run.Error is the assert message, so a refused choice reports why.
            Assert.True(game.Run.Map.Current.Completed, game.Run.Error);
            string shown = game.Show();
            Assert.Contains(game.Run.EventResult, shown);
            Assert.Contains("[event-continue] Продолжить путь →", shown);
            return game.Run.EventResult;
        }

        /// <summary>Leaves the event, checks the map shows its result, and travels to the next event stop.</summary>
        static void Next(Game game)
        {
            string result = game.Run.EventResult;
            Assert.Contains(result, game.Do("click event-continue", "show"));
            // Side-lane events have even ids, so the next event stop is two ids on.
            game.Travel(game.Run.Map.Current.Id + 2, .5f);
            Assert.Equal(RunPhase.Event, game.Run.Phase);
        }

        /// <summary>The choice's button shows the reason and is disabled; clicking it changes nothing.</summary>
        static void Refused(Game game, int choice, string reason)
        {
            Assert.Contains(reason + " (недоступна)", game.Show());
            int metal = game.Run.Metal;
            // Clicking a disabled button returns this message instead of acting, and Trim drops
            // surrounding whitespace.
            Assert.Equal("Кнопка недоступна: event-choice-" + choice, game.Do("click event-choice-" + choice).Trim());
            Assert.False(game.Run.Map.Current.Completed);
            Assert.Equal(metal, game.Run.Metal);
        }

        /// <summary>
        /// The plan of the event at the current stop.
        /// </summary>
        static RouteEventPlan Event(Game game) => game.Run.ActiveEvent;

        /// <summary>Checks a choice that pays the event's metal.</summary>
        static void TakeMetal(Game game, int choice, string result)
        {
            // found is read from the plan before choosing, and result is a format string with {0}
            // for it.
            int metal = game.Run.Metal, found = Event(game).Metal;
            Assert.Equal(string.Format(result, found), Choose(game, choice));
            Assert.Equal(metal + found, game.Run.Metal);
        }

        /// <summary>Checks a choice that costs metal, repeated at each stop while the metal lasts.</summary>
        static void PayWhileMetalLasts(Game game, int choice, Func<int> price, Action pay)
        {
            // The body runs at least once, and the price is read again at every stop, which
            // matters where it varies. With 100 metal and a price of 45: pay to 55, move to the
            // next stop, pay to 10, move on, and there the choice is refused.
            do
            {
                int metal = game.Run.Metal, cost = price();
                pay();
                Assert.Equal(metal - cost, game.Run.Metal);
                Next(game);
            }
            while (game.Run.Metal >= price());
            Refused(game, choice, "Недостаточно металла: нужно " + price() + ".");
        }

        [Fact]
        public void AbandonedTrainGivesMetalOrAGunUntilStorageIsFull()
        {
            var game = Route(RouteEventKind.AbandonedTrain);
            TakeMetal(game, 0, "Разобрали брошенный состав: +{0} металла.");
            // Four guns are taken at four stops, each going into the next storage slot from 0.
            for (int guns = 1; guns <= 4; guns++)
            {
                Next(game);
                var gun = Event(game).Weapon.Settings.DisplayName;
                Assert.Equal($"На склад отправлена пушка «{gun}». Установить её можно в магазине.", Choose(game, 1));
                Assert.Equal(gun, game.Run.Storage.GetWeapon(guns - 1).Settings.DisplayName);
            }
            Next(game);
            // With storage full at 4/4, the gun choice is disabled.
            Assert.Contains("СКЛАД  4/4", game.Show());
            Refused(game, 1, "Склад заполнен (4/4).");
        }

        [Fact]
        public void DistressSignalRecruitsTheSurvivorWhileSeatsAreFree()
        {
            var game = Route(RouteEventKind.DistressSignal);
            TakeMetal(game, 1, "Вы помогли выжившим продолжить путь. В благодарность: +{0} металла.");
            // The crew count rises to 3 and then 4, so the run began with two crew.
            for (int crew = 3; crew <= 4; crew++)
            {
                Next(game);
                var survivor = Event(game).Recruit;
                Assert.Equal($"{survivor.Name} присоединился к экипажу. Раса: {survivor.Race.DisplayName}.", Choose(game, 0));
                Assert.Equal(crew, game.Run.CrewCount);
                Assert.Contains(game.Run.EventCrew(), c => c.DisplayName == survivor.Name);
            }
            Next(game);
            Refused(game, 0, "Нет свободного места для экипажа.");
        }

        [Fact]
        public void AmbushIsPaidOffWhileMetalLastsThenFought()
        {
            var game = Route(RouteEventKind.Ambush);
            // Paying off costs a flat 45 until metal runs short, and then the fight choice starts
            // a battle.
            PayWhileMetalLasts(game, 1, () => 45, () => Assert.Equal("Нападавшие пропустили поезд за 45 металла.", Choose(game, 1)));
            var enemy = Event(game).Encounter;
            game.Do("click event-choice-0");
            Assert.Equal(RunPhase.Battle, game.Run.Phase);
            Assert.Same(enemy, game.Run.Encounter.Plan);
            Assert.Equal(1.75f, enemy.RewardMultiplier);
            // The battle's enemy train has exactly the planned number of cars.
            Assert.Equal(enemy.Cars.Count, game.Run.View.EnemyTrain.Cars.Count);
        }

        [Fact]
        public void SmugglersSellGunsAtADiscountWhileMetalLasts()
        {
            var game = Route(RouteEventKind.Smugglers);
            int metal = game.Run.Metal;
            // Passing by costs nothing and stores nothing.
            Assert.Equal("Вы продолжили путь.", Choose(game, 1));
            Assert.Equal((metal, 0), (game.Run.Metal, game.Run.Storage.Count));
            Next(game);
            PayWhileMetalLasts(game, 0, () => Event(game).WeaponPrice, () =>
            {
                var (gun, price, stored) = (Event(game).Weapon.Settings, Event(game).WeaponPrice, game.Run.Storage.Count);
                var offer = game.Run.Settings.WeaponShop.Offers.Single(o => o.Settings == gun);
                // The price is 65% of the shop offer, rounded up: an offer of 101 gives 65.65,
                // which becomes 66.
                Assert.Equal((int)Math.Ceiling(offer.Price * .65m), price);
                Assert.Equal($"Пушка «{gun.DisplayName}» куплена за {price} металла и отправлена на склад.", Choose(game, 0));
                Assert.Equal(stored + 1, game.Run.Storage.Count);
            });
        }

        [Fact]
        public void WeaponBuyerBuysTheChosenStoredGun()
        {
            // Seed 24 puts a weapon buyer, an abandoned train and a weapon buyer on the side lane.
            var game = Route(24, null, RouteEventKind.AbandonedTrain, RouteEventKind.WeaponBuyer);
            // The first stop is a buyer while storage is still empty, so selling is refused.
            Refused(game, 0, "Выберите пушку со склада.");
            Assert.Equal("Вы продолжили путь.", Choose(game, 1));
            Next(game);
            // The abandoned train's gun choice stores a gun for the second buyer.
            Choose(game, 1);
            Next(game);
            Assert.Equal(RouteEventKind.WeaponBuyer, Event(game).Kind);
            var gun = game.Run.Storage.GetWeapon(0).Settings;
            // Half the shop price, rounded up, so 75 gives 38.
            int metal = game.Run.Metal, price = (int)Math.Ceiling(game.Run.Settings.WeaponShop.Offers.Single(o => o.Settings == gun).Price * .5m);
            Assert.Contains($"<event-storage> *Место 1 · {gun.DisplayName} · {price} металла*", game.Show());
            Assert.Equal($"Пушка продана. Получено {price} металла, место на складе освобождено.", Choose(game, 0, "event-storage 0"));
            Assert.Equal((metal + price, 0), (game.Run.Metal, game.Run.Storage.Count));
        }

        [Fact]
        public void DetachedWagonIsAttachedWhileMetalLastsOrTakenForParts()
        {
            var game = Route(RouteEventKind.DetachedWagon);
            var cars = game.Run.View.PlayerTrain.Cars;
            // Each attachment costs 45 and adds a car at level 1 with full health, built from the
            // offered prefab's settings.
            PayWhileMetalLasts(game, 0, () => 45, () =>
            {
                var (wagon, count) = (Event(game).Wagon, cars.Count);
                Assert.Equal($"Вагон «{wagon.Name}» присоединён за 45 металла. Оружейный вагон добавляется без пушки.", Choose(game, 0));
                Assert.Equal(count + 1, cars.Count);
                Assert.Contains(cars, c => c.Settings == wagon.Prefab.Settings && c.Level == 1 && c.Health == c.MaxHealth);
            });
            // Once metal is short, the parts choice pays metal instead.
            TakeMetal(game, 1, "Вместо вагона забрали {0} металла.");
        }

        [Fact]
        public void WanderingSpecialistIsHiredOrTeachesOrIsLeft()
        {
            var game = Route(RouteEventKind.WanderingSpecialist);
            var (name, skill, metal) = (Event(game).Recruit.Name, Event(game).SpecialistSkill, game.Run.Metal);
            // Hiring costs 45, adds the specialist as the third crew member and sets the offered
            // skill to level 4.
            Assert.Equal($"{name} нанят за 45 металла. {CrewSkillSettings.SkillName(skill)}: уровень 4.", Choose(game, 0));
            var specialist = game.Run.EventCrew().Single(c => c.DisplayName == name);
            Assert.Equal((3, 4, metal - 45), (game.Run.CrewCount, specialist.SkillLevel(skill), game.Run.Metal));
            Next(game);
            // Selects the specialist by their index in the event crew and the skill by its enum
            // value.
            game.Do($"select event-person {game.Run.EventCrew().IndexOf(specialist)}", $"select event-skill {(int)skill}");
            Refused(game, 1, "Навык уже максимального, 4-го уровня.");
            var coal = game.Run.EventCrew()[0];
            metal = game.Run.Metal;
            // Уголёк, at index 0, gets 50 experience in the skill at index 0 for 50 metal.
            Assert.Equal($"Уголёк: +50 опыта, «Ремонт». Текущий уровень: 1.", Choose(game, 1, "event-person 0", "event-skill 0"));
            Assert.Equal((50f, metal - 50), (coal.Skills.Experience(CrewSkill.Repair), game.Run.Metal));
            Next(game);
            metal = game.Run.Metal;
            // The third choice leaves the stop with metal and crew unchanged.
            Assert.Equal(("Вы продолжили путь.", metal, 3), (Choose(game, 2), game.Run.Metal, game.Run.CrewCount));
        }

        [Fact]
        public void TrainingSimulatorTeachesTheChosenSkillWhileMetalLasts()
        {
            var game = Route(RouteEventKind.TrainingSimulator);
            // Жар is at index 1 in the event crew, matching the dropdown selection below.
            var ember = game.Run.EventCrew()[1];
            PayWhileMetalLasts(game, 0, () => 50, () =>
            {
                float before = ember.Skills.Experience(CrewSkill.Aiming);
                string result = Choose(game, 0, "event-person 1", "event-skill 2");
                // The gain is measured, not fixed, so the expected text is formatted from it with
                // up to two decimals.
                float gained = ember.Skills.Experience(CrewSkill.Aiming) - before;
                Assert.True(gained > 0f);
                Assert.Equal($"Жар: +{gained:0.##} опыта, «Прицеливание». Текущий уровень: {ember.SkillLevel(CrewSkill.Aiming)}.", result);
            });
            TakeMetal(game, 1, "Симулятор разобран: +{0} металла.");
        }

        [Fact]
        public void SyntheticArchiveTrainsSyntheticsFreeAndOthersForAnAdapter()
        {
            // Seed 24 puts an archive, a distress signal from a synthetic and an archive on the side lane.
            var game = Route(24, null, RouteEventKind.SyntheticArchive, RouteEventKind.DistressSignal);
            // Direct connection needs a synthetic crew member, and none is aboard at the first
            // archive.
            Refused(game, 0, "Для прямого подключения нужен синтетик.");
            int metal = game.Run.Metal;
            // Other crew pay 45 for the adapter choice.
            Assert.Equal("Уголёк: +50 опыта, «Ремонт». Текущий уровень: 1.", Choose(game, 1));
            Assert.Equal(metal - 45, game.Run.Metal);
            Next(game);
            var synthetic = Event(game).Recruit;
            // The survivor has the race preferred by the first remaining route event.
            Assert.Same(game.Run.Settings.RouteMap.Events[0].PreferredRace, synthetic.Race);
            Choose(game, 0);
            Next(game);
            var person = game.Run.EventCrew().Single(c => c.DisplayName == synthetic.Name);
            metal = game.Run.Metal;
            Assert.StartsWith($"{synthetic.Name}: +", Choose(game, 0));
            // The synthetic trains for free and gains repair experience.
            Assert.Equal((metal, true), (game.Run.Metal, person.Skills.Experience(CrewSkill.Repair) > 0f));
        }

        [Fact]
        public void RadioTowerRevealsTheNearestUnknownEvents()
        {
            var game = Route(RouteEventKind.RadioTower);
            int metal = game.Run.Metal;
            Assert.Equal("На карте раскрыто событий: 3. Потрачено 45 металла.", Choose(game, 0));
            Assert.Equal(metal - 45, game.Run.Metal);
            // Nodes 6, 8 and 10 are revealed, while 12 is not.
            Assert.Equal(new[] { true, true, true, false }, new[] { 6, 8, 10, 12 }.Select(id => game.Run.Map.Nodes[id].Revealed));
            game.Do("click event-continue");
            // Revealed node 10 names its event on the map, while 12 stays unknown; \r is removed
            // so the two-line text matches either line ending.
            Assert.Contains("ОСТАНОВКА\nРадиовышка", game.Do("click route-node-10", "show").Replace("\r", ""));
            Assert.Contains("Неизвестная остановка.", game.Do("click route-node-12", "show"));
            // At node 6 the tower is used again, after which no unrevealed event lies ahead and
            // the next tower refuses.
            game.Travel(6, .5f);
            Choose(game, 0);
            Next(game);
            Refused(game, 0, "Впереди нет доступных нераскрытых событий.");
            TakeMetal(game, 1, "Оборудование разобрано: +{0} металла.");
        }

        [Fact]
        public void SupplyDepotSabotageDelaysTheNextEnemyGun()
        {
            var game = Route(RouteEventKind.SupplyDepot);
            TakeMetal(game, 0, "Забрали {0} металла со склада противника.");
            Next(game);
            Assert.Equal("Диверсия подготовлена: первая зарядка одной вражеской пушки в следующем бою задержится на 8 с.", Choose(game, 1));
            Assert.Contains("ДИВЕРСИЯ: +8 с к первой зарядке врага", game.Do("click event-continue", "show"));
            // The stop one id on is a battle, as the assert checks.
            game.Travel(game.Run.Map.Current.Id + 1, .5f);
            // Starting the battle spends the pending delay, leaving 0.
            Assert.Equal((RunPhase.Battle, 0f), (game.Run.Phase, game.Run.PendingEnemyReloadDelay));
            // The largest opening delay among the enemy guns is checked as a range of 7.5 to 8 s
            // rather than exactly 8.
            Assert.InRange(game.Run.View.EnemyTrain.GetComponentsInChildren<CannonWeapon>().Max(g => g.OpeningReloadDelay), 7.5f, 8f);
            // A fresh route with SabotageSeconds set to 0 on every event shows the sabotage choice
            // disabled.
            Refused(Route(12345, e => e.SabotageSeconds = 0, RouteEventKind.SupplyDepot), 1, "Диверсия отключена.");
        }

        [Fact]
        public void DeserterRevealsEventsOrIsTakenAboardAndChased()
        {
            var game = Route(RouteEventKind.Deserter);
            // Letting the deserter go reveals the same three nodes as the radio tower.
            Assert.Equal("Дезертир ушёл. Раскрыто ближайших событий на карте: 3.", Choose(game, 1));
            Assert.Equal(new[] { true, true, true, false }, new[] { 6, 8, 10, 12 }.Select(id => game.Run.Map.Nodes[id].Revealed));
            for (int crew = 3; crew <= 4; crew++)
            {
                Next(game);
                var (deserter, chase) = (Event(game).Recruit.Name, Event(game).Encounter);
                // Taking the deserter aboard starts the chase battle at once, with the crew count
                // already raised.
                game.Do("click event-choice-0");
                Assert.Equal((RunPhase.Battle, crew), (game.Run.Phase, game.Run.CrewCount));
                Assert.Same(chase, game.Run.Encounter.Plan);
                Assert.Contains(game.Run.EventCrew(), c => c.DisplayName == deserter);
                // Win leaves the victory screen, and next-battle returns to the map with the event
                // stop completed.
                Win(game);
                game.Do("click next-battle");
                Assert.True(game.Run.Map.Current.Completed);
            }
            // After a chase the run is back on the map, so the test travels two ids on itself.
            game.Travel(game.Run.Map.Current.Id + 2, .5f);
            Refused(game, 0, "Нужно свободных мест экипажа: 1.");
        }

        [Fact]
        public void ArmorPlatesUpgradeTheChosenWagonAtADiscount()
        {
            var game = Route(RouteEventKind.ArmorPlates);
            // The car at index 2 is the one selected below as event-wagon 2.
            var gunWagon = game.Run.View.PlayerTrain.Cars[2];
            // Each upgrade costs 52 and raises the wagon one level.
            PayWhileMetalLasts(game, 0, () => 52, () =>
            {
                int level = gunWagon.Level + 1;
                Assert.Equal($"Вагон улучшен до уровня {level} за 52 металла. Доля оставшегося здоровья сохранена.", Choose(game, 0, "event-wagon 2"));
                Assert.Equal(level, gunWagon.Level);
            });
            TakeMetal(game, 1, "Забрали {0} металла вместо установки брони.");
        }
    }
}
