/*
 * Per-generator shield values. TrainShield adds up MaxHealth and RegenerationPerSecond over all
 * working generators, and uses the largest delay and restart fraction among them.
 */
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Shield Settings", fileName = "BasicShield")]
    public sealed class ShieldSettings : ScriptableObject
    {
        [Tooltip("Запас HP, который этот генератор добавляет общему щиту поезда."), Min(1f)]
        public float MaxHealth = 150f;
        [Tooltip("Восстановление HP в секунду. Скорости исправных генераторов складываются."), Min(0f)]
        public float RegenerationPerSecond = 8f;
        [Tooltip("Пауза перед восстановлением после последнего поглощённого попадания, в игровых секундах."), Min(0f)]
        public float HitRechargeDelay = 4f;
        [Tooltip("Пауза перед зарядкой после полного пробития щита, в игровых секундах."), Min(0f)]
        public float BreakRestartDelay = 8f;
        /// <summary>
        /// TrainShield clamps this to 0.01–1. With 300 total HP and 0.25, a broken shield comes
        /// back online at 75 HP.
        /// </summary>
        [Tooltip("Доля максимального HP для повторного включения. 0.25 = 25%."), Range(0.01f, 1f)]
        public float RestartFraction = 0.25f;
    }
}
