/*
 * Attaches to a character a crew settings asset and a race asset, at most one per GameObject.
 */
using UnityEngine;

namespace FutureTrain
{
    [DisallowMultipleComponent]
    public sealed class CrewConfiguration : MonoBehaviour
    {
        public CrewSettings Settings;
        [Tooltip("Раса этого персонажа. Если не задана, используется Default Race из настроек экипажа.")]
        public RaceSettings Race;
    }
}
