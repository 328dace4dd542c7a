using System.IO;
using System.Linq;
using FutureTrain.Host;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FutureTrain.Tests
{
    /// <summary>Drives the game the way the host does: typed commands, and what `show` prints.</summary>
    public sealed class Game
    {
        private readonly StringWriter output = new StringWriter();
        public readonly Player Player;

        public Game(string scene = MainMenu.ScenePath)
        {
            Player = new Player(output);
            Player.Start(scene);
        }

        /// <summary>Starts a run from the menu button, with the run's settings changed before its first frame, where it makes its route.</summary>
        public static Game Launch(string button, System.Action<RunSettings> change)
        {
            var game = new Game();
            Q<Button>(button).Click();
            EngineLoop.Step(Player.Frame);
            change(RogueRun.Instance.Settings);
            game.Do("wait 0.1");
            return game;
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            output.GetStringBuilder().Clear();
            foreach (var command in commands) Player.Execute(command);
            return output.ToString();
        }

        public string Show() => Do("show");

        /// <summary>Picks the stop, sets off, waits for the arrival and returns what then shows.</summary>
        public string Travel(int node, float wait = 3f) => Do("click route-node-" + node, "click route-travel", "wait " + wait.ToString(System.Globalization.CultureInfo.InvariantCulture), "show");

        /// <summary>Wrecks every enemy car through the game's direct-damage path and lets the run judge the battle.</summary>
        public void WreckEnemy()
        {
            foreach (var car in Run.View.EnemyTrain.Cars) car.TakeHullDamage(car.MaxHealth);
            Do("wait 0.1");
        }

        public static Game QuickRun() { var game = new Game(); game.Do("click quick-run"); return game; }
        public static Game NormalRun() { var game = new Game(); game.Do("click normal-run"); return game; }

        public RogueRun Run => RogueRun.Instance;

        public static T Q<T>(string name) where T : VisualElement =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Select(d => d.rootVisualElement.Q<T>(name)).FirstOrDefault(e => e != null);
    }
}
