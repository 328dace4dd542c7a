/*
 * Stores crew settings and per-character skill experience. It also turns raw experience into
 * levels 1 to 4. CrewSkillProgress keeps one experience total per skill and derives each level by
 * comparing that total with CrewSkillSettings.RequiredExperience. That static lookup works even
 * with no settings asset, falling back to built-in thresholds, and it forces the thresholds to
 * rise. Add caps experience at the level-4 threshold, so progress stops growing once the top level
 * is reached. Both assets' OnValidate hooks rewrite inspector data into the form the runtime code
 * relies on.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FutureTrain
{
    [CreateAssetMenu(menuName = "Future Train/Crew Settings", fileName = "CrewSettings")]
    public sealed class CrewSettings : ScriptableObject
    {
        [Tooltip("Раса по умолчанию. У отдельного персонажа её можно заменить в CrewConfiguration.")]
        public RaceSettings DefaultRace;
        [Tooltip("Общие пороги опыта навыков. Прогресс хранится у каждого персонажа отдельно; множители уровней одинаковы у всех рас.")]
        public CrewSkillSettings SkillSettings;
        [Min(0f), Tooltip("Сколько HP вагона восстанавливает этот член экипажа за секунду. 0 отключает ремонт.")]
        public float RepairPerSecond = 5f;

        [Tooltip("Сверху вниз: первое доступное действие выполняется. Удалённые действия запрещены. Пустой список — стоять.")]
        public List<CrewAction> ActionPriorities = new List<CrewAction>
        {
            CrewAction.ExtinguishFire, CrewAction.HealSelf, CrewAction.RepairWagon,
            CrewAction.OperateCannon, CrewAction.Patrol
        };

        private void OnValidate()
        {
            // A null list is left alone; the check prevents RemoveAll from throwing.
            if (ActionPriorities == null) return;
            var seen = new HashSet<CrewAction>();
            // HashSet.Add returns false for a repeat, so only the first occurrence of each action
            // survives. For example, [Patrol, HealSelf, Patrol] becomes [Patrol, HealSelf], and
            // the order is kept.
            ActionPriorities.RemoveAll(action => !seen.Add(action));
        }
    }

    [System.Serializable]
    public sealed class CrewSkillProgress
    {
        [SerializeField, Min(0f), Tooltip("Суммарный опыт ремонта.")] private float repair;
        [SerializeField, Min(0f), Tooltip("Суммарный опыт зарядки.")] private float loading;
        [SerializeField, Min(0f), Tooltip("Суммарный опыт прицеливания.")] private float aiming;
        [SerializeField, Min(0f), Tooltip("Суммарный опыт тушения.")] private float firefighting;

        /// <summary>
        /// Sets each skill's experience to exactly the threshold of its clamped level, in the order
        /// repair, loading, aiming, firefighting. For example, repair level 3 with default
        /// thresholds gives 300. A level of 0 clamps to 1 and gives 0, and a level of 7 clamps to
        /// 4.
        /// </summary>
        internal void ConfigureStartingLevels(int[] levels, CrewSkillSettings settings)
        {
            if (levels == null || levels.Length != 4)
                throw new System.ArgumentException("Four starting skill levels are required.");
            repair = CrewSkillSettings.RequiredExperience(settings, CrewSkill.Repair,
                Mathf.Clamp(levels[0], 1, CrewSkillSettings.MaxLevel));
            loading = CrewSkillSettings.RequiredExperience(settings, CrewSkill.Loading,
                Mathf.Clamp(levels[1], 1, CrewSkillSettings.MaxLevel));
            aiming = CrewSkillSettings.RequiredExperience(settings, CrewSkill.Aiming,
                Mathf.Clamp(levels[2], 1, CrewSkillSettings.MaxLevel));
            firefighting = CrewSkillSettings.RequiredExperience(settings, CrewSkill.Firefighting,
                Mathf.Clamp(levels[3], 1, CrewSkillSettings.MaxLevel));
        }

        public float Experience(CrewSkill skill)
        {
            float value = skill switch
            {
                CrewSkill.Repair => repair,
                CrewSkill.Loading => loading,
                CrewSkill.Aiming => aiming,
                CrewSkill.Firefighting => firefighting,
                _ => 0f
            };
            // NaN, infinite and negative stored values all read as 0, so Level and Add never work
            // with a bad total.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Max(0f, value);
        }

        public int Level(CrewSkill skill, CrewSkillSettings settings)
        {
            if (!CrewSkillSettings.IsValid(skill)) return 1;
            float experience = Experience(skill);
            // Scans from the top level down and returns the first threshold met. With default
            // repair thresholds, 350 fails 600 and passes 300, so it returns 3. Anything below the
            // level-2 threshold falls through to 1.
            for (int level = CrewSkillSettings.MaxLevel; level > 1; level--)
                if (experience >= CrewSkillSettings.RequiredExperience(settings, skill, level))
                    return level;
            return 1;
        }

        internal void Add(CrewSkill skill, float amount, CrewSkillSettings settings)
        {
            // Invalid skills and zero, negative, NaN or infinite amounts are ignored, so
            // experience never decreases.
            if (!CrewSkillSettings.IsValid(skill) || amount <= 0f ||
                float.IsNaN(amount) || float.IsInfinity(amount)) return;
            float fourth = CrewSkillSettings.RequiredExperience(settings, skill,
                CrewSkillSettings.MaxLevel);
            // Caps the total at the level-4 threshold of the given settings. For example, 590 plus
            // 25 stores 600 with default repair thresholds.
            float next = Mathf.Min(fourth, Experience(skill) + amount);
            switch (skill)
            {
                case CrewSkill.Repair: repair = next; break;
                case CrewSkill.Loading: loading = next; break;
                case CrewSkill.Aiming: aiming = next; break;
                case CrewSkill.Firefighting: firefighting = next; break;
            }
        }
    }

    [System.Serializable]
    public sealed class SkillExperienceThresholds
    {
        /// <summary>
        /// Min only limits inspector input; RequiredExperience still validates these values when
        /// they are read.
        /// </summary>
        [Min(0.01f), Tooltip("Суммарный опыт для второго уровня.")] public float Level2;
        [Min(0.02f), Tooltip("Суммарный опыт для третьего уровня.")] public float Level3;
        [Min(0.03f), Tooltip("Суммарный опыт для четвёртого уровня.")] public float Level4;

        public SkillExperienceThresholds(float second, float third, float fourth)
        {
            Level2 = second; Level3 = third; Level4 = fourth;
        }
    }

    [CreateAssetMenu(menuName = "Future Train/Crew Skill Settings", fileName = "CrewSkills")]
    public sealed class CrewSkillSettings : ScriptableObject
    {
        public const int MaxLevel = 4;

        /// <summary>
        /// Adds 0.10 per level above 1 after clamping, so level 3 gives 1.2, level 0 gives 1.0 and
        /// level 9 gives 1.3.
        /// </summary>
        public static float Multiplier(int level) => 1f + 0.10f * (Mathf.Clamp(level, 1, MaxLevel) - 1);

        [Header("Общие для всех рас: 1 → ×1; 2 → ×1,1; 3 → ×1,2; 4 → ×1,3")]
        [Tooltip("Опыт = реально восстановленные HP вагона.")]
        public SkillExperienceThresholds Repair = new SkillExperienceThresholds(100f, 300f, 600f);
        [Tooltip("Опыт = доля обслуженных перезарядок. Начисляется после завершения зарядки; полный цикл = 1.")]
        public SkillExperienceThresholds Loading = new SkillExperienceThresholds(5f, 15f, 30f);
        [Tooltip("Опыт = выстрелы обслуживаемой пушки, включая промахи. Выстрел = 1.")]
        public SkillExperienceThresholds Aiming = new SkillExperienceThresholds(5f, 15f, 30f);
        [Tooltip("Опыт = реально погашенная сила пожара, каждому по его вкладу.")]
        public SkillExperienceThresholds Firefighting = new SkillExperienceThresholds(100f, 300f, 600f);

        /// <summary>
        /// Accepts any enum value that lies numerically between Repair and Firefighting inclusive.
        /// </summary>
        public static bool IsValid(CrewSkill skill) => skill >= CrewSkill.Repair && skill <= CrewSkill.Firefighting;

        public static string SkillName(CrewSkill skill)
        {
            return skill switch
            {
                CrewSkill.Repair => "Ремонт",
                CrewSkill.Loading => "Зарядка",
                CrewSkill.Aiming => "Прицеливание",
                CrewSkill.Firefighting => "Тушение",
                _ => "Навык"
            };
        }

        /// <summary>
        /// Returns null for any other skill; OnValidate skips those.
        /// </summary>
        private SkillExperienceThresholds Thresholds(CrewSkill skill)
        {
            return skill switch
            {
                CrewSkill.Repair => Repair,
                CrewSkill.Loading => Loading,
                CrewSkill.Aiming => Aiming,
                CrewSkill.Firefighting => Firefighting,
                _ => null
            };
        }

        /// <summary>
        /// NaN, infinite, zero and negative values are replaced by the fallback.
        /// </summary>
        private static float Positive(float value, float fallback) =>
            float.IsNaN(value) || float.IsInfinity(value) || value <= 0f ? fallback : value;

        /// <summary>
        /// Static, so it also answers with a null or destroyed settings asset by using the built-in
        /// thresholds. Level 1 or lower and invalid skills need 0, and any level of 4 or more
        /// returns the level-4 threshold.
        /// </summary>
        public static float RequiredExperience(CrewSkillSettings settings, CrewSkill skill, int level)
        {
            if (level <= 1 || !IsValid(skill)) return 0f;
            // Loading and Aiming default to 5/15/30; the other skills default to 100/300/600.
            bool fast = skill == CrewSkill.Loading || skill == CrewSkill.Aiming;
            float second = fast ? 5f : 100f;
            float third = fast ? 15f : 300f;
            float fourth = fast ? 30f : 600f;
            var thresholds = settings ? settings.Thresholds(skill) : null;
            if (thresholds != null)
            {
                second = Positive(thresholds.Level2, second);
                // Each threshold must exceed the previous one by at least 0.01. For example,
                // Level2 100 with Level3 50 yields 100.01, and Level4 0 falls back to 600, which
                // is already above 100.02.
                third = Mathf.Max(second + 0.01f, Positive(thresholds.Level3, third));
                fourth = Mathf.Max(third + 0.01f, Positive(thresholds.Level4, fourth));
            }
            return level switch { 2 => second, 3 => third, _ => fourth };
        }

        /// <summary>
        /// Writes the sanitized thresholds back, so the inspector shows the values that
        /// RequiredExperience actually uses.
        /// </summary>
        private void OnValidate()
        {
            foreach (CrewSkill skill in System.Enum.GetValues(typeof(CrewSkill)))
            {
                var thresholds = Thresholds(skill);
                if (thresholds == null) continue;
                thresholds.Level2 = RequiredExperience(this, skill, 2);
                thresholds.Level3 = RequiredExperience(this, skill, 3);
                thresholds.Level4 = RequiredExperience(this, skill, 4);
            }
        }
    }
}
