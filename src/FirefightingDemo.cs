/*
 * Sets up a repeatable firefighting scene. The burning car gets private copies of its wagon and
 * fire settings with a raised initial fire strength, and Restart revives the crew, lines them up
 * across the car and deals damage equal to the car's MaxHealth. Withdraw sends one firefighter to
 * the safe wagon, and the copies are destroyed with this component.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class FirefightingDemo : MonoBehaviour
    {
        public TrainCar BurningCar;
        public WorkWagon SafeWagon;
        public CrewAgent[] Crew;
        WagonSettings runtimeCarSettings; FireSettings runtimeFireSettings;

        void Start()
        {
            var input = FindFirstObjectByType<CrewOrderInput>();
            if (input) input.HideHUD = true;
            // Copies are made so raising InitialStrength leaves the shared assets unchanged.
            runtimeCarSettings = Instantiate(BurningCar.Settings);
            runtimeFireSettings = Instantiate(runtimeCarSettings.Fire);
            runtimeFireSettings.InitialStrength = 600;
            runtimeCarSettings.Fire = runtimeFireSettings;
            BurningCar.Settings = runtimeCarSettings;
            Restart();
        }

        public void Restart()
        {
            BurningCar.RestoreFullHealth();
            for (int i = 0; i < Crew.Length; i++) {
                // Re-enabling puts the agent back into CrewAgent.Active; agents are spaced .55
                // apart from local x -.8, so the first three stand at -.8, -.25 and .3.
                var agent=Crew[i];agent.enabled=true;agent.Cancel();agent.Health=agent.MaxHealth;agent.GetComponent<SpriteRenderer>().color=Color.white;agent.GetComponent<Collider2D>().enabled=true;agent.transform.position=BurningCar.transform.TransformPoint(new Vector3(-.8f+i*.55f,.9f,0));
            }
            BurningCar.TakeDamage(BurningCar.MaxHealth);
            // A zero-length tick lets each agent choose its action at once instead of on the next
            // frame.
            foreach (var crew in Crew) crew.Tick(0);
        }

        public void Withdraw()
        {
            // Only the first agent found fighting the fire is ordered out.
            foreach (var crew in Crew) if (crew.FightingFire) { crew.OrderTo(SafeWagon); return; }
        }
        void OnDestroy()
        {
            if (runtimeFireSettings) Destroy(runtimeFireSettings);
            if (runtimeCarSettings) Destroy(runtimeCarSettings);
        }
    }
}
