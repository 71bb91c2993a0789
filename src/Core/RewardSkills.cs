using System;

namespace EventRewards.Core
{
    /// <summary>
    /// Имена скиллов Valheim и их соответствие Skills.SkillType.
    /// </summary>
    public static class RewardSkills
    {
        public const int MapCount = 3;

        /// <summary>
        /// Must equal the length of Names and VanillaIds; it is also the row size of each skill
        /// map.
        /// </summary>
        public const int Count = 24;

        /// <summary>
        /// Positions here index the skill maps and match VanillaIds one to one, so both arrays must
        /// keep the same order.
        /// Adding, removing or reordering shifts saved skill bonuses onto other skills.
        /// </summary>
        public static readonly string[] Names =
        {
            "Swords", "Knives", "Clubs", "Polearms", "Spears", "Blocking", "Axes",
            "Bows", "Crossbows", "ElementalMagic", "BloodMagic", "Unarmed", "Pickaxes",
            "WoodCutting", "Jump", "Sneak", "Run", "Swim", "Fishing", "Cooking",
            "Farming", "Crafting", "Dodge", "Ride"
        };

        /// <summary>Id значений Skills.SkillType в том же порядке, что и Names.</summary>
        public static readonly int[] VanillaIds =
        {
            1, 2, 3, 4, 5, 6, 7,       // Swords .. Axes
            8, 14, 9, 10, 11, 12, 13,  // Bows .. WoodCutting
            100, 101, 102, 103, 104, 105, 106, 107, 108, // Jump .. Dodge
            110                        // Ride
        };

        /// <summary>True and the index for a known skill name.</summary>
        public static bool TryParse(string name, out int index)
        {
            // Exact, case-sensitive match. The result is a map index, not a SkillType id.
            index = name == null ? -1 : Array.IndexOf(Names, name);
            return index >= 0;
        }

        public static readonly string[] MapNames = { "skillLevel", "skillGain", "damageSkill" };

        /// <summary>True and the map for a skill-block field name, one of MapNames.</summary>
        public static bool TryParseMap(string fieldName, out SkillBonus map)
        {
            int index = Array.IndexOf(MapNames, fieldName);
            // An unknown name still sets map to 0, so only the return value tells failure apart.
            map = (SkillBonus)(index < 0 ? 0 : index);
            return index >= 0;
        }

        /// <summary>
        /// Throws for a SkillBonus value outside 0..2.
        /// </summary>
        public static string MapName(SkillBonus map) => MapNames[(int)map];

        /// <summary>
        /// Индекс навыка по id Skills.SkillType; -1, если такого нет.
        /// </summary>
        public static int FromVanilla(int vanillaId)
        {
            for (int i = 0; i < VanillaIds.Length; i++)
            {
                if (VanillaIds[i] == vanillaId) return i;
            }

            return -1;
        }

        /// <summary>Ключ локализации навыка.</summary>
        public static string LocalizationToken(string name) => "$skill_" + name.ToLowerInvariant();
    }
}
