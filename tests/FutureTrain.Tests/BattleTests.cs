/*
 * Plays whole runs through the Game harness with text commands and checks battle behaviour from
 * the text Show returns and from the run and scene objects. Battle clicks the first route node,
 * travels, waits three seconds and asserts the run is in battle. WaitFor advances time in
 * half-second steps. Car, Crew and Card find a wagon or crew member by object name, or a roster
 * card's id from the shown text. Commands in one Do call run in order. Several tests depend on
 * Time.timeScale, which the speed keys and buttons change and which scales later waits.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace FutureTrain.Tests
{
    public class BattleTests
    {
        /// <summary>The first battle of a quick or normal run, as the player reaches it from the map.</summary>
        static Game Battle(bool quick)
        {
            var game = quick ? Game.QuickRun() : Game.NormalRun();
            // Node 1 is the first stop and three seconds cover the travel; the assertion below
            // fails early if that stop is not a battle.
            game.Do("click route-node-1", "click route-travel", "wait 3");
            Assert.Equal(RunPhase.Battle, game.Run.Phase);
            return game;
        }

        /// <summary>Waits in half-second steps until the condition holds; fails after the limit.</summary>
        static void WaitFor(Game game, Func<bool> condition, float seconds)
        {
            // The condition is checked before every wait, so one that already holds costs no time;
            // with seconds = 6 up to twelve waits run (t = 0 … 5.5) and the assert fails once t
            // reaches 6.
            for (float t = 0; !condition(); t += .5f)
            {
                Assert.True(t < seconds, "the condition did not come true in " + seconds + " s");
                game.Do("wait 0.5");
            }
        }

        /// <summary>
        /// Searches every TrainCar in the scene, on both trains, by exact object name; First throws
        /// if none matches.
        /// </summary>
        static TrainCar Car(string name) => UnityEngine.Object.FindObjectsByType<TrainCar>(FindObjectsSortMode.None).First(c => c.name == name);
        /// <summary>
        /// Looks only among CrewAgent.Active, matched by object name; First throws when no agent
        /// has that name.
        /// </summary>
        static CrewAgent Crew(string name) => CrewAgent.Active.First(c => c.name == name);
        /// <summary>
        /// Captures the bracketed id that precedes the crew name in the shown text, e.g.
        /// crew-card-0 from "[crew-card-0] Жар", so tests can click a card without knowing its
        /// position.
        /// </summary>
        static string Card(Game game, string name) => Regex.Match(game.Show(), @"\[(crew-card-\d+)\] " + name).Groups[1].Value;

        [Fact]
        public void RightClickOrRosterCardSelectsOwnCrewAndEmptyOrEnemyClickDeselects()
        {
            var game = Battle(true);
            // Right-clicking a crew member of the player's own train selects them, and the next
            // right click replaces that selection rather than adding to it.
            game.Do("right Уголёк");
            Assert.Contains("Выбран: Уголёк · Человек · Отдыхает", game.Show());
            game.Do("right Жар");
            Assert.Contains("Выбран: Жар · Человек · Отдыхает", game.Show());
            // Right-clicking an enemy wagon clears the selection.
            game.Do("right gun (Cannon)");
            Assert.DoesNotContain("Выбран:", game.Show());
            game.Do("click " + Card(game, "Уголёк"));
            Assert.Contains("Выбран: Уголёк", game.Show());
            // The enemy crew member's name is read from the generated train because it is not
            // fixed, and right-clicking them also clears the selection.
            game.Do("right " + game.Run.Encounter.GeneratedTrain.GetComponentInChildren<CrewAgent>().name);
            Assert.DoesNotContain("Выбран:", game.Show());
        }

        [Fact]
        public void OrderedCrewRunsToOwnWagonAndLoadsTheGunButEnemyWagonGivesNoOrder()
        {
            var game = Battle(true);
            // With a crew member selected, a left click on an enemy wagon gives no order, so the
            // status stays the same.
            game.Do("right Уголёк", "left gun (Cannon)");
            Assert.Contains("Выбран: Уголёк · Человек · Отдыхает", game.Show());
            game.Do("left cannon");
            Assert.Contains("Выбран: Уголёк · Человек · Бежит в вагон", game.Show());
            // Key 1 sets normal speed so the crew can move during the wait, and after three
            // seconds they are either loading or aiming, hence the alternation in the pattern.
            game.Do("key 1", "wait 3");
            Assert.Matches("Выбран: Уголёк · Человек · (Заряжает|Прицеливается)", game.Show());
        }

        [Fact]
        public void GunTargetsOnlyEnemyWagonsAndItsShellsHitOrMiss()
        {
            var game = Battle(true);
            // The weapon button enters targeting, and a left click on the player's own medical
            // wagon sets no target, so no hit chance appears.
            game.Do("click weapon-button-0");
            Assert.Contains("ЛКМ по вражескому вагону — назначить цель", game.Show());
            game.Do("left medical");
            Assert.DoesNotContain("Шанс попадания", game.Show());
            game.Do("left gun (Cannon)");
            Assert.Contains("Шанс попадания 85%", game.Show());
            // Sending Уголёк to the cannon at double speed lets the gun fire, and the test waits
            // up to 15 s for the enemy wagon to lose health.
            game.Do("right Уголёк", "left cannon", "key 2");
            var enemy = Car("gun (Cannon)");
            WaitFor(game, () => enemy.Health < enemy.MaxHealth, 15);
            Assert.Contains("Урон 50", game.Show());
        }

        [Fact]
        public void HoveringACrewCardShowsItsSkillsAndMovingOffHidesThem()
        {
            var game = Game.QuickRun();
            // Do returns the shown text when its last command is show, so hovering and reading
            // happen in one call.
            var shown = game.Do("hover " + Card(game, "Жар"), "show");
            Assert.Contains("Жар · Человек", shown);
            // The pattern spans three lines (the skill line, one line of any text, then the
            // total), and \r?\n accepts either line ending.
            Assert.Matches(@"Ремонт · ур\. 1 / 4\r?\n.*\r?\nИтого: ×1 · 5 HP/с", shown);
            // A bare hover with no target moves the pointer off the card.
            Assert.DoesNotContain("Ремонт · ур.", game.Do("hover", "show"));
        }

        [Fact]
        public void HoveringTheFireGaugeShowsTheFlameLevels()
        {
            var game = Battle(true);
            // The flame level details stay hidden until the fire gauge is hovered.
            Assert.DoesNotContain("0 топлива — поражение.", game.Show());
            Assert.Contains("Расход: 4 топлива/с", game.Do("hover battle-fire", "show"));
        }

        [Fact]
        public void ShowNamesWhatEachCameraShowsLeftToRightAndLeftTargetsAListedEnemyWagon()
        {
            var game = Battle(false);
            var shown = game.Show();
            // The player train's line lists wagons and crew left to right as the camera shows
            // them.
            Assert.Contains("Сцена: medical · sleeper · Уголёк · Жар · cannon · locomotive", shown);
            // Sorting the enemy cars by x gives the expected left-to-right order.
            var enemy = game.Run.View.EnemyTrain.Cars.OrderBy(c => c.transform.position.x).Select(c => c.name).ToList();
            // The regex picks the scene line that holds the leftmost enemy car's name; . stops at
            // the line break, and TrimEnd drops a trailing \r before splitting on the separator.
            var listed = Regex.Match(shown, "Сцена: (.*" + Regex.Escape(enemy[0]) + ".*)").Groups[1].Value.TrimEnd('\r').Split(" · ");
            // Keeping only the listed names that are enemy cars drops the other entries, so only
            // the order of the cars is compared.
            Assert.Equal(enemy, listed.Where(enemy.Contains));
            game.Do("click weapon-button-0", "left " + enemy[0]);
            Assert.Equal(enemy[0], Car("cannon").GetComponent<WorkWagon>().Target.name);
        }

        [Fact]
        public void TimeButtonsAndKeysSetTheSpeedOnlyInBattle()
        {
            var game = Game.NormalRun();
            // Before travel the run is on the map with time scale 0, and neither speed control
            // changes it.
            game.Do("key 2", "click double");
            Assert.Equal(0f, Time.timeScale);
            game.Do("click route-node-1", "click route-travel", "wait 3");
            Assert.Equal(1f, Time.timeScale);
            // Each command acts on the speed left by the one before: the first space pauses from
            // 1, the second returns to 1, and the buttons and number keys set their speed
            // directly.
            foreach (var (command, speed) in new[] { ("key space", 0f), ("key space", 1f), ("key 2", 2f), ("click pause", 0f), ("click normal", 1f), ("click double", 2f), ("key 1", 1f) })
            {
                game.Do(command);
                Assert.Equal(speed, Time.timeScale);
            }
        }

        [Fact]
        public void PauseMenuFreezesTheRunContinueRestoresSpeedAndExitLoadsTheMenu()
        {
            var game = Battle(false);
            // Opening the menu at double speed sets time scale 0.
            game.Do("key 2", "key escape");
            Assert.Contains("[pause-menu-continue] Продолжить", game.Show());
            float fuel = game.Run.FireFuel;
            // While the menu is open, the speed keys and buttons change neither the time scale nor
            // the fuel, even across a one-second wait.
            game.Do("key 1", "click normal", "wait 1");
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(fuel, game.Run.FireFuel);
            game.Do("click pause-menu-continue");
            Assert.DoesNotContain("pause-menu-continue", game.Show());
            // Continue restores the double speed chosen before the menu opened, not the normal
            // speed clicked while it was open.
            Assert.Equal(2f, Time.timeScale);
            // The two escapes open and close the menu, and the pause set by space beforehand is
            // what comes back.
            game.Do("key space", "key escape", "key escape");
            Assert.DoesNotContain("pause-menu-continue", game.Show());
            Assert.Equal(0f, Time.timeScale);
            game.Do("key escape", "click pause-menu-exit", "wait 0.1");
            Assert.Equal(MainMenu.ScenePath, SceneManager.GetActiveScene().path);
            Assert.Contains("[quick-run] Быстрый забег", game.Show());
            // No exceptions may have been collected across the scene change.
            Assert.Empty(EngineLoop.Exceptions);
        }

        [Fact]
        public void QuickRunTutorialFollowsThePlayersStepsAndCanBeSkipped()
        {
            var game = Battle(true);
            // Reads the tutorial label straight from the UI, so each step's text is compared
            // exactly.
            string Step() => Game.Q<UnityEngine.UIElements.Label>("battle-tutorial-instruction").text;
            Assert.Equal("Выберите пушку на нижней панели.", Step());
            game.Do("click weapon-button-0");
            Assert.StartsWith("Щёлкните ЛКМ по вражескому вагону", Step());
            game.Do("left gun (Cannon)");
            Assert.StartsWith("Цель назначена. Нажмите пробел", Step());
            game.Do("key space");
            Assert.StartsWith("Выберите Уголька", Step());
            game.Do("right Уголёк", "left cannon");
            // These steps advance only when the crew arrive, so the test waits for the instruction
            // instead of clicking.
            WaitFor(game, () => Step().StartsWith("Отправьте Жара в локомотив"), 6);
            game.Do("right Жар", "left locomotive");
            WaitFor(game, () => Step().StartsWith("Уничтожьте поезд противника"), 12);
            Assert.Contains("[battle-tutorial-skip] Понятно", game.Show());
            game.Do("click battle-tutorial-skip");
            Assert.DoesNotContain("battle-tutorial-skip", game.Show());

            // A fresh quick battle checks that skipping also works from the very first step.
            game = Battle(true);
            game.Do("click battle-tutorial-skip");
            Assert.DoesNotContain("Выберите пушку на нижней панели.", game.Show());
        }

        [Fact]
        public void HolyFireBurnsInBattleAndCrewInTheLocomotiveStokesIt()
        {
            var game = Battle(true);
            // Only Жар stokes here, at double speed.
            game.Do("click battle-tutorial-skip", "right Жар", "left locomotive", "key 2", "wait 2");
            // Two seconds in, no coal has been spent yet, while the fire has already burnt below
            // its starting 500.
            Assert.Equal(70, game.Run.Coal);
            Assert.True(game.Run.FireFuel < 500f);
            // Once one coal is spent, the fuel must stand above 540, higher than its start.
            WaitFor(game, () => game.Run.Coal == 69, 6);
            Assert.True(game.Run.FireFuel > 540f);
            // The gauge rounds fuel up, so 540.2 shows as 541.
            Assert.Contains(Mathf.CeilToInt(game.Run.FireFuel) + " / 1000", game.Show());
        }

        [Fact]
        public void WreckedWagonBurnsUntilCrewPutItOutThenCrewRebuildsAndHealsInTheMedicalCar()
        {
            var game = Battle(true);
            var sleeper = Car("sleeper");
            sleeper.TakeDamage(1000f); // as the enemy's shells would
            var fire = sleeper.GetComponent<WagonFire>();
            // Damage that wrecks a wagon also sets it burning.
            Assert.True(fire.IsBurning);
            game.Do("click battle-tutorial-skip", "key 2", "wait 0.5");
            // Half a second after the skip, Уголёк is already fighting the fire without any order.
            Assert.Matches(@"Уголёк · \d+ / 100 · Тушение", game.Show());
            // The fire must go out first, and the wagon is then rebuilt within six more seconds.
            WaitFor(game, () => !fire.IsBurning, 4);
            WaitFor(game, () => !sleeper.IsDestroyed, 6);
            var coal = Crew("Уголёк");
            // Firefighting has left Уголёк hurt, which the healing check below needs.
            Assert.True(coal.Health < coal.MaxHealth);
            game.Do("right Уголёк", "left medical");
            WaitFor(game, () => coal.State == CrewTask.Healing, 4);
            Assert.Contains("Уголёк · " + Mathf.CeilToInt(coal.Health) + " / 100 · + Лечение", game.Show());
            // Health read once healing has started must rise within a 0.1 s wait.
            float hurt = coal.Health;
            game.Do("wait 0.1");
            Assert.True(coal.Health > hurt);
        }

        [Fact]
        public void EnemyShieldAbsorbsAndRechargesAndItsCommanderOrdersCrewAndFires()
        {
            var game = Battle(false);
            var enemy = game.Run.Encounter.GeneratedTrain;
            var shield = enemy.GetComponent<TrainShield>();
            var engine = Car("engine (Locomotive)");
            game.Do("click weapon-button-0", "left engine (Locomotive)", "key 2");
            // Shots at the enemy locomotive hit the shield first, so the wagon's own health stays
            // full.
            WaitFor(game, () => shield.Health < shield.MaxHealth, 6);
            Assert.Equal(engine.MaxHealth, engine.Health);
            Assert.Contains("ЩИТ 125 / 150 · Задержка", game.Show());
            Car("cannon").GetComponent<WorkWagon>().SetTarget(null); // no more hits: the shield recharges
            // Once hits stop, the shield must recharge to full within 10 s.
            WaitFor(game, () => shield.Health == shield.MaxHealth, 10);
            Assert.Contains("ЩИТ 150 / 150 · Активен", game.Show());

            var decisions = enemy.GetComponent<EnemyCommander>().Decisions;
            // Every enemy crew member needs at least one logged decision that starts with their
            // display name and an arrow.
            Assert.All(enemy.GetComponentsInChildren<CrewAgent>(), crew => Assert.Contains(decisions, d => d.StartsWith(crew.DisplayName + " → ")));
            // The enemy gun wagon aims at a player-owned car.
            Assert.True(Car("gun (Cannon)").GetComponent<WorkWagon>().Target.PlayerOwned);
            // Enemy fire must damage some player car within 10 s.
            WaitFor(game, () => game.Run.View.PlayerTrain.Cars.Any(car => car.Health < car.MaxHealth), 10);
        }

        [Fact]
        public void DestroyingEveryEnemyCarWinsTheRewardAndContinueReturnsToTheMapWithTheStopCompleted()
        {
            var game = Battle(true);
            // Both crew are posted and the speed is doubled before the kill loop.
            game.Do("click battle-tutorial-skip", "right Уголёк", "left cannon", "right Жар", "left locomotive", "key 2");
            var gun = Car("cannon").GetComponent<WorkWagon>();
            WaitFor(game, () =>
            {
                // Each half-second step retargets to the first enemy car still standing when the
                // gun has no target or its target is destroyed; the loop ends once the phase
                // leaves Battle, within 40 s.
                var target = game.Run.View.EnemyTrain.Cars.FirstOrDefault(car => !car.IsDestroyed);
                if (target && (!gun.Target || gun.Target.GetComponent<TrainCar>().IsDestroyed)) game.Do("click weapon-button-0", "left " + target.name);
                return game.Run.Phase != RunPhase.Battle;
            }, 40);
            Assert.Equal(RunPhase.BattleVictory, game.Run.Phase);
            // Four clicks step through the victory dialogue before the reward screen shows.
            for (int line = 0; line < 4; line++) game.Do("click victory-dialogue-next");
            var shown = game.Show();
            Assert.Contains("ПОБЕДА", shown);
            Assert.Contains("Награда · +170", shown);
            game.Do("click next-battle");
            Assert.Equal(RunPhase.Map, game.Run.Phase);
            // Node 1, the battle stop, is marked completed on the map.
            Assert.True(game.Run.Map.Nodes[1].Completed);
            Assert.Contains("Победа! Получено 170 металла. Выберите следующую остановку.", game.Show());
        }

        [Fact]
        public void LosingEveryPlayerCarGivesDefeatAndTheNormalRunRestartReloadsTheScene()
        {
            var game = Battle(false);
            var run = game.Run;
            foreach (var car in run.View.PlayerTrain.Cars) car.TakeDamage(1000f); // as the enemy's shells would
            // One short wait lets the defeat be detected.
            game.Do("wait 0.1");
            Assert.Equal(RunPhase.Defeat, run.Phase);
            Assert.Contains("ПОЕЗД УНИЧТОЖЕН", game.Show());
            Assert.Contains("[restart-run] Начать новый забег", game.Show());
            game.Do("click restart-run", "wait 0.1");
            Assert.Equal(GameScenes.GameScene, SceneManager.GetActiveScene().path);
            // Restart creates a new run object after reloading the game scene, and a normal run
            // stays normal.
            Assert.NotEqual(run, game.Run);
            Assert.Equal(RunPhase.Map, game.Run.Phase);
            Assert.False(game.Run.IsQuickRun);
        }

        [Fact]
        public void FireBurnsEachFlameLevelAtItsOwnRateAndGoingOutLosesTheBattle()
        {
            var game = Battle(true);
            // Key 1 keeps normal speed, so wait seconds equal game seconds here.
            game.Do("click battle-tutorial-skip", "key 1", "wait 10");
            Assert.Equal(450f, game.Run.FireFuel, 0); // 500 at the start: level II burns 5 a second
            game.Do("key 2", "wait 30");
            Assert.Equal(170f, game.Run.FireFuel, 0); // 40 s down to 250 at 5, then 20 s of level I at 4 a second
            // At double speed this wait covers 60 s of game time, within which the fire must go
            // out.
            game.Do("wait 30");
            Assert.Equal(RunPhase.Defeat, game.Run.Phase);
            Assert.Equal("Святой огонь погас в бою.", game.Run.Error);
            Assert.Contains("ПОЕЗД УНИЧТОЖЕН", game.Show());
        }

        [Fact]
        public void SelectionIsRefusedOffBattleForDeadCrewAndForAWreckedGunWhichAlsoSkipsTheTutorial()
        {
            var game = Game.QuickRun();
            var orders = UnityEngine.Object.FindAnyObjectByType<CrewOrderInput>();
            string card = Card(game, "Жар");
            // On the map, outside battle, clicking a crew card or the gun button selects nothing.
            game.Do("click " + card, "click weapon-button-0");
            Assert.Null(orders.Selected);
            Assert.Null(orders.SelectedCannon);
            game.Do("click route-node-1", "click route-travel", "wait 3");
            // In battle, killing Жар and wrecking the cannon make both selections refused as well.
            Crew("Жар").TakeDamage(1000f);
            Car("cannon").TakeDamage(1000f);
            game.Do("click " + card, "click weapon-button-0");
            Assert.Null(orders.Selected);
            Assert.Null(orders.SelectedCannon);
            var shown = game.Show();
            Assert.Contains("Жар · 0 / 100 · Погиб", shown);
            Assert.Contains("[weapon-button-0] 1 · Базовая пушка Недоступна (недоступна)", shown);
            // Wrecking the gun also removes the tutorial, so its skip button is gone.
            Assert.DoesNotContain("battle-tutorial-skip", shown);
        }

        [Fact]
        public void OnlyOneCrewMemberStokesAtATimeAndNoneAbove900Fuel()
        {
            var game = Battle(true);
            // Both crew members are sent to the locomotive.
            game.Do("click battle-tutorial-skip", "right Уголёк", "left locomotive", "right Жар", "left locomotive", "key 2");
            // Coal is counted after the fuel reaches 900 and two more seconds pass, so extra
            // spending by a second stoker or above 900 would push it below 65.
            WaitFor(game, () => game.Run.FireFuel >= 900f, 12);
            game.Do("wait 2");
            Assert.Equal(65, game.Run.Coal);
        }
    }
}
