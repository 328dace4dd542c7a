/*
 * Builds the shop's stock for one visit from a seed and handles paid rerolls. The settings give
 * the number of offers and the reroll price. ShopVisit samples weapon and wagon offers by weight
 * without repeats and copies them, so sales only shrink this visit's lists. It also builds a crew
 * hiring market from a separate derived seed. Rerolling derives a new seed from the stored seed
 * and the reroll count, so the same seed and count always reproduce the same stock.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

// Одна случайная поставка магазина и стоимость перебросов; переброс увеличивает
// счётчик ровно на один.
namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Shop Assortment", fileName = "ShopAssortment")]
    public sealed class ShopAssortmentSettings : ScriptableObject
    {
        [Range(0, 12)] public int WeaponCount = 3;
        [Range(0, 12)] public int WagonCount = 2;
        [Range(0, 6)] public int CrewCount = 3;
        [Min(0)] public int RerollBaseCost = 30;
        [Min(0)] public int RerollCostStep = 20;

        /// <summary>
        /// Example: base 30, step 20, after two rerolls 30 + 20 × 2 = 70; computed in long and
        /// capped at int.MaxValue.
        /// </summary>
        public int Price(int previousRerolls)
            => (int)Math.Min(int.MaxValue, Math.Max(0, RerollBaseCost) + (long)Math.Max(0, RerollCostStep) * Math.Max(0, previousRerolls));

        public void Validate()
        {
            if (WeaponCount is < 0 or > 12 || WagonCount is < 0 or > 12 || CrewCount is < 0 or > 6 || RerollBaseCost < 0 || RerollCostStep < 0)
                throw new InvalidOperationException("Неверные количества или цены поставки магазина.");
        }
    }

    public sealed class ShopVisit
    {
        /// <summary>
        /// Kept so that every reroll can derive its own seed from it.
        /// </summary>
        readonly int seed;
        List<WeaponShopOffer> weapons;
        List<WagonShopOffer> wagons;
        public IReadOnlyList<WeaponShopOffer> Weapons { get; private set; }
        public IReadOnlyList<WagonShopOffer> Wagons { get; private set; }
        public int Rerolls { get; private set; }
        internal CrewHiringMarket Hiring { get; private set; }

        /// <summary>
        /// Overflow is allowed to wrap. Station 0 seeds the stock, station -1 the hiring market,
        /// and revision is the reroll number.
        /// </summary>
        public static int SeedFor(int seed, int station, int revision = 0)
            => unchecked(seed * 486187739 ^ station * 16777619 ^ revision * 374761393);

        /// <summary>
        /// Throws on NaN, infinite or negative weights; returns false for zero, which leaves the
        /// item out.
        /// </summary>
        static bool IsUsableWeight(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                throw new InvalidOperationException("Вес товара должен быть конечным и неотрицательным.");
            return value > 0f;
        }

        /// <summary>
        /// Weighted sampling without replacement. Items failing valid are skipped before their
        /// weight is checked. Only the first item per key enters the pool, and the result is
        /// shorter than count when the pool runs out.
        /// </summary>
        static List<T> Sample<T, TKey>(IEnumerable<T> source, int count, Func<T, bool> valid, Func<T, float> weight, Func<T, TKey> key, System.Random random)
        {
            var pool = new List<T>();
            var keys = new HashSet<TKey>();
            if (source != null) foreach (var item in source) if (valid(item) && IsUsableWeight(weight(item)) && keys.Add(key(item))) pool.Add(item);
            var result = new List<T>();
            while (result.Count < count && pool.Count > 0)
            {
                var total = 0d;
                foreach (var item in pool) total += weight(item);
                var roll = random.NextDouble() * total;
                // Defaults to the last item in case rounding keeps the roll from reaching zero.
                var index = pool.Count - 1;
                for (var i = 0; i < pool.Count; i++)
                {
                    roll -= weight(pool[i]);
                    if (roll < 0d) { index = i; break; }
                }
                result.Add(pool[index]);
                pool.RemoveAt(index);
            }
            return result;
        }

        static void Roll(ShopAssortmentSettings settings, WeaponShopCatalog weaponCatalog, WagonShopCatalog wagonCatalog, int seed,
            out List<WeaponShopOffer> weapons, out List<WagonShopOffer> wagons)
        {
            // Invalid counts throw before any random numbers are drawn.
            settings.Validate();
            var random = new System.Random(seed);
            var chosenWeapons = Sample(weaponCatalog ? weaponCatalog.Offers : null, settings.WeaponCount,
                o => o != null && o.Valid, o => o.StockWeight, o => o.Weapon, random);
            var chosenWagons = Sample(wagonCatalog ? wagonCatalog.Offers : null, settings.WagonCount,
                o => o != null && o.Valid, o => o.StockWeight, o => o.Prefab, random);
            // Copies are new objects, and Contains compares references, so only offers from this
            // visit match and the catalog entries are never changed by sales.
            weapons = new();
            wagons = new();
            foreach (var offer in chosenWeapons)
                weapons.Add(new WeaponShopOffer { Weapon = offer.Weapon, Price = offer.Price, Description = offer.Description, StockWeight = offer.StockWeight });
            foreach (var offer in chosenWagons)
                wagons.Add(new WagonShopOffer { Prefab = offer.Prefab, Job = offer.Job, Price = offer.Price, Description = offer.Description, StockWeight = offer.StockWeight });
        }

        /// <summary>
        /// The read-only views wrap the live lists, so removals made by Sold show through them.
        /// </summary>
        void Replace(List<WeaponShopOffer> newWeapons, List<WagonShopOffer> newWagons)
        {
            weapons = newWeapons;
            wagons = newWagons;
            Weapons = weapons.AsReadOnly();
            Wagons = wagons.AsReadOnly();
        }

        public static ShopVisit Generate(ShopAssortmentSettings settings, WeaponShopCatalog weapons, WagonShopCatalog wagons, CrewHiringSettings crew, int seed)
        {
            Roll(settings, weapons, wagons, SeedFor(seed, 0, 0), out var newWeapons, out var newWagons);
            var visit = new ShopVisit(seed);
            visit.Replace(newWeapons, newWagons);
            // Built once per visit; Reroll changes only weapons and wagons.
            visit.Hiring = new CrewHiringMarket();
            visit.Hiring.Generate(crew, settings.CrewCount, new System.Random(SeedFor(seed, -1, 0)));
            return visit;
        }

        ShopVisit(int seed) => this.seed = seed;

        internal bool Contains(WeaponShopOffer offer) => offer != null && weapons.Contains(offer);
        internal bool Contains(WagonShopOffer offer) => offer != null && wagons.Contains(offer);
        internal void Sold(WeaponShopOffer offer) => weapons.Remove(offer);
        internal void Sold(WagonShopOffer offer) => wagons.Remove(offer);

        internal bool Reroll(ShopAssortmentSettings settings, WeaponShopCatalog weapons, WagonShopCatalog wagons)
        {
            // Guards Rerolls + 1 from overflowing.
            if (Rerolls == int.MaxValue) return false;
            Roll(settings, weapons, wagons, SeedFor(seed, 0, Rerolls + 1), out var newWeapons, out var newWagons);
            // A roll with no offers keeps the current stock and reroll count; the price is not
            // charged here.
            if (newWeapons.Count + newWagons.Count == 0) return false;
            Replace(newWeapons, newWagons);
            Rerolls++;
            return true;
        }
    }
}
