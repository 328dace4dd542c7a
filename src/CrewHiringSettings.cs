/*
 * Asset holding the hiring inputs that the market reads: crew prefab, role, skill level range,
 * surcharge per level, and for each race a base price and a pool of names.
 */
namespace FutureTrain {
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable] public sealed class CrewHiringRace {
    public RaceSettings Race;
    [Min(0f)] public int BasePrice = 80;
    public List<string> Names = new();
}

[CreateAssetMenu(menuName = "Future Train/Crew Hiring Settings",
    fileName = "CrewHiringSettings")]
public sealed class CrewHiringSettings : ScriptableObject {
    public GameObject PlayerPrefab;
    public CrewSettings Role;

    public bool Valid => Role && IsValidPrefab(PlayerPrefab);

    /// <summary>
    /// The prefab must be an asset, not a scene object, and carry CrewVisual, SpriteRenderer and an
    /// Animator with a controller.
    /// </summary>
    internal static bool IsValidPrefab(GameObject prefab) => prefab
        && !prefab.scene.IsValid()
        && prefab.GetComponent<CrewVisual>()
        && prefab.GetComponent<SpriteRenderer>()
        && prefab.GetComponent<Animator>()
        && prefab.GetComponent<Animator>().runtimeAnimatorController;

    /// <summary>
    /// The market clamps these again; a maximum below the minimum is raised to the minimum.
    /// </summary>
    [Range(1, 4)] public int MinSkillLevel = 1;
    [Range(1, 4)] public int MaxSkillLevel = 2;
    [Min(0f), Tooltip("Доплата за каждый уровень любого навыка выше первого.")]
    public int PricePerSkillLevel = 10;
    public List<CrewHiringRace> Races = new();
}
}
