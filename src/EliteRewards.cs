/*
 * Turns elite reward settings and a seed into one offer: an optional weapon picked by weight, a
 * metal amount, and a training fraction copied from the settings. Validate runs first and throws
 * on bad values, so Generate either fails or returns a complete offer. One System.Random seeded
 * from the seed draws the weapon first and the metal second. The same settings and seed therefore
 * give the same offer, and changing the order of the draws changes the results.
 */
namespace FutureTrain {
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable] public sealed class EliteRewardWeapon {
    public CannonWeapon Prefab; [Min(0f)] public float Weight = 1f;
}

[CreateAssetMenu(menuName = "Future Train/Elite Rewards", fileName = "EliteRewards")]
public sealed class EliteRewardSettings : ScriptableObject {
    [Min(1)] public int MetalMin = 80, MetalMax = 140;
    [Range(.1f, 3f),
     Tooltip("Опыт в долях интервала между текущим и следующим уровнями выбранного навыка.")]
    public float TrainingLevelFraction = 1f;
    public List<EliteRewardWeapon> Weapons = new();

    public void Validate() {
        // int.MaxValue is refused because Generate adds 1 to form the exclusive upper bound for
        // Random.Next.
        if (MetalMin < 1 || MetalMax < MetalMin || MetalMax == int.MaxValue)
            throw new InvalidOperationException("Неверный диапазон дополнительного металла.");
        if (float.IsNaN(TrainingLevelFraction) || float.IsInfinity(TrainingLevelFraction)
            || TrainingLevelFraction <= 0f || TrainingLevelFraction > 3f)
            throw new InvalidOperationException(
                "Объём обучения должен быть больше 0 и не больше 3 интервалов уровня.");
        if (Weapons != null)
            foreach (var entry in Weapons)
                if (entry != null && (float.IsNaN(entry.Weight) || float.IsInfinity(entry.Weight)
                                      || entry.Weight < 0f))
                    throw new InvalidOperationException("Вес оружия должен быть конечным и неотрицательным.");
    }
}

/// Deterministic reward generated from one seed. Generation consumes one
/// finite number stream.
public sealed class EliteRewardOffer {
    public CannonWeapon Weapon { get; private set; }
    public int Metal { get; private set; }
    public float TrainingLevelFraction { get; private set; }

    /// <summary>
    /// Accepts only a prefab asset that is not in a scene and not mounted, with settings, a visual
    /// with an animator, and a muzzle.
    /// </summary>
    public static bool ValidWeapon(CannonWeapon weapon) => weapon
        && !weapon.gameObject.scene.IsValid() && !weapon.Mount
        && weapon.Settings && weapon.Visual && weapon.Visual.WeaponAnimator
        && weapon.Visual.Muzzle;

    public static EliteRewardOffer Generate(EliteRewardSettings settings, int seed) {
        settings.Validate();
        var random = new System.Random(seed);
        var eligible = new List<EliteRewardWeapon>();
        var prefabs = new HashSet<CannonWeapon>();
        var total = 0d;
        // Skips entries with zero weight, invalid prefabs or a prefab already listed; total is the
        // sum of the remaining weights.
        if (settings.Weapons != null)
            foreach (var entry in settings.Weapons)
                if (entry != null && entry.Weight > 0f && ValidWeapon(entry.Prefab)
                    && prefabs.Add(entry.Prefab)) {
                    eligible.Add(entry);
                    total += entry.Weight;
                }
        // Stays null when no entry is eligible, while metal is still drawn.
        CannonWeapon selected = null;
        if (eligible.Count > 0) {
            // Roulette pick: with weights 1 and 3 and a draw of 2.5, subtracting 1 leaves 1.5,
            // then subtracting 3 goes below zero, so the second weapon wins.
            var draw = random.NextDouble() * total;
            // The last entry is the fallback if rounding leaves the draw non-negative after every
            // subtraction.
            selected = eligible[eligible.Count - 1].Prefab;
            foreach (var candidate in eligible)
                if ((draw -= candidate.Weight) < 0d) {
                    selected = candidate.Prefab;
                    break;
                }
        }
        // Uniform inclusive whole-number range, not floating truncation, so
        // both endpoints are exactly reachable and deterministic.
        return new EliteRewardOffer {
            Weapon = selected,
            Metal = random.Next(settings.MetalMin, settings.MetalMax + 1),
            TrainingLevelFraction = settings.TrainingLevelFraction
        };
    }
}
}
