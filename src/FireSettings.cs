/*
 * Asset holding a wagon fire's tuning: animation frames and frame rate, starting strength, crew
 * damage per second, extinguishing per crew member per second, and the spray material.
 */
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Fire Settings", fileName = "WagonFire")]
    public sealed class FireSettings : ScriptableObject
    {
        public Sprite[] Frames;
        [Min(1f)] public float InitialStrength = 100f;
        [Min(0f)] public float CrewDamagePerSecond = 4f;
        [Min(.1f)] public float ExtinguishPerCrewPerSecond = 20f;
        [Min(1f)] public float FramesPerSecond = 16f;
        public Material SprayMaterial;
    }
}
