/*
 * Maps the five element types to lowercase names and Russian names through arrays indexed by the
 * enum's value.
 */
using System;

namespace EventRewards.Core
{
    // Arrays indexed by ElementType, in the declaration's order.
    public static class ElementDamage
    {
        public const int Count = 5;
        public const string AllowedNames = "fire, frost, poison, lightning, spirit";

        public static bool TryParse(string name, out ElementType type)
        {
            // An unknown or null name returns false and sets type to the first element, index 0.
            int i = name == null ? -1 : Array.IndexOf(Names, name);
            type = i < 0 ? 0 : (ElementType)i;
            return i >= 0;
        }

        public static string Name(ElementType type)
        {
            return Names[(int)type];
        }

        // The ru names in the instrumental case ('урон огнём').
        public static string NameRu(ElementType type)
        {
            return NamesRu[(int)type];
        }

        public static readonly string[] Names = { "fire", "frost", "poison", "lightning", "spirit" };

        static readonly string[] NamesRu = { "огнём", "морозом", "ядом", "молнией", "духом" };
    }
}
