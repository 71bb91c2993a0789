using System;

namespace EventRewards.Core
{
    /// <summary>
    /// Names of the 24 skills a skill bonus map addresses, by stable index, together
    /// with their vanilla Skills.SkillType ids.
    /// </summary>
    public static class RewardSkills
    {
        public const int MapCount = 3;
        public const int Count = 24;

        /// <summary>
        /// The order is the stored index; adding, removing or reordering shifts saved skill bonuses
        /// onto other skills. Count and VanillaIds must match it.
        /// </summary>
        public static readonly string[] Names =
        {
            "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes",
            "Bows", "Crossbows", "ElementalMagic", "BloodMagic", "Unarmed",
            "Pickaxes", "WoodCutting", "Jump", "Sneak", "Run", "Swim", "Fishing",
            "Cooking", "Farming", "Crafting", "Dodge", "Ride"
        };

        /// <summary>Vanilla Skills.SkillType id per index, for a caller holding a skill type.</summary>
        public static readonly int[] VanillaIds =
        {
            1, 2, 3, 4, 5, 6, 7, 8, 14, 9, 10, 11,
            12, 13, 100, 101, 102, 103, 104, 105, 106, 107, 108, 110
        };

        /// <summary>True and the index for a known skill name.</summary>
        public static bool TryParse(string name, out int index)
        {
            // Case sensitive: "swords" isn't found.
            index = name == null ? -1 : Array.IndexOf(Names, name);
            return index >= 0;
        }

        /// <summary>Index of the skill with the given vanilla id, -1 for an unknown id.</summary>
        public static int FromVanilla(int vanillaId)
        {
            for (int i = 0; i < VanillaIds.Length; i++)
            {
                if (VanillaIds[i] == vanillaId)
                    return i;
            }
            return -1;
        }

        public static readonly string[] MapNames = { "skillLevel", "skillGain", "damageSkill" };

        /// <summary>True and the map for a skill-block field name, one of MapNames.</summary>
        public static bool TryParseMap(string fieldName, out SkillBonus map)
        {
            int i = Array.IndexOf(MapNames, fieldName);
            // An unknown name still sets map to the first map; callers must check the return
            // value.
            map = (SkillBonus)(i < 0 ? 0 : i);
            return i >= 0;
        }

        /// <summary>
        /// Throws for a SkillBonus value outside 0..2.
        /// </summary>
        public static string MapName(SkillBonus map) { return MapNames[(int)map]; }

        /// <summary>The localizable token of a skill name.</summary>
        public static string LocalizationToken(string name) { return "$skill_" + name.ToLowerInvariant(); }
    }
}
