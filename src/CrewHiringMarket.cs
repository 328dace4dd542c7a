/*
 * Builds a short list of hireable crew candidates from hiring settings and wraps each one as a
 * fixed offer that can later set up a spawned crew agent. Generate filters the settings' race
 * entries and shuffles them. It then hands races out round-robin, rolls four skill levels per
 * candidate and prices each one from the race's base price plus a surcharge per level. Hired is
 * the only candidate state that changes, and it is set internally. Configure reads
 * Role.SkillSettings, so it relies on Role being set, which Valid checks.
 */
namespace FutureTrain {
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class CrewHireCandidate {
    private readonly int[] levels;
    public string Name { get; }
    public RaceSettings Race { get; }
    public CrewSettings Role { get; }
    public int Price { get; }
    public bool Hired { get; internal set; }
    internal GameObject Prefab { get; }

    internal CrewHireCandidate(string name, RaceSettings race, CrewSettings role,
        GameObject prefab, int price, int[] skills) {
        Name = name;
        Race = race;
        Role = role;
        Prefab = prefab;
        Price = price;
        // Clone gives the candidate its own copy, so later writes to the caller's array cannot
        // change its levels.
        levels = (int[])skills.Clone();
    }

    /// <summary>
    /// A skill outside the valid range reports level 1 instead of indexing the array.
    /// </summary>
    public int Level(CrewSkill skill) => CrewSkillSettings.IsValid(skill) ? levels[(int)skill] : 1;

    /// <summary>
    /// The race supplies a base factor for the four listed skills; other skills, or no race, use 1.
    /// Negative race values become 0, so a race factor of 1.5 with a level factor of 1.2 gives 1.8.
    /// </summary>
    public float TotalMultiplier(CrewSkill skill) {
        var v = 1f;
        if (Race)
            switch (skill) {
            case CrewSkill.Repair: v = Race.RepairMultiplier; break;
            case CrewSkill.Loading: v = Race.CannonReloadBonusMultiplier; break;
            case CrewSkill.Aiming: v = Race.CannonAccuracyBonusMultiplier; break;
            case CrewSkill.Firefighting: v = Race.ExtinguishMultiplier; break;
            }
        return Mathf.Max(0f, v) * CrewSkillSettings.Multiplier(Level(skill));
    }

    /// <summary>
    /// Rejects candidates already hired and those whose race, role or prefab no longer pass.
    /// </summary>
    internal bool Valid => !Hired && Price >= 0 && Race && Role
        && CrewHiringSettings.IsValidPrefab(Prefab);

    internal void Configure(CrewAgent crew) {
        crew.DisplayName = Name;
        crew.PlayerControlled = true;
        crew.Settings = Role;
        crew.Race = Race;
        crew.Skills.ConfigureStartingLevels(levels, Role.SkillSettings);
        crew.Health = crew.MaxHealth; // hired crew start at full health
    }
}

public sealed class CrewHiringMarket {
    public const int CandidateCount = 3;
    private readonly List<CrewHireCandidate> candidates = new();
    /// <summary>
    /// Seeded from a GUID hash so each market draws a different sequence; Generate accepts its own
    /// source for repeatable results.
    /// </summary>
    private readonly System.Random random = new(Guid.NewGuid().GetHashCode());
    public IReadOnlyList<CrewHireCandidate> Candidates { get; }
    /// <summary>
    /// A read-only view over the same list, so it reflects every Clear and Generate.
    /// </summary>
    public CrewHiringMarket() => Candidates = candidates.AsReadOnly();
    internal bool Contains(CrewHireCandidate candidate) => candidate != null && candidates.Contains(candidate);
    internal void Clear() => candidates.Clear();

    internal void Generate(CrewHiringSettings settings, int count = CandidateCount,
        System.Random source = null) {
        candidates.Clear();
        // Invalid settings leave the list empty.
        if (!settings || !settings.Valid || settings.Races == null) return;
        var rng = source ?? random;
        var races = new List<CrewHiringRace>();
        var takenRaces = new HashSet<RaceSettings>();
        // Entries without a race or with a negative price are dropped, and a repeated race keeps
        // only its first entry.
        foreach (var entry in settings.Races)
            if (entry != null && entry.Race && entry.BasePrice >= 0
                && takenRaces.Add(entry.Race)) races.Add(entry);
        if (races.Count == 0) return;
        // Fisher-Yates shuffle, so race order varies per call.
        for (var i = races.Count - 1; i > 0; i--) {
            var j = rng.Next(i + 1);
            (races[i], races[j]) = (races[j], races[i]);
        }
        var minimum = Mathf.Clamp(settings.MinSkillLevel, 1, CrewSkillSettings.MaxLevel);
        // Max is clamped to at least min, so settings of 3 and 2 roll every skill at 3.
        var maximum = Mathf.Clamp(settings.MaxSkillLevel, minimum, CrewSkillSettings.MaxLevel);
        var usedNames = new HashSet<string>();
        // At most six candidates; with two races and three candidates the order is A, B, A.
        for (var index = 0; index < Mathf.Clamp(count, 0, CandidateCount * 2); index++) {
            var raceEntry = races[index % races.Count];
            var skills = new int[4];
            // Summed as long and capped at int.MaxValue when the candidate is built. Base 80, 10
            // per level and levels 2,1,3,1 give 80+10+0+20+0 = 110.
            long price = Mathf.Max(0, raceEntry.BasePrice);
            for (var skill = 0; skill < skills.Length; skill++) {
                skills[skill] = rng.Next(minimum, maximum + 1);
                price += (long)(skills[skill] - 1)
                    * Mathf.Max(0, settings.PricePerSkillLevel);
            }
            // Names already given to earlier candidates are skipped; with none left, the name is
            // the race name plus the position, counting from 1.
            var names = new List<string>();
            if (raceEntry.Names != null)
                foreach (var candidateName in raceEntry.Names)
                    if (!string.IsNullOrWhiteSpace(candidateName)
                        && !usedNames.Contains(candidateName)) names.Add(candidateName);
            var name = names.Count > 0 ? names[rng.Next(names.Count)]
                : raceEntry.Race.DisplayName + " " + (index + 1);
            usedNames.Add(name);
            candidates.Add(new CrewHireCandidate(name, raceEntry.Race, settings.Role,
                settings.PlayerPrefab, (int)Math.Min(int.MaxValue, price), skills));
        }
    }
}
}
