/*
 * Loads the two demo scenes directly through the Game harness and checks their buttons from the
 * shown text and the scene objects. The firefighting demo starts with four crew, and the repair
 * preview compares each crew Animator's state before and after its two buttons.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FutureTrain.Tests
{
    public class DemoTests
    {
        [Fact]
        public void FireDemoWithdrawsAFirefighterTakesMouseOrdersAndRestartsTheFire()
        {
            var game = new Game(GameScenes.FireDemoScene);
            game.Do("wait 1");
            var shown = game.Show();
            Assert.Contains("ТУШЕНИЕ И РЕМОНТ · 4 члена экипажа", shown);
            Assert.Contains("Тушат: 3/3 · ходят: 1", shown);
            Assert.Contains("[demo-first] Повторить пожар", shown);
            var demo = Object.FindAnyObjectByType<FirefightingDemo>();
            var fire = demo.BurningCar.GetComponent<WagonFire>();
            // The crew member fighting this fire at the start is the one expected in the safe
            // wagon after demo-second.
            var first = demo.Crew.First(c => c.FightingFire == fire);

            game.Do("click demo-second", "right Жар", "left medical", "wait 5");
            Assert.True(demo.SafeWagon.Contains(first));
            Assert.True(demo.SafeWagon.Contains(demo.Crew.Single(c => c.DisplayName == "Жар")));
            Assert.Contains("Тушат: 2/3", game.Show());
            // With fewer firefighters, the fire still weakens below 550 over five seconds.
            Assert.True(fire.Strength < 550);

            game.Do("click demo-first");
            // Restarting sets the fire strength back above 590 and puts every crew member in it.
            Assert.True(fire.Strength > 590);
            Assert.All(demo.Crew, c => Assert.True(fire.Contains(c)));
            game.Do("wait 1");
            Assert.Contains("Тушат: 3/3 · ходят: 1", game.Show());
        }

        [Fact]
        public void RepairPreviewTogglesAndRestartsTheRepairAnimation()
        {
            var game = new Game(GameScenes.RepairPreviewScene);
            var animators = Object.FindObjectsByType<CrewVisual>(FindObjectsSortMode.None).Select(v => v.GetComponent<Animator>()).ToArray();
            // Joins the animator states in scene order, so two animators give strings like
            // "Repair,Repair".
            string States() => string.Join(",", animators.Select(a => a.State));
            Assert.Contains("[demo-first] Обычное состояние", game.Show());
            Assert.Equal("Repair,Repair", States());

            Assert.Contains("[demo-first] Починка", game.Do("click demo-first", "wait 1", "show"));
            Assert.Equal("Idle,Idle", States());

            Assert.Contains("[demo-first] Обычное состояние", game.Do("click demo-second", "show"));
            Assert.Equal("Repair,Repair", States());
        }
    }
}
