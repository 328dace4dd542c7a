/*
 * Checks the start of the game: the quick route and enemy presets built straight from GameAssets
 * without a scene, then the main menu driven through Game. The menu tests confirm that its buttons
 * load the game scene in the matching mode, that a pending launch ignores a second click, and that
 * unknown names are reported without leaving the menu.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

namespace FutureTrain.Tests
{
    public class StartTests
    {
        [Fact]
        public void QuickRouteFromTheGameAssetsHasItsFixedStops()
        {
            var assets = GameAssets.Create();
            // A seed is passed, but the assertion expects the same nine stop kinds in a fixed
            // order.
            var map = QuickRoute.Generate(assets.Run.RouteMap, assets.Run.Progression, 7);
            Assert.Equal(new[] { RouteNodeKind.Start, RouteNodeKind.Battle, RouteNodeKind.Shop, RouteNodeKind.Event, RouteNodeKind.Battle,
                RouteNodeKind.Shop, RouteNodeKind.Event, RouteNodeKind.Event, RouteNodeKind.Boss }, map.Nodes.Select(n => n.Kind));
            Assert.Equal(3, map.Nodes[1].Encounter.Cars.Count);
            // Stop 7 must list the boss among its next stops.
            Assert.Contains(map.Nodes[8].Id, map.Nodes[7].Next);
        }

        [Fact]
        public void PresetValidationNeedsExactlyOneLocomotive()
        {
            var preset = GameAssets.Create().Run.RouteMap.Boss;
            // Removing the locomotive slot leaves the preset with none, which Validate must
            // reject.
            preset.Wagons.RemoveAll(slot => slot.Base.Kind == EnemyWagonKind.Locomotive);
            var error = Assert.Throws<InvalidOperationException>(() => EnemyEncounterPlan.Validate(preset));
            Assert.Contains("ровно один локомотив", error.Message);
        }

        [Fact]
        public void MenuShowsTitleButtonsAndCredit()
        {
            var shown = new Game().Show();
            Assert.Contains("Железный путь", shown);
            Assert.Contains("[quick-run] Быстрый забег", shown);
            Assert.Contains("[normal-run] Обычный забег", shown);
            Assert.Contains("[quit] Выход", shown);
            Assert.Contains("Kevin MacLeod", shown);
        }

        [Theory]
        [InlineData("quick-run", true)]
        [InlineData("normal-run", false)]
        public void MenuLaunchesTheGameSceneInTheChosenMode(string button, bool quick)
        {
            var game = new Game();
            game.Do("click " + button);
            Assert.Equal(GameScenes.GameScene, SceneManager.GetActiveScene().path);
            Assert.Equal(quick, game.Run.IsQuickRun);
            // The run's scene has already taken the menu's launch request, so nothing is left to
            // consume.
            Assert.False(MainMenu.ConsumeLaunch(game.Run.gameObject.scene, out _));
        }

        [Fact]
        public void SecondClickWhileTheLoadIsPendingIsIgnored()
        {
            var game = new Game();
            // Both buttons are clicked directly with no wait between, so the second lands while
            // the first load is pending; the quick mode proves the first click won.
            Game.Q<Button>("quick-run").Click();
            Game.Q<Button>("normal-run").Click();
            game.Do("wait 0.1");
            Assert.True(game.Run.IsQuickRun);
        }

        [Fact]
        public void QuitEndsTheProgramAndUnknownNamesChangeNothing()
        {
            var game = new Game();
            // An unknown name yields only a single error line.
            Assert.Equal("Нет такой кнопки на экране: nothing\n", game.Do("click nothing").Replace("\r", ""));
            Assert.Equal("Нет такого элемента на экране: nothing\n", game.Do("hover nothing").Replace("\r", ""));
            Assert.Equal(MainMenu.ScenePath, SceneManager.GetActiveScene().path);
            game.Do("click quit");
            Assert.True(game.Player.QuitRequested);
        }
    }
}
