/*
 * Holds per-wagon data as an asset. Three level entries carry health, crew healing, crew capacity
 * and upgrade cost, and the asset also holds the destroyed-body sprite and fire settings. GetLevel
 * clamps its argument, so any int maps to one of the three entries.
 */
using UnityEngine;

namespace FutureTrain
{
    [System.Serializable]
    public sealed class WagonLevelSettings
    {
        [Min(1f), Tooltip("Максимальное здоровье вагона на этом уровне.")]
        public float MaxHealth = 100f;
        [Min(0f), Tooltip("Лечение экипажа в секунду. Используется лечебным вагоном.")]
        public float CrewHealingPerSecond = 10f;
        [Min(0f), Tooltip("Места для экипажа. Суммируются по составу; обычно задаются только спальным вагонам.")]
        public int CrewCapacity;
        [Min(0f), Tooltip("Цена перехода на этот уровень в металле. Для первого уровня не используется.")]
        public int UpgradeCost = 80;
    }

    [CreateAssetMenu(menuName = "Future Train/Wagon Settings", fileName = "WagonSettings")]
    public sealed class WagonSettings : ScriptableObject
    {
        public string DisplayName = "Вагон";

        [Header("Характеристики по уровням")]
        [InspectorName("Уровень 1")] public WagonLevelSettings Level1 = new WagonLevelSettings();
        [InspectorName("Уровень 2")] public WagonLevelSettings Level2 = new WagonLevelSettings();
        [InspectorName("Уровень 3")] public WagonLevelSettings Level3 = new WagonLevelSettings();

        public WagonLevelSettings GetLevel(int level)
        {
            // Out-of-range levels fall back: 0 or a negative gives Level1, and 7 gives Level3.
            switch (Mathf.Clamp(level, 1, 3))
            {
                case 2: return Level2;
                case 3: return Level3;
                default: return Level1;
            }
        }

        // Compatibility for scenes and assets serialized before level upgrades.
        public float MaxHealth { get => Level1.MaxHealth; set => Level1.MaxHealth = value; }
        /// <summary>
        /// Like MaxHealth, this reads and writes only the level 1 entry.
        /// </summary>
        public float CrewHealingPerSecond
        {
            get => Level1.CrewHealingPerSecond;
            set => Level1.CrewHealingPerSecond = value;
        }

        [Header("Уничтожение и пожар")]
        public Sprite DestroyedBody;
        public FireSettings Fire;
    }
}
