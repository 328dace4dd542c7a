/*
 * Declares wagon jobs; Cannon shows as "Weapon wagon" in the Unity Inspector.
 */
using UnityEngine;

namespace FutureTrain
{
    public enum WagonJob { Rest, [InspectorName("Weapon wagon")] Cannon, Medical }
}
