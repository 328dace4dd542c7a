/*
 * Serializable shop offers for weapons and wagons, each with a price, a stock weight and a
 * description, plus catalog assets that list them. Valid decides which entries shops may sample.
 * Name and Portrait read display data from the referenced weapon or prefab, falling back when it
 * is missing.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace FutureTrain
{
    [Serializable]
    public sealed class WeaponShopOffer
    {
        public CannonWeapon Weapon;
        [Min(0)] public int Price = 100;
        [Tooltip("Вес в случайной поставке магазина. 0 исключает товар из поставок.")]
        [Min(0f)] public float StockWeight = 1f;
        [TextArea] public string Description;
        public CannonSettings Settings => Weapon ? Weapon.Settings : null;
        /// <summary>
        /// Requires the animator and muzzle that CannonVisual.Fire needs to play and report a shot.
        /// </summary>
        public bool Valid => Price >= 0 && Weapon && Settings && Weapon.Visual && Weapon.Visual.WeaponAnimator && Weapon.Visual.Muzzle;
        /// <summary>
        /// Uses the settings' display name, then the weapon object's name, then fixed text.
        /// </summary>
        public string Name => Settings && !string.IsNullOrWhiteSpace(Settings.DisplayName) ? Settings.DisplayName : Weapon ? Weapon.name : "Нет оружия";
        public Sprite Portrait
        {
            get
            {
                var renderer = Weapon ? Weapon.GetComponent<SpriteRenderer>() : null;
                // Null when the weapon has no SpriteRenderer on its own object.
                return renderer ? renderer.sprite : null;
            }
        }
    }

    [CreateAssetMenu(menuName = "Future Train/Weapon Shop Catalog", fileName = "WeaponShopCatalog")]
    public sealed class WeaponShopCatalog : ScriptableObject
    {
        public List<WeaponShopOffer> Offers = new();
    }

    [Serializable]
    public sealed class WagonShopOffer
    {
        public TrainCar Prefab;
        [Min(0)] public int Price = 150;
        [Tooltip("Вес в случайной поставке магазина. 0 исключает товар из поставок.")]
        [Min(0f)] public float StockWeight = 1f;
        public WagonJob Job;
        [TextArea] public string Description;
        // Покупка только типа со всеми обязательными link-able сцеплениями и,
        // для боевого вагона, оружейным местом. Персонажей не продаём.
        public bool Valid => Price >= 0 && Prefab && !Prefab.gameObject.scene.IsValid() && Prefab.Settings && Prefab.Settings.GetLevel(1) != null
            && Prefab.LeftCoupler && Prefab.RightCoupler && Prefab.LeftCoupler.IsChildOf(Prefab.transform) && Prefab.RightCoupler.IsChildOf(Prefab.transform)
            && (Job != WagonJob.Cannon || Prefab.GetComponent<WeaponMount>())
            && !Prefab.GetComponentInChildren<CrewAgent>(true);
        public string Name => Prefab && Prefab.Settings ? Prefab.Settings.DisplayName : "Вагон недоступен";
        public Sprite Portrait
        {
            get
            {
                // The portrait comes from a direct child named "Body"; without one it is null.
                var body = Prefab ? Prefab.transform.Find("Body") : null;
                var renderer = body ? body.GetComponent<SpriteRenderer>() : null;
                return renderer ? renderer.sprite : null;
            }
        }
    }

    [CreateAssetMenu(menuName = "Future Train/Wagon Shop Catalog", fileName = "WagonShopCatalog")]
    public sealed class WagonShopCatalog : ScriptableObject
    {
        [Tooltip("Максимальная длина состава игрока, включая локомотив.")]
        [Min(1)] public int MaxTrainCars = 12;
        public List<WagonShopOffer> Offers = new();
    }
}
