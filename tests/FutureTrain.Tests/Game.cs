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

        /// <summary>Player.Start's steps for the game scene loaded directly (a normal run), with its settings changed before the first frame, where the run makes its route.</summary>
        public Game(System.Action<RunSettings> change)
        {
            Player = new Player(output);
            EngineLoop.Reset();
            GameScenes.Register();
            EngineLoop.LoadScene(GameScenes.GameScene);
            change(RogueRun.Instance.Settings);
            EngineLoop.Step(Player.Frame);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            output.GetStringBuilder().Clear();
            foreach (var command in commands) Player.Execute(command);
            return output.ToString();
        }

        public string Show() => Do("show");

        public static Game QuickRun() { var game = new Game(); game.Do("click quick-run"); return game; }
        public static Game NormalRun() { var game = new Game(); game.Do("click normal-run"); return game; }

        public RogueRun Run => RogueRun.Instance;

        public static T Q<T>(string name) where T : VisualElement =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Select(d => d.rootVisualElement.Q<T>(name)).FirstOrDefault(e => e != null);
    }
}
