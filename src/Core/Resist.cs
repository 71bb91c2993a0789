/*
 * Maps eight damage types and five resistance levels between enum values, English names used as
 * keys, Russian display names, and vanilla integer codes. Name lookups index arrays by enum value,
 * so array order must match the enums. MergeVanilla turns a level into a vanilla code and applies
 * it through ShouldOverride, which keeps stronger or ignored values from being weakened.
 */
using System;

namespace EventRewards.Core {
    public static class Resist {
        public const int TypeCount = 8;

        public const int VanillaNormal            = 0;
        public const int VanillaResistant         = 1;
        public const int VanillaWeak              = 2;
        public const int VanillaImmune            = 3;
        public const int VanillaIgnore            = 4;
        public const int VanillaVeryResistant     = 5;
        public const int VanillaVeryWeak          = 6;
        public const int VanillaSlightlyResistant = 7;
        public const int VanillaSlightlyWeak      = 8;

        public static readonly string[] TypeNames = {
            "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit",
        };
        /// <summary>
        /// Position is the ResistLevel value, with index 0 for "none".
        /// </summary>
        public static readonly string[] LevelNames = {
            "none", "slightlyResistant", "resistant", "veryResistant", "immune",
        };

        private static readonly string[] TypeNamesRu = {
            "дробящему", "режущему", "колющему", "огню", "морозу",
            "молнии", "яду", "духу",
        };
        /// <summary>
        /// Index 0 is "", so None has no Russian display text.
        /// </summary>
        private static readonly string[] LevelNamesRu = {
            "", "слабое", "среднее", "высокое", "иммунитет",
        };

        public static bool TryParseType(string name, out ResistType type) {
            // Exact, case-sensitive match. An unknown name gives type 0 and false.
            int i = Array.IndexOf(TypeNames, name);
            type = (ResistType)(i < 0 ? 0 : i);
            return i >= 0;
        }

        public static bool TryParseLevel(string name, out ResistLevel level) {
            // "none" sets None but returns false, so only a real resistance counts as parsed. An
            // unknown name also gives None.
            int i = Array.IndexOf(LevelNames, name);
            level = (ResistLevel)(i < 0 ? 0 : i);
            return i > 0;
        }

        public static bool TryParseLimit(string name, out ResistLevel level) {
            // Trimmed and case-insensitive, and "none" is accepted. On failure the level falls
            // back to VeryResistant.
            string s = name?.Trim();
            for (int i = 0; i < LevelNames.Length; i++) {
                if (string.Equals(LevelNames[i], s, StringComparison.OrdinalIgnoreCase)) {
                    level = (ResistLevel)i;
                    return true;
                }
            }
            level = ResistLevel.VeryResistant;
            return false;
        }

        /// <summary>
        /// A cast value outside the arrays throws IndexOutOfRangeException.
        /// </summary>
        public static string TypeName(ResistType type) => TypeNames[(int)type];
        public static string LevelName(ResistLevel level) => LevelNames[(int)level];
        public static string TypeNameRu(ResistType type) => TypeNamesRu[(int)type];
        public static string LevelNameRu(ResistLevel level) => LevelNamesRu[(int)level];

        public static int ToVanilla(ResistLevel level) {
            switch (level) {
                case ResistLevel.SlightlyResistant: return VanillaSlightlyResistant;
                case ResistLevel.Resistant:         return VanillaResistant;
                case ResistLevel.VeryResistant:     return VanillaVeryResistant;
                case ResistLevel.Immune:            return VanillaImmune;
                // none и любой выход за enum.
                default:                            return VanillaNormal;
            }
        }

        public static int MergeVanilla(int current, ResistLevel ours) {
            // None leaves the value alone, and Immune is never replaced. Example: current 1
            // (Resistant) with ours VeryResistant gives 5. Current 5 with ours Resistant stays 5.
            if (ours == ResistLevel.None || current == VanillaImmune) {
                return current;
            }
            int next = ToVanilla(ours);
            return ShouldOverride(current, next) ? next : current;
        }

        /// <summary>
        /// a is the current code, b the candidate. Ignore is never replaced, Immune always wins,
        /// and a weaker step on the same side is refused.
        /// </summary>
        private static bool ShouldOverride(int a, int b) {
            if (a == VanillaIgnore) {
                return false;
            }
            if (b == VanillaImmune) {
                return true;
            }
            if (a == VanillaVeryResistant && b == VanillaResistant) {
                return false;
            }
            if (a == VanillaVeryWeak && b == VanillaWeak) {
                return false;
            }
            if ((a == VanillaVeryResistant || a == VanillaResistant) && b == VanillaSlightlyResistant) {
                return false;
            }
            if ((a == VanillaVeryWeak || a == VanillaWeak) && b == VanillaSlightlyWeak) {
                return false;
            }
            // A resistance is never turned into a weakness. Example: current 2 (Weak) with next 7
            // (SlightlyResistant) matches no earlier rule, and strongCurrent is false, so 7
            // replaces it.
            bool strongCurrent = a == VanillaResistant || a == VanillaVeryResistant
                || a == VanillaSlightlyResistant || a == VanillaImmune;
            bool weakNext = b == VanillaWeak || b == VanillaVeryWeak || b == VanillaSlightlyWeak;
            return !(strongCurrent && weakNext);
        }
    }
}
