/*
 * Asset that links the run's shop, hiring, shop stock, elite reward, difficulty and route settings
 * and holds the metal economy. Reward adds a base amount, a payment per enemy car and a payment
 * per earlier win.
 */
using System;

using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Run Settings", fileName = "RunSettings")]
    public sealed class RunSettings : ScriptableObject
    {
        [Header("Магазин оружия")]
        public WeaponShopCatalog WeaponShop;
        [Header("Покупка вагонов и длина состава")]
        public WagonShopCatalog WagonShop;
        [Header("Найм экипажа")]
        public CrewHiringSettings CrewHiring;
        [Header("Случайные поставки магазина (пусто — полный каталог)")]
        public ShopAssortmentSettings Assortment;
        [Header("Выбор награды за элиту")]
        public EliteRewardSettings EliteRewards;
        [Header("Сложность по номеру боя (пусто — прежний каталог)")]
        public RunProgressionSettings Progression;
        [Header("Карта маршрута (пусто — бесконечный цикл)")]
        public RouteMapSettings RouteMap;

        [Header("Металл и награды")]
        [Min(0)] public int StartingMetal;
        [Tooltip("Основная награда за победу.")]
        [Min(0)] public int VictoryMetal = 100;
        [Tooltip("Доплата за каждый вагон противника, включая локомотив.")]
        [Min(0)] public int MetalPerEnemyCar = 10;
        [Tooltip("Доплата за каждую предыдущую победу в этом забеге.")]
        [Min(0)] public int ExtraMetalPerVictory = 25;
        [Tooltip("Бесплатно восстановить все вагоны перед следующим боем.")]
        public bool RestoreWagons = true;
        [Tooltip("Восстановить HP выживших перед следующим боем. Погибшие не воскресают.")]
        public bool HealSurvivingCrew = true;

        /// <summary>
        /// Negative settings and counts count as zero, and the sum is done in long and capped at
        /// int.MaxValue. Example: 100 + 10 × 3 cars + 25 × 2 wins = 180.
        /// </summary>
        public int Reward(int enemyCars, int completedWins)
            => (int)Math.Min(int.MaxValue, Mathf.Max(0, VictoryMetal)
                + (long)Mathf.Max(0, MetalPerEnemyCar) * Mathf.Max(0, enemyCars)
                + (long)Mathf.Max(0, ExtraMetalPerVictory) * Mathf.Max(0, completedWins));
    }
}
