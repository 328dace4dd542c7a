/*
 * Puts every assigned CrewVisual into the repair animation on Start, and ToggleWorking switches
 * the whole group between repairing and idle. RestartAnimation sets the group repairing again from
 * the first frame.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class RepairAnimationPreview : MonoBehaviour
    {
        public CrewVisual[] Crew;
        private bool working = true;

        private void Start() => Apply();
        private void Apply()
        {
            foreach (var c in Crew)
                if (working) c.PlayRepairing(); else c.StopRepairing();
        }
        public bool Working => working;
        public void ToggleWorking() { working = !working; Apply(); }
        public void RestartAnimation() { working = true; Apply(); }
    }
}
