/*
 * Asset describing one crew race: display data, a portrait crop of Icon, the animator controllers
 * CrewVisual picks for player and enemy crew, and stat multipliers. An empty controller slot
 * leaves the crew's scene controller in place.
 */
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Race Settings", fileName = "RaceSettings")]
    public sealed class RaceSettings : ScriptableObject
    {
        /// <summary>
        /// For a 200×200 Icon, the default rect covers x 60–152 and y 88–160.
        /// </summary>
        [Tooltip("Область портрета внутри Icon: x/y/ширина/высота от 0 до 1, начало снизу слева. Исходный спрайт не меняется.")]
        public Rect PortraitRegion = new Rect(0.3f, 0.44f, 0.46f, 0.36f);
        public string DisplayName = "Человек";
        [TextArea] public string Description;
        public Sprite Icon;

        [Header("Внешний вид (пусто — обычный экипаж)")]
        public RuntimeAnimatorController PlayerVisuals;
        public RuntimeAnimatorController EnemyVisuals;

        [Header("Характеристики")]
        [Min(0.01f)] public float HealthMultiplier = 1f;
        [Min(0.01f)] public float MovementMultiplier = 1f;
        [Min(0f)] public float RepairMultiplier = 1f;
        [Min(0f)] public float ExtinguishMultiplier = 1f;
        [Min(0f), Tooltip("Множитель бонуса оператора, а не всей скорости пушки. При бонусе +50% и значении 1.3 получится +65%.")]
        public float CannonReloadBonusMultiplier = 1f;
        [Min(0f), Tooltip("Множитель прибавки к точности от оператора.")]
        public float CannonAccuracyBonusMultiplier = 1f;
        [Min(0f)] public float FireDamageMultiplier = 1f;
        [Min(0f)] public float HealingReceivedMultiplier = 1f;
    }
}
