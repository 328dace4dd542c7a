/*
 * Exercises the route map through a Game that issues the host's text commands, then checks both
 * the printed screen and the RogueRun state behind it. Most tests start a quick run, whose fixed
 * route lets them travel by node number; the normal-run tests read node ids and columns from the
 * generated map instead. WinBattle is the shared step for clearing a battle. Tests chain Travel,
 * WinBattle and the exit buttons in that order because each button exists only on the screen of
 * the current phase.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FutureTrain.Tests
{
    public class RouteTests
    {
        /// <summary>Wrecks every enemy car through the game's damage path and lets the run see it.</summary>
        internal static void WinBattle(Game game)
        {
            // WreckEnemy deals each enemy car its full MaxHealth and waits 0.1 seconds, so the run
            // has judged the battle before Victories is read.
            game.WreckEnemy();
            // Only the first win plays the four-line victory dialogue, so the four next clicks are
            // sent only when Victories is 1; later wins go straight to the reward.
            if (game.Run.Victories == 1) game.Do("click victory-dialogue-next", "click victory-dialogue-next", "click victory-dialogue-next", "click victory-dialogue-next");
        }

        [Fact]
        public void QuickRunShowsItsFixedRouteCoalAndFireWithTheTrainTrimmed()
        {
            var game = Game.QuickRun();
            var shown = game.Show();
            // The quick route has stops 0 through 8 inclusive, nine node buttons in all.
            for (int i = 0; i <= 8; i++) Assert.Contains("[route-node-" + i + "]", shown);
            Assert.Contains("Депо", shown);
            Assert.Contains("Грузовая станция", shown);
            // 500 / 1000 is the fire fuel against its cap; the refuel test below raises it to
            // 1000.
            Assert.Contains("500 / 1000", shown);
            Assert.Equal(80, game.Run.Coal);
            // Cars are listed with the locomotive last; ShopTests relies on index 1 being the
            // sleeper and index 2 the cannon car.
            Assert.Equal(new[] { "medical", "sleeper", "cannon", "locomotive" }, game.Run.View.PlayerTrain.Cars.Select(c => c.Settings.name));
        }

        [Fact]
        public void HoveringTheResourceCountersShowsOnlyTheirOwnHint()
        {
            var game = Game.QuickRun();
            // The hover targets are the counters' starting values: 80 is the quick run's coal. The
            // second check proves the coal hint is gone once another counter is hovered.
            Assert.Contains("Топливо для поездок и Святого огня.", game.Do("hover 80", "show"));
            var shown = game.Do("hover 0", "show");
            Assert.Contains("Валюта магазина.", shown);
            Assert.DoesNotContain("Топливо для поездок", shown);
        }

        [Fact]
        public void NormalRunGeneratesTheSettingsLayersWithShopsElitesAndBoss()
        {
            var game = Game.NormalRun();
            var settings = game.Run.Settings.RouteMap;
            var nodes = game.Run.Map.Nodes;
            // The start sits in column 0 and the boss one past the last layer, so with Layers at
            // 15 the largest column is 16.
            Assert.Equal(settings.Layers + 1, nodes.Max(n => n.Column));
            Assert.Equal(RouteNodeKind.Boss, nodes.Last().Kind);
            // Single demands exactly one node in every shop column.
            Assert.All(settings.ShopLayers, column => Assert.Equal(RouteNodeKind.Shop, nodes.Single(n => n.Column == column).Kind));
            // The elite minimum is a floor, not an exact count.
            Assert.True(nodes.Count(n => n.Kind == RouteNodeKind.Elite) >= settings.MinimumEliteNodes);
            Assert.Contains("[route-node-" + nodes.Last().Id + "]", game.Show());
        }

        [Fact]
        public void AStopThatCannotBeReachedSaysSoAndTravelStaysDisabled()
        {
            var game = Game.QuickRun();
            // Node 3 is not next to the start, so it can be selected and described but not
            // reached.
            var shown = game.Do("click route-node-3", "show");
            Assert.Contains("Будущая точка", shown);
            Assert.Contains("[route-travel] Отправиться → (недоступна)", shown);
            game.Do("click route-travel");
            // The phase staying at Map shows the disabled travel click did nothing.
            Assert.Equal(RunPhase.Map, game.Run.Phase);
        }

        [Fact]
        public void TravelToABattleCostsCoalAndSpawnsTheNodesEnemy()
        {
            var game = Game.QuickRun();
            var node = game.Run.Map.Nodes[1];
            game.Travel(1);
            Assert.Equal(RunPhase.Battle, game.Run.Phase);
            // One step from the start costs 10 coal: 80 becomes 70.
            Assert.Equal(70, game.Run.Coal);
            // Settings are compared car by car in order, so the spawned train must follow the
            // node's encounter plan exactly.
            Assert.Equal(node.Encounter.Cars.Select(c => c.Choice.Prefab.Settings), game.Run.View.EnemyTrain.Cars.Select(c => c.Settings));
        }

        [Fact]
        public void AfterTheWinTheShopAndTheEventStopsOpen()
        {
            var game = Game.QuickRun();
            game.Travel(1);
            WinBattle(game);
            game.Do("click next-battle");
            // Node 1 is checked after next-battle has left the reward screen.
            Assert.True(game.Run.Map.Nodes[1].Completed);
            game.Travel(2);
            Assert.Equal(RunPhase.Shop, game.Run.Phase);
            // The first shop opens on a story screen that must be dismissed before next-battle
            // exists.
            game.Do("click first-shop-story-continue", "click next-battle");
            var shown = game.Travel(3);
            Assert.Equal(RunPhase.Event, game.Run.Phase);
            Assert.Contains(game.Run.Map.Nodes[3].Event.Title, shown);
        }

        [Fact]
        public void TheQuickRouteRunsByTheLongDetourToTheBossWhoseDefeatWinsTheRun()
        {
            var game = Game.QuickRun();
            game.Travel(1); WinBattle(game); game.Do("click next-battle");
            game.Travel(2); game.Do("click first-shop-story-continue", "click next-battle");
            game.Travel(3); game.Do("click event-choice-1", "click event-continue");
            game.Travel(4); WinBattle(game); game.Do("click next-battle");
            // The second shop opens with a donation screen; shop-coal buys coal there, so the coal
            // is read only after that purchase.
            game.Travel(5); game.Do("click shop-donation-continue", "click shop-coal", "click next-battle");
            int coal = game.Run.Coal;
            // Going from 5 to 7 skips stop 6, and the check expects 20 coal for it, twice the 10
            // of the one-step trip.
            game.Travel(7);
            Assert.Equal(RunPhase.Event, game.Run.Phase);
            Assert.Equal(coal - 20, game.Run.Coal);
            game.Do("click event-choice-0", "click event-continue");
            game.Travel(8); WinBattle(game);
            Assert.Equal(RunPhase.Victory, game.Run.Phase);
            Assert.Contains("ВЫ ПОБЕДИЛИ. МИР СПАСЁН.", game.Show());
            game.Do("click restart-run");
            // restart-run must bring back the menu scene.
            Assert.Equal(MainMenu.ScenePath, UnityEngine.SceneManagement.SceneManager.GetActiveScene().path);
        }

        [Fact]
        public void ASalvageStopAddsItsMetalWithItsMessage()
        {
            var game = Game.Launch("normal-run", settings =>
            {
                // The weights and the elite minimum are zeroed in the Launch callback, before the
                // run builds its route.
                settings.RouteMap.BattleWeight = settings.RouteMap.EliteWeight = settings.RouteMap.EventWeight = 0f;
                settings.RouteMap.MinimumEliteNodes = 0;
            });
            // The first column-1 stop still holds a fight, since the test must win it before
            // moving on.
            game.Travel(game.Run.Map.Nodes.First(n => n.Column == 1).Id);
            WinBattle(game);
            game.Do("click next-battle");
            // CanTravel limits the choice to a salvage stop reachable from where the train now
            // stands.
            var salvage = game.Run.Map.Nodes.First(n => n.Kind == RouteNodeKind.Salvage && game.Run.Map.CanTravel(n));
            int metal = game.Run.Metal;
            var shown = game.Travel(salvage.Id);
            // Metal rises by exactly the node's Metal, and the message quotes the same number.
            Assert.Equal(metal + salvage.Metal, game.Run.Metal);
            Assert.Contains("Найдены запасы: +" + salvage.Metal + " металла", shown);
        }

        [Fact]
        public void RefuelTradesCoalForFireUntilTheFireboxIsFull()
        {
            var game = Game.QuickRun();
            game.Do("click route-node-1", "click route-refuel");
            // One refuel trades 1 coal for 100 fire: (80, 500) becomes (79, 600).
            Assert.Equal((79, 600f), (game.Run.Coal, game.Run.FireFuel));
            game.Do("click route-refuel", "click route-refuel", "click route-refuel", "click route-refuel");
            Assert.Equal(1000f, game.Run.FireFuel);
            Assert.Contains("недоступна", game.Do("click route-refuel"));
            // Five paid refuels leave 75 coal; the sixth click is refused once the firebox holds
            // 1000.
            Assert.Equal(75, game.Run.Coal);
        }

        [Fact]
        public void FireHelpOpensAndCloses()
        {
            var game = Game.QuickRun();
            // The help text must appear after opening and be gone after closing.
            Assert.Contains("Святой огонь даёт экипажу", game.Do("click Об огне", "show"));
            Assert.DoesNotContain("Святой огонь даёт экипажу", game.Do("click Закрыть", "show"));
        }
    }
}
